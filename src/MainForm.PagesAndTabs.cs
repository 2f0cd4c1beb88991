/*
 * Runs the page commands, undo and redo, saving, file opening and the document tabs for the main
 * form. Page commands read the selection from thumbs and pass Edit a delegate that changes doc and
 * returns a page index. When Edit returns true, the command selects the resulting pages. Undo and
 * Redo move whole-document byte snapshots between the undo and redo lists. Each tab holds a
 * document and its saved view state, and Switch is the one place where cur, the tab strip, view
 * and thumbs are repointed. Remote dispatches requests from outside the form by mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Restores the current page after rotating: keep is read before the edit, the delegate
        /// returns it, and on success thumbs is set back to it. delta goes to doc.Rotate unchanged.
        /// </summary>
        private void Rotate(int delta)
        {
            if (doc == null) { return; }
            // The selection is captured before the delegate, so the edit acts on the pages that
            // were selected when the command started.
            int[] pages = thumbs.Selected;
            int keep = view.CurrentPage;
            if (Edit(delegate { doc.Rotate(pages, delta); return keep; },
                     pages.Length == 1 ? Lng.T("Страница повёрнута") : PagesWord(pages.Length) + Lng.T(" повёрнуто")))
            { thumbs.SetCurrent(keep); }
        }
        private void DeletePages()
        {
            if (doc == null) { return; }
            int[] pages = thumbs.Selected;
            // Refuses when the selection covers every page, so the document keeps at least one
            // page. For example, with 5 of 5 selected only the message appears and no edit runs.
            if (pages.Length >= doc.Count)
            { MessageBox.Show(this, Lng.T("Нельзя удалить все страницы документа."), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The new selection is the first selected index, clamped to the last remaining page.
            // Example: deleting indices 8 and 9 of 10 leaves doc.Count 8, and Math.Min(8, 7)
            // selects index 7.
            int first = pages[0];
            if (Edit(delegate { doc.Delete(pages); return Math.Min(first, doc.Count - 1); }, Lng.T("Удалено: ") + PagesWord(pages.Length)))
            { thumbs.SelectRange(Math.Min(first, doc.Count - 1), 1); }
        }
        private void DuplicatePages()
        {
            if (doc == null) { return; }
            // A false result from SignCheck stops the command before anything is extracted or
            // changed.
            if (!SignCheck()) { return; }
            int[] src = thumbs.Selected;
            // last becomes the highest selected index, and the copies go right after it. For
            // example, selecting 2 and 5 inserts the copies at index 6.
            int last = src[0];
            foreach (int p in src) { if (p > last) { last = p; } }
            byte[] chunk;
            // Extraction runs before Edit, so a failure here shows an error and leaves the
            // document as it was.
            try { chunk = doc.ExtractBytes(src); }
            catch (Exception ex) { Error("Не удалось дублировать страницы", ex); return; }
            int at = last + 1;
            int added = 0;
            // added is set inside the delegate to the page count InsertBytes reports, and is read
            // only after Edit succeeds, to select exactly the inserted copies.
            if (Edit(delegate { added = doc.InsertBytes(chunk, at); return at; }, Lng.T("Дублировано: ") + PagesWord(src.Length)))
            { thumbs.SelectRange(at, added); }
        }
        private void ReversePages()
        {
            if (doc == null) { return; }
            List<int> sel = new List<int>(thumbs.Selected);
            sel.Sort();
            // Sorting puts sel in ascending order, which the span and mirror steps below rely on.
            // Fewer than two pages gives only a status hint.
            if (sel.Count < 2) { Status(Lng.T("Выделите хотя бы две страницы")); return; }
            if (!SignCheck()) { return; }
            int lo = sel[0];
            int hi = sel[sel.Count - 1];
            // The whole span from lo to hi is rebuilt. Unselected pages inside it keep their
            // slots, and the selected slots are filled in reverse.
            int span = hi - lo + 1;
            int[] order = new int[span];
            for (int i = 0; i < span; i++) { order[i] = lo + i; }
            // Example: sel {1,3,4} gives lo 1 and span 4. order starts as [1,2,3,4], and the loop
            // writes order[0]=4, order[2]=3, order[3]=1, giving [4,2,3,1], so page 2 stays in
            // place.
            for (int i = 0; i < sel.Count; i++) { order[sel[i] - lo] = sel[sel.Count - 1 - i]; }
            byte[] chunk;
            // The chunk is built from order before the edit, so a failure leaves the document
            // untouched.
            try { chunk = doc.ExtractBytesKeepOrder(order); }
            catch (Exception ex) { Error("Не удалось переставить страницы", ex); return; }
            int[] del = new int[span];
            for (int i = 0; i < span; i++) { del[i] = lo + i; }
            int[] newSel = sel.ToArray();
            // The edit deletes every index in the span and inserts the chunk at lo, which replaces
            // the span with its new sequence.
            if (Edit(delegate { doc.Delete(del); doc.InsertBytes(chunk, lo); return lo; }, Lng.T("Порядок выделенных страниц обратный")))
            { thumbs.SelectSet(newSel); }
        }
        private void StartCrop()
        {
            if (doc == null) { return; }
            // cropPending makes the next region drawn in the view go to CropRegion instead of its
            // usual handling.
            cropPending = true;
            view.Mode = PageView.Tool.Region;
            Status(Lng.T("Обведите, что оставить видимым. Край спрячется, буквы в файле останутся — это не «Закрасить»"));
        }
        private bool CropRegion(int page, RectangleF r)
        {
            // Returns false when no crop is pending, so the caller handles the region another way.
            // Every other path returns true, meaning the region was used up.
            if (!cropPending) { return false; }
            // The flag is cleared first, so only one region is taken per StartCrop.
            cropPending = false;
            view.ClearRegion();
            // A frame narrower or shorter than 4 units is rejected and the tool goes back to
            // Select.
            if (r.Width < 4 || r.Height < 4)
            { Status(Lng.T("Рамка слишком маленькая")); view.Mode = PageView.Tool.Select; return true; }
            if (!SignCheck()) { view.Mode = PageView.Tool.Select; return true; }
            if (Edit(delegate { doc.SetCrop(page, r); return page; }, Lng.T("Лист обрезан по рамке")))
            { view.Mode = PageView.Tool.Select; }
            return true;
        }
        private void MovePages(int[] pages, int dest)
        {
            // A false result from Move is thrown as an exception inside the delegate rather than
            // passing as a silent no-op. On success the moved pages are selected from dest
            // onwards.
            if (Edit(delegate { if (!doc.Move(pages, dest)) { throw new Exception(Lng.T("PDFium не переставил страницы")); } return dest; }, Lng.T("Перенесено: ") + PagesWord(pages.Length)))
            { thumbs.SelectRange(dest, pages.Length); }
        }
        private void InsertFiles(string[] files, int at)
        {
            if (doc == null) { return; }
            // at is clamped to 0..doc.Count. For example, -3 becomes 0, and 12 on a 10-page
            // document becomes 10, which appends.
            if (at < 0) { at = 0; }
            if (at > doc.Count) { at = doc.Count; }
            int insertAt = at;
            int added = 0;
            // The A4 setting is read once before the edit. It counts as on only when the stored
            // value equals "1", which is also the default.
            bool a4 = Cfg.Get("ОбъединениеA4", "1") == "1";
            if (Edit(delegate
            {
                int pos = insertAt;
                foreach (string f in files)
                {
                    // Each file is converted and inserted at pos, and pos advances by the pages it
                    // added, so the files keep their order. A 3-page file at 4 puts the next file
                    // at 7.
                    int n = doc.InsertBytes(Conv.ToPdf(f, a4), pos);
                    pos += n;
                    added += n;
                }
                return insertAt;
            }, Lng.T("Добавлено: ") + (files.Length == 1 ? Path.GetFileName(files[0]) : files.Length + Lng.T(" файла"))))
            { thumbs.SelectRange(insertAt, added); }
        }
        private void AddFilesDialog(int at)
        {
            // With no document open, adding files falls back to the open dialog.
            if (doc == null) { OpenDialog(); return; }
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = Conv.Filter;
                dlg.Title = at < 0 ? Lng.T("Добавить в конец: PDF, картинки, Word") : Lng.T("Вставить после выбранной страницы: PDF, картинки, Word");
                dlg.Multiselect = true;
                // A negative at means append, so the insert position becomes doc.Count.
                if (dlg.ShowDialog(this) == DialogResult.OK) { InsertFiles(dlg.FileNames, at < 0 ? doc.Count : at); }
            }
        }
        private void Extract()
        {
            if (doc == null) { return; }
            int[] pages = thumbs.Selected;
            // The range label uses the first and last selected entries, shown 1-based: indices
            // 2..5 become pages 3–6.
            string range = pages.Length == 1 ? Lng.T("стр. ") + (pages[0] + 1) : Lng.T("стр. ") + (pages[0] + 1) + "–" + (pages[pages.Length - 1] + 1);
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf");
                dlg.Title = Lng.T("Сохранить выбранные страницы");
                dlg.FileName = Path.GetFileNameWithoutExtension(doc.Path) + " (" + range + ").pdf";
                dlg.InitialDirectory = Path.GetDirectoryName(doc.Path);
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                // Extract writes only the chosen pages to the new file. The open document is not
                // changed, and errors are shown in a message.
                try { doc.Extract(pages, dlg.FileName); Status(Lng.T("Сохранено: ") + Path.GetFileName(dlg.FileName)); }
                catch (Exception ex) { Error("Не удалось сохранить страницы", ex); }
            }
        }
        private void Undo()
        {
            if (doc == null || undo.Count == 0) { return; }
            try
            {
                // The current state is serialised onto redo before the last undo snapshot is
                // loaded. The snapshot is then removed from undo.
                redo.Add(doc.ToBytes());
                int before = doc.Count;
                doc.Load(undo[undo.Count - 1]);
                undo.RemoveAt(undo.Count - 1);
                TrimUndo();
                // The document stays marked as modified after an undo, since its content no longer
                // matches what was loaded or saved.
                doc.Modified = true;
                // If the page count is unchanged, the view is refreshed in place. Otherwise it is
                // rebuilt at the current page.
                if (doc.Count == before) { RefreshKeep(); } else { Refresh(view.CurrentPage); }
                Status(Lng.T("Отменено"));
            }
            catch (Exception ex) { Error("Не удалось отменить", ex); }
        }
        private void Redo()
        {
            if (doc == null || redo.Count == 0) { return; }
            try
            {
                // Mirrors Undo: the current state goes onto undo, and the last redo snapshot is
                // loaded and removed.
                undo.Add(doc.ToBytes());
                int before = doc.Count;
                doc.Load(redo[redo.Count - 1]);
                redo.RemoveAt(redo.Count - 1);
                TrimUndo();
                doc.Modified = true;
                if (doc.Count == before) { RefreshKeep(); } else { Refresh(view.CurrentPage); }
                Status(Lng.T("Повторено"));
            }
            catch (Exception ex) { Error("Не удалось повторить", ex); }
        }
        private bool Save(bool asNew)
        {
            if (doc == null) { return false; }
            string path = doc.Path;
            // A plain save of an unmodified document whose file exists writes nothing and returns
            // true, so ConfirmTab treats it as saved.
            if (!asNew && !doc.Modified && File.Exists(path)) { Status(Lng.T("Изменений нет — файл не переписывался")); return true; }
            if (asNew)
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf|Картинки PNG — каждая страница файлом (*.png)|*.png|Картинки JPEG — каждая страница файлом (*.jpg)|*.jpg");
                    dlg.Title = Lng.T("Сохранить как");
                    dlg.FileName = Path.GetFileName(doc.Path);
                    dlg.InitialDirectory = Path.GetDirectoryName(doc.Path);
                    if (dlg.ShowDialog(this) != DialogResult.OK) { return false; }
                    path = dlg.FileName;
                    // An image filter or a .png/.jpg name sends the export to SaveAsImages. It
                    // returns false and leaves the document's path and modified flag unchanged.
                    if (dlg.FilterIndex > 1 || path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        // If no image extension was typed, one is added from the filter: index 2
                        // gives .png, any other gives .jpg. For example, "report" with filter 3
                        // becomes "report.jpg".
                        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                        { path = Path.ChangeExtension(path, dlg.FilterIndex == 2 ? ".png" : ".jpg"); }
                        SaveAsImages(path);
                        return false;
                    }
                }
            }
            try
            {
                // Serialising and writing run under Bg.Go with progress steps. A false Step result
                // throws OperationCanceledException, and that surfaces as r.Cancelled.
                Bg.Box<byte[]> r = Bg.Go<byte[]>(this, Lng.T("Сохранение"), Lng.T("Сохраняю…"), delegate(Bg.Run run)
                {
                    if (!run.Step(0, 0, Lng.T("Сохраняю…"))) { throw new OperationCanceledException(); }
                    byte[] b = doc.ToFileBytes();
                    if (!run.Step(1, 2, Lng.T("Записываю файл…"))) { throw new OperationCanceledException(); }
                    PdfDoc.WriteFileSafe(path, b);
                    return b;
                });
                if (r.Cancelled) { Status(Lng.T("Сохранение остановлено")); return false; }
                if (r.Error != null) { throw r.Error; }
                // Path, size and the modified flag are updated only after the bytes are written.
                // FileSize is the length of the bytes returned.
                doc.Path = path;
                doc.FileSize = r.Value.Length;
                doc.Modified = false;
                AddRecent(path);
                UpdateUi();
                Status(Lng.T("Сохранено"));
                return true;
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                // For a plain save, a write or access error offers Save As by calling Save(true).
                // Other errors, and errors during Save As, only show a message.
                if (!asNew && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    if (MessageBox.Show(this, Lng.T("Не удалось записать файл — возможно, он открыт в другой программе или папка защищена от записи.\n\n") + ex.Message + Lng.T("\n\nСохранить под другим именем?"), "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { return Save(true); }
                    return false;
                }
                Error("Не удалось сохранить", ex);
                return false;
            }
        }
        private bool ConfirmTab(DocTab t)
        {
            // A null or unmodified tab needs no prompt. A modified tab is shown first so the user
            // sees which document is being asked about.
            if (t == null || !t.Doc.Modified) { return true; }
            if (t != cur) { Switch(t); }
            DialogResult r = MessageBox.Show(this, Lng.T("Сохранить изменения в «") + t.Name + "»?", "Construct PDF", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) { return false; }
            // Yes returns the result of saving, No returns true and Cancel returns false, so
            // callers stop only on Cancel or a failed save.
            return r != DialogResult.Yes || Save(false);
        }
        private bool ConfirmAll()
        {
            // The loop runs over a copy of tabs, so the enumeration stays valid if tabs changes
            // during a prompt. It stops at the first refusal.
            foreach (DocTab t in new List<DocTab>(tabs)) { if (!ConfirmTab(t)) { return false; } }
            return true;
        }
        public void Remote(string mode, string[] files)
        {
            if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
            Activate();
            BringToFront();
            if (mode == "merge")
            {
                // Existing files are added to mergePending once each. If the merge dialog is open
                // and not working, they go straight into it. While it is working, they wait in
                // mergePending.
                foreach (string f in files) { if (File.Exists(f) && !mergePending.Contains(f)) { mergePending.Add(f); } }
                if (mergeDlg != null && !mergeDlg.IsDisposed)
                {
                    if (!mergeDlg.Working)
                    {
                        List<string> later = new List<string>(mergePending);
                        mergePending.Clear();
                        mergeTimer.Stop();
                        mergeDlg.AddLate(later);
                    }
                    return;
                }
                // Stopping and starting the timer on each merge request pushes its tick back past
                // the latest request.
                mergeTimer.Stop();
                mergeTimer.Start();
                return;
            }
            if (mode == "shrink")
            {
                // Each file is copied into one, so every deferred call gets its own path.
                foreach (string f in files) { if (File.Exists(f)) { string one = f; BeginInvoke(new Action(delegate { ShrinkFile(one); })); } }
                return;
            }
            if (mode == "word" || mode == "submit" || mode == "unlock")
            {
                string m = mode;
                // The files are taken in turn in one deferred call, after the request returns:
                // each file's tab is opened and acted on only once the action before has ended,
                // as a dialog's own loop would otherwise run the next file's action inside it.
                BeginInvoke(new Action(delegate
                {
                    foreach (string one in files)
                    {
                        if (!File.Exists(one)) { continue; }
                        OpenFile(one);
                        // If opening did not leave a document, this file's action is skipped.
                        if (doc == null) { continue; }
                        if (m == "word") { SaveToWord(); }
                        else if (m == "submit") { SubmitStart(); }
                        else { UnlockPdf(); }
                    }
                }));
                return;
            }
            // Any other mode only opens each existing file.
            foreach (string f in files) { if (File.Exists(f)) { OpenFile(f); } }
        }
        private void RunMerge()
        {
            if (mergePending.Count == 0) { return; }
            // mergePending is copied and cleared before the dialog opens, so requests arriving
            // during it build up separately.
            List<string> files = new List<string>(mergePending);
            mergePending.Clear();
            MergeFiles(files);
        }
        private void MergeFiles(IEnumerable<string> input)
        {
            using (MergeDialog dlg = new MergeDialog(input))
            {
                // mergeDlg points to the open dialog so Remote can add late files. The finally
                // block clears it and restarts the timer if files are still pending.
                mergeDlg = dlg;
                try
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                    Status(Lng.T("Объединено: ") + dlg.Files.Length + " " + ThumbList.Plural(dlg.Files.Length, Lng.T("файл"), Lng.T("файла"), Lng.T("файлов")) + ", " + PagesWord(dlg.Pages));
                    if (dlg.OpenAfter) { OpenFile(dlg.OutPath); }
                }
                finally
                {
                    mergeDlg = null;
                    if (mergePending.Count > 0) { mergeTimer.Stop(); mergeTimer.Start(); }
                }
            }
        }
        private void Switch(DocTab t)
        {
            // Switching to the tab already shown does nothing. A null tab clears the view and
            // thumbnails.
            if (t == cur && t != null) { return; }
            // The outgoing tab's view state is stored so returning to it restores its position.
            if (cur != null) { cur.State = view.GetState(); }
            cur = t;
            tabStrip.Current = t;
            view.SetDoc(t != null ? t.Doc : null, t != null ? t.State : null);
            thumbs.SetDoc(t != null ? t.Doc : null);
            tabStrip.Invalidate();
            UpdateUi();
            view.Focus();
            // Any error from HasForm is ignored. It only skips the form-field hint.
            try { if (t != null && t.Doc.HasForm) { Status(Lng.T("В документе есть поля формы — щёлкните по полю и заполняйте (Tab — следующее поле, Esc — закончить)")); } } catch { }
        }
        private void CloseTab(DocTab t)
        {
            if (t == null || !ConfirmTab(t)) { return; }
            // The index is taken before removal, so the tab that now sits at it, or the last tab,
            // becomes current. For example, closing C in [A,B,C] gives Math.Min(2, 1) = 1, which
            // is B.
            int idx = tabs.IndexOf(t);
            tabs.Remove(t);
            if (t == cur)
            {
                // cur is cleared first so Switch neither returns early nor stores view state into
                // the removed tab.
                cur = null;
                Switch(tabs.Count == 0 ? null : tabs[Math.Min(idx, tabs.Count - 1)]);
            }
            // The document is disposed only after the view and thumbnails have been switched away
            // from it.
            t.Doc.Dispose();
            tabStrip.Invalidate();
            UpdateUi();
        }
        private void NextTab(int dir)
        {
            if (tabs.Count < 2) { return; }
            int i = tabs.IndexOf(cur);
            // Adding tabs.Count before the second modulo keeps the index non-negative. Example: i
            // 0, dir -1, 3 tabs gives ((-1 % 3) + 3) % 3 = 2, the last tab.
            Switch(tabs[((i + dir) % tabs.Count + tabs.Count) % tabs.Count]);
        }
        private void UpdateUi()
        {
            // Errors from BmReload are ignored so the buttons and title still update.
            try { BmReload(false); } catch { }
            bool has = doc != null;
            undoBtn.Enabled = has && undo.Count > 0;
            redoBtn.Enabled = has && redo.Count > 0;
            saveBtn.Enabled = has;
            printBtn.Enabled = has;
            foreach (ToolStripItem it in sideTools.Items) { it.Enabled = has; }
            // The window title starts with a dot marker while the document has unsaved changes.
            Text = has ? (doc.Modified ? "● " : "") + Path.GetFileName(doc.Path) + " — Construct PDF" : "Construct PDF";
            tabStrip.Invalidate();
        }
        private void Status(string t)
        {
            status.Text = t;
            // Restarting the timer measures its period from the latest message.
            statusTimer.Stop();
            statusTimer.Start();
        }
        public void ShowStatus(string t) { Status(t); }
        private void Error(string what, Exception ex)
        { MessageBox.Show(this, Lng.T(what) + Lng.T(".\n\nПричина: ") + ex.Message, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        private static string[] PdfFrom(IDataObject d)
        {
            string[] all = d.GetData(DataFormats.FileDrop) as string[];
            if (all == null) { return null; }
            List<string> pdf = new List<string>();
            foreach (string f in all) { if (Conv.Supported(f)) { pdf.Add(f); } }
            // Returns null rather than an empty array when no dropped file is supported, which is
            // what callers check for.
            return pdf.Count > 0 ? pdf.ToArray() : null;
        }
        private void DropOnView(DragEventArgs e)
        {
            string[] files = PdfFrom(e.Data);
            if (files == null) { return; }
            // With no document open, only the first dropped file is opened.
            if (doc == null) { OpenFile(files[0]); return; }
            ContextMenuStrip menu = new ContextMenuStrip { Renderer = new Win11.Renderer(), Font = App.F(9.5f), BackColor = App.Bar, Items =
            {
                new ToolStripMenuItem(files.Length == 1 ? Lng.T("Открыть в новой вкладке") : Lng.T("Открыть во вкладках (") + files.Length + ")", null, delegate { foreach (string f in files) { OpenFile(f); } }) { ForeColor = App.Text },
                new ToolStripMenuItem(Lng.T("Добавить в конец документа"), null, delegate { InsertFiles(files, doc.Count); }) { ForeColor = App.Text },
                new ToolStripMenuItem(Lng.T("Вставить после страницы ") + (view.CurrentPage + 1), null, delegate { InsertFiles(files, view.CurrentPage + 1); }) { ForeColor = App.Text } } };
            // DragEventArgs gives screen coordinates, which is what ContextMenuStrip.Show expects
            // here.
            menu.Show(new Point(e.X, e.Y));
        }
        private void ApplyZoomText(string t)
        {
            // The preset names are compared with their translated text, so they must match what
            // ShowZoom writes.
            if (t == Lng.T("По ширине")) { view.SetFit(PageView.FitMode.Width); return; }
            if (t == Lng.T("Страница целиком")) { view.SetFit(PageView.FitMode.Page); return; }
            if (t == Lng.T("Две страницы")) { view.SetSpread(); return; }
            float v;
            // Otherwise the text is read as a percentage with or without "%": "150 %" sets zoom
            // 1.5. Values that do not parse or are not positive are ignored.
            if (float.TryParse(t.Replace("%", "").Trim(), out v) && v > 0) { view.SetZoom(v / 100f, null); }
        }
        private void ShowZoom()
        {
            // Two-page mode shows its name only together with fit-to-width. Otherwise the rounded
            // percentage is shown, so zoom 1.234 shows "123 %".
            zoomBtn.Text = view.Spread && view.Fit == PageView.FitMode.Width ? Lng.T("Две страницы") : view.Fit == PageView.FitMode.Width ? Lng.T("По ширине") : view.Fit == PageView.FitMode.Page ? Lng.T("Страница целиком") : Math.Round(view.Zoom * 100) + " %";
        }
        private void OpenDialog()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = Conv.Filter;
                dlg.Title = Lng.T("Открыть: PDF, картинки, Word, Excel");
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) == DialogResult.OK) { foreach (string f in dlg.FileNames) { OpenFile(f); } }
            }
        }
        public void OpenFile(string path)
        {
            // The path is made absolute so the duplicate check compares like with like. If that
            // fails, the path is used as given.
            try { path = Path.GetFullPath(path); } catch { }
            foreach (DocTab t in tabs)
            { if (string.Equals(t.Doc.Path, path, StringComparison.OrdinalIgnoreCase)) { Switch(t); return; } }
            PdfDoc d;
            try
            {
                Cursor = Cursors.WaitCursor;
                if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && Conv.Supported(path))
                {
                    string pdf = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".pdf");
                    // A converted file gets a PDF name beside the source, trying "name (2).pdf"
                    // upward while n stays under 100. For example, scan.jpg with scan.pdf present
                    // gives "scan (2).pdf". Nothing is written until the user saves.
                    for (int n = 2; File.Exists(pdf) && n < 100; n++) { pdf = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (" + n + ").pdf"); }
                    d = new PdfDoc(pdf, Conv.ToPdf(path, Cfg.Get("ОбъединениеA4", "1") == "1"));
                    Status(Lng.T("Превращено в PDF — сохраните: Ctrl+S → ") + Path.GetFileName(pdf));
                }
                else
                { d = OpenWithPassword(path); }
                // A null result from OpenWithPassword ends the open quietly.
                if (d == null) { Cursor = Cursors.Default; return; }
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, Lng.T("Не удалось открыть файл:\n") + path + Lng.T("\n\nПричина: ") + ex.Message, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.Default;
            DocTab t2 = new DocTab { Doc = d };
            // The new tab goes right after the current one, or at the end when no tab is current.
            int at = cur != null ? tabs.IndexOf(cur) + 1 : tabs.Count;
            tabs.Insert(at, t2);
            Switch(t2);
            // Only paths that exist on disk go into the recent list, so an unsaved converted
            // document is left out.
            if (File.Exists(d.Path)) { AddRecent(d.Path); }
        }
        private void GoToDialog()
        {
            if (doc == null) { return; }
            using (Form dlg = new Form { FormBorderStyle = FormBorderStyle.FixedToolWindow, Text = Lng.T("Перейти к странице"), StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(App.S(240), App.S(80)), BackColor = App.Bar, ForeColor = App.Text, Font = App.F(9.5f), ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false })
            {
                TextBox tb = new TextBox { Text = (view.CurrentPage + 1).ToString(), Bounds = new Rectangle(App.S(12), App.S(14), App.S(80), App.S(26)), BackColor = App.Input, ForeColor = App.Text };
                Label lb = new Label { Text = Lng.T("из ") + doc.Count, Bounds = new Rectangle(App.S(100), App.S(17), App.S(120), App.S(24)), ForeColor = App.TextDim };
                Button ok = new Button { Text = Lng.T("Перейти"), DialogResult = DialogResult.OK, Bounds = new Rectangle(App.S(130), App.S(46), App.S(98), App.S(28)) };
                dlg.Controls.AddRange(new Control[] { tb, lb, ok });
                dlg.AcceptButton = ok;
                tb.SelectAll();
                int p;
                // The typed number is 1-based and is passed to GoTo minus one. Text that is not a
                // number does nothing.
                if (dlg.ShowDialog(this) == DialogResult.OK && int.TryParse(tb.Text.Trim(), out p)) { view.GoTo(p - 1); }
            }
        }
        /// <summary>
        /// True when a TextBox has focus, or when the active control is a ToolStrip that is not
        /// focused itself.
        /// </summary>
        private bool TypingInBox { get { return ActiveControl is TextBox || (ActiveControl is ToolStrip && !((ToolStrip)ActiveControl).Focused); } }
    }
}
