/*
 * Two modal dialogs gather settings before a longer operation, and the caller reads their public
 * fields once DialogResult is OK. OcrPagesForm turns one of three radio choices into Pages. Its
 * page indices are zero-based inside the code and one-based on screen. OpisForm shows the items in
 * an editable grid, copies the edited rows back into Items on OK, and stores the title and total
 * choice through Cfg so the next dialog opens with them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PdfEditor {
    // Выбор страниц для распознавания: текущая, все без текста или любой набор по
    // списку вроде в печати («1-3, 5, 8-»).
    class OcrPagesForm : Form {
        /// <summary>
        /// Null stands for the "all pages without text" choice. Otherwise it holds the current page
        /// alone or the list parsed from the box.
        /// </summary>
        public List<int> Pages;
        readonly RadioButton cur = new RadioButton(), noText = new RadioButton(), range = new RadioButton();
        readonly TextBox box = new TextBox();
        public OcrPagesForm(int count, int current, int withoutText, int[] selected) {
            Text = Lng.T("Распознать текст — ") + "Construct PDF"; Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;
            int W = App.S(470), pad = App.S(16), y = App.S(14);
            Controls.Add(new Label { Text = Lng.T("Какие страницы распознать:"), Font = App.F(9.5f, FontStyle.Bold),
                Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(22)) }); y += App.S(28);
            noText.Text = Lng.T("Все страницы без текста (") + withoutText + ")";
            // When withoutText is zero, that option is disabled and the current page is checked
            // instead, so exactly one option starts checked.
            noText.Enabled = withoutText > 0; noText.Checked = withoutText > 0;
            cur.Text = Lng.T("Текущая страница (") + (current + 1) + ")";
            cur.Checked = withoutText == 0;
            range.Text = Lng.T("Страницы:");
            foreach (RadioButton r in new[] { noText, cur, range }) {
                r.ForeColor = App.Text; r.Bounds = new Rectangle(pad, y, App.S(300), App.S(24)); Controls.Add(r); y += App.S(30);
            }
            // The range option is narrowed so the text box can sit to its right on the same row.
            range.Width = App.S(100);
            // The loop has already moved y one row past the last radio button, so subtracting 32
            // puts the box back on that button's row.
            box.Bounds = new Rectangle(pad + App.S(104), y - App.S(32), W - 2 * pad - App.S(104), App.S(26));
            box.BackColor = App.Input; box.ForeColor = App.Text;
            // A selection of two or more pages is shown as ranges; otherwise the box offers the
            // whole document, e.g. count 12 gives "1-12".
            box.Text = selected != null && selected.Length > 1
                ? Join(selected) : "1-" + count;
            // Any edit in the box switches to the range option. The handler is attached after the
            // prefill, so the prefill itself does not switch it.
            box.TextChanged += delegate { range.Checked = true; };
            Controls.Add(box);
            Controls.Add(new Label { Text = Lng.T("Например: 1-3, 5, 8-  (до конца). Страницы с текстом распознаются заново —\nпрежний невидимый слой заменится, видимый текст не трогается."),
                ForeColor = App.TextDim, Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(40)) });
            y += App.S(48);
            var run = new Button { Text = Lng.T("Распознать"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - pad - App.S(250), y, App.S(120), App.S(32)) };
            var can = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(W - pad - App.S(124), y, App.S(124), App.S(32)) };
            Controls.Add(run); Controls.Add(can); AcceptButton = run; CancelButton = can;
            ClientSize = new Size(W, y + App.S(46));
            // The button has no DialogResult of its own, so the dialog closes only after the
            // choice is valid.
            run.Click += delegate {
                if (noText.Checked) Pages = null;
                else if (cur.Checked) Pages = new List<int> { current };
                else {
                    Pages = PageRanges.Parse(box.Text, count);
                    // A null from Parse means the text was not understood. Returning here keeps
                    // the dialog open and leaves the box for correction.
                    if (Pages == null) { MessageBox.Show(this, Lng.T("Не понял номера страниц. Пример: 1-3, 5, 8-"), "Construct PDF"); return; }
                }
                DialogResult = DialogResult.OK;
            };
        }
        // «список страниц обратно в строку диапазонов»: [0,1,2,4,7,8] → "1-3, 5, 8-9"
        static string Join(int[] s) {
            // Sorting lets runs of consecutive indices be merged. For example, [7,0,1,2,4,8]
            // becomes [0,1,2,4,7,8], which gives "1-3", "5" and "8-9".
            List<int> v = new List<int>(s); v.Sort();
            List<string> parts = new List<string>();
            for (int i = 0; i < v.Count; i++) {
                // The inner loop advances i to the end of the run while a stays at its start, so a
                // single page prints as one number.
                int a = v[i]; while (i + 1 < v.Count && v[i + 1] == v[i] + 1) i++;
                parts.Add(a == v[i] ? (a + 1).ToString() : (a + 1) + "-" + (v[i] + 1));
            }
            return string.Join(", ", parts.ToArray());
        }
    }

    // Опись вложений: название документа и число листов.
    class OpisItem { public string Name; public int Sheets; }
    /// <summary>
    /// This dialog edits the inventory of attachments: a heading, one row per document and an
    /// optional total line.
    /// </summary>
    class OpisForm : Form {
        public string Title;
        public List<OpisItem> Items = new List<OpisItem>();
        public bool Total;
        readonly DataGridView grid = new DataGridView();
        readonly TextBox title = new TextBox();
        readonly CheckBox total = new CheckBox();

        public OpisForm(List<OpisItem> items) {
            Text = Lng.T("Опись вложений — ") + "Construct PDF"; Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;
            int W = App.S(640), pad = App.S(14), y = App.S(14);
            Controls.Add(new Label { Text = Lng.T("Заголовок:"), Bounds = new Rectangle(pad, y + App.S(3), App.S(90), App.S(22)) });
            title.Bounds = new Rectangle(pad + App.S(94), y, App.S(360), App.S(26));
            title.BackColor = App.Input; title.ForeColor = App.Text;
            title.Text = Cfg.Get("ОписьЗаголовок", "Опись вложений");
            Controls.Add(title); y += App.S(34);
            Controls.Add(new Label { Text = Lng.T("Названия можно исправить — так они и встанут в опись (по умолчанию — имена файлов):"),
                ForeColor = App.TextDim, Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(22)) }); y += App.S(24);
            grid.Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(280));
            grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false; grid.AllowUserToResizeRows = false;
            grid.BackgroundColor = App.Input; grid.DefaultCellStyle.BackColor = App.Input; grid.DefaultCellStyle.ForeColor = App.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = App.Bar; grid.ColumnHeadersDefaultCellStyle.ForeColor = App.Text;
            grid.EnableHeadersVisualStyles = false;
            // The number column is read-only and is not read back on OK, so row order alone
            // numbers the documents.
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "№", Width = App.S(40), ReadOnly = true });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lng.T("Название документа"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lng.T("Листов"), Width = App.S(70) });
            for (int i = 0; i < items.Count; i++) grid.Rows.Add((i + 1).ToString(), items[i].Name, items[i].Sheets.ToString());
            Controls.Add(grid); y += App.S(288);
            total.Text = Lng.T("Строка «Всего: N документов на M листах»");
            total.Checked = Cfg.Get("ОписьИтог", "1") == "1";
            total.ForeColor = App.Text;
            total.Bounds = new Rectangle(pad, y, App.S(400), App.S(24));
            Controls.Add(total); y += App.S(34);
            var ok = new Button { Text = Lng.T("Собрать с описью"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - pad - App.S(300), y, App.S(170), App.S(32)) };
            var can = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(W - pad - App.S(124), y, App.S(124), App.S(32)) };
            Controls.Add(ok); Controls.Add(can); CancelButton = can; ClientSize = new Size(W, y + App.S(46));
            ok.Click += delegate {
                // EndEdit commits the cell still being edited, so its value is included in the
                // read below.
                grid.EndEdit();
                Items.Clear();
                foreach (DataGridViewRow r in grid.Rows) {
                    // A sheet count that does not parse leaves n at 0, and negative numbers are
                    // clamped to 0.
                    int n; int.TryParse(Convert.ToString(r.Cells[2].Value), out n);
                    Items.Add(new OpisItem { Name = (Convert.ToString(r.Cells[1].Value) ?? "").Trim(), Sheets = Math.Max(0, n) });
                }
                // A blank heading falls back to the translated default rather than producing an
                // untitled inventory.
                Title = title.Text.Trim().Length > 0 ? title.Text.Trim() : Lng.T("Опись вложений");
                Total = total.Checked;
                // These values are saved so the next dialog opens with them, through the Cfg reads
                // in the constructor.
                Cfg.Set("ОписьЗаголовок", Title); Cfg.Set("ОписьИтог", Total ? "1" : "0");
                DialogResult = DialogResult.OK;
            };
        }
    }
}
