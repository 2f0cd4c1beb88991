/*
 * Provides a custom-drawn scrollbar and a borderless drag preview window. FluentScroll keeps Value
 * between Minimum and Maximum − LargeChange + 1 and draws a rounded track with a thumb whose
 * length follows LargeChange. It moves by clicking, auto-repeat paging or dragging, raises
 * ValueChanged on every real change and Scroll only for user actions, and forwards wheel events
 * through Wheel. DragGhost paints a page thumbnail, a stacked card for several pages and a count
 * badge into one bitmap, and Follow keeps it beside the cursor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor
{
    // Свой скроллбар: постраничный, с тонкой красивой полосой по стилю приложения.
    class FluentScroll : Control
    {
        public static int Thick { get { return App.S(14); } }
        private readonly bool vertical;
        /// <summary>
        /// The first repeat tick comes after the 300 ms set in OnMouseDown, and each tick then
        /// drops the interval to 40 ms.
        /// </summary>
        private readonly Timer repeat = new Timer { Interval = 60 };
        private int min = 0, max = 100, large = 10, small = 1, val;
        private bool hover, dragging;
        private int dragOff, repeatDir;
        public event EventHandler ValueChanged;
        public event EventHandler Scroll;              // как у системного: только от пользователя
        // колесо над полосой уходит владельцу
        public Action<MouseEventArgs> Wheel;
        public FluentScroll(bool vertical)
        {
            this.vertical = vertical;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (vertical) Width = Thick; else Height = Thick;
            repeat.Tick += delegate { Page(repeatDir); repeat.Interval = 40; };
        }
        public int Minimum { get { return min; } set { min = value; Invalidate(); } }
        public int Maximum { get { return max; } set { max = Math.Max(min, value); Clamp(); Invalidate(); } }
        public int LargeChange { get { return large; } set { large = Math.Max(1, value); Clamp(); Invalidate(); } }
        public int SmallChange { get { return small; } set { small = Math.Max(1, value); } }
        /// <summary>
        /// Highest reachable Value: min 0, max 100, large 10 gives 91, so a page of 10 ending at
        /// max is the last position.
        /// </summary>
        private int TopVal { get { return Math.Max(min, max - large + 1); } }
        public int Value
        {
            get { return val; }
            set
            {
                // The setter clamps into [min, TopVal], and ValueChanged fires only when the
                // clamped result differs from the current value.
                int v = Math.Max(min, Math.Min(TopVal, value));
                if (v != val) { val = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
            }
        }
        /// <summary>
        /// Called after Maximum or LargeChange change, so a shrinking range pulls Value down
        /// through the setter.
        /// </summary>
        private void Clamp() { if (val > TopVal) Value = TopVal; }

        private int Len { get { return vertical ? Height : Width; } }
        private Rectangle ThumbRect
        {
            get
            {
                // Thumb length is the track times large over span, floored at App.S(40) and capped
                // at the track; a 400 px track with span 101 and large 10 gives 39, which is
                // lifted to the floor.
                int span = max - min + 1;
                int track = Len - App.S(4);
                int len = span <= 0 ? track : Math.Max(App.S(40), (int)((long)track * large / span));
                len = Math.Min(len, track);
                int dmax = TopVal - min;
                // Position is linear in Value: at min the thumb starts the track, at TopVal its
                // end meets the track end, and an empty range keeps it at the start.
                int pos = App.S(2) + (dmax <= 0 ? 0 : (int)((long)(track - len) * (val - min) / dmax));
                // Полоса утолщается под курсором и при перетаскивании.
                int thick = hover || dragging ? App.S(10) : App.S(7);
                int cross = (vertical ? Width : Height) / 2;
                return vertical
                    ? new Rectangle(cross - thick / 2, pos, thick, len)
                    : new Rectangle(pos, cross - thick / 2, len, thick);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : App.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cross = (vertical ? Width : Height) / 2;
            int th = App.S(3);
            Rectangle track = vertical
                ? new Rectangle(cross - th / 2, App.S(4), th, Height - App.S(8))
                : new Rectangle(App.S(4), cross - th / 2, Width - App.S(8), th);
            using (GraphicsPath tp = Win11.Round(track, th / 2))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(App.DarkTheme ? 40 : 28, App.Text)))
                g.FillPath(tb, tp);
            Rectangle th2 = ThumbRect;
            // Thumb opacity rises from rest to hover to drag.
            int a = dragging ? 210 : hover ? 175 : 120;
            using (GraphicsPath p = Win11.Round(th2, Math.Min(th2.Width, th2.Height) / 2))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(a, App.TextDim)))
                    g.FillPath(b, p);
        }
        private void Page(int dir)
        {
            // Page raises Scroll even when clamping leaves Value unchanged, while ValueChanged
            // stays silent in that case.
            int v = val + dir * large;
            Value = v;
            if (Scroll != null) Scroll(this, EventArgs.Empty);   // только от пользователя (клик/перетаскивание/тик авто-повтора)
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Rectangle th = ThumbRect;
            int pos = vertical ? e.Y : e.X, tpos = vertical ? th.Y : th.X, tlen = vertical ? th.Height : th.Width;
            // The grab area reaches App.S(6) beyond the thumb so a thin thumb is easy to hit; a
            // press elsewhere pages toward the click and starts auto-repeat in that direction.
            if (Rectangle.Inflate(th, App.S(6), App.S(6)).Contains(e.Location))
            { dragging = true; dragOff = pos - tpos; Capture = true; Invalidate(); }
            else
            {
                repeatDir = pos < tpos ? -1 : 1;
                Page(repeatDir);
                repeat.Interval = 300;
                repeat.Start();
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragging) return;
            Rectangle th = ThumbRect;
            int tlen = vertical ? th.Height : th.Width, track = Len - App.S(4);
            // This inverts ThumbRect: the pointer minus the grab offset and track margin is
            // clamped to the free travel and scaled to 0..dmax, and a thumb that fills the track
            // pins Value at min.
            int pos = (vertical ? e.Y : e.X) - dragOff - App.S(2);
            int dmax = TopVal - min;
            Value = min + (track - tlen <= 0 ? 0 : (int)((long)dmax * Math.Max(0, Math.Min(track - tlen, pos)) / (track - tlen)));
            if (Scroll != null) Scroll(this, EventArgs.Empty);
        }
        /// <summary>
        /// Release ends both dragging and auto-repeat, so the repeat timer never outlives the
        /// press.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; repeat.Stop(); Capture = false; Invalidate(); }
        // Колесо над полосой передаётся владельцу через Wheel.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (Wheel != null) Wheel(e);
        }
    }

    // Плавающая миниатюра под курсором, пока страницы переставляются перетаскиванием.
    class DragGhost : Form
    {
        public DragGhost(Bitmap thumb, int count)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Opacity = 0.82;
            int w = App.S(84);
            // Height follows the thumbnail's aspect within App.S(40)..App.S(130), or is App.S(110)
            // without one; with w 84, a 100×141 thumbnail gives h = 84·141/100 = 118.
            int h = thumb != null ? Math.Max(App.S(40), w * thumb.Height / Math.Max(1, thumb.Width)) : App.S(110);
            h = Math.Min(h, App.S(130));
            int m = App.S(10);
            Bitmap bmp = new Bitmap(w + m * 2, h + m * 2);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(App.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                Rectangle img = new Rectangle(m, m, w, h);
                // With more than one page, a blank card offset down-right is drawn first so the
                // thumbnail sits on top of a stack.
                if (count > 1)
                {
                    using (SolidBrush gb = new SolidBrush(Color.White))
                    using (Pen gp = new Pen(App.Line))
                    {
                        Rectangle g2 = img;
                        g2.Offset(App.S(5), App.S(5));
                        g.FillRectangle(gb, g2);
                        g.DrawRectangle(gp, g2);
                    }
                }
                if (thumb != null) g.DrawImage(thumb, img); else g.FillRectangle(Brushes.White, img);
                using (Pen p = new Pen(Theme.AccentOn, App.S(2)))
                    g.DrawRectangle(p, img);
                string cnt = count.ToString();
                using (Font f = App.F(9f, FontStyle.Bold))
                {
                    Size ts = TextRenderer.MeasureText(cnt, f);
                    // The badge is at least App.S(24) wide, grows with the count's text, and is
                    // pinned near the top-right corner.
                    int bw = Math.Max(App.S(24), ts.Width + App.S(8));
                    Rectangle bar = new Rectangle(bmp.Width - bw - App.S(2), App.S(2), bw, App.S(24));
                    using (GraphicsPath bp = Win11.Round(bar, bar.Height / 2))
                    using (SolidBrush b = new SolidBrush(Theme.AccentOn))
                        g.FillPath(b, bp);
                    TextRenderer.DrawText(g, cnt, f, bar, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            BackgroundImage = bmp;
            ClientSize = bmp.Size;
        }
        /// <summary>
        /// The ghost appears without taking activation, so the window under the drag keeps keyboard
        /// focus.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020; return cp; }
        }
        public void Follow(Point screen)
        {
            // The offset puts the ghost below-right of the pointer, so it never covers the point
            // under the cursor.
            Location = new Point(screen.X + App.S(14), screen.Y + App.S(10));
        }
    }
}
