using DrareNo.Base;
using Xunit;

namespace Backend.Tests
{
    public class WebServerTests
    {
        [Fact]
        public void AuthorizingOnlyWhileListening()
        {
            var prefix = "http://localhost:18692/oauth/";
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
