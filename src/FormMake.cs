using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Collections;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor {
  // Добавление и удаление полей формы
  internal static class FormMake {
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// At most three decimals, invariant culture, no trailing zeros; e.g. 12.5004 is written as
    /// 12.5.
    /// </summary>
    private static string N(double v) { return Math.Round(v, 3).ToString("0.###", IC); }
    private static string Str(string s) {
      // Text goes out as a UTF-16BE hex string with a byte-order mark, one 4-digit hex group per
      // char, so non-Latin names survive; e.g. "Ж" becomes <FEFF0416>.
      StringBuilder b = new StringBuilder("<FEFF");
      foreach (char ch in s) b.Append(((int)ch).ToString("X4"));
      return b.Append('>').ToString();
    }
    private static string StrDecode(object o) {
      PdfRaw r = o as PdfRaw; if (r == null) return null;
      string t = r.T;
      if (t.StartsWith("<FEFF", StringComparison.OrdinalIgnoreCase) && t.EndsWith(">")) {
        string h = t.Substring(5, t.Length - 6);
        StringBuilder b = new StringBuilder();
        // A trailing group shorter than 4 hex digits is ignored.
        for (int i = 0; i + 4 <= h.Length; i += 4) b.Append((char)Convert.ToInt32(h.Substring(i, 4), 16));
        return b.ToString();
      }
      // Parentheses are stripped but escape sequences are left as they are.
      if (t.StartsWith("(") && t.EndsWith(")")) return t.Substring(1, t.Length - 2);
      return t;
    }
    private static PdfArr Arr(MiniPdf mp, object o) { PdfArr a = mp.Resolve(o) as PdfArr; PdfArr r = new PdfArr(); if (a != null) r.AddRange(a); return r; }
    private static HashSet<string> Names(MiniPdf mp, PdfDict af) {
      HashSet<string> s = new HashSet<string>();
      if (af == null) return s;
      Stack<object> st = new Stack<object>(Arr(mp, af["Fields"]));
      int guard = 0;
      // The guard caps the walk at 20000 nodes so a cyclic Kids chain cannot loop forever.
      while (st.Count > 0 && guard++ < 20000) {
        PdfDict d = mp.Resolve(st.Pop()) as PdfDict; if (d == null) continue;
        string t = StrDecode(d["T"]); if (t != null) s.Add(t);
        foreach (object k in Arr(mp, d["Kids"])) st.Push(k);
      }
      return s;
    }

    // Прямоугольники видимых полей (Rect виджета) на странице
    public static List<double[]> Widgets(byte[] file, int page) {
      List<double[]> L = new List<double[]>();
      try {
        MiniPdf mp = new MiniPdf(file);
        PdfRef pr = mp.PageRef(page); if (pr == null) return L;
        PdfDict pg = mp.Get(pr.Num) as PdfDict; if (pg == null) return L;
        foreach (object a in Arr(mp, pg["Annots"])) {
          PdfDict w = mp.Resolve(a) as PdfDict; if (w == null) continue;
          PdfName sub = w["Subtype"] as PdfName;
          if (sub == null || sub.N != "Widget") continue;
          double[] rc = Rect(mp, w["Rect"]); if (rc != null) L.Add(rc);
        }
      } catch { }
      return L;
    }
    private static double[] Rect(MiniPdf mp, object o) {
      PdfArr A = mp.Resolve(o) as PdfArr; if (A == null || A.Count < 4) return null;
      double[] v = new double[4];
      for (int k = 0; k < 4; k++) {
        PdfRaw r = mp.Resolve(A[k]) as PdfRaw;
        if (r == null || !double.TryParse(r.T, NumberStyles.Float, IC, out v[k])) return null;
      }
      // Corners are normalised to [minX minY maxX maxY] whatever order the file stores them in.
      return new double[] { Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3]) };
    }
    // Удаление всех видимых полей/виджетов страницы, пересекающих прямоугольник box;
    // «родители», у которых не осталось детей, тоже удаляются.
    // Возвращает новый файл и число удалённых полей.
    public static byte[] RemoveFields(byte[] file, int page, double[] box, out int removed) {
      removed = 0;
      MiniPdf mp = new MiniPdf(file);
      if (mp.Trailer["Encrypt"] != null) throw new Exception(Lng.T("Файл защищён паролем — сначала снимите защиту."));
      PdfRef root = mp.Trailer["Root"] as PdfRef;
      PdfDict catalog = MiniPdf.Clone((PdfDict)mp.Get(root.Num));
      PdfRef pref = mp.PageRef(page);
      PdfDict pg = MiniPdf.Clone((PdfDict)mp.Get(pref.Num));
      PdfArr A = Arr(mp, pg["Annots"]);
      HashSet<int> gone = new HashSet<int>(), parents = new HashSet<int>();
      PdfArr keep = new PdfArr();
      foreach (object a in A) {
        PdfDict w = mp.Resolve(a) as PdfDict;
        PdfRef wr = a as PdfRef;
        PdfName sub = w != null ? w["Subtype"] as PdfName : null;
        double[] rc = w != null ? Rect(mp, w["Rect"]) : null;
        // Overlap uses strict comparisons, so a widget that only touches the box edge is kept; a
        // direct (non-reference) annotation is never removed because it has no object number to
        // record.
        bool hit = wr != null && sub != null && sub.N == "Widget" && rc != null
            && rc[0] < box[2] && rc[2] > box[0] && rc[1] < box[3] && rc[3] > box[1];
        if (hit) {
          gone.Add(wr.Num); removed++; PdfRef par = w["Parent"] as PdfRef;
          while (par != null && parents.Add(par.Num)) { PdfDict pd = mp.Get(par.Num) as PdfDict; par = pd != null ? pd["Parent"] as PdfRef : null; }
        }
        else keep.Add(a);
      }
      // With nothing hit, the input bytes come back unchanged and no incremental section is
      // appended.
      if (removed == 0) return file;
      SortedDictionary<int, string> objects = new SortedDictionary<int, string>();
      pg["Annots"] = keep;
      objects[pref.Num] = MiniPdf.Ser(pg);
      PdfRef af = catalog["AcroForm"] as PdfRef;
      PdfDict afd = mp.Resolve(catalog["AcroForm"]) as PdfDict;
      if (afd != null) {
        PdfDict f2 = MiniPdf.Clone(afd);
        Func<PdfArr, PdfArr> prune = null;
        prune = delegate(PdfArr arr) {
          PdfArr res = new PdfArr();
          foreach (object k in arr) {
            PdfRef kr = k as PdfRef;
            if (kr != null && gone.Contains(kr.Num)) continue;
            PdfDict d = mp.Resolve(k) as PdfDict;
            // Only an ancestor recorded from a removed widget gets its Kids pruned and rewritten;
            // other branches are kept as they stand.
            if (kr != null && d != null && parents.Contains(kr.Num) && d["Kids"] != null) {
              PdfArr kids = prune(Arr(mp, d["Kids"]));
              // Dropping an emptied parent here also removes it from the array one level up, so
              // emptiness propagates through nested parents.
              if (kids.Count == 0) continue; // у «родителя» не осталось детей
              PdfDict d2 = MiniPdf.Clone(d); d2["Kids"] = kids;
              objects[kr.Num] = MiniPdf.Ser(d2);
            }
            res.Add(k);
          }
          return res;
        };
        f2["Fields"] = prune(Arr(mp, f2["Fields"]));
        // When AcroForm sits directly inside the catalog, the catalog itself is rewritten instead.
        if (af != null) objects[af.Num] = MiniPdf.Ser(f2);
        else { catalog["AcroForm"] = f2; objects[root.Num] = MiniPdf.Ser(catalog); }
      }
      return ContentStream.Append(mp, objects, new Dictionary<int, byte[]>(), mp.Size);
    }

    // Добавление полей формы (текст, многострочный текст, ячейки, флажки) на страницы
    public static byte[] AddFields(byte[] file, IList<FieldSpec> fields) {
      MiniPdf mp = new MiniPdf(file);
      // Зашифрованный PDF: сначала «Снять защиту», потом поля.
      if (mp.Trailer["Encrypt"] != null) throw new Exception(Lng.T("Файл защищён паролем — сначала снимите защиту («Снять защиту PDF»), затем добавьте поля."));
      PdfRef root = mp.Trailer["Root"] as PdfRef;
      if (root == null) throw new Exception(Lng.T("нет каталога документа"));
      PdfDict catalog = MiniPdf.Clone((PdfDict)mp.Get(root.Num));
      SortedDictionary<int, string> objects = new SortedDictionary<int, string>();
      Dictionary<int, byte[]> streams = new Dictionary<int, byte[]>();
      // New objects are numbered from the current Size upward; passing the final next to Append
      // lets the trailer Size cover every number handed out.
      int next = mp.Size;
      Func<int> nn = delegate { return next++; };
      PdfRef afRef = catalog["AcroForm"] as PdfRef;
      PdfDict oldAF = mp.Resolve(catalog["AcroForm"]) as PdfDict;
      PdfDict af = oldAF != null ? MiniPdf.Clone(oldAF) : new PdfDict();
      PdfArr fields2 = Arr(mp, af["Fields"]);
      HashSet<string> used = Names(mp, oldAF);
      PdfDict dr = mp.Resolve(af["DR"]) as PdfDict;
      dr = dr != null ? MiniPdf.Clone(dr) : new PdfDict();
      PdfDict dfonts = mp.Resolve(dr["Font"]) as PdfDict;
      dfonts = dfonts != null ? MiniPdf.Clone(dfonts) : new PdfDict();
      // The default appearance strings below name /Helv and /ZaDb, so both must exist in the form
      // resources; existing entries are reused.
      if (dfonts["Helv"] == null) {
        int fid = nn();
        objects[fid] = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>";
        dfonts["Helv"] = new PdfRef(fid, 0);
      }
      int zaDb;
      if (dfonts["ZaDb"] == null) {
        zaDb = nn();
        objects[zaDb] = "<< /Type /Font /Subtype /Type1 /BaseFont /ZapfDingbats >>";
        dfonts["ZaDb"] = new PdfRef(zaDb, 0);
      } else {
        PdfRef zr = dfonts["ZaDb"] as PdfRef;
        // A direct ZaDb font dictionary has no object number to reference from the checkbox
        // resources, so a fresh indirect font replaces it.
        if (zr != null) zaDb = zr.Num;
        else { zaDb = nn(); objects[zaDb] = "<< /Type /Font /Subtype /Type1 /BaseFont /ZapfDingbats >>"; dfonts["ZaDb"] = new PdfRef(zaDb, 0); }
      }
      dr["Font"] = dfonts;
      af["DR"] = dr;
      // Font size 0 means auto-size in the default appearance.
      if (af["DA"] == null) af["DA"] = new PdfRaw("(/Helv 0 Tf 0 g)");
      // Anonymous numbering starts after the count of existing names and skips any generated name
      // already in use.
      int anon = used.Count; // нумерация безымянных полей
      foreach (var grp in fields.Where(delegate(FieldSpec f) { return f.On; }).GroupBy(delegate(FieldSpec f) { return f.Page; })) {
        PdfRef pref = mp.PageRef(grp.Key); if (pref == null) continue;
        PdfDict pg = MiniPdf.Clone((PdfDict)mp.Get(pref.Num));
        PdfArr annots = Arr(mp, pg["Annots"]);
        int rot = 0;
        PdfRaw rotObj = mp.Resolve(pg["Rotate"]) as PdfRaw;
        // Normalises any Rotate value into 0..359, so -90 becomes 270 and 450 becomes 90; a value
        // that fails to parse leaves rot at 0.
        int rotv; if (rotObj != null && int.TryParse(rotObj.T, out rotv)) rot = ((rotv % 360) + 360) % 360;
        foreach (FieldSpec f in grp) {
          string nm = f.Name;
          // A duplicate name gets the smallest free suffix " (2)", " (3)", ...; the list holds
          // both old names and those given earlier in this call.
          if (!string.IsNullOrEmpty(nm) && used.Contains(nm)) { int k = 2; while (used.Contains(nm + " (" + k + ")")) k++; nm = nm + " (" + k + ")"; }
          if (string.IsNullOrEmpty(nm)) { do { anon++; nm = (f.Kind == 3 ? Lng.T("Флажок ") : Lng.T("Поле ")) + anon; } while (used.Contains(nm)); }
          used.Add(nm);
          // The final name is written back into the spec, so the caller sees the name actually
          // used.
          f.Name = nm;
          // On a page rotated by 90 or 270 the widget is drawn sideways, so the appearance box
          // swaps width and height; e.g. a 100x20 rect becomes a 20x100 BBox.
          double w = f.R - f.L, h = f.T - f.B, dw = (rot == 90 || rot == 270) ? h : w, dh = (rot == 90 || rot == 270) ? w : h;
          int aid = nn();
          StringBuilder s = new StringBuilder("<< /Type /Annot /Subtype /Widget /F 4");
          s.Append(" /P ").Append(pref).Append(" /T ").Append(Str(nm));
          s.Append(" /Rect [").Append(N(f.L)).Append(' ').Append(N(f.B)).Append(' ').Append(N(f.R)).Append(' ').Append(N(f.T)).Append(']');
          string rotStr = rot != 0 ? " /R " + rot : "";
          if (f.Kind == 3) {
            // флажок: внешний вид — форма с галкой (ZapfDingbats);
            // при повёрнутой странице /Matrix поворачивает содержимое формы
            double fs = Math.Max(4, Math.Min(dw, dh) * 0.8);
            int onId = nn(), offId = nn();
            // Check-mark origin: glyph "4" in ZapfDingbats is assumed about 0.846 em wide and 0.72
            // em tall, so the offsets centre it; e.g. dw=dh=20, fs=16 gives Td 3.232 3.24.
            string czp = "q 0 g BT /ZaDb " + N(fs) + " Tf " + N((dw - fs * 0.846) / 2) + " " + N((dh - fs * 0.72) / 2) + " Td (4) Tj ET Q";
            // The form matrix turns the appearance content to match the page rotation, so the
            // check mark stays upright for the viewer.
            string fm = rot == 270 ? " /Matrix [0 -1 1 0 0 0]" : rot == 180 ? " /Matrix [-1 0 0 -1 0 0]" : rot == 90 ? " /Matrix [0 1 -1 0 0 0]" : "";
            objects[onId] = "<< /Type /XObject /Subtype /Form /BBox [0 0 " + N(dw) + " " + N(dh) + "]" + fm + " /Resources << /Font << /ZaDb " + zaDb + " 0 R >> >> /Length " + czp.Length + " >>";
            streams[onId] = Encoding.ASCII.GetBytes(czp);
            objects[offId] = "<< /Type /XObject /Subtype /Form /BBox [0 0 " + N(dw) + " " + N(dh) + "]" + fm + " /Length 0 >>";
            streams[offId] = new byte[0];
            s.Append(" /FT /Btn /V /Off /AS /Off /DA (/ZaDb 0 Tf 0 g)");
            s.Append(" /MK << /BC [0.25 0.25 0.25] /CA (4)").Append(rotStr).Append(" >> /BS << /W 1 /S /S >>");
            s.Append(" /AP << /N << /Yes ").Append(onId).Append(" 0 R /Off ").Append(offId).Append(" 0 R >> /D << /Yes ").Append(onId).Append(" 0 R /Off ").Append(offId).Append(" 0 R >> >>");
          } else {
            int ff = 0;
            if (f.Kind == 1) ff |= 1 << 12; // Multiline
            if (f.Kind == 2) ff |= (1 << 23) | (1 << 24); // DoNotScroll + Comb
            // Multi-line text gets a fixed size between 8 and 12 points, a quarter of the display
            // height; e.g. dh=40 gives 10. Other text fields use 0 (auto-size).
            double fh = f.Kind == 1 ? Math.Min(12, Math.Max(8, dh / 4)) : 0;
            s.Append(" /FT /Tx /DA (/Helv ").Append(N(fh)).Append(" Tf 0 g)");
            if (ff != 0) s.Append(" /Ff ").Append(ff);
            // MaxLen sets the number of comb cells; without a positive Cells value no MaxLen is
            // written.
            if (f.Kind == 2 && f.Cells > 0) s.Append(" /MaxLen ").Append(f.Cells).Append(" /Q 1");
            // /BS /W 0: без рамки
            s.Append(" /MK <<").Append(rotStr).Append(" >> /BS << /W 0 >>");
          }
          s.Append(" >>");
          objects[aid] = s.ToString();
          annots.Add(new PdfRef(aid, 0));
          fields2.Add(new PdfRef(aid, 0));
        }
        pg["Annots"] = annots;
        objects[pref.Num] = MiniPdf.Ser(pg);
      }
      af["Fields"] = fields2;
      if (afRef != null) objects[afRef.Num] = MiniPdf.Ser(af);
      else { catalog["AcroForm"] = af; objects[root.Num] = MiniPdf.Ser(catalog); }
      return ContentStream.Append(mp, objects, streams, next);
    }
  }
}
