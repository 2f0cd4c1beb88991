/*
 * Lifts stamps and signatures out of a full-page scan, manages embedded file attachments, exports
 * pages as images and builds an invisible OCR text layer. Scan work starts with ScanObj, which
 * finds the dominant image on a page. Seg8 then decodes and analyzes that image once and keeps the
 * result in seg8, reusing it while Gen or the image fingerprint is unchanged. WithDetected exposes
 * the found objects as extra PObj entries. Materialize and DetectedImage turn one of them back
 * into pixels, and Materialize also patches the scan in place and updates the cached fingerprint.
 * OCR words are written as render-mode-3 text that OcrLines later regroups into one entry per
 * line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor
{
    internal partial class PdfDoc : IDisposable
    {
        /// <summary>
        /// Separates ink from paper: it estimates the paper tone from the brightest pixels, then
        /// gives each pixel an alpha from its distance to that tone and un-blends its colour. It
        /// returns a new 32bpp ARGB bitmap that the caller must dispose.
        /// </summary>
        public static System.Drawing.Bitmap NoBackground(System.Drawing.Bitmap src)
        {
            int w = src.Width, h = src.Height;
            System.Drawing.Bitmap N = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The source is first drawn onto opaque white, so its transparent areas read as paper
            // rather than as zero-valued black.
            using (System.Drawing.Bitmap cs = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(cs)) { g.Clear(System.Drawing.Color.White); g.DrawImage(src, new System.Drawing.Rectangle(0, 0, w, h)); }
                System.Drawing.Imaging.BitmapData cd = cs.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                System.Drawing.Imaging.BitmapData nd = N.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    byte[] px = new byte[cd.Stride * h];
                    System.Runtime.InteropServices.Marshal.Copy(cd.Scan0, px, 0, px.Length);
                    int[] hist = new int[256]; int n = 0;
                    // Builds a luminance histogram from every second row and column, a quarter of
                    // the pixels. Bytes are stored B, G, R, A, and (B + 2G + R) / 4 stays within
                    // 0..255.
                    for (int y = 0; y < h; y += 2) for (int x = 0; x < w; x += 2) { int o = y * cd.Stride + x * 4; hist[(px[o] + px[o + 1] * 2 + px[o + 2]) / 4]++; }
                    foreach (int v in hist) n += v;
                    // Walks down from 255, adding whole bins until at least 30% of the samples are
                    // counted. Because of the post-decrement, bright ends one below the last bin
                    // taken: if bins 255..240 reach 30%, bright is 239, and only samples brighter
                    // than that are averaged below.
                    int bright = 255, acc = 0;
                    while (bright > 0 && acc < n * 0.30) acc += hist[bright--];
                    long sr = 0, sg = 0, sb = 0, ct = 0;           // средний тон фона
                    for (int y = 0; y < h; y += 2) for (int x = 0; x < w; x += 2)
                        { int o = y * cd.Stride + x * 4; if ((px[o] + px[o + 1] * 2 + px[o + 2]) / 4 <= bright) continue;
                          sb += px[o]; sg += px[o + 1]; sr += px[o + 2]; ct++; }
                    // When no sample is brighter than the cut, the background falls back to pure
                    // white.
                    int RR = ct > 0 ? (int)(sr / ct) : 255, GG = ct > 0 ? (int)(sg / ct) : 255, BB = ct > 0 ? (int)(sb / ct) : 255;
                    byte[] out_ = new byte[nd.Stride * h];
                    // Preset to transparent white, including the stride padding; only pixels
                    // with nonzero alpha are overwritten below.
                    for (int i = 0; i < out_.Length; i += 4) { out_[i] = out_[i + 1] = out_[i + 2] = 255; out_[i + 3] = 0; }
                    for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    {
                        int o = y * cd.Stride + x * 4, q = y * nd.Stride + x * 4;
                        int b = px[o], gr = px[o + 1], r = px[o + 2];
                        // Distance is the largest single-channel difference from the background
                        // tone, so a dark grey and a coloured stroke are treated alike.
                        int sat = Math.Max(Math.Abs(r - RR), Math.Max(Math.Abs(gr - GG), Math.Abs(b - BB)));
                        // The alpha ramp is linear between distances 22 and 82. For example, 40
                        // gives (18 * 255) / 60 = 76, and 82 or more gives full opacity.
                        int a = Math.Max(0, Math.Min(255, ((sat - 22) * 255) / 60));   // шум JPEG ниже порога остаётся прозрачным
                        if (a == 0) continue;
                        // Treats the pixel as ink laid over the background at this alpha and
                        // solves for the ink: with background 240, pixel 200 and alpha 76, af =
                        // 0.298 and the ink is 240 - 40 / 0.298 ≈ 106.
                        float af = a / 255f;
                        out_[q] = (byte)Math.Max(0, Math.Min(255, BB + (b - BB) / af));
                        out_[q + 1] = (byte)Math.Max(0, Math.Min(255, GG + (gr - GG) / af));
                        out_[q + 2] = (byte)Math.Max(0, Math.Min(255, RR + (r - RR) / af));
                        out_[q + 3] = (byte)a;
                    }
                    System.Runtime.InteropServices.Marshal.Copy(out_, 0, nd.Scan0, out_.Length);
                }
                finally { cs.UnlockBits(cd); N.UnlockBits(nd); }
            }
            return N;
        }

        // самый ЗНАЧИТЕЛЬНЫЙ (от 50% листа) объект С КАРТИНКОЙ
        static int ScanObj(IntPtr p, PageMap m, SizeF pageSize)
        {
            // Keeps the image object with the largest display-rect area, and the first one wins on
            // ties. The index counts only when that area exceeds half of pageSize: on a 595 × 842
            // page that means more than 250,495, otherwise the result is -1.
            int n = Pf.FPDFPage_CountObjects(p), best = -1; float bestA = 0;
            for (int i = 0; i < n; i++)
            {
                IntPtr o = Pf.FPDFPage_GetObject(p, i);
                if (Pf.FPDFPageObj_GetType(o) != Pf.PAGEOBJ_IMAGE) continue;     // только картинки
                float l, b, r, t;
                // Objects whose bounds cannot be read are skipped.
                if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0) continue;
                RectangleF d = m.DispRect(l, b, r, t); float a = d.Width * d.Height;
                if (a > bestA) { bestA = a; best = i; }
            }
            return bestA > pageSize.Width * pageSize.Height * 0.5f ? best : -1;
        }
        /// <summary>
        /// Hashes every seventh byte of the raw, still encoded image stream with an
        /// xor-and-multiply step, then mixes in the length. An empty stream gives 0, which Seg8
        /// treats as having no fingerprint.
        /// </summary>
        static long Fingerprint(IntPtr o)
        {
            uint n = Pf.FPDFImageObj_GetImageDataRaw(o, null, 0);
            if (n == 0) return 0;
            byte[] d = new byte[n]; Pf.FPDFImageObj_GetImageDataRaw(o, d, n);
            long h = 1469598103934665603L;
            for (int i = 0; i < d.Length; i += 7) h = (h ^ d[i]) * 1099511628211L;
            return h ^ n;
        }
        // в 32-битном процессе слишком большой скан листа не разбирается
        internal bool ScanTooBig32(int i)
        {
            // The check applies only in a 32-bit process. An index outside Pages is never reported
            // as too big.
            if (IntPtr.Size != 4 || i < 0 || i >= Pages.Length) return false;
            long px = 0;
            try
            {
                // px stays 0 when the page has no scan or the pixel-size query fails, and the
                // comparison below then reports false.
                ReadPage(i, (p, m) =>
                {
                    int k = ScanObj(p, m, Pages[i]);
                    if (k < 0) return 0;
                    uint w, h;
                    if (Pf.FPDFImageObj_GetImagePixelSize(Pf.FPDFPage_GetObject(p, k), out w, out h) != 0) px = (long)w * h;
                    return 0;
                });
            }
            catch { return false; }
            // Any failure while reading the page returns false above, so the limit never blocks on
            // an unreadable page.
            return px > ScanEditLimit32;
        }
        long ScanPrint(int i)                             // отпечаток картинки скана листа
        {
            long fp = 0;
            // fp stays 0 when the page has no scan image.
            ReadPage(i, (p, m) => { int k = ScanObj(p, m, Pages[i]);
                if (k >= 0) fp = Fingerprint(Pf.FPDFPage_GetObject(p, k)); return 0; });
            return fp;
        }
        // разбор скана листа; держится, пока страница и картинка не изменились
        ScanSeg Seg8(int i)
        {
            // This runs before the cache lookup, so in a 32-bit process an oversized scan yields
            // null even if a segmentation is cached.
            if (ScanTooBig32(i)) return null;
            ScanSeg s = seg8;
            // Fast path: same page and no document change since the analysis.
            if (s != null && s.Page == i && s.Gen == Gen) return s;
            // Gen has moved, but the scan's raw bytes hash the same, so the old analysis is
            // re-stamped with the current Gen instead of being redone. A Print of 0 never takes
            // this path.
            if (s != null && s.Page == i && s.Print != 0 && s.Print == ScanPrint(i)) { s.Gen = Gen; return s; }
            Bitmap full = null;
            Pf.Mx mx = default(Pf.Mx);
            PageMap map = null;
            double mm = 0;
            long print = 0;
            ReadPage(i, (p, m) =>
            {
                int k = ScanObj(p, m, Pages[i]);
                if (k < 0) return 0;
                IntPtr o = Pf.FPDFPage_GetObject(p, k);
                float l, b, r, t;
                Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t);
                RectangleF d = m.DispRect(l, b, r, t);
                bool masked;
                full = ImagePixels(doc, p, o, out masked);
                Pf.FPDFPageObj_GetMatrix(o, out mx);
                map = m;
                print = Fingerprint(o);
                // Pixels per millimetre along the long side, taking the display rect in points.
                // For example, 2480 px over an 842-point side gives 2480 / (842 / 72 * 25.4) ≈
                // 8.35.
                mm = Math.Max(full.Width, full.Height) / (Math.Max(d.Width, d.Height) / 72.0 * 25.4);   // пикселей на мм
                return 0;
            });
            if (full == null) return null;
            // The decoded bitmap is disposed as soon as the ScanSeg constructor returns.
            using (full)
            {
                // Rejects scans above 40 million pixels, and those under 2.5 px/mm, which is about
                // 63.5 dpi.
                if ((long)full.Width * full.Height > 40000000L || mm < 2.5) return null;
                s = new ScanSeg(full, mm) { Page = i, Gen = Gen, Mx = mx, Map = map, Print = print };
            }
            // seg8 is replaced only after Analyze returns, so an exception leaves the previous
            // cache in place.
            s.Analyze();
            seg8 = s;
            return s;
        }
        // the page's objects plus the stamps and signatures found on its scan
        List<PObj> WithDetected(int i, List<PObj> r)
        {
            ScanSeg s;
            // Any failure while segmenting leaves the page's object list as it was.
            try { s = Seg8(i); } catch { return r; }
            if (s == null) return r;
            foreach (SegObj o in s.Objs)
            {
                // The box is grown by s.Mm pixels, one millimetre, on every side; the +1 also
                // takes in the far pixel column and row.
                RectangleF box = s.DispRect(o.X0 - s.Mm, o.Y0 - s.Mm, o.X1 + 1 + s.Mm, o.Y1 + 1 + s.Mm);
                // Detected entries get indices offset by 2000000 to keep them apart from the
                // page's own object indices. SegId is what SegFor matches later.
                r.Add(new PObj { Index = 2000000 + o.Id, Type = 3, Box = box, Detected = true, Label = o.Label, Font = "", SegId = o.Id });
            }
            return r;
        }
        SegObj SegFor(int i, PObj o)
        {
            ScanSeg s = Seg8(i);
            if (s == null) return null;
            // Returns null when a newer analysis no longer holds that id.
            foreach (SegObj so in s.Objs) if (so.Id == o.SegId) return so;
            return null;
        }
        // печать вынимается из скана: на листе её место закрашивается, сама она ложится отдельной картинкой
        public int Materialize(int i, PObj o)
        {
            ScanSeg s = Seg8(i);
            SegObj so = SegFor(i, o);
            // Either a missing analysis or a vanished id means the page changed since the
            // selection, so the user is asked to select again.
            if (s == null || so == null) throw new Exception(Lng.T("лист изменился — выделите печать заново"));
            ScanSeg.Lifted lf = s.Lift(so, true);
            long newPrint = 0;
            bool done = WithPage(i, (p, m) =>
            {
                int k = ScanObj(p, m, Pages[i]);
                if (k < 0) return false;
                IntPtr img = Pf.FPDFPage_GetObject(p, k);
                bool masked;
                Bitmap bmp = ImagePixels(doc, p, img, out masked);
                try
                {
                    // A size mismatch means the image is no longer the one analyzed, and WithPage
                    // gets false.
                    if (bmp.Width != s.W || bmp.Height != s.H) return false;
                    Rectangle rc = new Rectangle(lf.X0, lf.Y0, lf.Wd, lf.Ht);
                    // Only the lifted rectangle is locked, so px and the offsets below are
                    // relative to its top-left corner.
                    BitmapData bd = bmp.LockBits(rc, ImageLockMode.ReadWrite, bmp.PixelFormat);
                    try
                    {
                        int bpp = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
                        byte[] px = new byte[bd.Stride * lf.Ht];
                        Marshal.Copy(bd.Scan0, px, 0, px.Length);
                        for (int t = 0; t < lf.Wd * lf.Ht; t++)
                        {
                            if (!lf.Changed[t]) continue;
                            // Tile index t maps to row t / Wd and column t % Wd. With Wd = 10, t =
                            // 12 lands at row 1, column 2, i.e. Stride + 2 * bpp.
                            int q = t / lf.Wd * bd.Stride + t % lf.Wd * bpp;
                            // Only the first three bytes of each pixel, in B, G, R order, are
                            // replaced; any fourth byte keeps its value.
                            px[q] = lf.NewBgr[t * 3]; px[q + 1] = lf.NewBgr[t * 3 + 1]; px[q + 2] = lf.NewBgr[t * 3 + 2];
                        }
                        Marshal.Copy(px, 0, bd.Scan0, px.Length);
                    }
                    finally { bmp.UnlockBits(bd); }
                    // An unmasked JPEG is re-encoded as JPEG at quality 92; anything else is
                    // stored as a bitmap.
                    if (IsJpeg(img) && !masked) LoadJpeg(p, img, Conv.Jpeg(bmp, 92));
                    else SetBitmap(p, img, bmp);
                    // The new hash goes into the cache below, so the next Seg8 accepts the edited
                    // scan through the fingerprint path.
                    newPrint = Fingerprint(img);
                }
                finally { bmp.Dispose(); }
                return true;
            });
            if (!done)
            {
                // On failure the lifted ink is released and the cache dropped, so the next call
                // re-reads the page.
                lf.Ink.Dispose();
                seg8 = null;
                throw new Exception(Lng.T("скан листа не найден"));
            }
            // The cached segmentation is updated to match the patched pixels before its
            // fingerprint is replaced.
            s.Apply(lf, so);
            s.Print = newPrint;
            Rectangle ib = lf.InkBox;
            int idx;
            using (Bitmap ink = lf.Ink.Clone(ib, PixelFormat.Format32bppArgb))
            {
                // InkBox is relative to the lifted tile, so the lift origin is added before
                // converting scan pixels to display coordinates.
                RectangleF box = s.DispRect(lf.X0 + ib.X, lf.Y0 + ib.Y, lf.X0 + ib.Right, lf.Y0 + ib.Bottom);
                // The cropped ink becomes a new type-3 object; PasteObj's returned index is what
                // the method returns.
                idx = PasteObj(i, new ObjClip { Type = 3, Bmp = ink, Size = box.Size }, box);
            }
            lf.Ink.Dispose();
            return idx;
        }
        public Bitmap DetectedImage(int i, PObj o)
        {
            ScanSeg s = Seg8(i);
            SegObj so = SegFor(i, o);
            if (s == null || so == null) return null;
            // Lift(false) is used here, and no page is written. Ink is disposed after cloning, and
            // the caller owns the returned clone.
            ScanSeg.Lifted lf = s.Lift(so, false);
            using (lf.Ink) return lf.Ink.Clone(lf.InkBox, PixelFormat.Format32bppArgb);
        }
        public static byte[] WithAttachments(byte[] file, List<KeyValuePair<string, byte[]>> files)
        {
            // The bytes go to a uniquely named temp file because PdfDoc is opened from a path.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "ConstructPDF-att-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
            System.IO.File.WriteAllBytes(tmp, file);
            try
            {
                using (PdfDoc p = new PdfDoc(tmp))
                    lock (Pdfium.Sync)
                    {
                        foreach (KeyValuePair<string, byte[]> f in files)
                        {
                            // Names are passed as UTF-16 with an explicit two-byte terminator.
                            IntPtr a = PfAttachments.FPDFDoc_AddAttachment(p.doc, Encoding.Unicode.GetBytes(f.Key + "\0"));
                            // One failed attachment throws, so no bytes are returned, and the temp
                            // file is still deleted in finally.
                            if (a == IntPtr.Zero || PfAttachments.FPDFAttachment_SetFile(a, p.doc, f.Value, (uint)f.Value.Length) == 0)
                                throw new Exception(Lng.T("PDFium не вложил файл «") + f.Key + "»");
                        }
                        return SaveBytes(p.doc, 1);
                    }
            }
            finally { try { System.IO.File.Delete(tmp); } catch { } }
        }
        public List<PdfAttach> ListAttachments()
        {
            List<PdfAttach> list = new List<PdfAttach>();
            lock (Pdfium.Sync)
            {
                int n = PfAttachments.FPDFDoc_GetAttachmentCount(doc);
                for (int i = 0; i < n; i++)
                {
                    IntPtr a = PfAttachments.FPDFDoc_GetAttachment(doc, i);
                    if (a == IntPtr.Zero) continue;
                    // Calling with a null buffer only asks for the length; a failed call records
                    // size 0.
                    uint len; long sz = PfAttachments.FPDFAttachment_GetFile(a, null, 0, out len) != 0 ? len : 0u;
                    // Index keeps PDFium's position, and null handles are skipped, so Index can
                    // differ from the position in the list.
                    list.Add(new PdfAttach { Name = AttName(a), Index = i, Size = sz });
                }
            }
            return list;
        }
        // даёт только байты
        public byte[] AttachmentBytes(int index)
        {
            lock (Pdfium.Sync)
            {
                IntPtr a = PfAttachments.FPDFDoc_GetAttachment(doc, index);
                // An index with no attachment gives an empty array.
                return a == IntPtr.Zero ? new byte[0] : AttBytes(a);
            }
        }

        // имя от PDF — за пределами папки не уходит
        public static string SafeAttachPath(string dir, string name)
        {
            if (string.IsNullOrEmpty(dir)) throw new Exception(Lng.T("папка не указана"));
            // Only the bare file name survives, so "../../x.exe" becomes "x.exe" before being
            // joined to the folder.
            string f = AttFileName(name);
            string rootRaw = System.IO.Path.GetFullPath(dir),
                   p = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootRaw, f)),
                   root = rootRaw.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                         + System.IO.Path.DirectorySeparatorChar;
            // root ends in exactly one separator, so "C:\out" does not accept "C:\outer\x". The
            // comparison ignores case.
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception(Lng.T("имя вложения указывает вне папки"));
            return p;
        }
        static string AttFileName(string s)   // только имя файла — без пути
        {
            if (string.IsNullOrEmpty(s)) return Lng.T("вложение");
            // Forward slashes become backslashes so GetFileName strips either kind of directory
            // part: "a/b/c.txt" gives "c.txt".
            s = s.Replace('/', '\\');
            s = System.IO.Path.GetFileName(s);
            // Empty, "." and ".." fall back to the default name.
            if (s.Length == 0 || s == "." || s == "..") return Lng.T("вложение");
            // Every character that is invalid in a file name becomes '_'.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length == 0 ? Lng.T("вложение") : s;
        }
        static string AttName(IntPtr a)
        {
            uint l = PfAttachments.FPDFAttachment_GetName(a, null, 0);
            // The length is in bytes and includes the two-byte terminator, so anything under 2 is
            // an empty name.
            if (l < 2) return Lng.T("вложение");
            byte[] b = new byte[l]; PfAttachments.FPDFAttachment_GetName(a, b, l);
            return AttFileName(Encoding.Unicode.GetString(b).TrimEnd('\0').Trim());
        }
        static byte[] AttBytes(IntPtr a)
        {
            // The first call only reports the length. A failure or a zero length gives an empty
            // array.
            uint l; if (PfAttachments.FPDFAttachment_GetFile(a, null, 0, out l) == 0 || l == 0) return new byte[0];
            byte[] b = new byte[l]; uint got;
            if (PfAttachments.FPDFAttachment_GetFile(a, b, l, out got) == 0) return new byte[0];
            // When fewer bytes arrive than were announced, only the delivered part is returned.
            if (got > 0 && got < l) { var t = new byte[(int)got]; Array.Copy(b, t, got); return t; }  // недобор отбросим
            return b;
        }
        public int SaveImages(int[] pages, string baseName, bool jpeg, int dpi)
        {
            int n = 0;
            foreach (int i in pages)
            {
                // Width in pixels is points × dpi / 72, at least 16: a 595-point page at 150 dpi
                // gives 1240.
                int w = Math.Max(16, (int)Math.Round(Pages[i].Width * dpi / 72f));
                using (Bitmap bmp = Render(i, w, Gen))
                {
                    // A page that fails to render aborts the loop, and files already written stay
                    // on disk.
                    if (bmp == null) throw new Exception(Lng.T("страница ") + (i + 1) + Lng.T(" не отрисовалась (слишком большая?)"));
                    // Flattening onto opaque white 24bpp drops transparency, which JPEG cannot
                    // hold anyway.
                    using (Bitmap bg = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
                    {
                        bg.SetResolution(dpi, dpi);
                        using (Graphics g = Graphics.FromImage(bg)) { g.Clear(Color.White); g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height); }
                        // Only multi-page exports get a page suffix, numbered from 1. Existing
                        // files with the same name are overwritten.
                        string name = baseName + (pages.Length > 1 ? Lng.T(" — стр. ") + (i + 1) : "") + (jpeg ? ".jpg" : ".png");
                        if (jpeg) System.IO.File.WriteAllBytes(name, Conv.Jpeg(bg, 90));
                        else bg.Save(name, ImageFormat.Png);
                        n++;
                    }
                }
            }
            return n;
        }

        public void InsertBlank(int index, float w, float h)
        {
            lock (Pdfium.Sync)
            {
                // The page is inserted at the zero-based index with its size in points.
                IntPtr page = Pdfium.FPDFPage_New(doc, index, w, h);
                if (page == IntPtr.Zero) throw new Exception(Lng.T("страница не создалась"));
                Pdfium.FPDFPage_GenerateContent(page);
                Pdfium.FPDF_ClosePage(page);
                // RefreshSizes runs so Pages and Count include the new page.
                RefreshSizes(); Modified = true;
            }
        }

        // страница «уже с текстом» — от трёх букв или цифр
        public bool PageHasText(int i)
        {
            try
            {
                PageText t = GetText(i);
                int letters = 0;
                // Returns as soon as the third letter or digit is seen.
                foreach (char c in t.Text) if (char.IsLetterOrDigit(c) && ++letters >= 3) return true;
                return false;
            }
            catch { return true; }   // страницу не прочитать — пустой её не считаем
        }
        public List<int> PagesWithoutText()
        {
            List<int> r = new List<int>();
            // Collects zero-based indices of pages that pass the PageHasText test as empty;
            // unreadable pages are never listed.
            for (int i = 0; i < Count; i++) if (!PageHasText(i)) r.Add(i);
            return r;
        }

        // самый лёгкий из подходящих системных шрифтов
        IntPtr OcrFont()
        {
            // When the special folder is unknown, the code falls back to the Fonts folder under
            // WINDIR.
            var sys = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (string.IsNullOrEmpty(sys) || !Directory.Exists(sys))
                sys = System.IO.Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Fonts");
            string best = null; long bestLen = long.MaxValue;
            // Among the listed files that exist, the smallest one on disk wins; files that cannot
            // be read are skipped.
            foreach (string n in new[] { "trebuc.ttf", "verdana.ttf", "georgia.ttf", "tahoma.ttf", "arial.ttf", "times.ttf" })
            {
                string p = System.IO.Path.Combine(sys, n);
                try { if (File.Exists(p)) { long len = new FileInfo(p).Length; if (len < bestLen) { best = p; bestLen = len; } } } catch { }
            }
            // When none exist, the file that FontFile resolves for Arial is used.
            if (best == null) best = FontFile("Arial", false, false, out _);
            IntPtr f;
            // Loaded fonts are cached by path, so each file is embedded into the document once.
            if (fonts.TryGetValue(best, out f)) return f;
            byte[] data = File.ReadAllBytes(best);
            // The final argument 1 asks PDFium to load the font as a CID font.
            f = Pf.FPDFText_LoadFont(doc, data, (uint)data.Length, Pf.FPDF_FONT_TRUETYPE, 1);
            if (f == IntPtr.Zero) throw new Exception(Lng.T("шрифт «") + System.IO.Path.GetFileName(best) + Lng.T("» не подключился"));
            fonts[best] = f; return f;
        }
        static int RemoveInvisible(IntPtr p)
        {
            int n = 0;
            // Walking backwards keeps the indices still to be visited valid after a removal.
            for (int i = Pf.FPDFPage_CountObjects(p) - 1; i >= 0; i--)
            {
                IntPtr o = Pf.FPDFPage_GetObject(p, i);
                // Render mode 3 draws text with neither fill nor stroke, which is how the OCR
                // layer stays invisible.
                if (o == IntPtr.Zero || Pf.FPDFPageObj_GetType(o) != Pf.PAGEOBJ_TEXT || PfTextRender.FPDFTextObj_GetTextRenderMode(o) != 3) continue;
                // An object is destroyed only after its removal from the page succeeds.
                if (Pf.FPDFPage_RemoveObject(p, o) != 0) { Pf.FPDFPageObj_Destroy(o); n++; }
            }
            return n;
        }
        public int AddOcrLayer(int i, List<OcrWord> words)
        {
            // прежний невидимый слой сначала убирается через Surgery
            List<int> old = new List<int>();
            // Indices of the existing invisible text are gathered under the lock, and the page is
            // closed in finally.
            lock (Pdfium.Sync)
            {
                IntPtr page = PageH(i);
                try
                {
                    int n = Pf.FPDFPage_CountObjects(page);
                    for (int k = 0; k < n; k++)
                    {
                        IntPtr o = Pf.FPDFPage_GetObject(page, k);
                        if (Pf.FPDFPageObj_GetType(o) == Pf.PAGEOBJ_TEXT && PfTextRender.FPDFTextObj_GetTextRenderMode(o) == 3) old.Add(k);
                    }
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
            // After Surgery, RemoveInvisible in the page callback clears any invisible text still
            // present.
            if (old.Count > 0) Surgery(i, old, null);
            return WithPage(i, (p, m) =>
            {
                RemoveInvisible(p);
                IntPtr f = OcrFont();
                int added = 0;
                foreach (OcrWord w in words)
                {
                    // Empty words and boxes 0.5 units or less in either direction are skipped.
                    if (string.IsNullOrEmpty(w.Text) || w.Box.Width <= 0.5f || w.Box.Height <= 0.5f) continue;
                    IntPtr o = Pf.FPDFPageObj_CreateTextObj(doc, f, 10f);
                    if (o == IntPtr.Zero) continue;
                    Pf.FPDFText_SetText(o, w.Text);
                    PfTextRender.FPDFTextObj_SetTextRenderMode(o, 3);
                    // слово растягивается по рамке, найденной распознаванием
                    float l, b, r, t;
                    // The natural extent of the 10-point text is measured first, and objects with
                    // no measurable extent are destroyed.
                    if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0 || r - l <= 0 || t - b <= 0)
                    { Pf.FPDFPageObj_Destroy(o); continue; }
                    // Scale factors stretch that extent onto the OCR box: 20 points of text in a
                    // 50-wide box gives sx = 2.5.
                    double sx = w.Box.Width / (r - l), sy = w.Box.Height / (t - b);
                    // Offsets account for the glyph bounds not starting at zero, so the scaled
                    // text's left and bottom edges meet the box's.
                    double left = w.Box.X - l * sx, bot = w.Box.Bottom + b * sy;   // bot — позиция ЭКРАННОЙ нижней границы
                    // In the transform below, sy is negated because display y grows downward (bot
                    // is the lower screen edge) while the map converts to PDF user space.
                    PD u = m.ToUser(left, bot);
                    // пользовательский размер — 10 пт, масштаб сверх этого в матрице
                    Pf.FPDFPageObj_Transform(o, sx * m.Ux, sx * m.Uy, -sy * m.Vx, -sy * m.Vy, u.X, u.Y);
                    // The count of inserted words is what AddOcrLayer returns.
                    Pf.FPDFPage_InsertObject(p, o); added++;
                }
                return added;
            });
        }

        // картинка для распознавания: не больше 9000 px по длинной стороне
        public Bitmap RenderForOcr(int i, int dpi, out float px)
        {
            SizeF s = Pages[i];
            float scale = dpi / 72f;
            float maxv = 9000f;
            // The dpi scale is capped so the long side stays at 9000 px. A 1190-point side at 600
            // dpi would be 9917 px, so the scale drops to about 7.56.
            scale = Math.Min(scale, maxv / Math.Max(s.Width, s.Height));
            // The scale actually used is handed back, so the caller can convert OCR pixel boxes to
            // points.
            px = scale;
            int w = Math.Max(16, (int)Math.Round(s.Width * scale));
            return Render(i, w, Gen);
        }
        // скрытый распознанный текст собирается в строки — одна запись на строку, а не на слово
        static List<PObj> OcrLines(List<PObj> list)
        {
            // Only hidden text objects are regrouped; all other entries pass through unchanged.
            List<PObj> ids = list.FindAll(o => o.Hidden && o.Type == Pf.PAGEOBJ_TEXT);
            if (ids.Count == 0) return list;
            List<PObj> result = list.FindAll(o => !(o.Hidden && o.Type == Pf.PAGEOBJ_TEXT));
            // Sorting by vertical centre lets one pass build the rows.
            ids.Sort((a, b) => (a.Box.Y + a.Box.Height / 2).CompareTo(b.Box.Y + b.Box.Height / 2));
            var rows = new List<List<PObj>>(); List<PObj> cur = null; float cy = 0, ch = 0;
            foreach (PObj o in ids)
            {
                float y = o.Box.Y + o.Box.Height / 2;        // середины знаков близки даже при подпрыге букв
                // A word joins the current row when its centre is within 45% of the larger height;
                // with height 10, centres 100 and 104 merge. The row centre is a running mean.
                if (cur != null && Math.Abs(y - cy) <= Math.Max(ch, o.Box.Height) * 0.45f)
                { cur.Add(o); cy = (cy * (cur.Count - 1) + y) / cur.Count; ch = Math.Max(ch, o.Box.Height); }
                else { rows.Add(cur = new List<PObj> { o }); cy = y; ch = o.Box.Height; }
            }
            List<List<PObj>> runs = new List<List<PObj>>();
            foreach (List<PObj> row in rows)
            {
                row.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
                float h = 0; foreach (PObj o in row) h += o.Box.Height; h /= row.Count;
                List<PObj> cur2 = null; float right = 0;
                foreach (PObj o in row)
                {
                    // разрыв больше двух высот строки — другая колонка
                    if (cur2 == null || o.Box.X - right > h * 2.2f) runs.Add(cur2 = new List<PObj>());
                    cur2.Add(o); right = Math.Max(right, o.Box.Right);
                }
            }
            foreach (List<PObj> l in runs)
            {
                l.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
                RectangleF u = Union(l); var parts = new List<int>(); var sb = new System.Text.StringBuilder();
                foreach (PObj o in l) { parts.Add(o.Index); if (sb.Length > 0) sb.Append(' '); sb.Append(o.Text.Trim()); }
                // The line takes the smallest index of its words, so it sorts where its
                // first-stored word did.
                int min = int.MaxValue; foreach (int x in parts) min = Math.Min(min, x);
                // Each run becomes one hidden type-1 entry whose Parts keep the original word
                // indices and whose text is the words joined with single spaces.
                result.Add(new PObj { Index = min, Type = 1, Hidden = true, Parts = parts, Box = u,
                    Text = sb.ToString(), Size = u.Height / 0.88f, Font = Lng.T("распознанный текст") });
            }
            result.Sort((a, b) => a.Index.CompareTo(b.Index));
            return result;
        }
        static RectangleF Union(List<PObj> l)
        {
            // The list must not be empty; the first box is merged twice, which changes nothing.
            RectangleF r = l[0].Box; foreach (PObj o in l) r = RectangleF.Union(r, o.Box); return r;
        }
        // грубая оценка по выборке: бумага (самая светлая) и чернила (самые тёмные)
        static void Sample(Bitmap b, out Color bg, out Color fg)
        {
            var lum = new List<int>(); var px = new List<Color>();
            // The step keeps about 40,000 samples: a 4000 × 3000 image gives a step of 300.
            int step = Math.Max(1, b.Width * b.Height / 40000);
            for (int i = 0; i < b.Width * b.Height; i += step)
            {
                var c = b.GetPixel(i % b.Width, i / b.Width);
                // Luminance uses 30/59/11 weights on R, G and B.
                px.Add(c); lum.Add(c.R * 30 + c.G * 59 + c.B * 11);
            }
            var idx = new List<int>(); for (int i = 0; i < px.Count; i++) idx.Add(i);
            idx.Sort((x, y) => lum[x].CompareTo(lum[y]));
            Func<int, int, Color> avg = (a1, z1) =>
            {
                long R = 0, G = 0, B = 0; int n = 0;
                for (int i = a1; i < z1; i++) { var c = px[idx[i]]; R += c.R; G += c.G; B += c.B; n++; }
                return n == 0 ? Color.White : Color.FromArgb((int)(R / n), (int)(G / n), (int)(B / n));
            };
            int N = px.Count;
            // Paper is the mean of the brightest 45% of samples.
            bg = avg((int)(N * 0.55), N);
            // Ink is the mean of the darkest 4%, at least one sample.
            fg = avg(0, Math.Max(1, (int)(N * 0.04)));
            // Ink whose channels sum above 420 (mean above 140) is too light to trust, so black is
            // used instead.
            if (fg.R + fg.G + fg.B > 420) fg = Color.Black;
        }
    }
}
