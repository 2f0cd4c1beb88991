/*
 * Parses a PDF held in memory and reads its objects on demand. The constructor finds the last
 * startxref, then follows the Prev chain from the newest cross-reference section to the oldest.
 * Each section may be a classic table, an xref stream, or a table with an XRefStm supplement, and
 * the walk fills one map from object number to location. Get, Resolve, GetRaw and StreamOf then
 * parse single objects from that map and cache them. PageRef walks the page tree, and Ser and
 * Clone turn parsed values back into text or copy them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace PdfEditor
{
    /// <summary>
    /// Objects come back as PdfDict, PdfArr, PdfName, PdfRef or PdfRaw; numbers, strings and
    /// keywords all stay as PdfRaw text.
    /// </summary>
    internal class MiniPdf
    {
        /// <summary>
        /// Every offset in the cross-reference data and in the parsers indexes into this buffer.
        /// </summary>
        public readonly byte[] B;
        /// <summary>
        /// Trailer of the first section read, which is the newest revision; later sections never
        /// replace it.
        /// </summary>
        public PdfDict Trailer;
        public long StartXref;
        /// <summary>
        /// Set only when the newest section is an xref stream, not when an older one is.
        /// </summary>
        public bool XrefStream;
        /// <summary>
        /// The larger of the trailer's Size and the highest known object number plus one; a trailer
        /// Size of 10 with object 12 in the map gives 13.
        /// </summary>
        public int Size;
        /// <summary>
        /// Only the first entry seen for a number is kept, so entries from newer revisions win over
        /// older ones.
        /// </summary>
        private readonly Dictionary<int, X> xref = new Dictionary<int, X>();
        /// <summary>
        /// Holds parsed objects by number, and Get hands back the same instance every time, so
        /// changing a returned object changes what later callers see.
        /// </summary>
        private readonly Dictionary<int, object> cache = new Dictionary<int, object>();
        private readonly HashSet<int> tableFree = new HashSet<int>();   // free in this section's table, open to its XRefStm

        public MiniPdf(byte[] b)
        {
            B = b;
            StartXref = FindStartXref();
            long off = StartXref;
            var seen = new HashSet<long>();
            // The seen set stops a Prev cycle from looping forever, and an offset outside the
            // buffer also ends the walk.
            while (off > 0 && off < B.Length && seen.Add(off))
            {
                PdfDict tr;
                int p = (int)off;
                // Cleared per section so that an XRefStm can override free entries from its own
                // table only, never those from another revision.
                tableFree.Clear();
                SkipWs(ref p);
                if (Match(p, "xref"))
                {
                    tr = ReadTable(p + 4);
                }
                else
                {
                    tr = ReadXrefStream(p);
                    if (Trailer == null) XrefStream = true;
                }
                if (Trailer == null) Trailer = tr;
                var stm = tr["XRefStm"] as PdfRaw;
                if (stm != null && long.TryParse(stm.T, out long s))
                {
                    // A failure while reading the supplement is ignored, and the table entries
                    // already read stay in force.
                    try { ReadXrefStream((int)s); } catch { }   // hybrid supplement
                }
                var prev = tr["Prev"] as PdfRaw;
                // A missing or non-numeric Prev gives -1, which ends the loop.
                off = prev != null && long.TryParse(prev.T, out long pv) ? pv : -1;
            }
            if (Trailer == null) throw new Exception(Lng.T("не найдена таблица ссылок PDF"));
            var szr = Trailer["Size"] as PdfRaw;
            Size = szr != null && int.TryParse(szr.T, out int z) ? z : 0;
            foreach (var n in xref.Keys) Size = Math.Max(Size, n + 1);
        }

        /// <summary>
        /// Reads at most the last 2048 bytes as ASCII and parses the digits after the final
        /// startxref; 9 is the length of that keyword.
        /// </summary>
        private long FindStartXref()
        {
            // the last occurrence of startxref in the final 2 KB
            string tail = System.Text.Encoding.ASCII.GetString(B, Math.Max(0, B.Length - 2048), Math.Min(2048, B.Length));
            int i = tail.LastIndexOf("startxref", StringComparison.Ordinal);
            if (i < 0) throw new Exception(Lng.T("нет startxref"));
            int p = i + 9;
            while (p < tail.Length && Char.IsWhiteSpace(tail[p])) p++;
            int e = p;
            while (e < tail.Length && Char.IsDigit(tail[e])) e++;
            return long.Parse(tail.Substring(p, e - p));
        }

        /// <summary>
        /// Compares raw bytes with the string's characters one by one, and fails if the string
        /// would run past the end of the buffer.
        /// </summary>
        private bool Match(int p, string s)
        {
            if (p + s.Length > B.Length) return false;
            for (int i = 0; i < s.Length; i++) if (B[p + i] != s[i]) return false;
            return true;
        }

        private static bool IsWs(byte c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\0' || c == '\f'; }
        private static bool IsDelim(byte c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }

        /// <summary>
        /// A % starts a comment, which is skipped up to the next CR or LF.
        /// </summary>
        private void SkipWs(ref int p)
        {
            while (p < B.Length)
            {
                if (IsWs(B[p])) p++;
                else if (B[p] == '%') { while (p < B.Length && B[p] != '\n' && B[p] != '\r') p++; }
                else break;
            }
        }

        /// <summary>
        /// Reads one run of regular bytes; at a delimiter it returns nothing and leaves p where it
        /// was.
        /// </summary>
        private string Token(ref int p)
        {
            SkipWs(ref p);
            int s = p;
            while (p < B.Length && !IsWs(B[p]) && !IsDelim(B[p])) p++;
            return System.Text.Encoding.ASCII.GetString(B, s, p - s);
        }

        /// <summary>
        /// Reads subsection headers "start count" and their count entries of "offset gen type"
        /// until the trailer keyword, then parses the dictionary after it. A header "5 2" fills
        /// objects 5 and 6, and any entry whose type is not "n" is recorded as free.
        /// </summary>
        private PdfDict ReadTable(int p)
        {
            while (true)
            {
                int save = p;
                string a = Token(ref p);
                if (a == "trailer")
                {
                    object tr = Parse(ref p);
                    return tr as PdfDict ?? new PdfDict();
                }
                if (!int.TryParse(a, out int start)) { p = save; throw new Exception(Lng.T("испорчена таблица ссылок")); }
                int count = int.Parse(Token(ref p));
                SkipWs(ref p);
                for (int i = 0; i < count; i++)
                {
                    string off = Token(ref p), gen = Token(ref p), t = Token(ref p);
                    int num = start + i;
                    if (!xref.ContainsKey(num))   // keep first (from the newest revision)
                    {
                        xref[num] = t == "n" ? new X { Type = 1, Off = long.Parse(off), Gen = int.Parse(gen) } : new X { Type = 0 };
                        if (t != "n") tableFree.Add(num);
                    }
                }
            }
        }

        /// <summary>
        /// Skips the "n g obj" header, decodes the stream and splits it into fixed records sized by
        /// W. Index gives start/count pairs and defaults to 0 through Size. With W [1 2 1], the
        /// bytes 01 00 0F 00 read as type 1 at offset 15, generation 0.
        /// </summary>
        private PdfDict ReadXrefStream(int p)
        {
            Token(ref p); Token(ref p); Token(ref p);     // n g obj
            PdfDict d = Parse(ref p) as PdfDict;
            byte[] data = StreamData(d, ref p);
            var w = (PdfArr)d["W"];
            int w0 = Int(w[0]), w1 = Int(w[1]), w2 = Int(w[2]);
            if (w0 < 0 || w1 < 0 || w2 < 0) throw new Exception(Lng.T("испорчена таблица ссылок"));
            // The sum is done in long and clamped, so very large widths cannot overflow.
            int rec = (int)Math.Min((long)w0 + w1 + w2, int.MaxValue);
            var index = d["Index"] as PdfArr;
            var spans = new List<int>();
            if (index != null) foreach (object o in index) spans.Add(Int(o));
            else { spans.Add(0); spans.Add(Int(d["Size"])); }
            int q = 0;
            for (int s = 0; s + 1 < spans.Count; s += 2)
                for (int i = 0; i < spans[s + 1]; i++)
                {
                    // Stops once a full record no longer fits; because q stays the same, every
                    // later span also stops at once.
                    if (rec <= 0 || rec > data.Length - q) break;
                    // With a zero-width type field every record counts as type 1.
                    long t = w0 == 0 ? 1 : Be(data, q, w0);
                    long f2 = Be(data, q + w0, w1);
                    long f3 = Be(data, q + w0 + w1, w2);
                    int num = spans[s] + i;
                    // Remove returns true only for a number this section's own table marked free,
                    // and it uses up that mark.
                    if (!xref.ContainsKey(num) || tableFree.Remove(num))
                    {
                        if (t == 1) xref[num] = new X { Type = 1, Off = f2, Gen = (int)f3 };
                        else if (t == 2) xref[num] = new X { Type = 2, Stm = (int)f2, Idx = (int)f3 };
                        else xref[num] = new X { Type = 0 };
                    }
                    q += rec;
                }
            return d;
        }

        /// <summary>
        /// Reads n bytes as an unsigned big-endian value, so 01 02 gives 258 and n = 0 gives 0.
        /// </summary>
        private static long Be(byte[] d, int p, int n)
        {
            long v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | d[p + i];
            return v;
        }

        /// <summary>
        /// Anything that is not a PdfRaw holding an integer counts as 0.
        /// </summary>
        private static int Int(object o) { var r = o as PdfRaw; return r != null && int.TryParse(r.T, out int v) ? v : 0; }

        /// <summary>
        /// Skips an optional CR and LF after "stream". An indirect Length is fetched through Get,
        /// which can itself decode another stream. When the length is missing or too large, the
        /// data runs up to "endstream" or to the end of the buffer.
        /// </summary>
        private byte[] StreamData(PdfDict d, ref int p)
        {
            if (Token(ref p) != "stream") throw new Exception(Lng.T("нет потока"));
            if (p < B.Length && B[p] == '\r') p++;
            if (p < B.Length && B[p] == '\n') p++;
            object lenObj = d["Length"];
            int len = lenObj is PdfRef ? Int(Get(((PdfRef)lenObj).Num)) : Int(lenObj);
            if (len <= 0 || len > B.Length - p)
            {
                int end = IndexOf("endstream", p);
                len = Math.Max(0, end - p);
            }
            byte[] raw = new byte[len];
            Array.Copy(B, p, raw, 0, len);
            p += len;
            object f = d["Filter"];
            // From a filter array only the first name is used.
            string filter = f is PdfName ? ((PdfName)f).N : f is PdfArr && ((PdfArr)f).Count > 0 ? ((PdfName)((PdfArr)f)[0]).N : null;
            if (filter == null) return raw;
            if (filter != "FlateDecode") throw new Exception(Lng.T("неподдерживаемое сжатие ") + filter);
            byte[] data;
            // The two skipped bytes are the zlib header, and DeflateStream reads the raw deflate
            // data after them.
            using (var src = new MemoryStream(raw, 2, raw.Length - 2))    // skip zlib header
            using (var z = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress))
            using (var o = new MemoryStream()) { z.CopyTo(o); data = o.ToArray(); }
            var dp = d["DecodeParms"] as PdfDict;
            // PNG predictors: each row is one filter-type byte followed by Columns data bytes, and
            // the left neighbour is always the previous byte.
            if (dp != null && Int(dp["Predictor"]) >= 10)
            {
                int columns = Math.Max(1, Math.Min(Int(dp["Columns"]), data.Length)), n = columns;
                var outBuf = new MemoryStream();
                byte[] prev = new byte[n];
                // Only whole rows are decoded; with Columns 4 and 10 bytes of data there are two
                // rows of 5 bytes, and any partial tail is dropped.
                for (int q = 0; q + n <= data.Length + 0 && q + 1 + n <= data.Length; q += n + 1)
                {
                    int ft = data[q];
                    byte[] cur = new byte[n];
                    for (int i = 0; i < n; i++)
                    {
                        byte x = data[q + 1 + i];
                        byte a = i > 0 ? cur[i - 1] : (byte)0, bb = prev[i], c = i > 0 ? prev[i - 1] : (byte)0;
                        switch (ft)
                        {
                            case 1: cur[i] = (byte)(x + a); break;
                            case 2: cur[i] = (byte)(x + bb); break;
                            case 3: cur[i] = (byte)(x + ((a + bb) >> 1)); break;
                            case 4:
                                // Paeth picks the neighbour closest to a+b-c; with a=10, b=20 and
                                // c=15, pc is 0, so c is added.
                                int pa = Math.Abs(bb - c), pb = Math.Abs(a - c), pc = Math.Abs(a + bb - 2 * c);
                                cur[i] = (byte)(x + (pa <= pb && pa <= pc ? a : pb <= pc ? bb : c)); break;
                            // Type 0 and unknown types copy the byte unchanged.
                            default: cur[i] = x; break;
                        }
                    }
                    outBuf.Write(cur, 0, n);
                    prev = cur;
                }
                data = outBuf.ToArray();
            }
            return data;
        }

        /// <summary>
        /// Returns B.Length when the text is not found, so a caller's length then runs to the end
        /// of the file.
        /// </summary>
        private int IndexOf(string s, int from)
        {
            for (int i = from; i + s.Length <= B.Length; i++) if (Match(i, s)) return i;
            return B.Length;
        }

        private object Parse(ref int p) { return Parse(B, ref p); }

        /// <summary>
        /// Recursive-descent parser over any buffer; it returns null once p reaches the end.
        /// </summary>
        private object Parse(byte[] b, ref int p)
        {
            SkipWsIn(b, ref p);
            if (p >= b.Length) return null;
            byte c = b[p];
            if (c == '<' && p + 1 < b.Length && b[p + 1] == '<')
            {
                p += 2;
                var d = new PdfDict();
                while (true)
                {
                    SkipWsIn(b, ref p);
                    if (p + 1 < b.Length && b[p] == '>' && b[p + 1] == '>') { p += 2; break; }
                    if (p >= b.Length) break;
                    object k = Parse(b, ref p);
                    // A key that is not a name ends the dictionary, and the value read as that key
                    // is dropped.
                    if (!(k is PdfName)) { break; }
                    object v = Parse(b, ref p);
                    d.Add(new KeyValuePair<string, object>(((PdfName)k).N, v));
                }
                return d;
            }
            if (c == '[')
            {
                p++;
                var a = new PdfArr();
                while (true)
                {
                    SkipWsIn(b, ref p);
                    if (p >= b.Length) break;
                    if (b[p] == ']') { p++; break; }
                    object o = Parse(b, ref p);
                    // a reference = 3 consecutive tokens: obj gen R
                    var t3 = o as PdfRaw;
                    // This is a fallback for an "R" that arrives as its own token after two
                    // integers; those two entries are replaced by one PdfRef.
                    if (t3 != null && a.Count >= 1 && t3.T == "R" && a[a.Count - 1] is PdfRaw
                        && a.Count >= 2 && a[a.Count - 2] is PdfRaw
                        && int.TryParse(((PdfRaw)a[a.Count - 2]).T, out int rn) && int.TryParse(((PdfRaw)a[a.Count - 1]).T, out int rg))
                    {
                        a.RemoveAt(a.Count - 1); a.RemoveAt(a.Count - 1);
                        a.Add(new PdfRef(rn, rg));
                    }
                    else a.Add(o);
                }
                return a;
            }
            if (c == '/')
            {
                int s = ++p;
                while (p < b.Length && !IsWs(b[p]) && !IsDelim(b[p])) p++;
                return new PdfName(System.Text.Encoding.ASCII.GetString(b, s, p - s));
            }
            if (c == '(')
            {
                // Counts nesting and skips the byte after each backslash; the string is kept
                // undecoded, parentheses included, so "(a(b)c)" returns all 7 characters.
                int s = p, depth = 0;
                while (p < b.Length)
                {
                    if (b[p] == '\\') p++;
                    else if (b[p] == '(') depth++;
                    else if (b[p] == ')') { depth--; if (depth == 0) { p++; break; } }
                    p++;
                }
                return new PdfRaw(Latin(b, s, p - s));
            }
            if (c == '<')
            {
                int s = p;
                while (p < b.Length && b[p] != '>') p++; p++;
                return new PdfRaw(Latin(b, s, p - s));   // hex string kept as a literal
            }
            int st = p;
            while (p < b.Length && !IsWs(b[p]) && !IsDelim(b[p])) p++;
            // A lone delimiter such as ')' or '{' is consumed and returned as a PdfRaw with no
            // text, so the caller always moves forward.
            if (p == st) { p++; return new PdfRaw(""); }
            string tok = System.Text.Encoding.ASCII.GetString(b, st, p - st);
            // number possibly followed by "N R"
            if (int.TryParse(tok, out int first))
            {
                // Looks ahead without moving p: "12 0 R" becomes PdfRef(12,0) with p after the R,
                // while "12 0 obj" returns just "12". The R must be followed by whitespace, a
                // delimiter or the end of the buffer.
                int q = p; SkipWsIn(b, ref q);
                int t2 = q;
                while (q < b.Length && b[q] >= '0' && b[q] <= '9') q++;
                if (q > t2)
                {
                    int second = int.Parse(System.Text.Encoding.ASCII.GetString(b, t2, q - t2));
                    int q3 = q; SkipWsIn(b, ref q3);
                    if (q3 < b.Length && b[q3] == 'R' && (q3 + 1 >= b.Length || IsWs(b[q3 + 1]) || IsDelim(b[q3 + 1])))
                    {
                        p = q3 + 1;
                        return new PdfRef(first, second);
                    }
                }
            }
            return new PdfRaw(tok);
        }

        /// <summary>
        /// Maps each byte to the char with the same code, so bytes 128–255 survive, unlike the
        /// ASCII decoding used for tokens.
        /// </summary>
        private static string Latin(byte[] b, int s, int n)
        {
            var sb = new System.Text.StringBuilder(n);
            for (int i = 0; i < n; i++) sb.Append((char)b[s + i]);
            return sb.ToString();
        }

        private static void SkipWsIn(byte[] b, ref int p)
        {
            while (p < b.Length)
            {
                if (IsWs(b[p])) p++;
                else if (b[p] == '%') { while (p < b.Length && b[p] != '\n' && b[p] != '\r') p++; }
                else break;
            }
        }

        /// <summary>
        /// Unknown and free numbers return null and are not cached. A type 1 entry is parsed at its
        /// offset after checking the "n g obj" header. A type 2 entry decodes its object stream
        /// again on each call, reads N pairs of object number and offset, and parses at First plus
        /// the pair's offset; with First 20 and an offset of 35, parsing starts at byte 55.
        /// </summary>
        public object Get(int num)
        {
            if (cache.TryGetValue(num, out object c)) return c;
            X x;
            if (!xref.TryGetValue(num, out x) || x.Type == 0) return null;
            object result;
            if (x.Type == 1)
            {
                int p = (int)x.Off;
                Token(ref p); Token(ref p);   // n g
                if (Token(ref p) != "obj") throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                result = Parse(ref p);
            }
            else
            {
                // object in an object stream
                int sp = (int)xref[x.Stm].Off;
                // Skips the object stream's own "n g obj" header, using the stream's offset from
                // its xref entry.
                Token(ref sp); Token(ref sp); Token(ref sp);
                PdfDict d = (PdfDict)Parse(ref sp);
                byte[] data = StreamData(d, ref sp);
                int n = Int(d["N"]), first = Int(d["First"]);
                if (n < 0 || n > data.Length || first < 0 || x.Idx < 0 || x.Idx >= n)
                    throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                int p = 0;
                int[] nums = new int[n], offs = new int[n];
                for (int i = 0; i < n; i++)
                {
                    nums[i] = int.Parse(((PdfRaw)Parse(data, ref p)).T);
                    offs[i] = int.Parse(((PdfRaw)Parse(data, ref p)).T);
                }
                // Added in long so that a huge offset cannot wrap before the bounds check.
                long qo = (long)first + offs[x.Idx];
                if (offs[x.Idx] < 0 || qo > data.Length)
                    throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
                int q = (int)qo;
                result = Parse(data, ref q);
            }
            cache[num] = result;
            return result;
        }

        /// <summary>
        /// Resolves a single level only; if the target is itself a PdfRef, that reference is
        /// returned.
        /// </summary>
        public object Resolve(object o)
        {
            var r = o as PdfRef;
            return r == null ? o : Get(r.Num);
        }

        /// <summary>
        /// Returns only in-use numbers (types 1 and 2), sorted ascending.
        /// </summary>
        public List<int> ObjectNumbers()
        {
            var l = new List<int>();
            foreach (var kv in xref) if (kv.Value.Type != 0) l.Add(kv.Key);
            l.Sort();
            return l;
        }

        // raw object without decoding a stream: its dictionary plus the undecoded data
        // (the stream filter is preserved, so the object can be copied into another file exactly)
        public object GetRaw(int num, out byte[] raw)
        {
            // A type 2 object has no separate stream bytes in the file, so it is parsed and raw
            // stays null.
            raw = null;
            X x;
            if (!xref.TryGetValue(num, out x) || x.Type == 0) return null;
            if (x.Type == 2) return Get(num);
            int p = (int)x.Off;
            Token(ref p); Token(ref p);
            if (Token(ref p) != "obj") throw new Exception(Lng.T("объект ") + num + Lng.T(" не найден по ссылке"));
            object o = Parse(ref p);
            var d = o as PdfDict;
            if (d == null) return o;
            int q = p;
            // A dictionary not followed by "stream" is returned with raw left null.
            if (Token(ref q) != "stream") return o;
            if (q < B.Length && B[q] == '\r') q++;
            if (q < B.Length && B[q] == '\n') q++;
            object lenObj = d["Length"];
            int len = lenObj is PdfRef ? Int(Get(((PdfRef)lenObj).Num)) : Int(lenObj);
            // Unlike StreamData, a Length of zero is accepted here as it stands.
            if (len < 0 || len > B.Length - q) { int end = IndexOf("endstream", q); len = Math.Max(0, end - q); }
            raw = new byte[len];
            Array.Copy(B, q, raw, 0, len);
            return o;
        }

        /// <summary>
        /// Decoded stream data for a type 1 object; it gives null when the entry, the "obj" header
        /// or the dictionary is missing, while decoding errors propagate.
        /// </summary>
        public byte[] StreamOf(int num)
        {
            X x;
            if (!xref.TryGetValue(num, out x) || x.Type != 1) return null;
            int p = (int)x.Off;
            Token(ref p); Token(ref p);
            if (Token(ref p) != "obj") return null;
            var d = Parse(ref p) as PdfDict;
            if (d == null) return null;
            SkipWs(ref p);
            return StreamData(d, ref p);
        }

        /// <summary>
        /// Takes a zero-based index; the error message reports it as index + 1. The catalog's Pages
        /// entry must be an indirect reference.
        /// </summary>
        public PdfRef PageRef(int index)
        {
            var catalog = (PdfDict)Resolve(Trailer["Root"]);
            PdfRef pages = catalog["Pages"] as PdfRef;
            int left = index;
            var pg = Walk(pages, ref left, 0);
            if (pg == null) throw new Exception(Lng.T("страница ") + (index + 1) + Lng.T(" не найдена"));
            return pg;
        }

        /// <summary>
        /// Counts leaves down through left and returns the leaf reached when left is 0. The depth
        /// limit of 64 cuts off cyclic or overly deep trees. With index 5 and kids of Count 4 and
        /// Count 3, the first kid is skipped, leaving 1, and the search returns the second leaf
        /// under the second kid.
        /// </summary>
        private PdfRef Walk(PdfRef node, ref int left, int depth)
        {
            if (node == null || depth > 64) return null;
            var d = Get(node.Num) as PdfDict;
            if (d == null) return null;
            var kids = Resolve(d["Kids"]) as PdfArr;
            if (kids == null)
            {
                if (left != 0) { left--; return null; }
                return node;
            }
            foreach (object k in kids)
            {
                var kr = k as PdfRef;
                if (kr == null) continue;
                var kd = Get(kr.Num) as PdfDict;
                if (kd == null) continue;
                object count = kd["Count"];
                var type = kd["Type"] as PdfName;
                // A kid counts as an intermediate node when its Type is Pages or, with no Type,
                // when it has Kids; only such nodes can be skipped whole using Count.
                if (type != null ? type.N == "Pages" : kd["Kids"] != null)
                {
                    if (count is PdfRaw && int.TryParse(((PdfRaw)count).T, out int n) && left >= n) { left -= n; continue; }
                }
                var found = Walk(kr, ref left, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Writes dictionaries and arrays recursively with single spaces, a null value as "null",
        /// and every other value through its ToString.
        /// </summary>
        public static string Ser(object o)
        {
            if (o == null) return "null";
            var d = o as PdfDict;
            if (d != null)
            {
                var sb = new System.Text.StringBuilder("<<");
                foreach (var kv in d) sb.Append(" /").Append(kv.Key).Append(' ').Append(Ser(kv.Value));
                return sb.Append(" >>").ToString();
            }
            var a = o as PdfArr;
            if (a != null)
            {
                var sb = new System.Text.StringBuilder("[");
                foreach (object x in a) sb.Append(' ').Append(Ser(x));
                return sb.Append(" ]").ToString();
            }
            return o.ToString();
        }

        /// <summary>
        /// Copies only the top level: the new dictionary holds the same value instances as the old
        /// one.
        /// </summary>
        public static PdfDict Clone(PdfDict d)
        {
            var n = new PdfDict();
            n.AddRange(d);
            return n;
        }

        /// <summary>
        /// Type 0 is free, type 1 sits at byte offset Off with generation Gen, and type 2 is entry
        /// Idx inside object stream Stm.
        /// </summary>
        private class X { public int Type; public long Off; public int Stm, Idx, Gen; }
    }
}
