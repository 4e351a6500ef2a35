/*
 * Provides rounded-rectangle painting for custom controls. RoundedGeometry builds a closed path
 * from four corner arcs. RoundedPanel and RoundedButton draw that path over a rectangle inset by
 * half a pixel, so a 1-pixel outline falls on pixel centers. Each control first clears to its
 * parent's back color, so the area outside the curved corners blends with the parent, and then
 * fills the path. The panel adds a border, while the button picks a fill shade from its enabled,
 * pressed and hover state and draws centered text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinTop
{
    internal static class RoundedGeometry
    {
        public static GraphicsPath Create(RectangleF bounds, float radius)
        {
            // The diameter is twice the radius, clamped to the shorter side and floored at 2. For
            // example, radius 16 on a 467 by 200 panel gives 32, while radius 12 on a 10 by 1
            // rectangle gives min(24, 1) = 1, which is raised to 2.
            float diameter = Math.Max(2F, Math.Min(radius * 2F, Math.Min(bounds.Width, bounds.Height)));
            GraphicsPath path = new GraphicsPath();
            // The arcs run clockwise from the top-left corner, starting at 180 degrees, and each
            // AddArc is joined to the previous one by a straight edge.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    internal sealed class RoundedPanel : Panel
    {
        private int cornerRadius = 12;
        private Color borderColor = Color.FromArgb(225, 225, 225);

        public int CornerRadius
        {
            get { return cornerRadius; }
            // Values below 1 become 1, and every change triggers a repaint.
            set { cornerRadius = Math.Max(1, value); Invalidate(); }
        }

        public Color BorderColor
        {
            get { return borderColor; }
            set { borderColor = value; Invalidate(); }
        }

        public RoundedPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // Controls 1 pixel or smaller are skipped, because the inset rectangle would then have
            // zero width or height.
            if (Width <= 1 || Height <= 1)
            {
                return;
            }
            ConfigureGraphics(eventArgs.Graphics);
            // Clearing to the parent's color makes the corners outside the path match their
            // surroundings; with no parent, the system control color is used.
            eventArgs.Graphics.Clear(
                Parent == null ? SystemColors.Control : Parent.BackColor);
            RectangleF bounds = new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F);
            using (GraphicsPath path = RoundedGeometry.Create(bounds, CornerRadius))
            using (SolidBrush fill = new SolidBrush(BackColor))
            {
                eventArgs.Graphics.FillPath(fill, path);
            }
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            // The border is drawn here, after the background fill, so it sits on top of the filled
            // shape.
            base.OnPaint(eventArgs);
            ConfigureGraphics(eventArgs.Graphics);
            RectangleF bounds = new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F);
            using (GraphicsPath path = RoundedGeometry.Create(bounds, CornerRadius))
            using (Pen pen = new Pen(BorderColor, 1F))
            {
                eventArgs.Graphics.DrawPath(pen, path);
            }
        }

        protected override void OnParentBackColorChanged(EventArgs eventArgs)
        {
            base.OnParentBackColorChanged(eventArgs);
            // The corners are painted in the parent's color, so they must be redrawn when that
            // color changes.
            Invalidate();
        }

        private static void ConfigureGraphics(Graphics graphics)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.GammaCorrected;
        }
    }

    internal sealed class RoundedButton : Button
    {
        private int cornerRadius = 10;
        private bool isHovered;
        private bool isPressed;

        public int CornerRadius
        {
            get { return cornerRadius; }
            set { cornerRadius = Math.Max(1, value); Invalidate(); }
        }

        public RoundedButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs eventArgs)
        {
            base.OnMouseEnter(eventArgs);
            isHovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            base.OnMouseLeave(eventArgs);
            isHovered = false;
            // Leaving also clears the pressed flag, so dragging out of the button while holding it
            // does not keep the darker shade.
            isPressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs eventArgs)
        {
            base.OnMouseDown(eventArgs);
            isPressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs eventArgs)
        {
            base.OnMouseUp(eventArgs);
            isPressed = false;
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs eventArgs)
        {
            base.OnEnabledChanged(eventArgs);
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // OnPaint 会同时绘制圆角背景和文本，避免透明按钮残留矩形背景。
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            Graphics graphics = eventArgs.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.GammaCorrected;
            graphics.Clear(Parent == null ? SystemColors.Control : Parent.BackColor);

            Color fill = BackColor;
            // Disabled takes priority over pressed, and pressed over hover; for example, a button
            // that is both pressed and hovered gets the 10% darker shade.
            if (!Enabled)
            {
                fill = ControlPaint.Dark(BackColor, 0.12F);
            }
            else if (isPressed)
            {
                fill = ControlPaint.Dark(BackColor, 0.10F);
            }
            else if (isHovered)
            {
                fill = ControlPaint.Light(BackColor, 0.07F);
            }

            RectangleF bounds = new RectangleF(0.5F, 0.5F, Width - 1F, Height - 1F);
            using (GraphicsPath path = RoundedGeometry.Create(bounds, CornerRadius))
            using (SolidBrush brush = new SolidBrush(fill))
            {
                graphics.FillPath(brush, path);
                // The outline appears only when the button has focus and focus cues are shown.
                if (Focused && ShowFocusCues)
                {
                    using (Pen pen = new Pen(Color.FromArgb(125, 125, 132), 1F))
                    {
                        graphics.DrawPath(pen, path);
                    }
                }
            }

            Color foreColor = Enabled ? ForeColor : Color.FromArgb(135, 135, 142);
            // Text is centered on one line over the whole client area without padding, and
            // disabled text uses a fixed grey.
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, foreColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
