/*
 * Runs OCR over a list of PDF pages inside a modal progress dialog, and offers the same work as a
 * static Recognize method. Recognize renders each page to a white-backed PNG in a temporary folder
 * and saves any detected form-cell rows as separate strip images. It passes all images to
 * WinOcr.Run as one batch, then reads the per-language text files back, merges them and puts cell
 * text in place. OcrForm runs this on a background thread once the dialog is shown and posts
 * progress and the outcome back with BeginInvoke. The dialog and the worker share the cancel flag,
 * and the caller reads Res and Words after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// When it closes with OK, Res holds the outcome, which may carry an Error, and Words maps each
    /// page index to its recognized words.
    /// </summary>
    internal class OcrForm : Form
    {
        private readonly PdfDoc doc;
        private readonly List<int> pages;
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label info = new Label();
        private readonly Label head = new Label();
        private readonly Button stop = new Button();
        /// <summary>
        /// Set by the Cancel button or by closing the form, and polled by the worker thread through
        /// the callback passed to Recognize, so it is volatile.
        /// </summary>
        private volatile bool cancel;
        public WinOcr.Result Res;
        /// <summary>
        /// Filled on the worker thread only after a completed run, before Res is posted to the UI
        /// thread; a cancelled or stale run leaves it empty.
        /// </summary>
        public Dictionary<int, List<OcrWord>> Words = new Dictionary<int, List<OcrWord>>();
        /// <summary>
        /// Created in Start and deleted with every image and text file in FormClosed.
        /// </summary>
        private string tmp;
        /// <summary>
        /// Tries the English reading of a strip first, then the Russian one, and returns the joined
        /// text only when CellGrid.Digits of it has exactly Filled characters; otherwise, or with
        /// no saved strip, it returns an empty string. It reads with px 1 because only the
        /// characters are used, not the boxes.
        /// </summary>
        private static string CellText(CellRow row)
        {
            if (row.Strip == null) return "";
            foreach (string ext in new string[] { ".en.txt", ".ru.txt" })
            {
                StringBuilder sb = new StringBuilder();
                foreach (OcrWord w in WinOcr.Read(row.Strip + ext, 1f)) sb.Append(w.Text);
                if (CellGrid.Digits(sb.ToString()).Length == row.Filled) return sb.ToString();
            }
            return "";
        }
        /// <summary>
        /// Numbers arrive already 1-based; null for none keeps Result.Missed null, one page uses
        /// the singular message, and pages 3 and 7 give the plural message with "3, 7".
        /// </summary>
        private static string Unrecognized(List<int> nums)
        {
            if (nums == null || nums.Count == 0) return null;
            if (nums.Count == 1) return string.Format(Lng.T("Страница {0} не распознана"), nums[0]);
            string[] a = new string[nums.Count];
            for (int i = 0; i < nums.Count; i++) a[i] = nums[i].ToString();
            return string.Format(Lng.T("Страницы {0} не распознаны"), string.Join(", ", a));
        }

        public OcrForm(PdfDoc d, List<int> pages, string why)
        {
            doc = d;
            this.pages = pages;
            Text = Lng.T("Распознавание текста — ") + "Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            // Every size goes through App.S so the layout scales with the display; y moves down as
            // each control is placed.
            int W = App.S(520), pad = App.S(20), y = App.S(18);
            head.Text = why ?? (Lng.T("Распознаю текст: ") + pages.Count + " " + ThumbList.Plural(pages.Count, Lng.T("страница"), Lng.T("страницы"), Lng.T("страниц")));
            head.Font = App.F(10f, FontStyle.Bold);
            head.Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(44));
            Controls.Add(head);
            y += App.S(48);
            bar.Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(12));
            // For 5 pages the maximum is 10: values 1–5 come from rendering and 6–10 from OCR
            // progress. Math.Max keeps it at least 1 for an empty page list.
            bar.Maximum = Math.Max(1, pages.Count * 2);      // подготовка страниц + распознавание
            Controls.Add(bar);
            y += App.S(22);
            info.Bounds = new Rectangle(pad, y, W - 2 * pad, App.S(42));
            info.ForeColor = App.TextDim;
            info.Text = Lng.T("Подготовка страниц…");
            Controls.Add(info);
            y += App.S(48);
            stop.Text = Lng.T("Отмена");
            stop.FlatStyle = FlatStyle.System;
            stop.Bounds = new Rectangle(W - pad - App.S(110), y, App.S(110), App.S(32));
            // Only raises the flag and closes; the worker checks the flag between pages and after
            // OCR.
            stop.Click += delegate { cancel = true; DialogResult = DialogResult.Cancel; };
            Controls.Add(stop);
            ClientSize = new Size(W, y + App.S(48));
            // Work starts only after the form is shown, so the worker's BeginInvoke calls have a
            // window handle to post to.
            Shown += delegate { Start(); };
            FormClosing += delegate { cancel = true; };
            FormClosed += delegate
            {
                // Any error while deleting the folder is ignored.
                try { if (tmp != null) Directory.Delete(tmp, true); } catch { }
            };
        }

        /// <summary>
        /// Posts without waiting; if the form is disposed, or posting throws, the action is
        /// dropped.
        /// </summary>
        private void Ui(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); } catch { }
        }

        private void Start()
        {
            // Eight hex digits of a new GUID give each run its own folder.
            tmp = Path.Combine(Path.GetTempPath(), "ConstructPDF-OCR-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            new Thread(delegate()
            {
                try
                {
                    // Results collect in a local dictionary and are copied into Words only after a
                    // finished run.
                    Dictionary<int, List<OcrWord>> res = new Dictionary<int, List<OcrWord>>();
                    // The step callback runs on the worker thread, so the bar and label updates
                    // are posted to the UI thread.
                    WinOcr.Result r = Recognize(doc, pages, tmp, res, delegate() { return cancel; },
                        delegate(int v, string s) { Ui(delegate { bar.Value = Math.Min(bar.Maximum, v); info.Text = s; }); });
                    if (cancel) return;
                    // null means the document generation changed while pages were rendered; the
                    // dialog stays open with a message, and the button becomes Close.
                    if (r == null)
                    {
                        Ui(delegate { info.Text = Lng.T("Документ изменился во время подготовки — запустите распознавание снова."); stop.Text = Lng.T("Закрыть"); });
                        return;
                    }
                    foreach (KeyValuePair<int, List<OcrWord>> kv in res) Words[kv.Key] = kv.Value;
                    Ui(delegate { Res = r; DialogResult = DialogResult.OK; });
                }
                catch (Exception ex) { Ui(delegate { Res = new WinOcr.Result { Error = ex.Message }; DialogResult = DialogResult.OK; }); }
            }) { IsBackground = true, Name = "CPDF-OCR" }.Start();
        }

        // Возвращает null, если документ изменился (Gen) в процессе.
        // Страницы, ячейки и распознанный текст остаются на диске
        public static WinOcr.Result Recognize(PdfDoc doc, List<int> pages, string tmp, Dictionary<int, List<OcrWord>> words, Func<bool> cancel, Action<int, string> step = null)
        {
            // Generation snapshot, compared before each page, so rendering stops at the next page
            // once the document is edited.
            int gen = doc.Gen;
            List<string> pngs = new List<string>();
            List<float> pxList = new List<float>();
            List<List<CellRow>> cellsBy = new List<List<CellRow>>();
            List<string> strips = new List<string>();
            for (int i = 0; i < pages.Count; i++)
            {
                // Cancellation returns an empty Result rather than null, which callers treat
                // differently from a document change.
                if (cancel()) return new WinOcr.Result();
                if (doc.Gen != gen) return null;
                float px;
                // Renders at 300 and gets px, image pixels per PDF point, which later turns OCR
                // boxes back into PDF units.
                using (Bitmap bmp = doc.RenderForOcr(pages[i], 300, out px))
                {
                    if (bmp == null) throw new Exception(Lng.T("страница ") + (pages[i] + 1) + Lng.T(" не отрисовалась"));
                    // The first page becomes p0001.png.
                    string png = Path.Combine(tmp, "p" + (i + 1).ToString("0000") + ".png");
                    // Drawing onto a cleared white 24-bit canvas turns transparent areas white in
                    // the saved PNG.
                    using (Bitmap clean = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
                    {
                    using (Graphics g2 = Graphics.FromImage(clean)) { g2.Clear(Color.White); g2.DrawImageUnscaled(bmp, 0, 0); }
                    clean.Save(png, ImageFormat.Png);
                    }
                    pngs.Add(png);
                    pxList.Add(px);
                    List<CellRow> cells = new List<CellRow>();
                    // Cell detection is optional: a failure is logged and the page continues with
                    // no cells.
                    try
                    {
                        // px * 72 gives pixels per inch, since a point is 1/72 inch.
                        cells = CellGrid.Find(bmp, px * 72f);
                        for (int c = 0; c < cells.Count; c++) using (Bitmap cb = CellGrid.Strip(bmp, cells[c]))
                        {
                            if (cb == null) continue;
                            // For example, p0002_c03.png for the third row on the second page. The
                            // path is stored on the row so CellText can find its text files later.
                            cells[c].Strip = Path.Combine(tmp, "p" + (i + 1).ToString("0000") + "_c" + (c + 1).ToString("00") + ".png");
                            cb.Save(cells[c].Strip, ImageFormat.Png);
                            strips.Add(cells[c].Strip);
                        }
                    }
                    catch (Exception ex) { Log.Error("клетки бланка", ex); cells = new List<CellRow>(); }
                    cellsBy.Add(cells);
                }
                if (step != null) step(i + 1, Lng.T("Подготовка страниц: ") + (i + 1) + Lng.T(" из ") + pages.Count);
            }
            if (step != null) step(pages.Count, Lng.T("Распознаю текст…"));
            // Pages come first in the list and strips after them, so a single OCR run handles
            // both.
            List<string> files = new List<string>(pngs);
            files.AddRange(strips);
            // n counts strips too, so it is capped at pages.Count. For example, 3 pages with 4
            // strips show "3 of 3" once n reaches 3, and the bar stays within its range.
            WinOcr.Result res = WinOcr.Run(files, "ru,en", delegate(int n) { if (step != null) { int d2 = Math.Min(n, pages.Count); step(pages.Count + d2, Lng.T("Распознано страниц: ") + d2 + Lng.T(" из ") + pages.Count); } }, cancel);
            // A cancelled run or a null result is returned without reading any files.
            if (cancel() || res == null) return res;
            List<int> bad = new List<int>();
            for (int i = 0; i < pngs.Count; i++)
            {
                // A page that ran out of time gets an empty word list and its 1-based number goes
                // into Missed.
                bool timed = res.TimedOut != null && res.TimedOut.Contains(pngs[i]);
                List<OcrWord> mw = timed ? new List<OcrWord>() : WinOcr.Merge(
                    WinOcr.Read(pngs[i] + ".ru.txt", pxList[i]), WinOcr.Read(pngs[i] + ".en.txt", pxList[i]));
                // Apply replaces words in cell areas using CellText.
                if (!timed && i < cellsBy.Count) mw = CellGrid.Apply(mw, cellsBy[i], CellText, pxList[i]);
                words[pages[i]] = mw;
                if (timed) bad.Add(pages[i] + 1);
            }
            res.Missed = Unrecognized(bad);
            return res;
        }
    }

    /// <summary>
    /// Wrong separates a rejected password from a file that needs one, and the message is chosen to
    /// match.
    /// </summary>
    internal class PasswordException : Exception
    {
        public bool Wrong;
        public PasswordException(bool wrong) : base(wrong ? Lng.T("неверный пароль") : Lng.T("файл защищён паролем")) { Wrong = wrong; }
    }
}
