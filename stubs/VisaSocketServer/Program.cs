// Starts the stand-in for the VisaSocket server and the PXI modules behind it (not that server).
namespace VisaSocket.Stubs
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using Keysight.ModularInstruments.Common.IO;

    /// <summary>
    /// Command line: [port] [module ...], a module being resource,modelName,modelCode,slot,triggerBusNumber.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves the modules on 127.0.0.1 until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = VisaSocketSession.DEFAULT_SOCKET_PORT;
            int first = 0;
            int given;
            if (args.Length > 0 && int.TryParse(args[0], out given))
            {
                port = given;
                first = 1;
            }
            Module[] modules = args.Length > first
                ? args.Skip(first).Select(Module.Parse).ToArray()
                : VisaSocketServer.DefaultModules();
            using (var server = new VisaSocketServer(IPAddress.Loopback, port, modules))
            {
                Console.WriteLine("VisaSocket stand-in server listening on 127.0.0.1:{0}", server.Port);
                foreach (Module m in modules)
                {
                    Console.WriteLine("  {0}  model {1}, code 0x{2:X4}, slot {3}, trigger bus {4}",
                        m.Resource, m.ModelName, m.ModelCode, m.Slot, m.TriggerBusNumber);
                }
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
