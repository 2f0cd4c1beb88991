/*
 * Finds a substitute font for characters that a PDF's own font lacks. A PDF font name is
 * normalized, then looked up among installed Windows fonts, then among fonts shipped in a folder
 * next to the executable, then among metric twins; Similar gives a serif, sans or mono suggestion
 * instead. Installed and shipped faces are scanned once and cached under one shared lock. Each
 * font file's cmap is parsed once into a set of code points, so Has and For can pick, per
 * character, the first face in a fallback chain that covers it. MissingGlyphForm lets the user
 * choose the source for missing characters, and FieldSpec is an unrelated record describing a form
 * field.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace PdfEditor
{
    // Выбор шрифта для букв, которых в шрифте документа нет: подходящий системный, комплектный или файл самого пользователя.
    internal static class FontPick
    {
        /// <summary>
        /// Null until the first Sys() call, then filled once and never refreshed, so fonts
        /// installed later are not seen.
        /// </summary>
        private static List<FontFace> sys;  // шрифты Windows
        /// <summary>
        /// Filled lazily by Pack(); an absent folder gives an empty list, which is cached too.
        /// </summary>
        private static List<FontFace> pack; // шрифты, лежащие рядом с программой

        // Имя шрифта из PDF приводится к общему виду: из «ABCDEF+Arial,Bold» получается «arial».
        public static string Norm(string name)
        {
            // Null becomes an empty string, so the result is an empty key, which Quiet treats as
            // "not found".
            var n = (name ?? "").Trim();
            // The subset prefix is six characters plus '+', so requiring a length above 7
            // guarantees some name remains after it.
            if (n.Length > 7 && n[6] == '+') n = n.Substring(7);              // приставка ABCDEF+ встроенного шрифта
            // Requiring c > 0 means a name starting with a dash or comma is not cut down to
            // nothing.
            int c = n.IndexOfAny(new[] { ',', '-' });
            if (c > 0) n = n.Substring(0, c);                                 // хвосты «-Bold» и «,Bold»
            // Spaces and punctuation are dropped, so "Times New Roman" and "TimesNewRoman"
            // normalize alike.
            n = new string(n.Where(char.IsLetterOrDigit).ToArray());
            // PSMT is tested before MT so "TimesNewRomanPSMT" loses the whole PSMT rather than
            // leaving "PS". Only one suffix is removed, the test is case-sensitive, and the length
            // guard keeps at least three characters of base name.
            foreach (var suf in new[] { "PSMT", "MT", "PS" })
                if (n.Length > suf.Length + 2 && n.EndsWith(suf)) { n = n.Substring(0, n.Length - suf.Length); break; }
            // Compound styles come first so "BoldItalic" is removed whole rather than as "Italic"
            // alone; this test ignores case and strips at most one suffix.
            foreach (var suf in new[] { "BoldItalic", "BoldOblique", "Italic", "Oblique", "Bold", "Regular", "Roman" })
            {
                if (n.Length > suf.Length + 2 && n.EndsWith(suf, StringComparison.OrdinalIgnoreCase))
                {
                    // Trace: "TimesNewRomanPSMT" becomes "TimesNewRoman", keeps "Roman" here, and
                    // returns "timesnewroman", a Twins entry.
                    if (suf == "Roman" && n.StartsWith("Times", StringComparison.OrdinalIgnoreCase)) break; // «Times Roman» — целое имя
                    n = n.Substring(0, n.Length - suf.Length);
                    break;
                }
            }
            // Lower case matches the lower-case names in Twins and the candidate lists.
            return n.ToLowerInvariant();
        }

        // Деление шрифтов на роды: у метрически одинаковых есть своя версия для каждой ОС.
        private static readonly string[][] Twins =
        {
            new[] { "arial", "liberationsans", "arimo", "helvetica", "nimbussans", "nimbussansl", "arialnova" },
            new[] { "timesnewroman", "liberationserif", "tinos", "times", "timesroman", "nimbusroman", "ptastraserif" },
            new[] { "couriernew", "liberationmono", "cousine", "courier", "nimbusmono", "nimbusmonops" },
        };
        // Общая блокировка для кэшей шрифтов.
        private static readonly object lk = new object();
        /// <summary>
        /// Keyed by font file path; a null value records a file whose cmap could not be read, so it
        /// is not parsed again.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> cmaps = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// key is the normalized name and raw the original. Twin membership decides first, then
        /// substrings of raw. For example, "Georgia-Bold" gives serif, "Consolas" gives mono, and
        /// anything unmatched gives sans.
        /// </summary>
        private static string Kind(string key, string raw)
        {
            var r = (raw ?? "").ToLowerInvariant();
            foreach (var tw in Twins) if (tw.Contains(key)) return tw == Twins[0] ? "sans" : (tw == Twins[1] ? "serif" : "mono");
            if (r.Contains("mono") || r.Contains("courier") || r.Contains("consolas")) return "mono";
            if (r.Contains("times") || r.Contains("roman") || (r.Contains("serif") && !r.Contains("sans")) ||
                r.Contains("georgia") || r.Contains("cambria") || r.Contains("garamond") || r.Contains("book"))
                return "serif";
            return "sans";
        }

        // Где программа берёт шрифты сама (комплект рядом с exe).
        public static string PackDir { get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Шрифты"); } }

        /// <summary>
        /// The first caller scans the folders while holding the lock, so concurrent callers wait
        /// and then share the same list.
        /// </summary>
        private static List<FontFace> Sys()
        {
            lock (lk) { if (sys != null) return sys; return sys = ReadFaces(); }
        }
        // Комплект читается один раз и дальше берётся из кэша.
        private static List<FontFace> Pack()
        {
            lock (lk) { if (pack != null) return pack; return pack = PackReal(); }
        }
        /// <summary>
        /// Family and style come from the file name, not from the font's name table as ReadFace
        /// does.
        /// </summary>
        private static List<FontFace> PackReal()
        {
            var list = new List<FontFace>();
            if (Directory.Exists(PackDir))
                foreach (var file in Directory.GetFiles(PackDir))
                {
                    var n = Path.GetFileName(file);
                    if (!n.EndsWith(".ttf.gz", StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) continue;
                    // имя семейства и гарнитура: Roboto.ttf, Roboto-BoldItalic.ttf
                    n = n.Substring(0, n.IndexOf(".ttf", StringComparison.OrdinalIgnoreCase));
                    int dash = n.IndexOf('-');
                    // Only the first dash splits, so any later dashes stay in the style suffix.
                    string fam = dash > 0 ? n.Substring(0, dash) : n, suf = dash > 0 ? n.Substring(dash + 1).ToLowerInvariant() : "";
                    // показываемое имя — с пробелами между словами
                    list.Add(new FontFace { Path = file, Family = fam, Shown = Spaced(fam),
                        Bold = suf.Contains("bold"), Italic = suf.Contains("italic") || suf.Contains("oblique"), Packed = true });
                }
            return list;
        }
        // Список видит человек: «PTSansNarrow» — «PT Sans Narrow».
        private static string Spaced(string fam)
        {
            var sb = new System.Text.StringBuilder();
            for (int k = 0; k < fam.Length; k++)
            {
                if (k > 0 && char.IsUpper(fam[k]) && char.IsLower(fam[k - 1])) sb.Append(' ');
                sb.Append(fam[k]);
            }
            return sb.ToString().Replace("P T ", "PT ").Replace("PTSans", "PT Sans").Replace("PTSerif", "PT Serif").Replace("PTMono", "PT Mono");
        }
        private static List<FontFace> ReadFaces()
        {
            var found = new List<FontFace>();
            var dirs = new List<string>();
            // Each folder lookup is wrapped so a failure only skips that folder; the Distinct
            // below avoids scanning one folder twice.
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts)); } catch { }
            // Шрифты одного пользователя (установленные не для всех).
            try { dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Fonts")); } catch { }
            foreach (var d in dirs.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct())
                foreach (var file in SafeFiles(d))
                {
                    // Unreadable and non-TrueType files give null and are skipped, so .otf files
                    // are kept only when their version tag passes ReadFace.
                    var f = ReadFace(file);
                    if (f != null) found.Add(f);
                }
            return found;
        }
        /// <summary>
        /// A directory that cannot be listed yields nothing instead of throwing; the extension
        /// check ignores case.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string d)
        {
            string[] all;
            try { all = Directory.GetFiles(d); } catch { yield break; }
            foreach (var p in all)
            {
                var e = Path.GetExtension(p).ToLowerInvariant();
                if (e == ".ttf" || e == ".otf") yield return p;
            }
        }

        // Лучшее начертание в семействе: совпадение жирности важнее наклона.
        private static FontFace Best(IEnumerable<FontFace> l, string key, bool bold, bool italic)
        {
            FontFace best = null; int top = -1;
            foreach (var f in l)
            {
                if (f.Key != key) continue;
                int sc = (f.Bold == bold ? 2 : 0) + (f.Italic == italic ? 1 : 0);
                // The strict comparison keeps the earliest face on a tie; the result is null when
                // no face has the key.
                if (sc > top) { top = sc; best = f; }
            }
            return best;
        }

        // Откуда взят шрифт: установлен в системе, из комплекта, метрический близнец — или не найден.
        public enum How { Installed, Pack, Twin, None }

        /// <summary>
        /// Search order: installed, then shipped, then twins of the key. The out parameter how
        /// reports which step succeeded, or None with a null result.
        /// </summary>
        public static FontFace Quiet(string pdfFont, bool bold, bool italic, out How how)
        {
            string key = Norm(pdfFont);
            how = How.None;
            if (key.Length == 0) return null;
            FontFace f = null;
            // A failure while scanning system fonts counts as no installed match.
            try { f = Best(Sys(), key, bold, italic); } catch { f = null; }
            if (f != null) { how = How.Installed; return f; }
            f = Best(Pack(), key, bold, italic);
            if (f != null) { how = How.Pack; return f; }
            // Runs only when the key belongs to a Twins row; each other name in that row is tried
            // in order, system fonts before shipped ones.
            foreach (var tw in Twins)
                if (tw.Contains(key))
                    foreach (var alt in tw) if (alt != key)
                        {
                            try { f = Best(Sys(), alt, bold, italic) ?? Best(Pack(), alt, bold, italic); } catch { f = null; }
                            if (f != null) { how = How.Twin; return f; }
                        }
            return null;
        }

        // Шрифт по роду (антиква/гротеск/моно) — для предложения в окне выбора.
        public static FontFace Similar(string pdfFont, bool bold, bool italic)
        {
            // The candidate list is chosen by Kind, and the first candidate found in system or
            // shipped fonts is returned, or null when none exists.
            string kind = Kind(Norm(pdfFont), pdfFont);
            string[] cand = kind == "serif" ? new[] { "timesnewroman", "liberationserif", "ptserif", "dejavuserif" }
                          : kind == "mono" ? new[] { "couriernew", "liberationmono", "ptmono", "dejavusansmono" }
                                           : new[] { "arial", "liberationsans", "ptsans", "dejavusans", "segoeui", "tahoma" };
            foreach (var c in cand)
            {
                FontFace f = null;
                try { f = Best(Sys(), c, bold, italic) ?? Best(Pack(), c, bold, italic); } catch { }
                if (f != null) return f;
            }
            return null;
        }

        // Шрифт, выбранный в обозревателе: только файл TrueType.
        public static FontFace FromFile(string path)
        {
            // Any parse failure becomes an exception carrying a localized message, which
            // MissingGlyphForm shows to the user.
            var f = ReadFace(path);
            if (f == null) throw new Exception(Lng.T("это не файл шрифта TrueType (.ttf)"));
            return f;
        }

        // Байты файла шрифта; комплектные могут быть сжаты gzip.
        public static byte[] Load(FontFace f)
        {
            // Gzipped shipped fonts are decompressed entirely into memory; other files are read
            // whole.
            if (f.Path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                using (var fs = File.OpenRead(f.Path))
                using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
                using (var ms = new MemoryStream()) { gz.CopyTo(ms); return ms.ToArray(); }
            return File.ReadAllBytes(f.Path);
        }

        private static FontFace ReadFace(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(fs))
                {
                    uint tag = BE32(br);
                    // Only the two TrueType version tags pass; any other tag returns null.
                    if (tag != 0x00010000 && tag != 0x74727565) return null;          // только TrueType-шрифты
                    int n = BE16(br);
                    // Skips the three 16-bit search fields of the table directory header.
                    br.ReadBytes(6);
                    long tableOffset = -1;
                    for (int i = 0; i < n; i++)
                    {
                        // Each 16-byte table record holds tag, checksum, offset and length; only
                        // the offset of the name table is kept, and a later match overwrites an
                        // earlier one.
                        uint t = BE32(br); BE32(br); uint o = BE32(br); BE32(br);
                        if (t == 0x6E616D65) { tableOffset = o; }                     // 'name'
                    }
                    if (tableOffset < 0) return null;
                    fs.Seek(tableOffset, SeekOrigin.Begin);
                    BE16(br);                                                          // формат
                    // A string is located at tableOffset + strOff + the record's own offset.
                    int nRec = BE16(br), strOff = BE16(br);
                    var str = new Dictionary<int, string>();                           // 1/16 = семейство, 2/17 = гарнитура
                    var score = new Dictionary<int, int>();
                    var recs = new List<int[]>();
                    // All records are read before any string, because reading a string seeks away
                    // from the record list.
                    for (int i = 0; i < nRec; i++) recs.Add(new[] { BE16(br), BE16(br), BE16(br), BE16(br), BE16(br), BE16(br) });
                    foreach (var rc in recs)
                    {
                        int platform = rc[0], encoding = rc[2], nameId = rc[3], len = rc[4], off = rc[5];
                        if (nameId != 1 && nameId != 2 && nameId != 16 && nameId != 17) continue;  // семейство и гарнитура
                        // Windows records whose third field is 1033 score 3, other Windows records
                        // 2, and platform 1 with third field 0 scores 1; anything else is ignored.
                        int s = platform == 3 && encoding == 1033 ? 3 : (platform == 3 ? 2 : (platform == 1 && encoding == 0 ? 1 : 0));
                        if (s == 0) continue;
                        // A higher-scoring record replaces the stored string; an equal score keeps
                        // the first one read.
                        if (!score.ContainsKey(nameId) || score[nameId] < s)
                        {
                            fs.Seek(tableOffset + strOff + off, SeekOrigin.Begin);
                            byte[] raw = br.ReadBytes(len);
                            // Windows strings are decoded as UTF-16 big-endian, platform 1 strings
                            // as ASCII.
                            str[nameId] = platform == 3 ? System.Text.Encoding.BigEndianUnicode.GetString(raw) : System.Text.Encoding.ASCII.GetString(raw);
                            score[nameId] = s;
                        }
                    }
                    // Name ID 16 is preferred over 1; with neither present the face is rejected.
                    string famName; if (!str.TryGetValue(16, out famName)) if (!str.TryGetValue(1, out famName)) return null;
                    string sub; if (!str.TryGetValue(17, out sub)) if (!str.TryGetValue(2, out sub)) sub = "";
                    string low = sub.ToLowerInvariant();
                    // For example, subfamily "Black Italic" gives both bold and italic.
                    bool bold = low.Contains("bold") || low.Contains("black") || low.Contains("heavy");
                    bool italic = low.Contains("italic") || low.Contains("oblique");
                    // Shown keeps the family name unchanged, and Packed stays false for these
                    // faces.
                    return new FontFace { Path = path, Family = famName, Shown = famName, Bold = bold, Italic = italic };
                }
            }
            catch { return null; }
        }
        // поля TrueType — старший порядок байтов; файл может быть битым, разбирать нужно, не вылетая
        private static int BE16(BinaryReader b) { var x = b.ReadBytes(2); return x.Length < 2 ? 0 : (x[0] << 8) | x[1]; }
        private static uint BE32(BinaryReader b) { var x = b.ReadBytes(4); return x.Length < 4 ? 0 : (uint)((x[0] << 24) | (x[1] << 16) | (x[2] << 8) | x[3]); }

        // ============================================================
        //  Есть ли в шрифте буква с таким кодом — по таблице 'cmap' (формат 4 или формат 12 — полный юникод).
        //  Таблица разбирается один раз на файл и держится в кэше.
        // ============================================================
        public static bool Has(FontFace f, int cp)
        {
            // The lock is held across Load and parsing, so the first query for a file blocks all
            // other font queries until it finishes.
            HashSet<int> map;
            lock (lk)
            {
                if (!cmaps.TryGetValue(f.Path, out map))
                {
                    // Any failure, including an out-of-range read inside Cmap, is cached as null.
                    try { map = Cmap(Load(f)); } catch { map = null; }
                    cmaps[f.Path] = map;
                }
            }
            // A null map answers true, so a face whose cmap cannot be read is treated as having
            // every character.
            return map == null || map.Contains(cp);
        }
        private static HashSet<int> Cmap(byte[] d)
        {
            // Reading past the end of d throws, and Has catches that.
            Func<int, int> u16 = o => (d[o] << 8) | d[o + 1];
            Func<int, long> u32 = o => ((long)d[o] << 24) | ((long)d[o + 1] << 16) | ((long)d[o + 2] << 8) | d[o + 3];
            int n = u16(4), tab = -1;
            // Table records start at byte 12 and take 16 bytes each, with the tag at +0 and the
            // offset at +8.
            for (int i = 0; i < n; i++) { int r = 12 + i * 16; if (u32(r) == 0x636D6170) tab = (int)u32(r + 8); }  // 'cmap'
            if (tab < 0) return null;
            int nsub = u16(tab + 2), best = -1, bestScore = 0;
            for (int s = 0; s < nsub; s++)
            {
                // Each encoding record is 8 bytes: platform, encoding and an offset relative to
                // the cmap start; the subtable format is its first 16-bit field.
                int r = tab + 4 + s * 8, pid = u16(r), eid = u16(r + 2), off = tab + (int)u32(r + 4), fmt = u16(off);
                // юникодная таблица формата 12 лучше формата 4
                int score = fmt == 12 && ((pid == 3 && eid == 10) || pid == 0) ? 3
                          : fmt == 4 && ((pid == 3 && eid == 1) || pid == 0) ? 2
                          : 0;
                // The first subtable with the highest score wins; subtables scoring 0 are ignored,
                // so a font without a usable one gets null.
                if (score > bestScore) { bestScore = score; best = off; }
            }
            if (best < 0) return null;
            var set = new HashSet<int>();
            if (u16(best) == 12)
            {
                // The group count sits at +12, and 12-byte groups of start code, end code and
                // start glyph follow from +16.
                long groups = u32(best + 12);
                for (long i = 0; i < groups; i++)
                {
                    int r = best + 16 + (int)i * 12;
                    long start = u32(r), end = u32(r + 4);
                    // A group spanning more than 0x30000 codes is skipped instead of filling the
                    // set.
                    if (end - start > 0x30000) continue;                          // битая запись, не весь юникод
                    for (long c = start; c <= end; c++) set.Add((int)c);
                }
                return set;
            }
            // формат 4: парные диапазоны кодов с общим сдвигом или с таблицей символов
            int segX2 = u16(best + 6);
            int endArr = best + 14, startArr = endArr + segX2 + 2, deltaArr = startArr + segX2, rangeArr = deltaArr + segX2;
            for (int i = 0; i < segX2 / 2; i++)
            {
                int end = u16(endArr + i * 2), start = u16(startArr + i * 2);
                int delta = u16(deltaArr + i * 2), range = u16(rangeArr + i * 2);
                // Code 0xFFFF is excluded, so the final sentinel segment adds nothing.
                for (int code = start; code <= end && code != 0xFFFF; code++)
                {
                    int glyph;
                    // Worked delta: start 0x41 with delta 0xFFE3 gives (65 + 65507) & 0xFFFF = 36
                    // for code 0x41, so 'A' is added.
                    if (range == 0) glyph = (code + delta) & 0xFFFF;
                    else { int gi = rangeArr + i * 2 + range + (code - start) * 2; glyph = gi + 1 < d.Length ? u16(gi) : 0; if (glyph != 0) glyph = (glyph + delta) & 0xFFFF; }
                    // Glyph 0 is the missing-glyph glyph, so such codes are left out of the set.
                    if (glyph != 0) set.Add(code);
                }
            }
            return set;
        }
        // выбранный шрифт первым; дальше запасные того же рода
        public static List<FontFace> Chain(FontFace first, string pdfFont, bool bold, bool italic)
        {
            // The chosen face goes first without any check; fallbacks whose file path is already
            // in the chain are skipped.
            var ch = new List<FontFace> { first };
            string kind = Kind(Norm(pdfFont), pdfFont);
            string[] cand = kind == "serif" ? new[] { "timesnewroman", "liberationserif", "ptserif", "dejavuserif", "dejavusans" }
                          : kind == "mono" ? new[] { "couriernew", "liberationmono", "ptmono", "dejavusans" }
                                           : new[] { "arial", "liberationsans", "ptsans", "segoeui", "dejavusans" };
            foreach (var c in cand)
            {
                FontFace f = null; try { f = Best(Sys(), c, bold, italic) ?? Best(Pack(), c, bold, italic); } catch { }
                if (f != null && !ch.Any(x => x.Path == f.Path)) ch.Add(f);
            }
            return ch;
        }
        // Первый в цепи, у которого буква есть; если ни у кого нет — первый.
        public static FontFace For(List<FontFace> chain, int cp)
        {
            // The chain must be non-empty because chain[0] is the fallback result.
            foreach (var f in chain) if (Has(f, cp)) return f;
            return chain[0];
        }

        // Недостающие символы словами: «апостроф ’, буква ё».
        public static string CharNames(string miss)
        {
            var parts = new List<string>();
            // Checks run in order: named marks first, then digits, Cyrillic, Latin, other symbols
            // and finally the generic word. For example, "’ё" gives "апостроф ’, буква ё", each
            // passed through Lng.T.
            foreach (char c in miss)
            {
                string kind = c == '\'' || c == '‘' || c == '’' ? Lng.T("апостроф")
                            : c == '"' || c == '“' || c == '”' || c == '„' ? Lng.T("кавычка")
                            : c == '«' || c == '»' ? Lng.T("кавычка-ёлочка")
                            : c == '₽' ? Lng.T("знак рубля")
                            : c == '№' ? Lng.T("знак номера")
                            : c == '—' ? Lng.T("тире")
                            : c == '–' ? Lng.T("короткое тире")
                            : c == '-' ? Lng.T("дефис")
                            : c == '…' ? Lng.T("многоточие")
                            : c == '§' ? Lng.T("параграф")
                            : c == '%' ? Lng.T("процент")
                            : c == '°' ? Lng.T("градус")
                            : c == '×' ? Lng.T("знак умножения")
                            : char.IsDigit(c) ? Lng.T("цифра")
                            : (c >= 'А' && c <= 'я') || c == 'Ё' || c == 'ё' ? Lng.T("буква")
                            : (c >= 'A' && c <= 'z' && char.IsLetter(c)) ? Lng.T("латинская буква")
                            : char.IsPunctuation(c) || char.IsSymbol(c) ? Lng.T("знак")
                            : Lng.T("символ");
                parts.Add(kind + " " + c);
            }
            return string.Join(", ", parts);
        }
    }

    // Окно выбора при недостающих буквах: показать их и выбрать, откуда взять.
    internal class MissingGlyphForm : Form
    {
        /// <summary>
        /// Distinguish by DialogResult: OK with null means keep the document font, while Cancel
        /// means nothing was decided.
        /// </summary>
        public FontFace Chosen;  // null — оставить как было

        public MissingGlyphForm(string pdfFont, string miss, string names, FontFace similar)
        {
            Text = Lng.T("Нет букв в шрифте документа — ") + App.Name;
            Font = App.F(9.5f); BackColor = App.Bar; ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None; ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;

            // x is the left margin, so widths are W - 2x; y is the running top that each block
            // advances.
            int W = App.S(500); int x = App.S(20), y = App.S(16);
            var glyphs = new Label { Text = string.Join("  ", miss.Select(c => c.ToString())), Font = App.F(30f), ForeColor = App.Text, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(x, y, W - 2 * x, App.S(56)) };
            y += App.S(58);
            var items = new Label { Text = names, Font = App.F(10.5f, FontStyle.Bold), AutoSize = false, Bounds = new Rectangle(x, y, W - 2 * x, App.S(24)) };
            y += App.S(30);
            var says = new Label { Text = Lng.T("Шрифт документа «") + (pdfFont.Length > 0 ? pdfFont : Lng.T("без имени")) + Lng.T("» встроен в файл не целиком — в нём только буквы, которые в документе уже были. ")
                + Lng.T("Его нет ни среди шрифтов Windows, ни в комплекте программы.\n\nИз выбранного шрифта возьмутся только эти буквы — остальной текст строки останется шрифтом документа."),
                ForeColor = App.TextDim, AutoSize = false, Bounds = new Rectangle(x, y, W - 2 * x, App.S(96)) };
            y += App.S(104);
            Controls.AddRange(new Control[] { glyphs, items, says });

            // The lambda captures y, so each button is placed at the current y and then moves it
            // down, stacking buttons in call order.
            Func<string, Button> add = t =>
            {
                var b = new Button { Text = t, FlatStyle = FlatStyle.System, TextAlign = ContentAlignment.MiddleLeft,
                    Bounds = new Rectangle(x, y, W - 2 * x, App.S(34)) };
                y += App.S(40); Controls.Add(b); return b;
            };
            // This button exists only when a similar font was found, and it becomes the Enter
            // default.
            if (similar != null)
            {
                var b = add(Lng.T("Взять из шрифта «") + similar.Shown + Lng.T("» (похож)"));
                b.Click += (s, e) => { Chosen = similar; DialogResult = DialogResult.OK; };
                AcceptButton = b;
            }
            add(Lng.T("Указать файл шрифта…")).Click += (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = Lng.T("Шрифт TrueType (*.ttf)|*.ttf|Все файлы|*.*"), Title = Lng.T("Файл шрифта для недостающих букв") })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // On failure DialogResult stays unset, so the dialog remains open for another
                    // choice.
                    try { Chosen = FontPick.FromFile(dlg.FileName); DialogResult = DialogResult.OK; }
                    catch (Exception ex) { MessageBox.Show(this, Lng.T("Этот файл не подходит: ") + ex.Message, App.Name); }
                }
            };
            // Returns OK with a null Chosen, which the caller can tell apart from Cancel.
            add(Lng.T("Оставить шрифт документа (эти буквы могут не отображаться)")).Click += (s, e) => { Chosen = null; DialogResult = DialogResult.OK; };
            var cancel = add(Lng.T("Отмена"));
            // Pressing Esc or this button closes the dialog with Cancel.
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;

            // The height follows the final y, so it fits however many buttons were added.
            ClientSize = new Size(W, y + App.S(8));
        }
    }
    // ============================================================
    //  Поле формы: прямоугольник на странице с именем, видом и числом клеток.
    // ============================================================
    internal class FieldSpec
    {
        public const int Text = 0, Multi = 1, Comb = 2, Check = 3;
        /// <summary>
        /// Kind holds one of the constants above; Cells matters for Comb, where KindName shows it.
        /// </summary>
        public int Page, Kind, Cells;
        public double L, B, R, T;      // прямоугольник, пункты
        public string Name;
        /// <summary>
        /// For example, Kind Comb with Cells 5 gives the localized "клетки (" followed by "5)".
        /// </summary>
        public string KindName { get { return Kind == Check ? Lng.T("флажок") : (Kind == Comb ? Lng.T("клетки (") + Cells + ")" : (Kind == Multi ? Lng.T("несколько строк") : Lng.T("строка"))); } }
        /// <summary>
        /// Defaults to true for every new field.
        /// </summary>
        public bool On = true;
    }
}
