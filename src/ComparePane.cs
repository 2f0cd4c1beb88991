/*
 * Shows every page of a PdfDoc as one vertical scrolling strip with a title header,
 * semi-transparent marks and an outlined current box, for a version comparison window. LayOutPages
 * must run after Doc is set and again on each resize. It fills the tops and heights arrays that
 * PagePos, Show and OnPaint read, and it sizes the scroll bar. Pages are rendered lazily during
 * painting and kept in a per-page bitmap cache that belongs to one layout width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PdfEditor {
    // отрисованные страницы со скроллом и пометками (для окна сравнения версий)
    internal class ComparePane : Control {
        private readonly VScrollBar sb = new VScrollBar { Dock = DockStyle.Right };
        /// <summary>
        /// Rendered bitmaps by page index, owned by the pane. A null entry marks a failed render,
        /// and that page is rendered again on the next paint.
        /// </summary>
        private readonly Dictionary<int, Bitmap> cache = new Dictionary<int, Bitmap>();
        /// <summary>
        /// Width the cached bitmaps were rendered at. LayOutPages empties the cache when PageW no
        /// longer matches it.
        /// </summary>
        private int cacheW;
        /// <summary>
        /// Top and height of each page in scroll pixels, both filled by LayOutPages.
        /// </summary>
        private float[] tops = new float[0], heights = new float[0];
        /// <summary>
        /// Bottom of the last page's trailing gap, used as the scroll bar maximum.
        /// </summary>
        private float total;
        public PdfDoc Doc;
        public string Title = "";
        public event Action Scrolled;
        public Color Mark = Color.Red;
        /// <summary>
        /// Highlight rectangles keyed by page index, in page coordinates, which are scaled to
        /// pixels when painted.
        /// </summary>
        public readonly Dictionary<int, List<RectangleF>> Marks = new Dictionary<int, List<RectangleF>>();
        /// <summary>
        /// Page holding CurBox. The value -1 means no box is outlined.
        /// </summary>
        public int CurPage = -1;
        public RectangleF CurBox;

        public ComparePane() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(128, 128, 128);
            Controls.Add(sb);
            // Only scrolling through the bar itself raises Scrolled here, because SetY does not
            // raise it.
            sb.Scroll += (s, e) => { Invalidate(); if (Scrolled != null) Scrolled(); };
        }

        private int PageW { get { return Math.Max(50, ClientSize.Width - sb.Width - App.S(24)); } }
        private int Head { get { return App.S(26); } }

        public void LayOutPages() {
            if (Doc == null) return;
            int w = PageW, gap = App.S(10);
            tops = new float[Doc.Count]; heights = new float[Doc.Count];
            float y = Head + gap;
            for (int i = 0; i < Doc.Count; i++) {
                tops[i] = y;
                // Heights keep the page's aspect ratio at width w. For example, a 600 by 800 page
                // at w 450 takes 600 pixels.
                heights[i] = w * Doc.Pages[i].Height / Doc.Pages[i].Width;
                y += heights[i] + gap;
            }
            total = y;
            sb.Maximum = Math.Max(0, (int)total);
            sb.LargeChange = Math.Max(1, ClientSize.Height);
            sb.SmallChange = App.S(60);
            if (cacheW != w) { foreach (var b in cache.Values) if (b != null) b.Dispose(); cache.Clear(); cacheW = w; }
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayOutPages(); Invalidate(); }
        /// <summary>
        /// A standard 120-unit wheel notch moves App.S(80) pixels, and a positive Delta scrolls up.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { ScrollBy(-e.Delta * App.S(80) / 120); }
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
        public void ScrollBy(int dy) { SetY(sb.Value + dy); if (Scrolled != null) Scrolled(); }
        /// <summary>
        /// Clamps the value to between 0 and Maximum - LargeChange + 1, which is the largest value
        /// the bar lets a user reach.
        /// </summary>
        private void SetY(int y) { sb.Value = Math.Max(0, Math.Min(Math.Max(0, sb.Maximum - sb.LargeChange + 1), y)); Invalidate(); }

        // текущая позиция в долях: целое = страница с этим индексом, дробь = где внутри страницы
        public float PagePos {
            get {
                // The reference line sits a third of the way down the viewport. For example, with
                // sb.Value 600 and height 300, mid is 700. If page 2 has top 500 and height 400
                // and the earlier pages end above that line, the result is 2.5.
                float mid = sb.Value + ClientSize.Height / 3f;
                for (int i = 0; i < tops.Length; i++)
                    if (mid < tops[i] + heights[i] + App.S(10)) return i + Math.Max(0f, Math.Min(1f, (mid - tops[i]) / Math.Max(1f, heights[i])));
                // Past the end of every page, the result is one beyond the last page index.
                return Math.Max(0, tops.Length - 1) + 1;
            }
            set {
                if (tops.Length == 0) return;
                int i = Math.Max(0, Math.Min(tops.Length - 1, (int)value));
                // Inverse of the getter: it puts the given point of the page on the one-third
                // line. Unlike ScrollBy, it does not raise Scrolled.
                float y = tops[i] + heights[i] * Math.Max(0f, Math.Min(1f, value - i)) - ClientSize.Height / 3f;
                SetY((int)y);
            }
        }
        public void Show(int page, RectangleF box) {
            if (page < 0 || page >= tops.Length) return;
            CurPage = page; CurBox = box;
            // Page coordinates are scaled by the rendered width over the page width, as in
            // LayOutPages.
            float w = PageW / Doc.Pages[page].Width;
            // Puts the box's top edge on the same one-third line that PagePos reads.
            SetY((int)(tops[page] + box.Y * w - ClientSize.Height / 3f));
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (Doc == null) return;
            int w = PageW, x = App.S(12), off = sb.Value;
            for (int i = 0; i < tops.Length; i++) {
                float y = tops[i] - off;
                // Pages lie in ascending order, so the loop skips pages wholly above the viewport
                // and stops at the first page below it.
                if (y + heights[i] < 0) continue;
                if (y > ClientSize.Height) break;
                Bitmap bmp;
                if (!cache.TryGetValue(i, out bmp) || bmp == null) {
                    // Render failures are swallowed, and the page is drawn as a white rectangle
                    // instead.
                    try { bmp = Doc.Render(i, w, Doc.Gen); } catch { bmp = null; }
                    cache[i] = bmp;
                }
                var rc = new RectangleF(x, y, w, heights[i]);
                if (bmp != null) g.DrawImage(bmp, rc.X, rc.Y, rc.Width, rc.Height);
                else g.FillRectangle(Brushes.White, rc);
                List<RectangleF> list;
                float k = w / Doc.Pages[i].Width;
                // Marks are filled with alpha 90 and padded by one pixel on each side. The current
                // box is outlined with a three-pixel margin.
                if (Marks.TryGetValue(i, out list))
                    using (var brush = new SolidBrush(Color.FromArgb(90, Mark)))
                        foreach (var m in list) g.FillRectangle(brush, rc.X + m.X * k - 1, rc.Y + m.Y * k - 1, m.Width * k + 2, m.Height * k + 2);
                if (CurPage == i && !CurBox.IsEmpty)
                    using (var pen = new Pen(Color.FromArgb(230, 0, 120, 215), App.S(2)))
                        g.DrawRectangle(pen, rc.X + CurBox.X * k - 3, rc.Y + CurBox.Y * k - 3, CurBox.Width * k + 6, CurBox.Height * k + 6);
            }
            // The header is drawn after the pages so that it covers any page scrolled under it.
            using (var b = new SolidBrush(Color.FromArgb(235, 40, 40, 40)))
                g.FillRectangle(b, 0, 0, ClientSize.Width - sb.Width, Head);
            using (var f = App.F(9.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, Title, f, new Rectangle(App.S(10), 0, ClientSize.Width - sb.Width - App.S(20), Head),
                    Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
        protected override void Dispose(bool disposing) {
            // Frees the cached bitmaps, which the pane owns.
            if (disposing) foreach (var b in cache.Values) if (b != null) b.Dispose();
            base.Dispose(disposing);
        }
    }
}
