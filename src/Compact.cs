/*
 * Three independent helpers live here. PdfGc rewrites a PDF that has a single classic xref table
 * so that only objects reachable from the trailer remain; it copies each kept object's bytes
 * verbatim and writes a fresh table and trailer, and it returns any file it cannot parse as
 * expected unchanged. VPrinter installs and removes a printer whose port is a file, and runs a
 * per-user watcher loop that moves each printed PDF into a temporary folder and starts the program
 * on it. Prof collects startup timing marks and appends them to a log trimmed to the last twenty
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Сборка мусора в PDF: остаются только объекты, достижимые из трейлера, таблица ссылок
    // пишется заново. Файлы с несколькими секциями xref, /Prev, /XRefStm или /Encrypt не трогаются.
    static class PdfGc
    {
        /// <summary>
        /// Returns either the very same array f, when there is nothing to drop or the layout is not
        /// the simple one handled here, or a new array holding the compacted file.
        /// </summary>
        public static byte[] Compact(byte[] f)
        {
            // Only the last 64 bytes are searched, so a startxref keyword further from the end
            // leaves the file unchanged.
            string tail = Encoding.ASCII.GetString(f, Math.Max(0, f.Length - 64), Math.Min(64, f.Length));
            int so = tail.LastIndexOf("startxref");
            if (so < 0) return f;
            // Takes the first run of digits after the keyword; if no digits follow, long.Parse
            // gets an empty string and throws FormatException to the caller.
            long xr = long.Parse(System.Text.RegularExpressions.Regex.Match(tail.Substring(so + 9), @"\d+").Value);
            // The offset must land exactly on the "xref" keyword, so a file whose startxref points
            // at a cross-reference stream object is returned as is.
            if (xr <= 0 || xr >= f.Length || Encoding.ASCII.GetString(f, (int)xr, 4) != "xref") return f;
            int p = (int)xr + 4;
            var off = new Dictionary<int, int>();
            // The table text runs from just after "xref" to the first "trailer"; everything after
            // it is the trailer dictionary.
            string ts = Encoding.ASCII.GetString(f, p, f.Length - p);
            int tr = ts.IndexOf("trailer");
            if (tr < 0) return f;
            int cur = 0;
            // A two-word line "start count" sets the current object number, and each three-word
            // entry "offset gen n|f" advances it; only in-use entries are kept. Example: after "5
            // 2", the entries "0000001234 00000 n" and "0000000000 65535 f" give off[5] = 1234 and
            // skip object 6.
            foreach (var ln in ts.Substring(0, tr).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var w = ln.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 2) cur = int.Parse(w[0]);
                else if (w.Length == 3) { if (w[2] == "n") off[cur] = int.Parse(w[0]); cur++; }
            }
            // Несколько трейлеров — инкрементальные сохранения: не трогаем.
            if (ts.IndexOf("trailer", tr + 7) >= 0) return f;
            // The trailer text is cut at startxref so that only the dictionary is scanned for
            // references and later written back.
            var trailer = ts.Substring(tr + 7);
            int eof = trailer.IndexOf("startxref");
            if (eof > 0) trailer = trailer.Substring(0, eof);
            if (trailer.Contains("/Prev") || trailer.Contains("/Encrypt") || trailer.Contains("/XRefStm")) return f;
            // span holds each object's byte range, from its table offset to just past "endobj";
            // refs holds the object numbers it points at.
            var span = new Dictionary<int, int[]>();
            var refs = new Dictionary<int, List<int>>();
            foreach (var kv in off)
            {
                // Takes the first "endobj" after the offset; if any in-use object lacks one, the
                // whole file is returned unchanged.
                int a = kv.Value, e = IndexOf(f, "endobj", a); if (e < 0) return f; e += 6;
                span[kv.Key] = new[] { a, e };
                // References are read only from the part before the "stream" keyword, and only
                // when that keyword falls inside this object.
                int s = IndexOf(f, "stream", a);
                int body = s >= 0 && s < e ? s : e;            // в теле потока «10 0 R» — данные
                var list = new List<int>();
                // RefRx needs the number not to be preceded by a digit and the R not to be
                // followed by a letter or digit, so "112 0 R" is not read as 12 and "0 R1" does
                // not match; self-references are dropped.
                foreach (System.Text.RegularExpressions.Match m in RefRx.Matches(Encoding.ASCII.GetString(f, a, body - a)))
                {
                    int num = int.Parse(m.Groups[1].Value); if (num != kv.Key) list.Add(num);
                }
                refs[kv.Key] = list;
            }
            // Depth-first marking from every reference in the trailer. Numbers missing from the
            // table are skipped, and live.Add returning false stops revisits, so reference cycles
            // end.
            var live = new HashSet<int>();
            var stack = new Stack<int>();
            foreach (System.Text.RegularExpressions.Match m in RefRx.Matches(trailer))
                stack.Push(int.Parse(m.Groups[1].Value));
            while (stack.Count > 0)
            {
                int n = stack.Pop();
                if (!span.ContainsKey(n) || !live.Add(n)) continue;
                foreach (int m in refs[n]) stack.Push(m);
            }
            // When every object is reachable, the input array itself is returned.
            if (live.Count == span.Count) return f;
            var o = new MemoryStream();
            // Copies the header up to and including the first newline after "%PDF". A comment line
            // with bytes above 127 follows it, marking the file as binary.
            int head = IndexOf(f, "\n", IndexOf(f, "%PDF", 0)) + 1;
            o.Write(f, 0, head);
            var bin = new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' };
            o.Write(bin, 0, bin.Length);
            // The largest number is taken over all in-use entries, not only live ones, so object
            // numbers stay the same and dead ones become free entries.
            int max = 0; foreach (int k in off.Keys) max = Math.Max(max, k);
            var pos = new Dictionary<int, long>();
            // Objects are written in ascending number order, and pos records each object's offset
            // in the new file for the table.
            var keep = new List<int>(live); keep.Sort();
            foreach (int n in keep)
            {
                pos[n] = o.Position;
                int[] sp = span[n];
                o.Write(f, sp[0], sp[1] - sp[0]); o.WriteByte((byte)'\n');
            }
            long xrefPos = o.Position;
            var xref = new StringBuilder();
            // Writes one subsection from 0 to max. Each entry is exactly 20 bytes: a 10-digit
            // offset, a 5-digit generation, n or f, then CR LF. Example: an object at byte 15
            // gives "0000000015 00000 n\r\n", while a missing number, including 0, gives
            // "0000000000 65535 f".
            xref.Append("xref\n0 ").Append(max + 1).Append("\n");
            for (int i = 0; i <= max; i++)
                if (pos.TryGetValue(i, out long v)) xref.Append(v.ToString("0000000000")).Append(" 00000 n\r\n");
                else xref.Append("0000000000 65535 f\r\n");
            // The original trailer dictionary is reused, and startxref points at the table just
            // written.
            xref.Append("trailer\n").Append(trailer.Trim()).Append("\nstartxref\n")
                .Append(xrefPos).Append("\n%%EOF\n");
            var x = Encoding.ASCII.GetBytes(xref.ToString());
            o.Write(x, 0, x.Length);
            return o.ToArray();
        }

        /// <summary>
        /// A naive forward byte search for an ASCII pattern. A negative start is clamped to 0, and
        /// the result is -1 when the pattern is absent.
        /// </summary>
        static int IndexOf(byte[] f, string what, int from)
        {
            var b = Encoding.ASCII.GetBytes(what);
            for (int i = Math.Max(0, from); i <= f.Length - b.Length; i++)
            {
                if (f[i] != b[0]) continue;
                int k = 1; while (k < b.Length && f[i + k] == b[k]) k++;
                if (k == b.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Group 1 is the object number and group 2 the generation, which the code ignores.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex RefRx =
            new System.Text.RegularExpressions.Regex(@"(?<![0-9])(\d+)\s+(\d+)\s+R(?![A-Za-z0-9])");
    }

    // Виртуальный принтер «Construct PDF» поверх «Microsoft Print To PDF»: он пишет PDF в файл порта,
    // а наблюдатель в пользовательском сеансе переносит его во временную папку и открывает в программе.
    static class VPrinter
    {
        /// <summary>
        /// Besides naming the printer, this is the registry key name that Installed looks up.
        /// </summary>
        public const string Name = "Construct PDF";
        const string Driver = "Microsoft Print To PDF";
        const string RunValue = "Construct PDF — принтер";
        /// <summary>
        /// The folder lives under the PUBLIC profile, so the spooler and the user's session both
        /// reach it; a fixed path stands in when the variable is unset.
        /// </summary>
        public static string Dir { get { var pub = Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public"; return Path.Combine(pub, "ConstructPDF"); } }
        /// <summary>
        /// The local port is named by this path, so every print job is written to this one file.
        /// </summary>
        public static string PortFile { get { return Path.Combine(Dir, "print.pdf"); } }
        /// <summary>
        /// True when the printer's registry key exists; any exception during the check reads as not
        /// installed.
        /// </summary>
        public static bool Installed
        {
            get
            {
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + Name)) return k != null; }
                catch { return false; }
            }
        }

        /// <summary>
        /// First requires TessOcr.WindowsOcrPossible, then probes the driver's registry keys:
        /// version 4 under three environments and version 3 under x64.
        /// </summary>
        public static bool Supported
        {
            get
            {
                if (!TessOcr.WindowsOcrPossible) return false;
                try
                {
                    foreach (string env in new[] { "Windows x64", "Windows NT x86", "Windows ARM64" })
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            @"SYSTEM\CurrentControlSet\Control\Print\Environments\" + env + @"\Drivers\Version-4\" + Driver))
                            if (k != null) return true;
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\" + Driver))
                        if (k != null) return true;
                }
                catch { }
                return true;
            }
        }

        // Скрипт PowerShell с повышением прав через UAC.
        static bool Elevated(string script)
        {
            // The script goes to a fixed temp file and runs through the "runas" verb, which raises
            // the UAC prompt and needs UseShellExecute. Declining the prompt makes Process.Start
            // throw, and reading ExitCode after an unfinished 60-second wait throws too; both
            // return false. Only exit code 0 counts as success.
            string f = Path.Combine(Path.GetTempPath(), "ConstructPDF-printer.ps1");
            File.WriteAllText(f, script, new UTF8Encoding(true)); // с BOM: иначе PowerShell читает кириллицу неверно
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(WinOcr.PowerShell, "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + f + "\"");
                psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                using (var pr = System.Diagnostics.Process.Start(psi)) { pr.WaitForExit(60000); return pr.ExitCode == 0; }
            }
            catch { return false; }
            finally { try { File.Delete(f); } catch { } }
        }

        public static string Install()
        {
            // PowerShell single-quoted strings escape a quote by doubling it, so paths are doubled
            // before being embedded.
            string port = PortFile.Replace("'", "''"), dir = Dir.Replace("'", "''");
            // The script creates the folder and gives Builtin Users modify and LocalSystem full
            // rights, inherited by files and subfolders. It adds the file port and the printer
            // only if absent. Success also requires Installed to see the printer afterwards.
            if (!Elevated(
                "$ErrorActionPreference = 'Stop'\n" +
                "New-Item -ItemType Directory -Force -Path '" + dir + "' | Out-Null\n" +
                "icacls '" + dir + "' /grant '*S-1-5-32-545:(OI)(CI)M' '*S-1-5-18:(OI)(CI)F' | Out-Null\n" +
                "if (-not (Get-PrinterPort -Name '" + port + "' -ErrorAction SilentlyContinue)) { Add-PrinterPort -Name '" + port + "' }\n" +
                "if (-not (Get-Printer -Name '" + Name + "' -ErrorAction SilentlyContinue)) { Add-Printer -Name '" + Name + "' -DriverName '" + Driver + "' -PortName '" + port + "' }\n" +
                "exit 0\n") || !Installed)
                return Lng.T("Windows не установила принтер (нужны права администратора и Windows 10 или 11 с компонентом «Печать в PDF (Майкрософт)»).");
            // A per-user Run entry starts the watcher at logon; failure to write it is ignored,
            // and the watcher is started right away anyway.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --print-watch"); }
            catch { }
            StartWatcher();
            return null;
        }

        /// <summary>
        /// Returns null on success or a localized message. The Run entry is deleted before
        /// elevation, so it is gone even if the UAC prompt is declined.
        /// </summary>
        public static string Remove()
        {
            string port = PortFile.Replace("'", "''");
            string script =
                "Remove-Printer -Name '" + Name + "' -ErrorAction SilentlyContinue\n" +
                "Start-Sleep -Milliseconds 500\n" +
                "Remove-PrinterPort -Name '" + port + "' -ErrorAction SilentlyContinue\n" +
                "exit 0\n";
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) if (k != null) k.DeleteValue(RunValue, false); }
            catch { }
            // Failure is reported only if the script failed and the printer is still present.
            if (!Elevated(script) && Installed) return Lng.T("Windows не удалила принтер (нужны права администратора).");
            return null;
        }

        public static void StartWatcher()
        {
            // Starts a new process of this executable in watcher mode; any error is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--print-watch") { UseShellExecute = false }); }
            catch { }
        }

        public static void WatchLoop()
        {
            // A named mutex per user name allows one watcher per user; a second instance returns
            // at once.
            bool owner; using (var m = new System.Threading.Mutex(true, "ConstructPDF-PrintWatch-" + Environment.UserName, out owner))
            {
            if (!owner) return;                                  // наблюдатель уже работает
            DropOldPrints();
            try { Directory.CreateDirectory(Dir); } catch { }
            if (!Directory.Exists(Dir)) return;
            // A named manual-reset event: any process that opens this name and sets it stops the
            // loop within about a second.
            var exit = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, "ConstructPDF-PrintWatch-Exit-" + Environment.UserName);
            using (exit)
            using (var w = new FileSystemWatcher(Dir, "print.pdf"))
            {
                w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                w.EnableRaisingEvents = true;
                int tick = 0;
                for (; ; )
                {
                    // Checking for the file on every pass, and not only on watcher events, picks
                    // up a file that was already there or an event that was missed.
                    if (File.Exists(PortFile)) Take(exit);
                    w.WaitForChanged(WatcherChangeTypes.All, 1000);
                    if (exit.WaitOne(0)) return;
                    // Every 60th pass, that is at tick 59, 119 and so on, roughly once a minute,
                    // the loop ends if the printer has been removed.
                    if (tick % 60 == 59)
                    {
                        // принтер удалён — наблюдатель больше не нужен
                        if (!Installed) return;
                    }
                    tick++;
                }
            }
            }
        }

        // Напечатанные файлы старше недели удаляются.
        static void DropOldPrints()
        {
            // The same folder Take writes to; files whose last write is over seven days old are
            // deleted, and per-file errors are ignored.
            string dir = Path.Combine(Path.GetTempPath(), "Construct PDF — печать");
            if (!Directory.Exists(dir)) return;
            var cut = DateTime.Now.AddDays(-7);
            string[] old; try { old = Directory.GetFiles(dir, "Печать *.pdf"); } catch { return; }
            foreach (var f in old)
                try { if (File.GetLastWriteTime(f) < cut) File.Delete(f); } catch { }
        }

        /// <summary>
        /// Waits up to 500 ms and returns true if the exit event was set during the wait, which
        /// ends the retry loop.
        /// </summary>
        static bool Pause(System.Threading.EventWaitHandle exit) { return exit != null && exit.WaitOne(500); }

        /// <summary>
        /// Opening with FileShare.None fails while the spooler still writes, and an empty file is
        /// not ready yet; both retry every 500 ms for up to 120 attempts, about a minute. The
        /// stream is closed before the move. A name collision within the same second makes
        /// File.Move throw IOException, which also retries. Success breaks out after starting the
        /// program with the moved file as its argument.
        /// </summary>
        static void Take(System.Threading.EventWaitHandle exit)
        {
            for (int i = 0; i < 120; i++)                        // спулер может ещё держать файл — ждём, пока отпустит
            {
                if (exit != null && exit.WaitOne(0)) return;
                try
                {
                    long len; using (var s = new FileStream(PortFile, FileMode.Open, FileAccess.Read, FileShare.None)) len = s.Length;
                    if (len == 0) { if (Pause(exit)) break; continue; }
                    string dir = Path.Combine(Path.GetTempPath(), "Construct PDF — печать");
                    Directory.CreateDirectory(dir);
                    string dst = Path.Combine(dir, "Печать " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".pdf");
                    File.Move(PortFile, dst);
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "\"" + dst + "\"") { UseShellExecute = false }); }
                    catch (Exception ex) { Log.Error("PDF-принтер: не удалось открыть напечатанный файл", ex); break; }
                    Log.Write("PDF-принтер: документ напечатан в программу — " + new FileInfo(dst).Length + " байт");
                }
                catch (IOException) { if (Pause(exit)) break; continue; }
                catch (UnauthorizedAccessException) { if (Pause(exit)) break; continue; }
                break;
            }
        }
    }

    // Замеры запуска: метки от старта процесса, журнал последних двадцати прогонов.
    static class Prof
    {
        /// <summary>
        /// sw starts at class initialization, and pre is the time in ms from process start to that
        /// moment, or 0 if the start time can't be read. Fields initialize in this order, so every
        /// mark can be shown as time since process start.
        /// </summary>
        static readonly Stopwatch sw = Stopwatch.StartNew();
        static readonly List<string> marks = new List<string>();
        static readonly double pre = Since();

        static double Since()
        {
            try { return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
            catch { return 0; }
        }

        /// <summary>
        /// last holds sw's reading at the previous mark, for the delta column; once done is set,
        /// Mark and Finish do nothing.
        /// </summary>
        static long last;
        static bool done;
        public static void Mark(string what)
        {
            if (done) return;
            long t = sw.ElapsedMilliseconds;
            // Example: pre 400, t 250 and last 100 give "    650 мс  (+  150)  what", the total
            // padded to 7 and the delta to 5 characters.
            lock (marks) marks.Add(string.Format(Lng.T("{0,7} мс  (+{1,5})  {2}"), (long)pre + t, t - last, what));
            last = t;
        }

        /// <summary>
        /// Records the final mark, closes further marking, then writes the header line and all
        /// marks to the log; any I/O error is ignored.
        /// </summary>
        public static void Finish(string what)
        {
            if (done) return;
            Mark(what);
            done = true;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Construct PDF");
                Directory.CreateDirectory(dir);
                string f = Path.Combine(dir, "Запуск.log");
                var sb = new StringBuilder();
                sb.AppendLine("=== " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " · Construct PDF 1.5" + Lng.T(" · до Main (загрузка .NET): ") + (long)pre + Lng.T(" мс"));
                lock (marks) foreach (var s in marks) sb.AppendLine(s);
                // не больше девятнадцати прежних прогонов
                var old = (File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8) : "").Split(new[] { "=== " },
                    StringSplitOptions.RemoveEmptyEntries);
                // Each earlier run starts with "=== ", so splitting on it and keeping the last 19
                // pieces plus the new run leaves at most twenty. Example: 25 old runs keep pieces
                // 6 to 24.
                var keep = new StringBuilder();
                for (int i = Math.Max(0, old.Length - 19); i < old.Length; i++) keep.Append("=== ").Append(old[i]);
                File.WriteAllText(f, keep.ToString() + sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
