using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PdfEditor;
using Xunit;

public class WordTests
{
    [DllImport("pdfium")] static extern IntPtr FPDFPageObj_NewTextObj(IntPtr doc, string font, float size);

    static void Text(IntPtr doc, IntPtr page, string s, string font, float size, double x, double y)
    {
        IntPtr o = FPDFPageObj_NewTextObj(doc, font, size);
        Pf.FPDFText_SetText(o, s);
        Pf.FPDFPageObj_Transform(o, 1, 0, 0, 1, x, y);
        Pf.FPDFPage_InsertObject(page, o);
    }

    // A4 pages made through pdfium: a bold heading "Report N", a paragraph of two lines, a 2×2 table of
    // stroked cells (Name | Qty / Apple | 7) and a red 20×10 picture. A page listed in scans holds only
    // the picture, with no text.
    static PdfDoc Sample(int pages, params int[] scans)
    {
        lock (Pdfium.Sync)
        {
            Pdfium.Init();
            IntPtr doc = Pdfium.FPDF_CreateNewDocument();
            for (int i = 0; i < pages; i++)
            {
                IntPtr page = Pdfium.FPDFPage_New(doc, i, 595, 842);
                if (!scans.Contains(i))
                {
                    Text(doc, page, "Report " + (i + 1), "Helvetica-Bold", 16, 72, 770);
                    Text(doc, page, "The quick brown fox jumps over the lazy dog and keeps running across the field until", "Helvetica", 11, 72, 740);
                    Text(doc, page, "it reaches the river.", "Helvetica", 11, 72, 726);
                    string[] cells = { "Name", "Qty", "Apple", "7" };
                    for (int k = 0; k < 4; k++)
                    {
                        IntPtr rc = Pf.FPDFPageObj_CreateNewRect(72 + k % 2 * 150, 660 - k / 2 * 24, 150, 24);
                        Pf.FPDFPath_SetDrawMode(rc, 0, 1);
                        Pf.FPDFPage_InsertObject(page, rc);
                        Text(doc, page, cells[k], "Helvetica", 11, 78 + k % 2 * 150, 668 - k / 2 * 24);
                    }
                }
                IntPtr img = Pf.FPDFPageObj_NewImageObj(doc), bmp = Pf.FPDFBitmap_Create(20, 10, 0);
                Pf.FPDFBitmap_FillRect(bmp, 0, 0, 20, 10, 0xFFFF0000);
                Pf.FPDFImageObj_SetBitmap(new[] { page }, 1, img, bmp);
                Pf.FPDFBitmap_Destroy(bmp);
                Pf.FPDFImageObj_SetMatrix(img, 100, 0, 0, 50, 72, 500);
                Pf.FPDFPage_InsertObject(page, img);
                Pf.FPDFPage_GenerateContent(page);
                Pdfium.FPDF_ClosePage(page);
            }
            return new PdfDoc("sample.pdf", PdfiumTests.Save(doc));
        }
    }

    // Converts and returns word/document.xml; entries gets every part name of the .docx.
    static string Docx(PdfDoc doc, WordOptions opt, out WordResult res, out Dictionary<string, byte[]> entries)
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        res = PdfToWord.Convert(doc, file, opt, (n, total) => true);
        entries = new Dictionary<string, byte[]>();
        using (var zip = new ZipArchive(File.OpenRead(file)))
            foreach (ZipArchiveEntry e in zip.Entries)
                using (var s = e.Open())
                using (var m = new MemoryStream()) { s.CopyTo(m); entries[e.FullName] = m.ToArray(); }
        File.Delete(file);
        return System.Text.Encoding.UTF8.GetString(entries["word/document.xml"]);
    }

    static string[] Cells(string xml)
    {
        return Regex.Matches(xml, "<w:tc>.*?</w:tc>").Cast<Match>()
            .Select(m => string.Concat(Regex.Matches(m.Value, "<w:t[^>]*>([^<]*)</w:t>").Cast<Match>().Select(t => t.Groups[1].Value))).ToArray();
    }

    [Fact]
    public void SaveToWordKeepsTextTableAndPicture()
    {
        WordResult res;
        Dictionary<string, byte[]> parts;
        string xml = Docx(Sample(1), new WordOptions(), out res, out parts);
        Assert.Equal(1, res.Pages);
        Assert.Equal(1, res.Tables);
        Assert.Equal(1, res.Images);
        Assert.Contains("[Content_Types].xml", parts.Keys);
        Assert.Contains("_rels/.rels", parts.Keys);
        // The bold 16 pt heading keeps its weight and size; the two lines flow into one paragraph.
        Assert.Matches("<w:b/><w:sz w:val=\"32\"/></w:rPr><w:t[^>]*>Report 1<", xml);
        Assert.Contains(">The quick brown fox jumps over the lazy dog and keeps running across the field until it reaches the river.<", xml);
        Assert.Equal(new[] { "Name", "Qty", "Apple", "7" }, Cells(xml));
        // The picture is a PNG of the image's own pixels, linked from the document.
        Assert.Contains("media/image1.png", System.Text.Encoding.UTF8.GetString(parts["word/_rels/document.xml.rels"]));
        using (var bmp = new Bitmap(new MemoryStream(parts["word/media/image1.png"])))
        {
            Assert.Equal(new Size(20, 10), bmp.Size);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bmp.GetPixel(10, 5).ToArgb());
        }
    }

    [Fact]
    public void OptionsPickPagesAndLeaveOutPicturesTablesAndBreaks()
    {
        PdfDoc doc = Sample(3);
        WordResult res;
        Dictionary<string, byte[]> parts;
        string xml = Docx(doc, new WordOptions { Pages = new List<int> { 0, 2 }, Layout = 1, Images = false, Tables = false, PageBreaks = false }, out res, out parts);
        Assert.Equal(2, res.Pages);
        Assert.Contains(">Report 1<", xml);
        Assert.Contains(">Report 3<", xml);
        Assert.DoesNotContain(">Report 2<", xml);
        Assert.DoesNotContain("w:type=\"page\"", xml);
        Assert.DoesNotContain(parts.Keys, k => k.StartsWith("word/media/"));
        Assert.Equal(0, res.Images);
        // Without tables the cell texts stay as text: a row of the grid is one line with a tab.
        Assert.DoesNotContain("<w:tbl>", xml);
        Assert.Equal(0, res.Tables);
        Assert.Matches(">Name</w:t><w:tab/><w:t[^>]*>Qty<", xml);
        // With breaks on, the second chosen page starts a new page.
        xml = Docx(doc, new WordOptions { Pages = new List<int> { 0, 2 } }, out res, out parts);
        Assert.Single(Regex.Matches(xml, "<w:br w:type=\"page\"/>").Cast<Match>());
    }

    [Fact]
    public void AsOnSheetPlacesBlocksAndPageWithoutTextIsAPicture()
    {
        WordResult res;
        Dictionary<string, byte[]> parts;
        string xml = Docx(Sample(2, 0), new WordOptions { Layout = 2, PageBreaks = false }, out res, out parts);
        Assert.Equal(1, res.FramePages);
        Assert.Equal(1, res.ScanPages);
        // Every line is a frame at its place on the page: the heading stands 72 pt from the left (1440 twips).
        Assert.Matches("<w:framePr [^>]*w:x=\"1440\"[^>]*/></w:pPr><w:r><w:rPr><w:b/>", xml);
        Assert.Contains("<w:tblpPr w:horzAnchor=\"page\" w:vertAnchor=\"page\"", xml);
        Assert.Contains("<wp:anchor ", xml);
        // A page laid out by place always starts a new page, even with breaks off.
        Assert.Single(Regex.Matches(xml, "<w:br w:type=\"page\"/>").Cast<Match>());
        // The page without text goes in whole as a JPEG picture of the sheet.
        using (var bmp = new Bitmap(new MemoryStream(parts.Single(p => p.Key.EndsWith(".jpeg")).Value)))
            Assert.InRange((double)bmp.Height / bmp.Width, 1.40, 1.43);
    }

    [Fact]
    public void ProgressGoesPageByPageAndCancelWritesNothing()
    {
        PdfDoc doc = Sample(3);
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        var steps = new List<string>();
        PdfToWord.Convert(doc, file, new WordOptions(), (n, total) => { steps.Add(n + "/" + total); return true; });
        Assert.Equal(new[] { "0/3", "1/3", "2/3" }, steps);
        File.Delete(file);
        // Cancel before the second page: Bg takes the exception as a stop, and no file is left.
        Assert.Throws<OperationCanceledException>(() => PdfToWord.Convert(doc, file, new WordOptions(), (n, total) => n < 1));
        Assert.False(File.Exists(file));
    }
}
