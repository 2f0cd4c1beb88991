/*
 * Drives MainForm through reflection, the way its menu items, buttons and keys would, on small
 * PDFs built in memory and written into a temporary folder that belongs to the test, then checks
 * the documents, files and settings that result. The constructor makes the folder and sets up
 * Pdfium, Win11 and the theme. Start builds the form with the files it opens on show. Call, Field
 * and Key reach private members. Dialogs queues answers that Application.Idle hands, one each, to
 * the next new modal window, so it must be set up before the call that opens those windows. Tests
 * in the shared "settings" collection do not run in parallel with one another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using PdfEditor;
using Xunit;

// The main window's jobs, each through the member that its menu item, button or key calls, on
// documents the tests make. Dialogs are answered as a user would answer them: each queued action
// takes the next modal window that opens (progress windows are left to finish on their own).
[Collection("settings")]
public partial class MainFormTests : IDisposable
{
    /// <summary>
    /// Every reflective lookup below uses this set, so private, public, static and instance members
    /// are all found alike.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// A Guid in the name keeps the folders of separate tests and runs apart; Dispose deletes it
    /// with everything written into it.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "mainform-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The form under test, set by Start; Dispose frees it at the end of each test.
    /// </summary>
    MainForm f;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder and the same
    /// theme, set before Start builds any form.
    /// </summary>
    public MainFormTests()
    {
        Directory.CreateDirectory(dir);
        Pdfium.Init();
        Win11.Init();
        Theme.Apply("Песочная");
    }

    public void Dispose()
    {
        if (f != null) f.Dispose();
        // A failed delete, for instance of a file still held open, is ignored so that cleanup
        // cannot fail a test that has passed.
        try { Directory.Delete(dir, true); } catch { }
    }

    MainForm Start(params string[] open)
    {
        // OpenOnShow is set before Show, so the files open as part of showing the form, and any
        // dialogs queued before Start answer the questions they raise.
        f = new MainForm { OpenOnShow = open };
        f.Show();
        // Lets the work queued by Show run, so tests can read Doc as soon as Start returns.
        Pump();
        return f;
    }

    /// <summary>
    /// A fixed thirty rounds of DoEvents rather than a wait on a condition: work posted after these
    /// rounds is not waited for.
    /// </summary>
    static void Pump() { for (int i = 0; i < 30; i++) Application.DoEvents(); }

    object Call(string name, params object[] args)
    {
        // Takes the first method with this name and this number of parameters; overloads with the
        // same count are not told apart by parameter type. A static method is invoked with a null
        // target, so it can be called before any form exists.
        MethodInfo m = typeof(MainForm).GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        // The exception thrown inside the method is rethrown unwrapped, so Assert.Throws and test
        // failures report the real error rather than TargetInvocationException.
        try { return m.Invoke(m.IsStatic ? null : f, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(f); }
    /// <summary>
    /// The open document is reached through the form's private "doc" property, so it reflects
    /// whichever tab is current.
    /// </summary>
    PdfDoc Doc { get { return (PdfDoc)typeof(MainForm).GetProperty("doc", Any).GetValue(f); } }
    ThumbList Thumbs { get { return Field<ThumbList>("thumbs"); } }
    PageView View { get { return Field<PageView>("view"); } }

    bool Key(Keys k)
    {
        // ProcessCmdKey gets an empty Message and the key; its return value says whether any
        // shortcut handled the key, and false means none did.
        object[] a = { new Message(), k };
        return (bool)typeof(MainForm).GetMethod("ProcessCmdKey", Any).Invoke(f, a);
    }

    /// <summary>
    /// Answers modal windows in the order they open. The handler runs on every Application.Idle and
    /// stays subscribed until each queued action has been used.
    /// </summary>
    static void Dialogs(params Action<Form>[] acts)
    {
        var q = new Queue<Action<Form>>(acts);
        var seen = new HashSet<Form>();
        EventHandler h = null;
        h = (s, e) =>
        {
            // The last open form that is visible, modal, not a progress BgForm and not yet
            // answered is taken as the newest question, so one dialog is never answered twice.
            Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal && !(x is BgForm) && !seen.Contains(x));
            if (d == null) return;
            seen.Add(d);
            Action<Form> a = q.Dequeue();
            // The handler is removed before the last action runs, so a window opened by that
            // action itself gets no answer from this queue.
            if (q.Count == 0) Application.Idle -= h;
            a(d);
        };
        Application.Idle += h;
    }

    /// <summary>
    /// Setting DialogResult on a modal form closes it with that result, without clicking any
    /// button.
    /// </summary>
    static Action<Form> Answer(DialogResult r) { return d => d.DialogResult = r; }
    /// <summary>
    /// Clicks the dialog's own accept button, so its checks run and the values it holds are
    /// applied, just as when a user presses OK.
    /// </summary>
    static void Accept(Form d) { d.AcceptButton.PerformClick(); }
    static IEnumerable<Control> All(Control c)
    {
        // Depth-first, with each control yielded before its children, so First() finds the
        // earliest control in that order.
        foreach (Control k in c.Controls) { yield return k; foreach (Control g in All(k)) yield return g; }
    }

    /// <summary>
    /// The default name "doc.pdf" is the one the tests below build derived names from, such as the
    /// split parts and the unlocked copy.
    /// </summary>
    string Write(byte[] pdf, string name = "doc.pdf")
    {
        string p = Path.Combine(dir, name);
        File.WriteAllBytes(p, pdf);
        return p;
    }

    // One A4 page with Helvetica text at the given points (PDF coordinates).
    static byte[] TextPdf(params (float x, float y, string s)[] texts) { return TextPdf("", texts); }

    // rules: content drawn before the texts (the lines of a table)
    static byte[] TextPdf(string rules, params (float x, float y, string s)[] texts)
    {
        // Each text is its own BT…ET block, so each Td starts again from the page origin and x and
        // y are absolute points. The text goes into a literal string as given, so it must hold no
        // parentheses or backslashes.
        var cs = new StringBuilder(rules);
        foreach (var t in texts) cs.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 12 Tf {0} {1} Td ({2}) Tj ET\n", t.x, t.y, t.s);
        // Object numbers 1 to 5 are the catalog, the page tree, one 595 by 842 point page, the
        // Helvetica font F1 and the content stream. The stream's /Length counts characters, which
        // equals its bytes only while all texts are ASCII.
        string[] objs = { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
            "<</Length " + cs.Length + ">>stream\n" + cs + "endstream" };
        return Pdf(objs);
    }

    // A PDF of the given objects, numbered from 1, the first one the catalog.
    internal static byte[] Pdf(params string[] objs)
    {
        // Each entry in at is the offset where an object starts. The string is pure ASCII, so a
        // character offset is also the byte offset that the xref table needs.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        for (int i = 0; i < objs.Length; i++) { at.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
        int xref = pdf.Length;
        // The xref section counts objects plus one, because entry 0 is the free head with
        // generation 65535. For two objects it reads "0 3".
        pdf.Append("xref\n0 ").Append(objs.Length + 1).Append("\n0000000000 65535 f \n");
        // Each entry is a ten-digit offset, generation 00000 and "n", making the fixed 20-byte
        // lines the PDF cross-reference format uses.
        foreach (int a in at) pdf.Append(a.ToString("D10")).Append(" 00000 n \n");
        // startxref points at the "xref" keyword, and /Size repeats the entry count that includes
        // entry 0.
        pdf.Append("trailer<</Size ").Append(objs.Length + 1).Append("/Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public void FileFromTheCommandLineOpensAfterThePasswordIsRetried()
    {
        string p = Write(PdfCrypt.Encrypt(PdfiumTests.NewPdf((595, 842)), "secret", null, true, true, true));
        string second = null;
        // Queued before Start, because the password question opens while the form is being shown.
        // The first answer is wrong, so the second action reads the label of the question asked
        // again before it gives the right password.
        Dialogs(d => { All(d).OfType<TextBox>().First().Text = "wrong"; Accept(d); },
                d => { second = d.Controls.OfType<Label>().First().Text; All(d).OfType<TextBox>().First().Text = "secret"; Accept(d); });
        Start(p);
        Assert.Contains(Lng.T("Пароль не подошёл. Попробуйте ещё раз.\n\n"), second);
        Assert.Equal(p, Doc.Path);
        Assert.Equal(1, Doc.Count);
        Assert.True(Doc.Encrypted);

        // Cancelling the password question opens nothing and reports nothing.
        string other = Write(PdfCrypt.Encrypt(PdfiumTests.NewPdf((595, 842)), "x", null, true, true, true), "other.pdf");
        // Cancelling leaves the current tab as it was, which is why Doc.Path still names the first
        // file.
        Dialogs(Answer(DialogResult.Cancel));
        f.OpenFile(other);
        Assert.Equal(p, Doc.Path);
    }

    [Fact]
    public void PageMenuRotatesDuplicatesReversesInsertsDeletesAndPastesPages()
    {
        Start(Write(PdfiumTests.NewPdf((200, 300), (400, 500), (600, 700))));
        // Pages are 200×300, 400×500 and 600×700. Rotating page 0 makes it landscape, and
        // duplicating page 1 gives four pages with 400×500 at index 2. Reversing the selection {0,
        // 3} swaps those two, so 600×700 leads and the rotated page sits at 3. InsertBlank then
        // adds an A4 page at index 4, which is deleted again. Copying page 0 and pasting puts the
        // 600×700 copy at index 1.
        Thumbs.SelectRange(0, 1);
        Call("Rotate", 1);
        Assert.True(Doc.Landscape(0));
        Thumbs.SelectRange(1, 1);
        Call("DuplicatePages");
        Assert.Equal(new SizeF(400, 500), Doc.Pages[2]);
        Thumbs.SelectSet(new[] { 0, 3 });
        Call("ReversePages");
        Assert.Equal(new SizeF(600, 700), Doc.Pages[0]);
        Assert.True(Doc.Landscape(3));
        Call("InsertBlank", true, 1);
        Assert.Equal(5, Doc.Count);
        Assert.True(PdfDoc.IsA4(Doc.Pages[4]));
        Thumbs.SelectRange(4, 1);
        Call("DeletePages");
        Assert.Equal(4, Doc.Count);
        Thumbs.SelectRange(0, 1);
        Call("CopyToClip");
        Call("PasteClip");
        Assert.Equal(5, Doc.Count);
        Assert.Equal(new SizeF(600, 700), Doc.Pages[1]);
    }

    [Fact]
    public void UndoAndRedoStepThroughTheEdits()
    {
        Start(Write(PdfiumTests.NewPdf((200, 300), (400, 500))));
        Thumbs.SelectRange(1, 1);
        Call("DeletePages");
        Assert.Equal(1, Doc.Count);
        // Undo brings the deleted page back and Redo deletes it again. Modified is still true
        // after the round trip.
        Call("Undo");
        Assert.Equal(2, Doc.Count);
        Call("Redo");
        Assert.Equal(1, Doc.Count);
        Assert.True(Doc.Modified);
    }

    [Fact]
    public void SplitWritesEveryTwoPagesToTheirOwnFile()
    {
        Start(Write(PdfiumTests.NewPdf((100, 100), (200, 200), (300, 300), (400, 400), (500, 500))));
        // The split form, the save dialog (its suggested name is the document's own, so the overwrite
        // question follows).
        Dialogs(d => { ((SplitForm)d).N.Text = "2"; Accept(d); }, Accept, Answer(DialogResult.OK));
        Call("SplitPdf");
        int[] counts = new[] { "1–2", "3–4", "5" }.Select((r, i) => {
            using (var part = new PdfDoc(Path.Combine(dir, "doc" + Lng.T(" — часть ") + (i + 1) + Lng.T(" (стр. ") + r + ").pdf"))) return part.Count;
        }).ToArray();
        Assert.Equal(new[] { 2, 2, 1 }, counts);
        // A size in megabytes reads its decimal point in any language.
        long limit = 0;
        // Limit is read in FormClosed, while the form still holds it. The second answer cancels
        // the save dialog, so this run writes no files.
        Dialogs(d => { var s = (SplitForm)d; s.Mb.Text = "1.5"; s.FormClosed += delegate { limit = s.Limit; }; Accept(d); }, Answer(DialogResult.Cancel));
        Call("SplitPdf");
        // "1.5" MB is read as 1.5 × 2^20 = 1,572,864 bytes, which is 3 << 19.
        Assert.Equal(3 << 19, limit);
    }

    [Fact]
    public void NumberingStampsThisFileAndRunsOnAcrossABatch()
    {
        Start(Write(PdfiumTests.NewPdf((595, 842), (595, 842))));
        // The numbering dialog is accepted with its defaults, and the numbers go onto this
        // document's own pages.
        Dialogs(Accept);
        Call("NumberPages");
        Assert.Equal("1", Doc.GetText(0).Text.Trim());
        Assert.Equal("2", Doc.GetText(1).Text.Trim());

        // A batch: copies beside the sources, the number going on from file to file.
        string a = Write(PdfiumTests.NewPdf((595, 842), (595, 842)), "a.pdf"), b = Write(PdfiumTests.NewPdf((595, 842)), "b.pdf");
        // NumberedPath returns the first free name. Once the first copy exists, the next call for
        // the same source moves on to the variant numbered 2.
        string ca = (string)Call("NumberedPath", a);
        Assert.Equal(Path.Combine(dir, "a" + Lng.T(" (номера)") + ".pdf"), ca);
        File.Copy(a, ca);
        Assert.Equal(Path.Combine(dir, "a" + Lng.T(" (номера ") + "2).pdf"), Call("NumberedPath", a));
        string cb = (string)Call("NumberedPath", b);
        File.Copy(b, cb);
        // NumberCopy returns the number that follows the last page it stamped. The two-page copy
        // starting at 1 returns 3, and the one-page copy then starting at 3 returns 4. Each number
        // is zero-padded to four digits behind the prefix, as in "N-0002" and "N-0003". The source
        // file a stays without text.
        int next = (int)Call("NumberCopy", ca, 1, 3, "N-", 4);
        Assert.Equal(3, next);
        Assert.Equal(4, (int)Call("NumberCopy", cb, next, 3, "N-", 4));
        using (var d = new PdfDoc(ca)) Assert.Equal("N-0002", d.GetText(1).Text.Trim());
        using (var d = new PdfDoc(cb)) Assert.Equal("N-0003", d.GetText(0).Text.Trim());
        using (var d = new PdfDoc(a)) Assert.Equal("", d.GetText(0).Text.Trim());
    }

    [Fact]
    public void UnlockSavesACopyWithoutTheRestrictions()
    {
        // An empty user password with an owner password: the file opens without asking, but it
        // still carries an Encrypt entry.
        string p = Write(PdfCrypt.Encrypt(PdfiumTests.NewPdf((595, 842)), "", "owner", false, true, true));
        Start(p);
        // Two answers are queued, OK for the first question and Accept for the second window. The
        // copy that results has no Encrypt entry in its trailer.
        Dialogs(Answer(DialogResult.OK), Accept);
        Call("UnlockPdf");
        string copy = Path.Combine(dir, "doc" + Lng.T(" (без защиты).pdf"));
        Assert.Null(new MiniPdf(File.ReadAllBytes(copy)).Trailer["Encrypt"]);
        using (var d = new PdfDoc(copy)) Assert.Equal(-1, d.FileRev);

        // A file without any protection gets only the notice.
        string plain = Write(PdfiumTests.NewPdf((595, 842)), "plain.pdf");
        f.OpenFile(plain);
        // A file without protection raises a single notice, and no "without protection" copy is
        // written.
        Dialogs(Answer(DialogResult.OK));
        Call("UnlockPdf");
        Assert.False(File.Exists(Path.Combine(dir, "plain" + Lng.T(" (без защиты).pdf"))));
    }

    // Several files handed over with --unlock: each is unlocked on its own tab.
    [Fact]
    public void UnlockOfSeveralHandedFilesActsOnEachFilesOwnTab()
    {
        byte[] locked = PdfCrypt.Encrypt(PdfiumTests.NewPdf((595, 842)), "", "owner", false, true, true);
        string[] two = { Write(locked, "q1.pdf"), Write(locked, "q2.pdf") };
        Start();
        var asked = new List<string>();
        var seen = new HashSet<Form>();
        // The boxes open from the queued call, inside DoEvents, where Mono raises no Idle: a timer answers them.
        using (var t = new System.Windows.Forms.Timer { Interval = 50, Enabled = true })
        {
            // The answer records which document was current when each box opened, which shows that
            // each file was unlocked on its own tab. Cancel ends each unlock without writing
            // anything.
            t.Tick += (s, e) =>
            {
                Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal && !seen.Contains(x));
                if (d == null) return;
                seen.Add(d); asked.Add(Doc.Path); d.DialogResult = DialogResult.Cancel;
            };
            f.Remote("unlock", two);
            // Waits at most 200 × 10 ms, about two seconds, for the two questions to be answered.
            for (int i = 0; i < 200 && asked.Count < 2; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }
        Assert.Equal(two, asked);
    }

    [Fact]
    public void ProtectWritesACopyThatOpensOnlyWithThePassword()
    {
        Start(Write(PdfiumTests.NewPdf((595, 842))));
        Dialogs(d => {
            List<TextBox> boxes = All(d).OfType<TextBox>().ToList();
            // The first two text boxes are the password and its repeat, and both must match. The
            // button click opens the next window, which the queued Accept answers.
            boxes[0].Text = boxes[1].Text = "pw";
            All(d).OfType<Button>().First(x => x.Text == Lng.T("Защитить…")).PerformClick();
        }, Accept);
        Call("ProtectWithPassword");
        string copy = Path.Combine(dir, "doc" + Lng.T(" (защищён).pdf"));
        // The copy refuses to open without a password and opens with "pw", so the protection is in
        // the file itself.
        Assert.Throws<PasswordException>(() => new PdfDoc(copy).Dispose());
        using (var d = new PdfDoc(copy, "pw")) Assert.Equal(1, d.Count);
    }

    [Fact]
    public void PropertiesAreWrittenToTheDocument()
    {
        Start(Write(PdfiumTests.NewPdf((595, 842))));
        Dialogs(d => {
            List<TextBox> boxes = All(d).OfType<TextBox>().ToList();
            // The first two text boxes hold the title and the author. Undo clears the title again,
            // so editing the properties is an undoable step.
            boxes[0].Text = "Report";
            boxes[1].Text = "Ann";
            Accept(d);
        });
        Call("EditProperties");
        Assert.Equal("Report", Doc.Meta("Title"));
        Assert.Equal("Ann", Doc.Meta("Author"));
        Call("Undo");
        Assert.Equal("", Doc.Meta("Title"));
    }

    [Fact]
    public void NotesAreAddedChangedDeletedAndListedWithTheMarks()
    {
        Start(Write(TextPdf((72, 760, "Marked words"))));
        // The highlight is added straight to the document over the first text box, so the marks
        // list later holds one highlight and one note.
        Doc.AddHighlight(0, new List<RectangleF> { Doc.GetText(0).Box[0] }, Color.Yellow, 9);
        Call("NoteStart");
        Dialogs(d => { All(d).OfType<TextBox>().First().Text = "first"; All(d).OfType<Button>().First(x => x.DialogResult == DialogResult.OK).PerformClick(); });
        Call("NewText", 0, new PointF(300, 300));
        // NoteAt finds the new note by the point it was placed at, and that index is then used to
        // edit it and read it back.
        int k = Doc.NoteAt(0, new PointF(300, 300));
        string author;
        Assert.Equal("first", Doc.NoteText(0, k, out author));

        Dialogs(d => { All(d).OfType<TextBox>().First().Text = "second"; All(d).OfType<Button>().First(x => x.DialogResult == DialogResult.OK).PerformClick(); });
        Call("NoteClicked", 0, k);
        Assert.Equal("second", Doc.NoteText(0, k, out author));

        // The marks list holds the highlight and the note; deleting the first line removes the
        // highlight.
        int listed = 0;
        Dialogs(d => {
            ListBox lb = All(d).OfType<ListBox>().First();
            listed = lb.Items.Count;
            // Deleting the first line of the list removes the highlight and leaves one mark. The
            // last dialog then deletes the note through its own button, which leaves none.
            lb.SelectedIndex = 0;
            All(d).OfType<Button>().First(x => x.Text == Lng.T("Удалить")).PerformClick();
            d.Close();
        });
        Call("ShowMarks");
        Assert.Equal(2, listed);
        Assert.Single(Doc.ListMarks());

        Dialogs(d => All(d).OfType<Button>().First(x => x.Text == Lng.T("Удалить заметку")).PerformClick());
        Call("NoteClicked", 0, Doc.NoteAt(0, new PointF(300, 300)));
        Assert.Empty(Doc.ListMarks());
    }

    [Fact]
    public void InlineEditReplacesTheText()
    {
        Start(Write(TextPdf((72, 760, "Hello"))));
        PObj o = Doc.Objects(0).First(x => x.Type == 1);
        Call("EditObjText", 0, o);
        TextBox box = Field<TextBox>("inlineBox");
        Assert.True(box.Visible);
        Assert.Equal("Hello", box.Text);
        // Letters the document's font already has, so no font question comes up.
        box.Text = "Hole";
        // OnKeyDown is protected, so it is invoked through reflection. Enter commits the edit and
        // hides the box.
        typeof(Control).GetMethod("OnKeyDown", Any).Invoke(box, new object[] { new KeyEventArgs(Keys.Enter) });
        Assert.False(box.Visible);
        Assert.Contains("Hole", Doc.GetText(0).Text);
        Assert.DoesNotContain("Hello", Doc.GetText(0).Text);
    }

    [Fact]
    public void RemoveBackgroundLetsWhatIsUnderThePictureShowThrough()
    {
        Start(Write(PdfiumTests.NewPdf((595, 842))));
        var red = new Bitmap(10, 10);
        using (Graphics g = Graphics.FromImage(red)) g.Clear(Color.Red);
        // A red square covers 80–220 points under the stamp, which covers 100–200. The stamp's
        // black square is pixels 10–30 of 40 at 2.5 points each, so it spans 125–175 across x.
        // Pixel 104 therefore falls on white over red, and pixel 150 on black, with x and y
        // checked at the same values.
        Doc.PasteObj(0, new ObjClip { Type = 3, Bmp = red, Size = new SizeF(140, 140) }, new RectangleF(80, 80, 140, 140));
        var stamp = new Bitmap(40, 40);
        using (Graphics g = Graphics.FromImage(stamp)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 10, 10, 20, 20); }
        int idx = Doc.PasteObj(0, new ObjClip { Type = 3, Bmp = stamp, Size = new SizeF(100, 100) }, new RectangleF(100, 100, 100, 100));
        // RemoveBg works on the object selected in the view, so edit mode and the selection of the
        // stamp come first.
        View.Mode = PageView.Tool.Edit;
        View.Select(0, idx);
        Call("RemoveBg");
        // One point a pixel: the white edge of the picture now shows the red under it, its middle
        // stays black, and the picture keeps its place above the red one.
        using (Bitmap page = Doc.Render(0, 595, Doc.Gen))
        {
            Color edge = page.GetPixel(104, 104), middle = page.GetPixel(150, 150);
            Assert.True(edge.R > 200 && edge.G < 60, edge.ToString());
            Assert.True(middle.R < 60 && middle.G < 60, middle.ToString());
        }
        // Both pictures are still on the page after the change.
        Assert.Equal(2, Doc.Objects(0).Count(x => x.Type == 3));
    }

    [Fact]
    public void NormaliseToA4FitsOtherSizesAndLeavesA4Alone()
    {
        Start(Write(PdfiumTests.NewPdf((300, 400), (595.28, 841.89))));
        Dialogs(Accept);
        // The 300×400 page is fitted to portrait A4. The second page is already within A4 at
        // 595.28×841.89, and the page count stays at two.
        Call("NormalizeA4");
        Assert.True(PdfDoc.IsA4(Doc.Pages[0]));
        Assert.True(Doc.Pages[0].Height > Doc.Pages[0].Width);
        Assert.Equal(2, Doc.Count);

        // All pages A4 now: only the notice, no edit.
        int steps = Field<DocTab>("cur").Undo.Count;
        Dialogs(Answer(DialogResult.OK));
        Call("NormalizeA4");
        Assert.Equal(steps, Field<DocTab>("cur").Undo.Count);
    }

    [Fact]
    public void ExcelGetsTheTableCellByCellWithSumsAsNumbers()
    {
        // A ruled table of two columns whose third row is one merged cell, then a line in two
        // pieces and a line of prose.
        Start(Write(TextPdf("66 714 354 61 re 66 754 m 420 754 l 66 734 m 420 734 l 290 775 m 290 734 l S\n",
            (72, 760, "Name"), (300, 760, "Sum"), (72, 740, "Apples"), (300, 740, "1 234,50"), (72, 720, "Merged"),
            (72, 690, "Total"), (300, 690, "99"), (72, 670, "A line of prose"))));
        // Accept answers the save dialog and No answers the question that follows. The status line
        // reports one table.
        Dialogs(Accept, Answer(DialogResult.No));
        Call("SaveToExcel");
        Assert.EndsWith(Lng.T(" — таблиц ") + 1, Field<ToolStripLabel>("status").Text);
        using (ZipArchive z = ZipFile.OpenRead(Path.Combine(dir, "doc.xlsx")))
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XDocument sheet = XDocument.Load(z.GetEntry("xl/worksheets/sheet1.xml").Open());
            // A cell's value is its v element when present, otherwise its inline text.
            var cells = sheet.Descendants(ns + "c").ToDictionary(c => (string)c.Attribute("r"), c => (string)c.Element(ns + "v") ?? c.Value);
            Assert.Equal("Name", cells["A1"]);
            Assert.Equal("Sum", cells["B1"]);
            Assert.Equal("Apples", cells["A2"]);
            // "1 234,50" is stored as the number 1234.5, and the missing t attribute marks B2 as a
            // numeric cell in SpreadsheetML.
            Assert.Equal("1234.5", cells["B2"]);
            Assert.Null(sheet.Descendants(ns + "c").First(c => (string)c.Attribute("r") == "B2").Attribute("t"));
            Assert.Equal("Merged", cells["A3"]);
            Assert.False(cells.ContainsKey("B3"));
            Assert.Equal("Total", cells["A4"]);
            Assert.Equal("99", cells["B4"]);
            Assert.Equal("A line of prose", cells["A5"]);
            Assert.False(cells.ContainsKey("B5"));
            XDocument book = XDocument.Load(z.GetEntry("xl/workbook.xml").Open());
            Assert.Equal(Lng.T("Стр. ") + "1", (string)book.Descendants(ns + "sheet").Single().Attribute("name"));
        }
    }

    [Fact]
    public void WordAndExcelFilesOpenAsPdfPagesThroughLibreOffice()
    {
        // The program's own writers make the .docx and the .xlsx; Office is missing here, so Open
        // turns them into PDF with soffice.
        Start(Write(TextPdf((72, 760, "Quarterly"), (300, 760, "1200"), (72, 720, "Apples and pears"))));
        // The Word export takes three answers and the Excel export two, the last of each being No.
        Dialogs(Accept, Accept, Answer(DialogResult.No));
        Call("SaveToWord");
        Dialogs(Accept, Answer(DialogResult.No));
        Call("SaveToExcel");
        foreach (string ext in new[] { ".docx", ".xlsx" })
        {
            f.OpenFile(Path.Combine(dir, "doc" + ext));
            // Both conversions land at "doc (2).pdf", beside the existing doc.pdf. The text of
            // each converted page carries all three phrases, and the tab list ends with the source
            // plus the two opened files.
            Assert.Equal(Path.Combine(dir, "doc (2).pdf"), Doc.Path);
            string text = Doc.GetText(0).Text;
            foreach (string w in new[] { "Quarterly", "1200", "Apples and pears" }) Assert.Contains(w, text);
        }
        Assert.Equal(3, Field<List<DocTab>>("tabs").Count);
    }

    [Fact]
    public void ShortcutsReachTheirJobsAndAnUnnamedKeyGetsNothing()
    {
        string a = Write(PdfiumTests.NewPdf((200, 300), (400, 500)), "a.pdf"), b = Write(PdfiumTests.NewPdf((595, 842)), "b.pdf");
        // The last file opened becomes the current tab, so Ctrl+Tab moves back to a. Ctrl+R
        // rotates, Ctrl+Z undoes and Ctrl+Shift+Z redoes.
        Start(a, b);
        Assert.Equal(b, Doc.Path);
        Assert.True(Key(Keys.Control | Keys.Tab));
        Assert.Equal(a, Doc.Path);
        Thumbs.SelectRange(0, 1);
        Assert.True(Key(Keys.Control | Keys.R));
        Assert.True(Doc.Landscape(0));
        Key(Keys.Control | Keys.Z);
        Assert.False(Doc.Landscape(0));
        Key(Keys.Control | Keys.Shift | Keys.Z);
        Assert.True(Doc.Landscape(0));
        Thumbs.SelectRange(1, 1);
        Assert.True(Key(Keys.Delete));
        Assert.Equal(1, Doc.Count);
        // F5 (presentation) is listed in the shortcut table, but nothing does it.
        Assert.False(Key(Keys.F5));
    }

    [Fact]
    public void ClosingAsksAboutTheChangedTabAndKeepsThePlaceOfTheWindow()
    {
        Start(Write(PdfiumTests.NewPdf((200, 300))));
        Thumbs.SelectRange(0, 1);
        Call("Rotate", 1);
        // Cancel on the question about unsaved changes keeps the window open. The later "No"
        // closes it without saving, and the size set just before is stored in the width, height
        // and maximised settings.
        Dialogs(Answer(DialogResult.Cancel));
        f.Close();
        Pump();
        Assert.False(f.IsDisposed);
        f.Bounds = new Rectangle(40, 30, 900, 700);
        Dialogs(Answer(DialogResult.No));
        f.Close();
        Pump();
        Assert.True(f.IsDisposed);
        Assert.Equal("900", Cfg.Get("ОкноШирина", ""));
        Assert.Equal("700", Cfg.Get("ОкноВысота", ""));
        Assert.Equal("0", Cfg.Get("ОкноРазвёрнуто", ""));
        // The saved document is unchanged: "No" throws the rotation away.
        using (var d = new PdfDoc(Path.Combine(dir, "doc.pdf"))) Assert.False(d.Landscape(0));
    }
    [Fact]
    public void FindInFolderListsEachFileAndPageWithThePhraseAndOpensTheChosenHit()
    {
        // The phrase on page 1 of a file in the folder and on page 2 of a file in a subfolder.
        string root = Path.Combine(dir, "papers"), two = Path.Combine(root, "old", "two.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(two));
        // none.pdf lacks the phrase. The search ignores case, since "Lease Agreement" and "lease
        // agreement" both match.
        File.WriteAllBytes(Path.Combine(root, "one.pdf"), TextPdf((72, 760, "Lease Agreement of May")));
        File.WriteAllBytes(Path.Combine(root, "none.pdf"), TextPdf((72, 760, "Nothing here")));
        using (var d = new PdfDoc(two, TextPdf((72, 760, "First page"))))
        {
            d.InsertBytes(TextPdf((72, 700, "The lease agreement")), 1);
            File.WriteAllBytes(two, d.ToBytes());
        }
        // The stored search folder is set to the root, so the dialog starts there and the
        // subfolder's file is found too.
        Cfg.Set("ПоискПапка", root);
        Start();
        string[] rows = null;
        Dialogs(d => { All(d).OfType<TextBox>().First().Text = "lease agreement"; Accept(d); }, d => {
            ListView lv = All(d).OfType<ListView>().Single();
            // Each row reads as the file name and then the one-based page number. The second row
            // is chosen and opened by a double click, which is invoked through reflection because
            // OnDoubleClick is protected.
            rows = lv.Items.Cast<ListViewItem>().Select(x => x.SubItems[0].Text + " " + x.SubItems[1].Text).ToArray();
            lv.Items[1].Selected = true;
            typeof(Control).GetMethod("OnDoubleClick", Any).Invoke(lv, new object[] { EventArgs.Empty });
        });
        Call("FindInFolder");
        Assert.Equal(new[] { "one.pdf 1", "two.pdf 2" }, rows);
        Assert.Equal(two, Doc.Path);
        // The hit on page 2 is shown as zero-based page 1 of two.pdf.
        Assert.Equal(1, View.CurrentPage);
    }

    [Fact]
    public void TheCheckedLargeLinesBecomeBookmarksOnTheirPages()
    {
        // Three pages, each under a 24-point heading over two lines of 12-point body text.
        Func<string, byte[]> page = h => TextPdf("BT /F1 24 Tf 72 780 Td (" + h + ") Tj ET\n", (72, 740, "Body text of the page"), (72, 720, "More of the body text"));
        string p = Path.Combine(dir, "doc.pdf");
        using (var d = new PdfDoc(p, page("Introduction")))
        {
            d.InsertBytes(page("Results"), 1);
            d.InsertBytes(page("Appendix"), 2);
            File.WriteAllBytes(p, d.ToBytes());
        }
        Start(p);
        string[] listed = null;
        Dialogs(d => {
            CheckedListBox list = All(d).OfType<CheckedListBox>().Single();
            listed = list.Items.Cast<object>().Select(x => x.ToString()).ToArray();
            list.SetItemChecked(2, false);
            Accept(d);
        });
        Call("BmFromHeads");
        // The list counts pages from 1, while the bookmarks store them from 0.
        Assert.Equal(new[] { "Introduction", "Results", "Appendix" }.Select((t, i) => Lng.T("стр. ") + (i + 1) + " — " + t), listed);
        Assert.Equal(new[] { "Introduction 0", "Results 1" }, Doc.Bookmarks().Select(b => b.Title + " " + b.Page));
    }

    [Fact]
    public void EFilingWritesAFileABookmarkNamedWithItsSheetsAndWithinTheSizeLimit()
    {
        // The template: 1 MB a file, split by bookmarks, sheets in the name. The first part carries
        // a picture of noise too big for the limit.
        string tpl = Path.Combine(App.DataDir, "Шаблоны подачи.txt");
        Directory.CreateDirectory(App.DataDir);
        // One template section: 1 MB a file, split by bookmarks, with sheet counts in the names.
        // The stored choice 0 picks it as the template to use.
        File.WriteAllLines(tpl, new[] { "[Суд]", "Размер_МБ=1", "Разделить=да", "Листы_в_имени=да" }, Encoding.UTF8);
        Cfg.Set("ПодачаШаблон", "0");
        string p = Path.Combine(dir, "case.pdf");
        using (var d = new PdfDoc(p, PdfiumTests.NewPdf((595, 842), (595, 842), (595, 842))))
        {
            var noise = new Bitmap(900, 900, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // Seeded random bytes fill 2700 × 900 bytes of 24-bit pixels, so the picture does not
            // shrink under ordinary compression and the file exceeds 1 MiB.
            var bits = noise.LockBits(new Rectangle(0, 0, 900, 900), System.Drawing.Imaging.ImageLockMode.WriteOnly, noise.PixelFormat);
            var px = new byte[bits.Stride * 900];
            new Random(1).NextBytes(px);
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bits.Scan0, px.Length);
            noise.UnlockBits(bits);
            d.PasteObj(0, new ObjClip { Type = 3, Bmp = noise, Size = new SizeF(500, 500) }, new RectangleF(40, 40, 500, 500));
            // The bookmarks at pages 0 and 2 split the file into a two-page part and a one-page
            // part.
            d.SetBookmarks(new List<BmNode> { new BmNode { Title = "Claim", Page = 0 }, new BmNode { Title = "Power of attorney", Page = 2 } });
            File.WriteAllBytes(p, d.ToBytes());
        }
        Assert.True(new FileInfo(p).Length > 1 << 20);
        try
        {
            Start(p);
            Dialogs(Accept, Answer(DialogResult.No));
            Call("SubmitStart");
        }
        finally { File.Delete(tpl); }
        string folder = Path.Combine(dir, "case — для подачи");
        // Each part is listed with its page count and whether it fits in 1 MiB. Both come out
        // within the limit, so the noisy page is made smaller along the way.
        var made = Directory.GetFiles(folder).OrderBy(x => x).Select(x => {
            using (var d = new PdfDoc(x)) return Path.GetFileName(x) + " " + d.Count + " " + (new FileInfo(x).Length <= 1 << 20);
        });
        Assert.Equal(new[] { "Claim" + Lng.T(" на ") + "2" + Lng.T(" л") + ".pdf 2 True", "Power of attorney" + Lng.T(" на ") + "1" + Lng.T(" л") + ".pdf 1 True" }, made);
    }

    // Answers once the condition holds, as a user waits for a window to finish its work.
    static void Once(Func<bool> ready, Action answer)
    {
        EventHandler h = null;
        // The handler removes itself before answering, so the answer runs only once, on the first
        // Idle at which the condition holds.
        h = (s, e) => { if (ready()) { Application.Idle -= h; answer(); } };
        Application.Idle += h;
    }

    /// <summary>
    /// Reads ScanDialog's private busy flag, which is true while a scan is still in progress.
    /// </summary>
    static bool Scanning(Form d) { return (bool)typeof(ScanDialog).GetField("busy", Any).GetValue(d); }

    // The Scan button with SANE's test device (tests/run points SANE at stubs/sane), whose feeder
    // holds 10 sheets: the dialog takes the stack, Done puts it in a new tab, a picture a page.
    [Fact]
    public void ScanTakesTheTestDevicesStackIntoANewTab()
    {
        Start();
        int sheets = 0;
        // The scan dialog is the first window seen. Its answer waits until pages have arrived and
        // scanning has stopped, then presses the OK button.
        Dialogs(d => Once(() => ((ScanDialog)d).Pages.Count > 0 && !Scanning(d), () =>
        {
            sheets = ((ScanDialog)d).Pages.Count;
            All(d).OfType<Button>().First(x => x.DialogResult == DialogResult.OK).PerformClick();
        }));
        Call("ScanDialogShow");
        Assert.Equal(10, sheets);
        Assert.Single(Field<List<DocTab>>("tabs"));
        Assert.Equal(sheets, Doc.Count);
        var m = new MiniPdf(Doc.ToBytes());
        for (int i = 0; i < sheets; i++)
        {
            // Each page's Resources leads to its XObject dictionary, and every entry there must be
            // an Image.
            var res = (PdfDict)m.Resolve(((PdfDict)m.Resolve(m.PageRef(i)))["Resources"]);
            var pictures = ((PdfDict)m.Resolve(res["XObject"])).Select(x => ((PdfName)((PdfDict)m.Resolve(x.Value))["Subtype"]).N);
            Assert.Equal(new[] { "Image" }, pictures);
        }
    }

    // With no scanner listed, the scan dialog tells so and no tab opens.
    [Fact]
    public void ScanWithNoScannerSaysSoAndOpensNothing()
    {
        string was = Environment.GetEnvironmentVariable("SANE_CONFIG_DIR");
        // An empty dll.conf in SANE_CONFIG_DIR enables no SANE backends, so no device can be
        // listed. The variable is put back in the finally block.
        File.WriteAllText(Path.Combine(dir, "dll.conf"), "");
        Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", dir);
        try
        {
            Start();
            string said = null;
            // The message comes while the scan dialog scans: whichever is seen first, the message
            // is read and closed, then the scan dialog is cancelled.
            Action<Form> answer = d => {
                if (d is ScanDialog) Once(() => said != null && !Scanning(d), () => d.DialogResult = DialogResult.Cancel);
                else { said = (string)d.GetType().GetField("msgbox_text", Any).GetValue(d); d.DialogResult = DialogResult.OK; }
            };
            // The same action is queued twice, so the two windows are handled whichever opens
            // first.
            Dialogs(answer, answer);
            Call("ScanDialogShow");
            Assert.Equal(Lng.T("Не удалось отсканировать.\n\nПричина: ") + Lng.T("сканер не найден. Проверьте, что он включён, подключён и в Windows установлен его драйвер (Параметры → Bluetooth и устройства → Принтеры и сканеры)"), said);
            Assert.Empty(Field<List<DocTab>>("tabs"));
        }
        finally { Environment.SetEnvironmentVariable("SANE_CONFIG_DIR", was); }
    }

    static string Run(string exe, string args)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
        // Standard output is read to the end before waiting for exit, and the trimmed output is
        // returned.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Trim();
    }

    // Prints through the member that Print and Ctrl+P call. Printing goes to the CUPS queue "PDF"
    // of cups-pdf (README), which writes each job into PDF/ under its owner's home as the system
    // gives it (the tests' HOME is a fresh one). Waits, at most 60 s, until the queue is empty and
    // a new file stands there, and returns the text of its pages: they are pictures, so they are
    // read by OCR.
    string[] Printed()
    {
        // The home directory comes from the user's /etc/passwd entry, whose sixth field is the
        // home, not from HOME. The tests' HOME is a fresh one, while cups-pdf writes under the
        // account's own home.
        string home = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).First(x => x[0] == Environment.UserName)[5];
        string outDir = Path.Combine(home, "PDF");
        // Files already in the folder are remembered, so only a file that appears after Print
        // counts as the job.
        var before = new HashSet<string>(Directory.Exists(outDir) ? Directory.GetFiles(outDir) : new string[0]);
        // A failure shows a message box: it is closed and fails the test.
        var boxes = new List<string>();
        EventHandler shut = (s, e) =>
        {
            // Forms declared inside MessageBox are the message boxes; each is recorded and closed,
            // so a failure neither blocks the test nor goes unnoticed.
            foreach (Form b in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.GetType().DeclaringType == typeof(MessageBox)).ToList()) { boxes.Add(b.Text); b.Close(); }
        };
        Application.Idle += shut;
        try { Call("Print"); }
        finally { Application.Idle -= shut; }
        Assert.Empty(boxes);
        string got = null;
        var sw = Stopwatch.StartNew();
        // Polls every 200 ms until a new file exists and lpstat lists no jobs left on the PDF
        // queue, or until 60 seconds pass.
        while (sw.ElapsedMilliseconds < 60000 && (got == null || Run("lpstat", "-o PDF") != ""))
        {
            Thread.Sleep(200);
            got = Directory.Exists(outDir) ? Directory.GetFiles(outDir).FirstOrDefault(x => !before.Contains(x)) : null;
        }
        Assert.True(got != null, "cups-pdf wrote nothing into " + outDir + ": is cupsd running with the PDF queue?");
        string png = Path.Combine(dir, "printed-" + Path.GetFileNameWithoutExtension(got));
        // pdftoppm renders each page at 150 dpi into files named after the prefix and the page
        // number. These are sorted and read by tesseract in page order.
        Run("pdftoppm", "-r 150 -png \"" + got + "\" \"" + png + "\"");
        // The printed PDF is removed from the output folder after rendering.
        File.Delete(got);
        return Directory.GetFiles(dir, Path.GetFileName(png) + "-*.png").OrderBy(x => x).Select(x => Run("tesseract", "\"" + x + "\" stdout")).ToArray();
    }

    [Fact]
    public void PrintSendsEveryPageThenARangeToThePrinter()
    {
        string p = Path.Combine(dir, "three.pdf");
        string[] words = { "ALPHA PAGE ONE", "BRAVO PAGE TWO", "CHARLIE PAGE THREE" };
        using (var d = new PdfDoc(p, TextPdf((60, 700, words[0]))))
        {
            d.InsertBytes(TextPdf((60, 700, words[1])), 1);
            d.InsertBytes(TextPdf((60, 700, words[2])), 2);
            File.WriteAllBytes(p, d.ToBytes());
        }
        Start(p);
        // The user picks the PDF queue and all pages, then pages 2 to 3.
        Dialogs(d =>
        {
            // The first combo box chooses the printer and the first radio button chooses all
            // pages.
            All(d).OfType<ComboBox>().First().SelectedItem = "PDF";
            All(d).OfType<RadioButton>().First().Checked = true;
            Accept(d);
        });
        Assert.Equal(words, Printed());
        Dialogs(d =>
        {
            RadioButton some = All(d).OfType<RadioButton>().ElementAt(1);
            some.Checked = true;
            // The two range boxes sit beside the second radio button and are ordered by their left
            // edge, from then to.
            TextBox[] range = some.Parent.Controls.OfType<TextBox>().OrderBy(x => x.Left).ToArray();
            range[0].Text = "2";
            range[1].Text = "3";
            Accept(d);
        });
        Assert.Equal(words.Skip(1), Printed());
    }

    // Pages 2 and 3 selected, then right-clicked: the menu and what it does take both; a left click
    // inside the set without a drag narrows it to that page. In English only 1 takes the singular.
    [Fact]
    public void PageMenuActsOnTheWholeSelectionAndCountsInEnglish()
    {
        Start(Write(PdfiumTests.NewPdf(Enumerable.Repeat((200.0, 300.0), 22).ToArray())));
        ContextMenuStrip menu = null;
        // MenuRequested is replaced, so a right click builds the page menu through PageMenu and
        // keeps it instead of showing it.
        typeof(ThumbList).GetField("MenuRequested", Any).SetValue(Thumbs, (Action<Point>)(pt => menu = (ContextMenuStrip)Call("PageMenu")));
        Thumbs.SelectSet(new[] { 1, 2 });
        Action<MouseButtons, int> click = (b, page) =>
        {
            Rectangle cell = ((Rectangle[])typeof(ThumbList).GetField("cells", Any).GetValue(Thumbs))[page];
            int off = (int)typeof(ThumbList).GetProperty("Off", Any).GetValue(Thumbs);
            // Aims at the middle of the page's cell, minus the list's scroll offset, and sends a
            // press followed by a release with no movement between.
            var e = new MouseEventArgs(b, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2 - off, 0);
            foreach (string h in new[] { "OnMouseDown", "OnMouseUp" }) typeof(ThumbList).GetMethod(h, Any).Invoke(Thumbs, new object[] { e });
        };
        click(MouseButtons.Right, 2);
        // A right click inside the selection {1, 2} keeps both pages selected, so duplicating them
        // turns 22 pages into 24.
        menu.Items.Cast<ToolStripItem>().First(i => i.Text == Lng.T("Дублировать ") + "2 " + Lng.T("страницы")).PerformClick();
        Assert.Equal(24, Doc.Count);
        Thumbs.SelectSet(new[] { 1, 2 });
        click(MouseButtons.Left, 2);
        Assert.Equal(new[] { 2 }, Thumbs.Selected);

        // Ctrl and Shift held as Mono's X11 keyboard keeps them. The two pages added are undone
        // while the Shift anchor is on one of them: a Shift-click then ends at the last page.
        byte[] keys = (byte[])Type.GetType("System.Windows.Forms.X11Keyboard, System.Windows.Forms").GetField("key_state_table", Any)
            .GetValue(Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms").GetField("Keyboard", Any).GetValue(null));
        // 0x80 marks a key as held and 0 releases it; the finally block releases it even if the
        // click throws. 0x11 is Ctrl and 0x10 is Shift.
        Action<int, Action> holding = (key, act) => { keys[key] = 0x80; try { act(); } finally { keys[key] = 0; } };
        Thumbs.SelectSet(new[] { 0, 1, 23 });
        // Two Ctrl-clicks on page 23 take it out of the selection and put it back, which leaves
        // the Shift anchor at 23. Undo then removes the two duplicates, leaving pages 0–21, so the
        // Shift-click on page 2 selects 2 through 21, which is Range(2, 20).
        holding(0x11, () => { click(MouseButtons.Left, 23); click(MouseButtons.Left, 23); });
        Call("Undo");
        holding(0x10, () => click(MouseButtons.Left, 2));
        Assert.Equal(Enumerable.Range(2, 20), Thumbs.Selected);

        Thumbs.SelectSet(Enumerable.Range(0, 21).ToArray());
        Lng.En = true;
        // 21 pages take the plural in English, because only a count of 1 takes the singular.
        try { Assert.Contains("Delete 21 pages", ((ContextMenuStrip)Call("PageMenu")).Items.Cast<ToolStripItem>().Select(i => i.Text)); }
        finally { Lng.En = false; }
    }

    // Header and watermark: the style and the destination are two choices, and each pair reaches
    // the page as chosen: a header at the edge or pale text in the middle, in the document or a copy.
    [Fact]
    public void HeaderOrPaleTextGoesIntoTheDocumentOrACopyAsChosen()
    {
        Start();
        foreach (bool pale in new[] { false, true })
            foreach (bool copy in new[] { false, true })
            {
                byte[] blank = PdfiumTests.NewPdf((595, 842));
                // Each of the four style and destination pairs gets its own blank file, whose name
                // prefix finds the copy made from it.
                string p = Write(blank, pale + "-" + copy + ".pdf");
                f.OpenFile(p);
                Dialogs(d =>
                {
                    All(d).OfType<RadioButton>().First(r => r.Text == Lng.T(pale ? "Бледная надпись по центру листа (ПРОЕКТ, КОПИЯ)" : "Колонтитул — обычным текстом у края")).Checked = true;
                    All(d).OfType<RadioButton>().First(r => r.Text == Lng.T(copy ? "В копию рядом — исходный файл не меняется" : "В этот документ (можно отменить)")).Checked = true;
                    Accept(d);
                });
                Call("MarkPages");
                string made = Directory.GetFiles(dir).SingleOrDefault(x => x != p && Path.GetFileName(x).StartsWith(pale + "-" + copy));
                Assert.Equal(copy, made != null);
                // A copy leaves the open document without text, while writing into the document
                // leaves no second file.
                Assert.Equal(copy, Doc.GetText(0).Text.Length == 0);
                // When there is no copy, d is null and the using block disposes nothing, so the
                // check falls back to the open document.
                using (PdfDoc d = copy ? new PdfDoc(made) : null)
                {
                    PageText t = (d ?? Doc).GetText(0);
                    int at = t.Text.IndexOf(Lng.T("КОПИЯ"), StringComparison.Ordinal);
                    RectangleF box = t.Rects(at, at + Lng.T("КОПИЯ").Length).Aggregate(RectangleF.Union);
                    // Checks whether the word's vertical centre lies within 100 points of 421, the
                    // middle of an 842-point page. A pale text in the middle passes that check,
                    // while a header at the edge does not.
                    Assert.Equal(pale, Math.Abs(box.Top + box.Height / 2 - 421) < 100);
                }
                // The source file on disk keeps its bytes in every case, since an edit made in the
                // document is not saved.
                Assert.Equal(blank, File.ReadAllBytes(p));
            }
    }
}
