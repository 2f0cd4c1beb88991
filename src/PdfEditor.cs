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
        private readonly int total;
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
            // A total of 0 would give Maximum 0, so the bar is kept at least 1.
            bar.SetBounds(App.S(20), App.S(70), App.S(400), App.S(10)); bar.Maximum = Math.Max(1, total);
            Button stop = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.Flat, BackColor = App.Input,
                ForeColor = App.Text, Size = new Size(App.S(110), App.S(32)), Location = new Point(App.S(310), App.S(94)) };
            stop.FlatAppearance.BorderColor = App.Line;
            // This only sets the flag. The printing code has to poll Cancelled and stop on its
            // own.
            stop.Click += (s, e) => { cancelled = true; lab.Text = Lng.T("Останавливаем…"); stop.Enabled = false; };
            Controls.AddRange(new Control[] { title, lab, bar, stop });
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
            // The window cannot close until Done has been called.
            FormClosing += (s, e) => { if (!done) e.Cancel = true; };
        }
        public void Step(int n)
        {
            try
            {
                // BeginInvoke lets Step run from the printing thread. Calls made before the handle
                // exists, or after the window is disposed, are swallowed.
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
            done = true;
            try { if (IsHandleCreated) BeginInvoke(new Action(Close)); } catch { }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Done may run before the window is shown. Its BeginInvoke is then skipped, so the
            // window closes here instead.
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
            get { return Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "ConstructPDF"); }
        }
        public static string PortFile { get { return Path.Combine(Dir, "print.pdf"); } }

        public static bool Installed
        {
            get
            {
                try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + Name)) return k != null; }
                catch { return false; }
            }
        }

        // Драйвер «Печать в PDF» ищем в реестре; не нашли — всё равно считаем, что можно попробовать
        public static bool Supported
        {
            get
            {
                if (!TessOcr.WindowsOcrPossible) return false;      // и распознавание, и печать — Windows 10+
                try
                {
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
            // The BOM makes Windows PowerShell read the script as UTF-8 rather than the ANSI code
            // page.
            File.WriteAllText(file, script, new UTF8Encoding(true));
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(WinOcr.PowerShell, "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + file + "\"");
                // The runas verb works only with UseShellExecute set to true.
                si.UseShellExecute = true; si.Verb = "runas"; si.WindowStyle = ProcessWindowStyle.Hidden;
                // If the script is still running after 60 s, reading ExitCode throws, and the
                // catch reports failure.
                using (Process p = Process.Start(si)) { p.WaitForExit(60000); return p.ExitCode == 0; }
            }
            catch { return false; }                                // отмена UAC тоже сюда
            finally { try { File.Delete(file); } catch { } }
        }

        public static string Install()
        {
            // Single quotes are doubled because the values are placed inside single-quoted
            // PowerShell strings.
            string port = PortFile.Replace("'", "''"), dir = Dir.Replace("'", "''");
            // The script exiting with 0 is not enough; the printer's registry key must also exist.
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
                // The Run value starts the watcher at each logon, but only for the current user.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --print-watch");
            }
            catch { }
            StartWatcher();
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
                // The autostart entry is removed even if elevation is then refused.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (k != null) k.DeleteValue(RunValue, false);
            }
            catch { }
            // Failure is reported only if the printer is still present afterwards.
            if (!Elevated(script) && Installed) return Lng.T("Windows не удалила принтер (нужны права администратора).");
            return null;
        }

        public static void StartWatcher()
        {
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--print-watch") { UseShellExecute = false }); }
            catch { }
        }

        public static void WatchLoop()
        {
            bool first;
            // The mutex is named per user, so each user runs only one watcher. A second copy
            // returns at once.
            using (new Mutex(true, "ConstructPDF-PrintWatch-" + Environment.UserName, out first))
            {
                if (!first) return;
                DropOldPrints();
                try { Directory.CreateDirectory(Dir); } catch { }
                if (!Directory.Exists(Dir)) return;
                // This event has a fixed per-user name, so another copy of the program can signal
                // it to make this loop exit.
                using (EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.ManualReset, "ConstructPDF-PrintWatch-Exit-" + Environment.UserName))
                using (FileSystemWatcher fw = new FileSystemWatcher(Dir, "print.pdf"))
                {
                    fw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                    fw.EnableRaisingEvents = true;
                    int ttl = 0;
                    while (true)
                    {
                        // This check comes before the wait, so a file that was already in the port
                        // at start is taken without waiting for an event.
                        if (File.Exists(PortFile)) Take(exit);
                        // The one-second timeout keeps the loop polling the exit event and the
                        // file, even when no change event arrives.
                        fw.WaitForChanged(WatcherChangeTypes.All, 1000);
                        if (exit.WaitOne(0)) return;                // вышла новая копия программы
                        // Installed is read only every 60th pass, which is roughly once a minute.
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
            DateTime cut = DateTime.Now.AddDays(-7);
            string[] files;
            try { files = Directory.GetFiles(dir, "Печать *.pdf"); } catch { return; }
            foreach (string f in files)
                try { if (File.GetLastWriteTime(f) < cut) File.Delete(f); } catch { }
        }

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
                    // The open only succeeds once the writer has closed the file. Until then an
                    // IOException lands in the retry below. 120 tries of 500 ms make one minute.
                    using (FileStream probe = new FileStream(PortFile, FileMode.Open, FileAccess.Read, FileShare.None)) length = probe.Length;
                    // нулевой файл — запись ещё не началась
                    if (length == 0) { if (Pause(exit)) break; continue; }
                    string dir = Path.Combine(Path.GetTempPath(), "Construct PDF — печать");
                    Directory.CreateDirectory(dir);
                    string name = Path.Combine(dir, "Печать " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".pdf");
                    // Moving the file out frees the port name for the next print job.
                    File.Move(PortFile, name);
                    try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "\"" + name + "\"") { UseShellExecute = false }); }
                    catch (Exception e) { Log.Error("PDF-принтер: не удалось открыть напечатанный файл", e); break; }
                    Log.Write("PDF-принтер: документ напечатан в программу — " + new FileInfo(name).Length + " байт");
                }
                catch (IOException) { if (Pause(exit)) break; continue; }     // файл ещё занят
                catch (UnauthorizedAccessException) { if (Pause(exit)) break; continue; }
                // A successful take leaves the loop, so each call handles at most one file.
                break;
            }
        }
    }

    // Замер времени запуска: точка отсчёта — старт процесса .NET (до него Main ещё не управляет),
    // дальше — метка перед каждой загрузкой и прорисовкой; разбор пишется в файл «Запуск.log» в папке настроек.

    internal static class Prof
    {
        private static readonly Stopwatch sw = Stopwatch.StartNew();
        private static readonly List<string> marks = new List<string>();
        /// <summary>
        /// Static fields start in textual order, so sw is already running when pre records the time
        /// since process start. Adding pre to sw gives time since process start.
        /// </summary>
        private static readonly double pre = Since();
        private static long last;
        private static bool done;
        private static double Since()
        {
            try { return (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
            catch { return 0; }
        }
        public static void Mark(string what)
        {
            // Once Finish has run, later marks are ignored.
            if (done) return;
            long now = sw.ElapsedMilliseconds;
            lock (marks) marks.Add(string.Format(Lng.T("{0,7} мс  (+{1,5})  {2}"), now + (long)pre, now - last, what));
            last = now;
        }
        public static void Finish(string what)
        {
            if (done) return;
            Mark(what);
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
                for (int i = Math.Max(0, old.Length - 19); i < old.Length; i++) head.Append("=== ").Append(old[i]);
                File.WriteAllText(file, head + sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }




    // Зашифрованный PDF: стандартный шифр v.5 R6 — AES-256 (ISO 32000-2).
    // Пароль владельца, если не задан, выдумываем случайный; пароль пользователя открывает документ
    // с теми полномочиями, что разрешены при шифровании.

    internal static class PdfCrypt
    {
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
        private static byte[] Rand(int n) { byte[] b = new byte[n]; Rng.GetBytes(b); return b; }
        private static byte[] Pwd(string s) { byte[] b = Encoding.UTF8.GetBytes((s ?? "").Normalize(NormalizationForm.FormKC)); if (b.Length > 127) Array.Resize(ref b, 127); return b; }
        private static byte[] Cat(params byte[][] parts)
        {
            int n = 0; foreach (byte[] p in parts) n += p.Length;
            byte[] r = new byte[n]; int o = 0;
            foreach (byte[] p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
            return r;
        }
        private static byte[] AesCbc(byte[] key, byte[] iv, byte[] data, bool padding, bool encrypt = true)
        {
            using (AesManaged a = new AesManaged { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None })
            using (ICryptoTransform t = encrypt ? a.CreateEncryptor() : a.CreateDecryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }
        private static byte[] AesEcb(byte[] key, byte[] data)
        {
            using (AesManaged a = new AesManaged { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.None })
            using (ICryptoTransform t = a.CreateEncryptor()) return t.TransformFinalBlock(data, 0, data.Length);
        }

        // алгоритм 2.B из ISO 32000-2 (хеш пароля в R6)
        public static byte[] Hash2B(byte[] pwd, byte[] salt, byte[] udata)
        {
            byte[] key;
            using (SHA256 s = SHA256.Create()) key = s.ComputeHash(Cat(pwd, salt, udata));
            for (int i = 0; ; i++)
            {
                byte[] seq = Cat(pwd, key, udata);
                // seq is repeated 64 times, so the total length is always a multiple of 16, and
                // AES with no padding accepts it. Example: a 5-byte password, a 32-byte key and 48
                // bytes of U make seq 85 bytes, and k1 is 5440 bytes, which is 340 blocks.
                byte[] k1 = new byte[seq.Length * 64];
                for (int j = 0; j < 64; j++) Buffer.BlockCopy(seq, 0, k1, j * seq.Length, seq.Length);
                byte[] aesKey = new byte[16], iv = new byte[16];
                Buffer.BlockCopy(key, 0, aesKey, 0, 16); Buffer.BlockCopy(key, 16, iv, 0, 16);
                byte[] e = AesCbc(aesKey, iv, k1, false, true);
                // The sum of the first 16 bytes, taken mod 3, equals that 128-bit value mod 3,
                // because 256 leaves remainder 1 mod 3. Changing how the sum is taken changes
                // which hash each round uses.
                int mod = 0; for (int j = 0; j < 16; j++) mod += e[j];
                switch (mod % 3)
                {
                    case 0: using (SHA256 s = SHA256.Create()) key = s.ComputeHash(e); break;
                    case 1: using (SHA384 s = SHA384.Create()) key = s.ComputeHash(e); break;
                    default: using (SHA512 s = SHA512.Create()) key = s.ComputeHash(e); break;
                }
                // Rounds 0 through 63 always run; after that the loop stops once the last byte of
                // this round's ciphertext is at most i - 32. The round count therefore depends on
                // the password and the salt.
                if (i >= 63 && e[e.Length - 1] <= i - 32) break;
            }
            // After a SHA-384 or SHA-512 round the key is 48 or 64 bytes, so only the first 32 are
            // returned.
            byte[] r = new byte[32]; Buffer.BlockCopy(key, 0, r, 0, 32);
            return r;
        }
        private static string Hex(byte[] b) { StringBuilder s = new StringBuilder("<"); foreach (byte x in b) s.Append(x.ToString("X2")); return s.Append('>').ToString(); }

        // содержимое PDF-строки — (…) или hex <…> — в байты
        public static byte[] StrBytes(string t)
        {
            List<byte> o = new List<byte>();
            if (t.StartsWith("<"))
            {
                StringBuilder h = new StringBuilder();
                foreach (char c in t) if (Uri.IsHexDigit(c)) h.Append(c);
                // Non-hex characters are skipped, and an odd digit count gets a trailing 0.
                // "<ABC>" gives AB C0.
                if (h.Length % 2 == 1) h.Append('0');
                for (int i = 0; i < h.Length; i += 2) o.Add(Convert.ToByte(h.ToString(i, 2), 16));
                return o.ToArray();
            }
            // Index 0 and the last index hold the parentheses, so only the characters between them
            // are read.
            int n = t.Length - 1;
            for (int i = 1; i < n; i++)
            {
                char c = t[i];
                if (c != '\\') { o.Add((byte)c); continue; }
                // A backslash right before the closing parenthesis is dropped.
                if (++i >= n) break;
                c = t[i];
                switch (c)
                {
                    case '\n': break;
                    case 'n': o.Add(10); break;
                    case 'r': o.Add(13); break;
                    case 't': o.Add(9); break;
                    case 'b': o.Add(8); break;
                    case 'f': o.Add(12); break;
                    case '\r': if (i + 1 < n && t[i + 1] == '\n') i++; break;
                    default:
                        if (c >= '0' && c <= '7')
                        {
                            int v = c - '0';
                            // This reads up to three octal digits, so "\053" gives 43. The cast
                            // keeps only the low 8 bits.
                            for (int k = 1; k < 3 && i + 1 < n && t[i + 1] >= '0' && t[i + 1] <= '7'; k++) v = v * 8 + (t[++i] - '0');
                            o.Add((byte)v);
                        }
                        else o.Add((byte)c);
                        break;
                }
            }
            return o.ToArray();
        }

        private static bool IsStr(PdfRaw r) { return r.T.Length > 0 && (r.T[0] == '(' || r.T[0] == '<'); }
        private static object Enc(object o, byte[] key)
        {
            PdfRaw r = o as PdfRaw;
            if (r != null)
            {
                if (!IsStr(r)) return o;
                byte[] iv = Rand(16);
                // Each string gets its own IV. It is written as hex, so the binary ciphertext
                // needs no escaping.
                return new PdfRaw(Hex(Cat(iv, AesCbc(key, iv, StrBytes(r.T), true))));
            }
            PdfDict d = o as PdfDict;
            // Dictionaries and arrays are rebuilt with new containers, so the objects that MiniPdf
            // returned stay unencrypted.
            if (d != null) { PdfDict r2 = new PdfDict(); foreach (KeyValuePair<string, object> q in d) r2.Add(new KeyValuePair<string, object>(q.Key, Enc(q.Value, key))); return r2; }
            PdfArr a = o as PdfArr;
            if (a != null) { PdfArr r3 = new PdfArr(); foreach (object q in a) r3.Add(Enc(q, key)); return r3; }
            return o;
        }
        private static string NameOf(PdfDict d, string k) { PdfName n = d[k] as PdfName; return n == null ? null : n.N; }

        // Шифрует файл целиком; уже зашифрованный файл не принимается.
        public static byte[] Encrypt(byte[] plain, string userPwd, string ownerPwd, bool allowPrint, bool allowCopy, bool allowEdit)
        {
            MiniPdf m = new MiniPdf(plain);
            if (m.Trailer["Encrypt"] != null) throw new Exception(Lng.T("файл уже зашифрован"));

            byte[] file = Rand(32);
            byte[] up = Pwd(userPwd);
            // When the owner password is empty, a random 32-character Base64 string is used, so no
            // one can gain owner rights with an empty password.
            byte[] op = Pwd(string.IsNullOrEmpty(ownerPwd) ? Convert.ToBase64String(Rand(24)) : ownerPwd);
            byte[] vsalt = Rand(8), ksalt = Rand(8), osalt = Rand(8), okey = Rand(8);
            byte[] iv0 = new byte[16];
            // U is 48 bytes: a 32-byte hash, the validation salt and the key salt. O and OE are
            // hashed over U, so U must be computed before them.
            byte[] U = Cat(Hash2B(up, vsalt, new byte[0]), vsalt, ksalt);
            // The 32-byte file key is exactly two blocks, so a zero IV and no padding are used
            // here. The same holds for OE.
            byte[] UE = AesCbc(Hash2B(up, ksalt, new byte[0]), iv0, file, false, true);
            byte[] O = Cat(Hash2B(op, osalt, U), osalt, okey);
            byte[] OE = AesCbc(Hash2B(op, okey, U), iv0, file, false, true);
            // Bit 3 (0x4) and bit 12 (0x800) cover printing. 0x8, 0x20 and 0x400 cover editing,
            // and 0x10 covers copying. With everything allowed P is 0xFFFFFFFC (-4). With nothing
            // allowed it is 0xFFFFF3C0 (-3136).
            int perms = unchecked((int)0xFFFFF0C0);      // зарезервированные биты
            perms |= 0x300;
            if (allowPrint) perms |= 0x804;
            if (allowEdit) perms |= 0x428;
            if (allowCopy) perms |= 0x10;
            // This is exactly one 16-byte AES block: P in low-byte-first order, four 0xFF bytes,
            // 'T' to match EncryptMetadata true below, "adb", then four random bytes.
            byte[] permsBlock = Cat(BitConverter.GetBytes(perms), new byte[] { 255, 255, 255, 255, (byte)'T', (byte)'a', (byte)'d', (byte)'b' }, Rand(4));
            byte[] Perms = AesEcb(file, permsBlock);

            List<int> nums = m.ObjectNumbers();
            SortedDictionary<int, byte[]> outobj = new SortedDictionary<int, byte[]>();
            int maxnum = 0;
            foreach (int n in nums)
            {
                byte[] raw; object o = m.GetRaw(n, out raw);
                maxnum = Math.Max(maxnum, n);
                PdfDict sd = o as PdfDict;
                if (sd != null && raw != null)
                {
                    string st = NameOf(sd, "Type");
                    // These objects are not copied. The output always gets a plain xref table and
                    // trailer, written below.
                    if (st == "XRef" || st == "ObjStm") continue;       // переупаковываем
                    PdfDict nd = (PdfDict)Enc(sd, file);
                    byte[] iv = Rand(16);
                    // A fresh random IV goes in front of the PKCS7-padded data, and Length counts
                    // both. Example: a 100-byte stream becomes 16 + 112 = 128 bytes.
                    byte[] sc = Cat(iv, AesCbc(file, iv, raw, true, true));
                    nd["Length"] = new PdfRaw(sc.Length.ToString());
                    byte[] hdr = Encoding.ASCII.GetBytes(n + " 0 obj\n" + MiniPdf.Ser(nd) + "\nstream\n");
                    outobj[n] = Cat(hdr, sc, Encoding.ASCII.GetBytes("\nendstream\nendobj\n"));
                }
                else if (o != null) outobj[n] = Encoding.ASCII.GetBytes(n + " 0 obj\n" + MiniPdf.Ser(Enc(o, file)) + "\nendobj\n");
            }
            // The encryption dictionary takes the number after the highest one, and Size below is
            // set one past it so the table covers it.
            int encNum = maxnum + 1;
            PdfDict enc = new PdfDict();
            enc["Filter"] = new PdfName("Standard");
            enc["V"] = new PdfRaw("5"); enc["R"] = new PdfRaw("6"); enc["Length"] = new PdfRaw("256");
            PdfDict cf = new PdfDict(), std = new PdfDict();
            std["AuthEvent"] = new PdfName("DocOpen"); std["CFM"] = new PdfName("AESV3"); std["Length"] = new PdfRaw("32");
            cf["StdCF"] = std; enc["CF"] = cf; enc["StmF"] = new PdfName("StdCF"); enc["StrF"] = new PdfName("StdCF");
            enc["O"] = new PdfRaw(Hex(O)); enc["U"] = new PdfRaw(Hex(U)); enc["OE"] = new PdfRaw(Hex(OE)); enc["UE"] = new PdfRaw(Hex(UE));
            enc["P"] = new PdfRaw(perms.ToString()); enc["Perms"] = new PdfRaw(Hex(Perms)); enc["EncryptMetadata"] = new PdfRaw("true");
            outobj[encNum] = Encoding.ASCII.GetBytes(encNum + " 0 obj\n" + MiniPdf.Ser(enc) + "\nendobj\n");

            MemoryStream ms = new MemoryStream();
            byte[] head = Encoding.ASCII.GetBytes("%PDF-1.7\n%âãÏÓ\n");
            // ASCII encoding turns the four non-ASCII marker characters into '?'. Bytes 10–13 are
            // the characters after the second '%', so they are overwritten with the real high
            // bytes.
            head[10] = 0xE2; head[11] = 0xE3; head[12] = 0xCF; head[13] = 0xD3;
            ms.Write(head, 0, head.Length);
            Dictionary<int, long> offs = new Dictionary<int, long>();
            foreach (KeyValuePair<int, byte[]> kv in outobj) { offs[kv.Key] = ms.Position; ms.Write(kv.Value, 0, kv.Value.Length); }
            long xref = ms.Position;
            int size = encNum + 1;
            StringBuilder x = new StringBuilder("xref\n0 " + size + "\n0000000000 65535 f \n");
            // Every xref entry is exactly 20 bytes. Numbers that were not written get free entries
            // with generation 65535.
            for (int i = 1; i < size; i++) { long off; x.Append(offs.TryGetValue(i, out off) ? off.ToString("0000000000") + " 00000 n \n" : "0000000000 65535 f \n"); }
            PdfDict td = new PdfDict();
            td["Size"] = new PdfRaw(size.ToString());
            td["Root"] = m.Trailer["Root"];
            if (m.Trailer["Info"] != null) td["Info"] = m.Trailer["Info"];
            td["Encrypt"] = new PdfRef(encNum, 0);
            PdfArr id = m.Trailer["ID"] as PdfArr;
            if (id == null || id.Count < 2) { string h = Hex(Rand(16)); id = new PdfArr(); id.Add(new PdfRaw(h)); id.Add(new PdfRaw(h)); }
            td["ID"] = id;
            x.Append("trailer\n").Append(MiniPdf.Ser(td)).Append("\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            byte[] tx = Encoding.ASCII.GetBytes(x.ToString());
            ms.Write(tx, 0, tx.Length);
            return ms.ToArray();
        }
    }
}
