using System.Diagnostics;
using System.IO;
using DrareNo;
using DrareNo.Api;
using Xunit;

// The logger, the registry and the INI files are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void TracesByLevelAndWritesLogFile()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Logger.StartTracing("LoggerTests", SourceLevels.All, dir, "trace.log", "test", 4);
            Logger.TraceLog(ErrorLevel.Error, ErrorCode.Internal, "broken");
            Logger.TraceLog(ErrorLevel.Warning, ErrorCode.Internal, "odd");
            Logger.TraceLog(ErrorLevel.Info, ErrorCode.None, "fine");
            Logger.StopTracing("LoggerTests");
            var trace = File.ReadAllText(Path.Combine(dir, "trace.log"));
            Assert.Matches("ERR: .*\\(2\\)\\(\\d+\\)\tbroken", trace);
            Assert.Matches("WRN: .*\\(1\\).*\todd", trace);
            Assert.Matches("LOG: .*\\(0\\).*\tfine", trace);

            var log = Path.Combine(dir, "day.log");
            Logger.WriteLog(log, ErrorLevel.Error, "title", "line1\nline2");
            Assert.Matches("^\\d\\d/\\d\\d/\\d{4} [\\d:]{8}\t\\(2\\) title\r?\nline1\r\nline2", File.ReadAllText(log));
        }

        [Fact]
        public void LastErrorIsKeptAndCleared()
        {
            var output = new Output();
            Assert.False(output.Load("missing.dll"));
            Assert.Equal(ErrorCode.FileNotFound, output.GetLastError().Code);
            Assert.Equal(ErrorLevel.Error, output.GetLastError().Level);
            output.ClearLastError();
            Assert.Equal(ErrorCode.None, output.GetLastError().Code);
        }
    }
}
