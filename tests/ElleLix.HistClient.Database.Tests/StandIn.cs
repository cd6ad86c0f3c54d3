using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// An instance of the historian stand-in (stubs/Historian), started with the given options on
    /// free ports of 127.0.0.1 and stopped when disposed.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public const string Login = "histuser";
        public const string Password = "Hist-Pass1";

        private readonly string[] m_options;
        private Process m_process;

        private StandIn(string[] options)
        {
            TdsPort = FreePort();
            HttpPort = FreePort();
            m_options = options;
        }

        public int TdsPort { get; }
        public int HttpPort { get; }
        public string SqlName => "localhost," + TdsPort;
        public string RestUrl => "http://localhost:" + HttpPort;

        /// <summary>Starts an instance with these stand-in options, and waits until it listens.</summary>
        public static StandIn Start(params string[] options)
        {
            StandIn standIn = new StandIn(options);
            standIn.Restart();
            return standIn;
        }

        /// <summary>Starts the instance again on the same ports (after Stop).</summary>
        public void Restart()
        {
            string dll = Environment.GetEnvironmentVariable("HISTCLIENT_STANDIN_DLL");
            ProcessStartInfo info = new ProcessStartInfo("dotnet",
                "\"" + dll + "\" --tds-port " + TdsPort + " --http-port " + HttpPort + " " + string.Join(" ", m_options))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            m_process = Process.Start(info);
            string line;
            while ((line = m_process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null)
            {
                throw new InvalidOperationException("The historian stand-in did not start.");
            }
        }

        /// <summary>Stops the instance, which drops every connection to it.</summary>
        public void Stop()
        {
            if (m_process != null && !m_process.HasExited)
            {
                m_process.Kill();
                m_process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>A SQL historian of the list, with the stand-in's SQL login and a short logon time-out.</summary>
        public aaServer AddSqlServer(aaServers servers)
        {
            aaServer server = (aaServer)servers.Add(SqlName);
            server.TrustedConnection = false;
            server.LoginID = Login;
            server.PlainPassword = Password;
            server.LoginTimeout = 2;
            return server;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
