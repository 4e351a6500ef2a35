/*
 * Puts the app's icon in the notification area with a two-item context menu, and turns menu clicks
 * and icon double-clicks into plain events for the owner. Show builds the menu and icon and must
 * run before the tip methods, since they use the icon it creates. The settings item and a
 * double-click both raise ShowSettingsRequested, and the exit item raises ExitRequested. Dispose
 * hides the icon and releases the icon and menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>系统托盘图标。左键双击 / 菜单"设置"打开配置，右键菜单"退出"结束程序。</summary>
    public sealed class TrayIcon : IDisposable
    {
        private NotifyIcon _icon;
        private ContextMenuStrip _menu;
        /// <summary>
        /// Set on the first minimize tip and never cleared, so the tip appears once per instance.
        /// </summary>
        private bool _balloonShown;

        public event Action ShowSettingsRequested;
        public event Action ExitRequested;

        public void Show()
        {
            _menu = new ContextMenuStrip();
            _menu.Font = new Font("Microsoft YaHei UI", 11f);
            _menu.ShowImageMargin = false;
            _menu.Padding = new Padding(4);
            ToolStripMenuItem settingsItem = new ToolStripMenuItem("设置");
            settingsItem.Padding = new Padding(16, 10, 16, 10);
            // Each handler copies the event to a local before the null check, so an unsubscribe
            // between check and call cannot leave a null delegate to invoke.
            settingsItem.Click += delegate
            {
                Action handler = ShowSettingsRequested;
                if (handler != null) handler();
            };
            ToolStripMenuItem exitItem = new ToolStripMenuItem("退出");
            exitItem.Padding = new Padding(16, 10, 16, 10);
            exitItem.Click += delegate
            {
                Action handler = ExitRequested;
                if (handler != null) handler();
            };
            _menu.Items.Add(settingsItem);
            _menu.Items.Add(exitItem);

            _icon = new NotifyIcon
            {
                Icon = AppResources.AppIcon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Text = "XZ窗口置顶",
                ContextMenuStrip = _menu,
                Visible = true,
            };
            _icon.DoubleClick += delegate
            {
                Action handler = ShowSettingsRequested;
                if (handler != null) handler();
            };
        }

        /// <summary>首次最小化到托盘时的提示气泡（进程生命周期内只提示一次）。</summary>
        public void ShowFirstMinimizeTip()
        {
            // Relies on Show having created the icon, because _icon is dereferenced here without a
            // null check.
            if (_balloonShown) return;
            _balloonShown = true;
            _icon.ShowBalloonTip(2000, "XZ窗口置顶", "已最小化到托盘，右键图标可设置或退出。", ToolTipIcon.Info);
        }

        public void ShowBalloonTip(string title, string text, ToolTipIcon icon)
        {
            // Does nothing before Show or after Dispose, when _icon is null. The 2000 ms is the
            // requested display time.
            if (_icon != null) _icon.ShowBalloonTip(2000, title, text, icon);
        }

        public void Dispose()
        {
            if (_icon != null)
            {
                // The icon is hidden before it is disposed so that it leaves the notification area
                // right away. Nulling the fields makes a second Dispose call do nothing.
                _icon.Visible = false;
                _icon.Dispose();
                _icon = null;
            }
            if (_menu != null)
            {
                _menu.Dispose();
                _menu = null;
            }
        }
    }
}
