/*
 * Exercises the stamp layout library, stamp rendering, the shortcut table, update checks,
 * checksummed downloads and archive extraction through their public calls, plus one private field
 * read by reflection. The tests share configuration and data-folder files, so they sit in the
 * "settings" collection, whose members xUnit never runs in parallel with one another. Several
 * tests change global state: the language, Mchd.Current, and the skip and later settings of Upd.
 * Each restores it in a finally block, so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

[Collection("settings")]
public class DialogTests
{
    /// <summary>
    /// Counts pixels that are mostly opaque and dark in all three channels, so a clear background
    /// and pale anti-aliased edges don't count. The tests use the result only as drawn versus blank
    /// (over 500, over 0 or exactly 0), never as an exact figure.
    /// </summary>
    static int Ink(Bitmap b)
    {
        int n = 0;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++) { Color c = b.GetPixel(x, y); if (c.A > 128 && c.R < 100 && c.G < 100 && c.B < 100) n++; }
        return n;
    }

    [Fact]
    public void StampLayoutIsEditedSavedAndLoadedBack()
    {
        // StampLib.Ep is reached through a static member, so the saves and loads below act on the
        // same library that the rest of the program sees.
        StampLib lib = StampLib.Ep;
        lib.Load();
        // Load must leave exactly as many layouts as Builtin returns before anything is edited.
        Assert.Equal(lib.Builtin().Count, lib.All.Count);
        StampLayout l = lib.Builtin()[0];
        // Every field that Save must write is set to a non-default value, so the round trip checks
        // each one. These include a half-transparent border colour and Cyrillic text with a
        // separator and placeholders.
        l.Name = "Мой макет"; l.WidthMm = 80.5f; l.Border = Color.FromArgb(200, 10, 20, 30); l.Transparent = false; l.Logo = "герб.png";
        l.Lines.Add(new StampLine { Text = "Вх. № {Номер} | {Дата}", Bold = true, Band = true, Size = 130, Align = 2 });
        // Only two layouts are saved, the second built-in one first, so a reloaded count of 2
        // shows that the file replaced the list.
        lib.All = new List<StampLayout> { lib.Builtin()[1], l };
        lib.Save();
        // Emptying All after setting Current forces the getter to reload, and Current is then
        // matched among the loaded layouts rather than returned as l itself.
        lib.Current = l;
        lib.All = new List<StampLayout>();

        StampLayout r = lib.Current;                 // loads from the file
        Assert.Equal(2, lib.All.Count);
        Assert.Equal("Мой макет", r.Name);
        Assert.Equal(80.5f, r.WidthMm);
        // ToArgb compares only the four channels, since Color equality also weighs how the value
        // was made.
        Assert.Equal(l.Border.ToArgb(), r.Border.ToArgb());
        Assert.False(r.Transparent);
        Assert.Equal("герб.png", r.Logo);
        StampLine last = r.Lines[r.Lines.Count - 1];
        Assert.Equal("Вх. № {Номер} | {Дата}", last.Text);
        Assert.True(last.Bold && last.Band);
        Assert.Equal(130, last.Size);
        Assert.Equal(2, last.Align);
        // StampLayouts.Current must return the very object that the library now holds as current.
        Assert.Same(r, StampLayouts.Current);

        // In English the grid shows the alignments translated; editing a line's text keeps them.
        Theme.Apply("Песочная");
        // The language is switched before the form is built so that the grid shows translated
        // alignment names. The finally block switches back to Russian and clears Lng.En, so later
        // tests see the default text.
        Cfg.Set("Язык", "en"); Lng.Init();
        try
        {
            using (var f = new StampEditorForm(null, "Мой макет"))
            {
                f.Show();
                // Single throws unless the editor holds exactly one grid.
                DataGridView grid = f.Controls.OfType<DataGridView>().Single();
                // Only the text cell of the last row is changed; that row is the one added above
                // with Align 2. Its translated alignment cell must not be read back as a different
                // value.
                grid.Rows[grid.Rows.Count - 1].Cells[0].Value = "Вх. №";
                // The working copy is the private field named work, read by reflection, so
                // renaming that field breaks this test.
                var work = (List<StampLayout>)typeof(StampEditorForm).GetField("work", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Assert.Equal(2, work.Single(w => w.Name == "Мой макет").Lines.Last().Align);
            }
        }
        finally { Cfg.Set("Язык", "ru"); Lng.En = false; }

        // An empty file falls back to the built-in layouts; a name that is gone falls back to the first.
        File.WriteAllText(Path.Combine(App.DataDir, "Макеты подписи.txt"), "; пусто\r\n");
        // Current still names the custom layout, which the rewritten file no longer has, so Load
        // must fall back to the first built-in layout.
        lib.Load();
        Assert.Equal(lib.Builtin()[0].Name, lib.Current.Name);
    }

    [Fact]
    public void RenderedStampShowsTheFilledFieldsAndDropsEmptyOnes()
    {
        // BorderMm 0 on a default, transparent layout leaves the bold owner line as the only thing
        // that can put ink on the bitmap.
        StampLayout l = new StampLayout { BorderMm = 0, Text = Color.Black, Lines = { new StampLine { Text = "{Владелец}", Bold = true } } };
        StampData d = new StampData { Owner = "ИВАНОВ И. И.", Number = "17" };
        // Fill replaces known fields with their values and leaves an unknown placeholder exactly
        // as typed. A known but unset field, the organisation here, becomes an empty string.
        Assert.Equal("Вх. № 17, {Нет такого}, ", d.Fill("Вх. № {Номер}, {Нет такого}, {Организация}"));
        using (Bitmap b = StampLayouts.Render(l, d, 400, 150))
        {
            Assert.Equal(400, b.Width);
            // 500 dark pixels is a loose bound for one bold line at this size; it only separates
            // drawn from blank.
            Assert.True(Ink(b) > 500);
            Assert.Equal(0, b.GetPixel(1, 1).A);     // transparent layout: clear background
        }
        // With its only field empty, the whole line is dropped, so the bitmap has no ink at all.
        d.Owner = "";
        using (Bitmap b = StampLayouts.Render(l, d, 400, 150)) Assert.Equal(0, Ink(b));
        // Making the layout opaque and giving it a 1 mm black frame means the centre must come out
        // white and the top row dark.
        l.Transparent = false; l.BorderMm = 1; l.Border = Color.Black;
        using (Bitmap b = StampLayouts.Render(l, d, 400, 150))
        {
            // The centre point (200, 75) lies clear of the frame, and the text line is empty, so
            // only the background shows there.
            Assert.Equal(Color.White.ToArgb(), b.GetPixel(200, 75).ToArgb());
            Assert.True(b.GetPixel(200, 1).R < 100);  // the frame
        }
    }

    [Fact]
    public void OfficeStampFillsItsLayoutsFromTheFormData()
    {
        // Every field is set, so each placeholder in the office layouts has a value to fill.
        StampData d = new StampData { When = new DateTime(2024, 3, 5), Number = "17-вх", Owner = "Петрова А. А.", Title = "Секретарь", Org = "ООО «Тест»" };
        // Picks the first built-in office layout that uses the number field. The asserts find the
        // number, the date in day.month.year form and the organisation as a whole line.
        StampLayout got = StampLib.Office.Builtin().First(l => l.Lines.Exists(x => x.Text.Contains("{Номер}")));
        string[] lines = got.Lines.Select(x => d.Fill(x.Text)).ToArray();
        Assert.Contains(lines, s => s.Contains("17-вх"));
        Assert.Contains(lines, s => s.Contains("05.03.2024"));
        Assert.Contains("ООО «Тест»", lines);
        // With full data, every office layout must draw something; any ink at all passes.
        foreach (StampLayout l in StampLib.Office.Builtin())
            using (Bitmap b = StampLayouts.Render(l, d, 300, 120)) Assert.True(Ink(b) > 0);

        // Without a certificate the sample data is used; the power of attorney comes from Mchd.Current.
        try
        {
            // Mchd.Current is global, so it is reset in finally; otherwise the last assert and
            // later tests would still see this power of attorney.
            Mchd.Current = new Mchd { Number = "77" };
            StampData s = StampData.From_(null);
            // The expected title goes through Lng.T, so the check holds in either language.
            Assert.Equal(Lng.T("Генеральный директор"), s.Fill("{Должность}"));
            Assert.Contains("77", s.Fill("{Доверенность}"));
        }
        finally { Mchd.Current = null; }
        // Once Mchd.Current is cleared, the power-of-attorney field fills to an empty string.
        Assert.Equal("", StampData.From_(null).Fill("{Доверенность}"));
    }

    [Fact]
    public void ShortcutTableGrowsWithRowsAndWhenNarrow()
    {
        // One font for every table keeps the measured heights comparable.
        using (Font f = new Font(FontFamily.GenericSansSerif, 9f))
        {
            var one = new List<KeyTable.Group> { new KeyTable.Group("Файл", new KeyTable.Row("Открыть", "Ctrl+O")) };
            var three = new List<KeyTable.Group> { new KeyTable.Group("Файл", new KeyTable.Row("Открыть", "Ctrl+O"), new KeyTable.Row("Повторить", "Ctrl+Y", "Ctrl+Shift+Z"), new KeyTable.Row("Печать", "Ctrl+P")) };
            // two is three's group plus a second group, not a two-row list, so it must need the
            // most height.
            var two = new List<KeyTable.Group>(three) { new KeyTable.Group("Вид", new KeyTable.Row("Панель страниц", "F4")) };
            // Need(width) gives the height that the table wants at that width. One row, then three
            // rows, then an added group must each need more.
            int h1 = new KeyTable(one, f).Need(500), h3 = new KeyTable(three, f).Need(500), h4 = new KeyTable(two, f).Need(500);
            Assert.True(h1 > 0 && h3 > h1 && h4 > h3);
            // The description is far wider than 200 pixels, so it must wrap and need more height
            // at 200 than at 900.
            var longRow = new List<KeyTable.Group> { new KeyTable.Group("Правка", new KeyTable.Row("Удалить страницу или объект, выделенный на листе или в панели страниц", "Delete")) };
            KeyTable kt = new KeyTable(longRow, f) { Width = 200 };
            Assert.True(kt.Need(200) > kt.Need(900));
            kt.Height = kt.Need(200);
            // Drawing at the measured size must not throw; the bitmap itself isn't inspected.
            using (Bitmap b = new Bitmap(kt.Width, kt.Height)) kt.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
        }
    }

    [Fact]
    public void VersionJsonIsParsedAndOfferedOnlyWhenDue()
    {
        string sha = new string('a', 64);
        // Info parses the version JSON. Url comes back as Support.Site although the JSON has no
        // url key, and the setup link on that site is kept. The zip link on another host comes
        // back null, along with its checksum.
        UpdInfo u = Support.Info("{\"version\": \"9.9\", \"notes\": \"Быстрее\", \"whatsnew\": \"- Первое\\n\\n• Второе\\n\", \"sha256\": \"" + sha + "\", "
            + "\"setup_url\": \"" + Support.Site + "/setup.exe\", \"zip_url\": \"https://elsewhere.example/a.zip\", \"zip_sha256\": \"12\"}");
        Assert.Equal("9.9", u.Ver);
        Assert.Equal(Support.Site, u.Url);
        Assert.Equal("Быстрее", u.Notes);
        // whatsnew is split into lines, dropping blank lines and leading "-" or "•" bullets.
        Assert.Equal(new[] { "Первое", "Второе" }, u.NewsLines);
        Assert.Equal(sha, u.Sha);
        Assert.Equal(Support.Site + "/setup.exe", u.SetupUrl);
        Assert.Null(u.ZipUrl);
        Assert.Null(u.ZipSha);
        // JSON without a version yields null instead of an UpdInfo.
        Assert.Null(Support.Info("{\"url\": \"x\"}"));
        Assert.Empty(new UpdInfo().NewsLines);

        // A portable copy updates in the program only with the archive's link and checksum.
        Assert.False(Upd.Installed);
        Assert.False(Upd.CanInApp(u));
        u.ZipUrl = Support.Site + "/a.zip"; u.ZipSha = sha;
        Assert.True(Upd.CanInApp(u));

        try
        {
            // Due is true for a newer version and false for the current one or one that doesn't
            // parse. Skip hides only the version it names, so 10.0 is still due. Later(1) hides
            // updates until Later(0) clears it.
            Assert.True(Upd.Due(u));
            Assert.False(Upd.Due(new UpdInfo { Ver = App.Version }));
            Assert.False(Upd.Due(new UpdInfo { Ver = "abc" }));
            Upd.Skip("9.9");
            Assert.False(Upd.Due(u));
            Assert.True(Upd.Due(new UpdInfo { Ver = "10.0" }));
            Upd.Skip("");
            Upd.Later(1);
            Assert.False(Upd.Due(u));
            Upd.Later(0);
            Assert.True(Upd.Due(u));
        }
        finally { Upd.Skip(""); Upd.Later(0); }
    }

    [Fact]
    public void DownloadKeepsOnlyAFileWithTheRightChecksum()
    {
        // A new folder for each run keeps a file left by an earlier run from being taken for this
        // download.
        string dir = Path.Combine(Path.GetTempPath(), "dlg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            byte[] data = new byte[200000];
            // A seeded Random makes the 200000 bytes the same on every run.
            new Random(1).NextBytes(data);
            string src = Path.Combine(dir, "src.bin"), dst = Path.Combine(dir, "got.bin");
            File.WriteAllBytes(src, data);
            // A file: URI lets the download run without a network.
            string url = new Uri(src).AbsoluteUri;
            string sha;
            // BitConverter gives upper-case hex; the successful call later passes it lower-cased,
            // so the comparison must ignore case.
            using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(data)).Replace("-", "");

            // Each of the next three downloads must throw and leave nothing at dst: one with a
            // checksum that doesn't match, one with a null checksum, and one whose cancel callback
            // returns true. The mismatch message is compared through Lng.T.
            Exception e = Assert.ThrowsAny<Exception>(() => Upd.Download(url, dst, new string('0', 64), () => false, (g, t) => { }));
            Assert.Equal(Lng.T("контрольная сумма не совпала — файл повреждён или подменён"), e.Message);
            Assert.False(File.Exists(dst));
            Assert.ThrowsAny<Exception>(() => Upd.Download(url, dst, null, () => false, (g, t) => { }));
            Assert.False(File.Exists(dst));
            Assert.Throws<OperationCanceledException>(() => Upd.Download(url, dst, sha, () => true, (g, t) => { }));
            Assert.False(File.Exists(dst));

            // The progress callback's first argument is the byte count so far, which must reach
            // the full 200000 on success.
            long last = 0;
            Upd.Download(url, dst, sha.ToLowerInvariant(), () => false, (g, t) => last = g);
            Assert.Equal(data, File.ReadAllBytes(dst));
            Assert.Equal(data.Length, last);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void UnZipExtractsTheArchiveAndNamesADamagedOne()
    {
        string dir = Path.Combine(Path.GetTempPath(), "dlg-" + Guid.NewGuid().ToString("N"));
        // The ocr subfolder makes extraction recreate a nested path.
        Directory.CreateDirectory(Path.Combine(dir, "pkg", "ocr"));
        try
        {
            File.WriteAllText(Path.Combine(dir, "pkg", "ocr", "a.txt"), "привет");
            string zip = Path.Combine(dir, "u.zip");
            // CreateFromDirectory stores entries relative to pkg, so the file must land at
            // out/ocr/a.txt.
            ZipFile.CreateFromDirectory(Path.Combine(dir, "pkg"), zip);
            UnZip.Extract(zip, Path.Combine(dir, "out"));
            Assert.Equal("привет", File.ReadAllText(Path.Combine(dir, "out", "ocr", "a.txt")));

            byte[] bad = File.ReadAllBytes(zip);
            // Cutting the last 30 bytes removes the zip's closing directory records. Extract must
            // then throw with the translated "archive damaged" message.
            File.WriteAllBytes(zip, bad.Take(bad.Length - 30).ToArray());
            Exception e = Assert.ThrowsAny<Exception>(() => UnZip.Extract(zip, Path.Combine(dir, "out2")));
            Assert.Equal(Lng.T("архив повреждён"), e.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
