using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Keysight.ModularInstruments.Common.IO
{
  /// <summary>
  /// Implements packets used to pass data to and from a VisaSocket server.
  /// </summary>
  public class VisaSocketPacket
  {
    // Unique identifier for this packet. Each VisaSocketPacket instance uses its own ID to identify the packet when sent to socket
    // Guarantees that parallel accesses to the VisaSocketPacket are properly interlocked.
    private static readonly object mIdResource = new object();
    /// <summary>
    /// Byte counter: after 255 it wraps to 0, so packet IDs repeat once 256 packets have been
    /// created.
    /// </summary>
    private static byte mNextId = 1;
    private readonly Socket mSocket;

    private readonly byte[] mDefaultBuffer;
    private readonly byte mId;
    private readonly ManualResetEvent mExitEvent = new ManualResetEvent(false);
    private readonly ManualResetEvent mReceiveComplete = new ManualResetEvent(false);
    private readonly ManualResetEvent mSendComplete = new ManualResetEvent(false);
    private readonly WaitHandle[] mReceiveEvents;
    private readonly WaitHandle[] mSendEvents;
    protected IList<VisaSocketSession.VisaSocketCommands> mHistory = new List<VisaSocketSession.VisaSocketCommands>();
    /// <summary>
    /// Byte: after 255 it wraps to 0, so sequences repeat every 256 packets.
    /// </summary>
    private byte mNextSequence;
    private byte[] mBuffer;
    private int mBufferIndex;
    private bool mIsBuildPacketComplete;
    /// <summary>
    /// Shared by the header and payload callbacks, so only one receive may be in flight per packet.
    /// </summary>
    private int mExpectedBytes;
    private int mReceivedBytes;
    // Errors met by a send or receive (or by its callback), thrown by the sender or reader
    private Exception mSendException;
    private Exception mReceiveException;
    // Packet Layout
    public const byte VERSION = 1;
    /// <summary>
    /// The header is 12 bytes: version, command, ID and sequence, one byte each at 0 to 3; session
    /// ID as Int32 at 4; payload length as Int32 at 8. The payload starts at 12.
    /// </summary>
    private const int
      VERSION_INDEX = 0,
      COMMAND_INDEX = 1,
      ID_INDEX = 2,
      SEQUENCE_INDEX = 3,
      SESSION_ID_INDEX = 4,
      LENGTH_INDEX = 8,
      PAYLOAD_INDEX = 12;

    /// <summary>
    /// A 4096-byte buffer leaves at most 4084 payload bytes for one packet.
    /// </summary>
    public VisaSocketPacket(Socket socket)
      : this(socket, 4096)
    {
    }

    public VisaSocketPacket(Socket socket, int defaultBufferSize)
    {
      // mNextId is static, so instances created on different threads take their ID under the lock.
      lock (mIdResource)
      {
        mId = mNextId;
        mNextId = unchecked((byte)(mNextId + 1));
      }
      mSocket = socket;
      mDefaultBuffer = new byte[defaultBufferSize];
      mBuffer = mDefaultBuffer;
      mReceiveEvents = new WaitHandle[] { mExitEvent, mReceiveComplete };
      mSendEvents = new WaitHandle[] { mExitEvent, mSendComplete };
    }

    /// <summary>
    /// Causes packet to start building
    /// </summary>
    public void Start(int visaSession, VisaSocketSession.VisaSocketCommands command)
    {
      Start(mDefaultBuffer, visaSession, command);
    }

    /// <summary>
    /// Causes packet to start building
    /// </summary>
    public void Start(int visaSession, VisaSocketSession.VisaSocketCommands command, byte sequence)
    {
      Start(mDefaultBuffer, visaSession, command, sequence);
    }

    /// <summary>
    /// Causes packet to start building
    /// </summary>
    public void Start(int visaSession, VisaSocketSession.VisaSocketCommands command, Int16 bar, int barOffset)
    {
      Start(mDefaultBuffer, visaSession, command, bar, barOffset);
    }

    /// <summary>
    /// Causes packet to start building
    /// </summary>
    public void Start(byte[] buffer, int visaSession, VisaSocketSession.VisaSocketCommands command, short bar, int barOffset)
    {
      Start(buffer, visaSession, command);
      Add(bar);
      Add(barOffset);
    }

    /// <summary>
    /// Causes packet to start building
    /// </summary>
    public void Start(byte[] buffer, int visaSession, VisaSocketSession.VisaSocketCommands command)
    {
      // The given buffer replaces mBuffer for every later Add, Send and read until the next Start,
      // and needs at least 12 bytes.
      mBuffer = buffer;
      mBuffer[VERSION_INDEX] = VERSION;
      mBuffer[COMMAND_INDEX] = (byte)command;
      mBuffer[ID_INDEX] = mId;
      mBuffer[SEQUENCE_INDEX] = mNextSequence++;
      // The session ID goes to index 4. The index then skips the length slot, which Finish or the
      // Length setter fills.
      mBufferIndex = SESSION_ID_INDEX;
      Add(visaSession);
      mBufferIndex = PAYLOAD_INDEX;
      mIsBuildPacketComplete = false;
      // mHistory gains one entry per Start.
      mHistory.Add(command);
    }

    /// <summary>
    /// Causes packet to start building
    /// </summary>
    public void Start(byte[] buffer, int visaSession, VisaSocketSession.VisaSocketCommands command, byte sequence)
    {
      // Same as the overload above, but the caller's sequence is used and mNextSequence is left as
      // it is.
      mBuffer = buffer;
      mBuffer[VERSION_INDEX] = VERSION;
      mBuffer[COMMAND_INDEX] = (byte)command;
      mBuffer[ID_INDEX] = mId;
      mBuffer[SEQUENCE_INDEX] = sequence;
      mBufferIndex = SESSION_ID_INDEX;
      Add(visaSession);
      mBufferIndex = PAYLOAD_INDEX;
      mIsBuildPacketComplete = false;
      mHistory.Add(command);
    }

    /// <summary>
    /// Add an argument to the packet for transmission. No endian conversion required  since encoded on sender and decoded on receiver...
    /// </summary>
    public void Add(byte value)
    {
      if (mBufferIndex + 1 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      mBuffer[mBufferIndex++] = value;
    }
    public void Add(Int16 value)
    {
      if (mBufferIndex + 2 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      unsafe
      {
        fixed (byte* pBuffer = mBuffer)
        {
          byte* dst = &pBuffer[mBufferIndex];
          byte* src = (byte*)&value;
          for (int i = 0; i < 2; i++)
            *dst++ = *src++;
        }
      }
      mBufferIndex += 2;
    }
    public void Add(Int32 value)
    {
      if (mBufferIndex + 4 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      unsafe
      {
        fixed (byte* pBuffer = mBuffer)
        {
          byte* dst = &pBuffer[mBufferIndex];
          byte* src = (byte*)&value;
          for (int i = 0; i < 4; i++)
            *dst++ = *src++;
        }
      }
      mBufferIndex += 4;
    }
    public void Add(Int64 value)
    {
      if (mBufferIndex + 8 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      unsafe
      {
        fixed (byte* pBuffer = mBuffer)
        {
          byte* dst = &pBuffer[mBufferIndex];
          byte* src = (byte*)&value;
          for (int i = 0; i < 8; i++)
            *dst++ = *src++;
        }
      }
      mBufferIndex += 8;
    }

    /// <summary>
    /// ASCII with no length or terminator: characters outside ASCII become '?'. The receiver learns
    /// the end only from the packet length, and GetString(index) reads to the end of the payload,
    /// so a string must be the last argument.
    /// </summary>
    public void Add(String value)
    {
      byte[] bytes = Encoding.ASCII.GetBytes(value);
      if (mBufferIndex + bytes.Length > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      if(bytes.Length > 0)
        Array.Copy(bytes, 0, mBuffer, mBufferIndex, bytes.Length);
      mBufferIndex += bytes.Length;
    }

    public void Add(byte[] data, int dataOffset, int dataLength)
    {
      if (mBufferIndex + dataLength > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      //  Don't create a temporary bytes array here as this function is used to send large arrays of waveform data points
      if (data.Length > 0)
        Array.Copy(data, dataOffset, mBuffer, mBufferIndex, dataLength);
      mBufferIndex += dataLength;
    }

    public void Add(short[] data, int dataOffset, int dataLength)
    {
      // Space is counted in bytes. With the default 4096 buffer and 12 header bytes, at most 2042
      // shorts fit.
      if (mBufferIndex + dataLength*2 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      unsafe
      {
        fixed (byte* pBuffer = mBuffer)
        {
          fixed (short* pData = data)
          {
            byte* dst = &pBuffer[mBufferIndex];
            byte* src = (byte*)&pData[dataOffset];
            var numBytes = dataLength * 2;
            //  Don't create a temporary bytes array here as this function is used to send large arrays of waveform data points
            for (int i = 0; i < numBytes; i++)
              *dst++ = *src++;
          }
        }
      }
      mBufferIndex += dataLength * 2;
    }

    public void Add(int[] data, int dataOffset, int dataLength)
    {
      // With the default buffer, at most 1021 ints fit after the header.
      if (mBufferIndex + dataLength * 4 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      unsafe
      {
        fixed (byte* pBuffer = mBuffer)
        {
          fixed (int* pData = data)
          {
            byte* dst = &pBuffer[mBufferIndex];
            byte* src = (byte*)&pData[dataOffset];
            var numBytes = dataLength * 4;
            //  Don't create a temporary bytes array here as this function is used to send large arrays of waveform data points
            for (int i = 0; i < numBytes; i++)
              *dst++ = *src++;
          }
        }
      }
      mBufferIndex += dataLength * 4;
    }

    public void Add(long[] data, int dataOffset, int dataLength)
    {
      // With the default buffer, at most 510 longs fit after the header.
      if (mBufferIndex + dataLength * 8 > mBuffer.Length)
        throw new IOException("Insufficient space in packet buffer");
      unsafe
      {
        fixed (byte* pBuffer = mBuffer)
        {
          fixed (long* pData = data)
          {
            byte* dst = &pBuffer[mBufferIndex];
            byte* src = (byte*)&pData[dataOffset];
            var numBytes = dataLength * 8;
            //  Don't create a temporary bytes array here as this function is used to send large arrays of waveform data points
            for (int i = 0; i < numBytes; i++)
              *dst++ = *src++;
          }
        }
      }
      mBufferIndex += dataLength * 8;
    }

    /// <summary>
    /// Finishes building a packet and returns the number of bytes contained in the packet
    /// </summary>
    public int Finish()
    {
      // Length covers the payload only. E.g. header plus one Int32 argument: index 16, length 4,
      // and 16 is returned. A length set through the Length property is kept.
      if (!mIsBuildPacketComplete)
      {
        Int32 length = mBufferIndex - PAYLOAD_INDEX;
        unsafe
        {
          fixed (byte* pBuffer = mBuffer)
          {
            byte* dst = &pBuffer[LENGTH_INDEX];
            byte* src = (byte*)&length;
            for (int i = 0; i < 4; i++)
              *dst++ = *src++;
          }
        }
      }
      return mBufferIndex;
    }

    public byte Version
    {
      get { return mBuffer[VERSION_INDEX]; }
    }

    public VisaSocketSession.VisaSocketCommands Command
    {
      get { return (VisaSocketSession.VisaSocketCommands)mBuffer[COMMAND_INDEX]; }
    }
    public byte Id
    {
      get { return mBuffer[ID_INDEX]; }
    }

    public byte Sequence
    {
      get { return mBuffer[SEQUENCE_INDEX]; }
    }

    /// <summary>
    /// Sequence of the packet last sent. It is set on every send so that replies can be matched to
    /// it.
    /// </summary>
    public byte LastSequence { get; private set; }

    public int Length
    {
      get { return BitConverter.ToInt32(mBuffer, LENGTH_INDEX); }
      // Marks the packet complete, so Finish keeps this value instead of counting the bytes now in
      // the buffer. AddAndSend relies on this because its data is never all in the buffer at once.
      set
      {
        mIsBuildPacketComplete = true;
        unsafe
        {
          fixed (byte* pBuffer = mBuffer)
          {
            byte* dst = &pBuffer[LENGTH_INDEX];
            byte* src = (byte*)&value;
            for (int i = 0; i < 4; i++)
              *dst++ = *src++;
          }
        }
      }
    }

    public int SessionID
    {
      get { return BitConverter.ToInt32(mBuffer, SESSION_ID_INDEX); }
    }

    public byte ToInt8(int index)
    {
      return mBuffer[PAYLOAD_INDEX + index];
    }

    public Int16 ToInt16(int index)
    {
      return BitConverter.ToInt16(mBuffer, PAYLOAD_INDEX + index);
    }
    public Int32 ToInt32(int index)
    {
      return BitConverter.ToInt32(mBuffer, PAYLOAD_INDEX + index);
    }
    public Int64 ToInt64(int index)
    {
      return BitConverter.ToInt64(mBuffer, PAYLOAD_INDEX + index);
    }
    /// <summary>
    /// Reads from index to the end of the payload: Length minus index bytes.
    /// </summary>
    public String GetString(int index)
    {
      return Encoding.ASCII.GetString(mBuffer, PAYLOAD_INDEX + index, Length - index);
    }

    public String GetString(int index, int length)
    {
      return Encoding.ASCII.GetString(mBuffer, PAYLOAD_INDEX + index, length);
    }

    /// <summary>
    /// Nothing in this class resets the exit event, so once it is set, every later send or receive
    /// wait on this packet ends in OperationCanceledException.
    /// </summary>
    public void Exit()
    {
      mExitEvent.Set();
    }

    public void Send()
    {
      Finish();
      Send(mBuffer, 0, mBufferIndex, SocketFlags.None);
    }

    /// <summary>
    /// The header Length covers the whole data, although the data leaves in several sends. The
    /// first send carries header, arguments and the first chunk, and later chunks reuse the buffer
    /// from 0. E.g. 4096 buffer, index 12, 10000 bytes: sends of 4096, 4096 and 1820 bytes. With
    /// length 0 the loop does not run and nothing is sent, header included.
    /// </summary>
    public void AddAndSend(byte[] data, int offset, int length, SocketFlags flags)
    {
      Length = length + mBufferIndex - PAYLOAD_INDEX;
      LastSequence = mBuffer[SEQUENCE_INDEX];
      int sent = 0;
      while (sent < length)
      {
        int remaining = length - sent;
        int sendLength = Math.Min(remaining, mBuffer.Length - mBufferIndex);
        Array.Copy(data, offset + sent, mBuffer, mBufferIndex, sendLength);
        mBufferIndex += sendLength;
        sent += sendLength;
        // Each chunk waits for its send to complete before the buffer is refilled.
        mSendComplete.Reset();
        SocketError errorStatus;
        // BeginSend returns null when it fails at once. The error in errorStatus is then thrown
        // through ThrowIfFailed, the same way as one from the callback.
        if (mSocket.BeginSend(mBuffer, 0, mBufferIndex, flags, out errorStatus, OnSent, this) == null)
          mSendException = new SocketException((int)errorStatus);
        else if (WaitHandle.WaitAny(mSendEvents) == 0)
          throw new OperationCanceledException("Operation canceled (exit)");
        ThrowIfFailed(ref mSendException);
        mBufferIndex = 0;
      }
    }

    public void AddAndSend(short[] data, int offset, int length, SocketFlags flags)
    {
      Length = length*2 + mBufferIndex - PAYLOAD_INDEX;
      LastSequence = mBuffer[SEQUENCE_INDEX];
      int sent = 0;
      while (sent < length)
      {
        int remaining = length - sent;
        // Data may split across packets but need to ensure that sends don't split at odd 16-bit boundaries
        int sendSize = Math.Min(remaining, (mBuffer.Length - mBufferIndex) / 2);
        // E.g. 4096 buffer, index 12: the first chunk takes 2042 shorts (4084 bytes), and later
        // chunks take 2048 each.
        int sendLength = sendSize*2;
        SocketError errorStatus;
        unsafe
        {
          fixed (short* pData = data)
          {
            fixed (byte* pBuffer = mBuffer)
            {
              byte* dst = &pBuffer[mBufferIndex];
              // Convert offset to byte offset
              byte* src = (byte*)&pData[offset + sent];
              for (int i = 0; i < sendLength; i++)
                *dst++ = *src++;
            }
          }
        }
        sent += sendSize;
        mBufferIndex += sendLength;
        mSendComplete.Reset();
        if (mSocket.BeginSend(mBuffer, 0, mBufferIndex, flags, out errorStatus, OnSent, this) == null)
          mSendException = new SocketException((int)errorStatus);
        else if (WaitHandle.WaitAny(mSendEvents) == 0)
          throw new OperationCanceledException("Operation canceled (exit)");
        ThrowIfFailed(ref mSendException);
        mBufferIndex = 0;
      }
    }

    public void AddAndSend(int[] data, int offset, int length, SocketFlags flags)
    {
      Length = length*4 + mBufferIndex - PAYLOAD_INDEX;
      LastSequence = mBuffer[SEQUENCE_INDEX];
      int sent = 0;
      while (sent < length)
      {
        int remaining = length - sent;
        // Data may split across packets but need to ensure that sends don't split across 32-bit boundaries
        int sendSize = Math.Min(remaining, (mBuffer.Length - mBufferIndex) / 4);
        // E.g. 4096 buffer, index 12: the first chunk takes 1021 ints (4084 bytes), and later
        // chunks take 1024 each.
        int sendLength = sendSize*4;
        SocketError errorStatus;
        unsafe
        {
          fixed (int* pData = data)
          {
            fixed (byte* pBuffer = mBuffer)
            {
              byte* dst = &pBuffer[mBufferIndex];
              // Convert int offsets to byte offset
              byte* src = (byte*)&pData[offset + sent];
              for (int i = 0; i < sendLength; i++)
                *dst++ = *src++;
            }
          }
        }
        sent += sendSize;
        mBufferIndex += sendLength;
        mSendComplete.Reset();
        if (mSocket.BeginSend(mBuffer, 0, mBufferIndex, flags, out errorStatus, OnSent, this) == null)
          mSendException = new SocketException((int)errorStatus);
        else if (WaitHandle.WaitAny(mSendEvents) == 0)
          throw new OperationCanceledException("Operation canceled (exit)");
        ThrowIfFailed(ref mSendException);
        mBufferIndex = 0;
      }
    }

    public void AddAndSend(long[] data, int offset, int length, SocketFlags flags)
    {
      Length = length * 8 + mBufferIndex - PAYLOAD_INDEX;
      LastSequence = mBuffer[SEQUENCE_INDEX];
      int sent = 0;
      while (sent < length)
      {
        int remaining = length - sent;
        // Data may split across packets but need to ensure that sends don't split across 64-bit boundaries
        int sendSize = Math.Min(remaining, (mBuffer.Length - mBufferIndex) / 8);
        // E.g. 4096 buffer, index 12: the first chunk takes 510 longs (4080 bytes), and later
        // chunks take 512 each.
        int sendLength = sendSize * 8;
        SocketError errorStatus;
        unsafe
        {
          fixed (long* pData = data)
          {
            fixed (byte* pBuffer = mBuffer)
            {
              byte* dst = &pBuffer[mBufferIndex];
              // Convert int offsets to byte offset
              byte* src = (byte*)&pData[offset + sent];
              for (int i = 0; i < sendLength; i++)
                *dst++ = *src++;
            }
          }
        }
        sent += sendSize;
        mBufferIndex += sendLength;
        mSendComplete.Reset();
        if (mSocket.BeginSend(mBuffer, 0, mBufferIndex, flags, out errorStatus, OnSent, this) == null)
          mSendException = new SocketException((int)errorStatus);
        else if (WaitHandle.WaitAny(mSendEvents) == 0)
          throw new OperationCanceledException("Operation canceled (exit)");
        ThrowIfFailed(ref mSendException);
        mBufferIndex = 0;
      }
    }

    /// <summary>
    /// Waits for the send callback, so Send returns only once the socket has taken the bytes or the
    /// send has failed.
    /// </summary>
    private void Send(byte[] buffer, int offset, int length, SocketFlags flags)
    {
      LastSequence = buffer[SEQUENCE_INDEX];
      mSendComplete.Reset();
      SocketError errorStatus;
      if (mSocket.BeginSend(buffer, offset, length, flags, out errorStatus, OnSent, this) == null)
        mSendException = new SocketException((int)errorStatus);
      else if (WaitHandle.WaitAny(mSendEvents) == 0)
        throw new OperationCanceledException("Operation canceled (exit)");
      ThrowIfFailed(ref mSendException);
    }

    /// <summary>
    /// Throws, as an IOException, the error that a send or receive met, and clears it
    /// </summary>
    private static void ThrowIfFailed(ref Exception error)
    {
      // Exchange clears the error as it takes it, so each failure is thrown once and does not fail
      // a later send or read.
      Exception exception = Interlocked.Exchange(ref error, null);
      if (exception != null)
        throw new IOException("Connection to the VisaSocket server failed: " + exception.Message, exception);
    }

    /// <summary>
    /// Callback used when a command or response is transferred to the socket connection
    /// </summary>
    private void OnSent(IAsyncResult result)
    {
      // Runs on an I/O thread. Every path sets mSendComplete, so the waiting sender is released on
      // success and on failure.
      try
      {
        if (mSocket != null && mSocket.Connected)
        {
          mSocket.EndSend(result);
          mSendComplete.Set();
        }
        else
          throw new SocketException((int)SocketError.NotConnected);
      }
      catch (Exception ex)
      {
        // The sender waits for mSendComplete and then throws this
        mSendException = ex;
        mSendComplete.Set();
      }
    }

    public bool ReadPacket()
    {
      return ReadHeader() && ReadPayload();
    }

    /// <summary>
    /// Returns false only when the socket is not connected. Reads exactly 12 bytes into the start
    /// of the current buffer, over the previous packet's header.
    /// </summary>
    public bool ReadHeader()
    {
      if (mSocket.Connected)
      {
        mExpectedBytes = PAYLOAD_INDEX;
        mReceivedBytes = 0;
        mReceiveComplete.Reset();
        // This overload throws at once if the receive cannot be started.
        mSocket.BeginReceive(mBuffer, 0, PAYLOAD_INDEX, SocketFlags.None, OnReceivedHeader, this);
        if (WaitHandle.WaitAny(mReceiveEvents) == 0)
          throw new OperationCanceledException("Operation canceled (exit)");
        ThrowIfFailed(ref mReceiveException);
        if (Version != VERSION)
        {
          // Need a delay here due to strange behavior in .NET 4 and later versions where to stack gets corrupted
          // This delay yields the thread and prevents the crash
          Thread.Sleep(0);
        }
        return true;
      }
      return false;
    }
    /// <summary>
    /// Length comes from the header just read. Zero returns at once. A length below 0 or beyond the
    /// buffer, e.g. over 4084 for 4096 bytes, throws before anything is read.
    /// </summary>
    public bool ReadPayload()
    {
      var length = Length;
      if (length == 0)
        return true;
      if (length < 0 || length > mBuffer.Length - PAYLOAD_INDEX)
        throw new IOException(string.Format("Packet length {0} exceeds packet buffer size", length));
      if (mSocket.Connected)
      {
        mExpectedBytes = length;
        mReceivedBytes = 0;
        mReceiveComplete.Reset();
        SocketError errorStatus;
        if (mSocket.BeginReceive(mBuffer, PAYLOAD_INDEX, length, SocketFlags.None, out errorStatus, OnReceivedPayload, this) == null)
          mReceiveException = new SocketException((int)errorStatus);
        else if (WaitHandle.WaitAny(mReceiveEvents) == 0)
          throw new OperationCanceledException("Operation canceled (exit)");
        ThrowIfFailed(ref mReceiveException);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Callback used when a command or response is received from the socket connection
    /// </summary>
    private void OnReceivedHeader(IAsyncResult result)
    {
      try
      {
        if (mSocket != null && mSocket.Connected)
        {
          // A receive may return only part of the header; the rest is asked for at the next
          // offset. E.g. 5 bytes first: 7 more into index 5.
          int received = mSocket.EndReceive(result);
          // No bytes: the server closed the connection before the packet was complete
          if (received == 0)
            throw new IOException("Connection closed by the VisaSocket server");
          mReceivedBytes += received;
          if (mReceivedBytes < mExpectedBytes)
          {
            SocketError errorStatus;
            if (mSocket.BeginReceive(mBuffer, mReceivedBytes, mExpectedBytes-mReceivedBytes, SocketFlags.None, out errorStatus, OnReceivedHeader, this) == null)
              throw new SocketException((int)errorStatus);
          }
          else
          {
            mReceiveComplete.Set();
          }
        }
        else
          throw new SocketException((int)SocketError.NotConnected);
      }
      catch (Exception ex)
      {
        // The reader waits for mReceiveComplete and then throws this
        mReceiveException = ex;
        mReceiveComplete.Set();
      }
    }

    private void OnReceivedPayload(IAsyncResult result)
    {
      try
      {
        if (mSocket != null && mSocket.Connected)
        {
          int received = mSocket.EndReceive(result);
          // No bytes: the server closed the connection before the packet was complete
          if (received == 0)
            throw new IOException("Connection closed by the VisaSocket server");
          mReceivedBytes += received;
          if (mReceivedBytes < mExpectedBytes)
          {
            SocketError errorStatus;
            // Payload bytes go after the header, so the offset adds PAYLOAD_INDEX to the bytes
            // already received.
            if (mSocket.BeginReceive(mBuffer, PAYLOAD_INDEX+mReceivedBytes, mExpectedBytes - mReceivedBytes, SocketFlags.None, out errorStatus, OnReceivedPayload, this) == null)
              throw new SocketException((int)errorStatus);
          }
          else
          {
            mReceiveComplete.Set();
          }
        }
        else
          throw new SocketException((int)SocketError.NotConnected);
      }
      catch (Exception ex)
      {
        // The reader waits for mReceiveComplete and then throws this
        mReceiveException = ex;
        mReceiveComplete.Set();
      }
    }
  }
}
