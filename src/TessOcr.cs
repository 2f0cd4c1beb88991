/*
 * Runs Tesseract over a batch of page images and writes the recognized words next to each image.
 * The method also holds the theme-picker helpers and the fixed highlight and line colour tables.
 * Run prepares the language data, then starts one to three worker threads that share an index
 * counter. For each image, a worker converts it to a grayscale PGM, launches tesseract.exe on it,
 * waits with cancel and timeout checks, and turns the TSV output into a text file of L/W records.
 * ThemeCards paints one miniature window per theme, using colours that ThemeInfo.Palette reads by
 * briefly switching the global theme.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// Tesseract — движок распознавания для отсканированных страниц.
    /// Ставится вместе с программой в папку ocr\.
    /// </summary>
    internal static class TessOcr
    {
        /// <summary>
        /// Everything OCR-related is resolved from an "ocr" folder beside the running executable,
        /// not from the current directory.
        /// </summary>
        public static string Dir
        {
            get { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ocr"); }
        }
        // 64-битный процесс берёт 64-битный Tesseract, 32-битный — 32-битный
        public static string Exe
        {
            get
            {
                return Environment.Is64BitProcess
                    ? Path.Combine(Dir, "tesseract.exe")
                    : Path.Combine(Dir, "x86", "tesseract.exe");
            }
        }
        /// <summary>
        /// OCR counts as usable only when the executable for this bitness and both the Russian and
        /// English traineddata files exist; any exception during the checks, such as a path or
        /// access error, yields false.
        /// </summary>
        public static bool Available
        {
            get { try { return File.Exists(Exe) && File.Exists(Path.Combine(Dir, "tessdata", "rus.traineddata")) && File.Exists(Path.Combine(Dir, "tessdata", "eng.traineddata")); } catch { return false; } }
        }
        // чем распознавать; по умолчанию «авто»
        public static string Mode { get { return Cfg.Get("Распознавание", "авто"); } }
        /// <summary>Встроенный OCR Windows (Windows.Media.Ocr) есть только с Windows 10</summary>
        public static bool WindowsOcrPossible
        {
            get
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        // A missing key or value gives null, which fails the int test below, so
                        // older systems report false without throwing.
                        object v = k == null ? null : k.GetValue("CurrentMajorVersionNumber");
                        // реестр отдаёт старшую версию только с Windows 10
                        return v is int && (int)v >= 10;
                    }
                }
                catch { return false; }
            }
        }
        // картинка → 8-битный PGM в оттенках серого
        private static void SavePgm(string png, string pgm)
        {
            // The source is painted onto a white 24bpp canvas first, so transparent PNG pixels
            // become white instead of black, and every pixel ends up in a known B,G,R byte layout.
            using (Bitmap src = new Bitmap(png))
            using (Bitmap bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.DrawImageUnscaled(src, 0, 0); }
                int w = bmp.Width, h = bmp.Height;
                // Read-only lock is enough because pixels are only copied out; the finally block
                // below unlocks even if writing the file fails.
                System.Drawing.Imaging.BitmapData d = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try
                {
                    using (FileStream f = new FileStream(pgm, FileMode.Create, FileAccess.Write))
                    {
                        // Binary PGM (P5) header: width, height and a maximum gray value of 255,
                        // followed by exactly w bytes per row with no padding.
                        byte[] head = System.Text.Encoding.ASCII.GetBytes("P5\n" + w + " " + h + "\n255\n");
                        f.Write(head, 0, head.Length);
                        // The buffer is sized to Stride, not w*3, because each locked row may
                        // carry trailing padding; only the first w pixels are converted.
                        byte[] row = new byte[d.Stride];
                        byte[] line = new byte[w];
                        for (int y = 0; y < h; y++)
                        {
                            // The row offset is computed in 64-bit so that y*Stride cannot
                            // overflow on very tall or wide images.
                            Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), row, 0, d.Stride);
                            // 24bpp memory order is B,G,R, so offset +2 is red; weights 30/59/11
                            // sum to 100, so white (255,255,255) maps to 255 and pure red maps to
                            // 255*30/100 = 76.
                            for (int x = 0; x < w; x++)
                                line[x] = (byte)((row[x * 3 + 2] * 30 + row[x * 3 + 1] * 59 + row[x * 3] * 11) / 100);
                            f.Write(line, 0, w);
                        }
                    }
                }
                finally { bmp.UnlockBits(d); }
            }
        }
        // tsv → наши слова: «L» на каждую новую строку (блок/абзац/строка), «W» с координатами и текстом слова
        private static void TsvToWords(string tsv, string txt)
        {
            // group holds the block/paragraph/line key of the last word written, so an L marker is
            // emitted only when that key changes.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string group = null;
            // A missing TSV still produces an output file, which is then empty.
            if (File.Exists(tsv))
                foreach (string line in File.ReadAllLines(tsv, System.Text.Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // In Tesseract's TSV layout, level 5 rows are words, and column 11 is their
                    // text; the header row and page, block, paragraph and line rows are skipped by
                    // this test.
                    if (f.Length < 12 || f[0] != "5") continue;
                    string word = f[11].Trim();
                    if (word.Length == 0) continue;
                    string g = f[2] + "/" + f[3] + "/" + f[4];
                    if (g != group) { sb.Append("L\n"); group = g; }
                    // Columns 6 to 9 are Tesseract's left, top, width and height in pixels, copied
                    // as text without parsing.
                    sb.Append("W\t").Append(f[6]).Append('\t').Append(f[7]).Append('\t').Append(f[8]).Append('\t').Append(f[9]).Append('\t').Append(word).Append('\n');
                }
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(txt, sb.ToString(), new System.Text.UTF8Encoding(false));
        }
        /// <summary>
        /// Requires a non-empty list, since the working folder is taken from the first image; all
        /// images are assumed to sit in that folder, because the temporary PGM and TSV files are
        /// written there. The progress callback and the cancel callback are invoked on the worker
        /// threads, not on the caller's thread.
        /// </summary>
        public static WinOcr.Result Run(List<string> pngs, Action<int> progress, Func<bool> cancel)
        {
            WinOcr.Result res = new WinOcr.Result();
            string dir = Path.GetDirectoryName(pngs[0]);
            try
            {
                // The language files are copied into a "td" subfolder of the image folder, so
                // Tesseract can be given the short relative path td together with WorkingDirectory
                // = dir; existing copies are reused.
                string td = Path.Combine(dir, "td");
                Directory.CreateDirectory(td);
                foreach (string m in new string[] { "rus.traineddata", "eng.traineddata" })
                    if (!File.Exists(Path.Combine(td, m))) File.Copy(Path.Combine(Dir, "tessdata", m), Path.Combine(td, m), true);
            }
            catch (Exception ex) { res.Error = Lng.T("движок распознавания не подготовился: ") + ex.Message; return res; }
            // The interface language goes first in the -l list.
            string lang = Lng.En ? "eng+rus" : "rus+eng";
            // next starts at -1, so the first Interlocked.Increment hands out index 0 and each
            // image is claimed by exactly one thread.
            int next = -1, done = 0, failed = 0;
            string firstErr = null;
            // One core is left free and at most three Tesseract processes run at once: 8 cores
            // give 3 threads, 3 cores give 2, and 1 or 2 cores give 1.
            int threads = Math.Max(1, Math.Min(3, Environment.ProcessorCount - 1));
            if (!Environment.Is64BitProcess) threads = 1;     // 32-битный процесс — один поток
            List<Thread> ts = new List<Thread>();
            for (int th = 0; th < threads; th++)
                ts.Add(new Thread(() =>
                {
                    while (true)
                    {
                        int i = Interlocked.Increment(ref next);
                        // Cancellation is checked before each new image; a thread that sees it
                        // simply ends, without counting the image as done or failed.
                        if (i >= pngs.Count || cancel()) return;
                        string src = pngs[i];
                        string id = "t" + i.ToString("0000");                  // короткие имена: кириллица в параметрах tesseract не проходит
                        // --psm 7 treats the image as a single text line and the whitelist
                        // restricts output to digits; other images use --psm 3, fully automatic
                        // page segmentation.
                        bool digits = Path.GetFileName(src).Contains("_c");    // такие куски — одна строка, только цифры
                        try
                        {
                            SavePgm(src, Path.Combine(dir, id + ".pgm"));
                            // The output base name is id, so Tesseract writes id.tsv in dir;
                            // plain-text output is turned off.
                            ProcessStartInfo si = new ProcessStartInfo(Exe, id + ".pgm " + id + " --tessdata-dir td --dpi 300 -l " + lang + " --psm " + (digits ? "7 -c tessedit_char_whitelist=0123456789" : "3") + " -c tessedit_create_tsv=1 -c tessedit_create_txt=0");
                            si.UseShellExecute = false; si.CreateNoWindow = true; si.WorkingDirectory = dir;
                            si.RedirectStandardError = true; si.RedirectStandardOutput = true;   // вывод читаем и выбрасываем
                            bool timedOut = false;
                            using (Process p = Process.Start(si))
                            {
                                // The empty handlers, with asynchronous reading, keep draining
                                // stdout and stderr so the child cannot stall on a full pipe
                                // buffer.
                                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                                p.BeginErrorReadLine(); p.BeginOutputReadLine();
                                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                                int t0 = Environment.TickCount;
                                // The wait is polled every 200 ms so that cancel and the timeout
                                // are noticed while Tesseract runs.
                                while (!p.WaitForExit(200))
                                {
                                    // On cancel, the PGM is left in place, the TSV is not
                                    // converted and progress is not reported for this image.
                                    if (cancel()) { try { p.Kill(); } catch { } return; }
                                    // Subtracting int TickCount values stays correct across the
                                    // counter's wraparound for intervals this short; 180000 ms is
                                    // three minutes.
                                    if (Environment.TickCount - t0 >= 180000)          // зависший процесс: через 3 минуты снимаем
                                    {
                                        try { p.Kill(); } catch { }
                                        try { p.WaitForExit(3000); } catch { }         // kill асинхронен: даём снять lock с PGM
                                        timedOut = true; break;
                                    }
                                }
                                // A nonzero exit code is only remembered as a message; the image
                                // is not counted as failed, and its TSV is still converted below.
                                if (!timedOut && p.ExitCode != 0 && firstErr == null) firstErr = Lng.T("Tesseract: код ") + p.ExitCode;
                            }
                            // A timed-out image is reported through res.TimedOut and counted as
                            // failed; its PGM is not deleted and no text file is written.
                            if (timedOut)
                            {
                                lock (res.TimedOut) res.TimedOut.Add(src);
                                Interlocked.Increment(ref failed);
                            }
                            else
                            {
                                // The result goes next to the source image as src + ".ru.txt";
                                // only the PGM is removed afterwards, and the TSV stays in dir.
                                TsvToWords(Path.Combine(dir, id + ".tsv"), src + ".ru.txt");
                                try { File.Delete(Path.Combine(dir, id + ".pgm")); } catch { }
                            }
                        }
                        catch (Exception ex) { Interlocked.Increment(ref failed); if (firstErr == null) firstErr = ex.Message; }
                        // done counts every image that reached this point, including ones that
                        // threw, so the progress value runs up to pngs.Count unless work is
                        // cancelled.
                        progress(Interlocked.Increment(ref done));
                    }
                }) { IsBackground = true, Name = "CPDF-Tess" });
            // All threads are started before any join, so the call blocks until every worker has
            // finished or stopped for cancellation.
            foreach (Thread t in ts) t.Start();
            foreach (Thread t in ts) t.Join();
            // Error is set when every image failed, or when at least one finished and there were
            // failures with a message. Example: 10 images, one exception: failed = 1, done = 10,
            // so Error is set. With only a nonzero exit code and no failures, the message goes to
            // the log only.
            if (failed == pngs.Count || (done > 0 && firstErr != null && failed > 0)) res.Error = firstErr;
            Log.Write("распознавание Tesseract: картинок " + pngs.Count + ", ошибок " + failed + (res.TimedOut.Count > 0 ? ", предел 3 мин: " + res.TimedOut.Count : "") + (firstErr != null ? " (" + firstErr + ")" : ""));
            return res;
        }
    }

    internal static class ThemeInfo
    {
        /// <summary>Цветовая схема темы — для карточек выбора: фрагменты экрана, подобранные под эту тему</summary>
        public static Color[] Palette(string name, out bool dark)
        {
            // тема временно включается, цвета снимаются, затем прежние значения возвращаются
            Color panel = App.Panel, bar = App.Bar, back = App.Back, line = App.Line, hover = App.Hover, pressed = App.Pressed, text = App.Text, textDim = App.TextDim, input = App.Input;
            // Theme.Apply changes global App colours, so the current theme's state is captured
            // first and restored immediately after sampling.
            string oldName = App.ThemeName; bool oldDark = App.DarkTheme; bool oldBarDark = Theme.BarDark; Color oldAccent = App.Accent;
            Theme.Apply(name);
            // Index order that callers rely on: 0 Panel, 1 Bar, 2 Back, 3 Line, 4 Hover, 5 Text, 6
            // TextDim, 7 Input. Pressed is restored but not returned.
            Color[] res = new Color[] { App.Panel, App.Bar, App.Back, App.Line, App.Hover, App.Text, App.TextDim, App.Input };
            dark = App.DarkTheme; App.Panel = panel; App.Bar = bar; App.Back = back; App.Line = line; App.Hover = hover; App.Pressed = pressed; App.Text = text; App.TextDim = textDim; App.Input = input; App.ThemeName = oldName; App.DarkTheme = oldDark; Theme.BarDark = oldBarDark; App.Accent = oldAccent;   // палитру только смотрели: цвет выделения остаётся от прежней темы
            return res;
        }
        /// <summary>
        /// Any name not listed, including unknown ones, gets the evening description.
        /// </summary>
        public static string Note(string name)
        {
             switch (name) { case "Песочная": return Lng.T("Светлая песочная, по умолчанию"); case "Фирменная": return Lng.T("Красная верхняя панель Construct PDF"); case "Светлая": return Lng.T("Как Windows 11"); case "Серая": return Lng.T("Светло-серые панели"); case "Графитовая": return Lng.T("Тёмно-серые панели, спокойные для глаз"); case "Кремовая": return Lng.T("Тёплая «бумага», мягче для глаз"); default: return Lng.T("Для вечера"); }
        }
    }
    /// <summary>Карточки выбора темы: миниатюра окна в цветах темы, название и пояснение</summary>
    internal class ThemeCards : Control
    {
        /// <summary>
        /// Name of the highlighted theme; it is set by clicks and may also be assigned from outside
        /// before painting.
        /// </summary>
        public string Selected;
        /// <summary>
        /// Raised with the theme name on every click that lands on a card, even when it is already
        /// selected.
        /// </summary>
        public event Action<string> Picked;
        private int hover = -1;
        private readonly int gap;
        public ThemeCards()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = App.Bar; Cursor = Cursors.Hand;
            gap = App.S(14);
        }
        // одна колонка до 420 px, две после: в узком окне карточка растягивалась на всю ширину и стояла в одиночку
        private int Cols(int w) { return w < App.S(420) ? 1 : 2; }
        /// <summary>
        /// Width is split into equal columns after subtracting the gaps: with width 600 at scale 1
        /// and gap 14, each card is (600 - 14) / 2 = 293 px.
        /// </summary>
        private int CardW(int w) { int c = Cols(w); return (w - (c - 1) * gap) / c; }
        /// <summary>
        /// The preview is half the card width plus a fixed 48-pixel (scaled) label band: 293 px
        /// wide gives 146 + 48 = 194 px high.
        /// </summary>
        private int CardH(int w) { return (int)(CardW(w) * 0.5f) + App.S(48); }
        /// <summary>
        /// Height the control needs for a given width, for sizing its parent: rows round up, so 5
        /// names in 2 columns would give 3 rows, and gaps lie only between rows.
        /// </summary>
        public int Need(int w) { int c = Cols(w); int rows = (Theme.Names.Length + c - 1) / c; return rows * CardH(w) + (rows - 1) * gap + App.S(4); }
        private Rectangle Card(int i)
        {
            int c = Cols(Width), cw = CardW(Width), ch = CardH(Width);
            // Cards fill row by row: i % c is the column and i / c is the row.
            return new Rectangle((i % c) * (cw + gap), (i / c) * (ch + gap), cw, ch);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = -1;
            // Only a change of hovered card triggers a repaint, so mouse movement inside one card
            // does not redraw.
            for (int i = 0; i < Theme.Names.Length; i++) if (Card(i).Contains(e.Location)) h = i;
            if (h != hover) { hover = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Clicks in the gaps between cards hit nothing and change nothing.
            for (int i = 0; i < Theme.Names.Length; i++) if (Card(i).Contains(e.Location)) { Selected = Theme.Names[i]; if (Picked != null) Picked(Selected); Invalidate(); }
        }
        private static Pen RoundPen(Color c, float w) { return new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round }; }
        /// <summary>
        /// Each card calls ThemeInfo.Palette, which applies and then reverts a theme, so painting
        /// depends on Palette fully restoring global colours.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(App.Bar);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < Theme.Names.Length; i++)
            {
                string name = Theme.Names[i];
                bool dark;
                Color[] pal = ThemeInfo.Palette(name, out dark);
                Color pPanel = pal[0], pBar = pal[1], pBack = pal[2], pLine = pal[3], pText = pal[5], pTextDim = pal[6], pInput = pal[7];
                Rectangle card = Card(i);
                bool sel = name == Selected;
                // The preview occupies everything above the 48-pixel label band; for a 194 px card
                // that is 146 px, giving a title strip of 32 px and a toolbar of 35 px.
                int imgH = card.Height - App.S(48);
                Rectangle img = new Rectangle(card.X + 1, card.Y + 1, card.Width - 2, imgH);
                float line = Math.Max(2f, App.S(2.5f));
                // The card background uses the current theme's Input colour, not the previewed
                // theme's, so all cards sit consistently on the dialog.
                using (GraphicsPath cardPath = Win11.Round(new Rectangle(card.X, card.Y, card.Width - 1, card.Height - 1), App.S(8)))
                {
                    using (SolidBrush bg = new SolidBrush(App.Input)) g.FillPath(bg, cardPath);
                    // Clipping to the rounded outline keeps the preview's square fills from
                    // spilling past the card corners; it is reset before the label is drawn.
                    g.SetClip(cardPath);
                    int strip = (int)(imgH * 0.22f), fbH = (int)(imgH * 0.24f);
                    // Dark themes darken Back by 8 per channel, clamped at 0, for the title strip;
                    // light themes use their Line colour.
                    using (SolidBrush sb = new SolidBrush(dark ? Color.FromArgb(Math.Max(0, pBack.R - 8), Math.Max(0, pBack.G - 8), Math.Max(0, pBack.B - 8)) : pLine)) g.FillRectangle(sb, img.X, img.Y, img.Width, strip);
                    Rectangle tab = new Rectangle(img.X + img.Width / 14, img.Y + strip / 5, img.Width / 4, strip - strip / 5);
                    using (GraphicsPath cp = Win11.Round(new Rectangle(tab.X, tab.Y, tab.Width, tab.Height + App.S(6)), App.S(4)))
                    using (SolidBrush sb = new SolidBrush(pBar)) g.FillPath(sb, cp);
                    int ty = tab.Y + tab.Height / 2 + 1;
                    using (Pen pn = RoundPen(pText, line)) g.DrawLine(pn, tab.X + tab.Width / 6, ty, tab.Right - tab.Width / 6, ty);
                    using (Pen pn = RoundPen(pTextDim, line)) g.DrawLine(pn, tab.Right + img.Width / 12, ty, tab.Right + img.Width / 12 + img.Width / 5, ty);
                    Rectangle fb = new Rectangle(img.X, img.Y + strip, img.Width, fbH);
                    using (SolidBrush sb = new SolidBrush(pBar)) g.FillRectangle(sb, fb);
                    // Circle radius is a quarter of the toolbar height but at least 4 px; the pill
                    // and input box below are positioned in multiples of it.
                    int dotR = Math.Max(4, fbH / 4), midY = fb.Y + fb.Height / 2;
                    using (Pen pn = new Pen(pTextDim, Math.Max(1.5f, App.S(1.5f))))
                        for (int d = 0; d < 2; d++) g.DrawEllipse(pn, fb.X + img.Width / 20 + d * dotR * 3, midY - dotR, dotR * 2, dotR * 2);
                    Rectangle sel1 = new Rectangle(fb.X + img.Width / 20 + dotR * 7, midY - dotR, img.Width / 7, dotR * 2);
                    using (GraphicsPath cp = Win11.Round(sel1, dotR))
                    using (SolidBrush sb = new SolidBrush(Win11.ToolColorFor(Lng.T("редактировать"), dark))) g.FillPath(sb, cp);
                    Rectangle sel2 = new Rectangle(sel1.Right + img.Width / 18, midY - dotR - 1, img.Width / 3, dotR * 2 + 2);
                    using (GraphicsPath cp = Win11.Round(sel2, App.S(3)))
                    using (SolidBrush sb = new SolidBrush(pInput)) g.FillPath(sb, cp);
                    using (Pen pn = RoundPen(pTextDim, Math.Max(2f, App.S(2))))
                        g.DrawLine(pn, sel2.X + sel2.Height, midY, sel2.Right - sel2.Width / 4, midY);
                    using (Pen pn = new Pen(pText, Math.Max(1.5f, App.S(1.5f))))
                        for (int b = -1; b <= 1; b++) g.DrawLine(pn, fb.Right - img.Width / 14, midY + b * dotR * 0.7f, fb.Right - img.Width / 14 + dotR * 2, midY + b * dotR * 0.7f);
                    using (Pen pn = new Pen(pLine)) g.DrawLine(pn, fb.X, fb.Bottom - 1, fb.Right, fb.Bottom - 1);
                    Rectangle work = new Rectangle(img.X, fb.Bottom, img.Width, img.Bottom - fb.Bottom);
                    using (SolidBrush sb = new SolidBrush(pBack)) g.FillRectangle(sb, work);
                    Rectangle shadow = new Rectangle(work.Right - work.Width / 5, work.Y, work.Width / 5, work.Height);
                    using (SolidBrush sb = new SolidBrush(pPanel)) g.FillRectangle(sb, shadow);
                    // The right side panel shows up to two page thumbnails; the loop stops early
                    // when the next one would not fit, and only the first gets the accent outline.
                    for (int p = 0; p < 2; p++)
                    {
                        Rectangle pg = new Rectangle(shadow.X + shadow.Width / 4, shadow.Y + App.S(8) + p * ((int)(shadow.Width / 2 * 1.3f) + App.S(8)), shadow.Width / 2, (int)(shadow.Width / 2 * 1.3f));
                        if (pg.Bottom > work.Bottom) break;
                        using (SolidBrush sb = new SolidBrush(Color.White)) g.FillRectangle(sb, pg);
                        if (p == 0) using (Pen pn = new Pen(Theme.AccentOn, Math.Max(1.5f, App.S(1.5f)))) g.DrawRectangle(pn, pg.X - 2, pg.Y - 2, pg.Width + 3, pg.Height + 3);
                    }
                    // The central page is at most two thirds of the free width and no wider than
                    // 1.2 times the work height, then centred in that free space.
                    int pw = Math.Min((work.Width - shadow.Width) * 2 / 3, (int)(work.Height * 1.2f));
                    Rectangle page = new Rectangle(work.X + (work.Width - shadow.Width - pw) / 2, work.Y + App.S(8), pw, work.Height);
                    using (SolidBrush sb = new SolidBrush(Color.White)) g.FillRectangle(sb, page);
                    using (Pen pn = RoundPen(Color.FromArgb(160, 160, 160), Math.Max(1.5f, App.S(1.5f))))
                        for (int l = 0; l < 8; l++)
                        {
                            int ly = page.Y + App.S(10) + l * App.S(7);
                            // Text lines stop once they reach the bottom of the work area; every
                            // third line is shortened by a third of the page width.
                            if (ly > work.Bottom - 3) break;
                            g.DrawLine(pn, page.X + App.S(8), ly, page.Right - App.S(8) - (l % 3 == 2 ? page.Width / 3 : 0), ly);
                        }
                    // The label is drawn unclipped, in the dialog's own colours rather than the
                    // previewed theme's.
                    g.ResetClip();
                    Rectangle lab = new Rectangle(card.X + App.S(12), card.Y + imgH, card.Width - App.S(24), card.Height - imgH);
                    using (Pen pn = new Pen(App.Line)) g.DrawLine(pn, card.X, card.Y + imgH, card.Right, card.Y + imgH);
                    using (Font fn = App.F(10, FontStyle.Bold))
                        TextRenderer.DrawText(g, Lng.T(name), fn, new Rectangle(lab.X, lab.Y + App.S(6), lab.Width, App.S(20)), App.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    using (Font fn = App.F(8.5f))
                        TextRenderer.DrawText(g, (sel ? Lng.T("Выбрана ·") + " " : "") + Lng.T(ThemeInfo.Note(name)), fn, new Rectangle(lab.X, lab.Y + App.S(26), lab.Width, App.S(18)), sel ? Theme.AccentOn : App.TextDim, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    // The border is drawn last, over the preview: thick accent for the selected
                    // card, TextDim for the hovered one, Line otherwise.
                    using (Pen pn = new Pen(sel ? Theme.AccentOn : (i == hover ? App.TextDim : App.Line), sel ? App.S(2.5f) : App.S(1f))) g.DrawPath(pn, cardPath);
                }
            }
        }
    }

    /// <summary>
    /// Parallel tables: each colour matches the name with the same index, and each Kinds value
    /// matches KindNames at that index.
    /// </summary>
    internal static class Marks
    {
        public static readonly Color[] Colors = new Color[] { Color.FromArgb(255, 236, 61), Color.FromArgb(124, 229, 112), Color.FromArgb(255, 140, 198) };
        /// <summary>
        /// Lng.T runs once, when the class is first used, so these names keep the language active
        /// at that moment.
        /// </summary>
        public static readonly string[] Names = new string[] { Lng.T("Жёлтый"), Lng.T("Зелёный"), Lng.T("Розовый") };
        public static readonly Color[] LineColors = new Color[] { Color.FromArgb(220, 38, 38), Color.FromArgb(30, 90, 210), Color.FromArgb(30, 30, 30) };
        public static readonly string[] LineNames = new string[] { Lng.T("Красный"), Lng.T("Синий"), Lng.T("Чёрный") };
        /// <summary>
        /// Each value pairs with the KindNames entry at the same index.
        /// </summary>
        public static readonly int[] Kinds = new int[] { 9, 10, 12 };
        public static readonly string[] KindNames = new string[] { Lng.T("Выделить"), Lng.T("Подчеркнуть"), Lng.T("Зачеркнуть") };
    }
}
