using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace WinTop.Tests
{
    /// <summary>WinTop.exe started as a user starts it.</summary>
    public class ProgramTests : IDisposable
    {
        private readonly Process _program = Desktop.StartProgram();

        public ProgramTests()
        {
            Assert.True(Desktop.Pump(Desktop.SettingsWindowExists, 30000));
        }

        public void Dispose()
        {
            _program.Kill();
            _program.WaitForExit();
            _program.Dispose();
            // The X server drops the window a moment later; the next start must not see it.
            Desktop.Pump(() => !Desktop.SettingsWindowExists());
        }

        [Fact]
        public void StartedProgram_PinsTheForegroundWindowWithTheDefaultHotkey()
        {
            using (Logo logo = new Logo())
            {
                logo.Focus();

                Desktop.Run("xdotool", "key ctrl+alt+p");

                Assert.True(Desktop.Pump(() => logo.Above));
            }
        }

        [Fact]
        public void TryRegister_RefusesAComboAnotherClientHolds_AndKeepsThePreviousOne()
        {
            using (HotkeyService hotkeys = new HotkeyService())
            using (Logo logo = new Logo())
            {
                // X drops key presses while no window has the focus, so one has it.
                logo.Focus();
                string error;
                Assert.True(hotkeys.TryRegister(new HotkeyCombo(Keys.Control | Keys.Shift, Keys.F8), out error));
                int pressed = 0;
                hotkeys.HotkeyPressed += () => pressed++;

                Assert.False(hotkeys.TryRegister(new HotkeyCombo(Keys.Control | Keys.Alt, Keys.P), out error));

                Assert.Contains("Ctrl+Alt+P", error);
                Assert.Equal("Ctrl+Shift+F8", hotkeys.Current.ToString());
                Desktop.Run("xdotool", "key ctrl+shift+F8");
                Assert.True(Desktop.Pump(() => pressed == 1));
            }
        }
    }
}
