/*
 * Binds getting and setting a text object's render mode.
 */
using System;
using System.Runtime.InteropServices;
namespace PdfEditor{
internal static class PfTextRender{
const string L="pdfium";
/// <summary>
/// Mode 3 paints neither fill nor stroke, which hides the text.
/// </summary>
public const int Invisible=3;
[DllImport(L)] public static extern int FPDFTextObj_SetTextRenderMode(IntPtr o,int mode);
[DllImport(L)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr o);
}
}
