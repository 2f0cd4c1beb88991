/*
 * Holds one PDFium document opened from a native copy of its bytes, along with the page sizes and
 * a generation counter, Gen, that stale renders and per-generation caches are checked against.
 * Every call into PDFium is made under the shared Pdfium.Sync lock. Each structural change (load,
 * rotate, delete, move, insert) ends in RefreshSizes, which rebuilds Pages and bumps Gen. Files
 * opened with encryption are reloaded decrypted for editing, and their password, permissions and
 * revision are kept so ToFileBytes can encrypt again. Output goes through SaveBytes' write
 * callback, and files are written via a temporary file that replaces the target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PdfEditor
{
    partial class PdfDoc : IDisposable
    {
        public string Path;
        /// <summary>
        /// Replaced as a whole array, never edited in place, so readers that take a local snapshot
        /// see a consistent set of sizes without holding the lock.
        /// </summary>
        public SizeF[] Pages = new SizeF[0];
        public long FileSize;
        /// <summary>
        /// Bumped by RefreshSizes after every load or page change; a Render call made with an older
        /// value returns null.
        /// </summary>
        public int Gen;
        public bool Modified;
        public string Password;
        public string FilePassword;
        /// <summary>
        /// All bits set means no permission is withheld; only bits 4, 8 and 16 are tested by
        /// Restricted and passed on to PdfCrypt.
        /// </summary>
        public uint FilePerms = 0xFFFFFFFF;
        /// <summary>
        /// Stays -1 unless the opened file reported a security handler revision of zero or more;
        /// ToFileBytes uses it to refuse writing such a file without encryption.
        /// </summary>
        public int FileRev = -1;
        /// <summary>
        /// Native buffer the open document was loaded from; PDFium reads from it for as long as the
        /// document is open, so it is freed only after that document is closed.
        /// </summary>
        private IntPtr mem;
        private IntPtr doc;
        private IntPtr formPage;
        private IntPtr form, formInfo;
        private Dictionary<string, int> docWords;
        /// <summary>
        /// Value of Gen when docWords was built; a different Gen makes DocWordCounts rebuild.
        /// </summary>
        private int docWordsGen = -1;
        private readonly Dictionary<int, List<Suspect>> suspects = new Dictionary<int, List<Suspect>>();
        private int suspectsGen = -1;
        private readonly Dictionary<string, IntPtr> faceFonts = new Dictionary<string, IntPtr>();
        private int formPageIdx = -1;
        private readonly Dictionary<int, PageMap> maps = new Dictionary<int, PageMap>();
        private readonly Dictionary<int, PageText> texts = new Dictionary<int, PageText>();
        private int mapsGen = -1, textsGen = -1;
        private readonly Dictionary<string, IntPtr> fonts = new Dictionary<string, IntPtr>();

        [ThreadStatic] private static float ruleMinPt;
        ScanSeg seg8;
        const long ScanEditLimit32 = 25000000;
        int memLen;
        internal int guardDepth;
        public static int WithPageChecks; public static int WithPageBlocked;
        public static bool AppendOff;
        internal bool noAppend;
        private bool formFailed; private ScanPage stCache;
        public static int SurgeryHits;
        public static int SurgeryMisses;
        public static bool SurgeryOff;
        public int LastTextIdx;
        /// <summary>
        /// A4 size in PDF points.
        /// </summary>
        public const float A4W = 595.28f, A4H=841.89f;
        public int Count { get { return Pages.Length; } }

        public PdfDoc(string path, byte[] data)
        {
            // The bytes were never read from Path, so the document counts as unsaved from the
            // start.
            Path = path; FileSize = data.Length; Load(data); Modified = true;
        }

        public PdfDoc(string path) : this(path, (string)null) { }

        public PdfDoc(string path, string password)
        {
            Path = path; Password = password;
            byte[] data = File.ReadAllBytes(path); FileSize = data.Length;
            // Font names are patched only for a file opened without a password; the
            // password-protected path patches the decrypted bytes instead.
            if (password == null) data = FontNameFix.Apply(data);
            Load(data);
            // An encrypted file is reopened decrypted for editing; password and permissions are kept for saving.
            try
            {
                int rev; uint perms;
                // PDFium reports revision -1 for a file with no security handler, so only
                // encrypted files enter the branch below.
                lock (Pdfium.Sync) { rev = PfSecurity.FPDF_GetSecurityHandlerRevision(doc); perms = PfSecurity.FPDF_GetDocPermissions(doc); }
                if (rev >= 0)
                {
                    // Flag 3 is PDFium's FPDF_REMOVE_SECURITY, so this yields an unencrypted copy
                    // of the open document.
                    byte[] plain; lock (Pdfium.Sync) plain = SaveBytes(doc, 3u);
                    plain = FontNameFix.Apply(plain);
                    // Load assigns doc only after the new document opens, so doc still equal to
                    // keep afterwards means the reload failed and the encrypted document is still
                    // in use.
                    string pw = password; IntPtr keep = doc;
                    // A file opened without a password but with a security handler keeps an empty
                    // FilePassword, so its permission restrictions can still be written back.
                    FilePassword = pw ?? ""; FilePerms = perms; FileRev = rev;
                    // Cleared so Load opens the plain bytes without a password; it is restored in
                    // the catch below if that reload fails.
                    Password = null;
                    try { Load(plain); }
                    catch (Exception e) { if (doc == keep) Password = pw; Log.Error("расшифровка для правки", e); }
                }
            }
            catch (Exception e) { Log.Error("расшифровка для правки", e); }
        }

        /// <summary>
        /// True for a file with a non-empty user password, or for one whose decrypted reload failed
        /// and so still needs its password.
        /// </summary>
        public bool Encrypted { get { return !string.IsNullOrEmpty(FilePassword) || Password != null; } }
        public bool Restricted
        {
            get
            {
                // Tests the PDF permission bits for printing (4), modifying contents (8) and
                // copying (16); any one of them cleared counts as restricted.
                return FilePassword != null && ((FilePerms & 4u) == 0 || (FilePerms & 8u) == 0 || (FilePerms & 16u) == 0);
            }
        }

        /// <summary>Bytes for writing to disk, encrypted again with the file's password and permissions.</summary>
        public byte[] ToFileBytes()
        {
            // An empty password with no restrictions does not count as encrypted. If Password is
            // still set, the open document is the encrypted one, so its security is stripped
            // before PdfCrypt encrypts the bytes again.
            bool enc = FilePassword != null && (FilePassword.Length > 0 || Restricted);
            return ToFileBytes(enc && Password != null ? ToBytesNoSecurity() : ToBytes());
        }

        public byte[] ToFileBytes(byte[] plain)
        {
            bool enc = FilePassword != null && (FilePassword.Length > 0 || Restricted);
            // Re-encrypts the plain bytes with the kept password, passing the print, copy and
            // modify bits from FilePerms.
            if (enc) plain = PdfCrypt.Encrypt(plain, FilePassword, null, (FilePerms & 4u) != 0, (FilePerms & 16u) != 0, (FilePerms & 8u) != 0);
            // An opened file that had a security handler is never written unencrypted. For
            // example, FileRev 3 with an empty password and FilePerms all set gives enc false, and
            // this throws.
            if (FileRev >= 0 && !enc)
                throw new Exception(Lng.T("Не удалось сохранить с паролем — файл не записан"));
            return plain;
        }

        // --- Loading ---
        public void Load(byte[] data)
        {
            lock (Pdfium.Sync)
            {
                // At least one byte is allocated, so empty input still gets a valid buffer to hand
                // to PDFium.
                IntPtr mm = Marshal.AllocHGlobal(Math.Max(1, data.Length));
                try { Marshal.Copy(data, 0, mm, data.Length); } catch { Marshal.FreeHGlobal(mm); throw; }
                IntPtr d;
                if (Password == null) d = Pdfium.FPDF_LoadMemDocument64(mm, (UIntPtr)data.Length, null);
                else
                {
                    // The password is first tried as zero-terminated UTF-8. Error 4 (wrong
                    // password) gets a second try in the system ANSI code page.
                    d = Pdfium.LoadMemPw(mm, (UIntPtr)data.Length, Encoding.UTF8.GetBytes(Password + "\0"));
                    if (d == IntPtr.Zero && Pdfium.FPDF_GetLastError() == 4)
                        d = Pdfium.LoadMemPw(mm, (UIntPtr)data.Length, Encoding.Default.GetBytes(Password + "\0"));
                }
                if (d == IntPtr.Zero)
                {
                    uint err = Pdfium.FPDF_GetLastError();
                    Marshal.FreeHGlobal(mm);
                    // The flag tells the caller whether a password was supplied and rejected, or
                    // was needed but not given.
                    if (err == 4) throw new PasswordException(Password != null); // 4 = FPDF_ERR_PASSWORD
                    throw new Exception(Pdfium.ErrorText(err));
                }
                // The old form environment, document and buffer are released only after the new
                // document has opened, so a failed load leaves the current document untouched.
                FormExit();
                if (doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(doc);
                if (mem != IntPtr.Zero) Marshal.FreeHGlobal(mem);
                doc = d; mem = mm; memLen = data.Length;
                // The form environment is bound to a document handle, so it is rebuilt for the new
                // one before caches and sizes are refreshed.
                FormInit();
                ResetCaches();
                RefreshSizes();
            }
        }

        void RefreshSizes()
        {
            // The page kept open for the form layer was loaded before the change and would be
            // drawn as it was: it is opened again when next needed.
            FormClosePage();
            int n = Pdfium.FPDF_GetPageCount(doc);
            SizeF[] s = new SizeF[n];
            for (int i = 0; i < n; i++)
            {
                Pdfium.SizeF2 f;
                // A page whose size cannot be read, or is 1 point or less on either side, falls
                // back to 595 by 842 points, so later divisions by page size stay finite.
                if (Pdfium.FPDF_GetPageSizeByIndexF(doc, i, out f) != 0 && f.W > 1 && f.H > 1)
                    s[i] = new SizeF(f.W, f.H);
                else
                    s[i] = new SizeF(595, 842);
            }
            // Any change to Gen makes pending renders and per-generation caches stale.
            Pages = s; Gen++;
        }

        // --- Rendering ---
        public Bitmap Render(int index, int w, int gen) { return Render(index, w, gen, true); }

        public Bitmap Render(int index, int w, int gen, bool annots)
        {
            // Works on a snapshot of Pages, so a concurrent RefreshSizes cannot change the array
            // between the bounds check and the read.
            SizeF[] snap = Pages;
            if (gen != Gen || index < 0 || index >= snap.Length) return null;
            SizeF sz = snap[index];
            w = Math.Max(1, w);
            double pw = Math.Max(1f, sz.Width), ph = Math.Max(1f, sz.Height);
            // Caps the bitmap at 50 million pixels in a 64-bit process and 20 million in a 32-bit
            // one.
            long limit = IntPtr.Size >= 8 ? 50000000L : 20000000L;
            // Oversized bitmaps are scaled down to stay within the pixel limit.
            double ah = w * (double)ph / pw; if (ah < 1) ah = 1;
            // Both sides are scaled by the square root of the excess ratio. For example, w 10000
            // on a 595×842 page gives ah 14151 and about 141.5M pixels, so k is about 0.594 and w
            // becomes 5944.
            if (w * ah > limit)
            {
                double k = Math.Sqrt(limit / (w * ah));
                w = Math.Max(1, (int)Math.Floor(w * k));
                ah = Math.Max(1, Math.Floor(ah * k));
            }
            int h = Math.Max(1, (int)Math.Round(w * ph / pw));
            // Rounding can still push the area just past the limit. From 5944 wide, h rounds to
            // 8412 and gives 50,000,928 pixels, so h is cut to 50,000,000/5944 = 8411.
            if ((long)w * h > limit) h = Math.Max(1, (int)(limit / w));
            Bitmap bmp;
            // A failed GDI+ allocation, such as running out of memory, yields null rather than an
            // exception.
            try { bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb); }
            catch { return null; }
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            bool done = false;
            try
            {
                lock (Pdfium.Sync)
                {
                    // Checked again under the lock because another thread may have reloaded or
                    // closed the document since the snapshot was taken.
                    if (doc == IntPtr.Zero || gen != Gen) return null;
                    // Format 4 is BGRA, and PDFium draws straight into the locked GDI+ bitmap
                    // memory, so no pixel copy is needed.
                    IntPtr pb = Pdfium.FPDFBitmap_CreateEx(w, h, 4, data.Scan0, data.Stride);
                    Pdfium.FPDFBitmap_FillRect(pb, 0, 0, w, h, 0xFFFFFFFF);
                    // Reuses the page already held open for the form layer when it is this page;
                    // otherwise a page is loaded here and closed after drawing.
                    bool closeIt = !FormPageOpen(index);
                    IntPtr page = closeIt ? Pdfium.FPDF_LoadPage(doc, index) : FormPageHandle;
                    if (page != IntPtr.Zero)
                    {
                        // Flag 1 draws annotations and flag 2 enables LCD text rendering; the same
                        // two flags go to FPDF_FFLDraw below.
                        int flags = (annots ? 1 : 0) | 2;
                        Pdfium.FPDF_RenderPageBitmap(pb, page, 0, 0, w, h, 0, flags);
                        if (annots && form != IntPtr.Zero)
                        {
                            try
                            {
                                // A freshly loaded page is announced to the form environment
                                // before form fields are drawn on it and withdrawn afterwards; the
                                // held form page is already announced.
                                if (closeIt) Pdfium.FORM_OnAfterLoadPage(page, form);
                                Pdfium.FPDF_FFLDraw(form, pb, page, 0, 0, w, h, 0, 0x03);
                                if (closeIt) Pdfium.FORM_OnBeforeClosePage(page, form);
                            }
                            catch { }
                        }
                        if (closeIt) Pdfium.FPDF_ClosePage(page);
                    }
                    Pdfium.FPDFBitmap_Destroy(pb);
                    done = true;
                }
            }
            finally { try { bmp.UnlockBits(data); } catch { } if (!done) bmp.Dispose(); }
            return bmp;
        }

        public void PrintPage(IntPtr hdc, int index, Rectangle area, bool fit, float dpiX, float dpiY, Graphics g = null)
        {
            SizeF[] snap = Pages;
            if (index < 0 || index >= snap.Length) return;
            float pw = snap[index].Width, ph = snap[index].Height;
            // Page points are converted to device units at 72 points per inch.
            float lw = pw * dpiX / 72f, lh = ph * dpiY / 72f;
            // With fit the page is scaled to fill the area; without it, it is only shrunk when too
            // big. For example, A4 at 600 dpi is about 4958×7017, so an area of 4800×6600 gives s
            // of about 0.94.
            if (fit || lw > area.Width || lh > area.Height)
            {
                float s = Math.Min(area.Width / lw, area.Height / lh);
                if (!fit) s = Math.Min(1f, s);
                lw *= s; lh *= s;
            }
            // Centers the page in the area on both axes.
            int x = area.X + (int)((area.Width - lw) / 2), y = area.Y + (int)((area.Height - lh) / 2);
            // Without a printer DC (Mono) the page is rendered as for the screen, at the printer's
            // resolution, and drawn onto g, whose page units the area and dpi are given in.
            if (g != null) { using (Bitmap b = Render(index, (int)(lw * g.DpiX / dpiX), Gen)) if (b != null) g.DrawImage(b, x, y, lw, lh); return; }
            lock (Pdfium.Sync)
            {
                if (doc == IntPtr.Zero) return;
                IntPtr page = Pdfium.FPDF_LoadPage(doc, index);
                if (page == IntPtr.Zero) return;
                try
                {
                    // Flags 0x800 (printing) and 0x01 (annotations).
                    Pdfium.FPDF_RenderPage(hdc, page, x, y, (int)lw, (int)lh, 0, 0x801);
                    // Form widgets are drawn separately on top of the printed page.
                    try { if (form != IntPtr.Zero && HasWidgets(page)) PrintForms(hdc, page, x, y, (int)lw, (int)lh, pw, ph); }
                    catch { }
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
        }

        /// <summary>
        /// Returns true as soon as an annotation of subtype 20, a form widget, is found; each
        /// annotation handle is closed whether or not it matched.
        /// </summary>
        static bool HasWidgets(IntPtr p)
        {
            int n = Pf.FPDFPage_GetAnnotCount(p);
            for (int i = 0; i < n; i++)
            {
                IntPtr a = Pf.FPDFPage_GetAnnot(p, i);
                try { if (Pf.FPDFAnnot_GetSubtype(a) == 20) return true; }
                finally { Pf.FPDFPage_CloseAnnot(a); }
            }
            return false;
        }

        void PrintForms(IntPtr hdc, IntPtr p, int x, int y, int w, int h, float pw, float ph, int rot = 0)
        {
            // Scale is capped at 200/72 (200 dpi) and at 2600 pixels on the longer side. For
            // example, an 842-point page gives 2600/842 ≈ 3.09, so the 2.78 cap applies and the
            // bitmap is about 1652×2338.
            float k = Math.Min(2.7777777f, 2600f / Math.Max(pw, ph));
            int fw = Math.Max(1, (int)(pw * k)), fh = Math.Max(1, (int)(ph * k));
            // A page turned by a quarter is drawn into a bitmap of swapped sides.
            if ((rot & 1) != 0) { int sw = fw; fw = fh; fh = sw; }
            using (Bitmap fb = new Bitmap(fw, fh, PixelFormat.Format32bppPArgb))
            {
                BitmapData d = fb.LockBits(new Rectangle(0, 0, fw, fh), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
                try
                {
                    IntPtr b = Pdfium.FPDFBitmap_CreateEx(fw, fh, 4, d.Scan0, d.Stride);
                    // Filled with transparent pixels, so only the widgets cover the page already
                    // printed underneath.
                    Pdfium.FPDFBitmap_FillRect(b, 0, 0, fw, fh, 0);
                    Pdfium.FORM_OnAfterLoadPage(p, form);
                    // Draws with the printing and annotation flags; rot turns the output by
                    // quarter turns.
                    Pdfium.FPDF_FFLDraw(form, b, p, 0, 0, fw, fh, rot, 0x801);
                    Pdfium.FORM_OnBeforeClosePage(p, form);
                    Pdfium.FPDFBitmap_Destroy(b);
                }
                finally { fb.UnlockBits(d); }
                using (Graphics g = Graphics.FromHdc(hdc))
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // The form bitmap is stretched with bicubic filtering onto the same device
                    // rectangle that the page was printed into.
                    g.DrawImage(fb, new Rectangle(x, y, w, h));
                }
            }
        }

        // --- Page operations ---
        public bool Landscape(int index)
        {
            SizeF[] snap = Pages;
            return index >= 0 && index < snap.Length && snap[index].Width > snap[index].Height;
        }

        // Rotates pages by delta quarter turns.
        public void Rotate(int[] pages, int delta)
        {
            lock (Pdfium.Sync)
            {
                // A page that fails to load is skipped without error.
                foreach (int i in pages)
                {
                    IntPtr p = Pdfium.FPDF_LoadPage(doc, i);
                    if (p == IntPtr.Zero) continue;
                    try
                    {
                        int r = Pdfium.FPDFPage_GetRotation(p);
                        // Keeps the rotation within 0..3 even for a negative delta: rotation 0
                        // with delta -1 gives ((-1 % 4) + 4) % 4 = 3.
                        Pdfium.FPDFPage_SetRotation(p, ((r + delta) % 4 + 4) % 4);
                    }
                    finally { Pdfium.FPDF_ClosePage(p); }
                }
                // A quarter turn swaps the page's width and height, so sizes are re-read and Gen
                // moves on.
                RefreshSizes();
                Modified = true;
            }
        }

        // Deletes pages, from the last one down.
        public void Delete(int[] pages)
        {
            lock (Pdfium.Sync)
            {
                List<int> sorted = new List<int>(pages);
                // Deleting from the highest index down keeps the indices still to be deleted
                // pointing at the same pages.
                sorted.Sort(); sorted.Reverse();
                foreach (int i in sorted) Pdfium.FPDFPage_Delete(doc, i);
                RefreshSizes();
                Modified = true;
            }
        }

        /// <summary>Moves the pages, in document order, to the given position.</summary>
        public bool Move(int[] pages, int dest)
        {
            lock (Pdfium.Sync)
            {
                List<int> sorted = new List<int>(pages);
                sorted.Sort();
                // dest is the index where the moved block starts in the resulting document.
                bool ok = Pdfium.FPDF_MovePages(doc, sorted.ToArray(), (uint)sorted.Count, dest) != 0;
                // Sizes are refreshed even when the move fails, but Modified is set only on
                // success.
                RefreshSizes();
                if (ok) Modified = true;
                return ok;
            }
        }

        // --- Inserting ---
        public int Insert(string file, int index)
        {
            return InsertBytes(File.ReadAllBytes(file), index);
        }

        public int InsertBytes(byte[] data, int index)
        {
            // The inserted bytes are font-patched before import.
            data = FontNameFix.Apply(data, true);
            lock (Pdfium.Sync)
            {
                IntPtr mm = Marshal.AllocHGlobal(Math.Max(1, data.Length));
                try
                {
                    Marshal.Copy(data, 0, mm, data.Length);
                    IntPtr src = Pdfium.FPDF_LoadMemDocument64(mm, (UIntPtr)data.Length, null);
                    if (src == IntPtr.Zero) throw new Exception(Pdfium.ErrorText(Pdfium.FPDF_GetLastError()));
                    try
                    {
                        int n = Pdfium.FPDF_GetPageCount(src);
                        int[] pages = new int[n];
                        for (int i = 0; i < n; i++) pages[i] = i;
                        // All pages of the source are imported as one block starting at index; the
                        // source document is closed before its buffer is freed, which the nested
                        // finally blocks ensure.
                        if (Pdfium.FPDF_ImportPagesByIndex(doc, src, pages, (uint)n, index) == 0)
                            throw new Exception(Lng.T("страницы не вставились"));
                        RefreshSizes();
                        Modified = true;
                        // Returns the number of inserted pages, so callers can address the new
                        // range.
                        return n;
                    }
                    finally { Pdfium.FPDF_CloseDocument(src); }
                }
                finally { Marshal.FreeHGlobal(mm); }
            }
        }

        // Writes the selected pages to a file.
        public void Extract(int[] pages, string file)
        {
            WriteFileSafe(file, ExtractBytes(pages));
        }

        public byte[] ExtractBytes(int[] pages)
        {
            List<int> sorted = new List<int>(pages);
            // Sorting makes the extracted file keep the document's page order whatever order the
            // selection came in.
            sorted.Sort(); // document order
            return ExtractBytesKeepOrder(sorted.ToArray());
        }

        /// <summary>Copies the pages into a new document in the given order.</summary>
        public byte[] ExtractBytesKeepOrder(int[] pages)
        {
            lock (Pdfium.Sync)
            {
                IntPtr nd = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    // Checked inside the try, so the new empty document is still closed when this
                    // throws.
                    if (pages == null || pages.Length == 0) throw new Exception(Lng.T("страницы не выбраны"));
                    if (Pdfium.FPDF_ImportPagesByIndex(nd, doc, pages, (uint)pages.Length, 0) == 0)
                        throw new Exception(Lng.T("страницы не скопировались"));
                    return SaveBytes(nd);
                }
                finally { Pdfium.FPDF_CloseDocument(nd); }
            }
        }

        // --- Merging ---
        /// <summary>Merges the files in the given order. Returns the page count of the result.</summary>
        public static int Merge(string[] files, string outFile)
        {
            List<KeyValuePair<string, byte[]>> parts = new List<KeyValuePair<string, byte[]>>();
            foreach (string f in files) parts.Add(new KeyValuePair<string, byte[]>(f, File.ReadAllBytes(f)));
            return MergeBytes(parts, outFile);
        }

        /// <summary>Merges the parts in list order and writes the result to the file.</summary>
        public static int MergeBytes(List<KeyValuePair<string, byte[]>> parts, string outFile)
        {
            return MergeBytes(parts, outFile, false);
        }

        public static int MergeBytes(List<KeyValuePair<string, byte[]>> parts, string outFile, bool bookmarks)
        {
            byte[] outBytes; int total = 0;
            List<BmNode> bm = new List<BmNode>();
            lock (Pdfium.Sync)
            {
                IntPtr nd = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    foreach (KeyValuePair<string, byte[]> item in parts)
                    {
                        string fileName = item.Key;
                        byte[] pBytes = FontNameFix.Apply(item.Value, true);
                        IntPtr mm = Marshal.AllocHGlobal(Math.Max(1, pBytes.Length));
                        try
                        {
                            Marshal.Copy(pBytes, 0, mm, pBytes.Length);
                            IntPtr src = Pdfium.FPDF_LoadMemDocument64(mm, (UIntPtr)pBytes.Length, null);
                            // Errors are prefixed with the part's file name, so the caller can
                            // tell which part failed.
                            if (src == IntPtr.Zero) throw new Exception(System.IO.Path.GetFileName(fileName) + ": " + Pdfium.ErrorText(Pdfium.FPDF_GetLastError()));
                            try
                            {
                                int n = Pdfium.FPDF_GetPageCount(src);
                                int[] pages = new int[n];
                                for (int j = 0; j < n; j++) pages[j] = j;
                                // total is the running page count, so each part is appended after
                                // the pages already merged.
                                if (Pdfium.FPDF_ImportPagesByIndex(nd, src, pages, (uint)n, total) == 0)
                                    throw new Exception(System.IO.Path.GetFileName(fileName) + Lng.T(": страницы не вставились"));
                                // One bookmark per non-empty part points at its first page. For
                                // example, parts of 3 and 5 pages give bookmarks on pages 0 and 3,
                                // and a total of 8.
                                if (n > 0) bm.Add(new BmNode { Title = System.IO.Path.GetFileNameWithoutExtension(fileName), Page = total });
                                total += n;
                            }
                            finally { Pdfium.FPDF_CloseDocument(src); }
                        }
                        finally { Marshal.FreeHGlobal(mm); }
                    }
                    outBytes = SaveBytes(nd);
                }
                finally { Pdfium.FPDF_CloseDocument(nd); }
            }
            // A failure while adding the outline is ignored, so the merged file is still written
            // without bookmarks.
            if (bookmarks && bm.Count > 0) { try { outBytes = OutlineBytes(outBytes, bm); } catch { } }
            WriteFileSafe(outFile, outBytes);
            return total;
        }

        // --- Photo → pdf ---
        /// <summary>JPEG list → PDF bytes, one image per page.</summary>
        public static byte[] ImagesPdf(List<Jpeg> images, bool a4)
        {
            lock (Pdfium.Sync)
            {
                IntPtr nd = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    int idx = 0;
                    foreach (Jpeg jp in images)
                    {
                        // 1) Page size: 150 dpi → 72 pt; with a4, fitted into A4 keeping the aspect ratio.
                        bool sw = jp.Rot == 90 || jp.Rot == 270;
                        // A 90 or 270 degree turn swaps the image's sides. For example, a
                        // 3000×2000 pixel image at rotation 0 becomes a 1440×960-point page.
                        double iw = (sw ? jp.H : jp.W) * 72.0 / 150.0;
                        double ih = (sw ? jp.W : jp.H) * 72.0 / 150.0;
                        double pw, ph, ox, oy, sw2, sh;
                        if (a4)
                        {
                            bool land = iw > ih;
                            pw = land ? 842 : 595; ph = land ? 595 : 842;
                            // That 1440×960 image on landscape A4 scales by min(814/1440, 567/960)
                            // ≈ 0.565 to about 814×543 points, at offset 14 horizontally and about
                            // 26 vertically.
                            double margin = 14, s = Math.Min((pw - 2 * margin) / iw, (ph - 2 * margin) / ih);
                            sw2 = iw * s; sh = ih * s; ox = (pw - sw2) / 2; oy = (ph - sh) / 2;
                        }
                        else { pw = iw; ph = ih; ox = 0; oy = 0; sw2 = iw; sh = ih; }
                        // 2) Page + image, matrix = rotation·scale·shift.
                        IntPtr page = Pdfium.FPDFPage_New(nd, idx, pw, ph);
                        IntPtr img = Pdfium.FPDFPageObj_NewImageObj(nd);
                        byte[] data = jp.Data;
                        // PDFium reads the JPEG through this callback; a request past the end of
                        // the data returns 0, which PDFium treats as a read failure.
                        Pdfium.GetBlockFn read = (param, pos, buf, size) => {
                            if (pos + size > (uint)data.Length) return 0;
                            Marshal.Copy(data, (int)pos, buf, (int)size);
                            return 1;
                        };
                        var fa = new Pdfium.FileAccess { FileLen = (uint)data.Length, GetBlock = read, Param = IntPtr.Zero };
                        if (Pdfium.FPDFImageObj_LoadJpegFileInline(new IntPtr[] { page }, 1, img, ref fa) == 0)
                            throw new Exception(Lng.T("картинка не встроилась"));
                        // Keeps the callback delegate from being collected while native code may
                        // still call it during the load.
                        GC.KeepAlive(read);
                        switch (jp.Rot)
                        {
                            // Each matrix rotates the image's unit square and shifts it so that
                            // the result lands exactly on the fitted box at ox, oy of size sw2 by
                            // sh.
                            case 90: Pdfium.FPDFImageObj_SetMatrix(img, 0, -sh, sw2, 0, ox, oy + sh); break;
                            case 180: Pdfium.FPDFImageObj_SetMatrix(img, -sw2, 0, 0, -sh, ox + sw2, oy + sh); break;
                            case 270: Pdfium.FPDFImageObj_SetMatrix(img, 0, sh, -sw2, 0, ox + sw2, oy); break;
                            default: Pdfium.FPDFImageObj_SetMatrix(img, sw2, 0, 0, sh, ox, oy); break;
                        }
                        Pdfium.FPDFPage_InsertObject(page, img);
                        // The page content stream must be generated before closing, or the
                        // inserted image would not be saved; a failure is reported only after the
                        // page is closed.
                        int gen = Pdfium.FPDFPage_GenerateContent(page);
                        Pdfium.FPDF_ClosePage(page);
                        if (gen == 0) throw new Exception(Lng.T("PDFium не записал страницу"));
                        idx++;
                    }
                    return SaveBytes(nd);
                }
                finally { Pdfium.FPDF_CloseDocument(nd); }
            }
        }

        // --- Save ---
        public byte[] ToBytes()
        {
            lock (Pdfium.Sync) return SaveBytes(doc);
        }

        internal static byte[] SaveBytes(IntPtr d)
        {
            // Flag 2 is PDFium's FPDF_NO_INCREMENTAL, which writes the whole file afresh and keeps
            // the document's security.
            return SaveBytes(d, 2);
        }

        public byte[] ToBytesNoSecurity()
        {
            // Flag 3 removes the security handler, giving unencrypted bytes that PdfCrypt can
            // encrypt again.
            lock (Pdfium.Sync) return SaveBytes(doc, 3);
        }

        internal static byte[] SaveBytes(IntPtr d, uint flags)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[0];
            Pdfium.WriteBlockFn cb = (self, data, size) =>
            {
                // The copy buffer grows only to the largest block seen and is reused for each
                // later block.
                if (buf.Length < size) buf = new byte[size];
                Marshal.Copy(data, buf, 0, (int)size);
                ms.Write(buf, 0, (int)size);
                return 1;
            };
            var fw = new Pdfium.FileWrite { Version = 1, WriteBlock = cb };
            if (Pdfium.FPDF_SaveAsCopy(d, ref fw, flags) == 0)
                throw new Exception(Lng.T("PDFium не смог записать файл"));
            // Keeps the write callback alive until PDFium has finished calling it.
            GC.KeepAlive(cb);
            return ms.ToArray();
        }

        /// <summary>Writes through a temporary file and a replace, so a failed write leaves the original intact.</summary>
        internal static void WriteFileSafe(string path, byte[] bytes)
        {
            // The temporary file sits next to the target, so the replace happens on the same
            // volume.
            string tmp = path + ".construct-tmp";
            File.WriteAllBytes(tmp, bytes);
            // With no existing file there is nothing to preserve, so the temporary file simply
            // takes its name.
            if (!File.Exists(path)) { File.Move(tmp, path); return; }
            try
            {
                File.Replace(tmp, path, null);
            }
            catch (IOException)
            {
                // When File.Replace is refused, for example on some network or FAT volumes, the
                // copy-with-backup path is used instead.
                ReplaceViaBak(path, tmp);
            }
            catch (UnauthorizedAccessException)
            {
                ReplaceViaBak(path, tmp);
            }
        }

        private static void ReplaceViaBak(string path, string tmp)
        {
            string bak = path + ".bak";
            // The current file is copied aside first so it can be restored if overwriting fails.
            File.Copy(path, bak, true);
            try
            {
                File.Copy(tmp, path, true);
            }
            catch
            {
                // On a failed copy the original is restored from the backup and the error is
                // rethrown; the temporary file is left in place.
                try { File.Copy(bak, path, true); } catch { }
                throw;
            }
            try { File.Delete(tmp); } catch { }
            try { File.Delete(bak); } catch { }
        }

        public void SaveTo(string file)
        {
            // The bytes are built first, so a failure to re-encrypt throws before anything is
            // written.
            byte[] bytes = ToFileBytes();
            WriteFileSafe(file, bytes);
            // The document's path, size and saved state change only after the write has succeeded.
            Path = file; FileSize = bytes.Length; Modified = false;
        }

        public void Dispose()
        {
            lock (Pdfium.Sync)
            {
                // The form environment goes first, then the face fonts, then the document, and the
                // buffer it reads from last.
                FormExit();
                foreach (IntPtr f in faceFonts.Values) if (f != IntPtr.Zero) Pf.FPDFFont_Close(f);
                faceFonts.Clear();
                if (doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(doc); doc = IntPtr.Zero; }
                if (mem != IntPtr.Zero) { Marshal.FreeHGlobal(mem); mem = IntPtr.Zero; }
            }
        }

        private void FormInit()
        {
            try
            {
                // A zeroed block serves as the form-fill info structure: every callback pointer
                // stays null, and the first int is set to version 1.
                formInfo = Marshal.AllocHGlobal(1024);
                for (int i = 0; i < 1024; i += 8) Marshal.WriteInt64(formInfo, i, 0);
                Marshal.WriteInt32(formInfo, 0, 1);
                form = Pdfium.FPDFDOC_InitFormFillEnvironment(doc, formInfo);
                if (form != IntPtr.Zero) FormHighlight();
            }
            catch { form = IntPtr.Zero; }
        }

        private void FormExit()
        {
            // Each step is guarded separately, so a failure in one still lets the rest release
            // their handles, and both handles end up zero.
            try { FormClosePage(); } catch { }
            try { if (form != IntPtr.Zero) Pdfium.FPDFDOC_ExitFormFillEnvironment(form); } catch { }
            form = IntPtr.Zero;
            if (formInfo != IntPtr.Zero) { Marshal.FreeHGlobal(formInfo); formInfo = IntPtr.Zero; }
        }

        // --- Document words ---

        /// <summary>Counts of normalized words of three or more letters over all pages, cached per generation.</summary>
        public Dictionary<string, int> DocWordCounts()
        {
            if (docWords != null && docWordsGen == Gen) return docWords;
            Dictionary<string, int> wc = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int p = 0; p < Count; p++)
            {
                // A page whose text cannot be read is skipped, and the counts cover the remaining
                // pages.
                string full; try { full = GetText(p).Text; } catch { continue; }
                StringBuilder word = new StringBuilder();
                // The trailing space flushes the last word of the page.
                string s = full + " ";
                for (int i = 0; i < s.Length; i++)
                {
                    char k = s[i];
                    // A word is a run of letters and hyphens. For example, "pre-war data" yields
                    // "pre-war" and "data".
                    if (char.IsLetter(k) || k == '-') { word.Append(k); continue; }
                    // The length test counts hyphens before they are trimmed; the normalized form
                    // is the key, so different forms that normalize alike share one count.
                    if (word.Length >= 3) { string w=RuDict.Norm(word.ToString().Trim('-')); int n; wc.TryGetValue(w, out n); wc[w] = n + 1; }
                    word.Clear();
                }
            }
            // The cache is dropped only when Gen changes.
            docWords = wc; docWordsGen = Gen;
            return wc;
        }

        // ---------- markup annotations ----------

        /// <summary>Display rectangles of the markup annotation under the point: its quads, or its rect when it has none.</summary>
        public List<RectangleF> MarkRectsAt(int i, PointF disp)
        {
            List<RectangleF> list = new List<RectangleF>();
            lock (Pdfium.Sync)
            {
                PageMap map = Map(i);
                // The page handle is closed in the finally block below.
                IntPtr p = PageH(i);
                try
                {
                    int idx = MarkIndexAt(p, map, disp);
                    if (idx < 0) return list;
                    IntPtr a = Pf.FPDFPage_GetAnnot(p, idx);
                    if (a == IntPtr.Zero) return list;
                    try
                    {
                        // The count comes back as a native-size integer and is narrowed to int.
                        int cnt = (int)(ulong)(UIntPtr)Pf.FPDFAnnot_CountAttachmentPoints(a);
                        for (int k = 0; k < cnt; k++)
                        {
                            Pf.Quad q;
                            if (Pf.FPDFAnnot_GetAttachmentPoints(a, (UIntPtr)(uint)k, out q) == 0) continue;
                            // Each quad is reduced to its bounding box in page space before
                            // conversion to display coordinates.
                            double x0 = Math.Min(Math.Min(q.X1, q.X2), Math.Min(q.X3, q.X4));
                            double x1 = Math.Max(Math.Max(q.X1, q.X2), Math.Max(q.X3, q.X4));
                            double y0 = Math.Min(Math.Min(q.Y1, q.Y2), Math.Min(q.Y3, q.Y4));
                            double y1 = Math.Max(Math.Max(q.Y1, q.Y2), Math.Max(q.Y3, q.Y4));
                            list.Add(map.DispRect(x0, y0, x1, y1));
                        }
                        Pf.RectF rc;
                        // An annotation with no quads falls back to its rectangle, with top and
                        // bottom put in order first.
                        if (cnt == 0 && Pf.FPDFAnnot_GetRect(a, out rc) != 0)
                            list.Add(map.DispRect(rc.Left, Math.Min(rc.Top, rc.Bottom), rc.Right, Math.Max(rc.Top, rc.Bottom)));
                    }
                    finally { Pf.FPDFPage_CloseAnnot(a); }
                }
                finally { Pdfium.FPDF_ClosePage(p); }
            }
            return list;
        }
    }
}
