using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor {
    /// <summary>
    /// Annotation strings, document metadata and page boxes. The string calls follow the PDFium
    /// pattern: a null buffer and zero length return the byte count needed, terminator included.
    /// </summary>
    internal static class PfInfo {
        private const string L = "pdfium";
        [DllImport(L)] public static extern uint FPDFAnnot_GetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, byte[] buf, uint len);
        [DllImport(L)] public static extern uint FPDF_GetMetaText(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string tag, byte[] buf, uint len);
        /// <summary>
        /// Returns 0 when the page has no such box of its own.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(L)] public static extern int FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);

        /// <summary>
        /// UTF-16LE text of len bytes, the two-byte terminator included.
        /// </summary>
        public static string Utf16(byte[] buf, uint len) {
            int n = (int)Math.Min(len, (uint)buf.Length);
            return Encoding.Unicode.GetString(buf, 0, n).TrimEnd('\0');
        }
    }
}
