using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WinTop.Tests
{
    public class SettingsTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("{not json")]
        [InlineData("{\"Hotkey\":\"\",\"AutoStart\":true}")]
        public void Load_MissingCorruptOrHotkeylessFile_GivesDefaults(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
            }

            AppSettings settings = new SettingsSerializer(path).Load();

            Assert.Equal("Ctrl+Alt+P", settings.Hotkey);
            Assert.False(settings.AutoStart);
        }

        [Fact]
        public void SaveThenLoad_KeepsHotkey_AndAutoStartFollowsTheLogonTask()
        {
            SettingsService service = new SettingsService();

            Assert.True(service.Save(new AppSettings { Hotkey = "Ctrl+Shift+F5", AutoStart = true }));
            AppSettings loaded = service.Load();
            Assert.Equal("Ctrl+Shift+F5", loaded.Hotkey);
            Assert.True(loaded.AutoStart);
            string task = Desktop.Run("schtasks.exe", "/Query /TN WinTop");
            Assert.Contains("ONLOGON", task);
            Assert.Contains("HIGHEST", task);
            Assert.Contains("\"" + Application.ExecutablePath + "\"", task);

            Assert.True(service.Save(new AppSettings { Hotkey = "Ctrl+Shift+F5", AutoStart = false }));
            Assert.False(service.Load().AutoStart);
            // Off again while no task exists is still a success.
            Assert.True(service.Save(new AppSettings { Hotkey = "Ctrl+Shift+F5", AutoStart = false }));
        }
    }
}
