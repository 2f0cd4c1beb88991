/*
 * Processes PDFs dropped into a chosen folder. For each top-level file it recognises text on pages
 * that have none, optionally greys, size-caps or compresses it, and optionally numbers its pages.
 * It writes the result to «Готово» and moves the source to «Исходные». A file that fails goes to
 * «Ошибки» with a reason file, and a file still locked by a copy is retried for up to 60 s.
 * ProcessOnce guards each run with a per-user named mutex plus Ipc.Lock, so that the in-window
 * watcher and a scheduled run never work at once. The watcher drives runs through a 3 s debounce
 * timer, and schtasks creates a task that starts the program with --hot-folder. Settings are read
 * from Cfg on every access, so changes apply from the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor {
    // Горячая папка: всё, что PDF попадает в выбранную папку, само распознаётся,
    // сжимается/становится серой, нумеруется и ложится в «Готово»; исходник —
    // в «Исходные», испорченный файл — в «Ошибки» с пояснением.
    internal static class HotFolder {
        /// <summary>
        /// Used as the /TN name for the schtasks query, create and delete commands.
        /// </summary>
        public const string TaskName = "Construct PDF — горячая папка";

        private static FileSystemWatcher watcher;
        /// <summary>
        /// A single one-shot timer, created on first use and re-armed by Kick.
        /// </summary>
        private static System.Threading.Timer debounce;
        /// <summary>
        /// Timer callbacks run on pool threads; this flag keeps background runs from overlapping.
        /// </summary>
        private static volatile bool busy;
        private static bool retryCopy;                 // остался файл, который ещё не до конца скопирован

        /// <summary>
        /// An empty string means no folder is set; ProcessOnce and StartWatch then do nothing.
        /// </summary>
        public static string Folder { get { return Cfg.Get("ГорячаяПапка", ""); } }
        public static bool Ocr { get { return Cfg.Get("ГорячаяРаспознать", "1") == "1"; } }
        /// <summary>
        /// -1 (missing or unparsable) means compression is off; Process only compresses when the
        /// value is 0 or more.
        /// </summary>
        public static int ShrinkLevel { get { int v; return int.TryParse(Cfg.Get("ГорячаяСжать", "-1"), out v) ? v : -1; } }
        public static bool Gray { get { return Cfg.Get("ГорячаяСерый", "0") == "1"; } }
        /// <summary>
        /// A missing, unparsable, zero or negative value all give 0, meaning no size cap.
        /// </summary>
        public static int MaxMb { get { int v; return int.TryParse(Cfg.Get("ГорячаяМаксМБ", "0"), out v) && v > 0 ? v : 0; } }
        public static bool Number { get { return Cfg.Get("ГорячаяНомера", "0") == "1"; } }
        public static bool Watch { get { return Cfg.Get("ГорячаяСледить", "0") == "1"; } }

        // результат последнего запуска— для вывода в окно (заполняет ProcessOnce)
        private static string lastReport = "";
        public static string LastReport { get { return lastReport; } }

        // ---------------------------------------------------------------- готовность файла
        private static readonly Dictionary<string, DateTime> copySince =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static void FreshCopy(string path) {
            if (string.IsNullOrEmpty(path)) return;
            // Removing the entry restarts the 60 s window when the watcher reports new activity on
            // the file.
            lock (copySince) copySince.Remove(path);
        }
        // Файл занят дольше 60 с — видимо, его держит кто-то другой: больше не ждём его
        // каждые 3 с (иначе цикл не засыпал бы никогда).
        private static bool StillCopying(string f) {
            lock (copySince) {
                DateTime t;
                // The first busy sighting records the time and counts as still copying; after that
                // it is true until 60 s have passed. A file first seen busy at 0 s gives true at
                // 57 s and false at 60 s.
                if (!copySince.TryGetValue(f, out t)) { copySince[f] = DateTime.UtcNow; return true; }
                return (DateTime.UtcNow - t).TotalSeconds < 60;
            }
        }
        private static bool CopyGaveUp(string f) {
            // Only files with an entry at least 60 s old count as given up; files never seen busy
            // still count as pending.
            lock (copySince) { DateTime t; return copySince.TryGetValue(f, out t) && (DateTime.UtcNow - t).TotalSeconds >= 60; }
        }
        private static bool Ready(string f) {
            // Opening with FileShare.None fails while any other handle is open, for example while
            // a copy is still writing.
            try { using (FileStream s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) return true; }
            catch { return false; }
        }

        private static string Unique(string dir, string name) {
            Directory.CreateDirectory(dir);
            string full = Path.Combine(dir, name);
            string baseName = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            int k = 2;
            while (File.Exists(full)) full = Path.Combine(dir, baseName + " (" + k++ + ")" + ext);
            return full;
        }

        // ---------------------------------------------------------------- обработка
        // Возвращает краткое резюме попытки для журнала. Не запускает распознавание,
        // если другой экземпляр уже обрабатывает эту папку (межпроцессный мьютекс):
        // иначе фоновый опрос и расписание перезаписали бы готовые файлы.
        public static string ProcessOnce(Func<bool> cancel, Action<int, int, string> progress = null) {
            // Cleared first, so an early return leaves no report from an earlier run.
            lastReport = "";
            retryCopy = false;
            string dir = Folder;
            if (dir.Length == 0 || !Directory.Exists(dir)) return Lng.T("папка не выбрана или не найдена");
            bool owns;
            using (Mutex mx = new Mutex(false, "ConstructPDF-HotFolder-" + Environment.UserName)) {
                // A zero timeout means a busy folder is skipped at once rather than waited on.
                try { owns = mx.WaitOne(0); }
                catch (AbandonedMutexException) { owns = true; }   // прежний владелец умер — берём замок на себя
                if (!owns) return Lng.T("папка уже обрабатывается");
                // Mono keeps the mutex inside its process: a run in another one holds the lock.
                try { using (Stream held = Ipc.Lock("ConstructPDF-HotFolder-" + Environment.UserName)) return held == null ? Lng.T("папка уже обрабатывается") : Process(dir, cancel, progress); }
                finally { mx.ReleaseMutex(); }
            }
        }

        private static string Process(string dir, Func<bool> cancel, Action<int, int, string> progress) {
            int done = 0, bad = 0;
            var report = new StringBuilder();
            retryCopy = false;
            string outDir = Path.Combine(dir, "Готово");
            string srcDir = Path.Combine(dir, "Исходные");
            string errDir = Path.Combine(dir, "Ошибки");
            // Only the top level is scanned, so results moved into the «Готово», «Исходные» and
            // «Ошибки» subfolders are not picked up again.
            string[] files = Directory.GetFiles(dir, "*.pdf");
            for (int n = 0; n < files.Length; n++) {
                string path = files[n];
                // Cancelling stops before the next file; files not yet reached stay in the folder
                // for a later run.
                if (cancel != null && cancel()) break;
                if (progress != null) progress(n, files.Length, string.Format(Lng.T("Готовлю файл {0} из {1}…"), n + 1, files.Length));
                if (!Ready(path)) {
                    // Файл ещё копируется — вернуться к нему позже (пока он занят не дольше 60 с).
                    if (StillCopying(path)) retryCopy = true;
                    continue;
                }
                // The file is free now, so its busy-time entry is dropped.
                lock (copySince) copySince.Remove(path);
                string fileName = Path.GetFileName(path);
                // Names the stage that was running, for the error line; it is updated before each
                // stage that can throw.
                string lastStep = Lng.T("Распознать");
                try {
                    int words = 0;
                    string missed = null;
                    using (PdfDoc doc = new PdfDoc(path)) {
                        if (Ocr) {
                            // Recognition runs only on pages with no text layer; the results are
                            // collected in a scratch folder under a random 8-character name.
                            List<int> no = doc.PagesWithoutText();
                            if (no.Count > 0) {
                                string work = Path.Combine(Path.GetTempPath(), "ConstructPDF-Hot-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                                Directory.CreateDirectory(work);
                                try {
                                    var accepted = new Dictionary<int, List<OcrWord>>();
                                    // With no cancel callback, a callback that never cancels is
                                    // passed instead.
                                    WinOcr.Result r = OcrForm.Recognize(doc, no, work, accepted, cancel ?? new Func<bool>(() => false));
                                    if (r != null) missed = r.Missed;
                                    // В фоне окна нет: если языка/системы нет ни на одной странице — это ошибка файла
                                    if (r != null && (r.NoLang || r.NoWinRT) && accepted.Count == 0)
                                        throw new Exception(Lng.T("распознавание недоступно: ") + (r.Error ?? Lng.T("нет языка")));
                                    // An OCR layer is added only for pages with at least one word;
                                    // despite its name, words counts those pages.
                                    foreach (KeyValuePair<int, List<OcrWord>> kv in accepted)
                                        if (kv.Value.Count > 0) { doc.AddOcrLayer(kv.Key, kv.Value); words++; }
                                }
                                finally { try { Directory.Delete(work, true); } catch { } }
                                Step(report, fileName, Lng.T("Распознать"), words > 0 ? Lng.T("сделано") : missed != null ? Lng.T("ошибка: ") + Short(missed) : Lng.T("пропущено: текст не найден"));
                            } else Step(report, fileName, Lng.T("Распознать"), Lng.T("пропущено: текст уже есть"));
                        } else Step(report, fileName, Lng.T("Распознать"), Lng.T("пропущено: выключено"));
                        // Cancelling here leaves the source where it is; the using block disposes
                        // the document.
                        if (cancel != null && cancel()) break;
                        // When the file was opened with its password and is encrypted or
                        // restricted, the later stages work on bytes without the security.
                        byte[] data = doc.FilePassword != null && (doc.FilePassword.Length > 0 || doc.Restricted) && doc.Password != null
                            ? doc.ToBytesNoSecurity() : doc.ToBytes();
                        long before = data.Length;
                        byte[] buf = data;
                        Func<int,int,bool> step = null;
                        // A page callback is built only when someone listens; it reports per-page
                        // progress and returns false to stop once cancelled.
                        if (cancel != null || progress != null)
                            step = (i, t) => { if (progress != null) progress(n, files.Length, string.Format(Lng.T("Страница {0} из {1}…"), i + 1, t)); return cancel == null || !cancel(); };
                        bool gray = Gray;
                        int maxMb = MaxMb;
                        string shrinkLbl = maxMb > 0 ? string.Format(Lng.T("Ужать до {0} МБ"), maxMb) : Lng.T("Ужать до размера");
                        // The cast to long keeps the product from overflowing int; MaxMb = 5 gives
                        // 5 × 1024 × 1024 = 5,242,880 bytes.
                        long cap = maxMb > 0 ? (long)maxMb * 1024 * 1024 : long.MaxValue;
                        bool g = false;
                        // A size cap or grey takes precedence over ShrinkLevel; only one of the
                        // two shrink paths runs per file.
                        if (maxMb > 0 || gray) {
                            lastStep = gray ? Lng.T("Серый") : shrinkLbl;
                            Shrink.Result s = Shrink.ToSize(data, cap, gray, step);
                            if (cancel != null && cancel()) break;
                            bool worked = s != null && s.Changed > 0;
                            // A result is kept only if it is smaller, except with grey, where the
                            // grey output is kept even if it grew; data is dropped once buf
                            // replaces it.
                            if (s != null && s.Data != null && (s.Data.Length < data.Length || gray)) { buf = s.Data; data = null; }
                            if (gray) Step(report, fileName, Lng.T("Серый"), worked ? Lng.T("сделано") : Lng.T("пропущено: нет картинок"));
                        } else if (ShrinkLevel >= 0) {
                            lastStep = Lng.T("Сжать");
                            Shrink.Result s = Shrink.Run(data, ShrinkLevel, step);
                            if (cancel != null && cancel()) break;
                            // g records that compression actually made the file smaller, for the
                            // report further down.
                            if (s != null && s.Data != null && s.Data.Length < data.Length) { buf = s.Data; data = null; g = true; }
                        } else Step(report, fileName, shrinkLbl, Lng.T("пропущено: выключено"));
                        if (Number) {
                            lastStep = Lng.T("Нумерация");
                            // Numbering reopens the current bytes through a temporary file, which
                            // is deleted even if stamping throws.
                            string tmp = Path.Combine(Path.GetTempPath(), "ConstructPDF-HotN-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
                            try {
                                File.WriteAllBytes(tmp, buf);
                                using (PdfDoc nd = new PdfDoc(tmp)) {
                                    if (nd.Password != null) throw new Exception(Lng.T("файл с паролем не пронумеровать"));
                                    MainForm.StampNumbers(nd);
                                    buf = nd.ToBytes();
                                }
                            } finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
                            Step(report, fileName, Lng.T("Нумерация"), Lng.T("сделано"));
                        } else Step(report, fileName, Lng.T("Нумерация"), Lng.T("пропущено: выключено"));
                        long after = buf.Length;
                        // With a 5 MB cap: an original of 4 MB is reported as already under the
                        // limit; 8 MB shrunk to 4.2 MB is reported as done; 8 MB that reached only
                        // 6 MB is reported as not fitting, with 6.00 МБ.
                        if (maxMb > 0) Step(report, fileName, shrinkLbl, before <= cap ? Lng.T("пропущено: уже меньше лимита") : after <= cap ? Lng.T("сделано") : Lng.T("не уложился: ") + SizeMb(after));
                        else if (ShrinkLevel >= 0) Step(report, fileName, Lng.T("Сжать"), g ? Lng.T("сделано") : Lng.T("пропущено: сжать не удалось"));
                        if (maxMb > 0 || gray || ShrinkLevel >= 0) Step(report, fileName, Lng.T("Размер"), Shrink.Size(before) + " → " + Shrink.Size(after));
                        byte[] save = doc.ToFileBytes(buf);
                        if (save != buf) { buf = null; }           // шифрование вернуло свой массив — прежний больше не нужен
                        // The result is written before the source is moved; if either step throws,
                        // the catch below moves the source to «Ошибки».
                        PdfDoc.WriteFileSafe(Unique(outDir, fileName), save);
                        File.Move(path, Unique(srcDir, fileName));
                        done++;
                    }
                } catch (Exception ex) {
                    bad++;
                    // A password error gets a fixed message; other exceptions supply their own
                    // text, which is also written to the reason file.
                    string msg = ex is PasswordException ? Lng.T("файл под паролем") : ex.Message;
                    Step(report, fileName, lastStep, Lng.T("ошибка: ") + Short(msg));
                    // Failures here are ignored, so a source that cannot be moved stays in the
                    // folder and is tried again on the next run.
                    try {
                        File.Move(path, Unique(errDir, fileName));
                        File.WriteAllText(Unique(errDir, Path.GetFileNameWithoutExtension(fileName) + Lng.T(" — причина.txt")),
                            msg, Encoding.UTF8);
                    } catch { }
                }
            }
            // With 3 files done and 1 failed, this reads «обработано: 3, с ошибкой: 1».
            string summary = done + bad == 0 ? Lng.T("новых файлов нет") : Lng.T("обработано: ") + done + (bad > 0 ? Lng.T(", с ошибкой: ") + bad : "");
            // временно недоступный файл потом вернётся и попадёт в журнал сам — не записывать дважды
            if (!(retryCopy && done + bad == 0)) {
                Log.Write("горячая папка: " + summary);
                if (report.Length > 0) AppendNames(summary, report.ToString().TrimEnd());
            }
            // Set only when the run finishes; a run refused by the lock leaves it empty.
            lastReport = report.ToString().TrimEnd();
            return summary;
        }

        private static void Step(StringBuilder report, string name, string step, string result) {
            // Each report line has the form "file — step: result".
            report.Append(name).Append(" — ").Append(step).Append(": ").Append(result).Append('\n');
        }

        private static string Short(string s) {
            s = (s ?? Lng.T("ошибка")).Replace('\r', ' ').Replace('\n', ' ').Trim();
            // A null message becomes «ошибка», line breaks become spaces, and anything over 120
            // characters is cut to 117 plus an ellipsis.
            return s.Length <= 120 ? s : s.Substring(0, 117) + "…";
        }

        private static string SizeMb(long bytes) {
            // Uses binary megabytes with an invariant decimal point: 6,291,456 bytes gives 6.00
            // МБ.
            return (bytes / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + Lng.T(" МБ");
        }

        // отдельный журнал с именами обработанных файлов — в папке данных программы
        public static string NamesLog { get { return Path.Combine(App.DataDir, "Горячая папка.log"); } }

        private static void AppendNames(string sum, string report) {
            try {
                Directory.CreateDirectory(App.DataDir);
                string p = NamesLog;
                FileInfo fi = new FileInfo(p);
                // Once the log passes 1 MiB it becomes the .1 file, replacing any earlier one, so
                // at most two generations are kept.
                if (fi.Exists && fi.Length > 1024 * 1024) {       // ≈1 МБ — текущий в .1
                    string old = p + ".1";
                    try { if (File.Exists(old)) File.Delete(old); File.Move(p, old); } catch { }
                }
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + sum + "\r\n"
                    + report + "\r\n", Encoding.UTF8);
            } catch { }
        }

        // ---------------------------------------------------------------- слежение внутри окна
        public static void StartWatch() {
            // Any previous watcher is stopped first, so there is never more than one; with
            // watching off or no folder, nothing is started.
            StopWatch();
            if (!Watch || Folder.Length == 0 || !Directory.Exists(Folder)) return;
            try {
                watcher = new FileSystemWatcher(Folder, "*.pdf");
                watcher.IncludeSubdirectories = false;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                // Every create, change or rename restarts that file's busy window and re-arms the
                // timer.
                FileSystemEventHandler h = (s, e) => { FreshCopy(e.FullPath); Kick(); };
                watcher.Created += h; watcher.Changed += h;
                watcher.Renamed += (s, e) => { FreshCopy(e.FullPath); Kick(); };
                watcher.EnableRaisingEvents = true;
                Kick();                                            // забрать то, что уже лежало
            } catch (Exception ex) { Log.Error("горячая папка: слежение", ex); }
        }

        public static void StopWatch() {
            if (watcher != null) { try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { } watcher = null; }
        }

        private static void Kick() {
            if (debounce == null) debounce = new System.Threading.Timer(_ => RunBackground());
            // Re-arming pushes the single run 3 s past the latest event, so a burst of events
            // triggers one pass.
            debounce.Change(3000, Timeout.Infinite);               // дать допоследить копирование
        }

        /// <summary>
        /// Called from RunBackground on a timer pool thread, not on the UI thread.
        /// </summary>
        public static Action<string> Status;
        private static void RunBackground() {
            // If a pass is still running, the timer is re-armed instead of running a second pass
            // alongside it.
            if (busy) { Kick(); return; }
            busy = true;
            try {
                string s = ProcessOnce(null);
                // «новых файлов нет» без ошибок бьёт по глазам каждые 3 с (watcher.Changed
                // на любую запись — в том числе в свою же папку): показываем только то,
                // что действительно произошло
                if (s != Lng.T("новых файлов нет") && s != Lng.T("папка уже обрабатывается") && Status != null) Status(Lng.T("Горячая папка: ") + s + Lng.T(" — результат в «Готово»"));
                bool pending = retryCopy;
                // Keeps polling while any top-level PDF is busy but not yet given up on.
                if (!pending) try { foreach (string f in Directory.GetFiles(Folder, "*.pdf")) if (!CopyGaveUp(f)) { pending = true; break; } } catch { }
                if (pending) Kick();                               // остался недоскопированный — посмотреть ещё раз
            } catch (Exception ex) { Log.Error("горячая папка", ex); }
            finally { busy = false; }
        }

        // ---------------------------------------------------------------- расписание
        // Возвращает код выхода (0 — есть) или -1/-2, если schtasks не запустился / не закончился.
        // Вывод читается до конца, иначе процесс может повиснуть на переполненной трубе.
        private static int Schtasks(string args, int waitMs) {
            try {
                // Runs schtasks.exe from the system directory with its output redirected and no
                // window.
                ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), args);
                si.UseShellExecute = false; si.CreateNoWindow = true;
                si.RedirectStandardOutput = true; si.RedirectStandardError = true;
                using (Process p = System.Diagnostics.Process.Start(si)) {
                    // Both streams are drained on background threads so that a full pipe cannot
                    // block schtasks before it exits.
                    Thread t1 = new Thread(new ThreadStart(() => { try { p.StandardOutput.ReadToEnd(); } catch { } })) { IsBackground = true };
                    Thread t2 = new Thread(new ThreadStart(() => { try { p.StandardError.ReadToEnd(); } catch { } })) { IsBackground = true };
                    t1.Start(); t2.Start();
                    // On timeout the process is killed and -2 returned; a failure to start returns
                    // -1 from the catch.
                    if (!p.WaitForExit(waitMs)) { try { p.Kill(); } catch { } return -2; }
                    t1.Join(1000); t2.Join(1000);
                    return p.ExitCode;
                }
            } catch { return -1; }
        }
        public static int QuerySchedule() {
            return Schtasks("/Query /TN \"" + TaskName + "\"", 5000);
        }
        /// <summary>
        /// Each read runs schtasks again and can take up to 5 s.
        /// </summary>
        public static bool Scheduled { get { return QuerySchedule() == 0; } }

        public static bool Schedule(int minutes) {
            string exe = Application.ExecutablePath;
            // The interval is clamped to 5–1439 minutes: 2 becomes 5, and 2000 becomes 1439.
            int m = Math.Max(5, Math.Min(1439, minutes));
            // /F replaces an existing task of the same name; the escaped quotes keep an exe path
            // with spaces together, followed by --hot-folder.
            return Schtasks("/Create /F /TN \"" + TaskName + "\" /SC MINUTE /MO " + m
                + " /TR \"\\\"" + exe + "\\\" --hot-folder\"", 15000) == 0;
        }

        public static void Unschedule() {
            // The exit code is ignored, so deleting a task that does not exist is not treated as
            // an error.
            Schtasks("/Delete /F /TN \"" + TaskName + "\"", 15000);
        }

        public static void RunHeadless() {
            try {
                // Запуск по расписанию: недоскопированные файлы дожидаемся не дольше 70 с.
                DateTime until = DateTime.UtcNow.AddSeconds(70);
                for (;;) {
                    ProcessOnce(null);        // экземпляр под папкой-мьютексом: иначе фоновый watcher + расписание перезаписали бы готовые файлы
                    // The loop ends as soon as a pass leaves nothing still copying, or when the
                    // deadline passes.
                    if (!retryCopy || DateTime.UtcNow >= until) break;
                    Thread.Sleep(3000);       // файл ещё копируется — дождаться его, не дожидаясь следующего запуска
                }
            } catch (Exception ex) { Log.Error("горячая папка (по расписанию)", ex); }
        }
    }
}
