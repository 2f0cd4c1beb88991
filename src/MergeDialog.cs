/*
 * Dialog that collects PDFs, images and office files, converts each to PDF on a background loader
 * thread and splices the pages into one in-memory PdfDoc. The user reorders, rotates and removes
 * pages there before saving everything as a single merged file. The `refs` list holds one PageRef
 * per page of `doc`, in the same order, and every edit updates both together. `Run` depends on
 * that match: it cuts `refs` into runs of consecutive pages from the same source and extracts them
 * on a worker thread. Optionally it adds an inventory page, then calls PdfDoc.MergeBytes. Worker
 * threads reach the UI only through BeginInvoke or Invoke. The `closing`, `stop` and `working`
 * flags coordinate them with the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    // Окно «объединить в один PDF».
    class MergeDialog : Form
    {
        /// <summary>
        /// Toolbar toggle for the large preview; ShowBig checks it for null before setting its
        /// Checked state.
        /// </summary>
        ToolStripButton bigBtn;
        readonly ThumbList grid = new ThumbList();
        readonly PagePreview big = new PagePreview();
        readonly Splitter bigSplit = new Splitter();
        readonly System.Windows.Forms.Timer bigTimer = new System.Windows.Forms.Timer { Interval = 120 };
        /// <summary>
        /// Page index, document generation and pixel width of the last preview request; -1 makes
        /// the next BigTick request a fresh render.
        /// </summary>
        int bigPage = -1, bigGen = -1, bigW = -1;
        readonly TextBox outBox = new TextBox();
        readonly CheckBox openAfter = new CheckBox();
        readonly CheckBox opis = new CheckBox();
        readonly CheckBox marksCb = new CheckBox();
        readonly ComboBox pageMode = new ComboBox();
        readonly ProgressBar prog = new ProgressBar();
        readonly Label progText = new Label();
        /// <summary>
        /// Every path ever queued; its position is the file index used by PageRef, LoadJob, pend
        /// and redo, and entries are never removed, so those indexes stay valid.
        /// </summary>
        readonly List<string> files = new List<string>();
        /// <summary>
        /// Page count per file index, 0 until the conversion result arrives; Caption uses it for
        /// the "n/total" label.
        /// </summary>
        readonly List<int> fileCount = new List<int>();
        /// <summary>
        /// One entry per page of doc, in doc order; every insert, move and delete must change this
        /// list and doc the same way.
        /// </summary>
        readonly List<PageRef> refs = new List<PageRef>();
        /// <summary>
        /// File indexes whose conversion has not finished; while any remain, merging is blocked and
        /// the OK button stays disabled.
        /// </summary>
        readonly HashSet<int> pend = new HashSet<int>();
        /// <summary>
        /// Number of re-conversion jobs still outstanding per file; the file leaves pend only when
        /// the last of them has finished.
        /// </summary>
        readonly Dictionary<int, int> redo = new Dictionary<int, int>();
        /// <summary>
        /// Conversion jobs waiting for the loader thread; queue and the loader field are read and
        /// changed only under qGate.
        /// </summary>
        readonly Queue<LoadJob> queue = new Queue<LoadJob>();
        readonly object qGate = new object();
        readonly RenderWorker worker;
        readonly Button okBtn, cancelBtn;
        readonly ToolStrip strip;
        PdfDoc doc;
        Thread loader;
        /// <summary>
        /// Set in Dispose and read by the loader thread and the render callback, which then drop
        /// their results.
        /// </summary>
        volatile bool closing;
        /// <summary>
        /// a4 mirrors the page-mode combo so the loader thread can read it without touching the
        /// control; stop asks a running merge to cancel; working is true while a merge runs.
        /// </summary>
        volatile bool a4, stop, working;
        /// <summary>
        /// Once the user has dragged pages or dropped files at a slot, later added files go to the
        /// end instead of their natural-sort position.
        /// </summary>
        bool orderTouched;
        /// <summary>
        /// Set by typing or browsing, after which SuggestOut no longer replaces the output path.
        /// </summary>
        bool userTyped;
        /// <summary>
        /// Last load or rebuild failure; UpdateInfo shows it in red once nothing is pending.
        /// </summary>
        string lastError;
        /// <summary>
        /// Controls disabled during a merge; the cancel button is left out so it can still stop the
        /// merge.
        /// </summary>
        Control[] inputs;

        /// <summary>
        /// Page count returned by MergeBytes, set only after a successful merge.
        /// </summary>
        public int Pages;
        public string OutPath { get { return outBox.Text.Trim(); } }
        public bool OpenAfter { get { return openAfter.Checked; } }
        public bool Working { get { return working; } }

        /// <summary>
        /// Distinct source paths in order of their first page in the current layout; files whose
        /// pages were all removed are left out.
        /// </summary>
        public string[] Files
        {
            get
            {
                var used = new List<int>();
                // Example: refs with file indexes 1, 0, 1 give used = [1, 0], so the result is
                // files[1], files[0].
                foreach (var r in refs) if (!used.Contains(r.File)) used.Add(r.File);
                var result = new string[used.Count];
                for (int i = 0; i < result.Length; i++) result[i] = files[used[i]];
                return result;
            }
        }

        /// <summary>
        /// Builds the toolbar, bottom panel, thumbnail grid and preview, wires their events, then
        /// queues the input paths for conversion.
        /// </summary>
        public MergeDialog(IEnumerable<string> input)
        {
            Text = Lng.T("Объединить в один PDF — ") + "Construct PDF";
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = true;
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterParent;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Fits the window to the screen under the cursor with an 80-unit margin, capped at 980
            // by 720 scaled units.
            ClientSize = new Size(Math.Min(wa.Width - App.S(80), App.S(980)), Math.Min(wa.Height - App.S(80), App.S(720)));
            MinimumSize = new Size(App.S(640), App.S(500));
            // Failure to get the executable's icon is ignored and the default icon stays.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            int pad = App.S(14), bw = App.S(120), bh = App.S(32);
            strip = new ToolStrip
            {
                Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden,
                Renderer = new Win11.Renderer(), BackColor = App.Bar, ForeColor = App.Text,
                Font = App.F(10.5f), ImageScalingSize = new Size(App.S(20), App.S(20)),
                Padding = new Padding(pad - App.S(6), App.S(6), pad, App.S(6))
            };
            strip.Items.Add(Win11.Button(Lng.T("Добавить файлы…"), "\uE710",
                (s, e) => AddFiles(), Lng.T("Добавить PDF, картинки, Word, Excel")));
            strip.Items.Add(new ToolStripSeparator());
            // Значок «по часовой» зеркалим для поворота против часовой; если картинки нет,
            // подписываем кнопку стрелкой.
            ToolStripButton left = Win11.Setup(new ToolStripButton(), Lng.T("Влево"), null,
                Lng.T("Повернуть против часовой (Ctrl+L)"));
            // The clockwise glyph is mirrored to draw the counter-clockwise one.
            left.Image = Win11.GlyphMirror("\uE7AD", Theme.BarText);
            if (left.Image == null) left.Text = Lng.T("↺ Влево");
            left.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            // Focus returns to the grid because the form's KeyDown shortcuts work only while the
            // grid is focused.
            left.Click += (s, e) => { Rotate(-1); grid.Focus(); };
            strip.Items.Add(left);
            strip.Items.Add(Win11.Button(Lng.T("Вправо"), "\uE7AD", (s, e) => { Rotate(1); grid.Focus(); },
                Lng.T("Повернуть по часовой (Ctrl+R)")));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(Win11.Button(Lng.T("Убрать"), "\uE74D", (s, e) => { RemoveSel(); grid.Focus(); },
                Lng.T("Убрать выбранные страницы (Delete)")));
            strip.Items.Add(new ToolStripSeparator());
            bigBtn = Win11.Button(Lng.T("Просмотр"), "\uE8FF", (s, e) => { ShowBig(!big.Visible); grid.Focus(); },
                Lng.T("Крупный просмотр выбранной страницы (пробел)"));
            strip.Items.Add(bigBtn);
            strip.Items.Add(new ToolStripLabel(Lng.T("Перетащите страницу, чтобы изменить порядок"))
            {
                Alignment = ToolStripItemAlignment.Right, ForeColor = App.TextDim, Font = App.F(9)
            });

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = App.S(172), BackColor = App.Bar };
            pageMode.DropDownStyle = ComboBoxStyle.DropDownList;
            pageMode.FlatStyle = FlatStyle.Flat;
            pageMode.BackColor = App.Input;
            pageMode.ForeColor = App.Text;
            pageMode.Items.AddRange(new object[] {
                Lng.T("Картинки — на лист A4 (по ориентации снимка)"),
                Lng.T("Картинки — страница по размеру картинки") });
            // Combo index 0 means A4 and is stored as "1"; the default "1" selects A4.
            pageMode.SelectedIndex = Cfg.Get("ОбъединениеA4", "1") == "1" ? 0 : 1;
            a4 = pageMode.SelectedIndex == 0;
            pageMode.SelectedIndexChanged += (s, e) =>
            {
                Cfg.Set("ОбъединениеA4", pageMode.SelectedIndex == 0 ? "1" : "0");
                a4 = pageMode.SelectedIndex == 0;
                // Images already converted are converted again so their pages follow the new mode.
                RedoImages();
            };

            var outLbl = new Label { Text = Lng.T("Итоговый файл:"), AutoSize = true, ForeColor = App.TextDim };
            outBox.BackColor = App.Input;
            outBox.ForeColor = App.Text;
            // OnTyped marks the path as user-chosen; SuggestOut detaches it while it writes its
            // own suggestion.
            outBox.TextChanged += OnTyped;
            var browse = Btn(Lng.T("Обзор…"), Browse);
            openAfter.Text = Lng.T("Открыть результат"); openAfter.Checked = true; openAfter.AutoSize = true;
            opis.Text = Lng.T("Опись вложений первым листом");
            opis.Checked = Cfg.Get("ОбъединениеОпись", "0") == "1"; opis.AutoSize = true;
            opis.CheckedChanged += (s, e) => Cfg.Set("ОбъединениеОпись", opis.Checked ? "1" : "0");
            marksCb.Text = Lng.T("Закладка на каждый файл");
            marksCb.Checked = Cfg.Get("ОбъединениеЗакладки", "1") == "1"; marksCb.AutoSize = true;
            marksCb.CheckedChanged += (s, e) => Cfg.Set("ОбъединениеЗакладки", marksCb.Checked ? "1" : "0");
            foreach (var c in new CheckBox[] { openAfter, opis, marksCb }) c.Font = Font;
            progText.ForeColor = App.TextDim;
            progText.AutoEllipsis = true;
            progText.TextAlign = ContentAlignment.MiddleLeft;
            prog.Visible = false;
            okBtn = Btn(Lng.T("Объединить"), () =>
            {
                // Nothing loaded yet or conversions still running: merging would miss pages.
                if (doc == null || doc.Count == 0 || pend.Count > 0) return;
                // An empty path opens the save dialog; the merge is dropped if the path is still
                // empty.
                if (OutPath.Length == 0) { Browse(); if (OutPath.Length == 0) return; }
                // The overwrite question is asked here because Browse turns the save dialog's own
                // prompt off.
                if (File.Exists(OutPath) && MessageBox.Show(this, Lng.T("Файл «") +
                    Path.GetFileName(OutPath) + Lng.T("» уже есть. Заменить?"), "Construct PDF",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Run();
            });
            okBtn.BackColor = Theme.AccentOn; okBtn.ForeColor = Color.White;
            okBtn.Font = App.F(9.5f, FontStyle.Bold);
            okBtn.FlatAppearance.BorderSize = 0;
            cancelBtn = Btn(Lng.T("Отмена"), () =>
            {
                if (working) { stop = true; return; }   // идёт сборка — прерываем её, а не закрываем
                DialogResult = DialogResult.Cancel;
            });
            bottom.Controls.AddRange(new Control[] { pageMode, outLbl, outBox, browse, openAfter,
                opis, marksCb, progText, prog, okBtn, cancelBtn });
            // Lays out the fixed-height panel on every resize: three rows at fixed offsets,
            // buttons anchored right, status text and progress bar sharing the space left of the
            // OK button.
            bottom.Resize += (s, e) =>
            {
                int w = bottom.Width, h = bottom.Height;
                // The combo spans the panel width but stays between 120 and 400 scaled units.
                pageMode.SetBounds(pad, App.S(12), Math.Max(App.S(120), Math.Min(App.S(400), w - 2 * pad)), App.S(28));
                outLbl.Location = new Point(pad, App.S(56));
                int boxLeft = pad + outLbl.PreferredWidth + App.S(8);
                browse.SetBounds(w - pad - bw, App.S(51), bw, App.S(28));
                outBox.SetBounds(boxLeft, App.S(52), Math.Max(App.S(60), browse.Left - App.S(8) - boxLeft), App.S(26));
                openAfter.Location = new Point(pad, App.S(92));
                opis.Location = new Point(openAfter.Left + openAfter.PreferredSize.Width + App.S(24), App.S(92));
                marksCb.Location = new Point(opis.Left + opis.PreferredSize.Width + App.S(24), App.S(92));
                cancelBtn.SetBounds(w - pad - bw, h - pad - bh, bw, bh);
                okBtn.SetBounds(cancelBtn.Left - App.S(8) - App.S(140), cancelBtn.Top, App.S(140), bh);
                // The status and progress width takes what is left of the OK button, never less
                // than 60 units.
                int pw = Math.Max(App.S(60), okBtn.Left - pad - App.S(12));
                progText.SetBounds(pad, okBtn.Top - App.S(2), pw, App.S(22));
                prog.SetBounds(pad, okBtn.Top + App.S(22), pw, App.S(10));
            };

            grid.Grid = true;
            grid.Dock = DockStyle.Fill;
            grid.BackColor = App.Back;
            grid.EmptyText = Lng.T("Добавьте файлы — кнопкой «Добавить файлы…» или перетащите их сюда");
            // Thumbnails are labelled through Caption, which reads refs and files.
            grid.Caption = Caption;
            big.Dock = DockStyle.Right;
            // The preview starts at 38 percent of the client width and at least 260 units.
            big.Width = Math.Max(App.S(260), ClientSize.Width * 38 / 100);
            big.BackColor = App.Panel;
            big.ForeColor = App.TextDim;
            big.Font = App.F(9);
            big.Empty = Lng.T("Выберите страницу — она появится здесь крупно");
            bigSplit.Dock = DockStyle.Right;
            bigSplit.Width = App.S(5);
            bigSplit.BackColor = App.Line;
            bigSplit.MinExtra = App.S(260);
            bigSplit.MinSize = App.S(200);
            // WinForms docks the controls added last first, so the strip and bottom panel take
            // their edges, then the preview and its splitter on the right, and the grid fills the
            // rest.
            Controls.Add(grid);
            Controls.Add(bigSplit);
            Controls.Add(big);
            Controls.Add(bottom);
            Controls.Add(strip);

            worker = new RenderWorker(this);
            // Thumbnail bitmaps go to the grid. A preview bitmap is shown only if it still matches
            // the current document, page and generation; otherwise it is disposed and not kept.
            worker.Done = (j, b) =>
            {
                if (j.Thumb) grid.Accept(j, b);
                else if (closing || doc == null || j.Doc != doc || j.Page != bigPage || j.Gen != doc.Gen)
                    b.Dispose();
                else big.Set(b, Caption(j.Page));
            };
            // Restores preview visibility from settings; ShowBig also resets the request cache so
            // the first tick renders.
            ShowBig(Cfg.Get("ОбъединениеПросмотр", "1") == "1");
            bigTimer.Tick += (s, e) => BigTick();
            // BigTick polls every 120 ms and requests a render only when page, generation or size
            // has changed.
            bigTimer.Start();
            grid.DoubleClick += (s, e) => { if (!big.Visible) ShowBig(true); };
            grid.Worker = worker;
            grid.MoveRequested += MovePages;
            // Files dropped into the grid: on an empty document the drop slot is ignored and files
            // go in natural order; otherwise they go at the slot and the order counts as user-set.
            grid.InsertRequested += (paths, slot) =>
            {
                if (doc == null || doc.Count == 0) { AddPaths(paths, -1); return; }
                orderTouched = true;
                AddPaths(paths, slot);
            };
            grid.MenuRequested += ShowMenu;
            grid.PageAction += (page, act) =>
            {
                // Action 0 removes the page; any other value is passed on as the rotation step.
                if (act == 0) RemovePages(new[] { page });
                else RotatePages(new[] { page }, act);
                grid.Focus();
            };
            inputs = new Control[] { grid, strip, pageMode, outBox, browse, openAfter, opis, marksCb, okBtn };
            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            // KeyPreview sends keys here first; shortcuts work only while the grid has focus and
            // no merge runs.
            KeyDown += (s, e) =>
            {
                if (!grid.Focused || working) return;
                if (e.KeyCode == Keys.Delete) { RemoveSel(); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.R) { Rotate(1); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.L) { Rotate(-1); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.A) { grid.SelectAll(); e.Handled = true; }
                // Пробел — крупный просмотр этой страницы (не даём ему отметить строку).
                else if (e.KeyCode == Keys.Space && !e.Control && !e.Alt)
                { ShowBig(!big.Visible); e.Handled = true; e.SuppressKeyPress = true; }
            };
            // Closing during a merge only asks the merge to stop; the window stays open until
            // closed again.
            FormClosing += (s, e) => { if (working) { stop = true; e.Cancel = true; } };
            Shown += (s, e) => grid.Focus();
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);

            // Initial paths are queued like later additions; UpdateInfo then shows the pending
            // count.
            AddPaths(input, -1);
            UpdateInfo();
        }

        /// <summary>
        /// Raises closing first so the loader and render callbacks drop their results. It then
        /// empties the queue and stops the worker, and detaches the grid before the shared document
        /// is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                closing = true;
                bigTimer.Stop();
                bigTimer.Dispose();
                big.Set(null, null);
                lock (qGate) queue.Clear();
                worker.Stop();
                grid.SetDoc(null);
                if (doc != null) { doc.Dispose(); doc = null; }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Flat themed button that runs the given action on click.
        /// </summary>
        Button Btn(string t, Action a)
        {
            var b = new Button { Text = t, FlatStyle = FlatStyle.Flat, BackColor = App.Panel,
                ForeColor = App.Text, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = App.Line;
            b.Click += (s, e) => a();
            return b;
        }

        // ---- крупный просмотр выбранной страницы ----

        void ShowBig(bool on)
        {
            big.Visible = on;
            bigSplit.Visible = on;
            if (bigBtn != null) bigBtn.Checked = on;
            Cfg.Set("ОбъединениеПросмотр", on ? "1" : "0");
            // Resetting the cache makes the next BigTick request a render even for the same page.
            bigPage = bigGen = bigW = -1;
            // Hiding also clears the shown bitmap.
            if (!on) big.Set(null, null);
        }

        /// <summary>
        /// Runs on the timer. It clamps the grid's current page into range and sizes the render to
        /// the panel by the page's aspect ratio. It asks the worker for a render only if page,
        /// document generation or width changed.
        /// </summary>
        void BigTick()
        {
            if (closing || !big.Visible) return;
            // Local copy so the whole tick works on one document reference.
            var d = doc;
            if (d == null || d.Count == 0)
            {
                if (bigPage != -1) { big.Set(null, null); bigPage = -1; }
                return;
            }
            // grid.Current may be -1 or past the end after removals, so it is clamped into
            // 0..Count-1.
            int page = Math.Max(0, Math.Min(d.Count - 1, grid.Current));
            var ps = d.Pages;
            if (page >= ps.Length) return;              // страницу только что убрали
            int maxW = big.ClientSize.Width - 2 * App.S(16);
            int maxH = big.ClientSize.Height - App.S(16) - App.S(40);
            // A panel too small for a useful image gets no request.
            if (maxW < 40 || maxH < 40) return;
            // Ширину подгоняем под окно по пропорциям страницы и округляем вниз до кратной 8.
            double pw = Math.Max(1f, ps[page].Width), ph = Math.Max(1f, ps[page].Height);
            // Example: maxW 500, maxH 600, a 595 by 842 page gives 600*595/842 = 423.99, so want
            // is 423, rounded down to 416; never below 40.
            int want = (int)Math.Min(maxW, maxH * pw / ph);
            want = Math.Max(40, want / 8 * 8);
            // Same page, generation and width as last time: the render in place is still valid.
            if (page == bigPage && d.Gen == bigGen && want == bigW) return;
            bigPage = page; bigGen = d.Gen; bigW = want;
            // A single-job list for the current page at the computed width, tagged with the
            // generation that Done checks.
            worker.SetMain(new List<RenderWorker.Job>
                { new RenderWorker.Job { Doc = d, Page = page, W = want, Gen = d.Gen } });
        }

        // ---- список и данные ----

        string Caption(int i)
        {
            // Out-of-range indexes get only the 1-based number.
            if (i < 0 || i >= refs.Count) return (i + 1).ToString();
            var r = refs[i];
            string name = Path.GetFileNameWithoutExtension(files[r.File]);
            int total = fileCount[r.File];
            // A one-page file shows its name; otherwise, for example, "2/5 · report" for page 2 of
            // 5.
            return total <= 1 ? name : r.No + "/" + total + " · " + name;
        }

        /// <summary>
        /// A path counts as present only while it is still converting or still has pages in refs,
        /// so a file whose pages were all removed can be added again under a new index; the match
        /// ignores case.
        /// </summary>
        bool Present(string f)
        {
            for (int i = 0; i < files.Count; i++)
                if (string.Equals(files[i], f, StringComparison.OrdinalIgnoreCase))
                {
                    if (pend.Contains(i)) return true;
                    foreach (var r in refs) if (r.File == i) return true;
                }
            return false;
        }

        /// <summary>
        /// Queues supported paths that are neither already present nor repeated in the input. With
        /// at below 0 they are sorted by natural file-name order; otherwise they keep their given
        /// order for the slot. Ignored during a merge.
        /// </summary>
        void AddPaths(IEnumerable<string> paths, int at)
        {
            if (working) return;
            var list = new List<string>();
            foreach (string p in paths)
                if (Conv.Supported(p) && !Present(p) && !list.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                    list.Add(p);
            if (list.Count == 0) return;
            if (at < 0) list.Sort((x, y) => NaturalCompare(Path.GetFileName(x), Path.GetFileName(y)));
            // One shared single-element array for all jobs of this call: Loaded advances it after
            // each file, so files dropped together land one after another. Example: slot 3 with
            // two files of 2 pages gives pages 3-4, then 5-6.
            int[] place = at >= 0 ? new[] { at } : null;
            foreach (string p in list)
            {
                files.Add(p); fileCount.Add(0);
                int fi = files.Count - 1;
                // Marked pending before queuing so OK stays disabled until Loaded clears it.
                pend.Add(fi);
                Enqueue(new LoadJob { File = fi, Path = p, At = place });
            }
            SuggestOut();
            UpdateInfo();
        }

        /// <summary>
        /// Entry point for paths that arrive while the dialog is open; ignored during a merge.
        /// </summary>
        public void AddLate(IEnumerable<string> more)
        {
            if (!working) AddPaths(more, -1);
        }

        void AddFiles()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = Conv.Filter, Multiselect = true, Title = Lng.T("Добавить файлы")
            })
                if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames, -1);
        }

        // файлы переводятся в PDF по очереди в отдельном потоке
        void Enqueue(LoadJob j)
        {
            lock (qGate)
            {
                queue.Enqueue(j);
                if (loader != null) return;
                loader = new Thread(LoadLoop);
                loader.IsBackground = true;
                loader.Name = "CPDF-MergeLoad";
                loader.SetApartmentState(ApartmentState.STA);
                loader.Start();
            }
        }

        /// <summary>
        /// Loader thread body: takes jobs one at a time in queue order and converts them with
        /// Conv.ToPdf. It hands each result to Loaded on the UI thread, and it exits, clearing
        /// loader, when the queue is empty or the dialog is closing.
        /// </summary>
        void LoadLoop()
        {
            while (true)
            {
                LoadJob j;
                lock (qGate)
                {
                    if (queue.Count == 0 || closing) { loader = null; return; }
                    j = queue.Dequeue();
                }
                while (!IsHandleCreated && !closing) Thread.Sleep(30);
                // Closing: going back to the top makes the loop exit under the lock.
                if (closing) continue;
                byte[] data = null;
                string err = null;
                // Status text is set only when no merge is using the status line; a failure to
                // post, for example on a destroyed handle, is ignored.
                try { BeginInvoke((Action)(() => { if (!working && !IsDisposed) progText.Text = Lng.T("Готовлю: ") + Path.GetFileName(j.Path); })); }
                catch { }
                // a4 is read when each job starts, so a mode change affects later jobs; RedoImages
                // covers images already loaded.
                try { data = Conv.ToPdf(j.Path, a4); }
                catch (Exception ex) { err = ex.Message; }
                if (closing) continue;
                try { BeginInvoke((Action)(() => Loaded(j, data, err))); } catch { }
            }
        }

        /// <summary>
        /// Runs on the UI thread for each finished conversion. Reconversions replace pages in
        /// place. New files are inserted at their slot, at the end, or at their natural-sort place,
        /// and refs gets matching entries.
        /// </summary>
        void Loaded(LoadJob j, byte[] data, string err)
        {
            if (IsDisposed || closing) return;
            if (j.Replace)
            {
                // Example: the mode changed twice before either reconversion finished, so redo
                // holds 2; the first result leaves 1 and the file stays pending.
                int left = redo[j.File] - 1;
                if (left > 0) redo[j.File] = left;
                else { redo.Remove(j.File); pend.Remove(j.File); }
                // A failed reconversion leaves the old pages as they are.
                if (err == null && data != null) ReplacePages(j.File, data);
                UpdateInfo();
                return;
            }
            pend.Remove(j.File);
            if (err != null || data == null)
            {
                lastError = Lng.T("Не удалось добавить «") + Path.GetFileName(j.Path) + "»: " + (err ?? Lng.T("файл пустой"));
                Log.Write("объединение: файл не добавлен: " + (err ?? "пустой"));
                UpdateInfo();
                return;
            }
            int oldN = doc != null ? doc.Count : 0;
            // Placement order: the drop slot if one was given, else the end once the user has set
            // the order, else the natural-sort position.
            int at = j.At != null ? j.At[0]
                : (orderTouched ? oldN : SortedPlace(j.File));
            at = Math.Max(0, Math.Min(at, oldN));
            int n;
            try
            {
                if (doc == null)
                {
                    // The first loaded file becomes the document itself, so its pages start at 0
                    // whatever slot was asked for.
                    doc = new PdfDoc(j.Path, FontNameFix.Apply(data, true));
                    n = doc.Count;
                    at = 0;
                    grid.SetDoc(doc);
                }
                else
                {
                    // InsertBytes reports how many pages went in; that count sizes the refs
                    // entries below.
                    n = doc.InsertBytes(data, at);
                    grid.DocChanged();
                }
            }
            catch (Exception ex)
            {
                lastError = Lng.T("Не удалось добавить «") + Path.GetFileName(j.Path) + "»: " + ex.Message;
                UpdateInfo();
                return;
            }
            fileCount[j.File] = n;
            // Pages are numbered from 1 within their source file; ReplacePages and Caption rely on
            // this.
            for (int i = 0; i < n; i++) refs.Insert(at + i, new PageRef { File = j.File, No = i + 1 });
            // Moves the shared slot past these pages for the next file from the same drop.
            if (j.At != null) j.At[0] = at + n;
            UpdateInfo();
        }

        // место файла среди уже добавленных по естественному порядку имён: «10.pdf» идёт после «2.pdf»
        int SortedPlace(int fi)
        {
            string nm = Path.GetFileName(files[fi]);
            for (int i = 0; i < refs.Count; i++)
                if (NaturalCompare(Path.GetFileName(files[refs[i].File]), nm) > 0) return i;
            return refs.Count;
        }

        /// <summary>
        /// Queues a replacing reconversion for each image file that still has pages. Each file gets
        /// one job, and its counter in redo is raised so it leaves pend only after all its jobs
        /// finish.
        /// </summary>
        void RedoImages()
        {
            if (working) return;
            var list = new List<int>();
            foreach (var r in refs)
                if (!list.Contains(r.File) && Conv.IsImage(files[r.File])) list.Add(r.File);
            foreach (int fi in list)
            {
                pend.Add(fi);
                int cnt;
                redo[fi] = redo.TryGetValue(fi, out cnt) ? cnt + 1 : 1;
                Enqueue(new LoadJob { File = fi, Path = files[fi], Replace = true });
            }
            UpdateInfo();
        }

        /// <summary>
        /// Swaps each page of the file, wherever it now sits, for the same-numbered page of the new
        /// conversion. Positions and refs stay unchanged; pages whose number is past the new page
        /// count are kept.
        /// </summary>
        void ReplacePages(int fi, byte[] data)
        {
            if (doc == null) return;
            try
            {
                using (var nd = new PdfDoc(files[fi], data))
                    for (int i = 0; i < refs.Count; i++)
                        if (refs[i].File == fi)
                        {
                            int k = refs[i].No - 1;
                            if (k < 0 || k >= nd.Count) continue;
                            byte[] one = nd.ExtractBytesKeepOrder(new[] { k });
                            // Deleting and inserting at the same index keeps the document aligned
                            // with refs[i].
                            doc.Delete(new[] { i });
                            doc.InsertBytes(one, i);
                        }
            }
            catch (Exception ex) { lastError = Lng.T("Не удалось пересобрать «") + Path.GetFileName(files[fi]) + "»: " + ex.Message; }
            // Runs on success and failure alike, so the grid shows whatever state the document
            // reached.
            grid.DocChanged();
        }

        /// <summary>
        /// Applies a drag to the document, then makes the same change to refs. The moved pages are
        /// taken out in ascending order and put back as one block at dest.
        /// </summary>
        void MovePages(int[] pages, int dest)
        {
            if (doc == null || working) return;
            // A refused move leaves both the document and refs untouched.
            if (!doc.Move(pages, dest)) return;
            var sp = new List<int>(pages); sp.Sort();
            var moved = new List<PageRef>();
            foreach (int p in sp) moved.Add(refs[p]);
            // Removing from the highest index down keeps lower indexes valid. Example: refs
            // A,B,C,D, pages {2,0}, dest 1 give moved A,C, left B,D, and the result B,A,C,D.
            for (int i = sp.Count - 1; i >= 0; i--) refs.RemoveAt(sp[i]);
            // dest is clamped in case it is past the shortened list.
            refs.InsertRange(Math.Min(dest, refs.Count), moved);
            orderTouched = true;
            grid.DocChanged();
            grid.SelectRange(dest, pages.Length);
        }

        void Rotate(int q) { RotatePages(grid.Selected, q); }
        void RemoveSel() { RemovePages(grid.Selected); }

        /// <summary>
        /// q is the step passed to doc.Rotate: 1 from the right-rotate controls, -1 from the left.
        /// The selection is restored afterwards.
        /// </summary>
        void RotatePages(int[] p, int q)
        {
            if (doc == null || working || p.Length == 0) return;
            doc.Rotate(p, q);
            grid.DocChanged();
            grid.SelectSet(p);
        }

        void RemovePages(int[] p)
        {
            if (doc == null || working || p.Length == 0) return;
            // The first index as given is kept to select a neighbouring page after the deletion.
            int first = p[0];
            doc.Delete(p);
            var sp = new List<int>(p); sp.Sort();
            // Descending order keeps lower indexes valid; indexes past the end of refs are
            // skipped.
            for (int i = sp.Count - 1; i >= 0; i--) if (sp[i] < refs.Count) refs.RemoveAt(sp[i]);
            grid.DocChanged();
            // Selects the page now at the old position, or the last page if the old one was the
            // end.
            if (doc.Count > 0) grid.SelectRange(Math.Min(first, doc.Count - 1), 1);
            UpdateInfo();
        }

        void ShowMenu(Point screen)
        {
            if (doc == null || doc.Count == 0 || working) return;
            var m = new ContextMenuStrip { ShowImageMargin = false, Renderer = new Win11.Renderer(),
                Font = App.F(10), BackColor = App.Bar };
            string[] txt = { Lng.T("Повернуть вправо"), Lng.T("Повернуть влево"), Lng.T("Убрать") };
            Action[] run = { () => Rotate(1), () => Rotate(-1), RemoveSel };
            for (int i = 0; i < txt.Length; i++)
            {
                // Each pass copies its action into its own variable: a lambda would otherwise
                // capture the shared loop counter and see its final value.
                var a = run[i];
                m.Items.Add(new ToolStripMenuItem(txt[i], null, (s, e) => a())
                { ForeColor = App.Text, Padding = new Padding(App.S(4), App.S(3), App.S(4), App.S(3)) });
            }
            // Dispose в Closed рвёт цикл сообщений, из которого меню вызвано: сначала уходим в цикл.
            m.Closed += (s, e) => BeginInvoke((Action)(() => m.Dispose()));
            m.Show(screen);
        }

        /// <summary>
        /// Refreshes the status line and the OK button. It is skipped during a merge so the
        /// progress text is not overwritten.
        /// </summary>
        void UpdateInfo()
        {
            if (working) return;
            int n = doc != null ? doc.Count : 0;
            int fn = Files.Length;
            // The file count comes from Files, so files whose pages were all removed are not
            // counted.
            string info = fn == 0 ? "" : Lng.T("Файлов: ") + fn + Lng.T(" · страниц: ") + n;
            if (pend.Count > 0) info = (info.Length > 0 ? info + " · " : "")
                + Lng.T("готовлю ещё ") + pend.Count + "…";
            else if (lastError != null) info = (info.Length > 0 ? info + " · " : "") + lastError;
            progText.Text = info;
            progText.ForeColor = pend.Count == 0 && lastError != null
                ? Color.FromArgb(0xC4, 0x2B, 0x1C) : App.TextDim;
            // OK needs at least one page and no conversion in flight.
            okBtn.Enabled = n > 0 && pend.Count == 0;
        }

        /// <summary>
        /// Freezes the inputs, groups pages into runs and merges on a background thread. When it
        /// finishes it either closes with OK or restores the dialog.
        /// </summary>
        void Run()
        {
            // refs must match the document page for page, or runs would point at the wrong files.
            if (doc == null || doc.Count == 0 || refs.Count != doc.Count) return;
            working = true;
            stop = false;
            foreach (Control c in inputs) c.Enabled = false;
            var runs = new List<KeyValuePair<string, int[]>>();
            int start = 0;
            // Cuts refs into runs of consecutive pages from the same file. Example: file indexes
            // 0,0,1,0 give (file 0: pages 0,1), (file 1: page 2), (file 0: page 3). A file split
            // by reordering thus becomes separate parts.
            for (int i = 1; i <= refs.Count; i++)
                if (i == refs.Count || refs[i].File != refs[start].File)
                {
                    var pages = new int[i - start];
                    for (int k = 0; k < pages.Length; k++) pages[k] = start + k;
                    runs.Add(new KeyValuePair<string, int[]>(files[refs[start].File], pages));
                    start = i;
                }
            prog.Visible = true;
            // One progress step per run plus one for saving.
            prog.Minimum = 0; prog.Maximum = runs.Count + 1; prog.Value = 0;
            progText.ForeColor = App.TextDim;
            // Document, path and options are captured on the UI thread because the worker must not
            // read the controls.
            var d = doc;
            string outPath = OutPath;
            bool withOpis = opis.Checked, withMarks = marksCb.Checked;
            var th = new Thread(() =>
            {
                string err = null;
                int pages = 0;
                try
                {
                    var parts = new List<KeyValuePair<string, byte[]>>();
                    for (int k = 0; k < runs.Count; k++)
                    {
                        // Cancellation is checked before each run and again before saving; a run
                        // already being extracted finishes first.
                        if (stop) throw new OperationCanceledException();
                        int ii = k;
                        BeginInvoke((Action)(() =>
                        { progText.Text = Lng.T("Собираю ") + (ii + 1) + Lng.T(" из ") + runs.Count + ": " + Path.GetFileName(runs[ii].Key); prog.Value = ii; }));
                        parts.Add(new KeyValuePair<string, byte[]>(runs[k].Key, d.ExtractBytesKeepOrder(runs[k].Value)));
                    }
                    if (withOpis)
                    {
                        var items = new List<OpisItem>();
                        foreach (var p in parts) items.Add(new OpisItem { Name = Path.GetFileNameWithoutExtension(p.Key), Sheets = PdfDoc.CountPages(p.Value) });
                        OpisForm of = null;
                        DialogResult dr = DialogResult.Cancel;
                        // Invoke blocks this thread while the inventory form runs modally on the
                        // UI thread, so its result is ready on return.
                        Invoke((Action)(() =>
                        { progText.Text = Lng.T("Опись вложений…"); of = new OpisForm(items); dr = of.ShowDialog(this); }));
                        try
                        {
                            // Closing the inventory form without OK cancels the merge like the
                            // stop button does.
                            if (dr != DialogResult.OK) throw new OperationCanceledException();
                            // The inventory PDF becomes the first part, ahead of all source runs.
                            parts.Insert(0, new KeyValuePair<string, byte[]>(Lng.T("Опись вложений"), PdfDoc.OpisPdf(of.Title, of.Items, of.Total)));
                        }
                        finally { of.Dispose(); }
                    }
                    if (stop) throw new OperationCanceledException();
                    BeginInvoke((Action)(() => { progText.Text = Lng.T("Сохраняю…"); prog.Value = runs.Count; }));
                    pages = PdfDoc.MergeBytes(parts, outPath, withMarks);
                }
                catch (OperationCanceledException) { err = ""; }
                catch (Exception ex) { err = ex.Message; }
                BeginInvoke((Action)(() =>
                {
                    // Cleared first so UpdateInfo below is not skipped.
                    working = false;
                    if (err == null)
                    {
                        Pages = pages;
                        prog.Value = prog.Maximum;
                        // Setting DialogResult closes the modal dialog; the caller then reads
                        // Pages, OutPath and OpenAfter.
                        DialogResult = DialogResult.OK;
                        return;
                    }
                    prog.Visible = false;
                    foreach (Control c in inputs) c.Enabled = true;
                    UpdateInfo();
                    if (err.Length == 0) progText.Text = Lng.T("Остановлено");
                    else MessageBox.Show(this, Lng.T("Не удалось объединить:\n") + err, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            });
            th.IsBackground = true;
            th.Name = "CPDF-Merge";
            th.Start();
        }

        /// <summary>
        /// Proposes "&lt;first file&gt; (объединённый).pdf" beside the first file ever added. It
        /// tries numbers 2 to 99 until a free name turns up, and after that it keeps the last one
        /// tried. It stops once the user has chosen a path.
        /// </summary>
        void SuggestOut()
        {
            if (userTyped || files.Count == 0) return;
            string dir = Path.GetDirectoryName(files[0]);
            string baseName = Path.GetFileNameWithoutExtension(files[0]);
            // Long base names are cut to 60 characters.
            if (baseName.Length > 60) baseName = baseName.Substring(0, 60);
            string cand = Path.Combine(dir, baseName + " (объединённый).pdf");
            for (int i = 2; File.Exists(cand) && i < 100; i++) cand = Path.Combine(dir, baseName + " (объединённый " + i + ").pdf");
            // The handler is detached so this programmatic change is not taken for typing.
            outBox.TextChanged -= OnTyped;
            outBox.Text = cand;
            outBox.TextChanged += OnTyped;
        }

        void OnTyped(object s, EventArgs e) { userTyped = true; }

        void Browse()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = Lng.T("Документ PDF (*.pdf)|*.pdf"),
                Title = Lng.T("Куда сохранить объединённый PDF"),
                OverwritePrompt = false
            })
            {
                // Starts in the folder of the current path; an empty or invalid path leaves the
                // dialog's defaults.
                try { dlg.InitialDirectory = Path.GetDirectoryName(OutPath); dlg.FileName = Path.GetFileName(OutPath); }
                catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK) { outBox.Text = dlg.FileName; userTyped = true; }
            }
        }

        /// <summary>
        /// File is an index into files; No is the 1-based page number inside that file's converted
        /// PDF.
        /// </summary>
        class PageRef { public int File, No; }
        /// <summary>
        /// At is a single-element slot shared by the jobs of one drop, null for natural placement;
        /// Replace marks a reconversion counted in redo.
        /// </summary>
        class LoadJob { public int File; public string Path; public int[] At; public bool Replace; }

        // «file (2).pdf» после file.pdf и file (10).pdf после (9).pdf: числа сравниваем
        // числом, иначе сбор выстраивается не по порядку, который человек раскладывал.
        static int NaturalCompare(string a, string b)
        {
            // Digit runs are compared as numbers of any length: leading zeros are stripped and the
            // shorter string is the smaller number, so there is no numeric overflow. Other
            // characters compare without regard to case.
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // "007" and "7" both become "7" and compare equal, so the comparison goes on
                    // with the following characters.
                    string na = a.Substring(i0, i - i0).TrimStart('0'), nb = b.Substring(j0, j - j0).TrimStart('0');
                    // Example: "file (10)" against "file (9)": "10" is longer than "9", so the
                    // result is positive and 10 sorts after 9.
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // All characters compared so far matched: the string with fewer characters left sorts
            // first, so "file" comes before "file (2)".
            return (a.Length - i) - (b.Length - j);
        }
    }
}
