/*
 * Holds the main window's shared state (current tab, tool buttons, clipboard and pending-action
 * fields) and two pieces of logic. Comparing asks for a second file, converts it in the background
 * if its extension is in Conv.Word, opens both sides as PdfDoc and hands them to a CompareForm as
 * old then new. Undo and redo history lives on the current DocTab and is trimmed by count and by
 * the total bytes of both lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace PdfEditor {
	partial class MainForm : Form {
		public string[] OpenOnShow;
		public string[] MergeOnShow;
		public string[] ShrinkOnShow;
		public string[] ActFiles;
		public string ActOnShow;
		MergeDialog mergeDlg;
		DocTab tabHoverTarget;
		static byte[] pageClip; static int pageClipCount;
		DocTab cur;
		ToolStripButton undoBtn;
		ToolStripButton redoBtn;
		ToolStripButton printBtn;
		ToolStripSplitButton saveBtn;
		RenderWorker worker;
		float panelShare;
		const int UndoMax = 20;
		bool cropPending;
		ToolStripButton editBtn;
		ToolStripButton addTextBtn;
		ToolStripButton regionBtn;
		ToolStripDropDownButton layersBtn;
		static ObjClip objClip;
		static uint objClipSeq;
		TextBox inlineBox;
		Action<string> inlineCommit;
		bool signWarned;
		bool scanBigGuard;
		const string ClipMark = "ConstructPDF.Object";
		static string ClipToken;
		ToolStripLabel editHint;
		Label scanBanner;
		Rectangle lastRegion;
		ToolStripLabel markHint;
		bool notePending;
		bool noteDelete;
		int paneKind;
		PdfDoc bmDoc;
		int suspPage;
		const int FieldDel = 9;
		Timer editOcrTimer;
		bool editOcrBusy;
		string stampPending;
		const float A4W = 595.28f;
		const float A4H = 841.89f;
		const int RecentMax = 30;
		bool redactPending;
		SignForm signPending;
		OfficeStampForm officePending;
		Panel updBar;
		ToolStripLabel sideTitle;
		ToolStripButton markBtn;
		int markKind;
		int markColor;
		ToolStripButton eraseBtn;
		bool toolsShown;
		string lastClipFile;
		string findFor;

		[DllImport("user32.dll")]
		static extern uint GetClipboardSequenceNumber();

		// сравнение открытого документа с другим файлом (PDF или Word)
		void CompareStart() {
			if (doc == null) { Status(Lng.T("Откройте документ — его будем сравнивать с другим")); return; }
			string other;
			using (var dlg = new OpenFileDialog()) {
				dlg.Filter = Lng.T("PDF и Word (*.pdf;*.doc;*.docx;*.rtf;*.odt)|*.pdf;*.doc;*.docx;*.docm;*.rtf;*.odt|Документы PDF (*.pdf)|*.pdf");
				dlg.Title = Lng.T("С каким файлом сравнить «") + Path.GetFileName(doc.Path) + "»?";
				// Failures here only lose the starting folder; the dialog still opens.
				try { dlg.InitialDirectory = Path.GetDirectoryName(doc.Path); } catch { }
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				other = dlg.FileName;
			}
			var order = MessageBox.Show(this, Lng.T("Что было раньше?\n\nДа — «") + Path.GetFileName(doc.Path) +
				Lng.T("» (открытый) — старая версия, выбранный — новая.\nНет — наоборот."),
				"Construct PDF", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if (order == DialogResult.Cancel) return;
			PdfDoc mine = null, theirs = null;
			try {
				// Built from doc.ToBytes(), so the compare form gets its own PdfDoc instance,
				// separate from the open tab's.
				mine = new PdfDoc(doc.Path, doc.ToBytes());
				string ext = Path.GetExtension(other).ToLowerInvariant();
				if (Array.IndexOf(Conv.Word, ext) >= 0) {
					var bg = Bg.Go<byte[]>(this, Lng.T("Сравнение"), Lng.T("Готовлю документ для сравнения…"), run => Conv.ToPdf(other, false));
					if (bg.Error != null) throw bg.Error;
					// No form will take ownership after a cancel or empty result, so the copy made
					// above is released here.
					if (bg.Cancelled || bg.Value == null) { mine.Dispose(); return; }
					theirs = new PdfDoc(other, bg.Value);
				} else theirs = new PdfDoc(other);
			} catch (Exception ex) {
				// Each Dispose is guarded on its own so a second failure cannot hide the error
				// being reported.
				try { if (mine != null) mine.Dispose(); } catch { }
				try { if (theirs != null) theirs.Dispose(); } catch { }
				Error("Не удалось открыть файл для сравнения", ex);
				return;
			}
			string mineName = Path.GetFileName(doc.Path), theirName = Path.GetFileName(other);
			// Yes means the open document is the old version and goes first; No swaps the pairs.
			var form = order == DialogResult.Yes
				? new CompareForm(mine, mineName, theirs, theirName)
				: new CompareForm(theirs, theirName, mine, mineName);
			form.Show(this);
		}

		PdfDoc doc { get { return cur == null ? null : cur.Doc; } }
		/// <summary>
		/// Both read cur directly, so callers need a current tab.
		/// </summary>
		List<byte[]> undo { get { return cur.Undo; } }
		List<byte[]> redo { get { return cur.Redo; } }

		// предел памяти истории: 150 МБ в 32-битном процессе, 400 МБ в 64-битном
		static long UndoByteMax { get { return IntPtr.Size < 8 ? 150L * 1024 * 1024 : 400L * 1024 * 1024; } }

		static long UndoBytes(List<byte[]> list) {
			long total = 0;
			foreach (var b in list) if (b != null) total += b.Length;
			return total;
		}

		/// <summary>
		/// Drops the oldest undo snapshots, first down to UndoMax, then while undo plus redo bytes
		/// exceed UndoByteMax, keeping at least 3 undo entries; redo is never cut. Example in a
		/// 64-bit process: five 100 MB undo snapshots total 500 MB, one is dropped to reach 400 MB,
		/// which is not above the limit, so four remain.
		/// </summary>
		void TrimUndo() {
			while (undo.Count > UndoMax) undo.RemoveAt(0);
			long total = UndoBytes(undo) + UndoBytes(redo);
			while (undo.Count > 3 && total > UndoByteMax) {
				total -= undo[0].Length;
				undo.RemoveAt(0);
			}
		}
	}
}
