/*
 * Registers Explorer context-menu entries under the current user's registry hive, converts images
 * and Office documents into PDF bytes, and reports whether the program has an uninstall entry.
 * ShellMenu writes a merge verb for every extension Conv lists, plus a "Construct PDF" submenu for
 * PDFs, and each command starts this executable with a switch and the clicked path. Conv.ToPdf
 * chooses a route by lowercase extension: PDF bytes are returned as read, images become JPEG
 * frames passed to PdfDoc.ImagesPdf, and Office files are exported through late-bound COM, with a
 * headless LibreOffice run as the fallback. The extension arrays in Conv feed both the registry
 * targets and the open-dialog filter, so a type added to them appears in both places.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PdfEditor {
    // в проводнике: правый клик на PDF → «Объединить в один PDF» и подменю «Construct PDF».
    internal static class ShellMenu {
        /// <summary>
        /// Ends with a backslash so that verb names such as "ConstructPDF.Merge" can be appended
        /// directly to form a full key path.
        /// </summary>
        const string Base = @"Software\Classes\SystemFileAssociations\.pdf\shell\";
        const string Classic = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
        public static bool Installed {
            // The PDF merge verb is written last by Install, so its presence is taken to mean the
            // menu is installed. Any registry error is reported as not installed.
            get { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Base + "ConstructPDF.Merge")) { return k != null; } } catch { return false; } }
        }

        // Классическое контекстное меню Windows 11. Ключ пуст — этого достаточно, чтобы убрать
        // оболочку Windows 11 и включить обычное меню.
        public static bool ClassicMenu {
            // Only the InprocServer32 subkey is checked, because the setter creates exactly that
            // subkey to turn the menu on.
            get { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Classic + @"\InprocServer32")) { return k != null; } } catch { return false; } }
            set {
                try {
                    // Enabling creates the subkey with an empty default value. Disabling removes
                    // the whole CLSID tree, and the false argument keeps a missing key from
                    // throwing.
                    if (value) using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Classic + @"\InprocServer32")) k.SetValue("", "");
                    else Registry.CurrentUser.DeleteSubKeyTree(Classic, false);
                } catch { }
            }
        }
        // Explorer перечитает реестр только после перезапуска.
        public static void RestartExplorer() {
            // Kills every explorer process. A process that has already exited or cannot be killed
            // is skipped, so the loop still reaches the rest.
            try { foreach (Process p in Process.GetProcessesByName("explorer")) { try { p.Kill(); } catch { } } } catch { }
            // Waits 800 ms, then starts explorer.exe only if no instance is running by then. This
            // avoids a second shell if one has already come back.
            try { System.Threading.Thread.Sleep(800); if (Process.GetProcessesByName("explorer").Length == 0) Process.Start("explorer.exe"); } catch { }
        }

        // Везде, где «объединить в один» имеет смысл: PDF, картинки, Word, Excel, PowerPoint.
        public static IEnumerable<string> MergeTargets {
            get {
                // The PDF location is yielded first. Install relies on this when it skips Base and
                // writes the PDF merge verb separately at the end.
                yield return Base;
                yield return @"Software\Classes\SystemFileAssociations\image\shell\";
                // Produces one shell path per extension. For example ".docx" yields
                // "Software\Classes\SystemFileAssociations\.docx\shell\".
                foreach (string[] set in new[] { Conv.Images, Conv.Word, Conv.Excel, Conv.PowerPoint })
                    foreach (string ext in set) yield return @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\";
            }
        }

        // Все операции — одним подменю «Construct PDF»: в проводнике это одна строка,
        // а не отдельные команды.
        public static void Install() {
            // The current executable path is built into every command and icon, which is why
            // Refresh rewrites the keys after the program moves.
            string exe = Application.ExecutablePath;
            // «Объединить в один PDF» везде, где станет PDF: картинки, Word, Excel, PowerPoint
            foreach (string tgt in MergeTargets) {
                // PDFs get their merge verb after the submenu is rebuilt, so the generic loop
                // leaves Base alone.
                if (tgt == Base) continue;
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(tgt + "ConstructPDF.Merge")) {
                    k.SetValue("MUIVerb", Lng.T("Объединить в один PDF"));
                    k.SetValue("Icon", "\"" + exe + "\",0");
                    // With this multi-select model, Explorer offers the verb when several files
                    // are selected. The command itself still carries a single "%1".
                    k.SetValue("MultiSelectModel", "Player");
                    using (RegistryKey c = k.CreateSubKey("command"))
                        c.SetValue("", "\"" + exe + "\" --merge \"%1\"");
                }
            }
            // старые отдельные пункты больше не нужны
            foreach (string s in new string[] { "ConstructPDF.Shrink", "ConstructPDF.Open" }) {
                // DeleteSubKeyTree without the throw flag raises an exception when the key is
                // absent, so each deletion is wrapped on its own.
                try { Registry.CurrentUser.DeleteSubKeyTree(Base + s); } catch { }
            }
            // Одно подменю со всеми командами.
            try { Registry.CurrentUser.DeleteSubKeyTree(Base + "ConstructPDF"); } catch { }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Base + "ConstructPDF")) {
                k.SetValue("MUIVerb", "Construct PDF");
                k.SetValue("Icon", "\"" + exe + "\",0");
                // An empty SubCommands value makes Explorer build a cascading menu from this key's
                // own shell subkey.
                k.SetValue("SubCommands", "");
                k.SetValue("MultiSelectModel", "Player");
                // Each row holds the subkey name, the localized caption and the command-line
                // switch. The digit prefixes fix the order in which the entries sort.
                foreach (string[] it in new string[][] {
                    new string[] { "1open",    Lng.T("Открыть"),                            "" },
                    new string[] { "2submit",  Lng.T("Подготовить к электронной подаче…"),   "--submit" },
                    new string[] { "3word",    Lng.T("Сохранить в Word…"),                  "--word" },
                    new string[] { "4shrink",  Lng.T("Уменьшить размер…"),                  "--shrink" },
                    new string[] { "5unlock",  Lng.T("Снять защиту (пароль, запреты)…"),     "--unlock" },
                    new string[] { "6merge",   Lng.T("Объединить в один PDF"),              "--merge" } }) {
                    using (RegistryKey sub = k.CreateSubKey(@"shell\" + it[0])) {
                        sub.SetValue("MUIVerb", it[1]);
                        // Only the first entry, "1open", carries an icon.
                        if (it[0] == "1open") sub.SetValue("Icon", "\"" + exe + "\",0");
                        using (RegistryKey c = sub.CreateSubKey("command"))
                            c.SetValue("", "\"" + exe + "\" " + (it[2].Length > 0 ? it[2] + " " : "") + "\"%1\"");
                    }
                }
            }

            // и отдельный пункт «Объединить в один PDF» для самих PDF
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Base + "ConstructPDF.Merge")) {
                k.SetValue("MUIVerb", Lng.T("Объединить в один PDF"));
                k.SetValue("Icon", "\"" + exe + "\",0");
                k.SetValue("MultiSelectModel", "Player");
                using (RegistryKey c = k.CreateSubKey("command"))
                    c.SetValue("", "\"" + exe + "\" --merge \"%1\"");
            }
        }

        public static void Remove() {
            // Removes the submenu and the older standalone verbs from the PDF key. Keys that are
            // missing throw, and the exception is ignored.
            foreach (string s in new string[] { "ConstructPDF", "ConstructPDF.Open", "ConstructPDF.Merge", "ConstructPDF.Shrink" }) {
                try { Registry.CurrentUser.DeleteSubKeyTree(Base + s); } catch { }
            }
            // MergeTargets includes Base again. Its merge key is already gone, so that delete
            // throws and the exception is swallowed.
            foreach (string tgt in MergeTargets) {
                try { Registry.CurrentUser.DeleteSubKeyTree(tgt + "ConstructPDF.Merge"); } catch { }
            }
        }

        // перезаписываем после каждого запуска: если .exe перенесли — ключи не протухнут
        public static void Refresh() {
            // Runs only when the menu already exists, so a user who removed it is not
            // re-registered. Install failures are ignored.
            if (Installed) { try { Install(); } catch { } }
        }
    }

    /// <summary>
    /// Holds the extension lists and the conversion paths. Each check compares the lowercase
    /// extension against these arrays.
    /// </summary>
    internal static class Conv {
        public static readonly string[] Images = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        // один набор и для проверки (Supported), и для диалога открытия (Filter)
        public static IEnumerable<string> All { get {
            // ".pdf" comes first, followed by the image, Word, Excel and PowerPoint sets in that
            // order. Filter's combined pattern keeps this order.
            yield return ".pdf";
            foreach (string[] set in new[] { Images, Word, Excel, PowerPoint }) foreach (string e in set) yield return e;
        } }
        // расширения Office
        public static readonly string[] Word = { ".doc", ".docx", ".docm", ".rtf", ".odt" };
        public static readonly string[] Excel = { ".xls", ".xlsx", ".xlsm", ".ods" };
        public static readonly string[] PowerPoint = { ".ppt", ".pptx", ".odp" };

        /// <summary>
        /// Lowercases the extension so that "SCAN.JPG" matches ".jpg". A name without an extension
        /// yields "", which matches no list.
        /// </summary>
        static string Ext(string f) { return Path.GetExtension(f).ToLowerInvariant(); }

        public static bool Supported(string f) { foreach (string e in All) if (Ext(f) == e) return true; return false; }
        public static bool IsImage(string f) { return Array.IndexOf(Images, Ext(f)) >= 0; }
        public static bool IsOffice(string f) { string e = Ext(f); return Array.IndexOf(Word, e) >= 0 || Array.IndexOf(Excel, e) >= 0 || Array.IndexOf(PowerPoint, e) >= 0; }

        public static string Filter {
            get {
                StringBuilder all = new StringBuilder();
                // Joins every extension into one pattern, such as "*.pdf;*.jpg;*.jpeg;…", adding a
                // semicolon only after the first item.
                foreach (string e in All) all.Append(all.Length > 0 ? ";" : "").Append("*" + e);
                // The combined pattern sits between the first caption and the fixed entries, so it
                // becomes the first filter the dialog shows.
                return Lng.T("PDF, картинки, Word, Excel, PowerPoint|") + all + Lng.T("|Документы PDF (*.pdf)|*.pdf|Картинки|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|Все файлы (*.*)|*.*");
            }
        }

        public static byte[] ToPdf(string f, bool a4) {
            // PDFs pass through unchanged. The a4 flag is used only on the image path.
            if (Ext(f) == ".pdf") return File.ReadAllBytes(f);
            if (IsImage(f)) return PdfDoc.ImagesPdf(ImageFrames(f), a4);
            if (IsOffice(f)) return OfficeToPdf(f);
            // Reached for any extension outside the image and Office sets, including files
            // Supported would reject.
            throw new Exception(Lng.T("этот тип файла пока не поддерживается"));
        }

        // многостраничные TIFF: каждый кадр — своя картинка (сканы в TIFF)
        static List<PdfDoc.Jpeg> ImageFrames(string f) {
            List<PdfDoc.Jpeg> frames = new List<PdfDoc.Jpeg>();
            // The raw bytes are kept because the JPEG path embeds them as they are and reads EXIF
            // from them directly.
            byte[] src = File.ReadAllBytes(f);
            using (MemoryStream ms = new MemoryStream(src))
            using (Image img = Image.FromStream(ms)) {
                int n = 1;
                // Formats without a page dimension can throw here, and the count then stays at 1.
                try { n = img.GetFrameCount(FrameDimension.Page); } catch { }
                // JPEG берём как есть, без перекодирования: поворот передаём по EXIF.
                if (Ext(f) == ".jpg" || Ext(f) == ".jpeg" || Ext(f) == ".jpe" || Ext(f) == ".jfif") {
                    // Reads the orientation from the file bytes rather than decoding it, since the
                    // image is embedded without redrawing.
                    int ori = ExifOrientation(src);
                    // Maps EXIF values to clockwise degrees: 6 to 90, 8 to 270 and 3 to 180. All
                    // other values, including mirrored ones, give 0.
                    int rot = ori == 6 ? 90 : ori == 8 ? 270 : ori == 3 ? 180 : 0;
                    frames.Add(new PdfDoc.Jpeg { Data = src, W = img.Width, H = img.Height, Rot = rot });
                    // A JPEG always produces a single frame, whatever the frame count.
                    return frames;
                }
                for (int i = 0; i < n; i++) {
                    // Selecting a frame is only needed for multi-page images. A failure leaves the
                    // previous frame active.
                    try { if (n > 1) img.SelectActiveFrame(FrameDimension.Page, i); } catch { }
                    // A 24-bit format has no alpha channel, so the white clear below shows through
                    // wherever the source was transparent.
                    using (Bitmap b = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb)) {
                        // на белом: у картинок с прозрачностью иначе получается чёрная подложка
                        using (Graphics g = Graphics.FromImage(b)) {
                            g.Clear(Color.White); g.DrawImage(img, 0, 0, img.Width, img.Height);
                        }
                        // RotateFlip swaps the dimensions. A 4000×3000 frame with orientation 6
                        // becomes 3000×4000, and W and H are read afterwards so they match.
                        switch (Orientation(img)) {      // фото с телефона вращаем по EXIF
                            case 3: b.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                            case 6: b.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                            case 8: b.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                        }
                        // Each redrawn frame is re-encoded at quality 92. Rot is left at its
                        // default because the pixels are already rotated.
                        frames.Add(new PdfDoc.Jpeg { Data = Jpeg(b, 92), W = b.Width, H = b.Height });
                    }
                }
            }
            return frames;
        }

        // Ориентация фото из EXIF (JPEG):
        // 1 обычная, 6 повернуть вправо, 8 влево, 3 перевернуть.
        public static int ExifOrientation(byte[] j) {
            try {
                // Anything that does not start with the JPEG start-of-image marker FF D8 falls
                // back to 1, the normal orientation.
                if (j.Length < 4 || j[0] != 0xFF || j[1] != 0xD8) return 1;
                int i = 2;
                while (i + 4 < j.Length) {
                    if (j[i] != 0xFF) return 1;
                    // The segment length is big-endian and counts its own two bytes but not the
                    // marker. An APP1 segment at i=2 with len=0x0010 leads to the next marker at
                    // 2+2+16=20.
                    int m = j[i + 1], len = (j[i + 2] << 8) | j[i + 3];
                    // Matches an APP1 segment whose payload begins with the ASCII bytes "Exif".
                    if (m == 0xE1 && len > 14 && j[i + 4] == 0x45 && j[i + 5] == 0x78 && j[i + 6] == 0x69 && j[i + 7] == 0x66) {
                        // Skips the FF E1 marker, the two length bytes, "Exif" and the two bytes
                        // after it.
                        int t = i + 10;                                // начало TIFF-блока
                        bool le = j[t] == 0x49;                        // II = little-endian
                        // Readers in the byte order of the TIFF header. With little-endian bytes
                        // 12 01, u16 gives 0x0112.
                        Func<int, int> u16 = (o) => le ? j[o] | (j[o + 1] << 8) : (j[o] << 8) | j[o + 1];
                        Func<int, int> u32 = (o) => le ? j[o] | (j[o + 1] << 8) | (j[o + 2] << 16) | (j[o + 3] << 24)
                                                       : (j[o] << 24) | (j[o + 1] << 16) | (j[o + 2] << 8) | j[o + 3];
                        // The first IFD offset is stored four bytes into the TIFF header and
                        // counts from the start of the header, not from the file start.
                        int ifd = t + u32(t + 4);
                        int n = u16(ifd);
                        for (int k = 0; k < n; k++) {
                            // Directory entries are 12 bytes each and follow the two-byte entry
                            // count.
                            int e = ifd + 2 + k * 12;
                            // The orientation is a 16-bit value stored at the start of the entry's
                            // four-byte value field, eight bytes into the entry.
                            if (u16(e) == 0x0112) return u16(e + 8);   // Orientation
                        }
                        return 1;
                    }
                    // Start-of-scan marks the beginning of the compressed data, so no EXIF segment
                    // can follow it.
                    if (m == 0xDA) return 1;                           // дошли до начала данных
                    // Any read past the end of a truncated file throws and is caught below, which
                    // gives 1.
                    i += 2 + len;
                }
            } catch { }
            return 1;
        }

        static int Orientation(Image img) {
            // Reads the orientation tag from GDI+ metadata for non-JPEG images, using the first
            // two bytes of the value.
            try { foreach (PropertyItem p in img.PropertyItems) if (p.Id == 0x0112 && p.Value.Length >= 2) return BitConverter.ToUInt16(p.Value, 0); }
            catch { }
            return 1;
        }

        public static byte[] Jpeg(Bitmap b, long q) {
            ImageCodecInfo c = null;
            // Picks the codec whose format ID is JPEG. If none is found, c stays null and the save
            // below fails into the fallback.
            foreach (ImageCodecInfo i in ImageCodecInfo.GetImageEncoders()) if (i.FormatID == ImageFormat.Jpeg.Guid) c = i;
            EncoderParameters p = new EncoderParameters(1); p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
            // The fallback saves with the default JPEG settings, so the requested quality is lost
            // on that path.
            try { using (MemoryStream ms = new MemoryStream()) { b.Save(ms, c, p); return ms.ToArray(); } }
            catch { using (MemoryStream ms = new MemoryStream()) { b.Save(ms, ImageFormat.Jpeg); return ms.ToArray(); } }
        }

        // --- Word / Excel / PowerPoint через COM (позднее связывание).
        // DisplayAlerts выключаем: в фоне на вопросы никто не ответит.
        static object Call(object o, string m, params object[] a) { return o.GetType().InvokeMember(m, BindingFlags.InvokeMethod, null, o, a); }
        /// <summary>
        /// These helpers call members by name on COM objects through reflection, so no Office
        /// interop assembly is needed and arguments are positional.
        /// </summary>
        static object Get(object o, string p) { return o.GetType().InvokeMember(p, BindingFlags.GetProperty, null, o, null); }
        static void Set(object o, string p, object v) { o.GetType().InvokeMember(p, BindingFlags.SetProperty, null, o, new object[] { v }); }

        static byte[] OfficeToPdf(string f) {
            // A unique name per call lets conversions run side by side. The finally block deletes
            // the file whatever the outcome.
            string tmp = Path.Combine(Path.GetTempPath(), "ConstructPDF-" + Guid.NewGuid().ToString("N") + ".pdf");
            string ext = Ext(f);
            string error = null;
            try {
                // Word and Excel are matched explicitly. Every other extension goes to PowerPoint,
                // so callers should pass only files accepted by IsOffice.
                if (Array.IndexOf(Word, ext) >= 0)
                    error = ViaOffice("Word.Application", f, tmp, delegate(object app) {
                        // The arguments are the path, no conversion prompt, and read-only.
                        object doc = Call(Get(app, "Documents"), "Open", f, false, true);      // только чтение
                        try { Call(doc, "ExportAsFixedFormat", tmp, 17); }                     // PDF
                        finally { Call(doc, "Close", false); }
                    });
                else if (Array.IndexOf(Excel, ext) >= 0)
                    error = ViaOffice("Excel.Application", f, tmp, delegate(object app) {
                        Set(app, "DisplayAlerts", false);
                        object wb = Call(Get(app, "Workbooks"), "Open", f, 0, true);
                        // Excel's export takes the format first and the path second, the reverse
                        // of Word's order.
                        try { Call(wb, "ExportAsFixedFormat", 0, tmp); }
                        finally { Call(wb, "Close", false); }
                    });
                else
                    error = ViaOffice("PowerPoint.Application", f, tmp, delegate(object app) {
                        object pres = Call(Get(app, "Presentations"), "Open", f, -1, 0, 0);    // только чтение, без заголовка, без окна
                        try { Call(pres, "SaveAs", tmp, 32); }   // 32 = ppSaveAsPDF
                        finally { Call(pres, "Close"); }
                    });
                // A failed Office run, including Office not being present, gets a second chance
                // through LibreOffice writing to the same temp path.
                if (error != null && LibreOffice(f, tmp)) error = null;
                // Even without an error message, a missing output file counts as a failure.
                if (error != null || !File.Exists(tmp)) throw new Exception(error ?? Lng.T("не удалось превратить в PDF"));
                return File.ReadAllBytes(tmp);
            } finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        static string ViaOffice(string progId, string f, string tmp, Action<object> work) {
            // Mono throws here instead of returning null; either way there is no Office.
            Type t = null;
            // Returns null when the ProgID is not registered.
            try { t = Type.GetTypeFromProgID(progId); } catch { }
            if (t == null)
                return Lng.T("для «") + Path.GetFileName(f) + Lng.T("» нужен Microsoft Office (") + progId.Split('.')[0] + Lng.T(") или LibreOffice — на этом компьютере их нет");
            object app = null;
            try {
                app = Activator.CreateInstance(t);
                // Word is given a number and the other apps a boolean. A failure here does not
                // stop the export.
                try { Set(app, "DisplayAlerts", progId.StartsWith("Word") ? (object)0 : false); } catch { }
                work(app);
                return null;
            } catch (Exception ex) {
                // Errors from late-bound calls arrive wrapped by reflection, so the inner
                // exception holds the application's own message.
                Exception i = ex.InnerException ?? ex;
                return Path.GetFileName(f) + ": " + i.Message;
            } finally {
                if (app != null) {
                    // Quit and the final release run even after a failed export, so that no hidden
                    // Office process is left running.
                    try { Call(app, "Quit"); } catch { }
                    try { Marshal.FinalReleaseComObject(app); } catch { }
                }
            }
        }

        // Запасной путь без Office: LibreOffice. soffice превращает Word/Excel/PowerPoint
        // в PDF с тем же макетом и картинками.
        static bool LibreOffice(string f, string tmp) {
            // Candidates are tried in order, and the first one that exists is run. Any failure
            // then returns false rather than moving on to the next candidate.
            foreach (string dir in new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"LibreOffice\program\soffice.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", @"LibreOffice\program\soffice.exe"), "soffice" }) {
                // The 64-bit Program Files path is tried first; when ProgramFiles(x86) is unset
                // the second path is relative and normally does not exist. Last comes a bare
                // "soffice", which Process.Start looks up on the PATH (where Debian puts it).
                if (!File.Exists(dir) && dir != "soffice") continue;
                // один свой каталог на запуск: иначе два запуска мешали бы друг другу
                string outDir = Path.Combine(Path.GetTempPath(), "ConstructPDF-lo-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(outDir);
                try {
                    // Quotes both paths so that spaces in folder or file names survive the command
                    // line.
                    Process p = Process.Start(new ProcessStartInfo(dir, "--headless --convert-to pdf --outdir \"" + outDir + "\" \"" + f + "\"") {
                        CreateNoWindow = true, UseShellExecute = false });
                    // Waits up to 120 s and kills the process if it is still running, so a hung
                    // conversion cannot block the caller indefinitely.
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return false; }
                    // soffice names its output after the input, so "report.docx" becomes
                    // "report.pdf" inside outDir.
                    string made = Path.Combine(outDir, Path.GetFileNameWithoutExtension(f) + ".pdf");
                    if (!File.Exists(made)) return false;
                    // Overwrites tmp, which a partial Office attempt may already have created.
                    File.Copy(made, tmp, true);
                    return true;
                } catch { return false; }
                finally { try { Directory.Delete(outDir, true); } catch { } }
            }
            // Reached only when neither Program Files candidate exists, since the bare name always
            // leads to an attempt.
            return false;
        }
    }

    // Установлена ли программа обычным установщиком: ключ удаления программ.
    internal static class Setup {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ConstructPDF";
        /// <summary>
        /// Only checks whether the uninstall key exists under the current user. Registry errors
        /// count as not installed.
        /// </summary>
        public static bool IsInstalled { get { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey)) return k != null; } catch { return false; } } }
    }
}
