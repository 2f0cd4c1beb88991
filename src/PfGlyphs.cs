/*
 * Binds pdfium's query for one glyph's width at a given font size.
 */
using System;
using System.Runtime.InteropServices;
namespace PdfEditor{
internal static class PfGlyphs{
[DllImport("pdfium")] public static extern int FPDFFont_GetGlyphWidth(IntPtr font,uint glyph,float size,out float width);
}
}
