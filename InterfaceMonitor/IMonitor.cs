/*
 * Declares a contract to start and stop monitoring, with listening events, two titles and a value
 * setter.
 */
using System;

namespace InterfaceMonitor
{
    public interface IMonitor
    {
        void StartMonitor();
        void StopMonitor();

        event EventHandler StartedListening;
        event EventHandler StoppedListening;

        string GetAvailableTitle { get; }
        string GetNotAvailableTitle { get; }

        void SetMonitorValue(string value);
    }
}
