/*
 * Checks the program's pdfium bindings by building PDFs in memory, reading them back, and loading
 * bytes that are not a PDF. Every native call runs under the lock on Pdfium.Sync. NewPdf calls
 * Init, creates the pages, then hands the document to Save, which writes it out and also closes
 * it. After Save the handle must not be used again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using PdfEditor;
using Xunit;

// The program keeps its settings, language and theme in static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PdfiumTests
{
    // Builds a PDF through the program's own pdfium bindings: new document, pages, saved to bytes.
    internal static byte[] NewPdf(params (double w, double h)[] pages)
    {
        // The lock covers the whole create, add pages, save and close sequence, so no other pdfium
        // call can run in between.
        lock (Pdfium.Sync)
        {
            Pdfium.Init();
            nint doc = Pdfium.FPDF_CreateNewDocument();
            for (int i = 0; i < pages.Length; i++)
                Pdfium.FPDF_ClosePage(Pdfium.FPDFPage_New(doc, i, pages[i].w, pages[i].h));
            return Save(doc);
        }
    }

    // Saves a pdfium document to bytes and closes it; call under Pdfium.Sync.
    internal static byte[] Save(nint doc)
    {
        var ms = new MemoryStream();
        // pdfium calls this once for each block of output. It copies the unmanaged bytes into the
        // stream and returns 1 to report success.
        Pdfium.WriteBlockFn write = (self, data, size) =>
        {
            byte[] b = new byte[size];
            Marshal.Copy(data, b, 0, (int)size);
            ms.Write(b, 0, b.Length);
            return 1;
        };
        var fw = new Pdfium.FileWrite { Version = 1, WriteBlock = write };
        Assert.Equal(1, Pdfium.FPDF_SaveAsCopy(doc, ref fw, 0));
        // Keeps the delegate reachable until FPDF_SaveAsCopy has returned, since native code calls
        // it only through the struct's function pointer.
        GC.KeepAlive(write);
        Pdfium.FPDF_CloseDocument(doc);
        return ms.ToArray();
    }

    [Fact]
    public void PdfiumLoadsAndReadsBackAPageItWrote()
    {
        byte[] pdf = NewPdf((595, 842), (842, 595));
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        lock (Pdfium.Sync)
        {
            // pdfium reads from this buffer while the document is open, so it is freed only after
            // FPDF_CloseDocument.
            nint mem = Marshal.AllocHGlobal(pdf.Length);
            Marshal.Copy(pdf, 0, mem, pdf.Length);
            nint doc = Pdfium.FPDF_LoadMemDocument64(mem, (nuint)pdf.Length, null);
            Assert.NotEqual((nint)0, doc);
            Assert.Equal(2, Pdfium.FPDF_GetPageCount(doc));
            Pdfium.SizeF2 s;
            // Index 1 is the second page; width and height must come back swapped compared with
            // page 0.
            Pdfium.FPDF_GetPageSizeByIndexF(doc, 1, out s);
            Assert.Equal(842f, s.W);
            Assert.Equal(595f, s.H);
            Pdfium.FPDF_CloseDocument(doc);
            Marshal.FreeHGlobal(mem);
        }
    }

    [Fact]
    public void NotAPdfGivesTheFormatError()
    {
        byte[] junk = System.Text.Encoding.ASCII.GetBytes("not a pdf at all");
        lock (Pdfium.Sync)
        {
            // Init is needed here because this test does not go through NewPdf.
            Pdfium.Init();
            nint mem = Marshal.AllocHGlobal(junk.Length);
            Marshal.Copy(junk, 0, mem, junk.Length);
            Assert.Equal((nint)0, Pdfium.FPDF_LoadMemDocument64(mem, (nuint)junk.Length, null));
            // Compares the texts, with 3 being pdfium's format error code.
            Assert.Equal(Pdfium.ErrorText(3), Pdfium.ErrorText(Pdfium.FPDF_GetLastError()));
            Marshal.FreeHGlobal(mem);
        }
    }
}
