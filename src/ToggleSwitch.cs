/*
 * Draws and drives an on/off switch control: a rounded track plus a round knob, with the knob on
 * the right when on and on the left when off. Clicking flips Checked. Setting Checked to a new
 * value repaints the control and raises CheckedChanged. Painting takes the colours and knob
 * position from the current state on each repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinTop
{
    /// <summary>拉杆式开关：圆角轨道 + 圆形滑块，开启时右侧、关闭时左侧。</summary>
    internal sealed class ToggleSwitch : Control
    {
        private bool _checked;

        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the current value again does nothing, so CheckedChanged fires only on
                // a real change.
                if (_checked == value) return;
                _checked = value;
                // The repaint is queued before handlers run, so handlers already see the new
                // value.
                Invalidate();
                EventHandler handler = CheckedChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public ToggleSwitch()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker. ResizeRedraw repaints
            // the track whenever the size changes.
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.Transparent;
            // Default size is 44×22, and the paint code's 18px track and 16px knob fit inside it.
            Size = new Size(44, 22);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The base call comes first, so Click subscribers run before the value flips and
            // CheckedChanged fires.
            Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The back colour is transparent, so the surface is first cleared to the parent's
            // colour, or the system control colour when there is no parent.
            g.Clear(Parent == null ? SystemColors.Control : Parent.BackColor);

            // The track is 18px high, centred vertically, and 2px narrower than the control. A
            // radius of 9 (half its height) gives fully rounded ends.
            Rectangle track = new Rectangle(0, (Height - 18) / 2, Width - 2, 18);
            Color trackFill = _checked
                ? Color.FromArgb(229, 57, 53)
                : Color.FromArgb(58, 58, 58);

            using (GraphicsPath path = RoundedGeometry.Create(track, 9f))
            using (SolidBrush trackBrush = new SolidBrush(trackFill))
            {
                g.FillPath(trackBrush, path);
                using (Pen trackBorder = new Pen(Color.FromArgb(96, 96, 96), 1f))
                    g.DrawPath(trackBorder, path);
            }

            // At the default 44px width the track spans 0–42, so the knob's left edge is 26 when
            // on and 0 when off. Its top is (22-16)/2 = 3.
            int knobX = _checked ? track.Right - 16 : track.Left;
            Rectangle knob = new Rectangle(knobX, (Height - 16) / 2, 16, 16);
            using (SolidBrush knobBrush = new SolidBrush(Color.FromArgb(245, 245, 245)))
            {
                g.FillEllipse(knobBrush, knob);
            }
        }
    }
}
