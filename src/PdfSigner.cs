/*
 * Signs PDF files by appending an incremental update: a signature dictionary whose /Contents is a
 * hex window of reserved zeros, a signature widget that may carry an image appearance, and updated
 * page, annotation and AcroForm objects, followed by a new xref section or xref stream chained to
 * the old one. Only after the whole file is assembled does SignPdf compute /ByteRange, sign the
 * bytes outside the window with Crypto.Sign, and write the DER as hex into the window. The class
 * can also sign any file detached and read such signatures as DER or PEM. CheckPdf lists
 * signatures through pdfium and verifies each with Crypto.Verify.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using System.Text;

namespace PdfEditor
{
    /// <summary>Подпись PDF (отсоединённая PKCS#7) и проверка подписей.</summary>
    internal static class PdfSigner
    {
        // ------------------ подпись ------------------

        /// <summary>Место видимой подписи на странице.</summary>
        public class Place
        {
            /// <summary>
            /// Page index handed to MiniPdf.PageRef; SignPdf uses 0 when no Place is given.
            /// </summary>
            public int Page;
            /// <summary>
            /// Widget rectangle in page points: left, bottom, right and top. SignPdf takes the
            /// width as R-L and the height as T-B.
            /// </summary>
            public float L, B, R, T;
            /// <summary>
            /// Quarter turns. 1 and 3 swap the picture's width and height; 1 rotates the bitmap by
            /// 270°, 2 by 180°, and any other nonzero value by 90°.
            /// </summary>
            public int Rotate;
            /// <summary>Шаблон печати; если не задан — текущий.</summary>
            public StampLayout Layout;
        }

        /// <summary>
        /// DER size limit in bytes; /Contents reserves twice as many hex digits (32000), and
        /// SignPdf throws when the DER is longer.
        /// </summary>
        const int SigBytes = 16000;      // зарезервированный под /Contents

        /// <summary>Найденная в документе подпись и результат её проверки.</summary>
        public class Found { public int Index; public Crypto.Check Res;
            /// <summary>
            /// Index counts from 1 in pdfium's order. Whole means the last byte range ends within 2
            /// bytes of the file end.
            /// </summary>
            public string SubFilter; public bool Whole; }

        // ------------------ функции подписей PDFium ------------------
        [DllImport("pdfium", EntryPoint = "FPDF_GetSignatureObject")]
        static extern IntPtr FPDF_GetSignatureObject(IntPtr doc, int i);
        /// <summary>
        /// Like the other getters, this is called once with a null buffer to learn the size, then
        /// again to fill the buffer.
        /// </summary>
        [DllImport("pdfium", EntryPoint = "FPDFSignatureObj_GetContents")]
        static extern uint FPDFSignatureObj_GetContents(IntPtr sig, byte[] buf, uint len);
        [DllImport("pdfium", EntryPoint = "FPDFSignatureObj_GetByteRange")]
        static extern int FPDFSignatureObj_GetByteRange(IntPtr sig, int[] buf, uint len);
        [DllImport("pdfium", EntryPoint = "FPDFSignatureObj_GetSubFilter")]
        static extern uint FPDFSignatureObj_GetSubFilter(IntPtr sig, byte[] buf, uint len);
        [DllImport("pdfium", EntryPoint = "FPDFSignatureObj_GetTime")]
        static extern uint FPDFSignatureObj_GetTime(IntPtr sig, byte[] buf, uint len);
        /// <summary>Печать / подпись — изображение: синий контур, две надписи крупно, остальное мелко.</summary>
        public static Bitmap Stamp(Crypto.Cert c, float wPt, float hPt)
        {
            // Points to pixels at 300 dpi (72 pt per inch), so 144 pt gives 600 px; the image is
            // never smaller than 60×30 px.
            int W = Math.Max(60, (int)(wPt * 300f / 72f));
            int H = Math.Max(30, (int)(hPt * 300f / 72f));
            Bitmap bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            Color blue = Color.FromArgb(28, 64, 160);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // m is both the margin and the pen width and grows with height; rad is the corner
                // radius. For H=450: m=10, rad=50.
                float m = Math.Max(3f, H / 45f), rad = H / 9f;
                RectangleF r = new RectangleF(m, m, W - 2 * m, H - 2 * m);
                using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Four quarter arcs run clockwise from the top-left corner, and CloseFigure
                    // joins them into a rounded rectangle.
                    path.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
                    path.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
                    path.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                    path.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                    path.CloseFigure();
                    using (Pen p = new Pen(blue, m)) g.DrawPath(p, path);
                }
                // The first two entries are the large heading. A null entry leaves a small gap; an
                // empty Org also becomes null, so it adds a gap instead of an empty row.
                string[] lines = { Lng.T("ДОКУМЕНТ ПОДПИСАН"), Lng.T("ЭЛЕКТРОННОЙ ПОДПИСЬЮ"), null,
                                   Lng.T("Сертификат: ") + c.Serial, Lng.T("Владелец: ") + c.Owner, c.Org.Length > 0 ? c.Org : null,
                                   Lng.T("Действителен: с ") + c.From.ToString("dd.MM.yyyy") + Lng.T(" по ") + c.To.ToString("dd.MM.yyyy") };
                List<string> lst = new List<string>(lines);
                // The height left after six margins is split into 4 full rows plus 4 rows weighted
                // 0.9, i.e. 7.6 units. For H=450, m=10: 390/7.6 ≈ 51.3 px.
                float lh = (H - m * 6) / (4 + 4 * 0.9f);
                float y = m * 3;
                using (Font big = new Font("Arial", lh * 0.78f, FontStyle.Bold, GraphicsUnit.Pixel),
                           small = new Font("Arial", lh * 0.66f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush br = new SolidBrush(blue))
                {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                    StringFormat sfl = new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
                        FormatFlags = StringFormatFlags.NoWrap };
                    for (int i = 0; i < lst.Count; i++)
                    {
                        // A gap moves y by only 0.35 of a row and draws nothing.
                        if (lst[i] == null) { y += lh * 0.35f; continue; }
                        // Index below 2 gives the bold centred font; other rows are left-aligned.
                        // Every row is inset by 4 margins on each side, never wraps, and is cut
                        // with an ellipsis.
                        bool isBig = i < 2;
                        g.DrawString(lst[i], isBig ? big : small, br,
                            new RectangleF(m * 4, y, W - m * 8, lh * 1.1f), isBig ? sf : sfl);
                        y += lh;
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Splits the bitmap into a packed RGB plane (3 bytes per pixel, top row first) and an
        /// 8-bit alpha plane, which is the layout of a PDF image and its soft mask. hasAlpha turns
        /// true on the first pixel that is not fully opaque.
        /// </summary>
        static void Planes(Bitmap b, out byte[] rgb, out byte[] alpha, out bool hasAlpha)
        {
            int W = b.Width, H = b.Height; rgb = new byte[W * H * 3]; alpha = new byte[W * H];
            hasAlpha = false;
            // Locking as 32bppArgb converts any source format to 4 bytes per pixel. Each row is
            // copied using the stride, because the stride can include padding.
            BitmapData d = b.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[d.Stride];
                for (int y = 0; y < H; y++)
                {
                    Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), row, 0, d.Stride);
                    for (int x = 0; x < W; x++)
                    {
                        // In memory the pixel order is B, G, R, A; it is reordered here into R, G,
                        // B.
                        byte B = row[x * 4], G = row[x * 4 + 1], R = row[x * 4 + 2], A = row[x * 4 + 3];
                        int p = (y * W + x) * 3; rgb[p] = R; rgb[p + 1] = G; rgb[p + 2] = B;
                        alpha[y * W + x] = A; if (A != 255) hasAlpha = true;
                    }
                }
            }
            finally { b.UnlockBits(d); }
        }

        // ------------------ низкоуровневая PDF-вставка ------------------
        static string PdfDate(DateTime t)
        {
            // Produces a PDF date string in parentheses using the local offset; UTC+3 gives
            // +03'00'. For negative offsets the sign comes from off and the digits from absolute
            // values.
            TimeSpan off = TimeZone.CurrentTimeZone.GetUtcOffset(t);
            return "(D:" + t.ToString("yyyyMMddHHmmss") + (off < TimeSpan.Zero ? "-" : "+")
                + Math.Abs(off.Hours).ToString("00") + "'" + Math.Abs(off.Minutes).ToString("00") + "')";
        }
        /// <summary>
        /// Hex text string: the FEFF byte-order mark, then each UTF-16 code unit as 4 hex digits,
        /// so "A" becomes &lt;FEFF0041&gt;.
        /// </summary>
        static string Utf16(string s)
        {
            StringBuilder sb = new StringBuilder("<FEFF");
            foreach (char c in s) sb.Append(((int)c).ToString("X4"));
            return sb.Append('>').ToString();
        }

        /// <summary>Добавляет подпись (отсоединённую PKCS#7/CMS) и виджет с полем.</summary>
        public static byte[] SignPdf(byte[] baseFile, Crypto.Cert cert, Place place, string reason)
        {
            // The original bytes are kept unchanged. objects maps an object number to its
            // dictionary text, binary holds the stream body for some of those numbers, and both
            // are appended later in ascending object number.
            MiniPdf mp = new MiniPdf(baseFile);
            PdfRef rootRef = mp.Trailer["Root"] as PdfRef;
            if (rootRef == null) throw new Exception(Lng.T("в файле нет каталога (Root)"));
            // Каталог и страницу копируем — меняем их только в новых версиях объектов.
            PdfDict cat = MiniPdf.Clone((PdfDict)mp.Get(rootRef.Num));
            // New object numbers start at mp.Size: signature and widget first, then image, form
            // and the optional mask.
            int next = mp.Size;
            SortedDictionary<int, string> objects = new SortedDictionary<int, string>();
            Dictionary<int, byte[]> binary = new Dictionary<int, byte[]>();

            int pageIndex = place != null ? place.Page : 0;
            PdfRef pageRef = mp.PageRef(pageIndex);
            int sigNum = next++, widgetNum = next++;
            // Without a Place the widget keeps a zero rectangle and gets no /AP, so the signature
            // has no visible appearance.
            string rect = "[0 0 0 0]", apRef = "";

            // Внешний вид — графическая печать.
            if (place != null)
            {
                float w = place.R - place.L, h = place.T - place.B;
                // For rotations 1 and 3 the picture is rendered with width and height swapped and
                // then rotated. A 200×100 pt box with Rotate 1 renders at 416×833 px and becomes
                // 833×416 px.
                bool swap = place.Rotate == 1 || place.Rotate == 3;
                float pw = swap ? h : w, ph = swap ? w : h;
                StampLayout lay = place.Layout ?? StampLayouts.Current;
                int PW = Math.Max(60, (int)(pw * 300f / 72f)), PH = Math.Max(30, (int)(ph * 300f / 72f));
                using (Bitmap pic = StampLayouts.Render(lay, StampData.From_(cert), PW, PH))
                {
                    if (place.Rotate != 0) pic.RotateFlip(place.Rotate == 1 ? RotateFlipType.Rotate270FlipNone
                        : place.Rotate == 2 ? RotateFlipType.Rotate180FlipNone : RotateFlipType.Rotate90FlipNone);
                    byte[] rgb, alpha; bool hasA; Planes(pic, out rgb, out alpha, out hasA);
                    int imgNum = next++, formNum = next++;
                    byte[] rgbZ = ContentStream.Deflate(rgb);
                    string sMask = "";
                    // A soft mask is written only when some pixel is not opaque. It is a
                    // DeviceGray image with the same dimensions.
                    if (hasA)
                    {
                        int am = next++;
                        byte[] alphaZ = ContentStream.Deflate(alpha);
                        objects[am] = "<< /Type /XObject /Subtype /Image /Width " + pic.Width + " /Height " + pic.Height
                            + " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length " + alphaZ.Length + " >>";
                        binary[am] = alphaZ; sMask = " /SMask " + am + " 0 R";
                    }
                    objects[imgNum] = "<< /Type /XObject /Subtype /Image /Width " + pic.Width + " /Height " + pic.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode" + sMask + " /Length " + rgbZ.Length + " >>";
                    binary[imgNum] = rgbZ;
                    // The form content scales the 1×1 image space to w×h points. The BBox has the
                    // same size, so the picture fills the widget rectangle.
                    string fm = "q " + F(w) + " 0 0 " + F(h) + " 0 0 cm /Im0 Do Q";
                    objects[formNum] = "<< /Type /XObject /Subtype /Form /BBox [0 0 " + F(w) + " " + F(h)
                        + "] /Resources << /XObject << /Im0 " + imgNum + " 0 R >> >> /Length " + Encoding.ASCII.GetBytes(fm).Length + " >>";
                    binary[formNum] = Encoding.ASCII.GetBytes(fm);
                    apRef = " /AP << /N " + formNum + " 0 R >>";
                }
                rect = "[" + F(place.L) + " " + F(place.B) + " " + F(place.R) + " " + F(place.T) + "]";
            }

            // Зарезервированное место под подпись и словарь подписи.
            string contents = "<" + new string('0', SigBytes * 2) + ">";
            objects[sigNum] = "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached "
                + "/ByteRange [0 0000000000 0000000000 0000000000] /Contents " + contents + " /M " + PdfDate(DateTime.Now)
                + " /Name " + Utf16(cert.Owner) + (string.IsNullOrEmpty(reason) ? "" : " /Reason " + Utf16(reason))
                + " /Prop_Build << /App << /Name /Construct#20PDF >> >> >>";

            // Форма AcroForm (widget-аннотации).
            int n = 1;
            // The field is named Signature plus the existing field count plus one, so it is
            // Signature1 when the form has no fields.
            object acroObj = cat["AcroForm"];
            PdfDict acro = mp.Resolve(acroObj) as PdfDict;
            PdfArr fieldsArr = acro != null ? mp.Resolve(acro["Fields"]) as PdfArr : null;
            if (fieldsArr != null) n = fieldsArr.Count + 1;
            // /F 132 is Print (4) plus Locked (128). One object serves as both the field and the
            // annotation; /V points to the signature dictionary.
            objects[widgetNum] = "<< /Type /Annot /Subtype /Widget /FT /Sig /T (Signature" + n
                + ") /V " + sigNum + " 0 R /F 132 /Rect " + rect + " /P " + (PdfRef)pageRef + apRef + " >>";

            // Страница -> страница / AcroForm.
            PdfDict page = MiniPdf.Clone((PdfDict)mp.Get(pageRef.Num));
            // If /Annots is a reference, only that array object is rewritten. Otherwise the copied
            // page gets a new array and the page object itself is rewritten.
            object annots = page["Annots"];
            if (annots is PdfRef)
            {
                PdfArr pa = new PdfArr(); PdfArr pb = mp.Get(((PdfRef)annots).Num) as PdfArr;
                if (pb != null) pa.AddRange(pb); pa.Add(new PdfRef(widgetNum, 0));
                objects[((PdfRef)annots).Num] = MiniPdf.Ser(pa);
            }
            else
            {
                PdfArr pa = new PdfArr(); if (annots is PdfArr) pa.AddRange((PdfArr)annots);
                pa.Add(new PdfRef(widgetNum, 0));
                page["Annots"] = pa; objects[pageRef.Num] = MiniPdf.Ser(page);
            }
            // Same choice for AcroForm: rewrite the referenced object, or embed the form in the
            // catalog copy and rewrite the catalog.
            if (acroObj is PdfRef)
            {
                PdfDict a2 = MiniPdf.Clone(acro ?? new PdfDict()); AddField(mp, a2, widgetNum, objects);
                objects[((PdfRef)acroObj).Num] = MiniPdf.Ser(a2);
            }
            else
            {
                PdfDict a2 = acro != null ? MiniPdf.Clone(acro) : new PdfDict();
                AddField(mp, a2, widgetNum, objects);
                cat["AcroForm"] = a2;
                objects[rootRef.Num] = MiniPdf.Ser(cat);
            }

            // Записать исходный файл как есть + обновлённые объекты + новый xref.
            MemoryStream ms = new MemoryStream();
            ms.Write(baseFile, 0, baseFile.Length);
            // Makes sure the first appended "obj" line starts on a new line.
            if (baseFile.Length != 0 && baseFile[baseFile.Length - 1] != (byte)'\n') W(ms, "\n");
            SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
            foreach (KeyValuePair<int, string> kv in objects)
            {
                // The offset is taken before the "N 0 obj" header, which is the position an xref
                // entry must point to.
                offsets[kv.Key] = ms.Length;
                W(ms, kv.Key + " 0 obj\n" + kv.Value + "\n");
                byte[] bin;
                if (binary.TryGetValue(kv.Key, out bin))
                {
                    W(ms, "stream\n");
                    ms.Write(bin, 0, bin.Length);
                    W(ms, "\nendstream\n");
                }
                W(ms, "endobj\n");
            }
            // Старый xref связывается через /Prev, чтобы прежние версии объектов остались доступны.
            int maxSize = Math.Max(mp.Size, next);
            string extra = "";
            // Info, ID and Encrypt are copied unchanged from the previous trailer.
            foreach (string k in new string[] { "Info", "ID", "Encrypt" })
                if (mp.Trailer[k] != null) extra += " /" + k + " " + MiniPdf.Ser(mp.Trailer[k]);
            long startxref = ms.Length;
            if (!mp.XrefStream)
            {
                StringBuilder xr = new StringBuilder("xref\n");
                foreach (KeyValuePair<int, long> kv in offsets)
                    xr.Append(kv.Key).Append(" 1\n").Append(kv.Value.ToString("0000000000")).Append(" 00000 n\r\n");
                xr.Append("trailer\n<< /Size ").Append(maxSize).Append(" /Root ").Append(rootRef).Append(" /Prev ")
                  .Append(mp.StartXref).Append(extra).Append(" >>\n");
                xr.Append("startxref\n").Append(startxref).Append("\n%%EOF\n");
                W(ms, xr.ToString());
            }
            else
            {
                // The xref stream takes the next free number, lists its own offset as well, and
                // raises Size by one.
                int xrefNum = maxSize++;
                offsets[xrefNum] = startxref;
                MemoryStream stream = new MemoryStream();
                StringBuilder index = new StringBuilder();
                foreach (KeyValuePair<int, long> kv in offsets)
                {
                    index.Append(kv.Key).Append(" 1 ");
                    // Each entry is type 1, then a 4-byte big-endian offset, then a 2-byte
                    // generation 0. /Index pairs every object number with a count of 1.
                    stream.WriteByte(1); long o = kv.Value;
                    stream.WriteByte((byte)(o >> 24)); stream.WriteByte((byte)(o >> 16));
                    stream.WriteByte((byte)(o >> 8)); stream.WriteByte((byte)o);   // /W [1 4 2]
                    stream.WriteByte(0); stream.WriteByte(0);                       // поколение = 0
                }
                byte[] ix = stream.ToArray();
                W(ms, xrefNum + " 0 obj\n<< /Type /XRef /Size " + maxSize + " /W [1 4 2] /Index [" + index.ToString().Trim()
                    + "] /Root " + (rootRef) + " /Prev " + mp.StartXref + extra + " /Length " + ix.Length + " >>\nstream\n");
                ms.Write(ix, 0, ix.Length);
                W(ms, "\nendstream\nendobj\nstartxref\n" + startxref + "\n%%EOF\n");
            }

            // Заполнить ByteRange и подписать фрагменты до и после окна подписи.
            byte[] file = ms.ToArray();
            int sigOffset = (int)offsets[sigNum];
            // Finds "/Contents <" after the signature object; contOff points at '<'. If the text
            // is not found, IndexOf returns -1 and contOff becomes 9, so the check below throws.
            int contOff = IndexOf(file, Encoding.ASCII.GetBytes("/Contents <"), sigOffset) + "/Contents ".Length;
            // The '<' plus 32000 hex digits; for contOff=5000, gt=37001.
            int gt = contOff + 1 + SigBytes * 2;                                  // позиция закр. ">"
            if (contOff < 10 || file[gt] != (byte)'>') throw new Exception(Lng.T("не найдено место под подпись"));
            int br = IndexOf(file, Encoding.ASCII.GetBytes("/ByteRange ["), sigOffset) + "/ByteRange [".Length;
            // The ranges cover everything except the hex window with its brackets: [0, contOff]
            // and [gt+1, to end]. The string has the same 34 characters as the placeholder, so no
            // offset moves.
            string rng = "0 " + contOff.ToString("0000000000") + " " + (gt + 1).ToString("0000000000")
                + " " + (file.Length - gt - 1).ToString("0000000000");
            byte[] rngB = Encoding.ASCII.GetBytes(rng);
            Array.Copy(rngB, 0, file, br, rngB.Length);

            // The array is pinned so that Crypto.Sign gets pointers to the two fragments, signed
            // in file order.
            GCHandle hp = GCHandle.Alloc(file, GCHandleType.Pinned);
            byte[] der;
            try
            {
                IntPtr bf = hp.AddrOfPinnedObject();
                der = Crypto.Sign(cert, new IntPtr[] { bf, new IntPtr(bf.ToInt64() + gt + 1) },
                    new int[] { contOff, file.Length - gt - 1 }, true);
            }
            finally { hp.Free(); }
            // The hex DER is written right after '<'. Any unused zeros stay as padding, which
            // TrimDer removes when reading.
            if (der.Length > SigBytes) throw new Exception(Lng.T("подпись больше отведённого места (") + der.Length + Lng.T(" байт)"));
            // BitConverter gives "AB-CD-…"; removing the dashes leaves plain uppercase hex.
            byte[] hex = Encoding.ASCII.GetBytes(BitConverter.ToString(der).Replace("-", ""));
            Array.Copy(hex, 0, file, contOff + 1, hex.Length);
            return file;
        }

        // -- Добавляет поле в /Fields формы. --
        static void AddField(MiniPdf mp, PdfDict acro, int fieldNum, SortedDictionary<int, string> objects)
        {
            // Same pattern as /Annots: an indirect /Fields array is rewritten as its own object;
            // otherwise the array is set inside acro.
            object f = acro["Fields"];
            if (f is PdfRef)
            {
                PdfArr fa = new PdfArr(); PdfArr fb = mp.Get(((PdfRef)f).Num) as PdfArr;
                if (fb != null) fa.AddRange(fb); fa.Add(new PdfRef(fieldNum, 0));
                objects[((PdfRef)f).Num] = MiniPdf.Ser(fa);
            }
            else
            {
                PdfArr fa = new PdfArr(); if (f is PdfArr) fa.AddRange((PdfArr)f);
                fa.Add(new PdfRef(fieldNum, 0));
                acro["Fields"] = fa;
            }
            // SigFlags 3 is SignaturesExist (1) plus AppendOnly (2).
            acro["SigFlags"] = new PdfRaw("3");
        }

        static string F(float v)
        {
            // Invariant culture and up to 3 decimals: 12.5 gives "12.5", 1.23456 gives "1.235".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
        static void W(Stream s, string t)
        {
            // Code page 28591 (ISO-8859-1) maps one char to one byte, so string lengths match the
            // file offsets taken from ms.Length.
            byte[] b = Encoding.GetEncoding(28591).GetBytes(t); s.Write(b, 0, b.Length);
        }
        static int IndexOf(byte[] b, byte[] what, int from)
        {
            // Simple byte search starting at from; returns -1 when there is no match.
            for (int i = Math.Max(0, from); i + what.Length <= b.Length; i++)
            {
                int j = 0;
                while (j < what.Length && b[i + j] == what[j]) j++;
                if (j == what.Length) return i;
            }
            return -1;
        }

        // ------------------ отсоединённая подпись ------------------

        /// <summary>Отсоединённая (detached) подпись произвольного файла — без погружения в PDF.</summary>
        public static byte[] SignDetached(byte[] file, Crypto.Cert cert)
        {
            // The whole file is one pinned fragment for Crypto.Sign.
            GCHandle hh = GCHandle.Alloc(file, GCHandleType.Pinned);
            try { return Crypto.Sign(cert, new IntPtr[] { hh.AddrOfPinnedObject() }, new int[] { file.Length }, true); }
            finally { hh.Free(); }
        }

        /// <summary>Файл с подписью: бинарный DER или PEM в текстовой обёртке.</summary>
        public static byte[] ReadSig(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            // A first byte of 0x30 is a DER SEQUENCE tag, so the bytes are returned as they are.
            if (raw.Length > 0 && raw[0] == 0x30) return raw;
            string txt = System.Text.Encoding.ASCII.GetString(raw);
            StringBuilder sb = new StringBuilder();
            foreach (string l in txt.Split('\n'))
            {
                // Armor lines starting with "-----" are dropped, and the rest is joined into a
                // single Base64 string.
                string s = l.Trim(); if (!s.StartsWith("-----")) sb.Append(s);
            }
            // If decoding fails, the original bytes are returned.
            try { return Convert.FromBase64String(sb.ToString()); }
            catch { return raw; }
        }

        /// <summary>Проверка всех подписей в PDF.</summary>
        public static List<Found> CheckPdf(byte[] file)
        {
            List<Found> result = new List<Found>();
            // pdfium reads from unmanaged memory, so the file is copied there. At least 1 byte is
            // allocated so that an empty file still works; the buffer is freed only after the
            // document is closed.
            IntPtr buf = Marshal.AllocHGlobal(Math.Max(1, file.Length));
            Marshal.Copy(file, 0, buf, file.Length);
            try
            {
                List<KeyValuePair<byte[], int[]>> raw = new List<KeyValuePair<byte[], int[]>>();
                List<string> subs = new List<string>();
                // Only raw data is collected while Pdfium.Sync is held; verification runs after
                // the lock is released.
                lock (Pdfium.Sync)
                {
                    IntPtr doc = Pdfium.FPDF_LoadMemDocument64(buf, (UIntPtr)file.Length, null);
                    if (doc == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(Pdfium.FPDF_GetLastError()));
                    try
                    {
                        int count = PfSignatures.FPDF_GetSignatureCount(doc);
                        for (int i = 0; i < count; i++)
                        {
                            IntPtr sig = FPDF_GetSignatureObject(doc, i);
                            uint cl = FPDFSignatureObj_GetContents(sig, null, 0);
                            byte[] contents = new byte[cl];
                            FPDFSignatureObj_GetContents(sig, contents, cl);
                            int brLen = FPDFSignatureObj_GetByteRange(sig, null, 0);
                            int[] br = new int[Math.Max(0, brLen)];
                            if (brLen > 0) FPDFSignatureObj_GetByteRange(sig, br, (uint)brLen);
                            // The SubFilter is read into a fixed 128-byte buffer, and its returned
                            // length is passed to Ascii.
                            byte[] sfb = new byte[128];
                            uint sl = FPDFSignatureObj_GetSubFilter(sig, sfb, (uint)sfb.Length);
                            raw.Add(new KeyValuePair<byte[], int[]>(contents, br));
                            subs.Add(PfSignatures.Ascii(sfb, (int)sl));
                        }
                    }
                    finally { Pdfium.FPDF_CloseDocument(doc); }
                }
                for (int i = 0; i < raw.Count; i++)
                {
                    int[] br = raw[i].Value;
                    List<KeyValuePair<long, long>> ranges = new List<KeyValuePair<long, long>>();
                    // The ByteRange is read as (offset, length) pairs; an odd trailing value is
                    // ignored.
                    for (int k = 0; k + 1 < br.Length; k += 2) ranges.Add(new KeyValuePair<long, long>(br[k], br[k + 1]));
                    byte[] der = TrimDer(raw[i].Key);
                    Found f = new Found { Index = i + 1, SubFilter = subs[i] };
                    // A document timestamp is reported as not valid and is not verified.
                    if (subs[i] == "ETSI.RFC3161")
                    { f.Res = new Crypto.Check { Ok = false, Error = Lng.T("метка времени документа (не подпись)") }; result.Add(f); continue; }
                    f.Res = Crypto.Verify(der, ranges, file);
                    // last is where the second range ends. For a 50000-byte file, Whole is true
                    // when last is at least 49998.
                    long last = br.Length >= 4 ? (long)br[2] + br[3] : 0;
                    f.Whole = last >= file.Length - 2;                              // покрыт ли весь файл на момент подписи
                    result.Add(f);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return result;
        }

        static byte[] TrimDer(byte[] b)
        {
            // /Contents is zero-padded after the DER, so the outer SEQUENCE length is used to cut
            // the padding. Input without a SEQUENCE tag, or shorter than 4 bytes, is returned
            // unchanged.
            if (b.Length < 4 || b[0] != 0x30) return b;
            int len, off;
            // Short form: the length is b[1] itself. Long form: the low 7 bits give how many
            // big-endian length bytes follow, at most 4. For 30 82 0A 1B: len=2587, off=4,
            // total=2591.
            if (b[1] < 0x80) { len = b[1]; off = 2; }
            else
            {
                int o = b[1] & 0x7F;
                if (o > 4 || 2 + o > b.Length) return b;
                len = 0; for (int i = 0; i < o; i++) len = (len << 8) | b[2 + i]; off = 2 + o;
                // Four length bytes can overflow into a negative int, in which case the input is
                // returned unchanged.
                if (len < 0) return b;
            }
            // The length is clamped to the array, so a declared length that is too long only keeps
            // what exists.
            int total = (int)Math.Min((long)b.Length, (long)off + len);
            byte[] r = new byte[total]; Array.Copy(b, r, total); return r;
        }
    }
}
