/*
 * Parses a PDF held in memory just far enough to look objects up by number. The constructor
 * follows startxref through the chain of classic tables and cross-reference streams to fill an
 * index. Get turns an object number into a parsed value, read either at a file offset or from
 * inside a compressed object stream, and caches it. Values are built from PdfName, PdfRef, PdfArr,
 * PdfDict and PdfRaw, where PdfRaw keeps numbers, keywords and strings as unparsed text. PageRef
 * walks the page tree to a page's reference, Ser writes values back as PDF syntax, and
 * PfSignatures wraps pdfium's signature count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // =========================================================================
    // ЭЛЕКТРОННАЯ ПОДПИСЬ (ЭП): число подписей документа берётся из pdfium.
    // =========================================================================
    internal static class PfSignatures
    {
        /// <summary>
        /// Bound from the native pdfium library; doc is a document handle obtained from that
        /// library.
        /// </summary>
        [DllImport("pdfium", EntryPoint = "FPDF_GetSignatureCount")] public static extern int FPDF_GetSignatureCount(IntPtr doc);

        /// <summary>
        /// n is clamped to [0, b.Length] and trailing zero bytes are dropped before decoding, so
        /// {65,66,0,0} with n = 10 is clamped to 4 and gives "AB".
        /// </summary>
        public static string Ascii(byte[] b, int n)
        {
            int i = Math.Max(0, Math.Min(b.Length, n)); while (i > 0 && b[i - 1] == 0) i--; return Encoding.ASCII.GetString(b, 0, i);
        }
    }

    /// <summary>
    /// MiniPDF — минимальный разбор PDF. Поддержано: xref-таблица, xref-поток
    /// (PDF 1.5) с /Prev-сшиванием и /XRefStm, косвенные объекты, объекты внутри
    /// ObjStm, FlateDecode с предсказателями PNG, обход дерева страниц.
    /// </summary>
    internal class PdfName { public string N; public PdfName(string n) { N = n; } public override string ToString() { return "/" + N; } }
    /// <summary>
    /// Get looks objects up by Num only, so Gen is carried along but not checked.
    /// </summary>
    internal class PdfRef { public int Num; public int Gen; public PdfRef(int n, int g) { Num = n; Gen = g; } public override string ToString() { return Num + " " + Gen + " R"; } }
    /// <summary>
    /// Holds every token that is not a name, array, dictionary or reference: numbers, booleans,
    /// keywords, and literal or hex strings together with their brackets.
    /// </summary>
    internal class PdfRaw { public string T; public PdfRaw(string t) { T = t; } public override string ToString() { return T; } }
    internal class PdfArr : List<object> { }
    /// <summary>
    /// Keeps keys in insertion order and may hold duplicates added with Add. The getter returns the
    /// first match, setting null removes the first match, and setting an existing key replaces it
    /// in place.
    /// </summary>
    internal class PdfDict : List<KeyValuePair<string, object>>
    {
        public object this[string k]
        {
            get { foreach (var kv in this) if (kv.Key == k) return kv.Value; return null; }
            set
            {
                for (int i = 0; i < Count; i++) if (this[i].Key == k)
                    { if (value == null) RemoveAt(i); else this[i] = new KeyValuePair<string, object>(k, value); return; }
                if (value != null) Add(new KeyValuePair<string, object>(k, value));
            }
        }
    }

    internal class MiniPdf
    {
        public readonly byte[] B;
        public PdfDict Trailer;
        public long StartXref;
        public bool XrefStream;
        public int Size;

        /// <summary>
        /// One index entry: Type 0 is free, Type 1 sits at byte offset Off with generation Gen, and
        /// Type 2 is the Idx-th object inside object stream number Stm.
        /// </summary>
        class X { public int Type; public long Off; public int Stm; public int Idx; public int Gen; }
        readonly Dictionary<int, X> xref = new Dictionary<int, X>();
        /// <summary>
        /// Holds every value returned by Get, keyed by object number; GetRaw and StreamOf read the
        /// file directly and bypass it.
        /// </summary>
        readonly Dictionary<int, object> cache = new Dictionary<int, object>();
        /// <summary>
        /// Numbers the current section's classic table marks as free; it is cleared per section, so
        /// only that section's XRefStm stream may override those entries.
        /// </summary>
        readonly HashSet<int> tableFree = new HashSet<int>();

        /// <summary>
        /// Sections are read newest first, and an entry already present is never replaced, so newer
        /// sections win. The seen set stops a cyclic Prev chain, and an offset of 0, a negative
        /// offset or one past the end ends the walk.
        /// </summary>
        public MiniPdf(byte[] b)
        {
            B = b;
            StartXref = FindStartXref();
            long off = StartXref;
            var seen = new HashSet<long>();
            while (off > 0 && off < B.Length && seen.Add(off))
            {
                int p = (int)off;
                tableFree.Clear();
                SkipWs(ref p);
                PdfDict d;
                if (Match(p, "xref")) d = ReadTable(p + 4);
                else { d = ReadXrefStream(p); if (Trailer == null) XrefStream = true; }
                if (Trailer == null) Trailer = d;
                var xs = d["XRefStm"] as PdfRaw; long xv;
                // A hybrid file's stream is read after its table, so table entries keep priority
                // except those in tableFree; any failure reading it is ignored.
                if (xs != null && long.TryParse(xs.T, out xv)) { try { ReadXrefStream((int)xv); } catch { } }
                var prev = d["Prev"] as PdfRaw; long o;
                off = prev != null && long.TryParse(prev.T, out o) ? o : -1;
            }
            if (Trailer == null) throw new Exception(Lng.T("не найдена таблица ссылок PDF"));
            var sz = Trailer["Size"] as PdfRaw; int sv;
            // Size is the trailer's /Size raised to cover the highest indexed number, for example
            // /Size 10 with an entry for object 12 gives 13.
            Size = sz != null && int.TryParse(sz.T, out sv) ? sv : 0;
            foreach (int k in xref.Keys) Size = Math.Max(Size, k + 1);
        }

        long FindStartXref()
        {
            // Only the last 2048 bytes are searched and the last "startxref" is taken; if no
            // digits follow it, long.Parse throws.
            string tail = System.Text.Encoding.ASCII.GetString(B, Math.Max(0, B.Length - 2048), Math.Min(2048, B.Length));
            int i = tail.LastIndexOf("startxref", StringComparison.Ordinal);
            if (i < 0) throw new Exception(Lng.T("нет startxref"));
            int j = i + 9; while (j < tail.Length && Char.IsWhiteSpace(tail[j])) j++;
            int e = j; while (e < tail.Length && Char.IsDigit(tail[e])) e++;
            return long.Parse(tail.Substring(j, e - j));
        }
        /// <summary>
        /// Compares each byte with a char code, so s must be ASCII.
        /// </summary>
        bool Match(int p, string s) { if (p + s.Length > B.Length) return false; for (int k = 0; k < s.Length; k++) if (B[p + k] != s[k]) return false; return true; }
        static bool IsWs(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
        static bool IsDelim(byte c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }
        /// <summary>
        /// A % comment running to the end of its line is skipped like whitespace.
        /// </summary>
        void SkipWs(ref int p) { while (p < B.Length) { if (IsWs(B[p])) p++; else if (B[p] == '%') { while (p < B.Length && B[p] != 10 && B[p] != 13) p++; } else break; } }
        /// <summary>
        /// Stops at whitespace or a delimiter; when p already sits on a delimiter it returns an
        /// empty string and does not move.
        /// </summary>
        string Token(ref int p) { SkipWs(ref p); int s = p; while (p < B.Length && !IsWs(B[p]) && !IsDelim(B[p])) p++; return Encoding.ASCII.GetString(B, s, p - s); }

        /// <summary>
        /// Starts just after the "xref" keyword and reads subsections of "start count" followed by
        /// count rows of "offset generation kind" until "trailer", whose dictionary it returns.
        /// Rows for numbers already indexed are skipped, and rows not marked "n" are recorded as
        /// free.
        /// </summary>
        PdfDict ReadTable(int p)
        {
            while (true)
            {
                int save = p;
                string a = Token(ref p);
                if (a == "trailer") { return Parse(ref p) as PdfDict ?? new PdfDict(); }
                int start, count;
                if (!int.TryParse(a, out start)) { p = save; throw new Exception(Lng.T("испорчена таблица ссылок")); }
                count = int.Parse(Token(ref p));
                SkipWs(ref p);
                for (int i = 0; i < count; i++)
                {
                    string off = Token(ref p), gen = Token(ref p), kind = Token(ref p);
                    int k = start + i;
                    if (!xref.ContainsKey(k)) { xref[k] = kind == "n" ? new X { Type = 1, Off = long.Parse(off), Gen = int.Parse(gen) } : new X { Type = 0 }; if (kind != "n") tableFree.Add(k); }
                }
            }
        }

        /// <summary>
        /// Skips the "num gen obj" tokens, then decodes the stream into fixed-width big-endian
        /// rows. /W gives the field widths and /Index gives (first, count) pairs, defaulting to [0
        /// Size]. Example: /W [1 2 1] makes 4-byte rows, and 01 00 1A 00 means type 1 at offset 26,
        /// generation 0.
        /// </summary>
        PdfDict ReadXrefStream(int p)
        {
            Token(ref p); Token(ref p); Token(ref p);
            PdfDict d = Parse(ref p) as PdfDict;
            byte[] data = StreamData(d, ref p);
            var W = (PdfArr)d["W"];
            int w0 = Int(W[0]), w1 = Int(W[1]), w2 = Int(W[2]);
            int row = w0 + w1 + w2;
            var idx = d["Index"] as PdfArr;
            var ranges = new List<int>();
            if (idx != null) foreach (var o in idx) ranges.Add(Int(o));
            else { ranges.Add(0); ranges.Add(Int(d["Size"])); }
            int pos = 0;
            for (int r = 0; r + 1 < ranges.Count; r += 2)
            {
                for (int i = 0; i < ranges[r + 1]; i++)
                {
                    // Rows past the end of the decoded data are skipped.
                    if (pos + row > data.Length) break;
                    // A zero-width type field means every row is type 1.
                    long t = w0 == 0 ? 1 : Be(data, pos, w0);
                    long a = Be(data, pos + w0, w1), g = Be(data, pos + w0 + w1, w2);
                    int num = ranges[r] + i;
                    // Writes an entry only when the number is unknown or was left free by this
                    // section's table; Remove both tests and clears that mark.
                    if (!xref.ContainsKey(num) || tableFree.Remove(num))
                    {
                        if (t == 1) xref[num] = new X { Type = 1, Off = a, Gen = (int)g };
                        else if (t == 2) xref[num] = new X { Type = 2, Stm = (int)a, Idx = (int)g };
                        else xref[num] = new X { Type = 0 };
                    }
                    pos += row;
                }
            }
            return d;
        }
        /// <summary>
        /// Reads n bytes big-endian; n = 0 yields 0.
        /// </summary>
        static long Be(byte[] d, int p, int n) { long v = 0; for (int i = 0; i < n; i++) v = (v << 8) | d[p + i]; return v; }
        static int Int(object o) { var r = o as PdfRaw; int v; return r != null && int.TryParse(r.T, out v) ? v : 0; }

        /// <summary>
        /// p must sit just after the dictionary. A CR, an LF or a CRLF after "stream" is skipped,
        /// and an indirect /Length is resolved through Get. When the length is missing, not
        /// positive or runs past the end, the data runs up to the next "endstream" instead.
        /// </summary>
        byte[] StreamData(PdfDict d, ref int p)
        {
            if (Token(ref p) != "stream") throw new Exception(Lng.T("нет потока"));
            if (p < B.Length && B[p] == 13) p++;
            if (p < B.Length && B[p] == 10) p++;
            object lenObj = d["Length"];
            int len = lenObj is PdfRef ? Int(Get(((PdfRef)lenObj).Num)) : Int(lenObj);
            if (len <= 0 || p + len > B.Length) { int e = IndexOf("endstream", p); len = Math.Max(0, e - p); }
            var raw = new byte[len]; Array.Copy(B, p, raw, 0, len); p += len;
            var f = d["Filter"];
            // The filter checked is the single name or the first array element; any name other
            // than FlateDecode throws.
            string last = f is PdfName ? ((PdfName)f).N : f is PdfArr && ((PdfArr)f).Count > 0 ? ((PdfName)((PdfArr)f)[0]).N : null;
            if (last == null) return raw;
            if (last != "FlateDecode") throw new Exception(Lng.T("неподдерживаемое сжатие ") + last);
            byte[] data;
            // The first two bytes are the zlib header, which DeflateStream does not accept, so
            // decompression starts after them.
            using (var ms = new System.IO.MemoryStream(raw, 2, raw.Length - 2))
            using (var z = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var o = new System.IO.MemoryStream()) { z.CopyTo(o); data = o.ToArray(); }
            var pr = d["DecodeParms"] as PdfDict;
            // PNG predictors (10 and up): each row is one filter byte followed by Columns bytes,
            // with one byte per column assumed. Example with Up (2): the previous row 00 05 and
            // the data 02 01 02 give 01 07.
            if (pr != null && Int(pr["Predictor"]) >= 10)
            {
                int cols = Math.Max(1, Int(pr["Columns"]));
                var outp = new System.IO.MemoryStream();
                byte[] prev = new byte[cols];
                // Only complete rows are decoded; a shorter trailing row is dropped.
                for (int i = 0; i + cols < data.Length + 1 && i + 1 + cols <= data.Length; i += cols + 1)
                {
                    int ft = data[i]; var cur = new byte[cols];
                    for (int c = 0; c < cols; c++)
                    {
                        byte x = data[i + 1 + c];
                        byte left = c > 0 ? cur[c - 1] : (byte)0, up = prev[c], ul = c > 0 ? prev[c - 1] : (byte)0;
                        switch (ft)
                        {
                            case 1: cur[c] = (byte)(x + left); break;
                            case 2: cur[c] = (byte)(x + up); break;
                            case 3: cur[c] = (byte)(x + ((left + up) >> 1)); break;
                            case 4: { int a = Math.Abs(up - ul), b = Math.Abs(left - ul), cc = Math.Abs(left + up - 2 * ul); cur[c] = (byte)(x + (a <= b && a <= cc ? left : b <= cc ? up : ul)); break; }
                            default: cur[c] = x; break;
                        }
                    }
                    outp.Write(cur, 0, cols);
                    prev = cur;
                }
                data = outp.ToArray();
            }
            return data;
        }
        /// <summary>
        /// Returns B.Length when the text is absent, so the fallback stream length then runs to the
        /// end of the file.
        /// </summary>
        int IndexOf(string s, int from) { for (int p = from; p + s.Length <= B.Length; p++) if (Match(p, s)) return p; return B.Length; }

        object Parse(ref int p) { return Parse(B, ref p); }
        /// <summary>
        /// Recursive descent over b, returning null at the end of the data. Dictionary parsing
        /// stops at the first key that is not a name.
        /// </summary>
        object Parse(byte[] b, ref int p)
        {
            // разбор из массива вне базового потока (для ObjStm)
            SkipWsIn(b, ref p);
            if (p >= b.Length) return null;
            byte c0 = b[p];
            if (c0 == '<' && p + 1 < b.Length && b[p + 1] == '<')
            {
                p += 2; var d = new PdfDict();
                while (true)
                {
                    SkipWsIn(b, ref p);
                    if (p + 1 < b.Length && b[p] == '>' && b[p + 1] == '>') { p += 2; break; }
                    if (p >= b.Length) break;
                    var k = Parse(b, ref p) as PdfName; if (k == null) break;
                    var v = Parse(b, ref p);
                    d.Add(new KeyValuePair<string, object>(k.N, v));
                }
                return d;
            }
            if (c0 == '[')
            {
                p++;
                var a = new PdfArr();
                while (true)
                {
                    SkipWsIn(b, ref p);
                    if (p >= b.Length) break;
                    if (b[p] == ']') { p++; break; }
                    object o = Parse(b, ref p);
                    var pr = o as PdfRaw;
                    // A "num gen R" triple that reached the array as three separate tokens is
                    // folded into a PdfRef here.
                    if (pr != null && a.Count >= 1 && pr.T == "R" && a[a.Count - 1] is PdfRaw &&
                        a.Count >= 2 && a[a.Count - 2] is PdfRaw)
                    {
                        int gen, num;
                        if (int.TryParse(((PdfRaw)a[a.Count - 2]).T, out num) && int.TryParse(((PdfRaw)a[a.Count - 1]).T, out gen))
                        { a.RemoveAt(a.Count - 1); a.RemoveAt(a.Count - 1); a.Add(new PdfRef(num, gen)); continue; }
                    }
                    a.Add(o);
                }
                return a;
            }
            if (c0 == '/')
            {
                p++; int s = p; while (p < b.Length && !IsWs(b[p]) && !IsDelim(b[p])) p++;
                return new PdfName(Encoding.ASCII.GetString(b, s, p - s));
            }
            if (c0 == '(')
            {
                // depth tracks nested parentheses and a backslash skips the next byte, so "(a\)b)"
                // stays one PdfRaw with its brackets.
                int s = p; int depth = 0;
                while (p < b.Length)
                {
                    if (b[p] == '\\') { p++; }
                    else if (b[p] == '(') depth++;
                    else if (b[p] == ')') { depth--; if (depth == 0) { p++; break; } }
                    p++;
                }
                return new PdfRaw(Latin(b, s, p - s));
            }
            // A hex string is kept up to and including its closing '>'.
            if (c0 == '<') { int s = p; while (p < b.Length && b[p] != '>') p++; p++; return new PdfRaw(Latin(b, s, p - s)); }
            int t0 = p; while (p < b.Length && !IsWs(b[p]) && !IsDelim(b[p])) p++;
            // A lone delimiter not handled above, such as a stray ')' or ']', is consumed as an
            // empty PdfRaw so that callers keep advancing.
            if (p == t0) { p++; return new PdfRaw(""); }
            string tok = Encoding.ASCII.GetString(b, t0, p - t0);
            int first;
            // After an integer it looks ahead for "gen R", with R followed by whitespace or a
            // delimiter, and only then consumes it. Otherwise p stays after the first integer, so
            // "12 0 obj" and "[1 2 3]" remain separate numbers while "5 0 R" becomes PdfRef(5, 0).
            if (int.TryParse(tok, out first)) { int q = p; SkipWsIn(b, ref q); int e = q; while (q < b.Length && b[q] >= '0' && b[q] <= '9') q++; if (q > e) { int gen = int.Parse(Encoding.ASCII.GetString(b, e, q - e)); int r = q; SkipWsIn(b, ref r); if (r < b.Length && b[r] == 'R') { if (r + 1 >= b.Length || IsWs(b[r + 1]) || IsDelim(b[r + 1])) { p = r + 1; return new PdfRef(first, gen); } } } }
            return new PdfRaw(tok);
        }
        /// <summary>
        /// Maps each byte to the char with the same code (0 to 255), so every byte survives as one
        /// character.
        /// </summary>
        static string Latin(byte[] b, int s, int n) { var sb = new StringBuilder(n); for (int i = 0; i < n; i++) sb.Append((char)b[s + i]); return sb.ToString(); }
        static void SkipWsIn(byte[] b, ref int p) { while (p < b.Length) { if (IsWs(b[p])) p++; else if (b[p] == '%') { while (p < b.Length && b[p] != 10 && b[p] != 13) p++; } else break; } }

        /// <summary>
        /// Unknown or free numbers return null without being cached. For type 1, the "num gen"
        /// tokens are skipped without comparing them to num. For type 2, the holding stream is read
        /// at its own index offset, and the xref lookup throws if that stream number is not
        /// indexed.
        /// </summary>
        public object Get(int num)
        {
            object cached;
            if (cache.TryGetValue(num, out cached)) return cached;
            X e;
            if (!xref.TryGetValue(num, out e) || e.Type == 0) return null;
            object obj;
            if (e.Type == 1)
            {
                int p = (int)e.Off;
                Token(ref p); Token(ref p); // n gen
                if (Token(ref p) != "obj") throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                obj = Parse(ref p);
            }
            else
            {
                // объект в ObjStm
                int sp = (int)xref[e.Stm].Off;
                Token(ref sp); Token(ref sp); Token(ref sp);
                var sd = (PdfDict)Parse(ref sp);
                byte[] data = StreamData(sd, ref sp);
                int nObj = Int(sd["N"]), first = Int(sd["First"]);
                // каждая запись заголовка «номер смещение» занимает не меньше двух байт
                if (nObj < 0 || nObj > data.Length / 2 || e.Idx < 0 || e.Idx >= nObj || first < 0 || first > data.Length)
                    throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                int hp = 0;
                int[] nums = new int[nObj], offs = new int[nObj];
                for (int i = 0; i < nObj; i++)
                {
                    var a = Parse(data, ref hp) as PdfRaw; var o = Parse(data, ref hp) as PdfRaw;
                    if (a == null || o == null) throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                    nums[i] = int.Parse(a.T); offs[i] = int.Parse(o.T);
                }
                if (offs[e.Idx] < 0 || offs[e.Idx] > data.Length - first)
                    throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                // Offsets in the header are relative to /First.
                int op = first + offs[e.Idx];
                obj = Parse(data, ref op);
            }
            cache[num] = obj;
            return obj;
        }

        /// <summary>
        /// Follows a single level of reference; any other value is returned unchanged.
        /// </summary>
        public object Resolve(object o) { var r = o as PdfRef; return r != null ? Get(r.Num) : o; }

        /// <summary>
        /// Returns all in-use numbers in ascending order, both type 1 and type 2.
        /// </summary>
        public List<int> ObjectNumbers()
        {
            var l = new List<int>();
            foreach (var kv in xref) if (kv.Value.Type != 0) l.Add(kv.Key);
            l.Sort(); return l;
        }
        // Тот же объект без разжатия потока: сырой поток и словарь отдаются как есть
        public object GetRaw(int num, out byte[] raw)
        {
            // For a type 1 dictionary followed by a stream, returns the dictionary and the
            // undecoded bytes. Type 2 objects go through Get with raw left null. Nothing here is
            // cached, and a /Length of 0 is kept rather than replaced by the endstream scan.
            raw = null; X e;
            if (!xref.TryGetValue(num, out e) || e.Type == 0) return null;
            if (e.Type == 2) return Get(num);
            int p = (int)e.Off;
            Token(ref p); Token(ref p);
            if (Token(ref p) != "obj") throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
            object obj = Parse(ref p);
            var d = obj as PdfDict;
            if (d == null) return obj;
            int q = p;
            if (Token(ref q) != "stream") return obj;
            if (q < B.Length && B[q] == 13) q++;
            if (q < B.Length && B[q] == 10) q++;
            object lenObj = d["Length"];
            int len = lenObj is PdfRef ? Int(Get(((PdfRef)lenObj).Num)) : Int(lenObj);
            if (len < 0 || q + len > B.Length) { int end = IndexOf("endstream", q); len = Math.Max(0, end - q); }
            raw = new byte[len]; Array.Copy(B, q, raw, 0, len);
            return obj;
        }
        // Данные потока объекта num (только объекты вне ObjStm)
        public byte[] StreamOf(int num)
        {
            X e;
            // Returns decoded data, or null for a number that is not type 1, a missing "obj"
            // keyword or a non-dictionary object; it throws if no "stream" keyword follows.
            if (!xref.TryGetValue(num, out e) || e.Type != 1) return null;
            int p = (int)e.Off;
            Token(ref p); Token(ref p);
            if (Token(ref p) != "obj") return null;
            var d = Parse(ref p) as PdfDict; if (d == null) return null;
            SkipWs(ref p);
            return StreamData(d, ref p);
        }

        public PdfRef PageRef(int index)
        {
            // index is zero-based; the cast throws if Root does not resolve to a dictionary.
            var root = (PdfDict)Resolve(Trailer["Root"]);
            var pagesRef = root["Pages"] as PdfRef;
            int left = index;
            PdfRef hit = Walk(pagesRef, ref left, 0);
            if (hit == null) throw new Exception(Lng.T("страница ") + (index + 1) + Lng.T(" не найдена"));
            return hit;
        }
        /// <summary>
        /// left counts the leaves still to skip, and a node without Kids is a leaf. Subtrees whose
        /// Count is no larger than left are skipped whole, and depth is capped at 64. Example:
        /// index 5 with kids A (Count 3) and B (Count 4) leaves left = 2 after A and returns B's
        /// third leaf.
        /// </summary>
        PdfRef Walk(PdfRef node, ref int left, int depth)
        {
            if (node == null || depth > 64) return null;
            var d = Get(node.Num) as PdfDict; if (d == null) return null;
            var kids = Resolve(d["Kids"]) as PdfArr;
            if (kids == null)
            {
                if (left == 0) return node;
                left--; return null;
            }
            foreach (var k in kids)
            {
                var r = k as PdfRef; if (r == null) continue;
                var kd = Get(r.Num) as PdfDict; if (kd == null) continue;
                var cnt = kd["Count"] as PdfRaw; int n;
                var type = kd["Type"] as PdfName;
                // A node counts as an intermediate node by its /Type, or by having Kids when it
                // has no /Type.
                if (type != null ? type.N == "Pages" : kd["Kids"] != null)
                {
                    if (cnt != null && int.TryParse(cnt.T, out n) && left >= n) { left -= n; continue; }
                }
                var found = Walk(r, ref left, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// PdfRaw text is written as stored, so strings and numbers keep their original form; null
        /// becomes the keyword null.
        /// </summary>
        public static string Ser(object o)
        {
            if (o == null) return "null";
            var d = o as PdfDict;
            if (d != null) { var sb = new StringBuilder("<<"); foreach (var kv in d) sb.Append(" /" + kv.Key + " " + Ser(kv.Value)); return sb.Append(" >>").ToString(); }
            var a = o as PdfArr;
            if (a != null) { var sb = new StringBuilder("["); foreach (var i in a) sb.Append(" " + Ser(i)); return sb.Append(" ]").ToString(); }
            return o.ToString();
        }
        /// <summary>
        /// A shallow copy: the new list holds the same key-value pairs, so nested values are
        /// shared.
        /// </summary>
        public static PdfDict Clone(PdfDict d) { var nd = new PdfDict(); nd.AddRange(d); return nd; }
    }
}
