using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorreTec
{
    /// <summary>
    /// A flat button. MainForm.ConfigureButton gives it its text, colours, border and size.
    /// </summary>
    internal sealed class FlatButton : Button
    {
    }

    /// <summary>
    /// A thin bar drawn as a dark track with an accent fill for Value percent, 0 to 100.
    /// </summary>
    internal sealed class AccentProgressBar : Control
    {
        private static readonly Color Track = Color.FromArgb(32, 32, 32);
        private static readonly Color Fill = Color.FromArgb(255, 112, 22);
        private int value;

        public AccentProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public int Value
        {
            get { return value; }
            set { this.value = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Track);
            // For example, 64 on a 526 px bar fills 336 px.
            using (SolidBrush fill = new SolidBrush(Fill))
                e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100, Height);
        }
    }

    /// <summary>
    /// A panel painted as a rounded card in its BackColor, with a one-pixel border in BorderColor
    /// when that is set. The corners outside the arcs show the parent's colour.
    /// </summary>
    internal sealed class RoundedPanel : Panel
    {
        public int CornerRadius;
        public Color BorderColor;

        public RoundedPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The last pixel row and column are left for the border pen.
            Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
            int diameter = Math.Max(1, CornerRadius * 2);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(card.Left, card.Top, diameter, diameter, 180, 90);
                path.AddArc(card.Right - diameter, card.Top, diameter, diameter, 270, 90);
                path.AddArc(card.Right - diameter, card.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(card.Left, card.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                using (SolidBrush fill = new SolidBrush(BackColor)) e.Graphics.FillPath(fill, path);
                if (!BorderColor.IsEmpty)
                    using (Pen border = new Pen(BorderColor)) e.Graphics.DrawPath(border, path);
            }
        }
    }
}
