using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// The recognised-text layer and its suspicious words, straightening a scan, the personal-data
// finder, bookmarks from headings and the e-filing options, each through the member its menu, key
// or dialog button calls, on documents the tests make. No dialog is meant to open: one that does is
// closed and fails the test.
[Collection("settings")]
public class JobTests2 : JobTestBase
{
    public JobTests2() : base("jobs2-") { }

    void Start(byte[] pdf)
    {
        string p = Path.Combine(dir, "doc.pdf");
        File.WriteAllBytes(p, pdf);
        f = new MainForm { OpenOnShow = new[] { p } };
        f.Show();
        for (int i = 0; i < 30; i++) Application.DoEvents();
    }

    T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(f); }
    string Status { get { return Field<ToolStripLabel>("status").Text; } }

    // A recognised word with its box in points, from the top of the page.
    static OcrWord W(string text, float x, float y, float w = 60, float h = 14) { return new OcrWord { Text = text, Box = new RectangleF(x, y, w, h) }; }

    // The word list the dictionary file would give, for the length of the test.
    static void WithDictionary(Action test, params string[] words)
    {
        FieldInfo set = typeof(RuDict).GetField("set", Any), tried = typeof(RuDict).GetField("tried", Any);
        set.SetValue(null, words.Length == 0 ? null : new HashSet<string>(words));
        tried.SetValue(null, true);
        try { test(); }
        finally { set.SetValue(null, null); tried.SetValue(null, false); }
    }

    // A scan at 150 dpi with a line of Russian, one of English, and a Russian line whose last word
    // is misspelt, recognised by the engine beside the program (ocr/) as the dialog of Recognize text
    // runs it.
    PdfDoc Recognised(out Dictionary<int, List<OcrWord>> words)
    {
        PdfDoc d;
        using (Font font = new Font("Liberation Serif", 40, GraphicsUnit.Pixel))
        using (Bitmap b = ScanTests.Page(g =>
        {
            g.DrawString("Договор поставки товаров", font, Brushes.Black, 150, 200);
            g.DrawString("Delivery contract for goods", font, Brushes.Black, 150, 300);
            g.DrawString("Покупатель оплачивает плотежом", font, Brushes.Black, 150, 400);
        }))
            d = ScanTests.Doc(b);
        Assert.Equal(new[] { 0 }, d.PagesWithoutText());
        string tmp = Path.Combine(dir, "ocr");
        Directory.CreateDirectory(tmp);
        words = new Dictionary<int, List<OcrWord>>();
        WinOcr.Result res = OcrForm.Recognize(d, d.PagesWithoutText(), tmp, words, () => false);
        Assert.True(res.Error == null && res.Missed == null, res.Error ?? res.Missed);
        return d;
    }

    [Fact]
    public void RecognisedWordsBecomeAnInvisibleTextLayer()
    {
        Dictionary<int, List<OcrWord>> words;
        using (PdfDoc d = Recognised(out words))
        {
            Assert.Equal("Договор поставки товаров Delivery contract for goods Покупатель оплачивает плотежом", string.Join(" ", words[0].Select(x => x.Text)));
            Func<byte[]> look = () => { using (Bitmap b = d.Render(0, 150, d.Gen)) using (var m = new MemoryStream()) { b.Save(m, System.Drawing.Imaging.ImageFormat.Png); return m.ToArray(); } };
            byte[] before = look();
            Assert.Equal(10, d.AddOcrLayer(0, words[0]));
            Assert.Empty(d.PagesWithoutText());
            PageText t = d.GetText(0);
            int at = t.Low.IndexOf("договор", StringComparison.Ordinal);
            Assert.True(at >= 0 && t.Text.Contains("contract") && t.Text.Contains("оплачивает"), t.Text);
            // Where it was drawn: 150 px from the left and 200 px down at 150 dpi, 72 and 96 points.
            Assert.InRange(t.Box[at].X, 70, 76);
            Assert.InRange(t.Box[at].Y, 94, 104);
            Assert.InRange(t.Box[at].Bottom, 110, 122);
            // The layer is not drawn: the page looks as before.
            Assert.Equal(before, look());
        }
    }

    [Fact]
    public void F8OnARecognisedScanStepsToItsMisspeltWordOnly()
    {
        Dictionary<int, List<OcrWord>> words;
        using (PdfDoc d = Recognised(out words))
        {
            d.AddOcrLayer(0, words[0]);
            Start(d.ToBytes());
        }
        // The word list beside the program (Словарь.gz) knows every word of the scan but the last.
        Assert.Equal(new[] { "плотежом" }, Doc.Suspects(0).Select(s => s.Word));
        Field<PageView>("view").ShowSuspects = true;
        for (int i = 0; i < 2; i++)
        {
            Call(f, "NextSuspect", 1);
            Assert.Equal("«плотежом» — " + Lng.T("нет в словаре") + Lng.T(" (стр. ") + "1)", Status);
        }
    }

    [Fact]
    public void NewRecognitionReplacesTheOldLayerSkipsEmptyWordsAndCancelLeavesNone()
    {
        using (PdfDoc d = new PdfDoc("x", PdfiumTests.NewPdf((595, 842))))
        {
            d.AddOcrLayer(0, new List<OcrWord> { W("Договор", 72, 100) });
            Assert.Equal(1, d.AddOcrLayer(0, new List<OcrWord> { W("Акт", 72, 100), W("", 72, 200), W("точка", 72, 300, 0.4f, 10) }));
            string text = d.GetText(0).Text;
            Assert.Contains("Акт", text);
            Assert.DoesNotContain("Договор", text);
            Assert.DoesNotContain("точка", text);
            // Cancelled before the first page: no words, no error.
            string tmp = Path.Combine(dir, "ocr2");
            Directory.CreateDirectory(tmp);
            var words = new Dictionary<int, List<OcrWord>>();
            WinOcr.Result res = OcrForm.Recognize(d, new List<int> { 0 }, tmp, words, () => true);
            Assert.True(res.Error == null && words.Count == 0);
        }
    }

    [Fact]
    public void F8StepsThroughTheSuspiciousWordsAcrossPages()
    {
        using (PdfDoc d = new PdfDoc("x", PdfiumTests.NewPdf((595, 842), (595, 842))))
        {
            // One word a line; "Пpивет" has a Latin "p", "12О" a letter O among digits.
            d.AddOcrLayer(0, new List<OcrWord> { W("Пpивет", 72, 100), W("мир", 72, 140), W("12О", 72, 180) });
            d.AddOcrLayer(1, new List<OcrWord> { W("прювет", 72, 100), W("северо-запад", 72, 140, 120), W("ООО", 72, 180), W("ок", 72, 220) });
            Start(d.ToBytes());
        }
        WithDictionary(() =>
        {
            Field<PageView>("view").ShowSuspects = true;
            Func<string, string, int, string> say = (w, why, p) => "«" + w + "» — " + Lng.T(why) + Lng.T(" (стр. ") + p + ")";
            string mixed = say("Пpивет", "латиница и кириллица в одном слове", 1), digit = say("12О", "буква вместо цифры или наоборот", 1),
                unknown = say("прювет", "нет в словаре", 2);
            var seen = new List<string>();
            for (int i = 0; i < 4; i++) { Call(f, "NextSuspect", 1); seen.Add(Status); }
            Call(f, "NextSuspect", -1);
            seen.Add(Status);
            Assert.Equal(new[] { mixed, digit, unknown, mixed, unknown }, seen);
        }, "привет", "мир", "северо", "запад");
    }

    [Fact]
    public void OnlyTheRecognisedLayerIsCheckedAndTheDictionaryOnlyWhenThere()
    {
        // Drawn text with a Latin "e" is the document's own and is not checked.
        using (PdfDoc d = DocTests.Page(new[] { ("Hеllo", 50f, 60f) }))
        {
            d.AddOcrLayer(0, new List<OcrWord> { W("«прювет»", 72, 100), W("Пpивет", 72, 140), W("пр", 72, 180) });
            WithDictionary(() => Assert.Equal(new[] { "прювет", "Пpивет" }, d.Suspects(0).Select(s => s.Word)), "привет");
            // Without the dictionary only the mechanical signs are left, once the page has changed.
            WithDictionary(() =>
            {
                d.AddOcrLayer(0, new List<OcrWord> { W("прювет", 72, 100), W("Пpивет", 72, 140) });
                Assert.Equal(new[] { "Пpивет" }, d.Suspects(0).Select(s => s.Word));
            });
        }
    }

    // A scan at 150 dpi with rows of text-like strokes, turned by the given angle about the page centre.
    static byte[] Scan(float angle)
    {
        using (Bitmap b = ScanTests.Page(g => { g.TranslateTransform(620, 877); g.RotateTransform(angle); g.TranslateTransform(-620, -877); ScanTests.Text(g, 400, 1200); }))
        using (PdfDoc d = ScanTests.Doc(b))
            return d.ToBytes();
    }

    [Fact]
    public void StraightenTurnsATiltedScanBackAndCropsItsMargins()
    {
        Start(Scan(3));
        Assert.InRange(Math.Abs(Doc.DetectSkew(0)), 2.5, 3.5);
        // What the dialog's OK runs: this page, straighten, crop to 5 mm.
        Call(f, "StraightenRun", new List<int> { 0 }, true, true, 5f, false, false);
        Assert.StartsWith(Lng.T("Выровнено листов: ") + "1 (1: ", Status);
        Assert.Contains(Lng.T(", обрезаны поля: ") + "1", Status);
        Assert.InRange(Doc.DetectSkew(0), -0.3, 0.3);
        SizeF s = Doc.Pages[0];
        Assert.True(s.Width < 560 && s.Height < 500, s.ToString());
    }

    [Fact]
    public void StraightenSaysWhenThereIsNothingToDo()
    {
        // The menu's automatic pass: a straight scan beside a page that is no scan.
        byte[] straight = Scan(0);
        using (PdfDoc d = new PdfDoc("x", straight))
        {
            d.InsertBlank(1, 595, 842);
            Start(d.ToBytes());
        }
        Call(f, "StraightenAuto");
        Assert.Equal(Lng.T("Перекоса не найдено — сканы ровные") + Lng.T(" · обрезать поля, A4 — правый щелчок по странице → «Выровнять скан…»"), Status);
        Assert.Empty(Field<DocTab>("cur").Undo);
        Call(f, "StraightenRun", new List<int> { 1 }, true, true, 5f, false, false);
        Assert.Equal(Lng.T("Это не сканы — выравнивать нечего"), Status);
        // Blank paper has no content to crop to.
        using (Bitmap b = ScanTests.Page(g => { }))
        using (PdfDoc d = ScanTests.Doc(b))
            Assert.False(d.CropMargins(0, 5));
    }

    [Fact]
    public void PersonalDataIsFoundByKindAndBlackedOut()
    {
        using (PdfDoc d = DocTests.Page(new[] {
            ("Паспорт 45 08 123456, выдан", 50f, 100f), ("тел. +7 (912) 345-67-89", 50f, 130f), ("почта ivan.petrov@mail.ru", 50f, 160f),
            ("СНИЛС 123-456-789 01", 50f, 190f), ("ИНН 7707083893", 50f, 220f), ("карта 4276 1600 1234 5678", 50f, 250f),
            ("счёт 40817810099910004312", 50f, 280f), ("Иванов Иван", 50f, 310f) }))
        {
            // What the form's "Find" runs, with every kind ticked and the user's own text.
            List<RedactFind.Hit> hits = RedactFind.Find(d, Enumerable.Repeat(true, RedactFind.Names.Length).ToArray(), "иванов");
            Assert.Equal(RedactFind.Names.Select((n, i) => n + ": " + new[] { "45 08 123456", "123-456-789 01", "7707083893", "+7 (912) 345-67-89",
                "ivan.petrov@mail.ru", "4276 1600 1234 5678", "40817810099910004312" }[i]).Concat(new[] { Lng.T("текст") + ": Иванов" }),
                hits.Select(h => h.Kind + ": " + h.Text));
            // The ticked hits go to the redaction the apply button leads to.
            var by = new Dictionary<int, List<RectangleF>> { { 0, hits.SelectMany(h => h.Rects).ToList() } };
            Assert.True(d.RedactChecked(by, Color.Black).Pass > 0);
            string text = d.GetText(0).Text;
            foreach (string gone in new[] { "123456", "912", "ivan", "7707083893", "4276", "40817810099910004312", "Иванов" }) Assert.DoesNotContain(gone, text);
            foreach (string kept in new[] { "Паспорт", "выдан", "почта", "ИНН", "Иван" }) Assert.Contains(kept, text);
        }
    }

    [Fact]
    public void PersonalDataKindsNeedTheirContextAndAClaimedPlaceIsNotFoundTwice()
    {
        using (PdfDoc d = DocTests.Page(new[] {
            ("паспорт гражданина: 4508 123456", 50f, 100f), ("номер 123456789012 и 123-456-789 01", 50f, 130f),
            ("звоните 8 912 345 67 89", 50f, 160f), ("ivan@mail.ru", 50f, 190f) }))
        {
            // Passport, phone and e-mail ticked; SNILS not; the own text lies inside the e-mail.
            bool[] kinds = { true, false, false, true, true, false, false };
            List<RedactFind.Hit> hits = RedactFind.Find(d, kinds, "IVAN");
            Assert.Equal(new[] { "4508 123456", "8 912 345 67 89", "ivan@mail.ru" }, hits.Select(h => h.Text));
            Assert.Empty(RedactFind.Find(d, new bool[kinds.Length], " "));
        }
    }

    [Fact]
    public void HeadingsAreOnlyLargeLinesOfWordsNotDatesNumbersOrLetters()
    {
        // Body text of five lines, then a date, a letter and a page number in large type.
        using (PdfDoc d = DocTests.Page(Enumerable.Range(0, 5).Select(i => ("Обычная строка текста " + i, 50f, 200f + 30 * i)).ToArray()))
        {
            d.AddOverlay(new[] { 0 }, "12.05.2024", 0, 30, 40, false);
            d.AddOverlay(new[] { 0 }, "Я", 2, 30, 40, false);
            d.AddPageNumbers(new[] { 0 }, i => "- " + (i + 1) + " -", 4, 24, 30);
            Start(d.ToBytes());
        }
        Call(f, "BmFromHeads");
        Assert.Equal(Lng.T("Крупных строк не нашлось. Заголовком считается строка заметно крупнее основного текста"), Status);
        Assert.Empty(Doc.Bookmarks());
    }

    [Fact]
    public void SubmitFormTakesItsOptionsFromTheChosenTemplate()
    {
        // A template the user wrote: 2,5 MB a file, split by bookmarks, sheets in the name, recognise;
        // a key before the first block belongs to none.
        string tpl = Path.Combine(App.DataDir, "Шаблоны подачи.txt");
        Directory.CreateDirectory(App.DataDir);
        File.WriteAllLines(tpl, new[] { "; мои", "Серый=1", "[Суд]", "Размер_МБ=2,5", "Разделить=да", "Листы_в_имени=ДА", "Распознать=1", "[Почта]", "Размер_МБ=много" }, Encoding.UTF8);
        Cfg.Set("ПодачаШаблон", "0");
        try
        {
            var info = new SubmitInfo { Pages = 3, Size = 1000 };
            info.Parts.Add(new KeyValuePair<string, int>("Иск", 2));
            info.Parts.Add(new KeyValuePair<string, int>("Доверенность", 1));
            using (var form = new SubmitForm(info, Path.Combine(dir, "дело.pdf")))
            {
                form.Controls.OfType<TextBox>().Single().Text = "  Иск   о взыскании.. ";
                typeof(Control).GetMethod("OnClick", Any).Invoke(form.AcceptButton, new object[] { EventArgs.Empty });
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("Суд", form.Tpl.Name);
                Assert.Equal("Иск о взыскании", form.DocName);
                Assert.Equal(2621440, form.MaxBytes);
                // Two parts can be split; with no scans there is nothing to recognise.
                Assert.True(form.Split && form.Sheets && !form.Ocr && !form.Gray && !form.Sig);
                Assert.Equal(Path.Combine(dir, "дело — для подачи"), form.Folder);
                // A template without a limit leaves the output as large as it comes.
                form.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
                typeof(Control).GetMethod("OnClick", Any).Invoke(form.AcceptButton, new object[] { EventArgs.Empty });
                Assert.Equal(0, form.MaxBytes);
            }
            // A size that is no number means no limit; a block without the key has no sheets in the name.
            SubmitTpl mail = SubmitTpl.Load()[1];
            Assert.True(mail.Name == "Почта" && mail.MaxMB == 0 && !mail.Sheets);
        }
        finally { File.Delete(tpl); }
    }

    [Fact]
    public void SubmittedFilesAreNamedWithTheirSheetsWithinTheLengthAndNeverTwice()
    {
        Assert.Equal("Иск о взыскании" + Lng.T(" на ") + "3" + Lng.T(" л") + ".pdf", SubmitRun.FileName("Иск о взыскании", 3, true));
        Assert.Equal("Иск.pdf", SubmitRun.FileName("Иск", 3, false));
        // A long title is cut at a word and not left ending in a preposition; the sheets stay.
        string sheets = Lng.T(" на ") + "12" + Lng.T(" л") + ".pdf";
        Assert.Equal("Ходатайство о приобщении к материалам дела письменных доказательств" + sheets,
            SubmitRun.FileName("Ходатайство о приобщении к материалам дела письменных доказательств по арбитражному делу", 12, true));
        // The same name twice in one folder gets a number.
        var made = new List<string> { Path.Combine(dir, "Иск.pdf") };
        Assert.Equal(Path.Combine(dir, "Иск (2).pdf"), SubmitRun.Unique(dir, "Иск.pdf", made));
        Assert.Equal(Path.Combine(dir, "Отзыв.pdf"), SubmitRun.Unique(dir, "Отзыв.pdf", made));
    }
}
