using System.Net;
using System.Xml.Serialization;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using MonitorModule;

namespace MonitorService
{
    enum MonitorType { UdpPort, IPAddress }
}
