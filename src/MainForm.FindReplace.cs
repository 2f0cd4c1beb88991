/*
 * Handles text search and replace for the open PDF, search across a whole folder of PDFs, and the
 * page view's context menu and clipboard actions. The find bar keeps its state in findFor,
 * findHits and findCur: FindStep fills the hit list in a background job, and the replace methods
 * depend on that list being current for the query. Folder search lists the files on the UI thread,
 * then opens each one inside a Bg.Go job and shows the hits in a modal list. Replacements go
 * through Edit, so they can be undone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor {
    // ================================================================================
    //  ОСНОВНОЕ ОКНО
    // ================================================================================
    internal partial class MainForm : Form {

        // PDF что состоит только из сканов: искать в нём буквы нечего, пока не распознать. Спросить и распознать.
        void ShowFind() {
            if (doc == null) return;
            bool scans = true;
            // Only the first three pages are checked (fewer if the document is shorter), so a
            // one-page file counts as a scan when page 0 has no text.
            for (int p = 0; p < Math.Min(3, doc.Count); p++) if (doc.PageHasText(p)) { scans = false; break; }
            // When RunOcr returns false, the find bar is not shown at all.
            if (scans && !RunOcr(true, Lng.T("Это скан — текста в нём нет, искать нечего.\nСначала распознаю текст, потом ищите (Ctrl+F)."))) return;
            findBar.Visible = true;
            string sel = view.HasSelection ? view.SelectedText.Trim() : "";
            // The selection is copied into the box only when it is a single line of fewer than 100
            // characters, so long selections do not fill the query.
            if (sel.Length > 0 && sel.Length < 100 && sel.IndexOf('\n') < 0) findBox.Text = sel;
            // Selecting the whole box means typing replaces the old query.
            findBox.Focus(); findBox.SelectAll();
        }

        void FindInFolder() {
            string folder = Cfg.Get("ПоискПапка", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            int maxMb = 200;
            { int v; if (int.TryParse(Cfg.Get("ПоискМаксМБ", "200"), out v) && v >= 1 && v <= 4096) maxMb = v; }
            string q;
            using (Form d = new Form()) {
                d.Text = Lng.T("Найти в папке"); d.Font = App.F(9.5f);
                d.BackColor = App.Panel; d.ForeColor = App.Text;
                d.FormBorderStyle = FormBorderStyle.FixedDialog; d.MinimizeBox = d.MaximizeBox = false;
                d.StartPosition = FormStartPosition.CenterParent; d.ShowInTaskbar = false;
                d.ClientSize = new Size(App.S(480), App.S(214));
                Label a = new Label { Text = Lng.T("Фраза"), Bounds = new Rectangle(App.S(16), App.S(12), App.S(200), App.S(20)), ForeColor = App.Text };
                TextBox t = new TextBox { Bounds = new Rectangle(App.S(16), App.S(36), App.S(448), App.S(24)), BackColor = App.Input, ForeColor = App.Text };
                Label fl = new Label { Text = folder, AutoEllipsis = true, Bounds = new Rectangle(App.S(16), App.S(72), App.S(330), App.S(22)), ForeColor = App.TextDim };
                Button pick = new Button { Text = Lng.T("Папка…"), Bounds = new Rectangle(App.S(354), App.S(68), App.S(110), App.S(28)) };
                // The handler changes the captured local folder, so the code after the dialog
                // closes sees the folder picked here.
                pick.Click += (s, e) => {
                    using (FolderBrowserDialog fd = new FolderBrowserDialog {
                        SelectedPath = Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                    }) if (fd.ShowDialog(d) == DialogResult.OK) { folder = fd.SelectedPath; fl.Text = folder; }
                };
                Label sizeLbl = new Label { Text = Lng.T("Не открывать файл больше, МБ"), Bounds = new Rectangle(App.S(16), App.S(108), App.S(280), App.S(22)), ForeColor = App.Text };
                NumericUpDown size = new NumericUpDown {
                    Minimum = 1, Maximum = 4096, Value = maxMb, Bounds = new Rectangle(App.S(300), App.S(106), App.S(80), App.S(24)), BackColor = App.Input, ForeColor = App.Text
                };
                Button ok = new Button { Text = Lng.T("Найти"), DialogResult = DialogResult.OK, Bounds = new Rectangle(App.S(250), App.S(164), App.S(100), App.S(32)) };
                Button cancel = new Button { Text = Lng.T("Отмена"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(App.S(360), App.S(164), App.S(104), App.S(32)) };
                d.Controls.AddRange(new Control[] { a, t, fl, pick, sizeLbl, size, ok, cancel });
                d.AcceptButton = ok; d.CancelButton = cancel;
                // Cancelling returns before any setting is saved.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                q = t.Text ?? "";
                maxMb = (int)size.Value;
            }
            // The size limit is saved even when the query later turns out to be empty.
            Cfg.Set("ПоискМаксМБ", maxMb.ToString());
            // The 1024L factors make the product a long: 200 MB becomes 209,715,200 bytes.
            long maxBytes = maxMb * 1024L * 1024L;
            // The query is normalised with PageText.Norm, the same way FindStep does, before it is
            // matched ordinally against each page's Low text.
            string needle = PageText.Norm(q).Trim();
            if (needle.Length == 0) { Status(Lng.T("Напишите, что найти")); return; }
            if (!Directory.Exists(folder)) { Status(Lng.T("Папка не найдена")); return; }
            // The folder is remembered only after it has been confirmed to exist.
            Cfg.Set("ПоискПапка", folder);

            // Поиск идёт по всей папке и подпапкам — может быть долгим: ищем фоном, с прогрессом.
            List<string> files = new List<string>();
            // The whole tree is listed before the job starts, so Step can report i of files.Count.
            CollectPdfFolder(folder, files);
            int skippedLarge = 0;
            
            var job = Bg.Go(this, Lng.T("Найти в папке"), Lng.T("Ищу…"), run => {
                var hits = new List<FolderHit>();
                for (int i = 0; i < files.Count; i++) {
                    // When Step returns false, the user has stopped the search. The hits found so
                    // far are returned and shown, and job.Cancelled tells the status line it
                    // stopped early.
                    if (!run.Step(i, files.Count, Path.GetFileName(files[i]))) return hits;
                    // No more than 400 hits are collected across all files.
                    if (hits.Count >= 400) return hits;
                    try {
                        var fi = new FileInfo(files[i]);
                        // Files over the limit are counted for the final status but never opened.
                        if (fi.Length > maxBytes) { skippedLarge++; continue; }
                        using (PdfDoc d = new PdfDoc(files[i])) {
                            // Password-protected documents are skipped without asking.
                            if (d.Password != null) continue;
                            // k caps each file at 12 hits. Only the first IndexOf per page is
                            // taken, so a page adds at most one hit.
                            for (int p = 0, k = 0; p < d.Count && k < 12; p++) {
                                PageText pt = d.GetText(p);
                                string low = pt.Low ?? "";
                                int idx = low.IndexOf(needle, StringComparison.Ordinal);
                                if (idx >= 0) {
                                    // The original text is used for the snippet only when its
                                    // length matches Low, so idx points to the same place in both.
                                    // Otherwise the snippet comes from Low.
                                    string raw = (pt.Text != null && pt.Text.Length == low.Length) ? pt.Text : low;
                                    int st = Math.Max(0, idx - RecentMax);
                                    // The snippet starts up to RecentMax characters before the
                                    // match and runs for at most the needle length plus 60, cut at
                                    // the end of the text. For example, st=90 on a 120-character
                                    // text with a 5-character needle gives len=min(30, 65)=30.
                                    int len = Math.Min(raw.Length - st, needle.Length + 60);
                                    if (len < 1) continue;
                                    // Line breaks and tabs become spaces so each snippet fits on
                                    // one list row.
                                    string snip = raw.Substring(st, len).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                                    hits.Add(new FolderHit { File = files[i], Page = p, Snip = snip });
                                    k++;
                                }
                            }
                        }
                    } catch { }
                }
                return hits;
            });
            if (job.Error != null) { Error("Поиск не выполнен", job.Error); return; }
            List<FolderHit> found = job.Value ?? new List<FolderHit>();
            string warn = skippedLarge > 0 ? Lng.T(" Пропущено больших файлов: ") + skippedLarge + "." : "";
            // With no hits, the status says whether the search was stopped or simply found
            // nothing, plus the count of skipped large files.
            if (found.Count == 0) { Status((job.Cancelled ? Lng.T("Поиск остановлен") : Lng.T("Не найдено")) + warn); return; }

            using (Form win = new Form()) {
                win.Text = Lng.T("Найдено — ") + "Construct PDF"; win.Font = App.F(9.5f);
                win.BackColor = App.Panel; win.ForeColor = App.Text;
                win.StartPosition = FormStartPosition.CenterParent; win.ShowInTaskbar = false;
                win.ClientSize = new Size(App.S(720), App.S(420));
                ListView lv = new ListView {
                    View = View.Details, FullRowSelect = true, HideSelection = false,
                    Dock = DockStyle.Fill, BackColor = App.Input, ForeColor = App.Text
                };
                lv.Columns.Add(Lng.T("Файл"), App.S(220));
                lv.Columns.Add(Lng.T("Стр."), App.S(50));
                lv.Columns.Add(Lng.T("Фрагмент"), App.S(400));
                foreach (FolderHit hit in found)
                    lv.Items.Add(new ListViewItem(new string[] { Path.GetFileName(hit.File), (hit.Page + 1).ToString(), hit.Snip }) { Tag = hit });
                win.Controls.Add(lv);
                lv.DoubleClick += (s, e) => {
                    if (lv.SelectedItems.Count == 0) return;
                    FolderHit h = (FolderHit)lv.SelectedItems[0].Tag;
                    // The results window is closed before the file is opened, so the document
                    // loads behind no modal dialog.
                    win.DialogResult = DialogResult.OK; win.Close();
                    OpenFile(h.File);
                    // The jump to the page happens only if the open document is now the hit's file
                    // (paths compared case-insensitively), in case OpenFile did not load it.
                    if (doc != null && string.Equals(doc.Path, h.File, StringComparison.OrdinalIgnoreCase)) view.GoTo(h.Page);
                };
                win.ShowDialog(this);
            }
            // This reports the total hit count after the window is closed, and notes an early
            // stop.
            Status((job.Cancelled ? Lng.T("Поиск остановлен. ") : "") + Lng.T("Найдено: ") + found.Count + "." + warn);
        }
        static void CollectPdfFolder(string dir, List<string> files) {
            try {
                // The EndsWith check keeps only names that end exactly in .pdf, because the
                // "*.pdf" pattern can also match longer extensions.
                foreach (string f in Directory.GetFiles(dir, "*.pdf"))
                    if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) files.Add(f);
            } catch { }
            string[] subs = null;
            // A folder that cannot be listed is skipped. Subfolders are still visited even if
            // listing the files failed.
            try { subs = Directory.GetDirectories(dir); } catch { }
            if (subs == null) return;
            foreach (string s in subs) CollectPdfFolder(s, files);
        }
        /// <summary>
        /// Clearing findFor makes the next FindStep search again from scratch.
        /// </summary>
        void HideFind() { findBar.Visible = false; findHits.Clear(); findCur = -1; findFor = null; findCount.Text = ""; view.SetHits(null, -1); view.Focus(); }
        void FindStep(int dir) {
            if (doc == null) return;
            string q = PageText.Norm(findBox.Text).Trim();
            if (q.Length == 0) return;
            // A new query runs a full search. The same query only moves the current hit by dir.
            if (q != findFor) {
                var r = Bg.Go(this, Lng.T("Поиск"), Lng.T("Ищу…"), run => {
                    var hits = new List<TextHit>();
                    for (int n = doc.Count, p = 0; p < n; p++) {
                        // Throwing ends the job, and the caller sees r.Cancelled. The old hits and
                        // findFor are kept.
                        if (!run.Step(p, n, string.Format(Lng.T("Страница {0} из {1}…"), p + 1, n))) throw new OperationCanceledException();
                        string low = doc.GetText(p).Low;
                        // Matches do not overlap, because the next search starts after the
                        // previous match: "aaa" in "aaaaaa" gives 0 and 3.
                        for (int idx = low.IndexOf(q, StringComparison.Ordinal); idx >= 0; idx = low.IndexOf(q, idx + q.Length, StringComparison.Ordinal))
                            hits.Add(new TextHit { Page = p, Start = idx, Len = q.Length });
                    }
                    return hits;
                });
                if (r.Cancelled) { Status(Lng.T("Поиск остановлен")); return; }
                if (r.Error != null) throw r.Error;
                findFor = q; findHits = r.Value; findCur = -1;
                // After a new search, the current hit is the first one on or after the visible
                // page. If there is none, it wraps to the first hit.
                for (int i = 0; i < findHits.Count; i++) if (findHits[i].Page >= view.CurrentPage) { findCur = i; break; }
                if (findCur < 0 && findHits.Count > 0) findCur = 0;
            } else if (findHits.Count > 0) {
                // The double modulo wraps both ways: with 5 hits, findCur=0 and dir=-1 gives
                // ((-1)%5+5)%5 = 4.
                findCur = ((findCur + dir) % findHits.Count + findHits.Count) % findHits.Count;
            }
            // The counter is 1-based: findCur 0 of 3 hits shows "1 of 3".
            findCount.Text = findHits.Count == 0 ? Lng.T("  не найдено") : "  " + (findCur + 1) + Lng.T(" из ") + findHits.Count;
            findCount.ForeColor = findHits.Count == 0 ? Color.Firebrick : App.TextDim;
            view.SetHits(findHits, findCur);
        }

        void ReplaceFind(bool all) {
            if (doc == null) return;
            string q = PageText.Norm(findBox.Text).Trim();
            if (q.Length == 0) { Status(Lng.T("Напишите, что найти")); return; }
            string repl = replaceBox.Text ?? "";
            // This refreshes findHits for the current query; FindStep may stop on cancel and leave
            // the old hits, so the replace stops when the hits are not for this query.
            if (q != findFor) { FindStep(1); if (q != findFor) return; }
            if (findHits.Count == 0) { Status(Lng.T("Не найдено")); return; }
            // Replacing one match needs a valid current hit. Replacing all does not.
            if (!all && (findCur < 0 || findCur >= findHits.Count)) { Status(Lng.T("Нет текущего вхождения")); return; }
            // If SignCheck returns false, nothing is changed.
            if (!SignCheck()) return;

            // n[0] counts lines rewritten and n[1] counts matches or lines skipped. Both arrays
            // are filled inside the Edit lambda.
            int[] n = new int[2];
            bool undoable = Edit(() => {
                if (all) ReplaceAllText(q, repl, n);
                else ReplaceOneText(q, repl, n);
                // Throwing NoChange when nothing was replaced stops Edit from recording a change.
                if (n[0] == 0) throw new NoChange();
                return view.CurrentPage;
            }, Lng.T("Текст заменён"), true);
            // The page text has changed, so the cached hits are dropped and FindStep searches
            // again when something was replaced.
            findFor = null;
            if (n[0] > 0) FindStep(1);
            string extra = n[1] > 0 ? Lng.T(". Пропущено: ") + n[1] + Lng.T(" — скан или строка не прошла проверку") : "";
            // Substring(2) removes the leading ". " from extra so it reads after a colon.
            if (n[0] == 0) { Status(Lng.T("Не заменено") + (n[1] > 0 ? ": " + extra.Substring(2) : "")); return; }
            Status(Lng.T("Заменено: ") + n[0] + extra + (undoable ? Lng.T(" · Ctrl+Z — отменить") : ""));
        }
        void ReplaceOneText(string q, string repl, int[] n) {
            TextHit h = findHits[findCur];
            // The hit's character rectangles are merged into one box, and LineAt uses that box to
            // find the page objects that draw the line.
            List<RectangleF> rs = doc.GetText(h.Page).Rects(h.Start, h.Start + h.Len);
            if (rs.Count == 0) { n[1]++; return; }
            RectangleF u = rs[0];
            for (int i = 1; i < rs.Count; i++) u = RectangleF.Union(u, rs[i]);
            List<PObj> line = doc.LineAt(h.Page, u);
            if (line == null) { n[1]++; return; }
            // occ counts the earlier hits on this page that fall on the same line (same first
            // object Index). That way the n-th match within the line text is replaced: the third
            // hit on a line gives occ=3.
            int occ = 1, start = line[0].Index;
            for (int j = 0; j < findCur; j++) {
                if (findHits[j].Page != h.Page) continue;
                List<RectangleF> rr = doc.GetText(h.Page).Rects(findHits[j].Start, findHits[j].Start + findHits[j].Len);
                if (rr.Count == 0) continue;
                RectangleF ur = rr[0];
                for (int i = 1; i < rr.Count; i++) ur = RectangleF.Union(ur, rr[i]);
                List<PObj> l2 = doc.LineAt(h.Page, ur);
                if (l2 != null && l2[0].Index == start) occ++;
            }
            string newLine = ReplaceNth(doc.LineText(h.Page, line), q, repl, occ);
            // A line counts as skipped when ReplaceNth finds nothing to change or TryReplaceLine
            // refuses the new text.
            if (newLine == null || !doc.TryReplaceLine(h.Page, line, newLine)) n[1]++;
            else n[0]++;
        }
        void ReplaceAllText(string q, string repl, int[] n) {
            // All pages are scanned. Matches are first grouped by line, then each line is
            // rewritten once.
            for (int p = doc.Count - 1; p >= 0; p--) {
                PageText sp = doc.GetText(p);
                string low = sp.Low;
                var touched = new Dictionary<int, List<PObj>>();
                var order = new List<int>();
                for (int idx = 0; idx <= low.Length - q.Length; ) {
                    int f = low.IndexOf(q, idx, StringComparison.Ordinal);
                    if (f < 0) break;
                    List<RectangleF> rr = sp.Rects(f, f + q.Length);
                    // idx moves past the whole match, so overlapping matches are not counted.
                    idx = f + q.Length;
                    if (rr.Count == 0) { n[1]++; continue; }
                    RectangleF u = rr[0];
                    for (int i = 1; i < rr.Count; i++) u = RectangleF.Union(u, rr[i]);
                    List<PObj> line = doc.LineAt(p, u);
                    if (line == null) { n[1]++; continue; }
                    int start = line[0].Index;
                    // Several matches on one line store that line once. ReplaceEvery then replaces
                    // them all together, so n[0] counts lines, not matches.
                    if (!touched.ContainsKey(start)) { touched[start] = line; order.Add(start); }
                }
                // Lines are rewritten from the highest first object Index down, so each line is
                // replaced before any line that comes earlier in the object list.
                order.Sort(); order.Reverse();
                foreach (int start in order) {
                    List<PObj> line = touched[start];
                    string newLine = ReplaceEvery(doc.LineText(p, line), q, repl);
                    if (newLine == null || !doc.TryReplaceLine(p, line, newLine)) n[1]++;
                    else n[0]++;
                }
            }
        }

        // Заменить n-е вхождение q в строке line на repl (если столько нет — первое).
        static string ReplaceNth(string line, string q, string repl, int n) {
            if (line == null || q.Length == 0) return null;
            // Matches are found in the normalised copy, and their offsets are then used to cut the
            // original line.
            string low = PageText.Norm(line);
            int idx = 0, count = 0;
            while (idx <= low.Length - q.Length) {
                int f = low.IndexOf(q, idx, StringComparison.Ordinal);
                if (f < 0) break;
                count++;
                // For line "a-b-a", q "a" and n=2: the second match is at 4, giving "a-b-" + repl.
                if (count == n) return line.Substring(0, f) + repl + line.Substring(f + q.Length);
                idx = f + Math.Max(1, q.Length);
            }
            if (count <= 0) return null;
            // With fewer than n matches (but at least one), the first match is replaced. With
            // none, null is returned.
            return ReplaceNth(line, q, repl, 1);
        }
        // Заменить ВСЕ вхождения q в строке на repl.
        static string ReplaceEvery(string line, string q, string repl) {
            if (line == null || q.Length == 0) return null;
            string low = PageText.Norm(line);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int idx = 0;
            bool found = false;
            while (idx <= low.Length - q.Length) {
                int f = low.IndexOf(q, idx, StringComparison.Ordinal);
                if (f < 0) break;
                // The text between matches is copied from the original line, and each match is
                // replaced with repl.
                sb.Append(line, idx, f - idx).Append(repl);
                idx = f + q.Length;
                found = true;
            }
            if (!found) return null;
            sb.Append(line, idx, line.Length - idx);
            string result = sb.ToString();
            // Null is returned when the result equals the line, for example when repl is the same
            // as the matched text, so the line counts as skipped instead of replaced.
            return result == line ? null : result;
        }

        // ================================================================
        //  ДЕЙСТВИЯ
        // ================================================================
        ContextMenuStrip ViewMenu(int page, PointF pt) {
            ContextMenuStrip m = new ContextMenuStrip { Renderer = new Win11.Renderer(), Font = App.F(9.5f), BackColor = App.Bar };
            if (view.HasSelection) {
                string sel = view.SelectedText;
                m.Items.Add(new ToolStripMenuItem(Lng.T("Копировать текст"), Win11.Glyph("\uE8C8", App.Text), (s, e) => CopyText()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+C" });
                ToolStripMenuItem mk = new ToolStripMenuItem(Lng.T("Выделить маркером"), Win11.Glyph("\uE7E6", App.Text)) { ForeColor = App.Text };
                // k copies i so each item's handler uses its own colour, not the loop's final
                // value.
                for (int i = 0; i < 3; i++) { int k = i;
                    mk.DropDownItems.Add(new ToolStripMenuItem(Marks.Names[i], Swatch(Marks.Colors[i]), (s, e) => MarkSelection(Marks.Colors[k])) { ForeColor = App.Text });
                }
                ((ToolStripDropDownMenu)mk.DropDown).Renderer = new Win11.Renderer();
                mk.DropDown.BackColor = App.Bar;
                m.Items.Add(mk);
                // поиск по выделенному: только короткий однострочный фрагмент
                string q = sel.Trim();
                // Only short single-line selections (under 60 characters) offer a "find" item.
                if (q.Length > 0 && q.Length < 60 && q.IndexOf('\n') < 0) {
                    m.Items.Add(new ToolStripMenuItem(Lng.T("Найти «") + q + "»", Win11.Glyph("\uE721", App.Text),
                        (s, e) => { findBar.Visible = true; findBox.Text = q; findFor = null; FindStep(1); }) { ForeColor = App.Text });
                }
                m.Items.Add(new ToolStripSeparator());
            }
            // The remove item appears only when a highlight lies under the clicked point.
            if (doc != null && doc.MarkAt(page, pt)) {
                m.Items.Add(new ToolStripMenuItem(Lng.T("Удалить выделение маркером"), Win11.Glyph("\uE75C", App.Text),
                    (s, e) => Edit(() => { if (!doc.RemoveMarkAt(page, pt)) throw new NoChange(); return page; }, Lng.T("Выделение маркером удалено"), true)) { ForeColor = App.Text });
                m.Items.Add(new ToolStripSeparator());
            }
            m.Items.Add(new ToolStripMenuItem(Lng.T("Выделить весь текст страницы"), null, (s, e) => view.SelectPageText(page)) { ForeColor = App.Text });
            m.Items.Add(new ToolStripMenuItem(Lng.T("Найти…"), Win11.Glyph("\uE721", App.Text), (s, e) => ShowFind()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+F" });
            // The label follows the current tool: Select offers the marker, and any other tool
            // offers to leave it.
            m.Items.Add(new ToolStripMenuItem(view.Mode == PageView.Tool.Select ? Lng.T("Маркер") : Lng.T("Выйти из маркера"),
                Win11.Glyph("\uE7E6", App.Text), (s, e) => ToggleMarker()) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+H" });
            m.Items.Add(new ToolStripSeparator());
            // The clicked page is selected in the thumbnails first, because CopyToClip copies the
            // thumbnail selection.
            m.Items.Add(new ToolStripMenuItem(Lng.T("Копировать эту страницу как PDF"), Win11.Glyph("\uE8C8", App.Text), (s, e) => { thumbs.SelectRange(page, 1); CopyToClip(); }) { ForeColor = App.Text });
            return m;
        }
        void MarkSelection(Color c) {
            // The rectangles are read before the selection is cleared, since clearing removes
            // them.
            Dictionary<int, List<RectangleF>> rects = view.SelectionRects();
            view.ClearSelection();
            if (doc == null || rects.Count == 0) return;
            // All pages are highlighted in one Edit, so a single undo removes them together.
            Edit(() => {
                foreach (var kv in rects) doc.AddHighlight(kv.Key, kv.Value, c);
                return view.CurrentPage;
            }, Lng.T("Выделено маркером"), true);
        }
        void CopyText() {
            string t = view.SelectedText;
            if (t.Length == 0) return;
            try {
                Clipboard.SetText(t);
                // Plural picks the word form that matches the character count.
                Status(Lng.T("Текст скопирован: ") + t.Length + " " + ThumbList.Plural(t.Length, Lng.T("знак"), Lng.T("знака"), Lng.T("знаков")));
            } catch (Exception ex) { Error("Не удалось скопировать текст", ex); }
        }

        // Страницы кладутся в буфер ещё и ФАЙЛОМ: тогда их можно вставить туда, где ждут файл (Проводник, почта).
        // Если упаковать не удалось — файла в буфере нет.
        void ClipPagesAsFile(int[] pages) {
            try {
                string f = doc.ClipFile(pages);
                var dtxt = new DataObject();
                var fl = new System.Collections.Specialized.StringCollection();
                fl.Add(f);
                dtxt.SetFileDropList(fl);
                // A Preferred DropEffect of 1 marks the files as copied rather than moved when
                // pasted in the shell.
                dtxt.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(dtxt, true);
                // The file path is remembered so PasteSmart can recognise its own pages on the
                // clipboard.
                lastClipFile = f;
            } catch { lastClipFile = null; }
        }

        // Вставка: если в буфере файлы (и это не наши же только что скопированные страницы) — вставляем
        // поддерживаемые из них после текущей страницы; иначе — обычная вставка страниц через PasteClip.
        void PasteSmart() {
            if (doc == null) return;
            string[] files = null;
            try {
                // If reading the clipboard fails, files stays null and the normal page paste runs.
                if (Clipboard.ContainsFileDropList()) {
                    var sc = Clipboard.GetFileDropList();
                    files = new string[sc.Count];
                    sc.CopyTo(files, 0);
                }
            } catch { }
            // Dropped files are used unless they contain the file this window just put there while
            // pageClip is still held. In that case PasteClip inserts the copied pages instead.
            if (files != null && files.Length > 0 && (lastClipFile == null || Array.IndexOf(files, lastClipFile) < 0 || pageClip == null)) {
                var keep = new List<string>();
                // Only files that exist and that Conv supports are inserted.
                foreach (string f in files) if (File.Exists(f) && Conv.Supported(f)) keep.Add(f);
                // If none of them qualify, control falls through to PasteClip.
                if (keep.Count > 0) { InsertFiles(keep.ToArray(), InsertAfterCurrent()); return; }
            }
            PasteClip();
        }
        void ShowShrink() {
            if (doc == null) return;
            byte[] data;
            // An edited document is serialised from memory. An unchanged one is read from disk.
            try { Cursor = Cursors.WaitCursor; data = doc.Modified ? doc.ToBytes() : File.ReadAllBytes(doc.Path); }
            catch (Exception e) { Cursor = Cursors.Default; Error("Не удалось прочитать документ", e); return; }
            Cursor = Cursors.Default;
            using (ShrinkDialog d = new ShrinkDialog(data, doc.Path)) {
                // Nothing happens unless the dialog confirms and reports a saved path.
                if (d.ShowDialog(this) != DialogResult.OK || d.SavedPath == null) return;
                Status(Lng.T("Сохранено: ") + Path.GetFileName(d.SavedPath) + " — " + Shrink.Size(new FileInfo(d.SavedPath).Length));
                // The compressed file replaces the current document only if the user asked for it.
                if (d.OpenAfter) OpenFile(d.SavedPath);
            }
        }

        // Esc: сначала снять текущий режим, потом выйти из выделения.
        bool EscapeTools() {
            // Each Esc undoes one layer and returns true: the region first, then the edit tool,
            // then the edit selection, then edit mode itself.
            if (view.RegPage >= 0) { view.ClearRegion(); return true; }
            if (view.EditMode) {
                if (view.Mode != PageView.Tool.Edit) { view.Mode = PageView.Tool.Edit; return true; }
                if (view.Selected != null) { view.Select(-1, -1); return true; }
                view.Mode = PageView.Tool.Select; return true;
            }
            // Leaving the eraser returns to the highlight tool, not straight to Select.
            if (view.Mode == PageView.Tool.Erase) { view.Mode = PageView.Tool.Highlight; return true; }
            if (view.SelMarkPage >= 0) { view.SelectMark(-1, PointF.Empty); return true; }
            if (view.HasSelection) { view.ClearSelection(); return true; }
            if (view.Mode != PageView.Tool.Select) { view.Mode = PageView.Tool.Select; return true; }
            if (findBar.Visible) { HideFind(); return true; }
            // false tells the caller that Esc changed nothing here.
            return false;
        }
    }
}
