/*
 * Pins and unpins top-level windows of other processes by switching them in and out of the topmost
 * band, and keeps a border overlay form aligned with each pinned window. ToggleForeground is the
 * entry point. It records state in a PinStateTracker, applies the z-order change and creates or
 * removes the overlay. The Handle* methods react to window-event notifications. A WinForms timer,
 * running on the UI thread like those handlers, re-aligns overlays and changes its own interval
 * depending on whether anything moved. The timer runs only while at least one overlay exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>
    /// The outcome of one toggle. Ignored covers no foreground window or one that may not be
    /// pinned. Failed means the topmost change was refused.
    /// </summary>
    public enum ToggleResult
    {
        Pinned,
        Unpinned,
        Ignored,
        Failed,
    }

    /// <summary>
    /// 窗口置顶的总控：维护 HWND→观察者 映射，负责把它们设为 HWND_TOPMOST，
    /// 并按节能策略管理移动轮询（前台变化时立即同步、静止后降频空转）。
    /// </summary>
    public sealed class WindowPinService
    {
        // 移动轮询：前台窗口被拖动时每 15ms 同步一次边框坐标（≈一个显示帧）；
        // 连续 20 次轮询无坐标变化则退到 500ms 的低频保活，静止时几乎没有 CPU 占用。
        private const int FastInterval = 15;
        private const int IdleInterval = 500;
        private const int IdleThresholdTicks = 20;
        /// <summary>
        /// A System.Windows.Forms timer, so ticks run on the UI thread and need no locking against
        /// the overlay dictionary.
        /// </summary>
        private readonly Timer _moveTimer;
        /// <summary>
        /// Counts consecutive ticks with no overlay movement. At the fast interval, 20 still ticks
        /// are about 300 ms before the timer drops to 500 ms.
        /// </summary>
        private int _idleTicks;

        private readonly PinStateTracker _tracker = new PinStateTracker();
        private readonly Dictionary<IntPtr, BorderOverlay> _overlays = new Dictionary<IntPtr, BorderOverlay>();
        private readonly int _ownProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// The pinned window whose overlay was last pushed to the top. It stops the same
        /// SetWindowPos call from repeating on every tick while that window stays in front.
        /// </summary>
        private IntPtr _lastRaisedHwnd = IntPtr.Zero;

        public WindowPinService()
        {
            _moveTimer = new Timer();
            _moveTimer.Interval = FastInterval;
            _moveTimer.Tick += OnMoveTick;
        }

        /// <summary>切换当前前台窗口的置顶状态。</summary>
        public ToggleResult ToggleForeground()
        {
            IntPtr hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero || !IsPinnable(hwnd)) return ToggleResult.Ignored;

            // A true result from the tracker is taken as "now pinned", which leads to the pin
            // path. Any other result takes the unpin path.
            bool pinned = _tracker.Toggle(hwnd);
            if (pinned)
            {
                if (!MakeTopmost(hwnd, true))
                {
                    // 置顶设置失败（极少数权限/窗口类型保护导致），回退状态，不添加边框。
                    _tracker.Remove(hwnd);
                    return ToggleResult.Failed;
                }
                ShowOverlay(hwnd);
                return ToggleResult.Pinned;
            }
            // The unpin result is ignored. State and overlay are cleared even when the z-order
            // call fails.
            MakeTopmost(hwnd, false);
            RemoveOverlay(hwnd);
            return ToggleResult.Unpinned;
        }

        /// <summary>被置顶的窗口被销毁：无需取消置顶（已不存在），仅清理状态与边框。</summary>
        public void HandleWindowDestroyed(IntPtr hwnd)
        {
            // Windows the tracker does not know about are skipped, so destroy events from any
            // other window cost only this lookup.
            if (!_tracker.Contains(hwnd)) return;
            _tracker.Remove(hwnd);
            RemoveOverlay(hwnd);
        }

        /// <summary>被置顶的窗口发生位置/尺寸变化：立即让边框跟随到最新坐标。</summary>
        public void HandleWindowMoved(IntPtr hwnd)
        {
            BorderOverlay overlay;
            if (_overlays.TryGetValue(hwnd, out overlay))
            {
                overlay.Reposition();
                // A reported move resets the idle count and restores the fast interval, so polling
                // speeds up as soon as dragging starts.
                _idleTicks = 0;
                if (_moveTimer.Interval != FastInterval) _moveTimer.Interval = FastInterval;
            }
        }

        /// <summary>前台窗口变化：若被置顶则把其边框立即顶到最上层。</summary>
        public void HandleForegroundChanged(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || !_overlays.ContainsKey(hwnd))
            {
                _lastRaisedHwnd = IntPtr.Zero;
                return;
            }
            // Overlays are raised only when a different pinned window comes to the front. Leaving
            // for an unpinned window resets the marker, so coming back raises again.
            if (hwnd == _lastRaisedHwnd) return;

            BorderOverlay overlay = _overlays[hwnd];
            NativeMethods.SetWindowPos(overlay.Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
            _lastRaisedHwnd = hwnd;
        }

        private void OnMoveTick(object sender, EventArgs e)
        {
            if (_overlays.Count == 0)
            {
                _lastRaisedHwnd = IntPtr.Zero;
                return;
            }

            // 兜底：拖拽期间可能因事件丢失没有及时收到 EVENT_SYSTEM_FOREGROUND。
            HandleForegroundChanged(NativeMethods.GetForegroundWindow());

            // 缓冲键列表后再查表：遍历期间无法安全增删字典。
            List<IntPtr> keys = new List<IntPtr>(_overlays.Keys);
            bool anyMoved = false;
            foreach (IntPtr hwnd in keys)
            {
                BorderOverlay overlay;
                // A true result from Reposition is counted as movement. One moved overlay is
                // enough to keep the fast rate for the whole tick.
                if (_overlays.TryGetValue(hwnd, out overlay) && overlay.Reposition()) anyMoved = true;
            }

            if (anyMoved)
            {
                _idleTicks = 0;
                if (_moveTimer.Interval != FastInterval) _moveTimer.Interval = FastInterval;
            }
            else
            {
                _idleTicks++;
                // Once the threshold is reached, only the first idle tick changes the interval.
                // The check avoids resetting the timer on every tick after that.
                if (_idleTicks >= IdleThresholdTicks && _moveTimer.Interval != IdleInterval)
                    _moveTimer.Interval = IdleInterval;
            }
        }

        /// <summary>退出时释放置顶权，避免被置顶的窗口永久占据最上层。</summary>
        public void UnpinAll()
        {
            // Iterates over a snapshot because the loop removes overlays, and the tracker is
            // cleared only after every window has been unpinned.
            List<IntPtr> all = _tracker.Snapshot();
            foreach (IntPtr hwnd in all)
            {
                MakeTopmost(hwnd, false);
                RemoveOverlay(hwnd);
            }
            _tracker.Clear();
        }

        private bool IsPinnable(IntPtr hwnd)
        {
            uint pid;
            NativeMethods.GetWindowThreadProcessId(hwnd, out pid);
            // A process id of 0 means no owning process could be found. Windows of this process
            // are refused so the app cannot pin its own forms.
            if (pid == 0 || (int)pid == _ownProcessId) return false;

            string className = GetClassName(hwnd);
            // The desktop and taskbar shell windows are excluded by class name.
            if (className == "Progman" || className == "WorkerW" || className == "Shell_TrayWnd") return false;

            return true;
        }

        private static string GetClassName(IntPtr hwnd)
        {
            // The class name is read into a 256-character buffer, and anything longer is cut off
            // at that length.
            StringBuilder builder = new StringBuilder(256);
            NativeMethods.GetClassName(hwnd, builder, builder.Capacity);
            return builder.ToString();
        }

        private void ShowOverlay(IntPtr hwnd)
        {
            BorderOverlay overlay;
            if (!_overlays.TryGetValue(hwnd, out overlay))
            {
                overlay = new BorderOverlay();
                overlay.Attach(hwnd);
                _overlays[hwnd] = overlay;
                // The first overlay starts the timer at the fast rate. Toggling an already present
                // window only re-aligns its existing overlay.
                if (_overlays.Count == 1)
                {
                    _moveTimer.Interval = FastInterval;
                    _moveTimer.Start();
                }
            }
            else
            {
                overlay.Reposition();
            }
        }

        private void RemoveOverlay(IntPtr hwnd)
        {
            BorderOverlay overlay;
            if (_overlays.TryGetValue(hwnd, out overlay))
            {
                // The entry is removed before the form is closed and disposed, so no later lookup
                // can return a disposed overlay. When the last one goes, the timer stops and the
                // raise marker resets.
                _overlays.Remove(hwnd);
                overlay.Close();
                overlay.Dispose();
                if (_overlays.Count == 0)
                {
                    _moveTimer.Stop();
                    _lastRaisedHwnd = IntPtr.Zero;
                }
            }
        }

        private static bool MakeTopmost(IntPtr hwnd, bool topmost)
        {
            // HWND_NOTOPMOST moves the window out of the topmost band. The flags keep its position
            // and size and leave focus unchanged. The return value reports whether the call
            // succeeded.
            return NativeMethods.SetWindowPos(
                hwnd,
                topmost ? NativeMethods.HWND_TOPMOST : NativeMethods.HWND_NOTOPMOST,
                0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        }
    }
}
