/*
 * Provides the object-level editing commands of the page view. These cover inline text editing of
 * real objects and recognized scan lines, adding new text, copy, cut and paste, deletion, z-order
 * changes, the right-click menus, and cutting a rectangular region out of a page with its floating
 * button panel. Each command that changes the document first calls SignCheck and then Edit,
 * passing a lambda that makes the change and returns the affected page, plus a status text; the
 * selection is updated only when Edit reports success. Copy paths set objClip and record
 * objClipSeq, and ObjPaste reuses objClip only while the system clipboard still holds that copy.
 * BuildRegionPanel creates the region panel once, and PlaceRegionPanel repositions it whenever the
 * region rectangle changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PdfEditor
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// There are three routes. A hidden object with Parts is edited as a recognized scan line
        /// in ScanFont. A non-detected type 1 object is offered to EditTextLine first. Everything
        /// else uses the generic inline editor and CommitLineText.
        /// </summary>
        private void EditObjText(int page, PObj o)
        {
            string old = o.Text;
            if (o.Hidden && o.Parts != null)
            {
                // recognized text of a scan line: rewritten in the scan font
                string shown = old;
                // If reading the scan line throws, the editor simply starts with o.Text, so
                // editing stays possible.
                try { shown = doc.ScanLineText(page, o); } catch { }
                ShowInline(page, o.Box, o.Size, ScanFont, false, shown, t =>
                {
                    if (doc == null) return;
                    // The trimmed comparison treats whitespace-only edits as no change, but only
                    // when the shown text equals o.Text. If ScanLineText returned something
                    // different, even unchanged input is committed.
                    if (t.Trim() == shown.Trim() && shown == old) return;   // nothing changed
                    // Every edit below is abandoned when SignCheck returns false; the inline
                    // editor has already closed at that point.
                    if (!SignCheck()) return;
                    string note = null, used = null;
                    // The block after Edit runs only on success. The lambda returns page so Edit
                    // knows which page it touched.
                    if (Edit(() =>
                    {
                        // first in the scan image, otherwise the recognized text itself
                        note = doc.ReplaceScanLine(page, o, t, ScanFont);
                        // A null note from ReplaceScanLine sends the text to ReplaceOcrLine
                        // instead, and its result is reported as the font used.
                        if (note == null)
                            used = doc.ReplaceOcrLine(page, o, t, ScanFont);
                        return page;
                    }, t.Trim().Length == 0 ? Lng.T("Строка стёрта") : Lng.T("Текст скана изменён"), true))
                    {
                        // The note is shown for the scan-image route. On the recognized-text route
                        // a status is shown only for non-empty text, so an erased line gets just
                        // the text passed to Edit.
                        if (note != null)
                            Status((t.Trim().Length == 0 ? Lng.T("Строка скана стёрта") : Lng.T("Текст скана изменён")) + " — " + note + Lng.T(" · Ctrl+Z — отменить"));
                        else if (t.Trim().Length > 0)
                            Status(Lng.T("Текст скана изменён (шрифт ") + used + ", " + Math.Round(o.Size, 1) + Lng.T(" пт) · Ctrl+Z — отменить"));
                        // Clears the selection after a successful scan-line change.
                        view.Select(-1, -1);
                    }
                });
                return;
            }
            // When EditTextLine returns true it has handled the edit itself, and the generic
            // editor below is skipped.
            if (o.Type == 1 && !o.Detected)
            {
                if (EditTextLine(page, o)) return;
            }
            ShowInline(page, o.Box, o.Size, o.Font, false, old, t =>
            {
                if (t == old || doc == null) return;        // Escape / nothing changed
                // An empty result deletes through ObjDelete, which acts on the view's current
                // selection.
                if (t.Length == 0) { ObjDelete(); return; }
                if (!SignCheck()) return;
                int nw;
                // A single-element index array commits just this object; nw receives the index to
                // select afterwards.
                if (CommitLineText(page, new[] { o.Index }, o, t, Lng.T("Текст изменён"), out nw))
                    view.Select(page, nw);
            });
        }

        /// <summary>
        /// A click first goes to note placement and then to signature placement. Each returns true
        /// when it consumed the click, and new text is placed only when neither did.
        /// </summary>
        private void NewText(int page, System.Drawing.PointF pt)
        {
            if (PlaceNote(page, pt)) return;        // sticky note
            if (PlaceSignature(page, pt)) return;   // signature block
            float size = 12f;
            // If the size box is empty or cannot be parsed, size falls back to 12.
            if (!float.TryParse((string)sizeBox.SelectedItem, out size)) size = 12f;
            // The font family falls back to Times New Roman when nothing is selected in the font
            // box.
            string fam = (string)fontBox.SelectedItem ?? "Times New Roman";
            // The inline editor box is 120 wide and 1.2 × size tall at the click point, so 12 pt
            // gives a 14.4 tall box.
            ShowInline(page, new RectangleF(pt.X, pt.Y, 120, size * 1.2f), size, fam, true, "", t =>
            {
                if (doc == null || t.Trim().Length == 0) return;   // Enter on empty = cancel
                if (!SignCheck()) return;
                string used = null;
                // AddText returns the font actually used, which goes into the status line. Text is
                // always added in black here.
                if (Edit(() => { used = doc.AddText(page, pt, t, size, Color.Black, fam, false, false); return page; }, Lng.T("Текст добавлен"), true))
                {
                    Status(Lng.T("Текст добавлен (") + used + ", " + size + Lng.T(" пт) · Ctrl+Z — отменить"));
                    // After the first successful addition the tool returns to Edit.
                    view.Mode = PageView.Tool.Edit;
                }
            });
        }

        // ----------------- copy/paste of objects: Ctrl+C / Ctrl+X / Ctrl+V -----------------

        private static uint SafeSeq() { try { return GetClipboardSequenceNumber(); } catch { return 0; } }
        /// <summary>
        /// Any exception while reading the clipboard counts as not our own copy.
        /// </summary>
        private static bool OwnClip()
        {
            // the clipboard still holds our own copy: recognized by the unique token
            try { return ClipToken != null && Clipboard.ContainsData(ClipMark) && Clipboard.GetData(ClipMark) as string == ClipToken; }
            catch { return false; }
        }
        /// <summary>
        /// Accepts the PNG format as either a Stream or a byte array. Returns null when neither is
        /// present or decoding fails.
        /// </summary>
        private static Bitmap ClipPng()
        {
            // PNG from the clipboard keeps the alpha channel
            try
            {
                object d = Clipboard.GetData("PNG");
                System.IO.Stream ms = d as System.IO.Stream;
                if (ms == null && d is byte[]) ms = new System.IO.MemoryStream((byte[])d);
                if (ms == null) return null;
                // Rewinds so decoding starts at the first byte even if the stream was read before.
                ms.Position = 0;
                // The copy made with new Bitmap(src) does not depend on the stream, which src
                // needed while it existed.
                using (Bitmap src = new Bitmap(ms)) return new Bitmap(src);
            }
            catch { return null; }
        }
        /// <summary>
        /// Exports the in-program copy to the system clipboard. Text objects go out as plain text;
        /// pictures go out as a white-flattened bitmap, a PNG, optional text for vector objects and
        /// the ownership marker.
        /// </summary>
        private static void ToWindowsClipboard(ObjClip c)
        {
            // so the object can be pasted outside the program: the picture goes out flattened onto white + as PNG (keeps the alpha),
            // a vector object also with its text
            try
            {
                // Text objects are exported as plain text only, without the marker.
                if (c.Type == 1) { Clipboard.SetText(c.Text ?? ""); return; }
                bool vec = c.Type == 5 && c.Vec != IntPtr.Zero;
                Bitmap bmp = c.Bmp;
                bool disp = false;
                // JPEG bytes are decoded into a temporary bitmap, which is disposed at the end
                // because disp is set.
                if (bmp == null && c.Jpeg != null) { bmp = new Bitmap(new System.IO.MemoryStream(c.Jpeg)); disp = true; } // materialize from the JPEG
                if (bmp == null) return;   // nothing goes out as a picture
                DataObject d = new DataObject();
                // The 24-bit copy drawn over white turns transparent areas white for programs that
                // read only the plain bitmap format.
                using (Bitmap flat = new Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(flat)) { g.Clear(System.Drawing.Color.White); g.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height)); }
                    // A new Bitmap(flat) is stored because flat itself is disposed when the using
                    // block ends.
                    d.SetData(DataFormats.Bitmap, true, new Bitmap(flat));
                }
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                // The PNG keeps the original alpha channel, and ClipPng reads this format back on
                // paste.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                d.SetData("PNG", false, ms);
                if (vec && !string.IsNullOrEmpty(c.Text)) d.SetText(c.Text);
                // A fresh GUID per copy is kept in ClipToken, so OwnClip later matches only this
                // particular copy.
                d.SetData(ClipMark, false, ClipToken = Guid.NewGuid().ToString());   // to recognize our own copy
                Clipboard.SetDataObject(d, true);   // copy stays on the clipboard after exit
                if (disp) bmp.Dispose();
            }
            catch { /* the in-program clipboard still works */ }
        }

        /// <summary>
        /// Selects one of four routes. A set of real objects, or one object of type 1, 2 or 5, is
        /// copied as a vector set; several selected objects that include detected or hidden items
        /// become one 300 dpi picture of their union; a single detected object uses its extracted
        /// image; anything else uses CopyObj. With cut set, the objects are deleted after the copy
        /// succeeds.
        /// </summary>
        private void ObjCopy(bool cut)
        {
            PObj o = view.Selected;
            if (doc == null || o == null) { Status(Lng.T("Выделите объект: щелчок по тексту или картинке")); return; }
            int page = view.SelPage;
            List<PObj> cset = view.SelectedAll;                                       // several selected with Shift
            // real excludes detected and hidden items; the vector route is taken only when nothing
            // was excluded.
            List<PObj> real = cset.FindAll(x => !x.Detected && !x.Hidden);
            // only real objects, several of them or one of types 1, 2, 5: copied as a vector set
            if (cset.Count > 0 && real.Count == cset.Count
                && (cset.Count > 1 || o.Type == 1 || o.Type == 2 || o.Type == 5))
            {
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // text of the set in row order (top to bottom, left to right)
                    List<string> tx = new List<string>();
                    // Rows are ordered by rounded Y, then X. For example, boxes at Y 99.8 and
                    // 100.3 both round to 100, so they are ordered left to right.
                    foreach (PObj q in real.FindAll(x => x.Type == 1).OrderBy(x => Math.Round((double)x.Box.Y)).ThenBy(x => x.Box.X))
                        tx.Add((q.Text ?? "").TrimEnd());
                    objClip = doc.CopyVector(page, real.ConvertAll(x => x.Index), string.Join("\r\n", tx));
                    ToWindowsClipboard(objClip);
                    // The sequence number is recorded after writing the system clipboard, so
                    // ObjPaste can tell whether anything replaced it since.
                    objClipSeq = SafeSeq();
                    Cursor = Cursors.Default;
                }
                catch (Exception ex) { Cursor = Cursors.Default; Error("Не удалось скопировать", ex); return; }
                // Names a single object by its kind and a set by its count.
                string desc = real.Count == 1 ? o.Kind : Lng.T("объектов: ") + real.Count;
                if (cut)
                {
                    if (SignCheck() && Edit(() => { doc.DeleteMany(page, real.ConvertAll(x => x.Index)); return page; },
                        Lng.T("Вырезано (") + desc + Lng.T(") · Ctrl+V — вставить на то же место"), true))
                        view.Select(-1, -1);
                }
                else Status(Lng.T("Скопировано как есть (") + desc + Lng.T(") · Ctrl+V — на то же место этого или другого документа"));
                return;
            }
            // several selected: copied as one picture at 300 dpi
            if (cset.Count > 1)
            {
                // The union of all selected boxes becomes the rendered area and the paste
                // position.
                System.Drawing.RectangleF ub = cset[0].Box;
                foreach (PObj q in cset) ub = System.Drawing.RectangleF.Union(ub, q.Box);
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // picture with SrcBox: Ctrl+V places it on the same place where it was copied
                    objClip = new ObjClip { Type = 3, Bmp = doc.RenderRegion(page, ub, 300), Size = ub.Size, SrcBox = ub, HasPos = true, Count = cset.Count };
                    ToWindowsClipboard(objClip);
                    objClipSeq = SafeSeq();
                    Cursor = Cursors.Default;
                }
                catch (Exception ex) { Cursor = Cursors.Default; Error("Не удалось скопировать", ex); return; }
                if (cut)
                {
                    // Deletion happens only after the picture was rendered, so the clipboard keeps
                    // the look from before the cut.
                    if (SignCheck() && Edit(() => { doc.DeleteMany(page, RealIdx(page, cset)); return page; },
                        Lng.T("Вырезано объектов: ") + cset.Count + Lng.T(" · Ctrl+V — вставить на то же место"), true))
                        view.Select(-1, -1);
                }
                else Status(Lng.T("Скопировано картинкой (объектов: ") + cset.Count + Lng.T(") · Ctrl+V — на то же место"));
                return;
            }
            if (o.Detected)
            {
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // The copy carries the detected box as its source position, so paste returns
                    // it to the same place.
                    objClip = new ObjClip { Type = 3, Bmp = doc.DetectedImage(page, o), Size = o.Box.Size, SrcBox = o.Box, HasPos = true };
                    ToWindowsClipboard(objClip);   // into the system clipboard as well: usable outside the program
                    objClipSeq = SafeSeq();
                    Cursor = Cursors.Default;
                }
                catch (Exception ex) { Cursor = Cursors.Default; Error("Не удалось скопировать", ex); return; }
                if (cut)
                {
                    // A detected object is materialized first to obtain a real index, and both
                    // steps run inside one Edit call.
                    if (SignCheck() && Edit(() => { int ni = doc.Materialize(page, o); doc.DeleteObj(page, ni); return page; },
                        Lng.T("Вырезано: ") + o.Label + Lng.T(" · Ctrl+V — вставить"), true))
                        view.Select(-1, -1);
                }
                else Status(Lng.T("Скопировано без фона: ") + o.Label + Lng.T(" · Ctrl+V — на любой лист, в другой файл, в Word"));
            }
            else
            {
                try
                {
                    Cursor = Cursors.WaitCursor;
                    objClip = doc.CopyObj(page, o.Index);
                    // The source box is set after CopyObj so that paste can put the object back in
                    // the same spot.
                    objClip.SrcBox = o.Box; objClip.HasPos = true;
                    ToWindowsClipboard(objClip);
                    objClipSeq = SafeSeq();
                    Cursor = Cursors.Default;
                }
                catch (Exception ex) { Cursor = Cursors.Default; Error("Не удалось скопировать", ex); return; }
                if (cut)
                {
                    if (SignCheck() && Edit(() => { doc.DeleteObj(page, o.Index); return page; },
                        Lng.T("Вырезано: ") + o.Kind + Lng.T(" · Ctrl+V — вставить"), true))
                        view.Select(-1, -1);
                }
                else Status(Lng.T("Скопировано: ") + o.Kind + Lng.T(" · Ctrl+V — вставить на любой лист, в любую вкладку"));
            }
        }

        /// <summary>
        /// Uses the in-program copy while it is still current, otherwise a picture or text from the
        /// system clipboard. The result is scaled and placed on the current page and then selected.
        /// </summary>
        private void ObjPaste()
        {
            if (doc == null) return;
            if (!SignCheck()) return;
            ObjClip c = objClip;
            // objClip is trusted when the sequence number is unchanged or the marker still
            // matches. SafeSeq returns 0 on failure, which counts as a change unless the stored
            // number is also 0.
            if (c == null || (SafeSeq() != objClipSeq && !OwnClip()))
            {
                // no own copy in memory — a picture or text from outside
                try
                {
                    if (Clipboard.ContainsImage() || Clipboard.ContainsData("PNG"))
                    {
                        Bitmap bmp = null;
                        bmp = ClipPng();         // PNG first: keeps the alpha
                        if (bmp == null) bmp = new Bitmap(Clipboard.GetImage());
                        // External pixels are taken as 150 dpi and converted to points. For
                        // example, 300×150 px becomes 144×72 pt.
                        c = new ObjClip { Type = 3, Bmp = bmp, Size = new SizeF(bmp.Width * 72f / 150, bmp.Height * 72f / 150) };
                    }
                    else if (Clipboard.ContainsText() && view.EditMode)
                    {
                        // Same as above: an unparsable size box gives the default font size of 12.
                        float fs = 12f; if (!float.TryParse((string)sizeBox.SelectedItem, out fs)) fs = 12f;
                        c = new ObjClip { Type = 1, Text = Clipboard.GetText(), FontSize = fs, Font = (string)fontBox.SelectedItem };
                    }
                }
                catch { }
            }
            if (c == null) { Status(Lng.T("Буфер пуст: скопируйте объект (Ctrl+C) или картинку")); return; }
            int page = view.CurrentPage;
            PObj last = view.Selected;
            SizeF ps = doc.Pages[page];
            float w = c.Size.Width, h = c.Size.Height;
            // Non-text objects larger than 90% of the page in either direction are scaled
            // uniformly. On a 595×842 page, a 1000×500 picture gets scl = min(535.5/1000,
            // 757.8/500) = 0.5355, giving 535.5×267.75.
            if (c.Type != 1 && (w > ps.Width * 0.9f || h > ps.Height * 0.9f))   // text is not scaled down
            {
                float scl = Math.Min(ps.Width * 0.9f / w, ps.Height * 0.9f / h);
                w *= scl; h *= scl;
            }
            // A usable source box overrides the size computed above, and the object shrinks only
            // if it exceeds the whole page.
            bool sameSpot = c.HasPos && c.SrcBox.Width > 0 && c.SrcBox.Height > 0;
            PointF at;
            if (sameSpot)
            {
                // Ctrl+V puts it at the same place it was copied, bound by the page size
                w = c.SrcBox.Width; h = c.SrcBox.Height;
                // For example, a 700×400 box on a 595×842 page scales by 0.85 to 595×340.
                if (w > ps.Width || h > ps.Height) { float scl = Math.Min(ps.Width / w, ps.Height / h); w *= scl; h *= scl; }
                at = c.SrcBox.Location;
            }
            else if (last != null && view.SelPage == page)
                at = new PointF(last.Box.X + 12, last.Box.Y + 12);   // next to the selected object, nudged down-right
            else
            {
                PointF ctr = view.VisibleCenter(page);
                at = new PointF(ctr.X - w / 2, ctr.Y - h / 2);
            }
            // Clamps the position into the page. If w exceeds the page width, Min gives a negative
            // value and Max raises it to 0.
            at.X = Math.Max(0, Math.Min(ps.Width - w, at.X));
            at.Y = Math.Max(0, Math.Min(ps.Height - h, at.Y));
            int idx = -1;
            // Switches to edit mode so that the pasted object can be dragged and resized right
            // away.
            if (!view.EditMode) view.Mode = PageView.Tool.Edit;
            // A non-zero Vec goes through PasteVector, anything else through PasteObj; the
            // returned index is then selected.
            if (Edit(() => { idx = c.Vec != IntPtr.Zero ? doc.PasteVector(page, c, new RectangleF(at, new SizeF(w, h))) : doc.PasteObj(page, c, new RectangleF(at, new SizeF(w, h))); return page; },
                sameSpot ? Lng.T("Вставлено на то же место") + (c.Count > 1 ? Lng.T(" (объектов: ") + c.Count + ")" : "") + Lng.T(" — тяните, чтобы сдвинуть; Ctrl+Z — отменить")
                         : (Lng.T("Вставлено: ") + (c.Type == 1 ? Lng.T("текст") : Lng.T("картинка")) + Lng.T(" — тяните, чтобы поставить на место; за угол — размер")), true))
                view.Select(page, idx);
        }

        /// <summary>
        /// Follows the same split as the other commands: the whole multi-selection, a recognized
        /// scan line, a detected object, or an ordinary object.
        /// </summary>
        private void ObjDelete()
        {
            PObj o = view.Selected;
            if (doc == null || o == null) return;
            int page = view.SelPage;
            // A non-empty Multi means several objects are selected, and the whole SelectedAll set
            // is deleted in one Edit.
            if (view.Multi.Count > 0)
            {
                List<PObj> set = view.SelectedAll;
                if (SignCheck() && Edit(() => { doc.DeleteMany(page, RealIdx(page, set)); return page; }, Lng.T("Удалено объектов: ") + set.Count, true))
                    view.Select(-1, -1);
                return;
            }
            if (o.Hidden && o.Parts != null)
            {
                // recognized scan text: erase the line
                if (SignCheck() && Edit(() =>
                {
                    // Erasing uses the same fallback as EditObjText: the scan image first,
                    // otherwise the recognized text.
                    if (doc.ReplaceScanLine(page, o, "", ScanFont) == null)
                        doc.ReplaceOcrLine(page, o, "", ScanFont);   // no scan image under it — delete the recognized text itself
                    return page;
                }, Lng.T("Строка скана стёрта"), true))
                    view.Select(-1, -1);
                return;
            }
            if (o.Detected)
            {
                if (SignCheck() && Edit(() => { int ni = doc.Materialize(page, o); doc.DeleteObj(page, ni); return page; }, Lng.T("Стёрто: ") + o.Label, true))
                    view.Select(-1, -1);
                return;
            }
            if (SignCheck() && Edit(() => { doc.DeleteObj(page, o.Index); return page; }, Lng.T("Удалено: ") + o.Kind, true))
                view.Select(-1, -1);
        }

        /// <summary>
        /// Front and back for non-text objects go to LayerUnder. A detected object is materialized
        /// first. Otherwise the move jumps past the nearest overlapping neighbour but never goes
        /// below the page scan.
        /// </summary>
        private void ObjOrder(int dir)   // dir: -2 to the back, -1 backward, +1 forward, +2 to the front
        {
            PObj o = view.Selected;
            if (doc == null || o == null) { Status(Lng.T("Выделите объект")); return; }
            int page = view.SelPage;
            int to = o.Index;
            if (dir == -2 || dir == 2)
            {
                // LayerUnder receives true for to the back and false for to the front.
                if (o.Type != 1) { LayerUnder(dir == -2); return; }   // not text: moved by layer
            }
            if (o.Detected)
            {
                int ni2 = -1;
                // The materialized object is moved to index 0 for to the back, or one step down
                // for backward. Forward moves leave it where Materialize placed it.
                if (SignCheck() && Edit(() => { ni2 = doc.Materialize(page, o); if (dir < 0) ni2 = doc.ReorderObj(page, ni2, dir == -2 ? 0 : ni2 - 1); return page; }, Lng.T("Слой изменён"), true))
                    view.Select(page, ni2);
                return;
            }
            if (dir == 2) to = int.MaxValue;                                  // to the very front
            else if (dir == -2) to = 0;                                       // to the very back
            else
            {
                // the nearest object in that direction that overlaps this one
                List<PObj> stack = view.ObjsOn(page);
                // The search starts at the object's position in ObjsOn and walks in steps of dir
                // until it finds an overlapping box.
                int i = stack.FindIndex(x => x.Index == o.Index) + dir;
                while (i >= 0 && i < stack.Count)
                {
                    if (stack[i].Box.IntersectsWith(o.Box)) { to = stack[i].Index; break; }
                    i += dir;
                }
                // Example: index 7 moving back with no overlapping neighbour gives to = 6.
                if (to == o.Index) to = o.Index + dir;                        // no overlapping object — one step
                int si = doc.ScanIndex(page);
                // Example: scan at index 3 and object at 5 with target 3 gives target 4.
                if (dir < 0 && si >= 0 && o.Index > si && to <= si) to = si + 1;   // never below the page scan
                // This is reached when the object sits directly above the scan, e.g. scan at 3,
                // object at 4: the target becomes 4 again.
                if (to == o.Index) { Status(Lng.T("Ниже некуда: под объектом только скан листа. Нужно под буквы — «Под текстом»")); return; }
            }
            // The selection follows the index returned by ReorderObj, and nidx keeps the old index
            // if Edit fails.
            int nidx = o.Index;
            if (SignCheck())
            {
                if (Edit(() => { nidx = doc.ReorderObj(page, o.Index, to); return page; },
                    dir == 2 ? Lng.T("На переднем плане") : dir == -2 ? Lng.T("На заднем плане") : dir > 0 ? Lng.T("Перенесено вперёд") : Lng.T("Перенесено назад"), true))
                    view.Select(page, nidx);
            }
        }

        /// <summary>
        /// The menu is rebuilt on each call. Object commands appear only when something is
        /// selected, and text editing only for type 1.
        /// </summary>
        private ContextMenuStrip EditMenu()
        {
            ContextMenuStrip cm = new ContextMenuStrip
            {
                Renderer = new Win11.Renderer(), Font = App.F(9.5f), BackColor = App.Bar
            };
            PObj o = view.Selected;
            if (o != null)
            {
                if (o.Type == 1)
                {
                    // The page is captured when the menu is built, so the click edits that page
                    // even if the view has moved.
                    int pg = view.SelPage;
                    cm.Items.Add(new ToolStripMenuItem(Lng.T("Изменить текст…"), Win11.Glyph("\uE70F", App.Text), (s, e) => EditObjText(pg, o)) { ForeColor = App.Text, ShortcutKeyDisplayString = Lng.T("двойной щелчок") });
                }
                cm.Items.Add(new ToolStripMenuItem(Lng.T("Вырезать"), Win11.Glyph("\uE8C6", App.Text), (s, e) => ObjCopy(true)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+X" });
                cm.Items.Add(new ToolStripMenuItem(Lng.T("Копировать"), Win11.Glyph("\uE8C8", App.Text), (s, e) => ObjCopy(false)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+C" });
            }
            cm.Items.Add(new ToolStripMenuItem(Lng.T("Вставить"), Win11.Glyph("\uE77F", App.Text), (s, e) => ObjPaste()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+V" });
            if (o != null)
            {
                cm.Items.Add(new ToolStripMenuItem(Lng.T("Удалить"), Win11.Glyph("\uE74D", App.Text), (s, e) => ObjDelete()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Delete" });
                // Background removal is offered for type 3 objects and detected objects.
                if (o.Type == 3 || o.Detected)
                    cm.Items.Add(new ToolStripMenuItem(Lng.T("Убрать фон (прозрачный, как PNG)"), null, (s, e) => RemoveBg()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+B" });
                cm.Items.Add(new ToolStripSeparator());
                cm.Items.Add(new ToolStripMenuItem(Lng.T("На передний план"), null, (s, e) => ObjOrder(2)) { ForeColor = App.Text });
                cm.Items.Add(new ToolStripMenuItem(Lng.T("Вперёд"), null, (s, e) => ObjOrder(1)) { ForeColor = App.Text });
                cm.Items.Add(new ToolStripMenuItem(Lng.T("Назад"), null, (s, e) => ObjOrder(-1)) { ForeColor = App.Text });
                cm.Items.Add(new ToolStripMenuItem(Lng.T("На задний план"), null, (s, e) => ObjOrder(-2)) { ForeColor = App.Text });
            }
            cm.Items.Add(new ToolStripSeparator());
            // These two items only switch the view's tool; the actual work follows the next click
            // or drag.
            cm.Items.Add(new ToolStripMenuItem(Lng.T("Добавить текст здесь"), Win11.Glyph("\uE8D2", App.Text), (s, e) => { view.Mode = PageView.Tool.AddText; }) { ForeColor = App.Text });
            cm.Items.Add(new ToolStripMenuItem(Lng.T("Вырезать область со скана"), Win11.Glyph("\uE7A8", App.Text), (s, e) => { view.Mode = PageView.Tool.Region; }) { ForeColor = App.Text });
            return cm;
        }

        /// <summary>
        /// The page and rectangle are captured, and the items map to CutArea modes 2, 1 and 0.
        /// </summary>
        private ContextMenuStrip RegionMenu(int page, System.Drawing.RectangleF r)
        {
            return new ContextMenuStrip
            {
                Renderer = new Win11.Renderer(), Font = App.F(9.5f), BackColor = App.Bar,
                Items =
                {
                    new ToolStripMenuItem(Lng.T("Вырезать в отдельную картинку (на месте — белое)"), Win11.Glyph("\uE8C6", App.Text), (s, e) => CutArea(page, r, 2)) { ForeColor = App.Text },
                    new ToolStripMenuItem(Lng.T("Скопировать в отдельную картинку (скан не меняется)"), Win11.Glyph("\uE8C8", App.Text), (s, e) => CutArea(page, r, 1)) { ForeColor = App.Text },
                    new ToolStripMenuItem(Lng.T("Только в буфер (вставить в другой файл — Ctrl+V)"), null, (s, e) => CutArea(page, r, 0)) { ForeColor = App.Text }
                }
            };
        }

        private void CutArea(int page, System.Drawing.RectangleF r, int how)   // 0 - to the clipboard, 1 - separate picture, 2 - separate picture + erase
        {
            if (doc == null) return;
            // The region is cleared before any check, so it disappears even when SignCheck later
            // refuses.
            view.ClearRegion();
            if (how == 0)
            {
                try
                {
                    // The clipboard-only copy carries no position, so paste puts it next to the
                    // selection or at the visible centre.
                    objClip = new ObjClip { Type = 3, Bmp = doc.RenderRegion(page, r, 300), Size = r.Size };
                    ToWindowsClipboard(objClip);
                    objClipSeq = SafeSeq();
                    Status(Lng.T("Область скопирована картинкой 300 dpi · Ctrl+V — вставить на любой лист, в любую вкладку"));
                }
                catch (Exception ex) { Error("Не удалось скопировать область", ex); }
                view.Mode = PageView.Tool.Edit;
                return;
            }
            if (!SignCheck()) return;
            int idx = -1;
            ObjClip clip = null;
            // CutRegion erases the source only for mode 2. The clip it returns may be null, and it
            // goes to both clipboards only when present.
            if (Edit(() => { idx = doc.CutRegion(page, r, how == 2, out clip); return page; },
                how == 2 ? Lng.T("Вырезано в отдельную картинку — тяните её, Ctrl+X / Ctrl+C — в другой файл")
                         : Lng.T("Скопировано в отдельную картинку поверх скана"), true))
            {
                if (clip != null) { objClip = clip; ToWindowsClipboard(clip); objClipSeq = SafeSeq(); }
                view.Mode = PageView.Tool.Edit;
                view.Select(page, idx);
            }
        }

        /// <summary>
        /// The button actions read view.RegPage and view.RegRect when clicked, so one panel serves
        /// every region.
        /// </summary>
        private void BuildRegionPanel()
        {
            regionPanel.BackColor = App.Bar;
            regionPanel.Padding = new Padding(App.S(6));
            FlowLayoutPanel fl = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, BackColor = App.Bar };
            // mk builds a flat button; main gives bold text on the accent colour.
            Func<string, bool, Action, Button> mk = (t, main, a) =>
            {
                Button b = new Button { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat };
                b.Font = App.F(9.5f, main ? FontStyle.Bold : FontStyle.Regular);
                b.BackColor = main ? Theme.AccentOn : App.Panel;
                b.ForeColor = main ? Color.White : App.Text;
                b.Padding = new Padding(App.S(8), App.S(3), App.S(8), App.S(3));
                b.Margin = new Padding(App.S(3));
                b.FlatAppearance.BorderColor = main ? Theme.AccentOn : App.Line;
                b.Click += (s, e) => a();
                return b;
            };
            fl.Controls.Add(mk(Lng.T("Вырезать (Enter)"), true, () => CutArea(view.RegPage, view.RegRect, 2)));
            fl.Controls.Add(mk(Lng.T("Копировать поверх"), false, () => CutArea(view.RegPage, view.RegRect, 1)));
            fl.Controls.Add(mk(Lng.T("В буфер (Ctrl+C)"), false, () => CutArea(view.RegPage, view.RegRect, 0)));
            fl.Controls.Add(mk(Lng.T("Отмена (Esc)"), false, () => view.ClearRegion()));
            regionPanel.Controls.Add(fl);
            // The padding adds 12 scaled pixels, 6 on each side, matching the panel's Padding.
            regionPanel.Size = fl.PreferredSize + new Size(App.S(12), App.S(12));
            // Draws a one-pixel accent border; the -1 keeps the right and bottom edges inside the
            // panel.
            regionPanel.Paint += (s, e) => { using (Pen p = new Pen(Theme.AccentOn)) e.Graphics.DrawRectangle(p, 0, 0, regionPanel.Width - 1, regionPanel.Height - 1); };
            view.Controls.Add(regionPanel);
        }

        /// <summary>
        /// An empty rectangle hides the panel. Otherwise the panel is placed under the region, or
        /// above it when there is no room, and clamped horizontally.
        /// </summary>
        private void PlaceRegionPanel(System.Drawing.Rectangle c)
        {
            if (c.IsEmpty) { regionPanel.Visible = false; lastRegion = c; return; }
            // An unchanged rectangle with the panel already visible needs no new layout.
            if (c == lastRegion && regionPanel.Visible) return;
            lastRegion = c;
            regionPanel.Size = regionPanel.Controls[0].PreferredSize + new Size(App.S(12), App.S(12));
            // X is clamped between 6 and the view width minus the panel width minus 30 (scaled).
            // In a view narrower than the panel plus 36, Max wins and X stays 6.
            int fx = Math.Max(App.S(6), Math.Min(view.ClientSize.Width - regionPanel.Width - App.S(30), c.X));
            int fy = c.Bottom + App.S(8);
            // If the panel would pass 10 px above the view's bottom edge, it flips above the
            // region, but never higher than 6.
            if (fy + regionPanel.Height > view.ClientSize.Height - App.S(10)) fy = Math.Max(App.S(6), c.Y - regionPanel.Height - App.S(8));
            regionPanel.Location = new System.Drawing.Point(fx, fy);
            regionPanel.Visible = true;
            // Brought to the front so that the page view's other child controls do not cover it.
            regionPanel.BringToFront();
        }
    }
}
