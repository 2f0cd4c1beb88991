using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>Сведения о последней версии из version.json (Support.FetchInfo).</summary>
    internal class UpdInfo
    {
        public string Ver, Url, Notes, News, Sha, SetupUrl, ZipUrl, ZipSha;
        /// <summary>«Что нового» по строкам: без пустых строк и без знаков списка в начале (окно рисует свои). Без News — пустой массив.</summary>
        public string[] NewsLines
        {
            get
            {
                List<string> r = new List<string>();
                foreach (string l in (News ?? "").Split('\n'))
                {
                    string t = l.Trim().TrimStart('•', '-', '*').Trim();
                    if (t.Length > 0) r.Add(t);
                }
                return r.ToArray();
            }
        }
    }

    /// <summary>
    /// Обновления: проверка в фоне и по кнопке, «напомнить позже» и «пропустить версию» (в настройках),
    /// скачивание с проверкой SHA-256; скачанное ставится, когда программа закрывается.
    /// </summary>
    internal static class Upd
    {
        private static MainForm main;
        /// <summary>Папка с распакованной переносимой версией, которую нужно поставить на место этой.</summary>
        private static string pendingDir;

        /// <summary>Программа поставлена установщиком (обновляется установщиком), иначе — переносимая (архивом).</summary>
        public static bool Installed { get { return Support.CanSelfUpdate; } }
        public static string TempRoot { get { return Path.Combine(Path.GetTempPath(), App.Name + " — обновление"); } }

        /// <summary>In the program only with a checksum for the package it needs: the installer's, or the archive's and its link.</summary>
        public static bool CanInApp(UpdInfo u) { return Installed ? u.Sha != null : u.ZipUrl != null && u.ZipSha != null; }

        public static void Later(int days) { Cfg.Set("ОбновлениеПозже", DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        public static void Skip(string version) { Cfg.Set("ОбновлениеПропустить", version); }

        /// <summary>An automatic check offers a version only if it is newer, not skipped, and the "later" date has come.</summary>
        internal static bool Due(UpdInfo u)
        {
            DateTime until;
            if (DateTime.TryParseExact(Cfg.Get("ОбновлениеПозже", ""), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out until) && DateTime.Today < until) return false;
            return Support.IsNewer(u.Ver) && u.Ver != Cfg.Get("ОбновлениеПропустить", "");
        }

        /// <summary>
        /// The first check runs 10 s after the window is shown, then once a day while the program is
        /// open, until a version is offered. The setting is read before each check.
        /// </summary>
        public static void StartChecks(MainForm f)
        {
            main = f;
            // A downloaded update is installed when the window closes.
            f.FormClosed += delegate { Support.RunPendingSetup(); };
            new Thread(delegate()
            {
                for (Thread.Sleep(10000); ; Thread.Sleep(TimeSpan.FromDays(1)))
                {
                    UpdInfo u = Support.AutoCheck ? Support.FetchInfo() : null;
                    if (u == null || !Due(u)) continue;
                    try { f.BeginInvoke((Action)delegate { Offer(f, u, false); }); } catch { }
                    return;
                }
            }) { IsBackground = true, Name = "CPDF-UpdCheck" }.Start();
        }

        /// <summary>Проверка по кнопке: «позже» и «пропустить» здесь не действуют.</summary>
        public static void CheckNow(IWin32Window owner)
        {
            Cursor.Current = Cursors.WaitCursor;
            UpdInfo u = Support.FetchInfo();
            Cursor.Current = Cursors.Default;
            if (u == null) MessageBox.Show(owner, Lng.T("Не удалось связаться с сайтом. Проверьте подключение к интернету."), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (!Support.IsNewer(u.Ver)) MessageBox.Show(owner, Lng.T("У вас последняя версия: ") + App.Version, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else Offer(owner, u, true);
        }

        /// <summary>
        /// An automatic check that cannot update in the program only shows the bar with the download
        /// link. Otherwise the update window; once it has downloaded the package, the program closes
        /// (and the dialog it was asked from, e.g. Settings) and FormClosed runs the update.
        /// </summary>
        private static void Offer(IWin32Window owner, UpdInfo u, bool manual)
        {
            if (!manual && !CanInApp(u)) { main.ShowUpdate(u.Ver, u.Url, u.Notes); return; }
            string file;
            using (UpdateWindow w = new UpdateWindow(u, manual))
            {
                if (w.ShowDialog(owner) != DialogResult.OK) return;
                file = w.File;
            }
            if (Installed) Support.PendingSetup = file; else pendingDir = file;
            Form o = owner as Form;
            if (o != null && o != main) o.Close();
            main.BeginInvoke((Action)delegate
            {
                main.Close();
                // Closing was cancelled (e.g. at the question about unsaved documents): the update waits for the close.
                if (!main.IsDisposed) MessageBox.Show(main, Lng.T("Обновление скачано. Оно установится, когда вы закроете программу."), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// Downloads url to file through file.part, reporting (bytes got, total or 0). Throws
        /// OperationCanceledException when cancel() turns true, and refuses the file (no file
        /// written, the .part stays for the caller to delete) when its SHA-256 is not sha256 or
        /// there is no checksum.
        /// </summary>
        public static void Download(string url, string file, string sha256, Func<bool> cancel, Action<long, long> progress)
        {
            Support.Tls();
            string part = file + ".part", got;
            WebRequest req = WebRequest.Create(url);
            req.Timeout = 30000;
            using (WebResponse r = req.GetResponse())
            using (Stream s = r.GetResponseStream())
            using (FileStream f = File.Create(part))
            using (SHA256 sha = SHA256.Create())
            {
                long total = Math.Max(0, r.ContentLength), n = 0;
                byte[] buf = new byte[81920];
                int k;
                while ((k = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (cancel()) throw new OperationCanceledException();
                    f.Write(buf, 0, k);
                    sha.TransformBlock(buf, 0, k, null, 0);
                    n += k;
                    progress(n, total);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                got = BitConverter.ToString(sha.Hash).Replace("-", "");
            }
            if (sha256 == null || !got.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception(Lng.T("контрольная сумма не совпала — файл повреждён или подменён"));
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
        }

        /// <summary>
        /// Starts the new portable copy as the updater (UpdateApply): it waits for this process to
        /// exit, copies itself over this program's folder and starts it again. Tried once.
        /// </summary>
        public static void RunPendingPortable()
        {
            string d = pendingDir;
            pendingDir = null;
            if (d == null) return;
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(d, App.Name + ".exe"), "--apply-update \"" + Path.GetDirectoryName(Application.ExecutablePath) + "\" " + Process.GetCurrentProcess().Id)
                    { UseShellExecute = false, WorkingDirectory = d });
            }
            catch (Exception e) { Log.Write("обновление не запустилось: " + e.Message); }
        }
    }

    internal static class UnZip
    {
        /// <summary>Распаковать архив в папку (она создаётся). Повреждённый архив — ошибкой с понятным текстом.</summary>
        public static void Extract(string zipFile, string dir)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFile, dir);
                // Mono drops the Unix mode that the zip keeps (the execute bit of ocr/tesseract.exe): it
                // is set again.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    using (ZipArchive z = ZipFile.OpenRead(zipFile))
                        foreach (ZipArchiveEntry e in z.Entries)
                            if (e.Name.Length > 0 && (e.ExternalAttributes >> 16 & 0x1FF) != 0)
                                chmod(Path.Combine(dir, e.FullName), e.ExternalAttributes >> 16 & 0xFFF);
            }
            catch (InvalidDataException) { throw new Exception(Lng.T("архив повреждён")); }
        }

        [DllImport("libc")]
        private static extern int chmod(string path, int mode);
    }
}
