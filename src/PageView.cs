/*
 * Shows a PDF document as a scrollable, zoomable strip of pages, one per row or two per row, and
 * turns mouse and keyboard input into page-point events for the host to handle. Relayout turns the
 * zoom into a pixel rectangle per page in `cells`. ToPage and ToClient convert between window
 * pixels and page points through those rectangles and the scroll bar offsets, so every size, zoom
 * or document change has to go through Relayout first. OnPaint draws cached page bitmaps and
 * queues the missing ones to the worker, then draws the overlays in Layers. Page text and objects
 * are cached per document generation. With no document, the same paint and mouse paths draw and
 * hit-test the start screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Главная область окна: листы документа лентой (или разворотом по два), масштаб и инструменты —
    // выделение текста, маркер и ластик, правка объектов, рамка, новый текст, поля формы.
    // Листы рисует фоновый RenderWorker, готовые картинки лежат в RenderCache. Без документа — стартовый экран.
    internal class PageView : Control
    {
        /// <summary>
        /// Only the Mode setter changes the active tool. It also decides whether edit mode and the
        /// object selection survive the switch.
        /// </summary>
        public enum Tool { Select, Edit, Region, AddText, Highlight, Erase }
        public enum FitMode { Width, Page }

        // Вид вкладки: масштаб и какая точка листа стоит в левом верхнем углу окна
        public class ViewState
        {
            /// <summary>
            /// Restored by SetDoc. While Fit is non-null, Relayout recomputes it from the window
            /// size, so the stored value matters only for free zoom.
            /// </summary>
            public float Zoom;
            public FitMode? Fit;
            public bool Spread;
            public int Page;
            /// <summary>
            /// The page point, in points, that sits at the window's top-left corner. GetState reads
            /// it with ToPage, and SetDoc puts it back through Keep with the anchor at client
            /// origin.
            /// </summary>
            public PointF At;
        }

        // Плитка действия на стартовом экране
        public class StartTile
        {
            public string Title, Note, Glyph;
            public Color Col;
            public Action Do;
        }

        /// <summary>
        /// FormStarted fires once, before the first form-field input. PageChanged fires from
        /// SetCurrent only when the current page actually changes.
        /// </summary>
        public event Action PageChanged, ZoomChanged, ModeChanged, FormStarted;
        public event Action<int, List<RectangleF>> HighlightRequested;   // лист, прямоугольники выделенного текста
        public event Action<int, PointF> EraseRequested;                  // щелчок ластиком, Delete по выбранной пометке
        public event Action<int, List<PointF>> EraseManyRequested;        // ластик провели: по точке на каждую задетую пометку
        public event Action<int, PointF, Color> RecolorRequested;         // выбранной пометке — новый цвет
        public event Action<Point, int, PointF> TextMenu;                 // правый щелчок: экранная точка, лист, точка листа
        public event Action<int, int> NoteClicked;                        // лист, номер заметки
        public event Action<int, RectangleF> RegionSelected;              // рамка готова; щелчок — крошечная рамка
        public event Action<Rectangle> RegionShown;                       // где рамка в окне; пустой — рамки нет
        public event Action<Point, int, RectangleF> RegionMenuRequested;  // правый щелчок по рамке
        /// <summary>
        /// The matrix is the six numbers from DragT in page points. Only scale (indexes 0 and 3)
        /// and shift (indexes 4 and 5) are ever set.
        /// </summary>
        public event Action<int, List<PObj>, double[]> ObjectsMoved;      // выделенные сдвинуты или растянуты: матрица листа
        public event Action<int, PObj> ObjectEdit;                        // двойной щелчок по тексту
        public event Action<Point> EditMenuRequested;                     // правый щелчок в правке
        public event Action<int, PointF> TextRequested;                   // щелчок инструментом «текст»

        /// <summary>
        /// Tiles are laid out two per row in list order, so a tile's index decides its row and
        /// column.
        /// </summary>
        public readonly List<StartTile> StartTiles = new List<StartTile>();
        /// <summary>
        /// Start-screen callbacks are optional: each use checks for null and skips the action or
        /// treats it as false or empty.
        /// </summary>
        public Func<List<string>> StartRecent;
        public Func<string, bool> StartPinned;
        public Action<string> StartPin, StartOpen;
        public Action StartClearRecent, StartSupport, StartHideSupport;
        public Func<bool> StartSupportVisible;

        /// <summary>
        /// Receives the list of pages still to render from OnPaint. When it is null, nothing is
        /// queued and pages stay white or stretched.
        /// </summary>
        public RenderWorker Worker;
        public bool ShowSuspects;          // слой сомнительных слов распознавания
        public bool Stamping;              // щелчок по листу поставит картинку подписи
        public Bitmap StampPreview;        // штамп, что ходит за мышью в режиме рамки
        public SizeF StampSize;            // его размер в пунктах
        /// <summary>
        /// Holds object indexes, compared with PObj.Index and not with list positions. It is only
        /// meaningful while selPage is set, and every path that clears the selection also clears
        /// it.
        /// </summary>
        public readonly List<int> Multi = new List<int>();   // ещё выделенные объекты листа SelPage, кроме Selected

        private PdfDoc doc;
        /// <summary>
        /// Holds finished page bitmaps keyed by page and pixel width. MarkStale keeps old entries
        /// available as stretched placeholders through Best.
        /// </summary>
        private readonly RenderCache cache = new RenderCache(16);
        /// <summary>
        /// The scroll bars hold the scroll offsets. OffX and OffY read them, and only while the
        /// content is larger than the view.
        /// </summary>
        private readonly FluentScroll vbar = new FluentScroll(true) { Dock = DockStyle.Right, Visible = false };
        private readonly FluentScroll hbar = new FluentScroll(false) { Dock = DockStyle.Bottom, Visible = false };
        /// <summary>
        /// Calls Frame repeatedly to move the vertical offset toward aimY.
        /// </summary>
        private readonly VsyncAnimator anim;
        private readonly DonateCard support = new DonateCard { Visible = false };
        /// <summary>
        /// One rectangle per page in canvas pixels, before the scroll offsets are subtracted. Its
        /// length always equals the document's page count after Relayout.
        /// </summary>
        private Rectangle[] cells = new Rectangle[0];     // листы на холсте, пиксели
        /// <summary>
        /// gen is the document generation the layout and cache were built for. objsGen is the
        /// generation of the objs and texts caches. aimY is the target offset for smooth scrolling.
        /// </summary>
        private int totalW, totalH, gen = -1, objsGen = -1, current, aimY;
        private float zoom = 1f;
        private FitMode? fit = FitMode.Width;
        /// <summary>
        /// jumping is set while code moves the scroll bars itself, so the ValueChanged handler does
        /// not recompute the current page behind the caller's back. over means the mouse is inside
        /// the control.
        /// </summary>
        private bool spread, editMode, formActive, jumping, over;
        private Tool mode = Tool.Select;
        /// <summary>
        /// The key of the last job list sent to the worker. Clearing it forces the next paint to
        /// send the list again.
        /// </summary>
        private string queued;                            // очередь, отданная рендереру
        /// <summary>
        /// Both caches are filled lazily and emptied together by Cached when the document
        /// generation changes.
        /// </summary>
        private readonly Dictionary<int, List<PObj>> objs = new Dictionary<int, List<PObj>>();
        private readonly Dictionary<int, PageText> texts = new Dictionary<int, PageText>();
        // выделение текста: от знака selA листа selP0 до знака selB листа selP1
        private int selP0 = -1, selA, selP1 = -1, selB;
        /// <summary>
        /// A value of -1 means none throughout: no selected object page, no selected mark, no
        /// region, no current search hit.
        /// </summary>
        private int selPage = -1, selIdx = -1, selMarkPage = -1, regPage = -1, hitCur = -1, hoverPage = -1;
        /// <summary>
        /// Kept so the mark can be recolored or selected again after the content changes.
        /// </summary>
        private PointF selMarkPt;
        private List<RectangleF> selMarkRects = new List<RectangleF>();
        private RectangleF regRect;
        private List<TextHit> hits;
        private Color markColor = Color.Yellow;
        private PObj hover;
        // перетаскивание мышью
        private enum Drag { None, Pan, Text, Erase, Band, Move, Size, Frame, Form }
        /// <summary>
        /// Set on mouse-down and cleared on mouse-up. OnMouseMove and Layers branch on it.
        /// </summary>
        private Drag drag;
        private Point downAt, mouseAt;
        /// <summary>
        /// corner is the index of the grabbed handle, 0–3 in the order Handles returns. panX and
        /// panY are the offsets when panning started.
        /// </summary>
        private int dragPage = -1, corner, panX, panY;
        private PointF downPt, curPt;
        /// <summary>
        /// One point per mark newly touched during an eraser stroke. The host gets these, not the
        /// whole path.
        /// </summary>
        private readonly List<PointF> erasePts = new List<PointF>();
        /// <summary>
        /// Boxes of marks already touched in this stroke. They are painted red and stop the same
        /// mark from being looked up twice.
        /// </summary>
        private readonly List<RectangleF> eraseRects = new List<RectangleF>();
        // стартовый экран: места для щелчка
        private class Hot { public Rectangle R; public Action Do; public string Path; }
        /// <summary>
        /// Rebuilt on every PaintStart, so hit-testing always matches the last painted layout.
        /// </summary>
        private readonly List<Hot> hot = new List<Hot>();
        /// <summary>
        /// Compared by rectangle value, so a tile is found again after a repaint even though its
        /// Hot object is new.
        /// </summary>
        private Rectangle hotOver;
        /// <summary>
        /// Tile glyph bitmaps, made once per glyph string and kept for the life of the control.
        /// </summary>
        private readonly Dictionary<string, Bitmap> glyphs = new Dictionary<string, Bitmap>();

        public PageView()
        {
            // Double-buffered custom paint. Selectable lets the control take focus on click so
            // keys reach it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = App.Pages;
            Controls.Add(vbar);
            Controls.Add(hbar);
            Controls.Add(support);
            // Scrolling by user input updates the current page. Code that jumps sets jumping and
            // picks the page itself.
            vbar.ValueChanged += delegate { Invalidate(); if (!jumping) UpdateCurrent(); };
            hbar.ValueChanged += delegate { Invalidate(); };
            // The wheel over a scroll bar takes the same path as over the pages, so Ctrl-zoom and
            // smooth scrolling still apply.
            vbar.Wheel = hbar.Wheel = e => OnMouseWheel(e);
            support.Donate += delegate { if (StartSupport != null) StartSupport(); };
            // The animator calls Frame once per frame until it is stopped.
            anim = new VsyncAnimator(this, Frame);
        }

        public int CurrentPage { get { return current; } }
        public float Zoom { get { return zoom; } }
        public FitMode? Fit { get { return fit; } }
        public bool Spread { get { return spread; } }
        public bool EditMode { get { return editMode; } }
        public bool FormActive { get { return formActive; } }
        public int SelPage { get { return selPage; } }
        public int SelMarkPage { get { return selMarkPage; } }
        public int RegPage { get { return regPage; } }
        public RectangleF RegRect { get { return regRect; } }

        public Tool Mode
        {
            get { return mode; }
            set
            {
                // Правка включается инструментом Edit и держится на рамке и новом тексте; выделение и маркер её снимают.
                if (value == Tool.Edit) editMode = true;
                else if (value != Tool.Region && value != Tool.AddText) { editMode = false; selPage = selIdx = -1; Multi.Clear(); }
                // The edit flag and object selection above are applied even when the tool does not
                // change. Everything below runs only on a real switch: it ends form input, drops
                // the region and selected mark, and cancels any drag.
                if (value == mode) return;
                mode = value;
                FormEnd();
                regPage = selMarkPage = -1;
                drag = Drag.None;
                // Text selection survives only between Select and Highlight, which both use it.
                if (value != Tool.Select && value != Tool.Highlight) selP0 = selP1 = -1;
                Invalidate();
                if (ModeChanged != null) ModeChanged();
            }
        }

        public Color MarkColor
        {
            get { return markColor; }
            set
            {
                markColor = value;
                // Changing the color while a mark is selected asks the host to recolor that mark,
                // using the point it was picked at.
                if (selMarkPage >= 0 && RecolorRequested != null) RecolorRequested(selMarkPage, selMarkPt, value);
            }
        }

        // ---- Документ и вид ----
        public void SetDoc(PdfDoc d, ViewState s)
        {
            // Form input is committed before the document is replaced, so the commit goes to the
            // document being closed.
            FormEnd();
            anim.Stop();
            cache.Clear(); objs.Clear(); texts.Clear(); queued = null; hits = null; hover = null;
            // objsGen is set to -1 so the text and object caches reload for the new document, even
            // if its Gen equals the old one.
            doc = d; gen = d != null ? d.Gen : -1; objsGen = -1; current = 0;
            selP0 = selP1 = selPage = selIdx = selMarkPage = regPage = -1; Multi.Clear();
            support.Visible = false;
            if (s != null) { zoom = s.Zoom; fit = s.Fit; spread = s.Spread; }
            // Relayout can recompute zoom from Fit. The scroll bars are zeroed only after it, so
            // the bar ranges already fit the new document.
            Relayout();
            jumping = true; hbar.Value = 0; vbar.Value = 0; jumping = false;
            // With the anchor at client origin, the saved page point lands at the top-left corner.
            // For example, At (0, 200) on page 3 scrolls so that page 3's y 200 pt is the top
            // edge. A page index past the new page count is ignored.
            if (s != null && s.Page < cells.Length) { Keep(s.Page, s.At, Point.Empty); current = s.Page; }
            if (ZoomChanged != null) ZoomChanged();
        }

        public ViewState GetState()
        {
            ViewState s = new ViewState { Zoom = zoom, Fit = fit, Spread = spread, Page = current };
            // If the document has no pages, At stays empty.
            if (current < cells.Length) s.At = ToPage(current, Point.Empty);
            return s;
        }

        // Правка поменяла листы: раскладка заново, вид — на page
        public void DocChanged(int page)
        {
            // Every selection is dropped, because page indexes and object indexes may no longer
            // match the changed pages.
            if (doc == null) return;
            selP0 = selP1 = selPage = selIdx = selMarkPage = regPage = -1; Multi.Clear(); hover = null;
            Fresh();
            GoTo(page);
        }

        // Правка содержимого: перерисовать, не сдвигая вид
        public void ContentChanged()
        {
            if (doc == null) return;
            selP0 = selP1 = -1; hover = null;
            Fresh();
            // Picking the mark again at the same point refreshes its boxes. If the mark is gone,
            // SelectMark finds no boxes and clears selMarkPage.
            if (selMarkPage >= 0) SelectMark(selMarkPage, selMarkPt);
        }

        // Поколение документа сменилось: прежние картинки — растянутая подмена, пока не готовы новые
        private void Fresh()
        {
            // queued is cleared so the next paint sends the worker a fresh list even if pages and
            // widths are unchanged.
            gen = doc.Gen; cache.MarkStale(); queued = null;
            // Keeps current inside the page range after pages were removed; an empty document
            // gives 0.
            if (current >= doc.Count) current = Math.Max(0, doc.Count - 1);
            Relayout();
        }

        /// <summary>
        /// Called with a finished bitmap from the worker. The bitmap either goes into the cache or
        /// is disposed here, so it is never leaked.
        /// </summary>
        public void Accept(RenderWorker.Job j, Bitmap b)
        {
            // Чужой документ, старое поколение или уже другой масштаб — картинка не нужна.
            if (doc == null || !ReferenceEquals(j.Doc, doc) || j.Gen != doc.Gen || j.Page >= cells.Length || j.W != cells[j.Page].Width)
            { b.Dispose(); return; }
            // Once the bitmap is cached, the repaint finds an exact width match and no longer
            // queues this page.
            cache.Put(j.Page, j.W, b);
            Invalidate();
        }

        // ---- Раскладка и прокрутка ----
        private int Gap { get { return App.S(12); } }
        /// <summary>
        /// The vertical bar's thickness is always subtracted, even when the bar is hidden, so the
        /// page width does not change when it appears.
        /// </summary>
        private int VW { get { return Math.Max(1, ClientSize.Width - FluentScroll.Thick); } }
        private int VH { get { return Math.Max(1, ClientSize.Height); } }
        /// <summary>
        /// When the content fits, the offset is 0 whatever value the bar still holds.
        /// </summary>
        private int OffX { get { return totalW > VW ? hbar.Value : 0; } }
        private int OffY { get { return totalH > VH ? vbar.Value : 0; } }

        /// <summary>
        /// Rebuilds `cells`, the content size and the scroll bar ranges from the current zoom, fit
        /// mode and spread. Every coordinate conversion depends on its result.
        /// </summary>
        private void Relayout()
        {
            // A null document gives an empty layout and hidden bars.
            cells = new Rectangle[doc != null ? doc.Count : 0];
            if (cells.Length == 0) { totalW = totalH = 0; vbar.Visible = hbar.Visible = false; Invalidate(); return; }
            int per = spread ? 2 : 1;
            float u = App.Dpi * 96f / 72f;    // пикселей на пункт при 100 %
            if (fit != null)
            {
                // По ширине — помещается самый широкий ряд, целиком — и каждый лист по высоте.
                float z = 8f;
                for (int i = 0; i < cells.Length; i += per)
                {
                    SizeF r = Row(i, per);
                    // Each row's point width times u times z must fit into the view minus the
                    // gaps. For example, with u = 1.333, VW = 1000, Gap = 12 and a single 612 pt
                    // page: (1000 − 24) / (612 × 1.333) ≈ 1.196. The minimum over all rows wins.
                    z = Math.Min(z, (VW - Gap * (per + 1)) / (r.Width * u));
                    // In Page mode the row height must also fit the view height minus a gap above
                    // and below.
                    if (fit == FitMode.Page) z = Math.Min(z, (VH - 2 * Gap) / (r.Height * u));
                }
                // Fit zoom starts from a ceiling of 8 and never goes below 0.05. SetZoom's floor
                // is 0.1.
                zoom = Math.Max(0.05f, z);
            }
            float k = zoom * u;
            totalW = VW;
            // The canvas is at least as wide as the view, so narrow pages are centered instead of
            // being pinned to the left.
            for (int i = 0; i < cells.Length; i += per) totalW = Math.Max(totalW, (int)(Row(i, per).Width * k) + Gap * (per + 1));
            int y = Gap;
            for (int i = 0; i < cells.Length; i += per)
            {
                SizeF r = Row(i, per);
                int n = Math.Min(per, cells.Length - i), rh = (int)(r.Height * k);
                // Centers the row horizontally; n is smaller than per only in a last, half-filled
                // spread row.
                int x = (totalW - (int)(r.Width * k) - Gap * (n - 1)) / 2;
                for (int j = i; j < i + n; j++)
                {
                    SizeF s = doc.Pages[j];
                    int w = Math.Max(1, (int)(s.Width * k)), h = Math.Max(1, (int)(s.Height * k));
                    // A page shorter than its row is centered vertically within the row height.
                    cells[j] = new Rectangle(x, y + (rh - h) / 2, w, h);
                    x += w + Gap;
                }
                y += rh + Gap;
            }
            // The last row is followed by a gap, so totalH includes the bottom margin.
            totalH = y;
            // Maximum is totalH − 1 with LargeChange equal to the view height. The step for arrows
            // and clicks scales with DPI.
            vbar.Maximum = Math.Max(0, totalH - 1); vbar.LargeChange = VH; vbar.SmallChange = App.S(40);
            hbar.Maximum = Math.Max(0, totalW - 1); hbar.LargeChange = VW; hbar.SmallChange = App.S(40);
            // Each bar is visible only when its content overflows the view.
            vbar.Visible = totalH > VH;
            hbar.Visible = totalW > VW;
            Invalidate();
        }

        // Ряд листов с i: их общая ширина и наибольшая высота, пункты
        private SizeF Row(int i, int per)
        {
            // A row starting near the end of the document is cut off at the last page, so a lone
            // last page in a spread has only its own size.
            SizeF r = SizeF.Empty;
            for (int j = i; j < Math.Min(i + per, doc.Count); j++)
                r = new SizeF(r.Width + doc.Pages[j].Width, Math.Max(r.Height, doc.Pages[j].Height));
            return r;
        }

        /// <summary>
        /// Picks the current page from the scroll position. It runs on user scrolling, not during
        /// code jumps.
        /// </summary>
        private void UpdateCurrent()
        {
            if (cells.Length == 0) return;
            // Текущий — последний лист, чей верх выше трети окна; прокрученный до конца вид — последний лист.
            int line = OffY + VH / 3, p = 0;
            for (int i = 0; i < cells.Length; i++) if (cells[i].Y <= line) p = i;
            if (totalH > VH && OffY >= totalH - VH) p = cells.Length - 1;
            // In a spread the result is rounded down to the even page, so the current page is
            // always the left one of its row.
            SetCurrent(spread ? p - p % 2 : p);
        }

        private void SetCurrent(int p)
        {
            // PageChanged fires only on a real change.
            if (p == current) return;
            current = p;
            if (PageChanged != null) PageChanged();
        }

        public void GoTo(int page)
        {
            if (cells.Length == 0) return;
            // Out-of-range page numbers are clamped, not rejected.
            page = Math.Max(0, Math.Min(cells.Length - 1, page));
            anim.Stop();
            // Scrolls so one gap shows above the page. jumping keeps the handler from replacing
            // the page with the third-of-window rule.
            jumping = true; vbar.Value = cells[page].Y - Gap; jumping = false;
            SetCurrent(page);
        }

        // Прокрутить так, чтобы рамка листа была видна: не видна целиком — в середину окна
        public void ShowRect(int page, RectangleF box)
        {
            // Out-of-range pages are ignored silently.
            if (page < 0 || page >= cells.Length) return;
            RectangleF c = ToClient(page, box);
            anim.Stop();
            // Scrolls only when the box is not wholly inside the view. Then it centers the box.
            // For example, a box whose center is 300 px below the view center scrolls down by 300
            // px.
            if (!new RectangleF(0, 0, VW, VH).Contains(c))
            {
                jumping = true;
                hbar.Value = OffX + (int)(c.X + c.Width / 2 - VW / 2);
                vbar.Value = OffY + (int)(c.Y + c.Height / 2 - VH / 2);
                jumping = false;
            }
            // The page becomes current even if no scrolling was needed.
            SetCurrent(page);
        }

        // Середина видимой части в координатах листа, не за его краями
        public PointF VisibleCenter(int page)
        {
            if (page < 0 || page >= cells.Length) return PointF.Empty;
            // The view center converted to page points and clamped to the page, so callers get a
            // point on the page even when the page is partly off screen.
            return Clamp(page, ToPage(page, new Point(VW / 2, VH / 2)));
        }

        /// <summary>
        /// Fitting turns spread off. Both fit and spread keep the page point at the top center of
        /// the view in place.
        /// </summary>
        public void SetFit(FitMode f) { fit = f; spread = false; Rezoom(new Point(VW / 2, 0)); }
        public void SetSpread() { fit = FitMode.Width; spread = true; Rezoom(new Point(VW / 2, 0)); }
        /// <summary>
        /// Free zoom is clamped to 0.1–8 and clears Fit. The default anchor is the view center.
        /// </summary>
        public void SetZoom(float z, Point? at) { fit = null; zoom = Math.Max(0.1f, Math.Min(8f, z)); Rezoom(at ?? new Point(VW / 2, VH / 2)); }

        // Новая раскладка: точка листа под a остаётся под a
        private void Rezoom(Point a)
        {
            // If the anchor is in a gap or off the pages, the current page is used. Its page point
            // under the anchor may then lie outside the page, which Keep handles the same way.
            int p = PageAt(a);
            if (p < 0) p = Math.Min(current, cells.Length - 1);
            PointF at = p >= 0 ? ToPage(p, a) : PointF.Empty;
            int w = p >= 0 ? cells[p].Width : 0;
            // The anchor's page point and the old width are taken before Relayout, because
            // Relayout changes both the cells and the scale.
            Relayout();
            if (p >= 0 && p < cells.Length)
            {
                // A new pixel width makes every cached bitmap outdated. They are marked stale so
                // the old ones can still be shown stretched.
                if (cells[p].Width != w) cache.MarkStale();
                Keep(p, at, a);
            }
            if (ZoomChanged != null) ZoomChanged();
        }

        /// <summary>
        /// Sets both offsets so that page point `at` lands under client point `a`.
        /// </summary>
        private void Keep(int p, PointF at, Point a)
        {
            float k = K(p);
            jumping = true;
            // For example, with cell X 50, k 1.5, at.X 100 and a.X 0, hbar becomes 50 + 150 = 200.
            // The vertical offset works the same way.
            hbar.Value = cells[p].X + (int)(at.X * k) - a.X;
            vbar.Value = cells[p].Y + (int)(at.Y * k) - a.Y;
            jumping = false;
        }

        // Плавная прокрутка: цель сдвигается сразу, вид догоняет её по кадрам
        private void Smooth(int dy)
        {
            // A new scroll starts from the offset now shown. During an animation, further steps
            // add to the pending target, so fast wheel turns add up.
            if (!anim.Enabled) aimY = OffY;
            // The target is clamped to 0 through totalH − VH, so the animation cannot aim past
            // either end.
            aimY = Math.Max(0, Math.Min(Math.Max(0, totalH - VH), aimY + dy));
            // Without a window handle there are no frames, so the offset jumps straight to the
            // target.
            if (IsHandleCreated) anim.Start(); else vbar.Value = aimY;
        }

        private void Frame()
        {
            // За кадр — четверть оставшегося пути; последние пиксели — сразу. Упёрлись в край — стоп.
            int was = OffY, d = aimY - was, step = d / 4;
            // For example, 100 px away: steps of 25, 18, 14 and so on. Once fewer than 4 px
            // remain, integer division gives 0 and the rest is covered in one step. Negative
            // distances work the same way.
            if (step == 0) step = d;
            vbar.Value = was + step;
            // Also stops when the offset did not move, so a target the bar refuses does not
            // animate forever.
            if (step == d || OffY == was) anim.Stop();
            // Paints the frame at once instead of waiting for the message queue.
            Update();
        }

        /// <summary>
        /// Re-anchors the top center of the view on every resize, so fit modes recompute zoom and
        /// the visible spot stays put.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Свёрнутое окно раскладку не трогает: вид вернётся на прежнее место.
            if (doc != null && ClientSize.Width > 0 && ClientSize.Height > 0) Rezoom(new Point(VW / 2, 0)); else Invalidate();
        }

        // ---- Координаты: лист в пунктах (верх-лево), окно в пикселях ----
        private float K(int p) { return (float)cells[p].Width / doc.Pages[p].Width; }

        /// <summary>
        /// Client pixel to page point: add the scroll offset, subtract the cell origin, divide by
        /// the scale from K (cell width / page width in points). For example, cell X 50, OffX 0, k
        /// 1.5: client x 200 → (200 − 50) / 1.5 = 100 pt.
        /// </summary>
        private PointF ToPage(int p, Point c)
        {
            float k = K(p);
            return new PointF((c.X + OffX - cells[p].X) / k, (c.Y + OffY - cells[p].Y) / k);
        }

        /// <summary>
        /// Page rectangle to client pixels, the inverse of ToPage, scaling the size by the same
        /// factor.
        /// </summary>
        public RectangleF ToClient(int page, RectangleF r)
        {
            float k = K(page);
            return new RectangleF(cells[page].X - OffX + r.X * k, cells[page].Y - OffY + r.Y * k, r.Width * k, r.Height * k);
        }

        /// <summary>
        /// Linear search in canvas coordinates. Points in the gaps or margins give -1.
        /// </summary>
        private int PageAt(Point c)
        {
            for (int i = 0; i < cells.Length; i++) if (cells[i].Contains(c.X + OffX, c.Y + OffY)) return i;
            return -1;
        }

        /// <summary>
        /// Keeps drag points on the page, so bands, frames and carets never extend past its edges.
        /// </summary>
        private PointF Clamp(int p, PointF pt)
        {
            SizeF s = doc.Pages[p];
            return new PointF(Math.Max(0, Math.Min(s.Width, pt.X)), Math.Max(0, Math.Min(s.Height, pt.Y)));
        }

        /// <summary>
        /// Builds the rectangle spanned by two points dragged in any direction.
        /// </summary>
        private static RectangleF Norm(PointF a, PointF b)
        {
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        // Текст и объекты листа берём у документа раз на поколение: его кэш читается только под замком pdfium,
        // а замок может надолго занять фоновый рендер.
        private void Cached()
        {
            // A changed generation empties both caches at once, so text and objects always come
            // from the same document state.
            if (objsGen != doc.Gen) { objs.Clear(); texts.Clear(); objsGen = doc.Gen; }
        }

        /// <summary>
        /// A page whose text cannot be read gets an empty PageText. It is cached too, so it is not
        /// read again until the generation changes.
        /// </summary>
        private PageText TextOf(int p)
        {
            Cached();
            PageText t;
            if (!texts.TryGetValue(p, out t))
            {
                try { t = doc.GetText(p); } catch { t = new PageText(); }
                texts[p] = t;
            }
            return t;
        }

        // ---- Выделение текста ----
        public bool HasSelection { get { return selP0 >= 0 && (selP0 != selP1 || selA != selB); } }
        /// <summary>
        /// Clearing only resets the page indexes; the character offsets are left as they are.
        /// </summary>
        public void ClearSelection() { selP0 = selP1 = -1; Invalidate(); }

        /// <summary>
        /// Pages outside the document are ignored. Selects from character 0 to the page's text
        /// length.
        /// </summary>
        public void SelectPageText(int page)
        {
            if (doc == null || page < 0 || page >= doc.Count) return;
            selP0 = selP1 = page; selA = 0; selB = TextOf(page).Length;
            Invalidate();
        }

        /// <summary>
        /// A selection can be dragged backward, across characters or pages. This orders the two
        /// ends so the start comes before the end.
        /// </summary>
        private void Ordered(out int pa, out int a, out int pb, out int b)
        {
            bool fwd = selP0 < selP1 || (selP0 == selP1 && selA <= selB);
            pa = fwd ? selP0 : selP1; a = fwd ? selA : selB;
            pb = fwd ? selP1 : selP0; b = fwd ? selB : selA;
        }

        /// <summary>
        /// Text from the ordered start to end. Pages in between contribute all their text, and
        /// pages are joined by CRLF.
        /// </summary>
        public string SelectedText
        {
            get
            {
                if (!HasSelection) return "";
                int pa, a, pb, b; Ordered(out pa, out a, out pb, out b);
                StringBuilder sb = new StringBuilder();
                for (int p = pa; p <= pb; p++)
                {
                    PageText t = TextOf(p);
                    if (p > pa) sb.Append("\r\n");
                    sb.Append(t.Range(p == pa ? a : 0, p == pb ? b : t.Length));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Rectangles of the selected characters on one page. Empty for pages outside the selection
        /// or when there is no selection.
        /// </summary>
        private List<RectangleF> SelRects(int p)
        {
            if (!HasSelection) return new List<RectangleF>();
            int pa, a, pb, b; Ordered(out pa, out a, out pb, out b);
            if (p < pa || p > pb) return new List<RectangleF>();
            PageText t = TextOf(p);
            return t.Rects(p == pa ? a : 0, p == pb ? b : t.Length);
        }

        /// <summary>
        /// Pages with no rectangles are left out, so every entry can be turned straight into a
        /// mark.
        /// </summary>
        public Dictionary<int, List<RectangleF>> SelectionRects()
        {
            Dictionary<int, List<RectangleF>> d = new Dictionary<int, List<RectangleF>>();
            if (!HasSelection) return d;
            int pa, a, pb, b; Ordered(out pa, out a, out pb, out b);
            for (int p = pa; p <= pb; p++) { List<RectangleF> r = SelRects(p); if (r.Count > 0) d[p] = r; }
            return d;
        }

        // Маркер: выделенный текст уходит в пометки, по листам
        private void Highlight()
        {
            // The rectangles are collected before the selection is cleared. In the other order
            // SelectionRects would return nothing.
            Dictionary<int, List<RectangleF>> d = SelectionRects();
            selP0 = selP1 = -1;
            // One event per page, so a selection across pages becomes one mark request per page.
            if (HighlightRequested != null) foreach (KeyValuePair<int, List<RectangleF>> kv in d) HighlightRequested(kv.Key, kv.Value);
        }

        // ---- Пометки маркером ----
        public void SelectMark(int page, PointF pt)
        {
            // A lookup that throws or finds nothing leaves the list empty, and then no mark is
            // selected.
            selMarkRects = new List<RectangleF>();
            if (doc != null && page >= 0) try { selMarkRects = doc.MarkRectsAt(page, pt); } catch { }
            selMarkPage = selMarkRects.Count > 0 ? page : -1;
            selMarkPt = pt;
            Invalidate();
        }

        /// <summary>
        /// Records the marks under one eraser point. Each newly touched mark adds one point to
        /// erasePts.
        /// </summary>
        private void EraseTouch(PointF pt)
        {
            // Пометку, которой уже коснулись, второй раз не ищем.
            foreach (RectangleF r in eraseRects) if (RectangleF.Inflate(r, 1, 1).Contains(pt)) return;
            // The 1 pt margin above catches points on a mark's edge. If the lookup throws, nothing
            // is recorded.
            List<RectangleF> rs = new List<RectangleF>();
            try { rs = doc.MarkRectsAt(dragPage, pt); } catch { }
            if (rs.Count == 0) return;
            erasePts.Add(pt);
            eraseRects.AddRange(rs);
            Invalidate();
        }

        // ---- Объекты листа (правка) ----
        public List<PObj> ObjsOn(int page)
        {
            // Invalid pages give a new empty list that is not cached. A page whose objects cannot
            // be read gets an empty list that is cached.
            if (doc == null || page < 0 || page >= doc.Count) return new List<PObj>();
            Cached();
            List<PObj> l;
            if (!objs.TryGetValue(page, out l))
            {
                try { l = doc.Objects(page); } catch { l = new List<PObj>(); }
                objs[page] = l;
            }
            return l;
        }

        /// <summary>
        /// A negative page or index clears the selection. Any selection change also clears Multi.
        /// </summary>
        public void Select(int page, int idx)
        {
            selPage = page >= 0 && idx >= 0 ? page : -1;
            selIdx = idx;
            Multi.Clear();
            Invalidate();
        }

        /// <summary>
        /// Looks up the primary selection by PObj.Index, so it follows the object even if list
        /// positions change.
        /// </summary>
        public PObj Selected { get { return selPage < 0 ? null : ObjsOn(selPage).Find(o => o.Index == selIdx); } }
        /// <summary>
        /// The primary object plus every object in Multi, in the page's object order.
        /// </summary>
        public List<PObj> SelectedAll { get { return selPage < 0 ? new List<PObj>() : ObjsOn(selPage).FindAll(o => IsSel(selPage, o.Index)); } }
        private bool IsSel(int p, int idx) { return p == selPage && (idx == selIdx || Multi.Contains(idx)); }

        // Объект под точкой: из накрывших — самый маленький, чтобы скан листа не заслонял печать и строки
        private PObj ObjAt(int p, PointF pt)
        {
            // Hits use a 2 pt margin. Among overlapping hits the smallest box wins, and on equal
            // area the later object in the list.
            PObj best = null;
            foreach (PObj o in ObjsOn(p))
                if (RectangleF.Inflate(o.Box, 2, 2).Contains(pt) && (best == null || o.Box.Width * o.Box.Height <= best.Box.Width * best.Box.Height)) best = o;
            return best;
        }

        /// <summary>
        /// The union of all selected boxes. It is empty when nothing is selected, and then Handles
        /// returns none.
        /// </summary>
        private RectangleF SelBox()
        {
            RectangleF u = RectangleF.Empty;
            foreach (PObj o in SelectedAll) u = u.IsEmpty ? o.Box : RectangleF.Union(u, o.Box);
            return u;
        }

        // Уголки выделения в окне: 0 — левый верхний, дальше по часовой
        private Rectangle[] Handles()
        {
            // Handles exist only in the Edit tool with a valid selection page. Each is an 8 px
            // (scaled) square centered on a corner of the selection box in the window.
            if (mode != Tool.Edit || selPage < 0 || selPage >= cells.Length) return new Rectangle[0];
            RectangleF b = SelBox();
            if (b.IsEmpty) return new Rectangle[0];
            RectangleF c = ToClient(selPage, b);
            int s = App.S(8);
            PointF[] q = { new PointF(c.Left, c.Top), new PointF(c.Right, c.Top), new PointF(c.Right, c.Bottom), new PointF(c.Left, c.Bottom) };
            return Array.ConvertAll(q, v => new Rectangle((int)v.X - s / 2, (int)v.Y - s / 2, s, s));
        }

        // Матрица, которой сейчас тащат выделенное (координаты листа); null — не тащат
        private double[] DragT()
        {
            // A move is a pure shift by the mouse distance in page points.
            if (drag == Drag.Move) return new double[] { 1, 0, 0, 1, curPt.X - downPt.X, curPt.Y - downPt.Y };
            if (drag != Drag.Size) return null;
            RectangleF b = SelBox();
            // Противоположный уголок стоит на месте, тянутый идёт за мышью.
            float ax = corner == 0 || corner == 3 ? b.Right : b.Left, ay = corner < 2 ? b.Bottom : b.Top;
            // The new box spans from the fixed corner to the mouse. Norm keeps it positive, so
            // dragging past the fixed corner moves the box instead of mirroring it.
            RectangleF n = Norm(new PointF(ax, ay), curPt);
            // Width and height are at least 1 pt on both sides, which avoids dividing by zero for
            // line-thin objects.
            double sx = Math.Max(1f, n.Width) / Math.Max(1f, b.Width), sy = Math.Max(1f, n.Height) / Math.Max(1f, b.Height);
            // For example, box (100, 100, 200 × 50) with corner 2 dragged to (400, 200): the fixed
            // corner is (100, 100), the new box is 300 × 100, sx = 1.5, sy = 2, and the shift is
            // (100 − 150, 100 − 200) = (−50, −100). The left edge maps 100 × 1.5 − 50 = 100, so it
            // stays.
            return new double[] { sx, 0, 0, sy, n.X - b.X * sx, n.Y - b.Y * sy };
        }

        /// <summary>
        /// Applies only the scale and shift parts of the matrix, which is all DragT produces.
        /// </summary>
        private static RectangleF Apply(double[] t, RectangleF r)
        {
            return new RectangleF((float)(r.X * t[0] + t[4]), (float)(r.Y * t[3] + t[5]), (float)(r.Width * t[0]), (float)(r.Height * t[3]));
        }

        // ---- Рамка, штамп, поиск, поля формы ----
        public void ClearRegion() { regPage = -1; Invalidate(); }

        /// <summary>
        /// The control disposes the stamp preview bitmap here, so callers must not reuse it after
        /// ClearStamp.
        /// </summary>
        public void ClearStamp()
        {
            if (StampPreview != null) StampPreview.Dispose();
            StampPreview = null;
            StampSize = SizeF.Empty;
            Invalidate();
        }

        // Найденное подсвечивается; к текущему вхождению вид прокручивается
        public void SetHits(List<TextHit> list, int cur)
        {
            // Stores the hits for painting. Only a current hit inside the list range and on an
            // existing page scrolls the view.
            hits = list; hitCur = cur;
            if (list != null && cur >= 0 && cur < list.Count && list[cur].Page < cells.Length)
            {
                TextHit h = list[cur];
                // Scrolls to the hit's first rectangle. If the hit has no rectangles, it jumps to
                // its page instead.
                List<RectangleF> r = TextOf(h.Page).Rects(h.Start, h.Start + h.Len);
                if (r.Count > 0) ShowRect(h.Page, r[0]); else GoTo(h.Page);
            }
            Invalidate();
        }

        // Щелчок по полю формы: ввод идёт в поле, пока не щёлкнут мимо или не нажмут Esc
        private bool FormDown(int p, int clicks)
        {
            // A lookup that throws counts as no field, which also ends any active form input.
            int f = -1;
            try { f = doc.FormFieldAt(p, downPt); } catch { }
            if (f < 0) { FormEnd(); return false; }
            // FormStarted — до первой правки поля, пока FormActive ещё false: снимок для отмены.
            if (!formActive && FormStarted != null) FormStarted();
            // From here, ProcessCmdKey and OnKeyPress send keys to the field until FormEnd.
            formActive = true;
            // A double click passes 3 to FormMouse and any other click passes 1. Moves pass 0 and
            // the release passes 2.
            doc.FormMouse(p, downPt, clicks == 2 ? 3 : 1, ModifierKeys);
            drag = Drag.Form;
            return true;
        }

        /// <summary>
        /// Does nothing when no form input is active. Commit errors are swallowed, and the flag is
        /// cleared either way.
        /// </summary>
        private void FormEnd()
        {
            if (!formActive) return;
            formActive = false;
            try { doc.FormCommit(); } catch { }
            Invalidate();
        }

        // ---- Отрисовка ----
        protected override void OnPaint(PaintEventArgs e)
        {
            // The start screen still reports an empty region, so a host overlay for the region
            // hides.
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (doc == null) { PaintStart(g); if (RegionShown != null) RegionShown(Rectangle.Empty); return; }
            // Catches generation changes that came without DocChanged or ContentChanged, before
            // any cached data is used.
            if (gen != doc.Gen) Fresh();
            List<RenderWorker.Job> want = new List<RenderWorker.Job>();
            for (int i = 0; i < cells.Length; i++)
            {
                Rectangle r = cells[i];
                r.Offset(-OffX, -OffY);
                // Skips pages fully above or to either side of the view.
                if (r.Bottom < 0 || r.Right < 0 || r.X > Width) continue;
                // Pages are laid out top to bottom, so the first page below the view ends the
                // loop.
                if (r.Y > Height) break;
                Win11.Shadow(g, r);
                Bitmap b = cache.Get(i, r.Width);
                // Prefers the cached GDI handle for the exact width and falls back to drawing the
                // Bitmap through GDI+.
                nint hb = b != null ? cache.GetH(i, r.Width) : IntPtr.Zero;
                if (hb != IntPtr.Zero) Blit(g, hb, r.X, r.Y, b.Width, b.Height);
                else if (b != null) g.DrawImageUnscaled(b, r.X, r.Y);
                else
                {
                    // Пока свежий рендер не готов — ближайший по ширине, растянутый.
                    b = cache.Best(i, r.Width);
                    // A stale or different-width bitmap is stretched into the cell. Without one,
                    // the page is white until its render arrives.
                    if (b != null) { g.InterpolationMode = InterpolationMode.Bilinear; g.DrawImage(b, r); }
                    else g.FillRectangle(Brushes.White, r);
                    // Only pages without an exact-width bitmap are queued, so the list empties as
                    // renders arrive.
                    want.Add(new RenderWorker.Job { Doc = doc, Page = i, W = r.Width, Gen = doc.Gen });
                }
                // Overlays are drawn for every visible page, whether the bitmap is exact,
                // stretched or missing.
                Layers(g, i);
            }
            // Рендереру — только изменившаяся очередь.
            string key = doc.Gen + ":" + string.Join(",", want.ConvertAll(j => j.Page + "/" + j.W).ToArray());
            // The key combines generation, pages and widths. The worker is called only when it
            // differs from the last one sent, since paints are frequent.
            if (Worker != null && key != queued) { queued = key; Worker.SetMain(want); }
            // Reports the region's window rectangle on every paint, so the host follows scrolling
            // and zooming.
            if (RegionShown != null) RegionShown(regPage >= 0 && regPage < cells.Length ? Rectangle.Round(ToClient(regPage, regRect)) : Rectangle.Empty);
        }

        // Слои поверх листа i: найденное, сомнительные слова, выделения, рамки, штамп
        private void Layers(Graphics g, int i)
        {
            // Drawing order is stacking order: search hits, suspect words, text selection,
            // selected mark, eraser touches, edit boxes, hover box, drag band, region, stamp.
            Color accent = Theme.AccentOn;
            if (hits != null)
                for (int k = 0; k < hits.Count; k++)
                    if (hits[k].Page == i)
                        Fill(g, i, TextOf(i).Rects(hits[k].Start, hits[k].Start + hits[k].Len), k == hitCur ? Color.FromArgb(150, 255, 140, 0) : Color.FromArgb(90, 255, 214, 0));
            if (ShowSuspects)
            {
                List<RectangleF> sus = new List<RectangleF>();
                // If reading suspects throws, the list keeps what was collected before the error.
                try { foreach (Suspect s in doc.Suspects(i)) sus.Add(s.Box); } catch { }
                Fill(g, i, sus, Color.FromArgb(70, 230, 40, 40));
            }
            // In the highlighter tool the selection shows in the marker color, otherwise in the
            // accent color.
            Fill(g, i, SelRects(i), mode == Tool.Highlight ? Color.FromArgb(110, markColor) : Color.FromArgb(80, accent));
            if (i == selMarkPage) foreach (RectangleF r in selMarkRects) Box(g, i, RectangleF.Inflate(r, 1, 1), accent, false);
            if (drag == Drag.Erase && i == dragPage) Fill(g, i, eraseRects, Color.FromArgb(90, 220, 40, 40));
            if (editMode && i == selPage)
            {
                // While dragging, the boxes are drawn through DragT, which previews the move or
                // resize before anything is sent to the host.
                double[] t = DragT();
                foreach (PObj o in SelectedAll) Box(g, i, t == null ? o.Box : Apply(t, o.Box), accent, false);
                using (SolidBrush b = new SolidBrush(accent)) foreach (Rectangle h in Handles()) g.FillRectangle(b, h);
            }
            // The hover box appears only when no drag is running, so it does not clutter moves.
            if (editMode && hover != null && i == hoverPage && drag == Drag.None) Box(g, i, hover.Box, Color.FromArgb(120, accent), false);
            if ((drag == Drag.Band || drag == Drag.Frame) && i == dragPage) Box(g, i, Norm(downPt, curPt), accent, true);
            if (i == regPage) { Fill(g, i, new List<RectangleF> { regRect }, Color.FromArgb(40, accent)); Box(g, i, regRect, accent, true); }
            // Only in the region tool with a loaded stamp of non-zero size.
            if (mode == Tool.Region && StampPreview != null && StampSize.Width > 0)
            {
                // Штамп: в растягиваемой рамке, а до нажатия — своего размера под мышью.
                RectangleF s = RectangleF.Empty;
                // A click without movement gives no frame, so then the preview is not drawn.
                if (drag == Drag.Frame && i == dragPage && curPt != downPt) s = Norm(downPt, curPt);
                else if (drag == Drag.None && over && PageAt(mouseAt) == i)
                {
                    PointF m = ToPage(i, mouseAt);
                    s = new RectangleF(m.X - StampSize.Width / 2, m.Y - StampSize.Height / 2, StampSize.Width, StampSize.Height);
                }
                // Stamp rectangles are in page points and are drawn scaled to the window.
                if (!s.IsEmpty) g.DrawImage(StampPreview, ToClient(i, s));
            }
        }

        // Готовый лист — из его GDI-копии прямо в буфер окна, без GDI+
        private static void Blit(Graphics g, nint hb, int x, int y, int w, int h)
        {
            // Copies the bitmap handle straight to the window DC. The HDC is released in finally,
            // because the Graphics cannot be used until ReleaseHdc.
            IntPtr dc = g.GetHdc();
            try
            {
                // The bitmap goes into a memory DC and the DC's previous object is kept, so it can
                // be put back before the DC is deleted.
                IntPtr mem = Gdi.CreateCompatibleDC(dc), old = Gdi.SelectObject(mem, hb);
                Gdi.BitBlt(dc, x, y, w, h, mem, 0, 0, 0x00CC0020);   // SRCCOPY
                Gdi.SelectObject(mem, old);
                Gdi.DeleteDC(mem);
            }
            finally { g.ReleaseHdc(dc); }
        }

        /// <summary>
        /// Empty lists draw nothing; rectangles are in page points.
        /// </summary>
        private void Fill(Graphics g, int p, List<RectangleF> rs, Color c)
        {
            if (rs.Count == 0) return;
            using (SolidBrush b = new SolidBrush(c)) foreach (RectangleF r in rs) g.FillRectangle(b, ToClient(p, r));
        }

        /// <summary>
        /// Dashed outlines are 1 px and solid ones 2 px, both DPI-scaled.
        /// </summary>
        private void Box(Graphics g, int p, RectangleF r, Color c, bool dash)
        {
            RectangleF cr = ToClient(p, r);
            using (Pen pen = new Pen(c, App.S(dash ? 1 : 2)) { DashStyle = dash ? DashStyle.Dash : DashStyle.Solid })
                g.DrawRectangle(pen, cr.X, cr.Y, cr.Width, cr.Height);
        }

        // ---- Стартовый экран: действия, недавние файлы, карточка поддержки ----
        private void PaintStart(Graphics g)
        {
            // Hot areas are rebuilt from scratch each paint, in the same order they are drawn.
            hot.Clear();
            // The content column is 760 px wide at most (scaled), 24 px narrower than the window
            // on each side, and never under 200 px. It is centered.
            int w = Math.Max(App.S(200), Math.Min(ClientSize.Width - App.S(48), App.S(760))), x = (ClientSize.Width - w) / 2, y = App.S(36);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Font big = App.F(17f, FontStyle.Bold), head = App.F(10.5f, FontStyle.Bold), f = App.F(9.5f), small = App.F(8.5f))
            {
                Win11.Text(g, Lng.T("С чего начнём?"), big, App.Text, new Rectangle(x, y, w, App.S(36)), false);
                Win11.Text(g, Lng.T("Перетащите PDF в окно или выберите действие"), f, App.TextDim, new Rectangle(x, y + App.S(38), w, App.S(20)), false);
                y += App.S(74);
                // Плитки — по две в ряд.
                int tw = (w - App.S(12)) / 2, th = App.S(64);
                // Tiles go left and right by even or odd index, and row by index / 2. Each tile
                // becomes a click area running its action.
                for (int i = 0; i < StartTiles.Count; i++)
                {
                    StartTile t = StartTiles[i];
                    Rectangle r = new Rectangle(x + i % 2 * (tw + App.S(12)), y + i / 2 * (th + App.S(12)), tw, th);
                    Card(g, r, true);
                    Rectangle c = new Rectangle(r.X + App.S(14), r.Y + (th - App.S(36)) / 2, App.S(36), App.S(36));
                    using (SolidBrush b = new SolidBrush(t.Col)) g.FillEllipse(b, c);
                    Bitmap gl = Glyph(t.Glyph);
                    if (gl != null) g.DrawImageUnscaled(gl, c.X + (c.Width - gl.Width) / 2, c.Y + (c.Height - gl.Height) / 2);
                    int tx = c.Right + App.S(12);
                    Win11.Text(g, t.Title, head, App.Text, new Rectangle(tx, r.Y + App.S(11), r.Right - tx - App.S(8), App.S(22)), false);
                    Win11.Text(g, t.Note, small, App.TextDim, new Rectangle(tx, r.Y + App.S(34), r.Right - tx - App.S(8), App.S(18)), false);
                    hot.Add(new Hot { R = r, Do = t.Do });
                }
                // Rows are rounded up, so an odd last tile still reserves a full row.
                y += (StartTiles.Count + 1) / 2 * (th + App.S(12)) + App.S(14);

                // The support card is placed from the bottom up: the hide link takes the lowest
                // strip and the card sits above it.
                bool sup = StartSupportVisible != null && StartSupportVisible();
                // `bottom` shrinks by each bottom element, and the recent-files list stops there.
                int bottom = ClientSize.Height - App.S(12);
                if (sup)
                {
                    // Карточка поддержки внизу, под ней — «Скрыть».
                    int h = DonateCard.NeedHeight(w);
                    bottom -= App.S(22);
                    // The card is a real child control positioned here. Its visibility is set
                    // after the sup check.
                    support.SetBounds(x, bottom - h, w, h);
                    Link(g, Lng.T("Скрыть"), small, new Rectangle(x + w - App.S(120), bottom, App.S(120), App.S(20)),
                        delegate { if (StartHideSupport != null) StartHideSupport(); support.Visible = false; Invalidate(); });
                    // What is left below `bottom` belongs to the support card, which the recent
                    // list must not overlap.
                    bottom -= h + App.S(8);
                }
                support.Visible = sup;

                // Недавние: закреплённые идут первыми.
                List<string> rec = StartRecent != null ? StartRecent() : new List<string>();
                // Counts pinned paths for the header. The clear link appears only when some files
                // are unpinned.
                int pins = 0;
                foreach (string p in rec) if (StartPinned != null && StartPinned(p)) pins++;
                Win11.Text(g, pins > 0 ? string.Format(Lng.T("Недавние файлы — закреплено: {0}"), pins) : Lng.T("Недавние файлы"), head, App.Text, new Rectangle(x, y, w - App.S(160), App.S(24)), false);
                if (rec.Count > pins && StartClearRecent != null) Link(g, Lng.T("Очистить список"), small, new Rectangle(x + w - App.S(160), y, App.S(160), App.S(24)), StartClearRecent);
                y += App.S(30);
                if (rec.Count == 0) Win11.Text(g, Lng.T("пока пусто"), f, App.TextDim, new Rectangle(x, y, w, App.S(24)), false);
                foreach (string p in rec)
                {
                    Rectangle r = new Rectangle(x, y, w, App.S(30));
                    // Files that would overlap the bottom elements are not drawn and get no click
                    // area.
                    if (r.Bottom > bottom) break;
                    Card(g, r, false);
                    // Pinned and unpinned files show different glyphs.
                    Bitmap gl = Win11.GlyphCached(StartPinned != null && StartPinned(p) ? "\uE718" : "\uE8A5");
                    if (gl != null) g.DrawImageUnscaled(gl, r.X + App.S(6), r.Y + (r.Height - gl.Height) / 2);
                    Win11.Text(g, Path.GetFileName(p), f, App.Text, new Rectangle(r.X + App.S(34), r.Y, w / 2 - App.S(34), r.Height), false);
                    Win11.Text(g, Path.GetDirectoryName(p), small, App.TextDim, new Rectangle(r.X + w / 2, r.Y, w / 2 - App.S(8), r.Height), false);
                    // A separate copy per item, so each click area opens its own path.
                    string path = p;
                    // Carrying the path lets a right click offer pin or unpin for this file.
                    hot.Add(new Hot { R = r, Path = p, Do = delegate { if (StartOpen != null) StartOpen(path); } });
                    y += App.S(32);
                }
            }
        }

        /// <summary>
        /// Rows without a frame are painted only while hovered. Framed tiles always get a panel
        /// background.
        /// </summary>
        private void Card(Graphics g, Rectangle r, bool frame)
        {
            bool on = r == hotOver;
            if (!frame && !on) return;
            using (GraphicsPath p = Win11.Round(r, App.S(8)))
            {
                using (SolidBrush b = new SolidBrush(on ? App.Hover : App.Panel)) g.FillPath(b, p);
                if (frame) using (Pen pen = new Pen(App.Line)) g.DrawPath(pen, p);
            }
        }

        /// <summary>
        /// Draws a right-aligned accent-colored text link and registers its rectangle as a click
        /// area.
        /// </summary>
        private void Link(Graphics g, string s, Font f, Rectangle r, Action act)
        {
            TextRenderer.DrawText(g, s, f, r, Theme.AccentOn, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            hot.Add(new Hot { R = r, Do = act });
        }

        /// <summary>
        /// Glyphs are made white, to sit on the tile's colored circle. Null or empty glyph strings
        /// give no bitmap.
        /// </summary>
        private Bitmap Glyph(string ch)
        {
            if (string.IsNullOrEmpty(ch)) return null;
            Bitmap b;
            if (!glyphs.TryGetValue(ch, out b)) glyphs[ch] = b = Win11.Glyph(ch, Color.White);
            return b;
        }

        /// <summary>
        /// The first hot area containing the point wins. A left click runs its action; a right
        /// click on a file opens a menu to pin or unpin it.
        /// </summary>
        private void StartDown(MouseEventArgs e)
        {
            Hot h = hot.Find(x => x.R.Contains(e.Location));
            if (h == null) return;
            if (e.Button == MouseButtons.Left && h.Do != null) h.Do();
            else if (e.Button == MouseButtons.Right && h.Path != null && StartPin != null)
            {
                // Правый щелчок по файлу — закрепить или открепить
                string p = h.Path;
                ContextMenuStrip m = new ContextMenuStrip { Renderer = new Win11.Renderer(), Font = App.F(9.5f), BackColor = App.Bar };
                m.Items.Add(new ToolStripMenuItem(StartPinned != null && StartPinned(p) ? Lng.T("Открепить") : Lng.T("Закрепить"), null,
                    delegate { StartPin(p); Invalidate(); }) { ForeColor = App.Text });
                m.Show(PointToScreen(e.Location));
            }
        }

        // ---- Мышь и клавиши ----
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus here lets arrow keys, Delete and form typing reach this control.
            Focus();
            // With no document, clicks only hit-test the start screen.
            if (doc == null) { StartDown(e); return; }
            int p = PageAt(e.Location);
            downAt = e.Location;
            // Remembered for the whole drag. Moves and the release use this page even when the
            // mouse crosses to another page.
            dragPage = p;
            if (p < 0)
            {
                // Мимо листов: тянуть — листать.
                if (e.Button == MouseButtons.Left) { drag = Drag.Pan; panX = OffX; panY = OffY; }
                return;
            }
            // downPt is fixed at the press, and curPt follows the mouse during a drag.
            downPt = curPt = ToPage(p, e.Location);
            // Right clicks never start a drag.
            if (e.Button == MouseButtons.Right) { RightDown(e, p); return; }
            if (e.Button != MouseButtons.Left) return;
            switch (mode)
            {
                case Tool.Edit: EditDown(e, p); break;
                case Tool.Region: regPage = -1; drag = Drag.Frame; break;
                case Tool.Erase: erasePts.Clear(); eraseRects.Clear(); drag = Drag.Erase; EraseTouch(downPt); break;
                case Tool.AddText: break;     // новый текст — по отпусканию
                default: TextDown(e, p); break;
            }
            Invalidate();
        }

        private void TextDown(MouseEventArgs e, int p)
        {
            // Form fields take clicks only in the Select tool. A click that misses every field
            // ends form input and goes on to text handling.
            if (mode == Tool.Select && FormDown(p, e.Clicks)) return;
            int k = -1;
            // A note under the click takes priority over text selection.
            try { k = doc.NoteAt(p, downPt); } catch { }
            if (k >= 0) { if (NoteClicked != null) NoteClicked(p, k); return; }
            PageText t = TextOf(p);
            // Whether the click is on text decides between selecting and panning in the Select
            // tool.
            bool on = t.Over(downPt);
            if (e.Clicks == 2 && on)
            {
                // Двойной щелчок — слово; маркером оно сразу помечается.
                int a, b; t.WordAt(t.CaretAt(downPt), out a, out b);
                // Both ends are on one page, so a later drag cannot extend a double-click word.
                selP0 = selP1 = p; selA = a; selB = b;
                if (mode == Tool.Highlight) Highlight();
                return;
            }
            // Выделение — нажатием на текст, маркер — откуда угодно; по пустому месту лист листают.
            if (mode == Tool.Select && !on) { selP0 = selP1 = -1; drag = Drag.Pan; panX = OffX; panY = OffY; return; }
            // A single press puts both ends at the caret. Dragging moves only selB and selP1.
            selP0 = selP1 = p; selA = selB = t.CaretAt(downPt);
            drag = Drag.Text;
        }

        private void EditDown(MouseEventArgs e, int p)
        {
            PObj o = ObjAt(p, downPt);
            // A double click only opens the object for editing and never starts a drag.
            if (e.Clicks == 2) { if (o != null && o.Type == 1 && ObjectEdit != null) ObjectEdit(p, o); return; }
            // Handles are checked before objects, so a corner over another object still resizes
            // the selection.
            int h = Array.FindIndex(Handles(), r => r.Contains(e.Location));
            if (h >= 0) { corner = h; drag = Drag.Size; return; }
            // With Ctrl or Shift the press only changes the selection set; dragging afterwards
            // starts nothing.
            bool add = (ModifierKeys & (Keys.Control | Keys.Shift)) != 0;
            // A press on empty space starts a band selection. Without modifiers it first clears
            // the selection.
            if (o == null) { if (!add) Select(-1, -1); drag = Drag.Band; return; }
            // Modifiers work only on the page that already holds the selection. On another page
            // the click falls through to a plain select.
            if (add && selPage == p)
            {
                // Ctrl или Shift — добавить к выделенным или убрать из них.
                if (!IsSel(p, o.Index)) Multi.Add(o.Index);
                else if (o.Index != selIdx) Multi.Remove(o.Index);
                else if (Multi.Count > 0) { selIdx = Multi[0]; Multi.RemoveAt(0); }
                else Select(-1, -1);
                return;
            }
            // Pressing an already selected object keeps the whole group, so the move drags all of
            // them.
            if (!IsSel(p, o.Index)) Select(p, o.Index);
            drag = Drag.Move;
        }

        /// <summary>
        /// Routes a right click: inside the region in the region tool, to the edit menu in the Edit
        /// tool, and otherwise to the text menu.
        /// </summary>
        private void RightDown(MouseEventArgs e, int p)
        {
            Point scr = PointToScreen(e.Location);
            // Only a click inside the current region on its own page opens the region menu.
            // Anywhere else the text menu opens.
            if (mode == Tool.Region && regPage == p && regRect.Contains(downPt))
            { if (RegionMenuRequested != null) RegionMenuRequested(scr, p, regRect); return; }
            if (mode == Tool.Edit)
            {
                PObj o = ObjAt(p, downPt);
                // Right-clicking an unselected object selects it, so the edit menu acts on it.
                if (o != null && !IsSel(p, o.Index)) Select(p, o.Index);
                if (EditMenuRequested != null) EditMenuRequested(scr);
                return;
            }
            if (TextMenu != null) TextMenu(scr, p, downPt);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The mouse position is kept for the stamp preview, which Layers draws under the
            // cursor.
            mouseAt = e.Location; over = true;
            if (doc == null)
            {
                Hot h = hot.Find(x => x.R.Contains(e.Location));
                Cursor = h != null ? Cursors.Hand : Cursors.Default;
                // Repaints only when the hovered rectangle changes, to avoid a repaint on every
                // move.
                if ((h != null ? h.R : Rectangle.Empty) != hotOver) { hotOver = h != null ? h.R : Rectangle.Empty; Invalidate(); }
                return;
            }
            int p = PageAt(e.Location);
            // The offset is the starting offset minus the mouse distance, so the content follows
            // the hand.
            if (drag == Drag.Pan) { hbar.Value = panX - (e.X - downAt.X); vbar.Value = panY - (e.Y - downAt.Y); return; }
            if (drag == Drag.None) { Hover(p, e.Location); return; }
            // The drag point is computed on the press page and clamped to it, even when the mouse
            // is over another page or a gap.
            curPt = Clamp(dragPage, ToPage(dragPage, e.Location));
            if (drag == Drag.Text)
            {
                // Over a gap the selection end keeps its page and the caret is computed against
                // that page.
                int q = p >= 0 ? p : selP1;
                // Text selection can extend across pages, because the end page follows whatever
                // page is under the mouse.
                selP1 = q; selB = TextOf(q).CaretAt(ToPage(q, e.Location));
            }
            else if (drag == Drag.Erase) EraseTouch(curPt);
            else if (drag == Drag.Form) doc.FormMouse(dragPage, curPt, 0, ModifierKeys);
            Invalidate();
        }

        private void Hover(int p, Point c)
        {
            Cursor cur = Cursors.Default;
            PObj h = null;
            if (p >= 0)
            {
                PointF pt = ToPage(p, c);
                if (mode == Tool.Edit)
                {
                    int k = Array.FindIndex(Handles(), r => r.Contains(c));
                    h = ObjAt(p, pt);
                    // Handles 0 and 2 lie on one diagonal and 1 and 3 on the other, so each pair
                    // gets the matching resize cursor. Over an object the cursor is a move cursor.
                    cur = k == 0 || k == 2 ? Cursors.SizeNWSE : k > 0 ? Cursors.SizeNESW : h != null ? Cursors.SizeAll : Cursors.Default;
                }
                else if (mode == Tool.Region || mode == Tool.Erase) cur = Cursors.Cross;
                else if (mode == Tool.AddText) cur = Stamping ? Cursors.Cross : Cursors.IBeam;
                else if (mode == Tool.Highlight || TextOf(p).Over(pt)) cur = Cursors.IBeam;
            }
            Cursor = cur;
            // Repaints only when the hovered object changes. hoverPage records which page the box
            // is drawn on.
            if (h != hover) { hover = h; hoverPage = p; Invalidate(); }
            // The stamp preview follows the mouse, so every move in the region tool repaints.
            if (mode == Tool.Region && StampPreview != null) Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Drag d = drag;
            // The matrix is taken before drag is reset, because DragT returns null once drag is
            // None.
            double[] t = DragT();
            drag = Drag.None;
            int p = dragPage;
            // Only left-button releases on a valid press page act. Every other release just ends
            // the drag.
            if (doc == null || e.Button != MouseButtons.Left || p < 0 || p >= cells.Length) { Invalidate(); return; }
            // Moves of 3 px or less (DPI-scaled) count as a click.
            bool moved = Math.Abs(e.X - downAt.X) > App.S(3) || Math.Abs(e.Y - downAt.Y) > App.S(3);
            switch (d)
            {
                case Drag.Text:
                    // A marker drag that selected text becomes marks. A plain click clears the
                    // selection and, with the marker, picks the mark at that point.
                    if (mode == Tool.Highlight && HasSelection) Highlight();
                    else if (!moved) { selP0 = selP1 = -1; if (mode == Tool.Highlight) SelectMark(p, downPt); }
                    break;
                case Drag.Erase:
                    // A click erases at its point. A stroke sends the touched points as a copy,
                    // since erasePts is reused.
                    if (!moved) { if (EraseRequested != null) EraseRequested(p, downPt); }
                    else if (erasePts.Count > 0 && EraseManyRequested != null) EraseManyRequested(p, new List<PointF>(erasePts));
                    eraseRects.Clear();
                    break;
                case Drag.Band:
                    // Рамкой с пустого места — все объекты, что в ней целиком.
                    RectangleF band = Norm(downPt, curPt);
                    // Only objects lying wholly inside the band are added. If the selection was on
                    // another page, the first hit becomes the new primary selection.
                    foreach (PObj o in ObjsOn(p))
                        if (band.Contains(o.Box) && !IsSel(p, o.Index))
                        {
                            if (selPage != p) Select(p, o.Index);
                            else Multi.Add(o.Index);
                        }
                    break;
                case Drag.Move:
                case Drag.Size:
                    // Clicks without movement send nothing, so selecting an object never produces
                    // a null or identity change.
                    if (moved && ObjectsMoved != null) ObjectsMoved(p, SelectedAll, t);
                    break;
                case Drag.Frame:
                    // The rectangle is built from the press point and the last drag point, so a
                    // click gives a zero-size rectangle.
                    RectangleF r = Norm(downPt, curPt);
                    // Щелчок даёт крошечную рамку — её берут штамп и подпись; сама рамка остаётся, только если не меньше 4 пт.
                    if (r.Width >= 4 && r.Height >= 4) { regPage = p; regRect = r; }
                    // Sent even for clicks, with the tiny rectangle, so a click can place a stamp
                    // or signature.
                    if (RegionSelected != null) RegionSelected(p, r);
                    break;
                case Drag.Form:
                    // Releases are sent to the form, where drag input such as text selection
                    // inside a field finishes.
                    doc.FormMouse(p, curPt, 2, ModifierKeys);
                    break;
                case Drag.None:
                    // The AddText tool starts no drag on press, so its click arrives here as None.
                    if (mode == Tool.AddText && TextRequested != null) TextRequested(p, downPt);
                    break;
            }
            Invalidate();
        }

        /// <summary>
        /// Clears hover state on every surface, so neither a hover box nor a stamp preview lingers.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            over = false; hover = null; hotOver = Rectangle.Empty;
            Invalidate();
        }

        /// <summary>
        /// One notch (Delta 120) scrolls 100 px (scaled). With Ctrl the zoom changes by a factor of
        /// 1.1 around the cursor, both limited by SetZoom.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (doc == null) return;
            // Ctrl — масштаб вокруг курсора, Shift — вбок.
            if ((ModifierKeys & Keys.Control) != 0) SetZoom(zoom * (e.Delta > 0 ? 1.1f : 1 / 1.1f), e.Location);
            else if ((ModifierKeys & Keys.Shift) != 0) hbar.Value = OffX - e.Delta * App.S(100) / 120;
            else Smooth(-e.Delta * App.S(100) / 120);
        }

        /// <summary>
        /// Arrow keys are otherwise treated as navigation keys and never reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            Keys c = k & Keys.KeyCode;
            return c == Keys.Up || c == Keys.Down || base.IsInputKey(k);
        }

        /// <summary>
        /// Runs before OnKeyDown and OnKeyPress, so active form input takes editing keys before
        /// scrolling does.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) != 0;
            if (formActive && doc != null)
            {
                // Ввод в поле формы: клавиши правки — полю; буквы придут через OnKeyPress.
                if (k == Keys.Escape) { FormEnd(); return true; }
                // Ctrl+A selects within the field, not the page text.
                if (ctrl && k == Keys.A) doc.FormSelectAll();
                else if (ctrl && (k == Keys.C || k == Keys.X))
                {
                    string s = doc.FormSelected();
                    // Cut copies and then deletes by sending Delete to the field. An empty field
                    // selection copies nothing.
                    if (s.Length > 0) { Clipboard.SetText(s); if (k == Keys.X) doc.FormKey((int)Keys.Delete, Keys.None); }
                }
                else if (ctrl && k == Keys.V) { if (Clipboard.ContainsText()) doc.FormPaste(Clipboard.GetText()); }
                else if (ctrl && k == Keys.Z) doc.FormUndo();
                else if (k == Keys.Tab || k == Keys.Delete || k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || k == Keys.Home || k == Keys.End)
                    doc.FormKey((int)k, keyData & Keys.Modifiers);
                else return base.ProcessCmdKey(ref msg, keyData);
                // Every key handled for the form repaints and is consumed. Keys not listed go to
                // normal processing.
                Invalidate();
                return true;
            }
            if (k == Keys.Delete && selMarkPage >= 0)
            {
                // Delete по выбранной пометке — стереть её.
                int p = selMarkPage;
                // The mark selection is cleared before the request, so nothing stays selected
                // after it is erased.
                selMarkPage = -1;
                Invalidate();
                if (EraseRequested != null) EraseRequested(p, selMarkPt);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Буквы, Backspace и Enter — в поле формы.
            if (formActive && doc != null && (e.KeyChar >= ' ' || e.KeyChar == '\b' || e.KeyChar == '\r'))
            {
                // Only printable characters, Backspace and Enter go to the field. Other control
                // characters are left alone.
                doc.FormChar(e.KeyChar, ModifierKeys);
                e.Handled = true;
                Invalidate();
            }
            base.OnKeyPress(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys already handled, and Ctrl or Alt combinations, do not scroll.
            if (doc == null || e.Handled || e.Control || e.Alt) return;
            switch (e.KeyCode)
            {
                case Keys.Down: Smooth(App.S(60)); break;
                case Keys.Up: Smooth(-App.S(60)); break;
                // Page keys scroll 90% of the view height, keeping a strip of the previous view on
                // screen.
                case Keys.PageDown: Smooth(VH * 9 / 10); break;
                case Keys.PageUp: Smooth(-VH * 9 / 10); break;
                case Keys.Home: GoTo(0); break;
                case Keys.End: GoTo(doc.Count - 1); break;
            }
        }
    }
}
