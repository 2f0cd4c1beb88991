/*
 * Edits the bookmark tree in bmModel, a list of BmNode whose Kids hold nested levels, and adds two
 * editing aids: stepping through suspicious words, and handling characters that a line's font
 * lacks. Deletions, moves and level changes find the selected node's owning list and index with
 * BmLocate, change that list in place and call BmSave. Moves and level changes then reselect
 * through BmSelect, which looks for the tree node whose Tag is the model node. BmFromHeads
 * proposes bookmarks from large text lines. CommitLineText asks PlanMissing how to draw absent
 * characters before it writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PdfEditor {
// Закладки проще всего завести по крупным строкам каждой страницы. Крупная строка, как
// правило, и есть заголовок страницы — нужно только отсеять сноски и подписи мелким шрифтом.
partial class MainForm {

    /// <summary>
    /// Runs two passes over every page: the first finds the body text size, and the second groups
    /// text into lines and keeps those that are clearly larger or bold, up to 80 candidates. Pages
    /// whose objects can't be read are skipped in both passes. Nothing is written until the user
    /// confirms the dialog and SignCheck passes.
    /// </summary>
    void BmFromHeads() {
        if (doc == null) { Status(Lng.T("Откройте документ")); return; }
        // основной размер текста по всему документу определяет, что считать крупным
        List<float> sizes = new List<float>();
        Cursor = Cursors.WaitCursor;
        try {
            for (int p = 0; p < doc.Count; p++) {
                List<PObj> objs;
                try { objs = doc.Objects(p); } catch { continue; }
                foreach (PObj o in objs)
                    if (o.Type == 1 && !o.Hidden && !o.Detected && o.Parts == null) sizes.Add(o.Size);
            }
        } finally { Cursor = Cursors.Default; }
        // The body size is the upper median of all plain text sizes, so a few large headings can't
        // pull it up. For sizes 10, 10, 10, 12 and 18 the index is 5 / 2 = 2, which gives 10. With
        // no text at all it falls back to 12.
        sizes.Sort();
        float body = sizes.Count > 0 ? sizes[sizes.Count / 2] : 12f;

        List<HeadItem> heads = new List<HeadItem>();
        Cursor = Cursors.WaitCursor;
        try {
            for (int pg = 0; pg < doc.Count && heads.Count < 80; pg++) {
                List<PObj> objs;
                try { objs = doc.Objects(pg); } catch { continue; }
                List<List<PObj>> lines = PdfDoc.LineGroups(objs);
                // inLine records the object indexes already in a line group, so the loose-text
                // loop below adds each remaining text object once, as a one-object group.
                HashSet<int> inLine = new HashSet<int>();
                List<List<PObj>> all = new List<List<PObj>>();
                foreach (List<PObj> g in lines) {
                    all.Add(g);
                    foreach (PObj o in g) inLine.Add(o.Index);
                }
                // текст, не сложившийся в строку (заголовки часто идут отдельно)
                foreach (PObj o in objs)
                    if (o.Type == 1 && !o.Hidden && !o.Detected && o.Parts == null && !inLine.Contains(o.Index))
                        all.Add(new List<PObj>() { o });

                foreach (List<PObj> g in all) {
                    float big = 0; bool bolder = false;
                    foreach (PObj o in g) { if (o.Size > big) big = o.Size; if (o.Bold) bolder = true; }
                    // крупнее основного текста заметно, и не мелочь — номера страниц отсекаем по длине
                    bool craft = big >= body * 1.15f && big >= body + 1f && big >= 11f;
                    bool printy = bolder && big >= body && big >= 13f && big >= body * 1.02f;
                    if (!craft && !printy) continue;
                    string title = OneLine(PdfDoc.JoinLine(g));
                    // Titles shorter than 3 or longer than 90 characters are dropped, and the ones
                    // kept are cut to 80 below.
                    if (title.Length < 3 || title.Length > 90) continue;
                    // сносок и отдельных букв не берём
                    bool digitsOnly = true;
                    // A title made only of digits, spaces, dots and hyphens, such as "12" or "- 3
                    // -", is skipped as a page number.
                    foreach (char ch in title) if (!char.IsDigit(ch) && ch != ' ' && ch != '.' && ch != '-') { digitsOnly = false; break; }
                    if (digitsOnly) continue;
                    if (title.Length > 80) title = title.Substring(0, 80);
                    heads.Add(new HeadItem() { Page = pg, Title = title });
                    // This break and the outer loop condition together stop the scan as soon as 80
                    // items exist.
                    if (heads.Count >= 80) break;
                }
            }
        } finally { Cursor = Cursors.Default; }

        if (heads.Count == 0) {
            Status(Lng.T("Крупных строк не нашлось. Заголовком считается строка заметно крупнее основного текста"));
            return;
        }

        using (Form dlg = new Form()) {
            dlg.Text = Lng.T("Закладки по крупным строкам — ") + "Construct PDF";
            dlg.Font = App.F(9.5f); dlg.BackColor = App.Bar; dlg.ForeColor = App.Text;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.MaximizeBox = dlg.MinimizeBox = false;
            dlg.ShowInTaskbar = false; dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.AutoScaleMode = AutoScaleMode.None;
            int W = App.S(520);
            dlg.Controls.Add(new Label() {
                Text = Lng.T("Лишнее снимите. Запись — только отмеченное. Уже стоящие закладки не заменяются."), ForeColor = App.TextDim,
                Bounds = new Rectangle(App.S(16), App.S(12), W - App.S(32), App.S(36))
            });
            CheckedListBox list = new CheckedListBox() {
                CheckOnClick = true, Bounds = new Rectangle(App.S(16), App.S(52), W - App.S(32), App.S(320)),
                BackColor = App.Input, ForeColor = App.Text
            };
            // Every candidate starts checked. The list holds the HeadItem objects themselves, so
            // the checked ones are read back by a cast below.
            foreach (HeadItem h in heads) list.Items.Add(h, true);
            Button ok = new Button() { Text = Lng.T("Записать"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.OK, Bounds = new Rectangle(W - App.S(250), App.S(384), App.S(110), App.S(32)) };
            Button cancel = new Button() { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(W - App.S(132), App.S(384), App.S(110), App.S(32)) };
            dlg.Controls.Add(list); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;
            dlg.ClientSize = new Size(W, App.S(430));
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // SignCheck is consulted only after the dialog, and a false result leaves the
            // bookmarks untouched.
            if (!SignCheck()) return;

            // строим на текущем дереве, не затирая то, что уже есть
            try { if (bmDoc != doc) bmModel = doc.Bookmarks(); } catch { bmModel = new List<BmNode>(); }
            // Above, bmModel is reloaded from the document only when bmDoc differs from doc, so a
            // tree already loaded is extended rather than replaced; a read failure starts from an
            // empty list.
            int added = 0;
            for (int i = 0; i < list.Items.Count; i++) {
                if (!list.GetItemChecked(i)) continue;
                HeadItem h = (HeadItem)list.Items[i];
                // Candidates for which HasBm reports a match on page and title are skipped.
                if (HasBm(bmModel, h.Page, h.Title)) continue;
                // вставка с сохранением порядка по страницам
                int at = 0;
                // Only the top level is scanned. The loop passes nodes with a non-negative page
                // not beyond h.Page and stops at the first later page or negative page. For
                // top-level pages 0, 2 and 5 and a heading on page 2, at ends at 2: the heading
                // goes after the existing page-2 entry and before page 5, so headings from one
                // page keep their found order.
                for (; at < bmModel.Count && bmModel[at].Page >= 0 && bmModel[at].Page <= h.Page; at++) { }
                bmModel.Insert(at, new BmNode() { Title = h.Title, Page = h.Page });
                added++;
            }
            if (added == 0) { Status(Lng.T("Новых закладок нет — такие уже стоят или всё снято")); return; }
            BmSave(Lng.T("Закладки по заголовкам: ") + added);
        }
    }

    // Добавить закладку: на текущую страницу, под выделенную. Название — начало страницы,
    // его сразу открывают переименовать.

    void BmAdd(bool child) {
        // Adds a bookmark for the page shown in the view. With child set and a selection, it
        // becomes the selection's last child. Otherwise it goes right after the selection among
        // its siblings, or, with no locatable selection, into the top level before the first node
        // on a later page.
        if (doc == null) return;
        int pg = view.CurrentPage;
        string title = Lng.T("Страница ") + (pg + 1);
        try {
            // The default title is the 1-based page number. The page's first text line replaces it
            // when that line has at least 3 characters, cut to 60 plus an ellipsis. Any failure
            // reading the text keeps the default.
            string first = doc.GetText(pg).Text.Trim().Split('\n')[0].Trim();
            if (first.Length >= 3) title = first.Length > 60 ? first.Substring(0, 60) + "…" : first;
        } catch { }
        BmNode n = new BmNode() { Title = title, Page = pg };
        BmNode sel = BmSel;
        // Opening the parent makes the new child visible in the tree.
        if (child && sel != null) { sel.Kids.Add(n); sel.Open = true; }
        else {
            List<BmNode> owner; int i; BmNode parent;
            if (sel != null && BmLocate(sel, bmModel, out owner, out i, out parent)) owner.Insert(i + 1, n);
            else {
                // For top-level pages 1, 3 and 7 and current page 3, the first page greater than 3
                // is at index 2, so the node lands between 3 and 7. When no page is greater, it is
                // appended.
                int at = bmModel.FindIndex(x => x.Page > pg);
                if (at < 0) at = bmModel.Count;
                bmModel.Insert(at, n);
            }
        }
        BmSave(Lng.T("Закладка добавлена — F2, чтобы переименовать"));
        // сразу в режим переименования
        foreach (TreeNode tn in AllNodes(bmTree.Nodes)) {
            // The tree is searched after BmSave for the node whose Tag is this model node, and
            // label editing starts on it at once. If no tree node carries n, nothing is selected.
            if (tn.Tag == n) { bmTree.SelectedNode = tn; tn.BeginEdit(); break; }
        }
    }

    /// <summary>
    /// Lazily yields every node depth-first, each parent before its children, by recursing into
    /// Nodes.
    /// </summary>
    static IEnumerable<TreeNode> AllNodes(TreeNodeCollection c) {
        foreach (TreeNode tn in c) { yield return tn; foreach (TreeNode k in AllNodes(tn.Nodes)) yield return k; }
    }

    void BmDelete() {
        BmNode n = BmSel; if (n == null) return;
        List<BmNode> owner; int i; BmNode parent;
        if (!BmLocate(n, bmModel, out owner, out i, out parent)) return;
        // Removing the node from its owner list drops its whole subtree too, so a node with
        // children needs a Yes first.
        if (n.Kids.Count > 0) {
            if (MessageBox.Show(this, Lng.T("Удалить закладку «") + n.Title + Lng.T("» вместе с вложенными (") + n.Kids.Count + ")?",
                    "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        }
        owner.RemoveAt(i);
        BmSave(Lng.T("Закладка удалена"));
    }

    // Сдвиг выделенной закладки в своём списке.
    void BmMove(int d) {
        BmNode n = BmSel; if (n == null) return;
        List<BmNode> owner; int i; BmNode parent;
        if (!BmLocate(n, bmModel, out owner, out i, out parent)) return;
        // The node is moved to index i + d within the same sibling list: for i = 2 and d = -1 it
        // is removed and reinserted at 1. A target outside the list does nothing.
        int j = i + d; if (j < 0 || j >= owner.Count) return;
        owner.RemoveAt(i); owner.Insert(j, n);
        BmSave(Lng.T("Закладка перемещена"));
        BmSelect(n);
    }

    // Уровень вложенной закладки: «вправо» — она становится вложенной в предыдущую,
    // «влево» — она встаёт уровнем выше, после своего прежнего родителя.
    void BmLevel(int d) {
        BmNode n = BmSel; if (n == null) return;
        List<BmNode> owner; int i; BmNode parent;
        if (!BmLocate(n, bmModel, out owner, out i, out parent)) return;
        // Indenting needs a previous sibling and appends the node as that sibling's last child.
        // Outdenting, for any d not above 0, needs a parent: the parent is located in its own list
        // and the node is inserted right after it. That list is not owner, so removing the node
        // from owner does not shift pi.
        if (d > 0) {
            if (i == 0) return;
            owner.RemoveAt(i);
            owner[i - 1].Kids.Add(n); owner[i - 1].Open = true;
        } else {
            if (parent == null) return;
            List<BmNode> up; int pi; BmNode _;
            if (!BmLocate(parent, bmModel, out up, out pi, out _)) return;
            owner.RemoveAt(i);
            up.Insert(pi + 1, n);
        }
        BmSave(Lng.T("Уровень закладки изменён"));
        BmSelect(n);
    }

    void BmSetPage() {
        BmNode n = BmSel; if (n == null) return;
        // Only the target page changes; the title and the position in the tree stay as they were.
        n.Page = view.CurrentPage;
        BmSave(Lng.T("Закладка ведёт на страницу ") + (n.Page + 1));
        BmSelect(n);
    }

    void BmSelect(BmNode n) {
        foreach (TreeNode tn in AllNodes(bmTree.Nodes)) if (tn.Tag == n) { bmTree.SelectedNode = tn; return; }
    }

    /// <summary>
    /// Switches highlighting off when it is on. Otherwise it first counts suspects on every page in
    /// the background, and switches on only after a run that was neither cancelled nor failed.
    /// Without the dictionary it only shows a message.
    /// </summary>
    void ToggleSuspects() {
        if (doc == null) return;
        if (RuDict.Words == null) {
            MessageBox.Show(this, Lng.T("Рядом с программой нет файла «Словарь.gz» — проверять слова не по чему."), "Construct PDF");
            return;
        }
        if (view.ShowSuspects) {
            view.ShowSuspects = false; view.Invalidate();
            Status(Lng.T("Подсветка сомнительных слов выключена"));
            return;
        }
        Bg.Box<int> r = Bg.Go(this, Lng.T("Сомнительные слова"), Lng.T("Проверяю…"), (Bg.Run run) => {
            int sum = 0;
            for (int p = 0; p < doc.Count; p++) {
                // A false Step, meaning the user cancelled, is turned into
                // OperationCanceledException so that the loop ends at once.
                if (!run.Step(p, doc.Count, string.Format(Lng.T("Страница {0} из {1}…"), p + 1, doc.Count))) throw new OperationCanceledException();
                sum += doc.Suspects(p).Count;
            }
            return sum;
        });
        if (r.Cancelled) { Status(Lng.T("Проверка слов остановлена")); return; }
        // An error from the background run is rethrown here, before highlighting is switched on.
        if (r.Error != null) throw r.Error;
        view.ShowSuspects = true; view.Invalidate();
        int total = r.Value;
        // Zero suspects on a document where no page has text means the text has not been
        // recognized yet, so the status points to OCR instead of reporting a clean result.
        if (total == 0 && doc.PagesWithoutText().Count == doc.Count) {
            Status(Lng.T("Текст ещё не распознан — сначала «Распознать текст»"));
        } else {
            Status(Lng.T("Сомнительных слов: ") + total + Lng.T(" · F8 — следующее, Shift+F8 — предыдущее · двойной щелчок по строке в «Редактировать» — исправить"));
        }
        // suspIdx -1 on the current page makes the first forward step in NextSuspect land on that
        // page's first suspect.
        suspPage = view.CurrentPage; suspIdx = -1;
    }

    /// <summary>
    /// Moves from the last shown suspect by dir and wraps to the following or preceding pages when
    /// the current page runs out. If highlighting is off, it is switched on first, and the method
    /// returns if that did not happen.
    /// </summary>
    void NextSuspect(int dir) {
        if (doc == null) return;
        if (!view.ShowSuspects) { ToggleSuspects(); if (!view.ShowSuspects) return; }
        int page = suspPage, idx = suspIdx;
        // Count + 2 rounds are enough to visit every page and come back to the starting page, so
        // suspects earlier on that page are still found. Take 3 pages, the last of 5 suspects on
        // page 1, and empty pages 0 and 2, going forward: page 1 runs out, then page 2, then page
        // 0, and page 1 again gives its first suspect in the fourth round.
        for (int steps = 0; steps <= doc.Count + 1; steps++) {
            List<Suspect> list = doc.Suspects(page);
            idx += dir;
            if (idx >= 0 && idx < list.Count) {
                suspPage = page; suspIdx = idx;
                view.ShowRect(page, list[idx].Box);
                Status("«" + list[idx].Word + "» — " + list[idx].Why + Lng.T(" (стр. ") + (page + 1) + ")");
                return;
            }
            // Adding Count keeps the modulo non-negative, so stepping back from page 0 wraps to
            // the last page. idx is set one step outside the new page's list, so the next += dir
            // lands on its first or last suspect.
            page = (page + dir + doc.Count) % doc.Count;
            idx = dir > 0 ? -1 : doc.Suspects(page).Count;
        }
        Status(Lng.T("Сомнительных слов нет"));
    }

    // Чем рисовать буквы, которых нет в шрифте документа. Берётся шрифт программы, в котором
    // они есть: из комплекта программы, установленный или совпадающий по размерам. Если такого
    // нет — спрашиваем, каким шрифтом дорисовать или оставить буквы как есть.

    GlyphPlan PlanMissing(string pdfFont, bool bold, bool italic, string miss) {
        // Returns one of three results: a plan naming a substitute font and a note, a plan with
        // Keep set when the user picks no font, or null when the dialog is cancelled.
        // FontPick.Quiet is tried first without asking, and how only decides which source the note
        // names.
        FontPick.How how;
        FontFace sub = FontPick.Quiet(pdfFont, bold, italic, out how);
        string names = FontPick.CharNames(miss);
        if (sub != null) {
            string why;
            switch (how) {
                case FontPick.How.Pack: why = Lng.T("из шрифта «") + sub.Shown + Lng.T("» (комплект программы)"); break;
                case FontPick.How.Installed: why = Lng.T("из установленного шрифта «") + sub.Shown + "»"; break;
                default: why = Lng.T("из шрифта «") + sub.Shown + Lng.T("» — совпадает по размерам с «") + pdfFont + "»"; break;
            }
            return new GlyphPlan() { Sub = sub, Note = names + " — " + why };
        }
        using (MissingGlyphForm dlg = new MissingGlyphForm(pdfFont, miss, names, FontPick.Similar(pdfFont, bold, italic))) {
            if (dlg.ShowDialog(this) != DialogResult.OK) return null;
            if (dlg.Chosen == null) return new GlyphPlan() { Keep = true };
            return new GlyphPlan() { Sub = dlg.Chosen, Note = names + Lng.T(" — из шрифта «") + dlg.Chosen.Shown + "»" };
        }
    }

    // Вносит уже изменённый текст всей строки — с учётом подмены шрифта. idx бывает разложен
    // по буквам, тогда он меняется, и вернуть нужно новый.
    bool CommitLineText(int page, System.Collections.Generic.IList<int> idx, PObj first,
                        string t, string doneMsg, out int ni) {
        // ni starts as the first index, so a refused or failed edit returns the original first
        // index. If MissingChars throws, miss stays empty and the line is written as if every
        // character were available.
        ni = idx[0];
        string miss = "";
        try { miss = doc.MissingChars(page, idx[0], t); } catch { }
        // Букв, которых нет в шрифте строки, дорисует шрифт программы.
        GlyphPlan plan = null;
        if (miss.Length > 0) {
            plan = PlanMissing(first.Font, first.Bold, first.Italic, miss);
            if (plan == null) return false;       // пользователь отказался от сохранения
        }
        // Буквы, которых нет в своём шрифте, дорисовываем шрифтом программы — так строка остаётся цельной.
        int got = ni;
        string used = null;
        string noteSuffix = plan != null ? plan.Note : null;
        // With a substitute font, ReplaceTextMixed gets a FontPick.Chain built from the substitute
        // and the line's own font, bold and italic. Otherwise ReplaceText uses the line's font,
        // and when Keep was chosen the status message warns that the missing letters may not show.
        // got is set inside the lambda, so ni changes only if the lambda ran.
        bool ok = (plan != null && plan.Sub != null) ?
            Edit(() => { got = doc.ReplaceTextMixed(page, idx, t, miss, FontPick.Chain(plan.Sub, first.Font, first.Bold, first.Italic)); return page; },
                 doneMsg + " · " + noteSuffix, true) :
            Edit(() => { got = doc.ReplaceText(page, idx, t, false, first.Font, first.Bold, first.Italic, out used);
                         return page; },
                 doneMsg + (plan != null && plan.Keep ? Lng.T(" · буквы ") + miss + Lng.T(" могут не отображаться (их нет в шрифте документа)") : ""), true);
        ni = got;
        // Edit's result is returned, so the caller knows whether the text was committed.
        return ok;
    }
}
}
