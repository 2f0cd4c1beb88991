/*
 * Handles the installer's setup switches: Handles says whether args[0] is one of the three, and
 * Run sends control to stopping the print watcher, unregistering, or registering. Registration
 * writes per-user class, application and capability keys that point at the running executable. It
 * then reapplies the shell menu choice, and refreshes the autostart entry and the hot-folder
 * schedule only if they were already on. Unregistration removes the same keys and values, each
 * removal guarded so that one failure does not stop the rest. Run returns 0 when it finishes and 2
 * when an exception escapes.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;

namespace PdfEditor
{
    // =========================================================================
    // Регистрация при установке. Запускается установщиком (--setup-register).
    // «Программы по умолчанию» — программа, обработчик открытия файлов и
    // значки — всё это записи в HKCU.
    // =========================================================================
    static class SetupReg
    {
        /// <summary>
        /// The same ProgID string is used for the class key, the OpenWithProgids value and the
        /// FileAssociations value, and Unregister deletes it by this name.
        /// </summary>
        const string ProgId = "ConstructPDF.Document";
        const string OldUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ConstructPDF";
        const string CapKey = @"Software\Mivavan\Construct PDF\Capabilities";
        /// <summary>
        /// Name of the value under the Run key; Register treats its presence as the only sign that
        /// the print watcher was enabled.
        /// </summary>
        const string RunValue = "Construct PDF — принтер";

        [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, IntPtr a, IntPtr b);

        /// <summary>
        /// Matches the first argument exactly and case-sensitively; an empty array gives false, so
        /// Run can read args[0] without a length check.
        /// </summary>
        public static bool Handles(string[] args)
        {
            return args.Length > 0 &&
                (args[0] == "--setup-register" || args[0] == "--setup-unregister" || args[0] == "--setup-stop");
        }
        /// <summary>
        /// Returns the text after "name=" in the first argument whose prefix matches ignoring case,
        /// for example "--lang=ru" gives "ru" for name "--lang"; returns null when no argument
        /// matches.
        /// </summary>
        static string Arg(string[] args, string name)
        {
            foreach (var a in args)
                if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return a.Substring(name.Length + 1);
            return null;
        }

        /// <summary>
        /// Expects Handles(args) to have returned true. Cfg.Load runs for every mode. Logging is
        /// wrapped in its own try, so a failing log still ends in exit code 2.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                Cfg.Load();
                if (args[0] == "--setup-stop") { StopWatcher(); return 0; }
                if (args[0] == "--setup-unregister") { Unregister(Array.IndexOf(args, "--quiet") >= 0); return 0; }

                // язык выбран в установщике — сохраняем до входа в Lng.Init
                var l = Arg(args, "--lang");
                // Only exactly "en" or "ru" is stored; any other value, or none, keeps the
                // language Cfg already holds.
                if (l == "en" || l == "ru") Cfg.Set("Язык", l);
                Lng.Init();
                // The shell menu is installed unless the argument "--shell-menu=off" is given; a
                // missing argument counts as on.
                Register(Arg(args, "--shell-menu") != "off");
                return 0;
            }
            catch (Exception ex)
            {
                try { Log.Error("регистрация установщиком", ex); } catch { }
                return 2;
            }
        }

        /// <summary>
        /// Every path written to the registry comes from the running executable, so the entries
        /// point at whichever copy runs this mode.
        /// </summary>
        static string Exe { get { return Application.ExecutablePath; } }

        static void Register(bool shellMenu)
        {
            string exe = Exe;

            // Passing false makes a missing key raise no error; the catch covers any other
            // failure.
            try { Registry.CurrentUser.DeleteSubKeyTree(OldUninstallKey, false); } catch { }

            // --- ProgID: значок и команда открытия ---------------------------
            string typeName = Lng.En ? "PDF Document" : Lng.T("Документ PDF");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
            {
                key.SetValue("", typeName);
                key.SetValue("FriendlyTypeName", typeName);
                // The quotes keep paths with spaces intact, and "%1" in the open command receives
                // the clicked file's path.
                using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                using (var com = key.CreateSubKey(@"shell\open\command")) com.SetValue("", "\"" + exe + "\" \"%1\"");
            }
            // предложить приложение для .pdf, не присваивая расширение —
            // иначе нажатие «Да» при установке перехватило бы все PDF
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                try { key.SetValue(ProgId, new byte[0], RegistryValueKind.None); }
                catch (ArgumentException) { }   // Mono's registry keeps no value without a type

            // имя файла приложения для «Открыть с помощью»
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\" + Path.GetFileName(exe)))
            {
                key.SetValue("FriendlyAppName", "Construct PDF");
                using (var types = key.CreateSubKey("SupportedTypes")) types.SetValue(".pdf", "");
                using (var com = key.CreateSubKey(@"shell\open\command")) com.SetValue("", "\"" + exe + "\" \"%1\"");
            }

            // --- Программы по умолчанию: Параметры → Приложения -------------
            using (var key = Registry.CurrentUser.CreateSubKey(CapKey))
            {
                // The capabilities key lists the application and its .pdf association; the
                // RegisteredApplications value written next points at CapKey so the shell can find
                // it.
                key.SetValue("ApplicationName", "Construct PDF");
                key.SetValue("ApplicationDescription", Lng.En ? "View and edit PDF" : "Просмотр и правка PDF");
                key.SetValue("ApplicationIcon", "\"" + exe + "\",0");
                using (var fa = key.CreateSubKey("FileAssociations")) fa.SetValue(".pdf", ProgId);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                key.SetValue("Construct PDF", CapKey);

            // Calling Remove when the menu is off clears a menu left by an earlier registration.
            if (shellMenu) ShellMenu.Install(); else ShellMenu.Remove();

            // ждущее окно печати — если оно уже было подключено
            bool wasWatching = false;
            // The Run entry is only rewritten when it already exists, which moves it to the
            // current executable path; it is never created here.
            try
            {
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (run != null && run.GetValue(RunValue) != null)
                    { run.SetValue(RunValue, "\"" + exe + "\" --print-watch"); wasWatching = true; }
                }
            }
            catch { }

            // обновить расписание горячей папки, если оно включено
            try
            {
                if (HotFolder.Scheduled)
                {
                    // The interval comes from Cfg in minutes and falls back to 30 when it is
                    // missing or not an integer.
                    int n; if (!int.TryParse(Cfg.Get("ГорячаяМинут", "30"), out n)) n = 30;
                    HotFolder.Schedule(n);
                }
            }
            catch { }

            // Explorer is notified after all keys are written, and the watcher is restarted only
            // if a Run entry was found above.
            AssocChanged();
            if (wasWatching) VPrinter.StartWatcher();
        }

        // удаление всех записей регистрации
        static void Unregister(bool quiet)
        {
            // The watcher is stopped before its Run entry is deleted, and each later step has its
            // own try so that the remaining removals still run.
            StopWatcher();
            try { ShellMenu.Remove(); } catch { }
            foreach (var path in new[] {
                OldUninstallKey,
                @"Software\Classes\" + ProgId,
                @"Software\Classes\Applications\" + Path.GetFileName(Exe),
                @"Software\Mivavan\Construct PDF" })
                try { Registry.CurrentUser.DeleteSubKeyTree(path, false); } catch { }
            try
            {
                // Only the program's own values are deleted here, because the .pdf and
                // RegisteredApplications keys are shared with other programs.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                    if (key != null) key.DeleteValue(ProgId, false);
            }
            catch { }
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                    if (key != null) key.DeleteValue("Construct PDF", false);
            }
            catch { }
            try
            {
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (run != null) run.DeleteValue(RunValue, false);
            }
            catch { }
            try { HotFolder.Unschedule(); } catch { }

            // Lng.Init is needed because Run skips it on the unregister path. With --quiet no
            // dialog is shown and the printer is never removed.
            if (VPrinter.Installed)
            {
                Lng.Init();
                if (!quiet &&
                    MessageBox.Show(Lng.T("Удалить также принтер «Construct PDF»? Windows попросит права администратора."),
                                    "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    VPrinter.Remove();
            }
            AssocChanged();
        }

        // SHCNE_ASSOCCHANGED: Explorer rereads the associations. There is no shell32 off Windows.
        static void AssocChanged()
        {
            // Only DllNotFoundException is caught, so any other failure of the call still
            // propagates to Run.
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); }
            catch (DllNotFoundException) { }
        }

        /// <summary>
        /// Sends two exit signals, each followed by a 1.5 s pause: first the named event, which
        /// throws and is skipped when no such event exists, then the Ipc route.
        /// </summary>
        static void StopWatcher()
        {
            try
            {
                using (var ev = System.Threading.EventWaitHandle.OpenExisting(
                    "ConstructPDF-PrintWatch-Exit-" + Environment.UserName))
                { ev.Set(); System.Threading.Thread.Sleep(1500); }
            }
            catch { }
            // Mono keeps the event inside the watcher's process: a watcher that holds its lock is
            // told by the file of the event's name.
            try
            {
                // A null from Ipc.Lock is taken to mean the watcher's lock is held, and only then
                // is the exit name set through Ipc.Set.
                using (var free = Ipc.Lock("ConstructPDF-PrintWatch-" + Environment.UserName))
                    if (free == null) { Ipc.Set("ConstructPDF-PrintWatch-Exit-" + Environment.UserName); System.Threading.Thread.Sleep(1500); }
            }
            catch { }
        }
    }
}
