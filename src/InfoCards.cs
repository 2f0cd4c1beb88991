/*
 * Custom-painted Windows Forms panels for an info screen: a scroll panel that keeps its scroll
 * position when focus moves, a rounded info card with a coloured chip and title, and a gradient
 * support card with a clickable button. Both cards paint everything themselves in OnPaint and
 * clear to the parent's back colour so the rounded corners blend in. DonateCard works out its
 * button rectangle during painting, and its mouse handlers hit-test against that stored rectangle.
 * DonateCard.NeedHeight repeats the paint layout so a host can size the card before it is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PdfEditor
{
    // панель без автоскролла к активному контролю (чтобы не дёргался скролл при открытии меню)
    internal class NoJumpPanel : Panel
    {
        public NoJumpPanel() { this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Returning the current DisplayRectangle location makes the scroll target equal to the
        /// present scroll offset, so focusing a child never scrolls the panel.
        /// </summary>
        protected override Point ScrollToControl(Control activeControl) { return this.DisplayRectangle.Location; }
    }
    // карточка со скруглёнными углами: слева цветной тон, значок и заголовок
    internal class InfoCard : Panel
    {
        public int Pad { get { return App.S(18); } }
        public int ContentTop { get { return App.S(56); } }
        /// <summary>
        /// Setting these fields does not call Invalidate; new values appear at the next paint.
        /// </summary>
        public Color Back = Color.White, Border = Color.Gainsboro, Accent = Color.Empty;
        public Color ChipBack = Color.Gainsboro, ChipFore = Color.Black;
        public string Chip = "", Title = "";
        public InfoCard()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The area outside the rounded path keeps the parent's colour, or App.Bar when the
            // card has no parent.
            g.Clear(this.Parent != null ? this.Parent.BackColor : App.Bar);
            // Width - 1 and Height - 1 keep the one-pixel border pen inside the client area.
            using (GraphicsPath p = Win11.Round(new Rectangle(0, 0, Width - 1, Height - 1), App.S(12)))
            {
                using (SolidBrush sb = new SolidBrush(Back)) g.FillPath(sb, p);
                if (Accent != Color.Empty)                          // цветной тон слева
                {
                    // Clipping to the rounded path makes the accent strip follow the corner curve;
                    // Restore removes the clip before the border is drawn.
                    GraphicsState q = g.Save(); g.SetClip(p);
                    using (SolidBrush sb = new SolidBrush(Accent)) g.FillRectangle(sb, 0, 0, App.S(4), Height);
                    g.Restore(q);
                }
                // Drawn last so the border lies over both the fill and the accent strip.
                using (Pen pen = new Pen(Border)) g.DrawPath(pen, p);
            }
            Rectangle ch = new Rectangle(Pad, App.S(16), App.S(28), App.S(28));   // значок слева
            using (GraphicsPath chp = Win11.Round(ch, App.S(7)))
                using (SolidBrush sb = new SolidBrush(ChipBack)) g.FillPath(sb, chp);
            using (Font f = App.F(10f, FontStyle.Bold))
                TextRenderer.DrawText(g, Chip, f, ch, ChipFore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The title box starts after the chip plus a gap, ends Pad from the right edge and
            // shares the chip's Y and height, so both texts centre on the same line; long titles
            // end in an ellipsis.
            using (Font f = App.F(10.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, Title, f, new Rectangle(ch.Right + App.S(10), ch.Y, Width - ch.Right - App.S(10) - Pad, ch.Height), App.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
    // карточка поддержки: яркий градиент, большое сердечко, кнопка «♥ Поддержать»
    internal class DonateCard : Control
    {
        private Rectangle btn;
        private bool hot;
        public event Action Donate;
        /// <summary>
        /// Splits a 0xRRGGBB integer into its three bytes; for example 0x0102FF gives R=1, G=2,
        /// B=255, with full alpha.
        /// </summary>
        private static Color H(int c) { return Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255); }
        public DonateCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        private static string Note { get { return Lng.T("Construct PDF бесплатна. Если она вам помогает — будем благодарны за поддержку."); } }
        /// <summary>
        /// The height at which the note under the title fits at this width, laid out as OnPaint
        /// lays it: icon from 18, text from 84, button of 150 with 18 on either side.
        /// </summary>
        public static int NeedHeight(int width)
        {
            // Same column width as OnPaint: what is left between the icon side and the button
            // side, but never below App.S(80).
            int tw = Math.Max(App.S(80), width - App.S(18 + 150 + 18) - App.S(84));
            int th;
            using (Font f = App.F(8.5f))
                th = TextRenderer.MeasureText(Note, f,
                    new Size(tw, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            // The note starts 24 below the icon's top and keeps 8 at the bottom; the icon is centred.
            return Math.Max(App.S(86), 2 * th + App.S(14));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : App.Bar);
            Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath p = Win11.Round(rc, App.S(12)))
            {
                // Angle 0 makes the gradient run left to right; InterpolationColors replaces the
                // two end colours with three stops, the middle one at 0.55.
                using (LinearGradientBrush b = new LinearGradientBrush(rc, H(0xC2306F), H(0x873A54), 0f))
                {
                    ColorBlend cb = new ColorBlend();
                    cb.Colors = new Color[] { H(0xC2306F), H(0xA5536E), H(0x873A54) };
                    cb.Positions = new float[] { 0f, 0.55f, 1f };
                    b.InterpolationColors = cb;
                    g.FillPath(b, p);
                }
                // The large translucent heart is clipped to the card so it cannot spill past the
                // rounded corners.
                GraphicsState q = g.Save(); g.SetClip(p);
                using (Font hf = App.F(70f, FontStyle.Bold))
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(24, Color.White)))
                        g.DrawString("♥", hf, sb, Width - App.S(130), Height / 2 - App.S(40));
                g.Restore(q);
            }
            Rectangle ch = new Rectangle(App.S(18), (Height - App.S(50)) / 2, App.S(50), App.S(50));   // белый значок-сердечко
            using (GraphicsPath cp = Win11.Round(ch, App.S(12)))
                using (SolidBrush sb = new SolidBrush(H(0xFFFCF6))) g.FillPath(sb, cp);
            using (Font f = App.F(20f, FontStyle.Bold))
                TextRenderer.DrawText(g, "♥", f, ch, H(0xC8202A), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // Recomputed on every paint; ResizeRedraw keeps it in step with the size, and until
            // the first paint it is empty, so hovering and clicking do nothing.
            btn = new Rectangle(Width - App.S(18) - App.S(150), (Height - App.S(40)) / 2, App.S(150), App.S(40));
            // When hovered, a halo App.S(3) larger on each side is drawn first, under the button.
            if (hot) using (GraphicsPath p = Win11.Round(new Rectangle(btn.X - App.S(3), btn.Y - App.S(3), btn.Width + App.S(6), btn.Height + App.S(6)), App.S(23)))
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(70, Color.White))) g.FillPath(sb, p);
            using (GraphicsPath p = Win11.Round(btn, App.S(20)))
                using (SolidBrush sb = new SolidBrush(hot ? Color.White : H(0xFFFCF6))) g.FillPath(sb, p);
            using (Font f = App.F(9.0f, FontStyle.Bold))
                TextRenderer.DrawText(g, "♥  " + Lng.T("Поддержать"), f, btn, hot ? H(0xC8202A) : H(0x8F1219), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The text column runs from App.S(16) past the icon to App.S(18) before the button,
            // with the same App.S(80) minimum that NeedHeight uses.
            int tx = ch.Right + App.S(16), tw = Math.Max(App.S(80), btn.Left - App.S(18) - tx);
            using (Font f = App.F(11f, FontStyle.Bold))
                TextRenderer.DrawText(g, Lng.T("Поддержать проект"), f, new Rectangle(tx, ch.Y - App.S(4), tw, App.S(26)), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The note box ends App.S(8) above the bottom edge; if the card is shorter than
            // NeedHeight gives, the wrapped text is cut with an ellipsis.
            using (Font f = App.F(8.5f))
                TextRenderer.DrawText(g, Note, f,
                    new Rectangle(tx, ch.Y + App.S(24), tw, Height - ch.Y - App.S(24) - App.S(8)), H(0xF6DEDB), TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            bool h = btn.Contains(e.Location);
            // Invalidates and changes the cursor only when hover state flips, not on every mouse
            // move.
            if (h != hot) { hot = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { if (hot) { hot = false; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Fires only for a left click inside the last painted button rectangle, and only when
            // a handler is attached.
            if (e.Button == MouseButtons.Left && btn.Contains(e.Location) && Donate != null) Donate();
            base.OnMouseClick(e);
        }
    }
}
