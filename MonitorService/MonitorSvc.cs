/*
 * Loads a monitor plug-in from a DLL beside the executable and opens or closes a TCP probe
 * listener as the monitor reports availability. StartListening creates the listener, then loads,
 * configures and starts the monitor. The monitor's StartedListening event then starts the probe on
 * a background task, and StoppedListening stops it. OnStart and OnStop map the Windows service
 * lifecycle onto StartListening and StopListening.
 */
using InterfaceMonitor;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using TcpProbeListener;

namespace MonitorService
{
	internal class MonitorSvc : ServiceBase
	{
		private MonitorBaseline _Monitor;
		private TcpListener _TcpProbeListener;

		public string TypeName { get; set; }
		public string MonitorValue { get; set; }
		public int TcpProbePort { get; set; }
		public int Frequency { get; set; }

		public MonitorSvc()
		{
			InitializeComponent();
		}

		public void StartListening()
		{
			_TcpProbeListener = new TcpListener(this.TcpProbePort);

			// The DLL name and the type name are the same string. For example, TypeName
			// "PingMonitor" loads "<base directory>\PingMonitor.dll" and looks up a type named
			// exactly "PingMonitor", so it has no namespace. GetType with true throws if that type
			// is absent.
			string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TypeName + ".dll");

			if (!File.Exists(assemblyPath))
			{
				throw new ServiceException("The monitor module (" + assemblyPath + ") does not exist!");
			}

			Type t = Assembly.LoadFile(assemblyPath).GetType(TypeName, true);
			// The as cast gives null for a type that does not derive from MonitorBaseline, and the
			// check below turns that into a ServiceException.
			_Monitor = Activator.CreateInstance(t) as MonitorBaseline;

			if (_Monitor == null)
			{
				throw new ServiceException("The monitor module (" + TypeName + ") does not exist in dll \"" + assemblyPath + "\"!");
			}

			Console.WriteLine(DateTime.Now.ToString() + ": " + TypeName + " module loaded");

			//populating monitor value
			_Monitor.SetMonitorValue(MonitorValue);
			Console.WriteLine(DateTime.Now.ToString() + ": " + "Monitored value: " + MonitorValue);
			// A Frequency of zero leaves the monitor's own frequency untouched.
			if (Frequency > 0)
			{
				_Monitor.Frequency = Frequency;
			}
			
			// The handlers are attached before StartMonitor so that an event raised as monitoring
			// begins still reaches them.
			_Monitor.StartedListening += _Monitor_StartedListening;
			_Monitor.StoppedListening += _Monitor_StoppedListening;

			_Monitor.StartMonitor();

		}

		private void _Monitor_StoppedListening(object sender, EventArgs e)
		{
			Console.WriteLine(String.Format(_Monitor.GetNotAvailableTitle, MonitorValue));
			_TcpProbeListener.Stop();
		}

		private void _Monitor_StartedListening(object sender, EventArgs e)
		{
			Console.WriteLine(String.Format(_Monitor.GetAvailableTitle, MonitorValue));

			try
			{
				// Start runs on a LongRunning task so this handler returns to the monitor without
				// waiting on the listener.
				Task task = new Task(() =>
				{
					_TcpProbeListener.Start();
				}, TaskCreationOptions.LongRunning);

				task.Start();
			}
			catch (Exception ex)
			{
				Console.WriteLine(DateTime.Now.ToString() + ": " + ex.Message);
			}
		}

		/// <summary>
		/// _TcpProbeListener is only created in StartListening, so this must not run before it.
		/// </summary>
		public void StopListening()
		{
			_TcpProbeListener.Stop();
		}

		protected override void OnStart(string[] args)
		{
			this.StartListening();
		}

		protected override void OnStop()
		{
			this.StopListening();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "UdpMonitorSvc";
		}

		#endregion Component Designer generated code
	}

	internal class ServiceException : Exception
	{
		public ServiceException()
		{

		}

		/// <summary>
		/// The message is written to the console, which in service mode is redirected to the log
		/// file.
		/// </summary>
		public ServiceException(string message)
			: base(message)
		{
			Console.WriteLine(DateTime.Now.ToString() + ": " + message);
		}

		public ServiceException(string message, Exception innerException)
			: base(message, innerException)
		{
			Console.WriteLine(DateTime.Now.ToString() + ": " + message);
		}

		public ServiceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
	}
}
