using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Backend.Tests
{
    /// <summary>
    /// The cloud stand-in for a service's tests: the one its variable (e.g. DRARENO_DROPBOX_URL)
    /// names, or else one started on a free port, which the variable then names.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly Process _server;
        private readonly string _variable;

        public StandInServer(string variable)
        {
            if (Environment.GetEnvironmentVariable(variable) != null)
                return;
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var number = ((IPEndPoint)port.LocalEndpoint).Port;
            var url = $"http://127.0.0.1:{number}";
            port.Stop();
            _variable = variable;
            var server = Path.Combine(Root, "stubs", "Server", "bin", "Debug", "net10.0", "Server.dll");
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls {url}") { UseShellExecute = false, RedirectStandardOutput = true });
            _server.BeginOutputReadLine();
            Environment.SetEnvironmentVariable(variable, url);
            SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", number).Close(); return true; } catch (SocketException) { return false; } }, 30000);
        }

        private static string FindRoot()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Backend.sln")))
                root = Path.GetDirectoryName(root);
            return root;
        }

        // A later fixture of the service then starts a server of its own
        public void Dispose()
        {
            _server?.Kill();
            if (_server != null)
                Environment.SetEnvironmentVariable(_variable, null);
        }
    }
}
