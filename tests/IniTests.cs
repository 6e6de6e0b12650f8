using System.IO;
using DrareNo.Base;
using Xunit;

namespace Backend.Tests
{
    public class IniTests
    {
        [Fact]
        public void WritesReadsAndDeletesValues()
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            Assert.Equal("", Ini.GetPrivateStringValue(file, "DrareNo", "Dropbox"));

            Ini.WritePrivateValue(file, "DrareNo", "Dropbox", "key 1");
            Ini.WritePrivateValue(file, "DrareNo", "Box", "key2");
            Assert.Equal("key 1", Ini.GetPrivateStringValue(file, "DrareNo", "Dropbox"));
            Assert.Equal(new[] { "Dropbox", "Box" }, Ini.GetKeys(file, "DrareNo"));

            Ini.DeletePrivateKey(file, "DrareNo", "Dropbox");
            Assert.Equal("", Ini.GetPrivateStringValue(file, "DrareNo", "Dropbox"));
            Assert.Equal("key2", Ini.GetPrivateStringValue(file, "DrareNo", "Box"));
        }
    }
}
