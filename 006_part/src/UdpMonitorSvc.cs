using System;
using System.ServiceProcess;
using UdpMonitorAndTCPProbeListener;

namespace UdpMonitorService
{
    enum MonitorType
    {
        UdpPort,
        IPAddress
    }

    partial class UdpMonitorSvc : ServiceBase
    {
        private UdpMonitor _Monitor;
        private TcpProbeListener _TcpProbeListener;

        public int UdpPort { get; set; }
        public int TcpProbePort { get; set; }
        public int Frequency { get; set; }

        public UdpMonitorSvc()
        {
            InitializeComponent();
        }

        
        public void StartListening()
        {
            _TcpProbeListener = new TcpProbeListener(TcpProbePort);
            _Monitor = new UdpMonitor(UdpPort, Frequency);
            _Monitor.UdpPortStartedListening += _Monitor_UdpPortStartedListening;
            _Monitor.UdpPortStoppedListening += _Monitor_UdpPortStoppedListening;
            _Monitor.StartChecking();
        }

        private void _Monitor_UdpPortStoppedListening(object sender, EventArgs e)
        {
            Console.WriteLine($"Port UDP/{UdpPort} is not listening.");
            _TcpProbeListener.Stop();
        }

        private void _Monitor_UdpPortStartedListening(object sender, EventArgs e)
        {
            Console.WriteLine($"Port UDP/{UdpPort} is listening.");
            _TcpProbeListener.Start();
        }

        public void StopListening()
        {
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
