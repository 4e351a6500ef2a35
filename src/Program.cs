/*
 * Starts a single instance that lives in the tray. A second launch, recognized by the named mutex
 * or by an existing window with the settings title, posts a registered message to that window and
 * returns. Otherwise it loads settings, registers the hotkey, feeds window events to the pin
 * service, and builds the tray icon and a hidden settings form. It then runs a message loop until
 * ExitApp calls Application.Exit, and afterwards disposes the hotkey and event services.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WinTop
{
    internal static class Program
    {
        private const string MutexName = "Local\\WinTop_SingleInstance_4F2A7C91";
        private const string SettingsWindowTitle = "XZ窗口置顶";
        /// <summary>
        /// It is registered from the same string the settings form uses, so both sides resolve to
        /// the same message id.
        /// </summary>
        private static readonly int ShowSettingsMessage =
            NativeMethods.RegisterWindowMessage("WinTop_ShowSettings_4F2A7C91");
        private static SettingsForm _form;
        private static WindowPinService _pinService;
        private static bool _exiting;

        [STAThread]
        private static void Main()
        {
            bool createdNew;
            using (Mutex mutex = new Mutex(true, MutexName, out createdNew))
            {
                // Mono's named mutexes stay inside one process, so a settings window that already
                // has this title also marks a running instance.
                if (!createdNew || NativeMethods.FindWindow(null, SettingsWindowTitle) != IntPtr.Zero)
                {
                    IntPtr first = NativeMethods.FindWindow(null, SettingsWindowTitle);
                    if (first != IntPtr.Zero)
                    {
                        NativeMethods.PostMessage(first, ShowSettingsMessage, IntPtr.Zero, IntPtr.Zero);
                    }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                SettingsService settings = new SettingsService();
                AppSettings current = settings.Load();

                HotkeyService hotkeys = new HotkeyService();
                HotkeyCombo combo;
                // A stored hotkey that fails to parse falls back to Ctrl+Alt+P, the same default
                // that LoadSettings shows in the form.
                if (!HotkeyCombo.TryParse(current.Hotkey, out combo))
                {
                    combo = new HotkeyCombo(Keys.Control | Keys.Alt, Keys.P);
                }
                string registerError;
                hotkeys.TryRegister(combo, out registerError);

                _pinService = new WindowPinService();
                WinEventService winEvents = new WinEventService();
                winEvents.WindowDestroyed += _pinService.HandleWindowDestroyed;
                winEvents.WindowMoved += _pinService.HandleWindowMoved;
                winEvents.ForegroundChanged += _pinService.HandleForegroundChanged;
                winEvents.Start();

                using (TrayIcon tray = new TrayIcon())
                {
                    hotkeys.HotkeyPressed += delegate
                    {
                        ToggleResult result = _pinService.ToggleForeground();
                        if (result == ToggleResult.Failed)
                        {
                            tray.ShowBalloonTip("置顶失败", "该窗口可能以管理员权限运行，无法置顶。", ToolTipIcon.Warning);
                        }
                    };

                    _form = new SettingsForm(hotkeys, settings, tray.ShowFirstMinimizeTip);
                    _form.LoadSettings(current);
                    // Reading Handle creates the form's window without showing it, so the form can
                    // receive the show-settings message and be found by its title while hidden.
                    IntPtr settingsHandle = _form.Handle;
                    tray.ShowSettingsRequested += delegate { _form.ShowFromTray(); };
                    tray.ExitRequested += ExitApp;
                    tray.Show();

                    // The loop has no main form, so closing or hiding the settings form does not
                    // end it; Application.Exit in ExitApp does.
                    Application.Run();
                }

                hotkeys.Dispose();
                winEvents.Dispose();
            }
        }

        private static void ExitApp()
        {
            // This guard keeps a repeated exit request from running the shutdown steps twice.
            if (_exiting)
            {
                return;
            }
            _exiting = true;
            if (_form != null)
            {
                // AllowClose has to come before Close, otherwise OnFormClosing treats the close as
                // a user close, cancels it and just hides the form.
                _form.AllowClose();
                _form.Hide();
                _form.Close();
            }
            if (_pinService != null)
            {
                _pinService.UnpinAll();
            }
            Application.Exit();
        }
    }
}
