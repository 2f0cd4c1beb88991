/*
 * Appends timestamped lines to a UTF-8 log file in the application data folder and keeps one
 * backup once the file passes about 1 MB. Write is the only method that writes to disk. Error and
 * Start just build a line for it, and Start adds a one-line system summary from SystemInfo. Tail
 * reads back the newest bytes. Write and Tail catch every exception, so a failed log operation
 * does not throw to their callers.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Журнал
    internal static class Log
    {
        /// <summary>
        /// Serializes writes within this process, so a rotation and an append from different
        /// threads do not interleave.
        /// </summary>
        private static readonly object gate = new object();

        public static string FilePath { get { return Path.Combine(App.DataDir, "Журнал.log"); } }

        public static void Write(string line)
        {
            try
            {
                lock (gate)
                {
                    // Over 1,048,576 bytes the current file is moved to the .1 name, replacing any
                    // older backup. If the move fails, the append still goes to the large file.
                    FileInfo fi = new FileInfo(FilePath);
                    // ~1 МБ, один запасной файл
                    if (fi.Exists && fi.Length > 1024 * 1024)
                        try { if (File.Exists(FilePath + ".1")) File.Delete(FilePath + ".1"); File.Move(FilePath, FilePath + ".1"); } catch { }
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void Error(string where, Exception ex)
        {
            // A null exception is logged as "?"; otherwise ToString adds the type, message and
            // stack trace.
            Write("ОШИБКА [" + where + "] " + (ex == null ? "?" : ex.ToString()));
        }

        // Железо и система — одна строка на старте
        public static string SystemInfo()
        {
            string wv = Environment.OSVersion.VersionString;
            try
            {
                // If the key is missing or the read throws, wv keeps the Environment.OSVersion
                // string.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k != null)
                    {
                        object prod = k.GetValue("ProductName") ?? "";
                        // DisplayVersion is preferred and ReleaseId is the fallback; a missing
                        // value becomes empty text.
                        object dv = k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId") ?? "";
                        object build = k.GetValue("CurrentBuild") ?? "";
                        wv = prod + " " + dv + Lng.T(" (сборка ") + build + ")";
                    }
                }
            }
            catch { }
            return "Construct PDF 1.5 · " + wv + " · "
                + (Environment.Is64BitOperatingSystem ? "64" : "32") + Lng.T("-бит Windows, процесс ")
                + (Environment.Is64BitProcess ? "64" : "32") + Lng.T("-бит · .NET ") + Environment.Version
                + Lng.T(" · язык ") + Lng.Code + Lng.T(" · экран ")
                + Screen.PrimaryScreen.Bounds.Width + "×" + Screen.PrimaryScreen.Bounds.Height
                + Lng.T(" · интерфейс ") + Math.Round(App.UiK * 100) + " %";
        }

        public static void Start()
        {
            Write("—— запуск: " + SystemInfo());
        }

        // Хвост журнала: последние maxBytes
        public static string Tail(int maxBytes)
        {
            try
            {
                if (!File.Exists(FilePath)) return "";
                byte[] all = File.ReadAllBytes(FilePath);
                // Keeps only the last maxBytes bytes. For example, a 10,000-byte file with
                // maxBytes 4096 gives start 5904. A smaller file is returned whole.
                int start = Math.Max(0, all.Length - maxBytes);
                return Encoding.UTF8.GetString(all, start, all.Length - start);
            }
            catch { return ""; }
        }
    }
}
