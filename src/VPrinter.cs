/*
 * Contains three helpers: a modal progress window for long print jobs, a virtual "Construct PDF"
 * printer with its background watcher, and a startup timing log. Install writes a PowerShell
 * script, runs it elevated, adds a Run entry for the watcher and starts one now. WatchLoop keeps a
 * single watcher per user. Each time the port file print.pdf appears, Take moves it to the temp
 * folder and opens it in a new copy of the program. Prof collects timing marks until Finish writes
 * them once to a log that keeps the latest 20 runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace PdfEditor
{
    // Прогресс печати: «Готовим листы…» → для каждого листа строка + шкала (печать тяжёлых PDF идёт долго,
    // и без этого кажется, что программа зависла). Окно с кнопкой отмены.

    internal class PrintProgress : Form
    {
        /// <summary>
        /// Sheet count shown in the label text; the bar's Maximum is raised to at least 1, so total
        /// 0 still gives a valid bar.
        /// </summary>
        private readonly int total;
        /// <summary>
        /// The Cancel button sets cancelled on the UI thread, and the printing code reads it
        /// through Cancelled; done is what lets the form close.
        /// </summary>
        private volatile bool cancelled;
        private volatile bool done;
        public bool Cancelled { get { return cancelled; } }
        private readonly Label lab = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        public PrintProgress(int total, string printer)
        {
            this.total = total;
            Text = "Construct PDF";
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f); BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ControlBox = false;
            ClientSize = new Size(App.S(440), App.S(140));
            Label title = new Label { Text = Lng.T("Печать") + " → " + printer, Font = App.F(10.5f, FontStyle.Bold),
                AutoSize = false, AutoEllipsis = true, Location = new Point(App.S(20), App.S(16)), Size = new Size(App.S(400), App.S(24)) };
            lab.SetBounds(App.S(20), App.S(46), App.S(400), App.S(20)); lab.ForeColor = App.TextDim;
            lab.Text = Lng.T("Готовим листы…");
            bar.SetBounds(App.S(20), App.S(70), App.S(400), App.S(10)); bar.Maximum = Math.Max(1, total);
            Button stop = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.Flat, BackColor = App.Input,
                ForeColor = App.Text, Size = new Size(App.S(110), App.S(32)), Location = new Point(App.S(310), App.S(94)) };
            stop.FlatAppearance.BorderColor = App.Line;
            // Cancel only raises the flag; the window stays open until Done is called, and the
            // button is disabled so a second click does nothing.
            stop.Click += (s, e) => { cancelled = true; lab.Text = Lng.T("Останавливаем…"); stop.Enabled = false; };
            Controls.AddRange(new Control[] { title, lab, bar, stop });
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
            // With ControlBox off and closing blocked until done, Done is the only way this window
            // closes.
            FormClosing += (s, e) => { if (!done) e.Cancel = true; };
        }
        /// <summary>
        /// Runs the update through BeginInvoke, so it can be called from a non-UI thread; errors
        /// such as a missing window handle are swallowed. Example: with n 7 and total 5, the bar is
        /// clamped to 5 while the text reads 7 of 5.
        /// </summary>
        public void Step(int n)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    lab.Text = Lng.T("Печать: лист") + " " + n + " " + Lng.T("из") + " " + total;
                    bar.Value = Math.Min(bar.Maximum, n);
                }));
            }
            catch { }
        }
        public void Done()
        {
            // Must be set before Close, or FormClosing would cancel the close.
            done = true;
            // If the handle does not exist yet, nothing is posted here, and OnShown closes the
            // form instead.
            try { if (IsHandleCreated) BeginInvoke(new Action(Close)); } catch { }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Covers Done arriving before the form was shown.
            if (done) Close();
        }
    }


    // Свой принтер «Construct PDF»: документ из любой программы идёт «на печать» встроенному
    // драйверу Windows (Microsoft Print To PDF), порт — файл print.pdf в общем каталоге.
    // Наблюдатель из самой программы (--print-watch, автозапуск в профиле) ловит файл и открывает его в программе.
    internal static class VPrinter
    {
        public const string Name = "Construct PDF";
        private const string Driver = "Microsoft Print To PDF";
        private const string RunValue = Name + " — принтер";
        public static string Dir
        {
            // Falls back to a fixed path when the PUBLIC variable is absent.
            get { return Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "ConstructPDF"); }
        }
        public static string PortFile { get { return Path.Combine(Dir, "print.pdf"); } }

        public static bool Installed
        {
            get
            {
                // Installed means the printer's key exists under HKLM; any registry error counts
                // as not installed.
                try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + Name)) return k != null; }
                catch { return false; }
            }
        }

        // Драйвер «Печать в PDF» ищем в реестре; не нашли — всё равно считаем, что можно попробовать
        public static bool Supported
        {
            get
            {
                // Returns false only here; otherwise the result is true whether or not a driver
                // key is found.
                if (!TessOcr.WindowsOcrPossible) return false;      // и распознавание, и печать — Windows 10+
                try
                {
                    // Checks the version-4 driver under three architectures first, then the
                    // version-3 key for x64.
                    foreach (string env in new[] { "Windows x64", "Windows NT x86", "Windows ARM64" })
                        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Control\Print\Environments\" + env + @"\Drivers\Version-4\Microsoft Print To PDF"))
                            if (k != null) return true;
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\Microsoft Print To PDF"))
                        if (k != null) return true;
                }
                catch { }
                return true;     // возможно, драйвер лежит в другом месте реестра
            }
        }

        // Команды меняют службу печати — нужны права администратора. runas вызывает диалог UAC;
        // скрипт живёт во временном файле.
        private static bool Elevated(string script)
        {
            string file = Path.Combine(Path.GetTempPath(), "ConstructPDF-printer.ps1");
            // Writes with a UTF-8 BOM so PowerShell reads the script as UTF-8. The file name is
            // fixed and is deleted in finally.
            File.WriteAllText(file, script, new UTF8Encoding(true));
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(WinOcr.PowerShell, "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + file + "\"");
                si.UseShellExecute = true; si.Verb = "runas"; si.WindowStyle = ProcessWindowStyle.Hidden;
                // Waits up to 60 s. Success means exit code 0; the Install script sets
                // ErrorActionPreference to Stop, so a failing cmdlet ends it before exit 0.
                using (Process p = Process.Start(si)) { p.WaitForExit(60000); return p.ExitCode == 0; }
            }
            catch { return false; }                                // отмена UAC тоже сюда
            finally { try { File.Delete(file); } catch { } }
        }

        public static string Install()
        {
            // Doubles single quotes for PowerShell single-quoted literals, e.g. a'b becomes a''b.
            string port = PortFile.Replace("'", "''"), dir = Dir.Replace("'", "''");
            // Both the elevated script and the registry check must succeed. The Get- checks let
            // the script run again without adding a duplicate port or printer.
            if (!Elevated("$ErrorActionPreference = 'Stop'\n" +
                "New-Item -ItemType Directory -Force -Path '" + dir + "' | Out-Null\n" +
                // общий каталог — принтер должны уметь писать все пользователи ПК (Users = BUILTIN\Users, *S-1-5-32-545)
                "icacls '" + dir + "' /grant '*S-1-5-32-545:(OI)(CI)M' '*S-1-5-18:(OI)(CI)F' | Out-Null\n" +
                "if (-not (Get-PrinterPort -Name '" + port + "' -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name '" + port + "' }\n" +
                "if (-not (Get-Printer -Name '" + Name + "' -ErrorAction SilentlyContinue)) { Add-Printer -Name '" + Name + "' -DriverName '" + Driver + "' -PortName '" + port + "' }\n" +
                "exit 0\n") || !Installed)
                return Lng.T("Windows не установила принтер (нужны права администратора и Windows 10 или 11 с компонентом «Печать в PDF (Майкрософт)»).");
            try
            {
                // The Run value starts the watcher at each sign-in; a failure here is ignored
                // because the printer itself is already in place.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --print-watch");
            }
            catch { }
            // Starts the watcher now, so printing works without signing in again.
            StartWatcher();
            // Null means success; any string is the message to show the user.
            return null;
        }

        public static string Remove()
        {
            string port = PortFile.Replace("'", "''");
            string script = "Remove-Printer -Name '" + Name + "' -ErrorAction SilentlyContinue\n" +
                // Remove-PrinterPort тут же ломается «Отказано в доступе», пока каталог порта ещё высвобождается
                "Start-Sleep -Milliseconds 500\n" +
                "Remove-PrinterPort -Name '" + port + "' -ErrorAction SilentlyContinue\nexit 0\n";
            try
            {
                // The Run value is removed first, whatever the elevated script later does.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (k != null) k.DeleteValue(RunValue, false);
            }
            catch { }
            // Reported as a failure only if the printer key still exists afterwards.
            if (!Elevated(script) && Installed) return Lng.T("Windows не удалила принтер (нужны права администратора).");
            return null;
        }

        public static void StartWatcher()
        {
            // Runs the watcher as a separate copy of the program; launch errors are ignored.
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--print-watch") { UseShellExecute = false }); }
            catch { }
        }

        public static void WatchLoop()
        {
            bool first;
            using (new Mutex(true, "ConstructPDF-PrintWatch-" + Environment.UserName, out first))
            using (Stream held = Ipc.Lock("ConstructPDF-PrintWatch-" + Environment.UserName))   // Mono: the other processes
            {
                // If the mutex was already owned or Ipc.Lock returned null, another watcher for
                // this user exists and this one exits.
                if (!first || held == null) return;
                DropOldPrints();
                try { Directory.CreateDirectory(Dir); } catch { }
                // Without the folder there is nothing to watch.
                if (!Directory.Exists(Dir)) return;
                using (EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.ManualReset, "ConstructPDF-PrintWatch-Exit-" + Environment.UserName))
                using (FileSystemWatcher fw = new FileSystemWatcher(Dir, "print.pdf"))
                {
                    fw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                    fw.EnableRaisingEvents = true;
                    Ipc.Watch(exit, "ConstructPDF-PrintWatch-Exit-" + Environment.UserName);
                    // Counts loop passes. The Installed check runs when ttl is 59, 119 and so on,
                    // that is once per 60 passes of roughly a second each.
                    int ttl = 0;
                    while (true)
                    {
                        // Checks for the file on every pass instead of trusting watcher events, so
                        // a file left over from before, or one Take gave up on, is picked up
                        // later.
                        if (File.Exists(PortFile)) Take(exit);
                        // Serves as a sleep of up to one second that wakes early on a change in
                        // the folder.
                        fw.WaitForChanged(WatcherChangeTypes.All, 1000);
                        if (exit.WaitOne(0)) return;                // вышла новая копия программы
                        if (ttl % 60 == 59 && !Installed) return;   // принтер удалён
                        ttl++;
                    }
                }
            }
        }

        // Следы печатей старше недели в %TEMP% не держим
        private static void DropOldPrints()
        {
            string dir = Path.Combine(Path.GetTempPath(), "Construct PDF — печать");
            if (!Directory.Exists(dir)) return;
            // Only files matching "Печать *.pdf" whose last write is over seven days old are
            // deleted; errors on single files are skipped.
            DateTime cut = DateTime.Now.AddDays(-7);
            string[] files;
            try { files = Directory.GetFiles(dir, "Печать *.pdf"); } catch { return; }
            foreach (string f in files)
                try { if (File.GetLastWriteTime(f) < cut) File.Delete(f); } catch { }
        }

        /// <summary>
        /// Waits 500 ms and returns true if the exit event fired meanwhile, which stops Take; with
        /// a null handle it returns false at once.
        /// </summary>
        private static bool Pause(EventWaitHandle exit) { return exit != null && exit.WaitOne(500); }

        private static void Take(EventWaitHandle exit)
        {
            // последняя страница и закрывающие объекты могут ещё дописываться — ждём до минуты
            for (int tries = 0; tries < 120; tries++)
            {
                if (exit != null && exit.WaitOne(0)) return;   // выходит новая копия программы — печать остаётся в порте для неё
                try
                {
                    long length;
                    // Opening with FileShare.None throws IOException while the spooler still holds
                    // the file, which works as a readiness test.
                    using (FileStream probe = new FileStream(PortFile, FileMode.Open, FileAccess.Read, FileShare.None)) length = probe.Length;
                    // нулевой файл — запись ещё не началась
                    if (length == 0) { if (Pause(exit)) break; continue; }
                    string dir = Path.Combine(Path.GetTempPath(), "Construct PDF — печать");
                    Directory.CreateDirectory(dir);
                    // The name is stamped to the second. If that name already exists, File.Move
                    // throws IOException, and the handler below retries after a pause with a new
                    // timestamp.
                    string name = Path.Combine(dir, "Печать " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".pdf");
                    // Moving the file out of the port frees print.pdf for the next job and makes
                    // the File.Exists check in WatchLoop false again.
                    File.Move(PortFile, name);
                    try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "\"" + name + "\"") { UseShellExecute = false }); }
                    catch (Exception e) { Log.Error("PDF-принтер: не удалось открыть напечатанный файл", e); break; }
                    Log.Write("PDF-принтер: документ напечатан в программу — " + new FileInfo(name).Length + " байт");
                }
                catch (IOException) { if (Pause(exit)) break; continue; }     // файл ещё занят
                catch (UnauthorizedAccessException) { if (Pause(exit)) break; continue; }
                // Reached after a successful move or a failed launch, so each Take handles at most
                // one file.
                break;
            }
        }
    }

    // Замер времени запуска: точка отсчёта — старт процесса .NET (до него Main ещё не управляет),
    // дальше — метка перед каждой загрузкой и прорисовкой; разбор пишется в файл «Запуск.log» в папке настроек.

    internal static class Prof
    {
        /// <summary>
        /// The stopwatch starts when the class initializes; pre, set just after, holds the
        /// milliseconds from process start to that moment.
        /// </summary>
        private static readonly Stopwatch sw = Stopwatch.StartNew();
        private static readonly List<string> marks = new List<string>();
        /// <summary>
        /// Initializers run in text order, so pre is measured after sw has started.
        /// </summary>
        private static readonly double pre = Since();
        /// <summary>
        /// Elapsed time of the previous mark, used for the delta column.
        /// </summary>
        private static long last;
        private static bool done;
        private static double Since()
        {
            // If the start time cannot be read, pre is 0 and times count from class initialization
            // only.
            try { return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
            catch { return 0; }
        }
        public static void Mark(string what)
        {
            if (done) return;
            long now = sw.ElapsedMilliseconds;
            // Example: with pre 300, a mark at 120 ms after a previous one at 80 ms reads 420 ms
            // (+40).
            lock (marks) marks.Add(string.Format(Lng.T("{0,7} мс  (+{1,5})  {2}"), now + (long)pre, now - last, what));
            last = now;
        }
        public static void Finish(string what)
        {
            if (done) return;
            Mark(what);
            // Set after the final Mark, so that mark is still recorded and all later calls are
            // ignored.
            done = true;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Construct PDF");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "Запуск.log");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " · Construct PDF 1.7" + Lng.T(" · до Main (загрузка .NET): ") + ((long)pre) + Lng.T(" мс"));
                lock (marks) foreach (string m in marks) sb.AppendLine(m);
                // прежние записи — последние 19, вместе с новой 20
                string[] old = (File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : "").Split(new[] { "=== " }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder head = new StringBuilder();
                // Keeps the last 19 old entries; with 25 old ones, i runs from 6 to 24, and the
                // prefix removed by Split is added back.
                for (int i = Math.Max(0, old.Length - 19); i < old.Length; i++) head.Append("=== ").Append(old[i]);
                // Rewrites the whole file each run; any I/O error is silently ignored.
                File.WriteAllText(file, head + sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
