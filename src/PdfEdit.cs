/*
 * Makes PDFs smaller by re-encoding their embedded images as JPEG through Pdfium, and plans how
 * pages are laid out on printed sheets. Shrink.Run opens the bytes, passes each suitable image
 * object to One, writes the document back and hands the result to PdfGc.Compact. Compact rebuilds
 * a classic-xref file from only the objects reachable from the trailer. ToSize calls Run
 * repeatedly down a ladder of ever stronger levels until the output fits a byte limit. PrLayout
 * turns a page list plus size and printable-area callbacks into PrSheet and PrCell lists, measured
 * in points, for single pages, n-up, booklet or poster printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace PdfEditor
{
    // ---------- Уменьшение веса файла ----------
    internal static class Shrink
    {
        /// <summary>
        /// Outcome of one compression pass: Images counts every image object seen, Changed those
        /// actually replaced, Before and After are byte lengths, and Fits is only meaningful after
        /// ToSize.
        /// </summary>
        public class Result { public byte[] Data; public int Images, Changed; public long Before, After; public string Level; public bool Fits = true; }
        /// <summary>
        /// Dpi, Q and Bpp are indexed by mode 0..2, in step with Names and Notes; Bpp is a
        /// raw-bytes-per-pixel threshold above which a JPEG counts as heavy.
        /// </summary>
        static readonly int[] Dpi = { 300, 150, 100 };
        static readonly int[] Q = { 85, 68, 50 };
        static readonly double[] Bpp = { 99, 0.3, 0.18 };
        public static readonly string[] Names = { Lng.T("Слабое"), Lng.T("Среднее"), Lng.T("Сильное") };
        public static readonly string[] Notes = { Lng.T("Картинки крупнее 300 точек на дюйм — до 300, качество JPEG высокое. На глаз и при печати разницы нет."), Lng.T("Картинки до 150 точек на дюйм — для почты, СБИС, ЕИС. Текст сканов читается свободно."), Lng.T("Картинки до 100 точек на дюйм и сильнее JPEG — для тяжёлых сканов, когда важен размер.") };

        /// <summary>
        /// Parameters for one pass: target resolution, JPEG quality, JPEG byte-per-pixel threshold,
        /// whether to convert to gray, and a display name.
        /// </summary>
        public class Level { public int Dpi, Q; public double Bpp; public bool Gray; public string Name; }
        /// <summary>
        /// Levels built from the mode tables always have Gray false; gray is set only by ToSize.
        /// </summary>
        public static Level Lv(int mode) { return new Level { Dpi = Dpi[mode], Q = Q[mode], Bpp = Bpp[mode], Name = Names[mode] }; }

        public static Result Run(byte[] src, int mode, Func<int, int, bool> progress)
        {
            return Run(src, Lv(mode), progress);
        }

        // Сжимает до лимита по лестнице уровней, серый — как задан.
        // Первое, что укладывается, и есть результат. Ничего не укладывает —
        // Fits = false, и вызывающий решает сам.
        public static Result ToSize(byte[] src, long max, bool gray, Func<int, int, bool> progress)
        {
            Level[] ladder = {
                new Level{Dpi=300,Q=85,Bpp=99,Name=Lng.T("300 точек")},
                new Level{Dpi=200,Q=75,Bpp=0.4,Name=Lng.T("200 точек")},
                new Level{Dpi=150,Q=68,Bpp=0.3,Name=Lng.T("150 точек")},
                new Level{Dpi=150,Q=55,Bpp=0.22,Name=Lng.T("150 точек, JPEG 55")},
                new Level{Dpi=120,Q=50,Bpp=0.18,Name=Lng.T("120 точек")},
                new Level{Dpi=100,Q=42,Bpp=0.14,Name=Lng.T("100 точек")},
                new Level{Dpi=85,Q=35,Bpp=0.1,Name=Lng.T("85 точек")},
                new Level{Dpi=72,Q=30,Bpp=0.08,Name=Lng.T("72 точки")}
            };
            // Without gray conversion, a file that already fits is returned untouched; with gray
            // requested, at least one pass always runs.
            if (src.Length <= max && !gray)
                return new Result { Data = src, Before = src.Length, After = src.Length, Fits = true, Level = Lng.T("без сжатия") };
            Result best = null;
            for (int i = 0; i < ladder.Length; i++)
            {
                Level lv = ladder[i];
                // The ladder is created anew on each call, so setting Gray here does not leak into
                // later calls.
                lv.Gray = gray;
                // Progress is mapped onto the whole ladder. With 8 levels and 10 pages, page 3 of
                // step 2 reports 2*10+3 = 23 of 80.
                int step = i;
                Result r = Run(src, lv, progress == null ? (Func<int, int, bool>)null
                    : (a, n) => progress(step * n + a, ladder.Length * n));
                // Null means the progress callback asked to cancel, and ToSize passes that on.
                if (r == null) return null;
                r.Level = lv.Name + (gray ? Lng.T(", серый") : "");
                // The smallest result is kept, so that if no level fits, the caller still gets the
                // best attempt with Fits false.
                if (best == null || r.After < best.After) best = r;
                if (r.After <= max) { r.Fits = true; return r; }
            }
            best.Fits = best.After <= max;
            return best;
        }

        public static Result Run(byte[] src, Level lv, Func<int, int, bool> progress)
        {
            var res = new Result { Before = src.Length };
            // Pdfium reads the document straight from this unmanaged copy, so it is freed only
            // after the document is closed in the finally block; Math.Max keeps the allocation
            // non-zero for empty input.
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(1, src.Length));
            Marshal.Copy(src, 0, buf, src.Length);
            IntPtr doc;
            // Every Pdfium call in this class runs under Pdfium.Sync, the lock shared with the
            // rest of the program's Pdfium use.
            lock (Pdfium.Sync) doc = Pf.FPDF_LoadMemDocument64(buf, (UIntPtr)src.Length, null);
            if (doc == IntPtr.Zero) { Marshal.FreeHGlobal(buf); throw new Exception(Lng.T("файл не открылся для сжатия")); }
            try
            {
                int pages;
                lock (Pdfium.Sync) pages = Pdfium.FPDF_GetPageCount(doc);
                for (int i = 0; i < pages; ++i)
                {
                    // Progress is asked before each page; returning false aborts with null, and
                    // the finally block still closes the document and frees the buffer.
                    if (progress != null && !progress(i, pages)) return null;
                    lock (Pdfium.Sync)
                    {
                        IntPtr page = Pdfium.FPDF_LoadPage(doc, i);
                        if (page == IntPtr.Zero) continue;
                        try
                        {
                            int n = Pf.FPDFPage_CountObjects(page);
                            bool dirty = false;
                            bool hadImage = false;
                            for (int k = 0; k < n; ++k)
                            {
                                IntPtr o = Pf.FPDFPage_GetObject(page, k);
                                if (Pf.FPDFPageObj_GetType(o) != Pf.PAGEOBJ_IMAGE) continue;
                                res.Images++;
                                hadImage = true;
                                // A failure on one image is swallowed so that the remaining images
                                // and pages are still processed; details are printed only when
                                // CPDF_DEBUG is set.
                                try { if (One(page, o, lv)) { dirty = true; res.Changed++; } }
                                catch (Exception e) { if (Environment.GetEnvironmentVariable("CPDF_DEBUG") != null) Console.WriteLine("page " + i + ": " + e); }
                            }
                            // Content is regenerated when this page replaced an image, and also,
                            // once any image in the document has been replaced, on every page that
                            // holds images.
                            if (dirty || (res.Changed > 0 && hadImage))
                            {
                                for (int k = 0; k < n; ++k)
                                {
                                    IntPtr o = Pf.FPDFPage_GetObject(page, k);
                                    if (Pf.FPDFPageObj_GetType(o) == Pf.PAGEOBJ_IMAGE)
                                        Pf.FPDFPageObj_Transform(o, 1, 0, 0, 1, 0, 0);
                                }
                                Pf.FPDFPage_GenerateContent(page);
                            }
                        }
                        finally { Pdfium.FPDF_ClosePage(page); }
                    }
                }
                lock (Pdfium.Sync) res.Data = PdfDoc.SaveBytes(doc);
                // The images are already replaced in res.Data, so a failed compaction just keeps
                // the uncompacted bytes.
                try { res.Data = PdfGc.Compact(res.Data); } catch { /* картинки уже заменены — этот сбой их не отменит */ }
            }
            finally
            {
                lock (Pdfium.Sync) Pf.FPDF_CloseDocument(doc);
                Marshal.FreeHGlobal(buf);
            }
            // If the result is not smaller, the original bytes are returned instead, except after
            // a gray conversion that changed something or when CPDF_DEBUG is set.
            if (res.Data.Length >= src.Length && (!lv.Gray || res.Changed == 0) && Environment.GetEnvironmentVariable("CPDF_DEBUG") == null)
                res.Data = src;
            res.After = res.Data.Length;
            return res;
        }

        static bool One(IntPtr p, IntPtr o, Level lv)
        {
            // Картинки с прозрачностью не трогаем: JPEG прозрачность не хранит.
            if (Pf.FPDFPageObj_HasTransparency(o) != 0) return false;
            // The leading space and the space after each name let Contains test filter names from
            // a space-separated list.
            string filt = " "+PdfDocFilter(o);
            if (filt.Contains("JBIG2") || filt.Contains("CCITT") || filt.Contains("JPX")) return false;
            // One-bit images are skipped only when their metadata could be read.
            Pf.ImgMeta meta; if (Pf.FPDFImageObj_GetImageMetadata(o, p, out meta) != 0 && meta.Bpp <= 1) return false;
            uint iw, ih;
            if (Pf.FPDFImageObj_GetImagePixelSize(o, out iw, out ih) == 0 || iw < 16 || ih < 16) return false;
            Pf.Mx mx; Pf.FPDFPageObj_GetMatrix(o, out mx);
            // The lengths of the matrix columns give the drawn width and height in points.
            double wPt = Math.Sqrt(mx.A * mx.A + mx.B * mx.B), hPt = Math.Sqrt(mx.C * mx.C + mx.D * mx.D);
            if (wPt < 1 || hPt < 1) return false;
            // The effective resolution is the larger of the two axes. Example: 2480 px drawn
            // across 595 pt gives 2480/(595/72) ≈ 300 dpi.
            double dpi = Math.Max(iw / (wPt / 72.0), ih / (hPt / 72.0));
            uint raw = Pf.FPDFImageObj_GetImageDataRaw(o, null, 0);
            bool jpeg = filt.Contains("DCTDecode");
            // A 10% margin keeps images near the target from being resampled. At Dpi 150 an image
            // at 160 dpi is left alone, while one at 200 dpi exceeds 165 and is scaled by 150/200
            // = 0.75.
            bool big = dpi > lv.Dpi * 1.1;
            // A JPEG is heavy when its raw stream exceeds Bpp bytes per pixel; any other image
            // counts as heavy at every level below 300 dpi, so it gets re-encoded as JPEG.
            bool fat = jpeg ? raw / (double)(iw * ih) > lv.Bpp : lv.Dpi < 300;
            // ColorSpace 1 is excluded from gray conversion because it is treated as already gray.
            bool toGray = lv.Gray && meta.ColorSpace != 1;
            bool resample = big;
            if (!resample && !fat && !toGray) return false;
            // Without resampling the pixel size stays the same and only the encoding or colour
            // changes.
            double scale = resample ? lv.Dpi / dpi : 1;
            int newW = Math.Max(1, (int)Math.Round(iw * scale)), newH = Math.Max(1, (int)Math.Round(ih * scale));
            IntPtr fbmp = Pf.FPDFImageObj_GetBitmap(o);
            if (fbmp == IntPtr.Zero) return false;
            byte[] jpg;
            bool fgray = Pf.FPDFBitmap_GetFormat(fbmp) == 1;
            using (Bitmap src = PdfDoc.FromFpdf(fbmp, false))
            {
                // The FPDF bitmap is destroyed right after the managed copy is made, while the
                // copy remains in use.
                Pf.FPDFBitmap_Destroy(fbmp);
                using (Bitmap dst = new Bitmap(newW, newH, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(dst))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        using (ImageAttributes ia = new ImageAttributes())
                        {
                            ia.SetWrapMode(WrapMode.TileFlipXY); // без этого края ужатой картинки темнеют — рамка по контуру
                            // Each output channel receives 0.299 R + 0.587 G + 0.114 B; the matrix
                            // is skipped when the source bitmap is already gray.
                            if (lv.Gray && !fgray) ia.SetColorMatrix(new ColorMatrix(new float[][] {
                                new float[]{0.299f,0.299f,0.299f,0,0}, new float[]{0.587f,0.587f,0.587f,0,0}, new float[]{0.114f,0.114f,0.114f,0,0},
                                new float[]{0,0,0,1,0}, new float[]{0,0,0,0,1}}));
                            g.DrawImage(src, new Rectangle(0, 0, newW, newH), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
                        }
                    }
                    jpg = fgray || lv.Gray ? GrayJpeg(dst, lv.Q) : Conv.Jpeg(dst, lv.Q);
                }
            }
            if (Environment.GetEnvironmentVariable("CPDF_DEBUG") != null) Console.WriteLine("img " + iw + "x" + ih + " dpi " + (int)dpi + " raw " + raw + " -> " + jpg.Length);
            // A replacement must be under 90% of the raw stream, except that a colour-to-gray
            // conversion is accepted up to 130%. With raw 100000, a 95000-byte JPEG is kept only
            // in that gray case.
            if (jpg.Length >= raw * 0.9 && !(lv.Gray && !fgray && jpg.Length < raw * 1.3)) return false;
            PdfDocLoadJpeg(p, o, jpg);
            return true;
        }

        /// <summary>
        /// GrayJpeg delegates to Conv.Jpeg with the same quality.
        /// </summary>
        static byte[] GrayJpeg(Bitmap b, int q) { return Conv.Jpeg(b, q); }

        static string PdfDocFilter(IntPtr o)
        {
            StringBuilder sb = new StringBuilder();
            // Each filter name is read into a 64-byte buffer, and trailing NULs are stripped.
            int n = Pf.FPDFImageObj_GetImageFilterCount(o);
            for (int f = 0; f < n; ++f)
            {
                byte[] b = new byte[64];
                uint len = Pf.FPDFImageObj_GetImageFilter(o, f, b, (uint)b.Length);
                if (len > 0) sb.Append(Encoding.ASCII.GetString(b, 0, (int)Math.Min(len, 64)).TrimEnd('\0')).Append(' ');
            }
            return sb.ToString();
        }

        static void PdfDocLoadJpeg(IntPtr p, IntPtr o, byte[] data)
        {
            // Pdfium pulls the JPEG through this callback; a request past the end of the data
            // returns 0 instead of copying.
            Pdfium.GetBlockFn cb = delegate(IntPtr param, uint pos, IntPtr buf, uint size)
            {
                if (pos + size > (ulong)data.Length) return 0;
                Marshal.Copy(data, (int)pos, buf, (int)size);
                return 1;
            };
            Pdfium.FileAccess fa = new Pdfium.FileAccess { FileLen = (uint)data.Length, GetBlock = cb, Param = IntPtr.Zero };
            IntPtr[] pages = { p };
            int ok = Pf.FPDFImageObj_LoadJpegFileInline(pages, 1, o, ref fa);
            // Keeps the delegate from being collected before the native call has finished using
            // it.
            GC.KeepAlive(cb);
            if (ok == 0) throw new Exception(Lng.T("картинка не заменилась"));
        }

        public static string Size(long b)
        {
            // Example: 512 gives "512 Б", 5000 gives "4.9 КБ", 20000 gives "20 КБ", 5242880 gives
            // "5.00 МБ", and anything from 10 MB shows one decimal.
            if (b < 1024) return b + Lng.T(" Б");
            if (b < 1048576) return (b / 1024.0).ToString(b < 10240 ? "0.0" : "0") + Lng.T(" КБ");
            return (b / 1048576.0).ToString(b < 10485760 ? "0.00" : "0.0") + Lng.T(" МБ");
        }
    }

    internal static class PdfGc
    {
        // После замены картинок старые потоки остаются в файле без ссылок.
        // Здесь файл пересобирается только из объектов, достижимых от трейлера,
        // с новой таблицей xref. Что-то непривычное в файле — возвращаем его как есть.
        public static byte[] Compact(byte[] f)
        {
            // Only the last 64 bytes are searched for startxref.
            string tail = Encoding.ASCII.GetString(f, Math.Max(0, f.Length - 64), Math.Min(64, f.Length));
            int s = tail.LastIndexOf("startxref");
            if (s < 0) return f;
            long xref = long.Parse(Regex.Match(tail.Substring(s + 9), @"\d+").Value);
            // Anything other than the keyword "xref" at that offset (for example an xref stream)
            // leaves the file unchanged.
            if (xref <= 0 || xref >= f.Length || Encoding.ASCII.GetString(f, (int)xref, 4) != "xref") return f;
            // классическая таблица xref, не поток
            int p = (int)xref + 4;
            var offs = new Dictionary<int, int>(); // номер → смещение объекта
            string txt = Encoding.ASCII.GetString(f, p, f.Length - p);
            // Only the first trailer is used; a second one, checked below, makes the file count as
            // unusual.
            int tIdx = txt.IndexOf("trailer");
            if (tIdx < 0) return f;
            string[] lines = txt.Substring(0, tIdx).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int cur = 0;
            foreach (string ln0 in lines)
            {
                string ln = ln0.Trim();
                string[] w = ln.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A two-word line starts a subsection with its first object number. A three-word
                // line is one entry: "n" records that object's offset, and free entries only
                // advance the counter. Example: "0 3" followed by three entries covers objects 0,
                // 1 and 2.
                if (w.Length == 2)
                { // подраздел: «0 339»
                    cur = int.Parse(w[0]);
                }
                else if (w.Length == 3)
                {
                    if (w[2] == "n") offs[cur] = int.Parse(w[0]);
                    cur++;
                }
            }
            if (txt.IndexOf("trailer", tIdx + 7) >= 0) return f; // несколько трейлеров — не трогаем
            string trail = txt.Substring(tIdx + 7);
            int se = trail.IndexOf("startxref"); if (se > 0) trail = trail.Substring(0, se);
            // Incremental updates, encryption and hybrid xref streams are not handled, so such
            // files come back unchanged.
            if (trail.Contains("/Prev") || trail.Contains("/Encrypt") || trail.Contains("/XRefStm")) return f;

            // Тело объекта — до его «endobj»; ссылки ищем только до «stream»: случайные «3 0 R» в бинарных данных потока не в счёт
            var span = new Dictionary<int, int[]>(); // номер → начало и конец
            var refs = new Dictionary<int, List<int>>(); // на кого ссылается
            foreach (var kv in offs)
            {
                int st = kv.Value;
                // An object's span runs from its offset to the end of the first "endobj" after it;
                // a missing endobj aborts compaction.
                int st2 = IndexOf(f, "endobj", st);
                if (st2 < 0) return f;
                st2 += 6;
                span[kv.Key] = new[] { st, st2 };
                int strm = IndexOf(f, "stream", st);
                // References are collected only from the dictionary part before "stream", so digit
                // sequences inside stream data never count as links.
                int body = strm >= 0 && strm < st2 ? strm : st2;
                var ls = new List<int>();
                string head = Encoding.ASCII.GetString(f, st, body - st);
                foreach (Match m in RefRx.Matches(head))
                {
                    int r = int.Parse(m.Groups[1].Value);
                    if (r != kv.Key) ls.Add(r);
                }
                refs[kv.Key] = ls;
            }
            // Обход от ссылок трейлера
            var live = new HashSet<int>();
            var stack = new Stack<int>();
            // The walk starts from every reference in the trailer dictionary.
            foreach (Match m in RefRx.Matches(trail))
                stack.Push(int.Parse(m.Groups[1].Value));
            while (stack.Count > 0)
            {
                int r = stack.Pop();
                // Numbers with no xref entry are ignored, and numbers already visited are not
                // walked again, so cyclic references terminate.
                if (!offs.ContainsKey(r) || !live.Add(r)) continue;
                foreach (int x in refs[r]) stack.Push(x);
            }
            if (live.Count == offs.Count) return f; // нечего выкидывать

            MemoryStream m1 = new MemoryStream();
            // The original header line, up to its first newline, is copied unchanged, followed by
            // a fixed binary comment line.
            int hdr = IndexOf(f, "\n", IndexOf(f, "%PDF", 0)) + 1;
            m1.Write(f, 0, hdr);
            m1.Write(new byte[] { (byte)'%', 0xe2, 0xe3, 0xcf, 0xd3, (byte)'\n' }, 0, 6);
            int maxNum = 0;
            // The new table keeps the old numbering, so it must reach the highest old object
            // number; dropped objects become free entries.
            foreach (int k in offs.Keys) maxNum = Math.Max(maxNum, k);
            var np = new Dictionary<int, long>();
            // Живые объекты подряд, в порядке номеров
            var keep = new List<int>(live);
            keep.Sort();
            foreach (int n in keep)
            {
                // The offsets recorded here become the new xref entries, each written with
                // generation 0.
                np[n] = m1.Position;
                int[] sp = span[n];
                m1.Write(f, sp[0], sp[1] - sp[0]);
                m1.WriteByte((byte)'\n');
            }
            long tOff = m1.Position;
            var xr = new StringBuilder();
            xr.Append("xref\n0 ").Append(maxNum + 1).Append("\n");
            for (int i = 0; i <= maxNum; ++i)
            {
                long npp;
                // Entries are 10-digit offsets with \r\n endings, which gives each entry a fixed
                // 20 bytes.
                if (np.TryGetValue(i, out npp)) xr.Append(npp.ToString("0000000000")).Append(" 00000 n\r\n");
                else xr.Append("0000000000 65535 f\r\n");
            }
            // The original trailer dictionary is reused, so its Root and Info references still
            // point to the same object numbers.
            xr.Append("trailer\n").Append(trail.Trim()).Append("\nstartxref\n").Append(tOff).Append("\n%%EOF\n");
            byte[] tb = Encoding.ASCII.GetBytes(xr.ToString());
            m1.Write(tb, 0, tb.Length);
            return m1.ToArray();
        }

        /// <summary>
        /// Matches "N G R" as a whole, not starting inside a longer number and not followed by a
        /// letter or digit: "10 0 R" matches, but "1 0 RG" does not.
        /// </summary>
        static readonly Regex RefRx = new Regex(@"(?<![0-9])(\d+)\s+(\d+)\s+R(?![A-Za-z0-9])");
        /// <summary>
        /// Plain byte-by-byte search for an ASCII string; returns -1 when it is absent, and a
        /// negative start is clamped to 0.
        /// </summary>
        static int IndexOf(byte[] f, string what, int from)
        {
            byte[] b = Encoding.ASCII.GetBytes(what);
            for (int i = Math.Max(0, from); i <= f.Length - b.Length; ++i)
            {
                if (f[i] != b[0]) continue;
                int j = 1; while (j < b.Length && f[i + j] == b[j]) j++;
                if (j == b.Length) return i;
            }
            return -1;
        }
    }

    // Раскладка страниц по листам печати
    internal class PrSheet
    {
        /// <summary>
        /// Landscape picks the paper orientation; Mark is a poster tile label; Blank marks a
        /// booklet side with no pages.
        /// </summary>
        public bool Landscape;
        public List<PrCell> Cells = new List<PrCell>();
        public string Mark;
        public bool Blank;
    }
    /// <summary>
    /// Dest is where the page is drawn in printable-area points, Clip bounds the drawing, Rot is 1
    /// when width and height are swapped, and Frame asks for a border.
    /// </summary>
    internal class PrCell { public int Page; public RectangleF Dest, Clip; public int Rot; public bool Frame; }
    internal class PrOptions
    {
        /// <summary>
        /// Mode chooses the layout in Build; Scale is used by Single, with Custom as the percentage
        /// for Scale 3.
        /// </summary>
        public int Mode, Scale, Custom = 100;
        public bool PaperByPdf, ByColumns, Frames, BindRight;
        public int PerSheet = 2;
        /// <summary>
        /// Orient 0 chooses orientation automatically and 2 forces landscape; Sides 1 and 2
        /// restrict a booklet to fronts or backs.
        /// </summary>
        public int Sides, Orient;
        public bool Gray;
        /// <summary>
        /// Poster is a percentage enlargement and Overlap is in millimetres.
        /// </summary>
        public int Poster = 200, Overlap = 10;
        public bool PosterMarks = true, Annots = true;
    }

    internal static class PrLayout
    {
        // План листов: какие страницы и где лежат на каждом листе

        const float Mm = 2.8346457f;

        /// <summary>
        /// size gives a page's size in points and area(landscape) the printable area; the ints are
        /// opaque page values passed through into the cells.
        /// </summary>
        public static List<PrSheet> Build(List<int> pages, Func<int, SizeF> size, Func<bool, SizeF> area, PrOptions o)
        {
            List<PrSheet> res = new List<PrSheet>();
            if (pages.Count == 0) return res;
            if (o.Mode == 1) NUp(res, pages, size, area, o);
            else if (o.Mode == 2) Booklet(res, pages, size, area, o);
            else if (o.Mode == 3) Poster(res, pages, size, area, o);
            else foreach (int p in pages) res.Add(Single(p, size(p), area, o));
            return res;
        }

        static bool SheetLandscape(SizeF page, PrOptions o)
        {
            return o.Orient == 2 || (o.Orient == 0 && page.Width > page.Height);
        }

        static PrSheet Single(int p, SizeF ps, Func<bool, SizeF> area, PrOptions o)
        {
            bool land = SheetLandscape(ps, o);
            SizeF a = area(land);
            float nat = Math.Min(a.Width / ps.Width, a.Height / ps.Height);
            // Scale 1 prints at actual size, 2 only shrinks, 3 uses Custom percent (at least 1),
            // and anything else fits the page to the area. Example: 595x842 on 567x814 gives nat =
            // min(0.953, 0.967) = 0.953.
            float sc = o.Scale == 1 ? 1f : o.Scale == 2 ? Math.Min(1f, nat) : o.Scale == 3 ? Math.Max(1, o.Custom) / 100f : nat;
            float w = ps.Width * sc, h = ps.Height * sc;
            return new PrSheet { Landscape = land, Cells = { new PrCell { Page = p, Dest = new RectangleF((a.Width - w) / 2, (a.Height - h) / 2, w, h), Clip = new RectangleF(0, 0, a.Width, a.Height) } } };
        }

        // Сетку колонок и строк подбираем так, чтобы пустых полей было меньше
        static void Grid(int n, SizeF page, SizeF a, out int cols, out int rows, out bool rot)
        {
            List<int[]> all = new List<int[]>();
            // Every factorisation of n is tried, e.g. n = 4 gives 1x4, 2x2 and 4x1, each with and
            // without rotating the page.
            for (int d = 1; d <= n; ++d) if (n % d == 0) all.Add(new[] { d, n / d });
            cols = 1; rows = n; rot = false;
            float bestWaste = float.MaxValue;
            foreach (int[] g in all)
                for (int r = 0; r < 2; ++r)
                {
                    float cw = a.Width / g[0], ch = a.Height / g[1];
                    float pw = r == 1 ? page.Height : page.Width, ph = r == 1 ? page.Width : page.Height;
                    float s = Math.Min(cw / pw, ch / ph);
                    // Waste is the fraction of a cell left empty by the scaled page; rotated and
                    // very elongated grids get penalties, and on ties the first candidate wins.
                    float waste = 1 - pw * s * ph * s / (cw * ch);
                    if (r == 1) waste += 0.02f;
                    if (Math.Abs(g[0] - g[1]) > 3) waste += 0.30f; // вытянутые сетки — только если иначе совсем плохо
                    if (waste < bestWaste) { bestWaste = waste; cols = g[0]; rows = g[1]; rot = r == 1; }
                }
        }

        static void NUp(List<PrSheet> res, List<int> pages, Func<int, SizeF> size, Func<bool, SizeF> area, PrOptions o)
        {
            // At least two pages per sheet, and the first page's size decides the grid for all
            // sheets.
            int n = Math.Max(2, o.PerSheet);
            SizeF ps = size(pages[0]);
            bool land;
            if (o.Orient == 0)
            {
                int c1, r1, c2, r2; bool rot1, rot2;
                Grid(n, ps, area(false), out c1, out r1, out rot1);
                Grid(n, ps, area(true), out c2, out r2, out rot2);
                float pen = rot2 ? 0.05f : 0;
                // Landscape wins only if its waste, including a 0.05 penalty for a rotated grid,
                // is lower by more than 0.01.
                land = Waste(n, ps, area(true), c2, r2, rot2) + pen < Waste(n, ps, area(false), c1, r1, rot1) + (rot1 ? 0.05f : 0) - 0.01f;
            }
            else land = o.Orient == 2;
            SizeF a = area(land);
            int cols, rows; bool rot;
            Grid(n, ps, a, out cols, out rows, out rot);

            float gap = 11.338583f; // промежутки 4 мм
            float cw = (a.Width - gap * (cols - 1)) / cols, ch = (a.Height - gap * (rows - 1)) / rows;
            for (int i = 0; i < pages.Count; )
            {
                PrSheet sh = new PrSheet { Landscape = land };
                for (int k = 0; k < n && i + k < pages.Count; ++k)
                {
                    // Cells fill row by row, or column by column with ByColumns: on a 2x2 grid, k
                    // = 1 lands at column 1, row 0, or at column 0, row 1.
                    int c = o.ByColumns ? k / rows : k % cols, r = o.ByColumns ? k % rows : k / cols;
                    RectangleF cellR = new RectangleF(c * (cw + gap), r * (ch + gap), cw, ch);
                    // Fit decides rotation for each page separately, so mixed page sizes are still
                    // placed correctly.
                    sh.Cells.Add(Fit(pages[i + k], size(pages[i + k]), cellR, true, o.Frames));
                }
                res.Add(sh);
                i += n;
            }
        }

        static float Waste(int n, SizeF page, SizeF a, int cols, int rows, bool rot)
        {
            float cw = a.Width / cols, ch = a.Height / rows;
            float pw = rot ? page.Height : page.Width, ph = rot ? page.Width : page.Height;
            float s = Math.Min(cw / pw, ch / ph);
            return 1 - pw * s * ph * s / (cw * ch);
        }

        static PrCell Fit(int p, SizeF ps, RectangleF cell, bool rot, bool frame)
        {
            // A page is turned only when its orientation differs from the cell's and it is not
            // nearly square (sides differ by more than 1 pt).
            bool r = rot && Math.Abs(ps.Width - ps.Height) > 1 && ((ps.Width > ps.Height) != (cell.Width > cell.Height));
            float pw = r ? ps.Height : ps.Width, ph = r ? ps.Width : ps.Height;
            float s = Math.Min(cell.Width / pw, cell.Height / ph);
            float w = pw * s, h = ph * s;
            return new PrCell { Page = p, Dest = new RectangleF(cell.X + (cell.Width - w) / 2, cell.Y + (cell.Height - h) / 2, w, h), Clip = cell, Rot = r ? 1 : 0, Frame = frame };
        }

        // Брошюра: на каждой стороне листа по две страницы, листы складываются пополам.
        static void Booklet(List<PrSheet> res, List<int> pages, Func<int, SizeF> size, Func<bool, SizeF> area, PrOptions o)
        {
            // The page count is padded to a multiple of 4, and padding positions produce no cell.
            int bl = (pages.Count + 3) / 4 * 4;
            Func<int, int> pg = i => i < pages.Count ? pages[i] : -1; // -1 — пустая страница
            SizeF a = area(true);
            float hw = a.Width / 2;
            RectangleF left = new RectangleF(0f, 0, hw, a.Height), right = new RectangleF(hw, 0, hw, a.Height);
            for (int s = 0; s < bl / 4; ++s)
            {
                // Sheet s carries the outermost remaining pair. With 5 pages (padded to 8), sheet
                // 0's front holds indices 7 (empty) and 0 and its back 1 and 6 (empty); sheet 1
                // holds 5 (empty) and 2, then 3 and 4.
                int l = pg(bl - 1 - 2 * s), r = pg(2 * s), l2 = pg(2 * s + 1), r2 = pg(bl - 2 - 2 * s);
                // BindRight swaps left and right on both sides of the sheet.
                if (o.BindRight) { int t = l; l = r; r = t; t = l2; l2 = r2; r2 = t; }
                if (o.Sides != 2) res.Add(Side(l, r, left, right, size));
                if (o.Sides != 1) res.Add(Side(l2, r2, left, right, size));
            }
        }

        static PrSheet Side(int l, int r, RectangleF left, RectangleF right, Func<int, SizeF> size)
        {
            PrSheet sh = new PrSheet { Landscape = true };
            if (l >= 0) sh.Cells.Add(Fit(l, size(l), left, true, false));
            if (r >= 0) sh.Cells.Add(Fit(r, size(r), right, true, false));
            // A side is Blank only when both of its positions are padding.
            sh.Blank = l < 0 && r < 0;
            return sh;
        }

        // Плакат: страница в заданном масштабе, нарезанная на листы с перехлёстом

        static void Poster(List<PrSheet> res, List<int> pages, Func<int, SizeF> size, Func<bool, SizeF> area, PrOptions o)
        {
            float f = Math.Max(10, o.Poster) / 100f;
            // Overlap is converted from millimetres to points.
            float ov = Math.Max(0, o.Overlap) * Mm;
            foreach (int p in pages)
            {
                SizeF ps = size(p);
                bool land = o.Orient == 2 || (o.Orient == 0 && ps.Width > ps.Height);
                SizeF a = area(land);
                float w = ps.Width * f, h = ps.Height * f;
                // шаг не меньше 10 пунктов — иначе при перехлёсте больше листа листов было бы бесконечно много
                float stepX = Math.Max(10, a.Width - ov), stepY = Math.Max(10, a.Height - ov);
                // Sheets needed so that steps plus one overlap cover the scaled page. Example: A4
                // at 200% is 1190x1684; with a 567x814 area and 10 mm overlap, steps are 538.6 and
                // 785.7, giving 3x3 sheets. The 0.001 keeps an exact fit from adding a sheet.
                int cols = Math.Max(1, (int)Math.Ceiling((w - ov) / stepX - 0.001)), rows = Math.Max(1, (int)Math.Ceiling((h - ov) / stepY - 0.001));
                for (int r = 0; r < rows; ++r)
                    for (int c = 0; c < cols; ++c)
                    {
                        PrSheet sh = new PrSheet
                        {
                            Landscape = land,
                            // метки A1, B2…; строки после Z помечаются буквой Z
                            Mark = o.PosterMarks ? ((char)('A' + Math.Min(25, r))) + (c + 1).ToString() : null
                        };
                        // Shifting Dest by whole steps in the negative direction brings each
                        // tile's part of the page into the clipped area.
                        sh.Cells.Add(new PrCell { Page = p, Dest = new RectangleF(-c * stepX, -r * stepY, w, h), Clip = new RectangleF(0, 0, a.Width, a.Height) });
                        res.Add(sh);
                    }
            }
        }

        /// <summary>
        /// Returns the same per-page sheet count that Poster computes for that page size and area.
        /// </summary>
        public static int Tiles(SizeF ps, SizeF a, PrOptions o)
        {
            float f = Math.Max(10, o.Poster) / 100f, ov = Math.Max(0, o.Overlap) * Mm;
            float stepX = Math.Max(10, a.Width - ov), stepY = Math.Max(10, a.Height - ov);
            return Math.Max(1, (int)Math.Ceiling((ps.Width * f - ov) / stepX - 0.001)) * Math.Max(1, (int)Math.Ceiling((ps.Height * f - ov) / stepY - 0.001));
        }
    }
}
