namespace Keysight.ModularInstruments.Common.IO
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// VISA IO communication session.
    /// </summary>
    public interface ISession
    {
        /// <summary>
        /// Does all the cleanup when dispose is called.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Creates new ISession communication session object.
        /// </summary>
        ISession CreateSession();

        /// <summary>
        /// Gets session id (VISA vi).
        /// </summary>
        int SessionID { get; }

        /// <summary>
        /// Gets ISession communication resource.
        /// </summary>
        object Resource { get; }

        /// <summary>
        /// Gets the resource descriptor specified when this session was opened.
        /// </summary>
        string ResourceDescriptor { get; }

        /// <summary>
        /// Gets a value that indicates if the session is opened.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Gets or sets a value that indicates if 64-bit IO is supported.
        /// </summary>
        bool Is64BitIoSupported { get; set; }

        /// <summary>
        /// Gets the resources that match a VISA filter.
        /// </summary>
        IEnumerable<string> FindResources(string filter);

        /// <summary>
        /// Opens VISA IO session to an addressed PXI module.
        /// </summary>
        void Open(string resource, int timeout, bool simulated);

        /// <summary>
        /// Opens VISA IO session to an addressed PXI module.
        /// </summary>
        void Open(string resource, int timeout, bool simulated, bool exclusive);

        /// <summary>
        /// Resets the session and returns it to its default state.
        /// </summary>
        void Reset();

        /// <summary>
        /// Closes VISA IO session.
        /// </summary>
        void Close();

        /// <summary>
        /// Gets or sets a value that indicates if the session is simulated.
        /// </summary>
        bool IsSimulated { get; set; }

        /// <summary>
        /// Gets a value that indicates if the session is exclusively locked.
        /// </summary>
        bool IsSessionLocked { get; }

        /// <summary>
        /// Gets a value with the returned shared lock access key.
        /// </summary>
        string SharedLockKey { get; }

        /// <summary>
        /// Locks session and returns lock key.
        /// </summary>
        string LockSession(bool exclusive, int timeout, string key);

        /// <summary>
        /// Unlocks previously locked session.
        /// </summary>
        void UnlockSession();

        /// <summary>
        /// Gets or sets the session resource timeout value in milliseconds.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// Installs a handler for an event type.
        /// </summary>
        void InstallHandler(VisaEvents eventType, AgVisa32.viEventHandler eventHandler, int parm);

        /// <summary>
        /// Uninstalls a handler for an event type.
        /// </summary>
        void UninstallHandler(VisaEvents eventType, AgVisa32.viEventHandler eventHandler, int parm);

        /// <summary>
        /// Enables an event type.
        /// </summary>
        void EnableEvent(VisaEvents eventType, EventMechanism mechanism);

        /// <summary>
        /// Disable an event type.
        /// </summary>
        void DisableEvent(VisaEvents eventType, EventMechanism mechanism);

        /// <summary>
        /// Waits on an event.
        /// </summary>
        void WaitOnEvent(VisaEvents eventType, int timeout);

        /// <summary>
        /// Gets session attribute (string).
        /// </summary>
        void GetSessionAttribute(int attribute, out string value);

        /// <summary>
        /// Gets session attribute (short).
        /// </summary>
        void GetSessionAttribute(int attribute, out short value);

        /// <summary>
        /// Gets session attribute (int).
        /// </summary>
        void GetSessionAttribute(int attribute, out int value);

        /// <summary>
        /// Gets session attribute (long).
        /// </summary>
        void GetSessionAttribute(int attribute, out long value);

        /// <summary>
        /// Gets session attribute (int).
        /// </summary>
        int GetSessionAttribute(int attribute);

        /// <summary>
        /// Sets session attribute (short).
        /// </summary>
        void SetSessionAttribute(int attribute, short value);

        /// <summary>
        /// Sets session attribute (int).
        /// </summary>
        void SetSessionAttribute(int attribute, int value);

        /// <summary>
        /// Sets session attribute (long).
        /// </summary>
        void SetSessionAttribute(int attribute, long value);

        /// <summary>
        /// Reads 8-bit value from addressed device.
        /// </summary>
        int In8(short bar, int barOffset);

        /// <summary>
        /// Reads 16-bit value from addressed device.
        /// </summary>
        int In16(short bar, int barOffset);

        /// <summary>
        /// Reads 32-bit value from addressed device.
        /// </summary>
        int In32(short bar, int barOffset);

        /// <summary>
        /// Writes 8-bit value to addressed device.
        /// </summary>
        void Out8(short bar, int barOffset, int value);

        /// <summary>
        /// Writes 16-bit value to addressed device.
        /// </summary>
        void Out16(short bar, int barOffset, int value);

        /// <summary>
        /// Writes 32-bit value to addressed device.
        /// </summary>
        void Out32(short bar, int barOffset, int value);

        /// <summary>
        /// Writes 64-bit value to addressed device.
        /// </summary>
        void Out64(short bar, long barOffset, long value);

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        void MoveOut64(short bar, long barOffset, int length, long[] dataArray);

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        void MoveOut32PageAligned(short bar, long barOffset, int length, int[] dataArray);

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        void MoveOut32(short bar, long barOffset, int length, int[] dataArray);

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        void MoveOut16(short bar, long barOffset, int length, short[] dataArray);

        /// <summary>
        /// Moves data from array to module space.
        /// </summary>
        void MoveOut8(short bar, long barOffset, int length, byte[] dataArray);

        /// <summary>
        /// Reads 64-bit value from addressed device.
        /// </summary>
        long In64(short bar, long barOffset);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        long[] MoveIn64(short bar, long barOffset, int numToRead);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        void MoveIn64(short bar, long barOffset, int numToRead, long[] data);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        int[] MoveIn32(short bar, long barOffset, int numToRead);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        int[] MoveIn32PageAligned(short bar, long barOffset, int numToRead);

        /// <summary>
        /// Moves data from addressed device to array, from element offset on.
        /// </summary>
        void MoveIn32PageAligned(short bar, long barOffset, int numToRead, int[] data, int offset);

        /// <summary>
        /// Moves data from addressed device to array, from element offset on.
        /// </summary>
        void MoveIn16PageAligned(short bar, long barOffset, int numToRead, short[] data, int offset);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        void MoveIn32(short bar, long barOffset, int[] data, int numToRead);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        void MoveIn16(short bar, long barOffset, short[] data, int numToRead);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        byte[] MoveIn8(short bar, long barOffset, int numBytesToRead);

        /// <summary>
        /// Moves data from addressed device to array.
        /// </summary>
        void MoveIn8(short bar, long barOffset, int numToRead, byte[] data);

        /// <summary>
        /// Moves data from addressed device to array, from element offset on.
        /// </summary>
        void MoveIn8PageAligned(short bar, long barOffset, int numToRead, byte[] data, int offset);

        /// <summary>
        /// Maps an address space of the device.
        /// </summary>
        void MapAddress(short mapSpace, int mapOffset, int mapSize, short accMode, IntPtr suggested, out IntPtr address);

        /// <summary>
        /// Unmaps previously mapped address.
        /// </summary>
        void UnmapAddress();

        /// <summary>
        /// Gets the beginning of the mapped memory.
        /// </summary>
        IntPtr MemoryMap { get; }

        /// <summary>
        /// Reads 8-bit data from mapped space.
        /// </summary>
        byte Peek8(IntPtr addr);

        /// <summary>
        /// Reads 16-bit data from mapped space.
        /// </summary>
        short Peek16(IntPtr addr);

        /// <summary>
        /// Reads 32-bit data from mapped space.
        /// </summary>
        int Peek32(IntPtr addr);

        /// <summary>
        /// Reads 64-bit data from mapped space.
        /// </summary>
        long Peek64(IntPtr addr);

        /// <summary>
        /// Writes 8-bit data to mapped space.
        /// </summary>
        void Poke8(IntPtr addr, byte value);

        /// <summary>
        /// Writes 16-bit data to mapped space.
        /// </summary>
        void Poke16(IntPtr addr, short value);

        /// <summary>
        /// Writes 32-bit data to mapped space.
        /// </summary>
        void Poke32(IntPtr addr, int value);

        /// <summary>
        /// Writes 64-bit data to mapped space.
        /// </summary>
        void Poke64(IntPtr addr, long value);

        /// <summary>
        /// Gets the model name.
        /// </summary>
        string ModelName { get; }

        /// <summary>
        /// Gets the model code.
        /// </summary>
        short ModelCode { get; }

        /// <summary>
        /// Gets the slot number.
        /// </summary>
        short SlotNumber { get; }

        /// <summary>
        /// Gets the software triggering bus number.
        /// </summary>
        short TriggerBusNumber { get; }

        /// <summary>
        /// Gets or sets a value that indicates if DMA is enabled.
        /// </summary>
        bool DmaEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates if the source address is incremented.
        /// </summary>
        int DmaSourceIncrement { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates if the destination address is incremented.
        /// </summary>
        int DmaDestinationIncrement { get; set; }

        /// <summary>
        /// Gets or sets the minimum number of elements to transfer per read DMA access.
        /// </summary>
        int DmaReadThreshold { get; set; }

        /// <summary>
        /// Gets or sets the minimum number of elements to transfer per write DMA access.
        /// </summary>
        int DmaWriteThreshold { get; set; }

        /// <summary>
        /// Gets or sets the DMA channel index.
        /// </summary>
        int DmaChannel { get; set; }

        /// <summary>
        /// Starts peer transfer.
        /// </summary>
        int StartPeerTransferAsync(int masterVi, int srcVi, short srcSpace, ulong srcOffset, int destVi, short destSpace, ulong destOffset, long length, out int jobId);

        /// <summary>
        /// Sends an asynchronous job-abort message for the indicated job identifier.
        /// </summary>
        int TerminatePeerTransfer(int Vi, short Degree, int JobId);

        /// <summary>
        /// Enables peer transfer event.
        /// </summary>
        int EnableEventPeerTransfer(int Vi, int EventType, short Mechanism, int Context);

        /// <summary>
        /// Disable peer transfer event.
        /// </summary>
        int DisableEventPeerTransfer(int Vi, int EventType, short Mechanism);

        /// <summary>
        /// Waits for peer transfer event.
        /// </summary>
        int WaitOnEventPeerTransfer(int Vi, int inEventType, int timeout, ref int outEventType, out int jobStatus);

        /// <summary>
        /// Gets the last error message text associated with a peer transfer operation.
        /// </summary>
        string LastPeerTansferErrorDescription(int vi);
    }
}
