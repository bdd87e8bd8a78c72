using SMLoggerFree.Data;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ChangedSettingIsSavedAndLoadedBack()
        {
            Settings.Instance.reconnectionInterval = 4321;
            Settings.Instance.remoteServerLogin = "operator@example.test";

            Settings loaded = Settings.Instance.LoadSettings();

            Assert.Equal(4321, loaded.reconnectionInterval);
            Assert.Equal("operator@example.test", loaded.remoteServerLogin);
        }
    }
}
