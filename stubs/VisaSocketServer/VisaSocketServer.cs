// Stand-in for the VisaSocket server and the PXI modules behind it, not that server: it speaks the
// VisaSocket protocol as the client library writes and reads it, and answers every request from
// the state it keeps in memory (modules, sessions, attributes, locks, events, maps, peer transfers).
namespace VisaSocket.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Keysight.ModularInstruments.Common.IO;
    using Commands = Keysight.ModularInstruments.Common.IO.VisaSocketSession.VisaSocketCommands;

    /// <summary>
    /// Stand-in VisaSocket server: one thread per connection, all state under one lock.
    /// </summary>
    public sealed class VisaSocketServer : IDisposable
    {
        /// <summary>
        /// Address space and offset of the interrupt register: a write raises the PXI interrupt.
        /// </summary>
        public const short InterruptSpace = (short)AddressSpace.PxiBar0;
        public const int InterruptRegister = 0x200;

        private const int AttrSoftwareTriggerBusNumber = 0x3FFF020A;
        private const int HeaderSize = 12;

        private readonly object mState = new object();
        private readonly TcpListener mListener;
        private readonly List<Module> mModules;
        private readonly List<Connection> mConnections = new List<Connection>();
        private readonly Dictionary<int, Session> mSessions = new Dictionary<int, Session>();
        private readonly Dictionary<int, string> mPeerErrors = new Dictionary<int, string>();
        private int mNextSessionId = 1;
        private int mNextJobId = 1;
        private int mNextKey = 1;

        /// <summary>
        /// Starts serving the modules on address:port (port 0 takes a free port).
        /// </summary>
        public VisaSocketServer(IPAddress address, int port, IEnumerable<Module> modules)
        {
            mModules = modules.ToList();
            mListener = new TcpListener(address, port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "VisaSocketServer accept" }.Start();
        }

        /// <summary>
        /// The modules served when none is given.
        /// </summary>
        public static Module[] DefaultModules()
        {
            return new[]
            {
                new Module("PXI0::2-0.0::INSTR", "SIM1000", 0x1000, 2, 1),
                new Module("PXI0::3-0.0::INSTR", "SIM2000", 0x2000, -1, 2),
            };
        }

        /// <summary>
        /// Port the server listens on.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Number of client connections not yet closed.
        /// </summary>
        public int ConnectionCount
        {
            get { lock (mState) { return mConnections.Count; } }
        }

        /// <summary>
        /// The 64-bit IO flag that an open session last sent.
        /// </summary>
        public bool Is64BitIoSupported(int sessionId)
        {
            lock (mState) { return Find(sessionId).Is64BitIoSupported; }
        }

        /// <summary>
        /// Stops accepting connections. Open connections end when their clients close them.
        /// </summary>
        public void Dispose()
        {
            mListener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Socket socket = mListener.AcceptSocket();
                    socket.NoDelay = true;
                    var connection = new Connection(socket);
                    lock (mState)
                    {
                        mConnections.Add(connection);
                    }
                    new Thread(() => Serve(connection)) { IsBackground = true, Name = "VisaSocketServer connection" }.Start();
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(Connection connection)
        {
            try
            {
                var reader = new BinaryReader(connection.Stream);
                while (true)
                {
                    byte[] header = reader.ReadBytes(HeaderSize);
                    if (header.Length < HeaderSize)
                        break;
                    int length = BitConverter.ToInt32(header, 8);
                    byte[] payload = reader.ReadBytes(length);
                    if (payload.Length < length)
                        break;
                    var command = (Commands)header[1];
                    int sessionId = BitConverter.ToInt32(header, 4);
                    Commands kind = Commands.Response;
                    byte[] reply;
                    try
                    {
                        lock (mState)
                        {
                            reply = Handle(connection, command, sessionId, payload);
                        }
                    }
                    catch (Exception ex)
                    {
                        kind = Commands.Exception;
                        reply = Encoding.ASCII.GetBytes(ex.Message);
                    }
                    // A request with no reply gets nothing back, not even an error.
                    if (HasReply(command))
                        connection.Write(Packet(kind, header[3], sessionId, reply));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (mState)
                {
                    EndSessions(connection);
                    mConnections.Remove(connection);
                }
                connection.Socket.Close();
            }
        }

        private static bool HasReply(Commands c)
        {
            return !(c == Commands.Exit || c == Commands.SetIs64BitIoSupported || c == Commands.UnlockSession
                || c == Commands.UnmapAddress
                || (c >= Commands.SetSessionAttribute_Short && c <= Commands.DisableEvent)
                || (c >= Commands.Out8 && c <= Commands.MoveOut64)
                || (c >= Commands.Poke8 && c <= Commands.Poke64));
        }

        private static byte[] Packet(Commands kind, byte sequence, int sessionId, byte[] payload)
        {
            byte[] packet = new byte[HeaderSize + payload.Length];
            packet[0] = VisaSocketPacket.VERSION;
            packet[1] = (byte)kind;
            packet[3] = sequence;
            BitConverter.TryWriteBytes(packet.AsSpan(4), sessionId);
            BitConverter.TryWriteBytes(packet.AsSpan(8), payload.Length);
            payload.CopyTo(packet, HeaderSize);
            return packet;
        }

        private static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static string Text(byte[] payload, int index)
        {
            return Encoding.ASCII.GetString(payload, index, payload.Length - index);
        }

        /// <summary>
        /// Carries out one request under the state lock and returns its reply payload (null when
        /// the request has none). A VisaException becomes an Exception reply.
        /// </summary>
        private byte[] Handle(Connection connection, Commands command, int sessionId, byte[] payload)
        {
            switch (command)
            {
                case Commands.Echo:
                    return payload;
                case Commands.Exit:
                    EndSessions(connection);
                    return null;
                case Commands.FindResources:
                    return Text(string.Join(",", FindResources(Text(payload, 0))));
                case Commands.Open:
                    return Ints(Open(connection, Text(payload, 0)));
                case Commands.StartPeerTransferAsync:
                case Commands.TerminatePeerTransfer:
                case Commands.EnableEventPeerTransfer:
                case Commands.DisableEventPeerTransfer:
                case Commands.WaitOnEventPeerTransfer:
                case Commands.LastPeerTansferErrorDescription:
                    return PeerTransfer(command, new BinaryReader(new MemoryStream(payload)));
            }

            Session session = Find(sessionId);
            Module module = session.Module;
            var args = new BinaryReader(new MemoryStream(payload));
            switch (command)
            {
                case Commands.SetIs64BitIoSupported:
                    session.Is64BitIoSupported = args.ReadByte() != 0;
                    return null;
                case Commands.LockSession:
                    bool exclusive = args.ReadByte() != 0;
                    args.ReadInt32();
                    return Text(Lock(session, exclusive, Text(payload, 5)));
                case Commands.UnlockSession:
                    Unlock(session);
                    return null;
                case Commands.Close:
                    End(session);
                    return new byte[1];
                case Commands.GetSessionAttribute_String:
                    int attribute = args.ReadInt32();
                    if (attribute != AgVisa32.VI_ATTR_MODEL_NAME)
                        throw new VisaException(VisaException.InvalidObject, "VI_ERROR_NSUP_ATTR: no string attribute " + attribute);
                    return Text(module.ModelName);
                case Commands.GetSessionAttribute_Short:
                    return BitConverter.GetBytes((short)session.Attribute(args.ReadInt32()));
                case Commands.GetSessionAttribute_Int:
                    return BitConverter.GetBytes((int)session.Attribute(args.ReadInt32()));
                case Commands.GetSessionAttribute_Long:
                    return BitConverter.GetBytes(session.Attribute(args.ReadInt32()));
                case Commands.SetSessionAttribute_Short:
                    session.Attributes[args.ReadInt32()] = args.ReadInt16();
                    return null;
                case Commands.SetSessionAttribute_Int:
                    session.Attributes[args.ReadInt32()] = args.ReadInt32();
                    return null;
                case Commands.SetSessionAttribute_Long:
                    session.Attributes[args.ReadInt32()] = args.ReadInt64();
                    return null;
                case Commands.InstallHandler:
                    session.Handlers[args.ReadInt32()] = args.ReadInt32();
                    return null;
                case Commands.UninstallHandler:
                    session.Handlers.Remove(args.ReadInt32());
                    return null;
                case Commands.EnableEvent:
                case Commands.DisableEvent:
                    int eventType = args.ReadInt32();
                    var mechanism = (EventMechanism)args.ReadInt16();
                    var enabled = mechanism == EventMechanism.Queue ? session.Queued : session.Handled;
                    if (command == Commands.EnableEvent)
                        enabled.Add(eventType);
                    else
                        enabled.Remove(eventType);
                    return null;
                case Commands.WaitOnEvent:
                    return Ints(WaitOnEvent(session, args.ReadInt32(), args.ReadInt32()));
                case Commands.In8:
                case Commands.In16:
                case Commands.In32:
                case Commands.In64:
                    return module.Memory(args.ReadInt16(), args.ReadInt32(), 1 << (command - Commands.In8)).ToArray();
                case Commands.MapAddress:
                    short mapSpace = args.ReadInt16();
                    int mapOffset = args.ReadInt32(), mapSize = args.ReadInt32();
                    module.Memory(mapSpace, mapOffset, mapSize);
                    session.Map = new Map { Space = mapSpace, Offset = mapOffset, Size = mapSize };
                    return BitConverter.GetBytes(session.MapBase);
                case Commands.UnmapAddress:
                    session.Map = null;
                    return null;
                case Commands.Peek8:
                case Commands.Peek16:
                case Commands.Peek32:
                case Commands.Peek64:
                    int width = 1 << (command - Commands.Peek8);
                    long peeked = session.Mapped(args.ReadInt64(), width);
                    return module.Memory(session.Map.Space, peeked, width).ToArray();
                case Commands.Poke8:
                case Commands.Poke16:
                case Commands.Poke32:
                case Commands.Poke64:
                    long mapped = session.Mapped(args.ReadInt64(), payload.Length - 8);
                    Write(module, session.Map.Space, mapped, payload.AsSpan(8));
                    return null;
            }
            if (command >= Commands.Out8 && command <= Commands.MoveOut64)
            {
                // Out and MoveOut: space, offset, then the value or the block.
                Write(module, args.ReadInt16(), args.ReadInt32(), payload.AsSpan(6));
                return null;
            }
            if (command >= Commands.MoveIn8 && command <= Commands.MoveIn64)
            {
                // MoveIn8 and MoveIn8PageAligned have width 1, then 2, 4, 8 for each pair. The
                // page-aligned element offset is for the client's array.
                int elementSize = 1 << ((command - Commands.MoveIn8) / 2);
                short space = args.ReadInt16();
                int offset = args.ReadInt32();
                return module.Memory(space, offset, (long)args.ReadInt32() * elementSize).ToArray();
            }
            throw new VisaException(VisaException.InvalidObject, "Unknown command " + command);
        }

        private Session Find(int sessionId)
        {
            Session session;
            if (!mSessions.TryGetValue(sessionId, out session))
                throw new VisaException(VisaException.InvalidObject, "VI_ERROR_INV_OBJECT: no open session " + sessionId);
            return session;
        }

        private IEnumerable<string> FindResources(string filter)
        {
            // VISA regular expression: '?' is any one character, '*' repeats what precedes it.
            var pattern = new StringBuilder("^");
            // Only '?' and '*' are special here. Every other character is escaped and matched
            // literally, including the brackets, '+', '|' and parentheses that VISA resource
            // expressions also allow.
            foreach (char c in filter)
                pattern.Append(c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()));
            pattern.Append('$');
            var regex = new Regex(pattern.ToString(), RegexOptions.IgnoreCase);
            return mModules.Select(m => m.Resource).Where(r => regex.IsMatch(r));
        }

        private int Open(Connection connection, string text)
        {
            // resource,timeout,exclusive
            int last = text.LastIndexOf(',');
            int middle = text.LastIndexOf(',', last - 1);
            string resource = text.Substring(0, middle);
            bool exclusive = text.Substring(last + 1) == "1";
            Module module = mModules.FirstOrDefault(m => string.Equals(m.Resource, resource, StringComparison.OrdinalIgnoreCase));
            if (module == null)
                throw new VisaException(VisaException.ResourceNotFound, "VI_ERROR_RSRC_NFOUND: " + resource);
            var session = new Session(mNextSessionId++, module, connection);
            if (exclusive)
                Lock(session, true, string.Empty);
            mSessions.Add(session.Id, session);
            return session.Id;
        }

        private string Lock(Session session, bool exclusive, string key)
        {
            Module module = session.Module;
            if (module.ExclusiveHolder != 0 && module.ExclusiveHolder != session.Id)
                throw new VisaException(VisaException.ResourceLocked, "VI_ERROR_RSRC_LOCKED: " + module.Resource + " is locked by another session");
            if (exclusive)
            {
                module.ExclusiveHolder = session.Id;
                return string.Empty;
            }
            // Shared locks are not recorded here. In VISA a shared lock shuts out sessions without
            // its key, but here it blocks no one. Only Lock checks ExclusiveHolder, so reads and
            // writes from other sessions still reach a module that one session holds exclusively,
            // where VISA would reply VI_ERROR_RSRC_LOCKED.
            return key.Length > 0 ? key : "StandInKey" + mNextKey++;
        }

        private static void Unlock(Session session)
        {
            if (session.Module.ExclusiveHolder == session.Id)
                session.Module.ExclusiveHolder = 0;
        }

        private void End(Session session)
        {
            Unlock(session);
            mSessions.Remove(session.Id);
        }

        private void EndSessions(Connection connection)
        {
            foreach (Session session in mSessions.Values.Where(s => s.Connection == connection).ToList())
                End(session);
        }

        /// <summary>
        /// Writes to a module's memory; a write to the interrupt register raises the PXI interrupt
        /// with the value written as its context.
        /// </summary>
        private void Write(Module module, short space, long offset, ReadOnlySpan<byte> data)
        {
            data.CopyTo(module.Memory(space, offset, data.Length));
            if (space != InterruptSpace || offset != InterruptRegister)
                return;
            int context = 0;
            for (int i = 0; i < Math.Min(4, data.Length); i++)
                context |= data[i] << (8 * i);
            int eventType = (int)VisaEvents.PxiInterrupt;
            foreach (Session session in mSessions.Values.Where(s => s.Module == module))
            {
                if (session.Queued.Contains(eventType))
                    session.Events.Add(new[] { eventType, context });
                int userHandle;
                if (session.Handled.Contains(eventType) && session.Handlers.TryGetValue(eventType, out userHandle))
                    session.Connection.Write(Packet(Commands.Interrupt, 0, session.Id, Ints(userHandle, eventType, context)));
            }
            Monitor.PulseAll(mState);
        }

        /// <summary>
        /// Waits, with the state lock released, until ready() holds or the timeout has passed.
        /// </summary>
        private bool WaitFor(Func<bool> ready, int timeout)
        {
            var clock = Stopwatch.StartNew();
            while (!ready())
            {
                int left = timeout - (int)clock.ElapsedMilliseconds;
                if (left <= 0)
                    return false;
                Monitor.Wait(mState, left);
            }
            return true;
        }

        private int WaitOnEvent(Session session, int eventType, int timeout)
        {
            if (!WaitFor(() => session.Events.Any(e => e[0] == eventType), timeout))
                throw new VisaException(VisaException.Timeout, "VI_ERROR_TMO: no event within " + timeout + " ms");
            int[] oldest = session.Events.First(e => e[0] == eventType);
            session.Events.Remove(oldest);
            return oldest[1];
        }

        private byte[] PeerTransfer(Commands command, BinaryReader args)
        {
            int vi = args.ReadInt32();
            Session session;
            bool known = mSessions.TryGetValue(vi, out session);
            switch (command)
            {
                case Commands.StartPeerTransferAsync:
                    int srcVi = args.ReadInt32();
                    short srcSpace = args.ReadInt16();
                    long srcOffset = args.ReadInt64();
                    int destVi = args.ReadInt32();
                    short destSpace = args.ReadInt16();
                    long destOffset = args.ReadInt64();
                    long length = args.ReadInt64();
                    try
                    {
                        Session master = Find(vi);
                        byte[] data = Find(srcVi).Module.Memory(srcSpace, srcOffset, length).ToArray();
                        Write(Find(destVi).Module, destSpace, destOffset, data);
                        int jobId = mNextJobId++;
                        master.FinishedJobs.Add(jobId);
                        Monitor.PulseAll(mState);
                        return Ints(jobId, 0);
                    }
                    catch (VisaException ex)
                    {
                        mPeerErrors[vi] = ex.Message;
                        return Ints(0, ex.Status);
                    }
                case Commands.TerminatePeerTransfer:
                    args.ReadInt16();
                    return Ints(known && session.FinishedJobs.Remove(args.ReadInt32()) ? 0 : VisaException.InvalidJobId);
                case Commands.EnableEventPeerTransfer:
                case Commands.DisableEventPeerTransfer:
                    if (!known)
                        return Ints(VisaException.InvalidObject);
                    session.PeerEventsEnabled = command == Commands.EnableEventPeerTransfer;
                    return Ints(0);
                case Commands.WaitOnEventPeerTransfer:
                    int inEventType = args.ReadInt32(), timeout = args.ReadInt32(), outEventType = args.ReadInt32();
                    if (!known)
                        return Ints(VisaException.InvalidObject, outEventType, 0);
                    if (!session.PeerEventsEnabled)
                        return Ints(VisaException.NotEnabled, outEventType, 0);
                    if (!WaitFor(() => session.FinishedJobs.Count > 0, timeout))
                        return Ints(VisaException.Timeout, outEventType, 0);
                    session.FinishedJobs.RemoveAt(0);
                    return Ints(0, inEventType, 0);
                default:
                    string text;
                    return Text(mPeerErrors.TryGetValue(vi, out text) ? text : string.Empty);
            }
        }

        /// <summary>
        /// A client connection; whole packets are written under its lock.
        /// </summary>
        private sealed class Connection
        {
            public Connection(Socket socket)
            {
                Socket = socket;
                Stream = new NetworkStream(socket);
            }

            public Socket Socket { get; }

            public NetworkStream Stream { get; }

            public void Write(byte[] packet)
            {
                lock (this)
                {
                    Stream.Write(packet, 0, packet.Length);
                }
            }
        }

        /// <summary>
        /// A mapped window of a module's address space.
        /// </summary>
        private sealed class Map
        {
            public short Space;
            public long Offset;
            public long Size;
        }

        /// <summary>
        /// An open VISA session.
        /// </summary>
        private sealed class Session
        {
            public Session(int id, Module module, Connection connection)
            {
                Id = id;
                Module = module;
                Connection = connection;
                Attributes[AgVisa32.VI_ATTR_MODEL_CODE] = module.ModelCode;
                Attributes[AgVisa32.VI_ATTR_SLOT] = module.Slot;
                Attributes[AttrSoftwareTriggerBusNumber] = module.TriggerBusNumber;
            }

            public int Id { get; }

            public Module Module { get; }

            public Connection Connection { get; }

            public bool Is64BitIoSupported { get; set; }

            public Dictionary<int, long> Attributes { get; } = new Dictionary<int, long>();

            /// <summary>
            /// User handle given to InstallHandler, by event type.
            /// </summary>
            public Dictionary<int, int> Handlers { get; } = new Dictionary<int, int>();

            /// <summary>
            /// Event types enabled for the handler mechanism.
            /// </summary>
            public HashSet<int> Handled { get; } = new HashSet<int>();

            /// <summary>
            /// Event types enabled for the queue mechanism.
            /// </summary>
            public HashSet<int> Queued { get; } = new HashSet<int>();

            /// <summary>
            /// Queued events (event type, context), oldest first.
            /// </summary>
            public List<int[]> Events { get; } = new List<int[]>();

            public Map Map { get; set; }

            /// <summary>
            /// Base address of this session's map.
            /// </summary>
            public long MapBase
            {
                get { return (long)Id << 32; }
            }

            public bool PeerEventsEnabled { get; set; }

            /// <summary>
            /// Finished peer-transfer jobs of which this session is the master, oldest first.
            /// </summary>
            public List<int> FinishedJobs { get; } = new List<int>();

            public long Attribute(int attribute)
            {
                long value;
                return Attributes.TryGetValue(attribute, out value) ? value : 0;
            }

            /// <summary>
            /// Offset in the mapped space of width bytes at offset from the map's base.
            /// </summary>
            public long Mapped(long offset, int width)
            {
                if (Map == null || offset < 0 || offset + width > Map.Size)
                    throw new VisaException(VisaException.InvalidOffset, "VI_ERROR_INV_OFFSET: 0x" + offset.ToString("X") + " is outside the map");
                return Map.Offset + offset;
            }
        }
    }
}
