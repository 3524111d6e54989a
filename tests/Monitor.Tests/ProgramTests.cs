/*
 * Runs MonitorService.exe and UdpMonitorService.exe through MonoProgram and checks what a user
 * would see: argument errors with the usage text, a missing monitor module, the TCP probe opening
 * and closing with the monitored UDP port or IP address, and the log under mono-service. Each test
 * owns its MonoProgram in a using block, so the process is killed even when an assertion fails.
 * Every case uses its own UDP and probe ports. Each assertion passes the captured output as its
 * message, so a failure shows what the program printed.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Monitor.Tests
{
    /// <summary>
    /// MonitorService.exe (004) and UdpMonitorService.exe (006), each started under mono with arguments.
    /// One class, so that the runs, which share the folder and its log, go one after another.
    /// </summary>
    public class ProgramTests
    {
        [Theory]
        [InlineData("MonitorService.exe", "", "No parameters have been configured!!!")]
        [InlineData("MonitorService.exe", "-MonitorType=UdpMonitor -MonitorValue=45101 -TcpProbePort=39999", "Error: The TcpProbePort must be 40000-65535!!!")]
        [InlineData("MonitorService.exe", "-MonitorType=UdpMonitor -UdpPort=45101", "Error: -UdpPort=45101 parameter is invalid!!!")]
        [InlineData("UdpMonitorService.exe", "-MonitorType=Udp -MonitorValue=45101 -TcpProbePort=45102", "Error: Wrong monitor type configured! Possible values: UdpPort or IPAddress")]
        public void ArgumentErrorsPrintTheUsageWithTheError(string exe, string arguments, string error)
        {
            using (MonoProgram program = MonoProgram.Start(exe, arguments))
            {
                // Waits for exit with no timeout. The output must begin with the error line, and
                // the usage text must follow it.
                string output = program.WaitForExit();

                Assert.StartsWith("Error: ", output);
                Assert.Contains(error, output);
                Assert.Contains("Application usage: ", output);
            }
        }

        [Fact]
        public void AMonitorTypeWithNoDllIsReported()
        {
            using (MonoProgram program = MonoProgram.Start("MonitorService.exe", "-MonitorType=NoSuchMonitor -MonitorValue=1 -TcpProbePort=45103"))
            {
                // The expected path is built from MonoProgram.Folder, so the message must name the
                // full path of the dll beside the exe.
                Assert.True(program.WaitFor("The monitor module (" + Path.Combine(MonoProgram.Folder, "NoSuchMonitor.dll") + ") does not exist!"), program.Output);
            }
        }

        [Theory]
        [InlineData("MonitorService.exe", "-MonitorType=UdpMonitor", 45104, 45105)]
        [InlineData("UdpMonitorService.exe", "-MonitorType=UdpPort", 45106, 45107)]
        public void TheProbeIsOpenOnlyWhileTheUdpPortIsBound(string exe, string monitorType, int udpPort, int probePort)
        {
            using (MonoProgram program = MonoProgram.Start(exe, monitorType + " -MonitorValue=" + udpPort + " -TcpProbePort=" + probePort + " -Frequency=200"))
            {
                // The test binds the monitored UDP port itself on loopback. Disposing the client
                // at the end of this block unbinds it for the second half of the test.
                using (new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort)))
                {
                    Assert.True(program.WaitFor("Port UDP/" + udpPort + " is listening."), program.Output);
                    Assert.True(MonoProgram.Until(() => MonoProgram.ProbeAccepts(probePort)), program.Output);
                    // Five bytes is the "probe" payload that ProbeAccepts writes.
                    Assert.True(program.WaitFor("Received bytes: 5"), program.Output);
                    // After a reset mid-read, the probe must still accept a new connection and
                    // read it, which the count of two "Received bytes: 5" lines confirms.
                    MonoProgram.ProbeResets(probePort);
                    Assert.True(MonoProgram.ProbeAccepts(probePort), program.Output);
                    Assert.True(MonoProgram.Until(() => Regex.Matches(program.Output, "Received bytes: 5").Count == 2), program.Output);
                }

                Assert.True(program.WaitFor("Port UDP/" + udpPort + " is not listening."), program.Output);
                // Polled until the connection is refused, since the probe closes only after the
                // monitor notices the unbound port.
                Assert.True(MonoProgram.Until(() => !MonoProgram.ProbeAccepts(probePort)), program.Output);
            }
        }

        [Theory]
        [InlineData("MonitorService.exe", "-MonitorType=IPAddressMonitor", 45108)]
        [InlineData("UdpMonitorService.exe", "-MonitorType=IPAddress", 45109)]
        public void TheProbeIsOpenWhileTheIPAddressIsAssigned(string exe, string monitorType, int probePort)
        {
            using (MonoProgram program = MonoProgram.Start(exe, monitorType + " -MonitorValue=127.0.0.1 -TcpProbePort=" + probePort + " -Frequency=200"))
            {
                Assert.True(program.WaitFor("IP Address (127.0.0.1) is assigned!"), program.Output);
                Assert.True(MonoProgram.Until(() => MonoProgram.ProbeAccepts(probePort)), program.Output);
            }
        }

        [Theory]
        [InlineData("MonitorService.exe", "-MonitorType=UdpMonitor", 45110, 45111, "UdpMonitor module loaded")]
        [InlineData("UdpMonitorService.exe", "-MonitorType=UdpPort", 45112, 45113, "Port UDP/45112 is listening.")]
        public void UnderMonoServiceTheProbeOpensAndTheLogBesideTheExeSaysSo(string exe, string monitorType, int udpPort, int probePort, string logLine)
        {
            // Deleting the log first stops an earlier run's lines from satisfying the check.
            // File.Delete does nothing when the file is absent.
            string log = MonoProgram.LogBesideTheExe();
            File.Delete(log);

            // The UDP port is bound before the service starts. Usings dispose in reverse order, so
            // the service is killed before the port is released.
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort)))
            using (MonoProgram.StartService(exe, monitorType + " -MonitorValue=" + udpPort + " -TcpProbePort=" + probePort + " -Frequency=200 -Service"))
            {
                Assert.True(MonoProgram.Until(() => MonoProgram.ProbeAccepts(probePort)));
                // ReadShared is needed because the service still holds the log open.
                Assert.True(MonoProgram.Until(() => File.Exists(log) && MonoProgram.ReadShared(log).Contains(logLine)));
            }
        }
    }
}
