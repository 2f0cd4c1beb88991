/*
 * Runs scan segmentation on drawn A4 pages. Page paints cream paper, and Doc puts the bitmap as a
 * JPEG into a one-image PDF. The tests then check how PdfDoc finds stamps and signatures, erases
 * or copies them, reports which image is the scan, and rewrites OCR text lines. ScanSeg's
 * labelling and dilation are also checked directly on tiny masks. Results are judged by counting
 * pixels that pass colour predicates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfEditor;
using Xunit;

public class ScanTests
{
    // An A4 page scanned at 150 dpi: 1240 x 1754 px, about 5.9 px per mm, on cream paper.
    const int PW = 1240, PH = 1754;
    /// <summary>
    /// Gives 0.48, so a 100 px box becomes 48 pt.
    /// </summary>
    const float K = 72f / 150;                           // scan px -> page points
    /// <summary>
    /// Blue exceeds red by 110, well past IsBlue's margin of 50.
    /// </summary>
    static readonly Color Blue = Color.FromArgb(60, 60, 170);

    internal static Bitmap Page(Action<Graphics> draw)
    {
        // A 24 bpp bitmap has no alpha, so every page pixel is opaque.
        var bmp = new Bitmap(PW, PH, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(bmp)) { g.Clear(Color.FromArgb(250, 248, 240)); draw(g); }
        return bmp;
    }

    // The page image goes into a PDF the way the program builds a PDF from photos and scans.
    internal static PdfDoc Doc(Bitmap bmp)
    {
        Pdfium.Init();
        byte[] pdf = PdfDoc.ImagesPdf(new List<PdfDoc.Jpeg> { new PdfDoc.Jpeg { Data = Conv.Jpeg(bmp, 92), W = bmp.Width, H = bmp.Height } }, false);
        return new PdfDoc(Path.Combine(Path.GetTempPath(), "scan.pdf"), pdf);
    }

    internal static void Text(Graphics g, int y0, int y1)
    {
        // Draws black 55 x 14 px bars every 70 px across and 40 px down. Between y 200 and 1500
        // that is 33 rows of 15 bars, neutral in colour and so never a mark.
        for (int y = y0; y < y1; y += 40) for (int x = 100; x < 1100; x += 70) g.FillRectangle(Brushes.Black, x, y, 55, 14);
    }

    static void Stamp(Graphics g, int x, int y)
    {
        // Rings 240 and 180 px across, about 41 and 31 mm at 5.9 px per mm.
        using (var p = new Pen(Blue, 4)) { g.DrawEllipse(p, x, y, 240, 240); g.DrawEllipse(p, x + 30, y + 30, 180, 180); }
    }

    static void Signature(Graphics g, int x, int y)
    {
        // One 3 px curve 220 px wide, about 37 mm.
        using (var p = new Pen(Blue, 3)) g.DrawBezier(p, x, y, x + 60, y - 100, x + 130, y + 100, x + 220, y - 20);
    }

    static PdfDoc StampedScan()
    {
        // Both the stamp and the signature sit on top of the text bars, so erasing must keep the
        // print underneath.
        using (Bitmap bmp = Page(g => { Text(g, 200, 1500); Stamp(g, 300, 1150); Signature(g, 800, 1300); }))
            return Doc(bmp);
    }

    static int Count(Bitmap b, Func<Color, bool> f)
    {
        int n = 0;
        for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) if (f(b.GetPixel(x, y))) n++;
        return n;
    }

    /// <summary>
    /// The alpha test keeps the transparent pixels of ink bitmaps from counting.
    /// </summary>
    static bool IsBlue(Color c) { return c.A > 200 && c.B > 120 && c.B > c.R + 50; }

    [Fact]
    public void StampErasedFromAScanLeavesPaperAndThePrintedText()
    {
        using (PdfDoc doc = StampedScan())
        {
            List<PObj> marks = doc.Objects(0).FindAll(o => o.Detected);
            // A bool key sorts false first, so the stamp comes before the signature whatever order
            // detection returns them in.
            Assert.Equal(new[] { Lng.T("печать"), Lng.T("подпись") }, marks.Select(o => o.Label).OrderBy(l => l == Lng.T("подпись")));
            PObj stamp = marks.Single(o => o.Label == Lng.T("печать"));
            Assert.Equal(0, doc.ScanIndex(0));
            // Before deletion, the rendered stamp box must really show the ink.
            using (Bitmap b = doc.RenderRegion(0, stamp.Box, 150)) Assert.True(Count(b, IsBlue) > 1000);
            // Delete on a detected stamp: it becomes a picture of its own, and that is deleted.
            int ni = doc.Materialize(0, stamp);
            Assert.Equal(3, doc.Objects(0).Single(o => o.Index == ni).Type);
            doc.DeleteObj(0, ni);
            // The signature must still be reported after the stamp is gone.
            Assert.Equal(new[] { Lng.T("подпись") }, doc.Objects(0).Where(o => o.Detected).Select(o => o.Label));
            using (Bitmap b = doc.RenderRegion(0, stamp.Box, 150))
            {
                // Almost no blue is left, yet the dark text bars under the stamp are still there:
                // a sum under 150 is ink, not paper.
                Assert.True(Count(b, IsBlue) < 20);
                Assert.True(Count(b, c => c.R + c.G + c.B < 150) > 3000);
            }
        }
    }

    [Fact]
    public void DetectedStampCopiesAsItsInkWithoutPaperOrText()
    {
        using (PdfDoc doc = StampedScan())
        {
            PObj stamp = doc.Objects(0).Single(o => o.Detected && o.Label == Lng.T("печать"));
            using (Bitmap ink = doc.DetectedImage(0, stamp))
            {
                // The centre lies 120 px from the box edge, inside the 90 px radius of the inner
                // ring, so it has no ink and must be transparent.
                Assert.Equal(0, ink.GetPixel(0, 0).A);
                Assert.Equal(0, ink.GetPixel(ink.Width / 2, ink.Height / 2).A);
                Assert.True(Count(ink, IsBlue) > 1000);
                // No paper and no black text: nothing opaque is neutral.
                Assert.Equal(0, Count(ink, c => c.A > 200 && Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) < 15));
            }
            // Copying leaves the page as it was: the stamp is still found on the scan.
            Assert.Single(doc.Objects(0), o => o.Detected && o.Label == Lng.T("печать"));
        }
    }

    [Fact]
    public void ScanIndexIsThePageScanAndMinusOneWithoutOne()
    {
        using (PdfDoc doc = StampedScan())
        {
            // The inserted page has no image, so ScanIndex gives -1 for it.
            doc.InsertBlank(1, 595, 842);
            Assert.Equal(0, doc.ScanIndex(0));
            Assert.Equal(-1, doc.ScanIndex(1));
        }
    }

    [Fact]
    public void OnlyColouredStrokesOfStampOrSignatureSizeAreMarks()
    {
        // About 5.9 px per mm, which ScanSeg uses to judge mark sizes.
        double mm = PW / 210.0;
        using (Bitmap bmp = Page(g =>
        {
            Stamp(g, 100, 100);                                           // stamp
            Signature(g, 600, 250);                                       // signature
            using (var p = new Pen(Color.Black, 4)) g.DrawEllipse(p, 100, 500, 240, 240);   // black: printed, not a mark
            g.FillRectangle(Brushes.Red, 600, 500, 180, 120);             // solid colour
            g.FillEllipse(new SolidBrush(Blue), 100, 900, 12, 12);        // a 2 mm dot
            g.FillRectangle(new SolidBrush(Blue), 100, 1100, 900, 3);     // a 150 mm rule
            g.FillRectangle(new SolidBrush(Color.FromArgb(255, 250, 120)), 100, 1300, 360, 30);   // highlighter: too light
        }))
        {
            var s = new ScanSeg(bmp, mm);
            s.Analyze();
            // Of the seven shapes drawn, only the stamp and the signature survive the colour,
            // lightness and size rules.
            Assert.Equal(2, s.Objs.Count);
            SegObj st = s.Objs.Single(o => o.Stamp), sg = s.Objs.Single(o => !o.Stamp);
            Assert.Equal(Lng.T("печать"), st.Label);
            // X0 is within 5 px of the ring's left edge at 100, and Y1 is near its bottom at 100 +
            // 240.
            Assert.InRange(st.X0, 95, 105);
            Assert.InRange(st.Y1, 335, 345);
            Assert.Equal(Lng.T("подпись"), sg.Label);
            Assert.InRange(sg.X0, 595, 605);
        }
    }

    [Fact]
    public void LabellingJoinsDiagonalNeighboursAndDilationGrowsASquare()
    {
        // A 5 x 3 mask stored row by row.
        bool[] m =
        {
            true,  false, false, false, true,
            false, true,  false, false, false,
            false, false, false, false, false,
        };
        int n;
        int[] lab = ScanSeg.Label8(m, 5, 3, out n);
        // (0,0) and (1,1) touch only at a corner yet share label 1; (4,0) is separate and gets 2.
        // Labels follow scan order, and 0 marks background.
        Assert.Equal(2, n);
        Assert.Equal(new[] { 1, 0, 0, 0, 2, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, lab);
        bool[] one = new bool[5 * 4];
        one[1 * 5 + 1] = true;
        // Radius 1 around (1,1) fills the full 3 x 3 square from 0 to 2, corners included.
        bool[] d = ScanSeg.Dilate(one, 5, 4, 1);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 5; x++)
                Assert.Equal(x <= 2 && y <= 2, d[y * 5 + x]);
    }

    // Ink box of the dark pixels inside an area of the page image.
    static Rectangle InkIn(Bitmap b, Rectangle a)
    {
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
        for (int y = a.Top; y < a.Bottom; y++)
            for (int x = a.Left; x < a.Right; x++)
            {
                Color c = b.GetPixel(x, y);
                // A sum over 300 is treated as paper: cream sums to 738, black ink to 0.
                if (c.R + c.G + c.B > 300) continue;
                x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
            }
        // The +1 makes Right and Bottom exclusive, so Right is the first column after the ink.
        return Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
    }

    [Fact]
    public void ScanLineEditFixesTheOcrWordsAndThenRedrawsTheLine()
    {
        Rectangle w1, w2;
        using (var f = new Font(FontFamily.GenericSerif, 40, GraphicsUnit.Pixel))
        using (Bitmap bmp = Page(g => g.DrawString("Привет", f, Brushes.Black, 200, 300)))
        {
            w1 = InkIn(bmp, new Rectangle(150, 250, 600, 150));
            // The second word starts 8 px after the first word's ink, on the same line.
            using (Graphics g = Graphics.FromImage(bmp)) g.DrawString("мир", f, Brushes.Black, w1.Right + 8, 300);
            // The search starts past w1, so the first word's ink is left out.
            w2 = InkIn(bmp, new Rectangle(w1.Right + 1, 250, 400, 150));
            using (PdfDoc doc = Doc(bmp))
            {
                // Scales scan pixels to page points with K; for example, a left edge at 200 px
                // becomes 96 pt.
                Func<Rectangle, RectangleF> disp = r => new RectangleF(r.X * K, r.Y * K, r.Width * K, r.Height * K);
                // The recognised text took a Latin "p" for the Cyrillic "р".
                Assert.Equal(2, doc.AddOcrLayer(0, new List<OcrWord> { new OcrWord { Text = "Пpивет", Box = disp(w1) }, new OcrWord { Text = "мир", Box = disp(w2) } }));
                PObj line = doc.Objects(0).Single(o => o.Hidden);
                Assert.Equal("Пpивет мир", line.Text);
                // The scan already shows the text: only the OCR words are rewritten.
                Assert.Equal(Lng.T("исправлен распознанный текст (скан не менялся)"), doc.ReplaceScanLine(0, line, "Привет мир", "Arial"));
                line = doc.Objects(0).Single(o => o.Hidden);
                Assert.Equal("Привет мир", line.Text);
                // A new letter: the scan is redrawn and the words are laid out anew.
                Assert.NotNull(doc.ReplaceScanLine(0, line, "Привет мир!", "Arial"));
                PObj now = doc.Objects(0).Single(o => o.Hidden);
                Assert.Equal("Привет мир!", now.Text);
                // The rewritten line must still start where the first word's ink did, within 2 pt.
                Assert.InRange(now.Box.Left, disp(w1).Left - 2, disp(w1).Left + 2);
                // The page keeps its scan as image 0 after the redraw.
                Assert.Equal(0, doc.ScanIndex(0));
            }
        }
    }
}
