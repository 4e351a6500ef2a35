using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>修饰键 + 主键的组合，文本形式如 "Ctrl+Alt+P"。</summary>
    public sealed class HotkeyCombo
    {
        public HotkeyCombo(Keys modifiers, Keys key)
        {
            Modifiers = modifiers & Keys.Modifiers;
            Key = key & Keys.KeyCode;
        }

        public Keys Modifiers { get; private set; }

        public Keys Key { get; private set; }

        /// <summary>Ctrl、Alt、Shift 中至少有一个。</summary>
        public bool HasModifier
        {
            get { return (Modifiers & (Keys.Control | Keys.Alt | Keys.Shift)) != Keys.None; }
        }

        public static HotkeyCombo FromKeyEventArgs(KeyEventArgs e)
        {
            return new HotkeyCombo(e.Modifiers, e.KeyCode);
        }

        /// <summary>
        /// The inverse of ToString. Fails on empty text, an unknown name, a missing main key or a
        /// missing modifier.
        /// </summary>
        public static bool TryParse(string text, out HotkeyCombo combo)
        {
            combo = null;
            if (string.IsNullOrEmpty(text)) return false;

            Keys modifiers = Keys.None;
            Keys key = Keys.None;
            foreach (string part in text.Split('+'))
            {
                string name = part.Trim();
                if (name.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) modifiers |= Keys.Control;
                else if (name.Equals("Alt", StringComparison.OrdinalIgnoreCase)) modifiers |= Keys.Alt;
                else if (name.Equals("Shift", StringComparison.OrdinalIgnoreCase)) modifiers |= Keys.Shift;
                else
                {
                    Keys parsed;
                    // A second main key, a number or a modifier's own key name is not a main key.
                    if (key != Keys.None || name.Length == 0 || char.IsDigit(name[0]) ||
                        !Enum.TryParse(name, true, out parsed) || !IsMainKey(parsed))
                    {
                        return false;
                    }
                    key = parsed;
                }
            }
            if (key == Keys.None || modifiers == Keys.None) return false;

            combo = new HotkeyCombo(modifiers, key);
            return true;
        }

        public override string ToString()
        {
            List<string> parts = new List<string>();
            if ((Modifiers & Keys.Control) != 0) parts.Add("Ctrl");
            if ((Modifiers & Keys.Alt) != 0) parts.Add("Alt");
            if ((Modifiers & Keys.Shift) != 0) parts.Add("Shift");
            parts.Add(Key.ToString());
            return string.Join("+", parts);
        }

        private static bool IsMainKey(Keys key)
        {
            return key != Keys.None && (key & ~Keys.KeyCode) == 0 &&
                key != Keys.ShiftKey && key != Keys.ControlKey && key != Keys.Menu &&
                key != Keys.LWin && key != Keys.RWin;
        }
    }
}
