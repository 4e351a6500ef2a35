using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>
    /// 置顶窗口外的一圈红色细边框：不激活、不进任务栏、置顶、鼠标穿透，中间镂空露出目标窗口。
    /// </summary>
    public sealed class BorderOverlay : Form
    {
        private const int Thickness = 3;
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        private IntPtr _target = IntPtr.Zero;
        private Rectangle _targetBounds = Rectangle.Empty;

        public BorderOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // Same red as the switch's "on" state. The transparency key makes the window layered,
            // which click-through needs on Windows; the key color itself is never painted.
            BackColor = Color.FromArgb(229, 57, 53);
            TransparencyKey = Color.Magenta;
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WsExTransparent | WsExToolWindow | WsExNoActivate;
                return cp;
            }
        }

        /// <summary>记住目标窗口，放到它周围并显示（不抢焦点）。</summary>
        public void Attach(IntPtr hwnd)
        {
            _target = hwnd;
            _targetBounds = Rectangle.Empty;
            Reposition();
            Show();
        }

        /// <summary>Follows the target's rectangle. Returns true only when it changed.</summary>
        public bool Reposition()
        {
            NativeMethods.RECT rect;
            if (_target == IntPtr.Zero || !NativeMethods.GetWindowRect(_target, out rect)) return false;

            Rectangle target = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            if (target == _targetBounds) return false;

            bool resized = target.Size != _targetBounds.Size;
            _targetBounds = target;
            Rectangle frame = Rectangle.Inflate(target, Thickness, Thickness);
            Bounds = frame;
            if (resized)
            {
                // Only the ring stays in the window's region, so the target shows through the middle.
                Region ring = new Region(new Rectangle(0, 0, frame.Width, frame.Height));
                ring.Exclude(new Rectangle(Thickness, Thickness, target.Width, target.Height));
                Region old = Region;
                Region = ring;
                if (old != null) old.Dispose();
            }
            return true;
        }
    }
}
