/*
 * Subscribes to three system-wide window events through SetWinEventHook and re-raises each one as
 * a managed event carrying the window handle. Start installs one hook for each event type, all
 * routed to a single callback. The callback drops anything that is not about the window object
 * itself and dispatches on the event type. Out-of-context hooks call back on the thread that
 * installed them, so Start should run on a thread that pumps messages. Stop, which Dispose also
 * calls, removes every installed hook and resets its handle.
 */
using System;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>
    /// 监听窗口销毁 / 位置移动 / 前台切换三类系统事件。
    /// 使用 WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS 标志，事件回调在本进程线程上异步分发。
    /// </summary>
    public sealed class WinEventService : IDisposable
    {
        /// <summary>
        /// The delegates live in fields so the garbage collector cannot reclaim them while native
        /// code still holds their function pointers. Losing them would make callbacks hit freed
        /// thunks.
        /// </summary>
        private NativeMethods.WinEventDelegate _destroyDelegate;
        private NativeMethods.WinEventDelegate _moveDelegate;
        private NativeMethods.WinEventDelegate _foregroundDelegate;
        private IntPtr _destroyHook = IntPtr.Zero;
        private IntPtr _moveHook = IntPtr.Zero;
        private IntPtr _foregroundHook = IntPtr.Zero;

        public event Action<IntPtr> WindowDestroyed;
        public event Action<IntPtr> WindowMoved;
        public event Action<IntPtr> ForegroundChanged;

        public void Start()
        {
            // A non-zero destroy hook is taken to mean Start already ran, so repeated calls do not
            // install duplicate hooks.
            if (_destroyHook != IntPtr.Zero) return;

            _destroyDelegate = OnWinEvent;
            _moveDelegate = OnWinEvent;
            _foregroundDelegate = OnWinEvent;

            // Each hook covers a range of exactly one event (min equals max). Process and thread
            // ids of 0 mean events from every process, and the skip flag leaves out this process's
            // own windows.
            _destroyHook = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_OBJECT_DESTROY, NativeMethods.EVENT_OBJECT_DESTROY,
                IntPtr.Zero, _destroyDelegate, 0, 0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);

            _moveHook = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_OBJECT_LOCATIONCHANGE, NativeMethods.EVENT_OBJECT_LOCATIONCHANGE,
                IntPtr.Zero, _moveDelegate, 0, 0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);

            _foregroundHook = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, _foregroundDelegate, 0, 0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);
        }

        public void Stop()
        {
            // Each handle is unhooked and then zeroed, so Stop can be called more than once and
            // Start can install fresh hooks afterwards.
            if (_destroyHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWinEvent(_destroyHook);
                _destroyHook = IntPtr.Zero;
            }
            if (_moveHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWinEvent(_moveHook);
                _moveHook = IntPtr.Zero;
            }
            if (_foregroundHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWinEvent(_foregroundHook);
                _foregroundHook = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnWinEvent(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
            int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            // 只关心窗口本身的事件，忽略其内部子对象（按钮、滚动条等）发出的噪声。
            if (idObject != NativeMethods.OBJID_WINDOW) return;

            // Only the three hooked event types reach this branch. Every one is forwarded with the
            // source window handle to the matching event, if it has subscribers.
            if (eventType == NativeMethods.EVENT_OBJECT_DESTROY)
            {
                Action<IntPtr> handler = WindowDestroyed;
                if (handler != null) handler(hwnd);
            }
            else if (eventType == NativeMethods.EVENT_OBJECT_LOCATIONCHANGE)
            {
                Action<IntPtr> handler = WindowMoved;
                if (handler != null) handler(hwnd);
            }
            else if (eventType == NativeMethods.EVENT_SYSTEM_FOREGROUND)
            {
                Action<IntPtr> handler = ForegroundChanged;
                if (handler != null) handler(hwnd);
            }
        }
    }
}
