using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Keysight.ModularInstruments.Common.IO
{
  /// <summary>
  /// Implements a client connection to a VisaSocket server.
  /// </summary>
  public class VisaSocketConnection : IDisposable
  {
    /// <summary>
    /// Guards sends, Connect and Disconnect, the session table, and interrupt dispatch on the
    /// response thread.
    /// </summary>
    private readonly object mIoResource = new object();
    private Socket mSocket;
    /// <summary>
    /// Scratch for the typed ReadData methods; it carries the bytes of a partly received element
    /// from one receive to the next.
    /// </summary>
    private readonly byte[] mBuffer = new byte[65536];
    private bool mNoDelay;
    protected VisaSocketPacket mPacket;
    protected VisaSocketPacket mResponse;
    private IPEndPoint mRemoteEndPoint;
    private Thread mResponseServerThread;
    private Exception mResponseServerException;
    private readonly ManualResetEvent mExitEvent = new ManualResetEvent(false);
    private readonly ManualResetEvent mResponseAvailableEvent = new ManualResetEvent(false);
    private readonly ManualResetEvent mResponseCompleteEvent = new ManualResetEvent(false);
    /// <summary>
    /// The exit event is first in both arrays, so a WaitAny result of 0 means the response thread
    /// has stopped.
    /// </summary>
    private readonly WaitHandle[] mResponseAvailableEvents;
    private readonly WaitHandle[] mResponseCompleteEvents;
    private readonly Dictionary<int, VisaSocketSession> mSharedSessions = new Dictionary<int, VisaSocketSession>();

    /// <summary>
    /// Shared by all connections; each Connect sends the next value as its echo token.
    /// </summary>
    private static int mSequenceNumber = 1;

    public VisaSocketConnection()
    {
      // There is no socket yet: the value is only stored, and Connect applies it when it creates
      // the socket.
      NoDelay = true;
      mResponseAvailableEvents = new WaitHandle[] {mExitEvent, mResponseAvailableEvent};
      mResponseCompleteEvents = new WaitHandle[] {mExitEvent, mResponseCompleteEvent};
    }

    /// <summary>
    /// Unlike Disconnect, this takes no lock and does not wait for the response thread. An Exit
    /// lost with the connection is ignored.
    /// </summary>
    public void Dispose()
    {
      if (mSocket != null && mSocket.Connected)
      {
        try
        {
          Send(0, VisaSocketSession.VisaSocketCommands.Exit);
          Thread.Sleep(100);
        }
        catch (System.IO.IOException)
        {
          // The connection is lost already: there is no server to tell
        }
        mSocket.Close();
      }
      mSocket = null;
      mPacket = null;
      mResponse = null;
    }

    public string ServerName { get; set; }

    public int ServerPort { get; set; }

    public VisaSocketPacket Packet
    {
      get { return mPacket; }
    }

    public VisaSocketPacket Response
    {
      get { return mResponse; }
    }

    /// <summary>
    /// Does nothing when already connected. Any failure, the echo test included, clears socket and
    /// packets and rethrows.
    /// </summary>
    public void Connect(string serverName, int serverPort)
    {
      lock (mIoResource)
      {
        if (mSocket == null || !mSocket.Connected)
        {
          try
          {
            ServerName = serverName;
            ServerPort = serverPort;

            // Setup the host connection
            IPHostEntry hostEntry = Dns.GetHostEntry(ServerName);

            // Locate the first 'AddressFamily.InterNetwork' instance
            IPAddress ipaddress = null;
            // Only IPv4 is used, so a host that resolves to IPv6 addresses only fails below.
            foreach (IPAddress address in hostEntry.AddressList)
            {
              if (address.AddressFamily == AddressFamily.InterNetwork)
              {
                ipaddress = address;
                break;
              }
            }
            if (ipaddress == null)
              throw new System.IO.IOException("Could not find an 'AddressFamily.InterNetwork' instance ");
            mRemoteEndPoint = new IPEndPoint(ipaddress, ServerPort);
            mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, NoDelay);

            // Connect to the remote host
            mSocket.Connect(mRemoteEndPoint);
            var localEndPoint = mSocket.LocalEndPoint;

            // Create packet
            mPacket = new VisaSocketPacket(mSocket);
            // Both packets share the socket: mPacket only sends, and mResponse is filled only by
            // the response thread.
            mResponse = new VisaSocketPacket(mSocket);

            // Start response reading from socket (the exit event may still be set by the reader of an earlier connection)
            mExitEvent.Reset();
            mResponseServerThread = new Thread(this.ResponseServer)
            {
              IsBackground = true,
              Name = string.Format("ResponseServer {0}", localEndPoint)
            };
            mResponseServerThread.Start();

            // Test comms using echo
            int sequenceNumber = mSequenceNumber++;
            Send(0, VisaSocketSession.VisaSocketCommands.Echo, sequenceNumber);
            // The reply comes through the response thread, so that thread must already run. It
            // must be a 4-byte Response carrying the sequence of the echo packet.
            int echo = Read32();
            if (sequenceNumber != echo)
            {
              mSocket.Close();
              mSocket = null;
              mPacket = null;
              mResponse = null;
              throw new System.IO.IOException(string.Format("Socket connection failed (echo test returned {0}, expected {1}). LocalEndpoint {2}",
                echo, sequenceNumber, localEndPoint));
            }
          }
          catch
          {
            mSocket = null;
            mPacket = null;
            mResponse = null;
            throw;
          }
        }
      }
    }

    /// <summary>
    /// Closing the socket fails the response thread's pending receive, and that thread then sets
    /// the exit event. Join waits at most one second.
    /// </summary>
    public void Disconnect()
    {
      lock (mIoResource)
      {
        if (mSocket != null && mSocket.Connected)
        {
          try
          {
            Send(0, VisaSocketSession.VisaSocketCommands.Exit);
          }
          catch (System.IO.IOException)
          {
            // The connection is lost already: there is no server to tell
          }
          mSocket.Close();
        }
        if (mResponseServerThread != null)
        {
          mResponseServerThread.Join(1000);
          mResponseServerThread = null;
        }
        mSocket = null;
        mPacket = null;
        mResponse = null;
      }
    }

    public void Register(VisaSocketSession session)
    {
      lock (mIoResource)
      {
        // Keyed by SessionID: registering a session with an ID already present replaces the
        // earlier session, whose interrupts are then no longer fired.
        mSharedSessions[session.SessionID] = session;
      }
    }

    public void Unregister(VisaSocketSession session)
    {
      lock (mIoResource)
      {
        if (mSharedSessions.ContainsKey(session.SessionID))
        {
          mSharedSessions.Remove(session.SessionID);
        }
      }
    }

    public bool IsEmpty
    {
      get { return mSharedSessions.Count == 0; }
    }

    public bool NoDelay
    {
      get { return mNoDelay; }
      set
      {
        mNoDelay = value;
        if (mSocket != null)
          mSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, value);
      }
    }

    /// <summary>
    /// A command that gets a reply must have that reply read before the next Send. CheckResponse
    /// compares the reply's sequence with that of the last packet sent, so a reply to an earlier
    /// packet fails.
    /// </summary>
    public void Send(int sessionId, VisaSocketSession.VisaSocketCommands command)
    {
      lock (mIoResource)
      {
        mPacket.Start(sessionId, command);
        mPacket.Send();
      }
    }

    public void Send(int sessionId, VisaSocketSession.VisaSocketCommands command, string args)
    {
      lock (mIoResource)
      {
        mPacket.Start(sessionId, command);
        mPacket.Add(args);
        mPacket.Send();
      }
    }

    public void Send(int sessionId, VisaSocketSession.VisaSocketCommands command, int args)
    {
      lock (mIoResource)
      {
        mPacket.Start(sessionId, command);
        mPacket.Add(args);
        mPacket.Send();
      }
    }

    /// <summary>
    /// Waits for the response thread to hand over a header. From here the caller owns mResponse
    /// until ReadDone. Every read path, each error path included, must end in ReadDone, or the
    /// response thread stays blocked and no further packet is read, interrupts included.
    /// </summary>
    public void ReadResponseHeader(int expectedLength)
    {
      // Wait until packet is available
      if (WaitHandle.WaitAny(mResponseAvailableEvents) == 0)
      {
        // The response thread ended: on the error it met, if any
        if (mResponseServerException != null)
          throw new System.IO.IOException(mResponseServerException.Message, mResponseServerException);
        // Ended without an error: ReadHeader returned false because the socket was no longer
        // connected.
        throw new OperationCanceledException("Operation canceled (exit)");
      }
      // Reset so the next ReadResponseHeader waits for a new header instead of seeing this one
      // again.
      mResponseAvailableEvent.Reset();
      CheckResponse(expectedLength);
    }

    public void ReadResponse(int expectedLength)
    {
      ReadResponseHeader(expectedLength);
      ReadPayload();
    }

    // Reads the payload of the response; when that fails, the response thread still goes on (and ends on the broken connection)
    private void ReadPayload()
    {
      try
      {
        mResponse.ReadPayload();
      }
      catch
      {
        ReadDone();
        throw;
      }
    }

    private void ResponseServer()
    {
      try
      {
        while (mResponse.ReadHeader())
        {
          if (mResponse.Command == VisaSocketSession.VisaSocketCommands.Interrupt)
          {
            lock (mIoResource)
            {
              // We are on a background thread here.
              // Lock to be sure that read or write activity is not already in progress
              // and to be sure that time-consuming firing of an invalid event handler
              // does not block read or write activity
              mResponse.ReadPayload();
              // Interrupt payloads are read here on the response thread and never handed to a
              // caller, so no ReadDone is involved.
              int userHandle = mResponse.ToInt32(0);
              int eventType = mResponse.ToInt32(4);
              int context = mResponse.ToInt32(8);

              VisaSocketSession session;
              if (mSharedSessions.TryGetValue(mResponse.SessionID, out session))
              {
                // Fired on the thread pool so a handler never runs under the lock or holds up the
                // next read. An interrupt for an unregistered session is dropped.
                ThreadPool.QueueUserWorkItem(session.FireEventHandler, new object[] {eventType, context, userHandle});
              }
            }
          }
          else
          {
            if (mResponse.Version != VisaSocketPacket.VERSION)
            {
              // Need a delay here due to strange behavior in .NET 4 and later versions where to stack gets corrupted
              // This delay yields the thread and prevents the crash
              Thread.Sleep(0);
            }
            // Complete is reset before available is set, so a ReadDone left over from the previous
            // packet cannot release the wait below before a caller has seen this packet.
            mResponseCompleteEvent.Reset();
            // Inform main read thread that packet is available
            mResponseAvailableEvent.Set();
            // Wait until response complete
            if (WaitHandle.WaitAny(mResponseCompleteEvents) == 0)
              break;
            mResponseAvailableEvent.Reset();
          }
        }
      }
      catch(Exception ex)
      {
        // Kept for ReadResponseHeader, which rethrows it as an IOException to the waiting reader.
        mResponseServerException = ex;
      }
      // No more responses are read: readers waiting for one get the exit event
      mExitEvent.Set();
    }

    /// <summary>
    /// Every failure calls ReadDone before throwing, so the response thread can read on. An
    /// Exception packet carries its message as ASCII text in the payload.
    /// </summary>
    private void CheckResponse(int expectedLength)
    {
      if (mResponse.Command != VisaSocketSession.VisaSocketCommands.Response)
      {
        if (mResponse.Command == VisaSocketSession.VisaSocketCommands.Exception)
        {
          ReadPayload();
          ReadDone();
          throw new System.IO.IOException(mResponse.GetString(0));
        }
        ReadDone();
        throw new System.IO.IOException(string.Format("Expected response.Command = 'Response' but was '{0}'", mResponse.Command));
      }
      if (mResponse.Sequence != mPacket.LastSequence)
      {
        ReadDone();
        throw new System.IO.IOException(string.Format("Expected response.Sequence = {0} but was {1}", mPacket.LastSequence, mResponse.Sequence));
      }
      // A negative expectedLength, as from ReadString, accepts any length.
      if (expectedLength >= 0 && expectedLength != mResponse.Length)
      {
        ReadDone();
        throw new System.IO.IOException(string.Format("Expected response.Length = {0} but was {1}", expectedLength, mResponse.Length));
      }
    }

    /// <summary>
    /// Releases the response thread, which may then overwrite mResponse with the next header, so
    /// values are taken from mResponse before this call.
    /// </summary>
    public void ReadDone()
    {
      mResponseCompleteEvent.Set();
    }

    public byte Read8()
    {
      ReadResponse(1);
      byte value = mResponse.ToInt8(0);
      ReadDone();
      return value;
    }

    public short Read16()
    {
      ReadResponse(2);
      short value = mResponse.ToInt16(0);
      ReadDone();
      return value;
    }

    public int Read32()
    {
      ReadResponse(4);
      int value = mResponse.ToInt32(0);
      ReadDone();
      return value;
    }

    public long Read64()
    {
      ReadResponse(8);
      long value = mResponse.ToInt64(0);
      ReadDone();
      return value;
    }
    public string ReadString()
    {
      ReadResponse(-1);
      string value = mResponse.GetString(0);
      ReadDone();
      return value;
    }

    // Reading Blocks

    private static void CheckDataRange(int offset, int numToRead, Array data)
    {
      if (data == null)
        throw new ArgumentNullException("data");
      // offset may equal data.Length only with numToRead 0. E.g. length 10 and offset 10 pass with
      // count 0 and fail with count 1.
      if (offset < 0 || offset > data.Length)
        throw new ArgumentOutOfRangeException("offset");
      if (numToRead < 0 || numToRead > data.Length - offset)
        throw new ArgumentOutOfRangeException("numToRead");
    }

    // Blocking receive of at least one byte of a block. None means that the server closed the
    // connection: the response thread is let go on (it then ends) and the read fails.
    private int Receive(byte[] buffer, int offset, int size)
    {
      int received = mSocket.Receive(buffer, offset, size, SocketFlags.None);
      if (received == 0)
      {
        ReadDone();
        throw new System.IO.IOException("Connection closed by the VisaSocket server during a block read");
      }
      return received;
    }

    /// <summary>
    /// Takes raw block bytes straight from the socket, not through mResponse. This belongs between
    /// ReadResponseHeader and ReadDone, the only time the response thread is held and not reading
    /// the socket itself.
    /// </summary>
    public void ReadData(int offset, int numToRead, byte[] data)
    {
      CheckDataRange(offset, numToRead, data);
      int numBytesRead = 0;
      while (numBytesRead < numToRead)
      {
        numBytesRead += Receive(data, offset+numBytesRead, numToRead - numBytesRead);
      }
    }

    public void ReadData(int offset, int numToRead, short[] data)
    {
      CheckDataRange(offset, numToRead, data);
      int numDataReceived = 0;
      int numBytesInBuffer = 0;
      // peekSize shrinks with the elements still missing, and the receive asks only for peekSize
      // less the bytes already held, so no byte past the block is taken from the socket. E.g. 100
      // shorts left with 1 byte held: peekSize 200, receive up to 199.
      while (numDataReceived < numToRead)
      {
        // Make sure that number of bytes peeked is an even 16 bit multiple (to prevent crossing 16 bit boundaries in the middle)
        int peekSize = Math.Min(2 * (numToRead - numDataReceived), mBuffer.Length);
        // Blocking receive so loop is not required
        numBytesInBuffer += Receive(mBuffer, numBytesInBuffer, peekSize - numBytesInBuffer);
        // Less than one whole element is held: receive again, after the bytes already at the start
        // of mBuffer.
        if (numBytesInBuffer < 2)
          continue;
        unsafe
        {
          fixed (byte* pBytes = mBuffer)
          {
            fixed (short* pWords = data)
            {
              // Make sure that number of bytes to move is an even 16 bit multiple
              int numBytesToMove = 2 * (numBytesInBuffer / 2);
              byte* src = pBytes;
              // Target is element offset + numDataReceived, addressed as bytes. Bytes are stored
              // in the order received, with no byte-order conversion.
              byte* dst = (byte*)(pWords + offset + numDataReceived);
              for (int i = 0; i < numBytesToMove; i++)
                *dst++ = *src++;
              numDataReceived += (numBytesToMove / 2);
              // Move possible odd remainder bytes to the start of the receive buffer for the next iteration
              if (numBytesInBuffer > numBytesToMove)
              {
                // E.g. 7 bytes held: 3 shorts (6 bytes) are moved and the last byte goes to
                // mBuffer[0], so numBytesInBuffer becomes 1.
                dst = pBytes;
                for (int i = numBytesToMove; i < numBytesInBuffer; i++)
                  *dst++ = *src++;
                numBytesInBuffer -= numBytesToMove;
              }
              else
              {
                numBytesInBuffer = 0;
              }
            }
          }
        }
      }
    }
    
    public void ReadData(int offset, int numToRead, int[] data)
    {
      CheckDataRange(offset, numToRead, data);
      int numDataReceived = 0;
      int numBytesInBuffer = 0;
      // E.g. 10 ints left with 3 bytes held: peekSize 40, receive up to 37. peekSize is never
      // above the 65536-byte mBuffer.
      while (numDataReceived < numToRead)
      {
        // Make sure that number of bytes peeked is an even 32 bit multiple (to prevent crossing 32 bit boundaries in the middle)
        int peekSize = Math.Min(4 * (numToRead - numDataReceived), mBuffer.Length);
        // Blocking receive so loop is not required
        numBytesInBuffer += Receive(mBuffer, numBytesInBuffer, peekSize - numBytesInBuffer);
        if (numBytesInBuffer < 4)
          continue;
        unsafe
        {
          fixed (byte* pBytes = mBuffer)
          {
            fixed (int* pWords = data)
            {
              // Make sure that number of bytes to move is an even 32 bit multiple
              int numBytesToMove = 4 * (numBytesInBuffer / 4);
              byte* src = pBytes;
              byte* dst = (byte*)(pWords + offset + numDataReceived);
              for (int i = 0; i < numBytesToMove; i++)
                *dst++ = *src++;
              numDataReceived += (numBytesToMove / 4);
              // Move possible odd remainder bytes to the start of the receive buffer for the next iteration
              if (numBytesInBuffer > numBytesToMove)
              {
                // E.g. 7 bytes held: one int (4 bytes) is moved and 3 bytes go to the start of
                // mBuffer.
                dst = pBytes;
                for (int i = numBytesToMove; i < numBytesInBuffer; i++)
                  *dst++ = *src++;
                numBytesInBuffer -= numBytesToMove;
              }
              else
              {
                numBytesInBuffer = 0;
              }
            }
          }
        }
      }
    }

    public void ReadData(int offset, int numToRead, long[] data)
    {
      CheckDataRange(offset, numToRead, data);
      int numDataReceived = 0;
      int numBytesInBuffer = 0;
      // E.g. 5000 longs left: peekSize 40000. With 10000 left, peekSize is capped at 65536.
      while (numDataReceived < numToRead)
      {
        // Make sure that number of bytes peeked is an even 64 bit multiple (to prevent crossing 64 bit boundaries in the middle)
        int peekSize = Math.Min(8 * (numToRead - numDataReceived), mBuffer.Length);
        // Blocking receive so loop is not required
        numBytesInBuffer += Receive(mBuffer, numBytesInBuffer, peekSize - numBytesInBuffer);
        if (numBytesInBuffer < 8)
          continue;
        unsafe
        {
          fixed (byte* pBytes = mBuffer)
          {
            fixed (long* pWords = data)
            {
              // Make sure that number of bytes to move is an even 64 bit multiple
              int numBytesToMove = 8 * (numBytesInBuffer / 8);
              byte* src = pBytes;
              byte* dst = (byte*)(pWords + offset + numDataReceived);
              for (int i = 0; i < numBytesToMove; i++)
                *dst++ = *src++;
              numDataReceived += (numBytesToMove / 8);
              // Move possible odd remainder bytes to the start of the receive buffer for the next iteration
              if (numBytesInBuffer > numBytesToMove)
              {
                // E.g. 20 bytes held: two longs (16 bytes) are moved and 4 bytes are kept for the
                // next receive.
                dst = pBytes;
                for (int i = numBytesToMove; i < numBytesInBuffer; i++)
                  *dst++ = *src++;
                numBytesInBuffer -= numBytesToMove;
              }
              else
              {
                numBytesInBuffer = 0;
              }
            }
          }
        }
      }
    }
  }
}
