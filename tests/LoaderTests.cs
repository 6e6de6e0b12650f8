using DrareNo;
using DrareNo.Api;
using Xunit;

namespace Backend.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void MissingFileIsNotFound()
        {
            var config = new DrareNo.Api.Config();
            Assert.False(config.Load("missing.dll"));
            Assert.Equal(ErrorCode.FileNotFound, config.GetLastError().Code);
            Assert.Null(config.GetParameter("username"));
        }

        [Fact]
        public void AssemblyWithoutApiClassIsRefused()
        {
            var output = new Output();
            Assert.False(output.Load(typeof(Crypto).Assembly.Location));
            Assert.False(output.AddSignal("Batch", "StartBatch"));
        }
    }
}
