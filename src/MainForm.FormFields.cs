/*
 * Adds and removes fillable form fields, either by drawing a frame or by an automatic search over
 * all pages, and takes an undo snapshot when the view starts form filling. FieldsMenu and
 * FieldStart set fieldPending to the chosen kind and switch the view to the region tool.
 * FieldRegion then handles each drawn frame while fieldPending is not negative, and leaves the
 * tool on so several frames can be drawn in a row. Every field change goes through SignCheck and
 * then Edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PdfEditor {

partial class MainForm {

    void InitForms() {
        // When form filling starts, and only if it isn't already active, the whole document is
        // pushed onto the undo stack, the oldest entry is dropped beyond UndoMax, and redo is
        // cleared. If serializing fails, the snapshot is skipped silently.
        view.FormStarted += delegate {
            if (doc == null || view.FormActive) return;
            try {
                undo.Add(doc.ToBytes());
                if (undo.Count > UndoMax) undo.RemoveAt(0);
                redo.Clear();
            } catch { }
        };
    }

    // Пустые поля формы. Можно поискать автоматически — найденные строки подчёркиваются,
    // клетки и квадратики обводятся — или добавить поле самому, обведя рамкой.

    void FieldsMenu() {
        if (doc == null) { Status(Lng.T("Откройте документ")); return; }
        PopMenu(new[] { Lng.T("Найти поля автоматически…"), Lng.T("Добавить поле рамкой: строка"), Lng.T("Добавить поле рамкой: несколько строк"), Lng.T("Добавить поле рамкой: клетки (по букве в клетке)"), Lng.T("Добавить поле рамкой: флажок"), Lng.T("Удалить поля рамкой") },
            new Action[] { FieldsFind, () => FieldStart(0), () => FieldStart(1), () => FieldStart(2), () => FieldStart(3), () => FieldStart(9) });
    }

    // kind: 9 — удалить поля, попавшие в рамку; иначе совет о типе поля
    void FieldStart(int kind) {
        if (doc == null) return;
        // Kind 9 means delete; 0 to 3 are the field types offered in FieldsMenu. The hint borrows
        // the KindName of a spec with Cells 0, with its " (0)" suffix removed.
        fieldPending = kind;
        view.Mode = PageView.Tool.Region;
        Status(kind == 9
            ? Lng.T("Обведите рамкой поля, которые удалить · Esc — закончить")
            : Lng.T("Обведите рамкой место поля (") + new FieldSpec() { Kind = kind, Cells = 0 }.KindName.Replace(" (0)", "") + Lng.T(") · можно несколько раз · Esc — закончить"));
    }

    bool FieldRegion(int page, RectangleF r) {
        // Returns false when no field frame is pending, leaving the region unconsumed. Otherwise
        // it handles the frame and returns true.
        if (fieldPending < 0) return false;
        int kind = fieldPending;
        view.ClearRegion();
        regionPanel.Visible = false;
        // A failed SignCheck ends field mode entirely and returns to the select tool.
        if (!SignCheck()) { fieldPending = -1; view.Mode = PageView.Tool.Select; return true; }
        if (kind == 9) {
            int removed = 0;
            // When nothing was removed, NoChange is thrown inside the lambda to pass the no-change
            // case to Edit, and the status reports an empty frame.
            Edit(() => { removed = doc.RemoveFields(page, r); if (removed == 0) throw new NoChange(); return page; }, Lng.T("Поля удалены"), true);
            if (removed == 0) Status(Lng.T("В рамке нет полей формы"));
            else Status(Lng.T("Удалено полей: ") + removed + Lng.T(" · Ctrl+Z — отменить"));
        } else {
            // Frames smaller than 4 by 4 view units are refused, and the region tool stays on.
            if (r.Width < 4 || r.Height < 4) { Status(Lng.T("Рамка слишком маленькая")); view.Mode = PageView.Tool.Region; return true; }
            // UserBox turns the view rectangle into page coordinates in the order left, bottom,
            // right, top, as assigned to the spec.
            double[] box = doc.Map(page).UserBox(r);
            FieldSpec f = new FieldSpec() { Page = page, Kind = kind, L = box[0], B = box[1], R = box[2], T = box[3] };
            if (kind == 2) {
                // The cell guess is width over height, rounded and at least 2, with the height
                // floored at 1. A 120 by 20 frame suggests 6 cells. A cancelled cell dialog
                // returns 0 and adds nothing.
                int guess = Math.Max(2, (int)Math.Round(r.Width / Math.Max(1f, r.Height)));
                int cells = AskCells(guess);
                if (cells <= 0) { view.Mode = PageView.Tool.Region; return true; }
                f.Cells = cells;
            }
            // If reading the label fails, Name is left unset.
            try { f.Name = FieldFind.Label(doc.GetText(page), r, kind); } catch { }
            if (Edit(() => { doc.AddFields(new[] { f }); return page; }, Lng.T("Поле «") + f.Name + Lng.T("» добавлено"), true))
                Status(Lng.T("Поле «") + f.Name + Lng.T("» добавлено — щёлкните по нему и пишите · Ctrl+Z — отменить"));
        }
        view.Mode = PageView.Tool.Region;
        return true;
    }

    int AskCells(int guess) {
        using (CellsForm c = new CellsForm(guess)) {
            return c.ShowDialog(this) == DialogResult.OK ? (int)c.Num.Value : 0;
        }
    }
    
    void FieldsFind() {
        if (doc == null) return;
        // A search cancels any pending frame mode, so a later region is not taken for a field.
        fieldPending = -1;
        List<FieldSpec> found = new List<FieldSpec>();
        Cursor = Cursors.WaitCursor;
        try {
            for (int p = 0; p < doc.Count; p++) {
                Status(Lng.T("Поиск полей: стр. ") + (p + 1) + Lng.T(" из ") + doc.Count);
                // DoEvents lets the per-page status repaint during the loop. Any exception aborts
                // the whole search, and nothing is added.
                Application.DoEvents();
                found.AddRange(doc.FindFields(p));
            }
        } catch (Exception ex) { Cursor = Cursors.Default; Error("Поиск полей не удался", ex); return; }
        finally { Cursor = Cursors.Default; }
        if (found.Count == 0) {
            Status(Lng.T("Полей не найдено"));
            MessageBox.Show(this, Lng.T("Пустых строк, клеток и квадратиков для заполнения не найдено.\n\nПоля можно добавить вручную: «Поля формы» → «Добавить поле рамкой»."), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
        using (FieldsFoundForm dlg = new FieldsFoundForm(doc, found, view.CurrentPage)) {
            if (dlg.ShowDialog(this) != DialogResult.OK) { Status(Lng.T("Поля не добавлены")); return; }
            // The dialog's choices are read back from each spec's On flag, and all chosen fields
            // are added in one Edit.
            List<FieldSpec> chosen = found.Where(x => x.On).ToList();
            if (chosen.Count == 0) return;
            if (!SignCheck()) return;
            if (Edit(() => { doc.AddFields(chosen); return view.CurrentPage; }, Lng.T("Добавлено полей: ") + chosen.Count, true))
                Status(Lng.T("Добавлено полей: ") + chosen.Count + Lng.T(" — щёлкните по полю и пишите, Tab — следующее · Ctrl+Z — отменить"));
        }
    }

}
}
