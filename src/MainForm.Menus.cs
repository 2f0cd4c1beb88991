/*
 * Builds the main window's page context menu and its "more" drop-down, and implements the
 * printing, side-panel layout and undoable page-editing helpers those commands call. Menu items
 * are plain lambdas that forward to form methods, so each menu is only a dispatch table over the
 * current document and thumbnail selection. Page edits go through Edit, which snapshots the whole
 * document as bytes before running an operation, so it can be undone or rolled back when it fails.
 * Copy and paste share the pageClip buffer and its page count between tabs. Panel width, side and
 * visibility are stored through Cfg when they change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    internal partial class MainForm
    {
        /// <summary>
        /// Builds a new menu on every call, so the labels, the paste item and the enabled state
        /// reflect the selection and clipboard at the moment the menu opens.
        /// </summary>
        private ContextMenuStrip PageMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip
            {
                Renderer = new Win11.Renderer(),
                Font = App.F(9.5f),
                BackColor = App.Bar
            };
            // The selection count drives the wording of several labels and whether reversing is
            // offered.
            int n = thumbs.Selected.Length;
            // For one page the label reads as the bare word; for n = 3 it becomes "3 " followed by
            // the form ThumbList.Plural picks for three.
            string one = n == 1 ? Lng.T("страницу") : n.ToString() + " " + ThumbList.Plural(n, Lng.T("страницу"), Lng.T("страницы"), Lng.T("страниц"));
            m.Items.Add(new ToolStripMenuItem(Lng.T("Повернуть по часовой"), Win11.Glyph("\uE7AD", App.Text), (s, e) => Rotate(1)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+R" });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Повернуть против часовой"), Win11.GlyphMirror("\uE7AD", App.Text), (s, e) => Rotate(-1)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+L" });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem(Lng.T("Копировать ") + one + Lng.T(" как PDF"), Win11.Glyph("\uE8C8", App.Text), (s, e) => CopyToClip()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+C", ToolTipText = Lng.T("Файлом PDF: вставить можно и во вкладку, и в Проводник, Telegram, почту") });
            // The paste item appears only after a copy has filled pageClip in this window.
            if (pageClip != null)
                m.Items.Add(new ToolStripMenuItem(Lng.T("Вставить скопированные (") + PagesWord(pageClipCount) + Lng.T(") после этой"), Win11.Glyph("\uE77F", App.Text), (s, e) => PasteClip()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+V" });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Удалить ") + one, Win11.Glyph("\uE74D", App.Text), (s, e) => DeletePages()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Delete" });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить ") + one + Lng.T(" как PDF…"), Win11.Glyph("\uE792", App.Text), (s, e) => Extract()) { ForeColor = App.Text });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Извлечь страницы…"), Win11.Glyph("\uE792", Win11.ToolColor(Lng.T("извлечь"))), (s, e) => ExtractPages()) { ForeColor = App.Text, ToolTipText = Lng.T("Выбрать страницы (1, 3, 5–10) — одним PDF или каждую отдельным файлом") });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Выровнять скан (поля, A4)…"), Win11.Glyph("\uE7AD", Win11.ToolColor(Lng.T("сканир"))), (s, e) => Straighten()) { ForeColor = App.Text});
            m.Items.Add(new ToolStripMenuItem(Lng.T("Разделить PDF…"), Win11.Glyph("\uE8C6", Win11.ToolColor(Lng.T("разделить"))), (s, e) => SplitPdf()) { ForeColor = App.Text, ToolTipText = Lng.T("Каждые N страниц, по диапазонам или по размеру файла") });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Нумерация страниц…"), Win11.Glyph("\uE8FD", Win11.ToolColor(Lng.T("нумерация"))), (s, e) => NumberPages()) { ForeColor = App.Text });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Дублировать ") + one, Win11.Glyph("\uE8C8", App.Text), (s, e) => DuplicatePages()) { ForeColor = App.Text, ToolTipText = Lng.T("Копия выделенных листов ставится после последнего из них") });
            // Reversing a single page would change nothing, so the item is disabled unless at
            // least two pages are selected.
            m.Items.Add(new ToolStripMenuItem(Lng.T("Обратный порядок выделенных"), null, (s, e) => ReversePages()) { ForeColor = App.Text, Enabled = n > 1, ToolTipText = Lng.T("Выделенные листы встанут в обратном порядке") });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Обрезать по рамке…"), null, (s, e) => StartCrop()) { ForeColor = App.Text, ToolTipText = Lng.T("Прячет край листа. Содержимое не удаляется — это не «Закрасить»") });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Колонтитул и надпись…"), null, (s, e) => MarkPages()) { ForeColor = App.Text, ToolTipText = Lng.T("Свой текст у края или бледная надпись по центру всех листов") });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить ") + one + Lng.T(" как картинки (PNG, JPEG)…"), Win11.Glyph("\uEB9F", Win11.ToolColor(Lng.T("сохранить как картин"))), (s, e) => SaveAsImages()) { ForeColor = App.Text});
            m.Items.Add(new ToolStripSeparator());
            // The insertion index is computed when the item is clicked, from the selection at that
            // moment.
            m.Items.Add(new ToolStripMenuItem(Lng.T("Вставить страницы из файла после этой…"), Win11.Glyph("\uE8B5", App.Text), (s, e) => AddFilesDialog(InsertAfterCurrent())) { ForeColor = App.Text});
            m.Items.Add(BlankMenu());
            m.Items.Add(new ToolStripMenuItem(Lng.T("Выделить все"), null, (s, e) => thumbs.SelectAll()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+A" });
            return m;
        }

        /// <summary>
        /// The button shows only an icon, sits at the right end of its strip and opens its list
        /// below and to the left, so the list stays inside the window.
        /// </summary>
        private ToolStripDropDownButton BuildMore()
        {
            ToolStripDropDownButton m = Win11.Setup(new ToolStripDropDownButton(), null, "\uE712", Lng.T("Ещё"));
            m.ShowDropDownArrow = false;
            m.Alignment = ToolStripItemAlignment.Right;
            m.DropDownDirection = ToolStripDropDownDirection.BelowLeft;
            // The cast relies on the drop-down button's default drop-down being a
            // ToolStripDropDownMenu, which StyleMenu then themes.
            ToolStripDropDownMenu dd = (ToolStripDropDownMenu)m.DropDown;
            StyleMenu(dd);
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить как…"), null, (s, e) => Save(true)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+Shift+S" });
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить как картинки (PNG, JPEG)…"), Win11.Glyph("\uEB9F", Win11.ToolColor(Lng.T("сохранить как картин"))), (s, e) => SaveAsImages()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Подготовить к электронной подаче (суд, ЕИС, площадка, ФНС)…"), Win11.Glyph("\uE724", Win11.ToolColor(Lng.T("подготовить"))), (s, e) => SubmitStart()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить в Word (.docx)…"), Win11.Glyph("\uE8A5", Win11.ToolColor(Lng.T("сохранить в word"))), (s, e) => SaveToWord()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить в Excel (.xlsx)…"), Win11.Glyph("\uE8A9", Win11.ToolColor(Lng.T("сохранить в excel"))), (s, e) => SaveToExcel()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Извлечь страницы…"), Win11.Glyph("\uE792", Win11.ToolColor(Lng.T("извлечь"))), (s, e) => ExtractPages()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Разделить PDF…"), Win11.Glyph("\uE8C6", Win11.ToolColor(Lng.T("разделить"))), (s, e) => SplitPdf()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Нумерация страниц…"), Win11.Glyph("\uE8FD", Win11.ToolColor(Lng.T("нумерация"))), (s, e) => NumberPages()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Разблокировать PDF (снять пароль и запреты)…"), Win11.Glyph("\uE785", Win11.ToolColor(Lng.T("разблокир"))), (s, e) => UnlockPdf()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Защитить паролем (AES-256)…"), Win11.Glyph("\uE72E", Win11.ToolColor(Lng.T("защитить"))), (s, e) => ProtectWithPassword()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Горячая папка…"), Win11.Glyph("\uE8B7", Win11.ToolColor(Lng.T("горячая папка"))), (s, e) => ShowHotFolder()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Поля формы (найти, добавить, удалить)…"), Win11.Glyph("\uE762", Win11.ToolColor(Lng.T("поля формы"))), (s, e) => FieldsMenu()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Добавить подпись (картинкой)…"), Win11.Glyph("\uEE56", Win11.ToolColor(Lng.T("добавить подпись"))), (s, e) => AddSignature()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Подписать (КриптоПро)…"), null, (s, e) => SignStart()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Подписи документа…"), null, (s, e) => SigCheck()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Печать…"), Win11.Glyph("\uE749", App.Text), (s, e) => Print()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+P" });
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Объединить файлы в один PDF (PDF, картинки, Word)…"), null, (s, e) =>
            {
                // Conv.Filter limits the picker to supported inputs; Multiselect lets every chosen
                // file go to MergeFiles in one call.
                using (OpenFileDialog d = new OpenFileDialog { Filter = Conv.Filter, Multiselect = true, Title = Lng.T("Выберите файлы для объединения: PDF, картинки, Word, Excel") })
                    if (d.ShowDialog(this) == DialogResult.OK) MergeFiles(d.FileNames);
            }) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сканировать…"), Win11.Glyph("\uE8FE", App.Text), (s, e) => ScanDialogShow()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+Shift+N" });
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Уменьшить размер файла…"), Win11.Glyph("\uE7B8", App.Text), (s, e) => ShowShrink()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сжать до размера (не больше N МБ)…"), Win11.Glyph("\uE7B8", Win11.ToolColor(Lng.T("сжать"))), (s, e) => ShrinkToSize()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Найти…"), Win11.Glyph("\uE721", App.Text), (s, e) => ShowFind()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+F" });
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Найти в папке…"), Win11.Glyph("\uE721", App.Text), (s, e) => FindInFolder()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Вложения…"), null, (s, e) => ShowAttachments()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Колонтитул и надпись…"), null, (s, e) => MarkPages()) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripSeparator());
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Настройки…"), Win11.Glyph("\uE713", App.Text), (s, e) => ShowSettings(null)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+," });
            dd.Items.Add(new ToolStripMenuItem(Lng.T("О программе"), Win11.Glyph("\uE946", App.Text), (s, e) => ShowSettings(Lng.T("О программе"))) { ForeColor = App.Text});
            // The support item is added only when Support.CanDonate allows it.
            if (Support.CanDonate)
                dd.Items.Add(new ToolStripMenuItem(Lng.T("Поддержать проект"), null, (s, e) => SupportForm.Open(this)) { ForeColor = App.Text});
            // The manual update check is left out when App.Store is set.
            if (!App.Store)
                dd.Items.Add(new ToolStripMenuItem(Lng.T("Проверить обновления"), Win11.Glyph("\uE895", App.Text), (s, e) => Support.CheckUpdatesNow(this)) { ForeColor = App.Text});
            dd.Items.Add(new ToolStripMenuItem(Lng.T("Сообщить об ошибке…"), Win11.Glyph("\uEBE8", App.Text), (s, e) => { using (ReportForm f = new ReportForm(null)) f.ShowDialog(this); }) { ForeColor = App.Text});
            return m;
        }

        /// <summary>
        /// section selects the page the settings dialog opens on; null opens its default page.
        /// </summary>
        private void ShowSettings(string section)
        {
            using (SettingsForm f = new SettingsForm(section))
            {
                // Handlers are attached before the dialog is shown, so panel side and visibility
                // change in the main window while the dialog is still open.
                f.PanelSideChanged += right => SetPanelSide(right);
                // TogglePanel flips the current state, so it is called only when the requested
                // visibility differs from the current one; otherwise a repeated event would invert
                // it.
                f.PanelShowChanged += show => { if (side.Visible != show) TogglePanel(); };
                f.ShowDialog(this);
                // Settings that need a new window are applied only when the user agrees to a
                // restart.
                if (f.NeedRestart && MessageBox.Show(this, Lng.T("Тема, размер и язык интерфейса применятся после перезапуска окна. Перезапустить сейчас?\n\nОткрытые файлы откроются снова."), "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Restart(null, null);
            }
        }

        /// <summary>
        /// Prints the open document. The selected pages are worked out from the dialog's range, and
        /// then the print events draw them one at a time through the shared counter k.
        /// </summary>
        private void Print()
        {
            if (doc == null) return;
            PrintDocument pd = new PrintDocument();
            pd.DocumentName = Path.GetFileName(doc.Path);
            // A saved printer name is tried first; if Windows does not know it, the default
            // printer settings are used instead.
            string want = Cfg.Get("Принтер", "");
            if (want.Length > 0)
            {
                pd.PrinterSettings.PrinterName = want;
                if (!pd.PrinterSettings.IsValid) pd.PrinterSettings = new PrinterSettings();
            }
            // ps is read only after the possible replacement above, so it is the same settings
            // object the dialog edits.
            PrinterSettings ps = pd.PrinterSettings;
            // Limits the dialog's page numbers to 1 through the page count and starts with the
            // whole document as the range.
            ps.MinimumPage = 1;
            ps.MaximumPage = doc.Count;
            ps.FromPage = 1;
            ps.ToPage = doc.Count;
            int[] sel = thumbs.Selected;
            // Selection printing is offered only when more than one thumbnail is selected; a
            // single selection is covered by the current-page choice.
            PrintDialog dlg = new PrintDialog { Document = pd, UseEXDialog = true, AllowSomePages = true, AllowCurrentPage = true, AllowSelection = sel.Length > 1, AllowPrintToFile = false };
            using (dlg)
            {
                // Preselects the selection range so a multi-page selection is what prints by
                // default.
                if (sel.Length > 1) ps.PrintRange = PrintRange.Selection;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            List<int> pages = new List<int>();
            switch (ps.PrintRange)
            {
                case PrintRange.SomePages:
                    // Dialog numbers are 1-based and are clamped to the document. From 3 to 5 in a
                    // four-page document gives the 0-based indices 2 and 3.
                    for (int p = Math.Max(1, ps.FromPage); p <= Math.Min(doc.Count, ps.ToPage); p++) pages.Add(p - 1);
                    break;
                case PrintRange.CurrentPage:
                    pages.Add(view.CurrentPage);
                    break;
                case PrintRange.Selection:
                    // Selected thumbnail indices are used as they are, in the order
                    // thumbs.Selected returns them.
                    pages.AddRange(sel);
                    break;
                default:
                    for (int i = 0; i < doc.Count; i++) pages.Add(i);
                    break;
            }
            // An empty range, such as From greater than To, prints nothing and shows no message.
            if (pages.Count == 0) return;
            bool fit = Cfg.Get("ПечатьПоРазмеру", "1") == "1";
            bool turn = Cfg.Get("ПечатьПоворот", "1") == "1";
            // The document and the pages list are captured here, so the handlers use them even if
            // doc is replaced while printing.
            PdfDoc d = doc;
            // k is the position in pages of the sheet being printed. QueryPageSettings reads it
            // before each sheet and PrintPage advances it after drawing.
            int k = 0;
            // StandardPrintController prints without the framework's progress dialog.
            pd.PrintController = new StandardPrintController();
            pd.OriginAtMargins = false;
            pd.QueryPageSettings += (s, e) =>
            {
                // Sets each sheet's orientation from its own page when the turn setting is on; the
                // bound check protects against a query after the last page.
                if (turn && k < pages.Count) e.PageSettings.Landscape = d.Landscape(pages[k]);
            };
            pd.PrintPage += (s, e) =>
            {
                // Mono's printing has no printer DC: the page goes onto e.Graphics, in hundredths
                // of an inch (100 per inch), within the paper less the hard margins, since the
                // origin there is the paper's corner. Mono keeps the sheet upright, so a landscape
                // page is turned a quarter to the left onto it, as a printer turns it.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // The drawable area is the paper bounds shrunk by the hard margins on every
                    // side.
                    Rectangle a = Rectangle.Inflate(e.PageBounds, -(int)e.PageSettings.HardMarginX, -(int)e.PageSettings.HardMarginY);
                    System.Drawing.Drawing2D.GraphicsState st = e.Graphics.Save();
                    // For landscape the drawing is shifted down by the page height and rotated, so
                    // x and y swap; the target rectangle is swapped to match.
                    if (e.PageSettings.Landscape) { e.Graphics.TranslateTransform(0, e.PageBounds.Height); e.Graphics.RotateTransform(-90); a = new Rectangle(a.Y, a.X, a.Height, a.Width); }
                    // No device context is passed here, so PrintPage draws through the Graphics
                    // object at 100 units per inch.
                    d.PrintPage(IntPtr.Zero, pages[k], a, fit, 100, 100, e.Graphics);
                    e.Graphics.Restore(st);
                    k++;
                    e.HasMorePages = k < pages.Count;
                    return;
                }
                // On Windows the page is drawn straight into the printer's device context. The
                // handle has to be released in finally, or later drawing on e.Graphics fails.
                IntPtr hdc = e.Graphics.GetHdc();
                try
                {
                    // The device's page size and resolution are read from the context and passed
                    // as the target rectangle and dpi.
                    int w = Gdi.GetDeviceCaps(hdc, 8);
                    int h = Gdi.GetDeviceCaps(hdc, 10);
                    float dpiX = Gdi.GetDeviceCaps(hdc, 88);
                    float dpiY = Gdi.GetDeviceCaps(hdc, 90);
                    d.PrintPage(hdc, pages[k], new Rectangle(0, 0, w, h), fit, dpiX, dpiY);
                }
                finally { e.Graphics.ReleaseHdc(hdc); }
                // Advancing k and setting HasMorePages keeps the print loop going until every
                // listed page has been printed.
                k++;
                e.HasMorePages = k < pages.Count;
            };
            try
            {
                Cursor = Cursors.WaitCursor;
                // The status shows the page count and the printer before printing begins, because
                // Print blocks until the job has been spooled.
                Status(Lng.T("Печать: ") + PagesWord(pages.Count) + " → " + ps.PrinterName);
                pd.Print();
                Cursor = Cursors.Default;
                // The copy count is appended only when more than one copy was requested.
                Status(Lng.T("Отправлено на печать: ") + PagesWord(pages.Count) + (ps.Copies > 1 ? " × " + ps.Copies : ""));
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                Error("Не удалось напечатать", ex);
            }
            finally { pd.Dispose(); }
        }

        #region Страницы: вид, панель, сохранение

        /// <summary>
        /// Reports only whether the text parses as an int; the parsed value is thrown away.
        /// </summary>
        private static bool IsNum(string s) { int v; return int.TryParse(s, out v); }

        /// <summary>
        /// Sizes the side panel as a share of the window. The result is clamped between App.S(250)
        /// and App.S(360), then capped at a third of the window but never below App.S(150).
        /// </summary>
        private void FitPanel()
        {
            if (!side.Visible || ClientSize.Width <= 0) return;
            int w = (int)(ClientSize.Width * panelShare);
            w = Math.Max(App.S(250), Math.Min(App.S(360), w));
            // With a share of 0.25 and App.S returning its argument, a 600-pixel window gives 150,
            // raised to 250, then capped at 200. The third-of-window cap wins over the lower
            // bound.
            w = Math.Min(w, Math.Max(App.S(150), ClientSize.Width / 3));
            // Assigning only on change avoids setting the width again when it is already right.
            if (side.Width != w) side.Width = w;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The null check guards resizes that arrive before the panel has been created.
            if (side != null) FitPanel();
        }

        private void TogglePanel()
        {
            bool show = !side.Visible;
            // Suspending layout applies the visibility change and the new width in one layout
            // pass.
            SuspendLayout();
            // The splitter is shown and hidden together with the panel so it never appears alone.
            side.Visible = split.Visible = show;
            FitPanel();
            ResumeLayout(true);
            rail.Invalidate();
            // Stores the hidden state, the inverse of show.
            Cfg.Set("ПанельСкрыта", show ? "0" : "1");
            // Returns keyboard focus to the page view after the toggle.
            view.Focus();
        }

        private void ApplySide(bool right)
        {
            DockStyle d = right ? DockStyle.Right : DockStyle.Left;
            // Panel, splitter and rail are docked to the same edge so they stay next to each
            // other.
            side.Dock = split.Dock = rail.Dock = d;
            rail.RightSide = right;
            rail.Invalidate();
        }

        /// <summary>
        /// Applies the side under suspended layout and saves it, so the choice holds for the next
        /// start.
        /// </summary>
        private void SetPanelSide(bool right)
        {
            SuspendLayout();
            ApplySide(right);
            ResumeLayout(true);
            Cfg.Set("ПанельСправа", right ? "1" : "0");
        }

        /// <summary>
        /// Returns the index where new pages go: 0 with no document, the end when nothing is
        /// selected, otherwise one past the last entry of the selection. For a selection of 2 and 5
        /// this gives 6.
        /// </summary>
        private int InsertAfterCurrent()
        {
            if (doc == null) return 0;
            int[] s = thumbs.Selected;
            if (s.Length == 0) return doc.Count;
            return s[s.Length - 1] + 1;
        }

        // Изменение со снимком для отмены. NoChange: операция
        // решила, что изменений нет — отмена не засоряется.
        private bool Edit(Func<int> op, string done)
        {
            return Edit(op, done, false);
        }

        /// <summary>
        /// Runs op and makes it undoable. op returns the page to show afterwards; keepView instead
        /// keeps the current view position.
        /// </summary>
        private bool Edit(Func<int> op, string done, bool keepView)
        {
            if (doc == null) return false;
            byte[] snap;
            int from;
            // The snapshot is taken before op runs. If it cannot be made, the edit is not
            // attempted at all.
            try { Cursor = Cursors.WaitCursor; snap = doc.ToBytes(); }
            catch (Exception ex) { Cursor = Cursors.Default; Error("Не удалось подготовить отмену", ex); return false; }
            try { from = op(); }
            catch (NoChange) { Cursor = Cursors.Default; return false; }
            catch (Exception ex)
            {
                // Any other failure reloads the snapshot so a half-applied edit does not stay; an
                // error during that reload is swallowed so the original error is still reported.
                try { doc.Load(snap); } catch { }
                Cursor = Cursors.Default;
                Refresh(view.CurrentPage);
                Error("Действие не выполнено", ex);
                return false;
            }
            Cursor = Cursors.Default;
            // A successful edit pushes the snapshot, clears redo, since redo no longer follows
            // this history, and lets TrimUndo limit the history.
            undo.Add(snap); redo.Clear(); TrimUndo();
            if (keepView) RefreshKeep(); else Refresh(from);
            Status(done + Lng.T(" · Ctrl+Z — отменить"));
            return true;
        }

        /// <summary>
        /// Rebuilds thumbnails and the view after the page list changes and moves the view to page.
        /// </summary>
        private void Refresh(int page)
        {
            thumbs.DocChanged();
            view.DocChanged(page);
            UpdateUi();
        }

        /// <summary>
        /// Reloads content but leaves the view where it is, for edits that do not move pages.
        /// </summary>
        private void RefreshKeep()
        {
            thumbs.DocChanged();
            view.ContentChanged();
            UpdateUi();
        }

        /// <summary>
        /// Produces the count followed by the word form ThumbList.Plural picks from the three given
        /// forms.
        /// </summary>
        private string PagesWord(int n) { return n + " " + ThumbList.Plural(n, Lng.T("страница"), Lng.T("страницы"), Lng.T("страниц")); }

        /// <summary>Копирует выбранные страницы из другого документа в позицию <paramref name="at"/>.</summary>
        private void CopyPages(PdfDoc src, int[] pages, int at)
        {
            // Missing documents or an empty page list make this a no-op.
            if (doc == null || src == null || pages == null || pages.Length == 0) return;
            byte[] bytes;
            // Pages are taken out of the source before the undo snapshot, so a failure here leaves
            // nothing to undo.
            try { bytes = src.ExtractBytes(pages); }
            catch (Exception ex) { Error("Не удалось взять страницы", ex); return; }
            // Clamps the target into 0 through Count, so -1 becomes 0 and anything past the end
            // appends.
            at = Math.Max(0, Math.Min(doc.Count, at));
            int added = 0;
            // added is set inside the operation and read only after Edit succeeds, to select
            // exactly the inserted pages.
            if (Edit(() => { added = doc.InsertBytes(bytes, at); return at; }, Lng.T("Скопировано: ") + PagesWord(pages.Length) + Lng.T(" из «") + Path.GetFileName(src.Path) + "»"))
                thumbs.SelectRange(at, added);
        }

        /// <summary>Ctrl+C: выбранные страницы — в буфер для вставки во вкладки и PDF‑файлом в буфер обмена.</summary>
        private void CopyToClip()
        {
            // Fills the in-app page buffer and also tries to put the pages on the system clipboard
            // as a PDF file.
            if (doc == null) return;
            int[] sel = thumbs.Selected;
            try
            {
                pageClip = doc.ExtractBytes(sel);
                // The count is kept separately so the paste menu and status can name the number
                // without parsing the bytes.
                pageClipCount = sel.Length;
                ClipPagesAsFile(sel);
                // lastClipFile being null chooses the status that offers pasting only inside the
                // program's tabs.
                Status(Lng.T("Скопировано: ") + PagesWord(sel.Length) + (lastClipFile == null ? Lng.T(" · Ctrl+V — вставить в любой вкладке") : Lng.T(" файлом PDF · Ctrl+V — во вкладке, в Проводнике, Telegram, почте")));
            }
            catch (Exception ex) { Error("Не удалось скопировать страницы", ex); }
        }

        private void PasteClip()
        {
            // Pastes the buffered pages after the current selection as one undoable edit, then
            // selects them.
            if (doc == null || pageClip == null) return;
            int at = InsertAfterCurrent();
            int added = 0;
            // The buffer is copied into a local so the operation inserts these bytes even if
            // pageClip is reassigned before the lambda runs.
            byte[] bytes = pageClip;
            if (Edit(() => { added = doc.InsertBytes(bytes, at); return at; }, Lng.T("Вставлено: ") + PagesWord(pageClipCount)))
                thumbs.SelectRange(at, added);
        }

        #endregion
    }
}
