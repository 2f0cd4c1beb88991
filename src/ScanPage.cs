/*
 * Loads one scanned page into BGR bytes, luminance and a smoothed paper-brightness estimate, and
 * converts between pixel space and display coordinates through Mx and Map. Build takes OCR words,
 * tightens their pixel boxes, repairs mixed-script text, cuts each word into per-letter ink
 * bitmaps and keeps representative glyphs in Atlas, keyed by character, x-height and boldness,
 * along with digit pitch per x-height. Reclassify and DictFix then compare letters against Atlas
 * to correct single characters. Find and Synth supply a glyph to draw, either scaled from Atlas or
 * rendered from an installed font with a fitted blur, gain and bias. LettersMask, Erase, InkColor
 * and Draw remove old ink and paint new letters, and ToBitmap writes the buffers back out. Within
 * this class, Atlas and Pitch are filled only by Build, so lookups before Build find nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    /// <summary>
    /// All per-pixel buffers are row-major W×H with index k = y*W + x; Bgr stores three bytes per
    /// pixel in blue, green, red order.
    /// </summary>
    internal class ScanPage
    {
        /// <summary>
        /// Word counts keyed by the RuDict.Norm form of a word; Known accepts a word from here only
        /// when its count reaches the caller's minimum.
        /// </summary>
        public Dictionary<string, int> DocWords;

        /// <summary>
        /// Replacement letters DictFix tries at each position; ё is not in the list, so DictFix
        /// never proposes it.
        /// </summary>
        const string CyrLow = "абвгдежзийклмнопрстуфхцчшщъыьэюя";

        /// <summary>
        /// Normalizes the word, then checks the dictionary first and the document counts second.
        /// DictFix passes 2 for the word as read and 1 for candidates, so a candidate counts if it
        /// occurs once anywhere in the document, while the original needs two occurrences to be
        /// left alone.
        /// </summary>
        bool Known(string w, int minDoc)
        {
            string n = RuDict.Norm(w);
            if (RuDict.Words != null && RuDict.Words.Contains(n)) return true;
            int c;
            return DocWords != null && DocWords.TryGetValue(n, out c) && c >= minDoc;
        }

        /// <summary>
        /// Among atlas glyphs with the same character and boldness, and an x-height within max(2,
        /// 12% of xh), returns the one whose height and width differ least from the letter (sum of
        /// absolute differences). For xh = 20 the tolerance is 2.4. Returns null when nothing
        /// qualifies.
        /// </summary>
        StGlyph AtlasFor(char ch, float xh, bool bold, StLetter L)
        {
            StGlyph best = null; double bd = double.MaxValue;
            foreach (StGlyph g in Atlas.Values)
            {
                if (g.Ch != ch || Math.Abs(g.Xh - xh) > Math.Max(2, xh * 0.12) || g.Bold != bold) continue;
                double d = Math.Abs(g.H - L.H) + Math.Abs(g.W - L.W);
                if (d < bd) { bd = d; best = g; }
            }
            return best;
        }

        /// <summary>
        /// Tries to turn an unknown Cyrillic word into a known one by changing exactly one letter,
        /// and only when the new letter's shape matches the scanned letter at least about as well
        /// as the old one.
        /// </summary>
        public void DictFix(StWord wd)
        {
            // Needs segmented letters and an x-height of at least 5 px, and at least one word
            // source, otherwise no candidate could ever be checked.
            if (wd.L == null || wd.Xh < 5 || RuDict.Words == null && DocWords == null) return;
            string t = wd.Text;
            // Letters must line up one-to-one with characters, so that index b + i picks the
            // letter bitmap for character i of the core word.
            if (t == null || wd.L.Count != t.Length) return;
            // Strips non-letters from both ends, so «слово», is checked as слово while the
            // punctuation is kept in the final text.
            int b = 0, e = t.Length;
            while (b < e && !char.IsLetter(t[b])) b++;
            while (e > b && !char.IsLetter(t[e - 1])) e--;
            // Cores shorter than four letters are left as they are.
            if (e - b < 4) return;
            string w = t.Substring(b, e - b);
            // Any letter outside the Cyrillic ranges stops the whole attempt.
            foreach (char ch in w) if (!Cyr(ch)) return;
            if (Known(w, 2)) return;
            int pos = -1;
            char rep = '\0';
            double bd = double.MaxValue;
            var sb = new System.Text.StringBuilder(w);
            for (int i = 0; i < w.Length; i++)
            {
                char oc = w[i];
                bool up = char.IsUpper(oc);
                StLetter L = wd.L[b + i];
                StGlyph g0 = AtlasFor(oc, wd.Xh, wd.Bold, L);
                // d0 is how well the current character's atlas glyph matches the letter; MaxValue
                // when there is no such glyph, so the "not worse than current" test below passes
                // for any candidate.
                double d0 = g0 != null ? Dist(g0.A, g0.W, g0.H, L.A, L.W, L.H) : double.MaxValue;
                foreach (char A in CyrLow)
                {
                    // Keeps the case of the original letter for the candidate.
                    char cand = up ? char.ToUpperInvariant(A) : A;
                    if (cand == oc) continue;
                    // Substitutes into the scratch copy, checks it, then restores it before the
                    // next candidate, so at most one position ever differs from w.
                    sb[i] = cand;
                    bool ok = Known(sb.ToString(), 1);
                    sb[i] = oc;
                    if (!ok) continue;
                    StGlyph g1 = AtlasFor(cand, wd.Xh, wd.Bold, L);
                    if (g1 == null) continue;
                    double d1 = Dist(g1.A, g1.W, g1.H, L.A, L.W, L.H);
                    // A candidate must be close in absolute terms (below 0.16), no worse than the
                    // current glyph by more than 0.02, and the best over every position. With d0 =
                    // 0.10, d1 = 0.11 passes and d1 = 0.13 fails.
                    if (d1 < 0.16 && d1 <= d0 + 0.02 && d1 < bd) { bd = d1; pos = i; rep = cand; }
                }
            }
            if (pos < 0) return;
            // Writes the letter into the untrimmed text and into the letter record, so later atlas
            // work sees the same character as Text.
            var full = new System.Text.StringBuilder(t);
            full[b + pos] = rep;
            wd.Text = full.ToString();
            wd.L[b + pos].Ch = rep;
        }

        /// <summary>
        /// Ink level above which a pixel counts as stroke, for binary masks, ink top and bottom,
        /// stroke width and raster heights.
        /// </summary>
        public const float THR = 0.33f;

        public byte[] Bgr;
        public float[] Lum;
        public float[] Bg;
        public int W, H, Page;
        /// <summary>
        /// Its coefficients A–F are used by ToPx and ToDisp as an affine map from the unit square
        /// of the image to the coordinates Map works in.
        /// </summary>
        public Pf.Mx Mx;
        public PageMap Map;
        public long Print;
        /// <summary>
        /// Paper colour, 250 each until the constructor replaces it with the average colour of
        /// sampled paper pixels.
        /// </summary>
        public int Pr = 250, Pg = 250, Pb = 250;

        public List<StWord> Words = new List<StWord>();
        /// <summary>
        /// Keys come from Key: character, rounded x-height and a 0/1 bold flag; each value is the
        /// medoid of up to 16 clean samples.
        /// </summary>
        public Dictionary<string, StGlyph> Atlas = new Dictionary<string, StGlyph>();
        /// <summary>
        /// Rounded x-height mapped to the median centre distance between adjacent digits; only keys
        /// with at least three samples are stored.
        /// </summary>
        public Dictionary<int, float> Pitch = new Dictionary<int, float>();

        /// <summary>
        /// Darkness relative to the local paper level, clamped to 0..1. With Bg 200 and Lum 50 the
        /// result is 1 - 0.25 = 0.75; pixels brighter than their paper give 0. Bg is raised to 1 to
        /// avoid dividing by zero.
        /// </summary>
        public float Ink(int k)
        {
            float bg = Bg[k]; if (bg < 1) bg = 1;
            float v = 1 - Lum[k] / bg;
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        /// <summary>
        /// After Map.ToUser, subtracts the translation E, F and solves the 2×2 system by its
        /// determinant to get unit coordinates u, v; v is flipped because image rows grow
        /// downwards. On a 1000×800 page, u = 0.5 and v = 0.25 give pixel (500, 600).
        /// </summary>
        public PointF ToPx(double dx, double dy)
        {
            PD d = Map.ToUser(dx, dy);
            double x = d.X - Mx.E, y = d.Y - Mx.F;
            double det = Mx.A * Mx.D - Mx.B * Mx.C;
            double u = (x * Mx.D - y * Mx.C) / det;
            double v = (Mx.A * y - Mx.B * x) / det;
            return new PointF((float)(u * W), (float)((1 - v) * H));
        }

        /// <summary>
        /// Runs ToPx backwards: unit coordinates, forward affine map, then Map.ToDisp.
        /// </summary>
        public PointF ToDisp(double px, double py)
        {
            double u = px / W, v = 1 - py / H;
            PD d = Map.ToDisp(Mx.A * u + Mx.C * v + Mx.E, Mx.B * u + Mx.D * v + Mx.F);
            return new PointF((float)d.X, (float)d.Y);
        }

        /// <summary>
        /// Maps all four corners and takes their bounds, so the result stays correct when the map
        /// rotates or mirrors; floor and ceiling widen the box to whole pixels.
        /// </summary>
        public Rectangle PxRect(RectangleF r)
        {
            PointF p0 = ToPx(r.Left, r.Top), p1 = ToPx(r.Right, r.Bottom);
            PointF p2 = ToPx(r.Left, r.Bottom), p3 = ToPx(r.Right, r.Top);
            float l = Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X));
            float rr = Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X));
            float t = Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y));
            float b = Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y));
            return Rectangle.FromLTRB((int)Math.Floor(l), (int)Math.Floor(t),
                                      (int)Math.Ceiling(rr), (int)Math.Ceiling(b));
        }

        /// <summary>
        /// Same four-corner bounding as PxRect, in the other direction and without rounding.
        /// </summary>
        public RectangleF DispRect(float x0, float y0, float x1, float y1)
        {
            PointF a = ToDisp(x0, y0), b = ToDisp(x1, y1), c = ToDisp(x0, y1), d = ToDisp(x1, y0);
            float l = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
            float r = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
            float t = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
            float bo = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
            return RectangleF.FromLTRB(l, t, r, bo);
        }

        /// <summary>
        /// True when 100 display units along x move more than 1 px right with under 2% vertical
        /// drift, and 100 units along y move down likewise. A step of (300, 3) passes since 3 &lt;
        /// 6.
        /// </summary>
        public bool Upright()
        {
            PointF o = ToPx(0, 0), xd = ToPx(100, 0), yd = ToPx(0, 100);
            return xd.X - o.X > 1 && Math.Abs(xd.Y - o.Y) < (xd.X - o.X) * 0.02
                && yd.Y - o.Y > 1 && Math.Abs(yd.X - o.X) < (yd.Y - o.Y) * 0.02;
        }

        /// <summary>
        /// Pixels per display unit, measured over 100 units along x only.
        /// </summary>
        public float PxPerPt { get { PointF o = ToPx(0, 0), d = ToPx(100, 0); return (d.X - o.X) / 100f; } }

        /// <summary>
        /// Locks the source as 32bpp ARGB and copies it one row at a time, because Stride may be
        /// larger than W*4; luminance uses integer weights 30/59/11 on red, green and blue.
        /// </summary>
        public ScanPage(Bitmap full)
        {
            W = full.Width; H = full.Height;
            Bgr = new byte[W * H * 3]; Lum = new float[W * H];
            BitmapData bd = full.LockBits(new Rectangle(0, 0, W, H),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[W * 4];
                for (int y = 0; y < H; y++)
                {
                    // The row address is computed in 64 bits so large images do not overflow the
                    // offset.
                    Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, row.Length);
                    for (int x = 0; x < W; x++)
                    {
                        int k = y * W + x;
                        int p = x * 4;
                        Bgr[k * 3 + 0] = row[p + 0];
                        Bgr[k * 3 + 1] = row[p + 1];
                        Bgr[k * 3 + 2] = row[p + 2];
                        Lum[k] = (row[p + 2] * 30 + row[p + 1] * 59 + row[p + 0] * 11) / 100f;
                    }
                }
            }
            finally { full.UnlockBits(bd); }
            // The paper estimate needs Lum to be complete, so it comes after the copy loop.
            Bg = Paper(Lum, W, H);

            // Samples every fifth pixel and treats one as paper when it is within 3% of the local
            // paper level and brighter than 150; the averages become Pr, Pg, Pb. If no pixel
            // qualifies, the defaults stay.
            long sr = 0, sg = 0, sb = 0, n = 0;
            for (int k = 0; k < W * H; k += 5)
            {
                if (Lum[k] > 0.97f * Bg[k] && Lum[k] > 150)
                {
                    sb += Bgr[k * 3]; sg += Bgr[k * 3 + 1]; sr += Bgr[k * 3 + 2]; n++;
                }
            }
            if (n > 0) { Pr = (int)(sr / n); Pg = (int)(sg / n); Pb = (int)(sb / n); }
        }

        /// <summary>
        /// Max filter then min filter (radius 7) erases dark marks narrower than about 15 px while
        /// keeping broad shading; a 9×9 box blur smooths the result. Raising the result to at least
        /// the real luminance keeps Lum/Bg at or below 1. A 4 px stroke on paper at 220 comes out
        /// near 220.
        /// </summary>
        static float[] Paper(float[] l, int w, int h)
        {
            float[] m = RunFilter(l, w, h, 7, true);
            m = RunFilter(m, w, h, 7, false);
            m = Box(m, w, h, 4);
            for (int k = 0; k < m.Length; k++) if (m[k] < l[k]) m[k] = l[k];
            return m;
        }

        /// <summary>
        /// Separable running max or min: rows into t, then columns into d. Windows are clipped at
        /// the borders, and the cost is proportional to w*h*r.
        /// </summary>
        static float[] RunFilter(float[] s, int w, int h, int r, bool max)
        {
            float[] t = new float[s.Length], d = new float[s.Length];
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    float a = s[row + x];
                    for (int k = Math.Max(0, x - r), e = Math.Min(w - 1, x + r); k <= e; k++)
                    { float v = s[row + k]; if (max ? v > a : v < a) a = v; }
                    t[row + x] = a;
                }
            }
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    float a = t[y * w + x];
                    for (int k = Math.Max(0, y - r), e = Math.Min(h - 1, y + r); k <= e; k++)
                    { float v = t[k * w + x]; if (max ? v > a : v < a) a = v; }
                    d[y * w + x] = a;
                }
            return d;
        }

        /// <summary>
        /// Separable box mean with running sums. n counts only samples inside the image, so edges
        /// average fewer pixels rather than mixing in zeros: with r = 4, x = 0 averages pixels 0..4
        /// with n = 5.
        /// </summary>
        static float[] Box(float[] s, int w, int h, int r)
        {
            float[] t = new float[s.Length], d = new float[s.Length];
            for (int y = 0; y < h; y++)
            {
                double a = 0; int n = 0, row = y * w;
                // Starting at -r fills the window before the first output column.
                for (int x = -r; x < w; x++)
                {
                    int add = x + r; if (add < w) { a += s[row + add]; n++; }
                    int del = x - r - 1; if (del >= 0) { a -= s[row + del]; n--; }
                    if (x >= 0) t[row + x] = (float)(a / n);
                }
            }
            for (int x = 0; x < w; x++)
            {
                double a = 0; int n = 0;
                for (int y = -r; y < h; y++)
                {
                    int add = y + r; if (add < h) { a += t[add * w + x]; n++; }
                    int del = y - r - 1; if (del >= 0) { a -= t[del * w + x]; n--; }
                    if (y >= 0) d[y * w + x] = (float)(a / n);
                }
            }
            return d;
        }

        /// <summary>
        /// Splits the ink inside a word box into exactly one bitmap per character of text, and
        /// returns the baseline and x-height. Returns null when the count cannot be matched, the
        /// box is too small, or text is empty or longer than 40 characters.
        /// </summary>
        public List<StLetter> Segment(Rectangle r, string text, out float baseY, out float xh)
        {
            baseY = 0; xh = 0;
            text = (text ?? "").Trim();
            int n = text.Length;
            if (n == 0 || n > 40) return null;

            // Pads the box by 2 px, clipped to the page, so strokes touching the box edge are not
            // cut.
            int x0 = Math.Max(0, r.X - 2), y0 = Math.Max(0, r.Y - 2);
            int x1 = Math.Min(W, r.Right + 2), y1 = Math.Min(H, r.Bottom + 2);
            int w = x1 - x0, h = y1 - y0;
            if (w < 3 || h < 4) return null;

            bool[] b = new bool[w * h];
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    b[yy * w + xx] = Ink((y0 + yy) * W + x0 + xx) > THR;

            int count;
            // Connected-component labels: 0 is background and 1..count are components, which is
            // why arrays below have count + 1 entries.
            int[] lab = ScanSeg.Label8(b, w, h, out count);

            // Per-label bounding box (X1 and Y1 exclusive) and pixel count; Ids lists the labels a
            // box owns once pieces are merged.
            Col[] byLab = new Col[count + 1];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int L = lab[y * w + x]; if (L == 0) continue;
                    Col c = byLab[L];
                    if (c == null) { c = byLab[L] = new Col { X0 = x, X1 = x + 1, Y0 = y, Y1 = y + 1 }; c.Ids.Add(L); }
                    c.X0 = Math.Min(c.X0, x); c.X1 = Math.Max(c.X1, x + 1);
                    c.Y0 = Math.Min(c.Y0, y); c.Y1 = Math.Max(c.Y1, y + 1);
                    c.A++;
                }
            List<Col> cs = new List<Col>();
            for (int L = 1; L <= count; L++)
                if (byLab[L] != null && byLab[L].A >= 3) cs.Add(byLab[L]);
            cs.Sort((p, q) => p.X0.CompareTo(q.X0));

            List<Col> bx = new List<Col>();
            foreach (Col c in cs)
            {
                // Joins a component into the previous box when their horizontal overlap is more
                // than half the narrower width, which stacks dots and marks over their stems.
                // Boxes 10..20 and 12..16 overlap by 4 > 2 and merge. Only the last box is
                // compared, relying on the sort by X0.
                if (bx.Count > 0)
                {
                    Col p = bx[bx.Count - 1];
                    if (Math.Min(p.X1, c.X1) - Math.Max(p.X0, c.X0) > 0.5 * Math.Min(p.X1 - p.X0, c.X1 - c.X0))
                    {
                        p.X0 = Math.Min(p.X0, c.X0); p.X1 = Math.Max(p.X1, c.X1);
                        p.Y0 = Math.Min(p.Y0, c.Y0); p.Y1 = Math.Max(p.Y1, c.Y1);
                        p.Ids.AddRange(c.Ids); p.A += c.A; continue;
                    }
                }
                bx.Add(c);
            }

            // Up to 60 passes move the box count towards n: with too many boxes the closest
            // neighbours merge, with too few the widest box is split.
            for (int pass = 0; bx.Count != n && pass < 60; pass++)
            {
                if (bx.Count > n)
                {
                    int bi = 0; double bd = double.MaxValue;
                    for (int i = 0; i + 1 < bx.Count; i++)
                    {
                        // Score is three times the gap plus the combined span, so tight, narrow
                        // pairs merge first: gap 1 with span 12 scores 15 and beats gap 0 with
                        // span 20.
                        double g = (bx[i + 1].X0 - bx[i].X1) * 3.0 + (bx[i + 1].X1 - bx[i].X0);
                        if (g < bd) { bd = g; bi = i; }
                    }
                    Col p = bx[bi], q = bx[bi + 1];
                    p.X0 = Math.Min(p.X0, q.X0); p.X1 = Math.Max(p.X1, q.X1);
                    p.Y0 = Math.Min(p.Y0, q.Y0); p.Y1 = Math.Max(p.Y1, q.Y1);
                    p.Ids.AddRange(q.Ids); p.A += q.A; p.Split |= q.Split;
                    bx.RemoveAt(bi + 1);
                    continue;
                }
                int wi = 0;
                for (int i = 1; i < bx.Count; i++)
                    if (bx[i].X1 - bx[i].X0 > bx[wi].X1 - bx[wi].X0) wi = i;
                if (bx.Count == 0) return null;
                Col c0 = bx[wi];
                int cw = c0.X1 - c0.X0;
                // Boxes narrower than 6 px are not split, and the whole segmentation fails
                // instead.
                if (cw < 6) return null;

                // The cut column is searched in the middle 30–70% of the width and is the one with
                // fewest ink pixels owned by this box. For width 20 the columns X0+6 .. X0+13 are
                // tried.
                int lo = (int)(cw * 0.30), hi = (int)(cw * 0.70) + 1;
                int best = c0.X0 + lo, bestn = int.MaxValue;
                for (int x = c0.X0 + lo; x < c0.X0 + hi && x < c0.X1; x++)
                {
                    int cnt = 0;
                    for (int y = 0; y < h; y++)
                    {
                        int idx = y * w + x;
                        if (!b[idx]) continue;
                        if (c0.Ids.Contains(lab[idx])) cnt++;
                    }
                    if (cnt < bestn) { bestn = cnt; best = x; }
                }
                // Both halves share the same Ids list and are marked Split, so they get no extra
                // side padding that would reach into each other.
                Col ca = new Col { X0 = c0.X0, X1 = best, Y0 = c0.Y0, Y1 = c0.Y1, Ids = c0.Ids, Split = true };
                Col cb = new Col { X0 = best, X1 = c0.X1, Y0 = c0.Y0, Y1 = c0.Y1, Ids = c0.Ids, Split = true };
                bx[wi] = ca; bx.Insert(wi + 1, cb);
            }
            if (bx.Count != n) return null;

            List<StLetter> letters = new List<StLetter>();
            for (int i = 0; i < n; i++)
            {
                Col c = bx[i];
                // The mask is limited to this box's columns and labels, so a neighbour's piece
                // reaching into the same columns is left out; yt and yb give its vertical ink
                // extent.
                bool[] m = new bool[w * h];
                int yt = h, yb = -1;
                for (int y = 0; y < h; y++)
                    for (int x = c.X0; x < c.X1; x++)
                    {
                        int id = lab[y * w + x];
                        if (id != 0 && c.Ids.Contains(id)) { m[y * w + x] = true; yt = Math.Min(yt, y); yb = Math.Max(yb, y); }
                    }
                if (yb < 0) return null;

                // One pixel of dilation keeps anti-aliased edge pixels. A stores gray Ink values
                // rather than 0/1, so letters keep their soft edges.
                bool[] dm = ScanSeg.Dilate(m, w, h, 1);

                // One pixel of padding above and below (yb + 2 is exclusive), and one pixel at the
                // sides only for boxes that were not split.
                int xl = c.X0, xr = c.X1, yT = Math.Max(0, yt - 1), yB = Math.Min(h, yb + 2);
                if (!c.Split) { xl = Math.Max(0, xl - 1); xr = Math.Min(w, xr + 1); }
                // Adding x0 and y0 converts box coordinates back to page pixels.
                StLetter g = new StLetter { Ch = text[i], X0 = x0 + xl, X1 = x0 + xr, Y0 = y0 + yT, Y1 = y0 + yB };
                g.A = new float[g.W * g.H];
                for (int y = yT; y < yB; y++)
                    for (int x = xl; x < xr; x++)
                        if (dm[y * w + x]) g.A[(y - yT) * g.W + (x - xl)] = Ink((y0 + y) * W + x0 + x);
                letters.Add(g);
            }

            // Bottoms of letters in NoDesc but not in Desc vote for the baseline, and tops of XTop
            // letters vote for the x-height line.
            List<float> y0s = new List<float>(), xs = new List<float>();
            foreach (StLetter q in letters)
            {
                if (NoDesc.IndexOf(q.Ch) >= 0 && Desc.IndexOf(q.Ch) < 0) y0s.Add(InkBottom(q));
                if (XTop.IndexOf(q.Ch) >= 0) xs.Add(InkTop(q));
            }
            // Without any such letters, every letter's bottom is used, so at least one vote
            // exists.
            if (y0s.Count == 0) foreach (StLetter q in letters) y0s.Add(InkBottom(q));
            if (y0s.Count == 0) return null;
            baseY = Median(y0s);
            // Fits a line through baseline votes within max(1.5, 12% of the tallest letter) of the
            // median. It needs three points, and slopes steeper than 0.05 fall back to a flat
            // baseline at the median.
            List<float> sx = new List<float>(), sy = new List<float>();
            foreach (StLetter q in letters)
            {
                if (NoDesc.IndexOf(q.Ch) >= 0 && Desc.IndexOf(q.Ch) < 0)
                {
                    double bb = InkBottom(q);
                    if (Math.Abs(bb - baseY) <= Math.Max(1.5, by0Tol(letters)))
                    {
                        sx.Add((q.X0 + q.X1) / 2f); sy.Add((float)bb);
                    }
                }
            }
            float a = 0; float base0 = baseY;
            if (sx.Count >= 3) FitLine(sx, sy, out a, out base0);
            if (Math.Abs(a) > 0.05f) { a = 0; base0 = baseY; }
            // Each letter's baseline is the fitted line evaluated at its horizontal centre.
            foreach (StLetter q in letters) q.Bl = base0 + a * (q.X0 + q.X1) / 2f;

            // x-height is 0 when no XTop letter is present; Build fills such words in later.
            xh = xs.Count > 0 ? baseY - Median(xs) : 0;
            return letters;
        }

        /// <summary>
        /// Tolerance is 12% of the tallest letter's box height.
        /// </summary>
        static float by0Tol(List<StLetter> res)
        {
            float hmax = 0;
            foreach (var x in res) hmax = Math.Max(hmax, (float)x.H);
            return hmax * 0.12f;
        }

        /// <summary>
        /// Least-squares fit of y = a*x + b. Points (0,10), (10,11), (20,12) give a = 0.1 and b =
        /// 10. When all x are equal the denominator vanishes and the fit is flat at the mean y.
        /// </summary>
        public static void FitLine(List<float> xs, List<float> ys, out float a, out float b)
        {
            double n = xs.Count, sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (int i = 0; i < xs.Count; i++)
            { sx += xs[i]; sy += ys[i]; sxx += xs[i] * xs[i]; sxy += xs[i] * ys[i]; }
            double den = n * sxx - sx * sx;
            if (Math.Abs(den) < 1e-6) { a = 0; b = (float)(sy / n); return; }
            a = (float)((n * sxy - sx * sy) / den);
            b = (float)((sy - a * sx) / n);
        }

        /// <summary>
        /// Character sets used by Segment: the first marks letters whose ink bottom may sit on the
        /// baseline, Desc removes letters that reach below it (a character in both is excluded),
        /// and XTop marks letters whose ink top gives the x-height line.
        /// </summary>
        const string NoDesc = "абвгдеёжзийклмнопстчшщъыьэюя" +
                              "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЧШЩЪЫЬЭЮЯ" +
                              "0123456789" +
                              "acemnorsuvwxzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string Desc = "руфдцщДЦЩgjpqyQ,;";
        const string XTop = "аеиновсмкнпртхьэюяызгчшжл";

        /// <summary>
        /// Scans rows from the bottom and returns the page row just below the lowest ink pixel, or
        /// Y1 when the letter holds no ink.
        /// </summary>
        static float InkBottom(StLetter L)
        {
            for (int y = L.H - 1; y >= 0; y--)
                for (int x = 0; x < L.W; x++)
                    if (L.A[y * L.W + x] > THR) return L.Y0 + y + 1;
            return L.Y1;
        }
        /// <summary>
        /// Page row of the topmost ink pixel, or Y0 when there is none.
        /// </summary>
        static float InkTop(StLetter L)
        {
            for (int y = 0; y < L.H; y++)
                for (int x = 0; x < L.W; x++)
                    if (L.A[y * L.W + x] > THR) return L.Y0 + y;
            return L.Y0;
        }
        /// <summary>
        /// Upper middle for even counts, so [1, 2, 3, 4] gives 3; an empty list gives 0.
        /// </summary>
        public static float Median(List<float> v)
        {
            if (v.Count == 0) return 0;
            float[] a = v.ToArray(); Array.Sort(a); return a[a.Length / 2];
        }

        /// <summary>
        /// For every ink pixel, measures the horizontal and vertical ink runs through it and keeps
        /// the shorter; the median of these is the stroke width. Most pixels of a 3 px wide, 20 px
        /// tall bar give 3.
        /// </summary>
        public static float Stroke(List<StLetter> ls)
        {
            List<float> w = new List<float>();
            foreach (StLetter L in ls)
            {
                int W = L.W;
                for (int y = 0, H = L.H; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        if (L.A[y * W + x] <= THR) continue;
                        int x0 = x; while (x0 > 0 && L.A[y * W + x0 - 1] > THR) x0--;
                        int x1 = x; while (x1 < W - 1 && L.A[y * W + x1 + 1] > THR) x1++;
                        int y0 = y; while (y0 > 0 && L.A[(y0 - 1) * W + x] > THR) y0--;
                        int y1 = y; while (y1 < H - 1 && L.A[(y1 + 1) * W + x] > THR) y1++;
                        w.Add(Math.Min(x1 - x0 + 1, y1 - y0 + 1));
                    }
            }
            return Median(w);
        }

        /// <summary>
        /// Rounding the x-height lets 11.6 and 12.4 share one key (…|12|…).
        /// </summary>
        static string Key(char ch, float xh, bool bold)
        { return ch + "|" + ((int)Math.Round(xh)) + "|" + (bold ? 1 : 0); }

        /// <summary>
        /// ё and Ё lie outside the а..я and А..Я ranges, so they are listed separately.
        /// </summary>
        static bool Cyr(char c) { return (c >= 'а' && c <= 'я') || (c >= 'А' && c <= 'Я') || c == 'ё' || c == 'Ё'; }
        static bool Lat(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'); }

        /// <summary>
        /// Only words that, after trimming Punct from both ends, have at least two characters and
        /// are all Cyrillic or all digits feed the atlas.
        /// </summary>
        static bool Clean(string t)
        {
            string s = t.Trim(Punct.ToCharArray());
            if (s.Length < 2) return false;
            bool allCyr = true, allDig = true;
            foreach (char c in s)
            {
                if (!Cyr(c)) allCyr = false;
                if (!char.IsDigit(c)) allDig = false;
            }
            return allCyr || allDig;
        }

        /// <summary>
        /// Computes pixel boxes, then cuts a box's right edge to 1 px before any word that starts
        /// inside it on the same line (vertical overlap at least half the smaller height). At least
        /// 2 px of width is kept. Boxes already cut affect later comparisons, so the result depends
        /// on list order.
        /// </summary>
        public void Prepare(List<StWord> words)
        {
            foreach (StWord w in words) w.Px = PxRect(w.Box);
            foreach (StWord w in words)
                foreach (StWord o in words)
                    if (o != w && o.Px.Left > w.Px.Left && o.Px.Left < w.Px.Right
                        && Math.Min(w.Px.Bottom, o.Px.Bottom) - Math.Max(w.Px.Top, o.Px.Top)
                           >= Math.Min(w.Px.Height, o.Px.Height) * 0.5)
                        w.Px = Rectangle.FromLTRB(w.Px.Left, w.Px.Top,
                            Math.Max(w.Px.Left + 2, o.Px.Left - 1), w.Px.Bottom);
            // Counts Cyrillic and Latin letters in the OCR text of the other words on the same
            // line. The line counts as Cyrillic when Cyrillic letters exceed three times the Latin
            // ones and number at least four: 20 against 6 qualifies.
            foreach (StWord w in words)
            {
                int cy = 0, lat = 0;
                foreach (StWord o in words)
                {
                    if (o == w) continue;
                    if (Math.Min(o.Px.Bottom, w.Px.Bottom) - Math.Max(o.Px.Top, w.Px.Top)
                        < Math.Min(o.Px.Height, w.Px.Height) * 0.5) continue;
                    string t = o.Ocr;
                    foreach (char c in t)
                    {
                        if (Cyr(c)) cy++;
                        else if (Lat(c)) lat++;
                    }
                }
                w.LineCyr = cy > 3 * lat && cy >= 4;
                // Text is always rebuilt from Ocr, so earlier corrections to Text are replaced
                // here.
                w.Text = Fix(w.Ocr, w.LineCyr);
            }
        }

        /// <summary>
        /// Order matters: Prepare sets Px and Text, segmentation needs both, x-height filling needs
        /// every word's baseline, and bold and atlas sampling need the final x-height.
        /// </summary>
        public void Build(List<StWord> words)
        {
            Words = words;
            Prepare(words);
            float kf = PxPerPt;
            Dictionary<int, List<float>> byXh = new Dictionary<int, List<float>>();
            foreach (StWord w in words)
            {
                float by, xh;
                w.L = Segment(w.Px, w.Text, out by, out xh);
                if (w.L == null) continue;
                w.Base = by; w.Xh = xh;
                // Baselines are grouped in 4 px buckets (403 goes to bucket 101) so words on one
                // line share x-height votes; neighbouring buckets are also checked later.
                int bucket = (int)Math.Round(by / 4.0);
                if (xh > 0)
                {
                    List<float> l;
                    if (!byXh.TryGetValue(bucket, out l)) byXh[bucket] = l = new List<float>();
                    l.Add(xh);
                }
            }
            // A word with no x-height of its own borrows the median from its line bucket or a
            // neighbour. Failing that, it uses the median height of capitals and digits divided by
            // 1.45: a height of 29 gives 20.
            foreach (StWord w in words)
            {
                if (w.L == null || w.Xh > 0) continue;
                List<float> l;
                int bucket = (int)Math.Round(w.Base / 4.0);
                if (byXh.TryGetValue(bucket, out l) || byXh.TryGetValue(bucket - 1, out l)
                    || byXh.TryGetValue(bucket + 1, out l)) w.Xh = Median(l);
                else
                {
                    var ds = new List<float>();
                    foreach (StLetter L in w.L)
                        if (char.IsDigit(L.Ch) || char.IsUpper(L.Ch)) ds.Add(w.Base - InkTop(L));
                    w.Xh = ds.Count > 0 ? Median(ds) / 1.45f : 0;
                }
            }
            Dictionary<string, List<StGlyph>> acc = new Dictionary<string, List<StGlyph>>();
            Dictionary<int, List<float>> gaps = new Dictionary<int, List<float>>();
            foreach (StWord w in words)
            {
                // Bold when stroke width over x-height exceeds BoldRatio: stroke 3 on x-height 12
                // gives 0.25, which is bold. Bold is set for every measured word, even those
                // skipped by Clean.
                if (w.L == null || w.Xh < 5) continue;
                w.Stroke = Stroke(w.L);
                w.Bold = w.Stroke / w.Xh > BoldRatio;
                if (!Clean(w.Text)) continue;
                for (int i = 0; i < w.L.Count; i++)
                {
                    StLetter L = w.L[i];
                    StGlyph g = new StGlyph
                    {
                        Ch = L.Ch, A = L.A, W = L.W, H = L.H,
                        BaseOff = (float)(L.Y1 - (L.Bl > 0 ? L.Bl : w.Base)),
                        Xh = w.Xh, Bold = w.Bold
                    };
                    string key = Key(L.Ch, w.Xh, w.Bold);
                    List<StGlyph> l;
                    if (!acc.TryGetValue(key, out l)) acc[key] = l = new List<StGlyph>();
                    // Only the first 16 samples per key are kept.
                    if (l.Count < 16) l.Add(g);

                    // Centre distances between adjacent digits are grouped by rounded x-height and
                    // become Pitch once three samples exist.
                    if (i > 0 && char.IsDigit(L.Ch) && char.IsDigit(w.L[i - 1].Ch))
                    {
                        int cxh = (int)Math.Round(w.Xh);
                        List<float> gl;
                        if (!gaps.TryGetValue(cxh, out gl)) gaps[cxh] = gl = new List<float>();
                        gl.Add((L.X0 + L.X1 - w.L[i - 1].X0 - w.L[i - 1].X1) / 2f);
                    }
                }
            }
            foreach (KeyValuePair<int, List<float>> kv in gaps)
                if (kv.Value.Count >= 3) Pitch[kv.Key] = Median(kv.Value);

            foreach (KeyValuePair<string, List<StGlyph>> kv in acc)
                Atlas[kv.Key] = Medoid(kv.Value);
        }

        /// <summary>
        /// With one or two samples the first is returned unchanged. Otherwise every sample is
        /// resized to the median height and width, and the one with the smallest total absolute
        /// difference to the others wins. Its original-size bitmap is returned with the median
        /// BaseOff of all samples.
        /// </summary>
        static StGlyph Medoid(List<StGlyph> l)
        {
            if (l.Count <= 2) return l[0];
            List<float> ws = new List<float>(), bs = new List<float>();
            foreach (StGlyph g in l) { ws.Add(g.H); bs.Add(g.W); }
            int gh = Math.Max(1, (int)Median(ws)), gw = Math.Max(1, (int)Median(bs));
            List<float[]> res = new List<float[]>();
            foreach (StGlyph g in l) res.Add(Resize(g.A, g.W, g.H, gw, gh));
            int best = 0; double score = double.MaxValue;
            for (int i = 0; i < res.Count; i++)
            {
                double s = 0;
                for (int j = 0; j < res.Count; j++)
                {
                    if (i == j) continue;
                    for (int k = 0; k < res[i].Length; k++)
                        s += Math.Abs(res[i][k] - res[j][k]);
                }
                if (s < score) { score = s; best = i; }
            }
            List<float> offs = new List<float>();
            foreach (StGlyph g in l) offs.Add(g.BaseOff);
            StGlyph b = l[best];
            return new StGlyph
            {
                Ch = b.Ch, A = b.A, W = b.W, H = b.H, BaseOff = Median(offs),
                Xh = b.Xh, Bold = b.Bold, Synth = b.Synth
            };
        }

        /// <summary>
        /// Bilinear resampling with pixel-centre alignment and edge clamping. Shrinking width 4 to
        /// 2 samples source x = 0.5 and 2.5 for the two outputs.
        /// </summary>
        public static float[] Resize(float[] a, int w, int h, int W, int H)
        {
            float[] r = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float sx = (x + 0.5f) * w / W - 0.5f, sy = (y + 0.5f) * h / H - 0.5f;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    float fx = sx - x0, fy = sy - y0;
                    Func<int, int, float> px = (xx, yy) =>
                    {
                        xx = Math.Max(0, Math.Min(w - 1, xx));
                        yy = Math.Max(0, Math.Min(h - 1, yy));
                        return a[yy * w + xx];
                    };
                    r[y * W + x] = px(x0, y0) * (1 - fx) * (1 - fy) + px(x0 + 1, y0) * fx * (1 - fy)
                                 + px(x0, y0 + 1) * (1 - fx) * fy + px(x0 + 1, y0 + 1) * fx * fy;
                }
            return r;
        }

        /// <summary>
        /// Chooses the glyph with the smallest relative x-height gap, adding 0.3 for a boldness
        /// mismatch, then rejects it if boldness differs or the gap exceeds 25%. Within max(0.8,
        /// 5%) it is returned as stored; otherwise it is scaled. For xh 20 and stored 18, k = 1.11
        /// and width 9 becomes 10.
        /// </summary>
        public StGlyph Find(char ch, float xh, bool bold)
        {
            StGlyph best = null; double bd = double.MaxValue;
            foreach (KeyValuePair<string, StGlyph> kv in Atlas)
            {
                StGlyph g = kv.Value;
                if (g.Ch != ch || g.Xh <= 0) continue;
                double d = Math.Abs(g.Xh - xh) / xh + (g.Bold == bold ? 0 : 0.3);
                if (d < bd) { bd = d; best = g; }
            }
            if (best == null || xh <= 0) return null;
            double rel = Math.Abs(best.Xh - xh) / xh;
            if (best.Bold != bold || rel > 0.25) return null;
            if (Math.Abs(best.Xh - xh) <= Math.Max(0.8, 0.05 * xh)) return best;
            float k = xh / best.Xh;
            int nw = Math.Max(1, (int)Math.Round(best.W * k)), nh = Math.Max(1, (int)Math.Round(best.H * k));
            return new StGlyph
            {
                Ch = ch, A = Resize(best.A, best.W, best.H, nw, nh),
                W = nw, H = nh, BaseOff = best.BaseOff * k, Xh = xh, Bold = best.Bold
            };
        }

        public static string Fix(string t) { return Fix(t, false); }

        /// <summary>
        /// On a Cyrillic line, a token whose letters are all Latin lookalikes from LatCyr (with no
        /// digits) is converted whole: Ka becomes Ка. Otherwise each run of letters and digits goes
        /// through FixPart.
        /// </summary>
        public static string Fix(string t, bool lineCyr)
        {
            if (string.IsNullOrEmpty(t)) return t ?? "";
            var sb = new System.Text.StringBuilder(t);
            if (lineCyr)
            {
                bool mostlyLat = true; int lat = 0;
                foreach (char c in t)
                {
                    if (Lat(c)) { lat++; if (!LatCyr.ContainsKey(c)) mostlyLat = false; }
                    else if (char.IsLetterOrDigit(c)) mostlyLat = false;
                }
                if (mostlyLat && lat > 0)
                {
                    for (int i = 0; i < sb.Length; i++)
                    {
                        char out_;
                        if (LatCyr.TryGetValue(sb[i], out out_)) sb[i] = out_;
                    }
                    return sb.ToString();
                }
            }
            for (int i = 0; i < sb.Length; )
            {
                while (i < sb.Length && !char.IsLetterOrDigit(sb[i])) i++;
                int s = i;
                while (i < sb.Length && char.IsLetterOrDigit(sb[i])) i++;
                if (i > s) FixPart(sb, s, i);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A run mixing Cyrillic and Latin letters, with more letters than digits, gets its Latin
        /// lookalikes converted. A run with at least two digits and no fewer digits than letters
        /// turns letters next to a digit into digits. Edits happen in place, left to right, so 12ОО
        /// becomes 1200: the second О sees the 0 just written.
        /// </summary>
        static void FixPart(System.Text.StringBuilder sb, int a, int b)
        {
            int cyr = 0, lat = 0, dig = 0;
            for (int i = a; i < b; i++)
            {
                char c = sb[i];
                if (Cyr(c)) cyr++;
                else if (Lat(c)) lat++;
                else if (char.IsDigit(c)) dig++;
            }
            if (cyr > 0 && lat > 0 && cyr + lat > dig)
                for (int i = a; i < b; i++)
                {
                    char out_;
                    if (LatCyr.TryGetValue(sb[i], out out_)) sb[i] = out_;
                }
            if (dig >= 2 && dig >= cyr + lat)
                for (int i = a; i < b; i++)
                {
                    bool ctx = (i > a && char.IsDigit(sb[i - 1])) || (i + 1 < b && char.IsDigit(sb[i + 1]));
                    char out_;
                    if (ctx && ToDigit.TryGetValue(sb[i], out out_)) sb[i] = out_;
                }
        }

        /// <summary>
        /// Decides whether character i looks misread. On a Cyrillic line, a word with at least two
        /// Latin letters and at least three Latin or other non-Cyrillic characters (ignoring the
        /// listed punctuation) flags every non-Cyrillic character except trailing punctuation.
        /// </summary>
        static bool Wrong(string t, int i, bool lineCyr)
        {
            char ch = t[i];
            if (lineCyr)
            {
                int lat = 0, other = 0;
                foreach (char c in t)
                {
                    if (Lat(c)) lat++;
                    else if (!Cyr(c) && ".,:;»«\"".IndexOf(c) < 0) other++;
                }
                bool tail = i == t.Length - 1 && ".,:;»".IndexOf(ch) >= 0;
                if (lat >= 2 && lat + other >= 3 && !tail && !Cyr(ch)) return true;
            }
            int cyr = 0;
            foreach (char c in t) if (Cyr(c)) cyr++;
            // Words with fewer than two Cyrillic letters are never flagged from here on.
            if (cyr < 2) return false;
            bool left = i > 0 && char.IsLetter(t[i - 1]);
            bool right = i + 1 < t.Length && char.IsLetter(t[i + 1]);
            if (Lat(ch)) return true;
            if ((i == 0 || i == t.Length - 1) && ")(][}{".IndexOf(ch) >= 0) return false;
            // Digits and bracket-like characters are flagged between two letters, or beside one
            // letter in a word with at least three Cyrillic letters and at most two digits. In
            // сл0во the 0 sits between л and в and is flagged.
            return (char.IsDigit(ch) || ")(!|][}{".IndexOf(ch) >= 0)
                && (left && right || (left || right) && cyr >= 3 && CountDigits(t) <= 2);
        }

        static int CountDigits(string t)
        {
            int n = 0;
            foreach (char c in t) if (char.IsDigit(c)) n++;
            return n;
        }

        /// <summary>
        /// For each flagged position, picks the closest Cyrillic atlas glyph with the same
        /// boldness, x-height within 2 px, and height and width within tolerance, and accepts it
        /// below distance 0.12. Flags come from the unchanged wd.Text, so earlier replacements do
        /// not change later decisions.
        /// </summary>
        public void Reclassify(StWord wd)
        {
            if (wd.L == null || wd.Xh < 5) return;
            var sb = new System.Text.StringBuilder(wd.Text);
            int changed = 0;
            for (int i = 0; i < wd.L.Count && i < sb.Length; i++)
            {
                if (!Wrong(wd.Text, i, wd.LineCyr)) continue;
                StLetter L = wd.L[i];
                StGlyph best = null; double bd = double.MaxValue;
                foreach (StGlyph g in Atlas.Values)
                {
                    if (!Cyr(g.Ch) || Math.Abs(g.Xh - wd.Xh) > 2 || g.Bold != wd.Bold) continue;
                    if (Math.Abs(g.H - L.H) > Math.Max(3, L.H * 0.25)
                        || Math.Abs(g.W - L.W) > Math.Max(3, L.W * 0.35)) continue;
                    double d = Dist(g.A, g.W, g.H, L.A, L.W, L.H);
                    if (d < bd) { bd = d; best = g; }
                }
                if (best != null && bd < 0.12)
                {
                    sb[i] = best.Ch;
                    L.Ch = best.Ch;
                    changed++;
                }
            }
            if (changed > 0) wd.Text = sb.ToString();
        }

        /// <summary>
        /// Centres both bitmaps by ink centroid on a shared canvas 6 px larger than the bigger one
        /// and returns the mean absolute difference: 0 for identical glyphs, at most 1 for values
        /// in 0..1.
        /// </summary>
        public static double Dist(float[] a, int aw, int ah, float[] b, int bw, int bh)
        {
            int W = Math.Max(aw, bw) + 6, H = Math.Max(ah, bh) + 6;
            float[] pa = Place(a, aw, ah, W, H), pb = Place(b, bw, bh, W, H);
            double s = 0;
            for (int i = 0; i < pa.Length; i++) s += Math.Abs(pa[i] - pb[i]);
            return s / pa.Length;
        }

        /// <summary>
        /// sm starts slightly above zero so an empty bitmap gets centroid (0, 0) rather than
        /// dividing by zero. The offset is clamped so the whole bitmap fits on the canvas.
        /// </summary>
        static float[] Place(float[] a, int w, int h, int W, int H)
        {
            double sx = 0, sy = 0, sm = 1e-6;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float v = a[y * w + x];
                    sx += x * v; sy += y * v; sm += v;
                }
            int ox = (int)Math.Round(W / 2.0 - sx / sm), oy = (int)Math.Round(H / 2.0 - sy / sm);
            ox = Math.Max(0, Math.Min(W - w, ox));
            oy = Math.Max(0, Math.Min(H - h, oy));
            float[] r = new float[W * H];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    r[(y + oy) * W + x + ox] = a[y * w + x];
            return r;
        }

        /// <summary>
        /// Fallback font families tried after the preferred family, in this order.
        /// </summary>
        static readonly string[] Families = { "Times New Roman", "Arial", "Calibri",
            "Verdana", "Tahoma", "Georgia", "Courier New", "Liberation Serif", "Liberation Sans" };
        /// <summary>
        /// Filled once on first use; if listing fonts throws, it stays empty and every family
        /// counts as not installed.
        /// </summary>
        static HashSet<string> installed;

        static bool Installed(string fam)
        {
            if (installed == null)
            {
                installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (var ic = new System.Drawing.Text.InstalledFontCollection())
                        foreach (FontFamily ff in ic.Families) installed.Add(ff.Name);
                }
                catch { }
            }
            return installed.Contains(fam);
        }

        /// <summary>
        /// Renders the character white on black at four times the requested size with
        /// anti-aliasing, then averages 4×4 blocks of the green channel into coverage: a fully
        /// covered block sums 16 × 1/16 = 1. Returns null for an unknown family or an empty
        /// outline; bold falls back to regular when unavailable.
        /// </summary>
        public static float[] Raster(char ch, string fam, bool bold, float px, out int w, out int h, out float baseOff)
        {
            w = h = 0; baseOff = 0;
            FontFamily ff;
            try { ff = new FontFamily(fam); } catch { return null; }
            FontStyle st = (bold && ff.IsStyleAvailable(FontStyle.Bold)) ? FontStyle.Bold : FontStyle.Regular;
            if (!ff.IsStyleAvailable(st)) return null;
            float em = px * 4;
            float asc = em * ff.GetCellAscent(st) / ff.GetEmHeight(st);
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddString(ch.ToString(), ff, (int)st, em, new PointF(0, 0), StringFormat.GenericTypographic);
                RectangleF b = gp.GetBounds();
                if (b.Width <= 0 || b.Height <= 0) return null;
                int pad = 2;
                int bw = (int)Math.Ceiling(b.Width) + 2 * pad, bh = (int)Math.Ceiling(b.Height) + 2 * pad;
                // Rounds both sizes up to a multiple of 4 so blocks tile exactly: 37 becomes 40.
                bw += (4 - bw % 4) % 4; bh += (4 - bh % 4) % 4;
                using (Bitmap bmp = new Bitmap(bw, bh, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.Black);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.TranslateTransform(pad - b.X, pad - b.Y);
                        g.FillPath(Brushes.White, gp);
                    }
                    int cw = bw / 4, ch4 = bh / 4;
                    float[] cov = new float[cw * ch4];
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bw, bh),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // Copies the whole locked buffer, stride included, and indexes rows by
                        // Stride.
                        byte[] row = new byte[bd.Stride * bh];
                        Marshal.Copy(bd.Scan0, row, 0, row.Length);
                        for (int y = 0; y < bh; y++)
                            for (int x = 0; x < bw; x++)
                                cov[(y / 4) * cw + x / 4] += (row[y * bd.Stride + x * 4 + 1] / 255f) / 16f;
                    }
                    finally { bmp.UnlockBits(bd); }
                    w = cw; h = ch4;
                    // The outline starts at the origin, so the baseline lies asc below it. In
                    // bitmap rows that is asc - b.Y + pad, so the bitmap bottom is b.Y - pad + bh
                    // - asc below the baseline, divided by 4 for output pixels. This matches the
                    // sign of BaseOff from scanned letters.
                    baseOff = (float)(b.Y - pad + bh - asc) / 4f;
                    return cov;
                }
            }
        }

        /// <summary>
        /// Pads by 2 px and blurs when s exceeds 0.05, otherwise it skips the blur. It then applies
        /// gain, adds bias only to pixels above 0.02 so the background stays clear, and clamps: 0.5
        /// with gain 1.3 and bias 0.1 gives 0.75.
        /// </summary>
        public static float[] Age(float[] c, int w, int h, float s, float gain, float bias,
                                  out int ow, out int oh)
        {
            int pad = s > 0.05f ? 2 : 0;
            ow = w + 2 * pad; oh = h + 2 * pad;
            float[] m = new float[ow * oh];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    m[(y + pad) * ow + x + pad] = c[y * w + x];
            if (pad > 0)
                m = Gauss(m, ow, oh, s);
            for (int i = 0; i < m.Length; i++)
            {
                float v = m[i] * gain + (m[i] > 0.02f ? bias : 0);
                m[i] = v < 0 ? 0 : (v > 1 ? 1 : v);
            }
            return m;
        }

        /// <summary>
        /// Separable Gaussian with radius ceil(3s), at least 1 (s = 0.4 gives 2), and a normalized
        /// kernel. Taps outside the image are dropped without renormalizing, so sums near the edges
        /// come out lower.
        /// </summary>
        static float[] Gauss(float[] a, int w, int h, float s)
        {
            int r = Math.Max(1, (int)Math.Ceiling(s * 3));
            float[] k = new float[2 * r + 1];
            float sum = 0;
            for (int i = -r; i <= r; i++) { k[i + r] = (float)Math.Exp(-(i * i) / (2f * s * s)); sum += k[i + r]; }
            for (int i = 0; i < k.Length; i++) k[i] /= sum;
            float[] t = new float[a.Length], d = new float[a.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float sm = 0;
                    for (int i = -r; i <= r; i++)
                    { int xx = x + i; if (xx >= 0 && xx < w) sm += a[y * w + xx] * k[i + r]; }
                    t[y * w + x] = sm;
                }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float sm = 0;
                    for (int i = -r; i <= r; i++)
                    { int yy = y + i; if (yy >= 0 && yy < h) sm += t[yy * w + x] * k[i + r]; }
                    d[y * w + x] = sm;
                }
            return d;
        }

        /// <summary>
        /// Height from the first to the last row with any value above t; 0 when no row has one.
        /// </summary>
        static int BoxH(float[] a, int w, int h, float t)
        {
            int top = -1, bot = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (a[y * w + x] > t) { if (top < 0) top = y; bot = y; break; }
            return top >= 0 ? bot - top + 1 : 0;
        }

        /// <summary>
        /// Cache keyed by rounded x-height and boldness only, so the first prefer passed for a key
        /// decides the style returned for that key afterwards.
        /// </summary>
        public Dictionary<string, StStyle> Styles = new Dictionary<string, StStyle>();

        /// <summary>
        /// Fits a font style to the atlas. The pool is up to 12 glyphs of matching boldness within
        /// 1.5 px x-height, taken from the listed letters in list order, or any letters within 2 px
        /// when fewer than 3 are found. Each installed family is tried, preferred first.
        /// </summary>
        public StStyle Style(float xh, bool bold, string prefer)
        {
            int b = (int)Math.Round(xh);
            string key = b + "|" + bold;
            StStyle ex;
            if (Styles.TryGetValue(key, out ex)) return ex;
            List<StGlyph> pool = Atlas.Values
                .Where(g => g.Bold == bold && Math.Abs(g.Xh - xh) <= 1.5f
                        && !"оенаитсрвлкпмдуяыьзбгчжшхцюэ".IndexOf(g.Ch).Equals(-1))
                .OrderBy(g => "оенаитсрвлкпмдуяыьзбгчжшхцюэ".IndexOf(g.Ch))
                .Take(12).ToList();
            if (pool.Count < 3)
                pool = Atlas.Values.Where(g => Math.Abs(g.Xh - xh) <= 2f && char.IsLetter(g.Ch)).Take(12).ToList();

            List<string> order = new List<string>();
            if (!string.IsNullOrEmpty(prefer) && Installed(prefer)) order.Add(prefer);
            foreach (string f in Families) if (!order.Contains(f) && Installed(f)) order.Add(f);

            StStyle best = null, bestPref = null;
            foreach (string fam in order)
            {
                if (pool.Count == 0) break;
                List<float> rs = new List<float>();
                foreach (StGlyph gly in pool)
                {
                    int w, h; float off;
                    float[] R = Raster(gly.Ch, fam, bold, 100, out w, out h, out off);
                    if (R == null) continue;
                    int bh = BoxH(R, w, h, 0.5f), ah = BoxH(gly.A, gly.W, gly.H, THR);
                    if (bh > 0 && ah > 0) rs.Add((float)ah / bh);
                }
                if (rs.Count == 0) continue;
                // Renders at size 100 and compares ink heights to estimate the size. An atlas
                // height of 14 against a rendered 70 gives 20.
                float kpx = 100 * Median(rs);
                // Each family tries 4 scales × 4 blurs × 4 gains × 3 biases, 192 settings. The
                // error is the mean Dist plus 0.05 times the relative mismatch of total ink.
                foreach (float kk in new float[] { 0.9f, 0.95f, 1f, 1.05f })
                {
                    float px = kpx * kk;
                    Dictionary<char, float[]> cache = new Dictionary<char, float[]>();
                    Dictionary<char, int> cw = new Dictionary<char, int>(), ch2 = new Dictionary<char, int>();
                    foreach (StGlyph gly in pool)
                    {
                        if (cache.ContainsKey(gly.Ch)) continue;
                        int w, h; float off;
                        float[] r = Raster(gly.Ch, fam, bold, px, out w, out h, out off);
                        if (r != null) { cache[gly.Ch] = r; cw[gly.Ch] = w; ch2[gly.Ch] = h; }
                    }
                    foreach (float blur in new float[] { 0.4f, 0.6f, 0.8f, 1f })
                    foreach (float gain in new float[] { 1f, 1.3f, 1.7f, 2.2f })
                    foreach (float bias in new float[] { 0f, 0.1f, 0.2f })
                    {
                        double err = 0; int n = 0;
                        foreach (StGlyph gly in pool)
                        {
                            float[] r;
                            if (!cache.TryGetValue(gly.Ch, out r)) continue;
                            int aw, ah; float[] s = Age(r, cw[gly.Ch], ch2[gly.Ch], blur, gain, bias, out aw, out ah);
                            double sa = 0, so = 0;
                            foreach (float v in s) sa += v;
                            foreach (float v in gly.A) so += v;
                            err += Dist(s, aw, ah, gly.A, gly.W, gly.H) + 0.05 * Math.Abs(sa / Math.Max(so, 1) - 1);
                            n++;
                        }
                        if (n == 0) continue;
                        err /= n;
                        StStyle st = new StStyle { Family = fam, Bold = bold, Px = px,
                            Blur = blur, Gain = gain, Bias = bias, Score = (float)err };
                        if (best == null || err < best.Score) best = st;
                        if (fam == prefer && (bestPref == null || err < bestPref.Score)) bestPref = st;
                    }
                }
            }
            // The preferred family wins when within 15% of the best: 0.056 against 0.050
            // qualifies, since the limit is 0.0575.
            if (bestPref != null && best != null && bestPref.Score <= best.Score * 1.15f) best = bestPref;
            // Defaults are used when no family could render any pool glyph.
            if (best == null) best = new StStyle { Family = prefer ?? "Times New Roman", Bold = bold,
                Px = xh * 2.2f, Blur = 0.6f, Gain = 1.3f, Bias = 0.1f };
            Styles[key] = best;
            return best;
        }

        /// <summary>
        /// Renders with the fitted style and returns null when rendering fails. Age pads (aw - w)/2
        /// pixels on each side, so that padding is added to the baseline offset.
        /// </summary>
        public StGlyph Synth(char ch, float xh, bool bold, string prefer)
        {
            StStyle st = Style(xh, bold, prefer);
            int w, h; float off;
            float[] r = Raster(ch, st.Family, bold, st.Px, out w, out h, out off);
            if (r == null) return null;
            int aw, ah;
            float[] a = Age(r, w, h, st.Blur, st.Gain, st.Bias, out aw, out ah);
            return new StGlyph
            {
                Ch = ch, A = a, W = aw, H = ah,
                BaseOff = off + (aw - w) / 2f,
                Xh = xh, Bold = bold, Synth = true
            };
        }

        /// <summary>
        /// Paints over masked pixels inside r with clean paper copied from vertically shifted
        /// pixels. mask must cover W*H and r must lie within the page, since neither is
        /// bounds-checked. Colours are read from copies taken on entry.
        /// </summary>
        public void Erase(bool[] mask, Rectangle r, Random rnd)
        {
            byte[] src = (byte[])Bgr.Clone();
            float[] srcLum = (float[])Lum.Clone();
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                {
                    int k = y * W + x;
                    if (!mask[k]) continue;
                    bool done = false;
                    for (int tries = 0; tries < 40 && !done; tries++)
                    {
                        // The vertical search grows with each try (1–5 px at first, up to 35 by
                        // try 10), and a ±3 px horizontal jitter is added after 24 tries.
                        int dy = rnd.Next(1, 6 + tries * 3) * (rnd.Next(2) == 0 ? 1 : -1);
                        int dx = tries > 24 ? rnd.Next(-3, 4) : 0;
                        int yy = y + dy, xx = x + dx;
                        if (yy < 0 || yy >= H || xx < 0 || xx >= W) continue;
                        int kk = yy * W + xx;
                        if (mask[kk]) continue;
                        if (Ink(kk) > 0.06f) continue;
                        if (!CleanAround(kk)) continue;
                        // Scales the source by the ratio of paper levels so shading continues:
                        // paper 200 here and 220 at the source turns a 220 source pixel into 200.
                        float k0 = this.Bg[k], k1 = this.Bg[kk];
                        float r0 = k0 / Math.Max(1, k1);
                        for (int c = 0; c < 3; c++)
                        {
                            float v = src[kk * 3 + c] * r0;
                            Bgr[k * 3 + c] = (byte)(v > 255 ? 255 : v);
                        }
                        Lum[k] = srcLum[kk] * r0;
                        done = true;
                    }
                    // When all 40 tries fail, the pixel becomes the average paper colour and Lum
                    // takes the local paper level.
                    if (!done) { Bgr[k * 3 + 0] = (byte)Pb; Bgr[k * 3 + 1] = (byte)Pg; Bgr[k * 3 + 2] = (byte)Pr; Lum[k] = this.Bg[k]; }
                }
        }

        /// <summary>
        /// Samples a 3×3 grid spaced 3 px apart around k, centre included; any sample with ink
        /// above 0.15 rejects the source.
        /// </summary>
        bool CleanAround(int k)
        {
            int x = k % W, y = k / W;
            for (int dy = -3; dy <= 3; dy += 3)
                for (int dx = -3; dx <= 3; dx += 3)
                {
                    int xx = x + dx, yy = y + dy;
                    if (xx < 0 || yy < 0 || xx >= W || yy >= H) continue;
                    if (Ink(yy * W + xx) > 0.15f) return false;
                }
            return true;
        }

        /// <summary>
        /// Multiplies each channel by 1 - a*(1 - ink/paper), so full coverage turns paper into the
        /// ink colour and partial coverage darkens textured background in proportion. With paper
        /// 250, ink 50 and a = 1, 250 becomes 50; a = 0.5 gives 150. Lum is recomputed, Bg is left
        /// unchanged.
        /// </summary>
        public void Draw(float[] a, int w, int h, int left, int top, byte[] inkBgr)
        {
            for (int dy = 0; dy < h; dy++)
            {
                int yy = top + dy; if (yy < 0 || yy >= H) continue;
                for (int dx = 0; dx < w; dx++)
                {
                    int xx = left + dx; if (xx < 0 || xx >= W) continue;
                    float a0 = a[dy * w + dx]; if (a0 <= 0.005f) continue;
                    int k = yy * W + xx;
                    float pb = Pb, pg = Pg, pr = Pr;
                    float ar = 1 - a0 * (1 - inkBgr[0] / Math.Max(1, pb));
                    float ag = 1 - a0 * (1 - inkBgr[1] / Math.Max(1, pg));
                    float ab = 1 - a0 * (1 - inkBgr[2] / Math.Max(1, pr));
                    Bgr[k * 3 + 0] = (byte)Math.Max(0, Math.Min(255, Bgr[k * 3 + 0] * ar));
                    Bgr[k * 3 + 1] = (byte)Math.Max(0, Math.Min(255, Bgr[k * 3 + 1] * ag));
                    Bgr[k * 3 + 2] = (byte)Math.Max(0, Math.Min(255, Bgr[k * 3 + 2] * ab));
                    Lum[k] = (Bgr[k * 3 + 2] * 30 + Bgr[k * 3 + 1] * 59 + Bgr[k * 3 + 0] * 11) / 100f;
                }
            }
        }

        /// <summary>
        /// Stroke-to-x-height ratio above which Build marks a word bold; it is static, so a change
        /// affects every page.
        /// </summary>
        public static float BoldRatio = 0.20f;
        /// <summary>
        /// Characters Clean strips from both ends of a word.
        /// </summary>
        const string Punct = ".,:;»«\"()-–№/%";

        /// <summary>
        /// Latin letters mapped to the Cyrillic letters of similar shape that Fix and FixPart
        /// substitute.
        /// </summary>
        static readonly Dictionary<char, char> LatCyr = new Dictionary<char, char> {
            {'a','а'},{'A','А'},{'B','В'},{'c','с'},{'C','С'},{'e','е'},{'E','Е'},
            {'H','Н'},{'K','К'},{'k','к'},{'M','М'},{'m','м'},{'o','о'},{'O','О'},
            {'p','р'},{'P','Р'},{'T','Т'},{'x','х'},{'X','Х'},{'y','у'},{'Y','У'}, {'u','и'}, {'n','п'}, {'r','г'} };
        /// <summary>
        /// Letters mapped to the digits FixPart puts in their place when they sit next to a digit.
        /// </summary>
        static readonly Dictionary<char, char> ToDigit = new Dictionary<char, char> {
            {'З','3'},{'з','3'},{'О','0'},{'о','0'},{'O','0'},{'o','0'},{'l','1'},{'I','1'},
            {'|','1'},{'б','6'},{'S','5'},{'Б','6'},{'В','8'} };

        /// <summary>
        /// For each box, labels ink in a region enlarged by 6 px sideways and 8 px vertically,
        /// keeps the components whose centroid lies within the box ±1 px, and dilates them by 2 px.
        /// Ink from neighbours reaching in is excluded, while parts of the box's own letters
        /// reaching out are kept. bound is the union of the enlarged regions.
        /// </summary>
        public bool[] LettersMask(List<Rectangle> boxes, out Rectangle bound)
        {
            bool[] m = new bool[W * H];
            bound = Rectangle.Empty;
            foreach (Rectangle r in boxes)
            {
                int x0 = Math.Max(0, r.X - 6), y0 = Math.Max(0, r.Y - 8);
                int x1 = Math.Min(W, r.Right + 6), y1 = Math.Min(H, r.Bottom + 8);
                int w = x1 - x0, h = y1 - y0;
                if (w <= 0 || h <= 0) continue;
                bool[] a = new bool[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        a[y * w + x] = Ink((y0 + y) * W + x0 + x) > THR;
                int count;
                int[] lab = ScanSeg.Label8(a, w, h, out count);
                double[] cx = new double[count + 1], cy = new double[count + 1];
                int[] cn = new int[count + 1];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int L = lab[y * w + x];
                        if (L == 0) continue;
                        cx[L] += x; cy[L] += y; cn[L]++;
                    }
                bool[] inBox = new bool[count + 1];
                for (int L = 1; L <= count; L++)
                {
                    if (cn[L] == 0) continue;
                    double px = x0 + cx[L] / cn[L], py = y0 + cy[L] / cn[L];
                    inBox[L] = px >= r.Left - 1 && px <= r.Right + 1 && py >= r.Top - 1 && py <= r.Bottom + 1;
                }
                bool[] core = new bool[w * h];
                for (int i = 0; i < core.Length; i++) core[i] = lab[i] > 0 && inBox[lab[i]];
                bool[] dm = ScanSeg.Dilate(core, w, h, 2);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (dm[y * w + x]) m[(y0 + y) * W + x0 + x] = true;
                Rectangle br = Rectangle.FromLTRB(x0, y0, x1, y1);
                bound = bound.IsEmpty ? br : Rectangle.Union(bound, br);
            }
            return m;
        }

        /// <summary>
        /// Collects pixels with ink of at least 0.8 inside the boxes and returns the lower quartile
        /// of each channel, in the B, G, R order Draw expects. With no such pixel it returns 30,
        /// 30, 30.
        /// </summary>
        public byte[] InkColor(List<Rectangle> boxes)
        {
            List<float> rs = new List<float>(), gs = new List<float>(), bs = new List<float>();
            foreach (Rectangle r in boxes)
                for (int y = Math.Max(0, r.Top); y < Math.Min(H, r.Bottom); y++)
                    for (int x = Math.Max(0, r.Left); x < Math.Min(W, r.Right); x++)
                    {
                        int k = y * W + x;
                        if (Ink(k) < 0.8f) continue;
                        bs.Add(Bgr[k * 3]); gs.Add(Bgr[k * 3 + 1]); rs.Add(Bgr[k * 3 + 2]);
                    }
            if (rs.Count == 0) return new byte[] { 30, 30, 30 };
            Func<List<float>, byte> q = v => { float[] a = v.ToArray(); Array.Sort(a); return (byte)a[a.Length / 4]; };
            return new byte[] { q(bs), q(gs), q(rs) };
        }

        /// <summary>
        /// Writes Bgr into a new 32bpp bitmap row by row with opaque alpha, using Stride for each
        /// row's address.
        /// </summary>
        public Bitmap ToBitmap(Bitmap like)
        {
            Bitmap bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, W, H),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[W * 4];
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        int k = y * W + x;
                        row[x * 4 + 0] = Bgr[k * 3 + 0];
                        row[x * 4 + 1] = Bgr[k * 3 + 1];
                        row[x * 4 + 2] = Bgr[k * 3 + 2];
                        row[x * 4 + 3] = 255;
                    }
                    Marshal.Copy(row, 0, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row.Length);
                }
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        /// <summary>
        /// Working box for Segment: X1 and Y1 are exclusive, A is the owned pixel count, Ids the
        /// owned labels, and Split marks halves of a cut box.
        /// </summary>
        class Col
        {
            public int X0, X1, Y0, Y1, A;
            public bool Split;
            public List<int> Ids = new List<int>();
        }
    }
}
