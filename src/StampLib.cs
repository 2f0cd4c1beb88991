/*
 * Fills stamp templates with data and draws them as pictures, keeping two sets of layouts on disk.
 * StampData gathers the values, from a certificate or from sample values, plus the
 * power-of-attorney text, and Fill swaps {field} placeholders for them. StampLib.Ep and
 * StampLib.Office each have their own file, config key, field list and built-in layouts. Load
 * parses the file into All or falls back to the built-ins, Save writes the same format back, and
 * Current picks a layout by the name stored in config. StampLayouts forwards to Ep, and Render
 * turns a layout plus StampData into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfEditor
{
    /// <summary>Что подставляется в {поля} штампа: из сертификата, из окна штампа или пример.</summary>
    internal class StampData
    {
        /// <summary>
        /// Empty-string defaults keep every field usable by Fill even when nothing was assigned.
        /// </summary>
        public string Owner = "", Title = "", Org = "", Inn = "", Snils = "", Serial = "", Issuer = "", Number = "", Poa = "";
        /// <summary>
        /// Set at construction and used by {Дата}, so the date is the moment the data object was
        /// made.
        /// </summary>
        public DateTime When = DateTime.Now;
        /// <summary>
        /// Null when unknown; Fill then turns {С} or {По} into an empty string.
        /// </summary>
        public DateTime? From, To;

        /// <summary>
        /// Without a certificate the sample data is used, so a preview still shows a filled stamp.
        /// The power of attorney is taken from Mchd.Current, which the signing code sets for the
        /// time of the render.
        /// </summary>
        public static StampData From_(Crypto.Cert c)
        {
            // A certificate leaves Number empty, so {Номер} is blank for signature stamps; only
            // the sample data sets it.
            StampData d = c == null ? Demo() : new StampData { Owner = c.Owner, Title = c.Title, Org = c.Org, Inn = c.Inn, Snils = c.Snils,
                Serial = c.Serial, Issuer = c.Issuer, From = c.From, To = c.To };
            // Applied to the sample data as well, so a preview also shows the power of attorney
            // when one is active; otherwise Poa is empty and Render drops a line made only of
            // {Доверенность}.
            d.Poa = Mchd.Current != null ? Mchd.Current.StampText : "";
            return d;
        }

        public static StampData Demo()
        {
            // Dates run from three months back to a year ahead, so the sample validity range
            // always looks current.
            return new StampData { Owner = Lng.T("Иванов Иван Иванович"), Title = Lng.T("Генеральный директор"), Org = Lng.T("ООО «Пример»"),
                Inn = "7700000000", Snils = "000-000-000 00", Serial = "01DA3F5C00B1AE8B4F6D0C2A", Issuer = Lng.T("Удостоверяющий центр"),
                Number = "1", From = DateTime.Today.AddMonths(-3), To = DateTime.Today.AddMonths(12) };
        }

        /// <summary>
        /// Replaces every {field} in the text with its value; a missing value gives an empty
        /// string, and an unknown name stays as written. Fill("{Владелец}") is the value itself.
        /// </summary>
        public string Fill(string text)
        {
            // The pattern matches braces with no braces inside. "Вх. № {Номер}" with Number "1"
            // gives "Вх. № 1", and "{{Номер}}" gives "{1}" because only the inner pair matches.
            // Null text is treated as empty.
            return Regex.Replace(text ?? "", @"\{([^{}]+)\}", m =>
            {
                string v;
                switch (m.Groups[1].Value)
                {
                    case "Владелец": v = Owner; break;
                    case "Должность": v = Title; break;
                    case "Организация": v = Org; break;
                    case "ИНН": v = Inn; break;
                    case "СНИЛС": v = Snils; break;
                    case "Сертификат": v = Serial; break;
                    case "Издатель": v = Issuer; break;
                    // The dots in "dd.MM.yyyy" are literal, so the output does not depend on the
                    // current culture.
                    case "С": v = From.HasValue ? From.Value.ToString("dd.MM.yyyy") : ""; break;
                    case "По": v = To.HasValue ? To.Value.ToString("dd.MM.yyyy") : ""; break;
                    case "Дата": v = When.ToString("dd.MM.yyyy"); break;
                    case "Номер": v = Number; break;
                    case "Доверенность": v = Poa; break;
                    // The whole match, braces included, goes back unchanged.
                    default: v = m.Value; break;
                }
                // Guards fields that were set to null, for example certificate values copied in
                // From_.
                return v ?? "";
            });
        }
    }

    /// <summary>
    /// Набор макетов штампа в папке данных программы: штамп электронной подписи (Ep) и
    /// канцелярские штампы (Office). Без файла или с пустым файлом — готовые макеты.
    /// </summary>
    internal class StampLib
    {
        /// <summary>
        /// Line takes text, bold, band, size in percent of a unit height, and alignment (0 near, 1
        /// centre, 2 far). Make takes a name and a width and height in millimetres. The factory
        /// builds two signature layouts.
        /// </summary>
        public static readonly StampLib Ep = new StampLib("Макеты штампа электронной подписи", "Макеты подписи.txt", "МакетПодписи",
            new[] { "{Владелец}", "{Должность}", "{Организация}", "{ИНН}", "{СНИЛС}", "{Сертификат}", "{Издатель}", "{С}", "{По}", "{Дата}", "{Доверенность}" },
            delegate
            {
                return new List<StampLayout> {
                    Make(Lng.T("Документ подписан"), 72, 27,
                        Line(Lng.T("ДОКУМЕНТ ПОДПИСАН"), true, false, 110, 1), Line(Lng.T("ЭЛЕКТРОННОЙ ПОДПИСЬЮ"), true, false, 110, 1),
                        Line(Lng.T("Сертификат: {Сертификат}"), false, false, 85, 0), Line(Lng.T("Владелец: {Владелец}"), false, false, 85, 0),
                        Line("{Организация}", false, false, 85, 0), Line(Lng.T("Действителен: с {С} по {По}"), false, false, 85, 0),
                        Line("{Доверенность}", false, false, 80, 0)),
                    Make(Lng.T("С плашкой"), 72, 27,
                        Line(Lng.T("ДОКУМЕНТ ПОДПИСАН ЭЛЕКТРОННОЙ ПОДПИСЬЮ"), true, true, 100, 1),
                        Line(Lng.T("Сертификат: {Сертификат}"), false, false, 90, 0), Line(Lng.T("Кому выдан: {Владелец}"), false, false, 90, 0),
                        Line(Lng.T("Действителен: с {С} до {По}"), false, false, 90, 0), Line("{Доверенность}", false, false, 80, 0))
                };
            });
        /// <summary>
        /// Office layouts use only date, number and person or organisation fields; its factory
        /// builds three layouts.
        /// </summary>
        public static readonly StampLib Office = new StampLib("Штампы", "Штампы.txt", "МакетШтампа",
            new[] { "{Дата}", "{Номер}", "{Владелец}", "{Должность}", "{Организация}" },
            delegate
            {
                return new List<StampLayout> {
                    Make(Lng.T("Копия верна"), 60, 24,
                        Line(Lng.T("Копия верна"), true, false, 120, 0), Line("{Должность}", false, false, 90, 0),
                        Line("{Владелец}", false, false, 90, 0), Line("{Дата}", false, false, 90, 0)),
                    Make(Lng.T("Подлинник"), 50, 18,
                        Line(Lng.T("Подлинник"), true, false, 140, 1), Line("{Организация}", false, false, 90, 1), Line("{Дата}", false, false, 90, 1)),
                    Make(Lng.T("Получено"), 60, 24,
                        Line(Lng.T("Получено"), true, true, 110, 1), Line("{Организация}", false, false, 90, 1),
                        Line(Lng.T("Вх. № {Номер}"), false, false, 100, 0), Line(Lng.T("Дата: {Дата}"), false, false, 100, 0))
                };
            });

        /// <summary>
        /// title is translated on each read of Title; file is a name inside App.DataDir; key is the
        /// config entry that stores the chosen layout's name.
        /// </summary>
        private readonly string title, file, key;
        /// <summary>
        /// Called on every Builtin() call, so each call yields fresh objects.
        /// </summary>
        private readonly Func<List<StampLayout>> builtin;
        /// <summary>Поля, которые можно вставить в строку макета.</summary>
        public readonly string[] Fields;
        /// <summary>Empty until the first Load; Current loads on first use.</summary>
        public List<StampLayout> All = new List<StampLayout>();

        /// <summary>
        /// Private, so Ep and Office are the only instances.
        /// </summary>
        private StampLib(string title, string file, string key, string[] fields, Func<List<StampLayout>> builtin)
        {
            this.title = title; this.file = file; this.key = key; Fields = fields; this.builtin = builtin;
        }

        public string Title { get { return Lng.T(title); } }
        private string FilePath { get { return Path.Combine(App.DataDir, file); } }

        /// <summary>New copies on every call, so a caller may change them freely.</summary>
        public List<StampLayout> Builtin() { return builtin(); }

        private static StampLine Line(string text, bool bold, bool band, int size, int align)
        {
            return new StampLine { Text = text, Bold = bold, Band = band, Size = size, Align = align };
        }
        private static StampLayout Make(string name, float wMm, float hMm, params StampLine[] lines)
        {
            return new StampLayout { Name = name, WidthMm = wMm, HeightMm = hMm, Lines = new List<StampLine>(lines) };
        }

        /// <summary>The layout chosen last (by name), else the first one.</summary>
        public StampLayout Current
        {
            get
            {
                // Load always leaves All non-empty, because both factories return layouts, so
                // All[0] below has an element to return.
                if (All.Count == 0) Load();
                string n = Cfg.Get(key, "");
                // Names compare exactly and case-sensitively; with duplicate names the first one
                // wins.
                foreach (StampLayout l in All) if (l.Name == n) return l;
                return All[0];
            }
            // Only the name is stored, so the choice survives a reload; a null value throws at
            // value.Name.
            set { Cfg.Set(key, value.Name); }
        }

        /// <summary>
        /// Reads the layouts: a block per layout, "[Название]" then key=value lines; each
        /// "Строка=" is size|align|bold|band|text. An unreadable value keeps its default.
        /// </summary>
        public void Load()
        {
            // Layouts gather in a local list. If reading fails partway, the catch keeps what was
            // read so far, and an empty result falls back to the built-ins.
            List<StampLayout> list = new List<StampLayout>();
            try
            {
                if (File.Exists(FilePath))
                {
                    StampLayout cur = null;
                    foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        string s = raw.Trim();
                        // Skips blank lines and ";" comment lines, such as the header Save writes.
                        if (s.Length == 0 || s.StartsWith(";")) continue;
                        if (s.StartsWith("[") && s.EndsWith("]"))
                        {
                            // A new block starts from StampLayout's defaults; the keys that follow
                            // only override them.
                            cur = new StampLayout { Name = s.Substring(1, s.Length - 2).Trim() };
                            list.Add(cur); continue;
                        }
                        int i = s.IndexOf('=');
                        // Lines before the first header, or lines without "=", are ignored.
                        if (cur == null || i < 0) continue;
                        // Splits at the first "=", so a value may itself contain "=".
                        string k = s.Substring(0, i).Trim(), v = s.Substring(i + 1).Trim();
                        switch (k)
                        {
                            case "Шрифт": cur.Font = v; break;
                            case "Ширина": Num(v, ref cur.WidthMm); break;
                            case "Высота": Num(v, ref cur.HeightMm); break;
                            case "Скругление": Num(v, ref cur.RadiusMm); break;
                            case "Рамка": Num(v, ref cur.BorderMm); break;
                            case "ЦветРамки": Col(v, ref cur.Border); break;
                            case "ЦветПлашки": Col(v, ref cur.Band); break;
                            case "ЦветТекста": Col(v, ref cur.Text); break;
                            case "ЦветТекстаПлашки": Col(v, ref cur.BandText); break;
                            // Only "1" turns transparency on; any other value means opaque.
                            case "Прозрачный": cur.Transparent = v == "1"; break;
                            case "Логотип": cur.Logo = v; break;
                            case "Строка":
                                // The split is limited to five parts, so the text may contain "|":
                                // "100|1|1|0|A|B" gives the text "A|B".
                                string[] p = v.Split(new[] { '|' }, 5);
                                // A line with fewer than five parts is dropped entirely.
                                if (p.Length < 5) break;
                                StampLine ln = new StampLine { Bold = p[2] == "1", Band = p[3] == "1", Text = p[4] };
                                int n;
                                // A non-numeric size or alignment keeps the StampLine default.
                                if (int.TryParse(p[0], out n)) ln.Size = n;
                                if (int.TryParse(p[1], out n)) ln.Align = n;
                                cur.Lines.Add(ln);
                                break;
                        }
                    }
                }
            }
            catch { }
            All = list.Count > 0 ? list : Builtin();
        }

        private static void Num(string v, ref float f)
        {
            float x;
            // Invariant culture means "72.5" is read with a dot in any locale, matching what Save
            // writes.
            if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) f = x;
        }
        private static void Col(string v, ref Color c)
        {
            int x;
            // Hex ARGB as Save writes it: "FF0000FF" is opaque blue. A six-digit value such as
            // "0000FF" has alpha 0 and draws nothing.
            if (int.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out x)) c = Color.FromArgb(x);
        }

        /// <summary>Writes All in the format Load reads. Write errors are ignored, as for the other data files.</summary>
        public void Save()
        {
            // The header starts with ";" so Load skips it; lines end in CRLF.
            StringBuilder sb = new StringBuilder("; " + Title + " — " + App.Name + "\r\n\r\n");
            foreach (StampLayout l in All)
            {
                sb.Append('[').Append(l.Name).Append("]\r\n");
                sb.Append("Шрифт=").Append(l.Font).Append("\r\n");
                // Invariant culture keeps the dot decimal separator that Num expects.
                sb.Append("Ширина=").Append(l.WidthMm.ToString(CultureInfo.InvariantCulture)).Append("\r\nВысота=").Append(l.HeightMm.ToString(CultureInfo.InvariantCulture))
                  .Append("\r\nСкругление=").Append(l.RadiusMm.ToString(CultureInfo.InvariantCulture)).Append("\r\nРамка=").Append(l.BorderMm.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                // X8 writes all eight ARGB hex digits, alpha included, which Col reads back
                // through Color.FromArgb.
                sb.Append("ЦветРамки=").Append(l.Border.ToArgb().ToString("X8")).Append("\r\nЦветПлашки=").Append(l.Band.ToArgb().ToString("X8"))
                  .Append("\r\nЦветТекста=").Append(l.Text.ToArgb().ToString("X8")).Append("\r\nЦветТекстаПлашки=").Append(l.BandText.ToArgb().ToString("X8")).Append("\r\n");
                // The logo is stored as a file name only and is resolved against LogoDir when
                // drawn.
                sb.Append("Прозрачный=").Append(l.Transparent ? 1 : 0).Append("\r\nЛоготип=").Append(l.Logo).Append("\r\n");
                // Line breaks in a line's text would start a new key, so they become spaces.
                foreach (StampLine ln in l.Lines)
                    sb.Append("Строка=").Append(ln.Size).Append('|').Append(ln.Align).Append('|').Append(ln.Bold ? 1 : 0).Append('|').Append(ln.Band ? 1 : 0)
                      .Append('|').Append(ln.Text.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                // A blank line separates blocks for readability; Load ignores it.
                sb.Append("\r\n");
            }
            // UTF-8 with a byte order mark, which ReadAllLines with UTF-8 reads back.
            try { File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(true)); }
            catch { }
        }
    }

    /// <summary>Макеты штампа электронной подписи (StampLib.Ep), папка логотипов и рисование штампа.</summary>
    internal static class StampLayouts
    {
        /// <summary>
        /// These members forward to StampLib.Ep, so the signature stamp and the Ep library share
        /// one list and one current choice.
        /// </summary>
        public static List<StampLayout> All { get { return StampLib.Ep.All; } }
        public static StampLayout Current { get { return StampLib.Ep.Current; } set { StampLib.Ep.Current = value; } }
        public static void Load() { StampLib.Ep.Load(); }

        public static string LogoDir
        {
            // The folder is created on every read of the property; a creation error is ignored and
            // the path is returned anyway.
            get { string d = Path.Combine(App.DataDir, "Логотипы"); try { Directory.CreateDirectory(d); } catch { } return d; }
        }

        /// <summary>
        /// Draws the layout filled from d into a w×h picture (32 bpp; with a transparent layout the
        /// background has alpha 0). Millimetres scale by the smaller of w/WidthMm and h/HeightMm.
        /// The lines share the height inside the frame in proportion to their Size; a line with
        /// fields that all came out empty is left out, so a missing value leaves no blank line.
        /// Text too wide for its line is drawn smaller rather than cut.
        /// </summary>
        public static Bitmap Render(StampLayout L, StampData d, int w, int h)
        {
            // The caller owns the bitmap and must dispose it.
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            // k is pixels per millimetre, and Max(1f, …) avoids division by zero for zero sizes.
            // At 720×300 px for 72×27 mm, k = min(10, 11.1) = 10, so the stamp keeps its
            // proportions.
            float k = Math.Min(w / Math.Max(1f, L.WidthMm), h / Math.Max(1f, L.HeightMm));
            // The text area is inset by the border plus one millimetre: with BorderMm 0.5 and k
            // 10, bw is 5 and pad is 15.
            float bw = L.BorderMm * k, pad = bw + k;
            // The frame rectangle is inset by half the border width because the pen is centred on
            // the path; this keeps the whole stroke inside the bitmap. The corner radius is
            // converted to whole pixels.
            using (Graphics g = Graphics.FromImage(bmp))
            using (GraphicsPath frame = Win11.Round(Rectangle.Round(new RectangleF(bw / 2, bw / 2, w - bw, h - bw)), (int)Math.Round(L.RadiusMm * k)))
            {
                g.Clear(L.Transparent ? Color.Transparent : Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Clipping to the frame keeps the logo and bands inside the rounded corners.
                g.SetClip(frame);
                RectangleF area = new RectangleF(pad, pad, w - 2 * pad, h - 2 * pad);
                // With no logo, bands start at x = 0 and cover the full width.
                float bandX = 0;
                // A missing logo file is skipped without an error.
                string logo = string.IsNullOrEmpty(L.Logo) ? null : Path.Combine(LogoDir, L.Logo);
                if (logo != null && File.Exists(logo))
                    using (Image img = Image.FromFile(logo))
                    {
                        // The logo takes the full inner height at its own proportions; the text moves right of it.
                        float lw = area.Height * img.Width / Math.Max(1, img.Height);
                        g.DrawImage(img, area.X, area.Y, lw, area.Height);
                        // The text area shifts right by the logo width plus a 1 mm gap. An inner
                        // height of 240 px and a 200×100 logo give lw = 480.
                        area = new RectangleF(area.X + lw + k, area.Y, area.Width - lw - k, area.Height);
                        // Bands then start half the gap to the left of the text, next to the logo.
                        bandX = area.X - k / 2;
                    }
                List<KeyValuePair<StampLine, string>> lines = new List<KeyValuePair<StampLine, string>>();
                float units = 0;
                foreach (StampLine ln in L.Lines)
                {
                    string t = d.Fill(ln.Text);
                    // A line is dropped only when the filled text is blank and the template had a
                    // brace. A line of plain text is always kept.
                    if (t.Trim().Length == 0 && ln.Text.Contains("{")) continue;
                    lines.Add(new KeyValuePair<StampLine, string>(ln, t));
                    // Example: the first Ep layout sums to 640, giving 6.4 units; with no power of
                    // attorney its last line is dropped and the total becomes 5.6.
                    units += ln.Size / 100f;
                }
                // Max(1f, …) avoids division by zero when there are no lines. If the sizes sum
                // below 100, the lines do not fill the full height. Example: a 240 px area and 6.4
                // units give a unit of 37.5 px, so a size-110 line is 41.25 px tall.
                float unit = area.Height / Math.Max(1f, units), y = area.Y;
                foreach (KeyValuePair<StampLine, string> p in lines)
                {
                    StampLine ln = p.Key;
                    float lh = unit * ln.Size / 100f;
                    // The band runs to the bitmap's right edge; the clip trims it to the frame.
                    if (ln.Band) using (SolidBrush b = new SolidBrush(L.Band)) g.FillRectangle(b, bandX, y, w - bandX, lh);
                    FontStyle st = ln.Bold ? FontStyle.Bold : FontStyle.Regular;
                    // The font is 62% of the line height in pixels: a 41.25 px line gets about
                    // 25.6 px.
                    Font f = new Font(L.Font, Math.Max(1f, lh * 0.62f), st, GraphicsUnit.Pixel);
                    float tw = g.MeasureString(p.Value, f).Width;
                    // The font shrinks in proportion to the overflow: text 600 px wide in a 500 px
                    // area takes the font from 25.6 to about 21.3 px.
                    if (tw > area.Width && area.Width > 0) { float size = Math.Max(1f, f.Size * area.Width / tw); f.Dispose(); f = new Font(L.Font, size, st, GraphicsUnit.Pixel); }
                    using (f)
                    using (SolidBrush b = new SolidBrush(ln.Band ? L.BandText : L.Text))
                    using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap,
                        Alignment = ln.Align == 1 ? StringAlignment.Center : ln.Align == 2 ? StringAlignment.Far : StringAlignment.Near })
                        g.DrawString(p.Value, f, b, new RectangleF(area.X, y, area.Width, lh), sf);
                    y += lh;
                }
                // Without resetting the clip, the outer half of the frame stroke would be cut off
                // by the frame's own path.
                g.ResetClip();
                // The frame goes on last, over the edges of the bands.
                if (bw > 0) using (Pen pen = new Pen(L.Border, bw)) g.DrawPath(pen, frame);
            }
            return bmp;
        }
    }
}
