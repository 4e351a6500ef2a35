using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WinTop.Tests
{
    public class SettingsFormTests : IDisposable
    {
        private const string Hint = "点击输入框，按下新的组合键；Esc 取消";
        private readonly HotkeyService _hotkeys = new HotkeyService();
        private readonly SettingsForm _form;
        private int _trayTips;

        public SettingsFormTests()
        {
            _form = new SettingsForm(_hotkeys, new SettingsService(), () => _trayTips++);
            _form.LoadSettings(new AppSettings());
        }

        public void Dispose()
        {
            _form.AllowClose();
            _form.Close();
            _form.Dispose();
            _hotkeys.Dispose();
            // Mono sends the window's destruction to the X server from its message loop.
            Desktop.Pump(() => !Desktop.SettingsWindowExists());
        }

        private TextBox HotkeyBox
        {
            get { return Desktop.Descendants(_form).OfType<TextBox>().Single(); }
        }

        private Label HintLabel
        {
            get { return Desktop.Descendants(_form).OfType<Label>().Single(l => l.Location.Y == 46); }
        }

        private void ShowFocused()
        {
            _form.ShowFromTray();
            Desktop.Pump(() => _form.Visible);
            Desktop.Focus(_form.Handle);
        }

        private void Press(string keys)
        {
            Desktop.Run("xdotool", "key " + keys);
        }

        [Fact]
        public void Capture_ShowsCombination_RefusesKeyWithoutModifier_EscRestores()
        {
            ShowFocused();
            TextBox box = HotkeyBox;
            System.Drawing.Point centre = box.PointToScreen(new System.Drawing.Point(box.Width / 2, box.Height / 2));
            Desktop.Run("xdotool", "mousemove " + centre.X + " " + centre.Y + " click 1");
            Assert.True(Desktop.Pump(() => HintLabel.Text != Hint));

            Press("ctrl+shift+j");
            Assert.True(Desktop.Pump(() => box.Text == "Ctrl+Shift+J"));
            Assert.Equal(Hint, HintLabel.Text);

            // Waits out the double-click time, so the next press is a click of its own.
            Desktop.Pump(() => false, 600);
            Desktop.Run("xdotool", "click 1");
            Press("j");
            Assert.True(Desktop.Pump(() => HintLabel.Text == "热键必须包含 Ctrl/Alt/Shift 中的至少一个"));
            Assert.Equal("Ctrl+Shift+J", box.Text);

            Press("Escape");
            Assert.True(Desktop.Pump(() => box.Text == "Ctrl+Alt+P"));
            Assert.Equal(Hint, HintLabel.Text);
        }

        [Fact]
        public void Save_RegistersTheNewHotkeyAtOnce_AndWritesTheFile()
        {
            ShowFocused();
            string error;
            Assert.True(_hotkeys.TryRegister(new HotkeyCombo(Keys.Control | Keys.Shift, Keys.F6), out error));
            int pressed = 0;
            _hotkeys.HotkeyPressed += () => pressed++;
            HotkeyBox.Text = "Ctrl+Shift+F7";
            int messages = 0;
            Timer closer = new Timer { Interval = 100 };
            closer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    messages++;
                    box.Close();
                }
            };
            closer.Start();

            Desktop.Descendants(_form).OfType<Button>().Single(b => b.Text == "保存").PerformClick();
            closer.Dispose();

            Assert.Equal(1, messages);
            Assert.Equal("Ctrl+Shift+F7", _hotkeys.Current.ToString());
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinTop", "settings.json");
            Assert.Contains("\"Hotkey\":\"Ctrl+Shift+F7\"", File.ReadAllText(file));
            Press("ctrl+shift+F6");
            Press("ctrl+shift+F7");
            Assert.True(Desktop.Pump(() => pressed == 1));
            Desktop.Pump(() => false, 300);
            Assert.Equal(1, pressed);
        }

        [Fact]
        public void Close_HidesToTheTray_UntilCloseIsAllowed()
        {
            ShowFocused();

            _form.Close();

            Assert.False(_form.IsDisposed);
            Assert.False(_form.Visible);
            Assert.Equal(1, _trayTips);
        }

        [Fact]
        public void SecondLaunch_ShowsThisInstancesSettingsWindow_AndExits()
        {
            IntPtr handle = _form.Handle;
            Assert.False(_form.Visible);

            using (Process second = Desktop.StartProgram())
            {
                Assert.True(second.WaitForExit(30000));
                Assert.Equal(0, second.ExitCode);
            }

            Assert.True(Desktop.Pump(() => _form.Visible));
        }
    }
}
