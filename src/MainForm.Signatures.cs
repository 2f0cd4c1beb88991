/*
 * Signing, stamping, court-submission and size-reduction commands of the main window. SignBatch
 * only picks files and hands them to SignFilesBatch, which SubmitBuild also calls to sign the
 * files it has just written. OfficeStampStart parks the chosen stamp form in officePending and
 * switches the canvas to region mode; OfficeRegion consumes and disposes that form when the canvas
 * reports a rectangle, so the two run in that order. SubmitStart gathers facts about the open
 * document, derives parts from bookmarks and may run OCR against a snapshot that is restored
 * afterwards, while SubmitBuild writes the parts in a background run. ShrinkToSize and the update
 * bar stand on their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor {
internal partial class MainForm : Form {
 	/// <summary>
 	/// The dialog opens in the current document's folder when that file exists on disk; cancelling
 	/// or choosing nothing returns before the signing form appears.
 	/// </summary>
 	void SignBatch() {
 		OpenFileDialog dlg = new OpenFileDialog { Filter = Lng.T("Документы PDF (*.pdf)|*.pdf"), Multiselect = true, Title = Lng.T("Выберите PDF для подписи пачкой") };
		string[] files;
 		using (dlg) {
			if (doc != null && File.Exists(doc.Path)) dlg.InitialDirectory = Path.GetDirectoryName(doc.Path);
			if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FileNames.Length == 0) return;
			files = dlg.FileNames;
		}
		SignFilesBatch(files, true);
	}
	/// <summary>
	/// Precondition: files has at least one entry, because the form title reads files[0]. Files are
	/// handled independently: an exception adds a line to skipped and the loop moves on. The
	/// finally block frees the certificate context, disposes the form and clears Mchd.Current even
	/// if the loop itself throws. nearSource only selects the closing sentence of the summary.
	/// </summary>
	void SignFilesBatch(string[] files, bool nearSource) {
		SignForm form = new SignForm(Lng.T("Файлов: ") + files.Length + " (" + Path.GetFileName(files[0]) + (files.Length > 1 ? Lng.T(" и др.") : "") + ")", true);
		if (form.ShowDialog(this) != DialogResult.OK) { form.Dispose(); return; }
		// A layout picked in the form wins; otherwise the current global layout is used for every
		// file in the batch.
		StampLayout layChosen = form.StampLay != null ? form.StampLay : StampLayouts.Current;
		var ok = new List<string>(); var skipped = new List<string>();
		try {
			Cursor = Cursors.WaitCursor;
			for (int i = 0; i < files.Length; i++) {
				string path = files[i];
				// DoEvents lets the status text repaint between files, since the whole loop runs
				// on the UI thread.
				Status(Lng.T("Подписываю ") + (i + 1) + Lng.T(" из ") + files.Length + ": " + Path.GetFileName(path) + Lng.T(" (КриптоПро может спросить ПИН-код)")); Application.DoEvents();
				try {
					byte[] raw = File.ReadAllBytes(path);
					byte[] outPdf = null; string outPath = null;
					if (form.Pdf) {
						// continue skips both the ok entry and the .sig step, so a protected file
						// produces nothing at all.
						if (DiskEncrypted(raw)) { skipped.Add(Path.GetFileName(path) + Lng.T(" — файл с защитой: сначала «Разблокировать PDF» и подпишите копию")); continue; }
						raw = AttachPoa(raw);
						PdfSigner.Place place = null;
// штамп как в открытом документе: верх/низ страницы в её повёрнутом виде — сами вычисляем остальное в прямоугольнике до поворота, остальное дописывает метод
						if (form.Stamp) {
							using (PdfDoc d = new PdfDoc(path)) {
								// Where == 1 selects the first page; any other value selects the
								// last, e.g. page 4 of a 5-page file.
								int page = form.Where == 1 ? 0 : d.Count - 1;
								// The corner rectangle is mapped into the page's user space and
								// read back as left, bottom, right, top.
								double[] o = d.Map(page).UserBox(Corner(d.Pages[page], layChosen));
								place = new PdfSigner.Place { Page = page, L = (float)o[0], B = (float)o[1], R = (float)o[2], T = (float)o[3], Rotate = d.Rotation(page), Layout = layChosen };
							}
						}
						outPdf = PdfSigner.SignPdf(raw, form.Cert, place, form.Reason);
						// The copy goes beside the source under the name from SignedName, e.g.
						// act.pdf → "act (подписан).pdf", so the source is never overwritten.
						outPath = Path.Combine(Path.GetDirectoryName(path), SignedName(path) + ".pdf");
						PdfDoc.WriteFileSafe(outPath, outPdf);
					}
					if (form.Sig) {
						// The .sig is placed next to the signed copy when one was made, otherwise
						// next to the source. It signs outPdf when present, so the detached
						// signature covers the bytes actually written. With only .sig chosen,
						// a.pdf gives a.pdf.sig over the unchanged file.
						string near = outPath != null ? outPath : path;
						PdfDoc.WriteFileSafe(near + ".sig", PdfSigner.SignDetached(outPdf != null ? outPdf : raw, form.Cert));
						CopyPoa(Path.GetDirectoryName(near));
					}
					// Reached only when every chosen step for this file succeeded.
					ok.Add(Path.GetFileName(outPath ?? path) + (form.Sig ? " + .sig" : ""));
				} catch (PasswordException) { skipped.Add(Path.GetFileName(path) + Lng.T(" — файл под паролем")); }
				catch (Exception ex) { skipped.Add(Path.GetFileName(path) + " — " + ex.Message); }
			}
		} finally {
			Cursor = Cursors.Default;
			// A failure to free the context is swallowed so that disposal and clearing still
			// happen.
			try { Crypto.CertFreeCertificateContext(form.Cert.Ctx); } catch { }
			form.Dispose();
			Mchd.Current = null;
		}
		StringBuilder done = new StringBuilder(Lng.T("Подписано файлов: ") + ok.Count + Lng.T(" из ") + files.Length + "\n");
		foreach (string n in ok) done.Append("  ✔ ").Append(n).Append("\n");
		if (skipped.Count > 0) { done.Append(Lng.T("\nНе подписаны:\n")); foreach (string s in skipped) done.Append("  ✖ ").Append(s).Append("\n"); }
		done.Append(nearSource ? Lng.T("\nПодписанные копии — рядом с исходными файлами.") : Lng.T("\nПодписи — рядом с файлами, в той же папке."));
		// The warning icon appears as soon as any file was skipped.
		MessageBox.Show(this, done.ToString(), "Construct PDF", MessageBoxButtons.OK, skipped.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
		Status(Lng.T("Подписано пачкой: ") + ok.Count + Lng.T(" из ") + files.Length);
	}
	/// <summary>
	/// The saved file is read when the document is unmodified and present on disk; otherwise
	/// OriginalBytes is used. A read error is reported and the dialog is not shown.
	/// </summary>
	void SigCheck() { if (doc == null) return; byte[] data; try { data = !doc.Modified && File.Exists(doc.Path) ? File.ReadAllBytes(doc.Path) : doc.OriginalBytes(); } catch (Exception ex) { Error("Не удалось прочитать файл", ex); return; }
		using (SigCheckForm f = new SigCheckForm(doc.Path, data)) f.ShowDialog(this); }
// «подписан» + «подписан N» → «подписан N+1» (как Ф.И.О. (2)), чтобы не затереть предыдущую подпись
	static string SignedName(string src) {
		string b = Path.GetFileNameWithoutExtension(src);
		// The lazy group 1 keeps the base name, and the repeated tail strips every trailing
		// "(подписан)" or "(signed)" mark, numbered or not. Group 2 keeps the last number captured
		// in any repetition. Examples: "act" does not match and becomes "act (подписан)"; "act
		// (подписан)" gives last 1 and becomes "act (подписан 2)"; "act (подписан 3) (подписан)"
		// becomes "act (подписан 4)".
		System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(b, "^(.*?)(?:\\s*\\((?:подписан|signed)(?:\\s+(\\d+))?\\))+$");
		if (!m.Success) return b + Lng.T(" (подписан)");
// «подписан» и «подписан N» ставят в любом порядке — новая всегда идёт вслед за самой поздней
		int last = 1; if (m.Groups[2].Success) int.TryParse(m.Groups[2].Value, out last);
		return m.Groups[1].Value + Lng.T(" (подписан ") + (last + 1) + ")";
	}
	/// <summary>
	/// Nothing is placed here. The form stays open in officePending until OfficeRegion consumes it,
	/// and the canvas shows a preview of the stamp's size.
	/// </summary>
	void OfficeStampStart() {
		if (doc == null) { Status(Lng.T("Откройте документ")); return; }
		OfficeStampForm form = new OfficeStampForm(doc.Count);
		if (form.ShowDialog(this) != DialogResult.OK) { form.Dispose(); return; }
		officePending = form;
		StampLayout ch = form.Chosen;
		view.ClearStamp();
		// The preview is 640 px wide, with its height following the layout's aspect ratio and at
		// least 10 px; e.g. 60×30 mm gives 640×320. The 1 mm floor on width avoids dividing by
		// zero, and a render failure only leaves the preview empty.
		try { view.StampPreview = StampLayouts.Render(ch, form.Data, 640, Math.Max(10, (int)(640f * ch.HeightMm / Math.Max(1f, ch.WidthMm)))); } catch { }
		view.StampSize = new SizeF(ch.WidthPt, ch.HeightPt);
		view.Mode = PageView.Tool.Region;        // рамку тянем и щелчком (размер штампа), и таскаем за середину
		Status(Lng.T("Щёлкните там, где поставить штамп «") + ch.Name + Lng.T("», или растяните рамку — свой размер (Esc — отмена)"));
	}
// приходит с холста; true — рамка ушла на штамп
	bool OfficeRegion(int page, RectangleF r) {
		// Returns false when no stamp is pending, so the canvas treats the rectangle as an
		// ordinary region.
		if (officePending == null) return false;
		// Pending is cleared first so that a second rectangle cannot reuse the form; the finally
		// block disposes it whatever happens.
		OfficeStampForm form = officePending; officePending = null;
		view.ClearRegion(); view.ClearStamp(); regionPanel.Visible = false; view.Mode = PageView.Tool.Edit;
		StampLayout lay = form.Chosen;
		// A frame narrower than 10 pt or shorter than 5 pt counts as a click, and the layout's own
		// size is centred on that point.
		if (r.Width < 10 || r.Height < 5) { PointF c = new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); r = new RectangleF(c.X - lay.WidthPt / 2, c.Y - lay.HeightPt / 2, lay.WidthPt, lay.HeightPt); }
		// The bitmap is rendered at 300 dpi from points, with a minimum of 40×16 px; a 144×72 pt
		// frame gives 600×300 px.
		int W = Math.Max(40, (int)(r.Width * 300 / 72)), H = Math.Max(16, (int)(r.Height * 300 / 72));
		int newIdx = -1;
		List<int> pages = new List<int>();
		if (form.AllPages) for (int i = 0; i < doc.Count; i++) pages.Add(i); else pages.Add(page);
		try {
			using (Bitmap img = StampLayouts.Render(lay, form.Data, W, H))
				if (SignCheck()) {
					if (Edit(() => { foreach (int p in pages) {
						SizeF sz = doc.Pages[p];
// на каждой странице — там же, где отмечено: та же часть страницы; в углу — к своему краю
						SizeF here = doc.Pages[page];
						// A coordinate in the far half of the marked page is measured from that
						// page's far edge instead. Example: X = 450 on a 595-wide page, pasted
						// onto an 842-wide page, gives 842 − 145 = 697.
						float tx = r.X, ty = r.Y;
						if (r.X > here.Width / 2) tx = sz.Width - (here.Width - r.X);
						if (r.Y > here.Height / 2) ty = sz.Height - (here.Height - r.Y);
						// Clamping keeps the whole frame on the target page, e.g. a 100-wide frame
						// on an 842-wide page starts at 742 at most.
						tx = Math.Max(0, Math.Min(sz.Width - r.Width, tx)); ty = Math.Max(0, Math.Min(sz.Height - r.Height, ty));
						int idx = doc.PasteObj(p, new ObjClip { Type = 3, Bmp = img, Size = r.Size }, new RectangleF(tx, ty, r.Width, r.Height));
						// Only the index on the marked page is kept, so the new stamp there can be
						// selected after the edit.
						if (p == page) newIdx = idx;
					} return page; }, pages.Count > 1 ? Lng.T("Штамп «") + lay.Name + Lng.T("» поставлен на ") + pages.Count + Lng.T(" стр.") : Lng.T("Штамп «") + lay.Name + Lng.T("» поставлен — тяните, меняйте размер"), true) && newIdx >= 0) view.Select(page, newIdx);
}
		} catch (Exception ex) { Error("Штамп не поставлен", ex); } finally { form.Dispose(); }
		// Returns true even after an error, because the rectangle was meant for the stamp.
		return true;
	}
// документ по правилам ЭП суда (шаблон задаёт требования): разделить на тома по своим частям, взять до MB, в оттенках серого, подписать своим ЭП; исходный открытый PDF не меняется
	void SubmitStart() {
		// With no document open, the user may pick one; the method stops if it still fails to
		// open.
		if (doc == null) { using (OpenFileDialog dlg = new OpenFileDialog { Filter = Conv.Filter, Title = Lng.T("Выберите документ для подачи: PDF, картинки, Word") }) if (dlg.ShowDialog(this) == DialogResult.OK) OpenFile(dlg.FileName); if (doc == null) return; }
		SubmitInfo info = new SubmitInfo { Pages = doc.Count, Encrypted = doc.Encrypted, Restricted = doc.SecurityRevision >= 0 || doc.Restricted };
		var noText = doc.PagesWithoutText(); info.NoText = noText.Count;
		for (int i = 0; i < doc.Count; i++) if (doc.Rotation(i) != 0) info.Rotated++;
		try { info.Size = !doc.Modified && File.Exists(doc.Path) ? new FileInfo(doc.Path).Length : doc.ToBytes().Length; } catch { }
		var top = new SortedDictionary<int, string>();
		// The first bookmark found for a page names it; out-of-range pages are ignored, and a
		// bookmark read failure simply leaves no parts.
		try { foreach (BmNode n in doc.Bookmarks()) if (n.Page >= 0 && n.Page < doc.Count && !top.ContainsKey(n.Page)) top[n.Page] = n.Title; } catch { }
		var parts = new List<KeyValuePair<string, int[]>>();
		// Two or more bookmarked pages split the document into parts. The first part always starts
		// at page 0, and each part ends just before the next bookmark. Example: 10 pages with
		// bookmarks on 2 and 6 give pages 0–5 and 6–9. Fewer than two leave parts empty.
		if (top.Count >= 2) { var keys = new List<int>(top.Keys); for (int k = 0; k < keys.Count; k++) { int a = k == 0 ? 0 : keys[k], b = k + 1 < keys.Count ? keys[k + 1] - 1 : doc.Count - 1; var pg = new List<int>(); for (int p = a; p <= b; p++) pg.Add(p); parts.Add(new KeyValuePair<string, int[]>(top[keys[k]], pg.ToArray())); info.Parts.Add(new KeyValuePair<string, int>(top[keys[k]], pg.Count)); } }
		SubmitForm f; using (f = new SubmitForm(info, doc.Path)) if (f.ShowDialog(this) != DialogResult.OK) return;
// распознавание — чтобы страницы-сканы вошли в тот же файл с текстом: состояние документа сохраняется во временную память и потом возвращается
		byte[] ocrSnap = null; bool wasModified = doc.Modified;
		// These values record the state that must come back after OCR: the document object, the
		// undo depth and a copy of the redo list.
		var ocrDoc = doc; int undoMark = undo.Count; var redoBefore = new List<byte[]>(redo);
		if (f.Ocr && noText.Count > 0) {
			try { ocrSnap = doc.ToBytes(); } catch { ocrSnap = null; }      // не вышло уложиться в память — лучше готовить без распознавания, чем порушить документ
			if (ocrSnap == null) Status(Lng.T("Распознавание пропущено: не удалось сохранить состояние документа"));
			else if (!RunOcr(false, null, noText)) Status(Lng.T("Распознавание не выполнено — сохраняю без него"));
		}
		try { SubmitBuild(f, parts); } finally {
			// Restoring happens only if the same document is still open. It reloads the snapshot,
			// restores the Modified flag, trims the undo entries added by OCR and puts back the
			// old redo list, so recognised text ends up only in the produced files.
			if (ocrSnap != null && ReferenceEquals(doc, ocrDoc)) {
				try { doc.Load(ocrSnap); } catch (Exception ex) { Log.Error("подача: возврат документа", ex); }
				doc.Modified = wasModified;
				while (undo.Count > undoMark) undo.RemoveAt(undo.Count - 1);
				redo.Clear(); redo.AddRange(redoBefore);
				RefreshKeep();
			}
		}
	}
	void SubmitBuild(SubmitForm f, List<KeyValuePair<string, int[]>> parts) {
		// Without splitting, one part holds every page under DocName.
		if (!f.Split) { int[] all = new int[doc.Count]; for (int k = 0; k < all.Length; k++) all[k] = k; parts = new List<KeyValuePair<string, int[]>> { new KeyValuePair<string, int[]>(f.DocName, all) }; }
		var made = new List<string>(); var report = new StringBuilder(); bool warn = false;
		if (doc.SignatureCount > 0) { warn = true; report.Append(Lng.T("  ⚠ Встроенная подпись в копиях недействительна: файл собран заново. Исходный не изменён.")).Append('\n'); }
		// Runs as a background job; Step returning false means the user cancelled, and the lambda
		// returns 0.
		var run = Bg.Go(this, Lng.T("Подготовка к электронной подаче"), Lng.T("Готовлю файлы…"), r => {
			Directory.CreateDirectory(f.Folder);
			for (int i = 0; i < parts.Count; i++) {
				var part = parts[i];
				if (!r.Step(i, parts.Count, string.Format(Lng.T("Готовлю файл {0} из {1}: {2}…"), i + 1, parts.Count, part.Key))) return 0;
				// A single part takes the whole document without security; otherwise only that
				// part's pages are extracted.
				byte[] outPdf = parts.Count == 1 ? doc.ToBytesNoSecurity() : doc.ExtractBytes(part.Value);
				string say = "", liv = "";
				// && binds tighter than ||, so compression runs when the file exceeds a non-zero
				// limit or whenever gray is requested.
				if (f.MaxBytes > 0 && outPdf.Length > f.MaxBytes || f.Gray) {
					Shrink.Result res = Shrink.ToSize(outPdf, f.MaxBytes > 0 ? f.MaxBytes : long.MaxValue, f.Gray, (cur, tot) => r.Step(cur, tot, string.Format(Lng.T("Страница {0} из {1}…"), cur + 1, tot)));
					if (res == null || r.Cancelled) return 0;
					if (res.Data.Length < outPdf.Length || f.Gray) outPdf = res.Data;       // ничего не ужалось — оставляем исходный файл
					say = Lng.T(" · сжато: ") + res.Level;
					liv = res.Level ?? "";
				}
				if (r.Cancelled) return 0;
				string shortName = SubmitRun.FileName(parts.Count == 1 ? f.DocName : part.Key, part.Value.Length, f.Sheets);
				// The name is made unique against the folder and the files already written, and
				// shortName then follows the real name.
				string path = SubmitRun.Unique(f.Folder, shortName, made);
				shortName = Path.GetFileName(path);
				PdfDoc.WriteFileSafe(path, outPdf);
				// A numbering failure does not stop the run; it only turns the report into a
				// warning.
				if (f.Nums) { try { NumberCopy(path, 1, part.Value.Length, "", 0); say += Lng.T(" · листы пронумерованы"); } catch (Exception ex) { warn = true; say += Lng.T(" · номера не ставились: ") + ex.Message; } }
				made.Add(path);
				// A part still over the limit after compression, or compressed to low resolution,
				// turns the report into a warning. The size is the written file's, numbers included.
				long size = new FileInfo(path).Length;
				bool bad = f.MaxBytes > 0 && size > f.MaxBytes, low = SubmitRun.LowDpi(liv);
				if (bad || low) warn = true;
				report.Append(bad || low ? "  ⚠ " : "  ✔ ").Append(shortName).Append(" — ").Append(Shrink.Size(size)).Append(say)
					.Append(bad ? Lng.T(" · больше лимита: в файле мало картинок, сжимать нечего — разделите его") : "")
					.Append(low ? Lng.T(" · разрешение ниже 200 точек: для суда обычно нужно 200–300") : "").Append('\n');
			}
			return made.Count;
		});
		if (run.Error != null) { Error("Не удалось подготовить к электронной подаче", run.Error); return; }
		// Files already written stay, and the status line counts them.
		if (run.Cancelled) { Status(made.Count == 0 ? Lng.T("Подготовка остановлена") : Lng.T("Подготовка остановлена. Уже сохранено: ") + made.Count); return; }
// готовые файлы подписываются тем же пакетным окном
		if (f.Sig && made.Count > 0) SignFilesBatch(made.ToArray(), false);
		string tpl = f.Tpl.Name;
		Status(Lng.T("Подготовлено к подаче («") + tpl + "»): " + made.Count + " " + ThumbList.Plural(made.Count, Lng.T("файл"), Lng.T("файла"), Lng.T("файлов")) + " — " + f.Folder);
		if (MessageBox.Show(this, Lng.T("Готово — «") + tpl + "»:\n\n" + report + Lng.T("\nПапка: ") + f.Folder + Lng.T("\nИсходный файл не изменён.\n\nОткрыть папку?"), "Construct PDF", MessageBoxButtons.YesNo, warn ? MessageBoxIcon.Warning : MessageBoxIcon.Information) == DialogResult.Yes)
			try { System.Diagnostics.Process.Start("explorer.exe", "\"" + f.Folder + "\""); } catch { }
	}
	void ShrinkToSize() {
		if (doc == null) { Status(Lng.T("Откройте PDF, который нужно сжать")); return; }
		// The limit is remembered between runs, with 10 MB as the default and the value clamped to
		// 1–2000.
		decimal def; decimal.TryParse(Cfg.Get("СжатьДоМБ", "10"), out def);
		Form f = new Form { Text = Lng.T("Сжать до размера — ") + "Construct PDF", Font = App.F(9.5f), BackColor = App.Bar, ForeColor = App.Text, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, AutoScaleMode = AutoScaleMode.None };
		using (f) {
			int cw = App.S(420), p = App.S(16); long cur = 0;
			// The size is read from disk when the document is unmodified, otherwise from the
			// serialized document; a failure leaves 0.
			try { cur = !doc.Modified && File.Exists(doc.Path) ? new FileInfo(doc.Path).Length : doc.ToBytes().Length; } catch { }
			f.Controls.Add(new Label { Text = Lng.T("Сейчас: ") + Shrink.Size(cur) + Lng.T(". Файл должен быть не больше, МБ:"), Bounds = new Rectangle(p, App.S(16), App.S(300), App.S(40)) });
			NumericUpDown mb = new NumericUpDown { Minimum = 1, Maximum = 2000, Value = Math.Max(1, Math.Min(2000, def)), Bounds = new Rectangle(p + App.S(304), App.S(18), App.S(80), App.S(24)), BackColor = App.Input, ForeColor = App.Text };
			CheckBox gray = new CheckBox { Text = Lng.T("Цветные картинки — в оттенки серого"), ForeColor = App.Text, Bounds = new Rectangle(p, App.S(60), cw - 2 * p, App.S(24)) };
			f.Controls.Add(new Label { Text = Lng.T("Картинки ужимаются ступенями (300 → 72 точки на дюйм) до первой, при которой файл укладывается. Исходный файл не меняется."), ForeColor = App.TextDim, Bounds = new Rectangle(p, App.S(88), cw - 2 * p, App.S(40)) });
			Button ok = new Button { Text = Lng.T("Сжать…"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.OK, Bounds = new Rectangle(cw - p - App.S(250), App.S(136), App.S(120), App.S(32)) };
			Button no = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(cw - p - App.S(124), App.S(136), App.S(124), App.S(32)) };
			f.Controls.AddRange(new Control[] { mb, gray, ok, no });
			f.AcceptButton = ok; f.CancelButton = no; f.ClientSize = new Size(cw, App.S(182));
			if (f.ShowDialog(this) != DialogResult.OK) return;
			Cfg.Set("СжатьДоМБ", mb.Value.ToString());
			// Megabytes are binary: 10 gives 10,485,760 bytes.
			long target = (long)(mb.Value * 1024 * 1024);
			string outPath;
			using (SaveFileDialog sfd = new SaveFileDialog { Filter = Lng.T("Документ PDF (*.pdf)|*.pdf"), Title = Lng.T("Сохранить сжатый PDF"), FileName = SubmitRun.Trim(Path.GetFileNameWithoutExtension(doc.Path), 60) + Lng.T(" (до ") + mb.Value + Lng.T(" МБ).pdf") }) {
				try { sfd.InitialDirectory = Path.GetDirectoryName(doc.Path); } catch { }
				if (sfd.ShowDialog(this) != DialogResult.OK) return;
				outPath = sfd.FileName;
			}
			try {
				bool mono = gray.Checked; decimal mb2 = mb.Value;
				f.Hide();              // пока считает — только полоска «Сжимаю…», диалог скрыт
				var run = Bg.Go(this, Lng.T("Сжать до размера"), Lng.T("Сжимаю…"), r => {
					Shrink.Result res = Shrink.ToSize(doc.ToBytesNoSecurity(), target, mono, (cu, t) => r.Step(cu, t, string.Format(Lng.T("Страница {0} из {1}…"), cu + 1, t)));
					// A null result or a cancel becomes an exception, so the output file is not
					// written.
					if (res == null || r.Cancelled) throw new OperationCanceledException();
					PdfDoc.WriteFileSafe(outPath, res.Data);
					return res;
				});
				if (run.Cancelled) { Status(Lng.T("Сжатие остановлено")); return; }
				if (run.Error != null) throw run.Error;
				Shrink.Result result = run.Value;
				string msg = Lng.T("Сохранено: ") + Path.GetFileName(outPath) + " — " + Shrink.Size(result.After) + Lng.T(" (было ") + Shrink.Size(cur) + ", " + result.Level + ")";
				Status(msg);
				// The size is shown even when it does not fit, and the warning is added only in
				// that case.
				if (!result.Fits) MessageBox.Show(this, msg + Lng.T("\n\nДо ") + mb2 + Lng.T(" МБ сжать не удалось: в файле мало картинок или они уже сжаты. Разделите файл («Разделить PDF» — по размеру)."), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			} catch (Exception ex) { Error("Не удалось сжать", ex); } }
	}
	public string CurrentPath { get { return doc != null ? doc.Path : null; } }
	public void ShowUpdate(string ver, string url, string notes) {
		// Only one bar is shown at a time; CloseUpdate resets updBar so that a later call can show
		// it again.
		if (updBar != null) return;
		updBar = new Panel { Dock = DockStyle.Top, Height = App.S(40), BackColor = Theme.AccentOn };
		Label lab = new Label { Text = Lng.T("Доступна новая версия ") + "Construct PDF " + ver + (string.IsNullOrEmpty(notes) ? "" : " — " + notes), AutoSize = false, ForeColor = Color.White, Font = App.F(9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Location = new Point(App.S(16), 0), Height = App.S(40), AutoEllipsis = true };
		Button get = new Button { Text = Lng.T("Скачать"), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Theme.AccentOn, Font = App.F(9f, FontStyle.Bold), Size = new Size(App.S(110), App.S(28)) }; get.FlatAppearance.BorderSize = 0;
		Button later = new Button { Text = Lng.T("Позже"), FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentOn, ForeColor = Color.White, Font = App.F(9f), Size = new Size(App.S(90), App.S(28)) }; later.FlatAppearance.BorderColor = Color.White;
		get.Click += delegate { Support.Open(url); CloseUpdate(); };
		later.Click += delegate { CloseUpdate(); };
		// The buttons are right-aligned and the label shrinks to the space left of them, to at
		// least 10 px.
		updBar.Resize += delegate { later.Location = new Point(updBar.Width - later.Width - App.S(12), (updBar.Height - later.Height) / 2); get.Location = new Point(later.Left - get.Width - App.S(8), later.Top); lab.Width = Math.Max(10, get.Left - lab.Left - App.S(8)); };
		updBar.Controls.Add(lab); updBar.Controls.Add(get); updBar.Controls.Add(later);
		Controls.Add(updBar); updBar.SendToBack();   // верхняя полоса — над ribbon
		Log.Write("доступно обновление " + ver);
	}
	void CloseUpdate() { if (updBar == null) return; Controls.Remove(updBar); updBar.Dispose(); updBar = null; }
}
}
