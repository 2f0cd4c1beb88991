using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfEditor {
    // Узел дерева закладок: заголовок, страница, раскрыт ли, вложенные узлы.
    class BmNode {
        public string Title = "";
        public int Page;
        public bool Open = true;
        public List<BmNode> Kids = new List<BmNode>();
        /// <summary>
        /// The child list is copied deeply, so editing the clone's tree leaves the original
        /// untouched. Title is shared, which is harmless because strings are immutable.
        /// </summary>
        public BmNode Clone() { BmNode c = (BmNode)MemberwiseClone(); c.Kids = new List<BmNode>(); foreach (BmNode k in Kids) c.Kids.Add(k.Clone()); return c; }
    }

    // Подозрительное слово распознавания: страница, рамка, само слово и причина.
    class Suspect {
        public int Page;
        public RectangleF Box;
        public string Word, Why;
    }

    // Встроенные шрифты с одинаковым именем, но разными потоками файла шрифта, получают
    // свои имена с новой меткой подмножества, чтобы просмотрщики их не путали.
    static class FontNameFix {
        /// <summary>
        /// This is reset to 0 on every call and set only when the file is actually rewritten.
        /// </summary>
        public static int LastRenamed;     // сколько шрифтов получили свои имена — для отчёта
        public static bool Disabled;

        static string N(object o) { PdfName n = o as PdfName; return n == null ? null : n.N; }
        public static byte[] Apply(byte[] data) { return Apply(data, false); }
        // all — новые имена получают все шрифты с меткой подмножества, даже когда поток у имени один.
        public static byte[] Apply(byte[] data, bool all) {
            LastRenamed = 0;
            if (Disabled) return data;
            try {
                System.Diagnostics.Stopwatch tm = System.Diagnostics.Stopwatch.StartNew();
                MiniPdf mp = new MiniPdf(data);
                if (mp.Trailer["Encrypt"] != null) return data;
                // D resolves an indirect reference to its object, and num gives the referenced
                // object number or -1 for a direct value.
                Func<object, object> D = delegate(object o) { PdfRef r = o as PdfRef; return r == null ? o : mp.Get(r.Num); };
                Func<object, int> num = delegate(object o) { PdfRef r = o as PdfRef; return r == null ? -1 : r.Num; };
                var byKey = new Dictionary<string, List<int[]>>();     // имя → объекты (объект, поток)
                var fonts = new Dictionary<int, PdfDict>();            // объект-шрифт → его словарь
                for (int n = 1; n < mp.Size; n++) {
                    if (tm.ElapsedMilliseconds > 2500) return data;    // большой файл: не тратим время
                    PdfDict f;
                    try { f = mp.Get(n) as PdfDict; } catch { continue; }
                    if (f == null || N(f["Type"]) != "Font") continue;
                    string sub = N(f["Subtype"]);
                    if (sub != "Type0" && sub != "TrueType" && sub != "Type1" && sub != "MMType1") continue;
                    // A Type0 font keeps BaseFont and FontDescriptor on its first descendant, so
                    // the key is read from there.
                    PdfDict df = f;                                    // у составного имя на потомке
                    if (sub == "Type0") {
                        PdfArr kids = D(f["DescendantFonts"]) as PdfArr;
                        if (kids == null || kids.Count == 0) continue;
                        df = D(kids[0]) as PdfDict;
                        if (df == null) continue;
                    }
                    string bf = N(df["BaseFont"]);
                    if (string.IsNullOrEmpty(bf)) continue;            // без имени — пропускаем
                    PdfDict desc = D(df["FontDescriptor"]) as PdfDict;
                    if (desc == null) continue;
                    // FontFile2 is tried first, then FontFile3, then FontFile. The first one found
                    // identifies the embedded stream.
                    int fl = num(desc["FontFile2"]);
                    if (fl < 0) fl = num(desc["FontFile3"]);
                    if (fl < 0) fl = num(desc["FontFile"]);
                    if (fl < 0) continue;                              // встроенного потока нет — менять нечего
                    // Fonts are grouped by subtype plus BaseFont, so a TrueType and a Type1 with
                    // the same name are never merged.
                    string key = sub + "|" + bf;
                    List<int[]> L;
                    if (!byKey.TryGetValue(key, out L)) byKey[key] = L = new List<int[]>();
                    L.Add(new[] { n, fl });
                    fonts[n] = f;
                }
                var put = new SortedDictionary<int, string>();
                int cnt = 0;
                foreach (List<int[]> L in byKey.Values) {
                    var flows = new HashSet<int>();
                    foreach (int[] e in L) flows.Add(e[1]);
                    if (flows.Count < 2 && !all) continue;   // один поток — менять нечего
                    // при all меняются все потоки, иначе первый поток сохраняет прежнее имя
                    int keep = all ? -1 : L[0][1];
                    var tag = new Dictionary<int, string>();    // поток → его метка
                    foreach (int[] e in L) {
                        if (e[1] == keep) continue;
                        cnt++;
                        PdfDict f = MiniPdf.Clone(fonts[e[0]]);
                        bool ty = N(f["Subtype"]) == "Type0";
                        PdfDict df = ty ? (PdfDict)D(((PdfArr)D(f["DescendantFonts"]))[0]) : f;
                        string bf = N(df["BaseFont"]);
                        int plus = bf.IndexOf('+');
                        if (all && plus < 0) continue;         // без метки подмножества при all не трогаем
                        string nk;
                        // Fonts sharing one stream get the same new tag, so identical fonts still
                        // match after renaming.
                        if (!tag.TryGetValue(e[1], out nk)) tag[e[1]] = nk = Tag(Seed + cnt);
                        // An existing subset prefix is replaced, e.g. "ABCDEF+Arial" becomes
                        // "CPxxxx+Arial". A name without one just gains the tag.
                        string nf = nk + "+" + (plus >= 0 ? bf.Substring(plus + 1) : bf);
                        f["BaseFont"] = new PdfName(nf);
                        if (ty) {
                            object oDescVal = f["DescendantFonts"];
                            PdfArr kids = (PdfArr)D(oDescVal);
                            PdfDict d2 = MiniPdf.Clone((PdfDict)D(kids[0]));
                            d2["BaseFont"] = new PdfName(nf);
                            int descRef = num(kids[0]);
                            // The descendant is rewritten where it lives: as its own object, as
                            // the array object, or inline in the cloned font.
                            if (descRef > 0) put[descRef] = MiniPdf.Ser(d2);
                            else {
                                PdfArr k = new PdfArr(); k.Add(d2);
                                for (int j = 1; j < kids.Count; j++) k.Add(kids[j]);
                                if (num(oDescVal) > 0) put[num(oDescVal)] = MiniPdf.Ser(k);
                                else f["DescendantFonts"] = k;
                            }
                        }
                        put[e[0]] = MiniPdf.Ser(f);
                    }
                }
                if (put.Count == 0) return data;
                LastRenamed = cnt;
                // Changed objects are appended as an incremental update in ascending object order,
                // and the original bytes are left as they are.
                return ContentStream.Append(mp, put, new Dictionary<int, byte[]>(), mp.Size);
            } catch { return data; }
        }
        // случайный старт, затем шаг 37 при каждом обращении
        static int seed = -1;
        /// <summary>
        /// Each access advances by 37, so successive tags differ even within one call.
        /// </summary>
        static int Seed { get { if (seed < 0) seed = new Random().Next(0, 351520); seed += 37; return seed; } }
        static string Tag(int n) {
            var s = new char[4];
            // This writes n as four base-26 letters, keeping only the low digits, e.g. 27 gives
            // "CPAABB".
            for (int i = 3; i >= 0; i--) { s[i] = (char)('A' + n % 26); n /= 26; }
            return "CP" + new string(s);
        }
    }

    // Начертание шрифта: путь к файлу, семейство, показываемое имя, жирность и курсив.
    class FontFace {
        public string Path, Family, Shown;
        public bool Bold, Italic;
        public bool Packed;
        public string Key { get { return FontPick.Norm(Family); } }
    }
}
