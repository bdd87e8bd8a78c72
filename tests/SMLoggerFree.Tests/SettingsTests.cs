using SMLoggerFree.Data;
using System.IO;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Every test here reads and writes this same file.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(Directory.GetCurrentDirectory(), "Settings.xml");

        [Fact]
        public void ChangedSettingIsSavedAndLoadedBack()
        {
            Settings.Instance.reconnectionInterval = 4321;
            Settings.Instance.remoteServerLogin = "operator@example.test";

            Settings loaded = Settings.Instance.LoadSettings();

            Assert.Equal(4321, loaded.reconnectionInterval);
            Assert.Equal("operator@example.test", loaded.remoteServerLogin);
        }

        [Fact]
        public void AMalformedFileGivesDefaultsAndIsRewrittenOnTheNextChange()
        {
            Settings.Instance.reconnectionInterval = 4321;
            // The unclosed root element makes the file unparseable. It overwrites what the setter
            // above just saved.
            File.WriteAllText(SettingsFile, "<Settings>");

            Settings loaded = new Settings().LoadSettings();
            Settings.Instance.reconnectionInterval = 2500;

            // 1000 is the default that loading falls back to.
            Assert.Equal(1000, loaded.reconnectionInterval);
            Assert.Equal(2500, new Settings().LoadSettings().reconnectionInterval);
        }

        [Fact]
        public void ASaveThatFailsIsReportedAsTheLastError()
        {
            // Holding the file open with FileShare.None makes the save triggered by the setter
            // below fail, so the error gets recorded instead of written.
            using (new FileStream(SettingsFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                Settings.Instance.maxReconnectionTimes = 7;

            Assert.Equal("Ошибка записи файла настроек. Проверьте наличие прав доступа!", Settings.Instance.LastError);
        }
    }
}
