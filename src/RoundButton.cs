/*
 * Draws a rounded button itself: each paint clears to the parent's colour, fills and outlines a
 * rounded path, then centres the text. Colours depend on Enabled and on Look, where Registered
 * shows a feature that is switched on using the accent colours.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfMnS
{
    internal enum ButtonLook { Normal, Registered }

    /// <summary>
    /// 모서리가 둥근 단추. Registered는 등록된(켜진) 메뉴·바로 가기를 보여 준다.
    /// </summary>
    internal class RoundButton : Button
    {
        private ButtonLook look;
        /// <summary>
        /// A plain field, so changing it needs an Invalidate to show; Ui.SetStopLook does this.
        /// </summary>
        public Color Border = Color.FromArgb(180, 180, 180);

        public RoundButton()
        {
            BackColor = Color.White;
            Cursor = Cursors.Hand;
        }

        public ButtonLook Look
        {
            get { return look; }
            // Repaints at once so the Registered look shows as soon as it is set.
            set { look = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Corners outside the rounded shape take the parent's colour, so the button looks
            // round on any background.
            g.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool reg = look == ButtonLook.Registered;
            // Disabled wins over Registered, and Registered wins over the button's own colours.
            Color back = !Enabled ? Color.FromArgb(236, 236, 236) : reg ? AppInfo.AccentLight : BackColor;
            Color line = reg ? AppInfo.Accent : Border;
            Color text = !Enabled ? SystemColors.GrayText : reg ? AppInfo.AccentDark : ForeColor;
            // w and h are one less than the size so the outline stays inside the control. r is the
            // arc box size, so each corner has a radius of 4 px.
            int r = 8, w = Width - 1, h = Height - 1;
            using (GraphicsPath p = new GraphicsPath())
            using (SolidBrush b = new SolidBrush(back))
            using (Pen pen = new Pen(line, reg ? 2 : 1))
            {
                // The four arcs run clockwise from top-left; CloseFigure joins them with straight
                // edges.
                p.AddArc(0, 0, r, r, 180, 90);
                p.AddArc(w - r, 0, r, r, 270, 90);
                p.AddArc(w - r, h - r, r, r, 0, 90);
                p.AddArc(0, h - r, r, r, 90, 90);
                p.CloseFigure();
                g.FillPath(b, p);
                g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
