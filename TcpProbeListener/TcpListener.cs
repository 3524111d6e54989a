/*
 * Accepts TCP clients one at a time on every IPv4 interface at the given port and reads each
 * client until it closes, printing how many characters each chunk of up to 1024 bytes decodes to.
 * Start blocks its caller in this loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TcpProbeListener
{
    public class TcpListener
    {
        private int _Port;
        private System.Net.Sockets.TcpListener _Listener;
        public TcpListener(int port)
        {
            _Port = port;
            _Listener = new System.Net.Sockets.TcpListener(IPAddress.Parse("0.0.0.0"), _Port);
        }

        public void Start()
        {
            _Listener.Start();
            // One buffer is reused for every client and read.
            byte[] bytes = new byte[1024];
            while (true)
            {
                string data;
                TcpClient client = _Listener.AcceptTcpClient();
                try
                {
                    NetworkStream stream = client.GetStream();
                    int length = stream.Read(bytes, 0, bytes.Length);
                    // Read returns 0 once the peer stops sending.
                    while (length != 0)
                    {
                        data = Encoding.ASCII.GetString(bytes, 0, length);
                        // ASCII yields one char per byte, so this prints length, e.g. 1024.
                        Console.WriteLine("Received bytes: " + data.Length);
                        length = stream.Read(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                }
                // This runs after normal completion and after a swallowed IOException alike.
                client.Close();
            }
        }

        public void Stop()
        {
            _Listener.Stop();
        }
    }
}
