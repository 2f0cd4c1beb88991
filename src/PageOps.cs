/*
 * Reads an XML power of attorney into an Mchd record, builds its stamp and summary text, and warns
 * about mismatches with a signing certificate. PageRanges and PageRange convert between page-range
 * text and 0-based page indexes, and the extract and image dialogs use them to validate input
 * before they close. SimpleForm lays out its dialogs top to bottom with a running Y cursor.
 * SigStore keeps signature PNGs in a data folder and turns a scanned signature into an ink-only
 * image with a transparent background, cropped to the ink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace PdfEditor {
    // МАШИНОЧИТАЕМАЯ ДОВЕРЕННОСТЬ (МЧД)
    // XML-доверенность юрлица. Программа разбирает XML, показывает суть,
    // даёт текст штампа и сверяет доверенность с сертификатом подписи.
    class Mchd {
        /// <summary>
        /// SigPath stays null when Read finds no neighbouring signature file, and Check then adds a
        /// warning.
        /// </summary>
        public string Path, SigPath;
        public string Number = "", OrgName = "", OrgInn = "";
        public string RepFio = "", RepInn = "", RepSnils = "";
        public DateTime? Issued, Until;
        public static Mchd Current;

        /// <summary>
        /// Gives "Доверенность № N", then " от" with the issue date and ", до" with the end date,
        /// each only when known; a missing number shows as a dash and dates use dd.MM.yyyy.
        /// </summary>
        public string StampText {
            get {
                System.Text.StringBuilder s = new System.Text.StringBuilder(Lng.T("Доверенность № ") + (Number.Length > 0 ? Number : "—"));
                if (Issued.HasValue) s.Append(Lng.T(" от ") + Issued.Value.ToString("dd.MM.yyyy"));
                if (Until.HasValue) s.Append(Lng.T(", до ") + Until.Value.ToString("dd.MM.yyyy"));
                return s.ToString();
            }
        }
        /// <summary>
        /// Tries the listed exact formats on the trimmed text first, then a general
        /// invariant-culture parse; empty or unparseable input gives null, so that date is simply
        /// left out of the stamp and the checks.
        /// </summary>
        static DateTime? Date(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime d;
            foreach (string f in new string[] { "yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK" })
                if (DateTime.TryParseExact(s.Trim(), f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) return d;
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }
        /// <summary>
        /// Throws if the XML does not load, or if neither a number nor a representative name is
        /// found; any other missing field stays an empty string or null.
        /// </summary>
        public static Mchd Read(string path) {
            XmlDocument x = new XmlDocument(); x.XmlResolver = null;
            // Loading with DTD processing prohibited and no resolver means no DTD is processed and
            // no external resource is fetched.
            using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) x.Load(reader);
            Mchd m = new Mchd { Path = path };
            // For "a.xml" the probe order is "a.xml.sig", "a.sig", "a.xml.p7s", "a.p7s", and the
            // first file that exists wins.
            foreach (string ext in new string[] { ".sig", ".p7s" }) {
                string p = path + ext;
                if (File.Exists(p)) { m.SigPath = p; break; }
                p = System.IO.Path.ChangeExtension(path, ext); if (File.Exists(p)) { m.SigPath = p; break; }
            }
            // поля в атрибутах XML — имена разные, ищем по любому встречающемуся варианту.
            Func<string[], string> attr = delegate(string[] names) {
                // Each name is looked up as the first attribute with that name anywhere in the
                // document; names are tried in list order, and the first with a non-blank value is
                // returned.
                foreach (string nm in names) {
                    XmlNode n = x.SelectSingleNode("//@" + nm);
                    if (n != null && n.Value.Trim().Length > 0) return n.Value.Trim();
                }
                return "";
            };
            m.Number = attr(new string[] { Lng.T("НомДовер"), Lng.T("ЕдНомДовер"), Lng.T("НомДов"), Lng.T("ВнНомДовер") });
            m.Issued = Date(attr(new string[] { Lng.T("ДатаВыдДовер"), Lng.T("ДатаВыдДов"), Lng.T("ДатаВыд") }));
            m.Until = Date(attr(new string[] { Lng.T("СрокДейст"), Lng.T("ДатаКонДовер"), Lng.T("ДатаКонДов"), Lng.T("ДатаОконч") }));
            m.OrgName = attr(new string[] { Lng.T("НаимОрг"), Lng.T("НаимОргПолн"), Lng.T("НаимОргСокр") });
            m.OrgInn = attr(new string[] { Lng.T("ИННЮЛ") });
            // представитель: сначала элемент, в котором есть ФИО представителя
            foreach (XmlNode el in x.SelectNodes("//*")) {
                if (el.LocalName.IndexOf("Пред", StringComparison.Ordinal) < 0) continue;
                XmlNode fio = el.SelectSingleNode(Lng.T(".//*[local-name()='ФИО']"));
                if (fio == null || fio.Attributes == null) continue;
                Func<string, string> g = delegate(string a) { return fio.Attributes[a] != null ? fio.Attributes[a].Value.Trim() : ""; };
                m.RepFio = (g(Lng.T("Фамилия")) + " " + g(Lng.T("Имя")) + " " + g(Lng.T("Отчество"))).Trim();
                XmlNode parent = fio.ParentNode;
                // Stops at the first match even without a parent, so a later representative
                // element is never used.
                if (parent == null || parent.Attributes == null) break;
                if (parent.Attributes[Lng.T("ИННФЛ")] != null) m.RepInn = parent.Attributes[Lng.T("ИННФЛ")].Value.Trim();
                if (parent.Attributes[Lng.T("СНИЛС")] != null) m.RepSnils = parent.Attributes[Lng.T("СНИЛС")].Value.Trim();
                break;
            }
            // An XML with neither a number nor a representative is rejected, since it cannot be
            // told apart from an unrelated document.
            if (m.Number.Length == 0 && m.RepFio.Length == 0)
                throw new Exception(Lng.T("это не машиночитаемая доверенность (нет номера и представителя)"));
            return m;
        }
        // сверка доверенности с сертификатом подписи: срок действия, владелец, ИНН
        static string Norm(string s) {
            // Lower-cases, maps ё to е and keeps only letters and digits, so "123-456-789 01" and
            // "12345678901" compare equal.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string t = (s ?? "").ToLowerInvariant().Replace('ё', 'е');
            foreach (char c in t) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }
        /// <summary>
        /// Returns a list of warnings, empty when nothing is wrong; a null certificate skips only
        /// the owner comparison.
        /// </summary>
        public List<string> Check(Crypto.Cert c) {
            List<string> w = new List<string>();
            DateTime now = DateTime.Now;
            // Only calendar dates are compared, so the power of attorney still counts as valid on
            // its last day.
            if (Until.HasValue && now.Date > Until.Value.Date) w.Add(Lng.T("срок доверенности истёк ") + Until.Value.ToString("dd.MM.yyyy"));
            if (Issued.HasValue && now.Date < Issued.Value.Date) w.Add(Lng.T("доверенность начинает действовать ") + Issued.Value.ToString("dd.MM.yyyy"));
            if (c != null) {
                // Containment in either direction lets "ИВАНОВ Иван" match "Иванов Иван Иванович";
                // an empty name in the document passes.
                bool nameOk = RepFio.Length == 0 || Norm(c.Owner).Contains(Norm(RepFio)) || Norm(RepFio).Contains(Norm(c.Owner));
                // An empty value on either side counts as a match, and the certificate ИНН only
                // has to contain the document's value.
                bool innOk = RepInn.Length == 0 || string.IsNullOrEmpty(c.Inn) || c.Inn.Contains(RepInn);
                bool snOk = RepSnils.Length == 0 || string.IsNullOrEmpty(c.Snils) || Norm(c.Snils) == Norm(RepSnils);
                // A name mismatch is reported on its own; the ИНН/СНИЛС warning appears only when
                // the names agree.
                if (!nameOk) w.Add(Lng.T("доверенность выдана на «") + RepFio + Lng.T("», а сертификат — «") + c.Owner + "»");
                else if (!innOk || !snOk) w.Add(Lng.T("ИНН или СНИЛС представителя в доверенности не совпадают с сертификатом"));
            }
            if (SigPath == null) w.Add(Lng.T("рядом нет файла подписи доверенности (.sig) — получатель может не принять МЧД без подписи доверителя"));
            return w;
        }
        /// <summary>
        /// Appends a principal line only when the organisation name is known, with its ИНН when
        /// present, and a representative line when a name was found.
        /// </summary>
        public string Summary {
            get {
                return StampText
                    + (OrgName.Length > 0 ? Lng.T("\nДоверитель: ") + OrgName + (OrgInn.Length > 0 ? Lng.T(", ИНН ") + OrgInn : "") : "")
                    + (RepFio.Length > 0 ? Lng.T("\nПредставитель: ") + RepFio : "");
            }
        }
    }

    // ВЛОЖЕНИЯ PDF И ИЗВЛЕЧЕНИЕ СТРАНИЦ
    class PdfAttach { public string Name; public int Index; public long Size; }

    // «1-3, 5, 8-» → 0-based pages; an open range such as "8-" runs to the last page. Null if the text does not parse.
    static class PageRanges {
        /// <summary>
        /// An open range is closed at the page count before strict parsing: with 12 pages, "1-3,
        /// 8-" becomes "1-3, 8-12" and yields 0, 1, 2, 7, 8, 9, 10, 11. The error text is
        /// discarded, and only null signals failure.
        /// </summary>
        public static List<int> Parse(string text, int count) {
            string s = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"(\d+)\s*[-–—]\s*(?=[,;]|$)", "${1}-" + count);
            string err;
            int[] pages = PageRange.Parse(s, count, out err);
            return pages == null ? null : new List<int>(pages);
        }
    }

    /// <summary>
    /// Parse and Format convert between 1-based page text and 0-based indexes.
    /// </summary>
    static class PageRange {
        // «1, 3, 5–10» → массив 0-based индексов страниц
        public static int[] Parse(string s, int count, out string err) {
            err = null;
            List<int> pages = new List<int>();
            // Commas and semicolons both separate items; en and em dashes count as hyphens and
            // spaces are removed, so "5 – 10" reads as "5-10".
            foreach (string part in (s ?? "").Split(new char[] { ',', ';' })) {
                string p = part.Trim().Replace('–', '-').Replace('—', '-').Replace(" ", "");
                if (p.Length == 0) continue;
                int a, b;
                if (p.Contains("-")) {
                    string[] ab = p.Split('-');
                    // An item with more than one hyphen, or a non-numeric side, fails the whole
                    // parse.
                    if (ab.Length != 2 || !int.TryParse(ab[0], out a) || !int.TryParse(ab[1], out b)) { err = Lng.T("Не понял диапазон страниц"); return null; }
                } else if (int.TryParse(p, out a)) b = a;
                else { err = Lng.T("Не понял диапазон страниц"); return null; }
                // The bounds check runs before the swap, so both ends must lie between 1 and the
                // page count.
                if (a < 1 || b < 1 || a > count || b > count) { err = Lng.T("в документе ") + count + Lng.T(" стр. — нет страницы ") + Math.Max(a, b); return null; }
                // Reversed ranges are accepted: "5-3" gives pages 3, 4, 5.
                if (b < a) { int t = a; a = b; b = t; }
                // Duplicates are skipped and the first-mention order is kept, so "3, 1-3" gives 2,
                // 0, 1.
                for (int i = a; i <= b; i++) if (!pages.Contains(i - 1)) pages.Add(i - 1);
            }
            // Input with only separators or blanks fails with its own message instead of returning
            // an empty array.
            if (pages.Count == 0) { err = Lng.T("не указаны страницы"); return null; }
            return pages.ToArray();
        }
        /// <summary>
        /// Sorts and joins consecutive runs: indexes 0, 1, 2, 4, 7 become "1–3, 5, 8". An empty
        /// array gives an empty string.
        /// </summary>
        public static string Format(int[] pages) {
            List<int> p = pages.OrderBy(x => x).ToList();
            List<string> parts = new List<string>();
            for (int i = 0; i < p.Count; ) {
                int j = i; while (j + 1 < p.Count && p[j + 1] == p[j] + 1) j++;
                parts.Add(j > i ? (p[i] + 1) + "–" + (p[j] + 1) : (p[i] + 1).ToString());
                i = j + 1;
            }
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Base dialog whose controls stack downward from Y; Buttons must be called last because it
    /// sets the final client height from Y.
    /// </summary>
    class SimpleForm : Form {
        protected int Y;
        protected readonly int Pad = App.S(18);
        public SimpleForm(string title, int width) {
            Text = title; Font = App.F(9.5f); BackColor = App.Panel; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(App.S(width), App.S(200));
            Y = Pad;
            HandleCreated += delegate { Win11.StyleWindow(Handle); };
        }
        /// <summary>
        /// The label height comes from measuring the wrapped text at the label width, so long
        /// captions take several lines and push later controls down.
        /// </summary>
        protected Label Caption(string t, bool bold = false) {
            Label l = new Label { Text = t, AutoSize = false, Location = new Point(Pad, Y), Width = ClientSize.Width - 2 * Pad,
                ForeColor = bold ? App.Text : App.TextDim, Font = bold ? App.F(10f, FontStyle.Bold) : App.F(9f) };
            l.Height = TextRenderer.MeasureText(t, l.Font, new Size(l.Width, 1000), TextFormatFlags.WordBreak).Height + App.S(2);
            Controls.Add(l); Y += l.Height + App.S(4); return l;
        }
        /// <summary>
        /// Stretches the control across the dialog between the paddings; h of zero keeps the
        /// control's own height.
        /// </summary>
        protected T Add<T>(T c, int h = 0) where T : Control {
            c.Location = new Point(Pad, Y); c.Width = ClientSize.Width - 2 * Pad;
            if (h > 0) c.Height = h;
            if (c is TextBox || c is ComboBox) { c.BackColor = App.Input; c.ForeColor = App.Text; }
            Controls.Add(c); Y += c.Height + App.S(10); return c;
        }
        /// <summary>
        /// The OK and Cancel buttons are aligned right with OK to the left, and they become the
        /// Enter and Escape buttons.
        /// </summary>
        protected void Buttons(string ok) {
            Y += App.S(6);
            Button okB = new Button { Text = ok, DialogResult = DialogResult.OK, Size = new Size(App.S(150), App.S(34)),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentOn, ForeColor = Color.White, Font = App.F(9.5f, FontStyle.Bold) };
            Button cancel = new Button { Text = Lng.T("Отмена"), DialogResult = DialogResult.Cancel, Size = new Size(App.S(110), App.S(34)),
                FlatStyle = FlatStyle.Flat, BackColor = App.Bar, ForeColor = App.Text };
            okB.FlatAppearance.BorderSize = 0; cancel.FlatAppearance.BorderColor = App.Line;
            cancel.Location = new Point(ClientSize.Width - Pad - cancel.Width, Y);
            okB.Location = new Point(cancel.Left - App.S(8) - okB.Width, Y);
            Controls.Add(okB); Controls.Add(cancel); AcceptButton = okB; CancelButton = cancel;
            ClientSize = new Size(ClientSize.Width, Y + okB.Height + Pad);
        }
    }

    /// <summary>
    /// Result is filled only when the dialog closes with OK and the page text parses.
    /// </summary>
    class ExtractForm : SimpleForm {
        public TextBox Pages;
        public RadioButton One, Each;
        readonly int count;
        public int[] Result;
        public ExtractForm(int count, int[] selected) : base(Lng.T("Извлечь страницы"), 440) {
            this.count = count;
            Caption(Lng.T("Какие страницы — номера через запятую, диапазоны через тире. Всего: ") + count + Lng.T(" стр."), false);
            Pages = Add(new TextBox { Text = PageRange.Format(selected) }, 0);
            Caption(Lng.T("Например: 1, 3, 5–10"), false);
            One = Add(new RadioButton { Text = Lng.T("Одним файлом PDF"), Checked = true, ForeColor = App.Text }, App.S(24));
            Each = Add(new RadioButton { Text = Lng.T("Каждую страницу — отдельным файлом PDF"), ForeColor = App.Text }, App.S(24));
            Buttons(Lng.T("Извлечь…"));
            // A bad page list shows the reason and cancels the close, so the dialog stays open for
            // correction; Cancel closes without parsing.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (DialogResult != DialogResult.OK) return;
                string err; Result = PageRange.Parse(Pages.Text, count, out err);
                if (Result == null) { MessageBox.Show(this, Lng.T("Страницы: ") + err, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; }
            };
        }
    }

    class ImagesForm : SimpleForm {
        public TextBox Pages;
        public ComboBox Fmt, Dpi;
        public int[] Result;
        public ImagesForm(int count, int[] selected) : base(Lng.T("Сохранить как картинки"), 440) {
            Caption(Lng.T("Страницы (каждая — отдельный файл). Всего: ") + count + Lng.T(" стр."), false);
            // With one page the field shows "1"; otherwise it shows the selection when more than
            // one page is selected, else every page, such as "1–12".
            Pages = Add(new TextBox { Text = count == 1 ? "1" : PageRange.Format(selected.Length > 1 ? selected : Enumerable.Range(0, count).ToArray()) }, 0);
            Caption(Lng.T("Формат"), false);
            Fmt = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 0);
            Fmt.Items.AddRange(new object[] { Lng.T("PNG — без потерь (текст, чертежи)"), Lng.T("JPEG — меньше размер (сканы, фото)") });
            Fmt.SelectedIndex = Cfg.Get("КартинкиФормат", "PNG") == "JPEG" ? 1 : 0;
            Caption(Lng.T("Качество (точек на дюйм)"), false);
            Dpi = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 0);
            Dpi.Items.AddRange(new object[] { Lng.T("150 — для экрана и почты"), Lng.T("200 — обычное"), Lng.T("300 — для печати") });
            // A stored value outside 150, 200 and 300 maps to index -1 and falls back to the first
            // entry.
            Dpi.SelectedIndex = Math.Max(0, Array.IndexOf(new string[] { "150", "200", "300" }, Cfg.Get("КартинкиDpi", "200")));
            Buttons(Lng.T("Сохранить…"));
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (DialogResult != DialogResult.OK) return;
                string err; Result = PageRange.Parse(Pages.Text, count, out err);
                if (Result == null) { MessageBox.Show(this, Lng.T("Страницы: ") + err, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; return; }
                // Format and resolution are stored only after the pages are valid, so a rejected
                // or cancelled dialog leaves the settings unchanged.
                Cfg.Set("КартинкиФормат", Jpeg ? "JPEG" : "PNG");
                Cfg.Set("КартинкиDpi", DpiValue.ToString());
            };
        }
        public bool Jpeg { get { return Fmt.SelectedIndex == 1; } }
        /// <summary>
        /// Maps the list position to 150, 200 or 300; no selection (-1) reads as 150.
        /// </summary>
        public int DpiValue { get { return new[] { 150, 200, 300 }[Math.Max(0, Dpi.SelectedIndex)]; } }
    }

    // БИБЛИОТЕКА ИЗОБРАЖЕНИЙ ПОДПИСИ
    // Набор PNG с прозрачным фоном в папке данных программы.
    static class SigStore {
        public static string Dir {
            // Creates the folder on every read; a failure to create it is ignored, and the path is
            // still returned.
            get { string d = Path.Combine(App.DataDir, "Подписи"); try { Directory.CreateDirectory(d); } catch { } return d; }
        }
        // свежие подписи — в начало, чтобы не рыться среди старых
        public static List<string> All() {
            // Newest first by last write time; any error reading the folder gives an empty list.
            try { return Directory.GetFiles(Dir, "*.png").OrderByDescending(f => File.GetLastWriteTime(f)).ToList(); }
            catch { return new List<string>(); }
        }
        public static string Save(Bitmap b, string name) {
            // Invalid file-name characters become underscores: "a/b" becomes "a_b", and a null or
            // blank name falls back to a default name.
            string safe = string.Join("_", (name ?? Lng.T("Подпись")).Split(Path.GetInvalidFileNameChars())).Trim();
            if (safe.Length == 0) safe = Lng.T("Подпись");
            string path = Path.Combine(Dir, safe + ".png");
            // Existing files are never overwritten: a second "a_b" is saved as "a_b 2.png", then
            // "a_b 3.png".
            int n = 2; while (File.Exists(path)) path = Path.Combine(Dir, safe + " " + n++ + ".png");
            b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
        public static Bitmap Load(string f) {
            // The file is read into memory and the bitmap copied, so the returned image depends
            // neither on the stream nor on the file staying open.
            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(f)))
            using (Bitmap tmp = new Bitmap(ms)) return new Bitmap(tmp);
        }
        // СКАН → ПОДПИСЬ
        // Яркость листа берётся по 90-му перцентилю, штрих получает прозрачность
        // по удалённости от неё, светлый фон становится прозрачным, затем обрезка по чернилам.
        public static Bitmap FromScan(Bitmap src) {
            // The scan is first drawn onto an opaque white 32-bit canvas so every source format is
            // handled as BGRA bytes.
            int w = src.Width, h = src.Height;
            Bitmap outb = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(outb)) {
                g.Clear(Color.White); // прозрачные участки скана не должны просвечивать чёрным
                g.DrawImage(src, new Rectangle(0, 0, w, h));
            }
            System.Drawing.Imaging.BitmapData d = outb.LockBits(new Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int minx = w, miny = h, maxx = -1, maxy = -1;
            try {
                byte[] bytes = new byte[d.Stride * h];
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0, bytes, 0, bytes.Length);
                // опорный «белый» — яркость самых светлых пикселей листа (90-й перцентиль)
                List<int> bright = new List<int>();
                // Samples about 20000 pixels: a 2000×1000 scan uses every 100th pixel, and row and
                // column come from the flat index.
                int step0 = Math.Max(1, (w * h) / 20000);
                for (int i = 0; i < w * h; i += step0) {
                    int p = (i / w) * d.Stride + (i % w) * 4;
                    bright.Add((bytes[p + 2] * 30 + bytes[p + 1] * 59 + bytes[p] * 11) / 100);
                }
                bright.Sort();
                // With 20000 samples, the 18000th brightest value is the paper level; it is never
                // taken below 120, so a dark scan is not treated as dark paper.
                int paper = Math.Max(120, bright[(int)(bright.Count * 0.9)]);
                for (int y = 0; y < h; y++) {
                    for (int x = 0; x < w; x++) {
                        int p = y * d.Stride + x * 4;
                        if (bytes[p + 3] < 10) { bytes[p + 3] = 0; continue; }
                        int lum = (bytes[p + 2] * 30 + bytes[p + 1] * 59 + bytes[p] * 11) / 100;
                        // непрозрачность плавно растёт с удалением от яркости листа
                        float v = Math.Max(0f, Math.Min(1f, (float)(paper - 18 - lum) / Math.Max(30, paper - 60)));
                        // With paper 230, opacity is (212 − lum) / 170: lum 42 or darker is fully
                        // opaque, lum 206 and lighter is made transparent.
                        if (v < 0.04f) { bytes[p + 3] = 0; continue; }
                        // Colour is pushed away from the paper level by 1/v (at most ×4) to offset
                        // the lower opacity: at v = 0.5 a channel of 130 becomes 30.
                        for (int c = 0; c < 3; c++)
                            bytes[p + c] = (byte)Math.Max(0, Math.Min(255, paper + (bytes[p + c] - paper) / Math.Max(0.25f, v)));
                        bytes[p + 3] = (byte)(v * 255);
                        if (x < minx) minx = x; if (x > maxx) maxx = x;
                        if (y < miny) miny = y; if (y > maxy) maxy = y;
                    }
                }
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, d.Scan0, bytes.Length);
            } finally {
                outb.UnlockBits(d);
            }
            // A scan with no ink left is returned uncropped at full size.
            if (maxx < 0) return outb;
            const int pad = 4;
            // Crops to the ink with a 4-pixel margin clamped to the image; the +1 is needed
            // because the right and bottom edges are exclusive.
            Rectangle rc = Rectangle.FromLTRB(Math.Max(0, minx - pad), Math.Max(0, miny - pad),
                Math.Min(w, maxx + pad + 1), Math.Min(h, maxy + pad + 1));
            Bitmap cropped = outb.Clone(rc, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            outb.Dispose();
            return cropped;
        }
    }
}
