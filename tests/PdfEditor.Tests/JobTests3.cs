using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// The hand-off to a running copy, the bug report's folder, the donation link, the settings pages,
// the recent files and the page copy, each through the member its launch, button or menu calls.
// No network is used and no dialog is meant to open: one that does is closed and fails the test.
[Collection("settings")]
public class JobTests3 : JobTestBase
{
    public JobTests3() : base("jobs3-") { }

    static IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls) { yield return k; foreach (Control g in All(k)) yield return g; }
    }

    string Write(byte[] pdf, string name)
    {
        string p = Path.Combine(dir, name);
        File.WriteAllBytes(p, pdf);
        return p;
    }

    [Fact]
    public void SecondLaunchHandsItsFilesAndModeToTheRunningWindow()
    {
        string a = Write(PdfiumTests.NewPdf((200, 300)), "a.pdf"), b = Write(PdfiumTests.NewPdf((300, 400)), "b.pdf");
        // This process is the running copy: it holds what Main takes to be primary, and listens.
        using Stream held = Ipc.Lock(Ipc.MutexName);
        Assert.NotNull(held);
        f = new MainForm();
        Ipc.Attach(f);
        Ipc.StartServer();
        // A second copy hands its file over and ends. A relative path is sent as a full one: the
        // running copy has its own working folder.
        Assert.Equal(0, Launch("a.pdf", dir));
        // Before the window is shown the request waits in the queue, then opens when it shows.
        var pending = Get<List<KeyValuePair<string, string[]>>>(typeof(Ipc), "pending");
        Until(() => { lock (Get<object>(typeof(Ipc), "gate")) return pending.Count == 1; });
        f.Show();
        Until(() => Doc != null);
        Assert.Equal(a, Doc.Path);

        // Merge requests are gathered for one merge, without repeats and without missing files
        // (the merge timer is stopped before it would open the merge dialog).
        Assert.True(Ipc.Send("merge", new[] { b, b, Path.Combine(dir, "none.pdf") }));
        List<string> merge = Get<List<string>>(f, "mergePending");
        Until(() => merge.Count > 0);
        Get<System.Windows.Forms.Timer>(f, "mergeTimer").Stop();
        Assert.Equal(new[] { b }, merge);
    }

    [Fact]
    public void InstallerSwitchesRegisterTheProgramAndRemoveItAgain()
    {
        string exe = Exe;
        string[] keys = { @"Software\Classes\ConstructPDF.Document\shell\open\command", @"Software\Mivavan\Construct PDF\Capabilities\FileAssociations",
            @"Software\Classes\Applications\Construct PDF.exe\shell\open\command", @"Software\Classes\SystemFileAssociations\.pdf\shell\ConstructPDF.Merge\command" };
        string[] values = { "\"" + exe + "\" \"%1\"", "ConstructPDF.Document", "\"" + exe + "\" \"%1\"", "\"" + exe + "\" --merge \"%1\"" };
        Func<string, object> read = k =>
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(k)) return key == null ? null : key.GetValue(k.EndsWith("FileAssociations") ? ".pdf" : "");
        };
        // The installer's switches run in a process of their own; the user's registry (under
        // ~/.mono on Mono) is where they write.
        Assert.Equal(0, Launch("--setup-register --lang=en"));
        Assert.Equal(values, keys.Select(read));
        Assert.Equal("PDF Document", read(@"Software\Classes\ConstructPDF.Document"));
        Assert.Equal(0, Launch("--setup-unregister --quiet"));
        Assert.All(keys, k => Assert.Null(read(k)));
        using (var apps = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications"))
            Assert.True(apps == null || apps.GetValue("Construct PDF") == null);
    }

    [Fact]
    public void SetupStopEndsTheRunningPrintWatcher()
    {
        // The watcher's port folder lies under PUBLIC, as on Windows: here the test's folder.
        var si = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Exe + "\" --print-watch") { UseShellExecute = false };
        si.EnvironmentVariables["PUBLIC"] = dir;
        using (var w = System.Diagnostics.Process.Start(si))
            try
            {
                // Once it holds its lock the watcher lays the folder, then waits for prints.
                Until(() => Directory.Exists(Path.Combine(dir, "ConstructPDF")));
                Assert.False(w.WaitForExit(1000));
                Assert.Equal(0, Launch("--setup-stop"));
                Assert.True(w.WaitForExit(5000));
            }
            finally { if (!w.HasExited) w.Kill(); }
    }

    [Fact]
    public void ReportThatCouldNotBeSentIsSavedAsAFolderWithTheTextAndLogs()
    {
        string desk = Path.Combine(dir, "Desktop"), was = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
        Directory.CreateDirectory(desk);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
        try
        {
            // The program log names hot-folder files on marked lines; those go only with the
            // hot-folder log.
            Log.Write("hot folder run\r\n  ✔ secret.pdf\r\n  ✖ other.pdf");
            File.WriteAllText(HotFolder.NamesLog, "✔ secret.pdf\r\n");
            string folder;
            using (var r = new ReportForm("boom"))
            {
                Get<TextBox>(r, "mail").Text = " me@example.org ";
                Get<CheckBox>(r, "withHot").Checked = true;
                // What the "Save to desktop" button and the failed send both hand to SaveFolder.
                var files = (List<KeyValuePair<string, byte[]>>)Call(r, "Files");
                folder = Support.SaveFolder(Get<TextBox>(r, "text").Text.Trim(), Get<TextBox>(r, "mail").Text.Trim(), files);
            }
            Assert.Equal(desk, Path.GetDirectoryName(folder));
            string about = File.ReadAllText(Path.Combine(folder, "Описание.txt"));
            Assert.Contains("me@example.org\r\n", about);
            Assert.EndsWith(Lng.T("\r\n\r\n— Сообщение программы: ").TrimStart() + "boom", about);
            string log = File.ReadAllText(Path.Combine(folder, Lng.T("Журнал.log")));
            Assert.Contains("hot folder run", log);
            Assert.DoesNotContain("secret.pdf", log);
            Assert.Contains("secret.pdf", File.ReadAllText(Path.Combine(folder, Lng.T("Горячая папка.log"))));
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", was); }
    }

    // What reaches the desktop's opener while act runs: a stand-in xdg-open, first on PATH for this
    // test only, writes down its argument.
    string Opened(Action act)
    {
        string bin = Path.Combine(dir, "bin"), seen = Path.Combine(dir, "opened"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s\\n' \"$1\" >> '" + seen + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + bin + "/xdg-open\"").WaitForExit();
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            act();
            Until(() => File.Exists(seen) && File.ReadAllText(seen).EndsWith("\n"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        return File.ReadAllText(seen).TrimEnd('\n');
    }

    // Explorer (stubs/explorer.exe) is asked to select the file and opens its folder.
    [Fact]
    public void ShowInFolderOpensTheFilesFolderThroughExplorer()
    {
        string a = Write(PdfiumTests.NewPdf((200, 300)), "a.pdf");
        f = new MainForm();
        Assert.Equal(dir, Opened(() => Call(f, "ShowInFolder", a)));
    }

    // Notepad (stubs/notepad.exe) gets the program's log, made first if there was none.
    [Fact]
    public void OpenProgramLogOpensTheLogThroughNotepad()
    {
        if (File.Exists(Log.FilePath)) File.Delete(Log.FilePath);
        using (var s = new SettingsForm(Lng.T("О программе")))
        {
            s.Show();
            Button open = All(s).OfType<Button>().First(b => b.Text == Lng.T("Открыть журнал программы"));
            Assert.Equal(Log.FilePath, Opened(open.PerformClick));
        }
        Assert.True(File.Exists(Log.FilePath));
    }

    [Fact]
    public void DonationOpensThePaymentPageWithTheChosenSum()
    {
        using (var s = new SupportForm())
        {
            s.Show();
            All(s).OfType<Button>().First(b => b.Text == "500 ₽").PerformClick();
            Assert.Equal(Support.Donate + "&sum=500&pay=AC&go=1", Opened(Get<Button>(s, "donate").PerformClick));
        }
    }

    [Fact]
    public void DonationLinkKeepsTheSumInTheAmountFieldsRange()
    {
        Assert.Equal(Support.DonateRu + "&sum=500&pay=AC&go=1", Support.DonateUrl(500, false));
        Assert.Equal(Support.DonateRu + "&sum=10&pay=AC&go=1", Support.DonateUrl(5, false));
        Assert.Equal(Support.DonateRu + "&sum=100000&pay=PC&go=1", Support.DonateUrl(250000, true));
        try { Lng.En = true; Assert.Equal(Support.DonateEn + "&sum=10&pay=PC&go=1", Support.DonateUrl(-3, true)); }
        finally { Lng.En = false; }
    }

    [Fact]
    public void SettingsPagesWriteEachChangeAndAskForARestartOnlyForTheLook()
    {
        string lang = Cfg.Get("Язык", Lng.Code);
        Cfg.Set("ПечатьПоРазмеру", "1");
        Cfg.Set("СкрытьПоддержку", "0");
        Cfg.Set("Тема", App.ThemeName);
        try
        {
            using (var s = new SettingsForm(Lng.T("Печать")))
            {
                CheckBox fit = All(s).OfType<CheckBox>().First(c => c.Text == Lng.T("Вписывать страницу в лист (по размеру бумаги)"));
                Assert.True(fit.Checked);
                fit.Checked = false;
                Assert.Equal("0", Cfg.Get("ПечатьПоРазмеру", "?"));
                s.Show();
                s.Close();
                Assert.False(s.NeedRestart);
            }
            // The language is only stored; closing then asks for the restart.
            using (var s = new SettingsForm(null))
            {
                All(s).OfType<ComboBox>().First(c => c.Items.Contains("English")).SelectedIndex = 1;
                Assert.Equal("en", Cfg.Get("Язык", "?"));
                Assert.False(Lng.En);
                s.Show();
                s.Close();
                Assert.True(s.NeedRestart);
            }
        }
        finally { Cfg.Set("Язык", lang); }

        // The panel side is only reported to the window, nothing is stored; the support card's
        // box stores the opposite key ("hide").
        Cfg.Set("ПанельСправа", "1");
        using (var s = new SettingsForm(Lng.T("Панель страниц")))
        {
            var sides = new List<bool>();
            s.PanelSideChanged += sides.Add;
            All(s).OfType<ComboBox>().First().SelectedIndex = 1;
            Assert.Equal(new[] { false }, sides);
            Assert.Equal("1", Cfg.Get("ПанельСправа", "?"));
        }
        using (var s = new SettingsForm(Lng.T("О программе")))
        {
            All(s).OfType<CheckBox>().First(c => c.Text == Lng.T("Показывать на стартовом экране")).Checked = false;
            Assert.Equal("1", Cfg.Get("СкрытьПоддержку", "?"));
        }
        Cfg.Set("СкрытьПоддержку", "0");
    }

    [Fact]
    public void RecentFilesKeepThirtyWithThePinnedFirstAndNeverDropThePinned()
    {
        Cfg.Set(Lng.T("Недавние"), "");
        Cfg.Set(Lng.T("Закреплённые"), "");
        Type mf = typeof(MainForm);
        Func<List<string>> recent = () => (List<string>)Call(mf, "Recent");
        string[] p = Enumerable.Range(0, 32).Select(i => Path.Combine(dir, "f" + i + ".pdf")).ToArray();
        Call(mf, "AddRecent", p[0]);
        Call(mf, "TogglePin", p[0]);
        foreach (string x in p.Skip(1)) Call(mf, "AddRecent", x);
        // The oldest unpinned ones fall off; the pinned first file stays and leads.
        List<string> l = recent();
        Assert.Equal(30, l.Count);
        Assert.Equal(p[0], l[0]);
        Assert.Equal(p[31], l[1]);
        Assert.DoesNotContain(p[1], l);
        Assert.DoesNotContain(p[2], l);
        // Opening again moves a file to the front, whatever the case of its name.
        Call(mf, "AddRecent", p[10].ToUpperInvariant());
        l = recent();
        Assert.Equal(p[10].ToUpperInvariant(), l[1]);
        Assert.Single(l, x => string.Equals(x, p[10], StringComparison.OrdinalIgnoreCase));

        // Removing a pinned file unpins it too; pinning again unpins.
        Call(mf, "TogglePin", p[20]);
        Call(mf, "TogglePin", p[20]);
        Call(mf, "RemoveRecent", p[0]);
        l = recent();
        Assert.DoesNotContain(p[0], l);
        Assert.Equal(p[10].ToUpperInvariant(), l[0]);
        Assert.Equal("", Cfg.Get(Lng.T("Закреплённые"), "?"));

        // With only pinned files left, clearing asks nothing and keeps them.
        f = new MainForm();
        Cfg.Set(Lng.T("Недавние"), p[5]);
        Call(mf, "TogglePin", p[5]);
        Call(f, "ClearUnpinnedRecent");
        Assert.Equal(new[] { p[5] }, recent());

        // A tab that was never saved has no folder to show.
        Call(f, "ShowInFolder", Path.Combine(dir, "new.pdf"));
        Assert.Equal(Lng.T("Файл ещё не сохранён"), Get<ToolStripLabel>(f, "status").Text);
    }

    [Fact]
    public void CopiedPagesAlsoGoOutAsAPdfFileOfJustThosePages()
    {
        f = new MainForm { OpenOnShow = new[] { Write(PdfiumTests.NewPdf((200, 300), (400, 500), (600, 700)), "doc.pdf") } };
        f.Show();
        Until(() => Doc != null);
        Get<ThumbList>(f, "thumbs").SelectSet(new[] { 0, 2 });
        Call(f, "CopyToClip");
        string file = Get<string>(f, "lastClipFile");
        Assert.Equal("doc — " + Lng.T("стр. ") + "1, 3.pdf", Path.GetFileName(file));
        using (var d = new PdfDoc(file))
            Assert.Equal(new[] { new SizeF(200, 300), new SizeF(600, 700) }, d.Pages);
    }
}
