/*
 * Declares pdfium's interactive form calls, each driven by a form handle paired with a loaded
 * page. Mouse and keyboard input is forwarded to fields in page coordinates. The undo and text
 * selection calls act on the field that holds focus.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfEditor {
    internal static class PfFormFill {
        private const string L = "pdfium";
        [DllImport(L)] public static extern int FPDF_GetFormType(IntPtr doc);
        /// <summary>
        /// Coordinates are in PDF page space, so device points must be converted before testing.
        /// </summary>
        [DllImport(L)] public static extern int FPDFPage_HasFormFieldAtPoint(IntPtr form, IntPtr page, double x, double y);
        [DllImport(L)] public static extern int FORM_OnMouseMove(IntPtr form, IntPtr page, int mod, double x, double y);
        [DllImport(L)] public static extern int FORM_OnLButtonDown(IntPtr form, IntPtr page, int mod, double x, double y);
        [DllImport(L)] public static extern int FORM_OnLButtonUp(IntPtr form, IntPtr page, int mod, double x, double y);
        [DllImport(L)] public static extern int FORM_OnLButtonDoubleClick(IntPtr form, IntPtr page, int mod, double x, double y);
        [DllImport(L)] public static extern int FORM_OnKeyDown(IntPtr form, IntPtr page, int key, int mod);
        [DllImport(L)] public static extern int FORM_OnKeyUp(IntPtr form, IntPtr page, int key, int mod);
        /// <summary>
        /// ch carries one UTF-16 code unit, unlike OnKeyDown, which takes a key code.
        /// </summary>
        [DllImport(L)] public static extern int FORM_OnChar(IntPtr form, IntPtr page, int ch, int mod);
        [DllImport(L)] public static extern int FORM_ForceToKillFocus(IntPtr form);
        [DllImport(L)] public static extern int FORM_Undo(IntPtr form, IntPtr page);
        [DllImport(L)] public static extern int FORM_CanUndo(IntPtr form, IntPtr page);
        [DllImport(L)] public static extern void FPDF_SetFormFieldHighlightColor(IntPtr form, int type, uint color);
        [DllImport(L)] public static extern void FPDF_SetFormFieldHighlightAlpha(IntPtr form, byte alpha);
        /// <summary>
        /// Here page comes before form, the reverse of the other calls in this class that take
        /// both.
        /// </summary>
        [DllImport(L)] public static extern void FORM_DoPageAAction(IntPtr page, IntPtr form, int type);
        /// <summary>
        /// LPWStr marshals the text as null-terminated UTF-16, which is the wide string form pdfium
        /// reads.
        /// </summary>
        [DllImport(L)] public static extern void FORM_ReplaceSelection(IntPtr form, IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string text);
        /// <summary>
        /// Returns the byte length of the UTF-16 selection, so a first call with a null buffer can
        /// size the second.
        /// </summary>
        [DllImport(L)] public static extern uint FORM_GetSelectedText(IntPtr form, IntPtr page, byte[] buf, uint len);
        [DllImport(L)] public static extern int FORM_SelectAllText(IntPtr form, IntPtr page);
    }
}
