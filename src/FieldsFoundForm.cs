/*
 * Shows a dialog where the user reviews detected form fields page by page and ticks or unticks
 * each one before they are added. The constructor lays out the controls and builds the sorted list
 * of pages that hold fields. ShowPage refills the checklist for the current page. Draw renders
 * that page with each of its fields outlined in its kind's colour: filled and solid when on, faint
 * and dashed when off. Ticking, the All/None buttons and the page arrows all change shared state
 * (the On flags on the caller's FieldSpec objects, and the page index) and then redraw, while
 * Count keeps the OK button in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PdfEditor {
    // Поля, найденные в файле: каждое с картинкой своей страницы и обведением поля,
    // с галочкой.
    internal class FieldsFoundForm : Form {
        private readonly PdfDoc doc;
        /// <summary>
        /// The caller's own list: the On flags set here stay on the caller's FieldSpec objects
        /// after the dialog closes.
        /// </summary>
        private readonly List<FieldSpec> all;
        /// <summary>
        /// Zero-based page index; it is only ever set to a page that holds at least one field.
        /// </summary>
        private int page;
        private readonly PictureBox pic = new PictureBox();
        private readonly CheckedListBox list = new CheckedListBox();
        private readonly Label pageLbl = new Label();
        private readonly Button ok;
        /// <summary>
        /// True while ShowPage is refilling the list, so that the ItemCheck raised by Items.Add is
        /// not written back into the fields.
        /// </summary>
        private bool filling;

        public FieldsFoundForm(PdfDoc d, List<FieldSpec> found, int startPage) {
            doc = d; all = found;
            // Distinct page numbers in ascending order; found must hold at least one field,
            // otherwise pages[0] below throws.
            var pages = all.Select(f => f.Page).Distinct().OrderBy(p => p).ToList();
            page = pages.Contains(startPage) ? startPage : pages[0];

            Text = Lng.T("Найдено полей: ") + all.Count + " — Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;

            int pad = App.S(14), top = App.S(12);
            int w = App.S(430), h = App.S(600), wSide = App.S(380);
            pic.Bounds = new Rectangle(pad, top + App.S(32), w, h);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = App.Back; pic.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(pic);

            var prev = new Button { Text = "‹", FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(pad, top, App.S(40), App.S(28)) };
            var next = new Button { Text = "›", FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(pad + w - App.S(40), top, App.S(40), App.S(28)) };
            pageLbl.Bounds = new Rectangle(pad + App.S(46), top + App.S(4), w - App.S(92), App.S(22));
            pageLbl.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(prev); Controls.Add(next); Controls.Add(pageLbl);
            // The arrows step only through pages that have fields and stop at either end; for
            // pages {1, 4, 7}, next from 4 goes to 7, and next from 7 does nothing.
            prev.Click += (s, e) => { int i = pages.IndexOf(page); if (i > 0) { page = pages[i - 1]; ShowPage(); } };
            next.Click += (s, e) => { int i = pages.IndexOf(page); if (i < pages.Count - 1) { page = pages[i + 1]; ShowPage(); } };

            int x0 = pad + w + App.S(14);
            Controls.Add(new Label {
                Text = Lng.T("Поля (имя — по подписи рядом на листе):"), Font = App.F(9.5f, FontStyle.Bold),
                Bounds = new Rectangle(x0, top + App.S(4), wSide, App.S(22)) });
            list.Bounds = new Rectangle(x0, top + App.S(32), wSide, h - App.S(150));
            list.BackColor = App.Input; list.ForeColor = App.Text; list.CheckOnClick = true;
            list.IntegralHeight = false;
            Controls.Add(list);
            var hint = new Label {
                Bounds = new Rectangle(x0, list.Bottom + App.S(8), wSide, App.S(64)),
                ForeColor = App.TextDim,
                Text = Lng.T("Синие — строка, фиолетовые — несколько строк, оранжевые — клетки (по букве), зелёные — флажки.\nСнимите галочку с лишнего. Поля дописываются в файл — лист не меняется.") };
            Controls.Add(hint);
            var all1 = new Button { Text = Lng.T("Все"), FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(x0, hint.Bottom + App.S(6), App.S(90), App.S(28)) };
            var none = new Button { Text = Lng.T("Ни одного"), FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(x0 + App.S(96), hint.Bottom + App.S(6), App.S(110), App.S(28)) };
            Controls.Add(all1); Controls.Add(none);
            // All and None change the flag on every field on every page, not just the visible one,
            // and then refill the list so the checkboxes match.
            all1.Click += (s, e) => { foreach (var f in all) f.On = true; ShowPage(); };
            none.Click += (s, e) => { foreach (var f in all) f.On = false; ShowPage(); };

            int yB = pic.Bottom + App.S(12);
            ok = new Button { Text = Lng.T("Добавить поля"), FlatStyle = FlatStyle.Flat,
                BackColor = Theme.AccentOn, ForeColor = Color.White,
                Font = App.F(9.5f, FontStyle.Bold),
                DialogResult = DialogResult.OK, Bounds = new Rectangle(x0 + wSide - App.S(320), yB, App.S(196), App.S(34)) };
            ok.FlatAppearance.BorderSize = 0;
            var cancel = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(x0 + wSide - App.S(116), yB, App.S(116), App.S(34)) };
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            ClientSize = new Size(x0 + wSide + pad, yB + App.S(46));

            // ItemCheck reports the new state before the list applies it, so e.NewValue is copied
            // straight into the field.
            list.ItemCheck += (s, e) => {
                if (filling) return;
                ((Item)list.Items[e.Index]).F.On = e.NewValue == CheckState.Checked;
                // The render and the counter update are queued to run after this handler returns,
                // not inside the check event.
                BeginInvoke((Action)(() => { Draw(); Count(); }));
            };

            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
            ShowPage();
        }

        private void ShowPage() {
            var pages = all.Select(f => f.Page).Distinct().OrderBy(p => p).ToList();
            // The page number is shown one-based, together with its place among pages that have
            // fields; page 4 of a 10-page file with fields on {1, 4, 7} reads as page 5 of 10,
            // fields 2 of 3.
            pageLbl.Text = Lng.T("Страница ") + (page + 1) + Lng.T(" из ") + doc.Count
                + Lng.T("   (с полями: ") + (pages.IndexOf(page) + 1) + Lng.T(" из ") + pages.Count + ")";
            filling = true;
            list.Items.Clear();
            // Each item keeps its FieldSpec and starts checked according to f.On.
            foreach (var f in all.Where(f => f.Page == page)) list.Items.Add(new Item { F = f }, f.On);
            filling = false;
            Draw(); Count();
        }
        private void Count() {
            // Counts ticked fields across all pages, so hidden pages still add to the total on the
            // button.
            int n = all.Count(f => f.On);
            ok.Text = n > 0 ? Lng.T("Добавить поля (") + n + ")" : Lng.T("Добавить поля");
            ok.Enabled = n > 0;
        }

        private class Item {
            public FieldSpec F;
            /// <summary>
            /// The CheckedListBox shows this text: the field's name, or a placeholder when it has
            /// none, followed by its kind name.
            /// </summary>
            public override string ToString() => (string.IsNullOrEmpty(F.Name) ? Lng.T("без подписи") : F.Name) + " — " + F.KindName;
        }

        /// <summary>
        /// The kind numbers map to the colours named in the hint text: 3 green, 2 orange, 1 purple,
        /// and any other value blue.
        /// </summary>
        private static Color KindColor(int k) {
            if (k == 3) return Color.FromArgb(0, 150, 90);
            if (k == 2) return Color.FromArgb(200, 110, 0);
            if (k == 1) return Color.FromArgb(130, 60, 200);
            return Color.FromArgb(0, 110, 220);
        }

        private void Draw() {
            var size = doc.Pages[page];
            // Renders at a fixed scaled width; if rendering throws or returns null, the previous
            // picture stays.
            int rw = App.S(860);
            Bitmap bmp;
            try { bmp = doc.Render(page, rw, doc.Gen); } catch { bmp = null; }
            if (bmp == null) return;
            // Scale from page units to bitmap pixels; a page 595 units wide rendered 860 pixels
            // wide gives s ≈ 1.445.
            float s = bmp.Width / size.Width;
            // Своя карта на каждую страницу: у каждой свой поворот и свой верх.
            var map = doc.Map(page);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (FieldSpec f in all.Where(f => f.Page == page)) {
                    // The field's L, B, R, T corners are turned into a display rectangle in page
                    // units by this page's map, then multiplied by s to get pixels.
                    RectangleF r = map.DispRect(f.L, f.B, f.R, f.T);
                    RectangleF pr = new RectangleF(r.X * s, r.Y * s, r.Width * s, r.Height * s);
                    Color c = KindColor(f.Kind);
                    // Ticked fields get alpha 70 fill and a solid 2-pixel border at alpha 230;
                    // unticked ones get alpha 18 fill and a dashed 1-pixel border at alpha 90.
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(f.On ? 70 : 18, c)))
                        g.FillRectangle(br, pr);
                    using (Pen pen = new Pen(Color.FromArgb(f.On ? 230 : 90, c), f.On ? 2 : 1) {
                        DashStyle = f.On ? DashStyle.Solid : DashStyle.Dash })
                        g.DrawRectangle(pen, pr.X, pr.Y, pr.Width, pr.Height);
                    // Cell fields get divider lines at i/Cells of the width; Cells = 4 draws lines
                    // at 1/4, 2/4 and 3/4.
                    if (f.Kind == 2 && f.Cells > 1)
                        using (Pen pen = new Pen(Color.FromArgb(f.On ? 160 : 60, c), 1)) {
                            for (int i = 1; i < f.Cells; i++) {
                                float x = pr.X + pr.Width * i / f.Cells;
                                g.DrawLine(pen, x, pr.Y, x, pr.Bottom);
                            }
                        }
                }
            }
            // The new bitmap is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed image.
            Image old = pic.Image;
            pic.Image = bmp;
            if (old != null) old.Dispose();
        }

        protected override void Dispose(bool disposing) {
            // The last rendered bitmap belongs to this form and is released along with it.
            if (disposing && pic.Image != null) { pic.Image.Dispose(); pic.Image = null; }
            base.Dispose(disposing);
        }
    }
}
