/*
 * Builds and runs a modal dialog that collects options for saving pages to Word, and declares
 * native GDI and PDFium entry points. The constructor lays out the controls top to bottom by hand,
 * using one running row coordinate that also sets the final client height. Saved choices are read
 * back from Cfg to set the initial controls. The OK handler checks the page choice first, then
 * fills Pages, Options and OcrFirst, writes the choices back to Cfg, and closes the form. The
 * caller reads these public fields after the dialog returns OK. The static classes only declare
 * native calls; handle ownership follows PDFium's rules for each call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>Options dialog for saving pages to Word.</summary>
    internal class WordForm : Form
    {
        /// <summary>
        /// Null means all pages. Choosing the current page gives a one-item list holding the
        /// zero-based current index. A range gives whatever PageRanges.Parse returned. It is set
        /// only when OK is pressed.
        /// </summary>
        public List<int> Pages;
        /// <summary>
        /// Stays null unless OK passes validation, so a cancelled dialog leaves it null.
        /// </summary>
        public WordOptions Options;
        /// <summary>
        /// True only when the dialog was built with scans &gt; 0 and the OCR box was left checked.
        /// </summary>
        public bool OcrFirst;

        /// <summary>
        /// All three are added straight to the form, so WinForms treats them as one mutually
        /// exclusive group.
        /// </summary>
        private readonly RadioButton all = new RadioButton(), cur = new RadioButton(), range = new RadioButton();
        private readonly TextBox box = new TextBox();
        private readonly ComboBox layout = new ComboBox();
        private readonly CheckBox tables = new CheckBox(), images = new CheckBox(), breaks = new CheckBox(), ocr = new CheckBox();

        /// <summary>
        /// count is the total number of pages and current is a zero-based index, shown as current +
        /// 1. scans is the number of pages that have no text; the OCR option appears only when it
        /// is above zero.
        /// </summary>
        public WordForm(int count, int current, int scans)
        {
            Text = Lng.T("Сохранить в Word — ") + "Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            // row is the top of the next control. Each section adds its own height, and the final
            // value sizes the window.
            int pad = App.S(16), w = App.S(500);
            int row = App.S(14);

            Controls.Add(new Label { Text = Lng.T("Страницы:"), Font = App.F(9.5f, FontStyle.Bold), Bounds = new Rectangle(pad, row, w - 2 * pad, App.S(22)) });
            row += App.S(26);
            all.Text = Lng.T("Все (") + count + ")";
            all.Checked = true;
            cur.Text = Lng.T("Текущая (") + (current + 1) + ")";
            range.Text = Lng.T("Страницы:");
            all.Bounds = new Rectangle(pad, row, App.S(130), App.S(24));
            cur.Bounds = new Rectangle(pad + App.S(136), row, App.S(150), App.S(24));
            foreach (RadioButton b in new[] { all, cur }) { b.ForeColor = App.Text; Controls.Add(b); }
            row += App.S(30);
            range.ForeColor = App.Text;
            range.Bounds = new Rectangle(pad, row, App.S(100), App.S(24));
            Controls.Add(range);
            box.Bounds = new Rectangle(pad + App.S(104), row - App.S(1), w - 2 * pad - App.S(104), App.S(26));
            box.BackColor = App.Input;
            box.ForeColor = App.Text;
            // The range box starts out covering every page; for example, count 12 gives "1-12".
            box.Text = "1-" + count;
            // The handler is attached after the default text is set. If it were attached first,
            // filling in "1-count" would switch the choice from All to the range.
            box.TextChanged += delegate { range.Checked = true; };
            Controls.Add(box);

            row += App.S(38);
            Controls.Add(new Label { Text = Lng.T("Раскладка:"), Font = App.F(9.5f, FontStyle.Bold), Bounds = new Rectangle(pad, row, w - 2 * pad, App.S(22)) });
            row += App.S(26);
            layout.DropDownStyle = ComboBoxStyle.DropDownList;
            layout.Bounds = new Rectangle(pad, row, w - 2 * pad, App.S(26));
            layout.BackColor = App.Input;
            layout.ForeColor = App.Text;
            layout.Items.AddRange(new object[]
            {
                Lng.T("Сама решит по листу (рекомендуется)"),
                Lng.T("Текстом — абзацы перетекают (договоры, письма)"),
                Lng.T("Как на листе — каждый блок на своём месте (бланки, анкеты)"),
            });
            int lay;
            // TryParse leaves lay at 0 when the stored value is not a number.
            int.TryParse(Cfg.Get("WordРаскладка", "0"), out lay);
            // The value is clamped to the three items, so stored "7" selects index 2 and "-1"
            // selects index 0.
            layout.SelectedIndex = Math.Max(0, Math.Min(2, lay));
            Controls.Add(layout);

            row += App.S(36);
            tables.Text = Lng.T("Таблицы — таблицами Word");
            // Only the exact string "1" checks the box. A missing key falls back to "1", so it is
            // checked by default.
            tables.Checked = Cfg.Get("WordТаблицы", "1") == "1";
            images.Text = Lng.T("Картинки, печати, подписи — на своих местах");
            images.Checked = Cfg.Get("WordКартинки", "1") == "1";
            breaks.Text = Lng.T("Каждая страница PDF — с новой страницы");
            breaks.Checked = Cfg.Get("WordРазрывы", "1") == "1";
            // Each checkbox gets its own row, 28 units below the one before.
            foreach (CheckBox c in new[] { tables, images, breaks })
            {
                c.ForeColor = App.Text;
                c.Bounds = new Rectangle(pad, row, w - 2 * pad, App.S(24));
                Controls.Add(c);
                row += App.S(28);
            }
            // Without scanned pages the OCR box is never added, and OcrFirst is forced to false at
            // OK time.
            if (scans > 0)
            {
                row += App.S(4);
                ocr.Text = Lng.T("Сначала распознать сканы (") + scans + " " + ThumbList.Plural(scans, Lng.T("страница"), Lng.T("страницы"), Lng.T("страниц")) + Lng.T(" без текста)");
                ocr.Checked = true;
                ocr.ForeColor = App.Text;
                ocr.Bounds = new Rectangle(pad, row, w - 2 * pad, App.S(24));
                Controls.Add(ocr);
                row += App.S(26);
                Controls.Add(new Label { Text = Lng.T("Без распознавания скан попадёт в Word картинкой листа."), ForeColor = App.TextDim,
                    Bounds = new Rectangle(pad + App.S(18), row, w - 2 * pad, App.S(20)) });
                row += App.S(24);
            }

            row += App.S(8);
            // OK has no DialogResult of its own, so the form stays open until the Click handler
            // sets one. This lets a bad page range keep the dialog up.
            var ok = new Button { Text = Lng.T("Сохранить…"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(w - pad - App.S(250), row, App.S(120), App.S(32)) };
            // Cancel closes through its DialogResult without running any handler, so Pages,
            // Options and OcrFirst keep their defaults.
            var cancel = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(w - pad - App.S(124), row, App.S(124), App.S(32)) };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter triggers OK and Esc triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            // The height is the last row plus room for the buttons and the bottom margin.
            ClientSize = new Size(w, row + App.S(46));

            ok.Click += delegate
            {
                if (all.Checked) Pages = null;
                else if (cur.Checked) Pages = new List<int> { current };
                else
                {
                    // The parsed list is checked against count by PageRanges.Parse. A null or
                    // empty result is treated as a typing error.
                    Pages = PageRanges.Parse(box.Text, count);
                    if (Pages == null || Pages.Count == 0)
                    {
                        MessageBox.Show(this, Lng.T("Не понял номера страниц. Пример: 1-3, 5, 8-"), "Construct PDF");
                        // Returning without setting DialogResult keeps the dialog open so the user
                        // can correct the range.
                        return;
                    }
                }
                // Options.Pages holds the same list instance as the public Pages field.
                Options = new WordOptions
                {
                    Tables = tables.Checked,
                    Images = images.Checked,
                    PageBreaks = breaks.Checked,
                    Layout = layout.SelectedIndex,
                    Pages = Pages,
                };
                OcrFirst = scans > 0 && ocr.Checked;
                // Choices are saved only after validation passes, so a rejected range does not
                // change the stored settings.
                Cfg.Set("WordРаскладка", layout.SelectedIndex.ToString());
                Cfg.Set("WordТаблицы", tables.Checked ? "1" : "0");
                Cfg.Set("WordКартинки", images.Checked ? "1" : "0");
                Cfg.Set("WordРазрывы", breaks.Checked ? "1" : "0");
                // Setting DialogResult on a modal form closes it and returns OK to ShowDialog.
                DialogResult = DialogResult.OK;
            };
        }
    }

    /// <summary>GDI calls.</summary>
    static class Gdi
    {
        /// <summary>
        /// A DC from CreateCompatibleDC is released with DeleteDC. SelectObject returns the object
        /// it replaced, which should be selected back before the DC is deleted.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        /// <summary>
        /// rop is a GDI raster operation code such as SRCCOPY. The source and destination
        /// rectangles have the same size.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
        [DllImport("gdi32.dll")] public static extern int GetDeviceCaps(IntPtr hdc, int index);
        /// <summary>
        /// SaveDC returns a state number that RestoreDC takes. Saving before IntersectClipRect lets
        /// the narrowed clip be undone.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern int SaveDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern bool RestoreDC(IntPtr hdc, int saved);
        [DllImport("gdi32.dll")] public static extern int IntersectClipRect(IntPtr hdc, int left, int top, int right, int bottom);
        /// <summary>
        /// These are standard GetDeviceCaps indices: screen width and height in pixels, and logical
        /// pixels per inch on each axis.
        /// </summary>
        public const int HORZRES = 8, VERTRES = 10, LOGPIXELSX = 88, LOGPIXELSY = 90;
    }

    /// <summary>PDFium layer: text, page objects, images, annotations and signatures.</summary>
    static class Pf
    {
        /// <summary>
        /// Every DllImport in this class resolves against this library name. The loader adds the
        /// platform's file extension.
        /// </summary>
        const string L = "pdfium";

        // Page object types (fpdf_edit.h).
        public const int PAGEOBJ_TEXT = 1, PAGEOBJ_PATH = 2, PAGEOBJ_IMAGE = 3, PAGEOBJ_FORM = 5;
        // Annotation subtypes (fpdf_annot.h).
        public const int FPDF_ANNOT_TEXT = 1, FPDF_ANNOT_HIGHLIGHT = 9, FPDF_ANNOT_UNDERLINE = 10,
            FPDF_ANNOT_SQUIGGLY = 11, FPDF_ANNOT_STRIKEOUT = 12;
        /// <summary>
        /// Pixel format code passed to FPDFBitmap_CreateEx: four bytes per pixel, blue first.
        /// </summary>
        public const int FPDFBitmap_BGRA = 4;
        /// <summary>
        /// Font type passed to FPDFText_LoadFont for TrueType data.
        /// </summary>
        public const int FPDF_FONT_TRUETYPE = 2;

        // ----- Text ---------------------------------------------------------

        [DllImport(L)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        /// <summary>
        /// Frees a text page from FPDFText_LoadPage. It must be closed before its page is closed.
        /// </summary>
        [DllImport(L)] public static extern void FPDFText_ClosePage(IntPtr tp);
        [DllImport(L)] public static extern int FPDFText_CountChars(IntPtr tp);
        /// <summary>
        /// Returns the Unicode value of the character at index i, counting from 0 to
        /// FPDFText_CountChars − 1.
        /// </summary>
        [DllImport(L)] public static extern uint FPDFText_GetUnicode(IntPtr tp, int i);
        /// <summary>
        /// Fills a RectF in page coordinates, with Y pointing up.
        /// </summary>
        [DllImport(L)] public static extern int FPDFText_GetLooseCharBox(IntPtr tp, int i, out RectF r);
        /// <summary>
        /// Nonzero for characters PDFium added itself, such as spaces or line breaks that are not
        /// in the content stream.
        /// </summary>
        [DllImport(L)] public static extern int FPDFText_IsGenerated(IntPtr tp, int i);
        /// <summary>Device point → page point, in the SAME coordinate system as FPDFText/FPDFPageObj_GetBounds: origin at the page's left bottom, Y up. No flip.</summary>
        [DllImport(L)] public static extern int FPDF_DeviceToPage(IntPtr page, int sx, int sy, int w, int h, int rot, int dx, int dy, out double px, out double py);

        // ----- Page objects -------------------------------------------------

        public const int ObjText = 1, ObjPath = 2, ObjImage = 3, ObjForm = 5;

        /// <summary>
        /// Objects are indexed from 0 to the count minus 1, in the order they are painted.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(L)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int i);
        [DllImport(L)] public static extern int FPDFPageObj_GetType(IntPtr o);
        /// <summary>
        /// The bounds come out in page space, in the order left, bottom, right, top.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPageObj_GetBounds(IntPtr o, out float l, out float b, out float r, out float t);
        /// <summary>
        /// Multiplies the object's current matrix by the affine matrix (a, b, c, d, e, f) rather
        /// than replacing it.
        /// </summary>
        [DllImport(L)] public static extern void FPDFPageObj_Transform(IntPtr o, double a, double b, double c, double d, double e, double f);

        /// <summary>
        /// Sequential layout keeps the six floats in the a–f order PDFium expects for matrix out
        /// and ref parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Mx { public float A, B, C, D, E, F; }

        [DllImport(L)] public static extern int FPDFPageObj_GetMatrix(IntPtr o, out Mx m);
        [DllImport(L)] public static extern int FPDFPageObj_SetMatrix(IntPtr o, ref Mx m);
        /// <summary>
        /// Once removed, the object is no longer owned by the page. It must be inserted again or
        /// freed with FPDFPageObj_Destroy.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr o);
        [DllImport(L)] public static extern int FPDFPage_InsertObjectAtIndex(IntPtr page, IntPtr o, nuint index);
        [DllImport(L)] public static extern void FPDFPage_InsertObject(IntPtr page, IntPtr o);
        [DllImport(L)] public static extern void FPDFPageObj_Destroy(IntPtr o);
        [DllImport(L)] public static extern int FPDFPageObj_HasTransparency(IntPtr o);
        /// <summary>Rebuilds the content stream from the objects. Call it before Save — PDFium holds the edits in memory until then.</summary>
        [DllImport(L)] public static extern int FPDFPage_GenerateContent(IntPtr page);

        /// <summary>
        /// Each channel, including alpha, ranges from 0 to 255.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPageObj_GetFillColor(IntPtr o, out uint r, out uint g, out uint b, out uint a);
        [DllImport(L)] public static extern int FPDFPageObj_SetFillColor(IntPtr o, uint r, uint g, uint b, uint a);

        /// <summary>
        /// x and y give the lower-left corner in page units. The new path has no fill or stroke
        /// until FPDFPath_SetDrawMode sets one.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
        /// <summary>fillType: 0 none, 1 ALTERNATE, 2 WINDING.</summary>
        [DllImport(L)] public static extern int FPDFPath_SetDrawMode(IntPtr o, int fill, int stroke);

        // ----- Images -------------------------------------------------------

        [DllImport(L)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);

        /// <summary>
        /// The bitmap returned belongs to the caller and must be freed with FPDFBitmap_Destroy. The
        /// same applies to the rendered variant.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr o);

        [DllImport(L)] public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr o);
        [DllImport(L)] public static extern int FPDFImageObj_GetImagePixelSize(IntPtr o, out uint w, out uint h);
        /// <summary>
        /// Returns the length of the raw stream. Callers can pass null and 0 to learn the size,
        /// then call again with a buffer that large.
        /// </summary>
        [DllImport(L)] public static extern uint FPDFImageObj_GetImageDataRaw(IntPtr o, byte[] buf, uint len);

        /// <summary>Which filters stand between the stream and the pixels — the last one is what stayed encoded. A scan that ends in DCTDecode is already a JPEG: repacking it re-encodes it for nothing.</summary>
        [DllImport(L)] public static extern int FPDFImageObj_GetImageFilterCount(IntPtr o);
        /// <summary>
        /// Filter i is written as a null-terminated byte string, using the same size-then-fill
        /// pattern.
        /// </summary>
        [DllImport(L)] public static extern uint FPDFImageObj_GetImageFilter(IntPtr o, int i, byte[] buf, uint len);

        /// <summary>
        /// The field order and types must match PDFium's image metadata struct exactly, or the
        /// marshalled values shift.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ImgMeta
        {
            public uint Width, Height;
            public float HDpi, VDpi;
            public uint Bpp;
            public int ColorSpace;
            public int MarkedContentId;
        }

        /// <summary>Header-only — no decode. Does not include SMask; PDFium handles that separately.</summary>
        [DllImport(L)] public static extern int FPDFImageObj_GetImageMetadata(IntPtr o, IntPtr page, out ImgMeta m);

        /// <summary>
        /// count is the number of entries in pages, the pages PDFium should refresh after the image
        /// changes.
        /// </summary>
        [DllImport(L)] public static extern int FPDFImageObj_SetBitmap(IntPtr[] pages, int count, IntPtr o, IntPtr bmp);
        /// <summary>
        /// Takes its JPEG data through the Pdfium.FileAccess reader passed by reference.
        /// </summary>
        [DllImport(L)] public static extern int FPDFImageObj_LoadJpegFileInline(IntPtr[] pages, int count, IntPtr o, ref Pdfium.FileAccess fa);
        [DllImport(L)] public static extern int FPDFImageObj_SetMatrix(IntPtr o, double a, double b, double c, double d, double e, double f);

        /// <summary>
        /// A nonzero alpha argument creates a bitmap with an alpha channel.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFBitmap_Create(int w, int h, int alpha);

        /// <summary>
        /// Passing IntPtr.Zero as scan0 lets PDFium allocate the pixels. Otherwise it wraps the
        /// caller's memory with the given stride.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr scan0, int stride);
        /// <summary>
        /// color is a 32-bit ARGB value.
        /// </summary>
        [DllImport(L)] public static extern int FPDFBitmap_FillRect(IntPtr bmp, int left, int top, int w, int h, uint color);
        [DllImport(L)] public static extern void FPDFBitmap_Destroy(IntPtr b);
        /// <summary>
        /// The buffer belongs to the bitmap and is valid until FPDFBitmap_Destroy. Each row is
        /// GetStride bytes long, which may exceed width × bytes per pixel.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr b);
        [DllImport(L)] public static extern int FPDFBitmap_GetWidth(IntPtr b);
        [DllImport(L)] public static extern int FPDFBitmap_GetHeight(IntPtr b);
        [DllImport(L)] public static extern int FPDFBitmap_GetStride(IntPtr b);

        [DllImport(L)] public static extern int FPDFBitmap_GetFormat(IntPtr b);

        /// <summary>
        /// rotate is the number of clockwise quarter turns, from 0 to 3. flags chooses rendering
        /// options such as drawing annotations.
        /// </summary>
        [DllImport(L)] public static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

        /// <summary>
        /// Writes UTF-16LE bytes and returns the byte length including the terminator, so a first
        /// call with a zero length gives the size to allocate.
        /// </summary>
        [DllImport(L)] public static extern uint FPDFTextObj_GetText(IntPtr o, IntPtr tp, byte[] buf, uint len);
        [DllImport(L)] public static extern int FPDFTextObj_GetFontSize(IntPtr o, out float size);
        [DllImport(L)] public static extern IntPtr FPDFTextObj_GetFont(IntPtr o);

        /// <summary>
        /// Marshalled as LPWStr so PDFium receives a null-terminated UTF-16 string.
        /// </summary>
        [DllImport(L)] public static extern int FPDFText_SetText(IntPtr o,
            [MarshalAs(UnmanagedType.LPWStr)] string text);
        /// <summary>
        /// Loads font data into doc. type is FPDF_FONT_TRUETYPE or another font type code, and a
        /// nonzero cid makes a CID font.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFText_LoadFont(IntPtr doc, byte[] data, uint size, int type, int cid);
        [DllImport(L)] public static extern void FPDFFont_Close(IntPtr font);
        [DllImport(L)] public static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr doc, IntPtr font, float size);

        /// <summary>
        /// Returns the length needed for the name, so the size-then-fill pattern applies.
        /// </summary>
        [DllImport(L)] public static extern nuint FPDFFont_GetBaseFontName(IntPtr font, byte[] buf, nuint len);
        [DllImport(L)] public static extern int FPDFFont_GetIsEmbedded(IntPtr font);
        [DllImport(L)] public static extern int FPDFFont_GetWeight(IntPtr font);

        // ----- Annotations --------------------------------------------------

        [DllImport(L)] public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        /// <summary>
        /// Each handle from FPDFPage_CreateAnnot or FPDFPage_GetAnnot must be released with
        /// FPDFPage_CloseAnnot.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(L)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int i);
        [DllImport(L)] public static extern void FPDFPage_CloseAnnot(IntPtr a);
        /// <summary>
        /// Removes by index, so deleting in a loop should go from the highest index down to keep
        /// the remaining indices valid.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_RemoveAnnot(IntPtr page, int i);

        [DllImport(L)] public static extern int FPDFAnnot_GetSubtype(IntPtr a);
        /// <summary>
        /// type 0 sets the stroke color and 1 sets the interior color; each channel ranges from 0
        /// to 255.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_SetColor(IntPtr a, int type, uint r, uint g, uint b, uint al);

        /// <summary>
        /// Four corner points in page coordinates, in the order PDFium's quad struct uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Quad { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }

        /// <summary>
        /// Markup annotations such as highlight or strikeout each cover one quad per text run.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr a, ref Quad q);
        [DllImport(L)] public static extern nuint FPDFAnnot_CountAttachmentPoints(IntPtr a);
        [DllImport(L)] public static extern int FPDFAnnot_GetAttachmentPoints(IntPtr a, nuint i, out Quad q);

        [DllImport(L)] public static extern int FPDFAnnot_SetRect(IntPtr a, ref RectF r);
        [DllImport(L)] public static extern int FPDFAnnot_GetRect(IntPtr a, out RectF r);

        /// <summary>
        /// The key is a plain ASCII name, passed as LPStr. The value is UTF-16, passed as LPWStr.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_SetStringValue(IntPtr a,
            [MarshalAs(UnmanagedType.LPStr)] string key,
            [MarshalAs(UnmanagedType.LPWStr)] string v);

        // ----- Signatures ---------------------------------------------------

        [DllImport(L)] public static extern int FPDF_GetSignatureCount(IntPtr doc);
        /// <summary>
        /// Signatures are indexed from 0 up to FPDF_GetSignatureCount − 1.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDF_GetSignatureObject(IntPtr doc, int i);
        [DllImport(L)] public static extern uint FPDFSignatureObj_GetContents(IntPtr s, byte[] buf, uint len);
        /// <summary>
        /// len and the return value count ints, not bytes. The range is a list of offset and length
        /// pairs.
        /// </summary>
        [DllImport(L)] public static extern uint FPDFSignatureObj_GetByteRange(IntPtr s, int[] buf, uint len);
        [DllImport(L)] public static extern uint FPDFSignatureObj_GetSubFilter(IntPtr s, byte[] buf, uint len);
        [DllImport(L)] public static extern uint FPDFSignatureObj_GetTime(IntPtr s, byte[] buf, uint len);
        [DllImport(L)] public static extern uint FPDFSignatureObj_GetReason(IntPtr s, byte[] buf, uint len);

        // ----- Input document ------------------------------------------------

        [DllImport(L)] public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint size, string password);
        /// <summary>
        /// Closes a document from FPDF_LoadMemDocument64. The memory passed to that call must stay
        /// valid until then.
        /// </summary>
        [DllImport(L)] public static extern void FPDF_CloseDocument(IntPtr doc);

        /// <summary>
        /// The field order is Left, Top, Right, Bottom, not the order FPDFPageObj_GetBounds uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RectF { public float Left, Top, Right, Bottom; }
    }

    /// <summary>XObject import and form objects.</summary>
    static class PfXObject
    {
        const string L = "pdfium";

        /// <summary>
        /// Copies page srcPage (zero-based) of src into dest as an XObject. Form objects can be
        /// made from it, and then it is closed with FPDF_CloseXObject.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDF_NewXObjectFromPage(IntPtr dest, IntPtr src, int srcPage);
        [DllImport(L)] public static extern void FPDF_CloseXObject(IntPtr xobj);
        [DllImport(L)] public static extern IntPtr FPDF_NewFormObjectFromXObject(IntPtr xobj);
    }

    static class PfAnnotAp
    {
        const string L = "pdfium";

        /// <summary>
        /// mode picks the normal, rollover or down appearance. A null value removes that
        /// appearance.
        /// </summary>
        [DllImport(L)] public static extern int FPDFAnnot_SetAP(IntPtr annot, int mode,
            [MarshalAs(UnmanagedType.LPWStr)] string value);
    }

    static class PfSecurity
    {
        const string L = "pdfium";

        /// <summary>-1 = no security.</summary>
        [DllImport(L)] public static extern int FPDF_GetSecurityHandlerRevision(IntPtr doc);
        /// <summary>
        /// Returns the permission bit flags stored in the document's security settings.
        /// </summary>
        [DllImport(L)] public static extern uint FPDF_GetDocPermissions(IntPtr doc);
    }

    static class PfObjects
    {
        const string L = "pdfium";

        /// <summary>
        /// Maps a character index on a text page to the text object that drew it.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFText_GetTextObject(IntPtr tp, int i);
        /// <summary>
        /// The character origin is given in page coordinates, with Y pointing up.
        /// </summary>
        [DllImport(L)] public static extern int FPDFText_GetCharOrigin(IntPtr tp, int i, out double x, out double y);

        /// <summary>
        /// scale multiplies the object's size, so 2 renders it at twice its page size.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFTextObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr o, float scale);
        [DllImport(L)] public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr o);

        [DllImport(L)] public static extern int FPDFBitmap_GetHeight(IntPtr b);

        [DllImport(L)] public static extern int FPDFAnnot_HasKey(IntPtr a,
            [MarshalAs(UnmanagedType.LPStr)] string key);
        /// <summary>
        /// The returned linked annotation handle also has to be closed with FPDFPage_CloseAnnot.
        /// </summary>
        [DllImport(L)] public static extern IntPtr FPDFAnnot_GetLinkedAnnot(IntPtr a,
            [MarshalAs(UnmanagedType.LPStr)] string key);

        [DllImport(L)] public static extern int FPDFAnnot_GetObjectCount(IntPtr a);
        [DllImport(L)] public static extern int FPDFAnnot_RemoveObject(IntPtr a, int i);

        [DllImport(L)] public static extern int FPDFImageObj_GetImagePixelSize(IntPtr o,
            out uint w, out uint h);

        [DllImport(L)] public static extern int FPDFFormObj_CountObjects(IntPtr form);
        [DllImport(L)] public static extern IntPtr FPDFFormObj_GetObject(IntPtr form, int index);
        /// <summary>
        /// Takes the object out of the form. After that the caller owns it.
        /// </summary>
        [DllImport(L)] public static extern int FPDFFormObj_RemoveObject(IntPtr form, IntPtr obj);
    }

    static class PfCropBox
    {
        /// <summary>
        /// The crop box is given in page units, in the order left, bottom, right, top.
        /// </summary>
        [DllImport("pdfium")] public static extern void FPDFPage_SetCropBox(IntPtr page, float l, float b, float r, float t);
    }
}
