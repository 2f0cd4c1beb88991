using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    /// <summary>
    /// Coloured marks of a page scan, stamps and signatures. A mark can be lifted off the scan as
    /// a picture of its own ink, and its place on the scan is then filled with the paper colour.
    /// </summary>
    internal class ScanSeg
    {
        /// <summary>
        /// A mark cut out of the scan. Ink is Wd x Ht with the mark's ink on a transparent
        /// background, and InkBox is its tight box inside Ink. Changed and NewBgr (only when the
        /// fill was asked for) are row-major over the same rectangle, three bytes B,G,R per pixel.
        /// </summary>
        public class Lifted
        {
            public Bitmap Ink;
            public Rectangle InkBox;
            public int X0, Y0, Wd, Ht;
            public bool[] Changed;
            public byte[] NewBgr;
        }

        // A pixel is coloured ink when, with the paper turned white, its largest and smallest
        // channels differ by at least this much and it is darker than the paper.
        const int MinChroma = 50, MaxLum = 235;

        public int W, H, Page, Gen;
        public double Mm;                              // pixels per millimetre
        public long Print;
        public Pf.Mx Mx;
        public PageMap Map;
        public List<SegObj> Objs = new List<SegObj>();
        byte[] bgr;
        byte[] paper = { 255, 255, 255 };             // B, G, R

        /// <summary>
        /// Copies the pixels, as B,G,R bytes, so the caller may dispose the bitmap right away.
        /// </summary>
        public ScanSeg(Bitmap full, double pxPerMm)
        {
            W = full.Width; H = full.Height; Mm = pxPerMm;
            bgr = new byte[W * H * 3];
            BitmapData bd = full.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[W * 4];
                for (int y = 0; y < H; y++)
                {
                    Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, row.Length);
                    for (int x = 0; x < W; x++)
                    {
                        int k = (y * W + x) * 3;
                        bgr[k] = row[x * 4]; bgr[k + 1] = row[x * 4 + 1]; bgr[k + 2] = row[x * 4 + 2];
                    }
                }
            }
            finally { full.UnlockBits(bd); }
        }

        /// <summary>
        /// Finds the marks. Coloured pixels are taken against the paper colour, specks under a
        /// quarter of a square millimetre are dropped, and what lies within 2 mm of each other is
        /// one object; a mark also takes the colour inside its box.
        /// </summary>
        public void Analyze()
        {
            int n = W * H;
            List<int> smp = new List<int>();
            for (int k = 0; k < n; k += 4) smp.Add(k);
            paper = PaperOf(smp);
            bool[] col = new bool[n];
            for (int k = 0; k < n; k++)
            {
                int b, g, r; Bal(k, out b, out g, out r);
                col[k] = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) >= MinChroma && (r * 30 + g * 59 + b * 11) / 100 <= MaxLum;
            }
            int count;
            int[] lab = Label8(col, W, H, out count);
            int[] area = new int[count + 1];
            for (int k = 0; k < n; k++) area[lab[k]]++;
            for (int k = 0; k < n; k++) if (col[k] && area[lab[k]] < Mm * Mm / 4) col[k] = false;
            int[] grp = Label8(Dilate(col, W, H, (int)Math.Round(Mm * 2)), W, H, out count);
            SegObj[] by = new SegObj[count + 1];
            for (int k = 0; k < n; k++)
            {
                if (!col[k]) continue;
                int x = k % W, y = k / W;
                SegObj o = by[grp[k]];
                if (o == null) o = by[grp[k]] = new SegObj { Id = grp[k], X0 = x, X1 = x, Y0 = y, Y1 = y, Px = new List<int>() };
                o.X0 = Math.Min(o.X0, x); o.X1 = Math.Max(o.X1, x); o.Y0 = Math.Min(o.Y0, y); o.Y1 = Math.Max(o.Y1, y);
                o.Px.Add(k);
            }
            foreach (SegObj o in by)
            {
                if (o == null) continue;
                int w = o.X1 - o.X0 + 1, h = o.Y1 - o.Y0 + 1;
                double lo = Math.Min(w, h) / Mm, hi = Math.Max(w, h) / Mm;
                // A mark is 8 to 120 mm on its long side and at least 3 mm on the short one, with
                // ink on no more than 45 % of its box: solid colour (photos, logos, filled blocks),
                // rules and page-wide colour are not marks.
                if (hi >= 8 && hi <= 120 && lo >= 3 && o.Px.Count <= 0.45 * w * h) Objs.Add(o);
            }
            // Colour inside a mark's box is part of the mark, such as the middle of a stamp.
            foreach (SegObj o in by)
                if (o != null && !Objs.Contains(o))
                    foreach (SegObj m in Objs)
                        if (o.X0 >= m.X0 && o.X1 <= m.X1 && o.Y0 >= m.Y0 && o.Y1 <= m.Y1) { m.Px.AddRange(o.Px); break; }
            foreach (SegObj o in Objs) Describe(o);
        }

        /// <summary>
        /// Centre and radius of the box, hue (circular mean and spread, degrees) and luminance
        /// (mean and spread) of the ink. A stamp is at least 15 mm, nearly square, and its ink
        /// reaches the outer ring (0.8..1.05 of the radius) in at least 14 of 16 sectors.
        /// </summary>
        void Describe(SegObj o)
        {
            o.Cx = (o.X0 + o.X1) / 2.0; o.Cy = (o.Y0 + o.Y1) / 2.0;
            o.R = (o.X1 - o.X0 + o.Y1 - o.Y0 + 2) / 4.0;
            double hc = 0, hs = 0, sl = 0, sll = 0;
            bool[] sect = new bool[16];
            foreach (int k in o.Px)
            {
                int b, g, r; Bal(k, out b, out g, out r);
                double hu = Hue(r, g, b) * Math.PI / 180, l = (r * 30 + g * 59 + b * 11) / 100.0;
                hc += Math.Cos(hu); hs += Math.Sin(hu); sl += l; sll += l * l;
                double dx = k % W - o.Cx, dy = k / W - o.Cy, d = Math.Sqrt(dx * dx + dy * dy);
                if (d >= o.R * 0.8 && d <= o.R * 1.05) sect[(int)((Math.Atan2(dy, dx) + Math.PI) / (2 * Math.PI) * 16) % 16] = true;
            }
            int n = o.Px.Count, ring = 0;
            foreach (bool s in sect) if (s) ring++;
            o.Mu = (Math.Atan2(hs, hc) * 180 / Math.PI + 360) % 360;
            o.Sd = Math.Sqrt(-2 * Math.Log(Math.Max(1e-9, Math.Sqrt(hc * hc + hs * hs) / n))) * 180 / Math.PI;
            o.Ml = sl / n; o.Sl = Math.Sqrt(Math.Max(0, sll / n - o.Ml * o.Ml));
            int w = o.X1 - o.X0 + 1, h = o.Y1 - o.Y0 + 1;
            o.Stamp = Math.Min(w, h) >= Mm * 15 && Math.Max(w, h) <= Math.Min(w, h) * 1.25 && ring >= 14;
            o.Label = Lng.T(o.Stamp ? "печать" : "подпись");
        }

        /// <summary>
        /// Cuts the mark out of the scan, in its box grown by 1 mm. Its ink is what lies within 2 px
        /// of its own pixels with its hue and at least half a mark's colour strength; pixels darker
        /// than the ink (where it crosses printed text) stay on the scan. With fill, the ink and a
        /// rim of half a millimetre (at least 2 px) get the paper colour of the rectangle, except
        /// dark rim pixels that are not the ink.
        /// </summary>
        public Lifted Lift(SegObj o, bool fill)
        {
            int m = (int)Math.Ceiling(Mm);
            Lifted lf = new Lifted { X0 = Math.Max(0, o.X0 - m), Y0 = Math.Max(0, o.Y0 - m) };
            lf.Wd = Math.Min(W, o.X1 + 1 + m) - lf.X0; lf.Ht = Math.Min(H, o.Y1 + 1 + m) - lf.Y0;
            int n = lf.Wd * lf.Ht;
            bool[] own = new bool[n], ink = new bool[n];
            foreach (int k in o.Px) own[(k / W - lf.Y0) * lf.Wd + k % W - lf.X0] = true;
            bool[] near = Dilate(own, lf.Wd, lf.Ht, 2);
            double tol = Math.Max(25, o.Sd * 2.5);
            for (int t = 0; t < n; t++)
            {
                if (!near[t]) continue;
                int b, g, r; Bal(At(lf, t), out b, out g, out r);
                ink[t] = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) >= MinChroma / 2
                    && (r * 30 + g * 59 + b * 11) / 100.0 >= o.Ml - 3 * o.Sl && HueDiff(Hue(r, g, b), o.Mu) <= tol;
            }
            using (Bitmap reg = Region(lf.X0, lf.Y0, lf.Wd, lf.Ht)) lf.Ink = PdfDoc.NoBackground(reg);
            int x0 = lf.Wd, y0 = lf.Ht, x1 = -1, y1 = -1;
            BitmapData bd = lf.Ink.LockBits(new Rectangle(0, 0, lf.Wd, lf.Ht), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                byte[] px = new byte[bd.Stride * lf.Ht];
                Marshal.Copy(bd.Scan0, px, 0, px.Length);
                for (int t = 0; t < n; t++)
                {
                    int x = t % lf.Wd, y = t / lf.Wd, q = y * bd.Stride + x * 4;
                    // Only the mark's own ink stays in the picture.
                    if (!ink[t]) px[q + 3] = 0;
                    if (px[q + 3] == 0) continue;
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
                Marshal.Copy(px, 0, bd.Scan0, px.Length);
            }
            finally { lf.Ink.UnlockBits(bd); }
            lf.InkBox = x1 < 0 ? new Rectangle(0, 0, lf.Wd, lf.Ht) : Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
            if (!fill) return lf;
            lf.Changed = Dilate(ink, lf.Wd, lf.Ht, Math.Max(2, (int)Math.Round(Mm / 2)));
            List<int> rest = new List<int>();
            for (int t = 0; t < n; t++) if (!lf.Changed[t]) rest.Add(At(lf, t));
            byte[] p = rest.Count > 0 ? PaperOf(rest) : paper;
            int pl = (p[2] * 30 + p[1] * 59 + p[0] * 11) / 100;
            lf.NewBgr = new byte[n * 3];
            for (int t = 0; t < n; t++)
            {
                if (!lf.Changed[t]) continue;
                int k = At(lf, t);
                if (!ink[t] && (bgr[k * 3 + 2] * 30 + bgr[k * 3 + 1] * 59 + bgr[k * 3] * 11) / 100 < pl - 60) { lf.Changed[t] = false; continue; }
                lf.NewBgr[t * 3] = p[0]; lf.NewBgr[t * 3 + 1] = p[1]; lf.NewBgr[t * 3 + 2] = p[2];
            }
            return lf;
        }

        /// <summary>
        /// The patch has been written to the page: the copy takes it too, and the mark is gone.
        /// </summary>
        public void Apply(Lifted lf, SegObj o)
        {
            for (int t = 0; t < lf.Wd * lf.Ht; t++)
            {
                if (!lf.Changed[t]) continue;
                int k = At(lf, t) * 3;
                bgr[k] = lf.NewBgr[t * 3]; bgr[k + 1] = lf.NewBgr[t * 3 + 1]; bgr[k + 2] = lf.NewBgr[t * 3 + 2];
            }
            Objs.Remove(o);
        }

        /// <summary>
        /// Scan pixels to display coordinates: the pixel box goes to the image's unit square (v up),
        /// through Mx to page space, and its bounds through Map to the display.
        /// </summary>
        public RectangleF DispRect(double x0, double y0, double x1, double y1)
        {
            double l = double.MaxValue, b = double.MaxValue, r = double.MinValue, t = double.MinValue;
            foreach (PD c in new[] { new PD(x0, y0), new PD(x1, y0), new PD(x0, y1), new PD(x1, y1) })
            {
                double u = c.X / W, v = 1 - c.Y / H;
                double ux = Mx.A * u + Mx.C * v + Mx.E, uy = Mx.B * u + Mx.D * v + Mx.F;
                l = Math.Min(l, ux); r = Math.Max(r, ux); b = Math.Min(b, uy); t = Math.Max(t, uy);
            }
            return Map.DispRect(l, b, r, t);
        }

        /// <summary>
        /// 8-connected labelling: each connected set of true pixels gets a label 1..count in scan
        /// order, false pixels get 0.
        /// </summary>
        public static int[] Label8(bool[] mask, int w, int h, out int count)
        {
            int[] lab = new int[w * h];
            Stack<int> st = new Stack<int>();
            count = 0;
            for (int s = 0; s < lab.Length; s++)
            {
                if (!mask[s] || lab[s] != 0) continue;
                lab[s] = ++count;
                st.Push(s);
                while (st.Count > 0)
                {
                    int k = st.Pop(), x = k % w, y = k / w;
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++)
                        {
                            int q = yy * w + xx;
                            if (mask[q] && lab[q] == 0) { lab[q] = count; st.Push(q); }
                        }
                }
            }
            return lab;
        }

        /// <summary>
        /// Dilation by a (2r+1) square: a pixel is set when any pixel within r on both axes is.
        /// Separable running counts, rows first, then columns.
        /// </summary>
        public static bool[] Dilate(bool[] mask, int w, int h, int r)
        {
            bool[] t = new bool[w * h], d = new bool[w * h];
            for (int y = 0; y < h; y++)
            {
                int c = 0, row = y * w;
                for (int x = -r; x < w; x++)
                {
                    if (x + r < w && mask[row + x + r]) c++;
                    if (x - r - 1 >= 0 && mask[row + x - r - 1]) c--;
                    if (x >= 0) t[row + x] = c > 0;
                }
            }
            for (int x = 0; x < w; x++)
            {
                int c = 0;
                for (int y = -r; y < h; y++)
                {
                    if (y + r < h && t[(y + r) * w + x]) c++;
                    if (y - r - 1 >= 0 && t[(y - r - 1) * w + x]) c--;
                    if (y >= 0) d[y * w + x] = c > 0;
                }
            }
            return d;
        }

        int At(Lifted lf, int t) { return (lf.Y0 + t / lf.Wd) * W + lf.X0 + t % lf.Wd; }

        /// <summary>Pixel k with the paper colour turned white.</summary>
        void Bal(int k, out int b, out int g, out int r)
        {
            b = Math.Min(255, bgr[k * 3] * 255 / Math.Max(1, (int)paper[0]));
            g = Math.Min(255, bgr[k * 3 + 1] * 255 / Math.Max(1, (int)paper[1]));
            r = Math.Min(255, bgr[k * 3 + 2] * 255 / Math.Max(1, (int)paper[2]));
        }

        /// <summary>
        /// Paper colour (B,G,R) of the given pixels: the mean of their brightest 30 %.
        /// </summary>
        byte[] PaperOf(List<int> ks)
        {
            int[] hist = new int[256], lum = new int[ks.Count];
            for (int i = 0; i < ks.Count; i++) { int k = ks[i] * 3; hist[lum[i] = (bgr[k + 2] * 30 + bgr[k + 1] * 59 + bgr[k] * 11) / 100]++; }
            int cut = 255, acc = 0;
            while (cut > 0 && acc < ks.Count * 0.30) acc += hist[cut--];
            long sb = 0, sg = 0, sr = 0, c = 0;
            for (int i = 0; i < ks.Count; i++)
            {
                if (lum[i] <= cut) continue;
                int k = ks[i] * 3; sb += bgr[k]; sg += bgr[k + 1]; sr += bgr[k + 2]; c++;
            }
            return c == 0 ? new byte[] { 255, 255, 255 } : new[] { (byte)(sb / c), (byte)(sg / c), (byte)(sr / c) };
        }

        static double Hue(int r, int g, int b)
        {
            int mx = Math.Max(r, Math.Max(g, b)), d = mx - Math.Min(r, Math.Min(g, b));
            if (d == 0) return 0;
            double h = mx == r ? (g - b) / (double)d : mx == g ? 2 + (b - r) / (double)d : 4 + (r - g) / (double)d;
            return (h * 60 + 360) % 360;
        }

        static double HueDiff(double a, double b) { double d = Math.Abs(a - b) % 360; return Math.Min(d, 360 - d); }

        Bitmap Region(int x0, int y0, int w, int h)
        {
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int k = ((y0 + y) * W + x0 + x) * 3;
                        row[x * 4] = bgr[k]; row[x * 4 + 1] = bgr[k + 1]; row[x * 4 + 2] = bgr[k + 2]; row[x * 4 + 3] = 255;
                    }
                    Marshal.Copy(row, 0, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row.Length);
                }
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }
    }
}
