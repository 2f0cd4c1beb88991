/*
 * Declares pdfium calls that read per-character text attributes from a text page by character
 * index. It also declares calls for inspecting image and path page objects.
 */
using System;
using System.Runtime.InteropServices;
namespace PdfEditor{
internal static class PfOptional{
const string L="pdfium";
/// <summary>
/// The six floats, in field order a to f, match pdfium's matrix layout filled by GetMatrix.
/// </summary>
public struct M6{ public float a,b,c,d,e,f; }
[DllImport(L)] public static extern double FPDFText_GetFontSize(IntPtr tp,int i);
[DllImport(L)] public static extern int FPDFText_GetMatrix(IntPtr tp,int i,out M6 m);
/// <summary>
/// flags receives the font descriptor flags, and the return value is the font name's byte length.
/// </summary>
[DllImport(L)] public static extern uint FPDFText_GetFontInfo(IntPtr tp,int i,byte[] buf,uint len,out int flags);
[DllImport(L)] public static extern int FPDFText_GetFontWeight(IntPtr tp,int i);
[DllImport(L)] public static extern int FPDFText_GetFillColor(IntPtr tp,int i,out uint r,out uint g,out uint b,out uint a);
[DllImport(L)] public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr doc,IntPtr page,IntPtr o);
[DllImport(L)] public static extern int FPDFPath_CountSegments(IntPtr path);
[DllImport(L)] public static extern IntPtr FPDFText_GetTextObject(IntPtr tp,int i);
[DllImport(L)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr o);
[DllImport(L)] public static extern int FPDFPath_GetDrawMode(IntPtr path,out int fill,out int stroke);
}
}
