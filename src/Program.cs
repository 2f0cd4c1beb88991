/*
 * Starts the program: switches for the installer, updater, context menu, print watcher and hot
 * folder are handled and the process exits; otherwise the PDF engine is checked and loaded,
 * settings and language are read, the interface is sized to the monitor, and this copy learns
 * whether it is primary. A secondary copy forwards its mode and files over the pipe and exits,
 * while the primary runs the pipe server and the hot folder watcher. The main window gets its
 * start-up action through one OnShow property before Application.Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    // Точка входа: единственная копия, общий вид файлов из контекстного меню,
    // передача уже открытой программе
    internal static class Program
    {
        // SHA-256 поставляемых бинарей pdfium
        private const string PdfiumSha256 = "ae913f407e8d3f5cdbf08a9869564d647b13e132e01eb376c0a5a33b7a227a45";

        private const string PdfiumSha256x86 = "fe0525430d1b74b9022c16e7da50977052b6a37ce41f67d89fde56e33263a54d";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// Compares the file's SHA-256, as lowercase hex without dashes, with the constant for the
        /// current bitness, which matches the copy of the DLL that dllp points to.
        /// </summary>
        private static bool PdfiumHashOk(string path)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream f = File.OpenRead(path))
                {
                    return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant()
                        == (Environment.Is64BitProcess ? PdfiumSha256 : PdfiumSha256x86);
                }
            }
            catch
            {
                return true;
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            Prof.Mark(Lng.T("Main — программа получила управление"));
            try
            {
                // Comes before any window or DPI reading, since a process that is not DPI aware is
                // told 96 DPI; the catch covers systems without user32.
                SetProcessDPIAware();
            }
            catch
            {
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The installer's switches and the portable updater need no PDF engine and no settings
            // of this start: they run here and exit.
            if (SetupReg.Handles(args))
            {
                Environment.ExitCode = SetupReg.Run(args);
                return;
            }
            if (args.Length > 0 && args[0] == "--apply-update")
            {
                UpdateApply.Run(args);
                return;
            }

            // A 64-bit process uses pdfium.dll beside the executable, a 32-bit one the copy in the
            // x86 subfolder.
            string dllp = Environment.Is64BitProcess
                ? Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "pdfium.dll")
                : Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "x86", "pdfium.dll");
            // A missing engine stops start-up only on Windows; elsewhere start-up goes on.
            if (!File.Exists(dllp) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                MessageBox.Show(Lng.T("Не найден файл pdfium.dll — он должен лежать рядом с программой.\n") + dllp, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (args.Length > 0 && args[0] == "--shell-menu")
            {
                // A packaged install leaves the context menu alone; settings are loaded before
                // Lng.Init, in the same order as a normal start.
                if (App.Store)
                {
                    return;
                }
                try
                {
                    Cfg.Load();
                    Lng.Init();
                    if (args.Length > 1 && args[1] == "off")
                    {
                        ShellMenu.Remove();
                    }
                    else
                    {
                        ShellMenu.Install();
                    }
                }
                catch
                {
                }
                return;
            }

            if (args.Length > 0 && args[0] == "--print-watch")
            {
                // The print watcher is skipped for a packaged install and otherwise runs until
                // WatchLoop returns.
                if (!App.Store)
                {
                    try
                    {
                        Cfg.Load();
                        VPrinter.WatchLoop();
                    }
                    catch
                    {
                    }
                }
                return;
            }

            Prof.Mark(Lng.T("экран, поиск pdfium.dll"));
            // Only a hash mismatch asks; the default button is No, so pressing Enter ends the
            // program, and only Yes continues.
            if (File.Exists(dllp) && !PdfiumHashOk(dllp) &&
                MessageBox.Show(
                    Lng.T("Файл pdfium.dll рядом с программой изменён или повреждён — это не тот движок PDF, который шёл с Construct PDF.\n\n") +
                    Lng.T("Так бывает после сбоя диска, неполного обновления или если файл подменили. Лучше переустановить программу.\n\n") +
                    Lng.T("Да — всё равно открыть, Нет — закрыть.\n") + dllp,
                    "Construct PDF",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            Prof.Mark(Lng.T("pdfium: проверка файла"));

            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Construct PDF");
                System.IO.Directory.CreateDirectory(dir);
                // Profile-guided JIT is looked up by reflection: where the type is missing GetType
                // returns null and the step is skipped, and any failure is ignored. The profile
                // goes to the same folder as App.DataDir.
                Type profile = Type.GetType("System.Runtime.ProfileOptimization, mscorlib");
                if (profile != null)
                {
                    profile.GetMethod("SetProfileRoot").Invoke(null,
                        new object[] { dir });
                    profile.GetMethod("StartProfile").Invoke(null,
                        new object[] { Lng.T("Запуск.jit") });
                }
            }
            catch
            {
            }
            if (!Environment.Is64BitProcess && File.Exists(dllp))
            {
                try
                {
                    LoadLibraryW(dllp);
                }
                catch
                {
                }
            }
            Pdfium.Init();
            Prof.Mark(Lng.T("движок PDF (pdfium.dll) загружен"));
            Cfg.Load();
            // The keys and the compared value are built from character codes; when the condition
            // holds, the theme is set to Песочная and the marker key is written, each Set
            // rewriting the settings file.
            if (!Cfg.Has(new string(new char[] { (char)1058, (char)1077, (char)1084, (char)1072 }))
                || (Cfg.Get("Тема", "")
                        == new string(new char[] { (char)1060, (char)1080, (char)1088, (char)1084, (char)1077, (char)1085, (char)1085, (char)1072, (char)1103 })
                    && !Cfg.Has(new string(new char[] { (char)1052, (char)1080, (char)1075, (char)1088, (char)1072, (char)1094, (char)1080, (char)1103, (char)1058, (char)1077, (char)1084, (char)1099, '1', '.', '4', '.', '1', '1' }))))
            {
                Cfg.Set("Тема", "Песочная");
                Cfg.Set("МиграцияТемы1.4.11", "1");
            }
            // Language, crash handlers and the log start after settings are loaded and before the
            // hot-folder mode or any window.
            Lng.Init();
            Support.InstallCrashHandlers();
            Log.Start();

            if (args.Length > 0 && args[0] == "--hot-folder")
            {
                // Headless hot-folder processing is skipped for a packaged install; either way the
                // process ends here.
                if (!App.Store)
                {
                    HotFolder.RunHeadless();
                }
                return;
            }

            using (Graphics g11 = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Screen DPI over 96, e.g. 144 DPI gives 1.5.
                App.Dpi = g11.DpiX / 96f;
            }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            float workH = wa.Height / App.Dpi;
            // Work area height in 96-DPI units over 850, clamped to 1.10–1.80 and rounded to a
            // step of 0.05: 1040 px at 96 DPI gives 1.2235, times 20 is 24.47, rounded to 24, so
            // AutoUiK is 1.20; a 2000 px height clamps to 1.80.
            App.AutoUiK = (float)Math.Round(
                Math.Max(1.10f, Math.Min(1.80f, workH / 850f)) * 20f) / 20f;
            int customUi;
            // A whole number from 80 to 250 in the setting is a percentage, e.g. 130 gives 1.3;
            // авто, 300 or any other text falls back to AutoUiK.
            App.UiK = int.TryParse(Cfg.Get("РазмерИнтерфейса", "авто"), out customUi) && customUi >= 80 && customUi <= 250
                ? customUi / 100f
                : App.AutoUiK;

            bool mergeMode = args.Length > 0 && args[0] == "--merge";
            bool shrinkMode = args.Length > 0 && args[0] == "--shrink";
            string action = args.Length > 0 && (args[0] == "--word" || args[0] == "--submit" || args[0] == "--unlock")
                ? args[0].Substring(2)
                : null;
            List<string> argFiles = new List<string>();
            foreach (string a in args)
            {
                // Every argument other than the mode switches counts as a file, wherever it
                // stands, while modes are read only from the first argument.
                if (a != "--merge" && a != "--new" && a != "--shrink" && a != "--word" && a != "--submit" && a != "--unlock")
                {
                    argFiles.Add(a);
                }
            }

            bool primary = false;
            Mutex mu = null;
            try
            {
                mu = new Mutex(false, Ipc.MutexName);
                try
                {
                    // WaitOne(0) only tries and never waits; an abandoned mutex means its last
                    // owner ended without releasing it, and this copy now owns it. If the mutex
                    // cannot be created, primary stays false.
                    primary = mu.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    primary = true;
                }
            }
            catch
            {
            }
            // Mono keeps the mutex inside its process: there the copy that locks its file, which
            // the other copies see, is primary.
            Stream held = Ipc.Lock(Ipc.MutexName);
            // On Windows Lock returns Stream.Null, which is not null, so only the mutex decides;
            // elsewhere the file lock must also succeed.
            primary &= held != null;
            // A secondary copy without --new forwards its mode and full file paths and exits once
            // they are delivered, sending the mode alone when there are no files. If sending fails
            // for 20 seconds, or with --new, it goes on as a separate window that runs no pipe
            // server.
            if (!primary && Array.IndexOf(args, "--new") < 0)
            {
                string cmdMode = mergeMode ? "merge" : shrinkMode ? "shrink" : (action ?? "open");
                if (Ipc.Send(cmdMode, argFiles.ToArray()))
                {
                    return;
                }
            }
            if (primary)
            {
                // The server starts before the window exists; requests it gets meanwhile wait in
                // the queue until the Shown handler added by Attach runs.
                Ipc.StartServer();
            }

            Prof.Mark(Lng.T("настройки, одна копия программы"));
            Win11.Init();
            Prof.Mark(Lng.T("шрифты Windows, цвет акцента (Win11.Init)"));
            // The theme is applied before the main window is constructed; a missing setting means
            // Песочная.
            Theme.Apply(Cfg.Get("Тема", "Песочная"));
            Prof.Mark(Lng.T("тема (Theme.Apply)"));

            MainForm main = new MainForm();
            Prof.Mark(Lng.T("главное окно построено (MainForm)"));
            // Exactly one start-up property is set: merge wins over shrink, shrink over an action,
            // and plain opening is the default, even with no files.
            if (mergeMode)
            {
                main.MergeOnShow = argFiles.ToArray();
            }
            else if (shrinkMode)
            {
                main.ShrinkOnShow = argFiles.ToArray();
            }
            else if (action != null)
            {
                main.ActOnShow = action;
                main.ActFiles = argFiles.ToArray();
            }
            else
            {
                main.OpenOnShow = argFiles.ToArray();
            }

            if (primary)
            {
                // Only the primary window receives forwarded requests.
                Ipc.Attach(main);
            }
            if (!App.Store)
            {
                main.Shown += delegate { Support.CheckUpdatesSoon(main); };
            }
            main.Shown += delegate
            {
                // HotFolder may report from another thread, so each message is passed to the UI
                // thread with BeginInvoke; a failure there, such as a window already gone, is
                // ignored.
                HotFolder.Status = delegate(string m)
                {
                    try
                    {
                        main.BeginInvoke((Delegate)(Action)delegate { main.ShowStatus(m); });
                    }
                    catch
                    {
                    }
                };
                if (primary)
                {
                    // Only the primary watches the hot folder, so a copy started with --new does
                    // not run a second watcher.
                    HotFolder.StartWatch();
                }
            };
            Application.Run(main);
            // Keeps the mutex and the lock alive to the end of Main. Without this the garbage
            // collector could free them early and let a second copy become primary.
            GC.KeepAlive(mu);
            GC.KeepAlive(held);
        }
    }
}
