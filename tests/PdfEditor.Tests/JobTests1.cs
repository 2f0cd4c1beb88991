using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// Shrink, compress to size, compare, merge and the hot folder, each through the member its dialog's
// OK, window or run calls, on files made here. No dialog is meant to open: one that does is closed
// and fails the test.
[Collection("settings")]
public class JobTests1 : JobTestBase
{
    // Text and page numbers need a font where the program looks for installed ones: DocTests puts it there.
    static JobTests1() { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DocTests).TypeHandle); }
    public JobTests1() : base("jobs1-") { }

    public override void Dispose()
    {
        Cfg.Set("ГорячаяПапка", "");
        base.Dispose();
    }

    string Tmp(string name) { return Path.Combine(dir, name); }

    // A photo of coloured noise, w × h pixels, as JPEG of high quality.
    static byte[] Noise(int w, int h, int seed)
    {
        var rnd = new Random(seed);
        using (var b = new Bitmap(w, h, PixelFormat.Format24bppRgb))
        {
            BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] px = new byte[d.Stride * h];
            rnd.NextBytes(px);
            Marshal.Copy(px, 0, d.Scan0, px.Length);
            b.UnlockBits(d);
            return Conv.Jpeg(b, 95);
        }
    }

    // A scan-like PDF: one noise photo a page at 150 dpi (600 × 800 px is 288 × 384 pt).
    static byte[] Scan(int pages)
    {
        var list = new List<PdfDoc.Jpeg>();
        for (int i = 0; i < pages; i++) list.Add(new PdfDoc.Jpeg { Data = Noise(600, 800, i), W = 600, H = 800 });
        return PdfDoc.ImagesPdf(list, false);
    }

    // ---------------------------------------------------------------- Shrink

    [Fact]
    public void ShrinkLevelsLeaveAScanAloneOrRecompressOrResampleIt()
    {
        byte[] src = Scan(2);
        // Weak: a 150 dpi JPEG is neither over 300 dpi nor counted as fat; only the file is saved anew.
        Shrink.Result weak = Shrink.Run(src, 0, null);
        Assert.True(weak.After > src.Length - 100, src.Length + " " + weak.After);
        Assert.Equal(2, weak.Images);
        Assert.Equal(0, weak.Changed);
        // Medium: the same resolution, JPEG made lighter; strong: down to 100 dpi as well.
        Shrink.Result medium = Shrink.Run(src, 1, null), strong = Shrink.Run(src, 2, null);
        Assert.Equal(2, medium.Changed);
        Assert.Equal(2, strong.Changed);
        Assert.True(medium.After < src.Length && strong.After < medium.After, src.Length + " " + medium.After + " " + strong.After);
        using (var d = new PdfDoc("x", strong.Data)) Assert.Equal(new[] { new SizeF(288, 384), new SizeF(288, 384) }, d.Pages);
        // The picture is redrawn at 100 dpi: 600 px over 4 inches become 400.
        Assert.Equal(400u, ImageWidth(strong.Data));
        Assert.Equal(600u, ImageWidth(medium.Data));
    }

    // pixel width of the first picture on the first page
    static uint ImageWidth(byte[] pdf)
    {
        lock (Pdfium.Sync)
        {
            IntPtr mem = Marshal.AllocHGlobal(pdf.Length);
            Marshal.Copy(pdf, 0, mem, pdf.Length);
            IntPtr doc = Pdfium.FPDF_LoadMemDocument64(mem, (UIntPtr)pdf.Length, null), page = Pdfium.FPDF_LoadPage(doc, 0);
            uint w = 0, h;
            for (int k = 0; k < Pf.FPDFPage_CountObjects(page) && w == 0; k++)
            {
                IntPtr o = Pf.FPDFPage_GetObject(page, k);
                if (Pf.FPDFPageObj_GetType(o) == 3) Pf.FPDFImageObj_GetImagePixelSize(o, out w, out h);
            }
            Pdfium.FPDF_ClosePage(page);
            Pdfium.FPDF_CloseDocument(doc);
            Marshal.FreeHGlobal(mem);
            return w;
        }
    }

    [Fact]
    public void CompressToSizeGivesAFileUnderTheLimit()
    {
        byte[] src = Scan(1);
        long max = src.Length / 2;
        Shrink.Result r = Shrink.ToSize(src, max, false, null);
        Assert.True(r.Fits);
        Assert.True(r.After <= max && r.After == r.Data.Length);
        Assert.Equal(1, PdfDoc.CountPages(r.Data));
        Assert.NotEqual(Lng.T("300 точек"), r.Level);    // the first step does not touch a 150 dpi JPEG
    }

    [Fact]
    public void ShrinkRulesAndErrorPaths()
    {
        byte[] src = Scan(1);
        // Under the limit and no grey wanted: the file itself, untouched.
        Shrink.Result same = Shrink.ToSize(src, src.Length, false, null);
        Assert.Same(src, same.Data);
        Assert.Equal(Lng.T("без сжатия"), same.Level);
        // A limit nothing reaches: the smallest try is handed back, marked as not fitting.
        Shrink.Result far = Shrink.ToSize(src, 1000, false, null);
        Assert.False(far.Fits);
        Assert.True(far.After < src.Length && far.After > 1000);
        Assert.Equal(Lng.T("72 точки"), far.Level);
        // Grey is done even under the limit: the colours are gone from the picture.
        Shrink.Result grey = Shrink.ToSize(src, long.MaxValue, true, null);
        Assert.True(grey.Fits && grey.Changed == 1);
        Assert.EndsWith(Lng.T(", серый"), grey.Level);
        using (var d = new PdfDoc("x", grey.Data))
        using (Bitmap b = d.Render(0, 288, d.Gen))
            for (int x = 10; x < 280; x += 37)
            {
                Color c = b.GetPixel(x, 100);
                Assert.True(Math.Abs(c.R - c.G) < 12 && Math.Abs(c.G - c.B) < 12, c.ToString());
            }
        // A text-only file: no pictures, nothing to gain.
        Shrink.Result text = Shrink.Run(PdfiumTests.NewPdf((595, 842)), 2, null);
        Assert.True(text.Images == 0 && text.Changed == 0);
        // Stopped from the progress callback: no result, also through the size ladder.
        Assert.Null(Shrink.Run(src, 2, (p, n) => false));
        Assert.Null(Shrink.ToSize(src, 1000, false, (p, n) => false));
        // Not a PDF: refused with the reason.
        Assert.Equal(Lng.T("файл не открылся для сжатия"),
            Assert.ThrowsAny<Exception>(() => Shrink.Run(Encoding.ASCII.GetBytes("not a pdf"), 1, null)).Message);
    }

    // ---------------------------------------------------------------- Compare

    // One A4 page with the lines of text.
    static PdfDoc Text(string name, params string[] lines)
    {
        var d = new PdfDoc(name, PdfiumTests.NewPdf((595, 842)));
        d.AddText(0, new PointF(50, 60), string.Join("\n", lines), 12, Color.Black, "DejaVu Sans", false, false);
        return d;
    }

    // What the comparison window works out once it is shown: its list of differences and the line above it.
    static List<CompareForm.Item> Compare(PdfDoc older, PdfDoc newer, out string info, Bg.Run run = null)
    {
        using (var f = new CompareForm(older, "old.pdf", newer, "new.pdf"))
        {
            object c = Call(f, "CompareDocs", run ?? new Bg.Run());
            info = Get<string>(c, "Info");
            return Get<List<CompareForm.Item>>(c, "Items");
        }
    }

    const string Words = "one two three four five six seven eight nine ten";

    [Fact]
    public void CompareListsTheChangedAndTheAddedWordsWithTheirPlaces()
    {
        string info;
        using (PdfDoc a = Text("old.pdf", Words, "alpha beta gamma delta epsilon", Words))
        using (PdfDoc b = Text("new.pdf", Words, "alpha BETA omega delta epsilon", Words + " eleven"))
        {
            List<CompareForm.Item> items = Compare(a, b, out info);
            // A word in other capitals is the same word.
            Assert.Equal(new[] { Lng.T("стр. ") + "1: «gamma» → «omega»", Lng.T("стр. ") + "1: " + Lng.T("добавлено «") + "eleven»" }, items.Select(i => i.Text));
            Assert.Equal(Lng.T("Отличий: ") + 2, info);
            // Each side points at the word on its page; an addition at the very end has no place in the older file.
            Assert.Equal(b.GetText(0).Rects(b.GetText(0).Text.IndexOf("omega"), b.GetText(0).Text.IndexOf("omega") + 5)[0], items[0].BoxB);
            Assert.True(items[0].PageA == 0 && items[0].BoxA.Y > 60 && items[0].BoxA.Y < 100, items[0].BoxA.ToString());
            Assert.Equal(-1, items[1].PageA);
            Assert.Equal(0, items[1].PageB);
        }
    }

    [Fact]
    public void CompareRulesAndErrorPaths()
    {
        string info;
        // The same words: no differences, said so.
        using (PdfDoc a = Text("a.pdf", Words, Words, Words))
        using (PdfDoc b = Text("b.pdf", Words, Words.ToUpperInvariant(), Words))
        {
            Assert.Empty(Compare(a, b, out info));
            Assert.Equal(Lng.T("Отличий нет") + Lng.T(" (по тексту)"), info);
            // Stopped by the user: the comparison gives up at once.
            var stopped = new Bg.Run { cancel = true };
            Assert.Throws<OperationCanceledException>(() => Compare(a, b, out info, stopped));
        }
        // Without text the pages are compared as pictures: a black square is found where it is,
        // and a page more in one file is reported.
        using (PdfDoc a = new PdfDoc("a.pdf", PdfiumTests.NewPdf((600, 800))))
        using (PdfDoc b = new PdfDoc("b.pdf", PdfiumTests.NewPdf((600, 800), (600, 800))))
        {
            var black = new Bitmap(10, 10);
            using (Graphics g = Graphics.FromImage(black)) g.Clear(Color.Black);
            b.PasteObj(0, new ObjClip { Type = 3, Bmp = black, Size = new SizeF(60, 60) }, new RectangleF(300, 400, 60, 60));
            List<CompareForm.Item> items = Compare(a, b, out info);
            Assert.Equal(new[] { Lng.T("стр. ") + "1" + Lng.T(": отличие на картинке"), Lng.T("разное число страниц: ") + 1 + Lng.T(" и ") + 2 }, items.Select(i => i.Text));
            RectangleF box = items[0].BoxB;
            Assert.True(box.Contains(new RectangleF(305, 405, 50, 50)) && box.Width < 90 && box.Height < 90, box.ToString());
            Assert.StartsWith(Lng.T("Отличий: ") + 2 + Lng.T(" (по картинке"), info);
        }
        // The word lists themselves: ё is е, and too many changes for the limit give no script at all.
        using (PdfDoc a = Text("a.pdf", "ёлка зелёная"))
        using (PdfDoc b = Text("b.pdf", "елка зеленая дом"))
        {
            List<Diff.Tok> ta = Diff.Tokens(a, null), tb = Diff.Tokens(b, null);
            Assert.Equal(new[] { new[] { 2, 2, 2, 3 } }, Diff.Run(ta, tb, 10));
            Assert.Null(Diff.Run(ta, tb, 0));
        }
    }

    // ---------------------------------------------------------------- Merge

    string Pdf(string name, params (double w, double h)[] pages) { File.WriteAllBytes(Tmp(name), PdfiumTests.NewPdf(pages)); return Tmp(name); }

    string Png(string name, int w, int h)
    {
        using (var b = new Bitmap(w, h))
        {
            using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
            b.Save(Tmp(name), ImageFormat.Png);
        }
        return Tmp(name);
    }

    // The merge window with its files loaded (shown, not modal), as the user sees it before OK.
    static MergeDialog Merging(int pages, params string[] files)
    {
        Cfg.Set("ОбъединениеОпись", "0");
        Cfg.Set("ОбъединениеПросмотр", "0");
        var d = new MergeDialog(files);
        d.Show();
        Until(() => Get<HashSet<int>>(d, "pend").Count == 0 && Get<PdfDoc>(d, "doc") != null && Get<PdfDoc>(d, "doc").Count == pages);
        return d;
    }

    // What OK runs on the window's page list; the window reports back when the file is written.
    static void MergeNow(MergeDialog d)
    {
        Call(d, "Run");
        Until(() => d.DialogResult == DialogResult.OK);
    }

    static void Outline(string file, string[] titles, int[] pages)
    {
        using (var m = new PdfDoc(file))
        {
            List<BmNode> bm = m.Bookmarks();
            Assert.Equal(titles, bm.Select(x => x.Title));
            Assert.Equal(pages, bm.Select(x => x.Page));
        }
    }

    [Fact]
    public void MergeJoinsTheFilesInNameOrderWithABookmarkEachAndPicturesOnA4()
    {
        Cfg.Set("ОбъединениеA4", "1");
        Cfg.Set("ОбъединениеЗакладки", "1");
        using (MergeDialog d = Merging(4, Png("photo.png", 300, 400), Pdf("10.pdf", (300, 300), (310, 300)), Pdf("2.pdf", (200, 300))))
        {
            // "2" goes before "10"; the result is named after the first file.
            Assert.Equal(Tmp("2 (объединённый).pdf"), d.OutPath);
            MergeNow(d);
            Assert.Equal(4, d.Pages);
            Assert.Equal(new[] { Tmp("2.pdf"), Tmp("10.pdf"), Tmp("photo.png") }, d.Files);
        }
        using (var m = new PdfDoc(Tmp("2 (объединённый).pdf")))
            Assert.Equal(new[] { new SizeF(200, 300), new SizeF(300, 300), new SizeF(310, 300), new SizeF(595, 842) }, m.Pages);
        Outline(Tmp("2 (объединённый).pdf"), new[] { "2", "10", "photo" }, new[] { 0, 1, 3 });
    }

    [Fact]
    public void MergeLeavesOutWhatItCannotTakeAndFollowsThePagesAsArranged()
    {
        Cfg.Set("ОбъединениеA4", "1");
        Cfg.Set("ОбъединениеЗакладки", "1");
        File.WriteAllText(Tmp("broken.pdf"), "not a pdf");
        File.WriteAllText(Tmp("notes.txt"), "text");
        string a = Pdf("a.pdf", (100, 100));
        using (MergeDialog d = Merging(4, a, Pdf("b.pdf", (200, 100), (210, 100)), Tmp("broken.pdf"), Tmp("notes.txt"), a, Png("photo.png", 300, 400)))
        {
            // The broken file is named in the window; the text file and the repeat are never taken.
            Assert.Contains("broken.pdf", Get<string>(d, "lastError"));
            Assert.Equal(new[] { a, Tmp("b.pdf"), Tmp("photo.png") }, d.Files);
            // Pictures switched to their own size are made again in their place.
            Get<ComboBox>(d, "pageMode").SelectedIndex = 1;
            Until(() => Get<HashSet<int>>(d, "pend").Count == 0 && Get<PdfDoc>(d, "doc").Pages[3] == new SizeF(144, 192));
            // Page 1 of "a" put between the pages of "b", the picture removed: "b" is cut in two runs,
            // each with its bookmark, and the picture is not in the list of files.
            Call(d, "MovePages", new[] { 0 }, 1);
            Call(d, "RemovePages", new[] { 3 });
            Assert.Equal(new[] { Tmp("b.pdf"), a }, d.Files);
            MergeNow(d);
            Assert.Equal(3, d.Pages);
        }
        using (var m = new PdfDoc(Tmp("a (объединённый).pdf"))) Assert.Equal(new[] { 200f, 100f, 210f }, m.Pages.Select(p => p.Width));
        Outline(Tmp("a (объединённый).pdf"), new[] { "b", "a", "b" }, new[] { 0, 1, 2 });
        // A name typed while the window holds no file stays when files come.
        using (var d = new MergeDialog(new[] { Tmp("notes.txt") }))
        {
            d.Show();
            Get<TextBox>(d, "outBox").Text = Tmp("mine.pdf");
            d.AddLate(new[] { a });
            Until(() => Get<HashSet<int>>(d, "pend").Count == 0);
            Assert.Equal(Tmp("mine.pdf"), d.OutPath);
        }
    }

    // ---------------------------------------------------------------- Hot folder

    // The hot folder's settings as its window stores them: no OCR (no recogniser here), the rest as given.
    void Hot(string shrink = "-1", bool gray = false, int maxMb = 0, bool numbers = false)
    {
        Directory.CreateDirectory(Tmp("hot"));
        Cfg.Set("ГорячаяПапка", Tmp("hot"));
        Cfg.Set("ГорячаяРаспознать", "0");
        Cfg.Set("ГорячаяСжать", shrink);
        Cfg.Set("ГорячаяСерый", gray ? "1" : "0");
        Cfg.Set("ГорячаяМаксМБ", maxMb.ToString());
        Cfg.Set("ГорячаяНомера", numbers ? "1" : "0");
    }

    string Hot(string sub, string name) { return Path.Combine(Tmp("hot"), sub, name); }

    [Fact]
    public void HotFolderShrinksAndNumbersADroppedPdfAndSetsTheBrokenOneAside()
    {
        Hot(shrink: "2", numbers: true);
        byte[] scan = Scan(2);
        File.WriteAllBytes(Hot("", "scan.pdf"), scan);
        File.WriteAllText(Hot("", "broken.pdf"), "not a pdf");
        Assert.Equal(Lng.T("обработано: ") + 1 + Lng.T(", с ошибкой: ") + 1, HotFolder.ProcessOnce(null));
        Assert.Empty(Directory.GetFiles(Tmp("hot")));
        Assert.Equal(scan, File.ReadAllBytes(Hot("Исходные", "scan.pdf")));
        byte[] done = File.ReadAllBytes(Hot("Готово", "scan.pdf"));
        Assert.True(done.Length < scan.Length * 3 / 4, scan.Length + " → " + done.Length);
        using (var d = new PdfDoc(Hot("Готово", "scan.pdf")))
            Assert.Equal(new[] { "1", "2" }, new[] { d.GetText(0).Text.Trim(), d.GetText(1).Text.Trim() });
        Assert.Contains("scan.pdf — " + Lng.T("Сжать") + ": " + Lng.T("сделано"), HotFolder.LastReport);
        Assert.True(File.Exists(Hot("Ошибки", "broken.pdf")));
        Assert.True(File.ReadAllText(Hot("Ошибки", "broken" + Lng.T(" — причина.txt"))).Length > 0);
        Assert.Contains("scan.pdf", File.ReadAllText(HotFolder.NamesLog));
    }

    [Fact]
    public void HotFolderRulesAndErrorPaths()
    {
        Cfg.Set("ГорячаяПапка", Tmp("none"));
        Assert.Equal(Lng.T("папка не выбрана или не найдена"), HotFolder.ProcessOnce(null));
        Hot(maxMb: 5, gray: false);
        Assert.Equal(Lng.T("новых файлов нет"), HotFolder.ProcessOnce(null));

        // Under the size limit: written as it is, beside the earlier result of the same name.
        // A file with restrictions keeps them; one under a password goes to the errors with the reason.
        Directory.CreateDirectory(Path.Combine(Tmp("hot"), "Готово"));
        File.WriteAllText(Hot("Готово", "small.pdf"), "earlier");
        File.WriteAllBytes(Hot("", "small.pdf"), PdfiumTests.NewPdf((595, 842)));
        File.WriteAllBytes(Hot("", "locked.pdf"), PdfCrypt.Encrypt(PdfiumTests.NewPdf((595, 842)), "", "owner", false, true, true));
        File.WriteAllBytes(Hot("", "secret.pdf"), PdfCrypt.Encrypt(PdfiumTests.NewPdf((595, 842)), "pw", null, true, true, true));
        Assert.Equal(Lng.T("обработано: ") + 2 + Lng.T(", с ошибкой: ") + 1, HotFolder.ProcessOnce(null));
        Assert.Contains("small.pdf — " + string.Format(Lng.T("Ужать до {0} МБ"), 5) + ": " + Lng.T("пропущено: уже меньше лимита"), HotFolder.LastReport);
        using (var d = new PdfDoc(Hot("Готово", "small (2).pdf"))) Assert.Equal(1, d.Count);
        Assert.NotNull(new MiniPdf(File.ReadAllBytes(Hot("Готово", "locked.pdf"))).Trailer["Encrypt"]);
        Assert.Equal(Lng.T("файл под паролем"), File.ReadAllText(Hot("Ошибки", "secret" + Lng.T(" — причина.txt"))));

        // Grey asked for a file without pictures: nothing to turn grey, and the report says so.
        Hot(gray: true);
        File.WriteAllBytes(Hot("", "text.pdf"), PdfiumTests.NewPdf((595, 842)));
        HotFolder.ProcessOnce(null);
        Assert.Contains("text.pdf — " + Lng.T("Серый") + ": " + Lng.T("пропущено: нет картинок"), HotFolder.LastReport);

        // Another run holds the folder: this one leaves it alone.
        File.WriteAllBytes(Hot("", "later.pdf"), PdfiumTests.NewPdf((595, 842)));
        using (var held = new ManualResetEvent(false))
        using (var release = new ManualResetEvent(false))
        {
            var t = new Thread(() => { using (var mx = new Mutex(false, "ConstructPDF-HotFolder-" + Environment.UserName)) { mx.WaitOne(); held.Set(); release.WaitOne(); mx.ReleaseMutex(); } });
            t.Start();
            held.WaitOne();
            Assert.Equal(Lng.T("папка уже обрабатывается"), HotFolder.ProcessOnce(null));
            release.Set();
            t.Join();
        }
        // A scheduled run in another process leaves it alone too.
        using (Stream held = Ipc.Lock("ConstructPDF-HotFolder-" + Environment.UserName))
            Assert.Equal(0, Launch("--hot-folder"));
        Assert.True(File.Exists(Hot("", "later.pdf")));
    }

    [Fact]
    public void HotFolderScheduleCreatesReportsAndDeletesItsTaskInTheScheduler()
    {
        Hot();
        Cfg.Set("ГорячаяСледить", "0");
        Cfg.Set("ГорячаяМинут", "30");
        string tasks = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "schtasks.tasks");
        // The window asks the scheduler (stubs/schtasks.exe) whether the task is there; Save
        // creates it when the box is ticked and deletes it when the box is cleared.
        foreach (bool on in new[] { true, false })
            using (var h = new HotFolderForm())
            {
                h.Show();
                Until(() => Get<bool>(h, "schedKnown"));
                CheckBox sched = Get<CheckBox>(h, "sched");
                Assert.Equal(!on, sched.Checked);
                sched.Checked = on;
                h.Controls.OfType<Button>().First(b => b.Text == Lng.T("Сохранить")).PerformClick();
                Assert.Equal(on ? 0 : 1, HotFolder.QuerySchedule());
                if (on) Assert.Equal(HotFolder.TaskName + "\t30\t\"" + Application.ExecutablePath + "\" --hot-folder\n", File.ReadAllText(tasks));
            }
    }
}
