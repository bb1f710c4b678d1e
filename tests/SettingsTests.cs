using Utilities;
using Xunit;

namespace IxtaVio.Tests
{
    public class SettingsTests : TestBase
    {
        [Fact]
        public void AValueSetIsReadBackFromTheFile()
        {
            Settings settings = new Settings();
            settings.ProxyServer = "proxy.invalid";
            settings.BlockPrintScreen = BlockStatus.BLOCK;

            Settings again = new Settings();

            Assert.Equal("proxy.invalid", again.ProxyServer);
            Assert.Equal(BlockStatus.BLOCK, again.BlockPrintScreen);
        }
    }
}
