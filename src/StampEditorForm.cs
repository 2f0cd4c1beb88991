/*
 * Edits a working copy of a stamp layout library in a modal dialog and shows a live preview of the
 * selected layout. The constructor loads the library and clones each layout into `work`. Every
 * editor control writes straight into the layout at the list box's selected index and then calls
 * Changed, which redraws the preview with the given stamp data, or demo data when none is given.
 * The shared `loading` flag mutes those handlers while the form is pushing values into the
 * controls. Only Save passes `work` back to the library and saves it; Cancel closes the dialog
 * without doing so.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace PdfEditor
{
    // Редактор макетов штампа с простеньким предпросмотром.
    internal class StampEditorForm : Form
    {
        /// <summary>
        /// Cloned layouts, edited in place; list box item i always shows work[i].Name, and Fill
        /// keeps the two in step.
        /// </summary>
        private readonly List<StampLayout> work = new List<StampLayout>();
        /// <summary>
        /// Field values for the preview and for the field menu captions; StampData.Demo() is used
        /// when the caller passes null.
        /// </summary>
        private readonly StampData data;
        private readonly ListBox list = new ListBox();
        private readonly TextBox name = new TextBox();
        private readonly ComboBox font = new ComboBox();
        /// <summary>
        /// Width is limited to 20–200 mm and height to 8–120 mm, both in whole millimetres.
        /// </summary>
        private readonly NumericUpDown wMm = Num(20, 200, 1, 0), hMm = Num(8, 120, 1, 0);
        /// <summary>
        /// Corner radius runs 0–20 mm in 0.5 steps and the border 0–3 mm in 0.1 steps, each shown
        /// with one decimal place.
        /// </summary>
        private readonly NumericUpDown radius = Num(0, 20, 0.5M, 1), border = Num(0, 3, 0.1M, 1);
        /// <summary>
        /// These buttons act as colour swatches, and PickColor tells them apart only by object
        /// identity.
        /// </summary>
        private readonly Button cBorder = new Button(), cBand = new Button(), cText = new Button(), cBandText = new Button();
        private readonly Button logoBtn = new Button(), logoDel = new Button();
        private readonly CheckBox transparent = new CheckBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly PictureBox preview = new PictureBox();
        /// <summary>
        /// True while code is pushing a layout into the controls, so change handlers neither write
        /// those values back nor redraw the preview.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set by Done to the layout selected when saving; it stays null if the dialog is
        /// cancelled.
        /// </summary>
        public StampLayout Chosen;
        private readonly StampLib lib;

        private static NumericUpDown Num(decimal min, decimal max, decimal inc, int dec)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Increment = inc, DecimalPlaces = dec };
        }

        public StampEditorForm(StampData d, string select) : this(d, select, StampLib.Ep) { }
        /// <summary>
        /// Builds the layout top to bottom, wires the change handlers after all controls exist, and
        /// then selects a layout, which loads it through SelectedIndexChanged.
        /// </summary>
        public StampEditorForm(StampData d, string select, StampLib lib)
        {
            this.lib = lib;
            data = d ?? StampData.Demo();
            // Clones are edited here so that lib.All stays unchanged unless Done assigns the
            // working list.
            lib.Load();
            foreach (StampLayout l in lib.All) work.Add(l.Clone());
            Text = lib.Title + " — Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            int W = App.S(980), mg = App.S(14), top = App.S(14);
            Controls.Add(new Label { Text = Lng.T("Макеты:"), Bounds = new Rectangle(mg, top, App.S(200), App.S(22)) });
            list.Bounds = new Rectangle(mg, top + App.S(24), App.S(200), App.S(300));
            list.BackColor = App.Input; list.ForeColor = App.Text; list.IntegralHeight = false;
            Controls.Add(list);
            int by = top + App.S(330);
            // New takes the first built-in layout, gives it a free name and selects it; setting
            // the index fires LoadCur and so draws the preview.
            Btn(Lng.T("Новый"), new Rectangle(mg, by, App.S(98), App.S(30)), delegate {
                StampLayout n = lib.Builtin()[0];
                n.Name = Unique(Lng.T("Новый макет"));
                work.Add(n); Fill(); list.SelectedIndex = work.Count - 1;
            });
            // Copy duplicates the selected layout, lines and colours included, under a name such
            // as "X (копия)" or "X (копия) 2".
            Btn(Lng.T("Копия"), new Rectangle(mg + App.S(102), by, App.S(98), App.S(30)), delegate {
                StampLayout c = Cur;
                if (c == null) return;
                StampLayout n = c.Clone();
                n.Name = Unique(c.Name + Lng.T(" (копия)"));
                work.Add(n); Fill(); list.SelectedIndex = work.Count - 1;
            });
            // Delete does nothing when only one layout is left, so the list never becomes empty;
            // the selection stays at the same index, or moves to the new last item.
            Btn(Lng.T("Удалить"), new Rectangle(mg, by + App.S(34), App.S(98), App.S(30)), delegate {
                if (work.Count <= 1 || Cur == null) return;
                int ix = list.SelectedIndex; work.RemoveAt(ix); Fill();
                list.SelectedIndex = Math.Min(ix, work.Count - 1);
            });
            // Restore adds each built-in layout whose name is missing from the list, so a built-in
            // that was renamed comes back beside the renamed copy, and one that kept its name is
            // not replaced.
            Button built = Btn(Lng.T("Готовые"), new Rectangle(mg + App.S(102), by + App.S(34), App.S(98), App.S(30)), delegate {
                foreach (StampLayout l in lib.Builtin())
                {
                    bool has = false;
                    foreach (StampLayout w in work) if (w.Name == l.Name) has = true;
                    if (!has) work.Add(l);
                }
                Fill();
            });
            new ToolTip().SetToolTip(built, Lng.T("Вернуть готовые макеты, если их удалили"));

            int px = mg + App.S(216), lw = App.S(120), y = top;
            // Places a label in the right-hand column at the current y, puts the control beside it
            // and moves y down one row; callers ignore the returned 0.
            Func<string, Control, int, int> addRow = delegate(string label, Control c, int width) {
                Controls.Add(new Label { Text = label, Bounds = new Rectangle(px, y + App.S(3), lw, App.S(22)) });
                c.Bounds = new Rectangle(px + lw, y, width, App.S(26));
                Controls.Add(c);
                y += App.S(32);
                return 0;
            };
            name.BackColor = App.Input; name.ForeColor = App.Text;
            addRow(Lng.T("Название:"), name, App.S(240));
            font.DropDownStyle = ComboBoxStyle.DropDown;
            // If font enumeration throws, the list stays empty, and because the combo is a
            // DropDown a font name can still be typed.
            try { foreach (FontFamily f in FontFamily.Families) font.Items.Add(f.Name); } catch { }
            addRow(Lng.T("Шрифт:"), font, App.S(240));
            Panel ps = new Panel { Height = App.S(26) };
            wMm.Bounds = new Rectangle(0, 0, App.S(64), App.S(26));
            hMm.Bounds = new Rectangle(App.S(92), 0, App.S(64), App.S(26));
            ps.Controls.Add(wMm);
            ps.Controls.Add(new Label { Text = "×", Bounds = new Rectangle(App.S(70), App.S(3), App.S(20), App.S(22)) });
            ps.Controls.Add(hMm);
            ps.Controls.Add(new Label { Text = Lng.T("мм"), Bounds = new Rectangle(App.S(162), App.S(3), App.S(40), App.S(22)) });
            addRow(Lng.T("Размер:"), ps, App.S(240));
            Panel pr = new Panel { Height = App.S(26) };
            radius.Bounds = new Rectangle(0, 0, App.S(64), App.S(26));
            border.Bounds = new Rectangle(App.S(160), 0, App.S(64), App.S(26));
            pr.Controls.Add(radius);
            pr.Controls.Add(new Label { Text = Lng.T("мм, рамка"), Bounds = new Rectangle(App.S(68), App.S(3), App.S(90), App.S(22)) });
            pr.Controls.Add(border);
            pr.Controls.Add(new Label { Text = Lng.T("мм"), Bounds = new Rectangle(App.S(228), App.S(3), App.S(30), App.S(22)) });
            addRow(Lng.T("Скругление:"), pr, App.S(270));
            Panel pc = new Panel { Height = App.S(26) };
            int cx = 0;
            foreach (KeyValuePair<Button, string> k in new KeyValuePair<Button, string>[] {
                new KeyValuePair<Button, string>(cBorder, Lng.T("Рамка")), new KeyValuePair<Button, string>(cBand, Lng.T("Плашка")),
                new KeyValuePair<Button, string>(cText, Lng.T("Текст")), new KeyValuePair<Button, string>(cBandText, Lng.T("Текст плашки")) })
            {
                Button b = k.Key; b.Text = k.Value; b.FlatStyle = FlatStyle.Flat;
                // Captions longer than 6 characters get wider buttons; cx adds up the widths, so
                // the row width passed to addRow fits all four buttons.
                b.Bounds = new Rectangle(cx, 0, App.S(k.Value.Length > 6 ? 110 : 76), App.S(26)); cx += b.Width + App.S(4);
                b.Click += delegate(object s, EventArgs e) { PickColor((Button)s); };
                pc.Controls.Add(b);
            }
            addRow(Lng.T("Цвета:"), pc, cx);
            transparent.Text = Lng.T("прозрачный фон (видно то, что под штампом)");
            transparent.ForeColor = App.Text;
            addRow(Lng.T("Фон:"), transparent, App.S(330));
            Panel plogo = new Panel { Height = App.S(26) };
            logoBtn.Text = Lng.T("Выбрать картинку…"); logoBtn.FlatStyle = FlatStyle.System;
            logoBtn.Bounds = new Rectangle(0, 0, App.S(150), App.S(26));
            logoDel.Text = Lng.T("Убрать"); logoDel.FlatStyle = FlatStyle.System;
            logoDel.Bounds = new Rectangle(App.S(154), 0, App.S(80), App.S(26));
            plogo.Controls.Add(logoBtn); plogo.Controls.Add(logoDel);
            addRow(Lng.T("Логотип, герб:"), plogo, App.S(240));
            logoBtn.Click += delegate { PickLogo(); };
            logoDel.Click += delegate { if (Cur != null) { Cur.Logo = ""; Changed(); } };

            int gy = y + App.S(4);
            // The hint differs by library: Ep fields come from the certificate, other libraries
            // fill them in when the stamp is placed.
            Controls.Add(new Label { Text = (lib == StampLib.Ep ? Lng.T("Строки штампа (поля в фигурных скобках подставляются из сертификата):") : Lng.T("Строки штампа (поля в фигурных скобках заполняются при постановке):")), Bounds = new Rectangle(px, gy, App.S(560), App.S(22)) });
            gy += App.S(24);
            grid.Bounds = new Rectangle(px, gy, App.S(480), App.S(190));
            grid.AllowUserToAddRows = false; grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            grid.BackgroundColor = App.Input;
            grid.DefaultCellStyle.BackColor = App.Input; grid.DefaultCellStyle.ForeColor = App.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = App.Bar; grid.ColumnHeadersDefaultCellStyle.ForeColor = App.Text;
            grid.EnableHeadersVisualStyles = false;
            // Column order is fixed at text, bold, band, size %, alignment; LoadLines and
            // ReadLines address cells by these indexes.
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lng.T("Текст"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = Lng.T("Жирн."), Width = App.S(50) });
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = Lng.T("Плашка"), Width = App.S(58) });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Lng.T("Разм. %"), Width = App.S(58) });
            DataGridViewComboBoxColumn ad = new DataGridViewComboBoxColumn { HeaderText = Lng.T("Где"), Width = App.S(100), FlatStyle = FlatStyle.Flat };
            // Alignment values 0, 1 and 2 map to these three captions, and ReadLines maps them
            // back by comparing the text.
            ad.Items.AddRange(new object[] { Lng.T("слева"), Lng.T("по центру"), Lng.T("справа") });
            grid.Columns.Add(ad);
            Controls.Add(grid);
            int bx = px + App.S(486), bw = App.S(110);
            // Adds a line with a sample field at 90 % size, rebuilds the grid and moves the
            // current cell to the new last row.
            Btn(Lng.T("+ строка"), new Rectangle(bx, gy, bw, App.S(28)), delegate {
                if (Cur == null) return;
                Cur.Lines.Add(new StampLine { Text = Lng.T("{Владелец}"), Size = 90 });
                LoadLines();
                grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[0];
                Changed();
            });
            Btn(Lng.T("− строка"), new Rectangle(bx, gy + App.S(32), bw, App.S(28)), delegate {
                // Row is -1 when the grid has no current cell, so the remove button does nothing
                // when no row is selected.
                int r = Row; if (Cur == null || r < 0) return;
                Cur.Lines.RemoveAt(r);
                LoadLines();
                Changed();
            });
            Btn(Lng.T("▲ выше"), new Rectangle(bx, gy + App.S(64), bw, App.S(28)), delegate { MoveLine(-1); });
            Btn(Lng.T("▼ ниже"), new Rectangle(bx, gy + App.S(96), bw, App.S(28)), delegate { MoveLine(1); });
            // Passing no action leaves this button without a click handler of its own; it only
            // opens the field menu below it.
            Button ins = Btn(Lng.T("Поле ▾"), new Rectangle(bx, gy + App.S(136), bw, App.S(28)), null);
            ContextMenuStrip m = new ContextMenuStrip { ShowImageMargin = false, Renderer = new Win11.Renderer(), Font = App.F(10), BackColor = App.Bar };
            // Each item captures its own copy of the field name, and its caption shows that
            // field's value as data.Fill returns it.
            foreach (string f in lib.Fields) { string ff = f;
                m.Items.Add(new ToolStripMenuItem(ff + "  —  " + data.Fill(ff), null, delegate { InsertField(ff); }) { ForeColor = App.Text });
            }
            ins.Click += delegate { m.Show(ins, new Point(0, ins.Height)); };
            new ToolTip().SetToolTip(ins, Lng.T("Вставить поле сертификата в выбранную строку"));

            int py = gy + App.S(200);
            // The caption says "пример" when no data was passed in and demo data is shown.
            Controls.Add(new Label { Text = Lng.T("Предпросмотр (данные — ") + (d != null ? (lib == StampLib.Ep ? Lng.T("выбранного сертификата") : Lng.T("из окна штампа")) : Lng.T("пример")) + "):", Bounds = new Rectangle(mg, py, App.S(500), App.S(22)) });
            preview.Bounds = new Rectangle(mg, py + App.S(24), W - 2 * mg, App.S(190));
            preview.BackColor = Color.White; preview.BorderStyle = BorderStyle.FixedSingle;
            preview.SizeMode = PictureBoxSizeMode.CenterImage;
            Controls.Add(preview);
            int by2 = py + App.S(224);
            Button ok = new Button { Text = Lng.T("Сохранить"), FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(W - mg - App.S(260), by2, App.S(124), App.S(32)) };
            Button cancel = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(W - mg - App.S(130), by2, App.S(124), App.S(32)) };
            Controls.Add(ok); Controls.Add(cancel);
            CancelButton = cancel;
            // OK has no DialogResult, so the dialog stays open when Done finds a problem with the
            // names.
            ok.Click += delegate { Done(); };
            ClientSize = new Size(W, by2 + App.S(46));

            list.SelectedIndexChanged += delegate { LoadCur(); };
            // Writes the trimmed name to the layout and to its list item. `loading` is raised
            // around the item replacement, so a selection event from it cannot reload the layout
            // while the user is typing.
            name.TextChanged += delegate {
                if (loading || Cur == null) return;
                Cur.Name = name.Text.Trim();
                int ix = list.SelectedIndex;
                loading = true; list.Items[ix] = Cur.Name; loading = false;
                Changed();
            };
            font.TextChanged += delegate { if (!loading && Cur != null) { Cur.Font = font.Text; Changed(); } };
            // All four spinners share ReadNums, which copies all four values at once.
            foreach (NumericUpDown n in new NumericUpDown[] { wMm, hMm, radius, border })
                n.ValueChanged += delegate { ReadNums(); };
            transparent.CheckedChanged += delegate {
                if (!loading && Cur != null) { Cur.Transparent = transparent.Checked; Changed(); }
            };
            grid.CellValueChanged += delegate { ReadLines(); };
            // Checkbox and combo cells would otherwise change their value only when the cell is
            // left; committing at once lets a click redraw the preview. Text cells are still
            // committed when their edit ends.
            grid.CurrentCellDirtyStateChanged += delegate {
                if (grid.IsCurrentCellDirty && !(grid.CurrentCell is DataGridViewTextBoxCell))
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Grid value errors, such as a combo value that is not in its items, are swallowed
            // instead of throwing.
            grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            Fill();
            int sel = 0;
            // If several layouts share the requested name the last one wins, and with no match the
            // first layout is selected.
            for (int i = 0; i < work.Count; i++) if (work[i].Name == select) sel = i;
            if (work.Count > 0) list.SelectedIndex = sel;
        }

        /// <summary>
        /// Creates a system-style button at r, adds it to the form and runs a on click if a is not
        /// null.
        /// </summary>
        private Button Btn(string t, Rectangle r, Action a)
        {
            Button b = new Button { Text = t, FlatStyle = FlatStyle.System, Bounds = r };
            if (a != null) b.Click += delegate { a(); };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Relies on the list box and `work` having the same order; returns null when nothing is
        /// selected.
        /// </summary>
        private StampLayout Cur { get { int i = list.SelectedIndex;
            return i >= 0 && i < work.Count ? work[i] : null; } }
        private int Row { get { return grid.CurrentCell == null ? -1 : grid.CurrentCell.RowIndex; } }

        /// <summary>
        /// Returns n if no layout uses it, otherwise tries n + " 2", n + " 3" and so on; with "A"
        /// and "A 2" taken, the result is "A 3". The number is always added to the original n.
        /// </summary>
        private string Unique(string n)
        {
            string v = n; int k = 2;
            while (true)
            {
                bool clash = false;
                foreach (StampLayout l in work) if (l.Name == v) clash = true;
                if (!clash) return v;
                v = n + " " + (k++);
            }
        }

        /// <summary>
        /// Rebuilds the list box under `loading` so that clearing it does not load a layout.
        /// Reselecting the previous index fires LoadCur; if that index no longer exists, the
        /// selection is left at -1 for the caller to set.
        /// </summary>
        private void Fill()
        {
            loading = true;
            int sel = list.SelectedIndex;
            list.Items.Clear();
            foreach (StampLayout l in work) list.Items.Add(l.Name);
            loading = false;
            if (sel >= 0 && sel < work.Count) list.SelectedIndex = sel;
        }

        /// <summary>
        /// Pushes every property of the selected layout into the controls with the handlers muted,
        /// then clears `loading` and calls Changed once to draw the preview.
        /// </summary>
        private void LoadCur()
        {
            if (loading) return;
            StampLayout l = Cur;
            if (l == null) return;
            loading = true;
            name.Text = l.Name;
            font.Text = l.Font;
            // Values are clamped because a stored size may lie outside a spinner's range. The
            // layout keeps its own value until any spinner changes, and then ReadNums writes all
            // four shown values.
            wMm.Value = Clamp(wMm, l.WidthMm);
            hMm.Value = Clamp(hMm, l.HeightMm);
            radius.Value = Clamp(radius, l.RadiusMm);
            border.Value = Clamp(border, l.BorderMm);
            transparent.Checked = l.Transparent;
            SwatchAll();
            LoadLines();
            loading = false;
            Changed();
        }

        /// <summary>
        /// Rounds to the spinner's decimal places and then clamps; for example, a radius of 25.37
        /// rounds to 25.4 and is cut to the maximum of 20.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, float v)
        {
            return Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)Math.Round(v, n.DecimalPlaces)));
        }

        /// <summary>
        /// Restores the previous `loading` value instead of clearing it, so when called from
        /// LoadCur the guard stays on until LoadCur ends. Callers make sure Cur is not null first.
        /// </summary>
        private void LoadLines()
        {
            bool was = loading; loading = true;
            grid.Rows.Clear();
            foreach (StampLine ln in Cur.Lines)
                grid.Rows.Add(ln.Text, ln.Bold, ln.Band, ln.Size.ToString(),
                    ln.Align == 1 ? Lng.T("по центру") : (ln.Align == 2 ? Lng.T("справа") : Lng.T("слева")));
            loading = was;
        }

        private void ReadLines()
        {
            if (loading || Cur == null) return;
            // Copies grid rows back by index, up to the shorter of the two counts. Bold and band
            // are true only for a true bool, and alignment defaults to left.
            for (int i = 0; i < grid.Rows.Count && i < Cur.Lines.Count; i++)
            {
                DataGridViewRow r = grid.Rows[i];
                StampLine ln = Cur.Lines[i];
                ln.Text = Convert.ToString(r.Cells[0].Value) ?? "";
                ln.Bold = r.Cells[1].Value is bool && (bool)r.Cells[1].Value;
                ln.Band = r.Cells[2].Value is bool && (bool)r.Cells[2].Value;
                int sz;
                // A size that cannot be parsed keeps the previous value, and one that can is
                // clamped to 30–300, so "500" is stored as 300.
                if (int.TryParse(Convert.ToString(r.Cells[3].Value), out sz))
                    ln.Size = Math.Max(30, Math.Min(300, sz));
                string a = Convert.ToString(r.Cells[4].Value);
                // These are compared with the same Lng.T labels that the grid shows.
                ln.Align = a == Lng.T("по центру") ? 1 : (a == Lng.T("справа") ? 2 : 0);
            }
            Changed();
        }

        /// <summary>
        /// Copies all four spinner values into the current layout; this is ignored while loading.
        /// </summary>
        private void ReadNums()
        {
            if (loading || Cur == null) return;
            Cur.WidthMm = (float)wMm.Value;
            Cur.HeightMm = (float)hMm.Value;
            Cur.RadiusMm = (float)radius.Value;
            Cur.BorderMm = (float)border.Value;
            Changed();
        }

        /// <summary>
        /// Swaps the selected line with its neighbour and keeps it selected; for example, row 2
        /// with dir -1 trades places with row 1 and row 1 becomes current. At either end nothing
        /// happens.
        /// </summary>
        private void MoveLine(int dir)
        {
            int i = Row, j = i + dir;
            if (Cur == null || i < 0 || j < 0 || j >= Cur.Lines.Count) return;
            StampLine t = Cur.Lines[i];
            Cur.Lines[i] = Cur.Lines[j];
            Cur.Lines[j] = t;
            LoadLines();
            grid.CurrentCell = grid.Rows[j].Cells[0];
            Changed();
        }

        // Вставляет поле в текст выбранной строки (при редактировании — в точке курсора).
        private void InsertField(string f)
        {
            // While the current cell is being edited in a text box, the field is inserted at the
            // caret, the caret is placed after it, and the edit is committed. Otherwise the field
            // is appended to the line's stored text with one space between them, so "Иван" becomes
            // "Иван {Поле}", but no space is added after empty text or text that already ends in a
            // space.
            int r = Row;
            if (Cur == null || r < 0) return;
            if (grid.IsCurrentCellInEditMode && grid.EditingControl is TextBox)
            {
                TextBox tb = (TextBox)grid.EditingControl;
                int i = tb.SelectionStart;
                tb.Text = tb.Text.Insert(i, f);
                tb.SelectionStart = i + f.Length;
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
            else
            {
                StampLine ln = Cur.Lines[r];
                ln.Text = ln.Text + (Cur.Lines[r].Text.Length > 0 && !Cur.Lines[r].Text.EndsWith(" ") ? " " : "") + f;
                LoadLines();
                grid.CurrentCell = grid.Rows[r].Cells[0];
            }
            // Reads the grid back into the layout and redraws the preview, whichever branch ran.
            ReadLines();
        }

        /// <summary>
        /// Repaints the four colour buttons from the selected layout; nothing happens when no
        /// layout is selected.
        /// </summary>
        private void SwatchAll()
        {
            StampLayout l = Cur;
            if (l == null) return;
            Swatch(cBorder, l.Border);
            Swatch(cBand, l.Band);
            Swatch(cText, l.Text);
            Swatch(cBandText, l.BandText);
        }

        /// <summary>
        /// Chooses white caption text on colours whose HSL brightness is below 0.55 and black text
        /// otherwise, so the caption stays readable on its swatch.
        /// </summary>
        private static void Swatch(Button b, Color c)
        {
            b.BackColor = c;
            b.ForeColor = c.GetBrightness() < 0.55f ? Color.White : Color.Black;
            b.FlatAppearance.BorderColor = Color.Gray;
        }

        /// <summary>
        /// The dialog opens at the button's current colour, and cancelling it changes nothing. Any
        /// button other than the first three sets BandText.
        /// </summary>
        private void PickColor(Button b)
        {
            StampLayout l = Cur;
            if (l == null) return;
            using (ColorDialog dlg = new ColorDialog { FullOpen = true, Color = b.BackColor })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (b == cBorder) l.Border = dlg.Color;
                else if (b == cBand) l.Band = dlg.Color;
                else if (b == cText) l.Text = dlg.Color;
                else l.BandText = dlg.Color;
            }
            SwatchAll();
            Changed();
        }

        /// <summary>
        /// Saves the chosen picture as a PNG in StampLayouts.LogoDir, named after the source file's
        /// stem cut to 40 characters, so "Герб.jpg" becomes "Герб.png". The layout stores only that
        /// file name. The file is written at once, whether or not the dialog is later saved. Any
        /// read or save error shows a message and leaves Logo unchanged.
        /// </summary>
        private void PickLogo()
        {
            StampLayout l = Cur;
            if (l == null) return;
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = Lng.T("Картинка (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif"),
                Title = Lng.T("Логотип или герб для штампа"),
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string nm = Path.GetFileNameWithoutExtension(dlg.FileName);
                    if (nm.Length > 40) nm = nm.Substring(0, 40);
                    nm = nm + ".png";
                    using (Image img = Image.FromFile(dlg.FileName))
                    using (Bitmap bmp = new Bitmap(img))   // в png, чтобы сохранились прозрачность и размер
                        bmp.Save(Path.Combine(StampLayouts.LogoDir, nm), ImageFormat.Png);
                    l.Logo = nm;
                    Changed();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Lng.T("Не удалось взять картинку: ") + ex.Message, "Construct PDF");
                }
            }
        }

        /// <summary>
        /// Redraws the preview at the layout's aspect ratio: the width is limited by the preview
        /// box and by WidthMm, the height follows from it, and if that is too tall the height is
        /// capped and the width recalculated. A 60×20 mm layout, for example, gets a height one
        /// third of its width.
        /// </summary>
        private void Changed()
        {
            if (loading) return;
            StampLayout l = Cur;
            if (l == null) return;
            Image old = preview.Image;
            int w = (int)Math.Min(preview.Width - App.S(20), l.WidthMm * App.S(5.5f));
            // Math.Max(1f, …) guards the divisions against a zero millimetre size.
            int h = (int)(w * l.HeightMm / Math.Max(1f, l.WidthMm));
            if (h > preview.Height - App.S(20)) { h = preview.Height - App.S(20); w = (int)(h * l.WidthMm / Math.Max(1f, l.HeightMm)); }
            // The image is at least 20×10; if Render throws, the preview is blank.
            try { preview.Image = StampLayouts.Render(l, data, Math.Max(20, w), Math.Max(10, h)); }
            catch { preview.Image = null; }
            // The old image is disposed only after the PictureBox has its new one.
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Rejects the save when any layout has an empty name (one of only spaces becomes empty
        /// after trimming) or when two names match exactly, so names differing only in case pass.
        /// </summary>
        private void Done()
        {
            HashSet<string> names = new HashSet<string>();
            foreach (StampLayout l in work)
            {
                if (l.Name.Length == 0)
                { MessageBox.Show(this, Lng.T("У макета нет названия."), "Construct PDF"); return; }
                if (!names.Add(l.Name))
                { MessageBox.Show(this, Lng.T("Два макета с названием «") + l.Name + Lng.T("» — переименуйте один."), "Construct PDF"); return; }
            }
            // Hands over the working list itself, saves it, records the selected layout as
            // current, and closes the dialog with OK.
            lib.All = work;
            lib.Save();
            Chosen = Cur;
            if (Chosen != null) lib.Current = Chosen;
            DialogResult = DialogResult.OK;
        }
    }
}
