/*
 * Builds one PDF from several source files inside a dialog. Each added path gets a permanent index
 * in files and fileCount, and a LoadJob goes to a single background thread that turns it into PDF
 * bytes with Conv.ToPdf. Loaded then runs on the UI thread, inserts those pages into the shared
 * PdfDoc and records one PageRef per page in refs, at the same index as the page in doc. Moves,
 * rotations and removals change doc and refs together, so thumbnails and captions stay in step.
 * Run splits refs into stretches of pages from the same source, extracts and merges them on
 * another thread, and can put an inventory sheet first; while working is set, the editing handlers
 * return early.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// Объединение нескольких файлов в один PDF.
    /// Страницы можно переставлять перетаскиванием, убирать и поворачивать.
    /// Файлы готовятся по одному в фоновом потоке, пока пользователь
    /// работает с уже загруженными.
    /// </summary>
    internal class MergeDialog : Form
    {
        /// <summary>
        /// One entry per page of doc, at the same index: File indexes files and fileCount, and No
        /// is the 1-based page number inside that source after conversion.
        /// </summary>
        class PageRef
        {
            public int File;
            public int No;
        }

        /// <summary>
        /// One conversion request for the loader thread, either a newly added file or a rebuild of
        /// an image file's pages.
        /// </summary>
        class LoadJob
        {
            public int File;
            public string Path;
            /// <summary>
            /// All jobs from one AddPaths call share one array, and Loaded moves At[0] past the
            /// pages it inserted, so a batch lands in a row. For example, two files dropped at slot
            /// 3 with 2 pages each go to 3–4 and then to 5–6.
            /// </summary>
            public int[] At;
            /// <summary>
            /// Set for rebuilds made by RedoImages; Loaded then swaps existing pages instead of
            /// inserting new ones.
            /// </summary>
            public bool Replace;
        }

        readonly ThumbList grid = new ThumbList();
        readonly TextBox outBox = new TextBox();
        readonly CheckBox openAfter = new CheckBox();
        readonly CheckBox opis = new CheckBox();
        readonly CheckBox marksCb = new CheckBox();
        readonly ComboBox pageMode = new ComboBox();
        readonly ProgressBar prog = new ProgressBar();
        readonly Label progText = new Label();

        readonly List<string> files = new List<string>();
        readonly List<int> fileCount = new List<int>(); // листов всего в исходнике; 0 — ещё готовится
        readonly List<PageRef> refs = new List<PageRef>();
        /// <summary>
        /// Indices of files whose conversion has not come back yet; the merge button stays disabled
        /// while this set is not empty.
        /// </summary>
        readonly HashSet<int> pend = new HashSet<int>();
        readonly Queue<LoadJob> queue = new Queue<LoadJob>();
        /// <summary>
        /// A file leaves pend only when this count falls to zero, so several quick mode switches do
        /// not release it on the first result.
        /// </summary>
        readonly Dictionary<int, int> redo = new Dictionary<int, int>(); // незавершённых пересборок на файл
        /// <summary>
        /// Guards queue and loader, which are shared by the UI thread and the loader thread.
        /// </summary>
        readonly object qGate = new object();
        RenderWorker worker;
        PdfDoc doc;
        Thread loader;
        readonly Button okBtn;
        readonly Button cancelBtn;
        readonly ToolStrip strip;
        /// <summary>
        /// Set in Dispose; the loader thread reads it to stop waiting, skip results and exit.
        /// </summary>
        volatile bool closing;
        /// <summary>
        /// Read by the loader thread at conversion time, so each image is converted with the mode
        /// current when its job runs.
        /// </summary>
        volatile bool a4;
        /// <summary>
        /// Asks the merge thread to stop; it is checked between steps, not inside a single
        /// extraction or save.
        /// </summary>
        volatile bool stop;
        volatile bool working;
        /// <summary>
        /// Once the user reorders pages or drops files at a slot, later files are appended at the
        /// end instead of in name order.
        /// </summary>
        bool orderTouched;
        /// <summary>
        /// Once true, SuggestOut no longer overwrites the output path.
        /// </summary>
        bool userTyped;
        string lastError;
        /// <summary>
        /// Controls disabled for the whole of Run and enabled again when it fails or is stopped.
        /// </summary>
        Control[] inputs;

        /// <summary>
        /// Page count returned by MergeBytes; set only after a successful merge.
        /// </summary>
        public int Pages;

        /// <summary>Путь итогового файла.</summary>
        public string OutPath { get { return outBox.Text.Trim(); } }
        public bool OpenAfter { get { return openAfter.Checked; } }
        /// <summary>Идёт сборка.</summary>
        public bool Working { get { return working; } }
        /// <summary>Исходные файлы в порядке их страниц.</summary>
        public string[] Files
        {
            // Lists distinct sources in the order of their first page in refs. For example, refs
            // from files [1,1,0,1] give files[1] then files[0]. Files still loading, or whose
            // pages were all removed, are left out.
            get
            {
                List<int> fis = new List<int>();
                foreach (PageRef r in refs) if (!fis.Contains(r.File)) fis.Add(r.File);
                string[] p = new string[fis.Count];
                for (int i = 0; i < p.Length; i++) p[i] = files[fis[i]];
                return p;
            }
        }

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
            Rectangle scr = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Uses the scaled default size, but stays at least 80 scaled pixels smaller than the
            // working area of the screen under the cursor.
            ClientSize = new Size(Math.Min(scr.Width - App.S(80), App.S(980)), Math.Min(scr.Height - App.S(80), App.S(720)));
            MinimumSize = new Size(App.S(640), App.S(500));
            // Any failure to get the icon is ignored and the default icon is kept.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            int pad = App.S(14), bw = App.S(120), bh = App.S(32);

            strip = new ToolStrip
            {
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                Renderer = new Win11.Renderer(),
                BackColor = App.Bar,
                ForeColor = App.Text,
                Font = App.F(10.5f),
                ImageScalingSize = new Size(App.S(20), App.S(20)),
                Padding = new Padding(pad - App.S(6), App.S(6), pad, App.S(6)),
            };
            strip.Items.Add(Win11.Button(Lng.T("Добавить файлы…"), "\uE710", delegate { AddFiles(); }, Lng.T("Добавить PDF, картинки, Word, Excel")));
            strip.Items.Add(new ToolStripSeparator());
            ToolStripButton rl = Win11.Setup(new ToolStripButton(), Lng.T("Влево"), null, Lng.T("Повернуть против часовой (Ctrl+L)"));
            rl.Image = Win11.GlyphMirror("\uE7AD", Theme.BarText);
            // If no glyph image is available, the text carries the arrow instead.
            if (rl.Image == null) rl.Text = Lng.T("↺ Влево");
            rl.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            rl.Click += delegate { Rotate(-1); grid.Focus(); };
            strip.Items.Add(rl);
            strip.Items.Add(Win11.Button(Lng.T("Вправо"), "\uE7AD", delegate { Rotate(1); grid.Focus(); }, Lng.T("Повернуть по часовой (Ctrl+R)")));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(Win11.Button(Lng.T("Убрать"), "\uE74D", delegate { RemoveSel(); grid.Focus(); }, Lng.T("Убрать выбранные страницы (Delete)")));
            strip.Items.Add(new ToolStripLabel(Lng.T("Перетащите страницу, чтобы изменить порядок")) { Alignment = ToolStripItemAlignment.Right, ForeColor = App.TextDim, Font = App.F(9f) });

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = App.S(172), BackColor = App.Bar };
            pageMode.DropDownStyle = ComboBoxStyle.DropDownList;
            pageMode.FlatStyle = FlatStyle.Flat;
            pageMode.BackColor = App.Input;
            pageMode.ForeColor = App.Text;
            pageMode.Items.AddRange(new object[] {
                Lng.T("Картинки — на лист A4 (по ориентации снимка)"),
                Lng.T("Картинки — страница по размеру картинки") });
            // The stored setting "1", which is also the default, selects the first item, the A4
            // mode.
            pageMode.SelectedIndex = Cfg.Get("ОбъединениеA4", "1") == "1" ? 0 : 1;
            a4 = pageMode.SelectedIndex == 0;
            pageMode.SelectedIndexChanged += delegate
            {
                Cfg.Set("ОбъединениеA4", pageMode.SelectedIndex == 0 ? "1" : "0");
                a4 = pageMode.SelectedIndex == 0;
                // Existing image pages are converted again with the new mode.
                RedoImages();
            };
            Label outLbl = new Label { Text = Lng.T("Итоговый файл:"), AutoSize = true, ForeColor = App.TextDim };
            outBox.BackColor = App.Input;
            outBox.ForeColor = App.Text;
            outBox.TextChanged += OnTyped;
            Button browse = Btn(Lng.T("Обзор…"), Browse);
            openAfter.Text = Lng.T("Открыть результат");
            openAfter.Checked = true;
            openAfter.AutoSize = true;
            opis.Text = Lng.T("Опись вложений первым листом");
            opis.Checked = Cfg.Get("ОбъединениеОпись", "0") == "1";
            opis.AutoSize = true;
            opis.CheckedChanged += delegate { Cfg.Set("ОбъединениеОпись", opis.Checked ? "1" : "0"); };
            marksCb.Text = Lng.T("Закладка на каждый файл");
            marksCb.Checked = Cfg.Get("ОбъединениеЗакладки", "1") == "1";
            marksCb.AutoSize = true;
            marksCb.CheckedChanged += delegate { Cfg.Set("ОбъединениеЗакладки", marksCb.Checked ? "1" : "0"); };
            foreach (CheckBox cb in new CheckBox[] { openAfter, opis, marksCb })
                cb.Font = Font;
            progText.ForeColor = App.TextDim;
            progText.AutoEllipsis = true;
            progText.TextAlign = ContentAlignment.MiddleLeft;
            prog.Visible = false;

            okBtn = Btn(Lng.T("Объединить"), delegate
            {
                // Does nothing while there are no pages or files are still being prepared.
                if (doc == null || doc.Count == 0 || pend.Count > 0) return;
                // An empty path opens Browse first; if the user still chooses nothing, the merge
                // is not started.
                if (OutPath.Length == 0) { Browse(); if (OutPath.Length == 0) return; }
                // Browse turns off its own overwrite prompt, so the question about an existing
                // file is asked here, both for typed and for browsed paths.
                if (File.Exists(OutPath) && MessageBox.Show(this, Lng.T("Файл «") + Path.GetFileName(OutPath) + Lng.T("» уже есть. Заменить?"),
                        "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Run();
            });
            okBtn.BackColor = Theme.AccentOn;
            okBtn.ForeColor = Color.White;
            okBtn.Font = App.F(9.5f, FontStyle.Bold);
            okBtn.FlatAppearance.BorderSize = 0;
            // During a merge this only asks the thread to stop and keeps the dialog open; the
            // thread enables the inputs again when it finishes.
            cancelBtn = Btn(Lng.T("Отмена"), delegate { if (working) stop = true; else DialogResult = DialogResult.Cancel; });
            bottom.Controls.AddRange(new Control[] { pageMode, outLbl, outBox, browse, openAfter, opis, marksCb, progText, prog, okBtn, cancelBtn });
            // Lays out the bottom panel by hand on each resize: the path box fills the space
            // between its label and the Browse button, and the progress text and bar fill the
            // space left of the action buttons.
            bottom.Resize += delegate
            {
                int w = bottom.Width, h = bottom.Height;
                pageMode.SetBounds(pad, App.S(12), Math.Max(App.S(120), Math.Min(App.S(400), w - 2 * pad)), App.S(28));
                outLbl.Location = new Point(pad, App.S(56));
                int fx = pad + outLbl.PreferredWidth + App.S(8);
                browse.SetBounds(w - pad - bw, App.S(51), bw, App.S(28));
                outBox.SetBounds(fx, App.S(52), Math.Max(App.S(60), browse.Left - App.S(8) - fx), App.S(26));
                openAfter.Location = new Point(pad, App.S(92));
                opis.Location = new Point(openAfter.Left + openAfter.PreferredSize.Width + App.S(24), App.S(92));
                marksCb.Location = new Point(opis.Left + opis.PreferredSize.Width + App.S(24), App.S(92));
                cancelBtn.SetBounds(w - pad - bw, h - pad - bh, bw, bh);
                okBtn.SetBounds(cancelBtn.Left - App.S(8) - App.S(140), cancelBtn.Top, App.S(140), bh);
                int tw = Math.Max(App.S(60), okBtn.Left - pad - App.S(12));
                progText.SetBounds(pad, okBtn.Top - App.S(2), tw, App.S(22));
                prog.SetBounds(pad, okBtn.Top + App.S(22), tw, App.S(10));
            };

            grid.Grid = true;
            grid.Dock = DockStyle.Fill;
            grid.BackColor = App.Back;
            grid.EmptyText = Lng.T("Добавьте файлы — кнопкой «Добавить файлы…» или перетащите их сюда");
            grid.Caption = Caption;
            Controls.Add(grid);
            Controls.Add(bottom);
            Controls.Add(strip);

            // Finished renders that are not thumbnails are disposed straight away, so only the
            // grid keeps the bitmaps.
            worker = new RenderWorker(this);
            worker.Done = delegate(RenderWorker.Job j, Bitmap b)
            {
                if (j.Thumb) grid.Accept(j, b); else b.Dispose();
            };
            grid.Worker = worker;
            grid.MoveRequested += MovePages;
            // With no pages yet, dropped files are placed in name order; otherwise they go to the
            // drop slot, and later files are appended at the end.
            grid.InsertRequested += delegate(string[] paths, int slot)
            {
                if (doc == null || doc.Count == 0) AddPaths(paths, -1);
                else { orderTouched = true; AddPaths(paths, slot); }
            };
            grid.MenuRequested += ShowMenu;
            grid.PageAction += delegate(int page, int act)
            {
                // Action 0 removes the page; any other value is passed on as the rotation
                // direction.
                if (act == 0) RemovePages(new int[] { page }); else RotatePages(new int[] { page }, act);
                grid.Focus();
            };
            inputs = new Control[] { grid, strip, pageMode, outBox, browse, openAfter, opis, marksCb, okBtn };

            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            // Shortcuts work only while the grid has focus and no merge is running.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (!grid.Focused || working) return;
                if (e.KeyCode == Keys.Delete) { RemoveSel(); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.R) { Rotate(1); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.L) { Rotate(-1); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.A) { grid.SelectAll(); e.Handled = true; }
            };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Closing during a merge is refused and turned into a stop request, so the user
                // has to close again after the stop.
                if (working) { stop = true; e.Cancel = true; }
            };
            Shown += delegate { grid.Focus(); };
            HandleCreated += delegate { Win11.StyleWindow(Handle); };

            AddPaths(input, -1);
            UpdateInfo();
        }

        /// <summary>
        /// closing is set and the queue emptied before anything else is released, so the loader
        /// thread exits without touching doc. The grid is detached and the render worker stopped
        /// before the document itself is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                closing = true;
                lock (qGate) queue.Clear();
                worker.Stop();
                grid.SetDoc(null);
                if (doc != null) { doc.Dispose(); doc = null; }
            }
            base.Dispose(disposing);
        }

        Button Btn(string t, Action a)
        {
            Button b = new Button { Text = t, FlatStyle = FlatStyle.Flat, BackColor = App.Panel, ForeColor = App.Text, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = App.Line;
            b.Click += delegate { a(); };
            return b;
        }

        /// <summary>
        /// Shows the page number when the source has more than one page. For example, page 2 of a
        /// five-page "scan.pdf" gives "2/5 · scan", and a one-page file shows just its name;
        /// indices outside refs show only the 1-based number.
        /// </summary>
        string Caption(int i)
        {
            if (i < 0 || i >= refs.Count) return (i + 1).ToString();
            PageRef r = refs[i];
            string name = Path.GetFileNameWithoutExtension(files[r.File]);
            int n = fileCount[r.File];         // страниц в исходнике (0 — ещё готовится)
            return n > 1 ? r.No + "/" + n + " · " + name : name;
        }

        /// <summary>
        /// Compares paths ignoring case. A path counts as present only while it is pending or still
        /// has pages, so a file whose pages were all removed can be added again under a new index.
        /// </summary>
        bool Present(string f)
        {
            for (int i = 0; i < files.Count; i++)
                if (string.Equals(files[i], f, StringComparison.OrdinalIgnoreCase))
                {
                    if (pend.Contains(i)) return true;
                    foreach (PageRef r in refs) if (r.File == i) return true;
                }
            return false;
        }

        /// <summary>
        /// Skips unsupported paths, paths already present and repeats inside the same batch; does
        /// nothing during a merge.
        /// </summary>
        void AddPaths(IEnumerable<string> paths, int at)
        {
            if (working) return;
            List<string> add = new List<string>();
            foreach (string p in paths)
                if (Conv.Supported(p) && !Present(p) && !add.Exists(delegate(string x) { return string.Equals(x, p, StringComparison.OrdinalIgnoreCase); })) add.Add(p);
            if (add.Count == 0) return;
            // Without a slot the batch is queued in natural name order, and Loaded later finds
            // each file's place with SortedPlace.
            if (at < 0) add.Sort(delegate(string x, string y) { return NaturalCompare(Path.GetFileName(x), Path.GetFileName(y)); });
            int[] cursor = at >= 0 ? new int[] { at } : null;   // общий курсор вставки для пакета
            foreach (string p in add)
            {
                files.Add(p);
                fileCount.Add(0);
                // Entries in files are only ever appended, so this index stays valid for the
                // PageRefs that will point to it.
                int fi = files.Count - 1;
                pend.Add(fi);
                Enqueue(new LoadJob { File = fi, Path = p, At = cursor });
            }
            SuggestOut();
            UpdateInfo();
        }

        /// <summary>Добавить файлы, пришедшие позже, если сборка ещё не идёт.</summary>
        public void AddLate(IEnumerable<string> more)
        {
            // Ignored while a merge is running.
            if (!working) AddPaths(more, -1);
        }

        void AddFiles()
        {
            using (OpenFileDialog o = new OpenFileDialog())
            {
                o.Filter = Conv.Filter;
                o.Multiselect = true;
                o.Title = Lng.T("Добавить файлы");
                if (o.ShowDialog(this) == DialogResult.OK) AddPaths(o.FileNames, -1);
            }
        }

        /// <summary>
        /// Returns the index of the first page whose source name sorts after this file's name, or
        /// the end. For example, with pages from "1" and "10", a file "2" goes just before the
        /// first page of "10".
        /// </summary>
        int SortedPlace(int fi)
        {
            string name = Path.GetFileName(files[fi]);
            for (int i = 0; i < refs.Count; i++)
                if (NaturalCompare(Path.GetFileName(files[refs[i].File]), name) > 0) return i;
            return refs.Count;
        }

        /// <summary>
        /// A new loader thread starts only when none is running. The loader clears itself under the
        /// same lock when it finds the queue empty, so a job added at any moment is either picked
        /// up by it or starts a new thread.
        /// </summary>
        void Enqueue(LoadJob j)
        {
            lock (qGate)
            {
                queue.Enqueue(j);
                if (loader != null) return;
                loader = new Thread(LoadLoop) { IsBackground = true, Name = "CPDF-MergeLoad" };
                loader.SetApartmentState(ApartmentState.STA);
                loader.Start();
            }
        }

        void LoadLoop()
        {
            while (true)
            {
                LoadJob j;
                lock (qGate)
                {
                    // The thread ends when the queue is empty or the dialog is closing; clearing
                    // loader under the lock lets Enqueue start a fresh thread later.
                    if (queue.Count == 0 || closing) { loader = null; return; }
                    j = queue.Dequeue();
                }
                while (!IsHandleCreated && !closing) Thread.Sleep(30);
                // While closing, continue goes straight back to the check above, which ends the
                // thread.
                if (closing) continue;
                byte[] data = null;
                string err = null;
                // Exceptions from BeginInvoke are swallowed because the form may be going away
                // while this runs.
                try { BeginInvoke((Action)delegate { if (!working && !IsDisposed) progText.Text = Lng.T("Готовлю: ") + Path.GetFileName(j.Path); }); }
                catch { }
                // Conversion errors are passed on as text, so one bad file does not stop the rest
                // of the queue.
                try { data = Conv.ToPdf(j.Path, a4); }
                catch (Exception e) { err = e.Message; }
                if (closing) continue;
                // The result is handed to the UI thread, because refs, doc and the grid are used
                // only there.
                try { BeginInvoke((Action)delegate { Loaded(j, data, err); }); }
                catch { }
            }
        }

        void Loaded(LoadJob j, byte[] data, string err)
        {
            if (IsDisposed || closing) return;
            // A rebuild takes one from the file's redo count and releases the file from pend only
            // at zero. A failed rebuild leaves the old pages as they are.
            if (j.Replace)
            {
                int left = redo[j.File] - 1;
                redo[j.File] = left;
                if (left == 0) pend.Remove(j.File);
                if (err == null && data != null) ReplacePages(j.File, data);
                UpdateInfo();
                return;
            }
            pend.Remove(j.File);
            if (err != null || data == null)
            {
                // The error is kept and shown by UpdateInfo; the file's index stays in files but
                // gets no pages.
                lastError = Lng.T("Не удалось добавить «") + Path.GetFileName(j.Path) + "»: " + (err ?? Lng.T("файл пустой"));
                Log.Write("объединение: файл не добавлен: " + (err ?? "пустой"));
                UpdateInfo();
                return;
            }
            int cur = doc != null ? doc.Count : 0;
            // The shared batch cursor has priority. Otherwise the file goes to the end if the
            // order was touched, or to its sorted place.
            int at = j.At != null ? j.At[0] : (orderTouched ? cur : SortedPlace(j.File));
            // Clamped to the current page range. For example, a cursor of 12 with 8 pages in doc
            // gives 8.
            at = Math.Max(0, Math.Min(at, cur));
            int n;
            try
            {
                if (doc == null)
                {
                    // The first loaded file becomes the document itself, and its bytes go through
                    // FontNameFix first; any earlier slot is ignored and the pages start at 0.
                    doc = new PdfDoc(j.Path, FontNameFix.Apply(data, true));
                    n = doc.Count;
                    at = 0;
                    grid.SetDoc(doc);
                }
                else
                {
                    // InsertBytes returns the number of pages it inserted, and that number is used
                    // for the refs below.
                    n = doc.InsertBytes(data, at);
                    grid.DocChanged();
                }
            }
            catch (Exception e)
            {
                lastError = Lng.T("Не удалось добавить «") + Path.GetFileName(j.Path) + "»: " + e.Message;
                UpdateInfo();
                return;
            }
            // From here on the caption shows this file's page numbers.
            fileCount[j.File] = n;
            // PageRefs go in at the same positions as the new pages, so refs and doc stay aligned.
            for (int i = 0; i < n; i++) refs.Insert(at + i, new PageRef { File = j.File, No = i + 1 });
            // Moves the shared cursor so the next file of the same batch follows these pages.
            if (j.At != null) j.At[0] = at + n;
            UpdateInfo();
        }

        /// <summary>Пересобрать страницы картинок после смены режима страницы.</summary>
        void RedoImages()
        {
            // Only image sources that still have pages are converted again; each one is counted in
            // redo and marked pending until its job comes back.
            if (working) return;
            List<int> fis = new List<int>();
            foreach (PageRef r in refs)
                if (!fis.Contains(r.File) && Conv.IsImage(files[r.File])) fis.Add(r.File);
            foreach (int fi in fis)
            {
                int c;
                redo.TryGetValue(fi, out c);
                redo[fi] = c + 1;
                pend.Add(fi);
                Enqueue(new LoadJob { File = fi, Path = files[fi], Replace = true });
            }
            UpdateInfo();
        }

        /// <summary>
        /// Each page of the file is swapped in place: the page with the same No is taken from the
        /// new conversion, its old page is deleted, and the new page is inserted at the same index,
        /// so refs needs no change. Pages whose No is beyond the new page count stay as they were.
        /// </summary>
        void ReplacePages(int fi, byte[] data)
        {
            if (doc == null) return;
            try
            {
                using (PdfDoc src = new PdfDoc(files[fi], data))
                    for (int p = 0; p < refs.Count; p++)
                        if (refs[p].File == fi)
                        {
                            int i = refs[p].No - 1;
                            if (i >= 0 && i < src.Count)
                            {
                                byte[] one = src.ExtractBytesKeepOrder(new int[] { i });
                                doc.Delete(new int[] { p });
                                doc.InsertBytes(one, p);
                            }
                        }
            }
            catch (Exception e) { lastError = Lng.T("Не удалось пересобрать «") + Path.GetFileName(files[fi]) + "»: " + e.Message; }
            // The grid is refreshed even after an error, since some pages may already have been
            // swapped.
            grid.DocChanged();
        }

        /// <summary>
        /// After doc.Move succeeds, refs is changed the same way: the moved entries are taken out
        /// in ascending order and put back as one block at dest, limited to the list end.
        /// </summary>
        void MovePages(int[] pages, int dest)
        {
            if (doc == null || working) return;
            if (!doc.Move(pages, dest)) return;
            List<int> p = new List<int>(pages);
            p.Sort();
            List<PageRef> moved = new List<PageRef>();
            foreach (int i in p) moved.Add(refs[i]);
            // Removes from the highest index down, so the indices still to be removed do not
            // shift.
            for (int i = p.Count - 1; i >= 0; i--) refs.RemoveAt(p[i]);
            refs.InsertRange(Math.Min(dest, refs.Count), moved);
            orderTouched = true;
            grid.DocChanged();
            grid.SelectRange(dest, pages.Length);
        }

        void Rotate(int q)
        {
            RotatePages(grid.Selected, q);
        }

        void RemoveSel()
        {
            RemovePages(grid.Selected);
        }

        void RotatePages(int[] p, int q)
        {
            // Does nothing without a document, during a merge or with an empty selection.
            if (doc == null || working || p.Length == 0) return;
            doc.Rotate(p, q);
            grid.DocChanged();
            grid.SelectSet(p);
        }

        void RemovePages(int[] p)
        {
            if (doc == null || working || p.Length == 0) return;
            // Remembers the first index as listed, not the smallest one, for the selection after
            // the delete.
            int first = p[0];
            doc.Delete(p);
            List<int> o = new List<int>(p);
            o.Sort();
            // Removes from the highest index down, so the indices still to be removed do not
            // shift; indices past the end of refs are skipped.
            for (int i = o.Count - 1; i >= 0; i--) if (o[i] < refs.Count) refs.RemoveAt(o[i]);
            grid.DocChanged();
            // Selects the page that now sits at the remembered index, or the last page if that
            // index is past the end.
            if (doc.Count > 0) grid.SelectRange(Math.Min(first, doc.Count - 1), 1);
            UpdateInfo();
        }

        void ShowMenu(Point screen)
        {
            if (doc == null || doc.Count == 0 || working) return;
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false;
            m.Renderer = new Win11.Renderer();
            m.Font = App.F(10f);
            m.BackColor = App.Bar;
            string[] ns = new string[] { Lng.T("Повернуть вправо"), Lng.T("Повернуть влево"), Lng.T("Убрать") };
            Action[] fs = new Action[] { delegate { Rotate(1); }, delegate { Rotate(-1); }, RemoveSel };
            for (int i = 0; i < ns.Length; i++)
            {
                // Copies the action into a local for each loop pass, so each menu item calls its
                // own handler.
                Action a = fs[i];
                ToolStripMenuItem sm = new ToolStripMenuItem(ns[i], null, delegate { a(); });
                sm.ForeColor = App.Text;
                sm.Padding = new Padding(App.S(4), App.S(3), App.S(4), App.S(3));
                m.Items.Add(sm);
            }
            // The menu is disposed later through the message queue instead of inside its own
            // Closed event.
            m.Closed += delegate { BeginInvoke((Action)delegate { m.Dispose(); }); };
            m.Show(screen);
        }

        /// <summary>
        /// Builds the status line from the file and page counts. A pending count is shown in place
        /// of the last error; the error colour is used only when nothing is pending and an error is
        /// stored.
        /// </summary>
        void UpdateInfo()
        {
            if (working) return;
            int n = doc != null ? doc.Count : 0;
            int f = Files.Length;
            string s = f == 0 ? "" : Lng.T("Файлов: ") + f + Lng.T(" · страниц: ") + n;
            if (pend.Count > 0) s = (s.Length > 0 ? s + " · " : "") + Lng.T("готовлю ещё ") + pend.Count + "…";
            else if (lastError != null) s = (s.Length > 0 ? s + " · " : "") + lastError;
            progText.Text = s;
            progText.ForeColor = pend.Count == 0 && lastError != null ? Color.FromArgb(196, 43, 28) : App.TextDim;
            // The merge button is enabled only when there are pages and nothing is still being
            // prepared.
            okBtn.Enabled = n > 0 && pend.Count == 0;
        }

        void Run()
        {
            // Does not start unless refs matches doc page for page, because the runs below are
            // built from refs.
            if (doc == null || doc.Count == 0 || refs.Count != doc.Count) return;
            working = true;
            stop = false;
            foreach (Control c in inputs) c.Enabled = false;
            List<KeyValuePair<string, int[]>> runs = new List<KeyValuePair<string, int[]>>();
            int start = 0;
            // Splits the pages into stretches that come from the same source. For example, sources
            // [0,0,1,0] give three runs: pages 0–1 from file 0, page 2 from file 1 and page 3 from
            // file 0 again.
            for (int i = 1; i <= refs.Count; i++)
                if (i == refs.Count || refs[i].File != refs[start].File)
                {
                    int[] g = new int[i - start];
                    for (int k = 0; k < g.Length; k++) g[k] = start + k;
                    runs.Add(new KeyValuePair<string, int[]>(files[refs[start].File], g));
                    start = i;
                }
            prog.Visible = true;
            prog.Minimum = 0;
            // One progress step for each run, plus one for saving.
            prog.Maximum = runs.Count + 1;
            prog.Value = 0;
            progText.ForeColor = App.TextDim;
            // The document, path and options are read here on the UI thread; the merge thread uses
            // only these copies.
            PdfDoc src = doc;
            string dst = OutPath;
            bool withOpis = opis.Checked;
            bool withMarks = marksCb.Checked;
            new Thread(delegate()
            {
                string err = null;
                int pages = 0;
                try
                {
                    // This list exists only inside the try block; the UI callback at the end uses
                    // the field inputs, which holds the controls.
                    List<KeyValuePair<string, byte[]>> inputs = new List<KeyValuePair<string, byte[]>>();
                    for (int r = 0; r < runs.Count; r++)
                    {
                        if (stop) throw new OperationCanceledException();
                        int i = r;
                        BeginInvoke((Action)delegate
                        {
                            progText.Text = Lng.T("Собираю ") + (i + 1) + Lng.T(" из ") + runs.Count + ": " + Path.GetFileName(runs[i].Key);
                            prog.Value = i;
                        });
                        inputs.Add(new KeyValuePair<string, byte[]>(runs[r].Key, src.ExtractBytesKeepOrder(runs[r].Value)));
                    }
                    if (withOpis)
                    {
                        // Сколько листов занял каждый файл — в порядке сборки.
                        List<OpisItem> items = new List<OpisItem>();
                        foreach (KeyValuePair<string, byte[]> kv in inputs)
                            items.Add(new OpisItem { Name = Path.GetFileNameWithoutExtension(kv.Key), Sheets = PdfDoc.CountPages(kv.Value) });
                        OpisForm of = null;
                        DialogResult opisRes = DialogResult.Cancel;
                        // Invoke waits while the inventory dialog is shown modally on the UI
                        // thread, so items and the result are ready when it returns.
                        Invoke((Action)delegate
                        {
                            progText.Text = Lng.T("Опись вложений…");
                            of = new OpisForm(items);
                            opisRes = of.ShowDialog(this);
                        });
                        try
                        {
                            // Cancelling the inventory dialog counts as a stop, not an error; the
                            // finally block still disposes the form.
                            if (opisRes != DialogResult.OK) throw new OperationCanceledException();
                            // The inventory sheet goes in front of all source runs.
                            inputs.Insert(0, new KeyValuePair<string, byte[]>(Lng.T("Опись вложений"), PdfDoc.OpisPdf(of.Title, of.Items, of.Total)));
                        }
                        finally { of.Dispose(); }
                    }
                    if (stop) throw new OperationCanceledException();
                    BeginInvoke((Action)delegate { progText.Text = Lng.T("Сохраняю…"); prog.Value = runs.Count; });
                    pages = PdfDoc.MergeBytes(inputs, dst, withMarks);
                }
                catch (OperationCanceledException) { err = ""; }
                catch (Exception e) { err = e.Message; }
                BeginInvoke((Action)delegate
                {
                    working = false;
                    // On success the dialog closes with OK, and Pages holds the merged page count.
                    if (err == null) { Pages = pages; prog.Value = prog.Maximum; DialogResult = DialogResult.OK; return; }
                    prog.Visible = false;
                    foreach (Control c in inputs) c.Enabled = true;
                    UpdateInfo();
                    if (err.Length == 0) { progText.Text = Lng.T("Остановлено"); return; }
                    MessageBox.Show(this, Lng.T("Не удалось объединить:\n") + err, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            }) { IsBackground = true, Name = "CPDF-Merge" }.Start();
        }

        /// <summary>
        /// Suggests "&lt;first file name&gt; (объединённый).pdf" next to the first added file, with
        /// the name cut to 60 characters. If that file exists, numbers from 2 up are tried, and the
        /// search stops at 99.
        /// </summary>
        void SuggestOut()
        {
            if (userTyped || files.Count == 0) return;
            string dir = Path.GetDirectoryName(files[0]);
            string n = Path.GetFileNameWithoutExtension(files[0]);
            if (n.Length > 60) n = n.Substring(0, 60);
            string to = Path.Combine(dir, n + " (объединённый).pdf");
            for (int k = 2; File.Exists(to) && k < 100; k++) to = Path.Combine(dir, n + " (объединённый " + k + ").pdf");
            // The handler is detached so this change from code does not count as the user typing.
            outBox.TextChanged -= OnTyped;
            outBox.Text = to;
            outBox.TextChanged += OnTyped;
        }

        void OnTyped(object s, EventArgs e)
        {
            userTyped = true;
        }

        void Browse()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf");
                d.Title = Lng.T("Куда сохранить объединённый PDF");
                // The overwrite question is asked by the merge button handler instead.
                d.OverwritePrompt = false;
                // Path methods can throw on an empty or malformed path; the dialog then opens with
                // its defaults.
                try { d.InitialDirectory = Path.GetDirectoryName(OutPath); d.FileName = Path.GetFileName(OutPath); }
                catch { }
                if (d.ShowDialog(this) == DialogResult.OK) { outBox.Text = d.FileName; userTyped = true; }
            }
        }

        /// <summary>Порядок как в проводнике: «2» идёт перед «10», а не между «1» и «10».</summary>
        static int NaturalCompare(string a, string b)
        {
            // Runs of digits are compared by value: leading zeros are stripped, a longer run is
            // larger, and equal lengths are compared character by character. For example, "page2"
            // vs "page10" compares "2" with "10" and returns a negative number; "007" and "7"
            // count as equal. Other characters are compared ignoring case.
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c0 = string.CompareOrdinal(na, nb);
                    if (c0 != 0) return c0;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            // When one string runs out, the one with less left over sorts first. For example, "a"
            // vs "ab" gives 0 - 1 = -1.
            return (a.Length - i) - (b.Length - j);
        }
    }
}
