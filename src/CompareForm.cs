/*
 * Shows two PDF documents side by side and lists where they differ, with the left pane as the old
 * version and the right as the new one. After the form is shown, Run starts CompareDocs through
 * Bg.Go. CompareDocs diffs the two texts word by word when both have more than 20 tokens, and
 * otherwise compares rendered page images block by block. Its result goes back as a Cmp, which Run
 * turns into per-page red and green marks on the panes and into the list of Item entries.
 * Selecting an entry moves both panes to its boxes. The syncing flag stops scroll events from
 * echoing between the panes, and the form disposes both documents when it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Отдельное окно сравнения двух PDF.

    internal class CompareForm : Form
    {
        /// <summary>
        /// One listed difference. PageA or PageB stays -1 when that side has no place to show, and
        /// the boxes are in the same page units as the pane marks. ToString returns Text so the
        /// ListBox displays it.
        /// </summary>
        public class Item
        {
            public int PageA = -1, PageB = -1;
            public RectangleF BoxA, BoxB;
            public string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Owned by the form once passed in, and disposed in OnFormClosed.
        /// </summary>
        private PdfDoc a, b;
        private readonly ComparePane left  = new ComparePane { Dock = DockStyle.Fill, Mark = Color.FromArgb(230, 40, 40) };
        private readonly ComparePane right = new ComparePane { Dock = DockStyle.Fill, Mark = Color.FromArgb(20, 170, 60) };
        private readonly CheckBox sync = new CheckBox { Text = Lng.T("Синхронная прокрутка"), Checked = true, AutoSize = true };
        private readonly Label info = new Label { AutoSize = true };
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly List<Item> items = new List<Item>();
        /// <summary>
        /// True while one pane is being moved in code (Sync, ShowItem), so the Scrolled event that
        /// move raises is not copied back to the other pane.
        /// </summary>
        private bool syncing;

        public CompareForm(PdfDoc da, string nameA, PdfDoc db, string nameB)
        {
            a = da; b = db;
            Text = Lng.T("Сравнение: «") + nameA + Lng.T("» и «") + nameB + "» — Construct PDF";
            Font = App.F(9.5f); BackColor = App.Bar; ForeColor = App.Text;
            Rectangle sc = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Bounds is set to the working area of the monitor under the cursor before maximizing,
            // so the window maximizes on that monitor.
            StartPosition = FormStartPosition.Manual; Bounds = sc; WindowState = FormWindowState.Maximized;
            ShowInTaskbar = true; KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            left.Doc = a; right.Doc = b;
            left.Title = Lng.T("Было: ") + nameA;
            right.Title = Lng.T("Стало: ") + nameB;

            FlowLayoutPanel tb = new FlowLayoutPanel {
                Dock = DockStyle.Top, Height = App.S(40), Padding = new Padding(App.S(8), App.S(6), App.S(8), 0), BackColor = App.Bar
            };
            Button prev = new Button { Text = Lng.T("◀ Предыдущее"), AutoSize = true, FlatStyle = FlatStyle.System };
            Button next = new Button { Text = Lng.T("Следующее ▶"), AutoSize = true, FlatStyle = FlatStyle.System };
            Button copy = new Button { Text = Lng.T("Скопировать список"), AutoSize = true, FlatStyle = FlatStyle.System, Margin = new Padding(App.S(12), 0, 0, 0) };
            Button save = new Button { Text = Lng.T("Сохранить текстом…"), AutoSize = true, FlatStyle = FlatStyle.System };
            sync.ForeColor = App.Text; sync.Margin = new Padding(App.S(16), App.S(6), 0, 0);
            info.ForeColor = App.TextDim; info.Margin = new Padding(App.S(16), App.S(7), 0, 0);
            Label legend = new Label { AutoSize = true, Text = Lng.T("красным — было (удалено/изменено), зелёным — стало (добавлено/изменено)"), ForeColor = App.TextDim, Margin = new Padding(App.S(16), App.S(7), 0, 0) };
            tb.Controls.AddRange(new Control[] { prev, next, copy, save, sync, info, legend });

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = App.S(6) };
            split.Panel1.Controls.Add(left); split.Panel2.Controls.Add(right);
            SplitContainer outer = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterWidth = App.S(4) };
            list.BackColor = App.Input; list.ForeColor = App.Text;
            outer.Panel1.Controls.Add(list); outer.Panel2.Controls.Add(split);
            Controls.Add(outer); Controls.Add(tb);
            // Splitter distances are set in Load, when panel sizes are real; the two panes split
            // the remaining width equally with a floor of 100, e.g. Panel2 width 1206 minus
            // splitter 6 gives 600 each.
            Load += delegate {
                outer.SplitterDistance = App.S(260);
                split.SplitterDistance = Math.Max(100, (outer.Panel2.Width - split.SplitterWidth) / 2);
            };

            left.Scrolled += delegate { Sync(left, right); };
            right.Scrolled += delegate { Sync(right, left); };
            prev.Click += delegate { Step(-1); };
            next.Click += delegate { Step(+1); };
            copy.Click += delegate { CopyList(); };
            save.Click += delegate { SaveList(); };
            list.SelectedIndexChanged += delegate { ShowItem(list.SelectedIndex); };
            // BeginInvoke queues Run, so the comparison starts only after the Shown handler has
            // returned and the form is on screen.
            Shown += delegate { BeginInvoke((Action)delegate { Run(); }); };
            // KeyPreview lets the form see keys before the focused control: F3 or Enter steps
            // through differences (Shift reverses), PageDown/PageUp scroll the left pane by its
            // height less a small overlap.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { Close(); }
                else if (e.KeyCode == Keys.F3 || e.KeyCode == Keys.Return) { Step(e.Shift ? -1 : +1); e.Handled = true; }
                else if (e.KeyCode == Keys.Next) { left.ScrollBy(left.Height - App.S(60)); e.Handled = true; }
                else if (e.KeyCode == Keys.Prior) { left.ScrollBy(-(left.Height - App.S(60))); e.Handled = true; }
            };
        }

        /// <summary>
        /// Copies the page position one way only; the flag keeps the target's own Scrolled event
        /// from calling back into Sync(to, from).
        /// </summary>
        private void Sync(ComparePane from, ComparePane to)
        {
            if (!sync.Checked || syncing) { return; }
            syncing = true;
            try { to.PagePos = from.PagePos; } finally { syncing = false; }
        }

        /// <summary>
        /// One line per difference in list order; shared by copying and saving.
        /// </summary>
        private string Protocol()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Item it in items) { sb.AppendLine(it.Text); }
            return sb.ToString();
        }

        private void CopyList()
        {
            if (items.Count == 0) { info.Text = Lng.T("Отличий нет"); return; }
            try { Clipboard.SetText(Protocol()); info.Text = Lng.T("Список отличий скопирован: ") + items.Count; }
            catch (Exception ex) { info.Text = Lng.T("Не удалось скопировать список: ") + ex.Message; }
        }

        private void SaveList()
        {
            if (items.Count == 0) { info.Text = Lng.T("Отличий нет"); return; }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = Lng.T("Текст (*.txt)|*.txt");
            dlg.Title = Lng.T("Сохранить список отличий");
            dlg.FileName = Lng.T("Сравнение — отличия.txt");
            // The using block disposes the dialog on every exit, including cancel.
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                // Encoding.UTF8 writes a byte order mark, and the non-ASCII text keeps its
                // characters.
                try { File.WriteAllText(dlg.FileName, Protocol(), Encoding.UTF8); info.Text = Lng.T("Список сохранён: ") + Path.GetFileName(dlg.FileName); }
                catch (Exception ex) { info.Text = Lng.T("Не удалось сохранить список: ") + ex.Message; }
            }
        }

        /// <summary>
        /// Wraps around at both ends: with 5 items, index 4 plus 1 gives 0; with no selection (-1),
        /// -1 gives 4 and +1 gives 0.
        /// </summary>
        private void Step(int d)
        {
            if (items.Count == 0) { return; }
            int i = list.SelectedIndex + d;
            if (i < 0) { i = items.Count - 1; } if (i >= items.Count) { i = 0; }
            list.SelectedIndex = i;
        }

        /// <summary>
        /// Setting SelectedIndex leads here. A side without a page gets CurPage -1.
        /// </summary>
        private void ShowItem(int i)
        {
            if (i < 0 || i >= items.Count) { return; }
            Item it = items[i];
            syncing = true;
            try
            {
                if (it.PageA >= 0) { left.Show(it.PageA, it.BoxA); } else { left.CurPage = -1; }
                if (it.PageB >= 0) { right.Show(it.PageB, it.BoxB); } else { right.CurPage = -1; }
            }
            finally { syncing = false; }
            left.Invalidate(); right.Invalidate();
            info.Text = Lng.T("Отличие ") + (i + 1) + Lng.T(" из ") + items.Count;
        }

        /// <summary>
        /// An empty start value is replaced rather than unioned, because a union with an empty
        /// rectangle at the origin would stretch the box to (0,0). An empty list yields
        /// RectangleF.Empty.
        /// </summary>
        private static RectangleF Union(List<RectangleF> l)
        {
            RectangleF u = RectangleF.Empty;
            foreach (RectangleF r in l) { u = u.IsEmpty ? r : RectangleF.Union(u, r); }
            return u;
        }

        /// <summary>
        /// Everything CompareDocs produces, gathered here so that Run applies it to the panes and
        /// the list in one place after the work ends.
        /// </summary>
        private class Cmp
        {
            public Dictionary<int, List<RectangleF>> Left = new Dictionary<int, List<RectangleF>>();
            public Dictionary<int, List<RectangleF>> Right = new Dictionary<int, List<RectangleF>>();
            public List<Item> Items = new List<Item>();
            public string Info;
        }

        private void Run()
        {
            left.LayOutPages(); right.LayOutPages();
            Bg.Box<Cmp> box = Bg.Go(this, Lng.T("Сравнение"), Lng.T("Сравниваю…"), delegate(Bg.Run run)
            {
                return CompareDocs(run);
            });
            // On cancel or error nothing is added, so the list and the marks stay empty.
            if (box.Cancelled) { info.Text = Lng.T("Сравнение остановлено"); return; }
            if (box.Error != null) { info.Text = Lng.T("Не удалось сравнить: ") + box.Error.Message; return; }
            Cmp c = box.Value;
            // Marks are keyed by page index; each assignment replaces whatever list that page had.
            foreach (KeyValuePair<int, List<RectangleF>> kv in c.Left) { left.Marks[kv.Key] = kv.Value; }
            foreach (KeyValuePair<int, List<RectangleF>> kv in c.Right) { right.Marks[kv.Key] = kv.Value; }
            items.AddRange(c.Items);
            foreach (Item it in items) { list.Items.Add(it); }
            info.Text = c.Info;
            left.Invalidate(); right.Invalidate();
            // Selecting index 0 raises SelectedIndexChanged, so the panes jump straight to the
            // first difference.
            if (items.Count > 0) { list.SelectedIndex = 0; }
        }

        private Cmp CompareDocs(Bg.Run run)
        {
            Cmp c = new Cmp();
            // Page-text caches handed to Diff.Tokens and read by PageOf, which fetches a page's
            // text only when it is missing.
            Dictionary<int, PageText> ca = new Dictionary<int, PageText>(), cb = new Dictionary<int, PageText>();
            // Progress callback: p is zero-based and shown as p + 1; its return value is whatever
            // run.Step returns.
            List<Diff.Tok> A = Diff.Tokens(a, ca, delegate(int p, int n) { return run.Step(p, n, string.Format(Lng.T("Страница {0} из {1}…"), p + 1, n)); });
            List<Diff.Tok> B = Diff.Tokens(b, cb, delegate(int p, int n) { return run.Step(p, n, string.Format(Lng.T("Страница {0} из {1}…"), p + 1, n)); });
            PageText PageOf(Dictionary<int, PageText> map, PdfDoc doc, int page)
            {
                PageText t;
                if (!map.TryGetValue(page, out t)) { map[page] = t = doc.GetText(page); }
                return t;
            }
            // A side with 20 tokens or fewer counts as having no text, and then both documents are
            // compared as images.
            bool hasTextA = A.Count > 20, hasTextB = B.Count > 20;
            if (hasTextA && hasTextB)
            {
                // Each op g holds token ranges [g[0], g[1]) in A and [g[2], g[3]) in B. A null
                // result means the diff gave up within the 20000 limit or on cancel, and no items
                // are produced.
                List<int[]> ops = Diff.Run(A, B, 20000, delegate { return !run.Cancelled; });
                if (ops == null) { c.Info = Lng.T("Документы слишком разные для сравнения по словам."); return c; }
                foreach (int[] g in ops)
                {
                    Item it = new Item();
                    StringBuilder sa = new StringBuilder(), sb2 = new StringBuilder();
                    Dictionary<int, List<RectangleF>> la = new Dictionary<int, List<RectangleF>>(), lb = new Dictionary<int, List<RectangleF>>();
                    for (int k = g[0]; k < g[1]; k++)
                    {
                        Diff.Tok t = A[k]; PageText pt = PageOf(ca, a, t.Page);
                        AddMark(c.Left, pt, t, la);
                        // Appends while the snippet is under 80 characters, so the last word can
                        // push it past 80.
                        if (sa.Length < 80) { sa.Append(pt.Text.Substring(t.Start, t.Len)).Append(' '); }
                    }
                    for (int k = g[2]; k < g[3]; k++)
                    {
                        Diff.Tok t = B[k]; PageText pt = PageOf(cb, b, t.Page);
                        AddMark(c.Right, pt, t, lb);
                        if (sb2.Length < 80) { sb2.Append(pt.Text.Substring(t.Start, t.Len)).Append(' '); }
                    }
                    // Only the first page in the dictionary's enumeration is used, with the union
                    // of its boxes as the target; later pages of the same change are still marked
                    // but not jumped to.
                    foreach (KeyValuePair<int, List<RectangleF>> kv in la) { it.PageA = kv.Key; it.BoxA = Union(kv.Value); break; }
                    foreach (KeyValuePair<int, List<RectangleF>> kv in lb) { it.PageB = kv.Key; it.BoxB = Union(kv.Value); break; }
                    // A range that is empty on this side (pure insertion) still gets a place: the
                    // token at g[0], clamped to the last token, marks where text would sit. At
                    // g[0] == A.Count the side stays at -1.
                    if (it.PageA < 0 && g[0] < A.Count) { Diff.Tok t = A[Math.Min(g[0], A.Count - 1)]; List<RectangleF> r = PageOf(ca, a, t.Page).Rects(t.Start, t.Start + t.Len); it.PageA = t.Page; it.BoxA = r.Count > 0 ? r[0] : RectangleF.Empty; }
                    if (it.PageB < 0 && g[2] < B.Count) { Diff.Tok t = B[Math.Min(g[2], B.Count - 1)]; List<RectangleF> r = PageOf(cb, b, t.Page).Rects(t.Start, t.Start + t.Len); it.PageB = t.Page; it.BoxB = r.Count > 0 ? r[0] : RectangleF.Empty; }
                    string ta = sa.ToString().Trim(), tb = sb2.ToString().Trim();
                    // Page label comes from side A when it has a page, else from B; the three
                    // wordings are replacement, deletion and addition.
                    it.Text = Lng.T("стр. ") + ((it.PageA >= 0 ? it.PageA : it.PageB) + 1) + ": " +
                        (ta.Length > 0 && tb.Length > 0 ? "«" + ta + "» → «" + tb + "»" : ta.Length > 0 ? Lng.T("удалено «") + ta + "»" : Lng.T("добавлено «") + tb + "»");
                    c.Items.Add(it);
                }
            }
            else
            {
                // Image fallback covers only pages both documents have; a false from run.Step
                // throws to abort the loop.
                int n = Math.Min(a.Count, b.Count);
                for (int p = 0; p < n; p++)
                {
                    if (!run.Step(p, n, string.Format(Lng.T("Страница {0} из {1}…"), p + 1, n))) { throw new OperationCanceledException(); }
                    PixelDiff(c, p);
                }
                // Differing page counts add one item pointing just past the shorter document: with
                // 5 and 3 pages, n = 3, so PageA = 3 and PageB = min(3, 2) = 2.
                if (a.Count != b.Count) { c.Items.Add(new Item { PageA = Math.Min(n, a.Count - 1), PageB = Math.Min(n, b.Count - 1), Text = Lng.T("разное число страниц: ") + a.Count + Lng.T(" и ") + b.Count }); }
            }
            c.Info = c.Items.Count == 0 ? Lng.T("Отличий нет") + (hasTextA && hasTextB ? Lng.T(" (по тексту)") : Lng.T(" (по картинке)")) : Lng.T("Отличий: ") + c.Items.Count + (hasTextA && hasTextB ? "" : Lng.T(" (по картинке — в документах нет текста; распознайте, чтобы сравнить по словам)"));
            return c;
        }

        /// <summary>
        /// Each token's rectangles go both to the document-wide marks for its page and to this
        /// difference's own per-page boxes.
        /// </summary>
        private static void AddMark(Dictionary<int, List<RectangleF>> marks, PageText page, Diff.Tok t, Dictionary<int, List<RectangleF>> boxes)
        {
            List<RectangleF> r = page.Rects(t.Start, t.Start + t.Len);
            List<RectangleF> l;
            if (!marks.TryGetValue(t.Page, out l)) { marks[t.Page] = l = new List<RectangleF>(); }
            l.AddRange(r);
            if (!boxes.TryGetValue(t.Page, out l)) { boxes[t.Page] = l = new List<RectangleF>(); }
            l.AddRange(r);
        }

        /// <summary>
        /// Renders page p of both documents with size argument 800, converts both to gray over
        /// their common height and compares 12×12 blocks. A pixel differs when its gray values are
        /// more than 70 apart, and a block is dirty when more than 12 of its 144 pixels differ.
        /// Blocks are scaled back by a's page width over 800, and one rectangle serves both sides.
        /// </summary>
        private void PixelDiff(Cmp c, int p)
        {
            Bitmap x = null, y = null;
            try
            {
                x = a.Render(p, 800, a.Gen);
                y = b.Render(p, 800, b.Gen);
                if (x == null || y == null) { return; }
                int h = Math.Min(x.Height, y.Height);
                byte[] g1 = Gray(x, h), g2 = Gray(y, h);
                float sc = a.Pages[p].Width / 800f;
                List<RectangleF> dirty = new List<RectangleF>();
                // Partial blocks at the bottom and right are skipped: with h = 1030 the last block
                // row starts at 1008, and rows 1020–1029 are never compared.
                for (int yy = 0; yy + 12 <= h; yy += 12)
                    for (int xx = 0; xx + 12 <= 800; xx += 12)
                    {
                        int cnt = 0;
                        for (int dy = yy; dy < yy + 12; dy++)
                            for (int dx = xx; dx < xx + 12; dx++)
                                if (Math.Abs(g1[dy * 800 + dx] - g2[dy * 800 + dx]) > 70) { cnt++; }
                        if (cnt > 12) { dirty.Add(new RectangleF(xx * sc, yy * sc, 12 * sc, 12 * sc)); }
                    }
                if (dirty.Count == 0) { return; }
                // Соседние затронутые блоки склеиваем.
                List<RectangleF> zones = new List<RectangleF>();
                // One pass: each block joins the first zone that, grown by one block on every
                // side, touches it. Zones that later grow into each other are not joined.
                foreach (RectangleF r in dirty)
                {
                    bool merged = false;
                    for (int i = 0; i < zones.Count; i++)
                    {
                        if (RectangleF.Inflate(zones[i], 12 * sc, 12 * sc).IntersectsWith(r))
                        {
                            zones[i] = RectangleF.Union(zones[i], r); merged = true; break;
                        }
                    }
                    if (!merged) { zones.Add(r); }
                }
                List<RectangleF> la, lb;
                if (!c.Left.TryGetValue(p, out la)) { c.Left[p] = la = new List<RectangleF>(); }
                if (!c.Right.TryGetValue(p, out lb)) { c.Right[p] = lb = new List<RectangleF>(); }
                foreach (RectangleF r in zones)
                {
                    la.Add(r); lb.Add(r);
                    c.Items.Add(new Item { PageA = p, PageB = p, BoxA = r, BoxB = r, Text = Lng.T("стр. ") + (p + 1) + Lng.T(": отличие на картинке") });
                }
            }
            finally { if (x != null) { x.Dispose(); } if (y != null) { y.Dispose(); } }
        }

        /// <summary>
        /// Reads the first h rows through their Stride, which can exceed 4 × width. Format32bppArgb
        /// lies in memory as B, G, R, A, so gray is (B + 2G + R) / 4; white gives 1020 / 4 = 255.
        /// </summary>
        private static byte[] Gray(Bitmap b, int h)
        {
            int w = b.Width;
            byte[] g = new byte[w * h];
            System.Drawing.Imaging.BitmapData d = b.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[d.Stride];
                for (int y = 0; y < h; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), row, 0, d.Stride);
                    for (int x = 0; x < w; x++) { g[y * w + x] = (byte)((row[x * 4] + row[x * 4 + 1] * 2 + row[x * 4 + 2]) / 4); }
                }
            }
            finally { b.UnlockBits(d); }
            return g;
        }

        /// <summary>
        /// Both documents are disposed here; an exception is swallowed so the form still closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try { a.Dispose(); b.Dispose(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
