using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using PdfEditor;
using Xunit;

// Object edits, text replacement, redaction and scan ink, each through the PdfDoc method the menu
// handlers call, on 300×300 pt pages the tests write themselves.
public class EditTests
{
    // Two lines of Courier around a blue square: 0 "Hello", 1 the square, 2 "AB" and 3 "CD" in one run.
    const string Shapes = "BT /F1 12 Tf 40 250 Td (Hello) Tj ET\n0 0 1 rg 100 100 50 40 re f\nBT /F1 12 Tf 40 200 Td (AB) Tj (CD) Tj ET\n";

    static byte[] A(string s) { return Encoding.ASCII.GetBytes(s); }

    static byte[] Stream(string dict, byte[] data)
    {
        return A("<< " + dict + " /Length " + data.Length + " >>\nstream\n").Concat(data).Concat(A("\nendstream")).ToArray();
    }

    // A one-page PDF drawn by the content: Courier as /F1 (with its widths), Helvetica as /F2
    // (without), a gray 8-bit picture /Im1 of w×h pixels (one white pixel when not given) and a form
    // /Fm1 drawn by its own content.
    static PdfDoc Doc(string content, byte[] gray = null, int w = 1, int h = 1, string form = "")
    {
        var parts = new List<byte[]>
        {
            A("<< /Type /Catalog /Pages 2 0 R >>"),
            A("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            A("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Resources << /Font << /F1 5 0 R /F2 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >>"
                + " /XObject << /Im1 6 0 R /Fm1 7 0 R >> >> /Contents 4 0 R >>"),
            Stream("", A(content)),
            A("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding /FirstChar 32 /LastChar 126 /Widths ["
                + string.Join(" ", Enumerable.Repeat("600", 95)) + "] >>"),
        };
        parts.Add(Stream("/Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceGray /BitsPerComponent 8", gray ?? new byte[] { 255 }));
        parts.Add(Stream("/Type /XObject /Subtype /Form /BBox [0 0 300 300] /Resources << /Font << /F1 5 0 R >> >>", A(form)));
        var ms = new MemoryStream();
        var off = new List<long>();
        ms.Write(A("%PDF-1.4\n"), 0, 9);
        for (int k = 0; k < parts.Count; k++)
        {
            off.Add(ms.Length);
            byte[] b = A((k + 1) + " 0 obj\n").Concat(parts[k]).Concat(A("\nendobj\n")).ToArray();
            ms.Write(b, 0, b.Length);
        }
        long xref = ms.Length;
        var sb = new StringBuilder("xref\n0 " + (parts.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long o in off) sb.Append(o.ToString("0000000000")).Append(" 00000 n \n");
        sb.Append("trailer\n<< /Size " + (parts.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        byte[] t = A(sb.ToString());
        ms.Write(t, 0, t.Length);
        Pdfium.Init();
        return new PdfDoc("t.pdf", ms.ToArray());
    }

    // A scan: paper 235 over the whole page at 2 px/pt, with dark boxes (x, y, w, h in pixels, rows from the top).
    static byte[] Scan(params int[][] ink)
    {
        byte[] g = Enumerable.Repeat((byte)235, 600 * 600).ToArray();
        foreach (int[] r in ink)
            for (int y = r[1]; y < r[1] + r[3]; y++) for (int x = r[0]; x < r[0] + r[2]; x++) g[y * 600 + x] = 20;
        return g;
    }
    const string ScanDraw = "q 300 0 0 300 0 0 cm /Im1 Do Q\n";

    // Share of dark pixels (below 128) in a display area rendered at 144 dpi.
    static double Dark(PdfDoc d, RectangleF r)
    {
        using (Bitmap b = d.RenderRegion(0, r, 144))
        {
            int n = 0;
            for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) if (b.GetPixel(x, y).GetBrightness() < 0.5f) n++;
            return (double)n / (b.Width * b.Height);
        }
    }

    static RectangleF Box(PdfDoc d, int idx) { return d.Objects(0).First(o => o.Index == idx).Box; }

    [Fact]
    public void MoveShiftsOnlyTheObjectInTheContentStream()
    {
        using (PdfDoc d = Doc(Shapes))
        {
            RectangleF sq = Box(d, 1), hello = Box(d, 0);
            int hits = PdfDoc.SurgeryHits;
            d.TransformObjs(0, new[] { 1 }, new double[] { 1, 0, 0, 1, 30, 40 });
            Assert.Equal(hits + 1, PdfDoc.SurgeryHits);
            RectangleF now = Box(d, 1);
            Assert.Equal(sq.X + 30, now.X, 1);
            Assert.Equal(sq.Y + 40, now.Y, 1);
            Assert.Equal(hello, Box(d, 0));
        }
    }

    [Fact]
    public void DeleteInTheMiddleOfARunKeepsTheNextShowInPlace()
    {
        using (PdfDoc d = Doc(Shapes))
        {
            RectangleF cd = Box(d, 3);
            int hits = PdfDoc.SurgeryHits;
            d.DeleteObj(0, 2);
            Assert.Equal(hits + 1, PdfDoc.SurgeryHits);
            Assert.Equal(3, d.Objects(0).Count);
            Assert.Equal("CD", d.Objects(0)[2].Text);
            Assert.Equal(cd, Box(d, 2));
            Assert.DoesNotContain("AB", d.GetText(0).Text);
        }
    }

    // Surgery's false sends the edit to PDFium, which still does it: a show in the middle of a run,
    // or after another show on its line, can't be moved in the stream.
    [Fact]
    public void MovesSurgeryRefusesFallBackToPdfium()
    {
        foreach (int k in new[] { 2, 3 })
            using (PdfDoc d = Doc(Shapes))
            {
                RectangleF was = Box(d, k), other = Box(d, 5 - k);
                int misses = PdfDoc.SurgeryMisses;
                d.TransformObjs(0, new[] { k }, new double[] { 1, 0, 0, 1, 0, -30 });
                Assert.Equal(misses + 1, PdfDoc.SurgeryMisses);
                Assert.Equal("edit", PdfDoc.SurgeryWhy);
                RectangleF now = Box(d, k);
                Assert.Equal(was.X, now.X, 1);
                Assert.Equal(was.Y - 30, now.Y, 1);
                Assert.Equal(other.X, Box(d, 5 - k).X, 1);
            }
    }

    [Fact]
    public void AFailedFallbackLeavesTheDocumentAsItWas()
    {
        using (PdfDoc d = Doc(Shapes))
        {
            byte[] before = d.ToBytes();
            Assert.ThrowsAny<Exception>(() => d.DeleteObj(0, 99));
            Assert.Equal(4, d.Objects(0).Count);
            Assert.Equal(before.Length, d.ToBytes().Length);
        }
    }

    [Fact]
    public void OrderSendsTheSquareToTheBack()
    {
        using (PdfDoc d = Doc(Shapes))
        {
            Assert.Equal(0, d.ReorderObj(0, 1, 0));
            List<PObj> objs = d.Objects(0);
            Assert.Equal(2, objs[0].Type);
            Assert.Equal("Hello", objs[1].Text);
        }
    }

    [Fact]
    public void UnderTextMarksThePictureAndBack()
    {
        using (PdfDoc d = Doc("BT /F1 12 Tf 40 250 Td (Hello) Tj ET\nq 100 0 0 100 100 100 cm /Im1 Do Q\n", new byte[16], 4, 4))
        {
            d.SetUnderText(0, 1, true);
            Assert.True(d.Objects(0).First(o => o.Type == 3).Under);
            d.SetUnderText(0, 1, false);
            Assert.False(d.Objects(0).First(o => o.Type == 3).Under);
        }
    }

    [Fact]
    public void CutAreaTakesThePieceOutOfThePicture()
    {
        using (PdfDoc d = Doc("q 100 0 0 100 100 100 cm /Im1 Do Q\n", Enumerable.Repeat((byte)30, 100 * 100).ToArray(), 100, 100))
        {
            var r = new RectangleF(110, 110, 30, 30);
            ObjClip clip;
            int idx = d.CutRegion(0, r, true, out clip);
            Assert.NotNull(clip.Bmp);
            RectangleF piece = Box(d, idx);
            Assert.Equal(r.X, piece.X, 0);
            Assert.Equal(r.Width, piece.Width, 0);
            // under the piece the picture was painted white, so hiding the piece shows paper
            d.DeleteObj(0, idx);
            Assert.Equal(0, Dark(d, RectangleF.Inflate(r, -2, -2)), 2);
        }
        // a JPEG scan gets the white in its own pixels, and keeps it
        byte[] jpg;
        using (Bitmap b = new Bitmap(300, 300))
        {
            using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(30, 30, 30));
            jpg = Conv.Jpeg(b, 90);
        }
        using (PdfDoc d = new PdfDoc("t.pdf", PdfDoc.ImagesPdf(new List<PdfDoc.Jpeg> { new PdfDoc.Jpeg { Data = jpg, W = 300, H = 300 } }, false)))
        {
            var r = new RectangleF(40, 40, 40, 40);
            ObjClip clip;
            d.DeleteObj(0, d.CutRegion(0, r, true, out clip));
            Assert.Equal(0, Dark(d, RectangleF.Inflate(r, -3, -3)), 2);
        }
    }

    [Fact]
    public void CopyVectorPastesTheObjectsBackAsVectors()
    {
        using (PdfDoc d = Doc(Shapes))
        using (PdfDoc t = new PdfDoc("b.pdf", PdfiumTests.NewPdf((300, 300))))
        {
            ObjClip c = d.CopyVector(0, new List<int> { 0, 1 }, "Hello");
            Assert.Equal(5, c.Type);
            Assert.NotNull(c.Bmp);
            Assert.True(c.SrcBox.Contains(Box(d, 0)) && c.SrcBox.Contains(Box(d, 1)));
            int k = t.PasteVector(0, c, c.SrcBox);
            Assert.Equal(5, t.Objects(0)[k].Type);
            Assert.Contains("Hello", t.GetText(0).Text);
            Assert.DoesNotContain("AB", t.GetText(0).Text);
            // a new copy makes the old block stale
            d.CopyVector(0, new List<int> { 1 }, "");
            Assert.ThrowsAny<Exception>(() => t.PasteVector(0, c, c.SrcBox));
        }
    }

    [Fact]
    public void ReplaceTextWritesTheNewTextInTheSameFont()
    {
        using (PdfDoc d = Doc(Shapes))
        {
            RectangleF was = Box(d, 0);
            int hits = PdfDoc.SurgeryHits;
            string used;
            int k = d.ReplaceText(0, new[] { 0 }, "World", false, null, false, false, out used);
            Assert.Equal(hits + 1, PdfDoc.SurgeryHits);
            Assert.Null(used);
            PObj o = d.Objects(0).First(x => x.Index == k);
            Assert.Equal("World", o.Text);
            Assert.Equal("Courier", o.Font);
            Assert.Equal(was.X, o.Box.X, 0);
            Assert.DoesNotContain("Hello", d.GetText(0).Text);
        }
        // A letter outside the basic plane that Courier lacks goes, both its halves in one run, to
        // the face in the chain that has it, as CommitLineText plans it. (PDFium draws such a letter
        // as the face's blank box.)
        using (PdfDoc d = Doc(Shapes))
        {
            string text = "A \U0001D538", miss = d.MissingChars(0, 0, text);
            FontPick.How how;
            var chain = FontPick.Chain(FontPick.Quiet("Courier", false, false, out how), "Courier", false, false);
            d.ReplaceTextMixed(0, new[] { 0 }, text, miss, chain);
            Assert.Contains(d.Objects(0), o => o.Text == "A " && o.Font == "Courier");
            Assert.DoesNotContain("Hello", d.GetText(0).Text);
        }
    }

    [Fact]
    public void RedactionTakesTheTextUnderTheStampOutOfThePage()
    {
        using (PdfDoc d = Doc("BT /F1 12 Tf 40 250 Td (Name SECRET) Tj ET\nBT /F1 12 Tf 40 150 Td (Other) Tj ET\n"))
        {
            // "SECRET" starts at 40 + 5 × 7.2 = 76 pt; the line's baseline is 50 pt from the top
            var stamp = new RectangleF(76.5f, 38, 46, 16);
            RectangleF name = Box(d, 0);
            PdfDoc.RedactResult res = d.RedactChecked(new Dictionary<int, List<RectangleF>> { { 0, new List<RectangleF> { stamp } } }, Color.Black);
            Assert.True(res.Pass > 0);
            Assert.Empty(res.FailPages);
            string text = d.GetText(0).Text;
            Assert.Contains("Name", text);
            Assert.Contains("Other", text);
            foreach (char c in "SECRT") Assert.DoesNotContain(c.ToString(), text);
            Assert.Equal("", d.LeftUnder(0, new List<RectangleF> { stamp }));
            Assert.Equal(name.X, d.Objects(0).First(o => o.Type == 1 && o.Text.StartsWith("Name")).Box.X, 1);
            Assert.True(Dark(d, RectangleF.Inflate(stamp, -1, -1)) > 0.95);
        }
    }

    // Text inside a form goes from the form's own stream; a show in a form that a stamp covers only in
    // part can't be cut there, and the page becomes a picture of itself with the stamp painted in.
    [Fact]
    public void RedactionReachesIntoForms()
    {
        var stamp = new List<RectangleF> { new RectangleF(74, 36, 48, 20) };
        using (PdfDoc d = Doc("q /Fm1 Do Q\n", form: "BT /F1 12 Tf 76 250 Td (SECRET) Tj ET"))
        {
            PdfDoc.RedactResult res = d.RedactChecked(new Dictionary<int, List<RectangleF>> { { 0, stamp } }, Color.Black);
            Assert.Equal(1, res.Pass);
            Assert.DoesNotContain("SECRET", d.GetText(0).Text);
            Assert.Equal(5, d.RawBoxes(0)[0][0]);
        }
        // A TJ of several strings, all under the stamp, is cut as a whole.
        using (PdfDoc d = Doc("q /Fm1 Do Q\n", form: "BT /F1 12 Tf 76 250 Td [(SEC) -20 (RET)] TJ ET"))
        {
            Assert.Equal(1, d.RedactChecked(new Dictionary<int, List<RectangleF>> { { 0, stamp } }, Color.Black).Pass);
            Assert.DoesNotContain("SEC", d.GetText(0).Text);
        }
        using (PdfDoc d = Doc("q /Fm1 Do Q\n", form: "BT /F1 12 Tf 40 250 Td (Name SECRET) Tj ET"))
        {
            PdfDoc.RedactResult res = d.RedactChecked(new Dictionary<int, List<RectangleF>> { { 0, stamp } }, Color.Black);
            Assert.Equal(3, res.Pass);
            Assert.Equal(new List<int> { 0 }, res.AsImage);
            Assert.Equal("", d.GetText(0).Text.Trim());
            Assert.Equal(3, d.RawBoxes(0).Single()[0]);
            Assert.True(Dark(d, new RectangleF(40, 40, 30, 10)) > 0.05);
            Assert.True(Dark(d, new RectangleF(76, 38, 44, 16)) > 0.95);
        }
    }

    // Without glyph widths the covered letters can't be cut out of the show: the rest of it becomes a
    // picture and the whole show leaves the text layer.
    [Fact]
    public void AShowThatCantBeCutIsRasteredAroundTheStamp()
    {
        using (PdfDoc d = Doc("BT /F2 12 Tf 40 250 Td (Name SECRET) Tj ET\n"))
        {
            var stamp = new RectangleF(76, 38, 50, 16);
            PdfDoc.RedactResult res = d.RedactChecked(new Dictionary<int, List<RectangleF>> { { 0, new List<RectangleF> { stamp } } }, Color.Black);
            Assert.True(res.Pass > 0);
            Assert.Equal(1, res.Reps[0].Rasters);
            Assert.DoesNotContain("S", d.GetText(0).Text);
            Assert.True(Dark(d, new RectangleF(40, 40, 30, 10)) > 0.05);
        }
    }

    // A scan line "WORDS" (dark strokes) with its invisible text over it and an underline below.
    const string ScanLine = ScanDraw + "BT 3 Tr /F1 12 Tf 1 0 0 1 40 201 Tm (WORDS) Tj ET\n";
    static readonly int[][] Strokes = Enumerable.Range(0, 12).Select(s => new[] { 80 + s * 6, 178, 3, 20 }).ToArray();
    static readonly int[] Underline = { 60, 201, 240, 2 };

    [Fact]
    public void ErasingAScanLineTakesItsInkAndSparesTheRule()
    {
        using (PdfDoc d = Doc(ScanLine, Scan(Strokes.Concat(new[] { Underline }).ToArray()), 600, 600))
        {
            PObj line = d.Objects(0).First(o => o.Hidden);
            d.ReplaceOcrLine(0, line, "", "Courier New");
            Assert.True(Dark(d, new RectangleF(40, 90, 36, 9)) < 0.01);
            Assert.True(Dark(d, new RectangleF(40, 100.6f, 36, 0.7f)) > 0.5);
            Assert.DoesNotContain("WORDS", d.GetText(0).Text);
        }
    }

    [Fact]
    public void EraseInkSparesTheProtectedLetters()
    {
        // two words of strokes side by side, the right one protected
        using (PdfDoc d = Doc(ScanDraw, Scan(Strokes.Concat(Strokes.Select(s => new[] { s[0] + 90, s[1], s[2], s[3] })).ToArray()), 600, 600))
        {
            var kept = new RectangleF(84, 89, 36, 10);
            Assert.True(d.EraseInk(0, new RectangleF(38, 86, 85, 16), false, new List<RectangleF> { kept }));
            Assert.True(Dark(d, new RectangleF(40, 90, 36, 9)) < 0.01);
            Assert.True(Dark(d, new RectangleF(85, 90, 36, 9)) > 0.3);
            // nothing dark under the area: nothing to erase
            Assert.False(d.EraseInk(0, new RectangleF(20, 250, 30, 30), false, new List<RectangleF>()));
        }
    }

    [Fact]
    public void MovingAScanLineLiftsItsInkAlong()
    {
        using (PdfDoc d = Doc(ScanLine, Scan(Strokes), 600, 600))
        {
            PObj line = d.Objects(0).First(o => o.Hidden);
            int k = d.MoveOcrLine(0, line, new double[] { 1, 0, 0, 1, 0, -40 });
            Assert.Equal(3, d.Objects(0).First(o => o.Index == k).Type);
            Assert.True(Dark(d, new RectangleF(40, 90, 36, 9)) < 0.01);
            Assert.True(Dark(d, new RectangleF(40, 50, 36, 9)) > 0.3);
        }
    }
}
