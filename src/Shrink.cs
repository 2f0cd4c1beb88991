/*
 * Recompresses raster images inside a PDF through Pdfium, then passes the saved bytes to
 * PdfGc.Compact. Run loads the document from unmanaged memory and walks each page's image objects.
 * For each image, One decides whether to downsample and re-encode it as JPEG; Run then regenerates
 * page content and saves. ToSize repeats Run over a ladder of ever lower levels until the output
 * fits a byte limit. Pdfium calls are wrapped in Pdfium.Sync, and a progress callback returning
 * false cancels with a null result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Сжатие: перекодировать картинки внутри PDF (FPDFImageObj_LoadJpegFileInline) и выбросить
    // мёртвые объекты. Три уровня — сколько отдать качества взамен размера.
    internal static class Shrink
    {
        /// <summary>
        /// Names, Notes, Dpi, Q and Bpp are parallel arrays indexed by mode 0 to 2, mildest first.
        /// </summary>
        public static readonly string[] Names = { Lng.T("Слабое"), Lng.T("Среднее"), Lng.T("Сильное") };
        public static readonly string[] Notes = {
            Lng.T("Картинки крупнее 300 точек на дюйм — до 300, качество JPEG высокое. На глаз и при печати разницы нет."),
            Lng.T("Картинки до 150 точек на дюйм — для почты, СБИС, ЕИС. Текст сканов читается свободно."),
            Lng.T("Картинки до 100 точек на дюйм и сильнее JPEG — для тяжёлых сканов, когда важен размер.") };
        static readonly int[] Dpi = { 300, 150, 100 };
        static readonly int[] Q = { 85, 68, 50 };
        /// <summary>
        /// Bpp is compared against the raw JPEG bytes per pixel, and a bound of 99 at the mildest
        /// level leaves JPEG images to the resolution and gray tests.
        /// </summary>
        static readonly double[] Bpp = { 99, 0.30, 0.18 }; // выше порога JPEG-объект тоже пересжимается

        const int GrayBitmap = 1; // FPDFBitmap_Gray

        /// <summary>
        /// Images counts image objects seen, and Changed counts those replaced; Before and After
        /// are byte lengths, and Fits is settled by ToSize.
        /// </summary>
        public class Result
        {
            public byte[] Data;
            public int Images, Changed;
            public long Before, After;
            public string Level;
            public bool Fits = true;
        }

        public class Level
        {
            public int Dpi;
            public int Q;
            public double Bpp;
            public bool Gray;
            public string Name;
        }

        /// <summary>
        /// A mode outside 0 to 2 throws IndexOutOfRangeException, and Gray stays false.
        /// </summary>
        public static Level Lv(int mode)
        {
            return new Level { Dpi = Dpi[mode], Q = Q[mode], Bpp = Bpp[mode], Name = Names[mode] };
        }

        public static Result Run(byte[] src, int mode, Func<int, int, bool> progress)
        {
            return Run(src, Lv(mode), progress);
        }

        // До лимита размера: лестница уровней от лучшего к худшему. Возвращается первый уместившийся
        // результат, а если не уместился ни один — самый маленький.
        public static Result ToSize(byte[] src, long max, bool gray, Func<int, int, bool> progress)
        {
            // The ladder lowers resolution and JPEG quality together. Progress is scaled over the
            // whole ladder, so level i reports progress(i*t + d, 8*t); example: the third level,
            // page 5 of 10, reports 25 of 80.
            var ladder = new[] {
                new Level { Dpi = 300, Q = 85, Bpp = 99, Name = Lng.T("300 точек") },
                new Level { Dpi = 200, Q = 75, Bpp = 0.40, Name = Lng.T("200 точек") },
                new Level { Dpi = 150, Q = 68, Bpp = 0.30, Name = Lng.T("150 точек") },
                new Level { Dpi = 150, Q = 55, Bpp = 0.22, Name = Lng.T("150 точек, JPEG 55") },
                new Level { Dpi = 120, Q = 50, Bpp = 0.18, Name = Lng.T("120 точек") },
                new Level { Dpi = 100, Q = 42, Bpp = 0.14, Name = Lng.T("100 точек") },
                new Level { Dpi = 85, Q = 35, Bpp = 0.10, Name = Lng.T("85 точек") },
                new Level { Dpi = 72, Q = 30, Bpp = 0.08, Name = Lng.T("72 точки") },
            };
            // A file already within the limit, with no gray conversion asked, comes back untouched
            // without opening Pdfium.
            if (src.Length <= max && !gray)
                return new Result { Data = src, Before = src.Length, After = src.Length, Fits = true, Level = Lng.T("без сжатия") };
            Result best = null;
            for (int i = 0; i < ladder.Length; i++)
            {
                Level lv = ladder[i];
                lv.Gray = gray;
                // A per-iteration copy of i, so each progress lambda sees its own level.
                int step = i;
                var r = Run(src, lv, progress == null ? (Func<int, int, bool>)null :
                    (int d, int t) => progress(step * t + d, ladder.Length * t));
                if (r == null) return null;
                r.Level = lv.Name + (gray ? Lng.T(", серый") : "");
                // best tracks the smallest output so far; the first level that fits is returned at
                // once, otherwise the smallest result is returned with Fits set to false.
                if (best == null || r.After < best.After) best = r;
                if (r.After <= max) { r.Fits = true; return r; }
            }
            best.Fits = best.After <= max;
            return best;
        }

        // progress(готово, всего) → false: отмена
        public static Result Run(byte[] src, Level lv, Func<int, int, bool> progress)
        {
            var res = new Result { Before = src.Length };
            // At least one byte is allocated so an empty input still gets a valid pointer. The
            // document reads from this memory, so it is freed only after CloseDocument.
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(1, src.Length));
            Marshal.Copy(src, 0, buf, src.Length);
            IntPtr doc;
            lock (Pdfium.Sync) doc = Pf.FPDF_LoadMemDocument64(buf, (UIntPtr)(ulong)src.Length, null);
            if (doc == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buf);
                throw new Exception(Lng.T("файл не открылся для сжатия"));
            }
            try
            {
                int n;
                lock (Pdfium.Sync) n = Pdfium.FPDF_GetPageCount(doc);
                for (int i = 0; i < n; i++)
                {
                    // Progress is reported before each page as (i, n); cancelling returns null,
                    // and the finally block still closes the document.
                    if (progress != null && !progress(i, n)) return null;
                    lock (Pdfium.Sync)
                    {
                        IntPtr page = Pdfium.FPDF_LoadPage(doc, i);
                        if (page == IntPtr.Zero) continue;
                        bool changed = false;
                        try
                        {
                            int objs = Pf.FPDFPage_CountObjects(page);
                            bool hadImg = false;
                            for (int j = 0; j < objs; j++)
                            {
                                var o = Pf.FPDFPage_GetObject(page, j);
                                if (Pf.FPDFPageObj_GetType(o) != Pf.FPDF_PAGEOBJ_IMAGE) continue;
                                res.Images++;
                                hadImg = true;
                                // A failing image is skipped so that the rest of the page still
                                // goes on; the error is printed only when CPDF_DEBUG is set.
                                try { if (One(page, o, lv)) { changed = true; res.Changed++; } }
                                catch (Exception x) { if (Environment.GetEnvironmentVariable("CPDF_DEBUG") != null) Console.WriteLine("page " + i + ": " + x); }
                            }
                            // Content is regenerated when this page changed, or when an earlier
                            // page changed and this one has images; each image first gets an
                            // identity transform, which leaves its matrix unchanged.
                            if (changed || (res.Changed > 0 && hadImg))
                            {
                                for (int j = 0; j < objs; j++)
                                {
                                    var o = Pf.FPDFPage_GetObject(page, j);
                                    if (Pf.FPDFPageObj_GetType(o) == Pf.FPDF_PAGEOBJ_IMAGE)
                                        Pf.FPDFPageObj_Transform(o, 1, 0, 0, 1, 0, 0);
                                }
                                Pf.FPDFPage_GenerateContent(page);
                            }
                        }
                        finally { Pdfium.FPDF_ClosePage(page); }
                    }
                }
                lock (Pdfium.Sync) res.Data = PdfDoc.SaveBytes(doc);
                // If Compact throws, Pdfium's saved output is kept as it is.
                try { res.Data = PdfGc.Compact(res.Data); } catch { }
            }
            finally
            {
                lock (Pdfium.Sync) Pf.FPDF_CloseDocument(doc);
                Marshal.FreeHGlobal(buf);
            }
            // Файл не уменьшился — отдаём исходник; серый результат остаётся, если картинки менялись.
            if (res.Data.Length >= src.Length && (!lv.Gray || res.Changed <= 0))
            {
                // With CPDF_DEBUG set, the larger output is returned so it can be inspected.
                if (Environment.GetEnvironmentVariable("CPDF_DEBUG") == null) res.Data = src;
            }
            res.After = res.Data.Length;
            return res;
        }

        // JBIG2, CCITT и JPX, прозрачные и однобитные картинки не трогаем. Остальное пересжимается,
        // если разрешение выше уровня, JPEG тяжелее порога, нужен серый или уровень ниже 300 точек.
        static bool One(IntPtr p, IntPtr o, Level lv)
        {
            if (Pf.FPDFPageObj_HasTransparency(o) != 0) return false;       // маска прозрачности — не трогаем
            // The filter names come back space-separated, so a substring test finds a filter
            // anywhere in the chain.
            string f = " " + PdfDocFilter(o);
            if (f.Contains("JBIG2") || f.Contains("CCITT") || f.Contains("JPX")) return false;
            Pf.ImgMeta meta = new Pf.ImgMeta();
            bool hasMeta = Pf.FPDFImageObj_GetImageMetadata(o, p, out meta) != 0;
            if (hasMeta && meta.Bpp <= 1) return false;                      // однобитная картинка
            uint pw, ph;
            // Images whose size can't be read, or under 16 pixels on either side, are skipped.
            if (Pf.FPDFImageObj_GetImagePixelSize(o, out pw, out ph) == 0 || pw < 16 || ph < 16) return false;
            Pf.Mx m; Pf.FPDFPageObj_GetMatrix(o, out m);
            // The displayed size in points is the length of the matrix's column vectors; dpi takes
            // the larger axis ratio. Example: 2480 px shown over 595 pt is 8.26 in, about 300 dpi.
            double wPt = Math.Sqrt(m.A * m.A + m.B * m.B), hPt = Math.Sqrt(m.C * m.C + m.D * m.D);
            if (wPt < 1 || hPt < 1) return false;
            double dpi = Math.Max(pw / (wPt / 72.0), ph / (hPt / 72.0));
            // With a null buffer the call returns only the length of the encoded data.
            uint raw = Pf.FPDFImageObj_GetImageDataRaw(o, null, 0);
            bool jpeg = f.Contains("DCTDecode");
            // Allows 10% slack: at 150 dpi only images above 165 are downscaled. A JPEG is
            // re-encoded when its bytes per pixel exceed the level's Bpp; example: 400000 bytes
            // for 1000×1000 gives 0.40 > 0.30. Other encodings are re-encoded at any level below
            // 300.
            bool tooBig = dpi > lv.Dpi * 1.10;
            bool mustRe = jpeg ? (double)raw / (pw * ph) > lv.Bpp : lv.Dpi < 300;
            // Серый: всё, что ещё не в DeviceGray.
            bool toGray = lv.Gray && !(meta.ColorSpace == Pf.FPDF_COLORSPACE_DEVICEGRAY);
            if (!tooBig && !mustRe && !toGray) return false;
            // Scales only when the image is too dense; example: 300 dpi at level 150 gives k =
            // 0.5, so 2480 px becomes 1240.
            double k = tooBig ? lv.Dpi / dpi : 1.0;
            int nw = Math.Max(1, (int)Math.Round(pw * k)), nh = Math.Max(1, (int)Math.Round(ph * k));
            IntPtr bm = Pf.FPDFImageObj_GetBitmap(o);
            if (bm == IntPtr.Zero) return false;
            byte[] data;
            // A bitmap in Pdfium's gray format skips the color matrix and goes through GrayJpeg.
            bool bitonal = Pf.FPDFBitmap_GetFormat(bm) == GrayBitmap;
            using (var src = PdfDoc.FromFpdf(bm, false))
            {
                Pf.FPDFBitmap_Destroy(bm);
                using (var dst = new Bitmap(nw, nh, PixelFormat.Format24bppRgb))
                using (var g = Graphics.FromImage(dst))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    using (var ia = new ImageAttributes())
                    {
                        // Mirrored edge sampling keeps bicubic filtering from pulling in dark
                        // pixels beyond the border.
                        ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        // Серый по яркости (веса BT.601), а не по арифметическому среднему.
                        if (lv.Gray && !bitonal)
                            ia.SetColorMatrix(new ColorMatrix(new[] {
                                new[] { 0.299f, 0.299f, 0.299f, 0f, 0 },
                                new[] { 0.587f, 0.587f, 0.587f, 0f, 0 },
                                new[] { 0.114f, 0.114f, 0.114f, 0f, 0 },
                                new[] { 0f, 0f, 0f, 1f, 0 },
                                new[] { 0f, 0f, 0f, 0f, 1 } }));
                        g.DrawImage(src, new Rectangle(0, 0, nw, nh), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
                    }
                    data = bitonal || lv.Gray ? GrayJpeg(dst, lv.Q) : Conv.Jpeg(dst, lv.Q);
                }
            }
            if (Environment.GetEnvironmentVariable("CPDF_DEBUG") != null) Console.WriteLine("img " + pw + "x" + ph + " dpi " + (int)dpi + " raw " + raw + " -> " + data.Length);
            // A new JPEG is kept only under 90% of the raw size, except a gray conversion of a
            // color bitmap, which may reach 130%. Example: for raw 100000, color needs under 90000
            // and gray under 130000.
            if (data.Length >= raw * 0.9 && !(lv.Gray && !bitonal && data.Length < raw * 1.3)) return false;
            PdfDocLoadJpeg(p, o, data);
            return true;
        }

        static byte[] GrayJpeg(Bitmap b, int q)
        {
            return Conv.Jpeg(b, q);
        }

        /// <summary>
        /// Reads each filter name into a 64-byte buffer, trims trailing NULs, and joins the names
        /// with spaces.
        /// </summary>
        static string PdfDocFilter(IntPtr o)
        {
            var sb = new System.Text.StringBuilder();
            int c = Pf.FPDFImageObj_GetImageFilterCount(o);
            for (int i = 0; i < c; i++)
            {
                var buf = new byte[64];
                uint n = Pf.FPDFImageObj_GetImageFilter(o, i, buf, (uint)buf.Length);
                if (n > 0) sb.Append(Encoding.ASCII.GetString(buf, 0, (int)Math.Min(n, 64)).TrimEnd('\0')).Append(' ');
            }
            return sb.ToString();
        }

        static void PdfDocLoadJpeg(IntPtr p, IntPtr o, byte[] data)
        {
            // Pdfium pulls the JPEG through this callback; a request past the end of the data
            // returns 0.
            Pdfium.GetBlockFn cb = (param, pos, buf, size) =>
            {
                if ((long)pos + size > data.Length) return 0;
                Marshal.Copy(data, (int)pos, buf, (int)size);
                return 1;
            };
            var fa = new Pdfium.FileAccess { FileLen = (uint)data.Length, GetBlock = cb, Param = IntPtr.Zero };
            var arr = new[] { p };
            if (Pf.FPDFImageObj_LoadJpegFileInline(arr, 1, o, ref fa) == 0)
                throw new Exception(Lng.T("картинка не заменилась"));
            // Keeps the delegate reachable until the native call has returned.
            GC.KeepAlive(cb);
        }

        /// <summary>
        /// Uses 1024-based units, with more decimals for small values. Example: 5000 gives "4.9 КБ"
        /// and 3500000 gives "3.34 МБ".
        /// </summary>
        public static string Size(long b)
        {
            if (b < 1024) return b + Lng.T(" Б");
            if (b < 1024 * 1024) return (b / 1024.0).ToString(b < 10240 ? "0.0" : "0") + Lng.T(" КБ");
            return (b / (1024.0 * 1024)).ToString(b < 10 * 1024 * 1024 ? "0.00" : "0.0") + Lng.T(" МБ");
        }
    }
}
