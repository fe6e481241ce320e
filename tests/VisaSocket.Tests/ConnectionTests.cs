namespace VisaSocket.Tests
{
    using System.Net;
    using System.Net.Sockets;
    using Keysight.ModularInstruments.Common.IO;
    using Xunit;

    /// <summary>
    /// Connecting, reconnecting and disposing (job 1).
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void ReconnectAndDispose()
        {
            using var standIn = new StandIn();
            var session = standIn.Connect();

            session.Disconnect();
            StandIn.Eventually(() => standIn.Server.ConnectionCount == 0);
            session.Connect();
            session.Open(StandIn.First, 1000, false);
            session.Out32(StandIn.Bar0, 0x50, 5);
            Assert.Equal(5, session.In32(StandIn.Bar0, 0x50));

            session.Dispose();
            Assert.False(session.IsOpen);
            StandIn.Eventually(() => standIn.Server.ConnectionCount == 0);
        }

        [Fact]
        public void PortZeroAndTheDefaultConstructorUseTheDefaultPort()
        {
            using var standIn = new StandIn(VisaSocketSession.DEFAULT_SOCKET_PORT);
            using var byPortZero = new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", 0, true);
            using var byDefault = new VisaSocketSession();

            Assert.Equal(VisaSocketSession.DEFAULT_SOCKET_PORT, byPortZero.ServerPort);
            Assert.Equal(Dns.GetHostName(), byDefault.ServerName);
            Assert.Equal(2, standIn.Server.ConnectionCount);
            Assert.Contains(StandIn.First, byPortZero.FindResources("PXI?*INSTR"));
            Assert.Contains(StandIn.Second, byDefault.FindResources("PXI?*INSTR"));
        }

        [Fact]
        public void ConnectingWhereNoServerListensThrows()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.Throws<SocketException>(() => new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", port, true));
        }
    }
}
