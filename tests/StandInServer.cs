using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Backend.Tests
{
    /// <summary>
    /// Points a connector at the cloud stand-in: unless its DRARENO_&lt;SERVICE&gt;_URL variable
    /// already names one, starts the built server on a free port and sets the variable until
    /// disposed; BROWSER names the browser stand-in when it is not set.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _server;
        private readonly string _variable;

        public StandInServer(string variable)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Backend.sln")))
                root = Path.GetDirectoryName(root);
            if (Environment.GetEnvironmentVariable("BROWSER") == null)
                Environment.SetEnvironmentVariable("BROWSER", Path.Combine(root, "stubs", "browser"));
            if (Environment.GetEnvironmentVariable(variable) != null)
                return;
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var number = ((IPEndPoint)port.LocalEndpoint).Port;
            var url = $"http://127.0.0.1:{number}";
            port.Stop();
            var server = Path.Combine(root, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls {url}") { UseShellExecute = false, RedirectStandardOutput = true });
            _server.BeginOutputReadLine();
            _variable = variable;
            Environment.SetEnvironmentVariable(variable, url);
            SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", number).Close(); return true; } catch (SocketException) { return false; } }, 30000);
        }

        public void Dispose()
        {
            if (_server == null)
                return;
            _server.Kill();
            Environment.SetEnvironmentVariable(_variable, null);
        }
    }
}
