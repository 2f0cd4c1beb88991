/*
 * Collects scanned sheets into an ordered list of JPEG pages and lets the user reorder, delete,
 * rotate and preview them before accepting. Scanning goes through Wia, and each page it delivers
 * is appended by AddPage, which keeps Pages, the thumbnail ImageList and the ListView items in
 * step by index. Every edit changes Pages first and then calls Refill, which rebuilds all
 * thumbnails and items from it, so Pages is the single source of truth. The busy flag is raised
 * for the whole of a scan and blocks edits, dragging and closing. The rest of the file holds plain
 * records for glyphs, letters, words and styles, a pdfium signature-count import with an ASCII
 * helper, and small PDF object types: name, reference, raw text, array and an ordered dictionary.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PdfEditor
{
    // ================================================================
    // 📄  СКАНИРОВАНИЕ ЛИСТОВ → СТРАНИЦЫ PDF
    // ================================================================
    // Окно сканера Windows (WIA) уже умеет всё про оборудование: цвет, разрешение,
    // стекло/автоподатчик. Наша задача — дать подготовить набор листов:
    //   • сканировать лист за листом или сразу всю пачку в автоподатчик — новые листы
    //     дописываются в конец и превью показывает всю работу;
    //   • в превью: перетащить миниатюру — новый порядок страниц, Delete — удалить,
    //     Ctrl+R — повернуть (у людей листы подаются вверх ногами и лежат косо),
    //     двойной щелчок — посмотреть лист крупно, Ctrl+A — выделить всё;
    //   • «Готово» сохраняет в отдельный PDF (новая вкладка) или вставляет страницы
    //     в открытый документ после выбранной страницы.
    internal class ScanDialog : Form
    {
        /// <summary>
        /// Thumbnail size, fixed in the constructor; both the ImageList and every bitmap from Thumb
        /// use it, so each thumbnail fills its slot exactly.
        /// </summary>
        private readonly Size tsz;
        /// <summary>
        /// True only while ScanBatch runs; Buttons, the drag start, DeleteSel, RotateSel and
        /// FormClosing all check it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Left false, the Shown handler starts a scan as soon as the window appears; set it to
        /// true before showing to open the dialog empty.
        /// </summary>
        public bool NoAutoScan;

        public bool IntoDoc { get { return toDoc.Checked; } }
        public bool A4 { get { return a4.Checked; } }

        /// <summary>
        /// List order is page order: after each Refill, ListView item i and thumbnail image i both
        /// stand for Pages[i].
        /// </summary>
        public readonly List<PdfDoc.Jpeg> Pages = new List<PdfDoc.Jpeg>();

        private readonly ListView view = new ListView();
        private readonly ImageList thumbs = new ImageList();
        private readonly Label count = new Label();
        private readonly Label empty = new Label();
        private readonly CheckBox a4 = new CheckBox();
        private readonly RadioButton toNew = new RadioButton();
        private readonly RadioButton toDoc = new RadioButton();
        private readonly Button done = new Button();
        private readonly Button scan = new Button();
        private readonly Button del = new Button();
        private readonly Button rot = new Button();

        /// <summary>
        /// A null docName disables the insert option; insertAfter is used only in that option's
        /// label text. Controls are laid out top to bottom with a running y, every size scaled
        /// through App.S.
        /// </summary>
        public ScanDialog(string docName, int insertAfter)
        {
            this.Text = Lng.T("Сканирование — ") + "Construct PDF";
            this.AutoScaleMode = AutoScaleMode.None;
            this.Font = App.F(9.5f);
            this.BackColor = App.Bar;
            this.ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            int width = App.S(760f);
            int margin = App.S(24f);
            int y = App.S(18f);

            this.Controls.Add(new Label { Text = Lng.T("Сканирование"), Font = App.F(14f, FontStyle.Bold), AutoSize = true, Location = new Point(margin, y), ForeColor = App.Text });
            y += App.S(44f);

            Label hint = new Label
            {
                Text = Lng.T("Откроется окно сканера Windows: выберите цвет, разрешение (для документов — 200–300 точек на дюйм) и откуда брать листы. ") + Lng.T("Со стекла — один лист за раз, из автоподатчика — вся пачка. Каждый лист — страница PDF."),
                Location = new Point(margin, y),
                Size = new Size(width - 2 * margin, App.S(42f)),
                ForeColor = App.TextDim
            };
            this.Controls.Add(hint);
            y += App.S(50f);

            scan.Size = new Size(App.S(250f), App.S(38f));
            scan.Location = new Point(margin, y);
            scan.FlatStyle = FlatStyle.Flat;
            scan.BackColor = Theme.AccentOn;
            scan.ForeColor = Color.White;
            scan.Font = App.F(10f, FontStyle.Bold);
            scan.FlatAppearance.BorderSize = 0;
            scan.Click += delegate { ScanBatch(); };

            rot.Text = Lng.T("Повернуть");
            rot.Size = new Size(App.S(140f), App.S(38f));
            rot.Location = new Point(margin + App.S(262f), y);
            del.Text = Lng.T("Удалить");
            del.Size = new Size(App.S(120f), App.S(38f));
            del.Location = new Point(margin + App.S(414f), y);
            foreach (Button button in new Button[] { rot, del })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = App.Panel;
                button.ForeColor = App.Text;
                button.FlatAppearance.BorderColor = App.Line;
            }
            rot.Click += delegate { RotateSel(); };
            del.Click += delegate { DeleteSel(); };
            this.Controls.Add(scan);
            this.Controls.Add(rot);
            this.Controls.Add(del);

            count.AutoSize = false;
            count.TextAlign = ContentAlignment.MiddleRight;
            count.ForeColor = App.TextDim;
            count.Location = new Point(margin + App.S(540f), y);
            count.Size = new Size(width - 2 * margin - App.S(540f), App.S(38f));
            this.Controls.Add(count);
            y += App.S(48f);

            int thumbHeight = App.S(150f);
            // Width is height divided by 1.414 (A4 portrait proportions), and both are capped at
            // 256 because ImageList rejects larger sizes. With App.S(150) = 150 this gives
            // 106×150; at 300 it gives 212×256.
            tsz = new Size(Math.Min(256, (int)Math.Round(thumbHeight / 1.414)), Math.Min(256, thumbHeight));
            thumbs.ColorDepth = ColorDepth.Depth32Bit;
            thumbs.ImageSize = tsz;

            view.View = View.LargeIcon;
            view.LargeImageList = thumbs;
            view.MultiSelect = true;
            view.HideSelection = false;
            view.Location = new Point(margin, y);
            view.Size = new Size(width - 2 * margin, App.S(300f));
            view.BackColor = App.Input;
            view.ForeColor = App.Text;
            view.BorderStyle = BorderStyle.FixedSingle;
            view.AllowDrop = true;
            // The drag payload is the ListViewItem itself; DragEnter accepts only that type, so
            // files dragged in from outside get no drop effect.
            view.ItemDrag += delegate(object s, ItemDragEventArgs e)
            {
                if (!busy) view.DoDragDrop(e.Item, DragDropEffects.Move);
            };
            view.DragEnter += delegate(object s, DragEventArgs e)
            {
                e.Effect = e.Data.GetDataPresent(typeof(ListViewItem)) ? DragDropEffects.Move : DragDropEffects.None;
            };
            view.DragOver += delegate(object s, DragEventArgs e)
            {
                // Drag coordinates arrive in screen space. NearestIndex picks the closest item,
                // and the mark goes after it when the pointer is right of the item's centre; an
                // index of -1 hides the mark.
                Point pt = view.PointToClient(new Point(e.X, e.Y));
                int idx = view.InsertionMark.NearestIndex(pt);
                if (idx >= 0)
                {
                    Rectangle r = view.GetItemRect(idx);
                    view.InsertionMark.AppearsAfterItem = pt.X > r.Left + r.Width / 2;
                }
                view.InsertionMark.Index = idx;
            };
            view.DragLeave += delegate { view.InsertionMark.Index = -1; };
            // DropAt reads the insertion mark left by DragOver, not the drop coordinates.
            view.DragDrop += delegate { DropAt(); };
            view.SelectedIndexChanged += delegate { Buttons(); };
            view.DoubleClick += delegate
            {
                // Preview opens only when exactly one sheet is selected, so a double click on a
                // multi-selection does nothing.
                if (view.SelectedIndices.Count == 1) Preview(view.SelectedIndices[0]);
            };
            view.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Setting Handled stops the ListView's own handling of these keys; Ctrl+A selects
                // every item one by one.
                if (e.KeyCode == Keys.Delete) { DeleteSel(); e.Handled = true; return; }
                if (e.KeyCode == Keys.R && e.Control) { RotateSel(); e.Handled = true; return; }
                if (e.KeyCode == Keys.A && e.Control)
                {
                    foreach (ListViewItem item in view.Items) item.Selected = true;
                    e.Handled = true;
                }
            };

            empty.Text = Lng.T("Пока пусто. Положите лист на стекло или пачку в автоподатчик → «Сканировать».");
            empty.AutoSize = false;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            empty.ForeColor = App.TextDim;
            empty.BackColor = App.Input;
            // Sits over the middle of the list; BringToFront keeps it above the ListView, and
            // Buttons shows it only while Pages is empty.
            empty.Location = new Point(margin + 1, y + App.S(110f));
            empty.Size = new Size(width - 2 * margin - 2, App.S(60f));
            this.Controls.Add(empty);
            this.Controls.Add(view);
            empty.BringToFront();
            y += App.S(308f);

            this.Controls.Add(new Label { Text = Lng.T("Двойной щелчок — лист крупно · перетащить — порядок · Delete — удалить · Ctrl+R — повернуть"), AutoSize = true, Location = new Point(margin, y), ForeColor = App.TextDim, Font = App.F(8.5f) });
            y += App.S(30f);

            a4.Text = Lng.T("Класть на лист A4 (как в документе); иначе — страница по размеру скана");
            // Stored under a Cfg key that defaults to "1" when unset, so A4 placement is on by
            // default; every toggle is saved immediately.
            a4.Checked = Cfg.Get("СканA4", "1") == "1";
            a4.AutoSize = true;
            a4.Location = new Point(margin, y);
            a4.ForeColor = App.Text;
            a4.CheckedChanged += delegate { Cfg.Set("СканA4", a4.Checked ? "1" : "0"); };
            this.Controls.Add(a4);
            y += App.S(34f);

            toNew.Text = Lng.T("Новый PDF — в новой вкладке");
            toNew.AutoSize = true;
            toNew.Location = new Point(margin, y);
            toNew.ForeColor = App.Text;
            toNew.Checked = true;
            this.Controls.Add(toNew);
            y += App.S(28f);

            toDoc.Text = docName != null
                ? Lng.T("Вставить в «") + docName + Lng.T("» после страницы ") + insertAfter.ToString()
                : Lng.T("Вставить в открытый документ");
            toDoc.AutoSize = true;
            toDoc.Location = new Point(margin, y);
            toDoc.ForeColor = App.Text;
            // toNew starts checked, so IntoDoc is false unless the user picks this option, and it
            // cannot be picked without a document.
            toDoc.Enabled = docName != null;
            this.Controls.Add(toDoc);
            y += App.S(42f);

            done.Text = Lng.T("Готово");
            done.Size = new Size(App.S(170f), App.S(34f));
            done.FlatStyle = FlatStyle.Flat;
            done.BackColor = Theme.AccentOn;
            done.ForeColor = Color.White;
            done.Font = App.F(9.5f, FontStyle.Bold);
            done.FlatAppearance.BorderSize = 0;
            done.Location = new Point(width - margin - done.Width - App.S(110f), y);
            // Pressing Done closes the dialog with OK; Buttons enables it only when pages exist
            // and no scan is running.
            done.DialogResult = DialogResult.OK;

            Button cancel = new Button
            {
                Text = Lng.T("Отмена"),
                DialogResult = DialogResult.Cancel,
                Size = new Size(App.S(100f), App.S(34f)),
                FlatStyle = FlatStyle.Flat,
                BackColor = App.Panel,
                ForeColor = App.Text,
                Location = new Point(width - margin - App.S(100f), y)
            };
            cancel.FlatAppearance.BorderColor = App.Line;
            this.Controls.Add(done);
            this.Controls.Add(cancel);
            CancelButton = cancel;
            ClientSize = new Size(width, y + App.S(52f));

            this.HandleCreated += delegate { Win11.StyleWindow(this.Handle); };
            Shown += delegate
            {
                if (!NoAutoScan) ScanBatch();
            };
            // A running scan blocks any kind of closing. A close with DialogResult Cancel while
            // sheets exist needs an explicit Yes, otherwise the close is cancelled; an OK close is
            // never questioned.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (busy) { e.Cancel = true; return; }
                if (DialogResult == DialogResult.Cancel && Pages.Count > 0)
                {
                    if (MessageBox.Show(this, Lng.T("Отсканировано листов: ") + Pages.Count.ToString() + Lng.T(". Закрыть без сохранения?"), "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        e.Cancel = true;
                }
            };
            // Run once on an empty list so the placeholder, button texts and enabled states are
            // right before the first paint.
            Refill();
        }

        /// <summary>
        /// Also passed to Wia.AcquireBatch as the per-page callback. The new item's image index is
        /// the last image just added, which keeps item, image and page indexes equal. The Update
        /// calls repaint the list and the counter at once, so sheets appear while the scan call
        /// still holds the thread.
        /// </summary>
        public void AddPage(PdfDoc.Jpeg p)
        {
            Pages.Add(p);
            thumbs.Images.Add(Thumb(p));
            view.Items.Add(new ListViewItem(Pages.Count.ToString(), thumbs.Images.Count - 1));
            view.EnsureVisible(view.Items.Count - 1);
            Buttons();
            view.Update();
            count.Update();
        }

        /// <summary>
        /// Re-entry is ignored while busy. A negative result from AcquireBatch switches to a
        /// single-sheet Acquire bound to this window; if that returns null, nothing is added.
        /// </summary>
        private void ScanBatch()
        {
            if (busy) return;
            busy = true;
            Buttons();
            // Page count before the scan; the difference gives the added count and decides whether
            // the error message mentions sheets that were kept.
            int before = Pages.Count;
            try
            {
                this.Cursor = Cursors.WaitCursor;
                if (Wia.AcquireBatch(new Action<PdfDoc.Jpeg>(AddPage)) < 0)
                {
                    PdfDoc.Jpeg single = Wia.Acquire(this.Handle);
                    if (single != null) AddPage(single);
                }
            }
            catch (Exception ex)
            {
                // Pages added before the exception stay in the list, and the message says so only
                // when Pages actually grew.
                this.Cursor = Cursors.Default;
                MessageBox.Show(this, Lng.T("Не удалось отсканировать.\n\nПричина: ") + ex.Message + (Pages.Count > before ? Lng.T("\n\nУже отсканированные листы сохранены в списке.") : ""), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                this.Cursor = Cursors.Default;
                busy = false;
                Buttons();
            }
            // Example: with 3 sheets already listed and a batch of 5, this shows "Added: 5 · total
            // sheets: 8"; Buttons keeps the text because it starts with the Added prefix.
            if (Pages.Count > before)
                count.Text = Lng.T("Добавлено: ") + (Pages.Count - before).ToString() + Lng.T(" · всего листов: ") + Pages.Count.ToString();
        }

        /// <summary>
        /// Decodes the stored JPEG bytes, applies the page's Rot (only 90, 180 and 270 change
        /// anything), scales the result to fit tsz with a 6 px margin, centres it, and draws a 2 px
        /// shadow and a thin border. Example: in a 106×150 slot a 2480×3508 scan gets k =
        /// min(100/2480, 144/3508) ≈ 0.0403, so it becomes 100×141 at (3, 4).
        /// </summary>
        private Bitmap Thumb(PdfDoc.Jpeg p)
        {
            Bitmap bmp = new Bitmap(tsz.Width, tsz.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                try
                {
                    using (MemoryStream ms = new MemoryStream(p.Data))
                    using (Image img = Image.FromStream(ms))
                    using (Bitmap src = new Bitmap(img))
                    {
                        // Rotation is applied to the copy in src before measuring, so a turned
                        // page is fitted by its rotated width and height.
                        if (p.Rot == 90) src.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        else if (p.Rot == 180) src.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        else if (p.Rot == 270) src.RotateFlip(RotateFlipType.Rotate270FlipNone);

                        float k = Math.Min((tsz.Width - 6f) / src.Width, (tsz.Height - 6f) / src.Height);
                        // Math.Max keeps each side at least 1 px for extremely narrow or flat
                        // scans.
                        int w = Math.Max(1, (int)(src.Width * k));
                        int h = Math.Max(1, (int)(src.Height * k));
                        Rectangle r = new Rectangle((tsz.Width - w) / 2, (tsz.Height - h) / 2, w, h);
                        using (SolidBrush shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
                            g.FillRectangle(shadow, r.X + 2, r.Y + 2, w, h);
                        g.DrawImage(src, r);
                        using (Pen border = new Pen(Color.FromArgb(120, 128, 128, 128)))
                            g.DrawRectangle(border, r.X, r.Y, w - 1, h - 1);
                    }
                }
                catch
                {
                    // Data that fails to decode yields a text placeholder instead of breaking the
                    // whole list.
                    using (Font font = App.F(8f))
                        TextRenderer.DrawText(g, Lng.T("лист"), font, new Rectangle(Point.Empty, tsz), App.TextDim);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Rebuilds everything from Pages: old thumbnails are disposed before the ImageList is
        /// cleared, and each image is recreated, so the cost grows with the page count. Item
        /// captions are 1-based positions and follow the new order. All selection is lost, so
        /// callers reselect afterwards.
        /// </summary>
        private void Refill()
        {
            view.BeginUpdate();
            view.Items.Clear();
            foreach (Image img in thumbs.Images) img.Dispose();
            thumbs.Images.Clear();
            for (int i = 0; i < Pages.Count; i++)
            {
                thumbs.Images.Add(Thumb(Pages[i]));
                view.Items.Add(new ListViewItem((i + 1).ToString(), i));
            }
            view.EndUpdate();
            Buttons();
        }

        /// <summary>
        /// Recomputes all derived UI state from Pages, busy and the selection; call it after any
        /// change to them.
        /// </summary>
        private void Buttons()
        {
            bool any = Pages.Count > 0;
            empty.Visible = !any;
            scan.Text = any ? Lng.T("Продолжить сканирование") : Lng.T("Сканировать");
            scan.Enabled = !busy;
            del.Enabled = rot.Enabled = !busy && view.SelectedIndices.Count > 0;
            done.Enabled = any && !busy;
            done.Text = any ? Lng.T("Готово (") + PagesWord(Pages.Count) + ")" : Lng.T("Готово");
            // An "Added: …" message from the last scan is kept until something clears count;
            // otherwise the plain total is shown, and an empty list clears the text.
            if (!busy && any && !count.Text.StartsWith(Lng.T("Добавлено")))
                count.Text = Lng.T("Всего листов: ") + Pages.Count.ToString();
            if (!any) count.Text = "";
        }

        /// <summary>
        /// Chooses the Russian plural form: 1 and 21 take "лист", 3 and 24 take "листа", while
        /// 11–14, 111 and 25 take "листов", because the 11–14 check on n % 100 comes before the
        /// last-digit checks.
        /// </summary>
        private static string PagesWord(int n)
        {
            int mod100 = n % 100;
            int mod10 = n % 10;
            string word = mod100 >= 11 && mod100 <= 14 ? Lng.T("листов")
                : mod10 == 1 ? Lng.T("лист")
                : mod10 >= 2 && mod10 <= 4 ? Lng.T("листа")
                : Lng.T("листов");
            return n.ToString() + " " + word;
        }

        /// <summary>
        /// Returns selected indices in ascending order; the callers rely on this to remove items
        /// from the end so earlier indices stay valid.
        /// </summary>
        private List<int> Sel()
        {
            List<int> list = new List<int>();
            foreach (int i in view.SelectedIndices) list.Add(i);
            list.Sort();
            return list;
        }

        /// <summary>
        /// Removes from the highest index down, then selects the sheet now at the first removed
        /// position, or the last sheet if that position fell off the end. Example: of 5 sheets,
        /// deleting 1 and 3 selects index 1; deleting 3 and 4 selects index 2.
        /// </summary>
        private void DeleteSel()
        {
            List<int> sel = Sel();
            if (sel.Count == 0 || busy) return;
            for (int i = sel.Count - 1; i >= 0; i--) Pages.RemoveAt(sel[i]);
            // Clearing the counter drops any stale "Added" message so Buttons writes the new
            // total.
            count.Text = "";
            Refill();
            if (Pages.Count > 0)
            {
                int next = Math.Min(sel[0], Pages.Count - 1);
                view.Items[next].Selected = true;
                view.Items[next].Focused = true;
            }
        }

        private void RotateSel()
        {
            List<int> sel = Sel();
            if (sel.Count == 0 || busy) return;
            // Each press turns the page a further 90° in the same direction Thumb and Preview draw
            // it; 270 wraps to 0. The order does not change, so the same indices are reselected
            // after Refill.
            foreach (int i in sel) Pages[i].Rot = (Pages[i].Rot + 90) % 360;
            Refill();
            foreach (int i in sel) view.Items[i].Selected = true;
        }

        /// <summary>
        /// Moves every selected sheet, in its current relative order, to the insertion mark.
        /// Example: six sheets, selection {1, 3}, mark after item 4 gives target 5; both indices
        /// lie before it, so shift is 2; after removal four sheets remain, and inserting at 3
        /// yields 0, 2, 4, 1, 3, 5.
        /// </summary>
        private void DropAt()
        {
            int mark = view.InsertionMark.Index;
            bool after = view.InsertionMark.AppearsAfterItem;
            // The mark is hidden first, so a drop away from any item (mark -1) clears it and
            // changes nothing.
            view.InsertionMark.Index = -1;
            List<int> sel = Sel();
            if (mark < 0 || sel.Count == 0) return;

            int target = mark + (after ? 1 : 0);
            List<PdfDoc.Jpeg> moved = new List<PdfDoc.Jpeg>();
            foreach (int i in sel) moved.Add(Pages[i]);
            int shift = 0;
            foreach (int i in sel)
                if (i < target) shift++;
            for (int i = sel.Count - 1; i >= 0; i--) Pages.RemoveAt(sel[i]);
            // Subtracting shift makes up for removed sheets that sat before the target; the clamp
            // keeps the insert position inside the shortened list. Dropping a single sheet just
            // before itself puts it back where it was.
            target = Math.Max(0, Math.Min(Pages.Count, target - shift));
            Pages.InsertRange(target, moved);
            Refill();
            for (int i = 0; i < moved.Count; i++) view.Items[target + i].Selected = true;
        }

        /// <summary>
        /// Opens a modal viewer with the full-size, rotated page; a page that fails to decode is
        /// silently skipped.
        /// </summary>
        private void Preview(int i)
        {
            PdfDoc.Jpeg page = Pages[i];
            Bitmap bmp;
            try
            {
                using (MemoryStream ms = new MemoryStream(page.Data))
                using (Image img = Image.FromStream(ms))
                    bmp = new Bitmap(img);
                if (page.Rot == 90) bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                else if (page.Rot == 180) bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                else if (page.Rot == 270) bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
            }
            catch { return; }

            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Scale fits the page into 80 % of the screen's working width and 85 % of its height
            // and can exceed 1, enlarging small scans. Example: a 2480×3508 page on a 1920×1040
            // area gives k ≈ 0.252 and a client size of about 625×884.
            float k = Math.Min(area.Width * 0.8f / bmp.Width, area.Height * 0.85f / bmp.Height);
            using (Form f = new Form())
            {
                f.Text = Lng.T("Лист ") + (i + 1).ToString() + Lng.T(" из ") + Pages.Count.ToString() + " — " + Shrink.Size(page.Data.Length);
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size((int)(bmp.Width * k), (int)(bmp.Height * k));
                f.ShowInTaskbar = false;
                f.KeyPreview = true;
                f.BackColor = Color.White;
                PictureBox pic = new PictureBox { Dock = DockStyle.Fill, Image = bmp, SizeMode = PictureBoxSizeMode.Zoom };
                f.Controls.Add(pic);
                f.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape) f.Close();
                };
                // Escape, through KeyPreview, or a click on the picture closes the viewer.
                pic.Click += delegate { f.Close(); };
                f.HandleCreated += delegate { Win11.StyleWindow(f.Handle); };
                f.ShowDialog(this);
            }
            // Disposed only after ShowDialog returns, because the PictureBox shows this bitmap
            // until then.
            bmp.Dispose();
        }
    }

    /// <summary>
    /// Plain record of public fields with no behaviour of its own.
    /// </summary>
    internal class StGlyph
    {
        public char Ch;
        public float[] A;
        public int W;
        public int H;
        public float BaseOff;
        public float Xh;
        public bool Bold;
        public bool Synth;
    }

    internal class StLetter
    {
        public char Ch;
        public int X0;
        public int Y0;
        public int X1;
        public int Y1;
        public float[] A;
        public float Bl;
        /// <summary>
        /// Width and height come from the corner coordinates, e.g. X0 = 10 and X1 = 25 give W = 15;
        /// nothing checks that X1 ≥ X0, so W and H can be negative.
        /// </summary>
        public int W { get { return X1 - X0; } }
        public int H { get { return Y1 - Y0; } }
    }

    /// <summary>
    /// Plain record of public fields with no behaviour of its own.
    /// </summary>
    internal class StWord
    {
        public int Obj;
        public string Ocr;
        public string Text;
        public RectangleF Box;
        public Rectangle Px;
        public List<StLetter> L;
        public float Base;
        public float Xh;
        public float Stroke;
        public bool Bold;
        public bool LineCyr;
    }

    /// <summary>
    /// Plain record of public fields with no behaviour of its own.
    /// </summary>
    internal class StStyle
    {
        public string Family;
        public bool Bold;
        public float Px;
        public float Blur;
        public float Gain;
        public float Bias;
        public float Score;
    }

    internal static class PfSignatures
    {
        /// <summary>
        /// Binds pdfium's FPDF_GetSignatureCount export directly, taking a native document handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("pdfium", EntryPoint = "FPDF_GetSignatureCount")]
        public static extern int FPDF_GetSignatureCount(IntPtr doc);

        /// <summary>
        /// Clamps n to 0..b.Length, drops trailing zero bytes, and decodes the rest as ASCII.
        /// Example: an 8-byte buffer ending in three zeros, with n = 10, decodes its first 5 bytes;
        /// a negative n yields an empty string.
        /// </summary>
        public static string Ascii(byte[] b, int n)
        {
            int len = Math.Max(0, Math.Min(b.Length, n));
            while (len > 0 && b[len - 1] == 0) len--;
            return System.Text.Encoding.ASCII.GetString(b, 0, len);
        }
    }

    internal class PdfName
    {
        public string N;
        public PdfName(string n) { N = n; }
        /// <summary>
        /// Writes PDF name syntax, e.g. N = "Type" gives "/Type"; N is written as is.
        /// </summary>
        public override string ToString() { return "/" + N; }
    }

    internal class PdfRef
    {
        public int Num;
        public int Gen;
        public PdfRef(int n, int g) { Num = n; Gen = g; }
        /// <summary>
        /// Writes an indirect reference, e.g. Num 12, Gen 0 gives "12 0 R".
        /// </summary>
        public override string ToString() { return Num.ToString() + " " + Gen.ToString() + " R"; }
    }

    internal class PdfRaw
    {
        public string T;
        public PdfRaw(string t) { T = t; }
        /// <summary>
        /// Text written verbatim, for output with no other wrapper type.
        /// </summary>
        public override string ToString() { return T; }
    }

    internal class PdfArr : List<object>
    {
    }

    /// <summary>
    /// Key/value pairs kept in insertion order instead of a hash map. The string indexer matches
    /// keys with ==, reads the first match or null, and replaces the first match in place.
    /// Assigning null removes that entry, and a new key is appended at the end. Pairs added
    /// directly with Add can repeat a key, and the indexer then sees only the first one.
    /// </summary>
    internal class PdfDict : List<KeyValuePair<string, object>>
    {
        public object this[string k]
        {
            get
            {
                foreach (KeyValuePair<string, object> kv in this)
                    if (kv.Key == k) return kv.Value;
                return null;
            }
            set
            {
                for (int i = 0; i < Count; i++)
                {
                    if (base[i].Key == k)
                    {
                        if (value == null) { RemoveAt(i); return; }
                        base[i] = new KeyValuePair<string, object>(k, value);
                        return;
                    }
                }
                // A null value for an absent key adds nothing, so null is never stored through the
                // indexer.
                if (value != null) Add(new KeyValuePair<string, object>(k, value));
            }
        }
    }
}
