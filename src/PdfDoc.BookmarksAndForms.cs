using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// A PDF file plus its rendered state. Thread-safety: the PDFium library is not
    /// re-entrant, so the app locks the shared lock for every call that
    /// renders, rewrites or reopens the document.
    /// </summary>
    internal partial class PdfDoc : IDisposable
    {
        /// <summary>
        /// Set the page's crop box from a display rectangle, clipped to the page. A rectangle
        /// narrower or lower than 4 units is refused.
        /// </summary>
        public void SetCrop(int i, RectangleF disp)
        {
            SizeF s = Pages[i];
            float l = Math.Max(0, disp.Left), t = Math.Max(0, disp.Top);
            float r = Math.Min(s.Width, disp.Right), b = Math.Min(s.Height, disp.Bottom);
            if (r - l < 4 || b - t < 4) throw new Exception(Lng.T("рамка слишком маленькая"));
            lock (Pdfium.Sync)
            {
                double[] u = Map(i).UserBox(RectangleF.FromLTRB(l, t, r, b));
                nint p = PageH(i);
                try { PfCropBox.FPDFPage_SetCropBox(p, (float)u[0], (float)u[1], (float)u[2], (float)u[3]); }
                finally { Pdfium.FPDF_ClosePage(p); }
                ResetCaches(); RefreshSizes(); Touch();
            }
        }

        // ----------------------------------------------------------------- bookmarks

        /// <summary>
        /// The file's outline as a tree with 0-based page numbers.
        /// Bookmarks with no resolvable destination are kept with Page = -1.
        /// </summary>
        public List<BmNode> Bookmarks()
        {
            lock (Pdfium.Sync)
            {
                List<BmNode> root = new List<BmNode>();
                ReadBm(IntPtr.Zero, root, 0);
                return root;
            }
        }

        void ReadBm(nint parent, List<BmNode> into, int depth)
        {
            // Nesting deeper than 32 levels is cut off here, so a self-referencing outline cannot
            // recurse without end. The guard below does the same for a sibling chain, stopping
            // after 5000 entries.
            if (depth > 32) return;            // a malformed file can loop; real tables are shallow
            int guard = 0;
            nint b = PfBookmarks.FPDFBookmark_GetFirstChild(doc, parent);
            while (b != IntPtr.Zero && guard++ < 5000)
            {
                BmNode nd = new BmNode();
                // The first call passes a null buffer to learn the byte length. The title is
                // UTF-16, so a length of 2 or less holds only the terminator and leaves Title
                // unset.
                uint n = PfBookmarks.FPDFBookmark_GetTitle(b, null, 0);
                if (n > 2) { byte[] u = new byte[n]; PfBookmarks.FPDFBookmark_GetTitle(b, u, n); nd.Title = PfInfo.Utf16(u, n); }
                nint dest = PfBookmarks.FPDFBookmark_GetDest(doc, b);
                // Some bookmarks carry their target in a GoTo action rather than a direct
                // destination, so the action is tried when there is no destination.
                if (dest == IntPtr.Zero)
                {
                    nint a = PfBookmarks.FPDFBookmark_GetAction(b);
                    if (a != IntPtr.Zero) dest = PfBookmarks.FPDFAction_GetDest(doc, a);
                }
                nd.Page = dest != IntPtr.Zero ? PfBookmarks.FPDFDest_GetDestPageIndex(doc, dest) : -1;
                // A negative count from PDFium marks a closed entry. A count of zero, as on a
                // leaf, is read as open.
                nd.Open = PfBookmarks.FPDFBookmark_GetCount(b) >= 0;
                // Children are read before the node is added, so each node arrives with its whole
                // subtree already attached.
                ReadBm(b, nd.Kids, depth + 1);
                into.Add(nd);
                b = PfBookmarks.FPDFBookmark_GetNextSibling(doc, b);
            }
        }

        /// <summary>
        /// Replace the whole outline with the given tree (0-based pages here). The document is
        /// edited through MiniPdf — a handful of objects around the catalog and the new outline
        /// tree, every other object copied byte-for-byte — and then reloaded.
        /// </summary>
        public void SetBookmarks(List<BmNode> nodes)
        {
            // The outline is rewritten at the byte level through MiniPdf, which cannot decrypt, so
            // an encrypted file is refused before any work begins.
            if (Encrypted) throw new Exception(Lng.T("файл защищён паролем — сначала «Снять защиту PDF»"));
            lock (Pdfium.Sync)
            {
                // ToBytes and Load both run under the same lock, so nothing can render the old
                // handle while the document is replaced by the rewritten bytes.
                byte[] b = OutlineBytes(ToBytes(), nodes);
                Load(b); Touch();
            }
        }

        /// <summary>
        /// The edit itself, separated from document state so it can be checked on its own: a
        /// MiniPdf holding the outline rewritten and appended. null or an empty list means
        /// "no outline at all" — Outlines is dropped.
        /// </summary>
        public static byte[] OutlineBytes(byte[] file, List<BmNode> nodes)
        {
            MiniPdf mp = new MiniPdf(file);
            // Size is the next free object number. New objects take numbers from here upward, and
            // the final value is passed on so the appended cross-reference table covers them all.
            int size = mp.Size;
            SortedDictionary<int, string> over = new SortedDictionary<int, string>();
            PdfRef rootRef = mp.Trailer["Root"] as PdfRef;
            if (rootRef == null) throw new Exception(Lng.T("в файле нет каталога"));
            // The catalog is cloned before it is edited, so the parsed original in mp is left as
            // it was. Only the serialized copy in over replaces it.
            PdfDict root = MiniPdf.Clone((PdfDict)mp.Get(rootRef.Num));
            int pages = 0;
            // A missing or unreadable /Pages /Count leaves pages at 0. Every destination then
            // clamps to page 0, and PageRef may throw, which Emit swallows.
            try { PdfDict ps = mp.Resolve(root["Pages"]) as PdfDict; PdfRaw c = ps != null ? ps["Count"] as PdfRaw : null; if (c != null) int.TryParse(c.T, out pages); } catch { }
            Dictionary<int, PdfRef> pageRefs = new Dictionary<int, PdfRef>();
            // Page lookups are memoized, so each page reference is resolved once however many
            // bookmarks point at it.
            Func<int, PdfRef> pref = i => { PdfRef r; if (!pageRefs.TryGetValue(i, out r)) { r = mp.PageRef(i); pageRefs[i] = r; } return r; };
            // Setting Outlines to null drops the key when the catalog is serialized. This is how
            // an empty tree removes the outline entirely.
            if (nodes == null || nodes.Count == 0) { root["Outlines"] = null; } else
            {
                // The /Outlines dictionary takes its number before Emit runs, because every
                // top-level entry needs it as /Parent.
                int outRef = size++;
                int total;
                int[] fl = Emit(nodes, outRef, over, ref size, pref, pages, out total);
                // Total counts the visible descendants, meaning top-level entries plus the
                // children of open entries. For example, 3 top entries, one open with 2 kids,
                // gives a total of 5.
                over[outRef] = "<< /Type /Outlines /First " + fl[0] + " 0 R /Last " + fl[1] + " 0 R /Count " + total + " >>";
                root["Outlines"] = new PdfRef(outRef, 0);
                // An existing PageMode is left alone. UseOutlines is added only when none is set,
                // so viewers open the bookmarks panel.
                if (root["PageMode"] == null) root["PageMode"] = new PdfName("UseOutlines");
            }
            over[rootRef.Num] = MiniPdf.Ser(root);
            // The changed objects are added as an incremental update, and the empty byte
            // dictionary means no streams are added.
            return ContentStream.Append(mp, over, new Dictionary<int, byte[]>(), size);
        }

        /// <summary>Entries for one level of the outline. Returns { first, last } object numbers.</summary>
        static int[] Emit(List<BmNode> nodes, int parent, SortedDictionary<int, string> objects,
            ref int next, Func<int, PdfRef> pref, int pages, out int total)
        {
            int[] refs = new int[nodes.Count];
            // All numbers at this level are reserved before any entry is written, so each entry
            // can name its /Next sibling before that sibling exists. Children are numbered after
            // their whole level.
            for (int i = 0; i < nodes.Count; i++) refs[i] = next++;
            total = nodes.Count;
            for (int i = 0; i < nodes.Count; i++)
            {
                BmNode nd = nodes[i];
                StringBuilder sb = new StringBuilder();
                sb.Append("<< /Title ").Append(PdfText(nd.Title)).Append(" /Parent ").Append(parent).Append(" 0 R");
                if (i > 0) sb.Append(" /Prev ").Append(refs[i - 1]).Append(" 0 R");
                if (i + 1 < nodes.Count) sb.Append(" /Next ").Append(refs[i + 1]).Append(" 0 R");
                // The page is clamped to 0..pages-1, so a bookmark with Page -1, an unresolved
                // target, points at the first page.
                int pg = Math.Max(0, Math.Min(Math.Max(0, pages - 1), nd.Page));
                // When the page reference cannot be resolved, the entry is written without a /Dest
                // rather than failing the whole outline.
                try { sb.Append(" /Dest [" + pref(pg) + " /Fit]"); } catch { }
                if (nd.Kids.Count > 0)
                {
                    int inner;
                    int[] fl = Emit(nd.Kids, refs[i], objects, ref next, pref, pages, out inner);
                    // A negative /Count marks a closed entry. Only open entries add their visible
                    // descendants to the parent's total.
                    sb.Append(" /First ").Append(fl[0]).Append(" 0 R /Last ").Append(fl[1]).Append(" 0 R /Count ").Append(nd.Open ? inner : -inner);
                    if (nd.Open) total += inner;
                }
                sb.Append(" >>");
                objects[refs[i]] = sb.ToString();
            }
            // Refs is never empty here, because callers pass only non-empty lists.
            return new int[] { refs[0], refs[refs.Length - 1] };
        }

        // --------------------------------------------------- run-through task

        /// <summary>
        /// Words that just don't look like plain text, on one page — typically the recognized
        /// text of a scan. Two mechanical signs, and one dictionary signal:
        ///   - Latin and Cyrillic letters inside one word (лoto, ОАОpазование)
        ///   - a letter somewhere a digit belongs, or the other way round (12О)
        ///   - a Cyrillic word that isn't in the Russian dictionary
        /// Only words painted in render mode 3 (the invisible text under a scan) are checked.
        /// Cached per page until the file changes.
        /// </summary>
        public List<Suspect> Suspects(int i)
        {
            // Gen changes whenever the file changes, and then the whole per-page cache is dropped.
            if (suspectsGen != Gen) { suspects.Clear(); suspectsGen = Gen; }
            List<Suspect> hit;
            if (suspects.TryGetValue(i, out hit)) return hit;
            hit = new List<Suspect>();
            HashSet<string> dict = RuDict.Words;
            List<KeyValuePair<string, RectangleF>> words = new List<KeyValuePair<string, RectangleF>>();
            lock (Pdfium.Sync)
            {
                PageMap map = Map(i);
                nint p = PageH(i);
                nint tp = IntPtr.Zero;
                try
                {
                    tp = Pf.FPDFText_LoadPage(p);
                    int count = Pf.FPDFText_CountChars(tp);
                    Dictionary<nint, bool> hiddenOf = new Dictionary<nint, bool>();   // cached per text object
                    StringBuilder sb = new StringBuilder();
                    RectangleF box = RectangleF.Empty;
                    bool hidden = false;
                    Action flush = () =>
                    {
                        if (sb.Length > 0 && hidden) words.Add(new KeyValuePair<string, RectangleF>(sb.ToString(), box));
                        sb.Clear(); box = RectangleF.Empty;
                    };
                    for (int k = 0; k < count; k++)
                    {
                        uint c = Pf.FPDFText_GetUnicode(tp, k);
                        // Code points above the BMP become '?', so a word containing one still
                        // stays in one piece.
                        char ch = c <= 0xffff ? (char)c : '?';
                        // Whitespace and zero characters end a word. PDFium reports generated
                        // spaces and line breaks this way.
                        if (Char.IsWhiteSpace(ch) || c == 0) { flush(); continue; }
                        nint o = PfObjects.FPDFText_GetTextObject(tp, k);
                        bool h;
                        if (o == IntPtr.Zero) h = false;
                        else if (!hiddenOf.TryGetValue(o, out h))
                        {
                            // render mode 3 is text that was never drawn at all
                            h = PfTextRender.FPDFTextObj_GetTextRenderMode(o) == 3;
                            hiddenOf[o] = h;
                        }
                        // A word is split wherever its visibility changes, so hidden and drawn
                        // letters never merge into one word. Only hidden words are kept, in flush.
                        if (sb.Length == 0) hidden = h;
                        else if (h != hidden) { flush(); hidden = h; }
                        Pf.RectF r;
                        if (Pf.FPDFText_GetLooseCharBox(tp, k, out r) != 0)
                        {
                            RectangleF d = map.DispRect(r.Left, r.Bottom, r.Right, r.Top);
                            // The box grows to cover every character that has a box. Characters
                            // without a box add text but no area.
                            box = box.IsEmpty ? d : RectangleF.Union(box, d);
                        }
                        sb.Append(ch);
                    }
                    flush();
                }
                finally
                {
                    if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp);
                    Pdfium.FPDF_ClosePage(p);
                }
            }
            foreach (KeyValuePair<string, RectangleF> w in words)
            {
                // leading quotes and brackets must not steal the box from the word they open
                string t = w.Key.Trim('.', ',', ';', ':', '!', '?', '«', '»', '"', '(', ')', '[', ']', '—', '–', '-', '/', '\'', '*');
                if (t.Length < 2) continue;
                bool lat = false, cyr = false, dig = false;
                foreach (char ch in t)
                {
                    // The range А..я covers the basic Russian alphabet, while ё and Ё lie outside
                    // it and are listed on their own. The Latin range A..z includes punctuation
                    // between Z and a, and IsLetter filters that out.
                    if (ch >= 'А' && ch <= 'я' || ch == 'ё' || ch == 'Ё') cyr = true;
                    else if (ch >= 'A' && ch <= 'z' && char.IsLetter(ch)) lat = true;
                    else if (char.IsDigit(ch)) dig = true;
                }
                string why = null;
                // The checks run in priority order, so a word gets only the first reason that
                // applies.
                if (cyr && lat) why = Lng.T("латиница и кириллица в одном слове");
                else if (dig && (cyr || lat) && DigitLike.IsMatch(t)) why = Lng.T("буква вместо цифры или наоборот");
                else if (cyr && !dig && dict != null && t.Length >= 3)
                {
                    // Dictionary lookup uses the normalized form. Words that contain digits, or
                    // fewer than 3 letters, never reach here.
                    string key = RuDict.Norm(t);
                    bool all = true; foreach (char ch in key) if (!char.IsLetter(ch) && ch != '-') { all = false; break; }
                    // hyphenated compounds pass when every part is itself a dictionary word;
                    // words that begin and end in capitals (abbreviations) are not checked
                    if (all && !dict.Contains(key) && !(key.Contains("-") && AllIn(dict, key.Split('-'))) && !(t.Length > 1 && char.IsUpper(t[0]) && char.IsUpper(t[t.Length - 1]))) why = Lng.T("нет в словаре");
                }
                if (why != null) hit.Add(new Suspect { Page = i, Box = w.Value, Word = t, Why = why });
            }
            suspects[i] = hit;
            return hit;
        }

        /// <summary>True when every non-empty part is in the dictionary.</summary>
        static bool AllIn(HashSet<string> d, string[] parts)
        {
            // Empty parts, as from a doubled or trailing hyphen, are ignored rather than counted
            // as misses.
            foreach (string p in parts) if (p.Length > 0 && !d.Contains(p)) return false;
            return true;
        }

        // ------------------------------------------------------ text with fallback fonts

        /// <summary>A font face loaded into the document, once per face file.</summary>
        nint FaceFont(FontFace f)
        {
            nint h;
            // Faces are cached by file path, so the same font is embedded only once. The handles
            // are closed in Dispose.
            if (faceFonts.TryGetValue(f.Path, out h)) return h;
            byte[] data = FontPick.Load(f);
            h = Pf.FPDFText_LoadFont(doc, data, (uint)data.Length, 2, 1);   // TrueType, as a CID font
            if (h == IntPtr.Zero) throw new Exception(Lng.T("шрифт «") + f.Shown + Lng.T("» не подключился"));
            faceFonts[f.Path] = h;
            return h;
        }

        /// <summary>
        /// Replace the given text objects with new text in the first object's font, size, colour
        /// and matrix. Characters listed in <paramref name="miss"/> are written in runs of a
        /// fallback face from the chain; whitespace stays with the run it is in. Returns the
        /// index of the first new object after the old ones are removed.
        /// </summary>
        public int ReplaceTextMixed(int i, IList<int> idx, string text, string miss, List<FontFace> chain)
        {
            int first = WithPage<int>(i, (p, m) =>
            {
                nint src = ObjAt(p, idx[0]);
                Pf.Mx mx;
                Pf.FPDFPageObj_GetMatrix(src, out mx);
                float fs;
                Pf.FPDFTextObj_GetFontSize(src, out fs);
                uint r, g, b, a;
                // When the fill colour cannot be read, the text falls back to opaque black.
                if (Pf.FPDFPageObj_GetFillColor(src, out r, out g, out b, out a) == 0) { r = g = b = 0; a = 255; }
                if (r <= 40 && g <= 40 && b <= 40) r = g = b = 0;     // near-black is written as black
                nint own = Pf.FPDFTextObj_GetFont(src);
                List<KeyValuePair<nint, string>> runs = new List<KeyValuePair<nint, string>>();
                StringBuilder run = new StringBuilder();
                nint cur = own;
                for (int s = 0; s < text.Length; s++)
                {
                    char ch = text[s];
                    nint font = own;
                    // Whitespace keeps the font of the current run, so spaces never start a run of
                    // their own, and the low half of a pair stays with its high half.
                    if (char.IsWhiteSpace(ch) || char.IsLowSurrogate(ch)) font = cur;
                    else if (miss.IndexOf(ch) >= 0)
                        font = FaceFont(FontPick.For(chain, char.IsHighSurrogate(ch) && s + 1 < text.Length ? char.ConvertToUtf32(ch, text[s + 1]) : ch));
                    if (run.Length > 0 && font != cur)
                    {
                        runs.Add(new KeyValuePair<nint, string>(cur, run.ToString()));
                        run.Clear();
                    }
                    cur = font;
                    run.Append(ch);
                }
                if (run.Length > 0) runs.Add(new KeyValuePair<nint, string>(cur, run.ToString()));

                // The matrix scale and rotation place each run along the baseline. For example,
                // A=0, B=2 gives scale 2, cos 0 and sin 1, so runs advance straight up.
                double scale = Math.Sqrt((double)(mx.A * mx.A + mx.B * mx.B));
                double cos = scale > 0 ? mx.A / scale : 1, sin = scale > 0 ? mx.B / scale : 0;
                double advance = 0;
                int firstIdx = -1;
                foreach (KeyValuePair<nint, string> rn in runs)
                {
                    nint font = rn.Key;
                    nint obj = Pf.FPDFPageObj_CreateTextObj(doc, font, fs);
                    if (obj == IntPtr.Zero) throw new Exception(Lng.T("не удалось создать текст"));
                    if (Pf.FPDFText_SetText(obj, rn.Value) == 0)
                    {
                        Pf.FPDFPageObj_Destroy(obj);
                        throw new Exception(Lng.T("текст не заменился"));
                    }
                    Pf.FPDFPageObj_SetFillColor(obj, r, g, b, a);
                    Pf.Mx at = mx;
                    at.E = (float)(mx.E + cos * advance);
                    at.F = (float)(mx.F + sin * advance);
                    Pf.FPDFPageObj_SetMatrix(obj, ref at);
                    Pf.FPDFPage_InsertObject(p, obj);
                    // InsertObject appends, so the first new object sits at the end of the list at
                    // this moment.
                    if (firstIdx < 0) firstIdx = Pf.FPDFPage_CountObjects(p) - 1;
                    // Advance is kept in page units, text width times scale, because it is added
                    // straight to the matrix offset E and F.
                    advance += RunWidth(font, rn.Value, fs, obj) * scale;
                }
                return firstIdx;
            });
            List<int> del = new List<int>(idx);
            // When Surgery cannot remove the old objects, they are removed one by one through
            // PDFium. All handles are collected first, because removing an object shifts the
            // indexes of the ones after it.
            if (!Surgery(i, del, null))
            {
                Guarded(i, () =>
                {
                    WithPage<int>(i, (p, m) =>
                    {
                        List<nint> objs = new List<nint>();
                        foreach (int k in del) objs.Add(ObjAt(p, k));
                        foreach (nint o in objs)
                        {
                            if (Pf.FPDFPage_RemoveObject(p, o) == 0) throw new Exception(Lng.T("объект не удалился"));
                            Pf.FPDFPageObj_Destroy(o);
                        }
                        return 0;
                    });
                }, del);
            }
            // The new objects came after the old ones, so every deleted index below first moves
            // the result down by one.
            return first - del.Count(k => k < first);
        }

        /// <summary>
        /// Width of a run in text space: the sum of glyph widths when the font gives them all,
        /// otherwise the object's bounds (plus a quarter em for a trailing space), otherwise a guess.
        /// </summary>
        static double RunWidth(nint font, string s, float fs, nint obj)
        {
            double w = 0;
            bool ok = true;
            for (int k = 0; k < s.Length; k++)
            {
                // ConvertToUtf32 reads a pair as one code point, and the extra k++ skips its low
                // half.
                int cp = char.ConvertToUtf32(s, k);
                if (char.IsHighSurrogate(s[k])) k++;
                float gw;
                if (PfGlyphs.FPDFFont_GetGlyphWidth(font, (uint)cp, fs, out gw) == 0) { ok = false; break; }
                w += gw;
            }
            if (ok && w > 0) return w;
            Pf.Mx m;
            Pf.FPDFPageObj_GetMatrix(obj, out m);
            double scale = Math.Max(1e-6, Math.Sqrt((double)(m.A * m.A + m.B * m.B)));
            float l, b, r, t;
            if (Pf.FPDFPageObj_GetBounds(obj, out l, out b, out r, out t) != 0)
                return Math.Max(r - l, t - b) / scale + fs * 0.25 * (s.EndsWith(" ") ? 1 : 0);
            // The last guess counts half an em per character.
            return s.Length * fs * 0.5;
        }

        // ------------------------------------------------------ form fields

        /// <summary>
        /// Fields found on the page's image (boxes, lines to fill in), in user space, each
        /// named after the text next to it. A skewed scan is turned straight first and the
        /// found boxes are turned back.
        /// </summary>
        public List<FieldSpec> FindFields(int i)
        {
            Bitmap bmp;
            float k;
            // The page is rendered at 150 dpi. Here k converts bitmap pixels to display units, and
            // k*72 is passed on as the pixels per inch.
            lock (Pdfium.Sync) bmp = RenderForOcr(i, 150, out k);
            if (bmp == null) return new List<FieldSpec>();
            Bitmap turned = null;
            try
            {
                PageMap m = Map(i);
                List<double[]> widgets;
                lock (Pdfium.Sync) widgets = FormMake.Widgets(ToBytes(), i);
                double ang = 0;
                try
                {
                    if (IsScanPage(i))
                    {
                        double skew = DetectSkew(i);
                        // Skew under 0.1 degree is ignored. Any failure in skew detection leaves
                        // the image unturned.
                        if (!double.IsNaN(skew) && Math.Abs(skew) >= 0.1) ang = FieldFind.BestTurn(bmp, skew);
                    }
                }
                catch { }
                Bitmap src = bmp;
                if (ang != 0) { turned = FieldFind.Turn(bmp, ang); src = turned; }
                float cx = bmp.Width / 2f, cy = bmp.Height / 2f;
                // Found boxes are turned back by the opposite angle about the bitmap centre, where
                // Turn rotated them.
                double cos = Math.Cos(-ang * Math.PI / 180), sin = Math.Sin(-ang * Math.PI / 180);
                List<FieldSpec> found = FieldFind.Find(src, k * 72f, i, r =>
                {
                    if (ang != 0)
                    {
                        float l = float.MaxValue, t = float.MaxValue, rt = float.MinValue, bt = float.MinValue;
                        foreach (PointF pt in new PointF[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Left, r.Bottom), new PointF(r.Right, r.Bottom) })
                        {
                            double dx = pt.X - cx, dy = pt.Y - cy;
                            float x = (float)(cx + dx * cos - dy * sin);
                            float y = (float)(cy + dx * sin + dy * cos);
                            l = Math.Min(l, x); rt = Math.Max(rt, x);
                            t = Math.Min(t, y); bt = Math.Max(bt, y);
                        }
                        // keep the box's own size, centred where its turned corners land
                        float padX = (rt - l - r.Width) / 2f, padY = (bt - t - r.Height) / 2f;
                        r = RectangleF.FromLTRB(l + padX, t + padY, rt - padX, bt - padY);
                    }
                    return m.UserBox(new RectangleF(r.X / k, r.Y / k, r.Width / k, r.Height / k));
                }, widgets);
                try
                {
                    PageText text = GetText(i);
                    // Naming is optional, and a failure to read text leaves the fields unnamed
                    // rather than losing them.
                    foreach (FieldSpec f in found) f.Name = FieldFind.Label(text, m.DispRect(f.L, f.B, f.R, f.T), f.Kind);
                }
                catch { }
                return found;
            }
            finally
            {
                bmp.Dispose();
                if (turned != null) turned.Dispose();
            }
        }

        public void AddFields(IList<FieldSpec> fs)
        {
            lock (Pdfium.Sync)
            {
                byte[] b = FormMake.AddFields(ToBytes(), fs);
                Load(b); Touch();
            }
        }

        /// <summary>Remove the fields inside a display rectangle of a page. Returns how many went.</summary>
        public int RemoveFields(int i, RectangleF disp)
        {
            lock (Pdfium.Sync)
            {
                int n;
                byte[] b = FormMake.RemoveFields(ToBytes(), i, Map(i).UserBox(disp), out n);
                // The document is reloaded only when something was removed, so removing nothing
                // leaves it untouched.
                if (n > 0) { Load(b); Touch(); }
                return n;
            }
        }

        public bool HasForm
        {
            get
            {
                lock (Pdfium.Sync)
                {
                    if (form == IntPtr.Zero) return false;
                    try { return PfFormFill.FPDF_GetFormType(doc) == 1; }    // AcroForm
                    catch { return false; }
                }
            }
        }

        void FormHighlight()
        {
            try
            {
                PfFormFill.FPDF_SetFormFieldHighlightColor(form, 0, 0xFFE6DDu);
                PfFormFill.FPDF_SetFormFieldHighlightAlpha(form, 110);
            }
            catch { }
        }

        /// <summary>The page kept open for form filling; reopened only when the page changes.</summary>
        nint FormPage(int i)
        {
            // Form filling needs the same page handle across events, so the page is kept open and
            // closed only when another page is asked for.
            if (formPageIdx == i && formPage != IntPtr.Zero) return formPage;
            FormClosePage();
            formPage = Pdfium.FPDF_LoadPage(doc, i);
            if (formPage == IntPtr.Zero) return IntPtr.Zero;
            // FORM_OnAfterLoadPage must follow every page load, and FormClosePage calls the
            // matching before-close notice first.
            Pdfium.FORM_OnAfterLoadPage(formPage, form);
            formPageIdx = i;
            return formPage;
        }

        void FormClosePage()
        {
            if (formPage == IntPtr.Zero) { formPageIdx = -1; return; }
            try { Pdfium.FORM_OnBeforeClosePage(formPage, form); } catch { }
            Pdfium.FPDF_ClosePage(formPage);
            formPage = IntPtr.Zero;
            formPageIdx = -1;
        }

        public int FormFieldAt(int i, PointF disp)
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero) return -1;
                PD u = Map(i).ToUser(disp.X, disp.Y);
                nint p = FormPage(i);
                if (p == IntPtr.Zero) return -1;
                return PfFormFill.FPDFPage_HasFormFieldAtPoint(form, p, u.X, u.Y);
            }
        }

        /// <summary>Modifier keys as PDFium's event flags: 1 Shift, 2 Ctrl, 4 Alt.</summary>
        public static int Mods(Keys k)
        {
            int f = 0;
            if ((k & Keys.Shift) != 0) f |= 1;
            if ((k & Keys.Control) != 0) f |= 2;
            if ((k & Keys.Alt) != 0) f |= 4;
            return f;
        }

        /// <summary>Mouse event for the form: kind 1 down, 2 up, 3 double click, anything else a move.</summary>
        public bool FormMouse(int i, PointF disp, int kind, Keys mods)
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero) return false;
                PD u = Map(i).ToUser(disp.X, disp.Y);
                nint p = FormPage(i);
                if (p == IntPtr.Zero) return false;
                int m = Mods(mods);
                int r;
                switch (kind)
                {
                    case 1: r = PfFormFill.FORM_OnLButtonDown(form, p, m, u.X, u.Y); break;
                    case 2: r = PfFormFill.FORM_OnLButtonUp(form, p, m, u.X, u.Y); break;
                    case 3: r = PfFormFill.FORM_OnLButtonDoubleClick(form, p, m, u.X, u.Y); break;
                    default: r = PfFormFill.FORM_OnMouseMove(form, p, m, u.X, u.Y); break;
                }
                // Moves, kind 0, do not mark the document changed. Other values do.
                if (kind != 0) Touch();
                return r != 0;
            }
        }

        public bool FormKey(int vk, Keys mods)
        {
            lock (Pdfium.Sync)
            {
                // Key events go to the page last opened by a mouse or hit test, so no key is
                // handled before one.
                if (form == IntPtr.Zero || formPage == IntPtr.Zero) return false;
                int r = PfFormFill.FORM_OnKeyDown(form, formPage, vk, Mods(mods));
                // Key down and key up are sent as a pair for each key.
                PfFormFill.FORM_OnKeyUp(form, formPage, vk, Mods(mods));
                Touch();
                return r != 0;
            }
        }

        public bool FormChar(char c, Keys mods)
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero || formPage == IntPtr.Zero) return false;
                int r = PfFormFill.FORM_OnChar(form, formPage, c, Mods(mods));
                Touch();
                return r != 0;
            }
        }

        public void FormPaste(string t)
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero || formPage == IntPtr.Zero) return;
                PfFormFill.FORM_ReplaceSelection(form, formPage, t);
                Touch();
            }
        }

        public void FormSelectAll()
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero || formPage == IntPtr.Zero) return;
                PfFormFill.FORM_SelectAllText(form, formPage);
                Touch();
            }
        }

        public string FormSelected()
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero || formPage == IntPtr.Zero) return "";
                uint n = PfFormFill.FORM_GetSelectedText(form, formPage, null, 0);
                // The length is in bytes and includes a two-byte terminator, so 2 or less means
                // nothing is selected.
                if (n <= 2) return "";
                byte[] u = new byte[n];
                PfFormFill.FORM_GetSelectedText(form, formPage, u, n);
                return PfInfo.Utf16(u, n);
            }
        }

        public bool FormUndo()
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero || formPage == IntPtr.Zero) return false;
                if (PfFormFill.FORM_CanUndo(form, formPage) == 0) return false;
                bool done = PfFormFill.FORM_Undo(form, formPage) != 0;
                Touch();
                return done;
            }
        }

        /// <summary>Take the focus off the field being edited so its value is stored.</summary>
        public void FormCommit()
        {
            lock (Pdfium.Sync)
            {
                if (form == IntPtr.Zero) return;
                try { PfFormFill.FORM_ForceToKillFocus(form); } catch { }
                Touch();
            }
        }

        public bool FormPageOpen(int i)
        {
            return formPage != IntPtr.Zero && formPageIdx == i;
        }

        internal nint FormPageHandle
        {
            get { return formPage; }
        }

        // ------------------------------------------------------ lines of text objects

        static bool LinePart(PObj x)
        {
            return x.Type == 1 && !x.Hidden && !x.Detected && x.Parts == null;
        }

        /// <summary>
        /// Visible text objects that read as one line: same colour, size and baseline, close
        /// enough, not split by a vertical rule, and either one font or a matching style that
        /// touches. Only groups of two or more are returned.
        /// </summary>
        public static List<List<PObj>> LineGroups(List<PObj> objs)
        {
            // Pieces are handled left to right. Each joins the group whose last piece ends closest
            // to it, and ties keep the earlier group.
            List<PObj> parts = objs.Where(LinePart).OrderBy(x => x.Box.X).ThenBy(x => x.Index).ToList();
            // Rules are thin, tall path objects, at most 2.5 wide and at least 4 high.
            List<PObj> rules = objs.Where(x => x.Type == 2 && x.Box.Width <= 2.5f && x.Box.Height >= 4f).ToList();
            List<List<PObj>> groups = new List<List<PObj>>();
            foreach (PObj o in parts)
            {
                float em = Math.Max(1f, o.Size);
                List<PObj> best = null;
                float bestGap = float.MaxValue;
                foreach (List<PObj> g in groups)
                {
                    PObj last = g[g.Count - 1];
                    if (last.Color.ToArgb() != o.Color.ToArgb()) continue;
                    if (last.Font != o.Font)
                    {
                        if (last.Bold != o.Bold || last.Italic != o.Italic) continue;
                        // Pieces in different fonts join only when they nearly touch. The allowed
                        // gap is 0.12 em, or 0.45 em when a space sits between them.
                        if (o.Box.X - last.Box.Right > em * (last.Text.EndsWith(" ") || o.Text.StartsWith(" ") ? 0.45f : 0.12f)) continue;
                    }
                    if (Math.Abs(last.Size - o.Size) > Math.Max(0.3f, em * 0.06f)) continue;
                    // The baseline is used when both pieces have one, and the box bottoms
                    // otherwise.
                    float dy = !float.IsNaN(last.Base) && !float.IsNaN(o.Base) ? last.Base - o.Base : last.Box.Bottom - o.Box.Bottom;
                    if (Math.Abs(dy) > em * 0.25f) continue;
                    float gap = o.Box.X - last.Box.Right;
                    // The gap may be up to 1.2 em. An overlap of up to 0.3 em is allowed for
                    // kerning.
                    if (gap > em * 1.2f || o.Box.X < last.Box.Right - em * 0.3f) continue;
                    if (gap > 0.5f && Ruled(rules, last.Box.Right, o.Box.X, o.Box)) continue;
                    if (gap < bestGap) { bestGap = gap; best = g; }
                }
                if (best != null) best.Add(o);
                else groups.Add(new List<PObj> { o });
            }
            return groups.Where(g => g.Count > 1).ToList();
        }

        /// <summary>Whether a vertical rule stands between x0 and x1 across the middle of the row.</summary>
        static bool Ruled(List<PObj> rules, float x0, float x1, RectangleF row)
        {
            foreach (PObj r in rules)
            {
                float mid = r.Box.X + r.Box.Width / 2f;
                if (mid < x0 - 0.5f || mid > x1 + 0.5f) continue;
                // A rule counts only if it covers the middle 40 percent of the row's height.
                if (r.Box.Bottom < row.Top + row.Height * 0.3f || r.Box.Top > row.Bottom - row.Height * 0.3f) continue;
                return true;
            }
            return false;
        }

        public static RectangleF UnionBox(List<PObj> l)
        {
            // The list must not be empty.
            RectangleF u = l[0].Box;
            foreach (PObj o in l) u = RectangleF.Union(u, o.Box);
            return u;
        }
    }

}
