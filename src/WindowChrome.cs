/*
 * Draws a rounded 1-pixel border over a window without taking part in input. The panel fills its
 * parent, paints no background, and answers hit tests as transparent, so mouse input goes to what
 * lies beneath. WindowButton is a button that never shows focus cues.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinTop
{
    internal sealed class WindowChrome : Panel
    {
        private static readonly Color BorderColor = Color.FromArgb(94, 94, 94);
        private const float Radius = 8F;
        private const int WmNcHitTest = 0x0084;
        private const int HtTransparent = -1;

        public WindowChrome()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.Transparent;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNcHitTest)
            {
                // Returning the transparent hit-test code makes mouse input fall through to the
                // window underneath in the same thread.
                m.Result = new IntPtr(HtTransparent);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Leaving the background unpainted keeps whatever lies below visible, so the panel only
        /// adds the outline.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedGeometry.Create(
                new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F), Radius))
            using (Pen pen = new Pen(BorderColor))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }
    }

    internal sealed class WindowButton : Button
    {
        protected override bool ShowFocusCues
        {
            get { return false; }
        }
    }
}
