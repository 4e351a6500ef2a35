/*
 * Tracks which window handles are pinned. A handle counts as pinned when it has a key in the
 * dictionary, and every stored value is true. Toggle flips that membership and returns the new
 * state. Snapshot copies the keys so a caller can loop over them while the set changes.
 */
using System;
using System.Collections.Generic;

namespace WinTop
{
    public sealed class PinStateTracker
    {
        private readonly Dictionary<IntPtr, bool> _states = new Dictionary<IntPtr, bool>();

        public bool Toggle(IntPtr hwnd)
        {
            bool value;
            // The first call for a handle adds it and returns true. A second call removes it and
            // returns false.
            if (_states.TryGetValue(hwnd, out value))
            {
                value = !value;
                if (value)
                {
                    _states[hwnd] = true;
                }
                else
                {
                    _states.Remove(hwnd);
                }
            }
            else
            {
                _states[hwnd] = true;
                value = true;
            }
            return value;
        }

        public bool Contains(IntPtr hwnd)
        {
            return _states.ContainsKey(hwnd);
        }

        public void Remove(IntPtr hwnd)
        {
            _states.Remove(hwnd);
        }

        public void Clear()
        {
            _states.Clear();
        }

        public List<IntPtr> Snapshot()
        {
            return new List<IntPtr>(_states.Keys);
        }
    }
}
