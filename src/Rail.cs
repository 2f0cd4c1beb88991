/*
 * Draws a vertical column of square item slots and turns mouse input into calls on each item's
 * delegates. Items is filled from outside. OnPaint, At and the mouse handlers all map an index to
 * a slot through ItemRect, so painting and hit-testing agree. The only per-item state kept between
 * events is the hover index. The active highlight is recomputed on every paint by calling each
 * item's Active delegate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor
{
    // Док-рейл: компактная вертикальная колонка иконок панелей. Клик по иконке вызывает её действие,
    // активная иконка подсвечивается цветом акцента.
    internal class Rail : Control
    {
        /// <summary>
        /// Glyph is passed to Win11.GlyphCached, and when that yields null the Alt text is drawn in
        /// the slot instead. Tip becomes the tooltip while the pointer is over the slot.
        /// </summary>
        public class Item
        {
            public string Glyph, Alt, Tip;
            public Action Click;
            /// <summary>
            /// Polled on every paint. A null delegate counts as inactive.
            /// </summary>
            public Func<bool> Active;
        }

        public readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// When false, the separator line runs along the right edge and the active marker sits
        /// right of each slot. When true, both move to the left.
        /// </summary>
        public bool RightSide;
        /// <summary>
        /// The index of the slot under the pointer, or -1 when there is none.
        /// </summary>
        private int hover = -1;
        private readonly ToolTip tip = new ToolTip();

        public Rail()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = App.Bar;
            // When the HKLM\Software\Wine key exists, the tooltip is deactivated.
            try
            {
                using (Microsoft.Win32.RegistryKey wine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine"))
                    if (wine != null) tip.Active = false;
            }
            catch { }
        }

        private Rectangle ItemRect(int i)
        {
            int s = App.S(40);
            // Slots are squares of App.S(40), centred horizontally and stacked from an App.S(8)
            // top offset with App.S(4) gaps. For example, if S returns its argument, slot 2 starts
            // at y = 8 + 2*44 = 96.
            return new Rectangle((Width - s) / 2, App.S(8) + i * (s + App.S(4)), s, s);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(App.Bar);
            using (Pen line = new Pen(App.Line))
            {
                int x = RightSide ? 0 : Width - 1;
                g.DrawLine(line, x, 0, x, Height);
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle r = ItemRect(i);
                // Active is read only here, so the highlight follows outside state only when the
                // control repaints.
                bool on = Items[i].Active != null && Items[i].Active();
                if (on || i == hover)
                    using (GraphicsPath p = Win11.Round(Rectangle.Inflate(r, -App.S(2), -App.S(2)), App.S(5)))
                    using (SolidBrush b = new SolidBrush(on ? Color.FromArgb(App.DarkTheme ? 60 : 34, Theme.AccentOn) : App.Hover))
                        g.FillPath(b, p);
                // A thin accent bar, half the slot's height and centred vertically, is drawn just
                // outside the slot on the side facing the separator line.
                if (on)
                    using (SolidBrush b = new SolidBrush(Theme.AccentOn))
                    using (GraphicsPath p = Win11.Round(new Rectangle(RightSide ? r.X - App.S(4) : r.Right + App.S(1), r.Y + r.Height / 4,
                                                                      App.S(3), r.Height / 2), App.S(1)))
                        g.FillPath(b, p);
                Bitmap img = Win11.GlyphCached(Items[i].Glyph);
                if (img != null) g.DrawImageUnscaled(img, r.X + (r.Width - img.Width) / 2, r.Y + (r.Height - img.Height) / 2);
                else
                {
                    using (Font f = App.F(10))
                    using (SolidBrush b = new SolidBrush(App.Text))
                        Win11.Text(g, Items[i].Alt, f, App.Text, r, true);
                }
            }
        }

        private int At(Point p)
        {
            for (int i = 0; i < Items.Count; i++) if (ItemRect(i).Contains(p)) return i;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = At(e.Location);
            // Repaint, tooltip and cursor are updated only when the pointer crosses into another
            // slot, so moving within one slot does no work.
            if (h != hover)
            {
                hover = h;
                Invalidate();
                tip.SetToolTip(this, h >= 0 ? Items[h].Tip : "");
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            }
        }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int h = At(e.Location);
            // Only a left click on a slot with a Click delegate acts. The repaint afterwards picks
            // up any change the action made to an item's Active result.
            if (h >= 0 && e.Button == MouseButtons.Left && Items[h].Click != null)
            {
                Items[h].Click();
                Invalidate();
            }
        }
    }
}
