/*
 * Finds rows of single-digit boxes on a rendered form page and turns what is written in them into
 * OCR words. Find converts the bitmap to gray and picks short, thin vertical dark runs. It groups
 * runs that share a top and bottom and have a steady pitch into rows, checks for a ruled top and
 * bottom edge, and cuts inset cells between the verticals. Strip is then called on the same page
 * bitmap for each row: it ignores frame lines inside the cells, sets Filled and packs the marks
 * into one image. Apply takes the recognized text through a callback, cleans it with Digits and
 * uses a row only when its digit count equals Filled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor
{
    // Строки клеток в таблицах форм: по одной цифре в клетке. Клетки находятся по вертикальным линиям,
    // отметки из клеток собираются в одну полоску для распознавания целой строкой.
    class CellRow
    {
        public Rectangle Box;                 // рамка строки, в координатах страницы
        public int Filled;                    // число клеток с отметками
        public string Strip;
        public List<Rectangle> Cells = new List<Rectangle>();   // клетки между вертикалями, слева направо
    }

    static class CellGrid
    {
        // Яркость пикселей в оттенках серого, построчно
        static byte[] Gray(Bitmap b, out int w, out int h)
        {
            w = b.Width; h = b.Height;
            var g = new byte[w * h];
            var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // One buffer is reused for every scan line, and the offset is computed in long so
                // that tall images do not overflow the address arithmetic.
                var row = new byte[d.Stride];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), row, 0, d.Stride);
                    // With a 32bppArgb lock the bytes run blue, green, red, alpha, so offset 2 is
                    // red; the weights 30/59/11 add up to 100, so the result stays within 0..255.
                    for (int x = 0; x < w; x++)
                        g[y * w + x] = (byte)((row[x * 4 + 2] * 30 + row[x * 4 + 1] * 59 + row[x * 4] * 11) / 100);
                }
            }
            finally { b.UnlockBits(d); }
            return g;
        }

        public static List<CellRow> Find(Bitmap bmp, float dpi)
        {
            int W, H;
            byte[] g;
            var rows = new List<CellRow>();
            // If the bitmap cannot be read, the result is an empty list rather than an exception.
            try { g = Gray(bmp, out W, out H); } catch { return rows; }
            // px is pixels per millimetre; at 300 dpi it is about 11.8, which gives vMin 47, vMax
            // 141 and border 4.
            float px = dpi / 25.4f;
            // Pixels outside the image count as light, so probes beside edge columns simply fail
            // the darkness test.
            Func<int, int, bool> dark = (x, y) => x >= 0 && y >= 0 && x < W && y < H && g[y * W + x] < 150;

            // Вертикали — тёмные прогоны длиной от 4 до 12 мм, тонкие по ширине.
            int vMin = (int)(4f * px), vMax = (int)(12f * px), border = Math.Max(3, (int)(0.35f * px));
            var cand = new List<int[]>();   // x, y1, y2
            for (int x = 0; x < W; x++)
            {
                int y = 0;
                while (y < H)
                {
                    if (!dark(x, y)) { y++; continue; }
                    int a = y; while (y < H && dark(x, y)) y++;
                    int len = y - a;
                    // After a run, y already points past it, so continue resumes the scan below
                    // without reading the run again.
                    if (len < vMin || len > vMax) continue;
                    int mid = (a + y) / 2;
                    if (dark(x - border, mid) && dark(x + border, mid)) continue;   // темно с обеих сторон — это не тонкая линия
                    cand.Add(new int[] { x, a, y });
                }
            }
            // Соседние столбцы одной толстой линии дают почти одинаковые прогоны — оставляется один
            cand.Sort(delegate(int[] a, int[] b) { return a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1].CompareTo(b[1]); });
            var vert = new List<int[]>();
            foreach (int[] c in cand)
            {
                bool dup = false;
                // Candidates are sorted by x, so only kept lines at most 4 columns to the left
                // need checking, and the loop stops at the first one farther away.
                for (int k = vert.Count - 1; k >= 0 && c[0] - vert[k][0] <= 4; k--)
                    if (Math.Abs(c[1] - vert[k][1]) < 10 && Math.Abs(c[2] - vert[k][2]) < 10) { dup = true; break; }
                if (!dup) vert.Add(c);
            }
            // Вертикали с тем же верхом и низом, идущие с шагом от 2,5 до 10 мм, собираются в ряды
            var used = new bool[vert.Count];
            var groups = new List<List<int[]>>();
            for (int i = 0; i < vert.Count; i++)
            {
                if (used[i]) continue;
                var run = new List<int[]> { vert[i] }; used[i] = true;
                for (int j = i + 1; j < vert.Count; j++)
                {
                    if (used[j]) continue;
                    int[] pv = run[run.Count - 1], v = vert[j];
                    int gap = v[0] - pv[0];
                    // Verticals are in x order, so once the gap from the last accepted line
                    // exceeds 10 mm, no later line can fit. Lines that are closer than 2.5 mm or
                    // at another height are skipped but not marked used, so they can start or join
                    // another row. Heights are compared with the row's first line.
                    if (gap > 10 * px) break;
                    if (gap >= 2.5f * px && Math.Abs(v[1] - run[0][1]) < 0.8f * px && Math.Abs(v[2] - run[0][2]) < 0.8f * px)
                    { run.Add(v); used[j] = true; }
                }
                if (run.Count >= 3) groups.Add(run);
            }
            groups.Sort(delegate(List<int[]> a, List<int[]> b) { return a[0][0].CompareTo(b[0][0]); });
            // Ряд, который начинается там, где кончается другой, на той же высоте, присоединяется к нему
            for (int ai = 0; ai < groups.Count; ai++)
                for (int bi = 0; bi < groups.Count; bi++)
                {
                    if (ai == bi || groups[ai] == null || groups[bi] == null) continue;
                    var A = groups[ai]; var B = groups[bi];
                    int[] lastA = A[A.Count - 1], firstB = B[0];
                    if (Math.Abs(firstB[0] - lastA[0]) <= 4 && Math.Abs(lastA[1] - firstB[1]) < 0.8f * px && Math.Abs(lastA[2] - firstB[2]) < 0.8f * px)
                    { for (int k = 1; k < B.Count; k++) A.Add(B[k]); groups[bi] = null; bi = -1; }
                }
            // Ряд принимается при ровном шаге и сплошных верхней и нижней линиях; клетки — между вертикалями с отступом
            var resolved = new List<CellRow>();
            foreach (List<int[]> run in groups)
            {
                // At least four verticals are needed, which means at least three gaps for the
                // pitch test.
                if (run == null || run.Count < 4) continue;
                var gaps = new List<int>();
                for (int i = 0; i + 1 < run.Count; i++) gaps.Add(run[i + 1][0] - run[i][0]);
                // The median gap is the reference. For gaps 40, 41, 42, 60 the median is 42, and
                // 60 exceeds 42 × 1.15 ≈ 48.3, so the row is rejected.
                gaps.Sort(); int cleanGap = gaps[gaps.Count / 2];
                if (gaps[0] >= cleanGap * 0.85f && gaps[gaps.Count - 1] <= cleanGap * 1.15f)
                {
                    int x0 = run[0][0], x1 = run[run.Count - 1][0];
                    Func<int, int, int, int> Lerp = delegate(int x, int ya, int yb) {
                        return ya + (int)((long)(yb - ya) * (x - x0) / Math.Max(1, x1 - x0)); };
                    int[] lastV = run[run.Count - 1];
                    Func<bool, bool> rule = delegate(bool upper) {
                        int ok = 0;
                        for (int x = x0; x <= x1; x++)
                        {
                            // Top and bottom edges are interpolated between the first and last
                            // verticals so slightly skewed scans still match. The bottom uses y2 −
                            // 1 because y2 is one past the last dark pixel.
                            int fy = upper ? Lerp(x, run[0][1], lastV[1]) : Lerp(x, run[0][2], lastV[2]) - 1;
                            for (int dy = -4; dy <= 4; dy++) if (dark(x, fy + dy)) { ok++; break; }
                        }
                        // At least 70% of the columns must have a dark pixel within 4 px of the
                        // expected edge.
                        return ok >= (x1 - x0) * 0.7f;
                    };
                    if (rule(true) && rule(false))
                    {
                        int y0 = int.MaxValue, y1b = 0;
                        foreach (int[] v in run) { y0 = Math.Min(y0, v[1]); y1b = Math.Max(y1b, v[2]); }
                        var br = new CellRow { Box = Rectangle.FromLTRB(x0, y0, x1, y1b) };
                        // The inset bm keeps frame ink out of the cells; at 300 dpi it is about 7
                        // px. Each cell uses the lower of the two tops and the higher of the two
                        // bottoms.
                        int bm = Math.Max(3, (int)(0.6f * px));
                        for (int i = 0; i + 1 < run.Count; i++)
                        {
                            int gt = Math.Max(run[i][1], run[i + 1][1]), gb = Math.Min(run[i][2], run[i + 1][2]);
                            var gr = Rectangle.FromLTRB(run[i][0] + bm, gt + bm, run[i + 1][0] - bm, gb - bm);
                            if (gr.Width >= 4 && gr.Height >= 4) br.Cells.Add(gr);
                        }
                        if (br.Cells.Count >= 3) resolved.Add(br);
                    }
                }
            }
            rows = resolved;
            // Строки на одной высоте, разделённые не больше чем на клетку, сливаются в одну
            rows.Sort(delegate(CellRow a, CellRow b) { return a.Box.X.CompareTo(b.Box.X); });
            for (int i = 0; i < rows.Count; i++)
                for (int k = i + 1; k < rows.Count; k++)
                {
                    if (rows[i] == null || rows[k] == null) continue;
                    CellRow a = rows[i], b = rows[k];
                    // cell is the mean pitch of a. For a 300 px wide row with 5 cells it is 60, so
                    // b is accepted if it starts at most 69 px after a; from 36 px on, a middle
                    // cell is inserted using the averaged insets.
                    float cell = (float)a.Box.Width / a.Cells.Count;
                    int gap = b.Box.Left - a.Box.Right;
                    if (gap <= 0 || gap > cell * 1.15f) continue;
                    if (Math.Abs(a.Box.Height - b.Box.Height) >= 0.8f * px || Math.Abs(a.Box.Top - b.Box.Top) >= 1.2f * px) continue;
                    if (gap >= cell * 0.6f)   // в промежутке поместилась клетка — она добавляется
                    {
                        Rectangle last = a.Cells[a.Cells.Count - 1], first = b.Cells[0];
                        int mid = ((first.Left - b.Box.Left) + (a.Box.Right - last.Right)) / 2;
                        a.Cells.Add(Rectangle.FromLTRB(a.Box.Right + mid, Math.Max(last.Top, first.Top),
                                                       b.Box.Left - mid, Math.Min(last.Bottom, first.Bottom)));
                    }
                    a.Box = Rectangle.Union(a.Box, b.Box);
                    a.Cells.AddRange(b.Cells);
                    // k = i rescans from the start so the widened a can also absorb the following
                    // row.
                    rows[k] = null; k = i;
                }
            var res = new List<CellRow>();
            foreach (CellRow r in rows) if (r != null) res.Add(r);
            return res;
        }

        // Отметки из клеток строки без линий рамки, уложенные подряд на белом поле; null, если клетки пусты.
        // Число клеток с отметками записывается в row.Filled.
        public static Bitmap Strip(Bitmap page, CellRow row)
        {
            int W, H;
            // The gray copy is rebuilt from the whole page on every call.
            byte[] g = Gray(page, out W, out H);
            var marks = new List<Rectangle>();
            foreach (Rectangle c in row.Cells)
            {
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1, n = 0;
                bool[] rowHas = new bool[c.Height], colHas = new bool[c.Width];
                // Rows with at least 75% dark pixels and columns with at least 90% count as frame
                // lines and are left out of the mark.
                for (int y = c.Top; y < c.Bottom && y < H; y++)
                { int d = 0; for (int x = c.Left; x < c.Right && x < W; x++) if (g[y * W + x] < 150) d++; rowHas[y - c.Top] = d >= c.Width * 0.75f; }
                for (int x = c.Left; x < c.Right && x < W; x++)
                { int d = 0; for (int y = c.Top; y < c.Bottom && y < H; y++) if (g[y * W + x] < 150) d++; colHas[x - c.Left] = d >= c.Height * 0.9f; }
                for (int y = c.Top; y < c.Bottom && y < H; y++)
                    for (int x = c.Left; x < c.Right && x < W; x++)
                        if (!rowHas[y - c.Top] && !colHas[x - c.Left] && g[y * W + x] < 150)
                        { n++; if (x < x0) x0 = x; if (y < y0) y0 = y; if (x > x1) x1 = x; if (y > y1) y1 = y; }
                // A cell with fewer than 15 remaining dark pixels counts as empty, which filters
                // out specks.
                if (n >= 15) marks.Add(Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1));
            }
            row.Filled = marks.Count;
            if (marks.Count == 0) return null;
            int maxH = 0, sumW = 0;
            foreach (Rectangle m in marks) { maxH = Math.Max(maxH, m.Height); sumW += m.Width; }
            // Example: marks 20×40 and 18×36 give maxH 40 and gap 10, so the image is 88×80. The
            // first mark is placed at (20, 20) and the second at (50, 24).
            int gap = Math.Max(4, maxH / 4);
            var outBmp = new Bitmap(sumW + gap * (marks.Count - 1) + 4 * gap, maxH + 4 * gap, PixelFormat.Format24bppRgb);
            using (Graphics dg = Graphics.FromImage(outBmp))
            {
                dg.Clear(Color.White);
                int x = 2 * gap;
                foreach (Rectangle m in marks)
                {
                    // Marks are bottom-aligned on a common baseline. Each one is copied from the
                    // page's own pixels over its full bounding box.
                    dg.DrawImage(page, new Rectangle(x, 2 * gap + maxH - m.Height, m.Width, m.Height), m, GraphicsUnit.Pixel);
                    x += m.Width + gap;
                }
            }
            return outBmp;
        }

        // Только цифры; буквы, похожие на цифры, заменяются ими
        public static string Digits(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Null gives an empty result, and characters with no mapping are dropped; "I2З,5"
            // becomes "1235".
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case 'D': case 'O': case 'o': case 'О': case 'о': c = '0'; break;   // кириллица тоже
                    case '!': case 'I': case 'i': case 'l': case '|': case 'І': c = '1'; break;
                    case 'З': case 'з': c = '3'; break;
                    case 'Ч': case 'ч': c = '4'; break;
                    case 'S': case 's': c = '5'; break;
                    case 'G': case 'б': c = '6'; break;
                    case 'T': c = '7'; break;
                    case 'B': case 'В': c = '8'; break;
                    case 'g': c = '9'; break;
                }
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            return sb.ToString();
        }

        // Строка, где цифр распознано ровно столько, сколько клеток с отметками, заменяет слова OCR,
        // покрытые ею хотя бы наполовину; новое слово получает номер строки первого перекрытого слова.
        public static List<OcrWord> Apply(List<OcrWord> words, List<CellRow> rows, Func<CellRow, string> text, float px)
        {
            if (rows == null || rows.Count == 0) return words;
            // The result is a new list when rows exist, but the same instance is returned when
            // rows is null or empty.
            var outw = new List<OcrWord>(words);
            var good = new List<KeyValuePair<RectangleF, string>>();
            foreach (CellRow r in rows)
            {
                // text is the recognizer for the row's strip. The digit count must equal Filled,
                // so one missed or extra digit discards the whole row.
                string v = Digits(text(r));
                if (v.Length != 0 && v.Length == r.Filled)
                    good.Add(new KeyValuePair<RectangleF, string>(
                        new RectangleF(r.Box.X / px, r.Box.Y / px, r.Box.Width / px, r.Box.Height / px), v));
            }
            if (good.Count == 0) return outw;
            var lineOf = new Dictionary<int, int>();
            outw.RemoveAll(delegate(OcrWord o) {
                // Coverage is summed over all accepted boxes, and the area floor of 0.01 keeps
                // zero-sized words from dividing the test into nonsense.
                float area = Math.Max(0.01f, o.Box.Width * o.Box.Height), cov = 0;
                for (int k = 0; k < good.Count; k++)
                {
                    RectangleF inter = RectangleF.Intersect(o.Box, good[k].Key);
                    // The line is taken from the first word in list order that intersects the box,
                    // even if that word is not removed.
                    if (inter.Width > 0 && inter.Height > 0) { cov += inter.Width * inter.Height; if (!lineOf.ContainsKey(k)) lineOf[k] = o.Line; }
                }
                return cov >= area * 0.5f;
            });
            for (int i = 0; i < good.Count; i++)
            {
                int ln; if (!lineOf.TryGetValue(i, out ln)) ln = 0;
                outw.Add(new OcrWord { Text = good[i].Value, Box = good[i].Key, Line = ln });
            }
            return outw;
        }
    }
}
