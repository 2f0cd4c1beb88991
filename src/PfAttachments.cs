/*
 * Declares pdfium entry points for adding, counting and reading embedded file attachments, and for
 * setting a page object's blend mode. A new attachment is created by name first, and SetFile then
 * fills its contents.
 */
using System;
using System.Runtime.InteropServices;
namespace PdfEditor{
internal static class PfAttachments{
const string L="pdfium";
/// <summary>
/// The name is passed as raw bytes, because pdfium reads it as a null-terminated UTF-16LE wide
/// string.
/// </summary>
[DllImport(L)] public static extern IntPtr FPDFDoc_AddAttachment(IntPtr doc,byte[] nameUtf16);
[DllImport(L)] public static extern int FPDFAttachment_SetFile(IntPtr att,IntPtr doc,byte[] contents,uint len);
[DllImport(L)] public static extern int FPDFDoc_GetAttachmentCount(IntPtr doc);
[DllImport(L)] public static extern IntPtr FPDFDoc_GetAttachment(IntPtr doc,int index);
/// <summary>
/// The return value is the name's byte size, so a first call can be used to size buf.
/// </summary>
[DllImport(L)] public static extern uint FPDFAttachment_GetName(IntPtr att,byte[] buf,uint len);
[DllImport(L)] public static extern int FPDFAttachment_GetFile(IntPtr att,byte[] buf,uint len,out uint outLen);
}
internal static class PfBlend{
[DllImport("pdfium")] public static extern void FPDFPageObj_SetBlendMode(IntPtr o,string mode);
}
}
