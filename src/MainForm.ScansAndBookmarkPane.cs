/*
 * Implements three main-window features: saving a scan with a recognized text layer, batch
 * recognition of many PDFs, straightening scan pages, and the bookmarks side pane. Single-file
 * save and batch OCR both write a copy with the "(распознан)" suffix. The batch works on its own
 * PdfDoc instances, while straightening and bookmark changes go through Edit on the open document
 * so each action is one undoable step. The bookmark pane keeps an in-memory model (bmModel) tied
 * to a document reference and its Gen counter. It rebuilds the tree from that model whenever
 * either one changes or a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    partial class MainForm
    {
        // ---------------------------------------------------------- secure save

        private void SaveRecognized()
        {
            // Nothing is open, so there is nothing to recognize or save.
            if (doc == null)
            {
                return;
            }
            // OCR runs only when some page has no text layer. If RunOcr returns false, the save is
            // abandoned. A document whose pages all carry text goes straight to the save dialog.
            if (doc.PagesWithoutText().Count > 0
                && !RunOcr(true, Lng.T("Распознаю страницы без текста, затем сохраню копию с невидимым текстовым слоем.")))
            {
                return;
            }
            // The file name is built from the open document's path. The suggested folder is that
            // file's folder.
            string src = doc.Path;
            string stem = Path.GetFileNameWithoutExtension(src);
            if (!stem.EndsWith("(распознан)") && !stem.EndsWith("(OCR)"))       // старое имя рядом — без дубля
            {
                stem += Lng.T(" (распознан)");
            }
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf");
                dlg.Title = Lng.T("Сохранить распознанный скан");
                dlg.FileName = stem + ".pdf";
                // A path that yields no usable folder must not stop the dialog. Any failure here
                // is ignored and the dialog keeps its default folder.
                try { dlg.InitialDirectory = Path.GetDirectoryName(src); } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // The whole document is serialized to bytes first and then handed to
                    // WriteFileSafe as one buffer.
                    PdfDoc.WriteFileSafe(dlg.FileName, doc.ToFileBytes());
                    Status(Lng.T("Сохранено: ") + Path.GetFileName(dlg.FileName)
                         + Lng.T(" — текст ищется и копируется в любой программе"));
                }
                catch (Exception ex)
                {
                    Error("Не удалось сохранить", ex);
                }
            }
        }

        // ---------------------------------------------------------- batch OCR

        private void OcrBatch()
        {
            // The file list is copied out before the dialog is disposed, so the long OCR loop runs
            // with no dialog object alive.
            string[] files;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = Lng.T("Документы PDF (*.pdf)|*.pdf");
                dlg.Multiselect = true;
                dlg.Title = Lng.T("Выберите сканы PDF для распознавания");
                // The current document's folder is offered only if its file still exists on disk.
                if (doc != null && File.Exists(doc.Path))
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(doc.Path);
                }
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FileNames.Length == 0)
                {
                    return;
                }
                files = dlg.FileNames;
            }
            List<string> done = new List<string>();
            List<string> skipped = new List<string>();
            List<string> failed = new List<string>();
            // Each file is opened, recognized and written separately. A failure in one file is
            // recorded and the loop moves on to the next. Cancelling or a missing OCR engine ends
            // the whole batch instead.
            for (int fi = 0; fi < files.Length; fi++)
            {
                string f = files[fi];
                try
                {
                    // The PdfDoc is disposed at the end of each iteration, even after a continue
                    // or a break.
                    using (PdfDoc d = new PdfDoc(f))
                    {
                        List<int> p = d.PagesWithoutText();
                        // A file whose pages all carry text is not opened in the OCR form and gets
                        // no output copy.
                        if (p.Count == 0)
                        {
                            skipped.Add(Path.GetFileName(f) + Lng.T(" — текст уже есть"));
                            continue;
                        }
                        using (OcrForm st = new OcrForm(d, p, Lng.T("Файл ") + (fi + 1)
                            + Lng.T(" из ") + files.Length + ": " + Path.GetFileName(f)
                            + Lng.T("\nстраниц без текста: ") + p.Count))
                        {
                            // Closing the progress form without OK stops the entire batch. Files
                            // after this one are not attempted and do not appear in any list, but
                            // they still count in the "из N" total.
                            if (st.ShowDialog(this) != DialogResult.OK || st.Res == null)
                            {
                                skipped.Add(Path.GetFileName(f) + Lng.T(" — остановлено"));
                                break;
                            }
                            // A missing language pack or missing Windows OCR affects every file,
                            // so the user is told once and the batch stops.
                            if (st.Res.NoLang || st.Res.NoWinRT)
                            {
                                // Without a language pack the user is sent to single-file
                                // recognition. Otherwise the message depends on whether any engine
                                // is usable at all, or whether only the Windows engine failed.
                                string message = st.Res.NoLang
                                    ? Lng.T("В Windows не установлено распознавание русского текста. Запустите «Распознать текст» для одного файла — программа предложит установить.")
                                    : (!TessOcr.WindowsOcrPossible && !TessOcr.Available
                                        ? Lng.T("Не найдено распознавание из комплекта — переустановите программу")
                                        : Lng.T("Встроенное распознавание Windows недоступно: ") + st.Res.Error);
                                MessageBox.Show(this, message, "Construct PDF",
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                break;
                            }
                            int wn = 0;
                            // Only pages that produced words get a text layer. wn adds up the
                            // words over all pages for the report.
                            foreach (KeyValuePair<int, List<OcrWord>> kv in st.Words)
                            {
                                if (kv.Value.Count > 0)
                                {
                                    d.AddOcrLayer(kv.Key, kv.Value);
                                    wn += kv.Value.Count;
                                }
                            }
                            // Zero words overall counts as a failure and no copy is written. The
                            // engine's Missed note, if any, replaces the generic text.
                            if (wn == 0)
                            {
                                failed.Add(Path.GetFileName(f) + (st.Res.Missed != null ? " — " + st.Res.Missed : Lng.T(" — текст не найден")));
                                continue;
                            }
                            // The output goes next to the source file. The suffix is always
                            // appended here, unlike in SaveRecognized. For example, a source named
                            // scan.pdf gives the translated form of "scan (распознан).pdf".
                            string dst = Path.Combine(Path.GetDirectoryName(f),
                                Path.GetFileNameWithoutExtension(f) + Lng.T(" (распознан)") + ".pdf");
                            PdfDoc.WriteFileSafe(dst, d.ToFileBytes());
                            // A report line looks like the output name, the word count with its
                            // plural form, and Missed after a dot when present.
                            done.Add(Path.GetFileName(dst) + " — " + wn + " " + ThumbList.Plural(wn, Lng.T("слово"), Lng.T("слова"), Lng.T("слов"))
                                   + (st.Res.Missed != null ? " · " + st.Res.Missed : ""));
                        }
                    }
                }
                catch (PasswordException)
                {
                    failed.Add(Path.GetFileName(f) + Lng.T(" — файл под паролем"));
                }
                catch (Exception ex)
                {
                    failed.Add(Path.GetFileName(f) + " — " + ex.Message);
                }
            }
            // The header counts successes against every selected file, including any that were
            // skipped or never reached.
            StringBuilder sb = new StringBuilder(Lng.T("Распознано файлов: ") + done.Count + Lng.T(" из ") + files.Length + "\n");
            foreach (string x in done)
            {
                sb.Append("  ✔ ").Append(x).Append('\n');
            }
            if (skipped.Count > 0)
            {
                sb.Append(Lng.T("\nПропущены:\n"));
                foreach (string x in skipped)
                {
                    sb.Append("  · ").Append(x).Append('\n');
                }
            }
            if (failed.Count > 0)
            {
                sb.Append(Lng.T("\nНе получилось:\n"));
                foreach (string x in failed)
                {
                    sb.Append("  ✖ ").Append(x).Append('\n');
                }
            }
            if (done.Count > 0)
            {
                sb.Append(Lng.T("\nКопии «(распознан)» — рядом с исходными файлами."));
            }
            // The icon becomes a warning if even one file failed. Skips alone keep the information
            // icon.
            MessageBox.Show(this, sb.ToString(), "Construct PDF", MessageBoxButtons.OK,
                failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            Status(Lng.T("Распознано пачкой: ") + done.Count + Lng.T(" из ") + files.Length);
        }

        // --------------------------------------------------------------- straighten for OCR

        // автоматически: без диалогов, только «выровнять»
        private void StraightenAuto()
        {
            if (doc == null)
            {
                return;
            }
            // With two or more thumbnails selected, only those pages are processed. A single
            // selection counts as no selection, and every page is used.
            int[] sel = thumbs.Selected;
            List<int> pages = new List<int>();
            if (sel.Length > 1)
            {
                pages.AddRange(sel);
            }
            else
            {
                for (int i = 0; i < doc.Count; i++)
                {
                    pages.Add(i);
                }
            }
            // Deskew only, with no crop and no A4. The 5 mm margin is passed but unused because
            // crop is false. auto=true adds a hint to the "nothing found" status.
            StraightenRun(pages, true, false, 5f, false, true);
        }

        // вручную: по умолчанию все страницы (если не выбрано несколько)
        private void Straighten()
        {
            if (doc == null)
            {
                return;
            }
            // The selection is read before the dialog opens. It decides both the default radio
            // choice and whether "Выбранные" is available.
            int[] sel = thumbs.Selected;
            bool deskew, crop, a4;
            float mm;
            List<int> pages = new List<int>();
            // The dialog is built in code. Each control is placed by hand with a running y offset,
            // and all sizes go through App.S.
            using (Form dlg = new Form
            {
                Text = Lng.T("Выровнять скан — ") + "Construct PDF",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.None,
                BackColor = App.Bar,
                ForeColor = App.Text,
                Font = App.F(9.5f)
            })
            {
                int w = App.S(500);
                int m = App.S(14);
                int y = App.S(14);
                RadioButton rAll = new RadioButton
                {
                    Text = Lng.T("Все страницы"),
                    Checked = sel.Length <= 1, ForeColor = App.Text,
                    Bounds = new Rectangle(m, y, App.S(150), App.S(24))
                };
                RadioButton rCur = new RadioButton { Text = Lng.T("Текущая"), ForeColor = App.Text, Bounds = new Rectangle(m + App.S(155), y, App.S(110), App.S(24)) };
                RadioButton rSel = new RadioButton
                {
                    Text = Lng.T("Выбранные (") + sel.Length + ")", Checked = sel.Length > 1,
                    Enabled = sel.Length > 1, ForeColor = App.Text,
                    Bounds = new Rectangle(m + App.S(270), y, App.S(200), App.S(24))
                };
                dlg.Controls.AddRange(new Control[] { rAll, rCur, rSel });
                y += App.S(34);
                CheckBox cbDeskew = new CheckBox
                {
                    Text = Lng.T("Выровнять перекос (угол — по строкам текста, до 8°)"), Checked = true,
                    ForeColor = App.Text, Bounds = new Rectangle(m, y, w - 2 * m, App.S(24))
                };
                y += App.S(28);
                CheckBox cbCrop = new CheckBox
                {
                    Text = Lng.T("Обрезать поля — по содержимому, оставить"), Checked = Cfg.Get("ОбрезатьПоля", "0") == "1",
                    ForeColor = App.Text, Bounds = new Rectangle(m, y, App.S(300), App.S(24))
                };
                // The margin is limited to 0–30 mm. The saved value is parsed with decimal.Parse
                // as it was stored.
                NumericUpDown nMm = new NumericUpDown
                {
                    Minimum = 0, Maximum = 30, Value = decimal.Parse(Cfg.Get("ОбрезатьМм", "5")),
                    Bounds = new Rectangle(m + App.S(304), y - App.S(1), App.S(56), App.S(26))
                };
                dlg.Controls.Add(new Label { Text = Lng.T("мм"), Bounds = new Rectangle(m + App.S(364), y + App.S(3), App.S(40), App.S(22)) });
                y += App.S(30);
                CheckBox cbA4 = new CheckBox
                {
                    Text = Lng.T("Затем привести к A4"), Checked = false, ForeColor = App.Text,
                    Bounds = new Rectangle(m, y, w - 2 * m, App.S(24))
                };
                y += App.S(34);
                dlg.Controls.AddRange(new Control[] { cbDeskew, cbCrop, nMm, cbA4 });
                dlg.Controls.Add(new Label
                {
                    Text = Lng.T("Только для сканов: картинка поворачивается без пересжатия, распознанный текст — вместе с ней.\nОбрезка меняет видимую рамку листа (ничего не удаляется). Ctrl+Z — отменить."),
                    ForeColor = App.TextDim, Bounds = new Rectangle(m, y, w - 2 * m, App.S(40))
                });
                y += App.S(48);
                Button ok = new Button { Text = Lng.T("Выровнять"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.OK, Bounds = new Rectangle(w - m - App.S(250), y, App.S(120), App.S(32)) };
                Button cancel = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(w - m - App.S(124), y, App.S(124), App.S(32)) };
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // The client height follows the final y offset, so adding a row above only needs
                // its own y step.
                dlg.ClientSize = new Size(w, y + App.S(46));
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Choices are copied out of the controls before the dialog is disposed, because
                // StraightenRun runs after the using block.
                deskew = cbDeskew.Checked;
                crop = cbCrop.Checked;
                a4 = cbA4.Checked;
                mm = (float)nMm.Value;
                // Crop and margin are saved for next time. The A4 choice is not saved and always
                // starts unchecked.
                Cfg.Set("ОбрезатьПоля", crop ? "1" : "0");
                Cfg.Set("ОбрезатьМм", nMm.Value.ToString());
                // The current page is taken from the viewer, not from the thumbnail selection.
                if (rSel.Checked)
                {
                    pages.AddRange(sel);
                }
                else if (rCur.Checked)
                {
                    pages.Add(view.CurrentPage);
                }
                else
                {
                    for (int i = 0; i < doc.Count; i++)
                    {
                        pages.Add(i);
                    }
                }
            }
            StraightenRun(pages, deskew, crop, mm, a4, false);
        }

        // Один проход по страницам в одной правке (Ctrl+Z отменяет всё разом).
        private void StraightenRun(List<int> pages, bool deskew, bool crop, float mm, bool a4, bool auto)
        {
            // These counters are changed inside the Edit delegate and read after it returns to
            // build the status text.
            int fixedN = 0;
            int cropped = 0;
            int notScan = 0;
            List<string> angles = new List<string>();
            Cursor = Cursors.WaitCursor;
            // All pages are changed inside one Edit call. Throwing NoChange when nothing happened
            // makes Edit return false, and the code below treats false as "no change".
            bool ok = Edit(delegate
            {
                foreach (int p in pages)
                {
                    // Pages that are not scans are counted and left untouched. They never reach
                    // skew detection or cropping.
                    if (!doc.IsScanPage(p))
                    {
                        notScan++;
                        continue;
                    }
                    if (deskew)
                    {
                        double ang = doc.DetectSkew(p);
                        // Angles below 0.12° in absolute value, and NaN meaning no angle was
                        // found, are ignored. For example, 0.1° is left alone while -0.3° is
                        // corrected and logged as "3: -0.3°" for page index 2.
                        if (!double.IsNaN(ang) && Math.Abs(ang) >= 0.12)
                        {
                            doc.Deskew(p, ang);
                            fixedN++;
                            angles.Add((p + 1) + ": " + ang.ToString("0.0") + "°");
                        }
                    }
                    if (crop && doc.CropMargins(p, mm))
                    {
                        cropped++;
                    }
                }
                // A4 conversion runs once over the whole page list after the loop, including pages
                // skipped as non-scans.
                if (a4)
                {
                    doc.ToA4(pages, true, 0);
                }
                // A4 alone counts as a change, so the step is kept even when no page was deskewed
                // or cropped.
                if (fixedN == 0 && cropped == 0 && !a4)
                {
                    throw new NoChange();
                }
                return view.CurrentPage;
            }, Lng.T("Выровнено"), false);
            Cursor = Cursors.Default;
            // An empty page list also ends here. notScan is then 0, which equals pages.Count, so
            // the "not scans" message is shown.
            if (!ok)
            {
                Status(notScan == pages.Count ? Lng.T("Это не сканы — выравнивать нечего")
                       : Lng.T("Перекоса не найдено — сканы ровные")
                         + (auto ? Lng.T(" · обрезать поля, A4 — правый щелчок по странице → «Выровнять скан…»") : ""));
            }
            else
            {
                // Angles are listed only when there are 1 to 6 of them. A longer list would crowd
                // the status line, so only the count is shown.
                Status(Lng.T("Выровнено листов: ") + fixedN
                     + (angles.Count > 0 && angles.Count <= 6 ? " (" + string.Join(", ", angles.ToArray()) + ")" : "")
                     + (cropped > 0 ? Lng.T(", обрезаны поля: ") + cropped : "")
                     + (notScan > 0 ? Lng.T(", не сканы (пропущены): ") + notScan : "") + Lng.T(" · Ctrl+Z — отменить"));
            }
        }

        #region bookmarks — закладки для читалки

        private void InitBookmarks(bool wine)
        {
            // Builds the bookmark toolbar, styles the tree, and adds the rail button that opens
            // the pane. It also wires the tree events that keep the BmNode model in step with what
            // the user does.
            ToolStrip strip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            StyleStrip(strip, wine);
            strip.Padding = new Padding(App.S(6), 0, App.S(4), App.S(4));
            strip.Items.Add(Win11.Button(null, "\uE710", delegate { BmAdd(false); }, Lng.T("Новая закладка на текущую страницу")));
            strip.Items.Add(Win11.Button(Lng.T("Аа"), null, delegate { BmFromHeads(); }, Lng.T("Закладки по крупным строкам: список, лишнее можно снять")));
            strip.Items.Add(Win11.Button(null, "\uE8A5", delegate { BmAdd(true); }, Lng.T("Вложенная закладка (внутри выбранной)")));
            strip.Items.Add(Win11.Button(null, "\uE70F", delegate { if (bmTree.SelectedNode != null) bmTree.SelectedNode.BeginEdit(); }, Lng.T("Переименовать (F2)")));
            strip.Items.Add(Win11.Button(null, "\uE74D", delegate { BmDelete(); }, Lng.T("Удалить закладку (Delete)")));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(Win11.Button(null, "\uE70E", delegate { BmMove(-1); }, Lng.T("Выше")));
            strip.Items.Add(Win11.Button(null, "\uE70D", delegate { BmMove(1); }, Lng.T("Ниже")));
            strip.Items.Add(Win11.Button(null, "\uE72B", delegate { BmLevel(-1); }, Lng.T("На уровень выше (вынуть из родителя)")));
            strip.Items.Add(Win11.Button(null, "\uE72A", delegate { BmLevel(1); }, Lng.T("На уровень ниже (вложить в предыдущую)")));
            strip.Items.Add(Win11.Button(null, "\uE8A7", delegate { BmSetPage(); }, Lng.T("Указать текущую страницу для выбранной закладки")));
            // Zeroing each item's margin packs the buttons tightly across the narrow pane.
            foreach (ToolStripItem it in strip.Items)
            {
                it.Margin = new Padding(0);
            }
            bmTree.BackColor = App.Panel;
            bmTree.ForeColor = App.Text;
            bmTree.Font = App.F(9.5f);
            bmTree.ItemHeight = App.S(24);
            bmTree.Indent = App.S(16);
            bmEmpty.ForeColor = App.TextDim;
            bmEmpty.Padding = new Padding(App.S(10), App.S(8), App.S(10), 0);
            // Added in this order, the strip docks above the empty-list hint, which sits above the
            // tree.
            bmPanel.Controls.Add(bmTree);
            bmPanel.Controls.Add(bmEmpty);
            bmPanel.Controls.Add(strip);
            side.Controls.Add(bmPanel);
            bmPanel.BringToFront();
            rail.Items.Add(new Rail.Item
            {
                Glyph = "\uE8A4", Alt = "≡", Tip = Lng.T("Закладки (оглавление)"),
                Click = delegate { ShowPaneKind(2); },
                Active = delegate { return side.Visible && paneKind == 2; }
            });
            // Only a left click on a node with a page index jumps the viewer. A bookmark with Page
            // below 0 only gets selected.
            bmTree.NodeMouseClick += delegate (object s, TreeNodeMouseClickEventArgs e)
            {
                if (e.Button == MouseButtons.Left && e.Node.Tag is BmNode)
                {
                    BmNode n = (BmNode)e.Node.Tag;
                    if (n.Page >= 0)
                    {
                        view.GoTo(n.Page);
                    }
                }
            };
            // A null Label means the edit was cancelled without changes. A blank or
            // whitespace-only title is rejected and the old text stays.
            bmTree.AfterLabelEdit += delegate (object s, NodeLabelEditEventArgs e)
            {
                if (e.Label == null || e.Node == null)
                {
                    return;
                }
                string t = e.Label.Trim();
                if (t.Length == 0)
                {
                    e.CancelEdit = true;
                    return;
                }
                ((BmNode)e.Node.Tag).Title = t;
                // The save is queued with BeginInvoke so it runs after this handler returns.
                // BmSave rebuilds the tree, so this keeps the node from being replaced while its
                // own label edit is still being handled.
                BeginInvoke((Action)delegate { BmSave(Lng.T("Закладка переименована")); });
            };
            // Expanded and collapsed state is stored in the model. BmFill restores it on rebuild,
            // and the next save keeps it.
            bmTree.AfterCollapse += delegate (object s, TreeViewEventArgs e) { if (e.Node.Tag is BmNode) { ((BmNode)e.Node.Tag).Open = false; } };
            bmTree.AfterExpand += delegate (object s, TreeViewEventArgs e) { if (e.Node.Tag is BmNode) { ((BmNode)e.Node.Tag).Open = true; } };
            bmTree.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete)
                {
                    BmDelete();
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.F2 && bmTree.SelectedNode != null)
                {
                    bmTree.SelectedNode.BeginEdit();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Pane kinds are 0 pages, 1 tools, 2 bookmarks. Clicking the kind already shown hides the
        /// side panel instead of switching.
        /// </summary>
        private void ShowPaneKind(int k)
        {
            if (side.Visible && paneKind == k)
            {
                TogglePanel();
                return;
            }
            // Layout is suspended so the visibility changes and the panel reveal below take effect
            // in one pass.
            SuspendLayout();
            paneKind = k;
            toolsShown = (k == 1);
            toolsList.Visible = (k == 1);
            bmPanel.Visible = (k == 2);
            thumbs.Visible = sideTools.Visible = (k == 0);
            if (sideTitle != null)
            {
                sideTitle.Text = k == 2 ? Lng.T("Закладки") : (k == 1 ? Lng.T("Инструменты") : Lng.T("Страницы"));
            }
            // Reopening a hidden panel also clears the saved "panel hidden" flag.
            if (!side.Visible)
            {
                side.Visible = split.Visible = true;
                FitPanel();
                Cfg.Set("ПанельСкрыта", "0");
            }
            ResumeLayout(true);
            rail.Invalidate();
            // Opening the bookmark pane always rereads the bookmarks, even if the document has not
            // changed.
            if (k == 2)
            {
                BmReload(true);
            }
        }

        /// <summary>Без force список перечитываем, только когда документ или его версия сменились.</summary>
        private void BmReload(bool force)
        {
            // While the pane is hidden, nothing is read. Showing the pane later triggers a forced
            // reload.
            if (paneKind != 2 || !bmPanel.Visible)
            {
                return;
            }
            // The model is kept only when both the same document object and its Gen counter match.
            // Opening a different document or any edit to this one triggers a reread.
            if (!force && object.ReferenceEquals(doc, bmDoc) && doc != null && bmGen == doc.Gen)
            {
                return;
            }
            bmDoc = doc;
            bmGen = doc != null ? doc.Gen : -1;
            try
            {
                // Any error while reading bookmarks shows an empty list instead of an error.
                bmModel = doc != null ? doc.Bookmarks() : new List<BmNode>();
            }
            catch
            {
                bmModel = new List<BmNode>();
            }
            BmFill();
        }

        /// <summary>
        /// Rebuilds the tree from bmModel. Each node's Tag points to its BmNode, so the handlers
        /// edit the model directly.
        /// </summary>
        private void BmFill()
        {
            bmTree.BeginUpdate();
            bmTree.Nodes.Clear();
            Action<TreeNodeCollection, List<BmNode>> add = null;
            // The recursive lambda is declared first and assigned second so it can call itself for
            // Kids.
            add = delegate (TreeNodeCollection col, List<BmNode> list)
            {
                foreach (BmNode n in list)
                {
                    TreeNode nd = new TreeNode(n.Title) { Tag = n, ToolTipText = n.Page >= 0 ? Lng.T("стр. ") + (n.Page + 1) : "" };
                    col.Add(nd);
                    add(nd.Nodes, n.Kids);
                    // The node is expanded only after its children are added. Expanding a node
                    // with no children would have no effect.
                    if (n.Open)
                    {
                        nd.Expand();
                    }
                }
            };
            add(bmTree.Nodes, bmModel);
            bmTree.EndUpdate();
            // The hint is shown only when a document is open and has no bookmarks. Setting its
            // height to 0 hides it without removing it.
            bool emptyList = bmModel.Count == 0;
            bmEmpty.Text = doc == null ? "" : (emptyList
                ? Lng.T("Закладок нет. «+» — закладка на текущую страницу; потом её можно переименовать (F2), вложить, переставить.")
                : "");
            bmEmpty.Height = (emptyList && doc != null) ? App.S(84) : 0;
        }

        /// <summary>
        /// Depth-first search by reference identity. It returns the list that holds target, its
        /// index there, and its parent, which is null at top level. For example, a second child of
        /// the first top-level node gives the first node's Kids, index 1, and that first node.
        /// </summary>
        private bool BmLocate(BmNode target, List<BmNode> list, out List<BmNode> owner, out int idx, out BmNode parent, BmNode par = null)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (object.ReferenceEquals(list[i], target))
                {
                    owner = list;
                    idx = i;
                    parent = par;
                    return true;
                }
                if (BmLocate(target, list[i].Kids, out owner, out idx, out parent, list[i]))
                {
                    return true;
                }
            }
            owner = null;
            idx = -1;
            parent = null;
            return false;
        }

        /// <summary>
        /// Null when nothing is selected or the selected node's Tag is not a BmNode.
        /// </summary>
        private BmNode BmSel
        {
            get { return bmTree.SelectedNode == null ? null : bmTree.SelectedNode.Tag as BmNode; }
        }

        /// <summary>
        /// The current model is written into the document as one Edit, using the given status text.
        /// </summary>
        private void BmSave(string done)
        {
            if (doc == null)
            {
                return;
            }
            // The list is captured in a local so the delegate writes exactly the model as it was
            // at the call, even if bmModel is reassigned during Edit.
            List<BmNode> keep = bmModel;
            bool ok = Edit(delegate
            {
                doc.SetBookmarks(keep);
                return view.CurrentPage;
            }, done, true);
            if (ok)
            {
                // After a successful write, the cached Gen and document are updated so the next
                // BmReload does not reread what was just saved.
                bmModel = keep;
                bmGen = doc.Gen;
                bmDoc = doc;
                BmFill();
            }
            else
            {
                // If the write did not go through, the tree is reloaded from the document and
                // unsaved changes in the model are dropped.
                BmReload(true);
            }
        }

        /// <summary>
        /// Searches the whole tree for a bookmark with the same page and title. Stored titles are
        /// trimmed and compared without case, but the given title is used as passed.
        /// </summary>
        private static bool HasBm(List<BmNode> list, int page, string title)
        {
            foreach (BmNode n in list)
            {
                if (n.Page == page && string.Equals((n.Title ?? "").Trim(), title, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (HasBm(n.Kids, page, title))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whitespace runs, including tabs, line breaks and non-breaking spaces, become one
        /// ordinary space. Null gives an empty string.
        /// </summary>
        private static string OneLine(string s)
        {
            if (s == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            bool space = false;
            foreach (char c in s)
            {
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\u00A0')
                {
                    // A space is marked as pending only after some text has been written. Leading
                    // whitespace is dropped, and trailing whitespace never gets written because no
                    // character follows it. For example, "  a\n\tb  " becomes "a b".
                    space = sb.Length > 0;
                }
                else
                {
                    if (space)
                    {
                        sb.Append(' ');
                    }
                    space = false;
                    sb.Append(c);
                }
            }
            return sb.ToString().Trim();
        }

        #endregion
    }
}
