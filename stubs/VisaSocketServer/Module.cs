// Stand-in for a PXI module behind the VisaSocket server, not a real module: it keeps a zeroed
// memory for every address space that a client names and the identity that its attributes report.
namespace VisaSocket.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// A simulated PXI module served by the stand-in VisaSocket server.
    /// </summary>
    public sealed class Module
    {
        /// <summary>
        /// Size in bytes of each address space's memory.
        /// </summary>
        public const int MemorySize = 1 << 20;

        private readonly Dictionary<short, byte[]> mSpaces = new Dictionary<short, byte[]>();

        /// <summary>
        /// Creates a module.
        /// </summary>
        public Module(string resource, string modelName, short modelCode, short slot, short triggerBusNumber)
        {
            Resource = resource;
            ModelName = modelName;
            ModelCode = modelCode;
            Slot = slot;
            TriggerBusNumber = triggerBusNumber;
        }

        /// <summary>
        /// VISA resource name, e.g. PXI0::2-0.0::INSTR.
        /// </summary>
        public string Resource { get; }

        /// <summary>
        /// Model name (VI_ATTR_MODEL_NAME).
        /// </summary>
        public string ModelName { get; }

        /// <summary>
        /// Model code (VI_ATTR_MODEL_CODE).
        /// </summary>
        public short ModelCode { get; }

        /// <summary>
        /// Slot (VI_ATTR_SLOT), -1 when the module does not know it.
        /// </summary>
        public short Slot { get; }

        /// <summary>
        /// Software trigger bus number.
        /// </summary>
        public short TriggerBusNumber { get; }

        /// <summary>
        /// Session id that holds the exclusive lock, 0 when none does.
        /// </summary>
        internal int ExclusiveHolder { get; set; }

        /// <summary>
        /// Parses a module argument: resource,modelName,modelCode,slot,triggerBusNumber
        /// (the model code may be given as 0x hex).
        /// </summary>
        public static Module Parse(string text)
        {
            string[] fields = text.Split(',');
            if (fields.Length != 5)
            {
                throw new FormatException("A module is resource,modelName,modelCode,slot,triggerBusNumber: " + text);
            }
            string code = fields[2];
            short modelCode = code.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? unchecked((short)ushort.Parse(code.Substring(2), NumberStyles.HexNumber))
                : short.Parse(code);
            return new Module(fields[0], fields[1], modelCode, short.Parse(fields[3]), short.Parse(fields[4]));
        }

        /// <summary>
        /// Gets length bytes of an address space's memory from offset on.
        /// </summary>
        public Span<byte> Memory(short space, long offset, long length)
        {
            if (offset < 0 || length < 0 || offset + length > MemorySize)
            {
                throw new VisaException(VisaException.InvalidOffset,
                    string.Format("VI_ERROR_INV_OFFSET: {0} bytes at 0x{1:X} are outside space {2}", length, offset, space));
            }
            byte[] memory;
            if (!mSpaces.TryGetValue(space, out memory))
            {
                memory = new byte[MemorySize];
                mSpaces[space] = memory;
            }
            return memory.AsSpan((int)offset, (int)length);
        }
    }

    /// <summary>
    /// A VISA error, with its status code, that the stand-in replies.
    /// </summary>
    public sealed class VisaException : Exception
    {
        /// <summary>
        /// VISA status codes used by the stand-in.
        /// </summary>
        public const int
            InvalidObject = unchecked((int)0xBFFF000E),
            ResourceLocked = unchecked((int)0xBFFF000F),
            ResourceNotFound = unchecked((int)0xBFFF0011),
            Timeout = unchecked((int)0xBFFF0015),
            InvalidOffset = unchecked((int)0xBFFF004E),
            NotEnabled = unchecked((int)0xBFFF0051),
            InvalidJobId = unchecked((int)0xBFFF0078);

        /// <summary>
        /// Creates the error.
        /// </summary>
        public VisaException(int status, string message)
            : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// VISA status code (negative).
        /// </summary>
        public int Status { get; }
    }
}
