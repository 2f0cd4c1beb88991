/*
 * Provides the support side of the editor: payment links, contact by mail, crash reporting, update
 * checks and report upload, plus the header panel and dialog for voluntary payments. The support
 * dialog reads the chosen amount and payment kind, DonateUrl clamps the amount and adds it to the
 * language-specific page, and Open hands the link to ShellOpen, which uses the system shell on
 * Windows and xdg-open elsewhere. For updates, FetchInfo downloads version.json and Info extracts
 * its fields through Json, keeping checksums only when Hex accepts them and package links only
 * when Https accepts them. RunPendingSetup starts the installer stored in PendingSetup and clears
 * that field first. Crashes reach Crashed through the handlers set by InstallCrashHandlers, and
 * the static showing flag stops a second error window from opening while one is already up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PdfEditor
{
    /// <summary>Связь с сайтом/почтой для отчётов, проверка обновлений и онлайн-ссылка на поддержку автора.</summary>
    internal static class Support
    {
        /// <summary>Адрес сайта. CPDF_SITE (например http://127.0.0.1:8080, без «/» в конце) ставит на его место другой, stubs/website.py.</summary>
        public static string Site { get { return Environment.GetEnvironmentVariable("CPDF_SITE") ?? "https://www.vendor.example"; } }
        /// <summary>
        /// Site is read again on each access, so the report and version addresses follow CPDF_SITE
        /// whenever it is set before the request is made.
        /// </summary>
        public static string ReportUrl { get { return Site + "/api/report"; } }
        public static string VersionUrl { get { return Site + "/version.json"; } }
        public const string Mail = "support@vendor.example";
        /// <summary>Страница добровольного перевода автору. Программа только открывает её в браузере:
        ///  реквизиты карты/кошелька не вводятся в программу и не читаются из неё.</summary>
        public const string DonateRu = "https://www.vendor.example/podderzhat.html?from=app";
        public const string DonateEn = "https://www.vendor.example/en/support.html?from=app";
        /// <summary>Не показываем окно об ошибке повторно, пока открыто прежнее.</summary>
        private static bool showing;
        public const string SetupUrl = "https://www.vendor.example/download/windows?from=update";
        /// <summary>Путь к скачанному установщику, который нужно запустить при следующем старте.</summary>
        public static string PendingSetup;
        /// <summary>Страница поддержки на языке интерфейса.</summary>
        public static string Donate { get { return Lng.En ? DonateEn : DonateRu; } }
        /// <summary>Есть ли сейчас куда вести пользователя. На пустую страницу кнопку нажимать незачем.</summary>
        public static bool CanDonate { get { return !String.IsNullOrEmpty(Donate); } }

        /// <summary>Ссылка на оплату. От 10 ₽, не больше 100 000 ₽.
        ///  Пустая строка означает «некуда вести» — окно не откроет пустую страницу.</summary>
        public static string DonateUrl(int sum, bool wallet)
        {
            // If the language page is empty, this returns an empty string at once, so callers can
            // test Length instead of checking for null.
            if (String.IsNullOrEmpty(Donate)) return "";
            // Clamps to the same bounds as the dialog's amount field. For example, 5 becomes 10,
            // 250000 becomes 100000, and 300 stays 300.
            sum = Math.Max(10, Math.Min(100000, sum));
            // The page address is expected to carry a query already, because every parameter here
            // is added with an ampersand. The wallet flag only switches the pay value between PC
            // and AC.
            return Donate + "&sum=" + sum + "&pay=" + (wallet ? "PC" : "AC") + "&go=1";
        }

        /// <summary>Письмо в поддержку. Открывает почтовую программу готовым, иначе копирует адрес в буфер и говорит об этом.</summary>
        public static void WriteMail(IWin32Window owner)
        {
            // Without a registered mail handler the mailto link would do nothing, so the address
            // is copied to the clipboard and the user is told.
            if (!HasMailClient()) { CopyMail(owner); return; }
            try
            {
                // The subject carries the program version. EscapeDataString percent-encodes the
                // spaces and other characters so the mailto URI stays valid.
                ShellOpen("mailto:support@vendor.example?subject=" + Uri.EscapeDataString("Construct PDF " + App.Version));
            }
            catch { CopyMail(owner); }
        }

        /// <summary>
        /// Used both when no mail client is found and when starting one throws. It shows the notice
        /// even when the clipboard write fails, for example because another process holds the
        /// clipboard.
        /// </summary>
        private static void CopyMail(IWin32Window owner)
        {
            // Clipboard access can throw if the clipboard is locked, and that failure is ignored
            // on purpose.
            try { Clipboard.SetText(Mail); } catch { }
            MessageBox.Show(owner, Lng.T("Адрес скопирован"), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Есть ли что принять это письмо. Без этого «Написать на почту» в чистой системе ничего не делает.</summary>
        private static bool HasMailClient()
        {
            // Looks up the default value of the Clients\Mail key, first for the current user and
            // then for the machine. The first non-empty value counts as a client.
            try
            {
                // OpenSubKey returns null when the key does not exist, so the value is read only
                // when k is not null.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Clients\Mail"))
                    if (!String.IsNullOrEmpty(k != null ? k.GetValue(null) as string : null)) return true;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\Clients\Mail"))
                    if (!String.IsNullOrEmpty(k != null ? k.GetValue(null) as string : null)) return true;
            }
            catch { }
            // A missing key, an empty default value or any registry exception all end up here as
            // "no mail client".
            return false;
        }

        /// <summary>Что делать, когда программа падает: записать в журнал и предложить отправить отчёт.</summary>
        public static void InstallCrashHandlers()
        {
            // SetUnhandledExceptionMode throws once a window has been created, so this has to run
            // before the first form. Any failure is swallowed and the handlers below are still
            // attached.
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
            // Exceptions on the UI thread come through ThreadException. They are reported as
            // non-fatal because the application keeps running after the handler returns.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Crashed(e.Exception, false); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                // ExceptionObject may not be an Exception, in which case the cast gives null.
                // Crashed accepts a null exception and shows an empty message for it.
                Crashed(e.ExceptionObject as Exception, e.IsTerminating);
            };
        }

        /// <summary>
        /// Crashed logs the error, then offers to open ReportForm with the exception message. The
        /// showing flag guards against stacking dialogs when more errors arrive while one is being
        /// shown.
        /// </summary>
        private static void Crashed(Exception ex, bool fatal)
        {
            // Пишем до попытки что-либо кому-либо показать: даже если и окно не откроется, такой след останется.
            Log.Error(fatal ? "вылет" : "необработанная", ex);
            // A second error raised while the message box or report form is open is logged but not
            // shown.
            if (showing) return;
            showing = true;
            try
            {
                // ActiveForm may be null, for example when no window of the program has focus. The
                // message box and report form then have no owner.
                Form owner = Form.ActiveForm;
                string text = Lng.T("Произошла ошибка. Программа записала её в журнал.\n\n")
                              + (ex != null ? ex.Message : "") + Lng.T("\n\nОтправить отчёт разработчику? Это поможет исправить ошибку.");
                // ReportForm is created only when the user answers Yes. The using block disposes
                // it after the modal dialog closes.
                if (MessageBox.Show(owner, text, "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                    using (ReportForm f = new ReportForm(ex != null ? ex.Message : null)) f.ShowDialog(owner);
            }
            catch { }
            finally { showing = false; }
        }

        /// <summary>Современный TLS для обращений к нашему сайту. В .NET 4.0 по умолчанию включён только TLS 1.0 и SSL3,
        ///  которые большинство серверов уже отвергают.</summary>
        public static void Tls()
        {
            // If the runtime rejects this protocol combination, the exception is swallowed and the
            // previous SecurityProtocol setting stays in effect for the request that follows.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11; }
            catch { }
        }

        /// <summary>Включена ли в настройках автоматическая проверка обновлений.</summary>
        public static bool AutoCheck { get { return Cfg.Get("ПроверятьОбновления", "1") == "1"; } }

        /// <summary>Запустить фоновые проверки обновлений.</summary>
        public static void CheckUpdatesSoon(MainForm f) { Upd.StartChecks(f); }

        /// <summary>Проверка, запущенная пользователем вручную.</summary>
        public static void CheckUpdatesNow(IWin32Window owner) { Upd.CheckNow(owner); }

        /// <summary>Новее ли указанная версия, чем текущая.</summary>
        public static bool IsNewer(string ver) { return Newer(ver); }

        /// <summary>Данные с сайта о последней версии — только читает, ничего не сохраняет.</summary>
        public static UpdInfo FetchInfo()
        {
            // Any failure here is logged and turned into null: a network error, a timeout, bad
            // UTF-8 or a response without a version. Callers cannot tell these cases apart.
            try
            {
                Tls();
                // The query sends the current version and the interface language, and adds
                // portable=1 when Upd.Installed is false, so the server can tailor its answer.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(VersionUrl + "?v=" + Uri.EscapeDataString(App.Version) + "&lang=" + Lng.Code + (Upd.Installed ? "" : "&portable=1"));
                // The timeout is 8000 ms. A slow server makes GetResponse throw, which the catch
                // below turns into a logged null.
                req.Timeout = 8000;
                req.UserAgent = "Construct PDF/" + App.Version;
                string js;
                using (WebResponse r = req.GetResponse())
                using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    js = rd.ReadToEnd();
                // Parsing is left to Info, so the rules for a valid answer live in one place.
                return Info(js);
            }
            catch (Exception e) { Log.Write("проверка обновлений: " + e.Message); return null; }
        }

        /// <summary>Разбор version.json; null, если в нём нет версии.</summary>
        internal static UpdInfo Info(string js)
        {
            // A version is the only required field. Url falls back to Site, and the notes and
            // what's-new fields fall back from the English key to the plain key.
            UpdInfo info = new UpdInfo();
            info.Ver = Json(js, "version");
            // Without a version string the whole answer is rejected, even if other fields are
            // present.
            if (String.IsNullOrEmpty(info.Ver)) return null;
            info.Url = Json(js, "url") ?? Site;
            // In English mode, a missing notes_en falls back to the plain notes field, so the user
            // sees some text instead of nothing.
            info.Notes = Json(js, Lng.En ? "notes_en" : "notes") ?? Json(js, "notes");
            info.News = Json(js, Lng.En ? "whatsnew_en" : "whatsnew") ?? Json(js, "whatsnew");
            // A checksum that is not exactly 64 hex characters becomes null here. The same applies
            // to zip_sha256 below.
            info.Sha = Hex(Json(js, "sha256"));
            // Package links that do not start with Site followed by a slash are dropped to null,
            // so only links on the site itself are kept.
            info.SetupUrl = Https(Json(js, "setup_url"));
            info.ZipUrl = Https(Json(js, "zip_url"));
            info.ZipSha = Hex(Json(js, "zip_sha256"));
            return info;
        }

        /// <summary>Контрольная сумма из ответа сайта: ровно 64 шестнадцатеричных знака. Иначе null.</summary>
        private static string Hex(string s)
        {
            // The match is anchored at both ends, so a 63- or 65-character string fails, as does
            // one with spaces or a 0x prefix.
            return s != null && Regex.IsMatch(s, "^[0-9a-fA-F]{64}$") ? s : null;
        }

        /// <summary>Ссылка на пакет из version.json. Принимается только наш сайт по https, иначе null.</summary>
        private static string Https(string s)
        {
            // Only links under Site followed by a slash pass. The slash keeps out a longer host
            // name that merely starts with the same text. Without CPDF_SITE, Site is https, and so is
            // anything accepted. Case is ignored.
            return s != null && s.StartsWith(Site + "/", StringComparison.OrdinalIgnoreCase) ? s : null;
        }
        /// <summary>Может ли программа обновиться сама: она поставлена установщиком (рядом есть деинсталлятор)
        ///  и не из магазина.</summary>
        public static bool CanSelfUpdate
        {
            // Self-update is refused for store builds. Otherwise it needs one of two uninstaller
            // files in the program folder, and a failure while building the path counts as no.
            get
            {
                // The store check comes first, so a store install with an uninstaller beside it
                // still cannot update itself.
                if (App.Store) return false;
                try
                {
                    string d = Path.GetDirectoryName(Application.ExecutablePath);
                    // Either file name is enough. Only the folder of the running executable is
                    // checked.
                    return File.Exists(Path.Combine(d, "unins000.exe")) || File.Exists(Path.Combine(d, "Удалить Construct PDF.exe"));
                }
                catch { return false; }
            }
        }

        /// <summary>Если ранее обновление скачалось, но не было поставлено, при следующем запуске ставим его молча.</summary>
        public static void RunPendingSetup()
        {
            // The portable package is handled first, then the installer. Both run on every call.
            Upd.RunPendingPortable();
            // The path is taken and PendingSetup is cleared before it is checked, so a second call
            // in the same session does not start the installer again.
            string f = PendingSetup;
            PendingSetup = null;
            // A path whose file has since been deleted is skipped silently.
            if (String.IsNullOrEmpty(f) || !File.Exists(f)) return;
            try
            {
                // These switches ask the installer to run without dialogs or a restart and to
                // close running applications. The --update argument is passed on to the installer
                // as well.
                ProcessStartInfo si = new ProcessStartInfo(f, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS --update");
                // UseShellExecute is false, so the file is started directly as a program. Its
                // working directory is set to the folder that holds it.
                si.UseShellExecute = false;
                si.WorkingDirectory = Path.GetDirectoryName(f);
                Process.Start(si);
            }
            catch (Exception e) { Log.Write("установщик обновления не запустился: " + e.Message); }
        }

        /// <summary>Версия и ссылка на закачку с сайта. Возвращает false при любой ошибке связи.</summary>
        private static bool Fetch(out string ver, out string url, out string notes, out string sha)
        {
            ver = url = notes = sha = null;
            try
            {
                Tls();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(VersionUrl + "?v=" + Uri.EscapeDataString(App.Version) + "&lang=" + Lng.Code);
                req.Timeout = 8000;
                req.UserAgent = "Construct PDF/" + App.Version;
                string js;
                using (WebResponse r = req.GetResponse())
                using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    js = rd.ReadToEnd();
                ver = Json(js, "version");
                url = Json(js, "url") ?? Site;
                notes = Json(js, Lng.En ? "notes_en" : "notes") ?? Json(js, "notes");
                sha = Json(js, "sha256");
                if (sha != null && !Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$")) sha = null;
                return !String.IsNullOrEmpty(ver);
            }
            catch (Exception e) { Log.Write("обновления: " + e.Message); return false; }
        }

        /// <summary>Достаём поле из простого плоского JSON. Своим разбором — без подтягивания библиотеки ради одной пары строк.</summary>
        private static string Json(string js, string key)
        {
            // Matches the first "key": "string" pair anywhere in the text and captures the value,
            // escaped quotes included. Numbers, booleans and nested objects give no match, so they
            // come back as null.
            Match m = Regex.Match(js ?? "", "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            // Regex.Unescape turns the captured escapes into characters, for example \n into a
            // line break and \" into a quote.
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Newer compares only the first three dot-separated parts of each version and pads missing
        /// parts with zeros. Any parse error yields false.
        /// </summary>
        private static bool Newer(string ver)
        {
            try
            {
                Func<string, Version> norm = delegate(string s)
                {
                    List<string> p = new List<string>(s.Trim().Split('.'));
                    while (p.Count < 3) p.Add("0");
                    return new Version(String.Join(".", p.GetRange(0, 3).ToArray()));
                };
                // A non-numeric part makes the Version constructor throw, so the method answers
                // false instead of reporting an update.
                return norm(ver) > norm(App.Version);
            }
            catch { return false; }
        }

        /// <summary>Открыть ссылку в браузере. Провалилось молча — сказать «ничего не вышло» пользователю нечем.</summary>
        public static void Open(string url)
        {
            // Every exception from the shell is swallowed here, unlike a direct call to ShellOpen,
            // which lets it reach the caller.
            try { ShellOpen(url); } catch { }
        }

        /// <summary>Opens a link, a mailto:, a document or a folder with the program the system has for it.
        ///  Mono finds no way to do this off Windows, so there the desktop's opener, xdg-open, gets it.</summary>
        public static void ShellOpen(string target)
        {
            // On Windows the shell chooses the handler for the target. Elsewhere the target is
            // passed in quotes as a single argument to xdg-open.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false });
        }

        /// <summary>Отправка отчёта на сайт multipart-запросом, без сторонних библиотек.</summary>
        public static bool Send(string text, string mail, List<KeyValuePair<string, byte[]>> files, out string error)
        {
            // Returns true only for a status below 300. On failure, error holds "HTTP" plus the
            // status code when the server answered, or the exception message otherwise.
            error = null;
            try
            {
                Tls();
                // The boundary is built from the current tick count in hex, so each request gets
                // its own boundary string.
                string bnd = "----cpdf" + DateTime.Now.Ticks.ToString("x");
                MemoryStream body = new MemoryStream();
                // The whole body is built in memory first, so ContentLength can be set before the
                // request stream is opened.
                Action<string> w = delegate(string s) { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
                Action<string, string> field = delegate(string n, string v)
                {
                    // Each field is a boundary line, a form-data header, a blank line, then the
                    // value followed by CRLF. Null mail and text are sent as empty strings.
                    w("--" + bnd + "\r\nContent-Disposition: form-data; name=\"" + n + "\"\r\n\r\n" + v + "\r\n");
                };
                field("version", App.Version);
                field("lang", Lng.Code);
                // System information from the log is always sent, whatever text the user typed.
                field("system", Log.SystemInfo());
                field("mail", mail ?? "");
                field("text", text ?? "");
                foreach (KeyValuePair<string, byte[]> f in files)
                {
                    // All files share the field name files[]. A double quote in a file name is
                    // replaced by an apostrophe so it cannot end the quoted filename early.
                    w("--" + bnd + "\r\nContent-Disposition: form-data; name=\"files[]\"; filename=\"" + f.Key.Replace("\"", "'") + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    body.Write(f.Value, 0, f.Value.Length);
                    w("\r\n");
                }
                // The closing boundary carries two trailing dashes, which mark the end of the
                // multipart body.
                w("--" + bnd + "--\r\n");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ReportUrl);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + bnd;
                // The upload timeout is 30000 ms, longer than the 8000 ms used for the version
                // check, because attachments can be large.
                req.Timeout = 30000;
                req.UserAgent = "Construct PDF/" + App.Version;
                byte[] all = body.ToArray();
                req.ContentLength = all.Length;
                using (Stream st = req.GetRequestStream()) st.Write(all, 0, all.Length);
                // GetResponse normally throws WebException for error statuses, so those cases end
                // up in the catch block, not in this comparison.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode < 300;
            }
            catch (Exception e)
            {
                WebException we = e as WebException;
                // The server's status code can be read only when a response actually arrived.
                // Timeouts and DNS failures have none, so the exception message is used.
                HttpWebResponse resp2 = we != null ? we.Response as HttpWebResponse : null;
                error = resp2 != null ? "HTTP " + (int)resp2.StatusCode : e.Message;
                Log.Write("отчёт не отправлен: " + e.Message);
                return false;
            }
        }

        /// <summary>Если отправить не вышло — сохраняем всё на рабочий стол, чтобы пользователь переслал сам.</summary>
        public static string SaveFolder(string text, string mail, List<KeyValuePair<string, byte[]>> files)
        {
            // The folder name has minute precision. A second save within the same minute reuses
            // the folder, and CreateDirectory does not fail when it already exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Отчёт Construct PDF " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
            Directory.CreateDirectory(dir);
            // The description file collects system information, the reply address and the user's
            // text, so the folder is complete without the upload.
            File.WriteAllText(Path.Combine(dir, "Описание.txt"), "Отправьте эту папку на support@vendor.example\r\n\r\n" + Log.SystemInfo() + "\r\nПочта для ответа: " + mail + "\r\n\r\n" + text, Encoding.UTF8);
            // Each file is written under its own key name. Files with the same name overwrite each
            // other, and IO errors reach the caller.
            foreach (KeyValuePair<string, byte[]> f in files) File.WriteAllBytes(Path.Combine(dir, f.Key), f.Value);
            return dir;
        }
    }

    /// <summary>Верхняя полоса окна: сердечко слева, заголовок и подпись об оплате через ЮMoney.</summary>
    internal class SupportHeader : Panel
    {
        /// <summary>
        /// Holds the painted background, watermark and texts. It is thrown away on resize and
        /// rebuilt on the next paint, so only the heart tile is drawn on every frame.
        /// </summary>
        private Bitmap cache;
        /// <summary>Кадр пульсации сердца 0..4; другое значение — сердце обычного размера.</summary>
        public int Beat = 99;

        /// <summary>
        /// The form invalidates only this rectangle on each animation frame. OnPaint draws the
        /// heart into the same rectangle.
        /// </summary>
        public Rectangle HeartTile
        {
            get { return new Rectangle(App.S(36), App.S(60), App.S(54), App.S(54)); }
        }

        public SupportHeader()
        {
            // OptimizedDoubleBuffer with AllPaintingInWmPaint avoids flicker during the frequent
            // tile repaints, and ResizeRedraw repaints after size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Splits a 0xRRGGBB integer into its three bytes. For example, 0x102030 gives red 16,
        /// green 32 and blue 48, with full opacity.
        /// </summary>
        private static Color H(int c) { return Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255); }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // The bitmap was made for the old size, so it is dropped here and BuildCache creates a
            // new one on the next paint.
            if (cache != null) { cache.Dispose(); cache = null; }
        }

        protected override void Dispose(bool disposing)
        {
            // The cached bitmap holds a GDI+ resource, so it is released with the panel.
            if (disposing && cache != null) { cache.Dispose(); cache = null; }
            base.Dispose(disposing);
        }

        private void BuildCache()
        {
            Rectangle r = ClientRectangle;
            // At zero width or height no bitmap is created. cache stays null, and OnPaint then
            // draws only the heart tile.
            if (r.Width <= 0 || r.Height <= 0) return;
            cache = new Bitmap(r.Width, r.Height);
            using (Graphics g = Graphics.FromImage(cache))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The colour blend overrides the brush's two end colours. A middle stop at 0.55 of
                // the width gives a three-colour gradient from left to right.
                using (LinearGradientBrush bg = new LinearGradientBrush(r, H(0xC2306F), H(0x873A54), 0f))
                {
                    ColorBlend cb = new ColorBlend();
                    cb.Colors = new Color[] { H(0xC2306F), H(0xA5536E), H(0x873A54) };
                    cb.Positions = new float[] { 0f, 0.55f, 1f };
                    bg.InterpolationColors = cb;
                    g.FillRectangle(bg, r);
                }
                // The watermark heart is drawn in white with alpha 26 of 255, about 10 percent,
                // near the right edge.
                using (Font heart = App.F(105, FontStyle.Bold))
                using (SolidBrush wm = new SolidBrush(Color.FromArgb(26, Color.White)))
                    g.DrawString("♥", heart, wm, r.Width - App.S(185), App.S(72));
                // The text column starts to the right of the heart tile area and leaves the same
                // margin on the right.
                int left = App.S(36) + App.S(78);
                int w = r.Width - left - App.S(36);
                TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                using (Font f1 = App.F(8.5f))
                    TextRenderer.DrawText(g, Lng.T("Оплата через ЮMoney"), f1, new Rectangle(left, App.S(46), w, App.S(18)), H(0xF6DEDB), fl | TextFormatFlags.VerticalCenter);
                using (Font f2 = App.F(16, FontStyle.Bold))
                    TextRenderer.DrawText(g, Lng.T("Поддержать Construct PDF"), f2, new Rectangle(left, App.S(66), w, App.S(36)), Color.White, fl | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                using (Font f3 = App.F(9.5f))
                    TextRenderer.DrawText(g, Lng.T("Программа бесплатна и без рекламы. Если она экономит вам время — будем благодарны за поддержку: она помогает нам делать Construct PDF лучше."), f3, new Rectangle(left, App.S(106), w - App.S(20), App.S(66)), H(0xF6DEDB), fl | TextFormatFlags.WordBreak);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Builds the cache lazily, so a resize costs one rebuild on the next paint, not one
            // per size step.
            if (cache == null) BuildCache();
            Graphics g = e.Graphics;
            // DrawImageUnscaled copies the bitmap at its own size, which matches the client area
            // it was built for.
            if (cache != null) g.DrawImageUnscaled(cache, 0, 0);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle tile = HeartTile;
            // The rounded tile is filled on every paint. Changes in heart size would otherwise
            // leave traces of the previous frame inside the tile.
            using (GraphicsPath p = Win11.Round(tile, App.S(14)))
            using (SolidBrush b = new SolidBrush(H(0xFFFCF6)))
                g.FillPath(b, p);
            // Beat values 0 to 4 pick a scale from the table. Frames 1 and 3 enlarge the heart by
            // 18 and 12 percent, and any other value draws it at normal size.
            float scale = Beat < 5 ? new float[] { 1f, 1.18f, 1f, 1.12f, 1f }[Beat] : 1f;
            using (Font f = App.F(25 * scale, FontStyle.Bold))
                TextRenderer.DrawText(g, "♥", f, tile, H(0xC8202A), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Окно поддержки: выбор суммы, карта или кошелёк ЮMoney и кнопка. Страницу перевода открывает браузер.</summary>
    internal class SupportForm : Form
    {
        /// <summary>Готовые суммы перевода.</summary>
        private static readonly int[] Values = new int[] { 100, 300, 500, 1000 };

        /// <summary>
        /// Returns without a window when there is no page to link to. The dialog is modal and is
        /// disposed as soon as it closes.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            if (!Support.CanDonate) return;
            using (SupportForm f = new SupportForm()) f.ShowDialog(owner);
        }

        private static Color H(int c) { return Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255); }

        /// <summary>
        /// Flat sets both the hover and pressed backgrounds to the same colour, so a click does not
        /// flash a second shade.
        /// </summary>
        private static void Flat(Button b, Color back, Color fore, Color border, Color hover)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = back;
            b.ForeColor = fore;
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.FlatAppearance.MouseDownBackColor = hover;
        }

        private readonly NumericUpDown amount = new NumericUpDown();
        /// <summary>
        /// There is one button per entry in Values, in the same order. UpdateChoice relies on
        /// matching indexes when it highlights the selected amount.
        /// </summary>
        private readonly Button[] sums = new Button[4];
        private readonly Button card = new Button();
        private readonly Button wallet = new Button();
        private readonly Button donate = new Button();
        private readonly SupportHeader header = new SupportHeader();
        private readonly System.Windows.Forms.Timer beat = new System.Windows.Forms.Timer();

        private int beatTick;
        /// <summary>
        /// false means card payment, which is also the initial choice. It is passed to DonateUrl as
        /// the wallet flag.
        /// </summary>
        private bool walletSelected;

        public SupportForm()
        {
            Text = Lng.T("Поддержать Construct PDF");
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(App.S(620), App.S(620));

            // Layout goes from top to bottom. y holds the top of the next row, and the form height
            // is set from it at the end.
            int pad = App.S(36);
            int inner = ClientSize.Width - 2 * pad;
            header.Dock = DockStyle.Top;
            header.Height = App.S(190);
            Controls.Add(header);

            int y = header.Height + App.S(20);
            Label lbl = new Label { Text = Lng.T("Сумма"), Font = App.F(9, FontStyle.Bold), ForeColor = App.Text, Location = new Point(pad, y), Size = new Size(inner, App.S(20)) };
            Controls.Add(lbl);
            y += App.S(25);

            int gap = App.S(10);
            // Four buttons and three gaps fill the inner width. For example, with inner 548 and
            // gap 10, each cell is (548 − 30) / 4 = 129, and 2 pixels of rounding are left on the
            // right.
            int cellW = (inner - 3 * gap) / 4;
            for (int i = 0; i < Values.Length; i++)
            {
                // The value is copied into a local for each iteration, so each click handler keeps
                // its own amount.
                int value = Values[i];
                Button b = new Button { Text = value == 1000 ? "1 000 ₽" : value + " ₽", Location = new Point(pad + i * (cellW + gap), y), Size = new Size(cellW, App.S(42)), Font = App.F(10, FontStyle.Bold) };
                Button x = sums[i] = b;
                x.Click += delegate
                {
                    // Setting the value raises ValueChanged, and UpdateChoice then highlights this
                    // button and updates the donate caption.
                    amount.Value = value;
                };
                Controls.Add(x);
            }
            y += App.S(52);

            Panel box = new Panel { Location = new Point(pad, y), Size = new Size(inner, App.S(42)), BackColor = Color.White, Cursor = Cursors.IBeam };
            box.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(H(0xE2DCDC))) e.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1);
            };
            Label cap = new Label { Text = Lng.T("Своя сумма"), AutoSize = true, BackColor = Color.White, ForeColor = App.TextDim, Font = App.F(9.5f) };
            Label cur = new Label { Text = "₽", AutoSize = true, BackColor = Color.White, ForeColor = App.Text, Font = App.F(10, FontStyle.Bold) };
            // These bounds match the clamp in DonateUrl, so any value the field accepts reaches
            // the link unchanged.
            amount.Minimum = 10;
            amount.Maximum = 100000;
            // The handler that calls UpdateChoice is attached only later, so this initial value
            // does not run it. The explicit call at the end of the constructor covers that.
            amount.Value = 300;
            amount.Increment = 10;
            amount.ThousandsSeparator = true;
            amount.BorderStyle = BorderStyle.None;
            amount.BackColor = Color.White;
            amount.ForeColor = App.Text;
            amount.Font = App.F(10, FontStyle.Bold);
            amount.TextAlign = HorizontalAlignment.Right;
            amount.Width = App.S(140);
            box.Controls.Add(cap);
            box.Controls.Add(amount);
            box.Controls.Add(cur);
            Controls.Add(box);
            // The caption and currency sign are centred vertically in the box. The sign sits 14
            // from the right edge and the number field 6 to its left.
            cap.Location = new Point(App.S(12), (box.Height - cap.PreferredHeight) / 2);
            cur.Location = new Point(box.Width - App.S(14) - cur.PreferredWidth, (box.Height - cur.PreferredHeight) / 2);
            amount.Location = new Point(cur.Left - App.S(6) - amount.Width, (box.Height - amount.Height) / 2);
            // Clicks on the white box or its labels move focus to the number and select all of its
            // text, so typing replaces the old amount.
            EventHandler focusField = delegate
            {
                amount.Focus();
                amount.Select(0, amount.Text.Length);
            };
            box.Click += focusField;
            cap.Click += focusField;
            cur.Click += focusField;
            y += App.S(56);

            // The card and wallet buttons split the inner width into two equal halves with one gap
            // between them.
            int half = (inner - gap) / 2;
            foreach (Button b in new Button[] { card, wallet })
            {
                b.Size = new Size(half, App.S(44));
                b.Font = App.F(9, FontStyle.Bold);
                Controls.Add(b);
            }
            card.Location = new Point(pad, y);
            wallet.Location = new Point(pad + half + gap, y);
            card.Click += delegate { walletSelected = false; UpdateChoice(); };
            wallet.Click += delegate { walletSelected = true; UpdateChoice(); };
            y += App.S(64);

            donate.Location = new Point(pad, y);
            donate.Size = new Size(inner, App.S(48));
            donate.Font = App.F(10.5f, FontStyle.Bold);
            donate.FlatAppearance.BorderSize = 0;
            Flat(donate, H(0x8E1F3C), Color.White, H(0x8E1F3C), H(0x761630));
            donate.Click += delegate
            {
                // The amount is read at the moment of the click, so a value typed but not yet
                // committed still goes through the NumericUpDown's own value handling.
                string url = Support.DonateUrl((int)amount.Value, walletSelected);
                if (url.Length > 0) Support.Open(url);
                // The dialog closes even when the link is empty and nothing was opened.
                Close();
            };
            Controls.Add(donate);
            y += App.S(60);

            Label note = new Label { Text = Lng.T("Откроется защищённая страница ЮMoney в браузере. Программа не получает данные вашей карты."), TextAlign = ContentAlignment.MiddleCenter, ForeColor = App.TextDim, Font = App.F(8.5f), Location = new Point(pad, y), Size = new Size(inner, App.S(36)) };
            Controls.Add(note);
            y += App.S(38);
            Label foot = new Label { Text = Lng.T("Это добровольно — программа остаётся такой же для всех."), TextAlign = ContentAlignment.MiddleCenter, ForeColor = App.TextDim, Font = App.F(8.5f), Location = new Point(pad, y), Size = new Size(inner, App.S(22)) };
            Controls.Add(foot);
            y += App.S(22);

            // The height is fitted to the last row plus a bottom margin. The width stays the same.
            ClientSize = new Size(ClientSize.Width, y + App.S(24));
            amount.ValueChanged += delegate { UpdateChoice(); };

            // Пульсация сердца в заголовке; выключается вместе с анимацией в настройках.
            if (SystemInformation.UIEffectsEnabled && Cfg.Get("ПоказыватьАнимацию", "1") != "0")
            {
                // With a 70 ms interval and a cycle of 35 ticks, the heart beats about every 2.45
                // seconds: five frames of motion, then about 2 seconds of rest.
                beat.Interval = 70;
                beat.Tick += delegate
                {
                    beatTick = (beatTick + 1) % 35;
                    // Only ticks 0 to 5 change the frame. Tick 5 sets 99, which brings the heart
                    // back to normal size, and only the tile area is repainted.
                    if (beatTick <= 5) { header.Beat = beatTick < 5 ? beatTick : 99; header.Invalidate(header.HeartTile); }
                };
                // The timer runs only while the window is shown and stops when it closes, so no
                // tick reaches a closed form.
                Shown += delegate { beat.Start(); };
                FormClosed += delegate { beat.Stop(); };
            }
            UpdateChoice();
            // The donate button gets initial focus, so Enter in a fresh dialog opens the payment
            // page with the default amount.
            ActiveControl = donate;
            // A window handle exists only after the handle has been created, so the styling call
            // is deferred until this event.
            HandleCreated += delegate { Win11.StyleWindow(Handle); };
        }

        private void UpdateChoice()
        {
            // Called after every change of amount or payment kind. It repaints all selection
            // states and the donate caption from the current values.
            int value = (int)amount.Value;
            for (int i = 0; i < sums.Length; i++)
            {
                // A preset button is highlighted only when the amount equals it exactly. A typed
                // amount such as 400 highlights none of them.
                bool selected = value == Values[i];
                Flat(sums[i], selected ? H(0xF6DEDB) : Color.White, selected ? H(0xC8202A) : App.Text,
                     selected ? H(0xC8202A) : H(0xE2DCDC), selected ? H(0xF6DEDB) : H(0xFBEFED));
            }
            // The card and wallet buttons use the same two colour sets with the condition
            // reversed, so exactly one of them looks selected.
            Flat(card, !walletSelected ? H(0xF6DEDB) : Color.White, !walletSelected ? H(0xC8202A) : App.Text,
                 !walletSelected ? H(0xC8202A) : H(0xE2DCDC), !walletSelected ? H(0xF6DEDB) : H(0xFBEFED));
            Flat(wallet, walletSelected ? H(0xF6DEDB) : Color.White, walletSelected ? H(0xC8202A) : App.Text,
                 walletSelected ? H(0xC8202A) : H(0xE2DCDC), walletSelected ? H(0xF6DEDB) : H(0xFBEFED));
            card.Text = (!walletSelected ? "◉   " : "○   ") + Lng.T("Банковская карта");
            wallet.Text = (walletSelected ? "◉   " : "○   ") + Lng.T("Кошелёк ЮMoney");
            // From 1000 up, the number is grouped by the current culture, and commas and no-break
            // spaces are then replaced by plain spaces. For example, 12500 shows as "12 500 ₽",
            // while 300 is shown as is.
            donate.Text = "♥  " + Lng.T("Поддержать") + " — " + (value >= 1000 ? value.ToString("#,0").Replace(",", " ").Replace("\u00A0", " ") : value.ToString()) + " ₽";
        }

    }
}
