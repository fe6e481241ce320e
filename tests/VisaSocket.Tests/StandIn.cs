/*
 * Starts a VisaSocketServer on the loopback address with two modules, First and Second, which are
 * used by SessionTests. Connect builds a session that is not yet opened, and Open builds one that
 * is opened on a given resource. Eventually polls for effects that reach the server later.
 * Disposing the StandIn stops the server.
 */
namespace VisaSocket.Tests
{
    using System;
    using System.Net;
    using System.Threading;
    using Keysight.ModularInstruments.Common.IO;
    using VisaSocket.Stubs;
    using Xunit;

    /// <summary>
    /// The stand-in VisaSocket server, started in-process on 127.0.0.1 with two test modules.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public const string First = "PXI1::4-0.0::INSTR";
        public const string Second = "PXI1::9-0.0::INSTR";
        /// <summary>
        /// Short form of AddressSpace.PxiBar0 for the In32 and Out32 calls in the tests.
        /// </summary>
        public const short Bar0 = (short)AddressSpace.PxiBar0;

        public StandIn(int port = 0)
        {
            Server = new VisaSocketServer(IPAddress.Loopback, port, new[]
            {
                new Module(First, "TestDigitizer", 0x1234, 4, 3),
                new Module(Second, "TestSource", 0x0ABC, -1, 6),
            });
        }

        public VisaSocketServer Server { get; }

        public VisaSocketSession Connect()
        {
            // Sessions use Server.Port rather than the port requested in the constructor. Slot
            // fallbacks read offset 0x430 in BAR0.
            return new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", Server.Port, true);
        }

        public VisaSocketSession Open(string resource, bool exclusive = true)
        {
            VisaSocketSession session = Connect();
            session.Open(resource, 2000, false, exclusive);
            return session;
        }

        /// <summary>
        /// Asserts that the condition holds within five seconds.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            // Checks the condition every 20 ms for up to five seconds, then asserts it once more
            // so a timeout fails the test.
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
