/*
 * Links an availability monitor to a TCP probe listener. When the monitor raises StartedListening
 * for the watched UDP port or IP address, the listener is started on a long-running task, and
 * StoppedListening stops it again. StartListening runs from OnStart or directly from the console
 * path, and it needs the public properties set beforehand.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using InterfaceMonitor;
using TcpProbeListener;

namespace UdpMonitorService
{
    enum MonitorType
    {
        UdpPort,
        IPAddress
    }

    partial class UdpMonitorSvc : ServiceBase
    {
        private MonitorBaseline _Monitor;
        private TcpListener _TcpProbeListener;

        public MonitorType Type { get; set; }
        public string MonitorValue { get; set; }
        public int TcpProbePort { get; set; }
        public int Frequency { get; set; }

        public UdpMonitorSvc()
        {
            InitializeComponent();
        }

        
        public void StartListening()
        {
            _TcpProbeListener = new TcpListener(TcpProbePort);
            // Any Type other than UdpPort creates an IPAddressMonitor.
            _Monitor = Type == MonitorType.UdpPort ? (MonitorBaseline)new UdpMonitor() : new IPAddressMonitor();
            _Monitor.SetMonitorValue(MonitorValue);
            _Monitor.Frequency = Frequency;
            // Handlers are attached before StartMonitor so that events raised once monitoring
            // begins reach them.
            _Monitor.StartedListening += _Monitor_StartedListening;
            _Monitor.StoppedListening += _Monitor_StoppedListening;
            _Monitor.StartMonitor();
        }

        private void _Monitor_StoppedListening(object sender, EventArgs e)
        {
            Console.WriteLine(string.Format(_Monitor.GetNotAvailableTitle, MonitorValue));
            _TcpProbeListener.Stop();
        }

        private void _Monitor_StartedListening(object sender, EventArgs e)
        {
            Console.WriteLine(string.Format(_Monitor.GetAvailableTitle, MonitorValue));
            // Start runs on its own long-running task, so the event handler returns without
            // waiting for it.
            new Task(() => _TcpProbeListener.Start(), TaskCreationOptions.LongRunning).Start();
        }

        public void StopListening()
        {
            // Only the probe listener is stopped here; the monitor is left as it is.
            _TcpProbeListener.Stop();
        }

        protected override void OnStart(string[] args)
        {
            StartListening();
        }

        protected override void OnStop()
        {
            StopListening();
        }
    }
}
