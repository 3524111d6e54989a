/*
 * Starts a built program as a child process, either directly under mono or detached under
 * mono-service, and gathers its stdout and stderr lines into one buffer that tests poll. Both
 * output handlers and the Output getter share that buffer under one lock. Until is the single
 * polling loop (100 ms steps, 15 s limit) that WaitFor, the service start-up and the tests build
 * on. In service mode the launcher exits at once, so the daemon's pid is read from the lock file
 * and Dispose kills that pid instead of the launcher. Static helpers connect to a TCP probe port
 * and read the log file beside the exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Monitor.Tests
{
    /// <summary>
    /// A built program of the project, started under mono (or mono-service) as a user does.
    /// </summary>
    internal sealed class MonoProgram : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private readonly Process _Process;
        private readonly StringBuilder _Output = new StringBuilder();
        /// <summary>
        /// Stays zero in console mode; Dispose uses a nonzero value to choose the kill-by-pid path.
        /// </summary>
        private readonly int _ServicePid;

        private MonoProgram(string command, string arguments)
        {
            _Process = new Process { StartInfo = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            // Runs on the reader threads of both streams, so the lock keeps their lines from
            // interleaving mid-append; a null Data marks end of stream and is skipped.
            DataReceivedEventHandler append = (s, e) => { if (e.Data != null) lock (_Output) _Output.AppendLine(e.Data); };
            _Process.OutputDataReceived += append;
            _Process.ErrorDataReceived += append;
            _Process.Start();
            // Both streams are drained asynchronously, so the child cannot stall on a full pipe
            // while a test waits.
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
        }

        private MonoProgram(string exe, string arguments, string lockFile)
            : this("mono-service", "-l:" + lockFile + " -d:" + Folder + " " + exe + " " + arguments)
        {
            // The mono-service launcher is waited on first, then the lock file is polled until it
            // holds text. If that times out, the read or the parse throws and construction fails.
            _Process.WaitForExit();
            Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0);
            _ServicePid = int.Parse(File.ReadAllText(lockFile).Trim());
        }

        /// <summary>mono EXE ARGUMENTS, in the console.</summary>
        public static MonoProgram Start(string exe, string arguments)
        {
            return new MonoProgram("mono", Path.Combine(Folder, exe) + " " + arguments);
        }

        /// <summary>mono-service -l:LOCKFILE -d:FOLDER EXE ARGUMENTS; disposing it runs kill $(cat LOCKFILE).</summary>
        public static MonoProgram StartService(string exe, string arguments)
        {
            // A Guid file name gives each service its own lock file in the temp folder.
            return new MonoProgram(exe, arguments, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock"));
        }

        public string Output
        {
            get { lock (_Output) return _Output.ToString(); }
        }

        public bool WaitFor(string text)
        {
            return Until(() => Output.Contains(text));
        }

        public string WaitForExit()
        {
            _Process.WaitForExit();
            return Output;
        }

        public static bool Until(Func<bool> condition)
        {
            // The condition is checked before any sleep, so one that is already true returns at
            // once. The deadline uses wall-clock time.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Connects to the TCP probe port on loopback and sends it "probe" (5 bytes).</summary>
        public static bool ProbeAccepts(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // A refused connection surfaces as SocketException and gives false; other
                    // exceptions propagate.
                    client.GetStream().Write(Encoding.ASCII.GetBytes("probe"), 0, 5);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Connects to the TCP probe port on loopback and resets the connection while the probe reads it.</summary>
        public static void ProbeResets(int port)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(IPAddress.Loopback, port);
                Thread.Sleep(200);
                // Linger enabled with a zero timeout makes the close on dispose send a reset
                // instead of a normal shutdown; the 200 ms sleep comes first so the probe is
                // already reading.
                socket.LingerState = new LingerOption(true, 0);
            }
        }

        public static string LogBesideTheExe()
        {
            return Path.Combine(Folder, "Listener_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        /// <summary>Reads a file that a running program still writes.</summary>
        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the open succeed while the running program still holds the
            // file for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            if (_ServicePid != 0)
            {
                Process.Start("kill", _ServicePid.ToString()).WaitForExit();
                // GetProcessById throws ArgumentException once the pid is gone, which counts as
                // exited.
                Until(() => { try { return Process.GetProcessById(_ServicePid).HasExited; } catch (ArgumentException) { return true; } });
            }
            else if (!_Process.HasExited)
            {
                // Console mode: the mono process itself is the program, so it is killed directly.
                _Process.Kill();
            }
            _Process.WaitForExit();
            _Process.Dispose();
        }
    }
}
