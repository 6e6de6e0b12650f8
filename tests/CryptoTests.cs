using DrareNo;
using Xunit;

namespace Backend.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void EncryptsAndDecryptsWithSeedAndPerUser()
        {
            var cipher = Crypto.Encrypt("secret", "seed");
            Assert.NotEqual("secret", cipher);
            Assert.Equal("secret", Crypto.Decrypt(cipher, "seed"));
            Assert.Equal("secret", Crypto.Decrypt(Crypto.Encrypt("secret"), false));
            Assert.Equal("secret", Crypto.Decrypt(Crypto.Encrypt("secret", true), true));
        }

        [Fact]
        public void HashIsStableAndSeedsDiffer()
        {
            Assert.Equal(Crypto.Hash("key"), Crypto.Hash("key"));
            Assert.NotEqual(Crypto.Hash("key"), Crypto.Hash("Key"));
            Assert.NotEqual("secret", Crypto.Decrypt(Crypto.Encrypt("secret", "seed"), "other"));
        }

        [Fact]
        public void ComToolsRoundTrip()
        {
            var tools = new DrareNo.Api.Com.Tools();
            tools.Encrypt("pässword", "seed", out var cipher);
            tools.Decrypt(cipher, "seed", out var clear);
            Assert.Equal("pässword", clear);
        }
    }
}
