using System;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>
    /// 全局热键：用一个隐藏的消息窗口接收 WM_HOTKEY，同一时间只登记一个组合键。
    /// </summary>
    public sealed class HotkeyService : IDisposable
    {
        private const int HotkeyId = 1;
        private readonly MessageWindow _window;

        public event Action HotkeyPressed;

        /// <summary>当前登记成功的组合键；没有登记时为 null。</summary>
        public HotkeyCombo Current { get; private set; }

        public HotkeyService()
        {
            _window = new MessageWindow(this);
        }

        /// <summary>
        /// Registers the combination in place of the current one. On failure the current one stays
        /// registered and error says why.
        /// </summary>
        public bool TryRegister(HotkeyCombo combo, out string error)
        {
            error = null;
            // Windows keeps one registration per window and id, so the old one is released first
            // and registered again when the new combination is refused.
            if (Current != null) NativeMethods.UnregisterHotKey(_window.Handle, HotkeyId);
            if (!Register(combo))
            {
                if (Current != null) Register(Current);
                error = "无法注册热键 " + combo + "，它可能已被其他程序占用。请换一个组合键。";
                return false;
            }
            Current = combo;
            return true;
        }

        public void Dispose()
        {
            if (Current != null)
            {
                NativeMethods.UnregisterHotKey(_window.Handle, HotkeyId);
                Current = null;
            }
            // The window itself is left to the process's end: Mono's DestroyHandle throws for a
            // NativeWindow that is not a control's.
        }

        private bool Register(HotkeyCombo combo)
        {
            uint modifiers = NativeMethods.MOD_NOREPEAT;
            if ((combo.Modifiers & Keys.Control) != 0) modifiers |= NativeMethods.MOD_CONTROL;
            if ((combo.Modifiers & Keys.Alt) != 0) modifiers |= NativeMethods.MOD_ALT;
            if ((combo.Modifiers & Keys.Shift) != 0) modifiers |= NativeMethods.MOD_SHIFT;
            return NativeMethods.RegisterHotKey(_window.Handle, HotkeyId, modifiers, (uint)combo.Key);
        }

        private void OnHotkey()
        {
            Action handler = HotkeyPressed;
            if (handler != null) handler();
        }

        private sealed class MessageWindow : NativeWindow
        {
            private readonly HotkeyService _owner;

            public MessageWindow(HotkeyService owner)
            {
                _owner = owner;
                // Mono needs a caption; it differs from the settings window's title, which a
                // second launch looks up by name.
                CreateHandle(new CreateParams { Caption = "WinTop hotkey" });
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == NativeMethods.WM_HOTKEY && m.WParam.ToInt32() == HotkeyId)
                {
                    _owner.OnHotkey();
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
