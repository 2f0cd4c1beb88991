/*
 * Drives PageView without a window by calling its protected mouse handlers, with positions given
 * in page units and converted through ToClient. Test PDFs are built in memory, either as blank A4
 * pages or as a single line of text placed through PDFium. The tests cover fitting and zoom modes,
 * page navigation with saved view state, and text selection. They also cover the region,
 * highlight, erase and edit tools, whose results come back through events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

public class PageViewTests
{
    // The view without a window: the mouse goes through the protected handlers, at points given on the page.
    class View : PageView
    {
        /// <summary>
        /// The zero-size rectangle makes ToClient map a single page point, which is rounded to
        /// whole client pixels.
        /// </summary>
        MouseEventArgs At(int page, PointF pt, int clicks)
        {
            PointF c = ToClient(page, new RectangleF(pt, SizeF.Empty)).Location;
            return new MouseEventArgs(MouseButtons.Left, clicks, (int)Math.Round(c.X), (int)Math.Round(c.Y), 0);
        }
        /// <summary>
        /// A single move straight to the end point is enough for the view to treat the gesture as a
        /// drag.
        /// </summary>
        public void Drag(int page, PointF from, PointF to)
        {
            OnMouseDown(At(page, from, 1));
            OnMouseMove(At(page, to, 0));
            OnMouseUp(At(page, to, 1));
        }
        /// <summary>
        /// The clicks count is passed to both the press and the release, so two clicks makes it a
        /// double click.
        /// </summary>
        public void Click(int page, PointF at, int clicks = 1)
        {
            OnMouseDown(At(page, at, clicks));
            OnMouseUp(At(page, at, clicks));
        }
    }

    // One A4 page with the text set at 24 pt from x = 72, baseline 700 pt above the bottom edge.
    static byte[] TextPdf(string text)
    {
        // Any TrueType file will do; DejaVu Sans is tried first, then Arial from the system fonts
        // folder.
        string font = File.Exists("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf") ? "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf");
        byte[] data = File.ReadAllBytes(font);
        // All PDFium calls are made under the shared lock because the native library must not be
        // used from several threads at once.
        lock (Pdfium.Sync)
        {
            Pdfium.Init();
            nint doc = Pdfium.FPDF_CreateNewDocument();
            // A page of 595 by 842 points is A4.
            nint page = Pdfium.FPDFPage_New(doc, 0, 595, 842);
            IntPtr o = Pf.FPDFPageObj_CreateTextObj(doc, Pf.FPDFText_LoadFont(doc, data, (uint)data.Length, 2, 1), 24);
            Pf.FPDFText_SetText(o, text);
            // The matrix keeps the font's scale and only moves the text origin to (72, 700).
            Pf.FPDFPageObj_Transform(o, 1, 0, 0, 1, 72, 700);
            Pf.FPDFPage_InsertObject(page, o);
            // Without generating the content, the inserted text object would not be written into
            // the page when the document is saved.
            Assert.Equal(1, Pf.FPDFPage_GenerateContent(page));
            Pdfium.FPDF_ClosePage(page);
            return PdfiumTests.Save(doc);
        }
    }

    static PointF Mid(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }
    // Inside the left half of a letter, so the caret goes before it.
    static PointF Before(RectangleF r) { return new PointF(r.X + r.Width / 4, r.Y + r.Height / 2); }
    /// <summary>
    /// One unit past the right edge puts the drag end beyond the last letter, so that letter is
    /// included.
    /// </summary>
    static PointF After(RectangleF r) { return new PointF(r.Right + 1, r.Y + r.Height / 2); }

    [Fact]
    public void ShowsTheFirstPageFittedToTheWidthAndSwitchesZoomModes()
    {
        using (var doc = new PdfDoc("a.pdf", PdfiumTests.NewPdf((595, 842), (595, 842))))
        using (var v = new View { Size = new Size(800, 600) })
        {
            // ZoomChanged is counted from SetDoc onward, so every one of the four calls below adds
            // one.
            int zoomed = 0;
            v.ZoomChanged += () => zoomed++;
            v.SetDoc(doc, null);
            Assert.Equal(0, v.CurrentPage);
            Assert.Equal(PageView.FitMode.Width, v.Fit);
            RectangleF r = v.ToClient(0, new RectangleF(PointF.Empty, doc.Pages[0]));
            // A width fit leaves only a small margin on each side of the 800-pixel view.
            Assert.InRange(r.Left, 0, 40);
            Assert.InRange(r.Right, 760, 800);
            // Whole page: the page fits the height too, centred across.
            v.SetFit(PageView.FitMode.Page);
            r = v.ToClient(0, new RectangleF(PointF.Empty, doc.Pages[0]));
            // A page fit scales the page to the 600-pixel height, and the page stays centred
            // across the view.
            Assert.InRange(r.Bottom - r.Top, 500, 600);
            Assert.InRange(r.Left + r.Width / 2, 380, 400);
            // A zoom of its own leaves the fit modes.
            v.SetZoom(1f, null);
            Assert.Null(v.Fit);
            Assert.Equal(1f, v.Zoom);
            v.SetSpread();
            Assert.True(v.Spread);
            // In spread mode the second page is laid out beside the first rather than below it.
            Assert.InRange(v.ToClient(1, RectangleF.Empty).X - v.ToClient(0, RectangleF.Empty).X, 300, 400);
            Assert.Equal(4, zoomed);
        }
    }

    [Fact]
    public void GoesToAPageAndComesBackToItWithTheTabState()
    {
        using (var doc = new PdfDoc("a.pdf", PdfiumTests.NewPdf((595, 842), (595, 842), (595, 842))))
        using (var other = new PdfDoc("b.pdf", PdfiumTests.NewPdf((595, 842))))
        using (var v = new View { Size = new Size(800, 600) })
        {
            v.SetDoc(doc, null);
            var seen = new List<int>();
            // The handler is attached after SetDoc, so the initial page is not recorded.
            v.PageChanged += () => seen.Add(v.CurrentPage);
            v.GoTo(1);
            Assert.Equal(1, v.CurrentPage);
            // GoTo scrolls the top of the target page to the top of the view.
            Assert.InRange(v.ToClient(1, RectangleF.Empty).Y, 0, 20);
            // Past the end: the last page.
            v.GoTo(99);
            // GoTo(99) is clamped to the last index, 2, so only two changes are seen.
            Assert.Equal(new[] { 1, 2 }, seen);
            // The state is taken before the document is switched, and passing it back to SetDoc
            // restores the page and the scroll position to within a pixel.
            PageView.ViewState s = v.GetState();
            v.SetDoc(other, null);
            Assert.Equal(0, v.CurrentPage);
            v.SetDoc(doc, s);
            Assert.Equal(2, v.CurrentPage);
            Assert.InRange(v.GetState().At.Y, s.At.Y - 1, s.At.Y + 1);
        }
    }

    [Fact]
    public void SelectsTextByDraggingAndAWordByDoubleClick()
    {
        using (var doc = new PdfDoc("t.pdf", TextPdf("Hello world")))
        using (var v = new View { Size = new Size(800, 600) })
        {
            v.SetDoc(doc, null);
            PageText t = doc.GetText(0);
            // The drag runs from inside the left half of the first letter to just past the last
            // letter, covering the whole line.
            v.Drag(0, Before(t.Box[0]), After(t.Box[t.Length - 1]));
            Assert.Equal("Hello world", v.SelectedText);
            // Selection rectangles are grouped by page index, and only page 0 holds any.
            Assert.Equal(new[] { 0 }, v.SelectionRects().Keys.ToArray());
            // A press on an empty spot drops the selection.
            v.Click(0, new PointF(300, 500));
            Assert.False(v.HasSelection);
            // Box 8 is the "r" in "world" (H=0, space=5, w=6), and a double click on it selects
            // the whole word.
            v.Click(0, Mid(t.Box[8]), 2);
            Assert.Equal("world", v.SelectedText);
        }
    }

    [Fact]
    public void RaisesTheRegionMarkerAndEraserEvents()
    {
        using (var doc = new PdfDoc("t.pdf", TextPdf("Hello world")))
        using (var v = new View { Size = new Size(800, 600) })
        {
            v.SetDoc(doc, null);
            int rp = -1; RectangleF rr = RectangleF.Empty;
            v.RegionSelected += (p, r) => { rp = p; rr = r; };
            v.Mode = PageView.Tool.Region;
            v.Drag(0, new PointF(100, 300), new PointF(300, 400));
            Assert.Equal(0, rp);
            // The region comes back in page units, so the drag from (100, 300) to (300, 400) gives
            // a frame about 200 by 100.
            Assert.InRange(rr.X, 99, 101); Assert.InRange(rr.Width, 198, 202); Assert.InRange(rr.Height, 98, 102);
            Assert.Equal(0, v.RegPage);
            // A click is passed on as a tiny frame (stamps are placed so) but leaves no region behind.
            v.ClearRegion();
            v.Click(0, new PointF(50, 50));
            Assert.True(rr.Width < 4 && rr.Height < 4);
            Assert.Equal(-1, v.RegPage);
            // Leaving the tool drops the region.
            v.Drag(0, new PointF(100, 300), new PointF(300, 400));
            v.Mode = PageView.Tool.Select;
            Assert.Equal(-1, v.RegPage);

            PageText t = doc.GetText(0);
            int hp = -1; List<RectangleF> got = null;
            v.HighlightRequested += (p, r) => { hp = p; got = r; };
            v.Mode = PageView.Tool.Highlight;
            // Highlighting "Hello" (boxes 0 to 4) asks for one rectangle and keeps no text
            // selection afterwards.
            v.Drag(0, Before(t.Box[0]), After(t.Box[4]));
            Assert.Equal(0, hp);
            Assert.Single(got);
            Assert.False(v.HasSelection);

            PointF erased = PointF.Empty;
            v.EraseRequested += (p, pt) => erased = pt;
            v.Mode = PageView.Tool.Erase;
            // The erase click is reported at its page point, apart from rounding through client
            // pixels.
            v.Click(0, new PointF(80, 130));
            Assert.InRange(erased.X, 79, 81);
        }
    }

    [Fact]
    public void DraggingASelectedObjectAsksToMoveIt()
    {
        using (var doc = new PdfDoc("t.pdf", TextPdf("Hello world")))
        using (var v = new View { Size = new Size(800, 600) })
        {
            v.SetDoc(doc, null);
            v.Mode = PageView.Tool.Edit;
            Assert.True(v.EditMode);
            // Type 1 is the kind of object the single inserted text object is expected to produce.
            PObj o = v.ObjsOn(0).First(x => x.Type == 1);
            List<PObj> moved = null; double[] t = null;
            v.ObjectsMoved += (p, objs, m) => { moved = objs; t = m; };
            // A click selects it and moves nothing.
            v.Click(0, Mid(o.Box));
            Assert.Equal(o.Index, v.Selected.Index);
            Assert.Null(moved);
            // The drag shifts the object by 50 and 20 page units.
            v.Drag(0, Mid(o.Box), new PointF(Mid(o.Box).X + 50, Mid(o.Box).Y + 20));
            Assert.Equal(o.Index, moved.Single().Index);
            // The move is reported as a six-number matrix: the unit scale comes first, then the
            // offsets, which match the drag.
            Assert.Equal(new double[] { 1, 0, 0, 1 }, t.Take(4).ToArray());
            Assert.InRange(t[4], 49, 51);
            Assert.InRange(t[5], 19, 21);
            // Edit mode stays on under the frame tool and goes with the text selection tool.
            v.Mode = PageView.Tool.Region;
            Assert.True(v.EditMode);
            // Going back to text selection leaves edit mode and drops the selected object.
            v.Mode = PageView.Tool.Select;
            Assert.False(v.EditMode);
            Assert.Null(v.Selected);
        }
    }
}
