/*
 * Lays out every page of a PdfDoc as a thumbnail, either in one centred column or in a grid, on a
 * tall canvas scrolled by a side bar. Relayout turns page sizes into cells and boxes in canvas
 * coordinates. OnPaint and all hit tests read these, shifted by the scroll offset Off. Painting
 * draws only the rows in view and gives the RenderWorker a queue of pages that have no bitmap at
 * the current width, and Accept stores the finished bitmaps. Mouse input changes the selection,
 * and drags and file drops are reported through events, so the document itself is never edited
 * here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor
{
    // Многостраничная панель превьюх. Ленивая: рендерится только видимая часть, страницы собираются в единый скроллируемый холст.
    // Выделение: обычный клик, Shift — диапазон, Ctrl — страницы по одной.
    internal class ThumbList : Control
    {
        /// <summary>
        /// Raised with the page index after a left click on a page, and after a right click that
        /// lands on an unselected page.
        /// </summary>
        public event Action<int> PageClicked;
        /// <summary>
        /// The index is where the first moved page should end up once the dragged pages are taken
        /// out, as computed in OnMouseUp.
        /// </summary>
        public event Action<int[], int> MoveRequested;      // перетащенные страницы, новый индекс
        public event Action<string[], int> InsertRequested; // пути PDF, позиция
        public event Action<Point> MenuRequested;           // экранные координаты
        /// <summary>
        /// Raised when pages dragged from another ThumbList's document are released on a slot here;
        /// the int is the slot index.
        /// </summary>
        public event Action<PdfDoc, int[], int> CopyRequested; // страницы из другого документа, вставить до индекса
        /// <summary>
        /// Raised on every mouse move while a drag started here is outside the control.
        /// </summary>
        public event Action<Point> DragOutside;                // экранные координаты отпускания за пределами списка
        /// <summary>
        /// Raised instead of any move or copy when a drag from this list is released outside its
        /// client area.
        /// </summary>
        public event Action<PdfDoc, int[], Point> DropOutside; // страницы отпущены вне обоих списков — новый документ

        /// <summary>
        /// Null means nothing is laid out, painted or hit-tested.
        /// </summary>
        private PdfDoc doc;
        /// <summary>
        /// When null, painting still runs but no thumbnail jobs are handed out.
        /// </summary>
        public RenderWorker Worker;
        /// <summary>
        /// Shown only when the canvas height total exceeds the control height; Off treats a hidden
        /// bar as offset 0.
        /// </summary>
        private readonly FluentScroll bar = new FluentScroll(true) { Dock = DockStyle.Right, Visible = false };
        /// <summary>
        /// Bitmaps here are owned by the control and disposed when replaced, evicted or cleared.
        /// </summary>
        private readonly Dictionary<int, Bitmap> thumbs = new Dictionary<int, Bitmap>(); // страница → эскиз
        /// <summary>
        /// Together with thumbQW and thumbQGen, this records the last queue sent, so OnPaint
        /// resends only when the pages, widths or document generation change.
        /// </summary>
        private int[] thumbQPage = new int[0];                                          // последняя очередь, отданная фоновому рендереру
        private int[] thumbQW = new int[0];
        private int thumbQGen = -1;
        /// <summary>
        /// One rectangle per page, where the page image itself is drawn; Relayout rebuilds it, and
        /// every index check against the document goes through its length.
        /// </summary>
        private Rectangle[] cells = new Rectangle[0]; // координаты в пространстве холста
        /// <summary>
        /// Sorted, so CopyTo yields ascending page indexes, which the move arithmetic in OnMouseUp
        /// relies on.
        /// </summary>
        private readonly SortedSet<int> sel = new SortedSet<int>();
        /// <summary>
        /// anchor is the fixed end of a Shift range; current is the page reported by Selected when
        /// at most one page is selected.
        /// </summary>
        private int current, anchor;
        public int Current { get { return current; } }
        /// <summary>
        /// gen holds doc.Gen from the last Relayout, so OnPaint can see a document change that
        /// skipped Relayout; total is the canvas height in pixels.
        /// </summary>
        private int gen = -1, thumbW, total;
        /// <summary>
        /// -1 means no insertion mark is shown.
        /// </summary>
        private int dropSlot = -1;   // вставка: индекс страницы, ПЕРЕД которой встанет перетаскиваемое (n = в конец)
        private PdfDoc dragDoc;      // источник перетаскиваемых страниц
        private int[] dragPages;
        /// <summary>
        /// While a drag hovers within S(30) of the top or bottom edge, each tick scrolls S(18) in
        /// edgeDir.
        /// </summary>
        private readonly System.Windows.Forms.Timer edgeScroll = new System.Windows.Forms.Timer { Interval = 30 };
        private int edgeDir;
        private int gapSlot = -1;               // показанная пустота — на ней «держится» раздвигание
        /// <summary>
        /// Only list mode uses the gap; Shift ignores it in grid mode.
        /// </summary>
        private float gapAmt;                   // размер пустоты: 0 → схлопнута, GapPx → раскрыта
        private readonly Timer gapAnim = new Timer { Interval = 15 };
        private int GapPx { get { return App.S(34); } }
        private Point downAt;
        /// <summary>
        /// mouseDown is set only by a left press on a page; dragging starts once the pointer moves
        /// past the threshold in OnMouseMove.
        /// </summary>
        private bool mouseDown, dragging;
        private DragGhost ghost;
        /// <summary>
        /// Empty in list mode, so Frame falls back to cells.
        /// </summary>
        private Rectangle[] boxes = new Rectangle[0]; // сетка: клетки страниц; cells — площадка самой страницы
        private int cols = 1;                   // сетка: число колонок

        // ---- Вид ----
        public bool Grid;                       // режим сетки
        /// <summary>
        /// Null gives a one-based page number.
        /// </summary>
        public Func<int, string> Caption;       // подпись под страницей
        public string EmptyText;                // подсказка, когда документов нет
        private int Gap { get { return App.S(14); } }
        private int LabelH { get { return App.S(20); } }
        /// <summary>
        /// Written by SlotAt; the grid drop mark uses it to tell the row above from the next row
        /// when the slot index starts a new row.
        /// </summary>
        private int dropY;      // Y курсора при подведении (клиентские, с прокруткой) — чтобы отличить «левее строки» от «конца строки»
        /// <summary>
        /// With GapPx 34 and gapAmt 0.5, pages from gapSlot onward are drawn 17 pixels lower; pages
        /// before it and all grid pages stay put.
        /// </summary>
        private int Shift(int i) { return Grid || gapSlot < 0 || i < gapSlot ? 0 : (int)(GapPx * gapAmt); }
        /// <summary>
        /// Used for selection bands, hit tests and scrolling, so grid clicks count the whole box,
        /// not only the page inside it.
        /// </summary>
        private Rectangle Frame(int i) { return Grid && i < boxes.Length ? boxes[i] : cells[i]; }
        /// <summary>
        /// OnMouseDown maps button 0 to -1, 1 to 1 and 2 to 0.
        /// </summary>
        public event Action<int, int> PageAction; // страница, код (-1 влево / 1 вправо / 0 убрать)
        /// <summary>
        /// Static and built on first use by BtnIcon, so all instances share the bitmaps.
        /// </summary>
        private static Bitmap[] btnIcons;
        private static readonly string[] btnNames = { Lng.T("Повернуть влево"), Lng.T("Повернуть вправо"), Lng.T("Убрать") };
        /// <summary>
        /// Painted as text in place of a button icon that could not be created.
        /// </summary>
        private static readonly string[] btnAlt = { "↺", "↻", "✕" };
        // Кнопки страницы в сетке видны только при наведении
        private int hover = -1, hoverBtn = -1;
        /// <summary>
        /// Its text is set in SetHover to the name of the hovered button, or cleared.
        /// </summary>
        private readonly ToolTip btnTip = new ToolTip();

        public ThumbList()
        {
            // Selectable lets OnMouseDown take focus; double buffering with all painting in
            // WM_PAINT stops the full-canvas repaint from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = App.Panel;
            Controls.Add(bar);
            bar.ValueChanged += delegate { Invalidate(); };
            AllowDrop = true;
            // Runs only while edgeDir is nonzero and the bar is visible; ScrollTo clamps the step
            // to the scroll range.
            edgeScroll.Tick += delegate
            {
                if (edgeDir != 0 && bar.Visible) ScrollTo(bar.Value + edgeDir * App.S(18));
            };
            // Wheel turns over the bar scroll the list the same way as over the thumbnails.
            bar.Wheel = e => OnMouseWheel(e);
            gapAnim.Tick += delegate
            {
                // Each tick closes 32% of the distance to the target and snaps once within 0.02.
                // Opening from 0 takes 11 ticks (0.32, 0.54, 0.69, …), about 165 ms at the 15 ms
                // interval. On reaching 0 the gap is released by clearing gapSlot.
                float to = dropSlot >= 0 ? 1f : 0f;
                gapAmt += (to - gapAmt) * 0.32f;
                if (Math.Abs(to - gapAmt) < 0.02f)
                {
                    gapAmt = to;
                    gapAnim.Stop();
                    if (to == 0f) gapSlot = -1;
                }
                Invalidate();
            };
        }

        /// <summary>
        /// Built once; if a glyph call throws, the entries not yet assigned stay null and painting
        /// falls back to btnAlt text for them.
        /// </summary>
        private static Bitmap BtnIcon(int k)
        {
            if (btnIcons == null)
            {
                btnIcons = new Bitmap[3];
                try
                {
                    btnIcons[0] = Win11.GlyphMirror("\uE7AD", Color.White);
                    btnIcons[1] = Win11.Glyph("\uE7AD", Color.White);
                    btnIcons[2] = Win11.Glyph("\uE74D", Color.White);
                }
                catch { }
            }
            return btnIcons[k];
        }

        /// <summary>
        /// At scale 1, the three 28-pixel buttons with 6-pixel gaps span 96 pixels. On a 120-wide
        /// page they start 12 pixels in and sit 28+6 apart, 8 pixels above the page bottom. The
        /// result is in canvas coordinates.
        /// </summary>
        private Rectangle BtnRect(int page, int k)
        {
            Rectangle c = cells[page];
            int s = App.S(28), gap = App.S(6), w = 3 * s + 2 * gap;
            return new Rectangle(c.X + (c.Width - w) / 2 + k * (s + gap), c.Bottom - s - App.S(8), s, s);
        }

        /// <summary>
        /// listPt is in canvas coordinates; buttons exist only in grid mode and only when
        /// PageAction has a subscriber.
        /// </summary>
        private int BtnAt(Point listPt, int page)
        {
            if (!Grid || PageAction == null || page < 0 || page >= cells.Length) return -1;
            for (int k = 0; k < 3; k++) if (BtnRect(page, k).Contains(listPt)) return k;
            return -1;
        }

        /// <summary>
        /// Repaints only on a real change; the tooltip is touched only when the button changes, so
        /// moving within a button does not reset it.
        /// </summary>
        private void SetHover(int page, int btn)
        {
            if (page == hover && btn == hoverBtn) return;
            if (btn != hoverBtn) btnTip.SetToolTip(this, btn >= 0 ? btnNames[btn] : "");
            hover = page;
            hoverBtn = btn;
            Cursor = btn >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        /// <summary>
        /// While a button is held, hover is kept so the page's buttons stay drawn.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (!mouseDown) SetHover(-1, -1);
        }

        // Показать место вставки; раскрытие пустоты анимирует gapAnim
        private void SetDropSlot(int s)
        {
            // A new slot restarts the gap at 0 at that place. Passing -1 keeps gapSlot, so the old
            // gap shrinks through the animation before gapSlot is cleared.
            if (s == dropSlot) return;
            dropSlot = s;
            if (s >= 0 && s != gapSlot) { gapSlot = s; gapAmt = 0; }
            gapAnim.Start();
            Invalidate();
        }

        // ---- Кэш и выделение ----
        public void Accept(RenderWorker.Job j, Bitmap b)
        {
            // A finished bitmap is thrown away if it was made for another document or an older
            // generation, or if its page or width no longer matches the layout (after a resize,
            // for example). Otherwise this control takes ownership of it.
            if (!ReferenceEquals(j.Doc, doc) || j.Gen != doc.Gen || j.Page >= cells.Length || j.W != cells[j.Page].Width)
            { b.Dispose(); return; }
            Bitmap old; if (thumbs.TryGetValue(j.Page, out old)) old.Dispose();
            thumbs[j.Page] = b;
            Invalidate();
        }

        /// <summary>
        /// The queue memory is reset too, so the next paint hands the worker a fresh list.
        /// </summary>
        private void ClearThumbs() { foreach (Bitmap b in thumbs.Values) b.Dispose(); thumbs.Clear(); thumbQPage = new int[0]; thumbQW = new int[0]; thumbQGen = -1; }
        // Эскизы держим только около видимой части (±40 страниц), остальные освобождаем
        private void EvictThumbs(int vis0, int vis1)
        {
            // With pages 50–55 in view, bitmaps for 10–95 are kept.
            int lo = Math.Max(0, vis0 - 40), hi = vis1 + 40;
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Bitmap> kv in thumbs)
                if (kv.Key < lo || kv.Key > hi) gone.Add(kv.Key);
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            foreach (int k in gone) { thumbs[k].Dispose(); thumbs.Remove(k); }
        }

        /// <summary>
        /// Starts at the top with only the first page selected; an empty or null document leaves
        /// the selection empty.
        /// </summary>
        public void SetDoc(PdfDoc d)
        {
            ClearThumbs();
            doc = d; current = 0; anchor = 0; sel.Clear();
            if (d != null && d.Count > 0) sel.Add(0);
            bar.Value = 0;
            Relayout();
        }

        // После правки (поворот/удаление/вставка/перестановка): страницы могли сдвинуться — выделение клампим ДО пересчёта
        public void DocChanged()
        {
            ClearThumbs();
            if (doc == null) return;
            // A hovered index past the end would make BtnRect read outside cells.
            if (hover >= doc.Count) { hover = -1; hoverBtn = -1; }
            // Indexes past the new end are dropped, and the current page and the Shift anchor come
            // back to the last page. If none remain, the current page becomes the selection.
            List<int> keep = new List<int>(sel);
            sel.Clear();
            foreach (int p in keep) if (p < doc.Count) sel.Add(p);
            if (current >= doc.Count) current = Math.Max(0, doc.Count - 1);
            if (anchor >= doc.Count) anchor = Math.Max(0, doc.Count - 1);
            if (sel.Count == 0 && doc.Count > 0) sel.Add(current);
            Relayout();
        }

        /// <summary>
        /// With zero or one selected entry this returns current rather than the set, so single
        /// selection follows the current page. Otherwise it returns the whole set in ascending
        /// order.
        /// </summary>
        public int[] Selected
        {
            get
            {
                if (doc == null || doc.Count == 0) return new int[0];
                // Math.Min keeps the result in range when current is stale after the document
                // shrank.
                if (sel.Count <= 1) return new int[] { Math.Min(current, doc.Count - 1) };
                int[] r = new int[sel.Count]; sel.CopyTo(r); return r;
            }
        }

        // Выделить набор страниц
        public void SelectSet(int[] pages)
        {
            // Out-of-range and repeated indexes are skipped; if nothing valid is left, the
            // selection stays empty and current is unchanged.
            sel.Clear();
            if (pages != null) foreach (int p in pages) if (doc != null && p >= 0 && p < doc.Count && !sel.Contains(p)) sel.Add(p);
            // The lowest selected page becomes both current and anchor.
            if (sel.Count > 0) { foreach (int first in sel) { current = first; break; } anchor = current; }
            Invalidate();
        }

        // Выделить непрерывный блок страниц (например, страницы только что вставленного файла — их диапазон известен сразу)
        public void SelectRange(int from, int count)
        {
            // from 3 with count 4 on a five-page document selects 3 and 4.
            sel.Clear();
            for (int i = from; i < from + count && doc != null && i < doc.Count; i++) sel.Add(i);
            // The first page of the block becomes current too: with one page selected, Selected
            // reports the current page.
            if (sel.Count > 0) current = from;
            anchor = from;
            Invalidate();
        }

        /// <summary>
        /// Goes through SelectRange, so page 0 becomes current.
        /// </summary>
        public void SelectAll() { if (doc != null) SelectRange(0, doc.Count); }

        // ---- Разметка ----
        private void Relayout()
        {
            // Layout width leaves room for the bar even when it is hidden, so cells do not jump
            // when it appears.
            int thick = FluentScroll.Thick;   // ширина полосы прокрутки
            int w = Math.Max(App.S(40), Width - thick - 2 * Gap);
            // The list column is 70% of the free width, but never under S(40).
            int tw = Math.Max(App.S(40), Math.Min(w, (int)(w * 0.7f)));
            thumbW = tw;

            if (doc == null)
            {
                cells = new Rectangle[0];
                bar.Visible = false;
                Invalidate();
                return;
            }
            // Recorded before cells are rebuilt, so OnPaint's generation check stops calling
            // Relayout.
            gen = doc.Gen;

            if (Grid)
            {
                // Each grid box is S(150) wide and 1.42 times as tall; the page is fitted inside
                // it.
                int cell = App.S(150), ch = (int)(cell * 1.42f);
                int inner = Math.Max(cell, Width - thick - 2 * Gap);
                // With inner 500 and gap 14 at scale 1, (500+14)/(150+14) gives 3 columns; at
                // least one is always used.
                cols = Math.Max(1, (inner + Gap) / (cell + Gap));
                // Centres the row: 3 boxes and 2 gaps take 478, leaving 22, so ox = 14 + 11 = 25.
                int ox = Gap + (inner - (cols * cell + (cols - 1) * Gap)) / 2;
                cells = new Rectangle[doc.Count];
                boxes = new Rectangle[doc.Count];
                int oy = Gap;
                for (int i = 0; i < doc.Count; i++)
                {
                    int c = i % cols;
                    // A new row starts below the previous row's box, caption and gap.
                    if (i > 0 && c == 0) oy += ch + LabelH + Gap;
                    Rectangle box = new Rectangle(ox + c * (cell + Gap), oy, cell, ch);
                    // The page keeps its aspect ratio: it takes the box width, or the box height
                    // if that would be too tall. Both sides are at least 1.
                    SizeF sz = doc.Pages[i]; int pw = cell, phh = (int)(cell * sz.Height / sz.Width);
                    if (phh > ch) { phh = ch; pw = (int)(ch * sz.Width / sz.Height); }
                    pw = Math.Max(1, pw); phh = Math.Max(1, phh);
                    boxes[i] = box;
                    cells[i] = new Rectangle(box.X + (cell - pw) / 2, box.Y + (ch - phh) / 2, pw, phh);
                }
                // Bottom of the last row plus caption and gap; an empty document leaves only one
                // gap.
                total = doc.Count > 0 ? oy + ch + LabelH + Gap : Gap;
            }
            else
            {
                boxes = new Rectangle[0];
                // Колонка по центру доступной ширины
                int left = Gap + (w - tw) / 2;
                cells = new Rectangle[doc.Count];
                int yy = Gap;
                for (int i = 0; i < doc.Count; i++)
                {
                    SizeF sz = doc.Pages[i];
                    // In a 200-wide column, a page twice as tall as wide would be 400 high. The
                    // cap of 300 then makes it 150 wide, centred in the column.
                    int th = tw, thh = (int)(tw * sz.Height / sz.Width);
                    // Высокий лист ограничиваем по высоте полутора ширинами колонки
                    if (thh > tw * 3 / 2) { thh = tw * 3 / 2; th = (int)(thh * sz.Width / sz.Height); }
                    cells[i] = new Rectangle(left + (tw - th) / 2, yy, th, thh);
                    yy += thh + LabelH + Gap;
                }
                // yy has already added the caption and gap after the last page.
                total = yy;
            }

            bar.Minimum = 0;
            // The range covers the whole canvas; ScrollTo uses MaxV so the view stops with the
            // last pixel at the bottom edge.
            bar.Maximum = Math.Max(0, total - 1);
            bar.LargeChange = Math.Max(1, Height);
            bar.SmallChange = App.S(40);
            bar.Visible = total > Height;
            // Clamps a position that was valid before a shrink or resize.
            if (bar.Value > MaxV) bar.Value = MaxV;
            Invalidate();
        }

        /// <summary>
        /// Highest valid scroll value; 0 when the canvas fits.
        /// </summary>
        private int MaxV { get { return Math.Max(0, total - Height); } }
        /// <summary>
        /// Does nothing while the bar is hidden, since Off is then always 0.
        /// </summary>
        private void ScrollTo(int v) { if (bar.Visible) bar.Value = Math.Max(0, Math.Min(MaxV, v)); }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
        private int Off { get { return bar.Visible ? bar.Value : 0; } }

        /// <summary>
        /// A multi-page selection is kept and only current moves; with single selection, the
        /// selection and anchor follow the page.
        /// </summary>
        public void SetCurrent(int page)
        {
            if (doc == null || page >= cells.Length) return;
            current = page;
            if (sel.Count <= 1) { sel.Clear(); sel.Add(page); anchor = page; }
            Rectangle c = Frame(page);
            // The page counts as visible only with its caption and an S(8) margin; the view
            // scrolls the least needed to show it.
            int top = c.Y - App.S(8), bottom = c.Bottom + LabelH + App.S(8);
            if (top < Off) ScrollTo(top); else if (bottom > Off + Height) ScrollTo(bottom - Height);
            Invalidate();
        }

        /// <summary>
        /// listPt is in canvas coordinates. Each frame grows by S(8) on every side and then by the
        /// caption height, and the first match wins.
        /// </summary>
        private int CellAt(Point listPt)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                Rectangle r = Frame(i);
                r.Inflate(App.S(8), App.S(8));
                r.Height += LabelH; // зона клика вместе с подписью страницы
                if (r.Contains(listPt)) return i;
            }
            return -1;
        }

        // Куда встанет перетаскиваемое, если отпустить точкой client: индекс страницы, перед которой вставится (равно числу на конце)
        private int SlotAt(Point client)
        {
            // Client Y is converted to canvas Y so the slot is right at any scroll position.
            int y = client.Y + Off;
            dropY = y;
            if (Grid)
            {
                // Grid rows are scanned in order. A point above a row's top gap goes before that
                // row's first box; within a row's height, the left half of a box goes before it.
                // For 3 columns, a point right of the last box in row one falls through to box 3,
                // the first of row two.
                for (int i = 0; i < boxes.Length; i++)
                {
                    Rectangle r = boxes[i];
                    if (y < r.Y - Gap / 2) return i;     // выше строки, в зазоре над нею
                    if (y < r.Bottom + LabelH + Gap / 2 && client.X < r.X + r.Width / 2) return i;
                }
                return boxes.Length;
            }
            // List mode: before the first page whose middle is below the point, or past the end.
            for (int i = 0; i < cells.Length; i++)
                if (y < cells[i].Y + cells[i].Height / 2) return i;
            return cells.Length;
        }

        // Черта вставки по высоте (клиентские координаты)
        private int SlotLineY(int slot)
        {
            // Without pages the mark sits in the top gap.
            if (cells.Length == 0) return Gap / 2;
            // Раскрытая пустота сдвигает страницу вниз — черта встаёт посреди пустоты
            return slot < cells.Length ? cells[slot].Y - Gap / 2 - App.S(2) - Off + Shift(slot) / 2
                                       : cells[cells.Length - 1].Bottom + LabelH + Gap / 2 - Off;
        }

        // ---- Отрисовка ----
        protected override void OnPaint(PaintEventArgs e)
        {
            // Everything is painted in client coordinates: canvas rectangles are moved up by off,
            // and in list mode down by the gap shift.
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (doc == null || doc.Count == 0)
            {
                if (!string.IsNullOrEmpty(EmptyText))
                    using (Font f = App.F(10.5f))
                        TextRenderer.DrawText(g, EmptyText, f, new Rectangle(Gap * 2, 0, Math.Max(1, Width - Gap * 4), Height),
                            App.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            }
            // An empty but loaded document still runs the layout check below.
            if (doc == null) return;
            // Документ поменялся без пересчёта раскладки
            if (gen != doc.Gen) Relayout();
            int off = Off;
            // Jobs are added top to bottom for visible pages whose bitmap is missing or of the
            // wrong width.
            List<RenderWorker.Job> want = new List<RenderWorker.Job>();

            Color accent = Theme.AccentOn;
            using (Font caption = App.F(8.5f))
            using (SolidBrush textBr = new SolidBrush(App.TextDim))
            {
                using (SolidBrush selBr = new SolidBrush(accent))
                using (Pen selPen = new Pen(accent, App.S(2)))
                using (SolidBrush band = new SolidBrush(Color.FromArgb(App.DarkTheme ? 60 : 36, accent))) // отмеченный блок страниц
                using (SolidBrush frame = new SolidBrush(Color.FromArgb(App.DarkTheme ? 28 : 16, accent))) // текущая страница вне выделения
                {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center };
                    int visFirst = -1, visLast = -1;
                    for (int i = 0; i < cells.Length; i++)
                    {
                        Rectangle r = cells[i];
                        r.Offset(0, -off + Shift(i));
                        Rectangle slot = Frame(i);            // клетка сетки (в списке — сама страница)
                        slot.Offset(0, -off + Shift(i));
                        // cells run top to bottom, so the loop skips rows above the view and stops
                        // at the first row below it.
                        if (slot.Bottom + LabelH < 0) continue;
                        if (slot.Top > Height) break;
                        if (visFirst < 0) visFirst = i;
                        visLast = i;
                        bool selected = sel.Contains(i);
                        if (selected || i == current)
                        {
                            Rectangle blk = new Rectangle(slot.X - App.S(7), slot.Y - App.S(7), slot.Width + App.S(14), slot.Height + LabelH + App.S(10));
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            using (GraphicsPath bp = Win11.Round(blk, App.S(6))) g.FillPath(selected ? band : frame, bp);
                            g.SmoothingMode = SmoothingMode.None;
                        }
                        Win11.Shadow(g, r);
                        Bitmap bmp;
                        // Only a bitmap of exactly the cell width is drawn unscaled; any other
                        // width is stretched and requested again.
                        if (thumbs.TryGetValue(i, out bmp) && bmp.Width == r.Width)
                            g.DrawImageUnscaled(bmp, r.X, r.Y);  // быстрее DrawImage: 1:1, без интерполяции
                        else
                        {
                            // Устаревший эскиз растягиваем, пока рисуется новый
                            if (bmp != null) { g.InterpolationMode = InterpolationMode.Bilinear; g.DrawImage(bmp, r); }
                            else g.FillRectangle(Brushes.White, r);
                            // A page drawn from a stretched bitmap or white fill is queued for
                            // rendering at the current width.
                            want.Add(new RenderWorker.Job { Doc = doc, Page = i, W = r.Width, Gen = doc.Gen, Thumb = true });
                        }
                        if (selected)
                        {
                            Rectangle sel2 = r; sel2.Inflate(App.S(2), App.S(2));
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            using (GraphicsPath gp = Win11.Round(sel2, App.S(3))) g.DrawPath(selPen, gp);
                            g.SmoothingMode = SmoothingMode.None;
                        }
                        // Pages being dragged inside their own document are dimmed; when dragging
                        // in from another list, nothing here is dimmed.
                        if (dragging && ReferenceEquals(dragDoc, doc) && dragPages != null && Array.IndexOf(dragPages, i) >= 0) // поднятые пустеют, пока их несёт курсор
                        {
                            using (SolidBrush mask = new SolidBrush(Color.FromArgb(170, App.Panel)))
                                g.FillRectangle(mask, Rectangle.Inflate(r, App.S(3), App.S(3)));
                        }
                        Rectangle labelR = Grid
                            ? new Rectangle(slot.X - App.S(2), slot.Bottom + App.S(3), slot.Width + App.S(4), LabelH)
                            : new Rectangle(r.X - App.S(20), r.Bottom + App.S(3), r.Width + App.S(40), LabelH);
                        Win11.Text(g, Caption != null ? Caption(i) : (i + 1).ToString(), caption,
                            selected ? accent : App.TextDim, labelR, true);
                        // Buttons are offset only by scroll, not by Shift, which is always 0 in
                        // grid mode.
                        if (Grid && i == hover && !dragging && PageAction != null)
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            for (int k = 0; k < 3; k++)
                            {
                                Rectangle b = BtnRect(i, k);
                                b.Offset(0, -off);
                                using (SolidBrush bg = new SolidBrush(k != hoverBtn ? Color.FromArgb(205, 38, 34, 32)
                                    : k == 2 ? Color.FromArgb(196, 43, 28) : accent))
                                    g.FillEllipse(bg, b);
                                Bitmap ic = BtnIcon(k);
                                if (ic != null) g.DrawImage(ic, b.X + (b.Width - ic.Width) / 2, b.Y + (b.Height - ic.Height) / 2);
                                else Win11.Text(g, btnAlt[k], caption, Color.White, b, true);
                            }
                            g.SmoothingMode = SmoothingMode.None;
                        }
                    }

                    if (dropSlot >= 0 && Grid && boxes.Length > 0)
                    {
                        // Сетка: вертикальная черта перед клеткой; в конце ряда и в конце списка — после последней клетки
                        int n = boxes.Length;
                        // The mark goes after the previous box when the slot is past the end, or
                        // when it starts a row while the pointer is still on the row above. With 3
                        // columns, slot 3 with the pointer beside row one draws after box 2, not
                        // before box 3.
                        bool endOfRow = dropSlot >= n || (dropSlot > 0 && dropSlot % cols == 0 && dropY < boxes[dropSlot].Y - Gap / 2);
                        Rectangle cell = endOfRow ? boxes[Math.Min(dropSlot, n) - 1] : boxes[dropSlot];
                        int cx = endOfRow ? cell.Right + Gap / 2 : cell.X - Gap / 2;
                        using (Pen gap = new Pen(accent, App.S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawLine(gap, cx, cell.Y - off, cx, cell.Bottom + LabelH - off);
                        }
                    }
                    else if (dropSlot >= 0)          // куда встанет при отпускании
                    {
                        // Full-width horizontal mark, placed in the middle of the opening gap.
                        int ly = SlotLineY(dropSlot);
                        using (Pen gap = new Pen(accent, App.S(3)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawLine(gap, Gap / 2, ly, Width - FluentScroll.Thick - Gap / 2, ly);
                        }
                    }
                    // Без окна-призрака — подпись с числом перетаскиваемых страниц у курсора
                    if (dragging && ghost == null && dragPages != null && dragPages.Length > 0)
                    {
                        // One page uses its own string; other counts pick the plural form through
                        // Plural.
                        int n = dragPages.Length;
                        string say = (n == 1 ? Lng.T("1 страница") : n + " " + ThumbList.Plural(n, Lng.T("страница"), Lng.T("страницы"), Lng.T("страниц"))) + (!ReferenceEquals(dragDoc, doc) ? Lng.T(" — копия") : "");
                        Point cp = PointToClient(Cursor.Position);
                        Size sz = TextRenderer.MeasureText(say, caption);
                        Rectangle tag = new Rectangle(cp.X + App.S(14), cp.Y + App.S(8), sz.Width + App.S(14), sz.Height + App.S(6));
                        // Moves the tag left to stay clear of the bar, but never past S(4) from
                        // the left edge.
                        if (tag.Right > Width - FluentScroll.Thick - App.S(4)) tag.X = Math.Max(App.S(4), Width - FluentScroll.Thick - App.S(4) - tag.Width);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (GraphicsPath tp = Win11.Round(tag, App.S(4)))
                        using (SolidBrush tb = new SolidBrush(accent)) g.FillPath(tb, tp);
                        Win11.Text(g, say, caption, Color.White, tag, true);
                    }
                    // Eviction is centred on the rows drawn in this paint.
                    if (visFirst >= 0) EvictThumbs(visFirst, visLast);
                }
            }
            // Рендереру отдаём очередь только когда она поменялась
            if (Worker != null && !ThumbQueueSame(want)) { RememberThumbs(want); Worker.SetThumbs(want); }
        }

        /// <summary>
        /// The queue counts as unchanged only if the generation and every page and width match in
        /// the same order.
        /// </summary>
        private bool ThumbQueueSame(List<RenderWorker.Job> want)
        {
            if ((doc != null ? doc.Gen : -1) != thumbQGen || want.Count != thumbQPage.Length) return false;
            for (int i = 0; i < want.Count; i++) if (want[i].Page != thumbQPage[i] || want[i].W != thumbQW[i]) return false;
            return true;
        }
        /// <summary>
        /// Called just before the worker gets the queue, so the next paint can compare against it.
        /// </summary>
        private void RememberThumbs(List<RenderWorker.Job> want)
        {
            thumbQPage = new int[want.Count]; thumbQW = new int[want.Count];
            for (int i = 0; i < want.Count; i++) { thumbQPage[i] = want[i].Page; thumbQW[i] = want[i].W; }
            thumbQGen = doc != null ? doc.Gen : -1;
        }

        /// <summary>
        /// Russian plural rule. For example, 1, 21 and 101 take "one"; 2–4, 22 and 104 take "few";
        /// 11–14, 111 and 25 take "many". In English only 1 takes "one".
        /// </summary>
        public static string Plural(int n, string one, string few, string many)
        {
            if (Lng.En) return n == 1 ? one : many;
            int m10 = n % 10, m100 = n % 100;
            if (m10 == 1 && m100 != 11) return one;
            if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) return few;
            return many;
        }

        /// <summary>
        /// One notch (delta 120) scrolls S(90); a negative delta scrolls down.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!bar.Visible) return;
            ScrollTo(bar.Value - e.Delta * App.S(90) / 120);
        }

        /// <summary>
        /// Focus is taken first, even when no document is loaded.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (doc == null) return;
            // Client Y plus Off gives the canvas point that CellAt and BtnAt expect.
            int hit = CellAt(new Point(e.X, e.Y + Off));

            // Кнопки страницы — раньше и с приоритетом: нажатие по ним не должно схватить страницу для перетаскивания
            if (e.Button == MouseButtons.Left && Grid)
            {
                int b = BtnAt(new Point(e.X, e.Y + Off), hit);
                // The button acts at once and no drag state is set, so a press on it cannot start
                // a drag.
                if (b >= 0) { PageAction(hit, b == 0 ? -1 : b == 1 ? 1 : 0); return; }
            }

            if (e.Button == MouseButtons.Right)
            {
                // A right click on an unselected page makes it the only selection; on a selected
                // page the set is kept for the menu.
                if (hit >= 0 && !sel.Contains(hit)) { sel.Clear(); sel.Add(hit); anchor = hit; current = hit; Invalidate(); if (PageClicked != null) PageClicked(hit); }
                if (MenuRequested != null) MenuRequested(PointToScreen(e.Location));
                return;
            }
            // Presses outside every page leave the selection alone and start no drag.
            if (e.Button != MouseButtons.Left || hit < 0) return;

            // anchor is left unchanged, so repeated Shift clicks all extend from the same page;
            // anchor 5 and hit 2 select 2–5.
            if ((ModifierKeys & Keys.Shift) != 0)
            {
                sel.Clear();
                for (int i = Math.Min(anchor, hit); i <= Math.Max(anchor, hit); i++) sel.Add(i);
            }
            else if ((ModifierKeys & Keys.Control) != 0)
            {
                // Ctrl toggles a page, but will not remove the last selected one.
                if (sel.Contains(hit) && sel.Count > 1) sel.Remove(hit); else sel.Add(hit);
                anchor = hit;
            }
            else
            {
                // Выделенный набор при обычном клике не сбрасываем, иначе его нельзя перетащить: сброс — в MouseUp, если перетаскивания не было
                if (!sel.Contains(hit)) { sel.Clear(); sel.Add(hit); anchor = hit; }
            }
            // Pressing a page arms a possible drag; downAt is the start point for the threshold
            // test.
            mouseDown = true; downAt = e.Location;
            current = hit;
            Invalidate();
            if (PageClicked != null) PageClicked(hit);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover tracking is skipped while the button is held, so the buttons stay tied to the
            // pressed page.
            if (!mouseDown && Grid && PageAction != null && doc != null)
            {
                Point lp = new Point(e.X, e.Y + Off);
                int h = CellAt(lp);
                SetHover(h, BtnAt(lp, h));
            }
            if (!mouseDown) return;
            // A drag starts after more than S(6) of movement on either axis.
            if (!dragging && (Math.Abs(e.Y - downAt.Y) > App.S(6) || Math.Abs(e.X - downAt.X) > App.S(6)))
            {
                dragging = true;
                Capture = true; // отпускание может быть и за пределами списка
                // The selection is copied here, so later changes to sel do not change what is
                // being carried.
                dragDoc = doc; dragPages = new int[sel.Count]; sel.CopyTo(dragPages);
                // The ghost uses the first page's bitmap if it is cached, otherwise null. Any
                // failure leaves ghost null, and OnPaint draws the count tag instead.
                try { Bitmap thumb; thumbs.TryGetValue(dragPages[0], out thumb); ghost = new DragGhost(thumb, dragPages.Length); ghost.Follow(PointToScreen(e.Location)); ghost.Show(); } catch { ghost = null; }
                Invalidate();
            }
            if (!dragging) return;
            if (ghost != null) ghost.Follow(PointToScreen(e.Location));
            // Outside the list, the insertion mark and edge scrolling stop, and the position is
            // passed on through DragOutside.
            if (!ClientRectangle.Contains(e.Location))
            {
                SetDropSlot(-1);
                edgeScroll.Stop();
                Cursor = Cursors.Hand;
                if (DragOutside != null) DragOutside(PointToScreen(e.Location));
                return;
            }
            // Inside the list, the slot follows the pointer, and nearing the top or bottom S(30)
            // starts edge scrolling.
            SetDropSlot(SlotAt(e.Location));
            edgeDir = e.Y < App.S(30) ? -1 : e.Y > Height - App.S(30) ? 1 : 0;
            if (edgeDir != 0) edgeScroll.Start(); else edgeScroll.Stop();
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// All drag state is copied into locals and reset before any event is raised, so handlers
        /// see the control at rest.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            bool was = dragging, pressed = mouseDown;
            int slot = dropSlot;
            PdfDoc src = dragDoc;
            int[] pages = dragPages;
            mouseDown = false; dragging = false; edgeScroll.Stop(); Capture = false; Cursor = Cursors.Default;
            dragDoc = null; dragPages = null;
            if (ghost != null) { ghost.Close(); ghost.Dispose(); ghost = null; }
            dropSlot = -1; gapSlot = -1; gapAmt = 0; gapAnim.Stop();
            if (doc == null) return;
            // A drag released outside the control is reported as DropOutside. No reordering takes
            // place. The place is the pointer's own: Mono reports a release over another control at
            // the wrong height.
            Point at = PointToClient(MousePosition);
            if (was && !ClientRectangle.Contains(at))
            {
                if (DropOutside != null && src != null) DropOutside(src, pages, MousePosition);
                Invalidate();
                return;
            }
            // A drop from a different document is reported as a copy at the slot; nothing is moved
            // here.
            if (was && slot >= 0 && src != null && !ReferenceEquals(src, doc))
            {
                if (CopyRequested != null) CopyRequested(src, pages, slot);   // страницы из другого документа копируются, а не переносятся
                Invalidate();
                return;
            }
            if (was && slot >= 0)
            {
                // Сколько перетаскиваемых стояло до черты — на столько сдвинется место вставки
                int[] from = pages ?? new int[0];
                int before = 0;
                foreach (int f in from) if (f < slot) before++;
                // Dragging pages 1 and 2 to slot 5 gives before = 2 and newStart = 3: after they
                // are taken out, the old page 5 sits at index 3.
                int newStart = slot - before;
                bool noop = true;
                // A move that leaves every page where it is raises nothing; dragging 2 and 3 to
                // slot 2 or slot 4 both give newStart 2.
                for (int k = 0; k < from.Length; k++) if (from[k] != newStart + k) { noop = false; break; }
                if (!noop && MoveRequested != null) MoveRequested(from, newStart);
            }
            else if (pressed && !was && (ModifierKeys & (Keys.Shift | Keys.Control)) == 0)
            {
                // A plain click on one page of a multi-page set, released without dragging,
                // narrows the set to that page.
                int hit = CellAt(new Point(e.X, e.Y + Off));
                if (hit >= 0 && sel.Count > 1) { sel.Clear(); sel.Add(hit); anchor = hit; }   // клик без перетаскивания сбрасывает набор до одной страницы
            }
            Invalidate();
        }

        // ---- Вставка файлов перетаскиванием (из Explorer) ----
        private static string[] Pdfs(IDataObject d)
        {
            // Only file-drop data is read; the result is null when there is no list or when
            // Conv.Supported accepts none of the paths.
            string[] paths = d.GetData(DataFormats.FileDrop) as string[];
            if (paths == null) return null;
            List<string> ok = new List<string>();
            foreach (string p in paths) if (Conv.Supported(p)) ok.Add(p);
            return ok.Count > 0 ? ok.ToArray() : null;
        }

        /// <summary>
        /// Unsupported drags get no effect and leave no mark; supported ones show a copy cursor and
        /// track the slot and edge scrolling as in an internal drag.
        /// </summary>
        protected override void OnDragOver(DragEventArgs e)
        {
            if (Pdfs(e.Data) == null) { e.Effect = DragDropEffects.None; return; }
            e.Effect = DragDropEffects.Copy;
            Point p = PointToClient(new Point(e.X, e.Y));
            // With no document the slot stays -1, and OnDragDrop then inserts at position 0.
            int slot = doc != null ? SlotAt(p) : -1;
            edgeDir = p.Y < App.S(30) ? -1 : p.Y > Height - App.S(30) ? 1 : 0;
            if (edgeDir != 0) edgeScroll.Start(); else edgeScroll.Stop();
            SetDropSlot(slot);
        }

        /// <summary>
        /// Entering runs the same checks, so the mark appears at once.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e) { OnDragOver(e); }
        /// <summary>
        /// Leaving hides the mark through SetDropSlot, so the gap shrinks with the animation.
        /// </summary>
        protected override void OnDragLeave(EventArgs e) { SetDropSlot(-1); edgeScroll.Stop(); }

        protected override void OnDragDrop(DragEventArgs e)
        {
            string[] paths = Pdfs(e.Data);
            int slot = dropSlot;
            dropSlot = -1; gapSlot = -1; gapAmt = 0; edgeScroll.Stop(); Invalidate();
            // No mark means append: at doc.Count, or at 0 with no document.
            if (paths != null && InsertRequested != null) InsertRequested(paths, slot < 0 ? (doc != null ? doc.Count : 0) : slot);
        }
    }
}
