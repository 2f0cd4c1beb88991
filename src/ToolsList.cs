/*
 * Draws a custom-painted, scrollable accordion of tool groups in which at most one group, named by
 * Open, shows its items. LayOutRows derives the group order from Items and computes unscrolled
 * rectangles for each header and for the open group's rows; painting and hit testing shift them by
 * scrollY. Mouse handlers track hover, pressed and hoverHead indices. Releasing on a header
 * toggles that group and stores the choice in Cfg, and releasing over the same enabled item that
 * received the press runs its Do action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// Collapsible tool groups. Клик по заголовку раскрывает группу и показывает её инструменты.
    /// </summary>
    class ToolsList : Control
    {
        /// <summary>
        /// Soon marks a placeholder drawn greyed with no hover or click; Active, when set, is
        /// polled on every paint to draw the item as switched on.
        /// </summary>
        public class Item
        {
            public string Glyph, Alt, Title, Note, Group;
            public Action Do;
            public bool Soon;
            public Func<bool> Active;
        }
        public readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// hover and pressed index into Items, -1 meaning none; scrollY is the pixel offset
        /// subtracted from every stored rectangle.
        /// </summary>
        int hover = -1, pressed = -1, scrollY;
        /// <summary>
        /// Parallel to Items; only entries of the open group get real bounds, the others stay empty
        /// rectangles.
        /// </summary>
        Rectangle[] rects = new Rectangle[0];
        readonly List<KeyValuePair<string, Rectangle>> heads = new List<KeyValuePair<string, Rectangle>>();
        readonly VScrollBar scroll = new VScrollBar { Visible = false };
        readonly ToolTip tip = new ToolTip { InitialDelay = 350, ReshowDelay = 100, AutoPopDelay = 15000 };
        /// <summary>
        /// Name of the expanded group, restored from settings; Toggle sets it to an empty string to
        /// collapse the open group.
        /// </summary>
        public string Open = Cfg.Get("ИнструментыГруппа", "Правка");
        readonly List<string> groups = new List<string>();
        /// <summary>
        /// Static, so every instance shares one bitmap per glyph and color.
        /// </summary>
        static readonly Dictionary<string, Bitmap> colorGlyphs = new Dictionary<string, Bitmap>();

        public ToolsList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = App.Panel;
            Controls.Add(scroll);
            // Dragging only moves the offset; rectangles are not recomputed.
            scroll.Scroll += (s, e) => { scrollY = scroll.Value; Invalidate(); };
        }

        void LayOutRows()
        {
            int pad = App.S(8), x = pad, w = Width - pad * 2 - (scroll.Visible ? scroll.Width : 0);
            int rowH = App.S(36), headH = App.S(38), gap = App.S(4);
            rects = new Rectangle[Items.Count];
            heads.Clear();
            groups.Clear();
            // Groups appear in the order of their first item; a null Group counts as the
            // empty-string group.
            foreach (var it in Items)
            {
                string g = it.Group ?? "";
                if (!groups.Contains(g)) groups.Add(g);
            }
            int yy = gap;
            foreach (string g in groups)
            {
                heads.Add(new KeyValuePair<string, Rectangle>(g, new Rectangle(x, yy, w, headH)));
                yy += headH + App.S(2);
                // Only the open group reserves space for its rows, indented by App.S(10) and
                // followed by an extra gap.
                if (g == Open)
                {
                    for (int i = 0; i < Items.Count; i++)
                    {
                        if ((Items[i].Group ?? "") != g) continue;
                        rects[i] = new Rectangle(x + App.S(10), yy, w - App.S(10), rowH);
                        yy += rowH + App.S(2);
                    }
                    yy += App.S(6);
                }
            }
            int total = yy + pad;
            bool need = total > Height;
            // Showing or hiding the scrollbar changes the usable width, so layout is redone; total
            // height does not depend on width, so the second pass finds need equal to
            // scroll.Visible and carries on.
            if (need != scroll.Visible)
            {
                scroll.Visible = need;
                LayOutRows();
                return;
            }
            scroll.SetBounds(Width - scroll.Width, 0, scroll.Width, Height);
            scroll.Maximum = Math.Max(0, total);
            scroll.LargeChange = Math.Max(1, Height);
            scroll.SmallChange = App.S(34);
            if (!need) scrollY = 0;
            // Clamps the offset to the overflow: total 600 and Height 400 allow scrollY from 0 to
            // 200.
            scrollY = Math.Max(0, Math.Min(scrollY, Math.Max(0, total - Height)));
            if (need) scroll.Value = Math.Min(scroll.Maximum, scrollY);
        }

        int HeadAt(Point p)
        {
            for (int i = 0; i < heads.Count; i++)
            {
                Rectangle r = heads[i].Value;
                r.Offset(0, -scrollY);
                if (r.Contains(p)) return i;
            }
            return -1;
        }

        void Toggle(int k)
        {
            string g = heads[k].Key;
            // Clicking the open header collapses it; clicking another opens that one and closes
            // the previous.
            Open = Open == g ? "" : g;
            Cfg.Set("ИнструментыГруппа", Open);
            hover = -1;
            // The layout changes entirely, so the old hover index and scroll position no longer
            // fit and are reset.
            scrollY = 0;
            LayOutRows();
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayOutRows(); Invalidate(); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!scroll.Visible) return; // пользователь листает только доступный список, не больше
            // Each 120-unit notch moves App.S(60) pixels, upward for positive Delta; Maximum -
            // LargeChange + 1 is the largest Value a WinForms scrollbar reaches by user input,
            // e.g. 600 - 400 + 1 = 201.
            scrollY = Math.Max(0, Math.Min(scroll.Maximum - scroll.LargeChange + 1, scrollY - e.Delta * App.S(60) / 120));
            scroll.Value = Math.Max(0, scrollY);
            Invalidate();
        }
        Rectangle R(int i)
        {
            Rectangle r = rects[i];
            r.Offset(0, -scrollY);
            return r;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Items is public and may change between paints; a count mismatch forces a fresh
            // layout before drawing.
            if (rects.Length != Items.Count) LayOutRows();
            Graphics g = e.Graphics;
            g.Clear(App.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color accent = Theme.AccentOn;
            using (Font title = App.F(9f, FontStyle.Bold), desc = App.F(10.5f), head = App.F(11f, FontStyle.Bold))
            {
                // Группы
                for (int hi = 0; hi < heads.Count; hi++)
                {
                    var pair = heads[hi];
                    Rectangle hr = pair.Value;
                    hr.Offset(0, -scrollY);
                    bool open = pair.Key == Open;
                    // Hovered or open headers get a tint, stronger in dark theme and for the open
                    // state.
                    if (hi == hoverHead || open)
                        using (GraphicsPath p = Win11.Round(hr, App.S(6)))
                        using (SolidBrush b = new SolidBrush(Blend(App.Panel, open ? accent : App.TextDim,
                            App.DarkTheme ? (open ? .16f : .10f) : (open ? .08f : .06f))))
                            g.FillPath(b, p);
                    // The count at the header's right edge includes all items of the group, open
                    // or not.
                    int n = 0;
                    foreach (Item it in Items)
                        if ((it.Group ?? "") == pair.Key) n++;
                    float cx = hr.X + App.S(15), cy = hr.Y + hr.Height / 2f, t = App.S(4);
                    // Points down for the open group and right for a closed one.
                    PointF[] tri = open
                        ? new[] { new PointF(cx - t, cy - t / 2), new PointF(cx + t, cy - t / 2), new PointF(cx, cy + t / 2 + 1) }
                        : new[] { new PointF(cx - t / 2, cy - t), new PointF(cx + t / 2 + 1, cy), new PointF(cx - t / 2, cy + t) };
                    using (SolidBrush b = new SolidBrush(open ? accent : App.TextDim)) g.FillPolygon(b, tri);
                    TextRenderer.DrawText(g, Lng.T(pair.Key), head,
                        new Rectangle(hr.X + App.S(28), hr.Y, hr.Width - App.S(70), hr.Height), App.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, n.ToString(), desc, new Rectangle(hr.Right - App.S(40), hr.Y, App.S(32), hr.Height),
                        App.TextDim, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
                // Инструменты открытой группы
                for (int i = 0; i < Items.Count; i++)
                {
                    Item it = Items[i];
                    if ((it.Group ?? "") != Open) continue;
                    Rectangle r = R(i);
                    // Rows wholly outside the visible height are skipped.
                    if (r.Bottom < 0 || r.Top > Height) continue;
                    bool on = it.Active != null && it.Active();
                    bool act = i == hover && !it.Soon;
                    if (on || act || i == pressed)
                    {
                        Color bg = on ? Blend(App.Panel, accent, App.DarkTheme ? .30f : .16f)
                            : Blend(App.Panel, accent, App.DarkTheme ? .18f : .09f);
                        // Pressing deepens whichever background was chosen by a further 12% toward
                        // the accent.
                        if (i == pressed) bg = Blend(bg, accent, .12f);
                        using (GraphicsPath p = Win11.Round(r, App.S(6)))
                        using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, p);
                    }
                    if (on)
                        using (SolidBrush b = new SolidBrush(accent))
                        using (GraphicsPath p = Win11.Round(new Rectangle(r.X + App.S(1), r.Y + App.S(8), App.S(3), r.Height - App.S(16)), App.S(2)))
                            g.FillPath(b, p);
                    int d = App.S(26);
                    Rectangle cr = new Rectangle(r.X + App.S(8), r.Y + (r.Height - d) / 2, d, d);
                    Color gc = Win11.ToolColor(it.Title);
                    // A tool color equal to the plain text color would not stand out, so the
                    // accent replaces it.
                    if (gc == App.Text) gc = accent;
                    using (SolidBrush b = new SolidBrush(it.Soon
                        ? Blend(App.Panel, App.TextDim, .25f)
                        : Blend(App.Panel, gc, App.DarkTheme ? .28f : .16f))) g.FillEllipse(b, cr);
                    // Soon items use the uncolored cached glyph; when no bitmap comes back, the
                    // Alt text is drawn in the circle.
                    Bitmap cg = it.Soon ? Win11.GlyphCached(it.Glyph) : ColorGlyph(it.Glyph, gc);
                    if (cg != null) g.DrawImageUnscaled(cg, cr.X + (cr.Width - cg.Width) / 2, cr.Y + (cr.Height - cg.Height) / 2);
                    else Win11.Text(g, it.Alt, desc, it.Soon ? App.TextDim : gc, cr, true);
                    int x = cr.Right + App.S(10);
                    TextRenderer.DrawText(g, it.Title, desc, new Rectangle(x, r.Y, r.Right - x - App.S(6), r.Height),
                        it.Soon ? App.TextDim : App.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        // кэш перекрашенных глифов
        static Bitmap ColorGlyph(string ch, Color c)
        {
            string k = ch + "|" + c.ToArgb();
            Bitmap bmp;
            if (!colorGlyphs.TryGetValue(k, out bmp)) colorGlyphs[k] = bmp = Win11.Glyph(ch, c);
            return bmp;
        }

        /// <summary>
        /// Per-channel linear interpolation from a toward b, always opaque: R 0 toward 200 with k =
        /// .25 gives 50.
        /// </summary>
        static Color Blend(Color a, Color b, float k)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * k), (int)(a.G + (b.G - a.G) * k), (int)(a.B + (b.B - a.B) * k));
        }

        int At(Point p)
        {
            // Also bounded by rects.Length, since Items may have grown since the last layout.
            for (int i = 0; i < Items.Count && i < rects.Length; i++)
            {
                if ((Items[i].Group ?? "") != Open) continue;
                if (R(i).Contains(p)) return i;
            }
            return -1;
        }
        int hoverHead = -1;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HeadAt(e.Location);
            if (h != hoverHead) { hoverHead = h; Invalidate(); if (h >= 0) Cursor = Cursors.Hand; }
            int i = At(e.Location);
            if (i != hover)
            {
                hover = i;
                Invalidate();
                Cursor = i >= 0 && !Items[i].Soon ? Cursors.Hand : Cursors.Default;
                tip.SetToolTip(this, i >= 0 ? Items[i].Title + "\n" + Items[i].Note : null);
            }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1;
            hoverHead = -1;
            pressed = -1;
            Invalidate();
        }
        /// <summary>
        /// Remembers the item the press began on; OnMouseUp acts only if release happens over that
        /// same item.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { pressed = At(e.Location); Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            int h = HeadAt(e.Location);
            // Header clicks take priority over item hit testing and clear any pressed state.
            if (h >= 0 && e.Button == MouseButtons.Left) { pressed = -1; Toggle(h); return; }
            int i = At(e.Location);
            bool go = i >= 0 && i == pressed && e.Button == MouseButtons.Left && !Items[i].Soon && Items[i].Do != null;
            pressed = -1;
            Invalidate();
            if (go)
            {
                // The tooltip is hidden and detached so it does not linger while the action runs.
                tip.Hide(this); tip.SetToolTip(this, null);
                Items[i].Do();
            }
        }
    }
}
