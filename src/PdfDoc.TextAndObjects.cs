/*
 * Edits and reads PDF page content through PDFium, with most work done while holding the shared
 * Pdfium.Sync lock. OCR lines are replaced or moved by rendering the line's area, finding its ink
 * band, erasing or lifting that ink, and then rewriting or transforming the line's page objects.
 * Page numbers and overlay text are inserted as new text objects while noAppend is set, so all
 * pages are written in place. Map and GetText cache per-page geometry and text, and both caches
 * are cleared whenever Gen differs from the generation they were built for; Touch bumps Gen after
 * each edit. Objects lists a page's visible objects, and annotation helpers add, find or remove
 * highlight-type marks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PdfEditor {
  internal partial class PdfDoc : IDisposable {

    /// <summary>
    /// Returns the font name that SysFont reports, or null when the new text is blank. Background
    /// and ink colours are sampled from the line before anything is erased, because erasing changes
    /// that area of the page.
    /// </summary>
    public string ReplaceOcrLine(int i, PObj line, string text, string family) {
      // фон и цвет текста — по образцу растра строки 150 dpi
      Color bg, fg;
      using (var smp = RenderRegion(i, RectangleF.Inflate(line.Box, 1.5f, 1.5f), 150)) Sample(smp, out bg, out fg);
      var box = InkBox(i, line.Box, bg);
      // Stays 0 if the render throws, and then the leftover-ink check after erasing is skipped.
      int ink = 0;            // чернила в полосе строки до стирания
      try { using (var b = RenderRegion(i, box, 150)) ink = InkCount(b, bg); } catch { }
      float lineH = box.Height;
      // This is only a starting size for lineH; for example, a 12-unit band gives 13.6. It is
      // refined below once the font is known.
      float size = Math.Max(4f, lineH / 0.88f);
      string used = null;
      var area = RectangleF.Inflate(box, 1.5f, Math.Max(1.5f, box.Height * 0.08f));
      var protect = TextBoxes(i, area, new List<RectangleF> { line.Box, box });
      // The value passed to WithRuleMin is at least 18 and otherwise three band heights. The boxes
      // from TextBoxes go to EraseInk as the regions to protect.
      bool erased = WithRuleMin(Math.Max(18f, box.Height * 3f), () => EraseInk(i, area, false, protect));
      if (erased && ink > 0) {              // проверка: осталось ли больше четверти чернил
        // If more than a quarter of the earlier ink is still there (for example 300 pixels
        // remaining out of 1000), erasing counts as failed, and a filled rectangle covers the band
        // instead.
        try { using (var b = RenderRegion(i, box, 150)) if (InkCount(b, bg) > ink / 4) erased = false; }
        catch { erased = false; }
      }
      float pageW = Pages[i].Width;
      WithPage(i, (p, m) => {
        // объекты строки убираются с конца, чтобы индексы не сдвигались
        var del = new List<int>(line.Parts);
        del.Sort(); del.Reverse();
        // An object is destroyed only after the page has released it; if removal fails, it stays
        // owned by the page.
        foreach (int idx in del) { var o = ObjAt(p, idx); if (Pf.FPDFPage_RemoveObject(p, o) != 0) Pf.FPDFPageObj_Destroy(o); }
        if (!erased) {
          var ub = m.UserBox(RectangleF.Inflate(box, 1, 1));
          var bgObj = Pf.FPDFPageObj_CreateNewRect((float)ub[0], (float)ub[1], (float)(ub[2] - ub[0]), (float)(ub[3] - ub[1]));
          Pf.FPDFPageObj_SetFillColor(bgObj, bg.R, bg.G, bg.B, 255);
          // Fill mode 1 (alternate) with no stroke, so the rectangle paints only the sampled
          // background colour.
          Pf.FPDFPath_SetDrawMode(bgObj, 1, 0);
          Pf.FPDFPage_InsertObject(p, bgObj);
        }
        if (text.Trim().Length == 0) return 0;
        var fontH = SysFont(family, false, false, out used);
        {
          // размер по ширине исходной строки в новом шрифте
          var ft = Pf.FPDFPageObj_CreateTextObj(doc, fontH, 10);
          if (ft != IntPtr.Zero) {
            Pf.FPDFText_SetText(ft, line.Text);
            float l, b2, r, t;
            if (Pf.FPDFPageObj_GetBounds(ft, out l, out b2, out r, out t) != 0 && r - l > 0.1f)
              size = Math.Max(4f, Math.Min(10f * line.Box.Width / (r - l), lineH / 0.75f));
            Pf.FPDFPageObj_Destroy(ft);
          }
          // новый текст не шире места до правого края страницы
          var ft2 = Pf.FPDFPageObj_CreateTextObj(doc, fontH, size);
          if (ft2 != IntPtr.Zero) {
            Pf.FPDFText_SetText(ft2, text);
            float l, b2, r, t;
            // Space is the larger of the line's own width and the distance to 18 units short of
            // the page's right edge. Text wider than that shrinks proportionally, but never below
            // 4.
            float space = Math.Max(line.Box.Width, pageW - line.Box.X - 18f);
            if (Pf.FPDFPageObj_GetBounds(ft2, out l, out b2, out r, out t) != 0 && r - l > space)
              size = Math.Max(4f, size * space / (r - l));
            Pf.FPDFPageObj_Destroy(ft2);
          }
        }
        var obj = Pf.FPDFPageObj_CreateTextObj(doc, fontH, size);
        if (obj == IntPtr.Zero) throw new Exception(Lng.T("не удалось создать текст"));
        Pf.FPDFText_SetText(obj, text);
        Pf.FPDFPageObj_SetFillColor(obj, fg.R, fg.G, fg.B, 255);
        var vb = m.ToUser(box.X, box.Bottom - size * 0.2);   // базовая линия у низа полосы
        // Device y grows downward, so V is negated to make the text's y axis point up on the
        // display while it follows the page's rotation.
        Pf.FPDFPageObj_Transform(obj, m.Ux, m.Uy, -m.Vx, -m.Vy, vb.X, vb.Y);
        Pf.FPDFPage_InsertObject(p, obj);
        return 0;
      });
      return used;
    }

    /// <summary>
    /// Compares channel sums against the background. On white (765), a grey of 190,190,190 sums to
    /// 570; the difference of 195 is over 180, so the pixel counts as ink.
    /// </summary>
    static bool Inky(Color c, Color bg) => bg.R + bg.G + bg.B - c.R - c.G - c.B > 180;
    /// <summary>
    /// Counts every inky pixel by GetPixel, so the cost grows with the bitmap's area.
    /// </summary>
    static int InkCount(Bitmap b, Color bg) {
      int k = 0;
      for (int yy = 0; yy < b.Height; yy++)
        for (int x = 0; x < b.Width; x++) if (Inky(b.GetPixel(x, yy), bg)) k++;
      return k;
    }
    // чернильная полоса OCR-строки по растру: от рамки строки вверх и вниз
    // расширяется по рядам с чернилами, пока пропуск не превысит допуск;
    // ширина остаётся шириной строки
    public RectangleF InkBox(int i, RectangleF box, Color bg) {
      try {
        // Extends the search by 45% of the line height both above and below the line box.
        float rel = box.Height * 0.45f;
        var cl = RectangleF.FromLTRB(box.Left, box.Top - rel, box.Right, box.Bottom + rel);
        using (var b = RenderRegion(i, cl, 150)) {
          int h = b.Height;
          float sc = cl.Height / h;
          var rows = new bool[h];
          // A row counts as inked only if at least max(2, width/150) of its pixels are ink. This
          // keeps isolated specks from stretching the band.
          int minRun = Math.Max(2, b.Width / 150);
          for (int yy = 0; yy < h; yy++) {
            int cnt = 0;
            for (int x = 0; x < b.Width; x++) if (Inky(b.GetPixel(x, yy), bg)) cnt++;
            rows[yy] = cnt >= minRun;
          }
          // a0 and b0 are the rows where the original box starts and ends. Example: a box 10 high
          // with rel 4.5 and a 40-row render gives sc=0.475, a0=9, b0=30 and tol=3.
          int a0 = (int)(rel / sc), b0 = Math.Min(h - 1, (int)((rel + box.Height) / sc));
          int tol = Math.Max(1, (int)(box.Height * 0.15f / sc));
          int top = a0, bot = b0, gap = 0;
          // Rows between a0 and b0 are not examined, so the band can only grow. Each blank row
          // adds to gap, and more than tol blank rows in a row stops the growth.
          for (int yy = a0 - 1; yy >= 0; yy--) {
            if (rows[yy]) { top = yy; gap = 0; }
            else if (++gap > tol) break;
          }
          gap = 0;
          for (int yy = b0 + 1; yy < h; yy++) {
            if (rows[yy]) { bot = yy; gap = 0; }
            else if (++gap > tol) break;
          }
          // Half a unit of padding on each side. Combining with min and max keeps the result from
          // ever being smaller than the box.
          float t0 = cl.Top + top * sc - 0.5f, b1 = cl.Top + (bot + 1) * sc + 0.5f;
          return RectangleF.FromLTRB(box.Left, Math.Min(box.Top, t0), box.Right, Math.Max(box.Bottom, b1));
        }
      } catch { return box; }
    }

    // перенос OCR-строки: её объекты сдвигаются преобразованием, чернила
    // подложки поднимаются в отдельный объект и сдвигаются так же
    public int MoveOcrLine(int i, PObj line, double[] t) {
      WithPage(i, (p, m) => {
        // The line's page objects get t after it passes through m.Conjugate, while the lifted ink
        // object below gets t itself through TransformObj.
        var dt = m.Conjugate(t);
        foreach (int k in line.Parts) { var o = ObjAt(p, k); Pf.FPDFPageObj_Transform(o, dt[0], dt[1], dt[2], dt[3], dt[4], dt[5]); }
        return 0;
      });
      Color bg, fg;
      // Moving the objects first means the later renders of line.Box show them at their new place
      // instead.
      using (var smp = RenderRegion(i, RectangleF.Inflate(line.Box, 1.5f, 1.5f), 150)) Sample(smp, out bg, out fg);
      var box = InkBox(i, line.Box, bg);
      var area = RectangleF.Inflate(box, 1.5f, 1.5f);
      int idx = WithRuleMin(Math.Max(18f, box.Height * 3f),
        () => LiftInk(i, area, false, TextBoxes(i, area, new List<RectangleF> { line.Box, box })));
      TransformObj(i, idx, t);
      // Returns the index that LiftInk gave for the lifted ink object.
      return idx;
    }

    public int SecurityRevision { get { lock (Pdfium.Sync) return PfSecurity.FPDF_GetSecurityHandlerRevision(doc); } }
    public uint Permissions { get { lock (Pdfium.Sync) return PfSecurity.FPDF_GetDocPermissions(doc); } }

    /// <summary>
    /// Measures the size by building the extracted bytes, so it costs as much as a full extraction.
    /// </summary>
    public long PagesSize(int[] pages) => ExtractBytes(pages).Length;

    // номера страниц; pos: 0..2 сверху, 3..5 снизу,
    // 0/3 слева, 1/4 по центру, 2/5 справа
    public void AddPageNumbers(int[] pages, Func<int, string> text, int pos, float size, float margin) {
      lock (Pdfium.Sync) {
        string used;
        // The font is loaded once, inside the lock but before the edits; InPlace below keeps it
        // valid across pages.
        var font = SysFont("Times New Roman", false, false, out used);   // не меняется между страницами
        InPlace(() => {
          foreach (int i in pages) {
            var sz = Pages[i];
            WithPage(i, (p, m) => {
              var obj = Pf.FPDFPageObj_CreateTextObj(doc, font, size);
              if (obj == IntPtr.Zero) throw new Exception(Lng.T("не удалось создать текст номера"));
              Pf.FPDFText_SetText(obj, text(i));
              Pf.FPDFPageObj_SetFillColor(obj, 0, 0, 0, 255);
              float l, b2, r, t;
              // If the bounds can't be read, the width is taken as twice the size.
              float w = Pf.FPDFPageObj_GetBounds(obj, out l, out b2, out r, out t) != 0 ? r - l : size * 2;
              int col = pos % 3;
              // Example: on a page 600 wide with w=20, col 1 gives x=290, and col 2 with margin 36
              // gives x=544. Subtracting l below lines up the glyphs' left edge with x.
              double x = col == 1 ? (sz.Width - w) / 2 : col == 0 ? (double)margin : sz.Width - margin - w;
              // y is the baseline in display coordinates. Top positions sit margin plus 0.8 of the
              // size below the top edge, and bottom positions sit margin above the bottom edge.
              double y = pos < 3 ? margin + size * 0.8 : sz.Height - margin;
              var bo = m.ToUser(x - l, y);
              Pf.FPDFPageObj_Transform(obj, m.Ux, m.Uy, -m.Vx, -m.Vy, bo.X, bo.Y);
              Pf.FPDFPage_InsertObject(p, obj);
              return 0;
            });
          }
        });
      }
    }

    // The pages are written in place, not appended: appending reloads the document, and a font
    // loaded before the page edits would belong to the closed one.
    void InPlace(Action edits) {
      noAppend = true;
      // finally clears the flag even when an edit throws, so later saves go back to appending.
      try { edits(); } finally { noAppend = false; }
    }

    // сквозная надпись: pale — крупно полупрозрачным серым по центру («черновик», «копия»)
    public void AddOverlay(int[] pages, string text, int pos, float size, float margin, bool pale) {
      if (text == null || text.Trim().Length == 0) return;
      lock (Pdfium.Sync) {
        string used;
        var font = SysFont("Times New Roman", false, false, out used);   // не меняется между страницами
        InPlace(() => {
          foreach (int i in pages) {
            var sz = Pages[i];
            WithPage(i, (p, m) => {
              // Pale text is at least 28 in size and drawn grey at alpha 70, so the page shows
              // through. Its baseline is centred vertically and its width centred horizontally.
              float h = pale ? Math.Max(size, 28) : size;
              var obj = Pf.FPDFPageObj_CreateTextObj(doc, font, h);
              if (obj == IntPtr.Zero) throw new Exception(Lng.T("не удалось создать надпись"));
              Pf.FPDFText_SetText(obj, text);
              if (pale)
                Pf.FPDFPageObj_SetFillColor(obj, 90, 90, 90, 70);
              else Pf.FPDFPageObj_SetFillColor(obj, 0, 0, 0, 255);
              float l, b2, r, t;
              // Without bounds, the width is estimated as half the height per character.
              float w = Pf.FPDFPageObj_GetBounds(obj, out l, out b2, out r, out t) != 0 ? r - l : h * text.Length * 0.5f;
              double x, y;
              if (pale) { x = (sz.Width - w) / 2; y = sz.Height / 2; }
              else {
                int col = pos % 3;
                x = col == 1 ? (sz.Width - w) / 2 : col == 0 ? (double)margin : sz.Width - margin - w;
                y = pos < 3 ? margin + h * 0.8 : sz.Height - margin;
              }
              var bo = m.ToUser(x - l, y);
              Pf.FPDFPageObj_Transform(obj, m.Ux, m.Uy, -m.Vx, -m.Vy, bo.X, bo.Y);
              Pf.FPDFPage_InsertObject(p, obj);
              return 0;
            });
          }
        });
      }
    }

    // сброс кэшей шрифтов, отображений и текста страниц
    void ResetCaches() {
      fonts.Clear(); maps.Clear(); texts.Clear();
      // -1 marks the map and text caches as built for no generation, and stCache is dropped as
      // well.
      mapsGen = textsGen = -1; stCache = null;
    }
    // новый ход правки: всё, что завязано на прежнее содержимое, пересчитывают
    public void Touch() { Gen++; Modified = true; }

    public byte[] OriginalBytes() {
      lock (Pdfium.Sync) {
        var b = new byte[memLen];
        // Copies the memLen bytes held at mem. With no buffer, the array keeps its default zeros.
        if (mem != IntPtr.Zero && memLen > 0) Marshal.Copy(mem, b, 0, memLen);
        return b;
      }
    }

    IntPtr PageH(int i) {
      if (doc == IntPtr.Zero) throw new Exception(Lng.T("документ закрыт"));
      // Each caller closes the returned handle with FPDF_ClosePage in a finally block.
      var p = Pdfium.FPDF_LoadPage(doc, i);
      // The message shows the page number counting from 1.
      if (p == IntPtr.Zero) throw new Exception(Lng.T("страница ") + (i + 1) + Lng.T(" не открывается"));
      return p;
    }

    public PageMap Map(int i) {
      lock (Pdfium.Sync) {
        // A new generation drops every cached map, not only the one for this page.
        if (mapsGen != Gen) { maps.Clear(); mapsGen = Gen; }
        PageMap m;
        if (maps.TryGetValue(i, out m)) return m;
        var p = PageH(i);
        try { m = MakeMap(p, Pages[i]); } finally { Pdfium.FPDF_ClosePage(p); }
        maps[i] = m;
        return m;
      }
    }

    // отображение страницы: устройство в 64 раза крупнее страницы в пунктах
    static PageMap MakeMap(IntPtr p, SizeF sz) {
      // The device is 64 times the page size so that integer rounding of the device size hardly
      // affects the mapping.
      int w = Math.Max(1, (int)Math.Round(sz.Width * 64)), h = Math.Max(1, (int)Math.Round(sz.Height * 64));
      double ox, oy, px, py, qx, qy;
      Pf.FPDF_DeviceToPage(p, 0, 0, w, h, 0, 0, 0, out ox, out oy);
      Pf.FPDF_DeviceToPage(p, 0, 0, w, h, 0, w, 0, out px, out py);
      Pf.FPDF_DeviceToPage(p, 0, 0, w, h, 0, 0, h, out qx, out qy);
      // sx and sy undo the rounding of w and h. For a page 612 wide, w is exactly 39168 and sx is
      // 1.
      double sx = sz.Width * 64 / w, sy = sz.Height * 64 / h;
      // U and V are the page-space steps for one display unit to the right and one down; device y
      // grows downward.
      return new PageMap(ox, oy, (px - ox) / sz.Width * sx, (py - oy) / sz.Width * sx,
                         (qx - ox) / sz.Height * sy, (qy - oy) / sz.Height * sy);
    }

    // ---------- текст страницы и выделения ----------

    // текст страницы в порядке потока pdfium + рамка каждого символа (экранные px)
    public PageText GetText(int i) {
      lock (Pdfium.Sync) {
        if (textsGen != Gen) { texts.Clear(); textsGen = Gen; }
        PageText t;
        if (texts.TryGetValue(i, out t)) return t;
        var p = PageH(i);
        try {
          // Fills the map cache itself, reusing the open page handle instead of opening another
          // through Map.
          if (mapsGen != Gen) { maps.Clear(); mapsGen = Gen; }
          PageMap m;
          if (!maps.TryGetValue(i, out m)) { m = MakeMap(p, Pages[i]); maps[i] = m; }
          var tp = Pf.FPDFText_LoadPage(p);
          try {
            int n = tp == IntPtr.Zero ? 0 : Math.Max(0, Pf.FPDFText_CountChars(tp));
            var sb = new System.Text.StringBuilder(n);
            var boxes = new RectangleF[n];
            for (int k = 0; k < n; k++) {
              uint u = Pf.FPDFText_GetUnicode(tp, k);
              // A failed lookup (0) becomes a space, and code points beyond the 16-bit range
              // become U+FFFD. Text and Box therefore stay the same length.
              char ch = u == 0 ? ' ' : u <= 0xFFFF ? (char)u : '\uFFFD';
              sb.Append(ch);
              if (ch == '\r' || ch == '\n') continue;
              Pf.RectF g;
              // Line breaks and characters with degenerate boxes keep an empty RectangleF in Box.
              if (Pf.FPDFText_GetLooseCharBox(tp, k, out g) != 0 && (g.Right > g.Left || g.Top > g.Bottom))
                boxes[k] = m.DispRect(g.Left, g.Bottom, g.Right, g.Top);
            }
            t = new PageText { Text = sb.ToString(), Box = boxes };
            t.Low = PageText.Norm(t.Text);
          } finally { if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp); }
        } finally { Pdfium.FPDF_ClosePage(p); }
        texts[i] = t;
        return t;
      }
    }

/// <summary>
/// Colour type 0 selects the annotation's main colour rather than its interior colour.
/// </summary>
const int FPDFANNOT_COLORTYPE_Color = 0;

    // пометка текста: quadpoints по каждому прямоугольнику,
    // rect — их общая рамка
    public void AddHighlight(int i, List<RectangleF> rects, Color c) {
      AddHighlight(i, rects, c, Pf.FPDF_ANNOT_HIGHLIGHT);
    }
    /// <summary>
    /// Works for any subtype that takes quad points; the overload above uses a highlight.
    /// </summary>
    public void AddHighlight(int i, List<RectangleF> rects, Color c, int subtype) {
      if (rects == null || rects.Count == 0) return;
      lock (Pdfium.Sync) {
        var map = Map(i);
        var p = PageH(i);
        try {
          var a = Pf.FPDFPage_CreateAnnot(p, subtype);
          if (a == IntPtr.Zero) throw new Exception(Lng.T("PDFium не создал пометку"));
          try {
            Pf.FPDFAnnot_SetColor(a, FPDFANNOT_COLORTYPE_Color, c.R, c.G, c.B, 255);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var r in rects) {
              var tl = map.ToUser(r.Left, r.Top); var tr = map.ToUser(r.Right, r.Top);
              var bl = map.ToUser(r.Left, r.Bottom); var br = map.ToUser(r.Right, r.Bottom);
              // Each quad is written in the order top-left, top-right, bottom-left, bottom-right,
              // in page space.
              var q = new Pf.Quad { X1 = (float)tl.X, Y1 = (float)tl.Y, X2 = (float)tr.X, Y2 = (float)tr.Y,
                X3 = (float)bl.X, Y3 = (float)bl.Y, X4 = (float)br.X, Y4 = (float)br.Y };
              Pf.FPDFAnnot_AppendAttachmentPoints(a, ref q);
              foreach (var pt in new[] { tl, tr, bl, br }) {
                minX = Math.Min(minX, pt.X); maxX = Math.Max(maxX, pt.X);
                minY = Math.Min(minY, pt.Y); maxY = Math.Max(maxY, pt.Y);
              }
            }
            // The annotation rect is the page-space union of every quad's corners.
            var rc = new Pf.RectF { Left = (float)minX, Top = (float)maxY, Right = (float)maxX, Bottom = (float)minY };
            Pf.FPDFAnnot_SetRect(a, ref rc);
            // T records the current Windows user name and M the local time, in PDF date form.
            Pf.FPDFAnnot_SetStringValue(a, "T", Environment.UserName);
            Pf.FPDFAnnot_SetStringValue(a, "M", PdfDate(DateTime.Now));
          } finally { Pf.FPDFPage_CloseAnnot(a); }
        } finally { Pdfium.FPDF_ClosePage(p); }
        Touch();
      }
    }

    // дата PDF с часовым поясом
    public static string PdfDate(DateTime t) {
      // Example: an offset of +5:30 ends the string with +05'30'. For -3:30 both parts are
      // negative, so Abs gives 03'30' after "-".
      var off = TimeZoneInfo.Local.GetUtcOffset(t);
      return "D:" + t.ToString("yyyyMMddHHmmss")
        + (off < TimeSpan.Zero ? "-" : "+")
        + Math.Abs(off.Hours).ToString("00") + "'" + Math.Abs(off.Minutes).ToString("00") + "'";
    }

    // индекс пометки текста или текстовой заметки под точкой экрана; -1 — нет
    int MarkIndexAt(IntPtr p, PageMap m, PointF disp) {
      var pt = m.ToUser(disp.X, disp.Y);
      // Goes from the last annotation to the first, so the one drawn on top wins.
      for (int k = Pf.FPDFPage_GetAnnotCount(p) - 1; k >= 0; k--) {
        var a = Pf.FPDFPage_GetAnnot(p, k);
        if (a == IntPtr.Zero) continue;
        try {
          int st = Pf.FPDFAnnot_GetSubtype(a);
          // Accepts subtypes from highlight through strikeout in PDFium's numbering.
          if ((st < Pf.FPDF_ANNOT_HIGHLIGHT || st > Pf.FPDF_ANNOT_STRIKEOUT) && st != 1) continue;  // 1 — текстовая заметка
          int cnt = (int)(ulong)Pf.FPDFAnnot_CountAttachmentPoints(a);
          for (int n = 0; n < cnt; n++) {
            Pf.Quad q;
            if (Pf.FPDFAnnot_GetAttachmentPoints(a, (UIntPtr)(uint)n, out q) == 0) continue;
            double qx1 = Math.Min(Math.Min(q.X1, q.X2), Math.Min(q.X3, q.X4));
            double qx2 = Math.Max(Math.Max(q.X1, q.X2), Math.Max(q.X3, q.X4));
            double qy1 = Math.Min(Math.Min(q.Y1, q.Y2), Math.Min(q.Y3, q.Y4));
            double qy2 = Math.Max(Math.Max(q.Y1, q.Y2), Math.Max(q.Y3, q.Y4));
            // The hit test uses each quad's bounding box, enlarged by 1 unit on every side.
            if (pt.X >= qx1 - 1 && pt.X <= qx2 + 1 && pt.Y >= qy1 - 1 && pt.Y <= qy2 + 1) return k;
          }
          Pf.RectF rc;
          // Annotations without quads, such as text notes, are hit-tested against their rect.
          if (cnt == 0 && Pf.FPDFAnnot_GetRect(a, out rc) != 0
              && pt.X >= rc.Left && pt.X <= rc.Right
              && pt.Y >= Math.Min(rc.Top, rc.Bottom) && pt.Y <= Math.Max(rc.Top, rc.Bottom))
            return k;
        } finally { Pf.FPDFPage_CloseAnnot(a); }
      }
      // The returned index is only meaningful while the same page handle is still open.
      return -1;
    }
    public bool MarkAt(int i, PointF disp) {
      lock (Pdfium.Sync) {
        var m = Map(i);
        var p = PageH(i);
        try { return MarkIndexAt(p, m, disp) >= 0; }
        finally { Pdfium.FPDF_ClosePage(p); }
      }
    }
    public bool RemoveMarkAt(int i, PointF disp) {
      lock (Pdfium.Sync) {
        var m = Map(i);
        var p = PageH(i);
        bool done = false;
        try {
          int k = MarkIndexAt(p, m, disp);
          if (k >= 0) done = Pf.FPDFPage_RemoveAnnot(p, k) != 0;
        } finally { Pdfium.FPDF_ClosePage(p); }
        // Only a removal that actually happened starts a new generation.
        if (done) Touch();
        return done;
      }
    }

    // ---------- объекты страницы ----------

    static string ObjText(IntPtr o, IntPtr tp) {
      // The first call with a null buffer returns the byte count needed. The text is UTF-16LE with
      // a terminating null, and anything over 1 MiB is treated as empty.
      uint need = Pf.FPDFTextObj_GetText(o, tp, null, 0);
      if (need == 0 || need > 1024 * 1024) return "";
      var b = new byte[need];
      Pf.FPDFTextObj_GetText(o, tp, b, need);
      return System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0');
    }

    static string FontName(IntPtr f) {
      if (f == IntPtr.Zero) return "";
      ulong n = (ulong)(UIntPtr)Pf.FPDFFont_GetBaseFontName(f, null, UIntPtr.Zero);
      if (n == 0 || n > 4096) return "";
      var b = new byte[n];
      Pf.FPDFFont_GetBaseFontName(f, b, (UIntPtr)n);
      var s = System.Text.Encoding.ASCII.GetString(b).TrimEnd('\0');
      // Strips the six-letter subset prefix; a name with '+' anywhere else is kept as it is.
      if (s.IndexOf('+') == 6) s = s.Substring(7);  // ABCDEF+Name -> Name
      return s;
    }

    internal static void FillObj(PObj ob, IntPtr o, IntPtr tp) {
      ob.Text = ObjText(o, tp);
      float pt;
      Pf.FPDFTextObj_GetFontSize(o, out pt);
      Pf.Mx tm;
      if (Pf.FPDFPageObj_GetMatrix(o, out tm) != 0)          // с учётом масштаба матрицы объекта
        pt *= (float)Math.Sqrt(Math.Abs(tm.A * tm.D - tm.B * tm.C));
      ob.Size = pt;
      var f = Pf.FPDFTextObj_GetFont(o);
      ob.Font = FontName(f);
      ob.Embedded = f != IntPtr.Zero && Pf.FPDFFont_GetIsEmbedded(f) != 0;
      // When there is no font, the weight defaults to 400 (normal), so Bold can then come only
      // from the name.
      int w = f != IntPtr.Zero ? Pf.FPDFFont_GetWeight(f) : 400;
      var low = ob.Font.ToLowerInvariant();
      ob.Bold = w >= 600 || low.Contains("bold") || low.Contains("black") || low.Contains("heavy");
      ob.Italic = low.Contains("italic") || low.Contains("oblique");
      uint r, g, b, a;
      if (Pf.FPDFPageObj_GetFillColor(o, out r, out g, out b, out a) != 0)
        ob.Color = Color.FromArgb((int)r, (int)g, (int)b);
    }

    public List<PObj> Objects(int i) {
      lock (Pdfium.Sync) {
        var m = Map(i);
        var p = PageH(i);
        IntPtr tp = IntPtr.Zero;
        var res = new List<PObj>();
        try {
          int n = Pf.FPDFPage_CountObjects(p);
          // страницам с огромным числом путей хватает первых 4000
          int pathCap = 0;
          for (int k = 0; k < n; k++) {
            var o = Pf.FPDFPage_GetObject(p, k);
            int t = Pf.FPDFPageObj_GetType(o);
            // pathCap counts every path, including those dropped later, so paths after the 4000th
            // are skipped without being measured.
            if (t == Pf.PAGEOBJ_PATH && ++pathCap > 4000) continue;
            if (t != Pf.PAGEOBJ_TEXT && t != Pf.PAGEOBJ_PATH
                && t != Pf.PAGEOBJ_IMAGE && t != Pf.PAGEOBJ_FORM) continue;
            float l, b2, r, t2;
            if (Pf.FPDFPageObj_GetBounds(o, out l, out b2, out r, out t2) == 0) continue;
            var ob = new PObj { Index = k, Type = t, Box = m.DispRect(l, b2, r, t2) };
            // Under is set before the size filter below, so a tiny image can still be dropped
            // afterwards.
            if (t == Pf.PAGEOBJ_IMAGE) ob.Under = IsUnder(o);
            if (ob.Box.Width < 0.5f && ob.Box.Height < 0.5f) continue;  // точечные объекты не нужны
            if (t == Pf.PAGEOBJ_TEXT) {
              // The text page is loaded once, only if the page has text objects, and closed in the
              // finally block.
              if (tp == IntPtr.Zero) tp = Pf.FPDFText_LoadPage(p);
              FillObj(ob, o, tp);
              if (ob.Text.Trim().Length == 0) continue;
              Pf.Mx tmx;
              // Base is set only when the text direction is close to horizontal on screen, with a
              // vertical part under 5% of the horizontal part.
              if (Pf.FPDFPageObj_GetMatrix(o, out tmx) != 0 && Math.Abs(m.ToDispVec(tmx.A, tmx.B).Y) < Math.Abs(m.ToDispVec(tmx.A, tmx.B).X) * 0.05)
                ob.Base = (float)m.ToDisp(tmx.E, tmx.F).Y;
              ob.Hidden = PfTextRender.FPDFTextObj_GetTextRenderMode(o) == 3;   // Tr 3: невидимый OCR-слой
            }
            res.Add(ob);
          }
        } finally {
          if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
          Pdfium.FPDF_ClosePage(p);
        }
        // The list passes through OcrLines and then WithDetected before it is returned.
        return WithDetected(i, OcrLines(res));
      }
    }

    static IntPtr ObjAt(IntPtr p, int idx) {
      // An index out of range or a null object throws, which stops callers that hold stale indexes
      // after the page has changed.
      IntPtr o = (idx < 0 || idx >= Pf.FPDFPage_CountObjects(p))
        ? IntPtr.Zero : Pf.FPDFPage_GetObject(p, idx);
      if (o == IntPtr.Zero) throw new Exception(Lng.T("объект не найден — страница изменилась"));
      return o;
    }
  }
}
