using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VPN_App
{
    /// <summary>
    /// Client of OpenVPN's management interface. It connects to the interface that the config
    /// opens (management 127.0.0.1 8888) and reads its lines in the background until it is
    /// disposed or OpenVPN closes the connection. OpenVPN itself is started through PsExec, so
    /// no process is started here.
    /// </summary>
    public class Manager : IDisposable
    {
        private TcpClient client;

        private StreamWriter writer;

        private OVPNConnection caller;

        private volatile bool disposed = false;

        public Manager(string host, int port, string configFile, string logFile, string managementPassword, string openvpnPath, OVPNConnection caller)
        {
            this.caller = caller;
            this.client = new TcpClient(host, port);
            NetworkStream stream = this.client.GetStream();
            this.writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(stream);
            Thread readThread = new Thread(() => this.ReadLines(reader));
            readThread.IsBackground = true;
            readThread.Start();
        }

        /// <summary>
        /// Byte counts go to setBytes, every other line to setstate. The "SUCCESS:" replies that
        /// acknowledge this client's own commands are not state and are not handed on.
        /// </summary>
        private void ReadLines(StreamReader reader)
        {
            try
            {
                string line;
                while (!this.disposed && (line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(">BYTECOUNT:"))
                    {
                        this.caller.setBytes(line);
                    }
                    else if (!line.StartsWith("SUCCESS:"))
                    {
                        this.caller.setstate(line);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            this.Dispose();
        }

        private void Send(string command)
        {
            this.writer.WriteLine(command);
        }

        // The current state, then a notification at every change.
        public void GetState()
        {
            this.Send("state");
            this.Send("state on");
        }

        // A byte-count notification every second.
        public void ByteCount()
        {
            this.Send("bytecount 1");
        }

        public bool IsDisposed()
        {
            return this.disposed;
        }

        public void Dispose()
        {
            this.disposed = true;
            this.client.Close();
        }
    }
}
