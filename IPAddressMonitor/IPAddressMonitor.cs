/*
 * Polls the machine's network interfaces until stopped, and reports when the configured IPAddress
 * appears in, or disappears from, their unicast addresses. StartMonitor clears the stop flag and
 * starts the polling loop on a long-running task. StopMonitor sets the flag, and the loop exits at
 * its next check. _IsListening keeps the last seen state, so StartedListening and StoppedListening
 * fire only on a change.
 */
using InterfaceMonitor;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

public class IPAddressMonitor : MonitorBaseline
{
    #region PARAMETER
    public IPAddress IPAddress
    {
        get;
        set;
    }
    #endregion

    #region EVENT
    public override event EventHandler StartedListening;
    public override event EventHandler StoppedListening;
    #endregion

    #region PRIVATE_PARAMETER
    private IPAddress _LocalAddress = IPAddress.Parse("127.0.0.1");
    private bool _StopRequest = false;
    private bool _IsListening = false;
    #endregion

    #region INITIALIZER
    public IPAddressMonitor()
    {
        GetAvailableTitle = "IP Address ({0}) is assigned!";
        GetNotAvailableTitle = "IP Address ({0}) is not assigned!";
    }
    #endregion

    #region METHODS
    /// <summary>
    /// IPAddress.Parse throws FormatException on malformed text.
    /// </summary>
    public override void SetMonitorValue(string value)
    {
        IPAddress = IPAddress.Parse(value);
    }

    public override void StartMonitor()
    {
        _StopRequest = false;
        new Task(async () => await _CheckIPExists(), TaskCreationOptions.LongRunning).Start();
    }

    public override void StopMonitor()
    {
        _StopRequest = true;
    }

    private async Task _CheckIPExists()
    {
        while (!_StopRequest)
        {
            try
            {
                var addrs = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses);
                if (addrs.Any(a => a.Address.ToString() == IPAddress.ToString()))
                {
                    if (!_IsListening)
                    {
                        // Raised with null sender and null args before the flag flips, once for
                        // each change from absent to present.
                        StartedListening?.Invoke(null, null);
                        _IsListening = true;
                    }
                }
                else
                {
                    if (_IsListening)
                    {
                        StoppedListening?.Invoke(null, null);
                        _IsListening = false;
                    }
                }
                GC.Collect();
            }
            catch(Exception ex)
            {
                // Errors are only logged, and polling continues after the sleep.
                Console.WriteLine(ex.Message);
            }
            Thread.Sleep(Frequency);
        }
    }
    #endregion
}
