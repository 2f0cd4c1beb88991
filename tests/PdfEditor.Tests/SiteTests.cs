using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// Check for updates and Report a bug against the site's stand-in (stubs/website.py), which the
// test starts on a free local port and points the program at with CPDF_SITE.
public partial class MainFormTests
{
    // Starts the stand-in on the releases in folder; its first line is its address.
    static Process Website(string folder, long maxReport)
    {
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/website.py"));
        Process p = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + folder + "\" --port 0 --max-report " + maxReport)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        string first = p.StandardOutput.ReadLine();
        p.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("CPDF_SITE", first.Substring(first.LastIndexOf(' ') + 1));
        return p;
    }

    static void Stop(Process site)
    {
        Environment.SetEnvironmentVariable("CPDF_SITE", null);
        site.Kill();
        site.WaitForExit();
    }

    static void Click(Control c, string text) { All(c).OfType<Button>().FirstOrDefault(b => b.Text == Lng.T(text))?.PerformClick(); }

    [Fact]
    public void CheckForUpdatesOffersTheNewerZipAndTakesItOnlyWithTheListedChecksum()
    {
        string pkg = Path.Combine(dir, "pkg", "Construct PDF"), zip = Path.Combine(dir, "9.0.zip");
        string engine = Path.Combine("ocr", "tesseract.exe"), laid = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, engine);
        Directory.CreateDirectory(Path.Combine(pkg, "ocr"));
        File.WriteAllText(Path.Combine(pkg, "Construct PDF.exe"), "new build");
        File.Copy(laid, Path.Combine(pkg, engine));
        // As the README makes a release: Python's zipfile keeps the files' Unix modes.
        Run("python3", "-m zipfile -c \"" + zip + "\" \"" + pkg + "\"");
        byte[] good = File.ReadAllBytes(zip);
        File.WriteAllText(Path.Combine(dir, "9.0.txt"), "Faster\n- Opens big files at once\n- Prints in colour\n");
        Process site = Website(dir, 1 << 20);
        // What StartChecks keeps when the window is shown: the window that closes for the update.
        FieldInfo main = typeof(Upd).GetField("main", Any), pending = typeof(Upd).GetField("pendingDir", Any);
        try
        {
            Start();
            main.SetValue(null, f);
            string[] shown = null;
            bool refused = false;
            Dialogs(w =>
            {
                // Any other window (the site was not reached) is answered, and the test fails.
                if (!(w is UpdateWindow)) { w.DialogResult = DialogResult.Cancel; return; }
                shown = All(w).Select(c => c.Text).ToArray();
                // The archive changes after the listing gave its checksum: the download is refused.
                File.WriteAllBytes(zip, good.Concat(new byte[1]).ToArray());
                Click(w, "Обновить сейчас");
                for (var t = Stopwatch.StartNew(); !All(w).Any(c => c.Text == Lng.T("Повторить")) && t.ElapsedMilliseconds < 20000; ) Application.DoEvents();
                refused = All(w).Any(c => c.Text == Lng.T("Обновление не скачалось:") + " " + Lng.T("контрольная сумма не совпала — файл повреждён или подменён"));
                File.WriteAllBytes(zip, good);
                Click(w, "Повторить");
            });
            Support.CheckUpdatesNow(f);
            Pump();
            Assert.Contains(Lng.T("Вышла новая версия") + " Construct PDF 9.0", shown);
            Assert.Contains(Lng.T("У вас версия") + " " + App.Version + ". " + Lng.T("Обновление займёт около минуты, ваши настройки сохранятся."), shown);
            Assert.Contains("Opens big files at once", shown);
            Assert.Contains("Prints in colour", shown);
            Assert.True(refused);
            // The good archive is unpacked, and the folder with the program waits for the close.
            Assert.True(f.IsDisposed);
            string got = (string)pending.GetValue(null);
            Assert.Equal("new build", File.ReadAllText(Path.Combine(got, "Construct PDF.exe")));
            // The engine is unpacked runnable, and copied over the program's folder as the build lays it
            // (--apply-update), it runs there and nothing outside the folder changes.
            Assert.StartsWith("tesseract", Run(Path.Combine(got, engine), "--version"));
            string prog = Path.Combine(dir, "program"), outside = Run("stat", "-c %a:%z /usr/bin/tesseract");
            Directory.CreateDirectory(Path.Combine(prog, "ocr"));
            Run("cp", "-a \"" + laid + "\" \"" + Path.Combine(prog, engine) + "\"");
            typeof(UpdateApply).GetMethod("Copy", Any).Invoke(null, new object[] { got, prog });
            Assert.StartsWith("tesseract", Run(Path.Combine(prog, engine), "--version"));
            Assert.Equal(outside, Run("stat", "-c %a:%z /usr/bin/tesseract"));
        }
        finally
        {
            main.SetValue(null, null);
            pending.SetValue(null, null);
            Stop(site);
            try { Directory.Delete(Path.Combine(Upd.TempRoot, "9.0"), true); } catch { }
        }
    }

    [Fact]
    public void BugReportReachesTheSiteWithItsFilesAndWithoutTheDocumentWhenTooLarge()
    {
        byte[] pdf = PdfiumTests.NewPdf((300, 400));
        string doc = Write(pdf), reports = Path.Combine(dir, "reports");
        Process site = Website(dir, 3 << 20);
        try
        {
            Start(doc);
            Func<string> report = () =>
            {
                string[] before = Directory.Exists(reports) ? Directory.GetDirectories(reports) : new string[0];
                // As from More ▸ Report a bug: the text, the screenshot and the open document.
                Dialogs(r =>
                {
                    All(r).OfType<TextBox>().First().Text = "The page turned blank";
                    All(r).OfType<TextBox>().Last().Text = "me@example.org";
                    foreach (CheckBox c in All(r).OfType<CheckBox>().Where(c => c.Text == Lng.T("Приложить снимок окна программы") || c.Text.StartsWith(Lng.T("Приложить открытый документ"))))
                        c.Checked = true;
                    Click(r, "Отправить");
                    // Not sent: the report window stays, and is closed for the test to fail.
                    if (r.DialogResult != DialogResult.OK) r.Close();
                }, Answer(DialogResult.OK));
                using (ReportForm r = new ReportForm(null)) Assert.Equal(DialogResult.OK, r.ShowDialog(f));
                return Directory.GetDirectories(reports).Except(before).Single();
            };
            string one = report();
            Assert.Contains("\"text\": \"The page turned blank\"", File.ReadAllText(Path.Combine(one, "fields.json")));
            Assert.Contains("\"mail\": \"me@example.org\"", File.ReadAllText(Path.Combine(one, "fields.json")));
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(one, "doc.pdf")));
            using (Bitmap shot = new Bitmap(Path.Combine(one, Lng.T("Снимок окна.png")))) Assert.Equal(f.Width, shot.Width);
            Assert.True(File.Exists(Path.Combine(one, Lng.T("Журнал.log"))));

            // The document grows past the site's limit: the site answers 413 and the report goes again without it.
            File.WriteAllBytes(doc, pdf.Concat(new byte[4 << 20]).ToArray());
            string two = report();
            Assert.Equal(new[] { "fields.json", Lng.T("Журнал.log"), Lng.T("Снимок окна.png") }.OrderBy(n => n), Directory.GetFiles(two).Select(Path.GetFileName).OrderBy(n => n));
        }
        finally { Stop(site); }
    }
}
