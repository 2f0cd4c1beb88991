using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PdfEditor
{
    internal partial class PdfDoc : IDisposable
    {
        /// <summary>Index of the page's scan picture among its objects, -1 when it has none.</summary>
        public int ScanIndex(int page)
        {
            return ReadPage(page, (p, m) => ScanObj(p, m, Pages[page]));
        }

        /// <summary>
        /// Writes an edited scan raster back into the page's scan picture. The new fingerprint goes
        /// to the ScanPage, so it stays cached for the picture it now matches.
        /// </summary>
        private void WriteScan(int i, ScanPage s)
        {
            bool done = WithPage(i, (p, m) =>
            {
                int k = ScanObj(p, m, Pages[i]);
                if (k < 0) return false;
                IntPtr img = Pf.FPDFPage_GetObject(p, k);
                bool masked;
                using (Bitmap old = ImagePixels(doc, p, img, out masked))
                {
                    // The raster was read from this picture; a picture of other dimensions is not it.
                    if (old.Width != s.W || old.Height != s.H) return false;
                    using (Bitmap bmp = s.ToBitmap(old))
                    {
                        // An unmasked JPEG scan stays JPEG at quality 92, as in Materialize.
                        if (IsJpeg(img) && !masked) LoadJpeg(p, img, Conv.Jpeg(bmp, 92));
                        else SetBitmap(p, img, bmp);
                    }
                }
                s.Print = Fingerprint(img);
                return true;
            });
            if (!done) throw new Exception(Lng.T("скан листа не найден"));
        }

        /// <summary>
        /// Rewrites the invisible OCR words of a scan line. Without a layout each word takes its
        /// visible text in its own box. With one, the new text is split at spaces and each word is
        /// boxed by the pixel spans of its letters between the line's top and bottom. The page's
        /// other OCR words stay as they were, and the line keeps its place among them.
        /// </summary>
        private void RewriteOcrWords(int i, ScanPage s, List<StWord> ws, LineLayout lay)
        {
            var line = new List<OcrWord>();
            if (lay == null) foreach (StWord w in ws) line.Add(new OcrWord { Text = w.Text, Box = w.Box });
            else
                for (int a = 0, b; a < lay.Text.Length; a = b + 1)
                {
                    b = lay.Text.IndexOf(' ', a);
                    if (b < 0) b = lay.Text.Length;
                    if (b == a) continue;
                    float x0 = lay.Spans[a][0], x1 = lay.Spans[a][1];
                    for (int k = a + 1; k < b; k++) { x0 = Math.Min(x0, lay.Spans[k][0]); x1 = Math.Max(x1, lay.Spans[k][1]); }
                    line.Add(new OcrWord { Text = lay.Text.Substring(a, b - a), Box = s.DispRect(x0, lay.Top, x1, lay.Bottom) });
                }
            var ids = new HashSet<int>(ws.Select(w => w.Obj));
            var all = new List<OcrWord>();
            foreach (StWord w in OcrWordsOn(i))
            {
                if (!ids.Contains(w.Obj)) all.Add(new OcrWord { Text = w.Ocr, Box = w.Box });
                else if (line != null) { all.AddRange(line); line = null; }
            }
            AddOcrLayer(i, all);
        }
    }
}
