using System;
using System.Windows.Forms;
using System.ServiceModel;
using ATFRevitGrpcInterface;
using Grpc.Core;

namespace ATFRevitRCEHost       
{
    /// <summary>
    /// Entry point: checks the arguments, sets up assembly resolution, and runs the gRPC host on a
    /// hidden form's message loop.
    /// </summary>
    static class Program
    {
        public static AssemblyLoadResolver AssemblyResolver = new();

        /// <summary>
        /// The main entry point for the RCE host.
        /// </summary>
        /// <remarks>
        /// This command requires four arguments:
        /// 1. The path to the RCE console command - used to add the assemblies folder as an assembly search path
        /// 2. The process with which to attach
        /// 3. The language identifier (LCID) of the Revit application.
        /// 4. A timeout (currently not used)
        /// </remarks>
        /// <param name="args"></param>
        /// <exception cref="InvalidOperationException"></exception>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                if (args.Length != 4)
                {
                    throw new InvalidOperationException("Expected arguments: RCEPath processId languageId timeout");
                }

                string rcePath = args[0];
                // An unresolved process argument becomes 0, and the run goes on rather than
                // failing.
                int processId = Utilities.FindProcess(args[1]) ?? 0;
                // An invalid LCID argument falls back to 1033, US English.
                int lcid = Utilities.ValidateLCID(args[2]) ?? 1033;

                using (TextColor.Yellow)
                {
                    Console.WriteLine("Using RCE : '" + rcePath + "'");
                    Console.WriteLine($"App PID   : {processId}");
                    Console.WriteLine($"LCID      : {lcid}");
                }
                // Must run before Runner is created, so that Revit assemblies in the RCE folder
                // can be resolved.
                AssemblyResolver.AddSearchDirectory(rcePath);

                using var runner = new Runner(lcid);
                using var host = new GrpcHost(runner);
                RunHost(host, processId);
            }
            catch (Exception ex)
            {
                using (TextColor.Red)
                {
                    Console.Error.WriteLine(ex.Message);
                }

                var fault = new RceProcessingFault {Message = ex.Message};
                var faultReason = new FaultReason(ex.Message);

                // The error is printed and then rethrown as a fault, so the process still ends
                // with an unhandled exception.
                throw new FaultException<RceProcessingFault>(fault, faultReason);
            }
        }

        private static void RunHost(GrpcHost host, int pid)
        {
            // The form is fully invisible; it exists only to provide a message loop for the STA
            // thread until it closes.
            var form = new Form1(host.ServiceHost, pid)
            {
                Visible = false,
                ShowInTaskbar = false,
                Opacity = 0.0,
            };
            host.AttachForm(form);

            // "READY." is printed just before the message loop starts.
            Console.WriteLine("READY.");
            Application.Run(form);
        }
    } // Program
} // ATFRevitRCEHost
