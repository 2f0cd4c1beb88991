/*
 * Copies, pastes and cuts page objects, saves chosen pages to a temporary file, reads signature
 * data and redacts regions of a PDFium-backed document. Each PDFium call runs inside
 * lock(Pdfium.Sync), and every page handle opened with PageH is closed in a finally block. Edits
 * go through WithPage, which supplies a page handle and a PageMap that converts between display
 * rectangles and PDF user space. Redact strips or covers the content under the stamps on one page.
 * RedactChecked runs it as a ladder of up to three attempts per page, reloads saved bytes between
 * attempts and restores the original bytes when an attempt fails or the caller cancels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PdfEditor
{
    internal partial class PdfDoc : IDisposable
    {
        // text stays text, images keep their pixels (the JPEG bytes when shown
        // unchanged); anything else is rendered at 300 dpi
        public ObjClip CopyObj(int i, int idx)
        {
            {
                // rB holds the object's bounds in display coordinates. rNeed marks objects that
                // are neither text nor image; they are rendered only after the lock block has
                // closed the page.
                RectangleF rB = RectangleF.Empty; bool rNeed = false;
                ObjClip cl;
                lock (Pdfium.Sync)
                {
                    // The page handle P, and the text page if one was loaded, are closed in the
                    // finally below on every path, including when an exception is thrown.
                    PageMap M = Map(i); IntPtr P = PageH(i);
                    IntPtr tp = IntPtr.Zero;
                    try
                    {
                        IntPtr o = ObjAt(P, idx);
                        int t = Pf.FPDFPageObj_GetType(o);
                        float l, b, r, tt;
                        Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out tt);
                        rB = M.DispRect(l, b, r, tt);
                        // In PDFium's type codes, text is 1 and image is 3. The clip's Type is 1
                        // for text and 3 for every other object, so paths and other objects are
                        // returned as bitmaps.
                        cl = new ObjClip { Type = t == Pf.PAGEOBJ_TEXT ? 1 : 3, Size = rB.Size };
                        if (t == Pf.PAGEOBJ_TEXT)
                        {
                            // The text page is loaded only for text objects, because FillObj reads
                            // the string and font through it. For other types tp stays zero, so
                            // the finally block skips closing it.
                            tp = Pf.FPDFText_LoadPage(P);
                            var po = new PObj(); FillObj(po, o, tp);
                            cl.Text = po.Text; cl.Font = po.Font; cl.FontSize = po.Size;
                            cl.Color = po.Color; cl.Bold = po.Bold; cl.Italic = po.Italic;
                        }
                        else if (t == 3)
                        {
                            Pf.Mx mx; Pf.FPDFPageObj_GetMatrix(o, out mx);
                            bool invert, keep;
                            // ImagePixels returns the stored pixels and reports whether they are
                            // inverted. AsShown turns them into the orientation the matrix
                            // displays and sets keep when no change was needed.
                            Bitmap raw = ImagePixels(doc, P, o, out invert);
                            Bitmap show = AsShown(raw, M, mx, out keep);
                            // The original JPEG bytes are reused only when the shown image equals
                            // the stored one and is not inverted. In that case the bitmap is no
                            // longer needed and is disposed; otherwise the clip keeps the bitmap
                            // as shown.
                            if (keep && !invert && IsJpeg(o))
                            {
                                cl.Jpeg = RawData(o);
                                show.Dispose();
                            }
                            else cl.Bmp = show;
                        }
                        else rNeed = true;
                    }
                    finally
                    {
                        if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                        Pdfium.FPDF_ClosePage(P);
                    }
                }
                // For example, a path with 100×50 display-unit bounds is returned as a bitmap of
                // that region rendered at 300 dpi.
                if (rNeed) cl.Bmp = RenderRegion(i, rB, 300);
                return cl;
            }
        }
        /// <summary>
        /// Inserts a clip into display rectangle r on page i and returns the new object's index,
        /// taken as the object count minus one because new objects are appended last. Text goes
        /// through AddText at r's top-left corner, with a size of 11 when the clip has no size.
        /// </summary>
        public int PasteObj(int i, ObjClip c, RectangleF r)
        {
            int outIdx = -1;
            if (c.Type == 1)
            {
                AddText(i, r.Location, c.Text, c.FontSize > 0 ? c.FontSize : 11,
                    c.Color, c.Font, c.Bold, c.Italic);
                lock (Pdfium.Sync)
                {
                    IntPtr P = PageH(i);
                    // The page is reopened after AddText only to read the object count.
                    try { outIdx = Pf.FPDFPage_CountObjects(P) - 1; }
                    finally { Pdfium.FPDF_ClosePage(P); }
                }
                return outIdx;
            }
            // PDF image objects are drawn into the unit square, so UnitTo returns the six matrix
            // numbers that stretch that square onto r in user space. JPEG bytes are loaded as they
            // are; otherwise the bitmap is set.
            return WithPage(i, (p, m) =>
            {
                IntPtr o = Pf.FPDFPageObj_NewImageObj(doc);
                if (c.Jpeg != null) LoadJpeg(p, o, c.Jpeg); else SetBitmap(p, o, c.Bmp);
                double[] u = m.UnitTo(r);
                Pf.FPDFImageObj_SetMatrix(o, u[0], u[1], u[2], u[3], u[4], u[5]);
                Pf.FPDFPage_InsertObject(p, o);
                return Pf.FPDFPage_CountObjects(p) - 1;
            });
        }
        /// <summary>
        /// Cuts display rectangle r out of page i into a new image object, returns that object's
        /// index and passes the clip back in clip. The source is the image that overlaps r the
        /// most; when no image overlaps, the page as rendered becomes the source. When erase is
        /// set, the source area is turned white.
        /// </summary>
        public int CutRegion(int i, RectangleF r, bool erase, out ObjClip clip)
        {
            ObjClip result = null;
            int outIdx = -1;
            Action cutOut = () => outIdx = WithPage(i, (p, m) =>
            {
                // Because bestArea starts at 0 and the test is strict, only an image with a
                // positive overlap can be chosen, and on equal areas the lower index wins.
                int n = Pf.FPDFPage_CountObjects(p), bestIdx = -1;
                float bestArea = 0;
                // the image that fills the most of the area (a page scan is on top)
                for (int k = 0; k < n; k++)
                {
                    IntPtr ob = Pf.FPDFPage_GetObject(p, k);
                    if (Pf.FPDFPageObj_GetType(ob) != Pf.PAGEOBJ_IMAGE) continue;
                    float l, b, rr, tt;
                    // Objects whose bounds can't be read are never chosen.
                    if (Pf.FPDFPageObj_GetBounds(ob, out l, out b, out rr, out tt) == 0) continue;
                    RectangleF ov = RectangleF.Intersect(m.DispRect(l, b, rr, tt), r);
                    float a = ov.Width * ov.Height;
                    if (a > bestArea) { bestArea = a; bestIdx = k; }
                }
                if (bestIdx < 0)
                {
                    // no image under it: render the area as it looks, optionally
                    // cover it with white, and put the picture back on top
                    Bitmap bmpN = RenderRegion(i, r, 300);
                    // The area was rendered before the white box is added, so bmpN shows the
                    // original look. The box is inserted before the new image, so the image is
                    // drawn over it.
                    if (erase)
                    {
                        double[] u = m.UserBox(r);
                        IntPtr sq = Pf.FPDFPageObj_CreateNewRect(
                            (float)u[0], (float)u[1], (float)(u[2] - u[0]), (float)(u[3] - u[1]));
                        Pf.FPDFPageObj_SetFillColor(sq, 255, 255, 255, 255);
                        Pf.FPDFPath_SetDrawMode(sq, 1, 0);
                        Pf.FPDFPage_InsertObject(p, sq);
                    }
                    IntPtr oN = Pf.FPDFPageObj_NewImageObj(doc);
                    // The rendered area is stored on the page as JPEG at quality 92, while the
                    // clip keeps the uncompressed bmpN.
                    LoadJpeg(p, oN, Conv.Jpeg(bmpN, 92));
                    double[] uN = m.UnitTo(r);
                    Pf.FPDFImageObj_SetMatrix(oN, uN[0], uN[1], uN[2], uN[3], uN[4], uN[5]);
                    Pf.FPDFPage_InsertObject(p, oN);
                    result = new ObjClip { Type = 3, Bmp = bmpN, Size = r.Size };
                    return Pf.FPDFPage_CountObjects(p) - 1;
                }
                IntPtr o = Pf.FPDFPage_GetObject(p, bestIdx);
                Pf.Mx mx; Pf.FPDFPageObj_GetMatrix(o, out mx);
                bool invert;
                Bitmap bmp = ImagePixels(doc, p, o, out invert);
                int pw = bmp.Width, ph = bmp.Height;
                // det is the determinant of the matrix's linear part. Near zero, the image
                // collapses to a line and the mapping can't be inverted.
                double det = mx.A * mx.D - mx.B * mx.C;
                if (Math.Abs(det) < 1e-9) throw new Exception(Lng.T("картинка нулевого размера"));
                double xMn = double.MaxValue, yMn = double.MaxValue, xMx = double.MinValue, yMx = double.MinValue;
                foreach (PointF pt in new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
                    new PointF(r.Left, r.Bottom), new PointF(r.Right, r.Bottom) })
                {
                    // Each corner of r is taken into user space and solved back through x = A·u +
                    // C·v + E, y = B·u + D·v + F into the image's unit square. Bitmap row 0 is the
                    // top of the image, hence 1 − v. All four corners are used so that rotated or
                    // skewed images get the full bounding box.
                    PD dp = m.ToUser(pt.X, pt.Y);
                    double dx = dp.X - mx.E, dy = dp.Y - mx.F;
                    double u = (dx * mx.D - dy * mx.C) / det, v = (mx.A * dy - mx.B * dx) / det;
                    double bx = u * pw, by = (1 - v) * ph;
                    xMn = Math.Min(xMn, bx); xMx = Math.Max(xMx, bx);
                    yMn = Math.Min(yMn, by); yMx = Math.Max(yMx, by);
                }
                // For example, with pw = 1000 and corners giving u from 0.2 to 0.5, xMn is 200 and
                // xMx is 500, so x0 = 200 and x1 = 500. Bounds are rounded outward and clamped to
                // the bitmap, so any part of r outside the image is trimmed.
                int x0 = Math.Max(0, (int)Math.Floor(xMn)), y0 = Math.Max(0, (int)Math.Floor(yMn));
                int x1 = Math.Min(pw, (int)Math.Ceiling(xMx)), y1 = Math.Min(ph, (int)Math.Ceiling(yMx));
                // A piece narrower or shorter than 2 pixels throws. This includes r lying wholly
                // outside the image, where x1 ≤ x0.
                if (x1 - x0 < 2 || y1 - y0 < 2) throw new Exception(Lng.T("область слишком мала или вне картинки"));

                Bitmap cut = bmp.Clone(new Rectangle(x0, y0, x1 - x0, y1 - y0), bmp.PixelFormat);
                // JPEG encoding is used only for a JPEG source that is not inverted; inverted
                // pixels go through SetBitmap.
                bool isJpeg = IsJpeg(o) && !invert;
                // These turn the cropped pixel edges back into unit-square fractions. For example,
                // with ph = 500, y0 = 100 and y1 = 300, vT = 0.8 and vB = 0.4.
                double uL = (double)x0 / pw, uR = (double)x1 / pw;
                double vB = 1.0 - (double)y1 / ph, vT = 1.0 - (double)y0 / ph;
                IntPtr o2 = Pf.FPDFPageObj_NewImageObj(doc);
                if (isJpeg) LoadJpeg(p, o2, Conv.Jpeg(cut, 92));
                else SetBitmap(p, o2, cut);
                // The new matrix is the old one composed with a map of the unit square onto
                // [uL,uR]×[vB,vT]. The linear columns are scaled by the piece's width and height,
                // and the origin moves to where (uL,vB) was shown, so the piece lands exactly over
                // its old pixels.
                Pf.FPDFImageObj_SetMatrix(o2,
                    mx.A * (uR - uL), mx.B * (uR - uL), mx.C * (vT - vB), mx.D * (vT - vB),
                    mx.A * uL + mx.C * vB + mx.E, mx.B * uL + mx.D * vB + mx.F);

                if (erase)
                {
                    // erase the cut out of the original: white pixels in a JPEG, else a white box
                    if (isJpeg)
                    {
                        // The whitened pixels are re-encoded at quality 90 into the source object
                        // itself, so its index and matrix stay as they were.
                        using (Graphics g = Graphics.FromImage(bmp))
                            g.FillRectangle(Brushes.White, x0, y0, x1 - x0, y1 - y0);
                        LoadJpeg(p, o, Conv.Jpeg(bmp, 90));
                    }
                    else
                    {
                        double[] u = m.UserBox(r);
                        IntPtr sq = Pf.FPDFPageObj_CreateNewRect(
                            (float)u[0], (float)u[1], (float)(u[2] - u[0]), (float)(u[3] - u[1]));
                        Pf.FPDFPageObj_SetFillColor(sq, 255, 255, 255, 255);
                        Pf.FPDFPath_SetDrawMode(sq, 1, 0);
                        // The white box goes directly above the source image, at bestIdx + 1, so
                        // objects drawn later over the image stay visible. If that insert fails,
                        // the box is appended on top instead.
                        if (Pf.FPDFPage_InsertObjectAtIndex(p, sq, (UIntPtr)(uint)(bestIdx + 1)) == 0)
                            Pf.FPDFPage_InsertObject(p, sq);
                    }
                }
                // bmp is disposed only after the erase step has used it; cut lives on inside the
                // clip.
                bmp.Dispose();
                // The piece is appended last, above any white box, which is why its index is the
                // count minus one.
                Pf.FPDFPage_InsertObject(p, o2);
                // AsShown gets only the linear part of the piece's matrix. That is enough to turn
                // the pixels into the orientation in which they are displayed.
                Bitmap clipBmp = AsShown(cut, m,
                    new Pf.Mx { A = (float)(mx.A * (uR - uL)), B = (float)(mx.B * (uR - uL)),
                        C = (float)(mx.C * (vT - vB)), D = (float)(mx.D * (vT - vB)) },
                    out isJpeg);
                result = new ObjClip { Type = 3, Bmp = clipBmp, Size = r.Size };
                return Pf.FPDFPage_CountObjects(p) - 1;
            });
            // Erasing rewrites the scan's own pixels, which an appended page would not carry.
            if (erase) InPlace(cutOut); else cutOut();
            // result and outIdx are filled inside the lambda and copied out only after cutOut has
            // returned.
            clip = result;
            return outIdx;
        }

        // save the pages to a temp folder with a readable name — paste those files into a mail/chat
        public string ClipFile(int[] pages)
        {
            // The page bytes are built first, before any folder work.
            byte[] data = ExtractBytes(pages);
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Construct PDF", "Clipboard");
            try // drop leftovers from earlier copies
            {
                // Subfolders created more than two days ago are deleted. Each failure is
                // swallowed, so cleanup never stops the copy.
                if (Directory.Exists(root))
                    foreach (string d in Directory.GetDirectories(root))
                        if (Directory.GetCreationTime(d) < DateTime.Now.AddDays(-2))
                        {
                            try { Directory.Delete(d, true); } catch { }
                        }
            }
            catch { }
            // A timestamp down to the millisecond gives every copy its own folder, so the same
            // file name can appear again.
            string dir = System.IO.Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(dir);
            // A sorted copy leaves the caller's array untouched, and labels are 1-based.
            List<int> pp = new List<int>(pages);
            pp.Sort();
            string range;
            // Examples: {4} gives "стр. 5"; {2,3,4} is consecutive because 4 − 2 = 3 − 1, so it
            // gives "стр. 3–5"; {0,2,7} gives "стр. 1, 3, 8"; five scattered pages give "5 стр.".
            if (pp.Count == 1) range = Lng.T("стр. ") + (pp[0] + 1);
            else if (pp[pp.Count - 1] - pp[0] == pp.Count - 1)
                range = Lng.T("стр. ") + (pp[0] + 1) + "–" + (pp[pp.Count - 1] + 1);
            else if (pp.Count <= 4)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(Lng.T("стр. "));
                for (int i = 0; i < pp.Count; i++) sb.Append(i > 0 ? ", " : "").Append(pp[i] + 1);
                range = sb.ToString();
            }
            else range = pp.Count + Lng.T(" стр.");
            // Characters invalid in file names, including any from the document's own name, become
            // '_'.
            string name = System.IO.Path.GetFileNameWithoutExtension(Path) + " — " + range + ".pdf";
            foreach (char ch in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            string full = System.IO.Path.Combine(dir, name);
            File.WriteAllBytes(full, data);
            return full;
        }
        /// <summary>
        /// Reads each signature in the document and returns an empty list when no document is
        /// loaded. Variable-length values use PDFium's two-call pattern: first ask for the size
        /// with a null buffer, then fill a buffer of that size.
        /// </summary>
        public List<SigInfo> Signatures()
        {
            var r = new List<SigInfo>();
            lock (Pdfium.Sync)
            {
                if (doc == IntPtr.Zero) return r;
                int n = Pf.FPDF_GetSignatureCount(doc);
                for (int i = 0; i < n; i++)
                {
                    IntPtr o = Pf.FPDF_GetSignatureObject(doc, i);
                    if (o == IntPtr.Zero) continue;
                    var si = new SigInfo { Index = i };
                    uint rl = Pf.FPDFSignatureObj_GetContents(o, null, 0);
                    // A zero length gives an empty array rather than null.
                    si.Cms = new byte[(int)rl];
                    if (rl > 0) Pf.FPDFSignatureObj_GetContents(o, si.Cms, rl);
                    uint ll = Pf.FPDFSignatureObj_GetByteRange(o, null, 0);
                    // The byte range is read as ints, taken from the signature's ByteRange entry.
                    si.Range = new int[(int)ll];
                    if (ll > 0) Pf.FPDFSignatureObj_GetByteRange(o, si.Range, ll);
                    // One 256-byte buffer is shared by the sub-filter and the time. Each read is
                    // capped at 256 bytes and trailing NULs are trimmed.
                    byte[] b64 = new byte[256];
                    uint l2 = Pf.FPDFSignatureObj_GetSubFilter(o, b64, (uint)b64.Length);
                    if (l2 > 0) si.SubFilter = System.Text.Encoding.ASCII.GetString(b64, 0, (int)Math.Min(l2, 256)).TrimEnd('\0');
                    uint l3 = Pf.FPDFSignatureObj_GetTime(o, b64, (uint)b64.Length);
                    if (l3 > 0) si.Time = System.Text.Encoding.ASCII.GetString(b64, 0, (int)Math.Min(l3, 256)).TrimEnd('\0');
                    // The reason comes as UTF-16 bytes, and its length is counted in bytes.
                    // Lengths of 2 or less, and of 8192 or more, are skipped and leave Reason
                    // unset.
                    uint l4 = Pf.FPDFSignatureObj_GetReason(o, null, 0);
                    if (l4 > 2 && l4 < 8192)
                    {
                        byte[] wide = new byte[(int)l4];
                        Pf.FPDFSignatureObj_GetReason(o, wide, l4);
                        si.Reason = System.Text.Encoding.Unicode.GetString(wide).TrimEnd('\0');
                    }
                    r.Add(si);
                }
            }
            return r;
        }

        public int SignatureCount
        {
            get
            {
                // A negative count is reported as 0, and no loaded document also gives 0.
                lock (Pdfium.Sync)
                    return doc == IntPtr.Zero ? 0 : Math.Max(0, Pf.FPDF_GetSignatureCount(doc));
            }
        }

        /// <summary>
        /// Returns the fraction of a's area that b covers, from 0 to 1. The 0.001 floor avoids
        /// dividing by a zero area. For example, a 10×10 letter with a 2×10 overlap gives 0.2.
        /// </summary>
        static double Overlap(RectangleF a, RectangleF b)
        {
            RectangleF x = RectangleF.Intersect(a, b);
            if (x.Width <= 0 || x.Height <= 0) return 0;
            return x.Width * x.Height / Math.Max(0.001, a.Width * a.Height);
        }
        // a letter counts as under the stamp when the stamp covers >=5 % of it or
        // its middle is inside it
        static bool Under(RectangleF letter, RectangleF stamp)
        {
            // A letter with an empty box never counts as covered.
            if (letter.Width <= 0 || letter.Height <= 0) return false;
            if (Overlap(letter, stamp) >= 0.05) return true;
            return stamp.Contains(letter.Left + letter.Width / 2, letter.Top + letter.Height / 2);
        }
        // black-box redaction of one page: text objects fully under the stamps and
        // path objects inside them are removed, partly covered text is cut (or the
        // rest rasterised), form fields cleared, images painted over, then the
        // stamps are drawn. rects: display coordinates.
        public RedactReport Redact(int i, List<RectangleF> rects, Color color, bool safe = false)
        {
            // Null or empty rects return an empty report, and nothing on the page is changed.
            var rep = new RedactReport { Page = i };
            if (rects == null || rects.Count == 0) return rep;
            // texts holds the characters of each text object, keyed by object index. whole holds
            // path objects lying fully inside a stamp, and imgs holds images that touch one.
            Dictionary<int, RText> texts = new Dictionary<int, RText>();
            HashSet<int> whole = new HashSet<int>();
            List<int> imgs = new List<int>();

            PageMap M = Map(i);
            lock (Pdfium.Sync)
            {
                IntPtr P = PageH(i);
                IntPtr tp = IntPtr.Zero;
                try
                {
                    int n = Pf.FPDFPage_CountObjects(P);
                    // byH maps each object handle to its index, so characters from the text page
                    // can be traced back to their page object.
                    Dictionary<IntPtr, int> byH = new Dictionary<IntPtr, int>();
                    for (int k = 0; k < n; k++)
                    {
                        IntPtr o = Pf.FPDFPage_GetObject(P, k);
                        byH[o] = k;
                        int t = Pf.FPDFPageObj_GetType(o);
                        float l, b, r, tt;
                        // Objects whose bounds can't be read are never removed or painted by this
                        // pass.
                        if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out tt) == 0) continue;
                        RectangleF dr = M.DispRect(l, b, r, tt);
                        bool hit = false, full = false;
                        foreach (RectangleF rc in rects)
                        {
                            if (dr.IntersectsWith(rc)) hit = true;
                            // Inflating by half a unit lets a path that sits exactly on the
                            // stamp's edge count as inside.
                            if (RectangleF.Inflate(rc, 0.5f, 0.5f).Contains(dr)) full = true;
                        }
                        if (!hit) continue;
                        // Images count as hit on any touch. Objects of other types, such as
                        // shadings or forms, are not collected here.
                        if (t == 3) imgs.Add(k);
                        else if (t == 2 && full) whole.Add(k);   // a thin hit may be the border of a frame
                    }
                    // which characters do the stamps cover
                    tp = Pf.FPDFText_LoadPage(P);
                    int cnt = Pf.FPDFText_CountChars(tp);
                    for (int k = 0; k < cnt; k++)
                    {
                        IntPtr th = PfObjects.FPDFText_GetTextObject(tp, k);
                        int ti;
                        // Characters that don't belong to a known page object are skipped.
                        if (th == IntPtr.Zero || !byH.TryGetValue(th, out ti)) continue;
                        Pf.RectF rc7;
                        if (Pf.FPDFText_GetLooseCharBox(tp, k, out rc7) == 0) continue;
                        RectangleF b = M.DispRect(rc7.Left, rc7.Bottom, rc7.Right, rc7.Top);
                        RText item;
                        if (!texts.TryGetValue(ti, out item))
                        {
                            // Text render mode 3 is invisible text. Ax/Ay (the first matrix
                            // column) and Fs (the font size) are kept for the later cut or raster
                            // step.
                            item = new RText { Idx = ti, H = th, Hidden = PfTextRender.FPDFTextObj_GetTextRenderMode(th) == 3 };
                            Pf.Mx tm; Pf.FPDFPageObj_GetMatrix(th, out tm);
                            item.Ax = tm.A; item.Ay = tm.B;
                            float fs; Pf.FPDFTextObj_GetFontSize(th, out fs); item.Fs = fs;
                            texts[ti] = item;
                        }
                        double sx, sy;
                        PfObjects.FPDFText_GetCharOrigin(tp, k, out sx, out sy);
                        uint u = Pf.FPDFText_GetUnicode(tp, k);
                        bool cov = false;
                        foreach (RectangleF rr in rects) if (Under(b, rr)) cov = true;
                        // Code points above 0xFFFF are stored as '?'.
                        item.Chars.Add(new RChar { K = k, U = u <= 0xffff ? (char)u : '?', X = sx, Y = sy, Cov = cov, Box = b });
                    }
                }
                finally
                {
                    if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                    Pdfium.FPDF_ClosePage(P);
                }
            }

            // The paths that lie fully inside a stamp start the removal set.
            HashSet<int> remove = new HashSet<int>(whole);
            List<RText> partials = new List<RText>();
            foreach (RText t in texts.Values)
            {
                int cov = 0;
                foreach (RChar ch in t.Chars) if (ch.Cov) cov++;
                if (cov == 0) continue;
                rep.Chars += cov;
                // Hidden objects are never removed whole here, even when fully covered. They go to
                // partials, so the fallback can drop them and set OcrDrop.
                if (!t.Hidden && cov == t.Chars.Count) remove.Add(t.Idx);
                else partials.Add(t);
            }
            List<RRaster> rasters = new List<RRaster>();
            bool done = remove.Count == 0 && partials.Count == 0;  // nothing to remove
            // cut the text first; in safe mode only whole removals go this way
            if (!done) done = (!safe || partials.Count <= 0) && SurgeryRedact(i, remove, partials, true);
            // After a successful cut, Moved checks the partly cut objects, and the result is
            // reported as Shifted.
            if (done && partials.Count > 0) rep.Shifted = Moved(i, partials);
            // This fallback runs when the cut failed, or when safe mode met partly covered text.
            // Hidden objects are dropped whole. Visible ones keep their uncovered part as a raster
            // from RasterRest and are then removed whole. The second SurgeryRedact attempt runs
            // only outside safe mode.
            if (!done && partials.Count > 0)
            {
                List<RText> keep = new List<RText>();
                foreach (RText t in partials)
                {
                    if (!t.Hidden) { keep.Add(t); continue; }
                    remove.Add(t.Idx); rep.OcrDrop = true;   // invisible scan layer
                }
                foreach (RText t in keep)
                {
                    RRaster rst = RasterRest(i, t, rects);
                    if (rst != null) rasters.Add(rst);
                    remove.Add(t.Idx);
                }
                done = !safe && SurgeryRedact(i, remove, new List<RText>(), false);
                rep.Rasters = rasters.Count;
            }
            // As a last resort, objects are removed directly, highest index first, so each removal
            // leaves the still-pending lower indices valid. For example, with {2,5}, 5 goes first
            // and 2 is still at 2.
            if (!done)
            {
                List<int> all = new List<int>(remove);
                all.Sort();
                all.Reverse();
                Guarded(i, () => WithPage(i, (p, mm) =>
                {
                    foreach (int k in all)
                    {
                        IntPtr o = ObjAt(p, k);
                        if (Pf.FPDFPage_RemoveObject(p, o) != 0) Pf.FPDFPageObj_Destroy(o);
                    }
                    return 0;
                }), all);
            }
            // Partly cut objects are counted only when the text cut succeeded.
            rep.Objects = remove.Count + (done ? partials.Count : 0);

            // clear the form fields under the stamps
            try { WithPage(i, (p, mm) => { if (!ClearForms(p, mm, rects)) formFailed = true; return 0; }); }
            catch (Exception ex) { Log.Error("закрасить, блок", ex); formFailed = true; }

            // paint over the images under the stamps (indices shifted by the
            // removals); a failed image is recorded, the others still go through
            List<int> imgNow = new List<int>();
            // The image indices are corrected for the removals. For example, with remove = {1,4},
            // image 6 has two removals before it and is now at 4. Images that were removed
            // themselves are skipped.
            foreach (int k in imgs)
            {
                int before = 0;
                foreach (int r in remove) if (r < k) before++;
                if (!remove.Contains(k)) imgNow.Add(k - before);
            }
            if (imgNow.Count > 0)
            {
                // now keeps the unsorted list for Guarded, while painting runs from the highest
                // index down.
                List<int> now = new List<int>(imgNow);
                imgNow.Sort();
                imgNow.Reverse();
                Guarded(i, () => WithPage(i, (p, mm) =>
                {
                    foreach (int k in imgNow)
                        if (PaintImage(p, ObjAt(p, k), mm, rects, false)) rep.Images++;
                        else rep.ImageFail.Add(k);
                    return 0;
                }), now);
            }
            // The rasters of the kept text are inserted before the stamps, so the stamps cover
            // them. The matrix maps the unit square onto the L,B,R,T box in user space, and each
            // bitmap is disposed once it has been inserted.
            WithPage(i, (p, mm) =>
            {
                foreach (RRaster rst in rasters)
                    using (rst.Img)
                    {
                        IntPtr ro = Pf.FPDFPageObj_NewImageObj(doc);
                        SetBitmap(p, ro, rst.Img);
                        Pf.FPDFImageObj_SetMatrix(ro, rst.R - rst.L, 0, 0, rst.T - rst.B, rst.L, rst.B);
                        Pf.FPDFPage_InsertObject(p, ro);
                    }
                foreach (RectangleF rect in rects)
                {
                    double[] u = mm.UserBox(rect);
                    IntPtr sq = Pf.FPDFPageObj_CreateNewRect(
                        (float)u[0], (float)u[1], (float)(u[2] - u[0]), (float)(u[3] - u[1]));
                    // Each stamp is an opaque fill in the given color, with no stroke.
                    Pf.FPDFPageObj_SetFillColor(sq, color.R, color.G, color.B, 255);
                    Pf.FPDFPath_SetDrawMode(sq, 1, 0);
                    Pf.FPDFPage_InsertObject(p, sq);
                }
                return 0;
            });
            // make the cut-out form areas permanent
            if (!formFailed) try { if (!PersistFormCuts(i, rects)) formFailed = true; }
                catch (Exception ex) { Log.Error("закрасить, блок", ex); formFailed = true; }
            // Left is the text the text layer still shows under the stamps. RedactChecked treats
            // any non-empty value as a failed attempt.
            rep.Left = LeftUnder(i, rects);
            return rep;
        }
        // the characters the text layer still holds under the given stamps
        public string LeftUnder(int i, List<RectangleF> rects)
        {
            PageText t = GetText(i);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int k = 0; k < t.Text.Length; k++)
            {
                // Whitespace is skipped, as are characters past the end of the box array or with
                // an empty box.
                if (char.IsWhiteSpace(t.Text[k]) || k >= t.Box.Length || t.Box[k].IsEmpty) continue;
                foreach (RectangleF rc in rects)
                    if (Under(t.Box[k], rc)) { sb.Append(t.Text[k]); break; }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Redacts each page in by, in ascending page order, and verifies the result. step receives
        /// the number of pages done and the total, and returning false cancels and restores the
        /// original bytes. If any page fails every rung, the whole document, including earlier
        /// pages, returns to backup, and the result names that page.
        /// </summary>
        public RedactResult RedactChecked(Dictionary<int, List<RectangleF>> by, Color color, Func<int, int, bool> step = null)
        {
            byte[] backup = ToBytes();        // original bytes — restored on failure or cancel
            List<int> pages = new List<int>(by.Keys);
            pages.Sort();
            Dictionary<int, Bitmap> body = new Dictionary<int, Bitmap>();
            try
            {
            // first strip annotations that touch a stamp, before the "before"
            // images are rendered; on failure restore the original and give up
            try
            {
                bool anyFix = false;
                foreach (int q in pages)
                    if (StripAnnots(q, by[q])) anyFix = true;
                // After annotations are stripped, the document is reloaded from pruned bytes, so
                // the "before" images are rendered without them.
                if (anyFix) Load(PruneAcro(ToBytes()));
            }
            catch (Exception ex)
            {
                Log.Error("закрасить, примечания", ex);
                Load(backup);
                return new RedactResult { Left = "?", Why = "fail", FailPages = pages, Pass = 0 };
            }
            // the "before" image of every page, freed at the end
            foreach (int q in pages) body[q] = Render(q, 1000, Gen);

            RedactResult res = new RedactResult();
            int done = 0;
            foreach (int q in pages)   // up to three rungs per page, each from the same bytes
            {
                if (step != null && !step(done, pages.Count))
                {
                    Load(backup); res.Cancelled = true; res.Pass = 0; return res;
                }
                // pristine is taken after earlier pages are done. Restarting a rung therefore
                // keeps their redactions and undoes only this page's attempt.
                byte[] pristine = ToBytes();
                int pass = 0;
                string why = "text";
                RedactReport rep = null;
                int rawDpi = 0;   // dpi used by the page-image rung
                // Rung 1 runs a full Redact, rung 2 runs it in safe mode, and rung 3 turns the
                // page into an image. why holds the reason the latest rung failed.
                for (int rung = 1; rung <= 3; rung++)
                {
                    if (rung > 1) Load(pristine);
                    try
                    {
                        if (rung < 3)
                        {
                            // formFailed is reset before each attempt, because Redact sets it.
                            formFailed = false;
                            // text that can't be cut blocks the first two rungs
                            string rType = HardLeft(q, by[q], false);
                            if (rType.Length > 0) { why = rType; continue; }
                            RedactReport r1 = Redact(q, by[q], color, rung == 2);
                            if (r1.Left.Length > 0 || r1.Shifted) { why = "text"; continue; }
                            // compare the page with its "before" image under the stamps
                            Bitmap after = null;
                            try
                            {
                                after = Render(q, 1000, Gen);
                                if (body[q] == null || after == null) { why = "memory"; continue; }
                                // A pixel difference above 6 under the stamps is treated as text
                                // still showing through.
                                if (PixDiff(body[q], after, by[q], Pages[q]) > 6) { why = "text"; continue; }
                            }
                            finally { if (after != null) after.Dispose(); }
                            // After the checks pass, HardLeft is called again with its flag set to
                            // true.
                            string any = HardLeft(q, by[q], true);
                            if (any.Length > 0) { why = any; continue; }
                            if (AnnotLeft(q, by[q])) { why = "field"; continue; }
                            r1.Pass = rung;
                            rep = r1;
                            pass = rung;
                            break;
                        }
                        // last rung: the page becomes an image
                        int rasterDpi = RedactPageImage(q, by[q], color);
                        // A dpi of zero or less means the page image failed: a rotated page is
                        // reported as "rotated", any other as "memory".
                        if (rasterDpi <= 0)
                        {
                            why = Rotation(q) != 0 ? "rotated" : "memory";
                            continue;
                        }
                        rawDpi = rasterDpi;
                        // no text may be left under the stamps
                        string any3 = LeftUnder(q, by[q]);
                        if (any3.Length > 0) { why = "text"; continue; }
                        if (AnnotLeft(q, by[q])) { why = "field"; continue; }
                        rep = new RedactReport { Page = q, Pass = 3 };
                        pass = 3;
                        break;
                    }
                    catch (OutOfMemoryException) { why = "memory"; continue; }
                    catch (Exception ex) { Log.Error("закрасить, ступень " + rung, ex); why = "fail"; continue; }
                }
                // No rung held, so the whole document is restored, dropping earlier pages'
                // redactions as well.
                if (pass == 0)
                {
                    Load(backup);   // no rung held: back to the original
                    return new RedactResult { Left = "?", Why = why, FailPages = new List<int> { q }, Pass = 0 };
                }
                if (rep.OcrDrop) res.OcrDrop = true;
                res.Reps.Add(rep);
                // page turned into an image: note it and drop the patterns
                if (pass == 3)
                {
                    res.Why = why;
                    res.AsImage.Add(q);
                    res.Dpi[q] = rawDpi;
                    // After a page is turned into an image, patterns are dropped from the saved
                    // bytes; a failure here is only logged.
                    try { Load(DropPatterns(ToBytes())); }
                    catch (Exception ex) { Log.Error("закрасить, узор", ex); }
                }
                // With one page, Pass is that page's rung; with several, it is the highest rung
                // any page needed.
                res.Pass = pages.Count == 1 ? pass : Math.Max(res.Pass, pass);
                done++;
            }
            // A final step call with the total can still cancel, which restores the original and
            // clears the reports.
            if (step != null && !step(pages.Count, pages.Count))
            {
                Load(backup); res.Cancelled = true; res.Pass = 0; res.Reps.Clear(); return res;
            }
            return res;
            }
            finally { foreach (Bitmap bb in body.Values) if (bb != null) bb.Dispose(); }
        }
    }
}
