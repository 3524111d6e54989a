/*
 * Polls the machine's active UDP listener table on a long-running background task and raises
 * StartedListening or StoppedListening only when the watched port changes state. StartMonitor
 * clears the stop flag and launches the loop. StopMonitor sets the flag, which the loop reads once
 * per cycle, so it stops after the current check and sleep.
 */
using InterfaceMonitor;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

public class UdpMonitor : MonitorBaseline
{
    public override event EventHandler StartedListening;
    public override event EventHandler StoppedListening;

    public int Port { get; set; } = 162;
    IPAddress _LocalAddress = IPAddress.Loopback;
    bool _StopRequest = false;
    /// <summary>
    /// Holds the last seen state so events fire only on transitions. It starts false, so a port
    /// that is idle at startup raises nothing.
    /// </summary>
    bool _IsListening = false;

    public UdpMonitor() : base()
    {
        GetAvailableTitle = "Port UDP/{0} is listening.";
        GetNotAvailableTitle = "Port UDP/{0} is not listening.";
    }

    public override void SetMonitorValue(string value)
    {
        // int.Parse throws on text that is not a number, leaving Port unchanged.
        Port = int.Parse(value);
    }

    public override void StartMonitor()
    {
        _StopRequest = false;
        new Task(async () => await _CheckUdpIsWorking(), TaskCreationOptions.LongRunning).Start();
    }

    public override void StopMonitor()
    {
        _StopRequest = true;
    }

    private async Task _CheckUdpIsWorking()
    {
        while (!_StopRequest)
        {
            try
            {
                IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
                var data = props.GetActiveUdpListeners().ToList();
                if (data.Any(a => a.Port == Port) == true)
                {
                    if (_IsListening == false)
                    {
                        // Both events are raised with null sender and null arguments.
                        StartedListening?.Invoke(null, null);
                        _IsListening = true;
                    }
                }
                else
                {
                    if (_IsListening == true)
                    {
                        StoppedListening?.Invoke(null, null);
                        _IsListening = false;
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            // An exception in the poll is written to the console and the loop keeps running.
            // Thread.Sleep blocks the task's thread between polls.
            Thread.Sleep(Frequency);
        }
    }
}
