using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor
{
    // PDF → .docx: страница читается знаками, линиями и картинками и пишется простейшей разметкой
    // WordprocessingML (абзацы с начертанием, таблицы, картинки, разрывы страниц), которую открывают
    // и Word, и LibreOffice. Размеры на листе — в пунктах, от левого верхнего угла.
    static class PdfToWord
    {
        class Ch { public char C; public RectangleF Box; public float Size; public bool Bold, Italic; }
        // Кусок строки листа; Tab — он стоит в той же строке после большого пробела, Stops — где
        // начинаются такие куски, когда строка собрана обратно в одну
        class Ln { public List<Ch> Chars = new List<Ch>(); public RectangleF Box; public bool Tab; public List<float> Stops = new List<float>(); }
        // Таблица по линиям: края колонок и строк; Span — колонка, где начинается клетка
        class Tbl { public float[] Xs, Ys; public int[,] Span; public List<Ch>[,] Cells; }
        // Абзац, таблица или картинка текстовой раскладки; Xml получает пустое место над ним
        class Item { public float Top, Bottom; public Func<float, string> Xml; }

        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        const string Types = Head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>";
        const string Rels = Head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
        const string Ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"";

        // step(n, total) перед каждой страницей; false — пользователь остановил работу, файл не пишется
        public static WordResult Convert(PdfDoc doc, string outFile, WordOptions opt, Func<int, int, bool> step)
        {
            List<int> pages = opt.Pages ?? Enumerable.Range(0, doc.Count).ToList();
            var res = new WordResult { Pages = pages.Count };
            var zip = new MiniZip();
            zip.Add("[Content_Types].xml", Encoding.UTF8.GetBytes(Types));
            zip.Add("_rels/.rels", Encoding.UTF8.GetBytes(Rels + "<Relationship Id=\"rId0\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"));
            StringBuilder body = new StringBuilder(), rels = new StringBuilder();
            SizeF sheet = doc.Pages[pages[0]];
            // Поле набора документа — по тексту первой страницы, где он есть; до неё — по полдюйма
            RectangleF text = RectangleF.Empty;
            int media = 0;
            // Картинка уходит в word/media без сжатия (PNG и JPEG уже сжаты); её номер — и id рисунка
            Func<byte[], string, int> addMedia = (data, ext) =>
            {
                media++;
                zip.Add("word/media/image" + media + "." + ext, data, false);
                rels.Append("<Relationship Id=\"rId" + media + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image" + media + "." + ext + "\"/>");
                return media;
            };
            for (int n = 0; n < pages.Count; n++)
            {
                // Bg считает OperationCanceledException остановкой, а не ошибкой
                if (!step(n, pages.Count)) throw new OperationCanceledException();
                int i = pages[n];
                SizeF size = doc.Pages[i];
                bool scan = !doc.PageHasText(i);
                var tables = new List<Tbl>();
                var pics = new List<KeyValuePair<RectangleF, byte[]>>();
                List<Ln> lines = scan ? new List<Ln>() : Read(doc, i, opt, tables, pics);
                // «Сама решит»: когда кусков после больших пробелов не меньше трёх и не меньше половины
                // строк — это бланк, его блоки ставятся по местам
                int tabs = lines.Count(l => l.Tab);
                bool frame = !scan && (opt.Layout == 2 || opt.Layout == 0 && tabs >= 3 && tabs * 2 >= lines.Count - tabs);
                if (text.IsEmpty && lines.Count > 0)
                    text = RectangleF.FromLTRB(lines.Min(l => l.Box.Left), lines.Min(l => l.Box.Top), lines.Max(l => l.Box.Right), lines.Max(l => l.Box.Bottom));
                if (text.IsEmpty) text = RectangleF.FromLTRB(36, 36, sheet.Width - 36, sheet.Height - 36);
                // Лист «как на листе» всегда начинается с новой страницы: его блоки стоят по местам страницы
                if (n > 0 && (opt.PageBreaks || frame)) body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
                if (scan)
                {
                    // Лист без текста идёт в Word картинкой листа, вписанной в поле набора
                    byte[] jpg;
                    using (Bitmap bmp = doc.Render(i, (int)(size.Width * 200 / 72), doc.Gen))
                    {
                        if (bmp == null) throw new Exception(Lng.T("страница ") + (i + 1) + Lng.T(" не отрисовалась (слишком большая?)"));
                        using (Bitmap bg = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
                        {
                            using (Graphics g = Graphics.FromImage(bg)) { g.Clear(Color.White); g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height); }
                            jpg = Conv.Jpeg(bg, 85);
                        }
                    }
                    float k = Math.Min(text.Width / size.Width, text.Height / size.Height);
                    body.Append("<w:p>" + Drawing(addMedia(jpg, "jpeg"), new RectangleF(0, 0, size.Width * k, size.Height * k), false) + "</w:p>");
                    res.ScanPages++;
                }
                else if (frame)
                {
                    // Каждый кусок строки — рамка на своём месте страницы, таблицы плавают там же,
                    // картинки привязаны к странице в одном абзаце
                    res.FramePages++;
                    foreach (Ln l in lines)
                        body.Append("<w:p><w:pPr><w:framePr w:w=\"" + Tw(l.Box.Width * 1.15f + 6) + "\" w:x=\"" + Tw(l.Box.X) + "\" w:y=\"" + Tw(l.Box.Y) + "\" w:hAnchor=\"page\" w:vAnchor=\"page\" w:wrap=\"around\"/></w:pPr>" + Runs(l.Chars) + "</w:p>");
                    foreach (Tbl t in tables)
                        body.Append(Table(t, "<w:tblpPr w:horzAnchor=\"page\" w:vertAnchor=\"page\" w:tblpX=\"" + Tw(t.Xs[0]) + "\" w:tblpY=\"" + Tw(t.Ys[0]) + "\"/>", ""));
                    if (pics.Count > 0) body.Append("<w:p>" + string.Concat(pics.Select(pc => Drawing(addMedia(pc.Value, "png"), pc.Key, true))) + "</w:p>");
                    res.Paragraphs += lines.Count;
                }
                else
                {
                    // Абзацы, таблицы и картинки идут сверху вниз, пустое место над каждым — отбивкой
                    var items = new List<Item>();
                    List<List<Ln>> paras = Paras(lines);
                    foreach (List<Ln> p in paras)
                        items.Add(new Item { Top = p[0].Box.Top, Bottom = p.Max(l => l.Box.Bottom), Xml = gap => Para(p, gap, text) });
                    foreach (Tbl t in tables)
                        items.Add(new Item { Top = t.Ys[0], Bottom = t.Ys[t.Ys.Length - 1], Xml = gap => Table(t, "", "<w:tblInd w:w=\"" + Tw(t.Xs[0] - text.Left) + "\" w:type=\"dxa\"/>") });
                    foreach (var pc in pics)
                    {
                        // Картинка шире поля набора ужимается до него
                        float k = Math.Min(1, text.Width / pc.Key.Width);
                        items.Add(new Item { Top = pc.Key.Top, Bottom = pc.Key.Bottom, Xml = gap => "<w:p><w:pPr><w:spacing w:before=\"" + Tw(gap) + "\" w:after=\"0\"/><w:ind w:left=\"" + Tw(pc.Key.X - text.Left) + "\"/></w:pPr>"
                            + Drawing(addMedia(pc.Value, "png"), new RectangleF(0, 0, pc.Key.Width * k, pc.Key.Height * k), false) + "</w:p>" });
                    }
                    float prev = text.Top;
                    foreach (Item it in items.OrderBy(t => t.Top)) { body.Append(it.Xml(it.Top - prev)); prev = it.Bottom; }
                    res.Paragraphs += paras.Count;
                }
                res.Tables += tables.Count;
                res.Images += pics.Count;
            }
            zip.Add("word/_rels/document.xml.rels", Encoding.UTF8.GetBytes(Rels + rels + "</Relationships>"));
            zip.Add("word/document.xml", Encoding.UTF8.GetBytes(Head + "<w:document " + Ns + "><w:body>" + body
                + "<w:sectPr><w:pgSz w:w=\"" + Tw(sheet.Width) + "\" w:h=\"" + Tw(sheet.Height) + "\"/><w:pgMar w:top=\"" + Tw(text.Top) + "\" w:right=\"" + Tw(sheet.Width - text.Right)
                + "\" w:bottom=\"" + Tw(Math.Min(36, sheet.Height - text.Bottom)) + "\" w:left=\"" + Tw(text.Left) + "\" w:header=\"0\" w:footer=\"0\" w:gutter=\"0\"/></w:sectPr></w:body></w:document>"));
            File.WriteAllBytes(outFile, zip.ToArray());
            return res;
        }

        // Лист знаками, линиями и картинками (opt — что брать): таблицы по линиям уходят в tables,
        // картинки — в pics; возвращает строки вне таблиц
        static List<Ln> Read(PdfDoc doc, int i, WordOptions opt, List<Tbl> tables, List<KeyValuePair<RectangleF, byte[]>> pics)
        {
            SizeF size = doc.Pages[i];
            var chars = new List<Ch>();
            var rules = new List<RectangleF>();
            doc.ReadPageForWord(i, (p, tp, m, d) =>
            {
                var objs = new Dictionary<IntPtr, PObj>();
                PObj cur = new PObj();
                bool hidden = false;
                for (int k = 0, cn = Pf.FPDFText_CountChars(tp); k < cn; k++)
                {
                    // Начертание и кегль — от текстового объекта знака; у вставленных движком
                    // пробелов объекта нет, они берут начертание прошлого знака
                    IntPtr o = PfObjects.FPDFText_GetTextObject(tp, k);
                    if (o != IntPtr.Zero && !objs.TryGetValue(o, out cur))
                    {
                        cur = new PObj(); PdfDoc.FillObj(cur, o, tp); objs[o] = cur;
                        hidden |= PfOptional.FPDFTextObj_GetTextRenderMode(o) == 3;
                    }
                    uint u = Pf.FPDFText_GetUnicode(tp, k);
                    Pf.RectF g;
                    chars.Add(new Ch { C = u == 0 ? ' ' : u <= 0xFFFF ? (char)u : '\uFFFD', Size = cur.Size, Bold = cur.Bold, Italic = cur.Italic,
                        Box = Pf.FPDFText_GetLooseCharBox(tp, k, out g) != 0 && g.Right > g.Left && g.Top > g.Bottom ? m.DispRect(g.Left, g.Bottom, g.Right, g.Top) : RectangleF.Empty });
                }
                for (int k = 0, on = Pf.FPDFPage_CountObjects(p); k < on; k++)
                {
                    IntPtr o = Pf.FPDFPage_GetObject(p, k);
                    int type = Pf.FPDFPageObj_GetType(o);
                    Pf.Mx mx;
                    Pf.FPDFPageObj_GetMatrix(o, out mx);
                    if (type == Pf.PAGEOBJ_PATH && opt.Tables)
                    {
                        // Прямые отрезки контуров — кандидаты в линии таблиц; кривые не нужны
                        PointF start = PointF.Empty, at = PointF.Empty;
                        for (int s = 0, sn = PfOptional.FPDFPath_CountSegments(o); s < sn; s++)
                        {
                            IntPtr seg = PfPathSegments.FPDFPath_GetPathSegment(o, s);
                            float x, y;
                            PfPathSegments.FPDFPathSegment_GetPoint(seg, out x, out y);
                            PD q = m.ToDisp(mx.A * x + mx.C * y + mx.E, mx.B * x + mx.D * y + mx.F);
                            PointF pt = new PointF((float)q.X, (float)q.Y);
                            int st = PfPathSegments.FPDFPathSegment_GetType(seg);
                            if (st == 0) Rule(rules, at, pt);
                            else if (st == 2) start = pt;
                            if (PfPathSegments.FPDFPathSegment_GetClose(seg) != 0) { Rule(rules, pt, start); pt = start; }
                            at = pt;
                        }
                    }
                    else if (type == Pf.PAGEOBJ_IMAGE && opt.Images)
                    {
                        float l, b, r, t;
                        Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t);
                        RectangleF box = m.DispRect(l, b, r, t);
                        // Картинка почти во весь лист под невидимым текстом — скан с распознанным
                        // слоем: его текст уже взят
                        if (hidden && box.Width * box.Height > size.Width * size.Height * 0.8f) continue;
                        bool tr, up;
                        try
                        {
                            using (Bitmap bmp = PdfDoc.AsShown(PdfDoc.ImagePixels(d, p, o, out tr), m, mx, out up))
                            using (MemoryStream ms = new MemoryStream())
                            {
                                bmp.Save(ms, ImageFormat.Png);
                                pics.Add(new KeyValuePair<RectangleF, byte[]>(box, ms.ToArray()));
                            }
                        }
                        catch { }   // картинку, которую движок не отдаёт, пропускаем — остальное сохраняется
                    }
                }
            });
            tables.AddRange(Tables(rules));
            List<Ln> lines = Lines(Assign(chars, tables));
            // Сетка без единого знака внутри — рамка или рисунок, не таблица
            tables.RemoveAll(t => t.Cells.Cast<List<Ch>>().All(c => c.Count == 0));
            return lines;
        }

        // Строки листа сверху вниз для Excel: строка таблицы по линиям — тексты её клеток (слитая
        // клетка — один раз), любая другая строка — её куски после больших пробелов; tables — сколько таблиц
        internal static List<List<string>> Rows(PdfDoc doc, int page, out int tables)
        {
            var ts = new List<Tbl>();
            var rows = new List<KeyValuePair<float, List<string>>>();
            Func<List<Ch>, string> text = cs => new string(cs.Select(c => c.C).ToArray());
            foreach (Ln l in Read(doc, page, new WordOptions { Images = false }, ts, null))
                if (l.Tab) rows[rows.Count - 1].Value.Add(text(l.Chars));
                else rows.Add(new KeyValuePair<float, List<string>>(l.Box.Top, new List<string> { text(l.Chars) }));
            foreach (Tbl t in ts)
                for (int r = 0; r + 1 < t.Ys.Length; r++)
                    rows.Add(new KeyValuePair<float, List<string>>(t.Ys[r], Enumerable.Range(0, t.Xs.Length - 1).Where(c => t.Span[r, c] == c).Select(c => text(t.Cells[r, c])).ToList()));
            tables = ts.Count;
            return rows.OrderBy(r => r.Key).Select(r => r.Value).ToList();
        }

        // Пункты → twips (двадцатые доли пункта); отрицательное становится нулём
        static int Tw(float pt) { return Math.Max(0, (int)Math.Round(pt * 20)); }
        static long Emu(float pt) { return (long)Math.Round(pt * 12700); }
        static int HalfPt(Ch c) { return Math.Max(2, (int)Math.Round(c.Size * 2)); }
        static float Size(Ln l) { return l.Chars.Max(c => c.Size); }

        // Горизонтальный или вертикальный отрезок от 2 пт — линия нулевой толщины
        static void Rule(List<RectangleF> rules, PointF a, PointF b)
        {
            float dx = Math.Abs(a.X - b.X), dy = Math.Abs(a.Y - b.Y);
            if (dy < 0.6f && dx >= 2) rules.Add(new RectangleF(Math.Min(a.X, b.X), (a.Y + b.Y) / 2, dx, 0));
            else if (dx < 0.6f && dy >= 2) rules.Add(new RectangleF((a.X + b.X) / 2, Math.Min(a.Y, b.Y), 0, dy));
        }

        // Линии, что сходятся ближе 2 пт, — одна сетка. Сетка минимум из двух клеток — таблица: края
        // колонок по вертикалям, строк по горизонталям; клетка без стенки слева — продолжение соседней
        static List<Tbl> Tables(List<RectangleF> rules)
        {
            int[] up = Enumerable.Range(0, rules.Count).ToArray();
            Func<int, int> root = k => { while (up[k] != k) k = up[k] = up[up[k]]; return k; };
            for (int a = 0; a < rules.Count; a++)
                for (int b = a + 1; b < rules.Count; b++)
                    if (RectangleF.Inflate(rules[a], 2, 2).IntersectsWith(RectangleF.Inflate(rules[b], 2, 2))) up[root(a)] = root(b);
            var res = new List<Tbl>();
            foreach (var grp in Enumerable.Range(0, rules.Count).GroupBy(root))
            {
                List<RectangleF> ls = grp.Select(k => rules[k]).ToList();
                float[] xs = Edges(ls.Where(l => l.Width == 0).Select(l => l.X)), ys = Edges(ls.Where(l => l.Height == 0).Select(l => l.Y));
                if (xs.Length < 2 || ys.Length < 2 || (xs.Length - 1) * (ys.Length - 1) < 2) continue;
                var t = new Tbl { Xs = xs, Ys = ys, Span = new int[ys.Length - 1, xs.Length - 1], Cells = new List<Ch>[ys.Length - 1, xs.Length - 1] };
                for (int r = 0; r < ys.Length - 1; r++)
                    for (int c = 0; c < xs.Length - 1; c++)
                    {
                        float my = (ys[r] + ys[r + 1]) / 2;
                        t.Span[r, c] = c == 0 || ls.Exists(l => l.Width == 0 && Math.Abs(l.X - xs[c]) <= 3 && l.Top <= my && l.Bottom >= my) ? c : t.Span[r, c - 1];
                        t.Cells[r, c] = new List<Ch>();
                    }
                res.Add(t);
            }
            return res;
        }

        // Положения линий, слитые в пределах 3 пт
        static float[] Edges(IEnumerable<float> v)
        {
            var res = new List<float>();
            foreach (float x in v.OrderBy(x => x)) if (res.Count == 0 || x - res[res.Count - 1] > 3) res.Add(x);
            return res.ToArray();
        }

        // Знаки, чья середина в клетке таблицы, уходят в клетку (с пробелом там, где в клетке
        // начинается новая строка); знаки без рамки идут за прошлым знаком. Возвращает остальные.
        static List<Ch> Assign(List<Ch> chars, List<Tbl> tables)
        {
            var rest = new List<Ch>();
            List<Ch> to = rest;
            foreach (Ch c in chars)
            {
                if (c.C == '\r' || c.C == '\n') { if (to == rest) rest.Add(c); continue; }
                if (!c.Box.IsEmpty)
                {
                    to = rest;
                    float x = c.Box.Left + c.Box.Width / 2, y = c.Box.Top + c.Box.Height / 2;
                    foreach (Tbl t in tables)
                    {
                        int col = Array.FindLastIndex(t.Xs, v => v <= x), row = Array.FindLastIndex(t.Ys, v => v <= y);
                        if (col < 0 || row < 0 || col >= t.Xs.Length - 1 || row >= t.Ys.Length - 1) continue;
                        to = t.Cells[row, t.Span[row, col]];
                        Ch last = to.LastOrDefault(k => !k.Box.IsEmpty);
                        if (last != null && (y > last.Box.Bottom || x < last.Box.Left)) to.Add(new Ch { C = ' ', Size = c.Size });
                        break;
                    }
                }
                to.Add(c);
            }
            return rest;
        }

        // Строки листа в порядке движка: новая строка — по переводу строки или когда знак не на
        // высоте прошлых; пробел шире двух кеглей начинает новый кусок той же строки (Tab)
        static List<Ln> Lines(List<Ch> chars)
        {
            var res = new List<Ln>();
            Ln cur = null;
            foreach (Ch c in chars)
            {
                if (c.C == '\r' || c.C == '\n') { cur = null; continue; }
                if (c.Box.IsEmpty) { if (cur != null) cur.Chars.Add(c); continue; }
                float cy = c.Box.Top + c.Box.Height / 2;
                bool row = cur != null && cy > cur.Box.Top && cy < cur.Box.Bottom;
                if (!row || c.Box.Left - cur.Box.Right > 2 * c.Size) res.Add(cur = new Ln { Box = c.Box, Tab = row });
                cur.Chars.Add(c);
                cur.Box = RectangleF.Union(cur.Box, c.Box);
            }
            return res;
        }

        // Текстовая раскладка: куски строки снова в одну строку через табуляцию; строка продолжает
        // абзац, если стоит сразу под ним тем же кеглем, не правее его левого края и прошлая строка
        // дошла почти до правого края текста. Строки с табуляцией — отдельные абзацы.
        static List<List<Ln>> Paras(List<Ln> segs)
        {
            var rows = new List<Ln>();
            foreach (Ln s in segs)
                if (s.Tab)
                {
                    Ln r = rows[rows.Count - 1];
                    r.Stops.Add(s.Box.Left);
                    r.Chars.Add(new Ch { C = '\t', Size = s.Chars[0].Size });
                    r.Chars.AddRange(s.Chars);
                    r.Box = RectangleF.Union(r.Box, s.Box);
                }
                else rows.Add(s);
            float right = rows.Count > 0 ? rows.Max(l => l.Box.Right) : 0;
            var paras = new List<List<Ln>>();
            foreach (Ln r in rows.OrderBy(l => l.Box.Top))
            {
                List<Ln> p = paras.Count > 0 ? paras[paras.Count - 1] : null;
                Ln last = p == null ? null : p[p.Count - 1];
                float sz = Size(r);
                if (last != null && last.Stops.Count == 0 && r.Stops.Count == 0 && r.Box.Top > last.Box.Top + last.Box.Height / 2
                    && r.Box.Top - last.Box.Bottom < r.Box.Height * 0.5f && Math.Abs(sz - Size(last)) < 1
                    && r.Box.Left <= p.Min(l => l.Box.Left) + sz && last.Box.Right >= right - 4 * sz)
                    p.Add(r);
                else paras.Add(new List<Ln> { r });
            }
            return paras;
        }

        // Абзац текстовой раскладки: отступ от поля набора, первая строка — своим отступом, одиночная
        // строка посередине текста — по центру
        static string Para(List<Ln> p, float gap, RectangleF text)
        {
            float left = p.Min(l => l.Box.Left), sz = Size(p[0]);
            var cs = new List<Ch>();
            foreach (Ln l in p)
            {
                // Строки слиты пробелом, кроме переноса по дефису
                if (cs.Count > 0 && cs[cs.Count - 1].C != '-') cs.Add(new Ch { C = ' ', Size = cs[cs.Count - 1].Size, Bold = cs[cs.Count - 1].Bold, Italic = cs[cs.Count - 1].Italic });
                cs.AddRange(l.Chars);
            }
            bool center = p.Count == 1 && Math.Abs(p[0].Box.Left + p[0].Box.Right - text.Left - text.Right) / 2 < sz && left - text.Left > 3 * sz;
            return "<w:p><w:pPr>" + (p[0].Stops.Count > 0 ? "<w:tabs>" + string.Concat(p[0].Stops.Select(s => "<w:tab w:val=\"left\" w:pos=\"" + Tw(s - text.Left) + "\"/>")) + "</w:tabs>" : "")
                + "<w:spacing w:before=\"" + Tw(gap) + "\" w:after=\"0\"/>"
                + (center ? "<w:jc w:val=\"center\"/>" : "<w:ind w:left=\"" + Tw(left - text.Left) + "\" w:firstLine=\"" + Tw(p[0].Box.Left - left) + "\"/>")
                + "</w:pPr>" + Runs(cs) + "</w:p>";
        }

        // Прогоны одного начертания и кегля; пробелы по краям и сдвоенные убираются, знаки, которых
        // XML не допускает, пропускаются
        static string Runs(List<Ch> src)
        {
            var cs = new List<Ch>();
            foreach (Ch c in src)
            {
                if (c.C != '\t' && (c.C < ' ' || c.C >= '\uFFFE' || char.IsSurrogate(c.C))) continue;
                if (c.C == ' ' && (cs.Count == 0 || cs[cs.Count - 1].C == ' ' || cs[cs.Count - 1].C == '\t')) continue;
                if (c.C == '\t' && cs.Count > 0 && cs[cs.Count - 1].C == ' ') cs.RemoveAt(cs.Count - 1);
                cs.Add(c);
            }
            while (cs.Count > 0 && cs[cs.Count - 1].C == ' ') cs.RemoveAt(cs.Count - 1);
            var sb = new StringBuilder();
            for (int i = 0, j; i < cs.Count; i = j)
            {
                Ch a = cs[i];
                sb.Append("<w:r><w:rPr>" + (a.Bold ? "<w:b/>" : "") + (a.Italic ? "<w:i/>" : "") + "<w:sz w:val=\"" + HalfPt(a) + "\"/></w:rPr><w:t xml:space=\"preserve\">");
                for (j = i; j < cs.Count && cs[j].Bold == a.Bold && cs[j].Italic == a.Italic && HalfPt(cs[j]) == HalfPt(a); j++)
                {
                    char c = cs[j].C;
                    sb.Append(c == '\t' ? "</w:t><w:tab/><w:t xml:space=\"preserve\">" : c == '&' ? "&amp;" : c == '<' ? "&lt;" : c == '>' ? "&gt;" : c.ToString());
                }
                sb.Append("</w:t></w:r>");
            }
            return sb.ToString();
        }

        // Таблица в рамках по сетке листа; pos — место плавающей таблицы, ind — отступ обычной.
        // За таблицей пустой абзац: без него Word сливает соседние таблицы.
        static string Table(Tbl t, string pos, string ind)
        {
            var sb = new StringBuilder("<w:tbl><w:tblPr>" + pos + "<w:tblW w:w=\"0\" w:type=\"auto\"/>" + ind + "<w:tblBorders>");
            foreach (string b in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
                sb.Append("<w:" + b + " w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            sb.Append("</w:tblBorders><w:tblLayout w:type=\"fixed\"/></w:tblPr><w:tblGrid>");
            for (int c = 0; c + 1 < t.Xs.Length; c++) sb.Append("<w:gridCol w:w=\"" + Tw(t.Xs[c + 1] - t.Xs[c]) + "\"/>");
            sb.Append("</w:tblGrid>");
            int cols = t.Xs.Length - 1;
            for (int r = 0; r + 1 < t.Ys.Length; r++)
            {
                sb.Append("<w:tr><w:trPr><w:trHeight w:val=\"" + Tw(t.Ys[r + 1] - t.Ys[r]) + "\"/></w:trPr>");
                for (int c = 0, e; c < cols; c = e)
                {
                    for (e = c + 1; e < cols && t.Span[r, e] == c; e++) { }
                    sb.Append("<w:tc><w:tcPr><w:tcW w:w=\"" + Tw(t.Xs[e] - t.Xs[c]) + "\" w:type=\"dxa\"/>" + (e - c > 1 ? "<w:gridSpan w:val=\"" + (e - c) + "\"/>" : "")
                        + "</w:tcPr><w:p>" + Runs(t.Cells[r, c]) + "</w:p></w:tc>");
                }
                sb.Append("</w:tr>");
            }
            return sb.Append("</w:tbl><w:p/>").ToString();
        }

        // Рисунок: в строке (inline) или привязанный к странице на месте box (anchor)
        static string Drawing(int id, RectangleF box, bool anchor)
        {
            string ext = "<wp:extent cx=\"" + Emu(box.Width) + "\" cy=\"" + Emu(box.Height) + "\"/>", pr = "<wp:docPr id=\"" + id + "\" name=\"image" + id + "\"/>";
            string g = "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic><pic:nvPicPr><pic:cNvPr id=\"" + id + "\" name=\"image" + id
                + "\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"rId" + id + "\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\""
                + Emu(box.Width) + "\" cy=\"" + Emu(box.Height) + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic>";
            return "<w:r><w:drawing>" + (anchor
                ? "<wp:anchor distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" simplePos=\"0\" relativeHeight=\"" + id + "\" behindDoc=\"0\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\"><wp:simplePos x=\"0\" y=\"0\"/><wp:positionH relativeFrom=\"page\"><wp:posOffset>"
                    + Emu(box.X) + "</wp:posOffset></wp:positionH><wp:positionV relativeFrom=\"page\"><wp:posOffset>" + Emu(box.Y) + "</wp:posOffset></wp:positionV>" + ext + "<wp:wrapNone/>" + pr + g + "</wp:anchor>"
                : "<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">" + ext + pr + g + "</wp:inline>") + "</w:drawing></w:r>";
        }
    }

    /// <summary>Отрезки контура (fpdf_edit.h): тип 0 — прямая, 1 — кривая, 2 — начало контура.</summary>
    static class PfPathSegments
    {
        const string L = "pdfium";

        [DllImport(L)] public static extern IntPtr FPDFPath_GetPathSegment(IntPtr path, int index);
        [DllImport(L)] public static extern int FPDFPathSegment_GetPoint(IntPtr seg, out float x, out float y);
        [DllImport(L)] public static extern int FPDFPathSegment_GetType(IntPtr seg);
        [DllImport(L)] public static extern int FPDFPathSegment_GetClose(IntPtr seg);
    }
}
