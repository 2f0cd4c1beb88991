/*
 * Runs the main window's commands for numbering a batch of PDFs in sequence, putting text on every
 * page, turning a virtual printer on or off, password encryption, redaction, scanning, size
 * reduction and digital signing. Most commands work the same way: check for an open document, read
 * options from a modal form, switch to the wait cursor for the slow work, then report through
 * Status, Error or a message box. Changes to the open document go through Edit, or, for redaction,
 * through a byte snapshot that becomes the undo entry. Commands that produce copies write new
 * files beside the source and leave it unchanged. Redaction and stamp placement take two steps: a
 * start method sets redactPending or signPending and puts the view in region mode, and
 * RedactRegion or SignRegion then uses the rectangle the user draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    internal partial class MainForm : Form
    {
        // ------- пакетная нумерация -------
        private void NumberBatch()
        {
            // Files are numbered in the order the dialog returns them, and BatchNumForm receives
            // the count of chosen files.
            string[] files;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = Lng.T("Документы PDF (*.pdf)|*.pdf");
                dlg.Multiselect = true;
                dlg.Title = Lng.T("Файлы по порядку нумерации");
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                files = dlg.FileNames;
            }

            string prefix;
            int startNo, digits;
            using (BatchNumForm form = new BatchNumForm(files.Length))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                prefix = form.PrefixText;
                startNo = form.StartNo;
                digits = form.Digits;
            }

            // The first pass only opens each file and adds up its pages, so the last number of the
            // whole run is known before any copy is written. Files that need a password or throw
            // while opening are left out without a message and are counted later as not opened.
            int totalPages = 0;
            List<string> opened = new List<string>();
            foreach (string path in files)
            {
                try
                {
                    using (PdfDoc pdf = new PdfDoc(path))
                    {
                        if (pdf.Password != null)
                            continue;
                        totalPages += pdf.Count;
                        opened.Add(path);
                    }
                }
                catch { }
            }
            if (opened.Count == 0)
            {
                Status(Lng.T("Ни один файл не открылся"));
                return;
            }

            // failed counts only files that did not open in the first pass. A copy that fails in
            // the second pass appears in the report and does not add to done.
            int failed = files.Length - opened.Count;
            int next = startNo;
            int done = 0;
            StringBuilder report = new StringBuilder();
            try
            {
                Cursor = Cursors.WaitCursor;
                foreach (string src in opened)
                {
                    string copy = null;
                    try
                    {
                        copy = NumberedPath(src);
                        // With overwrite set to false, File.Copy throws if the target already
                        // exists, and the catch below records the error for that file.
                        File.Copy(src, copy, false);
                        // The value returned for one file becomes the starting number for the
                        // next, so numbering runs on across files. The third argument is the final
                        // number of the run: start 1 with files of 3 and 2 pages gives 1 + 5 - 1 =
                        // 5.
                        next = NumberCopy(copy, next, startNo + totalPages - 1, prefix, digits);
                        done++;
                        report.Append("  ✔ ").Append(Path.GetFileName(copy)).Append('\n');
                    }
                    catch (Exception ex)
                    {
                        // A partly numbered copy is deleted, so only finished copies remain. A
                        // failed delete is ignored so the report still gets the original error.
                        try
                        {
                            if (copy != null && File.Exists(copy))
                                File.Delete(copy);
                        }
                        catch { }
                        report.Append("  ⚠ ").Append(Path.GetFileName(src)).Append(" — ").Append(ex.Message).Append('\n');
                    }
                }
            }
            finally
            {
                // The cursor is reset in finally, so an exception that escapes the loop cannot
                // leave the wait cursor showing.
                Cursor = Cursors.Default;
            }

            Status(Lng.T("Пронумеровано файлов: ") + done + (failed > 0 ? Lng.T(", не открылось: ") + failed : ""));
            // The warning icon appears only when a file that did open failed in the second pass.
            // Files that never opened are shown only in the status line.
            MessageBox.Show(this, Lng.T("Номера в копиях рядом с исходными файлами. Исходники не изменены.\n\n") + report.ToString(),
                "Construct PDF", MessageBoxButtons.OK,
                done < opened.Count ? MessageBoxIcon.Exclamation : MessageBoxIcon.Asterisk);
        }

        // ------- надпись на всех листах -------
        private void MarkPages()
        {
            if (doc == null)
            {
                Status(Lng.T("Откройте PDF"));
                return;
            }

            string text;
            int pos;
            float size, margin;
            bool pale, asCopy;
            using (MarkForm form = new MarkForm())
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                text = form.Words;
                pos = form.Place;
                size = form.SizePt;
                margin = form.MarginPt;
                pale = form.Pale;
                asCopy = form.AsCopy;
            }

            // This list of every page index is used only when the open document is edited in
            // place. The copy branch builds its own list from the copy's page count.
            int[] pages = new int[doc.Count];
            for (int i = 0; i < pages.Length; i++)
                pages[i] = i;

            if (asCopy)
            {
                // A copy is made from the file on disk, so a document with no path, or one whose
                // file is missing, cannot be copied.
                if (string.IsNullOrEmpty(doc.Path) || !File.Exists(doc.Path))
                {
                    Status(Lng.T("Сначала сохраните файл — копию класть некуда"));
                    return;
                }
                string copy = null;
                try
                {
                    copy = MarkedPath(doc.Path);
                    File.Copy(doc.Path, copy, false);
                    using (PdfDoc pdf = new PdfDoc(copy))
                    {
                        // A copy of a password-protected file keeps that protection. The thrown
                        // message asks for the text to be added to the open document instead, and
                        // the catch deletes the copy.
                        if (pdf.Password != null)
                            throw new Exception(Lng.T("файл с паролем — напишите надпись в этот документ"));
                        int[] all = new int[pdf.Count];
                        for (int i = 0; i < all.Length; i++)
                            all[i] = i;
                        pdf.AddOverlay(all, text, pos, size, margin, pale);
                        // The result is written back over the copy. The source path is never
                        // written in this branch.
                        PdfDoc.WriteFileSafe(copy, pdf.ToFileBytes());
                    }
                    Status(Lng.T("Надпись в копии: ") + Path.GetFileName(copy) + Lng.T(". Исходный файл не изменён"));
                }
                catch (Exception ex)
                {
                    // A half-written copy is removed. A failed delete is ignored so the error
                    // dialog still shows the real cause.
                    try
                    {
                        if (copy != null && File.Exists(copy))
                            File.Delete(copy);
                    }
                    catch { }
                    Error("Не удалось записать копию", ex);
                }
                // The copy branch always returns here, so the open document stays unchanged.
                return;
            }

            // Edits to the open document must first pass SignCheck. When it returns false, nothing
            // changes.
            if (!SignCheck())
                return;
            // Edit runs the change and gets back the page to show afterwards. The label describes
            // the action and differs for the pale variant.
            Edit(() =>
            {
                doc.AddOverlay(pages, text, pos, size, margin, pale);
                return view.CurrentPage;
            }, pale ? Lng.T("Бледная надпись на всех листах") : Lng.T("Колонтитул на всех листах"));
        }

        /// <summary>
        /// Returns the first free path beside src, trying " (надпись)", then " (надпись 2)" and so
        /// on up to " (надпись 1000)", because n = 0 gets no number and n = k gets k + 1.
        /// </summary>
        private static string MarkedPath(string src)
        {
            string dir = Path.GetDirectoryName(src);
            string name = Path.GetFileNameWithoutExtension(src);
            for (int n = 0; n < 1000; n++)
            {
                string suffix = n == 0 ? Lng.T(" (надпись)") : Lng.T(" (надпись ") + (n + 1) + ")";
                string stem = name;
                string file = stem + suffix + ".pdf";
                // The stem loses one character at a time until the file name is at most 85
                // characters and at most 160 UTF-8 bytes. Cyrillic letters take two bytes each, so
                // a long Cyrillic name usually reaches the byte limit first. At least one stem
                // character always remains.
                while (stem.Length > 1 && (file.Length > 85 || Encoding.UTF8.GetByteCount(file) > 160))
                {
                    // TrimEnd drops spaces left at the cut, so the name never has a space before
                    // the suffix added to a space.
                    stem = stem.Substring(0, stem.Length - 1).TrimEnd();
                    file = stem + suffix + ".pdf";
                }
                string path = Path.Combine(dir, file);
                if (!File.Exists(path))
                    return path;
            }
            // If all 1000 candidates exist, the untrimmed first name is returned. The caller's
            // File.Copy with overwrite false then refuses to replace it.
            return Path.Combine(dir, name + " (надпись).pdf");
        }

        // ------- виртуальный принтер -------
        private void TogglePdfPrinter(bool on)
        {
            Cursor = Cursors.WaitCursor;
            string error;
            try
            {
                // Install and Remove return error text, or null on success. The cursor is reset
                // even if they throw.
                error = on ? VPrinter.Install() : VPrinter.Remove();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            if (error != null)
            {
                MessageBox.Show(this, error, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            Status(on ? Lng.T("Принтер «Construct PDF» установлен: «Печать» из любой программы откроет документ здесь") : Lng.T("Принтер «Construct PDF» удалён"));
        }

        // ------- защита паролем -------
        private void ProtectWithPassword()
        {
            if (doc == null)
                return;
            // Encryption changes the bytes a signature covers, so a signed document asks before it
            // goes on. Any answer except Yes stops.
            if (doc.SignatureCount > 0 && MessageBox.Show(this, Lng.T("В документе есть электронная подпись. После шифрования подпись станет недействительной.\n\nПродолжить?"),
                    "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;

            using (ProtectForm form = new ProtectForm())
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf");
                    // The suggested name and folder come from the current document's path, with a
                    // suffix added to the name.
                    dlg.FileName = Path.GetFileNameWithoutExtension(doc.Path) + Lng.T(" (защищён).pdf");
                    dlg.InitialDirectory = Path.GetDirectoryName(doc.Path);
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return;
                    try
                    {
                        Cursor = Cursors.WaitCursor;
                        // The document is serialized without its current security settings.
                        // PdfCrypt then applies the new user and owner passwords and the print,
                        // copy and edit permissions to those bytes.
                        byte[] plain = doc.ToBytesNoSecurity();
                        byte[] enc = PdfCrypt.Encrypt(plain, form.UserPwd, form.OwnerPwd, form.AllowPrint, form.AllowCopy, form.AllowEdit);
                        PdfDoc.WriteFileSafe(dlg.FileName, enc);
                        Status(Lng.T("Защищено паролем (AES-256): ") + Path.GetFileName(dlg.FileName) + Lng.T(" — открывается только по паролю"));
                        // The log records the size before and after encryption.
                        Log.Write("защита паролем: " + plain.Length + " → " + enc.Length + " байт");
                    }
                    catch (Exception ex)
                    {
                        Error("Не удалось защитить файл", ex);
                    }
                    finally
                    {
                        Cursor = Cursors.Default;
                    }
                }
            }
        }

        // ------- закрашивание -------
        private void RedactStart()
        {
            if (doc == null)
            {
                Status(Lng.T("Откройте документ"));
                return;
            }
            // redactPending makes RedactRegion accept drawn rectangles. It stays set after each
            // region, so several areas can be redacted one after another until the mode is left.
            redactPending = true;
            view.Mode = PageView.Tool.Region;
            Status(Lng.T("Обведите рамкой то, что закрасить (удаляется из файла по-настоящему) · можно несколько раз · Esc — закончить"));
        }

        /// <summary>
        /// Takes one drawn region while redaction is pending. It returns false when the region was
        /// not taken, and true when it was, even if SignCheck stopped the redaction.
        /// </summary>
        private bool RedactRegion(int page, RectangleF r)
        {
            if (!redactPending)
                return false;
            view.ClearRegion();
            regionPanel.Visible = false;
            // If SignCheck refuses, redaction mode ends completely and the view returns to
            // selection.
            if (!SignCheck())
            {
                redactPending = false;
                view.Mode = PageView.Tool.Select;
                return true;
            }
            // One rectangle on one page goes in as a single-entry map, the same form the search
            // path builds.
            ApplyRedact(new Dictionary<int, List<RectangleF>> { { page, new List<RectangleF> { r } } });
            // Region mode is set again after ApplyRedact, so the next rectangle can be drawn right
            // away.
            view.Mode = PageView.Tool.Region;
            return true;
        }

        private void RedactFindStart()
        {
            if (doc == null)
                return;
            using (RedactFindForm form = new RedactFindForm(doc))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                // Search hits are grouped by page, so each page is redacted once with all its
                // rectangles together.
                Dictionary<int, List<RectangleF>> byPage = new Dictionary<int, List<RectangleF>>();
                foreach (RedactFind.Hit hit in form.Chosen)
                {
                    List<RectangleF> rects;
                    if (!byPage.TryGetValue(hit.Page, out rects))
                        byPage[hit.Page] = rects = new List<RectangleF>();
                    rects.AddRange(hit.Rects);
                }
                if (SignCheck())
                    ApplyRedact(byPage);
            }
        }

        /// <summary>
        /// Redacts the given rectangles per zero-based page on a background task, checks the
        /// result, and then either keeps the change with an undo entry or reloads the document from
        /// a snapshot taken beforehand.
        /// </summary>
        private void ApplyRedact(Dictionary<int, List<RectangleF>> by)
        {
            if (doc == null)
                return;

            byte[] snap;
            // wasMod is kept so a rollback also restores the unsaved-changes flag to what it was.
            bool wasMod = doc.Modified;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The snapshot of the whole document is taken before any change. It is both the
                // rollback source and the undo step. If it cannot be made, no redaction is
                // attempted.
                snap = doc.ToBytes();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                Error("Не удалось подготовить отмену", ex);
                return;
            }

            List<RedactReport> reps = new List<RedactReport>();
            // firstPage is the first key in the map's enumeration order, used to redraw after an
            // exception. An empty map falls back to the current page.
            int firstPage = by.Count > 0 ? new List<int>(by.Keys)[0] : view.CurrentPage;
            PdfDoc.RedactResult result = null;
            try
            {
                // Progress shows pages counting from one: done = 0 of 4 displays "Лист 1 из 4…".
                Bg.Box<PdfDoc.RedactResult> box = Bg.Go<PdfDoc.RedactResult>(this, Lng.T("Закрасить"), Lng.T("Закрашиваю…"),
                    run => doc.RedactChecked(by, Color.Black,
                        (done, total) => run.Step(done, total, string.Format(Lng.T("Лист {0} из {1}…"), done + 1, total))));
                if (box.Error != null)
                    throw box.Error;
                // A cancel from the progress box, a missing result, or a result marked cancelled
                // all lead to the same rollback.
                if (box.Cancelled || box.Value == null || box.Value.Cancelled)
                {
                    RollbackRedact(snap, wasMod);
                    Status(Lng.T("Закрашивание не применено"));
                    return;
                }
                result = box.Value;
                reps = result.Reps;
                string left = result.Left;
                int imageFails = 0;
                foreach (RedactReport rep in reps)
                    imageFails += rep.ImageFail.Count;
                // Content still under the boxes (Left is not empty) or a Pass of zero rejects the
                // whole redaction. The snapshot is restored and RedactWhy explains which case
                // occurred.
                if (left.Length > 0 || result.Pass == 0)
                {
                    RollbackRedact(snap, wasMod);
                    string why = RedactWhy(result);
                    Status(why);
                    MessageBox.Show(this, why, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // Images that could not be redacted are deleted whole only after the user agrees.
                // Declining rolls back every change, including the parts that did succeed.
                if (imageFails > 0)
                {
                    Cursor = Cursors.Default;
                    if (!AskDropImage())
                    {
                        RollbackRedact(snap, wasMod);
                        Status(Lng.T("Закрашивание не применено"));
                        return;
                    }
                    Cursor = Cursors.WaitCursor;
                    foreach (RedactReport rep in reps)
                    {
                        if (rep.ImageFail.Count == 0)
                            continue;
                        // Object indices are sorted and deleted from the highest down, so lower
                        // indices still point to the right objects if DeleteObj shifts the ones
                        // after it.
                        List<int> objs = new List<int>(rep.ImageFail);
                        objs.Sort();
                        for (int i = objs.Count - 1; i >= 0; i--)
                            doc.DeleteObj(rep.Page, objs[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // The same restore as RollbackRedact, but it redraws at firstPage before the error
                // dialog.
                try { doc.Load(snap); }
                catch { }
                doc.Modified = wasMod;
                Cursor = Cursors.Default;
                Refresh(firstPage);
                Error("Действие не выполнено", ex);
                return;
            }

            Cursor = Cursors.Default;
            // Commit: the snapshot becomes the undo step. Redo is cleared because the history now
            // has a new branch, and TrimUndo runs on the enlarged list.
            undo.Add(snap);
            redo.Clear();
            TrimUndo();
            RefreshKeep();

            int chars = 0, images = 0, rasters = 0;
            foreach (RedactReport rep in reps)
            {
                chars += rep.Chars;
                images += rep.Images;
                rasters += rep.Rasters;
            }

            // A second notice appears only when some pages were turned into images (AsImage) or a
            // recognition layer next to a box was removed.
            if (result != null && (result.AsImage.Count > 0 || result.OcrDrop))
            {
                StringBuilder msg = new StringBuilder();
                if (result.AsImage.Count > 0)
                {
                    List<string> nums = new List<string>();
                    // Page indices are shown starting from one.
                    foreach (int p in result.AsImage)
                        nums.Add((p + 1).ToString());
                    msg.Append(Lng.T("Закрашено. Чтобы под плашкой точно ничего не осталось, лист ")).Append(string.Join(", ", nums.ToArray()))
                       .Append(Lng.T(" сохранён картинкой: текст на нём больше не выделяется и не ищется.\n\nЕсли нужен текст — «Распознать текст» на этом листе."));
                    foreach (KeyValuePair<int, int> dpi in result.Dpi)
                    {
                        // Only resolutions from 1 to 189 are mentioned. A value of 0 or 190 and
                        // above adds no line.
                        if (dpi.Value > 0 && dpi.Value < 190)
                            msg.Append("\n").Append(string.Format(Lng.T("Лист {0} сохранён картинкой {1} точек на дюйм."), dpi.Key + 1, dpi.Value));
                    }
                }
                if (result.OcrDrop)
                {
                    if (msg.Length > 0)
                        msg.Append("\n\n");
                    msg.Append(Lng.T("Рядом с плашкой убран слой распознавания — при необходимости «Распознать текст» заново."));
                }
                MessageBox.Show(this, msg.ToString(), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            // Image and raster counts are added only when they are not zero. The letter count is
            // always shown.
            Status(Lng.T("Закрашено: букв удалено ") + chars
                + (images > 0 ? Lng.T(", картинок исправлено ") + images : "")
                + (rasters > 0 ? " (" + rasters + Lng.T(" слов(а) оставлены картинкой)") : "")
                + Lng.T(" · Ctrl+Z — отменить · сохраните файл"));
        }

        /// <summary>
        /// Turns the Why code into a message. Any other code, null included, gets the leftover-text
        /// message. If FailPages holds 0 and 2, the message is prefixed "Лист 1, 3."; with no
        /// failed pages it is returned as is.
        /// </summary>
        private static string RedactWhy(PdfDoc.RedactResult rr)
        {
            string why;
            switch (rr.Why)
            {
                case "block":
                    why = Lng.T("Под плашкой остался блок — закрашивание не применено");
                    break;
                case "curves":
                    why = Lng.T("Под плашкой остались кривые — закрашивание не применено");
                    break;
                case "field":
                    why = Lng.T("Под плашкой осталось поле — закрашивание не применено");
                    break;
                case "rotated":
                    why = Lng.T("Повёрнутый лист не удалось сохранить картинкой — закрашивание не применено");
                    break;
                case "memory":
                    why = Lng.T("Не хватило памяти — закрашивание не применено");
                    break;
                case "fail":
                    why = Lng.T("Сбой закрашивания — не применено");
                    break;
                default:
                    why = Lng.T("Под плашкой остался текст — закрашивание не применено");
                    break;
            }
            if (rr.FailPages == null || rr.FailPages.Count == 0)
                return why;
            List<string> nums = new List<string>();
            foreach (int p in rr.FailPages)
                nums.Add((p + 1).ToString());
            return string.Format(Lng.T("Лист {0}. {1}"), string.Join(", ", nums.ToArray()), why);
        }

        /// <summary>
        /// Reloads the snapshot and ignores load errors, then restores the Modified flag, resets
        /// the cursor and redraws the view.
        /// </summary>
        private void RollbackRedact(byte[] snap, bool wasMod)
        {
            try { doc.Load(snap); }
            catch { }
            doc.Modified = wasMod;
            Cursor = Cursors.Default;
            RefreshKeep();
        }

        /// <summary>
        /// Builds a small modal dialog in code. It returns true only when "delete whole image" is
        /// chosen. Enter picks that button, while Esc or closing the window counts as cancel.
        /// </summary>
        private bool AskDropImage()
        {
            using (Form form = new Form())
            {
                form.Text = "Construct PDF";
                form.Font = App.F(9.5f);
                form.BackColor = App.Bar;
                form.ForeColor = App.Text;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.AutoScaleMode = AutoScaleMode.None;
                // Sizes pass through App.S, and AutoScaleMode.None stops the form from scaling
                // them a second time.
                int width = App.S(520f);
                int pad = App.S(16f);
                form.Controls.Add(new Label
                {
                    Text = Lng.T("Картинку под плашкой не удалось закрасить."),
                    ForeColor = App.Text,
                    Bounds = new Rectangle(pad, App.S(16f), width - 2 * pad, App.S(40f))
                });
                Button drop = new Button
                {
                    Text = Lng.T("Удалить картинку целиком"),
                    FlatStyle = FlatStyle.System,
                    DialogResult = DialogResult.OK,
                    Bounds = new Rectangle(pad, App.S(64f), App.S(250f), App.S(32f))
                };
                // The cancel button is aligned to the right margin, starting pad plus its own
                // width in from the dialog's right edge.
                Button cancel = new Button
                {
                    Text = Lng.T("Отмена"),
                    FlatStyle = FlatStyle.System,
                    DialogResult = DialogResult.Cancel,
                    Bounds = new Rectangle(width - pad - App.S(124f), App.S(64f), App.S(124f), App.S(32f))
                };
                form.Controls.Add(drop);
                form.Controls.Add(cancel);
                form.AcceptButton = drop;
                form.CancelButton = cancel;
                form.ClientSize = new Size(width, App.S(112f));
                return form.ShowDialog(this) == DialogResult.OK;
            }
        }

        // ------- сканирование -------
        private void ScanDialogShow()
        {
            // Without the Windows scanning service there is no device to scan from, so the command
            // only shows advice.
            if (!Wia.Available)
            {
                MessageBox.Show(this, Lng.T("Служба сканирования Windows (WIA) недоступна на этом компьютере.\n\nОбычно она есть в Windows 10 и 11 — проверьте, что сканер подключён и установлен его драйвер."),
                    "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // after is the insertion index when a document is open, and 0 otherwise. The dialog
            // also receives the current file name, or null.
            int after = doc != null ? InsertAfterCurrent() : 0;
            using (ScanDialog dlg = new ScanDialog(doc != null ? Path.GetFileName(doc.Path) : null, after))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Pages.Count == 0)
                    return;

                byte[] pdf;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // All scanned page images become one PDF in memory. dlg.A4 is passed through
                    // as the page-size option.
                    pdf = PdfDoc.ImagesPdf(dlg.Pages, dlg.A4);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Error("Не удалось собрать PDF", ex);
                    return;
                }
                Cursor = Cursors.Default;

                // Scanned pages are inserted into the current document only when the dialog asks
                // for it and a document is open. Otherwise they open in a new tab.
                if (dlg.IntoDoc && doc != null)
                {
                    int inserted = 0;
                    // The thumbnail range is selected only when Edit reports success. inserted
                    // holds the page count that InsertBytes returned.
                    if (Edit(() =>
                    {
                        inserted = doc.InsertBytes(pdf, after);
                        return after;
                    }, Lng.T("Отсканировано и вставлено: ") + PagesWord(dlg.Pages.Count)))
                        thumbs.SelectRange(after, inserted);
                    return;
                }

                // The new document gets a default path in the user's Documents folder, named by
                // date and minute. A taken name tries suffixes (2) to (99); if all are taken, the
                // last candidate is used anyway.
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string path = Path.Combine(folder, "Скан " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + ".pdf");
                for (int n = 2; File.Exists(path) && n < 100; n++)
                    path = Path.Combine(folder, "Скан " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + " (" + n + ").pdf");

                PdfDoc scanned;
                try
                {
                    // The document is built from the in-memory bytes with that path assigned. The
                    // status message then asks the user to save it.
                    scanned = new PdfDoc(path, pdf);
                }
                catch (Exception ex)
                {
                    Error("Не удалось открыть скан", ex);
                    return;
                }
                DocTab tab = new DocTab { Doc = scanned };
                // The new tab goes right after the current one, or at the end when there is no
                // current tab.
                int index = cur != null ? tabs.IndexOf(cur) + 1 : tabs.Count;
                tabs.Insert(index, tab);
                Switch(tab);
                Status(Lng.T("Отсканировано: ") + PagesWord(dlg.Pages.Count) + Lng.T(" — сохраните: Ctrl+S (или «Сохранить как»)"));
            }
        }

        // ------- сжатие -------
        private void ShrinkFile(string path)
        {
            // Restores a minimized window and brings it to the front before the dialog opens.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            byte[] file;
            try
            {
                file = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Error("Не удалось прочитать файл", ex);
                return;
            }
            using (ShrinkDialog dlg = new ShrinkDialog(file, path))
            {
                // A status line appears only when the dialog saved a file. The size shown is the
                // saved file's actual length on disk.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SavedPath == null)
                    return;
                Status(Lng.T("Сохранено: ") + Path.GetFileName(dlg.SavedPath) + " — " + Shrink.Size(new FileInfo(dlg.SavedPath).Length));
                if (dlg.OpenAfter)
                    OpenFile(dlg.SavedPath);
            }
        }

        /// <summary>
        /// True when the raw file's trailer has an Encrypt entry. Any parse failure counts as not
        /// encrypted.
        /// </summary>
        private static bool DiskEncrypted(byte[] file)
        {
            try
            {
                return new MiniPdf(file).Trailer["Encrypt"] != null;
            }
            catch
            {
                return false;
            }
        }

        // ------- подпись -------
        private void SignStart()
        {
            if (doc == null)
                return;
            if (doc.Encrypted)
            {
                MessageBox.Show(this, Lng.T("Файл защищён паролем. Сначала «⋯» → «Сохранить без пароля…», откройте копию и подпишите её."),
                    "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // A FileRev of zero or more is treated as the file on disk still carrying protection.
            // Signing would append to encrypted bytes, so the command stops.
            if (doc.FileRev >= 0)
            {
                MessageBox.Show(this, Lng.T("На диске файл ещё с защитой (запрет или пароль владельца). Подпись дописалась бы к зашифрованным байтам. Сначала «Разблокировать PDF», откройте копию без защиты и подпишите её."),
                    "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The signature covers the file as saved on disk, so unsaved edits or a missing file
            // require a save first. Declining, or a failed save, cancels signing.
            if (doc.Modified || !File.Exists(doc.Path))
            {
                if (MessageBox.Show(this, Lng.T("Подписывается файл в том виде, как он сохранён на диске. Сохранить изменения сейчас?"),
                        "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                if (!Save(false))
                    return;
            }

            // The form is disposed here only on cancel. Otherwise it passes to signPending or
            // DoSign, and DoSign disposes it.
            SignForm form = new SignForm(doc.Path);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                form.Dispose();
                return;
            }
            StampLayout layout = form.StampLay ?? StampLayouts.Current;
            // For a stamp placed by hand (Where 0), signing waits for the user to click or drag.
            // SignRegion carries it on.
            if (form.Stamp && form.Where == 0)
            {
                signPending = form;
                view.ClearStamp();
                try
                {
                    // The preview is 640 pixels wide, with height following the layout's aspect
                    // ratio and at least 10. An 80 by 40 mm layout gives 320 pixels. A failed
                    // render only loses the preview.
                    view.StampPreview = StampLayouts.Render(layout, StampData.From_(form.Cert), 640,
                        Math.Max(10, (int)(640f * layout.HeightMm / Math.Max(1f, layout.WidthMm))));
                }
                catch { }
                view.StampSize = new SizeF(layout.WidthPt, layout.HeightPt);
                view.Mode = PageView.Tool.Region;
                Status(Lng.T("Щёлкните там, где должен стоять штамп, или растяните рамку — свой размер (Esc — отмена)"));
                return;
            }
            // Where 1 signs on the last page, and any other value on the current page. The stamp
            // goes in the rectangle that Corner computes from the page size.
            int page = form.Where == 1 ? doc.Count - 1 : view.CurrentPage;
            DoSign(form, page, Corner(doc.Pages[page], layout));
        }

        /// <summary>
        /// The width is capped at 60% of the page width, and the height keeps the layout's ratio.
        /// Example: a 200 by 80 pt layout on a 300 by 400 page gives w = 180, h = 72 and the
        /// rectangle (92, 300, 180, 72), 28 pt in from both far edges.
        /// </summary>
        private static RectangleF Corner(SizeF sz, StampLayout lay)
        {
            float w = Math.Min(lay.WidthPt, sz.Width * 0.6f);
            float h = lay.HeightPt * w / Math.Max(1f, lay.WidthPt);
            return new RectangleF(sz.Width - w - 28f, sz.Height - h - 28f, w, h);
        }

        private bool SignRegion(int page, RectangleF r)
        {
            if (signPending == null)
                return false;
            SignForm form = signPending;
            signPending = null;
            view.ClearRegion();
            regionPanel.Visible = false;
            view.Mode = PageView.Tool.Select;
            view.ClearStamp();
            // A click or a drag under 20 by 8 is treated as a point: the layout's own size is
            // centred on it. A larger drag keeps the drawn rectangle.
            if (r.Width < 20f || r.Height < 8f)
            {
                StampLayout layout = form.StampLay ?? StampLayouts.Current;
                PointF center = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                r = new RectangleF(center.X - layout.WidthPt / 2f, center.Y - layout.HeightPt / 2f, layout.WidthPt, layout.HeightPt);
            }
            DoSign(form, page, r);
            return true;
        }

        /// <summary>
        /// Signs the file as it is on disk, not the in-memory document. It can produce a PDF with
        /// an embedded signature and optional stamp, a detached .sig, or both. The finally block
        /// frees the certificate context, disposes the form and clears Mchd.Current on success,
        /// cancel or error.
        /// </summary>
        private void DoSign(SignForm f, int page, RectangleF disp)
        {
            string path = doc.Path;
            try
            {
                Cursor = Cursors.WaitCursor;
                byte[] file = File.ReadAllBytes(path);
                byte[] signedPdf = null;
                string savedPath = null;
                if (f.Pdf)
                {
                    // AttachPoa runs before signing, so whatever it adds is part of the signed
                    // bytes.
                    file = AttachPoa(file);
                    PdfSigner.Place place = null;
                    if (f.Stamp)
                    {
                        // The display rectangle is converted to a page user-space box read as
                        // left, bottom, right and top. The page rotation is passed along
                        // separately.
                        double[] box = doc.Map(page).UserBox(disp);
                        place = new PdfSigner.Place
                        {
                            Page = page,
                            L = (float)box[0],
                            B = (float)box[1],
                            R = (float)box[2],
                            T = (float)box[3],
                            Rotate = doc.Rotation(page),
                            Layout = f.StampLay
                        };
                    }
                    Status(Lng.T("Подписываю… (КриптоПро может спросить ПИН-код носителя)"));
                    signedPdf = PdfSigner.SignPdf(file, f.Cert, place, f.Reason);
                    Cursor = Cursors.Default;
                    // The save dialog opens after signing. Cancel drops the signed bytes, and the
                    // finally block still cleans up.
                    using (SaveFileDialog dlg = new SaveFileDialog())
                    {
                        dlg.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf");
                        dlg.Title = Lng.T("Сохранить подписанный PDF");
                        dlg.FileName = SignedName(path) + ".pdf";
                        dlg.InitialDirectory = Path.GetDirectoryName(path);
                        if (dlg.ShowDialog(this) != DialogResult.OK)
                        {
                            Status(Lng.T("Подпись не сохранена"));
                            return;
                        }
                        savedPath = dlg.FileName;
                    }
                    PdfDoc.WriteFileSafe(savedPath, signedPdf);
                }

                string sigPath = null;
                if (f.Sig)
                {
                    Cursor = Cursors.WaitCursor;
                    // The detached signature covers the signed PDF when one was made, or else the
                    // bytes read from disk, after AttachPoa when the PDF option is set. It is
                    // named after that file with .sig added, and CopyPoa receives the folder of
                    // the .sig.
                    string basePath = savedPath ?? path;
                    byte[] data = signedPdf ?? file;
                    sigPath = basePath + ".sig";
                    PdfDoc.WriteFileSafe(sigPath, PdfSigner.SignDetached(data, f.Cert));
                    CopyPoa(Path.GetDirectoryName(sigPath));
                }
                Cursor = Cursors.Default;

                // The message lists the signer, the power-of-attorney details only while
                // Mchd.Current is set, and each output path. A .sig with no signed PDF adds a
                // reminder to send both files together.
                string msg = Lng.T("Подписано: ") + f.Cert.Owner
                    + (Mchd.Current != null
                        ? Lng.T("\nПо доверенности: ") + Mchd.Current.StampText + Lng.T(" (МЧД ")
                          + (f.Pdf ? Lng.T("вложена в PDF") : "")
                          + (f.Pdf && f.Sig ? Lng.T(" и ") : "")
                          + (f.Sig ? Lng.T("лежит рядом с .sig") : "") + ")"
                        : "")
                    + (savedPath != null ? Lng.T("\n\nPDF с подписью: ") + savedPath : "")
                    + (sigPath != null ? Lng.T("\nФайл подписи: ") + sigPath : "")
                    + (sigPath != null && savedPath == null ? Lng.T("\n\nОтправляйте вместе: сам PDF и файл .sig (PDF после подписания не меняйте).") : "");
                MessageBox.Show(this, msg, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                if (savedPath != null)
                    OpenFile(savedPath);
                Status(Lng.T("Подписано · проверить — «Инструменты» → «Подписи документа»"));
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                Error("Не удалось подписать", ex);
            }
            finally
            {
                try
                {
                    // Freeing the context is attempted even after errors, and any failure here is
                    // ignored so the form is still disposed.
                    Crypto.CertFreeCertificateContext(f.Cert.Ctx);
                }
                catch { }
                f.Dispose();
                Mchd.Current = null;
            }
        }
    }
}
