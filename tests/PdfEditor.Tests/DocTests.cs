using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// The document engine's jobs, each through the PdfDoc method its menu handler calls, on PDFs built here.
public class DocTests
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "doctests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    // the font that the tests draw their text in, from the pack beside the program
    static readonly string Sans = Path.Combine(FontPick.PackDir, "DejaVuSans.ttf");

    static DocTests() { Directory.CreateDirectory(Dir); }

    static string Tmp(string name) { return Path.Combine(Dir, name); }
    static PdfDoc Doc(params (double w, double h)[] pages) { return new PdfDoc(Tmp("t.pdf"), PdfiumTests.NewPdf(pages)); }
    static float[] Widths(PdfDoc d) { return d.Pages.Select(s => (float)Math.Round(s.Width)).ToArray(); }

    // One A4 page: text runs in one embedded font (display x and baseline y, 14 pt), then
    // filled rectangles (display boxes, grey level).
    internal static PdfDoc Page((string text, float x, float y)[] runs, params (RectangleF box, int gray)[] rects)
    {
        lock (Pdfium.Sync)
        {
            Pdfium.Init();
            IntPtr d = Pdfium.FPDF_CreateNewDocument();
            try
            {
                IntPtr p = Pdfium.FPDFPage_New(d, 0, 595, 842);
                byte[] ttf = File.ReadAllBytes(Sans);
                IntPtr f = Pf.FPDFText_LoadFont(d, ttf, (uint)ttf.Length, Pf.FPDF_FONT_TRUETYPE, 1);
                foreach (var r in runs)
                {
                    IntPtr o = Pf.FPDFPageObj_CreateTextObj(d, f, 14);
                    Pf.FPDFText_SetText(o, r.text);
                    Pf.FPDFPageObj_Transform(o, 1, 0, 0, 1, r.x, 842 - r.y);
                    Pf.FPDFPage_InsertObject(p, o);
                }
                foreach (var r in rects)
                {
                    IntPtr o = Pf.FPDFPageObj_CreateNewRect(r.box.X, 842 - r.box.Bottom, r.box.Width, r.box.Height);
                    Pf.FPDFPageObj_SetFillColor(o, (uint)r.gray, (uint)r.gray, (uint)r.gray, 255);
                    Pf.FPDFPath_SetDrawMode(o, 1, 0);
                    Pf.FPDFPage_InsertObject(p, o);
                }
                Pf.FPDFPage_GenerateContent(p);
                Pdfium.FPDF_ClosePage(p);
                return new PdfDoc(Tmp("t.pdf"), PdfDoc.SaveBytes(d));
            }
            finally { Pdfium.FPDF_CloseDocument(d); }
        }
    }

    // dark pixels of a display box, rendered at 72 dpi
    static int Ink(PdfDoc d, RectangleF box)
    {
        int n = 0;
        using (Bitmap b = d.RenderRegion(0, box, 72))
            for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) if (b.GetPixel(x, y).GetBrightness() < 0.5f) n++;
        return n;
    }

    static RectangleF Found(PdfDoc d, string what)
    {
        PageText t = d.GetText(0);
        int at = t.Low.IndexOf(PageText.Norm(what), StringComparison.Ordinal);
        Assert.True(at >= 0, what + " not in: " + t.Text);
        List<RectangleF> rs = t.Rects(at, at + what.Length);
        return rs.Aggregate(RectangleF.Union);
    }

    [Fact]
    public void OpenAndSaveWriteTheFileAndReopenIt()
    {
        string f = Tmp("open.pdf"), o = Tmp("saved.pdf");
        File.WriteAllBytes(f, PdfiumTests.NewPdf((595, 842), (842, 595)));
        using (PdfDoc d = new PdfDoc(f))
        {
            Assert.Equal(2, d.Count);
            Assert.True(d.Landscape(1));
            d.Delete(new[] { 0 });
            d.SaveTo(o);
            Assert.False(d.Modified);
            Assert.Equal(o, d.Path);
            d.InsertBlank(1, 100, 100);
            d.SaveTo(o);      // over the file it wrote, through the temporary copy
        }
        Assert.False(File.Exists(o + ".construct-tmp"));
        using (PdfDoc d = new PdfDoc(o)) Assert.Equal(new[] { 842f, 100f }, Widths(d));
    }

    // The run's fonts folder is empty: a family that no installed font has comes from the pack, Arial as its metric twin.
    [Fact]
    public void AFamilyNotInstalledComesFromThePack()
    {
        FontFace f = FontPick.Quiet("Arial", true, false, out FontPick.How how);
        Assert.Equal(FontPick.How.Twin, how);
        Assert.True(f.Packed && f.Bold && !f.Italic);
        Assert.Equal("LiberationSans", f.Family);
    }

    [Fact]
    public void RotateTurnsByQuarters()
    {
        using (PdfDoc d = Doc((100, 200), (100, 200)))
        {
            d.Rotate(new[] { 0, 1 }, 1);
            d.Rotate(new[] { 0 }, -2);
            Assert.Equal(3, d.Rotation(0));
            Assert.Equal(1, d.Rotation(1));
            Assert.Equal(new SizeF(200, 100), d.Pages[0]);
            Assert.True(d.Modified);
        }
        // a page clicked before (opened for the form layer) is drawn turned too: the square at its top left goes to the top right
        using (PdfDoc d = Page(new (string, float, float)[0], (new RectangleF(0, 0, 100, 100), 0)))
        {
            d.FormFieldAt(0, new PointF(300, 400));
            d.Rotate(new[] { 0 }, 1);
            using (Bitmap b = d.Render(0, 210, d.Gen))
                Assert.True(b.GetPixel(200, 10).GetBrightness() < 0.5f && b.GetPixel(10, 10).GetBrightness() > 0.5f);
        }
    }

    [Fact]
    public void DeleteAndMovePages()
    {
        using (PdfDoc d = Doc((100, 100), (200, 100), (300, 100), (400, 100)))
        {
            d.Delete(new[] { 3, 1 });
            Assert.Equal(new[] { 100f, 300f }, Widths(d));
            Assert.True(d.Move(new[] { 1 }, 0));
            Assert.Equal(new[] { 300f, 100f }, Widths(d));
        }
    }

    [Fact]
    public void DuplicateReverseAndInsertBlank()
    {
        using (PdfDoc d = Doc((100, 100), (200, 100), (300, 100)))
        {
            // Duplicate, as the handler does: the selection in document order, after its last page.
            Assert.Equal(2, d.InsertBytes(d.ExtractBytes(new[] { 1, 0 }), 2));
            Assert.Equal(new[] { 100f, 200f, 100f, 200f, 300f }, Widths(d));
            // Reverse pages 3..5: the span copied in the new order, deleted, put back.
            byte[] chunk = d.ExtractBytesKeepOrder(new[] { 4, 3, 2 });
            d.Delete(new[] { 2, 3, 4 });
            d.InsertBytes(chunk, 2);
            Assert.Equal(new[] { 100f, 200f, 300f, 200f, 100f }, Widths(d));
            d.InsertBlank(0, 50, 60);
            Assert.Equal(new SizeF(50, 60), d.Pages[0]);
            Assert.Equal(6, d.Count);
        }
    }

    [Fact]
    public void ExtractAndMergeWithBookmarks()
    {
        string part = Tmp("part.pdf"), merged = Tmp("merged.pdf");
        using (PdfDoc d = Doc((100, 100), (200, 100), (300, 100))) d.Extract(new[] { 2, 0 }, part);
        var parts = new List<KeyValuePair<string, byte[]>> {
            new KeyValuePair<string, byte[]>("one.pdf", File.ReadAllBytes(part)),
            new KeyValuePair<string, byte[]>("two.pdf", PdfiumTests.NewPdf((500, 100))) };
        Assert.Equal(3, PdfDoc.MergeBytes(parts, merged, true));
        using (PdfDoc m = new PdfDoc(merged))
        {
            Assert.Equal(new[] { 100f, 300f, 500f }, Widths(m));
            List<BmNode> bm = m.Bookmarks();
            Assert.Equal(new[] { "one", "two" }, bm.Select(b => b.Title));
            Assert.Equal(new[] { 0, 2 }, bm.Select(b => b.Page));
        }
    }

    [Fact]
    public void ImagesBecomePages()
    {
        byte[] jpg;
        using (Bitmap b = new Bitmap(300, 150))
        {
            using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
            jpg = Conv.Jpeg(b, 90);
            b.Save(Tmp("pic.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        var list = new List<PdfDoc.Jpeg> { new PdfDoc.Jpeg { Data = jpg, W = 300, H = 150 }, new PdfDoc.Jpeg { Data = jpg, W = 300, H = 150, Rot = 90 } };
        // 150 dpi pixels to points; a quarter turn swaps the sides; A4 follows the picture's orientation.
        using (PdfDoc d = new PdfDoc("x", PdfDoc.ImagesPdf(list, false))) Assert.Equal(new[] { new SizeF(144, 72), new SizeF(72, 144) }, d.Pages);
        using (PdfDoc d = new PdfDoc("x", PdfDoc.ImagesPdf(list, true))) Assert.Equal(new[] { new SizeF(842, 595), new SizeF(595, 842) }, d.Pages);
        using (PdfDoc d = new PdfDoc("x", Conv.ToPdf(Tmp("pic.png"), false))) Assert.Equal(new[] { new SizeF(144, 72) }, d.Pages);
    }

    [Fact]
    public void CropKeepsTheFramedPartAndRefusesATinyFrame()
    {
        using (PdfDoc d = Doc((600, 800)))
        {
            d.SetCrop(0, new RectangleF(100, 100, 200, 300));
            Assert.Equal(new SizeF(200, 300), d.Pages[0]);
            Assert.ThrowsAny<Exception>(() => d.SetCrop(0, new RectangleF(0, 0, 3, 100)));
            Assert.Equal(new SizeF(200, 300), d.Pages[0]);
        }
    }

    [Fact]
    public void HeaderWatermarkAndPageNumbersGoOnEveryPage()
    {
        using (PdfDoc d = Doc((595, 842), (595, 842)))
        {
            int[] all = { 0, 1 };
            d.AddOverlay(all, "Header", 1, 10, 20, false);
            d.AddOverlay(all, "DRAFT", 0, 40, 0, true);
            d.AddPageNumbers(all, i => "page " + (i + 1), 4, 10, 20);
            for (int i = 0; i < 2; i++)
            {
                PageText t = d.GetText(i);
                int h = t.Text.IndexOf("Header"), n = t.Text.IndexOf("page " + (i + 1));
                Assert.True(h >= 0 && n >= 0 && t.Text.Contains("DRAFT"), t.Text);
                Assert.True(t.Box[h].Y < 60 && t.Box[n].Y > 780);
            }
            int gen = d.Gen;
            d.AddOverlay(all, "  ", 0, 10, 10, false);    // blank text adds nothing
            Assert.Equal(gen, d.Gen);
        }
        // The font goes into the file once, not once a page.
        using (PdfDoc one = Doc((595, 842)), four = Doc((595, 842), (595, 842), (595, 842), (595, 842)))
        {
            long o = one.ToFileBytes().Length, f = four.ToFileBytes().Length;
            one.AddPageNumbers(new[] { 0 }, i => "1", 4, 10, 20);
            four.AddPageNumbers(new[] { 0, 1, 2, 3 }, i => (i + 1).ToString(), 4, 10, 20);
            Assert.True(four.ToFileBytes().Length - f < 1.5 * (one.ToFileBytes().Length - o));
        }
    }

    // The inventory page that Merge puts first: a line a document and the total, in one embedded copy of each face.
    [Fact]
    public void InventoryListsTheDocumentsWithOneCopyOfEachFont()
    {
        var items = new[] { "Claim", "Contract", "Receipt", "Power of attorney" }.Select((n, k) => new OpisItem { Name = n, Sheets = k + 1 }).ToList();
        Pdfium.Init();
        byte[] pdf = PdfDoc.OpisPdf("Inventory", items, true);
        using (PdfDoc d = new PdfDoc("o.pdf", pdf))
        {
            string text = d.GetText(0).Text;
            Assert.All(items, it => Assert.Contains(it.Name, text));
            Assert.Contains("10", text);
        }
        Assert.Equal(2, Regex.Matches(Encoding.ASCII.GetString(pdf), "/FontFile2").Count);
    }

    [Fact]
    public void BookmarksTreeRoundTrips()
    {
        using (PdfDoc d = Doc((100, 100), (100, 100), (100, 100)))
        {
            d.SetBookmarks(new List<BmNode> {
                new BmNode { Title = "Часть 1", Page = 0, Kids = { new BmNode { Title = "Глава", Page = 1 } } },
                new BmNode { Title = "End", Page = 2 } });
            using (PdfDoc r = new PdfDoc("x", d.ToBytes()))
            {
                List<BmNode> bm = r.Bookmarks();
                Assert.Equal(new[] { "Часть 1", "End" }, bm.Select(b => b.Title));
                Assert.Equal("Глава", bm[0].Kids.Single().Title);
                Assert.Equal(new[] { 0, 1, 2 }, new[] { bm[0].Page, bm[0].Kids[0].Page, bm[1].Page });
            }
            d.SetBookmarks(null);
            Assert.Empty(d.Bookmarks());
        }
        // An inner node of the page tree counts no pages, so the page can't be named: the entry
        // (as Merge writes it to the file) goes without a target and still reads back whole.
        byte[] tree = MainFormTests.Pdf("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Pages /Parent 2 0 R /Kids [4 0 R] /Count 0 >>", "<< /Type /Page /Parent 3 0 R /MediaBox [0 0 100 100] >>");
        var m = new MiniPdf(PdfDoc.OutlineBytes(tree, new List<BmNode> { new BmNode { Title = "Only", Page = 0 } }));
        var entry = (PdfDict)m.Resolve(((PdfDict)m.Resolve(((PdfDict)m.Resolve(m.Trailer["Root"]))["Outlines"]))["First"]);
        Assert.Equal(new[] { "Title", "Parent" }, entry.Select(e => e.Key));
    }

    [Fact]
    public void MarkerMarksAndNotesAreListedFoundAndRemoved()
    {
        using (PdfDoc d = Page(new[] { ("Hello marker", 50f, 100f) }))
        {
            RectangleF hello = Found(d, "Hello");
            d.AddHighlight(0, new List<RectangleF> { hello }, Color.Yellow);
            d.AddNote(0, new PointF(300, 400), "check this");
            List<PdfDoc.MarkHit> marks = d.ListMarks();
            Assert.Equal(2, marks.Count);
            Assert.Contains("Hello", marks[0].Line);
            Assert.Contains("check this", marks[1].Line);
            int k = d.NoteAt(0, new PointF(305, 402));
            string author;
            Assert.Equal("check this", d.NoteText(0, k, out author));
            Assert.Equal(-1, d.NoteAt(0, new PointF(10, 10)));
            PointF mid = new PointF(hello.X + hello.Width / 2, hello.Y + hello.Height / 2);
            Assert.True(d.MarkAt(0, mid));
            Assert.True(d.RemoveMarkAt(0, mid));
            Assert.Single(d.ListMarks());
        }
    }

    [Fact]
    public void AttachmentsRoundTripAndStayInTheFolder()
    {
        byte[] file = PdfDoc.WithAttachments(PdfiumTests.NewPdf((100, 100)), new List<KeyValuePair<string, byte[]>> {
            new KeyValuePair<string, byte[]>("a.txt", Encoding.ASCII.GetBytes("hello")),
            new KeyValuePair<string, byte[]>("b.bin", new byte[] { 1, 2, 3 }) });
        using (PdfDoc d = new PdfDoc("x", file))
        {
            List<PdfAttach> list = d.ListAttachments();
            Assert.Equal(new[] { "a.txt", "b.bin" }, list.Select(a => a.Name));
            Assert.Equal(new long[] { 5, 3 }, list.Select(a => a.Size));
            Assert.Equal(new byte[] { 1, 2, 3 }, d.AttachmentBytes(1));
            Assert.Empty(d.AttachmentBytes(7));
        }
        Assert.StartsWith(Dir, PdfDoc.SafeAttachPath(Dir, "../../etc/passwd"));
    }

    [Fact]
    public void FormFieldsAreAddedFilledFoundAndRemoved()
    {
        using (PdfDoc d = Doc((595, 842)))
        {
            d.AddFields(new[] { new FieldSpec { Page = 0, Kind = FieldSpec.Text, L = 100, B = 700, R = 300, T = 720, Name = "Name" } });
            PointF c = new PointF(200, 132);
            Assert.True(d.FormFieldAt(0, c) >= 0);
            d.FormMouse(0, c, 1, Keys.None);
            d.FormMouse(0, c, 2, Keys.None);
            foreach (char ch in "Ivan") d.FormChar(ch, Keys.None);
            d.FormCommit();
            Assert.Contains("Ivan", Encoding.ASCII.GetString(d.ToBytes()));
            Assert.Equal(1, d.RemoveFields(0, new RectangleF(90, 110, 230, 40)));
            Assert.Equal(-1, d.FormFieldAt(0, c));
        }
        // A blank to fill in: a thin line with clear space above it.
        using (PdfDoc d = Page(new (string, float, float)[0], (new RectangleF(100, 241, 200, 1), 0)))
        {
            FieldSpec f = d.FindFields(0).Single();
            Assert.Equal(FieldSpec.Text, f.Kind);
            Assert.True(Math.Abs(f.L - 100) < 6 && Math.Abs(f.R - 300) < 6 && Math.Abs(f.B - 601) < 6, f.L + " " + f.B + " " + f.R);
        }
    }

    [Fact]
    public void FindTextGivesThePlaceOnThePage()
    {
        using (PdfDoc d = Page(new[] { ("Договор поставки", 50f, 100f) }))
        {
            RectangleF r = Found(d, "ПОСТАВКИ");
            Assert.True(r.X > 80 && r.Bottom > 88 && r.Top < 104, r.ToString());
            Assert.Equal(-1, d.GetText(0).Low.IndexOf("купли", StringComparison.Ordinal));
        }
    }

    [Fact]
    public void PasswordProtectsOpensWithItAndUnlocks()
    {
        string f = Tmp("locked.pdf");
        File.WriteAllBytes(f, PdfCrypt.Encrypt(PdfiumTests.NewPdf((200, 200)), "secret", "owner", true, false, false));
        Assert.False(Assert.Throws<PasswordException>(() => new PdfDoc(f)).Wrong);
        Assert.True(Assert.Throws<PasswordException>(() => new PdfDoc(f, "wrong")).Wrong);
        using (PdfDoc d = new PdfDoc(f, "secret"))
        {
            Assert.Equal(1, d.Count);
            Assert.True(d.Encrypted && d.Restricted);
            // Saving puts the same protection back; unlocking writes the plain file.
            Assert.Throws<PasswordException>(() => new PdfDoc("x", d.ToFileBytes()));
            using (PdfDoc u = new PdfDoc("x", d.ToBytesNoSecurity())) Assert.True(u.Count == 1 && !u.Encrypted && u.FileRev < 0);
            Assert.ThrowsAny<Exception>(() => d.SetBookmarks(new List<BmNode>()));
        }
    }

    [Fact]
    public void SaveAsImagesWritesAPicturePerPage()
    {
        using (PdfDoc d = Doc((144, 72), (72, 144)))
        {
            Assert.Equal(2, d.SaveImages(new[] { 0, 1 }, Tmp("img"), false, 72));
            string[] files = Directory.GetFiles(Dir, "img*.png").OrderBy(x => x).ToArray();
            Assert.Equal(2, files.Length);
            using (Image a = Image.FromFile(files[0]), b = Image.FromFile(files[1]))
                Assert.Equal(new[] { new Size(144, 72), new Size(72, 144) }, new[] { a.Size, b.Size });
            // One page: no page suffix.
            Assert.Equal(1, d.SaveImages(new[] { 1 }, Tmp("one"), true, 150));
            using (Image a = Image.FromFile(Tmp("one.jpg"))) Assert.Equal(150, a.Width);
        }
    }

    [Fact]
    public void NormaliseToA4FitsOtherPagesAndSkipsA4()
    {
        using (PdfDoc d = Doc((612, 792), (PdfDoc.A4W, PdfDoc.A4H), (1000, 500)))
        {
            Assert.Equal(2, d.ToA4(new[] { 0, 1, 2 }, true, 10));
            Assert.True(d.Pages.All(PdfDoc.IsA4));
            Assert.True(d.Landscape(2) && !d.Landscape(0));
        }
    }

    [Fact]
    public void LineOfPiecesReadsAndReplacesAsOne()
    {
        using (PdfDoc d = Page(new[] { ("Hello", 50f, 100f), ("world", 95f, 100f), ("Far below", 50f, 300f) }))
        {
            List<PObj> objs = d.Objects(0);
            List<PObj> line = d.TextLine(0, objs.Single(o => o.Text.Trim() == "world"));
            Assert.Equal(new[] { "Hello", "world" }, line.Select(o => o.Text.Trim()));
            Assert.Single(d.TextLine(0, objs.Single(o => o.Text.Trim() == "Far below")));
            Assert.Equal("Hello world", PdfDoc.JoinLine(line));
            Assert.Equal("Hello world", d.LineText(0, line));
            // A find hit maps to its line; a place without text to none.
            Assert.Equal(line[0].Index, d.LineAt(0, Found(d, "world"))[0].Index);
            Assert.Null(d.LineAt(0, new RectangleF(400, 600, 20, 20)));
            // "t" and "h" are nowhere on the page in this font: the line is skipped and left as it was.
            Assert.False(d.TryReplaceLine(0, line, "Hello there"));
            Assert.Equal(3, d.Objects(0).Count);
            Assert.True(d.TryReplaceLine(0, line, "Hello world below"));
            Assert.Equal(new[] { "Far below", "Hello world below" }, d.Objects(0).Select(o => o.Text.Trim()).OrderBy(x => x));
            Assert.Contains("Hello world below", d.GetText(0).Text);
        }
    }

    [Fact]
    public void GroupsOfObjectsMoveInLayersAndDelete()
    {
        // 0: A 100 wide, 1: E far away, 2: C 80 wide, 3: D 70 wide; A, C and D overlap.
        using (PdfDoc d = Page(new (string, float, float)[0], (new RectangleF(50, 50, 100, 100), 200),
            (new RectangleF(400, 400, 20, 20), 0), (new RectangleF(50, 50, 80, 80), 100), (new RectangleF(50, 50, 70, 70), 50)))
        {
            Func<float[]> order = () => d.Objects(0).OrderBy(o => o.Index).Select(o => (float)Math.Round(o.Box.Width)).ToArray();
            // Forward past E, which does not overlap, to just above C.
            Assert.Equal(new[] { 2 }, d.ReorderMany(0, new List<int> { 0 }, 1));
            Assert.Equal(new[] { 20f, 80f, 100f, 70f }, order());
            // A and D back together below C, keeping their order.
            Assert.Equal(new[] { 1, 2 }, d.ReorderMany(0, new List<int> { 2, 3 }, -1));
            Assert.Equal(new[] { 20f, 100f, 70f, 80f }, order());
            // Nothing above the top object: it stays.
            Assert.Equal(new[] { 3 }, d.ReorderMany(0, new List<int> { 3 }, 1));
            d.DeleteMany(0, new List<int> { 1, 3 });
            Assert.Equal(new[] { 20f, 70f }, order());
        }
    }

    [Fact]
    public void UnderTextLetsTheLettersShowThrough()
    {
        // A white box drawn over the word hides it until the box goes under the text.
        RectangleF word = new RectangleF(40, 80, 120, 30);
        using (PdfDoc d = Page(new[] { ("Under", 50f, 100f) }, (word, 255)))
        {
            Assert.Equal(0, Ink(d, word));
            Assert.Equal(1, d.SetUnderText(0, 1, true));
            Assert.True(Ink(d, word) > 20);
            using (PdfDoc r = new PdfDoc("x", d.ToBytes())) Assert.True(Ink(r, word) > 20);
            Assert.Equal(new[] { 1 }, d.SetUnderTextMany(0, new List<int> { 1 }, false));
            Assert.Equal(0, Ink(d, word));
        }
    }

    [Fact]
    public void BrokenInputLeavesTheDocumentAsItWas()
    {
        byte[] junk = Encoding.ASCII.GetBytes("not a pdf at all");
        Assert.ThrowsAny<Exception>(() => new PdfDoc("x", junk));
        using (PdfDoc d = Doc((100, 100), (200, 100)))
        {
            Assert.ThrowsAny<Exception>(() => d.InsertBytes(junk, 1));
            Assert.ThrowsAny<Exception>(() => d.Load(junk));
            Assert.ThrowsAny<Exception>(() => d.ExtractBytesKeepOrder(new int[0]));
            Assert.Equal(new[] { 100f, 200f }, Widths(d));
            // Renders asked for an older generation are refused; the current one still draws.
            Assert.Null(d.Render(0, 50, d.Gen - 1));
            using (Bitmap b = d.Render(0, 50, d.Gen)) Assert.Equal(50, b.Width);
        }
        string outFile = Tmp("bad-merge.pdf");
        var parts = new List<KeyValuePair<string, byte[]>> {
            new KeyValuePair<string, byte[]>("ok.pdf", PdfiumTests.NewPdf((100, 100))), new KeyValuePair<string, byte[]>("bad.pdf", junk) };
        Assert.ThrowsAny<Exception>(() => PdfDoc.MergeBytes(parts, outFile));
        Assert.False(File.Exists(outFile));
    }
}
