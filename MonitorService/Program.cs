/*
 * Reads command-line switches and runs the monitor either as a Windows service or in the
 * foreground. _EvalParameters fills static fields, which Main copies onto a MonitorSvc, and any
 * parsing error prints the usage text and exits. With -Service, console output goes to a daily log
 * file and the service control manager drives the service. Otherwise listening starts directly and
 * a sleep loop keeps the process alive.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using TcpProbeListener;

namespace MonitorService
{
	internal class Program
	{
		static bool StartAsService = false;
		/// <summary>
		/// The default check interval in milliseconds, used when -Frequency is not given.
		/// </summary>
		static int Frequency = 3000;
		static string TypeName;
		static string MonitorValue;
		static int TcpProbePort;
		private static StreamWriter _LogWriter;

		private static void Main(string[] args)
		{
			try
			{
				_EvalParameters(args);
			}
			catch (ArgumentException e)
			{
				_Usage(e.Message);

				return;
			}
			catch (Exception e)
			{
				_Usage(e.Message);
				return;
			}

			MonitorSvc udpMonitorSvc = new MonitorSvc();

			udpMonitorSvc.TypeName = TypeName;
			udpMonitorSvc.MonitorValue = MonitorValue;
			udpMonitorSvc.TcpProbePort = TcpProbePort;
			udpMonitorSvc.Frequency = Frequency;

			if (StartAsService)
			{
				// Append mode with the start day in the name gives one log file per day across
				// restarts. AutoFlush writes each line at once.
				_LogWriter = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Listener_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), true);
				_LogWriter.AutoFlush = true;

				Console.SetOut(_LogWriter);
				Console.WriteLine(DateTime.Now.ToString() + ": *** Starting the listener ***");
				Console.WriteLine("Current directory: " + AppDomain.CurrentDomain.BaseDirectory.ToString());

				ServiceBase.Run(udpMonitorSvc);
			}
			else
			{
				udpMonitorSvc.StartListening();

				// Keeps the console process running after StartListening returns; it only ends
				// when the process is terminated.
				while(true)
				{
					Thread.Sleep(50);
				}
			}
		}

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
					// Only the text between the first and second '=' is used, so
					// "-MonitorValue=a=b" gives "a".
					string[] a = arg.Split('=');

					switch (a[0])
					{
						case "-MonitorValue":
							MonitorValue = a[1];
							break;
						case "-MonitorType":
							TypeName = a[1];
							break;
						case "-TcpProbePort":
							if (!Int32.TryParse(a[1], out TcpProbePort))
							{
								throw new ArgumentException("-TcpProbePort parameter is not a valid integer!!!");
							}
							else
							{
								// TryParse accepts any Int32, so the port range is checked
								// separately.
								if (TcpProbePort < 40000 || TcpProbePort > 65535)
								{
									throw new OverflowException("The TcpProbePort must be 40000-65535!!!");
								}
							}
							break;
						case "-Frequency":
							if (!Int32.TryParse(a[1], out Frequency))
							{
								throw new ArgumentException("-Frequency parameter is not a valid integer!!!");
							}
							else
							{
								// Zero passes this check, and MonitorSvc then keeps the monitor's
								// own frequency.
								if (Frequency < 0)
								{
									throw new OverflowException("The Frequency must be a positive number!!!");
								}
							}
							break;
						default:
							throw new ArgumentException(String.Format("{0} parameter is invalid!!!", arg));
					}
				}
				else if (arg == "-Service")
				{
					// -Service is the only switch without '='; any other bare argument is
					// rejected.
					StartAsService = true;
				}
				else
				{
					throw new ArgumentException(String.Format("{0} argument is invalid!", arg));
				}
			}
		}

		/// <summary>
		/// Parancssori paraméterek kiíratása
		/// </summary>
		/// <param name="error">hibaüzenet</param>
		private static void _Usage(string error = "")
		{
			if (!String.IsNullOrEmpty(error))
			{
				Console.WriteLine("Error: " + error);
				Console.WriteLine();
			}
			Console.WriteLine("Monitor for Azure ILB with TCP Probe - Created by Alrovan Taldero - Taldero Solutions - Hungary");

			Console.WriteLine(String.Format("Application usage: AzureUdpMonitorService.exe -MonitorType=<name_of_monitor> -MonitorValue=<value_of_monitor> -TcpProbePort=<40000-65535> [-Frequency=<number>] [-Service]"));
			Console.WriteLine();
			Console.WriteLine("-MonitorType: Name of monitor will be used. It must have a dll next to executable with name convention: TypeName.dll. It must have a class withouth namespace which derived from MonitorBaseline abstract class.");
			Console.WriteLine("-MonitorValue: Value of monitor requested by TypeName typed monitor object.");
			Console.WriteLine("-Frequency: parameter in milliseconds the frequency of checking. Default: 3000ms = 3s");
			Console.WriteLine("-Service: starts the application in the background as service.");
		}
	}
}
