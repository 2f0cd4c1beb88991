/*
 * Edits the objects of one PDF page through PDFium and checks that an edit did not disturb text it
 * was not aimed at. Fallback edits run inside WithPage. It records each object's type, bounds,
 * invisible-text flag and fill colour before and after the edit. It then either hands purely added
 * objects to TryAppend, or regenerates the page content and compares gray renders of untouched
 * visible text. The public editors try Surgery or SurgeryText first and fall back to WithPage,
 * mostly wrapped in Guarded. The image helpers convert between PDFium and GDI+ bitmaps, and
 * RenderRegion rasterises part of a page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace PdfEditor
{
    internal partial class PdfDoc : IDisposable
    {
        // мутатор перерисовывает лист через запись содержимого — и тем самым
        // может переписать чужие строки. Контроль — проверка рендера ниже.
        private T WithPage<T>(int i, Func<IntPtr, PageMap, T> act)
        {
            // The lock spans the snapshots, the edit, content generation and the second render, so
            // no other PDFium call can interleave between the before and after images.
            lock (Pdfium.Sync)
            {
            PageMap m = Map(i);
            // до мутации: чем лист выглядит в памяти;
            // снимок только на внешнем уровне вложенности
            bool checkOn = guardDepth == 0;
            byte[] before = null;
            int gh;
            // A failed render leaves before null, which turns off the ink check for this edit. The
            // check also runs only at guardDepth 0, so only the outermost call renders the page.
            if (checkOn) { try { before = GrayPage(i, 700, out gh); } catch { before = null; } }
            IntPtr p = PageH(i);
            T r;
            // Each map goes from object handle to the seven-float record built by Snapshot. snap
            // is taken before act runs, so every later comparison is against the page as it was
            // before the edit.
            var snap = new Dictionary<IntPtr, float[]>();
            var changedAt = new List<RectangleF>();
            var judged = new List<RectangleF>();
            bool pageClosed = false;
            try
            {
                Snapshot(p, snap);
                r = act(p, m);
                // чем лист стал (для дозаписи) — до генерации
                var snap2 = new Dictionary<IntPtr, float[]>();
                Snapshot(p, snap2);
                // On success TryAppend has already closed the page and reloaded the document. p is
                // zeroed so the finally block does not close it again, and content generation and
                // the ink check are skipped.
                if (TryAppend(i, p, snap, snap2, out pageClosed)) { p = IntPtr.Zero; return r; }
                // места, которые правка задела: изменённые и новые объекты
                if (before != null)
                {
                    // This is a fresh snapshot, because a failed TryAppend may have removed and
                    // reinserted the added objects.
                    var after = new Dictionary<IntPtr, float[]>();
                    Snapshot(p, after);
                    // judged gathers the old and new bounds of every object that changed or
                    // vanished. Objects whose bounds could not be read (NaN) add nothing.
                    foreach (var kv in snap)
                    {
                        float[] a2;
                        if (after.TryGetValue(kv.Key, out a2) && SameSnap(kv.Value, a2)) continue;
                        if (!float.IsNaN(kv.Value[1])) judged.Add(m.DispRect(kv.Value[1], kv.Value[2], kv.Value[3], kv.Value[4]));
                        if (a2 != null && !float.IsNaN(a2[1])) judged.Add(m.DispRect(a2[1], a2[2], a2[3], a2[4]));
                    }
                    foreach (var kv in after) if (!snap.ContainsKey(kv.Key) && !float.IsNaN(kv.Value[1]))
                        judged.Add(m.DispRect(kv.Value[1], kv.Value[2], kv.Value[3], kv.Value[4]));
                    // проверяются неизменные видимые текстовые объекты вдали от правки;
                    // невидимый текст (режим отрисовки 3) не в счёт
                    foreach (var kv in snap)
                    {
                        var s = kv.Value;
                        float[] a2;
                        // Type 1 is the PDFium text object type. A text object is checked only if
                        // it is visible (s[5] == 0), has bounds and is identical after the edit.
                        if (s[0] == 1 && s[5] == 0 && !float.IsNaN(s[1]) && after.TryGetValue(kv.Key, out a2) && SameSnap(s, a2))
                        {
                            var rr = m.DispRect(s[1], s[2], s[3], s[4]);
                            bool judgedAt = false;
                            foreach (RectangleF j in judged)
                            {
                                // The edited areas are widened by 2 display units on each side. A
                                // line touching the edit, for example one ending 1.5 units from a
                                // moved word, is therefore left out of the check.
                                var u = j; u.Inflate(2, 2);
                                if (u.IntersectsWith(rr)) { judgedAt = true; break; }
                            }
                            if (!judgedAt) changedAt.Add(rr);
                        }
                    }
                }
                // Only this fallback path rewrites the page's content stream; TryAppend skips it.
                if (Pf.FPDFPage_GenerateContent(p) == 0) throw new Exception(Lng.T("PDFium не записал страницу"));
            }
            finally
            {
                if (pageClosed) p = IntPtr.Zero;
                if (p != IntPtr.Zero) Pdfium.FPDF_ClosePage(p);
            }
            Touch();
            // контроль: стирали ли мы что-то ЗА границами своей правки
            if (before != null && changedAt.Count > 0)
            {
                WithPageChecks++;
                byte[] after = null;
                try { after = GrayPage(i, 700, out gh); } catch { }
                // The renders are compared only when they have equal length. Both are 700 pixels
                // wide, so this means equal height.
                if (after != null && after.Length == before.Length)
                {
                    // Pages[i].Width gives InkChanged the scale from display units to render
                    // pixels.
                    if (InkChanged(before, after, changedAt, Pages[i].Width))
                    {
                        WithPageBlocked++;
                        throw new Exception(Lng.T("Правка отменена: при перезаписи листа изменились бы другие строки (в файле нестандартные шрифты — буквы могли пропасть). ")
                            + Lng.T("Лист не изменён. Пришлите файл — разберу этот случай."));
                    }
                }
            }
            return r;
            }
        }

        /// <summary>Whether the ink in any of the rectangles changed between two gray renders 700 pixels wide.</summary>
        static bool InkChanged(byte[] before, byte[] after, List<RectangleF> rects, float pageW)
        {
            // GrayPage returns row-major bytes, 700 per row. For example, 700×990
            // bytes gives H = 990.
            int H = before.Length / 700;
            // sc is pixels per page unit. For example, a page 612 units wide gives sc ≈ 1.144.
            double sc = 700f / pageW;
            foreach (RectangleF c in rects)
            {
                // Each rectangle is scaled into pixels, grown by one pixel to the right, one up
                // and two down, and clamped to the render.
                int x0 = Math.Max(0, (int)(c.Left * sc)), x2 = Math.Min(699, (int)(c.Right * sc) + 1);
                int y0 = Math.Max(0, (int)(c.Top * sc) - 1), y2 = Math.Min(H - 1, (int)(c.Bottom * sc) + 2);
                // tb0 and ta count dark pixels (gray below 128) inside the rectangle before and
                // after.
                int tb0 = 0, ta = 0;
                for (int yy = y0; yy <= y2; yy++) for (int xx = x0; xx <= x2; xx++)
                {
                    if (before[yy * 700 + xx] < 128) tb0++;
                    if (after[yy * 700 + xx] < 128) ta++;
                }
                int d = Math.Abs(tb0 - ta);
                // A change needs more than 8 pixels and more than 20% of the earlier count. For
                // example, 100 → 75 gives d=25, which is more than 8 and more than 20, so it
                // counts; 30 → 22 gives d=8, which is not more than 8, so it does not.
                if (d > 8 && d > 0.2 * Math.Max(1, tb0)) return true;
            }
            return false;
        }

        /// <summary>
        /// Record layout: [0] object type; [1..4] left, bottom, right, top, or NaN when bounds are
        /// unavailable; [5] 1 for text in render mode 3; [6] packed fill colour, or -1 when none
        /// can be read.
        /// </summary>
        static void Snapshot(IntPtr p, Dictionary<IntPtr, float[]> d)
        {
            int n = Pf.FPDFPage_CountObjects(p);
            for (int i = 0; i < n; i++)
            {
                IntPtr o = Pf.FPDFPage_GetObject(p, i);
                float l, b, r, t;
                if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0)
                { l = float.NaN; b = float.NaN; r = float.NaN; t = float.NaN; }
                int ty = Pf.FPDFPageObj_GetType(o);
                // признак «текст не печатается»: режим отрисовки 3 — невидимый
                float notInk = ty == Pf.PAGEOBJ_TEXT && PfOptional.FPDFTextObj_GetTextRenderMode(o) == 3 ? 1 : 0;
                uint q, w, e, a2;
                // RGB goes into the low 24 bits and alpha is added at 2^24 times its value, so a
                // change in any channel changes the float.
                float rgb = Pf.FPDFPageObj_GetFillColor(o, out q, out w, out e, out a2) == 0 ? -1 : (float)(q << 16 | w << 8 | e) + (float)a2 * 0x1000000;
                d[o] = new[] { (float)ty, l, b, r, t, notInk, rgb };
            }
        }

        // дозапись: новые объекты страницы переносятся на временный лист,
        // документ пересобирается через AppendPage.Merge;
        // pageClosed — лист мутатора уже закрыт здесь
        bool TryAppend(int i, IntPtr p, Dictionary<IntPtr, float[]> before, Dictionary<IntPtr, float[]> after, out bool pageClosed)
        {
            pageClosed = false;
            // Appending is skipped when it is switched off, for password-protected documents, and
            // for documents over AppendCap (160 << 20 = 167,772,160 bytes) in memory.
            if (AppendOff || noAppend || Password != null || memLen > AppendCap) return false;
            var added = new List<IntPtr>();
            // прежние объекты — те же и на тех же местах: перемещение или
            // перемена типа дозаписью не отделается
            foreach (var kv in before)
            {
                float[] a2;
                // Every object that existed before must still exist with an equal snapshot. A
                // moved, recoloured or retyped object sends the edit to full regeneration.
                if (!after.TryGetValue(kv.Key, out a2) || !SameSnap(kv.Value, a2)) return false;
            }
            foreach (var kv in after) if (!before.ContainsKey(kv.Key)) added.Add(kv.Key);
            if (added.Count == 0) return false;
            // The added objects must sit at the very end of the page, in the order they were
            // collected. Otherwise they cannot be lifted off as a tail.
            int n = Pf.FPDFPage_CountObjects(p);
            for (int k = 0; k < added.Count; k++)
                if (Pf.FPDFPage_GetObject(p, n - added.Count + k) != added[k]) return false;
            // добавленное — на временный лист в конце документа
            int victim = Pdfium.FPDF_GetPageCount(doc);
            IntPtr fake = Pdfium.FPDFPage_New(doc, victim, 612, 792);
            if (fake == IntPtr.Zero) return false;
            var moved = new List<IntPtr>();
            byte[] merged = null;
            try
            {
                // Each object is recorded in moved as soon as it leaves p, so the catch block can
                // return exactly those.
                foreach (IntPtr o in added)
                {
                    if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не перенёсся"));
                    moved.Add(o);
                    Pf.FPDFPage_InsertObject(fake, o);
                }
                if (Pf.FPDFPage_GenerateContent(fake) == 0) throw new Exception(Lng.T("временный лист не записан"));
                // Merge receives the saved document bytes, the target page index and the temporary
                // page index.
                merged = AppendPage.Merge(SaveBytes(doc), i, victim);
            }
            catch (Exception ex)
            {
                AppendPage.Failed++; AppendPage.Why = ex.Message;
                // Rollback reinserts the moved objects at the end of p, in their original order,
                // then closes and deletes the temporary page.
                foreach (IntPtr o in moved) { Pf.FPDFPage_RemoveObject(fake, o); Pf.FPDFPage_InsertObject(p, o); }
                Pdfium.FPDF_ClosePage(fake);
                Pdfium.FPDFPage_Delete(doc, victim);
                return false;
            }
            Pdfium.FPDF_ClosePage(fake);
            // pageClosed is set before p is closed here, which tells WithPage not to close it a
            // second time.
            pageClosed = true;
            Pdfium.FPDF_ClosePage(p);
            // Load switches the document over to the merged bytes.
            Load(merged);
            Touch();
            AppendPage.Done++;
            return true;
        }

        static bool SameSnap(float[] a, float[] b)
        {
            // Type, invisibility flag and colour must match exactly; the bounds are compared only
            // within a tolerance.
            if (a[0] != b[0] || a[5] != b[5] || a[6] != b[6]) return false;   // тип, невидимость, цвет
            for (int k = 1; k <= 4; k++)
            {
                // When both sides are NaN the coordinate counts as equal. If only one side is NaN,
                // the difference is NaN, the comparison below is false, and the coordinate also
                // counts as equal.
                if (float.IsNaN(a[k]) && float.IsNaN(b[k])) continue;
                // A tolerance of 0.05 page units absorbs rounding when bounds are recomputed.
                if (Math.Abs(a[k] - b[k]) > 0.05f) return false;
            }
            return true;
        }

        // дозапись — только для документов не крупнее 160 МБ в памяти
        const int AppendCap = 160 << 20;

        // сдвиг/поворот объекта: матрица задаётся в экранных координатах
        public void TransformObj(int i, int idx, double[] disp) { TransformObjs(i, new[] { idx }, disp); }
        /// <summary>
        /// disp is a six-number matrix in display space. Conjugate turns it into page space for
        /// Surgery; the fallback computes it again inside WithPage.
        /// </summary>
        public void TransformObjs(int i, IList<int> idx, double[] disp)
        {
            // сперва хирургом, иначе — через перезапись листа
            double[] M = Map(i).Conjugate(disp);
            if (Surgery(i, idx, M)) return;
            Guarded(i, () => WithPage(i, (p, m) =>
            {
                double[] x = m.Conjugate(disp);
                var os = new List<IntPtr>();
                // Handles are resolved by index before any transform is applied.
                foreach (int k in idx) os.Add(ObjAt(p, k));
                foreach (IntPtr o in os) Pf.FPDFPageObj_Transform(o, x[0], x[1], x[2], x[3], x[4], x[5]);
                return 0;
            }), idx);
        }
        public void DeleteObj(int i, int idx)
        {
            if (Surgery(i, new[] { idx }, null)) return;
            Guarded(i, () => WithPage(i, (p, m) =>
            {
                IntPtr o = ObjAt(p, idx);
                if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не удалился"));
                Pf.FPDFPageObj_Destroy(o);
                return 0;
            }), new[] { idx });
        }
        // место в порядке рисования: to — новая позиция. Возвращает
        // итоговый индекс объекта
        public int ReorderObj(int i, int idx, int to)
        {
            // res stays idx unless the lambda runs and ReorderRaw sets it.
            int res = idx;
            Guarded(i, () => res = ReorderRaw(i, idx, to), new[] { idx });
            return res;
        }

        // снятие и вставка — одним проходом по листу
        private int ReorderRaw(int i, int idx, int to)
        {
            return WithPage(i, (p, m) =>
            {
                IntPtr o = ObjAt(p, idx);
                int n = Pf.FPDFPage_CountObjects(p);
                // The target is clamped to [0, n-1]. For example, with 10 objects a target of 15
                // becomes 9.
                to = Math.Max(0, Math.Min(n - 1, to));
                if (to == idx) return idx;
                if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не переместился"));
                if (Pf.FPDFPage_InsertObjectAtIndex(p, o, (UIntPtr)(uint)to) == 0)
                {
                    // If the indexed insert fails, the object is appended at the end, so the index
                    // returned is n-1.
                    Pf.FPDFPage_InsertObject(p, o);     // встал обратно — объект не потерян
                    return n - 1;
                }
                return to;
            });
        }

        // буквы строки, которых нет среди текста листа тем же шрифтом
        public string MissingChars(int i, int idx, string text)
        {
            lock (Pdfium.Sync)
            {
                // p is closed in finally, and tp only if it was loaded.
                IntPtr p = PageH(i), tp = IntPtr.Zero;
                try
                {
                    tp = Pf.FPDFText_LoadPage(p);
                    // Fonts are matched by handle identity, so only text objects that share the
                    // exact font handle of object idx add to the available characters.
                    IntPtr font = Pf.FPDFTextObj_GetFont(ObjAt(p, idx));
                    var have = new HashSet<char>();
                    int n = Pf.FPDFPage_CountObjects(p);
                    for (int k = 0; k < n; k++)
                    {
                        IntPtr o = Pf.FPDFPage_GetObject(p, k);
                        if (Pf.FPDFPageObj_GetType(o) != Pf.PAGEOBJ_TEXT || Pf.FPDFTextObj_GetFont(o) != font) continue;
                        string t = ObjText(o, tp);
                        for (int j = 0; j < t.Length; j++) have.Add(t[j]);
                    }
                    var miss = new System.Text.StringBuilder();
                    // The result keeps the first appearance of each missing non-whitespace
                    // character. For example, with have = {A, b} the text "Abc A" gives "c".
                    foreach (char c in text) if (!char.IsWhiteSpace(c) && !have.Contains(c)
                        && miss.ToString().IndexOf(c) < 0) miss.Append(c);
                    return miss.ToString();
                }
                finally
                {
                    if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                    Pdfium.FPDF_ClosePage(p);
                }
            }
        }

        // замена текста объекта тем же шрифтом: размер, цвет и матрица прежние
        public int SetObjText(int i, int idx, string text)
        {
            string used;
            // The return value is the new object's index from ReplaceText.
            return ReplaceText(i, new[] { idx }, text, false, null, false, false, out used);
        }

        // замена системным шрифтом; возвращает использованный шрифт
        public string SetObjTextSystemFont(int i, int idx, string text, string family, bool bold, bool italic)
        {
            string used;
            ReplaceText(i, new[] { idx }, text, true, family, bold, italic, out used);
            return used;
        }

        // заменить группу объектов одной надписью на их месте: шрифт, размер,
        // матрица и цвет берутся с первого объекта
        public int ReplaceText(int i, IList<int> idx, string text, bool sys, string family, bool bold, bool italic, out string used)
        {
            string u2 = null;
            // без системного шрифта — сперва хирургом
            if (!sys && SurgeryText(i, idx, text)) { used = null; return LastTextIdx; }
            // The replacement is appended at the end of the page, so its index is count-1. This
            // insert runs in its own WithPage call, separate from the deletion below.
            int ins = WithPage(i, (p, m) =>
            {
                IntPtr first = ObjAt(p, idx[0]);
                Pf.Mx mx;
                Pf.FPDFPageObj_GetMatrix(first, out mx);
                float fs;
                Pf.FPDFTextObj_GetFontSize(first, out fs);
                uint r, g, b, a;
                // When no fill colour can be read, opaque black is used.
                if (Pf.FPDFPageObj_GetFillColor(first, out r, out g, out b, out a) == 0)
                { r = g = b = 0; a = 255; }
                // почти чёрный — в чистый чёрный
                if (r <= 40 && g <= 40 && b <= 40) r = g = b = 0;
                IntPtr font = sys ? SysFont(family, bold, italic, out u2) : Pf.FPDFTextObj_GetFont(first);
                IntPtr no = Pf.FPDFPageObj_CreateTextObj(doc, font, fs);
                if (no == IntPtr.Zero) throw new Exception(Lng.T("не удалось создать текст"));
                if (Pf.FPDFText_SetText(no, text) == 0) { Pf.FPDFPageObj_Destroy(no); throw new Exception(Lng.T("текст не заменился")); }
                Pf.FPDFPageObj_SetFillColor(no, r, g, b, a);
                Pf.FPDFPageObj_SetMatrix(no, ref mx);      // после SetText — он ставил матрицу сам
                Pf.FPDFPage_InsertObject(p, no);
                return Pf.FPDFPage_CountObjects(p) - 1;
            });
            used = u2;
            var del = new List<int>(idx);
            // The originals are removed in a second step, either by Surgery or by a guarded page
            // rewrite.
            if (!Surgery(i, del, null)) Guarded(i, () => WithPage(i, (p, m) =>
            {
                var os = new List<IntPtr>();
                // All handles are resolved before any removal. Otherwise deleting index 3 would
                // move the old index 5 to 4.
                foreach (int k in del) os.Add(ObjAt(p, k));
                foreach (IntPtr o in os)
                {
                    if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не удалился"));
                    Pf.FPDFPageObj_Destroy(o);
                }
                return 0;
            }), del);
            // The new object was appended after every deleted one, so each deletion lowers its
            // index by one. For example, 20 objects gives index 20; deleting 2 gives 18.
            return ins - del.Count;
        }

        // новый текст на страницу своим шрифтом: каждая строка — свой объект
        public string AddText(int i, PointF dispTopLeft, string text, float size, Color c, string family, bool bold, bool italic)
        {
            string used = null;
            WithPage(i, (p, m) =>
            {
                IntPtr font = SysFont(family, bold, italic, out used);
                // CRLF is normalised first. Empty lines are skipped, but k still advances, so
                // blank lines keep their vertical space.
                string[] lines = text.Replace("\r\n", "\n").Split('\n');
                for (int k = 0; k < lines.Length; k++)
                {
                    if (lines[k].Length == 0) continue;
                    IntPtr no = Pf.FPDFPageObj_CreateTextObj(doc, font, size);
                    if (no == IntPtr.Zero) throw new Exception(Lng.T("не удалось создать текст"));
                    Pf.FPDFText_SetText(no, lines[k]);
                    Pf.FPDFPageObj_SetFillColor(no, c.R, c.G, c.B, 255);
                    // верхний левый угол строки — в координаты листа, линия ставится по baseline
                    PD of = m.ToUser(dispTopLeft.X, dispTopLeft.Y + size * 0.8 + k * size * 1.25);
                    // The text is oriented with the axis vectors taken from m, the second one
                    // negated, and placed at the converted baseline point.
                    Pf.FPDFPageObj_Transform(no, m.Ux, m.Uy, -m.Vx, -m.Vy, of.X, of.Y);
                    Pf.FPDFPage_InsertObject(p, no);
                }
                return 0;
            });
            return used;
        }

        private IntPtr SysFont(string family, bool bold, bool italic, out string used)
        {
            string file = FontFile(family, bold, italic, out used);
            IntPtr f;
            // один и тот же файл — одна загрузка на документ
            if (fonts.TryGetValue(file, out f)) return f;
            byte[] b = File.ReadAllBytes(file);
            // Type 2 loads the font as TrueType, and the final 1 makes it a CID font.
            f = Pf.FPDFText_LoadFont(doc, b, (uint)b.Length, 2, 1);
            if (f == IntPtr.Zero) throw new Exception(Lng.T("шрифт «") + System.IO.Path.GetFileName(file) + Lng.T("» не подключился"));
            fonts[file] = f;
            return f;
        }

        // --- изображения ---
        static bool IsJpeg(IntPtr o)
        {
            // An image counts as JPEG only when it has exactly one filter and that filter is
            // DCTDecode.
            if (Pf.FPDFImageObj_GetImageFilterCount(o) != 1) return false;
            byte[] buf = new byte[64];
            uint n = Pf.FPDFImageObj_GetImageFilter(o, 0, buf, 64);
            // The returned length includes the terminating NUL, which TrimEnd removes.
            return n > 0 && System.Text.Encoding.ASCII.GetString(buf, 0, (int)Math.Min(n, 64)).TrimEnd('\0') == "DCTDecode";
        }

        static string Filter(IntPtr o)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The result is every filter name followed by a space, or an empty string for an
            // unfiltered image.
            int cnt = Pf.FPDFImageObj_GetImageFilterCount(o);
            for (int k = 0; k < cnt; k++)
            {
                byte[] buf = new byte[64];
                uint n = Pf.FPDFImageObj_GetImageFilter(o, k, buf, 64);
                if (n > 0) sb.Append(System.Text.Encoding.ASCII.GetString(buf, 0, (int)Math.Min(n, 64)).TrimEnd('\0')).Append(' ');
            }
            return sb.ToString();
        }

        static byte[] RawData(IntPtr o)
        {
            // The first call, with a null buffer, returns the size; the second call fills the
            // buffer.
            uint n = Pf.FPDFImageObj_GetImageDataRaw(o, null, 0);
            byte[] b = new byte[n];
            if (n > 0) Pf.FPDFImageObj_GetImageDataRaw(o, b, n);
            return b;
        }

        // растр построчно из битмапа PDFium (формат 1/2/4)
        internal static Bitmap FromFpdf(IntPtr fb, bool alpha)
        {
            int w = Pf.FPDFBitmap_GetWidth(fb), h = Pf.FPDFBitmap_GetHeight(fb), st = Pf.FPDFBitmap_GetStride(fb);
            // PDFium formats: 1 gray, 2 BGR (3 bytes), 3 BGRx and 4 BGRA (4 bytes each).
            int fmt = Pf.FPDFBitmap_GetFormat(fb);
            IntPtr pb = Pf.FPDFBitmap_GetBuffer(fb);
            byte[] row = new byte[st];
            // Alpha is kept only when the caller asks for it and the source is BGRA.
            bool withAlpha = alpha && fmt == 4;
            Bitmap bmp = new Bitmap(w, h, withAlpha ? System.Drawing.Imaging.PixelFormat.Format32bppArgb
                : System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                byte[] line = new byte[bd.Stride];
                for (int y = 0; y < h; y++)
                {
                    // Rows are read st bytes at a time, because the PDFium stride can be wider
                    // than w × bytes per pixel.
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(pb.ToInt64() + (long)y * st), row, 0, st);
                    for (int x = 0; x < w; x++)
                    {
                        byte B, G, R, A = 255;
                        switch (fmt)
                        {
                            case 1: B = G = R = row[x]; break;
                            case 2: B = row[x * 3]; G = row[x * 3 + 1]; R = row[x * 3 + 2]; break;
                            default: B = row[x * 4]; G = row[x * 4 + 1]; R = row[x * 4 + 2]; A = fmt == 4 ? row[x * 4 + 3] : (byte)255; break;
                        }
                        if (withAlpha)
                        {
                            line[x * 4] = B; line[x * 4 + 1] = G; line[x * 4 + 2] = R; line[x * 4 + 3] = A;
                        }
                        else
                        {
                            // Without alpha output, translucent pixels are blended over white. For
                            // example, B=0 and A=128 give 0 + 127 = 127.
                            if (fmt == 4 && A < 255) { B = (byte)(B * A / 255 + (255 - A)); G = (byte)(G * A / 255 + (255 - A)); R = (byte)(R * A / 255 + (255 - A)); }
                            line[x * 3] = B; line[x * 3 + 1] = G; line[x * 3 + 2] = R;
                        }
                    }
                    System.Runtime.InteropServices.Marshal.Copy(line, 0, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), bd.Stride);
                }
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        // пиксели картинки, какими её показывает PDFium: прозрачную (не крупнее
        // 60 Мпикс) — рендером объекта в единичной матрице, иначе — битмап картинки
        internal static Bitmap ImagePixels(IntPtr d, IntPtr p, IntPtr o, out bool transparent)
        {
            // The rendered path runs only for images with transparency that are under 60,000,000
            // pixels.
            transparent = Pf.FPDFPageObj_HasTransparency(o) != 0;
            uint pw, ph;
            Pf.FPDFImageObj_GetImagePixelSize(o, out pw, out ph);
            if (transparent && pw > 0 && ph > 0 && (long)pw * ph < 60000000L)
            {
                Pf.Mx saved;
                Pf.FPDFPageObj_GetMatrix(o, out saved);
                Pf.Mx unit = new Pf.Mx();
                // A matrix that only scales by the pixel size makes the rendered bitmap come out
                // at the image's native resolution.
                unit.A = pw; unit.D = ph;
                Pf.FPDFPageObj_SetMatrix(o, ref unit);
                IntPtr fb = IntPtr.Zero;
                try { fb = Pf.FPDFImageObj_GetRenderedBitmap(d, p, o); }
                finally { Pf.FPDFPageObj_SetMatrix(o, ref saved); }
                if (fb != IntPtr.Zero)
                {
                    try { return FromFpdf(fb, true); }
                    finally { Pf.FPDFBitmap_Destroy(fb); }
                }
            }
            // This path is used for opaque images, oversized images or a failed render. The caller
            // owns the returned bitmap.
            IntPtr pb = Pf.FPDFImageObj_GetBitmap(o);
            if (pb == IntPtr.Zero) throw new Exception(Lng.T("картинка не читается"));
            try { return FromFpdf(pb, false); }
            finally { Pf.FPDFBitmap_Destroy(pb); }
        }

        // картинка так, как она видна на экране: по матрице объекта; прямая
        // возвращается как есть
        internal static Bitmap AsShown(Bitmap src, PageMap m, Pf.Mx mx, out bool upright)
        {
            // a and b are the image's unit-square x and y edges mapped into display space.
            var a = m.ToDispVec(mx.A, mx.B);
            var b = m.ToDispVec(mx.C, mx.D);
            double la = Math.Sqrt(a.X * a.X + a.Y * a.Y), lb = Math.Sqrt(b.X * b.X + b.Y * b.Y);
            // The image is upright when a points right, b points up (negative display y), and each
            // vector's off-axis part is under 0.1% of its length.
            upright = a.X > 0 && Math.Abs(a.Y) < la * 0.001 && b.Y < 0 && Math.Abs(b.X) < lb * 0.001;
            // In that case, or for a degenerate matrix, src is returned unchanged. Otherwise src
            // is disposed, so the caller must use only the return value.
            if (upright || la < 1e-6 || lb < 1e-6) return src;
            int W = src.Width, H = src.Height;
            // масштаб — чтобы картинка не сжималась ни по одной оси
            double kk = Math.Max(W / la, H / lb);
            double[] px = { 0, a.X, b.X, a.X + b.X };
            double[] py = { 0, a.Y, b.Y, a.Y + b.Y };
            // This is the bounding box of the parallelogram spanned by a and b; its size times kk
            // gives the output size.
            double minX = Math.Min(Math.Min(px[0], px[1]), Math.Min(px[2], px[3]));
            double maxX = Math.Max(Math.Max(px[0], px[1]), Math.Max(px[2], px[3]));
            double minY = Math.Min(Math.Min(py[0], py[1]), Math.Min(py[2], py[3]));
            double maxY = Math.Max(Math.Max(py[0], py[1]), Math.Max(py[2], py[3]));
            int x0 = Math.Max(1, (int)Math.Round((maxX - minX) * kk));
            int y0 = Math.Max(1, (int)Math.Round((maxY - minY) * kk));
            var outBmp = new Bitmap(x0, y0, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(outBmp))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Source x runs along a. Source y runs against b because bitmap rows go downward.
                // The offset places source row 0 at the far end of b.
                float mb = (float)(a.X / W * kk), md = (float)(a.Y / W * kk);
                float mc = (float)(-b.X / H * kk), mdd = (float)(-b.Y / H * kk);
                float ox = (float)((b.X - minX) * kk), oy = (float)((b.Y - minY) * kk);
                g.Transform = new Matrix(mb, md, mc, mdd, ox, oy);
                g.DrawImage(src, new Rectangle(0, 0, W, H));
            }
            src.Dispose();
            return outBmp;
        }

        // JPEG встраивается как есть, без перекодирования
        static void LoadJpeg(IntPtr p, IntPtr o, byte[] data)
        {
            Pdfium.GetBlockFn cb = delegate (IntPtr param, uint pos, IntPtr buf, uint size)
            {
                // Any request past the end of the data returns 0, which PDFium treats as a read
                // failure.
                if (pos + size > data.Length) return 0;
                System.Runtime.InteropServices.Marshal.Copy(data, (int)pos, buf, (int)size);
                return 1;
            };
            Pdfium.FileAccess fa = new Pdfium.FileAccess();
            fa.FileLen = (uint)data.Length;
            fa.GetBlock = cb;
            fa.Param = IntPtr.Zero;
            // Without a page handle, no page list and a count of 0 are passed.
            IntPtr[] pages = p == IntPtr.Zero ? null : new[] { p };
            if (Pf.FPDFImageObj_LoadJpegFileInline(pages, p != IntPtr.Zero ? 1 : 0, o, ref fa) == 0)
                throw new Exception(Lng.T("картинка не встроилась"));
            // GC.KeepAlive keeps the delegate reachable until the native load that calls it has
            // returned.
            GC.KeepAlive(cb);
        }

        // замена картинки растром — через битмап движка
        static void SetBitmap(IntPtr p, IntPtr o, Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            // с прозрачностью — в альфа-битмап, иначе фон белый
            bool alpha = Image.IsAlphaPixelFormat(bmp.PixelFormat) && HasAlpha(bmp);
            IntPtr fb = Pf.FPDFBitmap_Create(w, h, alpha ? 1 : 0);
            if (fb == IntPtr.Zero) throw new Exception(Lng.T("не хватило памяти под картинку"));
            try
            {
                using (Bitmap res = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(res))
                    {
                        // Drawing onto a cleared 32bpp canvas gives one known layout for any
                        // source format, with transparency flattened onto white when alpha is off.
                        g.Clear(alpha ? Color.Transparent : Color.White);
                        g.DrawImage(bmp, new Rectangle(0, 0, w, h));
                    }
                    System.Drawing.Imaging.BitmapData bd = res.LockBits(new Rectangle(0, 0, w, h),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        IntPtr pb = Pf.FPDFBitmap_GetBuffer(fb);
                        int st = Pf.FPDFBitmap_GetStride(fb);
                        byte[] row = new byte[w * 4];
                        for (int y = 0; y < h; y++)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, w * 4);
                            // Without alpha, every pixel's alpha byte is forced to 255.
                            if (!alpha) for (int x = 0; x < w; x++) row[x * 4 + 3] = 255;
                            System.Runtime.InteropServices.Marshal.Copy(row, 0, new IntPtr(pb.ToInt64() + (long)y * st), w * 4);
                        }
                    }
                    finally { res.UnlockBits(bd); }
                }
                if (Pf.FPDFImageObj_SetBitmap(new[] { p }, 1, o, fb) == 0)
                    throw new Exception(Lng.T("картинка не встроилась"));
            }
            finally { Pf.FPDFBitmap_Destroy(fb); }
        }

        // есть ли прозрачность: выборка строк, альфа ниже 250
        static bool HasAlpha(Bitmap bmp)
        {
            System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[bmp.Width * 4];
                // About 400 rows are sampled. For example, a height of 2000 samples every 5th row;
                // a height under 800 samples every row.
                for (int y = 0; y < bmp.Height; y += Math.Max(1, bmp.Height / 400))
                {
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, row.Length);
                    // Any sampled alpha below 250 counts as transparency.
                    for (int k = 3; k < row.Length; k += 4) if (row[k] < 250) return true;
                }
                return false;
            }
            finally { bmp.UnlockBits(bd); }
        }

        // --- рендер ---
        public Bitmap RenderRegion(int i, RectangleF r, int dpi)
        {
            // PDF units are 1/72 inch. For example, at 144 dpi a 100×50 region becomes 200×100
            // pixels.
            float sc = dpi / 72f;
            int W = Math.Max(1, (int)(r.Width * sc)), H = Math.Max(1, (int)(r.Height * sc));
            int pw = (int)(Pages[i].Width * sc), ph = (int)(Pages[i].Height * sc);
            Bitmap bmp = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new Rectangle(0, 0, W, H),
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
            lock (Pdfium.Sync)
            {
            // The PDFium bitmap is created on top of the locked GDI+ pixel buffer in BGRA format,
            // so rendering writes straight into bmp.
            IntPtr fb = Pf.FPDFBitmap_CreateEx(W, H, 4, bd.Scan0, bd.Stride);
            Pf.FPDFBitmap_FillRect(fb, 0, 0, W, H, 0xFFFFFFFF);
            IntPtr p = PageH(i);
            try
            {
                // аннотации + LCD-текст
                Pf.FPDF_RenderPageBitmap(fb, p, -(int)(r.X * sc), -(int)(r.Y * sc), pw, ph, 0, 3);
            }
            finally { Pdfium.FPDF_ClosePage(p); Pf.FPDFBitmap_Destroy(fb); }
            }
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }
    }
}
