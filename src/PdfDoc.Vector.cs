/*
 * Renders and pastes vector blocks of PDF pages through PDFium, and declares the small data
 * holders PdfDoc uses for text, rasters, marks, signatures and redaction results. RenderVec draws
 * one rectangle of page 0 of a separate document into a transparent 32-bit bitmap. PasteVector
 * turns page 0 of the copied document into a form object placed over a target rectangle, and
 * accepts a clip only while its Vec handle still equals vecDoc. ReadPageForWord opens a page and
 * its text layer under the shared PDFium lock and hands the handles to a callback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;

namespace PdfEditor
{
    internal partial class PdfDoc : IDisposable
    {
        public static readonly string[] MetaKeys = { "Title", "Author", "Subject",
            "Keywords", "Creator", "Producer", "CreationDate", "ModDate" };
        /// <summary>
        /// Matches a digit directly before or after one of the listed letters, or a run of digits
        /// with a Cyrillic letter on each side.
        /// </summary>
        private static readonly Regex DigitLike =
            new Regex(@"\d[ЗзОоБбIl]|[ЗзОоБбIl]\d|[А-яЁё]\d+[А-яЁё]");
        public static string SurgeryWhy = "";
        private static nint vecDoc = IntPtr.Zero;
        private static Bitmap RenderVec(nint tmp, SizeF page, RectangleF r, int dpi)
        {
            // k converts points to pixels: at 144 dpi k is 2, so a rectangle 100.3 pt wide becomes
            // ceil(200.6) = 201 px, and the Math.Max keeps each side at least 1 px.
            float k = dpi / 72f;
            int W = Math.Max(1, (int)Math.Ceiling(r.Width * k));
            int H = Math.Max(1, (int)Math.Ceiling(r.Height * k));
            int FW = (int)(page.Width * k), FH = (int)(page.Height * k);
            Bitmap bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, W, H),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // The PDFium bitmap is created over the locked GDI+ pixels, so rendering writes
                // straight into bmp; filling with 0 then leaves every pixel the page does not
                // paint fully transparent.
                IntPtr fb = Pf.FPDFBitmap_CreateEx(W, H, 4/*BGRA*/, bd.Scan0, bd.Stride);
                Pf.FPDFBitmap_FillRect(fb, 0, 0, W, H, 0u);
                IntPtr pg = Pdfium.FPDF_LoadPage(tmp, 0);
                try
                {
                    // The full page FW×FH is drawn at a negative origin that moves r's top-left
                    // corner to pixel (0,0); if the page fails to load, the bitmap comes back
                    // empty.
                    if (pg != IntPtr.Zero)
                        Pf.FPDF_RenderPageBitmap(fb, pg,
                            -(int)Math.Floor(r.X * k),
                            -(int)Math.Floor(r.Y * k), FW, FH, 0,
                            1 /*ANNOT*/ | 2 /*LCD*/);
                }
                finally
                {
                    if (pg != IntPtr.Zero) Pdfium.FPDF_ClosePage(pg);
                    // Only the PDFium wrapper is destroyed here; the pixels belong to bmp, which
                    // is unlocked afterwards and returned for the caller to dispose.
                    Pf.FPDFBitmap_Destroy(fb);
                }
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }
        public class Jpeg
        {
            public byte[] Data;
            public int W, H, Rot;
        }
        public class MarkHit
        {
            public int Page;
            public int Index;
            public string Line;
            public override string ToString() { return Line; }
        }
        public class SigInfo
        {
            public int Index;
            public byte[] Cms;
            public int[] Range;
            public string SubFilter = "";
            public string Time = "";
            public string Reason = "";
        }
        class RChar
        {
            public int K;           // индекс в FPDFText
            public char U;
            public double X, Y;
            public bool Cov;
            public RectangleF Box;
        }
        class RText
        {
            public int Idx;
            public nint H;
            public bool Hidden;
            public double Ax, Ay;
            public double Fs;
            public List<RChar> Chars = new List<RChar>();
        }
        class RRaster
        {
            public int Idx;
            public Bitmap Img;
            public float L, B, R, T;
        }
        public class RedactResult
        {
            public int Pass;
            public bool OcrDrop;
            public bool Cancelled;
            public List<RedactReport> Reps = new List<RedactReport>();
            public string Left = "";
            public string Why = "";
            public List<int> AsImage = new List<int>();
            public List<int> FailPages = new List<int>();
            public Dictionary<int, int> Dpi = new Dictionary<int, int>();
        }
        class Unit
        {
            public string T;
            public StLetter L;
            public StWord Wd;
            public bool Space;
            public float X0, X1;
        }
        class LineLayout
        {
            public string Text;
            public List<float[]> Spans;
            public float Top, Bottom;
        }
        public int PasteVector(int i, ObjClip c, RectangleF r)
        {
            // A zero handle, or one from an older copy, means the source document is no longer the
            // one in vecDoc, so the paste is refused.
            if (c.Vec == IntPtr.Zero || c.Vec != vecDoc)
                throw new Exception(Lng.T("копия устарела — скопируйте ещё раз"));
            // Runs inside WithPage with page handle p and its PageMap m, and returns the new
            // object's index, which is last because InsertObject appends.
            return WithPage(i, (p, m) =>
            {
                IntPtr x = PfXObject.FPDF_NewXObjectFromPage(doc, c.Vec, 0);
                if (x == IntPtr.Zero) throw new Exception(
                    Lng.T("PDFium не перенёс блок"));
                IntPtr form;
                try { form = PfXObject.FPDF_NewFormObjectFromXObject(x); }
                finally { PfXObject.FPDF_CloseXObject(x); }
                if (form == IntPtr.Zero) throw new Exception(
                    Lng.T("PDFium не создал блок"));
                // цель в disp → pt страницы, блок переносим линейно
                double sx = c.SrcBox.Width > 0 ? r.Width / c.SrcBox.Width : 1;
                double sy = c.SrcBox.Height > 0 ? r.Height / c.SrcBox.Height : 1;
                Func<double,double,PD> P = (ux, uy) =>
                {
                    PD d = c.SrcMap.ToDisp(ux, uy);
                    return m.ToUser(r.X + (d.X - c.SrcBox.X) * sx,
                                    r.Y + (d.Y - c.SrcBox.Y) * sy);
                };
                // P maps source user space to display space, into r, and back to target user
                // space; sampling the origin and both unit points reads that composed map as an
                // affine matrix whose differences are the linear part and whose o is the
                // translation.
                PD o = P(0, 0), ax = P(1, 0), by = P(0, 1);
                Pf.FPDFPageObj_Transform(form, ax.X - o.X, ax.Y - o.Y,
                    by.X - o.X, by.Y - o.Y, o.X, o.Y);
                Pf.FPDFPage_InsertObject(p, form);   // страница ВЛАДЕЕТ формой
                return Pf.FPDFPage_CountObjects(p) - 1;
            });
        }
        // Страница без рендера: только текстовый слой и геометрия.
        // Для выделения слов и т.п.
        public void ReadPageForWord(int i, Action<nint, nint, PageMap, nint> act)
        {
            // FPDFText_* мутируют состояние PDFium — только под общим замком.
            lock (Pdfium.Sync)
            {
                // PageH(i) gives a page handle that this method closes afterwards, so act must not
                // keep p or t beyond its call; the text page is closed first, also when act
                // throws.
                PageMap m = Map(i);
                nint p = PageH(i), t = IntPtr.Zero;
                try { t = Pf.FPDFText_LoadPage(p); act(p, t, m, doc); }
                finally { if (t != IntPtr.Zero) Pf.FPDFText_ClosePage(t); Pdfium.FPDF_ClosePage(p); }
            }
        }
    }
}
