/*
 * Finds blank input areas on a rendered page image and turns each into a field spec in the
 * caller's coordinates. Find greys the bitmap, marks dark pixels as ink and long horizontal or
 * vertical runs as solid strokes. It then runs three stages in order: empty rows of cells from
 * CellGrid, enclosed blank rectangles found by flood fill, and thin underlines with clear space
 * above. Each stage adds its accepted pixel rectangles to a shared list, and later stages skip
 * candidates that overlap it, so the order decides which reading wins. Turn, BestTurn and Sharp
 * pick a small deskew angle, and Label builds a short caption for a field from page text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// Поиск пустых полей на странице-изображении: в печатной анкете полей для ввода
    /// нет, ищем их по виду — чёрточки-линии, ячейки, рамки, квадратики под отметку (☐):
    ///  - тонкая сплошная горизонталь с чистым местом над ней — поле на одну строку;
    ///  - ряд пустых клеток (ИНН, КПП, ОГРН — по одному знаку в клетке) — поле из клеток;
    ///  - одиночный квадратик до 7 мм — отметка;
    ///  - пустая рамка — поле по рамке.
    /// </summary>
    static class FieldFind
    {
        /// <summary>
        /// The toUser delegate gets a pixel rectangle and must return four numbers, which Spec
        /// stores as L, B, R, T; each entry of existing is compared in that same order.
        /// </summary>
        public static List<FieldSpec> Find(Bitmap bmp, float dpi, int page, Func<RectangleF, double[]> toUser,
            List<double[]> existing)
        {
            int w = bmp.Width, h = bmp.Height;
            byte[] g = Gray(bmp);
            // Pixels per millimetre, so every threshold below scales with resolution: at 300 dpi
            // this is about 11.8.
            float mm = dpi / 25.4f;
            bool[] ink = new bool[w * h];
            for (int i = 0; i < g.Length; i++) ink[i] = g[i] < 160;

            // At 300 dpi a horizontal run must reach 47 px to count as a stroke and a vertical run
            // 29 px; the floors of 8 and 6 keep low resolutions from accepting specks.
            int minLine = Math.Max(8, (int)(4 * mm));
            int maxInnerMm = Math.Max(6, (int)(2.5f * mm));

            bool[] solid = new bool[w * h];
            var rows = new List<int[]>();                // y0,x0,x1 — сплошные горизонтали
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (!ink[y * w + x]) continue;
                    int x0 = x, gap = 0;
                    // Bridges a one-pixel break only when the pixel after it is ink, so dashed or
                    // anti-aliased rules stay one run while a wider gap ends it.
                    while (x < w && (ink[y * w + x] || (gap < 2 && x + 1 < w && ink[y * w + x + 1])))
                    { if (ink[y * w + x]) gap = 0; else gap++; x++; }
                    // When the loop stops, x is one past the last ink pixel, so x - 1 is stored as
                    // the right end; each row entry is y, left x, right x.
                    if (x - x0 >= minLine)
                    { for (int i = x0; i < x; i++) solid[y * w + i] = true; rows.Add(new[] { y, x0, x - 1 }); }
                }
            }
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    if (!ink[y * w + x]) continue;
                    int y0 = y;
                    while (y < h && ink[y * w + x]) y++;
                    // Vertical runs are only marked solid, not recorded, and have no gap bridging;
                    // they let frames and cell walls close the regions the flood fill needs.
                    if (y - y0 >= maxInnerMm) for (int i = y0; i < y; i++) solid[i * w + x] = true;
                }
            }

            // --- самая толстая линия, что ещё считается чёрточкой поля ---
            int minSide = Math.Max(3, (int)(1.2f * mm));

            // --- поля из клеток: ряды пустых клеток (ИНН, КПП, ОГРН) ---
            var found = new List<FieldSpec>();
            // Pixel rectangles already taken by a field; the hole and line stages test against
            // this list so one printed shape is not reported twice.
            var recs = new List<Rectangle>();
            // An exception from the cell stage is swallowed, keeping any cell fields already added
            // and still running the later stages.
            try
            {
                foreach (var cr in CellGrid.Find(bmp, dpi))
                {
                    // A row needs at least three cells and nothing reported as filled.
                    if (cr.Cells.Count < 3 || cr.Filled > 0) continue;
                    if (!cr.Cells.All(c =>
                    {
                        // Each cell is shrunk by a sixth of its size, at least 2 px, so its walls
                        // are not counted: a 40 px cell is checked over its inner 28 px and must
                        // be under 2% ink.
                        var q = Rectangle.Inflate(c, -Math.Max(2, c.Width / 6), -Math.Max(2, c.Height / 6));
                        return InkShare(ink, w, h, q) < 0.02;
                    })) continue;
                    var cb = cr.Box;
                    // Growing the box by 2 px makes the line stage also drop the cell row's top
                    // and bottom edges.
                    recs.Add(Rectangle.Inflate(cb, 2, 2));
                    found.Add(Spec(page, toUser(cb), 2, cr.Cells.Count));
                }
            }
            catch { }

            // --- области без штрихов — «дыры»: пустые рамки и квадратики ---
            int[] comp = new int[w * h];
            int cid = 0;
            // Sized to the whole image because a pixel is labelled as it is pushed, so it can
            // enter at most once.
            var stack = new int[w * h];
            // Labels each 4-connected area of non-solid pixels, tracking its bounding box, pixel
            // count and whether it reaches the image border; sp reads from the front, so the array
            // works as a queue.
            for (int s = 0; s < w * h; s++)
            {
                if (solid[s] || comp[s] > 0) continue;
                cid++;
                int sp = 0; int top = 0;
                stack[top++] = s; comp[s] = cid;
                int mnx = w, mny = h, mxx = -1, mxy = -1, area = 0; bool touches = false;
                while (sp < top)
                {
                    int p = stack[sp++];
                    int px = p % w, py = p / w;
                    area++;
                    if (px < mnx) mnx = px; if (px > mxx) mxx = px;
                    if (py < mny) mny = py; if (py > mxy) mxy = py;
                    if (px == 0 || py == 0 || px == w - 1 || py == h - 1) touches = true;
                    if (px > 0 && !solid[p - 1] && comp[p - 1] == 0) { comp[p - 1] = cid; stack[top++] = p - 1; }
                    if (px < w - 1 && !solid[p + 1] && comp[p + 1] == 0) { comp[p + 1] = cid; stack[top++] = p + 1; }
                    if (py > 0 && !solid[p - w] && comp[p - w] == 0) { comp[p - w] = cid; stack[top++] = p - w; }
                    if (py < h - 1 && !solid[p + w] && comp[p + w] == 0) { comp[p + w] = cid; stack[top++] = p + w; }
                }
                // A region touching the border is the open page background, not an enclosed box.
                if (touches) continue;                       // фон страницы, снаружи контура
                int cw = mxx - mnx + 1, chgt = mxy - mny + 1;
                // At 300 dpi both sides must be at least about 30 px, height at most about 709 px,
                // and width below 90% of the page.
                if (cw < 2.5f * mm || chgt < 2.5f * mm || cw > w * 0.9f || chgt > 60 * mm) continue;
                // Text inside a frame is not solid, so it still counts toward area; this only
                // rejects regions whose outline is not close to a rectangle.
                if (area < cw * chgt * 0.85) continue;       // не целый прямоугольник — картинка или текст
                var rc = new Rectangle(mnx, mny, cw, chgt);
                if (recs.Any(c => c.IntersectsWith(rc))) continue;
                // настоящая «дыра» для ввода: внутри, кроме кромки у краёв, краски нет
                var inner = Rectangle.Inflate(rc, -Math.Max(1, (int)(0.6f * mm)), -Math.Max(1, (int)(0.6f * mm)));
                if (inner.Width <= 0 || inner.Height <= 0) continue;
                if (InkShare(ink, w, h, inner) > 0.004) continue;
                // квадратик до 7 мм — отметка, рамка побольше — поле по рамке
                if (Math.Abs(cw - chgt) <= Math.Max(2f, 0.15f * Math.Max(cw, chgt)) && cw <= 7 * mm)
                    found.Add(Spec(page, toUser(rc), 3, 0));
                else if (chgt >= 4 * mm && cw >= 12 * mm)
                {
                    // Frames taller than 12 mm get kind 1, others kind 0; only frames go into
                    // recs, so a line along a frame edge is dropped but one near a checkbox is
                    // not.
                    found.Add(Spec(page, toUser(Rectangle.Inflate(rc, -1, -1)), chgt > 12 * mm ? 1 : 0, 0));
                    recs.Add(rc);
                }
            }

            // --- сплошные горизонтали. Берём тонкие, от 15 мм и не во всю ширину
            //     страницы (там — линии рамки) ---
            rows.Sort(delegate (int[] a, int[] b) { return a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1].CompareTo(b[1]); });
            // сшиваем горизонтали СО СЛЕГКА РАЗОШЕДШИМИСЯ краями — отрезки с антиалиасингом
            // по краям не рвутся на кусочки
            var groups = new List<int[]>();   // y0, y1, xmin, xmax
            foreach (int[] seg in rows)
            {
                // Joins a segment to a group whose last row is at most one row above and whose
                // ends differ by 2 px or less: y 100 at 50..300 and y 101 at 51..299 give one
                // group 100..101 keeping 50..300.
                int[] last = groups.LastOrDefault(t => seg[0] - t[1] <= 1 && Math.Abs(t[2] - seg[1]) <= 2 && Math.Abs(t[3] - seg[2]) <= 2);
                if (last != null) last[1] = seg[0];
                else groups.Add(new[] { seg[0], seg[0], seg[1], seg[2] });
            }
            // At 300 dpi a line must be at least 177 px long, and the space above is searched up
            // to 70 px.
            int hOuter = (int)(15 * mm), hRow = (int)(6 * mm);
            {
                int vInner = (int)(3.5f * mm);
                foreach (int[] gr in groups)
                {
                    int y0 = gr[0], y1 = gr[1], x0 = gr[2], x1 = gr[3];
                    // Groups thicker than minSide (14 px at 300 dpi) are bars or borders, not
                    // underlines.
                    if (y1 - y0 + 1 > minSide) continue;   // линия толстая — не то
                    int len = x1 - x0 + 1;
                    if (len < hOuter || len > w * 0.85f) continue;
                    // чистая ли над линией строка: краска не из штрихов (слово, подпись)
                    // обрывает её
                    int above = 0;
                    // Walks up from 2 px above the line; stray ink beyond max(1, len/200) pixels,
                    // e.g. 2 for a 400 px line, or a mostly solid row ends the clear band, and
                    // above keeps the last clear distance.
                    for (int d = 2; d <= hRow; d++)
                    {
                        int yy = y0 - d; if (yy < 0) break;
                        int txt = 0; for (int x = x0; x <= x1; x++) if (ink[yy * w + x] && !solid[yy * w + x]) txt++;
                        if (txt > Math.Max(1, len / 200)) break;
                        int sol = 0; for (int x = x0; x <= x1; x++) if (solid[yy * w + x]) sol++;
                        if (sol > len / 2) break;           // верхняя грань той же ячейки
                        above = d;
                    }
                    // Less than 3.5 mm of clear space leaves no room to write.
                    if (above < vInner) continue;
                    // линия у края уже найденной рамки или клеток — это её грань,
                    // а не отдельное поле
                    int tol = Math.Max(3, (int)(0.8f * mm));
                    // The line overlaps an accepted box horizontally and lies within tol of its
                    // top or bottom edge, so it is treated as that box's border.
                    if (recs.Any(c => x0 < c.Right && x1 > c.Left && (
                        Math.Abs(y0 - c.Top) <= tol ||
                        Math.Abs(y1 - c.Bottom) <= tol ||
                        Math.Abs(y0 - c.Bottom) <= tol)))
                        continue;
                    // The field is the clear band above the line, from y0 - above down to y0 - 1,
                    // across the line's full length.
                    var rc = new Rectangle(x0, y0 - above, len, above - 1);
                    if (recs.Any(c => c.IntersectsWith(rc))) continue;
                    // высокие штрихи над обоими концами отрезка — это рамка, а не чёрточка
                    bool hatch = false;
                    // Checks the columns one pixel inside both ends; solid on both sides at any
                    // height means a frame closes over the line.
                    for (int d = 2; d < above && !hatch; d++)
                        if (solid[(y0 - d) * w + Math.Min(w - 1, x0 + 1)] && solid[(y0 - d) * w + Math.Max(0, x1 - 1)]) hatch = true;
                    if (hatch) continue;
                    // штрих уходит вниз от конца линии — это угол таблицы, а не чёрточка поля
                    int below = (int)(2 * mm);
                    int left = (int)(1.5f * mm);
                    bool dropL = false, dropR = false;
                    for (int d = 2; d <= below && y1 + d < h; d++)
                        for (int dx = -left; dx <= left; dx++)
                        {
                            int xl = x0 + dx, xr = x1 + dx;
                            if (xl >= 0 && xl < w && solid[(y1 + d) * w + xl] && !solid[(y1 + d) * w + Math.Min(w - 1, xl + 3)]) dropL = true;
                            if (xr >= 0 && xr < w && solid[(y1 + d) * w + xr] && !solid[(y1 + d) * w + Math.Max(0, xr - 3)]) dropR = true;
                        }
                    if (dropL || dropR) continue;
                    // Recording the band keeps later, overlapping lines from adding a second field
                    // in the same space.
                    recs.Add(rc);
                    found.Add(Spec(page, toUser(rc), 0, 0));
                }
            }
            // --- поля, которые в документе уже есть: поверх них своих не ставим — дубль
            if (existing != null && existing.Count > 0)
                found.RemoveAll(f => existing.Any(e => e[0] < f.R && e[2] > f.L && e[1] < f.T && e[3] > f.B));

            // The result lists cell rows, then boxes and frames, then lines, minus any field that
            // overlaps an existing one with strict inequalities, so fields that only touch are
            // kept.
            return found;
        }

        /// <summary>Повернуть изображение на угол вокруг центра, открывшиеся углы — белым</summary>
        public static Bitmap Turn(Bitmap b, double deg)
        {
            // The caller owns the new bitmap; BestTurn disposes its copies after scoring.
            var o = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(o))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.Bilinear;
                // Moving the origin to the centre, rotating, and moving back turns the image about
                // its centre; corners left uncovered keep the white clear colour.
                g.TranslateTransform(b.Width / 2f, b.Height / 2f);
                g.RotateTransform((float)deg);
                g.TranslateTransform(-b.Width / 2f, -b.Height / 2f);
                g.DrawImage(b, 0, 0, b.Width, b.Height);
            }
            return o;
        }
        // из углов a и -a берём тот, после поворота на который картинка заметно резче; иначе 0
        public static double BestTurn(Bitmap b, double a)
        {
            double bestAngle = 0;
            // The unrotated image is the baseline, so a zero angle is returned unless a rotation
            // clearly helps.
            double bestScore = Sharp(b);
            foreach (double cand in new[] { a, -a })
            {
                using (var r = Turn(b, cand))
                {
                    double s = Sharp(r);
                    // A candidate must beat the best so far by more than 2%: from 1000, it needs
                    // over 1020; -a is compared against a's score if a already won.
                    if (s > bestScore * 1.02) { bestScore = s; bestAngle = cand; }
                }
            }
            return bestAngle;
        }
        // резкость = сумма квадратов числа тёмных точек в каждой строке: у ровной страницы
        // строки текста и просветы между ними разделены чётче, сумма больше
        private static double Sharp(Bitmap b)
        {
            // Uses the same threshold of 160 as the ink mask in Find.
            byte[] g = Gray(b);
            int w = b.Width, h = b.Height;
            double sum = 0;
            for (int y = 0; y < h; y++)
            {
                int run = 0;
                for (int x = 0; x < w; x++)
                    if (g[y * w + x] < 160) run++;
                // Squaring rewards uneven rows: two rows with 10 dark pixels each give 200, while
                // 20 and 0 give 400.
                sum += (double)run * run;
            }
            return sum;
        }

        /// <summary>Подпись поля: левый сосед, над полем или справа (у квадратика) —
        /// короткая, не длиннее 40 знаков
        /// </summary>
        public static string Label(PageText pt, RectangleF f, int kind)
        {
            // A null result means no caption; it also comes back when the chosen text is shorter
            // than two characters.
            if (pt == null || pt.Length == 0) return null;
            float top = f.Top - 2, bot = f.Bottom + 3;
            Func<int, PointF> C = k => new PointF(pt.Box[k].X + pt.Box[k].Width / 2f,
                                                  pt.Box[k].Y + pt.Box[k].Height / 2f);
            Func<IEnumerable<int>, string> Join = list =>
            {
                var b = new StringBuilder();
                float prev = float.NaN;
                foreach (int k in list)
                {
                    // A space is added when the gap from the previous character's right edge
                    // exceeds a quarter of this character's height and the text does not already
                    // end in a space.
                    if (!float.IsNaN(prev) && pt.Box[k].X - prev > pt.Box[k].Height * 0.25f && b.Length > 0 && b[b.Length - 1] != ' ') b.Append(' ');
                    b.Append(pt.Text[k]);
                    prev = pt.Box[k].Right;
                }
                // Underscores and line breaks become spaces, runs of whitespace collapse, and edge
                // punctuation is trimmed; over 40 characters, the last 40 are kept, the part next
                // to the field.
                var s = b.ToString().Replace("_", " ").Replace("\r", " ").Replace("\n", " ");
                s = string.Join(" ", s.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Trim(new[] { ' ', ':', '.', ',', '*', '(', ')' });
                if (s.Length > 40) s = s.Substring(s.Length - 40).TrimStart();
                return s.Length >= 2 ? s : null;
            };
            // Indexes only up to the shorter of the text length and box count.
            int MK = Math.Min(pt.Length, pt.Box.Length);
            // квадратик — подпись СПРАВА: знаки подряд, пока нет большого разрыва
            if (kind == 3)
            {
                var right = new List<int>();
                for (int k = 0; k < MK; k++)
                {
                    if (pt.Box[k].Width <= 0 || char.IsWhiteSpace(pt.Text[k])) continue;
                    var q = C(k);
                    // Kind 3 looks right: centres within 3 units of the box's height, starting
                    // from its right edge and at most 200 units away.
                    if (q.Y <= f.Top - 3 || q.Y >= f.Bottom + 3) continue;
                    if (pt.Box[k].X < f.Right - 1 || pt.Box[k].X >= f.Right + 200) continue;
                    right.Add(k);
                }
                right.Sort((a, b) => pt.Box[a].X.CompareTo(pt.Box[b].X));
                var rw = new List<int>(); float prevR = f.Right;
                foreach (int k in right)
                {
                    // Sorted left to right, characters are taken until a gap above 14 units.
                    if (pt.Box[k].X - prevR > 14) break;
                    rw.Add(k); prevR = pt.Box[k].Right;
                }
                return Join(rw);
            }
            var row = new List<int>();
            for (int k = 0; k < MK; k++)
            {
                // Underscores are skipped because they make up the fill line, not the caption.
                if (pt.Box[k].Width <= 0 || char.IsWhiteSpace(pt.Text[k]) || pt.Text[k] == '_') continue;
                var q = C(k);
                if (q.Y <= top || q.Y >= bot) continue;
                if (pt.Box[k].Right > f.Left + 2) continue;        // справа — уже чужое поле
                if (f.Left - pt.Box[k].Right >= 230) continue;
                row.Add(k);
            }
            // Sorted right to left so the walk starts beside the field: the first character may be
            // 60 units away, each next one 14; Insert(0) restores reading order.
            row.Sort((a, b) => pt.Box[b].X.CompareTo(pt.Box[a].X));
            var seq = new List<int>();
            float prevL = f.Left;
            foreach (int k in row)
            {
                if (prevL - pt.Box[k].Right > (seq.Count == 0 ? 60 : 14)) break;   // дальше — другой столбец, не сосед
                seq.Insert(0, k); prevL = pt.Box[k].X;
            }
            string lab = Join(seq);
            if (lab != null) return lab;
            // подпись над полем (ячейки ИНН, КПП)
            var abo = new List<int>();
            float best = float.MinValue;
            for (int k = 0; k < MK; k++)
            {
                if (pt.Box[k].Width <= 0 || char.IsWhiteSpace(pt.Text[k])) continue;
                var q = C(k);
                // Fallback above the field: centres from 30 units above its top down to the top,
                // within its horizontal extent.
                if (q.Y >= f.Top || q.Y <= f.Top - 30) continue;
                if (q.X <= f.Left - 4 || q.X >= f.Right) continue;
                abo.Add(k); best = Math.Max(best, q.Y);
            }
            // Keeps only the text line nearest the field, characters whose centre is within half
            // their height of the lowest centre found.
            var line = abo.Where(k => Math.Abs(C(k).Y - best) < pt.Box[k].Height * 0.5f)
                          .OrderBy(k => pt.Box[k].X).ToList();
            return Join(line);
        }

        /// <summary>
        /// The four values from toUser are stored in L, B, R, T order.
        /// </summary>
        static FieldSpec Spec(int page, double[] u, int kind, int cells) { return new FieldSpec { Page = page, L = u[0], B = u[1], R = u[2], T = u[3], Kind = kind, Cells = cells }; }

        static double InkShare(bool[] ink, int w, int h, Rectangle r)
        {
            // Clamps the rectangle to the image; if nothing is left the share is 0, which the
            // callers treat as empty.
            int l = Math.Max(0, r.Left), t = Math.Max(0, r.Top), rr = Math.Min(w, r.Right), b = Math.Min(h, r.Bottom);
            if (rr <= l || b <= t) return 0;
            int n = 0;
            for (int y = t; y < b; y++) for (int x = l; x < rr; x++) if (ink[y * w + x]) n++;
            return (double)n / ((rr - l) * (b - t));
        }
        static byte[] Gray(Bitmap b)
        {
            int w = b.Width, h = b.Height;
            var o = new byte[w * h];
            // Locking as 32bpp ARGB gives B, G, R, A bytes per pixel whatever the source format;
            // rows are copied by stride, which can be wider than four bytes per pixel.
            var bd = b.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[bd.Stride];
                for (int y = 0; y < h; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, bd.Stride);
                    // Luminance with weights 30, 59 and 11 percent for red, green and blue.
                    for (int x = 0; x < w; x++) o[y * w + x] = (byte)((row[x * 4 + 2] * 30 + row[x * 4 + 1] * 59 + row[x * 4] * 11) / 100);
                }
            }
            finally { b.UnlockBits(bd); }
            return o;
        }
    }

    // поле из клеток: спросить число клеток, подсказка — по умолчанию
    class CellsForm : SimpleForm
    {
        /// <summary>
        /// Public so the caller can read the chosen count after the form closes.
        /// </summary>
        public NumericUpDown Num;
        public CellsForm(int guess) : base(Lng.T("Поле из клеток"), 380)
        {
            Caption(Lng.T("Сколько клеток в поле? По одной букве или цифре в клетке (ИНН — 10 или 12, КПП — 9, ОГРН — 13)."), false);
            // The guess is clamped to the allowed 2 to 60, so a guess of 0 shows 2 and one of 100
            // shows 60.
            Num = Add(new NumericUpDown { Minimum = 2, Maximum = 60, Value = Math.Max(2, Math.Min(60, guess)), BackColor = App.Input, ForeColor = App.Text }, App.S(28));
            Buttons(Lng.T("Добавить"));
        }
    }
}
