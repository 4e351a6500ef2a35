/*
 * Builds and runs the borderless settings window: a draggable header with minimize and close
 * buttons, a hotkey field, a save button and an autostart switch. A new hotkey is captured from
 * key presses into the text box, but nothing is registered until save. Save parses the text,
 * registers it through the hotkey service, and then writes settings and autostart through the
 * settings service. A close by the user hides the form to the tray and calls the tray tip
 * callback, and a real close goes through only after AllowClose. A registered message posted by a
 * second launch brings the window back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinTop
{
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// These are the DWM attribute id for the window corner preference and its value for
        /// rounded corners, applied once the handle exists.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmWindowCornerPreferenceRound = 2;
        /// <summary>
        /// Sending a non-client left button down with the caption hit code makes the system start a
        /// window drag, which gives the borderless form a movable header.
        /// </summary>
        private const int WmNcLButtonDown = 0x00A1;
        private const int HtCaption = 2;

        private readonly HotkeyService _hotkeys;
        private readonly SettingsService _settings;
        private readonly Action _trayTip;
        private TextBox _txtHotkey;
        private Label _lblHint;
        private ToggleSwitch _toggleAutoStart;
        private Button _btnSave;
        private bool _capturing;
        private bool _allowClose;
        private HotkeyCombo _current;
        /// <summary>
        /// This uses the same registration string as Program, so the id matches the message a
        /// second launch posts.
        /// </summary>
        private static readonly int ShowSettingsMessage =
            NativeMethods.RegisterWindowMessage("WinTop_ShowSettings_4F2A7C91");

        public SettingsForm(HotkeyService hotkeys, SettingsService settings, Action trayTip)
        {
            _hotkeys = hotkeys;
            _settings = settings;
            _trayTip = trayTip;
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "XZ窗口置顶";
            // Falls back to the executable's own associated icon when no app icon resource is
            // available.
            Icon = AppResources.AppIcon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(512, 340);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(33, 33, 33);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(23, 23, 23) };
            Controls.Add(header);

            PictureBox logo = null;
            if (AppResources.LogoImage != null)
            {
                logo = new PictureBox
                {
                    Image = AppResources.LogoImage, BackColor = Color.Transparent,
                    SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(22, 18),
                    Size = new Size(38, 38)
                };
                // The logo and both labels forward MouseDown to the same drag handler, so a drag
                // can start anywhere on the header, not only on its bare background.
                logo.MouseDown += Header_MouseDown;
                header.Controls.Add(logo);
            }

            Label lblProduct = new Label
            {
                Text = "XZ窗口置顶", AutoSize = true, ForeColor = Color.FromArgb(236, 236, 236),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold), Location = new Point(72, 14)
            };
            lblProduct.MouseDown += Header_MouseDown;
            header.Controls.Add(lblProduct);

            Label lblRole = new Label
            {
                Text = "Window pinning", AutoSize = true, ForeColor = Color.FromArgb(160, 160, 168),
                BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F), Location = new Point(74, 43)
            };
            lblRole.MouseDown += Header_MouseDown;
            header.Controls.Add(lblRole);
            header.Controls.Add(new Panel
            {
                Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(55, 55, 55)
            });

            // The two 46-pixel buttons sit at x 420 and x 466 of the 512-pixel client width, so
            // the close button touches the right edge and minimize sits directly to its left.
            Button minButton = CreateWindowButton("—", ClientSize.Width - 92, delegate
            {
                WindowState = FormWindowState.Minimized;
            });
            // Closing from the header only hides the window to the tray, while minimize keeps the
            // normal minimized state.
            Button closeButton = CreateWindowButton("✕", ClientSize.Width - 46, delegate
            {
                HideToTray();
            });
            closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 17, 35);
            closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(190, 12, 26);
            header.Controls.Add(minButton);
            header.Controls.Add(closeButton);
            header.MouseDown += Header_MouseDown;

            RoundedPanel content = new RoundedPanel
            {
                Location = new Point(22, 98), Size = new Size(467, 200),
                BackColor = Color.FromArgb(47, 47, 47), BorderColor = Color.FromArgb(68, 68, 68),
                CornerRadius = 16
            };
            Controls.Add(content);
            content.Controls.Add(new Label
            {
                Text = "置顶热键", AutoSize = true, ForeColor = Color.FromArgb(236, 236, 236),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), Location = new Point(22, 18)
            });
            _lblHint = new Label
            {
                Text = "点击输入框，按下新的组合键；Esc 取消", AutoSize = true,
                ForeColor = Color.FromArgb(180, 180, 188), Location = new Point(22, 46)
            };
            content.Controls.Add(_lblHint);
            RoundedPanel hotkeyFrame = new RoundedPanel
            {
                Location = new Point(22, 72), Size = new Size(240, 50),
                BackColor = Color.FromArgb(38, 38, 38), BorderColor = Color.FromArgb(84, 84, 84),
                CornerRadius = 10
            };
            content.Controls.Add(hotkeyFrame);

            // The field is read-only, so typing never edits it directly; the key handler writes
            // the captured combination instead.
            _txtHotkey = new TextBox
            {
                Location = new Point(11, 13), Size = new Size(218, 25),
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(38, 38, 38), ForeColor = Color.FromArgb(236, 236, 236),
                Font = new Font("Consolas", 11F), ReadOnly = true, Text = "Ctrl+Alt+P"
            };
            hotkeyFrame.Controls.Add(_txtHotkey);
            _btnSave = new RoundedButton
            {
                Text = "保存", Location = new Point(272, 72), Size = new Size(144, 50),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(66, 66, 66),
                ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold),
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false, CornerRadius = 10
            };
            content.Controls.Add(_btnSave);

            Label lblAutoStart = new Label
            {
                Text = "开机自启（以最高权限运行）", AutoSize = true, BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(236, 236, 236), Location = new Point(0, 140)
            };
            content.Controls.Add(lblAutoStart);
            // This position is temporary; the final one depends on the measured label width below.
            _toggleAutoStart = new ToggleSwitch { Location = new Point(0, 136) };
            content.Controls.Add(_toggleAutoStart);

            int textWidth = TextRenderer.MeasureText(lblAutoStart.Text, lblAutoStart.Font).Width;
            // Centers the label, a 10-pixel gap and the switch inside the 467-pixel panel, keeping
            // at least 20 pixels from the left edge. For example, a 180-pixel label and a 44-pixel
            // switch give (467 - 234) / 2 = 116.
            int groupLeft = Math.Max(20, (content.Width - (textWidth + 10 + _toggleAutoStart.Width)) / 2);
            lblAutoStart.Location = new Point(groupLeft, 140);
            _toggleAutoStart.Location = new Point(groupLeft + textWidth + 10, 136);

            Controls.Add(new Label
            {
                Text = "XZ窗口置顶  ·  全局热键窗口置顶", AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(128, 128, 136), Font = new Font("Segoe UI", 8.5F),
                Location = new Point(22, 312), Size = new Size(467, 24)
            });

            _txtHotkey.Click += delegate { StartCapture(); };
            _txtHotkey.KeyDown += OnHotkeyKeyDown;
            _btnSave.Click += delegate { SaveSettings(); };
            // OnFormClosing decides whether a close becomes a hide to the tray or really closes
            // the window.
            FormClosing += OnFormClosing;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int preference = DwmWindowCornerPreferenceRound;
            // The rounded-corner request needs a real window handle, so it runs after
            // base.OnHandleCreated.
            NativeMethods.DwmSetWindowAttribute(Handle,
                DwmwaWindowCornerPreference, ref preference, sizeof(int));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Draws a grey 1-pixel outline with an 8-pixel radius, inset half a pixel, to mark the
            // edge of the borderless window.
            using (GraphicsPath path = RoundedGeometry.Create(
                new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F), 8F))
            using (Pen pen = new Pen(Color.FromArgb(94, 94, 94)))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }

        private static Button CreateWindowButton(string text, int x, EventHandler onClick)
        {
            Button button = new WindowButton
            {
                Text = text, Location = new Point(x, 0), Size = new Size(46, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(23, 23, 23), ForeColor = Color.FromArgb(200, 200, 205),
                Font = new Font("Segoe UI", 11F), Cursor = Cursors.Default, TabStop = false,
                TextAlign = ContentAlignment.MiddleCenter
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = Color.FromArgb(23, 23, 23);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 60, 60);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(82, 82, 82);
            button.Click += onClick;
            return button;
        }

        private void Header_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Mouse capture is released first, so the system can take over the mouse for the
                // drag the message starts.
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(Handle, WmNcLButtonDown,
                    new IntPtr(HtCaption), IntPtr.Zero);
            }
        }

        private void HideToTray()
        {
            Hide();
            if (_trayTip != null)
            {
                _trayTip();
            }
        }

        /// <summary>从托盘重新显示设置窗口，并恢复为正常状态。</summary>
        public void ShowFromTray()
        {
            // Show makes the window visible, setting Normal undoes a minimize, and Activate brings
            // it to the foreground, so a form hidden while minimized comes back usable.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        public void AllowClose()
        {
            // Call this before Close when the application is really exiting; without it,
            // OnFormClosing cancels a user close.
            _allowClose = true;
        }

        public void LoadSettings(AppSettings settings)
        {
            HotkeyCombo combo;
            // A stored hotkey that fails to parse is shown as Ctrl+Alt+P.
            _current = HotkeyCombo.TryParse(settings.Hotkey, out combo)
                ? combo
                : new HotkeyCombo(Keys.Control | Keys.Alt, Keys.P);
            _txtHotkey.Text = _current.ToString();
            _toggleAutoStart.Checked = settings.AutoStart;
        }

        protected override void WndProc(ref Message m)
        {
            // 第二次启动时发送的消息在这里处理，把设置窗口重新显示出来。
            if (m.Msg == ShowSettingsMessage) { ShowFromTray(); return; }
            base.WndProc(ref m);
        }

        private void StartCapture()
        {
            // Capture stays on until Escape is pressed or a valid combination with a modifier is
            // entered.
            _capturing = true;
            _lblHint.Text = "请按下新的组合键…（Esc 取消）";
        }

        private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
        {
            if (!_capturing)
            {
                return;
            }
            // While capturing, every key is consumed, so no key press reaches the text box.
            e.Handled = true;
            e.SuppressKeyPress = true;

            if (e.KeyCode == Keys.Escape)
            {
                _capturing = false;
                _lblHint.Text = "点击输入框，按下新的组合键；Esc 取消";
                // Escape restores the last accepted combination, or the default text when there is
                // none yet.
                _txtHotkey.Text = _current != null ? _current.ToString() : "Ctrl+Alt+P";
                return;
            }
            // Pressing a modifier alone keeps waiting, so a user can hold Ctrl and then Alt before
            // pressing the main key.
            if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey ||
                e.KeyCode == Keys.Menu || e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin)
            {
                return;
            }

            HotkeyCombo combo = HotkeyCombo.FromKeyEventArgs(e);
            // A key without Ctrl, Alt or Shift is refused and capture continues, leaving the
            // previous text in place.
            if (!combo.HasModifier)
            {
                _lblHint.Text = "热键必须包含 Ctrl/Alt/Shift 中的至少一个";
                return;
            }
            // The new combination is only shown here; it is registered and saved when the save
            // button is clicked.
            _txtHotkey.Text = combo.ToString();
            _capturing = false;
            _lblHint.Text = "点击输入框，按下新的组合键；Esc 取消";
        }

        private void SaveSettings()
        {
            HotkeyCombo combo;
            // Parsing the field's text means that whatever the field shows is what gets
            // registered.
            if (!HotkeyCombo.TryParse(_txtHotkey.Text, out combo))
            {
                MessageBox.Show(this, "热键格式无效：需要至少一个修饰键（Ctrl/Alt/Shift）加一个主键。",
                    "XZ窗口置顶", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string error;
            if (!_hotkeys.TryRegister(combo, out error))
            {
                MessageBox.Show(this, error, "XZ窗口置顶", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // After a failed registration, the field reverts to the hotkey service's current
                // combination, or to the default text if that is null.
                _current = _hotkeys.Current;
                _txtHotkey.Text = _current != null ? _current.ToString() : "Ctrl+Alt+P";
                return;
            }
            _current = combo;

            // Settings are written only after registration succeeds, so this path never saves a
            // combination that failed to register.
            AppSettings settings = new AppSettings
            {
                Hotkey = combo.ToString(),
                AutoStart = _toggleAutoStart.Checked
            };
            bool autoStartSaved = _settings.Save(settings);
            // The result covers only the autostart change, because the settings file is written
            // either way.
            if (autoStartSaved)
            {
                MessageBox.Show(this, "已保存。", "XZ窗口置顶", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "开机自启设置失败：管理员授权可能未确认。请重新打开设置再保存一次。",
                    "XZ窗口置顶", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // 退出菜单需要真正关闭窗口；其他关闭动作收回托盘，避免意外退出。
            if (_allowClose)
            {
                return;
            }
            // Only closes started by the user become a hide; other close reasons, such as a system
            // shutdown, go through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (_trayTip != null)
                {
                    _trayTip();
                }
            }
        }
    }
}
