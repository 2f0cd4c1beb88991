/*
 * Finds the scanned image and its invisible OCR text on a PDF page, builds a ScanPage that
 * classifies each OCR word against the raster, and edits a scanned line. To edit, it erases the
 * old letters, draws new ones from the scan's own glyphs or a font, shifts the unchanged tail,
 * writes the image back and rewrites the OCR words. ScanText keeps the last built ScanPage in
 * stCache, keyed by page index and image fingerprint, so repeated calls on the same scan reuse it.
 * ReplaceScanLine clears that cache while it mutates the raster and restores it at the end.
 * Separate static helpers parse the raw file to strip /Pattern from page resources and to prune
 * AcroForm widgets that no page shows, appending the changes as an update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace PdfEditor
{
    // One disposable manipulation of a PDF through PDFium.
    internal partial class PdfDoc : IDisposable
    {
        /// <summary>Sizes of the page's object-mask images (SMask), "WxH".</summary>
        private HashSet<string> MaskSizes(int i)
        {
            var res = new HashSet<string>();
            byte[] data;
            // Any failure to serialise the document or to parse the page's content yields an empty
            // set rather than an exception.
            try { data = ToBytes(); } catch { return res; }
            ContentStream.PageContent p;
            try { p = ContentStream.Read(data, i); } catch { return res; }
            if (p == null || p.XObjects == null) return res;
            // Only XObjects given as indirect references are examined; direct dictionaries are
            // skipped.
            foreach (KeyValuePair<string, object> kv in p.XObjects)
            {
                PdfRef rf = kv.Value as PdfRef;
                if (rf == null) continue;
                PdfDict d = p.Mp.Get(rf.Num) as PdfDict;
                if (d == null || d["SMask"] == null) continue;
                PdfName sub = d["Subtype"] as PdfName;
                // An entry counts only if it has an /SMask and its /Subtype is Image, so a form
                // XObject with a mask is left out.
                if (sub == null || sub.N != "Image") continue;
                PdfRaw w = d["Width"] as PdfRaw, h = d["Height"] as PdfRaw;
                // Width and Height are joined as their raw token text, so 1200 and 800 give
                // "1200x800"; equal sizes collapse into one set entry.
                if (w != null && h != null) res.Add(w.T + "x" + h.T);
            }
            return res;
        }

        /// <summary>The page's own /Rotate in quarter turns (0..3), as PDFium reports it.</summary>
        public int Rotation(int i)
        {
            // The page handle is opened and closed under the shared PDFium lock, and the finally
            // block closes it even if the rotation call throws.
            lock (Pdfium.Sync)
            {
                IntPtr pg = PageH(i);
                try { return Pdfium.FPDFPage_GetRotation(pg); }
                finally { Pdfium.FPDF_ClosePage(pg); }
            }
        }

        /// <summary>
        /// Removes /Pattern from page resources: each page that has one gets a new resources object without it.
        /// </summary>
        private static byte[] DropPatterns(byte[] file)
        {
            MiniPdf mp;
            // Any parse failure returns the input array unchanged, and so does a run that finds
            // nothing to change.
            try { mp = new MiniPdf(file); } catch { return file; }
            if (mp.Trailer["Encrypt"] != null) return file;                 // encrypted streams cannot be edited
            PdfRef root = mp.Trailer["Root"] as PdfRef;
            if (root == null) return file;
            PdfDict cat = mp.Get(root.Num) as PdfDict;
            if (cat == null) return file;
            PdfDict rootPages = mp.Resolve(cat["Pages"]) as PdfDict;
            int count = 0;
            if (rootPages != null)
            {
                PdfRaw pr = mp.Resolve(rootPages["Count"]) as PdfRaw;
                // The page count comes from /Count of the root Pages node; a missing or
                // non-integer value gives 0, so the loop does nothing.
                if (pr == null || !int.TryParse(pr.T, out count)) count = 0;
            }
            SortedDictionary<int, string> objects = new SortedDictionary<int, string>();
            // New object numbers start at mp.Size, and each changed page takes one. With Size 40
            // and two pages that have patterns, the copies become objects 40 and 41, and 42 is
            // passed to Append.
            int nextNum = mp.Size;
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                PdfRef pr;
                // If a page reference cannot be found, the scan stops there and later pages are
                // left as they are.
                try { pr = mp.PageRef(i); } catch { break; }
                PdfDict page = mp.Get(pr.Num) as PdfDict;
                if (page == null) continue;
                // Only the page's own /Resources entry is checked, resolved if it is indirect.
                PdfDict res = mp.Resolve(page["Resources"]) as PdfDict;
                if (res == null || res["Pattern"] == null) continue;
                // The original resources object is not rewritten, so any other page that shares it
                // keeps its /Pattern until its own turn, when it gets its own copy.
                PdfDict r2 = MiniPdf.Clone(res);
                r2["Pattern"] = null;
                int nn = nextNum++;
                objects[nn] = MiniPdf.Ser(r2);
                PdfDict p2 = MiniPdf.Clone(page);
                p2["Resources"] = new PdfRef(nn, 0);
                // The page is reserialised under its existing number, so the Kids arrays that
                // point at it stay valid.
                objects[pr.Num] = MiniPdf.Ser(p2);
                changed = true;
            }
            // Append receives only dictionary objects here, hence the empty map of stream data.
            return changed ? ContentStream.Append(mp, objects, new Dictionary<int, byte[]>(), nextNum) : file;
        }

        /// <summary>
        /// Removes AcroForm widget fields that no page lists in its /Annots, and emptied parent nodes.
        /// </summary>
        private static byte[] PruneAcro(byte[] file)
        {
            MiniPdf mp;
            try { mp = new MiniPdf(file); } catch { return file; }
            if (mp.Trailer["Encrypt"] != null) return file;                 // encrypted streams cannot be edited
            PdfRef root = mp.Trailer["Root"] as PdfRef;
            if (root == null) return file;
            PdfDict cat = mp.Get(root.Num) as PdfDict;
            if (cat == null) return file;
            PdfDict af = mp.Resolve(cat["AcroForm"]) as PdfDict;
            if (af == null) return file;                                    // AcroForm is absent
            // Widgets referenced from the pages' /Annots.
            PdfDict rootPages = mp.Resolve(cat["Pages"]) as PdfDict;
            int count = 0;
            if (rootPages != null)
            {
                PdfRaw pr = mp.Resolve(rootPages["Count"]) as PdfRaw;
                if (pr == null || !int.TryParse(pr.T, out count)) count = 0;
            }
            // Object numbers of every indirectly referenced annotation on every page are
            // collected, not just widgets; direct annotations cannot be matched by number.
            HashSet<int> onPage = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                PdfRef pr;
                try { pr = mp.PageRef(i); } catch { break; }
                PdfDict page = mp.Get(pr.Num) as PdfDict;
                if (page == null) continue;
                PdfArr an = mp.Resolve(page["Annots"]) as PdfArr;
                if (an == null) continue;
                foreach (object e in an)
                {
                    PdfRef r = e as PdfRef;
                    if (r != null) onPage.Add(r.Num);
                }
            }
            SortedDictionary<int, string> objects = new SortedDictionary<int, string>();
            bool changed = false;
            // The delegate is declared first so that its body can call itself for nested Kids.
            Func<PdfArr, PdfArr> prune = null;
            prune = delegate(PdfArr arr)
            {
                PdfArr outp = new PdfArr();
                if (arr == null) return outp;
                foreach (object e in arr)
                {
                    PdfRef r = e as PdfRef;
                    PdfDict d = mp.Resolve(e) as PdfDict;
                    // Direct entries and entries that do not resolve to a dictionary are copied
                    // through unchanged.
                    if (r == null || d == null) { outp.Add(e); continue; }
                    PdfArr kids = mp.Resolve(d["Kids"]) as PdfArr;
                    // A node with Kids is pruned recursively. A node whose kids all go is itself
                    // dropped from its parent's array, so emptiness cascades upward.
                    if (kids != null)
                    {
                        PdfArr k2 = prune(kids);
                        if (k2.Count == 0) { changed = true; continue; }            // the node is empty
                        // A node that lost only some kids is rewritten under its own number; with
                        // 3 kids and 1 removed, its new Kids array has 2 entries.
                        if (k2.Count != kids.Count)
                        {
                            PdfDict d2 = MiniPdf.Clone(d);
                            d2["Kids"] = k2;
                            // The node's own values and appearance are dropped together with the pruned children.
                            d2["V"] = null; d2["DV"] = null; d2["Contents"] = null;
                            d2["TU"] = null; d2["AP"] = null;
                            objects[r.Num] = MiniPdf.Ser(d2);
                            changed = true;
                        }
                        outp.Add(e);
                        continue;
                    }
                    PdfName sub = d["Subtype"] as PdfName;
                    // A leaf widget whose number is not in onPage is dropped; other leaves, and
                    // widgets that some page lists, are kept.
                    if (sub != null && sub.N == "Widget" && !onPage.Contains(r.Num)) { changed = true; continue; }
                    outp.Add(e);
                }
                return outp;
            };
            PdfArr fields = mp.Resolve(af["Fields"]) as PdfArr;
            // A form without a Fields array is left as it is.
            if (fields == null) return file;
            PdfArr fields2 = prune(fields);
            // changed is set inside the delegate both for drops and for rewritten parents; if
            // neither happened, the original bytes are returned.
            if (!changed) return file;
            // AcroForm indirect — replaced with one xref update; direct — in the catalog.
            PdfDict af2 = MiniPdf.Clone(af);
            af2["Fields"] = fields2;
            PdfRef afRef = cat["AcroForm"] as PdfRef;
            if (afRef != null) objects[afRef.Num] = MiniPdf.Ser(af2);
            else { PdfDict cat2 = MiniPdf.Clone(cat); cat2["AcroForm"] = af2; objects[root.Num] = MiniPdf.Ser(cat2); }
            // No new object numbers were allocated, so the current size is passed on as the next
            // free number.
            return ContentStream.Append(mp, objects, new Dictionary<int, byte[]>(), mp.Size);
        }

        /// <summary>
        /// All invisible text objects (render mode 3) of the page: the OCR words, with their display boxes.
        /// </summary>
        private List<StWord> OcrWordsOn(int i)
        {
            var res = new List<StWord>();
            // ReadPage runs the callback with a page handle and the page's coordinate map.
            ReadPage(i, delegate (IntPtr p, PageMap m)
            {
                // One text page is loaded for ObjText on all objects and is closed in the finally
                // block only if it loaded.
                IntPtr tp = Pf.FPDFText_LoadPage(p);
                try
                {
                    int n = Pf.FPDFPage_CountObjects(p);
                    for (int k = 0; k < n; k++)
                    {
                        IntPtr po = Pf.FPDFPage_GetObject(p, k);
                        // Only text objects in render mode 3, which draws neither fill nor stroke,
                        // are taken as OCR words.
                        if (Pf.FPDFPageObj_GetType(po) != Pf.PAGEOBJ_TEXT || PfTextRender.FPDFTextObj_GetTextRenderMode(po) != 3) continue;
                        float pl, pb, pr, pt;
                        // A zero return means the bounds could not be read, and the object is
                        // skipped.
                        if (Pf.FPDFPageObj_GetBounds(po, out pl, out pb, out pr, out pt) == 0) continue;
                        string t = ObjText(po, tp).Trim();
                        if (t.Length == 0) continue;
                        // Obj holds the object's index on the page, which LineWords matches
                        // against a line's Parts. Ocr and Text start equal and only Text is edited
                        // later.
                        res.Add(new StWord { Obj = k, Ocr = t, Text = t, Box = m.DispRect(pl, pb, pr, pt) });
                    }
                }
                finally { if (tp != IntPtr.Zero) Pf.FPDFText_ClosePage(tp); }
                return 0;
            });
            return res;
        }

        /// <summary>Scanned page, classified for a correction. Null when there is no scan or the page is skewed.</summary>
        private ScanPage ScanText(int i)
        {
            // Oversized scans are rejected before any pixels are read.
            if (ScanTooBig32(i)) return null;
            long print = 0;
            // This first pass only fingerprints the scan object, so a cached ScanPage can be
            // reused without decoding the image.
            ReadPage(i, delegate (IntPtr p, PageMap m)
            {
                int oi = ScanObj(p, m, Pages[i]);
                if (oi >= 0) print = Fingerprint(Pf.FPDFPage_GetObject(p, oi));
                return 0;
            });
            // A fingerprint of 0 is treated as having no scan object on the page.
            if (print == 0) return null;
            var c = stCache;
            // Reuse needs both the same page index and the same fingerprint; only the words and
            // their letters are rebuilt.
            if (c != null && c.Page == i && c.Print == print)
            {
                c.Words = OcrWordsOn(i);                // same scan: only the text layer is reread
                RebuildText(c);
                return c;
            }
            Bitmap full = null;
            var mx = new Pf.Mx();
            PageMap map = null;
            // The second pass decodes the pixels and keeps the object's matrix and the page map
            // for writing the image back.
            ReadPage(i, delegate (IntPtr p, PageMap m)
            {
                int oi = ScanObj(p, m, Pages[i]);
                if (oi < 0) return 0;
                IntPtr po = Pf.FPDFPage_GetObject(p, oi);
                bool gray;
                full = ImagePixels(doc, p, po, out gray);
                Pf.FPDFPageObj_GetMatrix(po, out mx);
                map = m;
                return 0;
            });
            if (full == null) return null;
            ScanPage s;
            using (full)
            {
                // The limit is 40,000,000 pixels, so a 7000 × 6000 scan (42 million) is rejected;
                // the using block disposes the bitmap on this path too.
                if ((long)full.Width * full.Height > 40000000L) return null;       // scan too large
                s = new ScanPage(full) { Page = i, Print = print, Mx = mx, Map = map };
            }
            // Pages that Upright rejects yield null.
            if (!s.Upright()) return null;
            s.Build(OcrWordsOn(i));
            // If the document word counts cannot be built, DocWords stays unset and the
            // classification below still runs.
            try { s.DocWords = DocWordCounts(); } catch { /* no document word counts */ }
            // Refine the classification of each word from the raster
            foreach (StWord w in s.Words) { s.Reclassify(w); s.DictFix(w); }
            // The cache is filled only after the page has been fully built and classified.
            stCache = s;
            return s;
        }

        /// <summary>Re-segments the words of a cached scan after its text layer has changed.</summary>
        private static void RebuildText(ScanPage s)
        {
            // Prepare runs over all words before any of them is segmented.
            s.Prepare(s.Words);
            foreach (StWord w in s.Words)
            {
                float bl, xh;
                // When segmentation fails, L becomes null and the word keeps its old Base and Xh
                // without being reclassified.
                w.L = s.Segment(w.Px, w.Text, out bl, out xh);
                if (w.L == null) continue;
                w.Base = bl;
                // A measured letter height is used when it is positive; otherwise one is estimated
                // from the line.
                w.Xh = xh > 0 ? xh : LineXh(s, w);
                // Stroke and Bold are recomputed only for heights of 5 or more; smaller words keep
                // their previous values.
                if (w.Xh >= 5) { w.Stroke = ScanPage.Stroke(w.L); w.Bold = w.Stroke / w.Xh > ScanPage.BoldRatio; }
                s.Reclassify(w);
                s.DictFix(w);
            }
        }

        /// <summary>
        /// Letter height of a word without a measured one: the median of the other words on the line,
        /// otherwise estimated from the word's own digits and capitals.
        /// </summary>
        private static float LineXh(ScanPage s, StWord w)
        {
            // Other words count as the same line when they are segmented, have a positive height
            // and a baseline within max(4, 30% of this word's pixel height). For a 20 px tall
            // word, that margin is 6.
            var all = new List<float>();
            foreach (StWord v in s.Words)
                if (v != w && v.L != null && v.Xh > 0 && Math.Abs(v.Base - w.Base) < Math.Max(4, w.Px.Height * 0.3))
                    all.Add(v.Xh);
            if (all.Count > 0) return ScanPage.Median(all);
            var xs = new List<float>();
            // Without such neighbours, the height is the median rise of the word's digits and
            // capitals above its baseline, divided by 1.45; 29 gives 20. With no such letters, the
            // result is 0.
            foreach (StLetter ch in w.L) if (char.IsDigit(ch.Ch) || char.IsUpper(ch.Ch)) xs.Add(w.Base - ch.Y0);
            return xs.Count > 0 ? ScanPage.Median(xs) / 1.45f : 0;
        }

        /// <summary>Scan words of a line, left to right.</summary>
        private List<StWord> LineWords(ScanPage s, PObj line)
        {
            var ids = new HashSet<int>(line.Parts);
            // Words are matched by their page object index and ordered by the left edge of their
            // display box.
            return s.Words.Where(w => ids.Contains(w.Obj)).OrderBy(w => w.Box.X).ToList();
        }

        /// <summary>Current text of a line: scan when there is one, otherwise the text layer.</summary>
        public string ScanLineText(int i, PObj line)
        {
            // Any exception while reading the scan falls back to the text-layer text.
            try
            {
                ScanPage s = ScanText(i);
                if (s == null) return line.Text;
                var ws = LineWords(s, line);
                // Words are joined with single spaces, the same form ReplaceScanLine compares
                // against.
                return ws.Count == 0 ? line.Text : String.Join(" ", ws.Select(w => w.Text));
            }
            catch { return line.Text; }
        }

        /// <summary>
        /// Replaces the text of a scanned line: changed letters are erased and drawn from glyphs of the scan
        /// or of a font, the unchanged tail is shifted. Returns a status string, or null when there is no scan.
        /// </summary>
        public string ReplaceScanLine(int i, PObj line, string newText, string preferFont)
        {
            ScanPage s = ScanText(i);
            if (s == null) return null;                 // no scan content here
            var ws = LineWords(s, line);
            if (ws.Count == 0) return null;
            // The new text is trimmed and runs of spaces are collapsed, so "a   b" becomes "a b"
            // and matches the single-spaced old text.
            newText = (newText ?? "").Trim();
            while (newText.Contains("  ")) newText = newText.Replace("  ", " ");
            string oldText = String.Join(" ", ws.Select(w => w.Text));
            string oldOcr = String.Join(" ", ws.Select(w => w.Ocr));
            if (newText == oldText)                     // no visible change: only fix the OCR
            {
                // The scan already shows this text but the OCR layer differs, so only the OCR
                // words are rewritten, with no new layout.
                if (oldText != oldOcr) { RewriteOcrWords(i, s, ws, null); return Lng.T("исправлен распознанный текст (скан не менялся)"); }
                return Lng.T("без изменений");
            }
            // Break the line into replaceable units: letters of segmented words with their measured box,
            // spaces between words and whole unsegmented words.
            var us = new List<Unit>();
            // The space between two words runs from the last letter of the previous word to the
            // first letter of the next; X1 is clamped so that overlapping words give a zero-width
            // space.
            for (int k = 0; k < ws.Count; k++)
            {
                StWord w = ws[k];
                if (k > 0)
                {
                    StWord pw = ws[k - 1];
                    float g0 = pw.L != null ? pw.L[pw.L.Count - 1].X1 : pw.Px.Right;
                    float g1 = w.L != null ? w.L[0].X0 : w.Px.Left;
                    us.Add(new Unit { T = " ", Space = true, X0 = g0, X1 = Math.Max(g0, g1) });
                }
                // A segmented word gives one unit per letter with its measured box; an unsegmented
                // word gives one unit with its whole pixel box.
                if (w.L != null) foreach (StLetter ch in w.L) us.Add(new Unit { T = ch.Ch.ToString(), L = ch, Wd = w, X0 = ch.X0, X1 = ch.X1 });
                else us.Add(new Unit { T = w.Text, Wd = w, X0 = w.Px.Left, X1 = w.Px.Right });
            }
            // Common prefix and suffix of the old and new text stay as they are; only the middle is redrawn.
            int p = 0, eh = 0;
            // Whole units are consumed from the left while their text matches newText at offset
            // eh. For old "price 120" and new "price 125", eight units match (eh = 8), no suffix
            // unit matches, and mid is "5".
            while (p < us.Count && eh + us[p].T.Length <= newText.Length &&
                   String.CompareOrdinal(newText, eh, us[p].T, 0, us[p].T.Length) == 0) { eh += us[p].T.Length; p++; }
            int q = 0, et = newText.Length;
            // The suffix scan never reaches into prefix units (q < Count − p) and never ends
            // before eh, so the prefix and suffix cannot overlap.
            while (q < us.Count - p && et - us[us.Count - 1 - q].T.Length >= eh &&
                   String.CompareOrdinal(newText, et - us[us.Count - 1 - q].T.Length, us[us.Count - 1 - q].T, 0, us[us.Count - 1 - q].T.Length) == 0)
            { et -= us[us.Count - 1 - q].T.Length; q++; }
            string mid = newText.Substring(eh, et - eh);
            // When this environment variable is set, the words, units and split are printed to the
            // console.
            if (Environment.GetEnvironmentVariable("CP_DEBUG") != null)
            {
                foreach (StWord w in ws) Console.WriteLine(Lng.T("  слово «") + w.Text + "» px " + w.Px + Lng.T(" букв ") + (w.L == null ? Lng.T("нет") : w.L.Count.ToString()) + " xh " + w.Xh + " bold " + w.Bold);
                foreach (Unit u in us) Console.Write("[" + u.T + " " + (int)u.X0 + "-" + (int)u.X1 + "]");
                Console.WriteLine("\n  p=" + p + " q=" + q + " mid «" + mid + "»");
            }
            // m0 is the first suffix unit; units p through m0 − 1 are the ones being replaced.
            int m0 = us.Count - q;
            // Metrics of the line: letter height of the scan, penstroke, spacing
            var heights = ws.Where(w => w.L != null && w.Xh > 0).Select(w => w.Xh).ToList();
            // The letter height is the median measured height, or else 45% of the first word's
            // pixel height with a minimum of 6.
            float xh = heights.Count > 0 ? ScanPage.Median(heights) : Math.Max(6, ws[0].Px.Height * 0.45f);
            var bases = ws.Where(w => w.L != null).Select(w => w.Base).ToList();
            // Without segmented words, the baseline is placed 20% of the first word's height above
            // its bottom.
            float baseY = bases.Count > 0 ? ScanPage.Median(bases) : ws[0].Px.Bottom - ws[0].Px.Height * 0.2f;
            float la = 0, lb = baseY;                       // base-line level: fitted from the scan
            {
                var xs = new List<float>(); var ys = new List<float>();
                foreach (StWord w in ws)
                    if (w.L != null)
                        foreach (StLetter ch in w.L)
                            if (ch.Bl > 0) { xs.Add((ch.X0 + ch.X1) / 2); ys.Add(ch.Bl); }
                // A baseline tilt is fitted only from 4 or more letters; a slope above 0.05, that
                // is 5 px per 100 px, is discarded in favour of the median.
                if (xs.Count >= 4)
                {
                    ScanPage.FitLine(xs, ys, out la, out lb);
                    if (Math.Abs(la) > 0.05f) { la = 0; lb = baseY; }   // too steep: use the median
                }
            }
            // A slope of exactly 0 also falls back to the median baseline.
            Func<float, float> Bl = delegate (float x) { return la != 0 ? lb + la * x : baseY; };
            // The line is bold when more than half of its segmented words are bold; 2 of 3 gives 4
            // > 3.
            bool bold = ws.Count(w => w.Bold) * 2 > ws.Count(w => w.L != null);
            var gaps = new List<float>();
            // The letter gap is the median gap between neighbouring letters within words, falling
            // back to 12% of the height; the word gap is the median space-unit width, falling back
            // to 60%.
            foreach (StWord w in ws)
                if (w.L != null) for (int k = 1; k < w.L.Count; k++) gaps.Add(w.L[k].X0 - w.L[k - 1].X1);
            float LSP = gaps.Count > 0 ? ScanPage.Median(gaps) : xh * 0.12f;
            var sps = us.Where(u => u.Space).Select(u => u.X1 - u.X0).ToList();
            float WSP = sps.Count > 0 ? ScanPage.Median(sps) : xh * 0.6f;
            float pitch;
            // The digit pitch is looked up by rounded height, else by any key within 1 px, with
            // the last match found winning.
            if (!s.Pitch.TryGetValue((int)Math.Round(xh), out pitch))
            {
                pitch = 0;
                foreach (var kv in s.Pitch) if (Math.Abs(kv.Key - xh) <= 1) pitch = kv.Value;
            }
            // Mask of everything after the prefix, to be erased; pixels of the last kept letter are spared.
            var leftBoxes = new List<Rectangle>();
            // Every non-space unit from the prefix end onward is erased, the suffix included,
            // because the suffix is redrawn shifted.
            for (int k = p; k < us.Count; k++)
            {
                Unit u = us[k];
                if (!u.Space) leftBoxes.Add(u.L != null ? Rectangle.FromLTRB(u.L.X0, u.L.Y0, u.L.X1, u.L.Y1) : u.Wd.Px);
            }
            var allBoxes = ws.Select(w => w.Px).ToList();
            // The ink colour for new glyphs is sampled over the boxes of all words on the line.
            byte[] inkCol = s.InkColor(allBoxes);
            Rectangle llRect; bool[] leftLetters = s.LettersMask(leftBoxes, out llRect);
            // Pixels of the last kept letter with alpha above 0.05 are unmasked, so overlapping
            // boxes do not erase it; the mask is indexed with the full page width.
            if (p > 0 && us[p - 1].L != null)
            {
                StLetter prev = us[p - 1].L;
                for (int yy = prev.Y0; yy < prev.Y1; yy++)
                    for (int xx = prev.X0; xx < prev.X1; xx++)
                        if (prev.A[(yy - prev.Y0) * prev.W + (xx - prev.X0)] > 0.05f) leftLetters[yy * s.W + xx] = false;
            }
            // The suffix's ink is kept as a per-pixel tint so it can be redrawn shifted after the middle.
            Rectangle rrRect = Rectangle.Empty; var rightMasks = new List<Rectangle>();
            // Only suffix units go into this mask, which records the ink that will be moved.
            for (int k = m0; k < us.Count; k++) { Unit u = us[k]; if (!u.Space) rightMasks.Add(u.L != null ? Rectangle.FromLTRB(u.L.X0, u.L.Y0, u.L.X1, u.L.Y1) : u.Wd.Px); }
            bool[] rightLetters = null; float[] rightTint = null;
            if (rightMasks.Count > 0)
            {
                rightLetters = s.LettersMask(rightMasks, out rrRect);
                // The tint buffer holds three floats per pixel of rrRect in blue, green, red
                // order, matching Bgr; non-ink pixels are 1 and leave the target unchanged.
                rightTint = new float[rrRect.Width * rrRect.Height * 3];
                for (int yy = rrRect.Top; yy < rrRect.Bottom; yy++)
                    for (int xx = rrRect.Left; xx < rrRect.Right; xx++)
                    {
                        int i0 = yy * s.W + xx, to = ((yy - rrRect.Top) * rrRect.Width + (xx - rrRect.Left)) * 3;
                        if (!rightLetters[i0]) { rightTint[to] = rightTint[to + 1] = rightTint[to + 2] = 1; continue; }
                        // Tint of the ink relative to the paper, scaled by the background brightness
                        float k = Math.Max(1, s.Bg[i0]) / Math.Max(1, (s.Pr * 30 + s.Pg * 59 + s.Pb * 11) / 100f);
                        // k scales the paper colour to the local background brightness, and each
                        // channel is then pixel / (paper × k), capped at 1. With paper gray 200,
                        // local background 200 and a pixel of 100, the tint is 0.5; Max(1, …)
                        // keeps divisors nonzero.
                        rightTint[to] = Math.Min(1, s.Bgr[i0 * 3] / Math.Max(1, s.Pb * k));
                        rightTint[to + 1] = Math.Min(1, s.Bgr[i0 * 3 + 1] / Math.Max(1, s.Pg * k));
                        rightTint[to + 2] = Math.Min(1, s.Bgr[i0 * 3 + 2] / Math.Max(1, s.Pr * k));
                    }
            }
            // A fixed seed makes the erasure texture the same for the same input.
            var rnd = new Random(12345);
            // The cache is cleared while the raster is changed and is set again only after the
            // edit finishes.
            stCache = null;
            // Erase the old letters after the prefix.
            if (!llRect.IsEmpty) s.Erase(leftLetters, Rectangle.Intersect(llRect, new Rectangle(0, 0, s.W, s.H)), rnd);
            // Drawing starts one letter gap after the last kept unit, with no gap after a space,
            // or at the first unit's left edge when nothing is kept.
            float pen = p > 0 ? us[p - 1].X1 + (us[p - 1].Space ? 0 : LSP) : us[0].X0;
            char prevCh = p > 0 && us[p - 1].T.Length > 0 ? us[p - 1].T[us[p - 1].T.Length - 1] : '\0';
            float prevCX = p > 0 ? (us[p - 1].X0 + us[p - 1].X1) / 2 : float.NaN;
            int synth = 0; var newSp = new List<float[]>(); string missing = "";
            foreach (char ch in mid)
            {
                // A space advances by WSP − LSP because LSP is added after every glyph; it records
                // a zero-width span.
                if (ch == ' ') { pen += WSP - LSP; prevCh = ' '; prevCX = float.NaN; newSp.Add(new[] { pen, pen }); continue; }
                // A glyph cut from the scan is preferred, then one synthesised from a font; a
                // character with neither is listed as missing and does not advance the pen.
                StGlyph g = s.Find(ch, xh, bold);
                if (g == null) { g = s.Synth(ch, xh, bold, preferFont); synth++; }
                if (g == null) { missing += ch; continue; }
                // A digit that follows a digit, when a pitch is known, is centred one pitch after
                // the previous centre, which keeps column alignment.
                if (pitch > 0 && Char.IsDigit(ch) && Char.IsDigit(prevCh) && !float.IsNaN(prevCX)) pen = prevCX + pitch - g.W / 2f;
                // The glyph's top is the fitted baseline at its centre plus its base offset minus
                // its height.
                int ix = (int)Math.Round(pen), iy = (int)Math.Round(Bl(pen + g.W / 2f) + g.BaseOff - g.H);
                s.Draw(g.A, g.W, g.H, ix, iy, inkCol);
                newSp.Add(new[] { (float)ix, ix + g.W });
                prevCX = ix + g.W / 2f; prevCh = ch; pen = ix + g.W + LSP;
            }
            float cp = 0;                                            // shift of the unedited remainder
            if (m0 < us.Count)
            {
                Unit u = us[m0];
                float org = m0 > 0 ? u.X0 - us[m0 - 1].X1 : 0;
                // With nothing inserted and no prefix, the suffix stays in place. Otherwise it
                // starts where the last glyph ended, plus its original gap, or directly there when
                // it starts with a space.
                float np = mid.Length > 0 || p > 0 ? pen - LSP + (u.Space ? 0 : org) : u.X0;
                if (u.Space) np = pen - LSP;
                if (pitch > 0 && u.L != null && Char.IsDigit(u.L.Ch) && Char.IsDigit(prevCh) && !float.IsNaN(prevCX))
                    np = prevCX + pitch - u.L.W / 2f;                // digit grid of tables and prices
                // The shift is rounded to whole pixels so the suffix is moved without resampling.
                cp = (float)Math.Round(np - u.X0);
                int icp = (int)cp;
                // Redraw the suffix, shifted by cp, with its own tint.
                if (rightTint != null)
                    for (int yy = rrRect.Top; yy < rrRect.Bottom; yy++)
                        for (int xx = rrRect.Left; xx < rrRect.Right; xx++)
                        {
                            // Each ink pixel multiplies the destination at its shifted position by
                            // its tint, so the ink darkens what is already there; pixels pushed
                            // past the page width are dropped. Luminance is recomputed with the
                            // same 30/59/11 weights.
                            int i0 = yy * s.W + xx;
                            if (!rightLetters[i0]) continue;
                            int nx = xx + icp;
                            if (nx < 0 || nx >= s.W) continue;
                            int to = ((yy - rrRect.Top) * rrRect.Width + (xx - rrRect.Left)) * 3;
                            int o = yy * s.W + nx;
                            s.Bgr[o * 3] = (byte)(s.Bgr[o * 3] * rightTint[to]);
                            s.Bgr[o * 3 + 1] = (byte)(s.Bgr[o * 3 + 1] * rightTint[to + 1]);
                            s.Bgr[o * 3 + 2] = (byte)(s.Bgr[o * 3 + 2] * rightTint[to + 2]);
                            s.Lum[o] = (s.Bgr[o * 3 + 2] * 30 + s.Bgr[o * 3 + 1] * 59 + s.Bgr[o * 3] * 11) / 100f;
                        }
            }
            // The edited image is written to the page before the OCR words are rewritten.
            WriteScan(i, s);
            // Spans for the text layer: the prefix as it was, the drawn middle, then the suffix shifted by cp.
            var spans = new List<float[]>();
            // The text layer gets one span per character of newText: the prefix units' spans as
            // they were, then the drawn middle.
            for (int k = 0; k < p; k++) AddSpans(spans, us[k]);
            // Missing glyphs add no span, so open slots at the pen keep each span aligned with its
            // character index.
            spans.AddRange(newSp.Take(mid.Length));
            while (spans.Count < eh + mid.Length) spans.Add(new[] { pen, pen });   // open slots: missing glyphs
            for (int k = m0; k < us.Count; k++)
            {
                Unit u = us[k];
                int adv = spans.Count;
                AddSpans(spans, u);
                // Only the spans just added for this suffix unit are shifted by cp.
                for (int q2 = adv; q2 < spans.Count; q2++) { spans[q2][0] += cp; spans[q2][1] += cp; }
            }
            // The OCR line keeps the vertical extent of the old words.
            RewriteOcrWords(i, s, ws, new LineLayout
            {
                Text = newText, Spans = spans,
                Top = ws.Min(w => w.Px.Top), Bottom = ws.Max(w => w.Px.Bottom),
            });
            // A warning is added when the line's rightmost ink ends within 18 points of the
            // image's right edge.
            float rightEdge = Math.Max(pen, rrRect.IsEmpty ? 0 : rrRect.Right + cp);
            // The status names the font family and the count of synthesised letters, or says that
            // every letter came from the scan; missing characters are appended.
            string tail = synth > 0 ? Lng.T("новых букв из шрифта «") + s.Style(xh, bold, preferFont).Family + "»: " + synth : Lng.T("все буквы — из скана");
            if (missing.Length > 0) tail += Lng.T("; нет символов: ") + missing;
            if (rightEdge > s.W - s.PxPerPt * 18f) tail += Lng.T(" · строка вышла за правое поле");
            // The cache now holds the edited scan.
            stCache = s;
            return tail;
        }

        /// <summary>Adds the spans of a unit: one for a letter or space, an even split for a whole word.</summary>
        private static void AddSpans(List<float[]> spans, Unit u)
        {
            // A letter or a space gets one span; a whole word is split evenly, so a 40 px word
            // "abcd" gives four 10 px spans, and an empty text adds none.
            if (u.Space || u.L != null) { spans.Add(new[] { u.X0, u.X1 }); return; }
            int n = Math.Max(1, u.T.Length);
            float step = (u.X1 - u.X0) / n;
            for (int k = 0; k < u.T.Length; k++) spans.Add(new[] { u.X0 + k * step, u.X0 + (k + 1) * step });
        }
    }
}
