using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace PdfEditor
{
    internal partial class PdfDoc : IDisposable
    {
        // чтение листа без правки: тот же замок и та же карта, что у WithPage,
        // но без снимков, записи содержимого и проверки рендера
        private T ReadPage<T>(int i, Func<IntPtr, PageMap, T> act)
        {
            lock (Pdfium.Sync)
            {
                PageMap m = Map(i);
                IntPtr p = PageH(i);
                try { return act(p, m); }
                finally { Pdfium.FPDF_ClosePage(p); }
            }
        }

        // --- формы и штампы ---

        // задевает ли рамка хотя бы один из прямоугольников
        static bool Hits(RectangleF r, List<RectangleF> rects)
        {
            foreach (RectangleF s in rects) if (s.IntersectsWith(r)) return true;
            return false;
        }

        // inner, затем outer: матрица вложенной формы в координаты листа
        static Pf.Mx MulMx(Pf.Mx outer, Pf.Mx inner)
        {
            return new Pf.Mx
            {
                A = inner.A * outer.A + inner.B * outer.C, B = inner.A * outer.B + inner.B * outer.D,
                C = inner.C * outer.A + inner.D * outer.C, D = inner.C * outer.B + inner.D * outer.D,
                E = inner.E * outer.A + inner.F * outer.C + outer.E, F = inner.E * outer.B + inner.F * outer.D + outer.F
            };
        }

        // рамка объекта формы (в её координатах) — на экране: четыре угла через toPage, затем карта листа
        static RectangleF FormBox(PageMap map, Pf.Mx toPage, float l, float b, float r, float t)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (PD c in new[] { new PD(l, b), new PD(r, b), new PD(l, t), new PD(r, t) })
            {
                double x = toPage.A * c.X + toPage.C * c.Y + toPage.E, y = toPage.B * c.X + toPage.D * c.Y + toPage.F;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            return map.DispRect(x0, y0, x1, y1);
        }

        // --- строки текста из нескольких объектов ---

        // текст строки по кусочкам слева направо; видимый промежуток между кусочками — пробел
        public static string JoinLine(List<PObj> line)
        {
            StringBuilder sb = new StringBuilder();
            PObj prev = null;
            foreach (PObj o in line)
            {
                string s = o.Text ?? "";
                // A gap wider than a fifth of the font size reads as a word break, unless either side
                // already carries the space.
                if (prev != null && sb.Length > 0 && s.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]) && !char.IsWhiteSpace(s[0])
                    && o.Box.X - prev.Box.Right > Math.Max(1f, o.Size) * 0.2f) sb.Append(' ');
                sb.Append(s);
                prev = o;
            }
            return sb.ToString();
        }

        // строки листа: группы LineGroups и одиночные видимые текстовые объекты
        List<List<PObj>> Lines(int page)
        {
            List<PObj> objs = Objects(page);
            List<List<PObj>> lines = LineGroups(objs);
            HashSet<int> inLine = new HashSet<int>(lines.SelectMany(g => g.Select(x => x.Index)));
            foreach (PObj o in objs) if (LinePart(o) && !inLine.Contains(o.Index)) lines.Add(new List<PObj> { o });
            return lines;
        }

        // строка, в которую входит объект; объект вне строки — строка из него одного
        public List<PObj> TextLine(int page, PObj o)
        {
            foreach (List<PObj> l in Lines(page)) if (l.Exists(x => x.Index == o.Index)) return l;
            return new List<PObj> { o };
        }

        // строка под найденным местом: та, чья рамка перекрывает его больше других; null — такой нет
        public List<PObj> LineAt(int page, RectangleF r)
        {
            List<PObj> best = null;
            float bestArea = 0;
            foreach (List<PObj> l in Lines(page))
            {
                RectangleF ub = UnionBox(l);
                if (!ub.IntersectsWith(r)) continue;
                RectangleF x = RectangleF.Intersect(ub, r);
                if (best == null || x.Width * x.Height > bestArea) { best = l; bestArea = x.Width * x.Height; }
            }
            return best;
        }

        // текст строки так, как его читает поиск: знаки текста листа, чьи центры лежат в рамке строки,
        // и пробелы, которые PDFium вставил между ними
        public string LineText(int page, List<PObj> line)
        {
            PageText t = GetText(page);
            RectangleF u = RectangleF.Inflate(UnionBox(line), 0.5f, 0.5f);
            Func<int, bool> inside = k =>
            {
                RectangleF b = t.Box[k];
                return (b.Width > 0 || b.Height > 0) && u.Contains(b.X + b.Width / 2, b.Y + b.Height / 2);
            };
            StringBuilder sb = new StringBuilder();
            for (int k = 0; k < t.Length; k++)
                // Spaces PDFium generates have no box; one counts when both its neighbours are in
                // the line.
                if (inside(k) || (t.Text[k] == ' ' && k > 0 && k + 1 < t.Length && inside(k - 1) && inside(k + 1)))
                    sb.Append(t.Text[k]);
            return sb.ToString();
        }

        // замена строки без вопросов: false — строку пропустили (нет букв в шрифте строки или
        // перезапись листа не прошла проверку); лист тогда остаётся прежним
        public bool TryReplaceLine(int page, List<PObj> line, string text)
        {
            List<int> idx = line.ConvertAll(x => x.Index);
            byte[] keep = null;
            try
            {
                if (MissingChars(page, idx[0], text).Length > 0) return false;
                keep = ToBytes();
                string used;
                ReplaceText(page, idx, text, false, null, false, false, out used);
                return true;
            }
            catch
            {
                // A failed check is thrown after the page was already written, so the bytes from
                // before this line are put back.
                if (keep != null) Load(keep);
                return false;
            }
        }

        // --- несколько объектов сразу ---

        public void DeleteMany(int i, List<int> idx)
        {
            if (Surgery(i, idx, null)) return;
            Guarded(i, () => WithPage(i, (p, m) =>
            {
                var os = new List<IntPtr>();
                foreach (int k in idx) os.Add(ObjAt(p, k));
                foreach (IntPtr o in os)
                {
                    if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не удалился"));
                    Pf.FPDFPageObj_Destroy(o);
                }
                return 0;
            }), idx);
        }

        // группа целиком на шаг вперёд (dir > 0) или назад: за ближайший в ту сторону объект,
        // который её перекрывает, а если такого нет — за соседний; скан листа вниз не проходится.
        // Возвращает новые индексы объектов группы
        public List<int> ReorderMany(int i, List<int> idx, int dir)
        {
            int scan = dir < 0 ? ScanIndex(i) : -1;
            List<int> res = idx;
            Guarded(i, () => res = WithPage(i, (p, m) =>
            {
                int n = Pf.FPDFPage_CountObjects(p);
                List<int> sorted = idx.Distinct().OrderBy(k => k).ToList();
                List<IntPtr> os = sorted.ConvertAll(k => ObjAt(p, k));
                RectangleF u = RectangleF.Empty;
                float l, b, r, t;
                foreach (IntPtr o in os)
                    if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t) != 0)
                        u = u.IsEmpty ? RectangleF.FromLTRB(l, b, r, t) : RectangleF.Union(u, RectangleF.FromLTRB(l, b, r, t));
                int to = -1;
                for (int k = dir > 0 ? sorted[sorted.Count - 1] + 1 : sorted[0] - 1; k >= 0 && k < n && k != scan; k += dir)
                {
                    if (sorted.Contains(k)) continue;
                    if (to < 0) to = k;
                    IntPtr x = Pf.FPDFPage_GetObject(p, k);
                    if (Pf.FPDFPageObj_GetBounds(x, out l, out b, out r, out t) != 0 && RectangleF.FromLTRB(l, b, r, t).IntersectsWith(u)) { to = k; break; }
                }
                // Nothing to pass in that direction: the page is left as it is.
                if (to < 0) return idx;
                IntPtr anchor = Pf.FPDFPage_GetObject(p, to);
                foreach (IntPtr o in os)
                    if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не переместился"));
                int at = 0;
                while (Pf.FPDFPage_GetObject(p, at) != anchor) at++;
                if (dir > 0) at++;
                var got = new List<int>();
                foreach (IntPtr o in os)
                {
                    // A throw here leaves the content unwritten, so the page keeps its old order.
                    if (Pf.FPDFPage_InsertObjectAtIndex(p, o, (UIntPtr)(uint)at) == 0) throw new Exception(Lng.T("объект не переместился"));
                    got.Add(at++);
                }
                return got;
            }), idx);
            return res;
        }

        // «под текстом»: объект рисуется умножением, как оттиск печати, — буквы под ним видны;
        // отметка PfMarks.Under хранит это в содержимом листа. Индекс объекта не меняется
        public int SetUnderText(int i, int idx, bool under)
        {
            return SetUnderTextMany(i, new List<int> { idx }, under)[0];
        }

        public List<int> SetUnderTextMany(int i, List<int> idx, bool under)
        {
            Guarded(i, () => WithPage(i, (p, m) =>
            {
                foreach (int k in idx)
                {
                    IntPtr o = ObjAt(p, k);
                    PfBlend.FPDFPageObj_SetBlendMode(o, under ? "Multiply" : "Normal");
                    IntPtr mark = PfMarks.FindMark(o, PfMarks.Under);
                    if (under && mark == IntPtr.Zero) PfMarks.FPDFPageObj_AddMark(o, PfMarks.Under);
                    if (!under && mark != IntPtr.Zero) PfMarks.FPDFPageObj_RemoveMark(o, mark);
                }
                return 0;
            }), idx);
            return idx;
        }

        // --- печать ---

        // страница в ячейку листа на принтере: dest — место страницы, clip — граница ячейки
        // (плакат режет страницу по ней), rot 1 — четверть оборота по часовой стрелке
        public void PrintCell(IntPtr hdc, int page, Rectangle dest, Rectangle clip, int rot, bool annots, bool gray)
        {
            SizeF[] snap = Pages;
            if (page < 0 || page >= snap.Length) return;
            lock (Pdfium.Sync)
            {
                if (doc == IntPtr.Zero) return;
                IntPtr p = Pdfium.FPDF_LoadPage(doc, page);
                if (p == IntPtr.Zero) return;
                int dc = Gdi.SaveDC(hdc);
                try
                {
                    Gdi.IntersectClipRect(hdc, clip.Left, clip.Top, clip.Right, clip.Bottom);
                    // Flags: 0x800 printing, 0x01 annotations, 0x08 grayscale.
                    Pdfium.FPDF_RenderPage(hdc, p, dest.X, dest.Y, dest.Width, dest.Height, rot, 0x800 | (annots ? 1 : 0) | (gray ? 8 : 0));
                    try { if (annots && form != IntPtr.Zero && HasWidgets(p)) PrintForms(hdc, p, dest.X, dest.Y, dest.Width, dest.Height, snap[page].Width, snap[page].Height, rot); }
                    catch { }
                }
                finally { Gdi.RestoreDC(hdc, dc); Pdfium.FPDF_ClosePage(p); }
            }
        }

        // --- шрифты ---

        // файл шрифта для семейства: установленный, из комплекта программы или метрический близнец,
        // иначе похожий по роду; used — имя того, что нашлось. Сжатый шрифт комплекта
        // распаковывается рядом во временную папку, потому что читают его как есть
        static string FontFile(string family, bool bold, bool italic, out string used)
        {
            FontPick.How how;
            FontFace f = FontPick.Quiet(family, bold, italic, out how) ?? FontPick.Similar(family, bold, italic);
            if (f == null) throw new Exception(Lng.T("в папке шрифтов Windows нет подходящего шрифта"));
            used = f.Shown;
            if (!f.Path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) return f.Path;
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(f.Path));
            if (!File.Exists(tmp)) File.WriteAllBytes(tmp, FontPick.Load(f));
            return tmp;
        }
    }
}
