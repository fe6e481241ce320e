namespace VisaSocket.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// A server that answers the echo of one connection, then reads the next request and answers it
    /// with a reply header that announces some bytes but sends only one of them (or sends nothing),
    /// and closes the connection; or, when asked to reset it, reads only the request's header and
    /// resets the connection a moment later.
    /// </summary>
    internal sealed class DroppingServer : IDisposable
    {
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);

        public DroppingServer(int? announcedBytes, bool reset = false)
        {
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            Task.Run(() =>
            {
                Socket socket = mListener.AcceptSocket();
                var reader = new BinaryReader(new NetworkStream(socket));
                byte[] echo = reader.ReadBytes(16);
                socket.Send(Reply(echo, 4, echo.AsSpan(12).ToArray()));
                byte[] request = reader.ReadBytes(12);
                if (reset)
                {
                    // Long enough for a large request to fill the socket buffers and leave its send pending.
                    Thread.Sleep(200);
                    socket.LingerState = new LingerOption(true, 0);
                }
                else
                {
                    reader.ReadBytes(BitConverter.ToInt32(request, 8));
                    if (announcedBytes.HasValue)
                        socket.Send(Reply(request, announcedBytes.Value, new byte[1]));
                }
                socket.Close();
            });
        }

        public int Port { get; }

        /// <summary>
        /// Runs the call and returns what it threw; fails if it is still running after 5 s.
        /// </summary>
        public static Exception Bounded(Action call)
        {
            Task task = Task.Run(call);
            Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(5000), "the call hangs");
            return task.Exception?.InnerException;
        }

        private static byte[] Reply(byte[] request, int length, byte[] data)
        {
            byte[] reply = new byte[12 + data.Length];
            reply[0] = 1;
            reply[1] = 3;
            reply[3] = request[3];
            BitConverter.TryWriteBytes(reply.AsSpan(8), length);
            data.CopyTo(reply, 12);
            return reply;
        }

        public void Dispose()
        {
            mListener.Stop();
        }
    }
}
