using System.IO;
using System.Linq;
using Utilities;
using Xunit;

namespace IxtaVio.Tests
{
    public class SettingsTests : TestBase
    {
        [Fact]
        public void AValueSetIsReadBackAfterTwoRestarts()
        {
            Settings settings = new Settings();
            settings.ProxyServer = "proxy.invalid";
            settings.BlockPrintScreen = BlockStatus.BLOCK;
            settings.ProxyPassword = "proxysecret";

            new Settings();
            Settings again = new Settings();

            Assert.Equal("proxy.invalid", again.ProxyServer);
            Assert.Equal(BlockStatus.BLOCK, again.BlockPrintScreen);
            Assert.Equal("proxysecret", again.ProxyPassword);
            Assert.DoesNotContain("proxysecret", File.ReadAllText(Directory.GetFiles(Temp, "*config.xml").Single()));
        }
    }
}
