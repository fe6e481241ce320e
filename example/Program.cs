/*
 * Connects a VisaSocketSession to the server named by the first argument, or to localhost. It
 * lists the resources matching PXI?*INSTR, opens the first and prints its model name, model code
 * and slot. It then writes and reads back one 32-bit register and an eight-element block in the
 * PXI BAR0 space.
 */
namespace VisaSocket.Example
{
    using System;
    using System.Linq;
    using Keysight.ModularInstruments.Common.IO;

    /// <summary>
    /// Console example: finds the server's modules, opens the first, and does register and block I/O.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage: Example [server] (default localhost).
        /// </summary>
        public static void Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "localhost";
            short bar0 = (short)AddressSpace.PxiBar0;
            using (var session = new VisaSocketSession(AddressSpace.PxiBar0, 0x430, server, VisaSocketSession.DEFAULT_SOCKET_PORT, true))
            {
                // If no resource matches, the list is empty and resources[0] below throws
                // ArgumentOutOfRangeException.
                var resources = session.FindResources("PXI?*INSTR").ToList();
                Console.WriteLine("Resources: {0}", string.Join(", ", resources));
                session.Open(resources[0], 5000, false);
                Console.WriteLine("Opened {0} (session {1})", session.ResourceDescriptor, session.SessionID);
                Console.WriteLine("ModelName {0}, ModelCode 0x{1:X4}, SlotNumber {2}", session.ModelName, session.ModelCode, session.SlotNumber);

                session.Out32(bar0, 0x100, 0x12345678);
                Console.WriteLine("In32(0x100) = 0x{0:X8}", session.In32(bar0, 0x100));

                int[] block = { 1, 2, 3, 4, 5, 6, 7, 8 };
                session.MoveOut32(bar0, 0x1000, block.Length, block);
                // Reads the same eight 32-bit words back from 0x1000, so the printed line shows
                // what the block write left there.
                int[] back = session.MoveIn32(bar0, 0x1000, block.Length);
                Console.WriteLine("MoveIn32(0x1000) = {0}", string.Join(" ", back));

                session.Close();
            }
        }
    }
}
