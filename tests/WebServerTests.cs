using System.Net;
using System.Net.Sockets;
using DrareNo.Base;
using Xunit;

namespace Backend.Tests
{
    public class WebServerTests
    {
        [Fact]
        public void AuthorizingOnlyWhileListening()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var prefix = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/oauth/";
            port.Stop();
            var first = new WebServer2(new[] { prefix }, (request, success) => "");
            first.Run();
            Assert.True(first.Authorizing);

            var second = new WebServer2(new[] { prefix }, (request, success) => "");
            second.Run();
            Assert.False(second.Authorizing);
            first.Stop();
        }
    }
}
