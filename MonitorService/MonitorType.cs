/*
 * Enumerates two kinds of target, UdpPort (value 0) and IPAddress (value 1).
 */
using System.Net;
using System.Xml.Serialization;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using InterfaceMonitor;

namespace MonitorService
{
    enum MonitorType { UdpPort, IPAddress }
}
