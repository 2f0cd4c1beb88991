/*
 * Works with annotations, metadata and page layout on a document held through PDFium: it finds,
 * recolors, adds, edits, deletes and lists note and text-markup annotations, rewrites the Info
 * dictionary, fits pages onto A4 sheets, builds an inventory PDF, and detects skew, deskews and
 * crops scanned pages from grayscale renders. Most PDFium work runs inside lock(Pdfium.Sync). Page
 * handles from PageH and annotation handles are closed in finally blocks. Points passed in are
 * display coordinates, which are turned into page user space through the PageMap from Map(i).
 * Methods that change the document call Touch afterwards, and those that change page geometry also
 * call ResetCaches and RefreshSizes first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace PdfEditor {
	internal partial class PdfDoc : IDisposable {
		/// <summary>
		/// Recolors the mark that MarkIndexAt finds under the display point and returns false when
		/// there is none or its handle cannot be opened. Touch runs only when PDFium accepted the
		/// new color.
		/// </summary>
		public bool RecolorMarkAt(int i, PointF disp, Color c) {
			bool ok = false;
			lock (Pdfium.Sync) {
				PageMap m = Map(i); IntPtr pg = PageH(i);
				try {
					int k = MarkIndexAt(pg, m, disp);
					if (k < 0) return false;
					IntPtr an = Pf.FPDFPage_GetAnnot(pg, k);
					if (an == IntPtr.Zero) return false;
					try {
						// Drops the stored appearance streams for appearance modes 0, 1 and 2 so
						// that a saved appearance no longer shows the old color. Failures here are
						// ignored so the color is still written.
						try { PfAnnotAp.FPDFAnnot_SetAP(an, 0, null); PfAnnotAp.FPDFAnnot_SetAP(an, 1, null); PfAnnotAp.FPDFAnnot_SetAP(an, 2, null); } catch { }
						ok = Pf.FPDFAnnot_SetColor(an, 0, c.R, c.G, c.B, 255) != 0;
						Pf.FPDFAnnot_SetStringValue(an, "M", PdfDate(DateTime.Now));
					} finally { Pf.FPDFPage_CloseAnnot(an); }
				} finally { Pdfium.FPDF_ClosePage(pg); }
			}
			if (ok) Touch();
			return ok;
		}
		/// <summary>
		/// Adds a yellow note annotation at the point, with the text, the current Windows user name
		/// as author "T", and the modification date "M". It throws when PDFium cannot create the
		/// annotation.
		/// </summary>
		public void AddNote(int i, PointF disp, string text) {
			lock (Pdfium.Sync) {
				PageMap m = Map(i); IntPtr pg = PageH(i);
				try {
					IntPtr an = Pf.FPDFPage_CreateAnnot(pg, Pf.FPDF_ANNOT_TEXT);
					if (an == IntPtr.Zero) throw new Exception(Lng.T("PDFium не создал заметку"));
					try {
						PD pd = m.ToUser(disp.X, disp.Y);
						float s = 9f;  // диаметр 18 pt
						// The box is 2·s wide and centred on the point; for a user-space point
						// (100, 200) it is Left 91, Right 109, Top 209, Bottom 191.
						Pf.RectF r = new Pf.RectF { Left = (float)pd.X - s, Top = (float)pd.Y + s, Right = (float)pd.X + s, Bottom = (float)pd.Y - s };
						Pf.FPDFAnnot_SetRect(an, ref r);
						Pf.FPDFAnnot_SetColor(an, 0, 255, 214, 51, 255);
						Pf.FPDFAnnot_SetStringValue(an, "Contents", text);
						Pf.FPDFAnnot_SetStringValue(an, "T", Environment.UserName);
						Pf.FPDFAnnot_SetStringValue(an, "M", PdfDate(DateTime.Now));
					} finally { Pf.FPDFPage_CloseAnnot(an); }
				} finally { Pdfium.FPDF_ClosePage(pg); }
				Touch();
			}
		}
		/// <summary>
		/// Returns the index of the note under the point, or -1. Annotations are scanned from the
		/// last index down, so where notes overlap the later one wins. Only the text subtype
		/// counts.
		/// </summary>
		public int NoteAt(int i, PointF disp) {
			lock (Pdfium.Sync) {
				PageMap m = Map(i); PD pd = m.ToUser(disp.X, disp.Y);
				IntPtr pg = PageH(i);
				try {
					for (int k = Pf.FPDFPage_GetAnnotCount(pg) - 1; k >= 0; k--) {
						IntPtr an = Pf.FPDFPage_GetAnnot(pg, k);
						if (an == IntPtr.Zero) continue;
						try {
							if (Pf.FPDFAnnot_GetSubtype(an) != Pf.FPDF_ANNOT_TEXT) continue;
							Pf.RectF r;
							if (Pf.FPDFAnnot_GetRect(an, out r) == 0) continue;
							// The rectangle corners are normalised with Min/Max because stored
							// corners may be swapped. The ±2 pt slack means a note spanning
							// 91..109 still catches x = 110.5.
							double l = Math.Min(r.Left, r.Right), rt = Math.Max(r.Left, r.Right);
							double t = Math.Min(r.Top, r.Bottom), b = Math.Max(r.Top, r.Bottom);
							if (pd.X >= l - 2 && pd.X <= rt + 2 && pd.Y >= t - 2 && pd.Y <= b + 2) return k;
						} finally { Pf.FPDFPage_CloseAnnot(an); }
					}
					return -1;
				} finally { Pdfium.FPDF_ClosePage(pg); }
			}
		}
		/// <summary>
		/// Reads the note at index k, as returned by NoteAt or ListMarks, and returns its Contents
		/// with the author in the out value. Both are empty when the annotation cannot be opened.
		/// </summary>
		public string NoteText(int i, int k, out string author) {
			author = "";
			lock (Pdfium.Sync) {
				IntPtr pg = PageH(i);
				try {
					IntPtr an = Pf.FPDFPage_GetAnnot(pg, k); if (an == IntPtr.Zero) return "";
					try { author = Str(an, "T"); return Str(an, "Contents"); }
					finally { Pf.FPDFPage_CloseAnnot(an); }
				} finally { Pdfium.FPDF_ClosePage(pg); }
			}
		}
		/// <summary>
		/// Uses the two-call pattern: the first call with a null buffer returns the byte size
		/// including the UTF-16 terminator. A size of 2 or less means nothing but the terminator,
		/// so "" is returned without a second call.
		/// </summary>
		static string Str(IntPtr an, string key) {
			uint nb = PfInfo.FPDFAnnot_GetStringValue(an, key, null, 0);
			if (nb <= 2) return "";
			byte[] b = new byte[nb]; PfInfo.FPDFAnnot_GetStringValue(an, key, b, nb);
			return PfInfo.Utf16(b, nb);
		}
		/// <summary>
		/// Replaces the note text and refreshes "M". It throws when the index does not open an
		/// annotation.
		/// </summary>
		public void SetNoteText(int i, int k, string text) {
			lock (Pdfium.Sync) {
				IntPtr pg = PageH(i);
				try {
					IntPtr an = Pf.FPDFPage_GetAnnot(pg, k);
					if (an == IntPtr.Zero) throw new Exception(Lng.T("заметка не найдена"));
					try {
						Pf.FPDFAnnot_SetStringValue(an, "Contents", text);
						Pf.FPDFAnnot_SetStringValue(an, "M", PdfDate(DateTime.Now));
					} finally { Pf.FPDFPage_CloseAnnot(an); }
				} finally { Pdfium.FPDF_ClosePage(pg); }
				Touch();
			}
		}
		/// <summary>
		/// Removes annotation k and throws if PDFium refuses. Later annotations on the page move
		/// down one index, so indexes collected earlier for this page may no longer match.
		/// </summary>
		public void DeleteNote(int i, int k) {
			lock (Pdfium.Sync) {
				IntPtr pg = PageH(i);
				try {
					if (Pf.FPDFPage_RemoveAnnot(pg, k) == 0) throw new Exception(Lng.T("заметка не удалилась"));
				} finally { Pdfium.FPDF_ClosePage(pg); }
				Touch();
			}
		}

		/// <summary>
		/// Gives the user-facing label for the supported subtypes; null tells ListMarks to skip the
		/// annotation.
		/// </summary>
		static string MarkKind(int st) {
			if (st == Pf.FPDF_ANNOT_HIGHLIGHT) return Lng.T("маркер");
			if (st == Pf.FPDF_ANNOT_UNDERLINE) return Lng.T("подчёркивание");
			if (st == Pf.FPDF_ANNOT_SQUIGGLY) return Lng.T("волнистое");
			if (st == Pf.FPDF_ANNOT_STRIKEOUT) return Lng.T("зачёркивание");
			if (st == Pf.FPDF_ANNOT_TEXT) return Lng.T("заметка");
			return null;
		}
		/// <summary>Все маркеры и заметки документа — по строке на каждый.</summary>
		public List<MarkHit> ListMarks() {
			// Builds one line per supported annotation, in page order and then annotation order.
			// Index holds the raw annotation index, so it can be passed to NoteText, SetNoteText
			// or DeleteNote.
			List<MarkHit> list = new List<MarkHit>();
			for (int i = 0; i < Count; i++) {
				PageText tx = null;
				// If text extraction fails, tx stays null and markup entries are listed without
				// quoted text.
				try { tx = GetText(i); } catch { }
				lock (Pdfium.Sync) {
					PageMap m = Map(i); IntPtr pg = PageH(i);
					try {
						int cnt = Pf.FPDFPage_GetAnnotCount(pg);
						for (int k = 0; k < cnt; k++) {
							IntPtr an = Pf.FPDFPage_GetAnnot(pg, k);
							if (an == IntPtr.Zero) continue;
							try {
								int st = Pf.FPDFAnnot_GetSubtype(an);
								string kind = MarkKind(st);
								if (kind == null) continue;
								string txt = "";
								if (st == Pf.FPDF_ANNOT_TEXT) txt = Str(an, "Contents");
								else if (tx != null) txt = TextUnder(tx, MarkZones(an, m));
								// Line breaks become spaces and the excerpt is cut to 90
								// characters, so each entry stays on a single line.
								txt = txt.Replace("\r", " ").Replace("\n", " ").Trim();
								if (txt.Length > 90) txt = txt.Substring(0, 90);
								list.Add(new MarkHit { Page = i, Index = k, Line = Lng.T("стр. ") + (i + 1) + " · " + kind + (txt.Length > 0 ? ": " + txt : "") });
							} finally { Pf.FPDFPage_CloseAnnot(an); }
						}
					} finally { Pdfium.FPDF_ClosePage(pg); }
				}
			}
			return list;
		}
		/// <summary>Если несколько прямоугольников — это QuadPoints: четыре точки на каждый (могут идти в любом порядке).</summary>
		static List<RectangleF> MarkZones(IntPtr an, PageMap map) {
			// Takes the bounding box of each attachment quad, because its four corners can come in
			// any order. A quad with X 10,50,10,50 and Y 700,700,688,688 gives l 10, r 50, b 688,
			// t 700. The box is then turned into a display rectangle.
			List<RectangleF> zones = new List<RectangleF>();
			int cnt = (int)(uint)Pf.FPDFAnnot_CountAttachmentPoints(an);
			for (int k = 0; k < cnt; k++) {
				Pf.Quad q;
				if (Pf.FPDFAnnot_GetAttachmentPoints(an, (UIntPtr)(uint)k, out q) == 0) continue;
				double l = Math.Min(Math.Min(q.X1, q.X2), Math.Min(q.X3, q.X4)), r = Math.Max(Math.Max(q.X1, q.X2), Math.Max(q.X3, q.X4));
				double b = Math.Min(Math.Min(q.Y1, q.Y2), Math.Min(q.Y3, q.Y4)), t = Math.Max(Math.Max(q.Y1, q.Y2), Math.Max(q.Y3, q.Y4));
				zones.Add(map.DispRect(l, b, r, t));
			}
			// When the annotation has no quads, its Rect serves as the only zone.
			Pf.RectF rf;
			if (zones.Count == 0 && Pf.FPDFAnnot_GetRect(an, out rf) != 0)
				zones.Add(map.DispRect(Math.Min(rf.Left, rf.Right), Math.Min(rf.Bottom, rf.Top), Math.Max(rf.Left, rf.Right), Math.Max(rf.Bottom, rf.Top)));
			return zones;
		}
		/// <summary>Текст страницы под областью.</summary>
		static string TextUnder(PageText tx, List<RectangleF> zones) {
			// Collects the page characters whose boxes intersect any zone. Boxes are compared
			// directly with the display-space rectangles from MarkZones.
			StringBuilder sb = new StringBuilder();
			// Using the shorter of the two arrays keeps indexing in range if text and boxes differ
			// in length.
			int n = Math.Min(tx.Text.Length, tx.Box.Length);
			// Collection stops once 100 characters are gathered. ListMarks later cuts the excerpt
			// to 90.
			for (int i = 0; i < n && sb.Length < 100; i++) {
				RectangleF br = tx.Box[i];
				// Characters with no box, such as generated line breaks, are skipped.
				if (br.Width <= 0 && br.Height <= 0) continue;
				bool hit = false;
				foreach (RectangleF z in zones) if (z.IntersectsWith(br)) { hit = true; break; }
				if (!hit) continue;
				char c = tx.Text[i];
				sb.Append((c == '\r' || c == '\n') ? ' ' : c);
			}
			return sb.ToString().Trim();
		}
		/// <summary>
		/// Reads a document Info entry with the same two-call pattern as Str, returning "" when it
		/// is empty.
		/// </summary>
		public string Meta(string tag) {
			lock (Pdfium.Sync) {
				uint nb = PfInfo.FPDF_GetMetaText(doc, tag, null, 0);
				if (nb <= 2) return "";
				byte[] b = new byte[nb];
				PfInfo.FPDF_GetMetaText(doc, tag, b, nb);
				return PfInfo.Utf16(b, nb);
			}
		}
		/// <summary>
		/// Encodes text as a PDF hex string in UTF-16BE with the FEFF byte-order mark; "A" becomes
		/// &lt;FEFF0041&gt;, and null becomes &lt;FEFF&gt;.
		/// </summary>
		static string PdfText(string s) {
			byte[] b = Encoding.BigEndianUnicode.GetBytes(s ?? "");
			StringBuilder sb = new StringBuilder("<FEFF");
			foreach (byte x in b) sb.Append(x.ToString("X2"));
			return sb.Append('>').ToString();
		}
		/// <summary>
		/// Replaces the Info dictionary through an incremental update made with MiniPdf, then
		/// reloads the document from the new bytes. Entries with empty values are left out, so
		/// clearing a field removes it. ModDate is always set, and an existing CreationDate is
		/// copied unchanged. Encrypted files are refused before any parsing.
		/// </summary>
		public void SetInfo(Dictionary<string, string> v) {
			if (Encrypted) throw new Exception(Lng.T("файл защищён паролем — сначала «Снять защиту PDF»"));
			lock (Pdfium.Sync) {
				MiniPdf m = new MiniPdf(ToBytes()); int sz = m.Size;
				SortedDictionary<int, string> mods = new SortedDictionary<int, string>();
				StringBuilder d = new StringBuilder("<<");
				foreach (KeyValuePair<string, string> kv in v)
					if (!string.IsNullOrEmpty(kv.Value)) d.Append(" /").Append(kv.Key).Append(' ').Append(PdfText(kv.Value));
				d.Append(" /ModDate (").Append(PdfDate(DateTime.Now)).Append(')');
				// The old Info dictionary is read only to keep its CreationDate.
				PdfDict old = m.Resolve(m.Trailer["Info"]) as PdfDict;
				if (old != null && old["CreationDate"] != null) d.Append(" /CreationDate ").Append(MiniPdf.Ser(old["CreationDate"]));
				d.Append(" >>");
				// The new dictionary takes the current Size as its object number, and the size is
				// bumped. With Size 40, Info becomes object 40 and the new Size is 41.
				int nNew = sz++; mods[nNew] = d.ToString();
				PdfRef root = m.Trailer["Root"] as PdfRef;
				if (root != null) {
					PdfDict rd = m.Get(root.Num) as PdfDict;
					// When the catalog has a Metadata entry, a clone of it with Metadata set to
					// null is written in the same update.
					if (rd != null && rd["Metadata"] != null) { PdfDict rc = MiniPdf.Clone(rd); rc["Metadata"] = null; mods[root.Num] = MiniPdf.Ser(rc); }
				}
				m.Trailer["Info"] = new PdfRef(nNew, 0);
				byte[] outb = ContentStream.Append(m, mods, new Dictionary<int, byte[]>(), sz);
				Load(outb); Touch();
			}
		}

		/// <summary>
		/// Orientation-independent test: the short side must be within 3 pt of A4W and the long
		/// side within 3 pt of A4H.
		/// </summary>
		public static bool IsA4(SizeF s) {
			return Math.Abs(Math.Min(s.Width, s.Height) - A4W) < 3f && Math.Abs(Math.Max(s.Width, s.Height) - A4H) < 3f;
		}
		/// <summary>Вписать выбранные страницы в лист A4; страницы, уже имеющие формат A4, пропускаются.</summary>
		public int ToA4(IList<int> pages, bool enlarge, float marginMm) {
			// Replaces each listed page that is not already A4 with a new A4 sheet at the same
			// index. The old page, taken from a second copy of the current bytes, is placed on it
			// as a form object. Returns how many pages were replaced. Invalid indexes and PDFium
			// failures skip the page.
			int done = 0;
			lock (Pdfium.Sync) {
				byte[] src = ToBytes();
				// The copy is loaded from unmanaged memory, which is freed only after that
				// document is closed in the outer finally.
				IntPtr pb = Marshal.AllocHGlobal(src.Length);
				Marshal.Copy(src, 0, pb, src.Length);
				IntPtr a = Pdfium.FPDF_LoadMemDocument64(pb, (UIntPtr)(ulong)src.Length, Password);
				if (a == IntPtr.Zero) { Marshal.FreeHGlobal(pb); throw new Exception(Lng.T("не удалось подготовить копию документа")); }
				try {
					// Millimetres to points: 10 mm gives about 28.35 pt.
					float margin = marginMm * 72f / 25.4f;
					foreach (int i in pages) {
						if (i < 0 || i >= Pages.Length || IsA4(Pages[i])) continue;
						IntPtr sp = Pdfium.FPDF_LoadPage(a, i);
						if (sp == IntPtr.Zero) continue;
						float cl, cb, cr, ct;
						int rot;
						try {
							// CropBox — видимая область страницы, как её видит читатель и печать
							if (PfInfo.FPDFPage_GetCropBox(sp, out cl, out cb, out cr, out ct) == 0
							 && PfInfo.FPDFPage_GetMediaBox(sp, out cl, out cb, out cr, out ct) == 0) {
								cl = cb = 0; cr = Pages[i].Width; ct = Pages[i].Height;
							}
							// The rotation is in quarter turns, 0 to 3.
							rot = Pdfium.FPDFPage_GetRotation(sp);
						} finally { Pdfium.FPDF_ClosePage(sp); }
						float sW = Math.Abs(cr - cl), sH = Math.Abs(ct - cb);
						cl = Math.Min(cl, cr); cb = Math.Min(cb, ct);
						// Odd quarter turns swap width and height as the reader sees the page.
						bool swap = rot % 2 == 1;
						float dW = swap ? sH : sW, dH = swap ? sW : sH;
						// ориентация листа A4 выбирается по длинной стороне страницы
						bool wantLand = dW > dH;
						float fW = dW > dH ? A4H : A4W;
						float fH = wantLand ? A4W : A4H;
						// Letter 612×792 at rotation 0 with a 10 mm margin on an A4 sheet of
						// 595.28×841.89 pt: the page is portrait, and sc = min(538.58/612,
						// 785.19/792), about 0.880.
						float sc = Math.Min((fW - 2 * margin) / dW, (fH - 2 * margin) / dH);
						if (!enlarge) sc = Math.Min(1, sc);
						// сдвиг CropBox в начало координат, затем поворот страницы, затем масштаб и центрирование на листе
						double[] m = new double[] { 1, 0, 0, 1, -cl, -cb };
						// Each rotation matrix carries a translation that puts the turned page
						// back at 0..dW × 0..dH. For rotation 1, (x, y) maps to (y, sW − x), so
						// the corner (sW, 0) lands on (0, 0).
						double[] r = (rot == 1) ? new double[] { 0, -1, 1, 0, 0, sW } :
							(rot == 2) ? new double[] { -1, 0, 0, -1, sW, sH } :
							(rot == 3) ? new double[] { 0, 1, -1, 0, sH, 0 } : new double[] { 1, 0, 0, 1, 0, 0 };
						m = ContentStream.Mul(m, r);
						// Centres the scaled page: the offsets split the spare width and height
						// evenly.
						m = ContentStream.Mul(m, new double[] { sc, 0, 0, sc, (fW - dW * sc) / 2, (fH - dH * sc) / 2 });
						// The form object is built before the old page is deleted, so a failed
						// import leaves the page as it was. The new page carries no rotation,
						// because the matrix already contains it.
						IntPtr xo = PfXObject.FPDF_NewXObjectFromPage(doc, a, i);
						if (xo == IntPtr.Zero) continue;
						try {
							IntPtr form = PfXObject.FPDF_NewFormObjectFromXObject(xo);
							if (form == IntPtr.Zero) continue;     // страницу не трогаем, если что-то сорвалось
							Pdfium.FPDFPage_Delete(doc, i);
							IntPtr np = Pdfium.FPDFPage_New(doc, i, fW, fH);
							try {
								Pf.FPDFPageObj_Transform(form, m[0], m[1], m[2], m[3], m[4], m[5]);
								Pf.FPDFPage_InsertObject(np, form);
								if (Pf.FPDFPage_GenerateContent(np) == 0) throw new Exception(Lng.T("PDFium не записал лист ") + (i + 1));
							} finally { Pdfium.FPDF_ClosePage(np); }
							done++;
						} finally { PfXObject.FPDF_CloseXObject(xo); }
					}
				} finally { Pdfium.FPDF_CloseDocument(a); Marshal.FreeHGlobal(pb); }
				// Page sizes have changed, so cached renders and sizes are rebuilt.
				ResetCaches(); RefreshSizes(); Touch();
			}
			return done;
		}
		/// <summary>Число страниц PDF, находящегося в памяти.</summary>
		public static int CountPages(byte[] data) {
			// Returns 0 when PDFium cannot open the bytes. The buffer is at least 1 byte so an
			// empty array still gets a valid allocation.
			lock (Pdfium.Sync) {
				IntPtr p = Marshal.AllocHGlobal(Math.Max(1, data.Length));
				try {
					Marshal.Copy(data, 0, p, data.Length);
					IntPtr d = Pdfium.FPDF_LoadMemDocument64(p, (UIntPtr)(ulong)data.Length, null);
					if (d == IntPtr.Zero) return 0;
					try { return Pdfium.FPDF_GetPageCount(d); } finally { Pdfium.FPDF_CloseDocument(d); }
				} finally { Marshal.FreeHGlobal(p); }
			}
		}
		/// <summary>
		/// Creates n blank portrait A4 pages and closes each handle right away; n = 0 gives a
		/// document with no pages.
		/// </summary>
		static byte[] BlankPages(int n) {
			lock (Pdfium.Sync) {
				IntPtr d = Pdfium.FPDF_CreateNewDocument();
				try {
					for (int i = 0; i < n; i++) Pdfium.FPDF_ClosePage(Pdfium.FPDFPage_New(d, i, 595.28f, 841.89f));
					return SaveBytes(d);
				} finally { Pdfium.FPDF_CloseDocument(d); }
			}
		}
		/// <summary>Опись вложений на листах А4: Times New Roman 12 пт, номер, наименование и число листов каждого документа.</summary>
		public static byte[] OpisPdf(string title, List<OpisItem> items, bool total) {
			// Works in two passes. The first wraps and measures each name with GDI+ in points and
			// gives every printed line a page and a y from the top. The second draws those lines
			// onto pages+1 blank A4 pages.
			const float top = 57, bottom = 57;
			float left = 71;
			float colNo = left, colName = left + 26, colSheets = 553.28f;   // колонка листов выровнена по правому краю
			// The name column is 553.28 − 97 − 64 − 8 = 384.28 pt wide.
			float width = colSheets - colName - 64 - 8;   // 64 – ширина «156 л.»
			List<KeyValuePair<int, string[]>> rows = new List<KeyValuePair<int, string[]>>();
			List<float> ys = new List<float>();   // y каждой строки
			int pages = 0;
			// The first page starts 40 pt below the top margin to leave room for the title; later
			// pages start at the margin.
			float y = top + 40;
			using (Bitmap bb = new Bitmap(1, 1)) using (Graphics g0 = Graphics.FromImage(bb)) using (Font tf = TNR(12, FontStyle.Regular)) {
				g0.PageUnit = GraphicsUnit.Point;
				for (int i = 0; i < items.Count; i++) {
					List<string> parts = Wrap(g0, tf, items[i].Name, width);
					// A three-line name takes 3 × 16.5 + 4 = 53.5 pt. An item is never split
					// across pages. With total set, 30 pt is kept free above the bottom margin on
					// every page.
					float h = parts.Count * 16.5f + 4;
					if (y + h > A4H - bottom - (total ? 30 : 0)) { pages++; y = top; }
					for (int k = 0; k < parts.Count; k++) {
						// Only the first line of an item carries its number and sheet count;
						// continuation lines have empty cells, which the drawing pass skips.
						rows.Add(new KeyValuePair<int, string[]>(pages, new[] { k == 0 ? (i + 1) + "." : "", parts[k], k == 0 ? items[i].Sheets + Lng.T(" л.") : "" }));
						ys.Add(y); y += 16.5f;
					}
					y += 4;
				}
			}
			// pages counts page breaks, so one more page than that is needed.
			PdfDoc opis = new PdfDoc(Lng.T("Опись вложений.pdf"), BlankPages(pages + 1));
			// written in place, so that each font is loaded and embedded once, not once a line
			try { opis.InPlace(() => {
				Color black = Color.Black;
				using (Bitmap bb = new Bitmap(1, 1)) using (Graphics g0 = Graphics.FromImage(bb)) using (Font tf = TNR(14, FontStyle.Bold)) {
					g0.PageUnit = GraphicsUnit.Point;
					// The title is centred, but never starts left of the margin when it is wider
					// than the space left over.
					float w = g0.MeasureString(title, tf).Width;
					opis.AddText(0, new PointF(Math.Max(left, (A4W - w) / 2), top), title, 14, black, "Times New Roman", true, false);
				}
				using (Bitmap bb = new Bitmap(1, 1)) using (Graphics g0 = Graphics.FromImage(bb)) using (Font tf = TNR(12, FontStyle.Regular)) {
					g0.PageUnit = GraphicsUnit.Point;
					for (int i = 0; i < rows.Count; i++) {
						string[] ss = rows[i].Value; int pg = rows[i].Key; float yy = ys[i];
						if (ss[0].Length > 0) opis.AddText(pg, new PointF(colNo, yy), ss[0], 12, black, "Times New Roman", false, false);
						opis.AddText(pg, new PointF(colName, yy), ss[1], 12, black, "Times New Roman", false, false);
						if (ss[2].Length > 0) {
							// Right-aligns the sheet count by ending it at colSheets.
							float w = g0.MeasureString(ss[2], tf).Width;
							opis.AddText(pg, new PointF(colSheets - w, yy), ss[2], 12, black, "Times New Roman", false, false);
						}
					}
					if (total) {   // итоговая строка «Всего»
						int sheets = 0;
						foreach (OpisItem it in items) sheets += it.Sheets;
						string w1 = Lng.T("Всего: ") + items.Count + " " + ThumbList.Plural(items.Count, Lng.T("документ"), Lng.T("документа"), Lng.T("документов"))
							+ Lng.T(" на ") + sheets + " " + ThumbList.Plural(sheets, Lng.T("листе"), Lng.T("листах"), Lng.T("листах")) + ".";
						// без строк — сразу под заголовком
						float ty = (ys.Count > 0 ? ys[ys.Count - 1] : top + 40) + 16.5f + 10;
						opis.AddText(pages, new PointF(left, ty), w1, 12, black, "Times New Roman", false, false);
					}
				} });
				return opis.ToBytes();
			} finally { opis.Dispose(); }
		}
		/// <summary>
		/// Falls back to the generic serif family when the Times New Roman font cannot be created.
		/// </summary>
		static Font TNR(float pt, FontStyle st) {
			try { return new Font("Times New Roman", pt, st, GraphicsUnit.Point); } catch { return new Font(FontFamily.GenericSerif, pt, st, GraphicsUnit.Point); }
		}
		/// <summary>Перенос слов по ширине ячейки.</summary>
		static List<string> Wrap(Graphics g, Font f, string s, float width) {
			// Greedy wrap: a word that alone is wider than width still gets its own line rather
			// than being broken. Null or empty input yields one empty line, so every item produces
			// at least one row.
			List<string> res = new List<string>();
			string cur = "";
			foreach (string w in (s ?? "").Split(' ')) {
				string t = cur.Length == 0 ? w : cur + " " + w;
				if (g.MeasureString(t, f).Width <= width || cur.Length == 0) cur = t;
				else { res.Add(cur); cur = w; }
			}
			if (cur.Length > 0 || res.Count == 0) res.Add(cur);
			return res;
		}
		/// <summary>
		/// Renders page i at width w and returns one luminance byte per pixel, row by row, with the
		/// bitmap height in h. It returns null with h = 0 when rendering gives nothing.
		/// </summary>
		byte[] GrayPage(int i, int w, out int h) {
			h = 0;
			using (Bitmap bmp = Render(i, w, Gen)) {
				if (bmp == null) return null;
				h = bmp.Height;
				byte[] gray = new byte[bmp.Width * bmp.Height];
				BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				try {
					byte[] row = new byte[bd.Stride];
					for (int y = 0; y < bmp.Height; y++) {
						// Rows are copied one at a time because the stride can exceed width × 4.
						Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), row, 0, bd.Stride);
						// Memory order for Format32bppArgb is B, G, R, A, so this is (B + 2G +
						// R)/4; pure red gives 63.
						for (int x = 0; x < bmp.Width; x++) gray[y * bmp.Width + x] = (byte)((row[x * 4] + row[x * 4 + 1] * 2 + row[x * 4 + 2]) / 4);
					}
				} finally { bmp.UnlockBits(bd); }
				return gray;
			}
		}
		/// <summary>Картинка почти на весь лист (скан).</summary>
		public bool IsScanPage(int i) {
			// Each RawBoxes entry holds the object type followed by its box. An image counts as a
			// scan when its box covers more than 60% of the page; for 595×842 pt that means above
			// about 300,600 pt².
			foreach (float[] a in RawBoxes(i))
				if ((int)a[0] == Pf.PAGEOBJ_IMAGE && !float.IsNaN(a[1]) && (a[3] - a[1]) * (a[4] - a[2]) > 0.6 * Pages[i].Width * Pages[i].Height) return true;
			return false;
		}
		/// <summary>Угол перекоса страницы в градусах по проекционному профилю тёмных точек; NaN, если страницу не отрисовать или точек мало.</summary>
		public double DetectSkew(int i) {
			// Renders at 1000 px and samples dark pixels (below 140) on a checkerboard, leaving
			// out 40 px at each side and h/25 at the top and bottom. Fewer than 500 samples gives
			// NaN.
			const int W = 1000;
			int h;
			byte[] gray = GrayPage(i, W, out h);
			if (gray == null) return double.NaN;
			List<int> xs = new List<int>(), ys = new List<int>();
			int mx = 40, my = h / 25;   // поля рамки не учитываются
			for (int y = my; y < h - my; y++)
				for (int x = mx; x < W - mx; x++)
					if (gray[y * W + x] < 140 && ((x + y) & 1) == 0) { xs.Add(x); ys.Add(y); }
			if (xs.Count < 500) return double.NaN;
			// чем резче строки при повороте на угол, тем больше сумма квадратов по полосам
			Func<double, double> score = delegate(double deg) {
				double rad = deg * Math.PI / 180, sn = Math.Sin(rad), cs = Math.Cos(rad);
				// |y·cos − x·sin| never exceeds W + h, so shifting by off keeps every bin index
				// from 0 to 2·off.
				int off = W + h;
				int[] bins = new int[2 * off + 2];
				for (int k = 0; k < xs.Count; k++) {
					int bi = (int)Math.Round(ys[k] * cs - xs[k] * sn) + off;
					if (bi >= 0 && bi < bins.Length) bins[bi]++;
				}
				double s = 0;
				foreach (int v in bins) s += (double)v * v;
				return s;
			};
			double best = 0, bestS = double.MinValue;
			// The coarse pass tries 65 angles from −8 to 8; the 0.001 slack keeps 8 in range
			// despite float drift. The fine pass searches ±0.25 in 0.02 steps, and only a strictly
			// higher score replaces the coarse best.
			for (double a = -8; a <= 8.001; a += 0.25) { double sc = score(a); if (sc > bestS) { bestS = sc; best = a; } }
			double c0 = best;
			for (double a = c0 - 0.25; a <= c0 + 0.25001; a += 0.02) { double sc = score(a); if (sc > bestS) { bestS = sc; best = a; } }
			double zero = score(0);
			// For example, a best angle of 1.5 scoring only 1% above angle 0 is reported as 0.
			if (Math.Abs(best) > 0.05 && bestS < zero * 1.02) return 0;   // выигрыш слишком мал — лист ровный
			return best;
		}
		/// <summary>Повернуть всё содержимое страницы на deg градусов вокруг её центра; открывшиеся углы закрыть подложкой цвета бумаги.</summary>
		public void Deskew(int i, double deg) {
			// Builds a rotation about the page centre. The translation terms are chosen so that
			// (cx, cy) maps to itself.
			SizeF sz = Pages[i];
			double rad = deg * Math.PI / 180, cs = Math.Cos(rad), sn = Math.Sin(rad);
			double cx = sz.Width / 2, cy = sz.Height / 2;
			double[] m = new double[] { cs, -sn, sn, cs, cx - (cs * cx + sn * cy), cy - (-sn * cx + cs * cy) };
			int paper = 255;   // яркость бумаги: уровень, выше которого лежат 10% самых светлых точек
			try {
				int gh;
				byte[] gray = GrayPage(i, 400, out gh);
				if (gray != null && gray.Length != 0) {
					int[] hist = new int[256];
					foreach (byte b in gray) hist[b]++;
					// The paper level is the first gray level, counting down from 255, at which
					// the brightest 10% of pixels is reached. For a 40,000-pixel render that is
					// 4,000 pixels.
					int acc = 0, need = gray.Length / 10;
					for (int lv = 255; lv >= 0; lv--) { acc += hist[lv]; if (acc >= need) { paper = lv; break; } }
				}
			} catch { }
			List<int> all = new List<int>();
			int n = RawBoxes(i).Count;
			for (int k = 0; k < n; k++) all.Add(k);
			// Every object that RawBoxes reports is rotated.
			if (all.Count > 0) TransformObjs(i, all, m);
			// A backing rectangle is added only when the paper level is between 121 and 249. It
			// goes in after the rotation, so it is not turned, and at index 0, so it lies behind
			// all content.
			if (all.Count > 0 && paper < 250 && paper > 120) {
				try {
					WithPage<int>(i, delegate(IntPtr pg, PageMap map) {
						double[] u = map.UserBox(new RectangleF(0, 0, sz.Width, sz.Height));
						IntPtr bg = Pf.FPDFPageObj_CreateNewRect((float)Math.Min(u[0], u[2]), (float)Math.Min(u[1], u[3]), (float)Math.Abs(u[2] - u[0]), (float)Math.Abs(u[3] - u[1]));
						if (bg == IntPtr.Zero) return 0;
						Pf.FPDFPageObj_SetFillColor(bg, (uint)paper, (uint)paper, (uint)paper, 255);
						Pf.FPDFPath_SetDrawMode(bg, 1, 0);   // заливка без обводки
						// If insertion fails, the page does not take the object, so it is
						// destroyed here.
						if (Pf.FPDFPage_InsertObjectAtIndex(pg, bg, UIntPtr.Zero) == 0) Pf.FPDFPageObj_Destroy(bg);
						return 0;
					});
				} catch { }
			}
		}
		/// <summary>Обрезать белые поля: CropBox по границам содержимого с отступом marginMm.</summary>
		public bool CropMargins(int i, float marginMm) {
			// Renders at 800 px and treats a row or column as content when it has at least two
			// pixels darker than 170. Each edge moves inward until it meets content.
			const int W = 800;
			int h;
			byte[] gray = GrayPage(i, W, out h);
			if (gray == null) return false;
			int need = 2;   // столько тёмных точек делают строку или столбец содержимым
			Func<int, bool> hz = delegate(int y) { int c = 0; for (int x = 0; x < W; x++) if (gray[y * W + x] < 170) c++; return c >= need; };
			Func<int, bool> vt = delegate(int x) { int c = 0; for (int y = 0; y < h; y++) if (gray[y * W + x] < 170) c++; return c >= need; };
			int top = 0, left = 0, bottom = h - 1, right = W - 1;
			while (top < h && !hz(top)) top++;
			while (bottom > top && !hz(bottom)) bottom--;
			while (left < W && !vt(left)) left++;
			while (right > left && !vt(right)) right--;
			// A blank render moves top to h, leaving bottom below it, so nothing is cropped.
			if (top >= bottom || left >= right) return false;
			SizeF sz = Pages[i];
			// One scale factor serves both axes. On a 595 pt page dx is about 0.744, so column 50
			// becomes 37.2 pt, and a 5 mm margin (14.17 pt) pulls the edge to about 23 pt.
			float dx = sz.Width / W;
			float m = marginMm * 72f / 25.4f;
			RectangleF rf = RectangleF.FromLTRB(Math.Max(0, left * dx - m), Math.Max(0, top * dx - m),
				Math.Min(sz.Width, (right + 1) * dx + m), Math.Min(sz.Height, (bottom + 1) * dx + m));
			if (rf.Width > sz.Width * 0.97f && rf.Height > sz.Height * 0.97f) return false;  // рамка почти во весь лист – обрезать нечего
			lock (Pdfium.Sync) {
				// The display rectangle is turned into page user space before it becomes the
				// CropBox. The visible size changes, so caches and sizes are rebuilt.
				double[] u = Map(i).UserBox(rf);   // границы экранной рамки в страничных координатах
				IntPtr pg = PageH(i);
				try { PfCropBox.FPDFPage_SetCropBox(pg, (float)u[0], (float)u[1], (float)u[2], (float)u[3]); } finally { Pdfium.FPDF_ClosePage(pg); }
				ResetCaches(); RefreshSizes(); Touch();
			}
			return true;
		}
	}
}
