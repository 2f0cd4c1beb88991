/*
 * Shows a modal dialog that gathers options for turning the current document into a set of
 * submission files, and supplies the file-naming helpers for that set. SubmitForm places its
 * controls top to bottom with a running y offset. It fills them from the chosen template through
 * Apply and rebuilds the check list in Recheck. On confirmation it copies the choices into public
 * fields, for reading after the dialog returns OK, and saves the template index to config.
 * SubmitRun cleans and shortens titles, keeps names within 85 characters and 160 UTF-8 bytes, and
 * avoids names already handed out in the same run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PdfEditor
{
    // «Подготовка к подаче»: берём текущий документ и делаем набор файлов под шаблон.
    internal class SubmitForm : Form
    {
        /// <summary>
        /// Templates loaded once. The combo box gets their names in the same order, so
        /// SelectedIndex indexes this list directly.
        /// </summary>
        private readonly List<SubmitTpl> list;
        /// <summary>
        /// Facts about the current document: pages, size, parts, pages without text, protection and
        /// rotation. They decide which options are enabled and which check rows appear.
        /// </summary>
        private readonly SubmitInfo info;

        /// <summary>
        /// Folder is preset in the constructor and changed by the folder picker. The other results
        /// are set only when the user confirms with a non-empty name.
        /// </summary>
        public string Folder;
        public bool Ocr, Gray, Split, Sheets, Sig, Nums;
        public long MaxBytes;
        public string DocName;
        public SubmitTpl Tpl;

        private readonly ComboBox tpl = new ComboBox();
        private readonly Label note = new Label();
        private readonly Panel checks = new Panel();
        private readonly CheckBox ocr = new CheckBox(), gray = new CheckBox(), limit = new CheckBox();
        private readonly CheckBox split = new CheckBox(), sheets = new CheckBox(), nums = new CheckBox();
        private readonly CheckBox sig = new CheckBox();
        private readonly NumericUpDown mb = new NumericUpDown();
        private readonly TextBox name = new TextBox();
        private readonly Label folderL = new Label();

        public SubmitForm(SubmitInfo info, string file)
        {
            this.info = info;
            list = SubmitTpl.Load();
            Text = Lng.T("Подготовка к электронной подаче — ") + "Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;

            // At 100 % scale the dialog is 560 wide with 16 padding on each side, so every
            // full-width control is 528 wide.
            int W = App.S(560), P = App.S(16), gap = App.S(12), inner = W - P * 2;
            int y = gap;

            Controls.Add(new Label { Text = Lng.T("Куда подаёте:"), Font = App.F(9.5f, FontStyle.Bold), Bounds = new Rectangle(P, y, inner, App.S(22)) });
            y += App.S(24);
            tpl.DropDownStyle = ComboBoxStyle.DropDownList;
            tpl.Bounds = new Rectangle(P, y, inner, App.S(26));
            tpl.BackColor = App.Input; tpl.ForeColor = App.Text;
            foreach (SubmitTpl t in list) tpl.Items.Add(t.Name);
            Controls.Add(tpl);
            y += App.S(32);
            note.ForeColor = App.TextDim;
            note.AutoSize = false; note.AutoEllipsis = false;
            note.Bounds = new Rectangle(P, y, inner, App.S(140));
            Controls.Add(note);
            y += App.S(144);

            Controls.Add(new Label { Text = Lng.T("Проверка файла:"), Font = App.F(9.5f, FontStyle.Bold), Bounds = new Rectangle(P, y, inner, App.S(22)) });
            y += App.S(24);
            checks.Bounds = new Rectangle(P, y, inner, App.S(104));
            Controls.Add(checks);
            y += App.S(110);

            Controls.Add(new Label { Text = Lng.T("Что сделать:"), Font = App.F(9.5f, FontStyle.Bold), Bounds = new Rectangle(P, y, inner, App.S(22)) });
            y += App.S(24);
            ocr.Text = info.NoText > 0 ? Lng.T("Распознать сканы (") + info.NoText + " " + ThumbList.Plural(info.NoText, Lng.T("страница"), Lng.T("страницы"), Lng.T("страниц")) + Lng.T(" без текста) — текст будет копироваться") : Lng.T("Распознать сканы — сканов без текста нет");
            // With no pages lacking text, OCR stays disabled. Apply and the confirm handler both
            // honour Enabled, so a template cannot switch it on.
            ocr.Enabled = info.NoText > 0;
            gray.Text = Lng.T("Цветные сканы и фото — в оттенки серого (меньше размер)");
            limit.Text = Lng.T("Сжать — каждый файл не больше, МБ:");
            // Splitting needs at least two parts. With fewer, the box stays disabled and its text
            // says bookmarks are needed.
            int docs = info.Parts.Count;
            split.Text = docs >= 2 ? Lng.T("Один документ — один файл: по закладкам (") + docs + " " + ThumbList.Plural(docs, Lng.T("файл"), Lng.T("файла"), Lng.T("файлов")) + ")" : Lng.T("Один документ — один файл: нужны закладки на начало каждого документа");
            split.Enabled = docs >= 2;
            sheets.Text = Lng.T("Добавить к имени «на N л.»");
            nums.Text = Lng.T("Пронумеровать листы на копии");
            sig.Text = Lng.T("Подписать каждый файл электронной подписью (КриптоПро, .sig рядом)");
            // Each checkbox takes a 27-unit row in this order.
            foreach (CheckBox cb in new[] { ocr, gray, limit, split, sheets, nums, sig })
            {
                cb.ForeColor = App.Text;
                cb.Bounds = new Rectangle(P, y, inner, App.S(24));
                Controls.Add(cb);
                y += App.S(27);
                // The limit checkbox is narrowed to 280 so the spin box fits on its row. y has
                // already moved down, so the spin box goes back 27 to share that row.
                if (cb == limit)
                {
                    limit.Width = App.S(280);
                    mb.Bounds = new Rectangle(P + App.S(284), y - App.S(27), App.S(80), App.S(24));
                    mb.Minimum = 1; mb.Maximum = 2000; mb.DecimalPlaces = 0;
                    mb.BackColor = App.Input; mb.ForeColor = App.Text;
                    Controls.Add(mb);
                    // Typing a number switches the limit on, which is why Apply sets the number
                    // before deciding the checkbox.
                    mb.ValueChanged += delegate { limit.Checked = true; Recheck(); };
                }
            }
            limit.CheckedChanged += delegate { Recheck(); };
            y += App.S(4);

            Controls.Add(new Label { Text = Lng.T("Название документа:"), Bounds = new Rectangle(P, y + App.S(3), App.S(150), App.S(22)) });
            name.Bounds = new Rectangle(P + App.S(154), y, inner - App.S(154), App.S(26));
            name.BackColor = App.Input; name.ForeColor = App.Text;
            name.Text = Path.GetFileNameWithoutExtension(file);
            Controls.Add(name);
            y += App.S(34);

            string dir = Path.GetDirectoryName(file);
            // By default the output folder sits next to the source file. It is named after the
            // file, shortened to 50 characters by SubmitRun.Trim, plus a fixed suffix.
            Folder = Path.Combine(dir, SubmitRun.Trim(Path.GetFileNameWithoutExtension(file), 50) + " — для подачи");
            folderL.ForeColor = App.TextDim;
            folderL.Bounds = new Rectangle(P, y, inner - App.S(110), App.S(40));
            folderL.Text = Lng.T("Папка: ") + Folder;
            Controls.Add(folderL);
            Button pick = new Button { Text = Lng.T("Другая…"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - P - App.S(100), y, App.S(100), App.S(28)) };
            pick.Click += delegate
            {
                FolderBrowserDialog d = new FolderBrowserDialog();
                d.Description = Lng.T("Папка для готовых файлов");
                // The picker opens in the source file's folder, even after a different folder has
                // been chosen.
                d.SelectedPath = dir;
                using (d)
                    if (d.ShowDialog(this) == DialogResult.OK) { Folder = d.SelectedPath; folderL.Text = Lng.T("Папка: ") + Folder; }
            };
            Controls.Add(pick);
            y += App.S(46);

            Button open = new Button { Text = Lng.T("Шаблоны…"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(P, y, App.S(110), App.S(32)) };
            open.Click += delegate { Support.Open(SubmitTpl.TplPath); };
            Button go = new Button { Text = Lng.T("Сохранить"), FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentOn, ForeColor = Color.White, Font = App.F(9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            go.FlatAppearance.BorderSize = 0;
            Button esc = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(W - P - App.S(124), y, App.S(124), App.S(32)) };
            go.Bounds = new Rectangle(W - P - App.S(250), y, App.S(120), App.S(32));
            Controls.Add(open); Controls.Add(go); Controls.Add(esc);
            AcceptButton = go; CancelButton = esc;
            ClientSize = new Size(W, y + App.S(46));

            // The handler is attached before SelectedIndex is set, so setting it triggers Apply
            // for the initial template. The combo box starts at -1, so the change always fires.
            tpl.SelectedIndexChanged += delegate { Apply(list[tpl.SelectedIndex]); };
            int start;
            // If the saved value does not parse, start stays 0. Otherwise it is clamped to the
            // template range, so a stale index from a shorter list lands on the last template.
            int.TryParse(Cfg.Get("ПодачаШаблон", "0"), out start);
            tpl.SelectedIndex = Math.Max(0, Math.Min(list.Count - 1, start));

            go.Click += delegate
            {
                // A name that is empty after cleaning keeps the dialog open with a message.
                string nm = SubmitRun.Clean(name.Text);
                if (nm.Length == 0) { MessageBox.Show(this, Lng.T("Напишите название документа."), "Construct PDF"); return; }
                DocName = nm;
                // Options that are disabled count as off even if checked.
                Ocr = ocr.Enabled && ocr.Checked;
                Gray = gray.Checked;
                Split = split.Enabled && split.Checked;
                Sheets = sheets.Checked; Nums = nums.Checked; Sig = sig.Checked;
                // The limit is stored in bytes, and 0 means no limit. For example, 20 MB gives 20
                // × 1024 × 1024 = 20,971,520.
                MaxBytes = limit.Checked ? (long)(mb.Value * 1024m * 1024m) : 0;
                Tpl = list[tpl.SelectedIndex];
                // Remembers the template so the next opening preselects it.
                Cfg.Set("ПодачаШаблон", tpl.SelectedIndex.ToString());
                DialogResult = DialogResult.OK;
            };
        }

        private void Apply(SubmitTpl t)
        {
            note.Text = t.Note;
            // The OCR and split flags take effect only when their boxes are enabled. The numbering
            // box is not touched by templates and keeps its state.
            ocr.Checked = t.Ocr && ocr.Enabled;
            gray.Checked = t.Gray;
            split.Checked = t.Split && split.Enabled;
            sheets.Checked = t.Sheets; sig.Checked = t.Sig;
            // The spin box always gets a value between 1 and 2000 so it cannot throw; a template
            // without a limit shows 20 but leaves the limit off. The box is set first, because
            // changing it turns the limit on.
            mb.Value = (decimal)Math.Max(1, Math.Min(2000, t.MaxMB > 0 ? t.MaxMB : 20));
            limit.Checked = t.MaxMB > 0;
            // Changing the checkboxes does not trigger Recheck on its own, and the limit events
            // fire only on actual change, so the rows are rebuilt here explicitly.
            Recheck();
        }

        private void Recheck()
        {
            // The panel is cleared and rebuilt from scratch each time. The lambda captures y and
            // moves it down 20 per row. At most five rows appear, so the total of 100 fits the
            // 104-high panel.
            checks.Controls.Clear();
            int y = 0;
            Action<int, string> row = (lvl, t) =>
            {
                // Level 0 gives a green tick, level 1 an amber warning, and any other level a red
                // cross.
                Color col = lvl == 1 ? Color.FromArgb(200, 140, 0) : lvl == 0 ? Color.FromArgb(40, 150, 60) : Color.FromArgb(200, 50, 50);
                checks.Controls.Add(new Label { Text = lvl == 1 ? "⚠" : lvl == 0 ? "✔" : "✖", ForeColor = col, Font = App.F(10f, FontStyle.Bold), Bounds = new Rectangle(0, y, App.S(22), App.S(20)) });
                checks.Controls.Add(new Label { Text = t, ForeColor = App.Text, Bounds = new Rectangle(App.S(24), y, checks.Width - App.S(24), App.S(20)) });
                y += App.S(20);
            };
            // Uses the same byte conversion as the confirm handler, so the check matches the value
            // that will be returned.
            long lim = limit.Checked ? (long)(mb.Value * 1024m * 1024m) : 0;
            row(0, Lng.T("Формат PDF, страниц: ") + info.Pages);
            // There are three outcomes: no limit, the file fits within the limit, or the file is
            // over the limit, which is a warning.
            if (lim == 0) row(0, Lng.T("Размер ") + Shrink.Size(info.Size) + Lng.T(" — лимита нет"));
            else if (info.Size <= lim) row(0, Lng.T("Размер ") + Shrink.Size(info.Size) + Lng.T(" — укладывается в ") + mb.Value + Lng.T(" МБ"));
            else row(1, Lng.T("Размер ") + Shrink.Size(info.Size) + Lng.T(" — больше ") + mb.Value + Lng.T(" МБ: сожму (или разделю по закладкам)"));
            if (info.Encrypted || info.Restricted) row(1, Lng.T("Пароль или запреты — в готовых файлах защита будет снята"));
            else row(0, Lng.T("Без пароля и запретов"));
            // Pages without text are a warning when OCR is on and an error when it is off.
            if (info.NoText > 0) row(ocr.Checked ? 1 : 2, Lng.T("Сканы без текста: ") + info.NoText + (ocr.Checked ? Lng.T(" — распознаю") : Lng.T(" — текст не будет копироваться")));
            else row(0, Lng.T("Текст копируется"));
            if (info.Rotated > 0) row(1, Lng.T("Повёрнутые страницы: ") + info.Rotated + Lng.T(" — проверьте, что они стоят правильно"));
        }
    }

    // Имя файла, папка без коллизий
    internal static class SubmitRun
    {
        // Только то, что нельзя в имени файла; двойные пробелы схлопываем
        public static string Clean(string s)
        {
            // Each invalid file-name character becomes a space, runs of whitespace collapse to
            // one, and trailing dots are removed. For example, "a/b  c." becomes "a b c". Null
            // input gives an empty string.
            StringBuilder b = new StringBuilder();
            string src = (s ?? "").Trim();
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                b.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? ' ' : c);
            }
            return Regex.Replace(b.ToString(), @"\s+", " ").Trim().TrimEnd('.');
        }

        // Обрезает без обрубков посреди слова и без предлога в конце («от», «№»)
        public static string Trim(string s, int n)
        {
            // Shortening by words happens only when s is longer than n. The byte cap below applies
            // in every case.
            if (s.Length > n)
            {
                s = s.Substring(0, n);
                int sp = s.LastIndexOf(' ');
                // The cut moves back to the last space only if that space is past 60 % of n, so a
                // long final word is not turned into a very short name.
                if (sp > n * 0.6) s = s.Substring(0, sp);
                bool cut = true;
                // Repeats until the end is clean. Each pass strips trailing punctuation and, if
                // the last word is on the list, drops it; j > 0 keeps a single word from being
                // removed. For example, "Письмо № 12345678" with n = 10 becomes "Письмо № 1", then
                // "Письмо №", then "Письмо".
                while (cut)
                {
                    cut = false;
                    s = s.TrimEnd(' ', '.', ',', '—', '-', ':', ';', '(');
                    int j = s.LastIndexOf(' ');
                    if (j > 0 && Array.IndexOf(new[] { Lng.T("от"), "№", Lng.T("и"), Lng.T("с"), Lng.T("на"), Lng.T("по"), Lng.T("о"), Lng.T("об"), Lng.T("к"), Lng.T("в"), Lng.T("для"), Lng.T("из"), Lng.T("при"), Lng.T("за") }, s.Substring(j + 1).ToLowerInvariant()) >= 0)
                    { s = s.Substring(0, j); cut = true; }
                }
            }
            // The byte cap is the smaller of 160 and 2n. With n = 50 that is 100 bytes, which fits
            // 50 Cyrillic letters at two UTF-8 bytes each. At least one character is always kept.
            while (s.Length > 1 && Encoding.UTF8.GetByteCount(s) > Math.Min(160, n * 2))
                s = s.Substring(0, s.Length - 1);
            return s;
        }

        // Имя файла целиком: сначала режем само название, суффикс «на N л.» не трогаем
        public static string FileName(string title, int pages, bool sheets)
        {
            // The title gets the room left after ".pdf" and the optional sheet suffix, with a
            // minimum of 8. The loop below then trims only the title, one character at a time,
            // until the full name fits in 85 characters and 160 bytes.
            string suf = sheets ? Lng.T(" на ") + pages + Lng.T(" л") : "";
            int head = 85 - ".pdf".Length - suf.Length;
            if (head < 8) head = 8;
            string t = Trim(Clean(title), head);
            string fn = t + suf + ".pdf";
            while (t.Length > 1 && (fn.Length > 85 || Encoding.UTF8.GetByteCount(fn) > 160))
            {
                t = t.Substring(0, t.Length - 1).TrimEnd(' ', '.', ',', '—', '-', ':', ';', '(');
                fn = t + suf + ".pdf";
            }
            return fn;
        }

        // Имя файла, не занятое среди уже выданных в этом запуске
        public static string Unique(string folder, string fileName, List<string> used)
        {
            // Only the used list is checked, not the disk. Comparison ignores case, and the
            // returned path is not added to used, so the caller has to record it.
            string path = Path.Combine(folder, fileName);
            if (!Used(path, used)) return path;
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            // Tries " (2)" through " (999)", shortening the stem for each candidate so that it
            // plus the counter still fits the 85-character and 160-byte limits.
            for (int i = 2; i < 1000; i++)
            {
                string alt = " (" + i + ")";
                string s = stem;
                while (s.Length > 1 && ((s + alt + ext).Length > 85 || Encoding.UTF8.GetByteCount(s + alt + ext) > 160))
                    s = s.Substring(0, s.Length - 1).TrimEnd();
                path = Path.Combine(folder, s + alt + ext);
                if (!Used(path, used)) return path;
            }
            return path;
        }

        private static bool Used(string path, List<string> used)
        {
            foreach (string u in used)
                if (string.Equals(u, path, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Первое число в строке уровня — разрешение; меньше 200 — низкое
        public static bool LowDpi(string level)
        {
            // Only digits at the very start are read. "150 dpi" gives 150, which is low, and "300"
            // is not low. Text without leading digits, null, or empty counts as not low.
            if (string.IsNullOrEmpty(level)) return false;
            int i = 0;
            while (i < level.Length && char.IsDigit(level[i])) i++;
            int n;
            return i > 0 && int.TryParse(level.Substring(0, i), out n) && n < 200;
        }
    }
}
