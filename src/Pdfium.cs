/*
 * Declares the native entry points of the PDFium library (documents, pages, bitmaps, forms, page
 * editing and saving) as static methods, plus the structs and callback delegates those calls fill
 * in. Callers hold the shared Sync lock around every call, run Init once before any other entry
 * point, and turn FPDF_GetLastError codes into messages with ErrorText.
 */
using System;
using System.Runtime.InteropServices;

namespace PdfEditor {
    // Минимальные P/Invoke-обёртки над PDFium. Все вызовы PDFium НЕ потокобезопасны —
    // выполняем строго под блокировкой Sync.
    internal static class Pdfium {
        /// <summary>
        /// Library name resolved by the runtime, so the platform's pdfium binary must be findable
        /// next to the app or on the loader path.
        /// </summary>
        const string L = "pdfium";
        /// <summary>
        /// Single lock object shared by all callers; any PDFium call made outside it can overlap
        /// another one.
        /// </summary>
        public static readonly object Sync = new object();
        /// <summary>
        /// Set after the first FPDF_InitLibrary call so that Init runs it only once.
        /// </summary>
        static bool inited;

        [DllImport(L)] static extern void FPDF_InitLibrary();
        [DllImport(L)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, string password);
        /// <summary>
        /// Same native function as FPDF_LoadMemDocument64 but takes the password as raw bytes;
        /// nothing is appended, so the array must already end with a zero byte.
        /// </summary>
        [DllImport(L, EntryPoint="FPDF_LoadMemDocument64")] public static extern nint LoadMemPw(nint data, nuint size, byte[] password);
        [DllImport(L)] public static extern uint FPDF_GetLastError();
        [DllImport(L)] public static extern void FPDF_CloseDocument(nint doc);
        [DllImport(L)] public static extern int FPDF_GetPageCount(nint doc);
        /// <summary>
        /// Writes the page width and height in points into size without loading the page; a zero
        /// return means the index was invalid.
        /// </summary>
        [DllImport(L)] public static extern int FPDF_GetPageSizeByIndexF(nint doc, int index, out SizeF2 size);
        [DllImport(L)] public static extern nint FPDF_LoadPage(nint doc, int index);
        [DllImport(L)] public static extern void FPDF_ClosePage(nint page);

        /// <summary>
        /// When scan0 is zero PDFium allocates the pixel buffer itself and stride is ignored; the
        /// handle must be freed with FPDFBitmap_Destroy.
        /// </summary>
        [DllImport(L)] public static extern nint FPDFBitmap_CreateEx(int w, int h, int format, nint scan0, int stride);
        [DllImport(L)] public static extern int FPDFBitmap_FillRect(nint bmp, int left, int top, int w, int h, uint color);
        [DllImport(L)] public static extern void FPDFBitmap_Destroy(nint bmp);
        [DllImport(L)] public static extern void FPDF_RenderPageBitmap(nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);

        /// <summary>
        /// info points to a native form-fill info struct that must stay valid until
        /// FPDFDOC_ExitFormFillEnvironment.
        /// </summary>
        [DllImport(L)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint doc, nint info);
        [DllImport(L)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);
        [DllImport(L)] public static extern void FORM_OnAfterLoadPage(nint page, nint form);
        [DllImport(L)] public static extern void FORM_OnBeforeClosePage(nint page, nint form);
        [DllImport(L)] public static extern void FPDF_FFLDraw(nint form, nint bmp, nint page, int x, int y, int w, int h, int rotate, int flags);

        [DllImport(L)] public static extern int FPDF_RenderPage(nint hdc, nint page, int x, int y, int w, int h, int rotate, int flags);

        // ===== страницы и редактирование =====
        [DllImport(L)] public static extern nint FPDF_CreateNewDocument();
        [DllImport(L)] public static extern void FPDFPage_Delete(nint doc, int index);
        /// <summary>
        /// Moves the listed page indices as a block to dest, which is counted after the pages are
        /// removed.
        /// </summary>
        [DllImport(L)] public static extern int FPDF_MovePages(nint doc, int[] pages, uint len, int dest);
        [DllImport(L)] public static extern int FPDFPage_GetRotation(nint page);
        [DllImport(L)] public static extern void FPDFPage_SetRotation(nint page, int rotate);
        [DllImport(L)] public static extern int FPDF_ImportPagesByIndex(nint dest, nint src, int[] pages, uint len, int index);
        [DllImport(L)] public static extern nint FPDFPage_New(nint doc, int index, double w, double h);
        [DllImport(L)] public static extern nint FPDFPageObj_NewImageObj(nint doc);
        /// <summary>
        /// FileAccess holds a managed delegate that must stay referenced until this call returns,
        /// or the collector may free it mid-read.
        /// </summary>
        [DllImport(L)] public static extern int FPDFImageObj_LoadJpegFileInline(nint[] pages, int count, nint img, ref FileAccess fa);
        [DllImport(L)] public static extern int FPDFImageObj_SetMatrix(nint img, double a, double b, double c, double d, double e, double f);
        [DllImport(L)] public static extern void FPDFPage_InsertObject(nint page, nint obj);
        [DllImport(L)] public static extern int FPDFPage_GenerateContent(nint page);
        /// <summary>
        /// Output is streamed through fw.WriteBlock in chunks; flags select incremental or full
        /// saving.
        /// </summary>
        [DllImport(L)] public static extern int FPDF_SaveAsCopy(nint doc, ref FileWrite fw, uint flags);

        /// <summary>
        /// Matches PDFium's file-access struct field by field; Param is handed back to GetBlock on
        /// each read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct FileAccess {
            public uint FileLen;
            [MarshalAs(UnmanagedType.FunctionPtr)] public GetBlockFn GetBlock;
            public nint Param;
        }
        /// <summary>
        /// PDFium requires Version to be 1; the self argument of WriteBlock points to this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct FileWrite {
            public int Version;
            [MarshalAs(UnmanagedType.FunctionPtr)] public WriteBlockFn WriteBlock;
        }
        /// <summary>
        /// Copies size bytes from offset pos into buf and returns nonzero on success, zero on
        /// failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetBlockFn(nint param, uint pos, nint buf, uint size);
        /// <summary>
        /// Returns nonzero when the block was written; zero aborts the save.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int WriteBlockFn(nint self, nint data, uint size);

        [StructLayout(LayoutKind.Sequential)]
        public struct SizeF2 { public float W, H; }

        public static void Init() {
            if (!inited) { FPDF_InitLibrary(); inited = true; }
        }

        /// <summary>
        /// Codes 2 to 6 are PDFium's file, format, password, security and page errors; any other
        /// code, for example 7, falls to the default text ending with "(7)".
        /// </summary>
        public static string ErrorText(uint e) {
            switch (e) {
                case 2: return Lng.T("файл не найден или не открывается");
                case 3: return Lng.T("это не PDF или файл повреждён");
                case 4: return Lng.T("неверный пароль или файл защищён паролем");
                case 5: return Lng.T("неподдерживаемая защита файла");
                case 6: return Lng.T("ошибка на странице");
                default: return Lng.T("неизвестная ошибка (") + e + ")";
            }
        }
    }
}
