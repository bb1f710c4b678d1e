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

            new Settings();
            Settings again = new Settings();

            Assert.Equal("proxy.invalid", again.ProxyServer);
            Assert.Equal(BlockStatus.BLOCK, again.BlockPrintScreen);
        }
    }
}
