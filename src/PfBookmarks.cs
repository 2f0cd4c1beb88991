/*
 * Declares pdfium calls for walking a document's outline tree and resolving each entry to a page.
 * Children come from GetFirstChild followed by repeated GetNextSibling calls. An entry with no
 * direct destination can be resolved through the destination of its action instead.
 */
using System;
using System.Runtime.InteropServices;
namespace PdfEditor{
internal static class PfBookmarks{
const string L="pdfium";
[DllImport(L)] public static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr doc,IntPtr bm);
[DllImport(L)] public static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr doc,IntPtr bm);
[DllImport(L)] public static extern uint FPDFBookmark_GetTitle(IntPtr bm,byte[] buf,uint len);
[DllImport(L)] public static extern int FPDFBookmark_GetCount(IntPtr bm);
[DllImport(L)] public static extern IntPtr FPDFBookmark_GetDest(IntPtr doc,IntPtr bm);
[DllImport(L)] public static extern IntPtr FPDFBookmark_GetAction(IntPtr bm);
[DllImport(L)] public static extern IntPtr FPDFAction_GetDest(IntPtr doc,IntPtr action);
[DllImport(L)] public static extern int FPDFDest_GetDestPageIndex(IntPtr doc,IntPtr dest);
}
}
