using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Program.Tests
{
    // A small SMTP server on 127.0.0.1 that takes one mail and keeps its recipients and data.
    sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the Port property reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Thread thread;
        public readonly List<string> Recipients = new List<string>();
        public string Data = "";

        public SmtpListener()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 localhost ready");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        if (verb == "QUIT")
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        if (verb == "RCPT")
                            Recipients.Add(line.Substring(line.IndexOf(':') + 1).Trim());
                        if (verb == "DATA")
                        {
                            writer.WriteLine("354 end with .");
                            var data = new StringBuilder();
                            // Reading stops at a line that holds only a dot; AppendLine leaves
                            // Data ending in a newline, and dot-stuffed lines are kept as sent.
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.AppendLine(line);
                            Data = data.ToString();
                        }
                        // Every verb other than QUIT gets this reply, including EHLO and MAIL, and
                        // DATA gets it after the terminating dot.
                        writer.WriteLine("250 ok");
                    }
                }
            }
            catch (SocketException) { }
            catch (IOException) { }
        }

        public void Dispose()
        {
            listener.Stop();
            thread.Join(5000);
        }
    }
}
