/*
 * Checks how a VisaSocketSession connects, reconnects, disposes and fails, against StandIn and
 * DroppingServer. It covers disconnect and reconnect, the default port and host, a refused
 * connection, and a raw VisaSocketPacket round trip. It also checks what happens when the peer
 * drops the connection, resets it or cuts a reply short. Each failure call runs through
 * DroppingServer.Bounded, so a hang fails the test after 5 s instead of blocking the run, and the
 * exception the call threw is checked to be an IOException.
 */
namespace VisaSocket.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Keysight.ModularInstruments.Common.IO;
    using Xunit;

    /// <summary>
    /// Connecting, reconnecting and disposing.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void ReconnectAndDispose()
        {
            using var standIn = new StandIn();
            var session = standIn.Connect();

            // The server sees the close on its own side, so its connection count is polled through
            // StandIn.Eventually rather than read once.
            session.Disconnect();
            StandIn.Eventually(() => standIn.Server.ConnectionCount == 0);
            // After Connect the session is opened on the resource again before register access.
            // The write and read at 0x50 then show that requests and replies pass over the new
            // socket.
            session.Connect();
            session.Open(StandIn.First, 1000, false);
            session.Out32(StandIn.Bar0, 0x50, 5);
            Assert.Equal(5, session.In32(StandIn.Bar0, 0x50));

            // Dispose must both close the session, so IsOpen reads false, and drop the connection
            // the server counted.
            session.Dispose();
            Assert.False(session.IsOpen);
            StandIn.Eventually(() => standIn.Server.ConnectionCount == 0);
        }

        [Fact]
        public void PortZeroAndTheDefaultConstructorUseTheDefaultPort()
        {
            using var standIn = new StandIn(VisaSocketSession.DEFAULT_SOCKET_PORT);
            // A port of 0 becomes DEFAULT_SOCKET_PORT, which ServerPort shows; the parameterless
            // constructor uses the name from Dns.GetHostName.
            using var byPortZero = new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", 0, true);
            using var byDefault = new VisaSocketSession();

            Assert.Equal(VisaSocketSession.DEFAULT_SOCKET_PORT, byPortZero.ServerPort);
            Assert.Equal(Dns.GetHostName(), byDefault.ServerName);
            // Both constructors connect on their own, so the server counts two connections without
            // any call to Connect.
            Assert.Equal(2, standIn.Server.ConnectionCount);
            Assert.Contains(StandIn.First, byPortZero.FindResources("PXI?*INSTR"));
            Assert.Contains(StandIn.Second, byDefault.FindResources("PXI?*INSTR"));
        }

        [Fact]
        public void ConnectingWhereNoServerListensThrows()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves that
            // port with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The constructor connects immediately, so the refusal surfaces as a SocketException
            // from new.
            Assert.Throws<SocketException>(() => new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", port, true));
        }

        [Fact]
        public void ReadPacketReportsAPacketReadWithItsPayload()
        {
            // A loopback socket pair: sender connects to the listener and receiver is the accepted
            // end, after which the listener is no longer needed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sender.Connect((IPEndPoint)listener.LocalEndpoint);
            using Socket receiver = listener.AcceptSocket();
            listener.Stop();

            var packet = new VisaSocketPacket(sender);
            packet.Start(7, VisaSocketSession.VisaSocketCommands.FindResources);
            packet.Add("PXI?*INSTR");
            packet.Send();
            var received = new VisaSocketPacket(receiver);
            // ReadPacket returns true for a packet read, and session ID 7 and the string at index
            // 0 come back unchanged.
            Assert.True(received.ReadPacket());
            Assert.Equal(7, received.SessionID);
            Assert.Equal("PXI?*INSTR", received.GetString(0));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void ADroppedConnectionFailsTheCallsInsteadOfHanging(bool reset, bool whileSending)
        {
            // Without reset, the server answers the echo, reads the whole next request and closes
            // without replying. With reset, it reads only the 12-byte header and after 200 ms
            // closes with a zero linger, which resets the connection.
            using var server = new DroppingServer(null, reset);
            using var session = new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", server.Port, true);
            // MoveOut8 sends 1 << 25 bytes (32 MiB), enough to leave its send pending when the
            // reset arrives; FindResources instead waits for a reply.
            Action call = whileSending
                ? () => session.MoveOut8(StandIn.Bar0, 0, 1 << 25, new byte[1 << 25])
                : () => session.FindResources("PXI?*INSTR");

            Assert.IsType<IOException>(DroppingServer.Bounded(call));
            // On a reset connection a request with no reply fails in its send.
            if (reset)
                Assert.IsType<IOException>(DroppingServer.Bounded(() => session.Out32(StandIn.Bar0, 0, 1)));
        }

        [Theory]
        [InlineData("FindResources")]
        [InlineData("MoveIn8")]
        [InlineData("MoveIn16")]
        public void AReplyCutShortThrowsAndTheNextCallDoesNotHang(string call)
        {
            // The server announces 8 reply bytes, or 16 for MoveIn16 (8 shorts of 2 bytes), sends
            // just 1 of them and closes.
            using var server = new DroppingServer(call == "MoveIn16" ? 16 : 8);
            using var session = new VisaSocketSession(AddressSpace.PxiBar0, 0x430, "localhost", server.Port, true);
            Action cutShort = call switch
            {
                "FindResources" => () => session.FindResources("PXI?*INSTR"),
                "MoveIn8" => () => session.MoveIn8(StandIn.Bar0, 0, 8),
                _ => () => session.MoveIn16(StandIn.Bar0, 0, new short[8], 8),
            };

            Assert.IsType<IOException>(DroppingServer.Bounded(cutShort));
            // The connection is closed by then, so the next call must fail with IOException within
            // the bound instead of waiting for a reply.
            Assert.IsType<IOException>(DroppingServer.Bounded(() => session.In32(StandIn.Bar0, 0)));
        }
    }
}
