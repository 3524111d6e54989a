/*
 * Abstract base for the monitor contract: titles are set only by subclasses, which also implement
 * events, start, stop and value setting.
 */
using System;

namespace InterfaceMonitor
{
    public abstract class MonitorBaseline : IMonitor
    {
        public string GetAvailableTitle { get; protected set; }
        public string GetNotAvailableTitle { get; protected set; }

        /// <summary>
        /// Defaults to 3000; nothing here reads it.
        /// </summary>
        public int Frequency { get; set; } = 3000;

        public abstract event EventHandler StartedListening;
        public abstract event EventHandler StoppedListening;

        public abstract void SetMonitorValue(string value);

        public abstract void StartMonitor();

        public abstract void StopMonitor();
    }
}
