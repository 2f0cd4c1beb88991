/*
 * Cuts content covered by redaction stamps out of form XObjects, and judges what a redaction would
 * still leave visible on a page. ClearForm works on live objects through the Pdfium API, recursing
 * into nested forms and removing covered text and paths. PersistFormCuts instead serialises the
 * document, parses it with MiniPdf, and walks the page and form streams through WalkFormStream; it
 * collects replacement stream bytes by object number in one shared dictionary, writes each into
 * its old span with PutSameSpan, and then reloads the patched bytes. HardLeft and its helpers
 * check soft masks, complex paths and patterns, and return a short code naming the first risk
 * found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PdfEditor {
	partial class PdfDoc : IDisposable {
		// Removes the objects of a form that lie under the stamps, recursing into nested forms; returns false where
		// something a stamp touches cannot be removed cleanly.
		bool ClearForm(IntPtr page, IntPtr form, Pf.Mx toPage, PageMap map, List<RectangleF> rects, Dictionary<IntPtr, List<RectangleF>> chars) {
			int n;
			// Any exception from the count call, or a negative count, makes the whole form count
			// as not cleanable.
			try { n = PfObjects.FPDFFormObj_CountObjects(form); } catch { return false; }
			if (n < 0) return false;
			// Removals are gathered here and carried out after the loop, so the indices passed to
			// FPDFFormObj_GetObject do not shift while the loop is still reading them.
			var remove = new List<IntPtr>();
			// Once set false, ok stays false, but the loop goes on so that objects which can be
			// removed still are.
			bool ok = true;
			for (int i = 0; i < n; i++) {
				IntPtr o = PfObjects.FPDFFormObj_GetObject(form, i);
				if (o == IntPtr.Zero) { ok = false; continue; }
				int t = Pf.FPDFPageObj_GetType(o);
				if (t == Pf.PAGEOBJ_FORM) {
					float fl, fb, fr, ft;
					if (Pf.FPDFPageObj_GetBounds(o, out fl, out fb, out fr, out ft) == 0) { ok = false; continue; }
					// A nested form is only entered when its page-space box touches a stamp; its
					// own matrix is composed with toPage so that its children's bounds map onto
					// the page.
					if (Hits(FormBox(map, toPage, fl, fb, fr, ft), rects)) {
						Pf.Mx cm;
						if (Pf.FPDFPageObj_GetMatrix(o, out cm) == 0 || !ClearForm(page, o, MulMx(toPage, cm), map, rects, chars)) ok = false;
					}
					continue;
				}
				// A glyph keeps its surroundings as long as no stamp touches its own ink
				List<RectangleF> ink;
				if (t == Pf.PAGEOBJ_TEXT && chars.TryGetValue(o, out ink) && ink.Count > 0) {
					int inside = 0;
					foreach (var b in ink) foreach (var r in rects) if (Under(b, r)) { inside++; break; }
					// With five ink boxes, five covered means the object is removed and none
					// covered means it is kept; two covered leaves it in place and clears ok,
					// since removing it would also take the three uncovered glyphs.
					if (inside == 0) continue; else if (inside == ink.Count) remove.Add(o); else ok = false;
					continue;
				}
				// Without per-character boxes a text object goes only when its whole box lies under a stamp
				if (t == Pf.PAGEOBJ_TEXT) {
					float x0, y0, x1, y1;
					if (Pf.FPDFPageObj_GetBounds(o, out x0, out y0, out x1, out y1) == 0) { ok = false; continue; }
					RectangleF gt = FormBox(map, toPage, x0, y0, x1, y1);
					if (Hits(gt, rects)) {
						bool inside = false;
						// The stamp is grown by half a unit on each side, so a box that reaches
						// just past the stamp edge still counts as inside.
						foreach (var r in rects) if (RectangleF.Inflate(r, 0.5f, 0.5f).Contains(gt)) inside = true;
						if (inside) remove.Add(o); else ok = false;
					}
					continue;
				}
				float left, bottom, right, top;
				if (Pf.FPDFPageObj_GetBounds(o, out left, out bottom, out right, out top) == 0) { ok = false; continue; }
				var rb = FormBox(map, toPage, left, bottom, right, top);
				// An image under a stamp is not judged here; any other touched object that is not a path cannot be cut
				if (!Hits(rb, rects) || t == Pf.PAGEOBJ_IMAGE) continue;
				if (t != Pf.PAGEOBJ_PATH) {
					ok = false; continue;
				}
				bool under = false;
				foreach (var r in rects) if (RectangleF.Inflate(r, 0.5f, 0.5f).Contains(rb)) under = true;
				if (under) { remove.Add(o); continue; }
				// A touched path that is not fully covered is kept; it only clears ok when it is
				// complex.
				int segs = 0;
				try { segs = PfOptional.FPDFPath_CountSegments(o); } catch { segs = 0; }
				bool tiny = rb.Width < 18 && rb.Height < 18;
				// For example, a 10 by 10 path with 4 segments clears ok, while a 40 by 40 path
				// with 8 segments does not.
				if (segs > 16 || (tiny && segs >= 4)) ok = false;
			}
			// An object is destroyed only after the form has released it; if the removal fails,
			// the object is left alone.
			for (int i = remove.Count - 1; i >= 0; i--) {
				if (PfObjects.FPDFFormObj_RemoveObject(form, remove[i]) == 0) ok = false; else Pf.FPDFPageObj_Destroy(remove[i]);
			}
			return ok;
		}

		// Writes the edited form streams back into the file in place instead of round-tripping them through object
		// removal, then reloads the document from the patched bytes.
		bool PersistFormCuts(int page, List<RectangleF> rects) {
			if (!PageHasForm(page)) return true;
			byte[] bytes;
			try { bytes = ToBytes(); } catch { return false; }
			MiniPdf mp; try { mp = new MiniPdf(bytes); } catch { return false; }
			// An encrypted file is refused, because its stream bytes are patched raw below.
			if (mp.Trailer["Encrypt"] != null) return false;
			ContentStream.PageContent pc = ContentStream.Read(bytes, page);
			if (pc == null) return false;
			var stamps = new List<double[]>();
			var map = Map(page);
			// Each stamp becomes a user-space box of left, bottom, right and top, the order that
			// TextInside, UnitHits and BlackenImage read.
			foreach (var r in rects) stamps.Add(map.UserBox(r));
			// Each form object is only judged once.

			var changed = new Dictionary<int, byte[]>();

			var seen = new HashSet<int>();
			// The page content starts at the identity place with formsOnly set and stream number
			// 0, so it is only searched for form invocations and is never rewritten itself.
			if (!WalkFormStream(mp, pc.All, new double[] { 1, 0, 0, 1, 0, 0 }, pc.XObjects, stamps, changed, seen, 0, true, 0)) return false;
			if (changed.Count == 0) return true;
			// Any failed patch abandons the whole pass before Load, so the loaded document keeps
			// its earlier state.
			foreach (var kv in changed) if (!PutSameSpan(bytes, mp, kv.Key, kv.Value)) return false;
			Load(bytes);
			return true;
		}

		/// <summary>
		/// Only top-level page objects are scanned; the page handle is taken under the shared
		/// Pdfium lock and closed in the finally block.
		/// </summary>
		bool PageHasForm(int i) {
			lock (Pdfium.Sync) {
					IntPtr contentPage = PageH(i);
				try {
					int n = Pf.FPDFPage_CountObjects(contentPage);
					for (int k = 0; k < n; k++) { IntPtr ob = Pf.FPDFPage_GetObject(contentPage, k); if (ob != IntPtr.Zero && Pf.FPDFPageObj_GetType(ob) == Pf.PAGEOBJ_FORM) return true; }
				} finally { Pdfium.FPDF_ClosePage(contentPage); }
			}
			return false;
		}

		// Walks one content stream, cutting text that lies inside a stamp and blackening covered images, and recurses
		// into each invoked form with its place matrix. Returns false where a cut cannot be made in place.
		bool WalkFormStream(MiniPdf mp, byte[] stream, double[] place, PdfDict xo, List<double[]> stamps, Dictionary<int, byte[]> changed, HashSet<int> seen, int depth, bool formsOnly, int streamNum) {
			// A null stream counts as success, while a nesting deeper than 8 levels counts as
			// failure.
			if (stream == null || depth > 8) return depth <= 8;
			var ops = ContentStream.Lex(stream);
			// Analyze uses XKind to tell, through the current XObject map, whether each invoked
			// name is a form or an image.
			var objs = ContentStream.Analyze(stream, ops, (name) => XKind(mp, xo, name));
			var edits = new List<ContentStream.Edit>();
			foreach (var o in objs) {
				if (o.Type == ContentStream.Obj.FORM) {
					string name = DoName(stream, ops[o.OpIndex]);
					int num = XNum(xo, name);
					// A name that does not resolve is skipped, and a form met a second time is not
					// walked again, so only its first place matrix is used.
					if (num == 0 || !seen.Add(num)) continue;
					PdfDict fd = mp.Get(num) as PdfDict;
					byte[] fs;
					try { fs = mp.StreamOf(num); } catch { return false; }
					if (fd == null || fs == null) return false;
					// The child inherits this level's placement composed with the invoking CTM,
					// and resolves its names through FormXo.
					if (!WalkFormStream(mp, fs, ContentStream.Mul(o.Ctm, place), FormXo(mp, fd, xo), stamps, changed, seen, depth + 1, false, num)) return false;
					continue;
				}
				if (formsOnly) continue;
				if (o.Type == ContentStream.Obj.TEXT) {
					// Text is only deleted when its estimated box lies wholly inside a stamp;
					// partly covered text is left as it is.
					if (!TextInside(stream, ops, o, place, stamps)) continue;
					var dels = ContentStream.Delete(stream, ops, o);
					if (dels == null) return false;
					edits.AddRange(dels);
				} else if (o.Type == ContentStream.Obj.IMG) {
					var m = ContentStream.Mul(o.Ctm, place);
					if (!UnitHits(m, stamps)) continue;
					int num = XNum(xo, DoName(stream, ops[o.OpIndex]));
					// A covered image that cannot be blackened makes the whole walk fail.
					if (num != 0 && BlackenImage(mp, num, m, stamps, changed)) continue;
					return false;
				}
			}
			// Only a form's own stream is rewritten, and only when something was cut in it.
			if (edits.Count == 0 || streamNum == 0) return true;
			// ApplyEdits returns null when edits overlap or run past the stream, and that fails
			// the walk.
			byte[] s = ApplyEdits(stream, edits);
			if (s == null) return false;
			changed[streamNum] = s;
			return true;
		}


		/// <summary>
		/// Returns 0 for a name that does not resolve or for any subtype other than Form or Image.
		/// </summary>
		static int XKind(MiniPdf mp, PdfDict xo, string name) {
			int n = XNum(xo, name);
			if (n == 0) return 0;
			PdfDict d = mp.Get(n) as PdfDict;
			PdfName st = d == null ? null : d["Subtype"] as PdfName;
			if (st == null) return 0;
			if (st.N == "Form") return ContentStream.Obj.FORM;
			if (st.N == "Image") return ContentStream.Obj.IMG;
			return 0;
		}

		static int XNum(PdfDict xo, string name) {
			if (xo == null || name == null) return 0;
			PdfRef r = xo[name] as PdfRef;
			return r == null ? 0 : r.Num;
		}

		// A form's own /Resources replaces the inherited name map entirely rather than adding to it, so
		// its lookups must use just that.
		static PdfDict FormXo(MiniPdf mp, PdfDict form, PdfDict inherit) {
			// With no /Resources, or one that is not a dictionary, the inherited map is kept;
			// otherwise the form's own XObject entry is used, and this may be null, so that no
			// name resolves.
			if (form["Resources"] == null) return inherit;
			PdfDict r = mp.Resolve(form["Resources"]) as PdfDict;
			if (r == null) return inherit;
			return mp.Resolve(r["XObject"]) as PdfDict;
		}

		// The resource name an invoking operator names, as its operand token bytes without the leading slash.
		static string DoName(byte[] b, ContentStream.Op op) {
			// Args hold start and end byte offsets into the stream; for "/Im1 Do" the last operand
			// spans "/Im1" and yields "Im1".
			if (op.Args.Count == 0) return null;
			int[] s = op.Args[op.Args.Count - 1];
			if (s[0] >= b.Length || b[s[0]] != (byte)'/') return null;
			return System.Text.Encoding.ASCII.GetString(b, s[0] + 1, s[1] - s[0] - 1);
		}

		// Whether a text showing operator's estimated box lies inside any stamp in the form's own user space.
		static bool TextInside(byte[] b, List<ContentStream.Op> ops, ContentStream.Obj o, double[] place, List<double[]> stamps) {
			int n = GlyphCount(b, ops[o.OpIndex]);
			// A missing font size counts as 1, and Tz is a percentage, so 100 gives a factor of 1.
			double fs = o.Fs > 0 ? o.Fs : 1, tz = o.Tz > 0 ? o.Tz / 100 : 1;
			// For example, 10 glyphs at size 12 with Tz 100 give a width of 66 and a vertical
			// extent from -3 to 9.6.
			double width = n * fs * tz * 0.55;
			double[] m = ContentStream.Mul(ContentStream.Mul(o.Tm ?? new double[] { 1, 0, 0, 1, 0, 0 }, o.Ctm), place);
			double vl = 1e9, vb = 1e9, vr = -1e9, vt = -1e9;
			double[] sx = new double[] { 0, width }, sy = new double[] { -0.25 * fs, 0.8 * fs };
			// The four corners of that box go through Tm, then the CTM, then place, and their
			// bounding box is kept.
			for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) {
					double x = m[0] * sx[i] + m[2] * sy[j] + m[4], y = m[1] * sx[i] + m[3] * sy[j] + m[5];
					if (x < vl) vl = x; if (x > vr) vr = x;
					if (y < vb) vb = y; if (y > vt) vt = y;
				}
			foreach (var s in stamps)
				if (vl >= s[0] - 0.6 && vb >= s[1] - 0.6 && vr <= s[2] + 0.6 && vt <= s[3] + 0.6) return true;
			return false;
		}

		// The glyph count of one showing operator, counted from its string operands with escapes read; a hex
		// string counts two digits to a glyph, and TJ adds up only its strings.
		static int GlyphCount(byte[] b, ContentStream.Op op) {
			// An operator with no operands counts as one glyph.
			if (op.Args.Count == 0) return 1;
			if (op.Name == "TJ") {
				int tj = 0;
				int[] ar = op.Args[op.Args.Count - 1];
				int i = ar[0] + 1;
				// Starts just past the opening bracket and skips whitespace between the array's
				// elements.
				for (; i < ar[1] && (b[i] == 32 || b[i] == 10 || b[i] == 13 || b[i] == 9); i++) { }
				while (i < ar[1]) {
					int st = i;
					// A literal string is tracked by paren depth, and a backslash skips the byte
					// after it, so an escaped paren does not end the string; numbers and other
					// bytes are stepped over one at a time.
					if (b[i] == '(') { int d = 0; for (; i < ar[1]; i++) { if (b[i] == '\\') i++; else if (b[i] == '(') d++; else if (b[i] == ')') { if (--d == 0) { i++; break; } } } }
					else if (b[i] == '<') { for (; i < ar[1] && b[i] != '>'; i++) { } if (i < ar[1]) i++; } else i++;
					// For [(AB) -250 <0041>] this adds 2 for the literal and 2 for the four hex
					// digits, giving 4.
					if (b[st] == '(' || b[st] == '<') tj += StrGlyphs(b, st, i);
					for (; i < ar[1] && (b[i] == 32 || b[i] == 10 || b[i] == 13 || b[i] == 9); i++) { }
				}
				return tj > 0 ? tj : 1;
			}
			return Math.Max(1, StrGlyphs(b, op.Args[op.Args.Count - 1][0], op.Args[op.Args.Count - 1][1]));
		}

		static int StrGlyphs(byte[] b, int s, int e) {
			if (s >= b.Length) return 1;
			// A backslash and the byte after it count as one glyph, so (a\)b) counts 3.
			if (b[s] == '(') { int c = 0; for (int i = s + 1; i < e - 1 && i < b.Length; i++) { if (b[i] == '\\') i++; c++; } return c; }
			if (b[s] == '<') { int c = 0; for (int i = s + 1; i < e - 1 && i < b.Length; i++) if (b[i] != 32 && b[i] != 10 && b[i] != 13 && b[i] != 9) c++; return c / 2; }
			return 1;
		}

		// Whether the unit square placed by a matrix touches any stamp in the form's own user space.
		static bool UnitHits(double[] m, List<double[]> stamps) {
			double l = 1e9, b = 1e9, r = -1e9, t = -1e9;
			for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) {
					// Takes the corners (0,0), (1,0), (0,1) and (1,1) through m; the overlap test
					// below counts edges that only touch, with no tolerance.
					double x = m[0] * i + m[2] * j + m[4], y = m[1] * i + m[3] * j + m[5];
					if (x < l) l = x; if (x > r) r = x;
					if (y < b) b = y; if (y > t) t = y;
				}
			foreach (var s in stamps) if (r >= s[0] && l <= s[2] && t >= s[1] && b <= s[3]) return true;
			return false;
		}

		// An image referenced only once has its samples under each stamp overwritten with black, starting from the
		// stream already edited in this pass, with one source pixel's extent allowed around each stamp.
		bool BlackenImage(MiniPdf mp, int num, double[] m, List<double[]> stamps, Dictionary<int, byte[]> changed) {
			// An image referenced more than once is refused, because blackening its samples would
			// change every place that draws it.
			if (RefCount(mp.B, num) > 1) return false;
			PdfDict d = mp.Get(num) as PdfDict;
			// Only 8-bit DeviceGray or DeviceRGB images with no DecodeParms are handled; anything
			// else fails.
			if (d == null || d["DecodeParms"] != null) return false;
			int w = RawInt(mp.Resolve(d["Width"])), h = RawInt(mp.Resolve(d["Height"]));
			int bpc = RawInt(mp.Resolve(d["BitsPerComponent"]));
			int comp = ImgComp(mp.Resolve(d["ColorSpace"]));
			if (w <= 0 || h <= 0 || bpc != 8 || comp == 0) return false;
			byte[] src;
			try { src = changed.ContainsKey(num) ? changed[num] : mp.StreamOf(num); } catch { return false; }
			// The data must hold at least one byte per component per pixel; for example, 100 by 50
			// RGB needs 15000 bytes.
			if (src == null || src.Length < w * h * comp) return false;
			byte[] dst = (byte[])src.Clone();
			// rw and rh are the user-space size of one source pixel; an image drawn 200 units wide
			// from 100 pixels gives rw of 2.
			double rw = (Math.Abs(m[0]) + Math.Abs(m[2])) / Math.Max(1, w), rh = (Math.Abs(m[1]) + Math.Abs(m[3])) / Math.Max(1, h);
			bool any = false;
			for (int row = 0; row < h; row++) {
				for (int col = 0; col < w; col++) {
					// The centre of each source pixel goes through the unit-square transform of its own draw
					double x = (col + .5) / w * 1.0, y = 1 - (row + .5) / h;
					double u = m[0] * x + m[2] * y + m[4], v = m[1] * x + m[3] * y + m[5];
					bool inside = false;
					foreach (var s in stamps) if (u >= s[0] - rw && u <= s[2] + rw && v >= s[1] - rh && v <= s[3] + rh) { inside = true; break; }
					if (!inside) continue;
					int o = (row * w + col) * comp;
					// Zero in every component is black in both DeviceGray and DeviceRGB.
					for (int k = 0; k < comp; k++) dst[o + k] = 0;
					any = true;
				}
			}
			// If no sample fell under a stamp, false is returned, so the caller's walk fails.
			if (!any) return false;
			changed[num] = dst;
			return true;
		}

		/// <summary>
		/// A colour space given as an array, or any other name, gives 0, and the image is refused.
		/// </summary>
		static int ImgComp(object cs) {
			PdfName n = cs as PdfName;
			if (n == null) return 0;
			if (n.N == "DeviceGray") return 1;
			if (n.N == "DeviceRGB") return 3;
			return 0;
		}

		static int RawInt(object o) {
			PdfRaw r = o as PdfRaw;
			double d;
			// Parses as a double and truncates, so "612.0" gives 612; anything that is not a
			// PdfRaw, or does not parse, gives 0.
			return r == null || !Double.TryParse(r.T, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? 0 : (int)d;
		}

		static int RefCount(byte[] file, int num) {
			byte[] key = System.Text.Encoding.ASCII.GetBytes(num + " 0 R");
			int n = 0, from = 0;
			while (from + key.Length <= file.Length) {
				int at = Idx(file, key, from);
				if (at < 0) break;
				// A match whose preceding byte is a digit is not counted, so "12 0 R" does not
				// count as a reference to object 2.
				if (at == 0 || file[at - 1] < '0' || file[at - 1] > '9') n++;
				from = at + key.Length;
			}
			return n;
		}

		static byte[] ApplyEdits(byte[] b, List<ContentStream.Edit> edits) {
			// Edits are applied in position order; one that starts before the end of the previous
			// edit makes the result null.
			edits.Sort((a, c) => a.Pos.CompareTo(c.Pos));
			// Latin-1 maps each character to one byte, so edit text comes back as the same bytes.
			var latin = System.Text.Encoding.GetEncoding(28591);
			using (var ms = new System.IO.MemoryStream()) {
				int at = 0;
				foreach (var e in edits) {
					if (e.Pos < at || e.Pos > b.Length || e.Pos + e.Len > b.Length) return null;
					if (e.Pos > at) ms.Write(b, at, e.Pos - at);
					byte[] pieces = latin.GetBytes(e.Text ?? "");
					ms.Write(pieces, 0, pieces.Length);
					at = e.Pos + e.Len;
				}
				if (at < b.Length) ms.Write(b, at, b.Length - at);
				return ms.ToArray();
			}
		}

		// Replaces a stream's data inside its old span, padding the rest with zeros, so every xref offset stays
		// valid while only this span and its length change.
		static bool PutSameSpan(byte[] file, MiniPdf mp, int num, byte[] plain) {
			PdfDict d = mp.Get(num) as PdfDict;
			if (d == null || d["DecodeParms"] != null) return false;
			PdfName f = d["Filter"] as PdfName;
			// Only unfiltered or FlateDecode streams are handled; anything else is refused.
			if (d["Filter"] != null && (f == null || f.N != "FlateDecode")) return false;
			byte[] comp = f != null ? ContentStream.Deflate(plain) : plain;
			int objStart = FindObj(file, num);
			if (objStart < 0) return false;
			int len = RawInt(mp.Resolve(d["Length"]));
			int sAt = Idx(file, "stream", objStart);
			if (sAt < 0 || len <= 0) return false;
			// Data starts after the six bytes of the stream keyword and an optional CR and LF.
			int dataAt = sAt + 6;
			if (dataAt < file.Length && file[dataAt] == (byte)'\r') dataAt++;
			if (dataAt < file.Length && file[dataAt] == (byte)'\n') dataAt++;
			// The new data must fit within the old declared Length.
			if (dataAt + len > file.Length || comp.Length > len) return false;
			int eAt = Idx(file, "endstream", dataAt);
			// Requires endstream within two bytes of the declared end, so a wrong Length is
			// refused.
			if (eAt < dataAt + len || eAt > dataAt + len + 2) return false;
			if (!PatchLength(file, d, objStart, sAt, comp.Length)) return false;
			Buffer.BlockCopy(comp, 0, file, dataAt, comp.Length);
			// For example, an old Length of 1200 and new data of 950 bytes rewrites Length as 950
			// and zeroes bytes 950 to 1199 of the span.
			for (int i = dataAt + comp.Length; i < dataAt + len; i++) file[i] = 0;
			return true;
		}

		// A direct dictionary entry is overwritten positionally; an indirect one has its own object's value rewritten
		// in place, since every consumer resolves the reference and only the bytes matter.
		static bool PatchLength(byte[] file, PdfDict d, int objStart, int streamAt, int neu) {
			PdfRef r = d["Length"] as PdfRef;
			if (r != null) {
				int lo = FindObj(file, r.Num);
				if (lo < 0) return false;
				int o2 = Idx(file, "obj", lo);
				if (o2 < 0) return false;
				// Rewrites the first number after the Length object's obj keyword.
				return ReplaceDigits(file, o2 + 3, file.Length, neu);
			}
			int v = Idx(file, "/Length", objStart);
			if (v < 0 || v >= streamAt) return false;
			// Rewrites the number after the first /Length that appears between the object header
			// and its stream keyword.
			return ReplaceDigits(file, v + 7, streamAt, neu);
		}

		static bool ReplaceDigits(byte[] file, int from, int to, int neu) {
			int n0 = from, n1;
			for (; n0 < to && (file[n0] == 32 || file[n0] == 10 || file[n0] == 13 || file[n0] == 9); n0++) { }
			n1 = n0;
			for (; n1 < to && file[n1] >= '0' && file[n1] <= '9'; n1++) { }
			if (n1 == n0) return false;
			string ns = neu.ToString(System.Globalization.CultureInfo.InvariantCulture);
			// The new number may not be longer than the old digit run; an old 987 cannot become
			// 1000, while 1200 becomes "950 " padded with a space.
			if (ns.Length > n1 - n0) return false;
			for (int i = 0; i < ns.Length; i++) file[n0 + i] = (byte)ns[i];
			for (int i = ns.Length; i < n1 - n0; i++) file[n0 + i] = (byte)' ';
			return true;
		}

		static int FindObj(byte[] file, int num) {
			byte[] key = System.Text.Encoding.ASCII.GetBytes(num + " 0 obj");
			int at = -1, from = 0;
			while (from + key.Length <= file.Length) {
				int i = Idx(file, key, from);
				if (i < 0) break;
				// A match counts only at the file start or after a newline, CR or space, and the
				// last such match is returned.
				if (i == 0 || file[i - 1] == '\n' || file[i - 1] == '\r' || file[i - 1] == ' ') at = i;
				from = i + key.Length;
			}
			return at;
		}

		static int Idx(byte[] b, string s, int from) {
			return Idx(b, System.Text.Encoding.ASCII.GetBytes(s), from);
		}

		static int Idx(byte[] b, byte[] k, int from) {
			// A negative start is clamped to 0; -1 means no match.
			for (int i = Math.Max(0, from); i + k.Length <= b.Length; i++) {
				int j = 0;
				while (j < k.Length && b[i + j] == k[j]) j++;
				if (j == k.Length) return i;
			}
			return -1;
		}

		string HardLeft(int i, List<RectangleF> rects, bool after) {
			// The result codes are checked in priority order: "mask", then "block", then "curves",
			// then "pattern"; an empty string means none was found.
			HashSet<string> mask = MaskSizes(i);
			PageMap map = Map(i);
			int n = 0; bool mask2 = false;
			lock (Pdfium.Sync) {
					IntPtr contentPage = PageH(i);
				try {
					int c = Pf.FPDFPage_CountObjects(contentPage);
					for (int k = 0; k < c; k++) {
						IntPtr o = Pf.FPDFPage_GetObject(contentPage, k);
						float l, b, r, t;
						if (Pf.FPDFPageObj_GetBounds(o, out l, out b, out r, out t) == 0) continue;
						var box = map.DispRect(l, b, r, t);
						if (!Hits(box, rects)) continue;
						bool under = false;
						foreach (var s in rects) if (RectangleF.Inflate(s, 0.5f, 0.5f).Contains(box)) under = true;
						int type = Pf.FPDFPageObj_GetType(o);
						// Forms are skipped here; formFailed carries their outcome instead.
						if (type == Pf.PAGEOBJ_FORM) continue;
						// After the cut, an image whose pixel size appears in the mask size set,
						// or whose size is unknown, is checked for a soft-mask leak.
						if (after && type == Pf.PAGEOBJ_IMAGE && mask.Count > 0 && (mask.Contains(PixelKey(o)) || PixelKey(o).Length == 0)) {
							if (MaskLeak(contentPage, o, map, rects)) mask2 = true;
						}
						if (type != Pf.PAGEOBJ_PATH || under) continue;
						int segs = 0;
						try { segs = PfOptional.FPDFPath_CountSegments(o); } catch { segs = 0; }
						bool tiny = box.Width < 18 && box.Height < 18 && segs >= 4;
						// This uses the same complexity rule as ClearForm, and three or more such
						// touched paths are needed to report "curves".
						if (segs <= 16 && !tiny) continue;
						n++;
					}
				} finally { Pdfium.FPDF_ClosePage(contentPage); }
			}
			if (mask2) return "mask";
			if (after && formFailed) return "block";
			if (n >= 3) return "curves";
			if (PatternUnsafe(i)) return "pattern";
			return "";
		}

		bool MaskLeak(IntPtr page, IntPtr o, PageMap m, List<RectangleF> rects) {
			// Any case it cannot judge, such as no matrix, a singular matrix or no rendered
			// bitmap, counts as a leak.
			Pf.Mx p; if (Pf.FPDFPageObj_GetMatrix(o, out p) == 0) return true;
			double det = p.A * p.D - p.B * p.C;
			if (Math.Abs(det) < 1e-9) return true;
			IntPtr bmp = Pf.FPDFImageObj_GetRenderedBitmap(doc, page, o);
			if (bmp == IntPtr.Zero) return true;
			try {
				// Only a BGRA rendering carries an alpha byte to test
				if (Pf.FPDFBitmap_GetFormat(bmp) != Pf.FPDFBitmap_BGRA) return false;
				int w = Pf.FPDFBitmap_GetWidth(bmp), h = PfObjects.FPDFBitmap_GetHeight(bmp), st = Pf.FPDFBitmap_GetStride(bmp);
				if (w <= 0 || h <= 0 || st < w * 4) return true;
				IntPtr buf = Pf.FPDFBitmap_GetBuffer(bmp);
				foreach (var r in rects) {
					double lout = double.MaxValue, bout = double.MaxValue, rout = double.MinValue, tout = double.MinValue;
					foreach (var c in new PointF[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Left, r.Bottom), new PointF(r.Right, r.Bottom) }) {
						var ps = m.ToUser(c.X, c.Y);
						double dx = ps.X - p.E, dy = ps.Y - p.F;
						// Each stamp corner is taken into user space and then through the inverse
						// image matrix into the unit square; with A 200, D 100, E 50 and F 50, the
						// point (150,100) gives 0.5 and 0.5, the bitmap's centre.
						double ou = (dx * p.D - dy * p.C) / det, ov = (dy * p.A - dx * p.B) / det;
						double pu = ou * w, pv = (1 - ov) * h;
						lout = Math.Min(lout, pu); rout = Math.Max(rout, pu);
						bout = Math.Min(bout, pv); tout = Math.Max(tout, pv);
					}
					int x0 = Math.Max(0, (int)Math.Floor(lout)), wxMax = Math.Min(w - 1, (int)Math.Ceiling(rout));
					int y0 = Math.Max(0, (int)Math.Floor(bout)), wyMax = Math.Min(h - 1, (int)Math.Ceiling(tout));
					if (wxMax < x0 || wyMax < y0) continue;
					byte[] row = new byte[w * 4];
					for (int y = y0; y <= wyMax; y++) {
						Marshal.Copy(new IntPtr(buf.ToInt64() + (long)y * st), row, 0, row.Length);
						// Any pixel under the stamp with an alpha below 250 counts as a leak.
						for (int x = x0; x <= wxMax; x++) if (row[x * 4 + 3] < 250) return true;
					}
				}
				return false;
			} finally { Pf.FPDFBitmap_Destroy(bmp); }
		}

		// Whether a pattern in the page's resources, or in those it inherits, paints text, images, or anything
		// this check cannot follow.
		bool PatternUnsafe(int i) {
			byte[] b;
			// Any failure to serialise, parse or read the page counts as unsafe.
			try { b = ToBytes(); } catch { return true; }
			MiniPdf p;
			try { p = new MiniPdf(b); } catch { return true; }
			PdfDict pg;
			try { pg = p.Get(p.PageRef(i).Num) as PdfDict; } catch { return true; }
			var seen = new HashSet<int>();
			try {
				// Climbs the Parent chain for at most 64 levels and checks the Pattern dictionary
				// at each level.
				for (int k = 0; pg != null && k < 64; k++) {
					PdfDict r = p.Resolve(pg["Resources"]) as PdfDict;
					if (r != null && PatternDictUnsafe(p, p.Resolve(r["Pattern"]) as PdfDict, seen, 0)) return true;
					pg = p.Resolve(pg["Parent"]) as PdfDict;
				}
			} catch { return true; }
			return false;
		}

		static bool PatternDictUnsafe(MiniPdf mp, PdfDict dict, HashSet<int> seen, int depth) {
			if (dict == null || depth > 8) return false;
			foreach (System.Collections.Generic.KeyValuePair<string, object> kv in dict) if (PatternOneUnsafe(mp, kv.Value, seen, depth)) return true;
			return false;
		}

		static bool PatternOneUnsafe(MiniPdf mp, object v, HashSet<int> seen, int depth) {
			PdfRef rf = v as PdfRef;
			// A pattern object already judged is not judged again.
			if (rf != null && !seen.Add(rf.Num)) return false;
			PdfDict d = rf != null ? mp.Get(rf.Num) as PdfDict : v as PdfDict;
			if (d == null) return true;
			int kind;
			PdfRaw rk = mp.Resolve(d["PatternType"]) as PdfRaw;
			if (rk == null || rk.T == null || !int.TryParse(rk.T.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out kind)) return true;
			// Type 2 shading patterns pass; any type other than 1 or 2, or a missing type, counts
			// as unsafe.
			if (kind == 2) return false;
			if (kind != 1) return true;
			PdfDict r = mp.Resolve(d["Resources"]) as PdfDict;
			if (r != null && PatternDictUnsafe(mp, mp.Resolve(r["Pattern"]) as PdfDict, seen, depth + 1)) return true;
			// A tiling pattern that is not an indirect object has no stream to read here, so it
			// counts as unsafe.
			if (rf == null) return true;
			byte[] s;
			try { s = mp.StreamOf(rf.Num); } catch { return true; }
			if (s == null) return true;
			return ContentPaintsSecret(mp, r, s, seen, depth + 1);
		}

		// Whether a content stream shows text or images, directly or through the forms it invokes; anything that
		// cannot be followed counts as unsafe.
		static bool ContentPaintsSecret(MiniPdf mp, PdfDict res, byte[] stream, HashSet<int> seen, int depth) {
			if (depth > 8) return true;
			List<ContentStream.Op> ops;
			try { ops = ContentStream.Lex(stream); } catch { return true; }
			foreach (ContentStream.Op op in ops) {
				// Any text operator or inline image makes the stream count as painting content.
				if (op.Name == "BT" || op.Name == "Tj" || op.Name == "TJ" || op.Name == "'" || op.Name == "\"" || op.Name == "BI") return true;
				if (op.Name != "Do") continue;
				if (res == null || op.Args == null || op.Args.Count == 0) return true;
				var name = op.Args[op.Args.Count - 1];
				// An empty operand span, or one without a leading slash, cannot be followed and
				// counts as unsafe.
				if (name[1] <= name[0] || stream[name[0]] != (byte)'/') return true;
				string n = System.Text.Encoding.ASCII.GetString(stream, name[0] + 1, name[1] - name[0] - 1);
				PdfDict xo = mp.Resolve(res["XObject"]) as PdfDict;
				PdfRef rf = xo == null ? null : xo[n] as PdfRef;
				PdfDict x = rf == null ? null : mp.Get(rf.Num) as PdfDict;
				PdfName sub = x == null ? null : x["Subtype"] as PdfName;
				if (sub == null) return true;
				if (sub.N == "Image") return true;
				// XObjects that are neither forms nor images are ignored, and a form already seen
				// is not read again.
				if (sub.N != "Form" || !seen.Add(rf.Num)) continue;
				byte[] fs;
				try { fs = mp.StreamOf(rf.Num); } catch { return true; }
				if (fs == null) return true;
				PdfDict r = mp.Resolve(x["Resources"]) as PdfDict;
				if (r != null && PatternDictUnsafe(mp, mp.Resolve(r["Pattern"]) as PdfDict, seen, depth + 1)) return true;
				if (ContentPaintsSecret(mp, r, fs, seen, depth + 1)) return true;
			}
			return false;
		}

		static string PixelKey(IntPtr o) {
			uint w, h;
			if (PfObjects.FPDFImageObj_GetImagePixelSize(o, out w, out h) == 0) return "";
			// Gives a key such as "640x480", which is compared with the entries of MaskSizes; an
			// empty string means the size could not be read.
			return w + "x" + h;
		}
	}
}
