namespace Keysight.ModularInstruments.Common.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Socket version of VISA IO session.
    /// </summary>
    public class VisaSocketSession : ISession, IDisposable
    {
        #region --- Private data ---

        // session attribute codes
        private const int AttrSoftwareTriggerBusNumber = 0x3FFF020A;
        private const int AttrDmaEnabled = 0x3FFF001E;
        private const int AttrSourceIncrement = 0x3FFF0040;
        private const int AttrDestinationIncrement = 0x3FFF0041;
        private const int AttrReadThreshold = 0x0FFF0054;
        private const int AttrWriteThreshold = 0x0FFF0055;
        private const int AttrDmaChannel = 0x0FFF0057;

        /// <summary>
        /// Actual timeout using for Read in milliseconds
        /// </summary>
        private int mDefaultTimeout = 5000;

        private readonly object mIoResource;

        private short mModelCode = -1;
        private string mModelName;

        private short mSlot = -1;

        private short mTriggerBusNumber = -1;

        private bool mIs64BitIoSupported = true;

        // memory map
        private IntPtr mMappedAddress = IntPtr.Zero;

        // eventHandler
        private AgVisa32.viEventHandler mEventHandler = null;

        // cache interrupt exception
        private Exception mCachedInterruptException = null;

        /// <summary>
        /// Socket connection.
        /// </summary>
        protected readonly VisaSocketConnection mConnection;

        /// <summary>
        /// Socket packet.
        /// </summary>
        protected VisaSocketPacket mPacket;

        #endregion

        #region --- Enumerations ---

        /// <summary>
        /// Socket protocol commands.
        /// </summary>
        public enum VisaSocketCommands : byte
        {
            /// <summary>
            /// Nop.
            /// </summary>
            Nop = 0,

            /// <summary>
            /// Exit.
            /// </summary>
            Exit = 1,

            /// <summary>
            /// Echo.
            /// </summary>
            Echo = 2,

            /// <summary>
            /// Response.
            /// </summary>
            Response = 3,

            /// <summary>
            /// Exception.
            /// </summary>
            Exception = 4,

            /// <summary>
            /// Interrupt.
            /// </summary>
            Interrupt = 5,

            /// <summary>
            /// Get 64 bit io flag.
            /// </summary>
            GetIs64BitIoSupported = 6,

            /// <summary>
            /// Set 64 bit io flag.
            /// </summary>
            SetIs64BitIoSupported = 7,

            /// <summary>
            /// viLockSession.
            /// </summary>
            LockSession = 8,

            /// <summary>
            /// viUnlockSession.
            /// </summary>
            UnlockSession = 9,

            /// <summary>
            /// viFindRsrc.
            /// </summary>
            FindResources = 10,

            /// <summary>
            /// viOpen.
            /// </summary>
            Open = 11,

            /// <summary>
            /// viClose.
            /// </summary>
            Close = 12,

            /// <summary>
            /// viGetAttribute (string).
            /// </summary>
            GetSessionAttribute_String = 13,

            /// <summary>
            /// viGetAttribute (short).
            /// </summary>
            GetSessionAttribute_Short,

            /// <summary>
            /// viGetAttribute (int).
            /// </summary>
            GetSessionAttribute_Int,

            /// <summary>
            /// viGetAttribute (long).
            /// </summary>
            GetSessionAttribute_Long,

            /// <summary>
            /// viSetAttribute (short).
            /// </summary>
            SetSessionAttribute_Short,

            /// <summary>
            /// viSetAttribute (int).
            /// </summary>
            SetSessionAttribute_Int,

            /// <summary>
            /// viSetAttribute (long).
            /// </summary>
            SetSessionAttribute_Long,

            /// <summary>
            /// viInstallHandler.
            /// </summary>
            InstallHandler,

            /// <summary>
            /// viUninstallHandler.
            /// </summary>
            UninstallHandler,

            /// <summary>
            /// viEnableEvent.
            /// </summary>
            EnableEvent,

            /// <summary>
            /// viDisableEvent.
            /// </summary>
            DisableEvent,

            /// <summary>
            /// viWaitOnEvent.
            /// </summary>
            WaitOnEvent,

            /// <summary>
            /// viIn8.
            /// </summary>
            In8,

            /// <summary>
            /// viIn16.
            /// </summary>
            In16,

            /// <summary>
            /// viIn32.
            /// </summary>
            In32,

            /// <summary>
            /// viIn64.
            /// </summary>
            In64,

            /// <summary>
            /// viOut8.
            /// </summary>
            Out8,

            /// <summary>
            /// viOut16.
            /// </summary>
            Out16,

            /// <summary>
            /// viOut32.
            /// </summary>
            Out32,

            /// <summary>
            /// viOut64.
            /// </summary>
            Out64,

            /// <summary>
            /// viMoveOut8.
            /// </summary>
            MoveOut8,

            /// <summary>
            /// viMoveOut16.
            /// </summary>
            MoveOut16,

            /// <summary>
            /// viMoveOut32.
            /// </summary>
            MoveOut32,

            /// <summary>
            /// viMoveOut32PageAligned.
            /// </summary>
            MoveOut32PageAligned,

            /// <summary>
            /// viMoveOut64.
            /// </summary>
            MoveOut64,

            /// <summary>
            /// viMoveIn8.
            /// </summary>
            MoveIn8,

            /// <summary>
            /// viMoveIn8PageAligned.
            /// </summary>
            MoveIn8PageAligned,

            /// <summary>
            /// viMoveIn16.
            /// </summary>
            MoveIn16,

            /// <summary>
            /// viMoveIn16PageAligned.
            /// </summary>
            MoveIn16PageAligned,

            /// <summary>
            /// viMoveIn32.
            /// </summary>
            MoveIn32,

            /// <summary>
            /// viMoveIn32PageAligned.
            /// </summary>
            MoveIn32PageAligned,

            /// <summary>
            /// viMoveIn64.
            /// </summary>
            MoveIn64,

            /// <summary>
            /// viMapAddress.
            /// </summary>
            MapAddress,

            /// <summary>
            /// viUnmapAddress.
            /// </summary>
            UnmapAddress,

            /// <summary>
            /// viPeek8.
            /// </summary>
            Peek8,

            /// <summary>
            /// viPeek16.
            /// </summary>
            Peek16,

            /// <summary>
            /// viPeek32.
            /// </summary>
            Peek32,

            /// <summary>
            /// viPeek64.
            /// </summary>
            Peek64,

            /// <summary>
            /// viPoke8.
            /// </summary>
            Poke8,

            /// <summary>
            /// viPoke16.
            /// </summary>
            Poke16,

            /// <summary>
            /// viPoke32.
            /// </summary>
            Poke32,

            /// <summary>
            /// viPoke64.
            /// </summary>
            Poke64,

            /// <summary>
            /// viStartPeerTransferAsync.
            /// </summary>
            StartPeerTransferAsync,

            /// <summary>
            /// viTerminatePeerTransfer.
            /// </summary>
            TerminatePeerTransfer,

            /// <summary>
            /// viEnableEventPeerTransfer.
            /// </summary>
            EnableEventPeerTransfer,

            /// <summary>
            /// viDisableEventPeerTransfer.
            /// </summary>
            DisableEventPeerTransfer,

            /// <summary>
            /// viWaitOnEventPeerTransfer.
            /// </summary>
            WaitOnEventPeerTransfer,

            /// <summary>
            /// viLastPeerTansferErrorDescription.
            /// </summary>
            LastPeerTansferErrorDescription,

            /// <summary>
            /// Undefined.
            /// </summary>
            Undefined = 61,
        }
        #endregion
        /// <summary>
        /// Default VisaSocketServer port.
        /// </summary>
        public const int DEFAULT_SOCKET_PORT = 5035;
        #region Constructor

        /// <summary>
        /// Creates VisaSocketSession (from std console application).
        /// </summary>
        public VisaSocketSession()
            : this(AddressSpace.PxiBar0, 0x430, Dns.GetHostName(), DEFAULT_SOCKET_PORT, true)
        { }

        /// <summary>
        /// Creates VisaSocketSession.
        /// </summary>
        /// <param name="slotNumberAddressSpace">Slot address space.</param>
        /// <param name="slotNumberRegisterAddress">Register of the slot number.</param>
        /// <param name="serverName">Name of the computer with the VisaSocketServer running.</param>
        /// <param name="serverPort">Server's socket port (Use 0 for default port):
        /// port = 5034 for visa32.dll
        /// port = 5035 for visa64.dll.</param>
        /// <param name="noDelay">Set noDelay flag.</param>
        public VisaSocketSession(AddressSpace slotNumberAddressSpace, short slotNumberRegisterAddress, 
                                    string serverName, int serverPort, bool noDelay)
        {
            SlotNumberAddressSpace = slotNumberAddressSpace;
            SlotNumberRegisterAddress = slotNumberRegisterAddress;
            ServerName = serverName;
            ServerPort = serverPort == 0 ? DEFAULT_SOCKET_PORT : serverPort;
            IsSimulated = false;
            // The session object itself is the lock for all I/O. Secondary sessions copy this
            // reference, so every session sharing one connection locks the same object, and one
            // request and its reply are never interleaved with another's on the socket.
            mIoResource = this;

            // NoDelay is set when the connection is created, so it is already in place before the
            // first Connect below or a later call to Connect.
            mConnection = new VisaSocketConnection() { NoDelay = noDelay };

            // connect only if serverName is specified
            if (!string.IsNullOrEmpty(ServerName))
            {
                mConnection.Connect(ServerName, ServerPort);
                mPacket = mConnection.Packet;
            }
        }

        /// <summary>
        /// Creates secondary VisaSocketSession (use VisaSocketSession.CreateSession to create new session).
        /// </summary>
        /// <param name="master">Master session (parent).</param>
        protected VisaSocketSession(VisaSocketSession master)
        {
            // Shares the master's lock object, so calls on the master and its secondary sessions
            // are serialized against each other over the one connection.
            mIoResource = master.mIoResource;
            SlotNumberMethod = master.SlotNumberMethod;
            TriggerBusNumberMethod = master.TriggerBusNumberMethod;
            SlotNumberAddressSpace = master.SlotNumberAddressSpace;
            SlotNumberRegisterAddress = master.SlotNumberRegisterAddress;
            ServerName = master.ServerName;
            ServerPort = master.ServerPort;
            // SessionID is still 0 here, so the property setter only stores the flag. It is sent
            // to the server later, when Open replays it.
            Is64BitIoSupported = master.Is64BitIoSupported;
            IsSimulated = master.IsSimulated;

            // The connection is shared, not copied. Dispose releases it only once no session is
            // registered on it.
            mConnection = master.mConnection;
            mPacket = mConnection.Packet;
        }

        #endregion

        #region --- Public readonly properties ---

        /// <summary>
        /// Gets or sets slot number call back.
        /// </summary>
        public VisaSession.SlotNumberDelegate SlotNumberMethod { get; set; }

        /// <summary>
        /// Gets or sets trigger bus number call back.
        /// </summary>
        public VisaSession.TriggerBusNumberDelegate TriggerBusNumberMethod { get; set; }

        /// <summary>
        /// Slot address space.
        /// </summary>
        public AddressSpace SlotNumberAddressSpace { get; set; }

        /// <summary>
        /// Slot number register.
        /// </summary>
        public short SlotNumberRegisterAddress { get; set; }

        /// <summary>
        /// Name of the remote computer with the VisaSocketServer running.
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// Server's socket port (Use 0 for default port):
        /// port = 5034 for visa32.dll
        /// port = 5035 for visa64.dll.
        /// </summary>
        public int ServerPort { get; private set; }

        /// <summary>
        /// Connects (reconnects) to the VisaSocket server using current property values.
        /// </summary>
        public void Connect()
        {
            // Taken under the shared lock so a reconnect cannot start in the middle of another
            // session's request/reply exchange.
            lock (mIoResource)
            {
                mConnection.Connect(ServerName, ServerPort);
                mPacket = mConnection.Packet;
            }
        }

        /// <summary>
        /// Disconnects from the server.
        /// </summary>
        public void Disconnect()
        {
            // Under the shared lock for the same reason as Connect: the socket is not torn down
            // while a reply is being read.
            lock (mIoResource)
            {
                mConnection.Disconnect();
            }
        }

        /// <summary>
        /// Interrupt support (internal).
        /// </summary>
        /// <param name="args">Interrupt parameters.</param>
        internal void FireEventHandler(object args)
        {
            // With no handler installed, the interrupt is dropped without notice.
            if (mEventHandler != null)
            {
                try
                {
                    // handle interrupt
                    object[] arr = (object[])args;
                    // The arguments must be an object array of three boxed ints: event type,
                    // context and user handle. Any other shape throws here, and that exception is
                    // cached like a handler failure.
                    int eventType = (int)arr[0];
                    int context = (int)arr[1];
                    int userHandle = (int)arr[2];
                    mEventHandler(SessionID, eventType, context, userHandle);
                }
                catch (Exception exception)
                {
                    // The exception is stored, not rethrown, so a failing handler does not
                    // propagate into whatever code dispatched the interrupt.
                    mCachedInterruptException = exception;
                }
            }
        }
        #endregion

        #region --- ISession Members ---

        /// <summary>
        /// Does all the cleanup when dispose is called.
        /// </summary>
        public void Dispose()
        {
            // ensure no event handling is being made.
            // Shouldn't be necessary if closing is correct
            mEventHandler = null;
            // Close
            try
            {
                // Close sends a request under the current SessionID, so it is skipped when the
                // session was never opened or is already closed (id 0).
                if (SessionID != 0)
                {
                    Close();
                }
            }
            catch
            {
                // Discard any error, but no longer count this session on the connection
                mConnection.Unregister(this);
            }
            // The connection may be shared with other sessions and is disposed only once none
            // remain registered on it.
            if (mConnection != null && mConnection.IsEmpty)
            {
                mConnection.Dispose();
            }
        }

        /// <summary>
        /// Creates new ISession communication session object.
        /// </summary>
        /// <returns>New session.</returns>
        public ISession CreateSession()
        {
            // The new session shares this session's connection, lock and settings, but starts
            // closed (SessionID 0) until it is opened itself.
            return new VisaSocketSession(this);
        }

        /// <summary>
        /// Gets session id (VISA vi).
        /// </summary>
        public int SessionID { get; private set; }

        /// <summary>
        /// Gets ISession communication resource.
        /// </summary>
        public object Resource { get { return mIoResource; } }

        /// <summary>
        /// Gets the resource descriptor specified when this session was opened.
        /// This property returns null if this object's GetResourceInfo method has not been called.
        /// </summary>
        public string ResourceDescriptor { get; private set; }

        /// <summary>
        /// Gets a value that indicates if the session is opened.
        /// </summary>
        public bool IsOpen { get { return SessionID != 0; } }

        /// <summary>
        /// Use only if you know that the system's BIOS supports 64-bit memory addressing in the PXI 
        /// or PXTP memory space, and that 64-bit addressing is enabled on the controller.
        /// Note that this property must be called after the GetResourceInfo or FindResources (static) method but 
        /// before the OpenSession method is called.
        /// Example:
        ///           IResourceManager rm = ResourceManager.GetLocalManager();
        ///           rm.FindResources("PXI0::1::INSTR");
        ///           IDCAPwrSmu c = new IDCAPwrSmu();
        ///           c.Is64BitIoSupported = true;
        ///           c.Initialize("PXI1::2::INSTR");
        /// </summary>
        public bool Is64BitIoSupported
        {
            // Returns the locally stored flag. No request is sent to the server.
            get { return mIs64BitIoSupported; }
            set
            {
                lock (mIoResource)
                {
                    // The flag is always stored, so a value set while closed takes effect when
                    // Open replays it.
                    mIs64BitIoSupported = value;
                    // Only an open session has an id the server can attach the flag to. While
                    // closed, only the local value changes.
                    if (SessionID != 0)
                    {
                        // Command codes go on the wire as bytes. Enum members after
                        // GetSessionAttribute_String are numbered implicitly, so inserting or
                        // reordering members shifts every later code sent to the server.
                        mPacket.Start(SessionID, VisaSocketCommands.SetIs64BitIoSupported);
                        mPacket.Add((byte)(value ? 1 : 0));
                        mPacket.Send();
                    }
                }
            }
        }

        /// <summary>
        /// Gets resource info for resource.
        /// Note that this method must be called before the Open method is called.
        /// </summary>
        /// <param name="filter">Resource filter.</param>
        /// <returns>Array of VISA resource addresses.</returns>
        public IEnumerable<string> FindResources(string filter)
        {
            // The request uses session id 0 because no session has to be open to search for
            // resources.
            lock (mIoResource)
            {
                // create packet
                mConnection.Send(0, VisaSocketCommands.FindResources, filter);
                // The whole result comes back as one string.
                string reply = mConnection.ReadString();
                // process response  
                // Entries may be separated by commas or semicolons, and empty entries are dropped.
                // For example, "A,,B;C" yields A, B, C, and an empty reply yields an empty list.
                string[] resources = reply.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> lst = new List<string>();
                foreach (string r in resources)
                {
                    lst.Add(r);
                }
                return lst;
            }
        }

        /// <summary>
        /// Opens VISA IO session to an addressed PXI module.
        /// </summary>
        /// <param name="resource">Resource string.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <param name="simulated">Indicates simulation setting.</param>
        public void Open(string resource, int timeout, bool simulated)
        {
            Open(resource, timeout, simulated, true);
        }

        /// <summary>
        /// Opens VISA IO session to an addressed PXI module.
        /// </summary>
        /// <param name="resource">Resource string.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <param name="simulated">Indicates simulation setting.</param>
        /// <param name="exclusive">Indicates 'exclusive' flag.</param>
        public void Open(string resource, int timeout, bool simulated, bool exclusive)
        {
            lock (mIoResource)
            {
                // The descriptor is recorded before the request is sent, so it is already set if
                // the open fails.
                ResourceDescriptor = resource;
                Timeout = timeout;
                // Remembered so Reset can restore this value after Timeout has been changed.
                mDefaultTimeout = timeout;
                // The open request is one comma-separated string: resource, timeout, then 1 or 0
                // for exclusive. For example, "PXI1::2::INSTR,5000,1".
                mConnection.Send(0, VisaSocketCommands.Open, string.Format("{0},{1},{2}", resource, timeout, 
                                (exclusive ? "1" : "0")));
                // The reply is the new session id. The cached slot, model and trigger-bus values
                // belong to whatever was open before, so they are marked as not fetched (-1 or
                // empty).
                SessionID = mConnection.Read32();
                mSlot = -1;
                mModelCode = -1;
                mTriggerBusNumber = -1;
                mModelName = string.Empty;
                // An exclusive open counts as holding the lock, with no shared key.
                IsSessionLocked = exclusive;
                SharedLockKey = string.Empty;

                // Now that SessionID is nonzero, assigning through the property sends the stored
                // flag to the server for this session.
                Is64BitIoSupported = mIs64BitIoSupported;

                // Registered on the connection after the id is known. Dispose relies on this
                // registration to decide when the connection can be released.
                mConnection.Register(this);
            }
        }

        /// <summary>
        /// Resets the session and returns it to its default state.
        /// </summary>
        public void Reset()
        {
            // Only the timeout is restored. Cached attributes, locks and handlers are left
            // unchanged.
            Timeout = mDefaultTimeout;
        }

        /// <summary>
        /// Closes VISA IO session.
        /// </summary>
        public void Close()
        {
            lock (mIoResource)
            {
                // Closing sends the request under the current id even if it is 0. Dispose avoids
                // that case by checking IsOpen first.
                mConnection.Send(SessionID, VisaSocketCommands.Close);
                // The one-byte reply is read to consume the server's response before this session
                // is unregistered and its id cleared.
                mConnection.Read8();
                mConnection.Unregister(this);
                // An id of 0 marks the session as closed. IsOpen and Dispose both test for it.
                SessionID = 0;
                // Cached values are reset so the next open fetches them again from the new
                // resource.
                mSlot = -1;
                mModelCode = -1;
                mTriggerBusNumber = -1;
                mModelName = string.Empty;
                IsSessionLocked = false;
                SharedLockKey = string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates if the session is simulated.
        /// </summary>
        public bool IsSimulated { get; set; }

        /// <summary>
        /// Gets a value that indicates if the session is exclusively locked.
        /// </summary>
        public bool IsSessionLocked { get; private set; }

        /// <summary>
        /// Gets a value with the returned shared lock access key.
        /// </summary>
        public string SharedLockKey { get; private set; }

        /// <summary>
        /// Locks session and returns lock key.
        /// </summary>
        /// <param name="exclusive">Lock type: exlusive (true), or shared (false).</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <param name="key">Shared lock key; It is ignored for exclusive lock.</param>
        /// <returns>Access key; It null for exclusive lock.</returns>
        public string LockSession(bool exclusive, int timeout, string key)
        {
            // Checked before taking the lock, so a closed session fails without touching the
            // connection.
            if (SessionID == 0)
            {
                throw new IOException("Cannot lock a closed VisaSession.");
            }
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.LockSession);
                // Lock type is sent as one byte: 1 for exclusive, 0 for shared. The key is always
                // sent, even though it only matters for a shared lock.
                mPacket.Add((byte)(exclusive ? 1 : 0));
                mPacket.Add(timeout);
                mPacket.Add(key);
                mPacket.Send();
                // The server's reply string becomes the shared key. It is read for exclusive locks
                // too, so the reply is always consumed.
                SharedLockKey = mConnection.ReadString();
            }
            // Set only after the reply is read, so a failed exchange leaves the local state
            // unchanged.
            IsSessionLocked = true;
            return SharedLockKey;
        }

        /// <summary>
        /// Unlocks previously locked session.
        /// </summary>
        public void UnlockSession()
        {
            lock (mIoResource)
            {
                // No reply is read. The local lock state is cleared right after the request is
                // sent.
                mConnection.Send(SessionID, VisaSocketCommands.UnlockSession);
            }
            IsSessionLocked = false;
            SharedLockKey = string.Empty;
        }

        /// <summary>
        /// Gets or sets the session resource timeout value in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Installs a handler for an event type.
        /// </summary>
        /// <param name="eventType">Event type code.</param>
        /// <param name="eventHandler">Event handler.</param>
        /// <param name="parm">The value that is passed to the handler.</param>
        public void InstallHandler(VisaEvents eventType, AgVisa32.viEventHandler eventHandler, int parm)
        {
            lock (mIoResource)
            {
                // Only one handler is kept per session. Installing replaces any earlier handler
                // locally before the server is told.
                mEventHandler = eventHandler;
                mPacket.Start(SessionID, VisaSocketCommands.InstallHandler);
                mPacket.Add((int)eventType);
                mPacket.Add(parm);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Uninstalls a handler for an event type.
        /// </summary>
        /// <param name="eventType">Event type code.</param>
        /// <param name="eventHandler">Event handler.</param>
        /// <param name="parm">The value that is passed to the handler.</param>
        public void UninstallHandler(VisaEvents eventType, AgVisa32.viEventHandler eventHandler, int parm)
        {
            lock (mIoResource)
            {
                // Delegates are compared by target and method, so a handler passed again as the same
                // method group matches. Any other handler is ignored, and nothing is sent to the server.
                if (mEventHandler == eventHandler)
                {
                    mEventHandler = null;
                    mPacket.Start(SessionID, VisaSocketCommands.UninstallHandler);
                    mPacket.Add((int)eventType);
                    mPacket.Add(parm);
                    mPacket.Send();
                }
            }
        }

        /// <summary>
        /// Enables an event type.
        /// </summary>
        /// <param name="eventType">Event type code.</param>
        /// <param name="mechanism">Action mechanism.</param>
        public void EnableEvent(VisaEvents eventType, EventMechanism mechanism)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.EnableEvent);
                mPacket.Add((int)eventType);
                // The mechanism is sent as a 16-bit value after the 32-bit event type. The server
                // reads the fields in this order.
                mPacket.Add((short)mechanism);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Disable an event type.
        /// </summary>
        /// <param name="eventType">Event type code.</param>
        /// <param name="mechanism">Action mechanism.</param>
        public void DisableEvent(VisaEvents eventType, EventMechanism mechanism)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.DisableEvent);
                mPacket.Add((int)eventType);
                mPacket.Add((short)mechanism);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Waits on an event.
        /// </summary>
        /// <param name="eventType">Event type code.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        public void WaitOnEvent(VisaEvents eventType, int timeout)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.WaitOnEvent);
                mPacket.Add((int)eventType);
                mPacket.Add(timeout);
                mPacket.Send();
                // The 32-bit reply is read to clear it from the connection, and its value is
                // discarded.
                mConnection.Read32();
            }
        }

        /// <summary>
        /// Gets session attribute (string).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Out parameter.</param>
        public void GetSessionAttribute(int attribute, out string value)
        {
            lock (mIoResource)
            {
                // Each getter sends the attribute code and reads a reply whose width matches the
                // overload: string, 16, 32 or 64 bits.
                mConnection.Send(SessionID, VisaSocketCommands.GetSessionAttribute_String, attribute);
                value = mConnection.ReadString();
            }
        }

        /// <summary>
        /// Gets session attribute (short).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Out parameter.</param>
        public void GetSessionAttribute(int attribute, out short value)
        {
            lock (mIoResource)
            {
                mConnection.Send(SessionID, VisaSocketCommands.GetSessionAttribute_Short, attribute);
                value = mConnection.Read16();
            }
        }

        /// <summary>
        /// Gets session attribute (int).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Out parameter.</param>
        public void GetSessionAttribute(int attribute, out int value)
        {
            lock (mIoResource)
            {
                mConnection.Send(SessionID, VisaSocketCommands.GetSessionAttribute_Int, attribute);
                value = mConnection.Read32();
            }
        }

        /// <summary>
        /// Gets session attribute (long).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Out parameter.</param>
        public void GetSessionAttribute(int attribute, out long value)
        {
            lock (mIoResource)
            {
                mConnection.Send(SessionID, VisaSocketCommands.GetSessionAttribute_Long, attribute);
                value = mConnection.Read64();
            }
        }

        /// <summary>
        /// Gets session attribute (int).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <returns>Value.</returns>
        public int GetSessionAttribute(int attribute)
        {
            lock (mIoResource)
            {
                mConnection.Send(SessionID, VisaSocketCommands.GetSessionAttribute_Int, attribute);
                return mConnection.Read32();
            }
        }

        /// <summary>
        /// Sets session attribute (short).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Value.</param>
        public void SetSessionAttribute(int attribute, short value)
        {
            lock (mIoResource)
            {
                // Setters send no reply read. The value width follows the overload chosen by the
                // caller's argument type.
                mPacket.Start(SessionID, VisaSocketCommands.SetSessionAttribute_Short);
                mPacket.Add(attribute);
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Sets session attribute (int).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Value.</param>
        public void SetSessionAttribute(int attribute, int value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.SetSessionAttribute_Int);
                mPacket.Add(attribute);
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Sets session attribute (long).
        /// </summary>
        /// <param name="attribute">Attribute code.</param>
        /// <param name="value">Value.</param>
        public void SetSessionAttribute(int attribute, long value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.SetSessionAttribute_Long);
                mPacket.Add(attribute);
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Reads 8-bit value from addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <returns>Value.</returns>
        public int In8(short bar, int barOffset)
        {
            lock (mIoResource)
            {
                // Bar and offset travel in the packet header. The one-byte reply is widened to int
                // without sign extension.
                mPacket.Start(SessionID, VisaSocketCommands.In8, bar, barOffset);
                mPacket.Send();
                return mConnection.Read8();
            }
        }

        /// <summary>
        /// Reads 16-bit value from addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <returns>Value.</returns>
        public int In16(short bar, int barOffset)
        {
            lock (mIoResource)
            {
                // The 16-bit reply is returned as int and keeps its sign, so 0xFFFF comes back as
                // -1.
                mPacket.Start(SessionID, VisaSocketCommands.In16, bar, barOffset);
                mPacket.Send();
                return mConnection.Read16();
            }
        }

        /// <summary>
        /// Reads 32-bit value from addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <returns>Value.</returns>
        public int In32(short bar, int barOffset)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.In32, bar, barOffset);
                mPacket.Send();
                return mConnection.Read32();
            }
        }

        /// <summary>
        /// Writes 8-bit value to addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="value">Value.</param>
        public void Out8(short bar, int barOffset, int value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Out8, bar, barOffset);
                // Only the low 8 bits are sent. For example, 0x1FF goes out as 0xFF.
                mPacket.Add((byte)value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Writes 16-bit value to addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="value">Value.</param>
        public void Out16(short bar, int barOffset, int value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Out16, bar, barOffset);
                // Only the low 16 bits are sent. For example, 0x12345 goes out as 0x2345.
                mPacket.Add((short)value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Writes 32-bit value to addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="value">Value.</param>
        public virtual void Out32(short bar, int barOffset, int value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Out32, bar, barOffset);
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Writes 64-bit value to addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="value">Value.</param>
        public void Out64(short bar, long barOffset, long value)
        {
            lock (mIoResource)
            {
                // The offset goes into the header as a 32-bit int, so bits above 32 are dropped.
                // For example, 0x1_0000_0004 is sent as 4.
                mPacket.Start(SessionID, VisaSocketCommands.Out64, bar, (int)barOffset);
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="length">Number of bytes to write.</param>
        /// <param name="dataArray">Data array.</param>
        public void MoveOut64(short bar, long barOffset, int length, long[] dataArray)
        {
            lock (mIoResource)
            {
                // As with Out64, the long offset is narrowed to 32 bits for the header.
                mPacket.Start(SessionID, VisaSocketCommands.MoveOut64, bar, (int)barOffset);
                // Header and data go out together. No reply is read, so the call returns as soon
                // as the data is sent.
                mPacket.AddAndSend(dataArray, 0, length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="length">Number of bytes to write.</param>
        /// <param name="dataArray">Data array.</param>
        public void MoveOut32PageAligned(short bar, long barOffset, int length, int[] dataArray)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.MoveOut32PageAligned, bar, (int)barOffset);
                mPacket.AddAndSend(dataArray, 0, length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="length">Number of bytes to write.</param>
        /// <param name="dataArray">Data array.</param>
        public void MoveOut32(short bar, long barOffset, int length, int[] dataArray)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.MoveOut32, bar, (int)barOffset);
                mPacket.AddAndSend(dataArray, 0, length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="length">Number of bytes to write.</param>
        /// <param name="dataArray">Data array.</param>
        public void MoveOut16(short bar, long barOffset, int length, short[] dataArray)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.MoveOut16, bar, (int)barOffset);
                mPacket.AddAndSend(dataArray, 0, length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="length">Number of bytes to write.</param>
        /// <param name="dataArray">Data array.</param>
        public void MoveOut8(short bar, long barOffset, int length, byte[] dataArray)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.MoveOut8, bar, (int)barOffset);
                mPacket.AddAndSend(dataArray, 0, length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Reads 64-bit value from addressed device.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <returns>Value.</returns>
        public long In64(short bar, long barOffset)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.In64, bar, (int)barOffset);
                mPacket.Send();
                return mConnection.Read64();
            }
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="numToRead">Number of value to read.</param>
        /// <returns>Data array.</returns>
        public long[] MoveIn64(short bar, long barOffset, int numToRead)
        {
            // The array is sized by numToRead. A negative count throws here, before anything is
            // sent.
            long[] instrumentData = new long[numToRead];
            MoveIn64(bar, barOffset, numToRead, instrumentData);
            return instrumentData;
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="numToRead">Number of value to read.</param>
        /// <param name="data">Data array.</param>
        public void MoveIn64(short bar, long barOffset, int numToRead, long[] data)
        {
            lock (mIoResource)
            {
                // Validated inside the lock but before the packet starts, so an undersized array
                // leaves nothing half-written on the connection.
                if (data == null || data.Length < numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn64, bar, (int)barOffset);
                // The element count follows the header, so the server knows how many values to
                // return.
                mPacket.Add(numToRead);
                mPacket.Send();
                // The reply header has to announce numToRead × 8 bytes. For example, 100 values
                // means 800 bytes.
                mConnection.ReadResponseHeader(numToRead * 8);
                mConnection.ReadData(0, numToRead, data);
                // Completes the reply, so the connection is ready for the next exchange under the
                // lock.
                mConnection.ReadDone();
            }
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="numToRead">Number of value to read.</param>
        /// <returns>Data array.</returns>
        public int[] MoveIn32(short bar, long barOffset, int numToRead)
        {
            int[] instrumentData = new int[numToRead];
            MoveIn32(bar, barOffset, instrumentData, numToRead);
            return instrumentData;
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="numToRead">Number of value to read.</param>
        /// <returns>Data array.</returns>
        public int[] MoveIn32PageAligned(short bar, long barOffset, int numToRead)
        {
            int[] instrumentData = new int[numToRead];
            MoveIn32PageAligned(bar, barOffset, numToRead, instrumentData, 0);
            return instrumentData;
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="numToRead">Number of value to read.</param>
        /// <param name="data">Data array.</param>
        /// <param name="offset">Data array element's offset.</param>
        public void MoveIn32PageAligned(short bar, long barOffset, int numToRead, int[] data, int offset)
        {
            lock (mIoResource)
            {
                // The length check includes the offset. For example, offset 10 and count 20 need
                // an array of at least 30 elements.
                if (data == null || data.Length < offset + numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn32PageAligned, bar, (int)barOffset);
                mPacket.Add(numToRead);
                // The element offset is sent to the server after the count.
                mPacket.Add(offset);
                mPacket.Send();
                // The expected byte count is the count × 4. For example, 256 ints means 1024
                // bytes.
                mConnection.ReadResponseHeader(numToRead * 4);
                mConnection.ReadData(offset, numToRead, data);
                mConnection.ReadDone();
            }
        }
    
        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="numToRead">Number of value to read.</param>
        /// <param name="data">Data array.</param>
        /// <param name="offset">Data array element's offset.</param>
        public void MoveIn16PageAligned(short bar, long barOffset, int numToRead, short[] data, int offset)
        {
            lock (mIoResource)
            {
                if (data == null || data.Length < offset + numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn16PageAligned, bar, (int)barOffset);
                mPacket.Add(numToRead);
                mPacket.Add(offset);
                mPacket.Send();
                // Two bytes per element. For example, 50 shorts means 100 bytes.
                mConnection.ReadResponseHeader(numToRead * 2);
                mConnection.ReadData(offset, numToRead, data);
                mConnection.ReadDone();
            }
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="data">Data array.</param>
        /// <param name="numToRead">Number of value to read.</param>
        public void MoveIn32(short bar, long barOffset, int[] data, int numToRead)
        {
            lock (mIoResource)
            {
                if (data == null || data.Length < numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn32, bar, (int)barOffset);
                mPacket.Add(numToRead);
                mPacket.Send();
                // numToRead × 4 bytes. For example, 10 ints means 40 bytes.
                mConnection.ReadResponseHeader(numToRead * 4);
                mConnection.ReadData(0, numToRead, data);
                mConnection.ReadDone();
            }
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset</param>
        /// <param name="data">Data array.</param>
        /// <param name="numToRead">Number of value to read.</param>
        public virtual void MoveIn16(short bar, long barOffset, short[] data, int numToRead)
        {
            lock (mIoResource)
            {
                if (data == null || data.Length < numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn16, bar, (int)barOffset);
                mPacket.Add(numToRead);
                mPacket.Send();
                // numToRead × 2 bytes are expected in the reply.
                mConnection.ReadResponseHeader(numToRead * 2);
                mConnection.ReadData(0, numToRead, data);
                mConnection.ReadDone();
            }
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar.</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="numBytesToRead">Number of bytes to write.</param>
        /// <returns>Byte array.</returns>
        public byte[] MoveIn8(short bar, long barOffset, int numBytesToRead)
        {
            // Sized by the byte count. A negative value throws before any request is sent.
            byte[] instrumentData = new byte[numBytesToRead];
            MoveIn8(bar, barOffset, numBytesToRead, instrumentData);
            return instrumentData;
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="numToRead">Number of bytes to write.</param>
        /// <param name="data">Data array.</param>
        public void MoveIn8(short bar, long barOffset, int numToRead, byte[] data)
        {
            lock (mIoResource)
            {
                if (data == null || data.Length < numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn8, bar, (int)barOffset);
                mPacket.Add(numToRead);
                mPacket.Send();
                // For bytes, the element count and the byte count are the same.
                mConnection.ReadResponseHeader(numToRead);
                mConnection.ReadData(0, numToRead, data);
                mConnection.ReadDone();
            }
        }

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        /// <param name="bar">Bar</param>
        /// <param name="barOffset">Bar offset.</param>
        /// <param name="numToRead">Number of bytes to write.</param>
        /// <param name="data">Data array.</param>
        /// <param name="offset">Data array element's offset.</param>
        public void MoveIn8PageAligned(short bar, long barOffset, int numToRead, byte[] data, int offset)
        {
            lock (mIoResource)
            {
                if (data == null || data.Length < offset + numToRead)
                {
                    throw new IOException("Data array is null or not long enough.");
                }
                mPacket.Start(SessionID, VisaSocketCommands.MoveIn8PageAligned, bar, (int)barOffset);
                mPacket.Add(numToRead);
                mPacket.Add(offset);
                mPacket.Send();
                mConnection.ReadResponseHeader(numToRead);
                mConnection.ReadData(offset, numToRead, data);
                mConnection.ReadDone();
            }
        }

        /// <summary>
        /// Maps a secondary VISA session to an address that can be used to access
        /// the associated device memory. Using this approach requires that this application 
        /// is launched with 'Administrator' privileges.
        /// 
        /// Do not use this method if this VISA session is to be used by native .NET code. If
        /// this VISA session will be used by .NET native code, instead use a call to the
        /// ISessionFactory CreateMemoryMapSession method.
        /// </summary>
        /// <param name="mapSpace">Map space.</param>
        /// <param name="mapOffset">Map offset.</param>
        /// <param name="mapSize">Map size.</param>
        /// <param name="accMode">Access mode.</param>
        /// <param name="suggested">Suggested address.</param>
        /// <param name="address">Address.</param>
        public void MapAddress(short mapSpace, int mapOffset, int mapSize, short accMode, IntPtr suggested, out IntPtr address)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.MapAddress);
                mPacket.Add(mapSpace);
                mPacket.Add(mapOffset);
                mPacket.Add(mapSize);
                mPacket.Add(accMode);
                // The suggested address is always sent as 64 bits, whatever the local pointer
                // size.
                mPacket.Add(suggested.ToInt64());
                mPacket.Send();
                // The server returns the mapped base as a 64-bit value. It is stored so that Peek
                // and Poke can turn caller pointers back into offsets from this base.
                mMappedAddress = new IntPtr(mConnection.Read64());
                address = mMappedAddress;
            }
        }

        /// <summary>
        /// Unmaps previously mapped address. If the mapped session has pinned manageed memory, 
        /// the GCHandle.Free method should be called before calling this method to avoid memory corruption.
        /// </summary>
        public void UnmapAddress()
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.UnmapAddress);
                mPacket.Send();
                // The base is cleared without reading any reply. Peek and Poke after this compute
                // offsets from zero.
                mMappedAddress = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the memory map IntPtr value that references the beginning of the mapped memory.
        /// If the mapped session has pinned manageed memory, the GCHandle.Free method should be
        /// called before calling this method to avoid memory corruption.
        /// </summary>
        public IntPtr MemoryMap { get { return mMappedAddress; } }

        /// <summary>
        /// Reads 8-bit data from mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <returns>8-bit value.</returns>
        public byte Peek8(IntPtr addr)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Peek8);
                // Only the offset from the mapped base is sent. For example, base 0x1000 and addr
                // 0x1010 send 0x10.
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Send();
                return mConnection.Read8();
            }
        }

        /// <summary>
        /// Reads 16-bit data from mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <returns>16-bit value.</returns>
        public short Peek16(IntPtr addr)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Peek16);
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Send();
                return mConnection.Read16();
            }
        }

        /// <summary>
        /// Reads 32-bit data from mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <returns>32-bit value.</returns>
        public int Peek32(IntPtr addr)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Peek32);
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Send();
                return mConnection.Read32();
            }
        }

        /// <summary>
        /// Reads 64-bit data from mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <returns>64-bit value.</returns>
        public long Peek64(IntPtr addr)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Peek64);
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Send();
                return mConnection.Read64();
            }
        }

        /// <summary>
        /// Writes 8-bit data to mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <param name="value">8-bit value.</param>
        public void Poke8(IntPtr addr, byte value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Poke8);
                // Same base-relative offset as Peek, followed by the value at its own width.
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Writes 16-bit data to mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <param name="value">16-bit value.</param>
        public void Poke16(IntPtr addr, short value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Poke16);
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Writes 32-bit data to mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <param name="value">32-bit value.</param>
        public void Poke32(IntPtr addr, int value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Poke32);
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Writes 64-bit data to mapped space.
        /// </summary>
        /// <param name="addr">Data address in the mapped space.</param>
        /// <param name="value">64-bit value.</param>
        public void Poke64(IntPtr addr, long value)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.Poke64);
                mPacket.Add(addr.ToInt64() - mMappedAddress.ToInt64());
                mPacket.Add(value);
                mPacket.Send();
            }
        }

        /// <summary>
        /// Gets the model name.
        /// </summary>
        public string ModelName
        {
            get
            {
                // Fetched on first use and cached. Open and Close reset it to empty, so it is
                // fetched again from the new resource.
                if (string.IsNullOrEmpty(mModelName))
                {
                    GetSessionAttribute(AgVisa32.VI_ATTR_MODEL_NAME, out mModelName);
                }
                return mModelName;
            }
        }

        /// <summary>
        /// Gets the model code.
        /// </summary>
        public short ModelCode
        {
            get
            {
                // -1 means not fetched yet. Open and Close reset it to -1.
                if (mModelCode < 0)
                {
                    GetSessionAttribute(AgVisa32.VI_ATTR_MODEL_CODE, out mModelCode);
                }
                return mModelCode;
            }
        }

        /// <summary>
        /// Gets the slot number.
        /// </summary>
        public short SlotNumber
        {
            get
            {
                // -1 means not known. Both Open and Close clear the cached slot.
                if (mSlot < 0)
                {
                    // A caller-supplied delegate takes precedence over asking the server.
                    if (SlotNumberMethod != null)
                    {
                        mSlot = SlotNumberMethod();
                    }
                    else
                    {
                        GetSessionAttribute(AgVisa32.VI_ATTR_SLOT, out mSlot);
                        // When the attribute reports -1, the slot is read from the configured
                        // register instead. Only the low 5 bits are kept, for example 0x47 becomes
                        // 7, so the result is in the range 0 to 31.
                        if (mSlot == -1)
                        {
                            mSlot = (short)(In32((short)SlotNumberAddressSpace, SlotNumberRegisterAddress) & 0x1f);
                        }
                    }
                }
                return mSlot;
            }
        }

        /// <summary>
        /// Gets the software triggering bus number.
        /// </summary>
        public short TriggerBusNumber
        {
            get
            {
                if (mTriggerBusNumber < 0)
                {
                    // As with SlotNumber, the delegate overrides the attribute query. A -1 result
                    // stays uncached and is asked for again on the next call.
                    if (TriggerBusNumberMethod != null)
                    {
                        mTriggerBusNumber = TriggerBusNumberMethod();
                    }
                    else
                    {
                        GetSessionAttribute(AttrSoftwareTriggerBusNumber, out mTriggerBusNumber);
                    }
                }
                return mTriggerBusNumber;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates if DMA is enabled.
        /// </summary>
        public bool DmaEnabled
        {
            get
            {
                int val;
                GetSessionAttribute(AttrDmaEnabled, out val);
                // Any nonzero attribute value counts as enabled.
                return (val != 0);
            }
            set
            {
                // Written as 1 or 0 through the int setter.
                SetSessionAttribute(AttrDmaEnabled, (value ? 1 : 0));
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates if the source address is incremented with every loop/transmit cycle.
        /// </summary>
        public int DmaSourceIncrement
        {
            get
            {
                int val;
                GetSessionAttribute(AttrSourceIncrement, out val);
                return val;
            }
            set
            {
                SetSessionAttribute(AttrSourceIncrement, value);
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates if the destination address is incremented with every transfer operation.
        /// </summary>
        public int DmaDestinationIncrement
        {
            get
            {
                int val;
                GetSessionAttribute(AttrDestinationIncrement, out val);
                return val;
            }
            set
            {
                SetSessionAttribute(AttrDestinationIncrement, value);
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates the minimum number of elements to transfer per read DMA access.
        /// </summary>
        public int DmaReadThreshold
        {
            get
            {
                int val;
                GetSessionAttribute(AttrReadThreshold, out val);
                return val;
            }
            set
            {
                SetSessionAttribute(AttrReadThreshold, value);
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates the minimum number of elements to transfer per write DMA access.
        /// </summary>
        public int DmaWriteThreshold
        {
            get
            {
                int val;
                GetSessionAttribute(AttrWriteThreshold, out val);
                return val;
            }
            set
            {
                SetSessionAttribute(AttrWriteThreshold, value);
            }
        }

        /// <summary>
        /// Gets or sets the DMA channel index.
        /// </summary>
        public int DmaChannel
        {
            get
            {
                int val;
                GetSessionAttribute(AttrDmaChannel, out val);
                return val;
            }
            set
            {
                SetSessionAttribute(AttrDmaChannel, value);
            }
        }

        /// <summary>
        /// Starts peer transfer.
        /// </summary>
        /// <param name="masterVi">Master VI session.</param>
        /// <param name="srcVi">Source VI session.</param>
        /// <param name="srcSpace">Source addressing space.</param>
        /// <param name="srcOffset">Source offset.</param>
        /// <param name="destVi">Destination VI session.</param>
        /// <param name="destSpace">Destination addressing space.</param>
        /// <param name="destOffset">Destination offset.</param>
        /// <param name="length">Length in bytes.</param>
        /// <param name="jobId">Job id.</param>
        /// <returns>Status code</returns>
        public int StartPeerTransferAsync(int masterVi, int srcVi, short srcSpace, ulong srcOffset, int destVi, short destSpace, ulong destOffset, long length, out int jobId)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.StartPeerTransferAsync);
                mPacket.Add(masterVi);
                mPacket.Add(srcVi);
                mPacket.Add(srcSpace);
                // Offsets are sent as signed 64-bit values. An offset above long.MaxValue goes out
                // with its bit pattern unchanged as a negative number.
                mPacket.Add((long)srcOffset);
                mPacket.Add(destVi);
                mPacket.Add(destSpace);
                mPacket.Add((long)destOffset);
                mPacket.Add(length);
                mPacket.Send();
                // The 8-byte reply holds the job id at byte 0 and the status at byte 4. Both are
                // taken from the response packet before ReadDone releases it.
                mConnection.ReadResponse(8);
                jobId = mConnection.Response.ToInt32(0);
                int status = mConnection.Response.ToInt32(4);
                mConnection.ReadDone();
                return status;
            }
        }

        /// <summary>
        /// Sends an asynchronous job-abort message to the specified session for the indicated job identifier.
        /// </summary>
        /// <param name="Vi">Session to terminate.</param>
        /// <param name="Degree">Must be zero.</param>
        /// <param name="JobId">Session for which the job is being executed.</param>
        /// <returns>Status code.</returns>
        public int TerminatePeerTransfer(int Vi, short Degree, int JobId)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.TerminatePeerTransfer);
                mPacket.Add(Vi);
                mPacket.Add(Degree);
                mPacket.Add(JobId);
                mPacket.Send();
                // The 32-bit reply is the status code returned to the caller.
                return mConnection.Read32();
            }
        }

        /// <summary>
        /// Enables peer transfer event.
        /// </summary>
        /// <param name="Vi">Identifier.</param>
        /// <param name="EventType">Event type code.</param>
        /// <param name="Mechanism">Event mechanism.</param>
        /// <param name="Context">Event context.</param>
        /// <returns>Status code.</returns>
        public int EnableEventPeerTransfer(int Vi, int EventType, short Mechanism, int Context)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.EnableEventPeerTransfer);
                mPacket.Add(Vi);
                mPacket.Add(Vi);
                mPacket.Add(EventType);
                mPacket.Add(Mechanism);
                mPacket.Add(Context);
                mPacket.Send();
                return mConnection.Read32();
            }
        }

        /// <summary>
        /// Disable peer transfer event.
        /// </summary>
        /// <param name="Vi">Identifier.</param>
        /// <param name="EventType">Event type code.</param>
        /// <param name="Mechanism">Event mechanism.</param>
        /// <returns>Status code.</returns>
        public int DisableEventPeerTransfer(int Vi, int EventType, short Mechanism)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.DisableEventPeerTransfer);
                mPacket.Add(Vi);
                mPacket.Add(Vi);
                mPacket.Add(EventType);
                mPacket.Add(Mechanism);
                mPacket.Send();
                return mConnection.Read32();
            }
        }

        /// <summary>
        /// Waits for peer transfer event.
        /// </summary>
        /// <param name="Vi">Identifier.</param>
        /// <param name="inEventType">Event type code.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <param name="outEventType">Out event type code.</param>
        /// <param name="jobStatus">Job status.</param>
        /// <returns>Status code.</returns>
        public int WaitOnEventPeerTransfer(int Vi, int inEventType, int timeout, ref int outEventType, out int jobStatus)
        {
            jobStatus = 0;
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.WaitOnEventPeerTransfer);
                mPacket.Add(Vi);
                mPacket.Add(inEventType);
                mPacket.Add(timeout);
                // The current outEventType is sent along with the request and is then overwritten
                // from the reply.
                mPacket.Add(outEventType);
                mPacket.Send();
                // The 12-byte reply is status at byte 0, event type at byte 4 and job status at
                // byte 8. All are read from the response packet before ReadDone.
                mConnection.ReadResponse(12);
                int status = mConnection.Response.ToInt32(0);
                outEventType = mConnection.Response.ToInt32(4);
                jobStatus = mConnection.Response.ToInt32(8);
                mConnection.ReadDone();
                return status;
            }
        }

        /// <summary>
        /// Gets the last error message text associated with a peer transfer operation.
        /// </summary>
        /// <param name="vi">Identifier.</param>
        /// <returns>Error message text.</returns>
        public string LastPeerTansferErrorDescription(int vi)
        {
            lock (mIoResource)
            {
                mPacket.Start(SessionID, VisaSocketCommands.LastPeerTansferErrorDescription);
                mPacket.Add(vi);
                mPacket.Send();
                // The reply is the text itself, read as one string.
                return mConnection.ReadString();
            }
        }

        #endregion
    }

    /// <summary>
    /// Bar/Space addressing modes.
    /// </summary>
    public enum AddressSpace : short
    {
        /// <summary>
        /// Bar 0.
        /// </summary>
        PxiBar0 = 11,

        /// <summary>
        /// Bar 1.
        /// </summary>
        PxiBar1 = 12,

        /// <summary>
        /// Bar 2.
        /// </summary>
        PxiBar2 = 13,

        /// <summary>
        /// Bar 3.
        /// </summary>
        PxiBar3 = 14,

        /// <summary>
        /// Bar 4.
        /// </summary>
        PxiBar4 = 15,

        /// <summary>
        /// Bar 5.
        /// </summary>
        PxiBar5 = 16,

        /// <summary>
        /// PXI local space.
        /// </summary>
        LocalSpace = 0x00,

        /// <summary>
        /// Config space address.
        /// </summary>
        ConfigSpace = 0x0a,

        /// <summary>
        /// Device space.
        /// </summary>
        PxiDeviceSpace = 0x1001,

        /// <summary>
        /// Peer to Peer port.
        /// </summary>
        PxiP2PPort = 0x1002,

        /// <summary>
        /// Peer to Peer port 1.
        /// </summary>
        PxiP2PPort1 = 0x1003,

        /// <summary>
        /// Peer to Peer port 2.
        /// </summary>
        PxiP2PPort2 = 0x1004,

        /// <summary>
        /// Peer to Peer port 3.
        /// </summary>
        PxiP2PPort3 = 0x1005,

        /// <summary>
        /// Peer to Peer port 4.
        /// </summary>
        PxiP2PPort4 = 0x1006,

        /// <summary>
        /// Peer to Peer port 5.
        /// </summary>
        PxiP2PPort5 = 0x1007,

        /// <summary>
        /// Peer to Peer port 6.
        /// </summary>
        PxiP2PPort6 = 0x1008,

        /// <summary>
        /// Peer to Peer port 7.
        /// </summary>
        PxiP2PPort7 = 0x1009,

        /// <summary>
        /// Peer to Peer port 8.
        /// </summary>
        PxiP2PPort8 = 0x100a
    }
}
