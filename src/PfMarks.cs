/*
 * Declares PDFium entry points for page-object marks and builds a name lookup on them. FindMark
 * counts an object's marks, fetches each by index, decodes its name and returns the first mark
 * whose name matches.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfEditor;

// Raw page-object marks, added to and read from PDFium page objects.
static class PfMarks
{
    const string L = "pdfium";

    [DllImport(L, CharSet = CharSet.Ansi)]
    public static extern nint FPDFPageObj_AddMark(nint o, string name);

    [DllImport(L)]
    public static extern int FPDFPageObj_CountMarks(nint o);

    [DllImport(L)]
    public static extern nint FPDFPageObj_GetMark(nint o, uint index);

    [DllImport(L)]
    public static extern int FPDFPageObjMark_GetName(nint mark, byte[] buf,
                                                    uint len, out uint outLen);

    [DllImport(L)]
    public static extern int FPDFPageObj_RemoveMark(nint o, nint mark);

    public const string Under = "CPUnder";

    // Linear scan over the object's marks, comparing their UTF-16 names.
    public static nint FindMark(nint o, string name)
    {
        int n = FPDFPageObj_CountMarks(o);
        for (int k = 0; k < n; k++)
        {
            nint m = FPDFPageObj_GetMark(o, (uint)k);
            if (m == 0) continue;
            byte[] buf = new byte[256];
            // The name arrives as UTF-16LE bytes. A reported length under 2 bytes holds no usable
            // character, and Math.Min keeps decoding within the 256-byte buffer before trailing
            // nulls are trimmed.
            if (FPDFPageObjMark_GetName(m, buf, (uint)buf.Length, out uint len) != 0 &&
                len >= 2 &&
                Encoding.Unicode.GetString(buf, 0, (int)Math.Min(len, 256)).TrimEnd('\0') == name)
                return m;
        }
        // Zero means no mark matched.
        return 0;
    }
}
