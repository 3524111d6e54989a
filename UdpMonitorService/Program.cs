/*
 * Reads command-line switches into static fields, copies them onto a UdpMonitorSvc, then either
 * hands it to the Windows service host or runs it in the console. If parsing throws, the error
 * message and usage text are printed and the program exits without starting anything. In service
 * mode, console output is redirected to a log file next to the executable, so the service's
 * Console.WriteLine messages land there. In console mode the service's monitoring is started
 * directly and the main thread then waits forever.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace UdpMonitorService
{
    class Program
    {
        static MonitorType Type;
        static string MonitorValue;
        static int TcpProbePort;
        /// <summary>
        /// Milliseconds; keeps 3000 unless -Frequency is given, and is passed on unchanged to the
        /// monitor.
        /// </summary>
        static int Frequency = 3000;
        static bool StartAsService = false;
        static System.IO.StreamWriter _LogWriter;

        static void Main(string[] args)
        {
            // Both catch clauses print usage and return. ArgumentNullException and
            // OverflowException are ArgumentException subclasses and land in the first; the plain
            // Exception from an unknown -MonitorType lands in the second.
            try
            {
                _EvalParameters(args);
            }
            catch (ArgumentException ex)
            {
                _Usage(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                _Usage(ex.Message);
                return;
            }


            // Every property must be set before StartListening runs, because StartListening reads
            // them when it builds the listener and the monitor.
            var svc = new UdpMonitorSvc();
            svc.Type = Type;
            svc.MonitorValue = MonitorValue;
            svc.TcpProbePort = TcpProbePort;
            svc.Frequency = Frequency;
            if (StartAsService)
            {
                // The name carries the current day as yyyyMMdd, so starts on the same day share
                // one file, and append keeps lines from earlier runs.
                _LogWriter = new System.IO.StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Listener_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), append: true);
                _LogWriter.AutoFlush = true;
                // After this call, every Console.WriteLine in the process, including those in the
                // service's event handlers, writes to the log file; AutoFlush pushes each line out
                // at once.
                Console.SetOut(_LogWriter);
                Console.WriteLine(DateTime.Now.ToString() + ": *** Starting the listener ***");
                Console.WriteLine("Current directory: " + AppDomain.CurrentDomain.BaseDirectory);
                // OnStart calls StartListening once the service control manager starts the
                // service.
                System.ServiceProcess.ServiceBase.Run(svc);
            }
            else
            {
                svc.StartListening();
                // StartListening returns after wiring up the monitor, so this loop keeps the
                // process alive; it has no exit condition.
                while (true)
                {
                    Task.Delay(50).Wait();
                }
            }
        }

        /// <summary>
        /// Each argument is either key=value or a bare flag, and a repeated key overwrites the
        /// earlier value. Only the text between the first and second '=' is kept, so
        /// "-MonitorValue=a=b" stores "a".
        /// </summary>
        private static void _EvalParameters(string[] args)
        {
            if (args.Length == 0)
            {
                throw new ArgumentNullException("No parameters have been configured!!!");
            }

            foreach (string arg in args)
            {
                if (arg.Contains("="))
                {
                    List<string> parameter = arg.Split('=').ToList();
                    switch (parameter[0])
                    {
                        case "-MonitorValue":
                            MonitorValue = parameter[1];
                            break;
                        case "-MonitorType":
                            // Matching is case-insensitive, so "UDPPort" selects UdpPort; if
                            // -MonitorType is absent, Type keeps its default, UdpPort.
                            if (parameter[1].ToLower() == "udpport")
                            {
                                Type = MonitorType.UdpPort;
                            }
                            else if (parameter[1].ToLower() == "ipaddress")
                            {
                                Type = MonitorType.IPAddress;
                            }
                            else
                            {
                                throw new Exception("Wrong monitor type configured! Possible values: UdpPort or IPAddress");
                            }
                            break;
                        case "-TcpProbePort":
                            // TryParse writes straight into the static field, and failure throws
                            // before the value is used.
                            if (!int.TryParse(parameter[1], out TcpProbePort))
                                throw new ArgumentException("-TcpProbePort parameter is not a valid integer!!!");
                            else
                            {
                                // Range is inclusive: 40000 and 65535 pass, while 39999 throws.
                                if (TcpProbePort < 40000 || TcpProbePort > 65535)
                                {
                                    throw new OverflowException("The TcpProbePort must be 40000-65535!!!");
                                }
                            }
                            break;
                        case "-Frequency":
                            if (!int.TryParse(parameter[1], out Frequency))
                                throw new ArgumentException("-Frequency parameter is not a valid integer!!!");
                            else
                            {
                                // Zero is accepted; only negative values are rejected.
                                if (Frequency < 0)
                                {
                                    throw new OverflowException("The Frequency must be a positive number!!!");
                                }
                            }
                            break;
                        default:
                            throw new ArgumentException($"{arg} parameter is invalid!!!");
                    }
                }
                else
                {
                    // -Service is the only accepted bare flag.
                    switch (arg)
                    {
                        case "-Service":
                            StartAsService = true;
                            break;
                        default:
                            throw new ArgumentException($"{arg} argument is invalid!");

                    }
                }
            }
        }

        private static void _Usage(string error = "")
        {

            // The Error line and the blank line after it appear only when a message is passed; the
            // help text below is always printed.
            if (!string.IsNullOrEmpty(error))
            {
                Console.WriteLine("Error: " + error);
                Console.WriteLine();
            }

            Console.WriteLine("Azure Udp Monitor with TCP Probe - Created by Sample Author - Sample Solutions");
            Console.WriteLine($"Application usage: AzureUdpMonitorService.exe -UdpPort=<1-65535> -TcpPort=<40000-65535> [-Service] [-Frequency=<number>]");
            Console.WriteLine();
            Console.WriteLine("-UdpPort: check if the UdpPort is listening on the computer.");
            Console.WriteLine("-TcpProbePort: if the UdpPort is listening, it will open a TCP port on that number which will do nothing, just listen, and Azure load balancer will check this tcp port existence.");
            Console.WriteLine("-Frequency: parameter in milliseconds to set how often checks the udp port is listening. Default: 3000ms = 3s");
            Console.WriteLine("-Service: starts the application in the background as service.");

        }
    }
}
