/*
 * Groups several main-form commands: the hot-folder dialog, automatic OCR of scanned pages during
 * editing, moving and z-ordering selected objects, and rebuilding the toolbar order. The object
 * commands share one pattern. After SignCheck, an Edit lambda turns the selection into real object
 * indexes with RealIdx, materializing detected objects inside the same edit. It then applies the
 * change, and SelectMany or view.Select reselects by the indexes the document returned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PdfEditor {
partial class MainForm {

    void ShowHotFolder() {
        using (HotFolderForm dlg = new HotFolderForm()) {
            if (dlg.ShowDialog(this) == DialogResult.OK) Status(Lng.T("Горячая папка: ") + HotFolder.Folder + (HotFolder.Watch ? Lng.T(" — слежу, пока программа открыта") : ""));
        }
    }

    /// <summary>
    /// Debounces OCR of the current page. Each call stops the shared timer and restarts it, so only
    /// the last call within delay fires. The timer is created once and stops itself on Tick. A
    /// delay of 0 or less posts EditOcrNow to run after the current message.
    /// </summary>
    void EditOcrSoon(int delay) {
        if (editOcrTimer == null) {
            editOcrTimer = new Timer();
            editOcrTimer.Tick += (s, e) => { editOcrTimer.Stop(); EditOcrNow(); };
        }
        editOcrTimer.Stop();
        if (delay <= 0) { BeginInvoke(new Action(EditOcrNow)); return; }
        editOcrTimer.Interval = delay;
        editOcrTimer.Start();
    }

    void EditOcrNow() {
        // editOcrBusy keeps a nested call from starting a second OCR while RunOcr is still
        // running.
        if (doc == null || !view.EditMode || editOcrBusy) return;
        int page = view.CurrentPage;
        if (page < 0 || page >= doc.Count) return;
        HashSet<int> tried;
        // ocrTried keeps, per document, the pages already considered. A page is marked before the
        // text check, so each page of a document is tried at most once, whether it had text or
        // not.
        if (!ocrTried.TryGetValue(doc, out tried)) ocrTried[doc] = tried = new HashSet<int>();
        if (tried.Contains(page)) return;
        tried.Add(page);
        if (doc.PageHasText(page)) return;
        editOcrBusy = true;
        try {
            // The explanation is shown only when this page is the first one tried for the
            // document.
            bool announce = tried.Count <= 1;
            RunOcr(true, announce ? Lng.T("Это скан — распознаю текст листа ") + (page + 1) + Lng.T(", чтобы его можно было править прямо на листе. ") + Lng.T("Печати, подписи и картинки правятся сразу.") : null,
                   new List<int> { page });
        } finally { editOcrBusy = false; }
        if (view.EditMode) ScanHint();
    }

    List<int> RealIdx(int page, List<PObj> objs) {
        List<int> idx = new List<int>();
        // Real objects keep their index, and hidden ones are left out. Detected objects are
        // materialized and their new indexes are appended after the real ones, so the order can
        // differ from objs.
        foreach (PObj o in objs) if (!o.Detected && !o.Hidden) idx.Add(o.Index);
        foreach (PObj o in objs) if (o.Detected) idx.Add(doc.Materialize(page, o));
        return idx;
    }

    // Сдвиг всех выделенных объектов разом.
    void MultiTransform(int page, List<PObj> objs, double[] t) {
        if (!SignCheck()) return;
        List<int> got = null;
        // RealIdx runs inside the Edit lambda, so materializing detected objects is part of the
        // same change as the move. The returned indexes are then reselected.
        if (Edit(() => { got = RealIdx(page, objs); doc.TransformObjs(page, got, t); return page; },
                 Lng.T("Перемещено объектов: ") + objs.Count, true))
            SelectMany(page, got);
    }

    void SelectMany(int page, List<int> idx) {
        // The first index becomes the main selection and the rest go into view.Multi. A null or
        // empty list clears the selection.
        if (idx == null || idx.Count == 0) { view.Select(-1, -1); return; }
        view.Select(page, idx[0]);
        for (int i = 1; i < idx.Count; i++) view.Multi.Add(idx[i]);
        view.Invalidate();
    }

    void LayerUnder(bool under) {
        // With a multiple selection, every selected object is changed in one edit and reselected
        // by the indexes SetUnderTextMany returns.
        if (view.Multi.Count > 0) {
            List<PObj> all = view.SelectedAll; int pg = view.SelPage; List<int> got = null;
            if (SignCheck()) if (Edit(() => { got = doc.SetUnderTextMany(pg, RealIdx(pg, all), under); return pg; },
                                      under ? Lng.T("Под текстом: ") + all.Count + Lng.T(" объект(а)") : Lng.T("Поверх текста: ") + all.Count + Lng.T(" объект(а)"), true)) SelectMany(pg, got);
            return;
        }
        PObj o = view.Selected; if (doc == null || o == null) { Status(Lng.T("Выделите печать, подпись или картинку")); return; }
        // Plain text objects are refused. A detected object is materialized inside the edit before
        // its layer is set, and the view selects the index SetUnderText returns.
        if (o.Type == 1 && !o.Detected) { Status(Lng.T("Под текст кладутся картинки, печати и подписи")); return; }
        int page = view.SelPage; int ni = -1;
        if (SignCheck()) if (Edit(() => { int ix = o.Detected ? doc.Materialize(page, o) : o.Index; ni = doc.SetUnderText(page, ix, under); return page; },
                                  under ? Lng.T("Под текстом: буквы видны сквозь ") + (o.Detected ? o.Label : Lng.T("картинку")) : Lng.T("Поверх текста"), true)) view.Select(page, ni);
    }

    void LayerCmd(int k) {
        // 1 and 2 put objects under or over the text, 3 and 4 move them forward or back in z-order
        // (group-wise when several are selected), and 5 deletes.
        switch (k) { case 1: LayerUnder(true); break; case 2: LayerUnder(false); break;
            case 3: if (view.Multi.Count > 0) OrderMany(+1); else ObjOrder(+1); break;
            case 4: if (view.Multi.Count > 0) OrderMany(-1); else ObjOrder(-1); break;
            case 5: ObjDelete(); break; }
    }

    // Z-порядок группы целиком, а не по одному объекту.
    void OrderMany(int dir) {
        List<PObj> all = view.SelectedAll; int pg = view.SelPage; List<int> got = null;
        if (doc == null || all.Count == 0) return;
        if (SignCheck()) if (Edit(() => { got = doc.ReorderMany(pg, RealIdx(pg, all), dir); return pg; },
                                  (dir > 0 ? Lng.T("Вперёд: ") : Lng.T("Назад: ")) + all.Count + Lng.T(" объект(а)"), true)) SelectMany(pg, got);
    }

    // Разделы панели раскладываются именно так, как перечислены здесь.
    void OrderBar() {
        string[] order = { "|", Lng.T("Редактировать"), Lng.T("Инструменты"), Lng.T("Маркер"),
                     "|", Lng.T("Сканировать"),
                     "|", Lng.T("Объединить"), Lng.T("Сжать"), Lng.T("Извлечь") };
        // Only items after redoBtn are rearranged; if redoBtn isn't in the bar, nothing changes.
        int at = bar.Items.IndexOf(redoBtn);
        if (at < 0) return;
        // убираем пункты, добавленные в другие разделы — после «Вернуть»
        for (int i = bar.Items.Count - 1; i > at; i--)
            if (bar.Items[i].Text == Lng.T("Добавить PDF") || bar.Items[i].Text == Lng.T("В картинки"))
                bar.Items.RemoveAt(i);
        // старые разделители убираем — поставим сами
        // Separators are removed only when FollowsKnown says so, while the items they stand before
        // are still there; fresh ones are inserted from the order list.
        for (int i = bar.Items.Count - 1; i > at; i--)
            if (bar.Items[i] is ToolStripSeparator && FollowsKnown(i)) bar.Items.RemoveAt(i);
        // Scans from the end and takes, for each listed title, the first item found, skipping
        // right-aligned items and separators, and removes it from the bar. With duplicate titles,
        // the rightmost item is moved and the others stay.
        Dictionary<string, ToolStripItem> items = new Dictionary<string, ToolStripItem>();
        for (int i = bar.Items.Count - 1; i > at; i--) {
            ToolStripItem it = bar.Items[i];
            if (it.Alignment == ToolStripItemAlignment.Right || it is ToolStripSeparator) continue;
            foreach (string p in order)
                if (p != "|" && it.Text == p && !items.ContainsKey(p)) { items[p] = it; bar.Items.RemoveAt(i); break; }
        }
        // Items are reinserted right after redoBtn in list order, with a new separator for each
        // "|". Titles with no item are skipped, and items not in the list end up after the rebuilt
        // block.
        int k = at + 1;
        foreach (string p in order) {
            if (p == "|") bar.Items.Insert(k++, new ToolStripSeparator());
            else { ToolStripItem it; if (items.TryGetValue(p, out it)) bar.Items.Insert(k++, it); }
        }
        // Mono measures a moved button again only when the bar is laid out: until then it keeps the
        // narrower width it was given while out of the bar.
        bar.PerformLayout();
    }

}
}
