/*
 * Groups the main window's handlers for embedded files, signature stamps, page export and blank
 * pages, plus the recent-files list. Signature placement is two steps: AddSignature stores the
 * picked path in stampPending and sets view.Stamping, and the next page click goes through
 * PlaceSignature, which clears both. Page extraction, image export and blank-page insertion take
 * zero-based indices from thumbs.Selected, and document changes go through Edit. Recent and pinned
 * paths are kept in Cfg as '|'-joined strings. Recent puts the pins first and trims the list to
 * RecentMax, and the Open button refills its menu from that list each time it drops down.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PdfEditor {
  // ---------------- main window ----------------
  internal partial class MainForm : Form {
    // whether the first non-separator toolbar item after index i is one of the known buttons
    private bool FollowsKnown(int i) {
      // Scans forward from i+1 and skips separators; the first other item decides the answer, so
      // later items are never examined.
      for(int k = i + 1; k < bar.Items.Count; k++) {
        ToolStripItem it = bar.Items[k];
        if(it is ToolStripSeparator) continue;
        // Compares against translated labels, so the test follows the current UI language; any
        // other text gives false.
        return it.Text == Lng.T("Редактировать") || it.Text == Lng.T("Инструменты") || it.Text == Lng.T("Маркер")
          || it.Text == Lng.T("Сканировать") || it.Text == Lng.T("Добавить PDF") || it.Text == Lng.T("Объединить")
          || it.Text == Lng.T("Сжать");
      }
      // Reached when only separators or nothing follow i, for example when i is the last index.
      return false;
    }

    // edit a whole line of text in place; false when the object is not part of a multi-piece line
    private bool EditTextLine(int page, PObj o) {
      List<PObj> line;
      // Any exception from TextLine counts as "not a line", so the caller handles the object by
      // other means.
      try { line = doc.TextLine(page, o); } catch { return false; }
      // A single-piece line returns false, so the object is left to be edited on its own.
      if(line.Count < 2) return false;
      string old = doc.LineText(page, line);
      RectangleF box = line[0].Box;
      // The editor box is the union of all piece boxes, so it spans the whole line whatever order
      // the pieces come in.
      foreach(PObj p in line) box = RectangleF.Union(box, p.Box);
      // The callback runs when inline editing ends; it captures page, line and old as they were
      // found now.
      ShowInline(page, box, o.Size, o.Font, false, old, t => {
        // Unchanged text, or a document closed meanwhile, means nothing is committed.
        if(t == old || doc == null) return;
        // Whitespace-only text deletes the whole line instead of writing blank text.
        if(t.Trim().Length == 0) {
          if(SignCheck() && Edit(() => {
              // Deletes from the highest Index down so lower indices stay valid; removing 3 before
              // 5 would shift 5 to 4 and delete the wrong object.
              foreach(PObj h in line.OrderByDescending(x => x.Index)) doc.DeleteObj(page, h.Index);
              return page; }, Lng.T("Строка удалена"), true))
            view.Select(-1, -1);
          return;
        }
        // SignCheck gates the replace path just as it gates the delete path above.
        if(!SignCheck()) return;
        int idx;
        // Passes every piece index, with line[0] as the style source; idx receives the resulting
        // object's index for selection.
        if(CommitLineText(page, line.Select(x => x.Index).ToList(), line[0], t, Lng.T("Строка изменена"), out idx))
          view.Select(page, idx);
      });
      // true only means the inline editor was opened, even if the user later cancels.
      return true;
    }

    // adds the current power of attorney (and its signature, if any) to the file as attachments
    private static byte[] AttachPoa(byte[] baseFile) {
      // With no current record, the input bytes come back unchanged.
      Mchd poa = Mchd.Current;
      if(poa == null) return baseFile;
      // Each attachment is named by file name only, without its folder.
      var files = new List<KeyValuePair<string, byte[]>> {
        new KeyValuePair<string, byte[]>(Path.GetFileName(poa.Path), File.ReadAllBytes(poa.Path)) };
      // The signature file is optional; when SigPath is null only the main file is attached.
      if(poa.SigPath != null)
        files.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(poa.SigPath), File.ReadAllBytes(poa.SigPath)));
      return PdfDoc.WithAttachments(baseFile, files);
    }

    private void ShowAttachments() {
      if(doc == null) { Status(Lng.T("Откройте PDF")); return; }
      List<PdfAttach> list;
      // A read failure is reported and nothing is shown.
      try { list = doc.ListAttachments(); } catch(Exception e) { Error("Не удалось прочитать вложения", e); return; }
      if(list.Count == 0) {
        MessageBox.Show(this, Lng.T("В этом PDF нет вложений."), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        return;
      }
      using(var f = new Form()) {
        f.Text = Lng.T("Вложения — ") + "Construct PDF";
        f.Font = App.F(9.5f); f.BackColor = App.Panel; f.ForeColor = App.Text;
        f.StartPosition = FormStartPosition.CenterParent; f.ShowInTaskbar = false; f.MinimizeBox = false;
        f.FormBorderStyle = FormBorderStyle.Sizable;
        f.ClientSize = new Size(App.S(520), App.S(360));
        var lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
                                BackColor = App.Input, ForeColor = App.Text };
        lv.Columns.Add(Lng.T("Файл"), App.S(340));
        lv.Columns.Add(Lng.T("Размер"), App.S(100));
        foreach(PdfAttach att in list) lv.Items.Add(new ListViewItem(new[] { att.Name, Shrink.Size(att.Size) }));
        // RightToLeft flow puts the first-added button (save) at the right edge.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = App.S(48), FlowDirection = FlowDirection.RightToLeft,
                                            Padding = new Padding(App.S(8)) };
        var save = new Button { Text = Lng.T("Сохранить…"), AutoSize = true };
        var open = new Button { Text = Lng.T("Открыть"), AutoSize = true };
        buttons.Controls.Add(save); buttons.Controls.Add(open);
        f.Controls.Add(lv); f.Controls.Add(buttons);
        // saveAs=true writes to a path the user picks; false writes into a temp folder and opens
        // the file with the shell.
        Action<bool> go = saveAs => {
          if(lv.SelectedIndices.Count == 0) { Status(Lng.T("Выберите вложение")); return; }
          // Only the first selected row is used.
          PdfAttach sel = list[lv.SelectedIndices[0]];
          // Bytes are fetched per click, not when the list is built.
          byte[] data = doc.AttachmentBytes(sel.Index);
          if(data == null || data.Length == 0) { Status(Lng.T("Вложение пустое")); return; }
          string path;
          if(saveAs) {
            using(var sv = new SaveFileDialog { FileName = sel.Name, Title = Lng.T("Сохранить вложение") }) {
              if(sv.ShowDialog(f) != DialogResult.OK) return;
              // The dialog's choice goes through SafeAttachPath, so the file written may be named
              // differently; the status reports the actual name.
              path = PdfDoc.SafeAttachPath(Path.GetDirectoryName(sv.FileName), Path.GetFileName(sv.FileName));
            }
            File.WriteAllBytes(path, data);
            Status(Lng.T("Сохранено: ") + Path.GetFileName(path));
            return;
          }
          // All opened attachments share one temp subfolder; CreateDirectory is a no-op when it
          // already exists.
          string tmp = Path.Combine(Path.GetTempPath(), "ConstructPDF-att");
          Directory.CreateDirectory(tmp);
          path = PdfDoc.SafeAttachPath(tmp, sel.Name);
          File.WriteAllBytes(path, data);
          // Open failures are caught here, so a file that was written successfully is not reported
          // as a write error.
          try { Support.ShellOpen(path); }
          catch(Exception ex) { Error("Не удалось открыть вложение", ex); }
        };
        // Each handler wraps go, so exceptions from reading or writing become messages instead of
        // leaving the event.
        open.Click += (s, e) => { try { go(false); } catch(Exception ex) { Error("Не удалось открыть вложение", ex); } };
        save.Click += (s, e) => { try { go(true); } catch(Exception ex) { Error("Не удалось сохранить вложение", ex); } };
        lv.DoubleClick += (s, e) => { try { go(false); } catch(Exception ex) { Error("Не удалось открыть вложение", ex); } };
        // The handlers are live only while this modal dialog runs; the using block disposes the
        // form afterward.
        f.ShowDialog(this);
      }
    }

    // copies the current power of attorney (and its signature) into the given folder
    private static void CopyPoa(string dir) {
      Mchd poa = Mchd.Current;
      if(poa == null) return;
      // Both paths go through one loop, and a null SigPath is skipped.
      foreach(string src in new[] { poa.Path, poa.SigPath }) {
        if(src == null) continue;
        string dst = Path.Combine(dir, Path.GetFileName(src));
        // A case-insensitive full-path compare prevents copying a file onto itself when dir is
        // already its folder; otherwise any existing copy is overwritten.
        if(!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) File.Copy(src, dst, true);
      }
    }

    private void AddSignature() {
      if(doc == null) { Status(Lng.T("Откройте документ")); return; }
      string path;
      // Cancel or an empty pick returns before any mode or stamp state changes.
      using(var f = new SigPickForm()) { if(f.ShowDialog(this) != DialogResult.OK || f.Picked == null) return; path = f.Picked; }
      // Edit mode is switched on first if needed, so stamping always starts from edit mode.
      if(!view.EditMode) ToggleEdit();
      stampPending = path;
      view.Stamping = true;
      view.Mode = PageView.Tool.AddText; // promise: a click on the page stamps the picture
      Status(Lng.T("Щёлкните по листу там, где поставить подпись · Esc — отмена"));
    }
    // returns true when the click was taken by the stamp (state is cleared either way)
    private bool PlaceSignature(int page, PointF pt) {
      // false lets the click fall through to normal handling when nothing is armed.
      if(stampPending == null) return false;
      // State is cleared before loading, so a failed load still disarms stamping.
      string path = stampPending; stampPending = null; view.Stamping = false;
      Bitmap img;
      try { img = SigStore.Load(path); } catch(Exception e) { Error("Подпись не открылась", e); return true; }
      // The bitmap is disposed when this block ends, after PasteObj has used it.
      using(img) {
        // Target width is 45 mm in points (45/25.4*72 ≈ 127.6). Height keeps the image's aspect
        // ratio, and Math.Max avoids division by a zero width.
        float wPt = 45f / 25.4f * 72f, hPt = wPt * img.Height / Math.Max(1, img.Width);
        // Height is capped at 30 mm (≈ 85 pt); for example, a 100×100 image would be 127.6 pt
        // tall, so it becomes 85 × 85 pt.
        if(hPt > 30f / 25.4f * 72f) { hPt = 30f / 25.4f * 72f; wPt = hPt * img.Width / Math.Max(1, img.Height); }
        // The box is centred on the click point.
        var box = new RectangleF(pt.X - wPt / 2, pt.Y - hPt / 2, wPt, hPt);
        int newIdx = -1;
        // A refused check still returns true: the click is consumed and stamping stays off.
        if(!SignCheck()) return true;
        // newIdx is assigned inside the edit lambda and read only after Edit reports success.
        if(Edit(() => { newIdx = doc.PasteObj(page, new ObjClip { Type = 3, Bmp = img, Size = box.Size }, box);
          return page; }, Lng.T("Подпись поставлена — тяните, меняйте размер; «Под текстом» — как настоящая"), true)) {
          // On success the tool goes back to Edit and the new picture is selected when an index
          // came back.
          view.Mode = PageView.Tool.Edit;
          if(newIdx >= 0) view.Select(page, newIdx);
        }
      }
      return true;
    }

    /// <summary>
    /// Writes the chosen pages to one new file or to one file per page; the open document is not
    /// changed.
    /// </summary>
    private void ExtractPages() {
      if(doc == null) return;
      int[] sel;
      bool separate;
      // The dialog is seeded with the page count and the thumbnail selection; Result holds
      // zero-based indices.
      using(var d = new ExtractForm(doc.Count, thumbs.Selected)) {
        if(d.ShowDialog(this) != DialogResult.OK) return;
        sel = d.Result; separate = d.Each.Checked;
      }
      string baseName = Path.GetFileNameWithoutExtension(doc.Path), dir = Path.GetDirectoryName(doc.Path);
      if(!separate) {
        // The default name appends the formatted range with all spaces removed.
        using(var sv = new SaveFileDialog { Filter = Lng.T("Документ PDF (*.pdf)|*.pdf"),
                 Title = Lng.T("Извлечь страницы"), FileName = baseName + Lng.T(" (стр. ") + PageRange.Format(sel).Replace(" ", "") + ").pdf",
                 InitialDirectory = dir }) {
          if(sv.ShowDialog(this) != DialogResult.OK) return;
          try { doc.Extract(sel, sv.FileName); Status(Lng.T("Извлечено ") + PagesWord(sel.Length) + ": " + Path.GetFileName(sv.FileName)); }
          catch(Exception e) { Error("Не удалось сохранить страницы", e); }
        }
      } else {
        using(var sv = new SaveFileDialog { Filter = Lng.T("Документ PDF (*.pdf)|*.pdf"),
                 Title = Lng.T("Извлечь страницы — каждая отдельным файлом (укажите папку и начало имени)"),
                 FileName = baseName + ".pdf", InitialDirectory = dir }) {
          if(sv.ShowDialog(this) != DialogResult.OK) return;
          string dir2 = Path.GetDirectoryName(sv.FileName), b = Path.GetFileNameWithoutExtension(sv.FileName);
          try {
            // Names use one-based page numbers, so index 4 is written with number 5. A failure
            // stops the loop, and files already written remain.
            foreach(int p in sel) doc.Extract(new[] { p }, Path.Combine(dir2, b + Lng.T(" — стр. ") + (p + 1) + ".pdf"));
            Status(Lng.T("Извлечено файлов: ") + sel.Length + " — «" + Path.GetFileName(b) + Lng.T(" — стр. N.pdf»"));
          }
          catch(Exception e) { Error("Не удалось сохранить страницы", e); }
        }
      }
    }

    /// <summary>
    /// The overload with no preset path asks for a path with a save dialog.
    /// </summary>
    private void SaveAsImages() { SaveAsImages(null); }
    private void SaveAsImages(string presetPath) {
      if(doc == null) return;
      int[] sel;
      bool jpeg;
      int dpi;
      using(var d = new ImagesForm(doc.Count, thumbs.Selected)) {
        // A preset path presets the format: a .png ending selects index 0, and any other ending
        // selects index 1.
        if(presetPath != null) d.Fmt.SelectedIndex = presetPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        if(d.ShowDialog(this) != DialogResult.OK) return;
        sel = d.Result; jpeg = d.Jpeg; dpi = d.DpiValue;
      }
      string ext = jpeg ? ".jpg" : ".png";
      string path = presetPath;
      // A preset path skips the save dialog, and its extension is not checked against ext.
      if(path == null) {
        using(var sv = new SaveFileDialog { Filter = jpeg ? Lng.T("Картинка JPEG (*.jpg)|*.jpg") : Lng.T("Картинка PNG (*.png)|*.png"),
                 Title = Lng.T("Сохранить как картинки (папка и начало имени)"),
                 FileName = Path.GetFileNameWithoutExtension(doc.Path) + ext,
                 InitialDirectory = Path.GetDirectoryName(doc.Path) }) {
          if(sv.ShowDialog(this) != DialogResult.OK) return;
          path = sv.FileName;
        }
      }
      // The extension is stripped; SaveImages gets a base path, builds the per-page names and
      // returns the count n.
      string b = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
      try {
        // The wait cursor is set inside try, so finally restores it even when saving fails.
        Cursor = Cursors.WaitCursor;
        int n = doc.SaveImages(sel, b, jpeg, dpi);
        // The naming pattern is shown only when more than one page was exported.
        Status(Lng.T("Сохранено картинок: ") + n + (sel.Length > 1 ? " — «" + Path.GetFileName(b) + Lng.T(" — стр. N") + ext + "»" : ""));
      }
      catch(Exception e) { Error("Не удалось сохранить картинки", e); }
      finally { Cursor = Cursors.Default; }
    }

    // ---- toolbar buttons with dropdowns ----
    private ToolStripMenuItem BlankMenu() {
      // Each item calls InsertBlank with an after flag and a size code.
      var sub = new ToolStripMenuItem(Lng.T("Вставить пустую страницу"), Win11.Glyph("\uE710", App.Text)) { ForeColor = App.Text };
      // The pattern match styles the dropdown only when it is a ToolStripDropDownMenu.
      if(sub.DropDown is ToolStripDropDownMenu dd) { dd.Renderer = new Win11.Renderer(); dd.BackColor = App.Bar; }
      // ShortcutKeyDisplayString only shows the text; it does not bind the key.
      sub.DropDownItems.Add(new ToolStripMenuItem(Lng.T("После текущей — как текущая страница"), null, (s, e) => InsertBlank(true, 0)) { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+Shift+B" });
      sub.DropDownItems.Add(new ToolStripMenuItem(Lng.T("После текущей — A4 книжная"), null, (s, e) => InsertBlank(true, 1)) { ForeColor = App.Text });
      sub.DropDownItems.Add(new ToolStripMenuItem(Lng.T("После текущей — A4 альбомная"), null, (s, e) => InsertBlank(true, 2)) { ForeColor = App.Text });
      sub.DropDownItems.Add(new ToolStripSeparator());
      sub.DropDownItems.Add(new ToolStripMenuItem(Lng.T("Перед текущей — как текущая страница"), null, (s, e) => InsertBlank(false, 0)) { ForeColor = App.Text });
      sub.DropDownItems.Add(new ToolStripMenuItem(Lng.T("Перед текущей — A4 книжная"), null, (s, e) => InsertBlank(false, 1)) { ForeColor = App.Text });
      sub.DropDownItems.Add(new ToolStripMenuItem(Lng.T("Перед текущей — A4 альбомная"), null, (s, e) => InsertBlank(false, 2)) { ForeColor = App.Text });
      return sub;
    }
    // insert a blank page; after=true adds it after the selected run, false before it
    // size: 0 = same as the current page, 1 = A4 portrait, 2 = A4 landscape
    private void InsertBlank(bool after, int size) {
      if(doc == null) return;
      var sel = thumbs.Selected;
      // "After" uses the last selected page and "before" the first; with no selection the view's
      // current page is used.
      int cur = sel.Length > 0 ? (after ? sel[sel.Length - 1] : sel[0]) : view.CurrentPage;
      // Clamps to a valid index; with an empty document, Min gives -1 and Max lifts it to 0.
      cur = Math.Max(0, Math.Min(doc.Count - 1, cur));
      float w = A4W, h = A4H;
      // Size 0 copies the current page only when pages exist; an empty document falls back to A4
      // portrait.
      if(size == 0 && doc.Count > 0) { w = doc.Pages[cur].Width; h = doc.Pages[cur].Height; }
      else if(size == 2) { w = A4H; h = A4W; }
      // Example: with cur=2, "after" inserts at 3 and "before" inserts at 2, which pushes the old
      // page 2 to 3.
      int at = after ? cur + 1 : cur;
      // On success only the new page is selected in the thumbnails.
      if(Edit(() => { doc.InsertBlank(at, w, h); return at; }, Lng.T("Вставлена пустая страница ") + (at + 1))) thumbs.SelectRange(at, 1);
    }

    // ---- recent files ----
    private static List<string> BarList(string key) {
      // Splits the stored string on '|', drops empty pieces and case-insensitive duplicates, and
      // keeps first-seen order.
      var l = new List<string>();
      // A missing key yields "" and so an empty list.
      foreach(string p in Cfg.Get(key, "").Split('|')) {
        if(p.Length > 0 && !l.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) l.Add(p);
      }
      return l;
    }
    private static void SaveBar(string key, List<string> l) { Cfg.Set(key, string.Join("|", l.ToArray())); }
    private static List<string> Pins() { return BarList(Lng.T("Закреплённые")); }
    private static bool IsPinned(string path) {
      foreach(var p in Pins()) if(string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }
    private static List<string> Recent() {
      // pinned files lead the list, then the rest of the recent ones
      var all = new List<string>();
      foreach(string p in Pins()) all.Add(p);
      foreach(string p in BarList(Lng.T("Недавние"))) if(!all.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) all.Add(p);
      // The cap applies after merging, so pins can crowd out recent entries; beyond RecentMax
      // pins, only the first RecentMax appear.
      if(all.Count > RecentMax) all.RemoveRange(RecentMax, all.Count - RecentMax);
      return all;
    }
    private static void AddRecent(string path) {
      if(string.IsNullOrEmpty(path)) return;
      // The old entry is removed first, so reopening a file moves it to the front instead of
      // duplicating it.
      var l = BarList(Lng.T("Недавние")); l.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
      l.Insert(0, path);
      var pins = Pins();
      // Scans from the oldest end and drops the first unpinned entry; when every entry is pinned
      // (drop < 0), the loop stops and the list may stay above RecentMax.
      while(l.Count > RecentMax) { // trim by dropping the oldest unpinned entries
        int drop = -1;
        for(int i = l.Count - 1; i >= 0; i--)
          if(!pins.Exists(p => string.Equals(p, l[i], StringComparison.OrdinalIgnoreCase))) { drop = i; break; }
        if(drop < 0) break;
        l.RemoveAt(drop);
      }
      SaveBar(Lng.T("Недавние"), l);
    }
    private static void TogglePin(string path) {
      if(string.IsNullOrEmpty(path)) return;
      var l = Pins();
      int i = l.FindIndex(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
      // An existing pin is removed; a new pin goes to the front.
      if(i >= 0) l.RemoveAt(i); else l.Insert(0, path);
      // The pin list is capped at RecentMax, dropping the oldest pins from the end.
      if(l.Count > RecentMax) l.RemoveRange(RecentMax, l.Count - RecentMax);
      SaveBar(Lng.T("Закреплённые"), l);
    }
    private static void RemoveRecent(string path) {
      // The path is removed from both stored lists, so a pinned path disappears entirely.
      var l = BarList(Lng.T("Недавние")); l.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
      SaveBar(Lng.T("Недавние"), l);
      var p = Pins(); p.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase)); SaveBar(Lng.T("Закреплённые"), p);
    }
    private void ClearUnpinnedRecent() {
      var l = BarList(Lng.T("Недавние")); var pins = Pins();
      // Counts unpinned entries; when there are none, no question is asked.
      int n = 0; foreach(var x in l) if(!pins.Exists(p => string.Equals(p, x, StringComparison.OrdinalIgnoreCase))) n++;
      if(n == 0) return;
      if(MessageBox.Show(this, Lng.T("Очистить недавние файлы?\nЗакреплённые останутся."), "Construct PDF",
           MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      // Removes only entries matching no pin; the pin list itself is left as stored.
      l.RemoveAll(x => !pins.Exists(p => string.Equals(p, x, StringComparison.OrdinalIgnoreCase)));
      SaveBar(Lng.T("Недавние"), l);
      if(view != null) view.Invalidate();
    }
    private void ShowInFolder(string path) {
      // Paths not on disk get a status message instead of opening Explorer.
      if(string.IsNullOrEmpty(path) || !File.Exists(path)) { Status(Lng.T("Файл ещё не сохранён")); return; }
      // The "/select," argument with a quoted path makes Explorer open the folder with the file
      // highlighted.
      try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
      catch(Exception e) { Error("Не удалось открыть папку", e); }
    }

    private ToolStripSplitButton BuildOpenButton() {
      var b = Win11.Setup(new ToolStripSplitButton(), Lng.T("Открыть"), "\uED25", Lng.T("Открыть PDF (Ctrl+O) · стрелка — недавние файлы"));
      b.DropDownButtonWidth = App.S(24);
      b.ButtonClick += (s, e) => OpenDialog();
      b.DropDownDirection = System.Windows.Forms.ToolStripDropDownDirection.BelowRight;
      var dd = (ToolStripDropDownMenu)b.DropDown;
      StyleMenu(dd);
      dd.ShowImageMargin = false;
      // The menu is rebuilt by FillRecent on every opening, so it reflects the current stored
      // lists.
      b.DropDownOpening += (s, e) => FillRecent(dd);
      dd.Items.Add(new ToolStripMenuItem("…") { Enabled = false }); // filled on open
      return b;
    }

    private ToolStripSplitButton BuildSaveButton() {
      var b = Win11.Setup<ToolStripSplitButton>(new ToolStripSplitButton(), Lng.T("Сохранить"), "\uE74E",
        Lng.T("Сохранить (Ctrl+S) · стрелка — сохранить как, в Word, картинками, сжать"));
      b.DropDownButtonWidth = App.S(24);
      b.ButtonClick += (s, e) => Save(false);
      b.DropDownDirection = System.Windows.Forms.ToolStripDropDownDirection.BelowRight;
      var dd = (ToolStripDropDownMenu)b.DropDown;
      StyleMenu(dd);
      // Item factory: the glyph is coloured by ToolColor for the item's text, and the click
      // handler is attached.
      Func<string, string, string, EventHandler, ToolStripMenuItem> item = (t, gl, key, h) => {
        var tg = Win11.ToolColor(t);
        var it = new ToolStripMenuItem(t, Win11.Glyph(gl, tg)) {
          ForeColor = App.Text, ShortcutKeyDisplayString = key };
        it.Click += h; return it;
      };
      dd.Items.Add(item(Lng.T("Сохранить как…"), "\uE792", "Ctrl+Shift+S", (s, e) => Save(true)));
      dd.Items.Add(new ToolStripSeparator());
      dd.Items.Add(item(Lng.T("Подготовка к электронной подаче…"), "\uE724", "", (s, e) => SubmitStart()));
      dd.Items.Add(item(Lng.T("Сохранить в Word…"), "\uE8A5", "", (s, e) => SaveToWord()));
      dd.Items.Add(item(Lng.T("Сохранить в Excel…"), "\uE8A9", "", (s, e) => SaveToExcel()));
      dd.Items.Add(item(Lng.T("Сохранить картинками…"), "\uEB9F", "", (s, e) => SaveAsImages()));
      dd.Items.Add(item(Lng.T("Сжать до размера…"), "\uE73F", "", (s, e) => ShrinkToSize()));
      // Every item is enabled exactly when a document is open.
      b.DropDownOpening += (s, e) => { bool dirty = doc != null; foreach(var it in dd.Items) ((ToolStripItem)it).Enabled = dirty; };
      return b;
    }
  }
}
