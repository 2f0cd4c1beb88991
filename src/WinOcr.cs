/*
 * Turns a batch of PNG images into per-language word files and reads them back as OCR words in PDF
 * units. Run picks the engine: Tesseract through TessOcr, or the Windows OCR API driven by the
 * embedded PowerShell script. It falls back to Tesseract when the Windows path reports a missing
 * prerequisite or writes no output for the first language. The script and the C# side share a
 * status-line protocol on standard output and one text file per image and language, named
 * <image>.<tag>.txt, which Read parses. Merge then combines the Russian and English readings line
 * by line, using the English reading where the Russian one looks like misread Latin text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace PdfEditor
{
    /// <summary>
    /// Script takes -List, -Lang, -Mode and -PageMs. For each non-empty path in the list file it
    /// decodes the image and writes one .&lt;tag&gt;.txt per created engine, with an "L" line per
    /// text line and tab-separated "W" lines of x, y, width, height and text in image pixels. It
    /// prints OK n, ERR n message or TIMEOUT n per file, NOLANG or NOEXTRA for missing languages,
    /// and NOWINRT when WinRT types fail to load. Each file gets PageMs milliseconds across all its
    /// awaits, or 120000 when PageMs is below 1000.
    /// </summary>
    internal static class WinOcr
    {
        // Распознавание текста через WinRT-API «Windows.Media.Ocr» (Windows 10/11).
        public const string Script = @"param([string]$List, [string]$Lang, [string]$Mode, [int]$PageMs)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
try {
  Add-Type -AssemblyName System.Runtime.WindowsRuntime
  $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
  $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
  $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
  $null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime]
} catch { Write-Output ('NOWINRT ' + $_.Exception.Message); exit 2 }
$asTaskGeneric = ([System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' })[0]
$script:ocrPageMs = 120000
if ($PageMs -ge 1000) { $script:ocrPageMs = $PageMs }
$script:ocrWatch = $null
$script:ocrTimed = $false
function Await($op, [Type]$type) {
  $t = $asTaskGeneric.MakeGenericMethod($type).Invoke($null, @($op))
  $ms = -1
  if ($null -ne $script:ocrWatch) {
    $ms = $script:ocrPageMs - [int]$script:ocrWatch.ElapsedMilliseconds
    if ($ms -lt 1) { $script:ocrTimed = $true; throw 'TIMEOUT' }
  }
  if (-not $t.Wait($ms)) { $script:ocrTimed = $true; throw 'TIMEOUT' }
  $t.Result
}
if ($Mode -eq 'langs') {
  foreach ($l in [Windows.Media.Ocr.OcrEngine]::AvailableRecognizerLanguages) { Write-Output ('LANG ' + $l.LanguageTag) }
  exit 0
}
$engines = @()
$have = @(); foreach ($l in [Windows.Media.Ocr.OcrEngine]::AvailableRecognizerLanguages) { $have += $l.LanguageTag }
$first = $true
foreach ($tag in $Lang.Split(',')) {
  $language = New-Object Windows.Globalization.Language($tag)
  $e = $null
  if ([Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($language)) { $e = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($language) }
  if ($e -eq $null) {
    if ($first) { Write-Output ('NOLANG ' + ($have -join ',')); exit 3 }
    Write-Output ('NOEXTRA ' + $tag)
  } else { $engines += ,@($tag, $e) }
  $first = $false
}
$inv = [Globalization.CultureInfo]::InvariantCulture
$n = 0
foreach ($f in [IO.File]::ReadAllLines($List, [Text.Encoding]::UTF8)) {
  if ($f.Length -eq 0) { continue }
  $n++
  try {
    $script:ocrWatch = [Diagnostics.Stopwatch]::StartNew()
    $script:ocrTimed = $false
    $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($f)) ([Windows.Storage.StorageFile])
    $stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    $dec = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $bmp = Await ($dec.GetSoftwareBitmapAsync([Windows.Graphics.Imaging.BitmapPixelFormat]::Bgra8, [Windows.Graphics.Imaging.BitmapAlphaMode]::Premultiplied)) ([Windows.Graphics.Imaging.SoftwareBitmap])
    foreach ($pair in $engines) {
      $res = Await ($pair[1].RecognizeAsync($bmp)) ([Windows.Media.Ocr.OcrResult])
      $sb = New-Object System.Text.StringBuilder
      foreach ($line in $res.Lines) {
        $null = $sb.Append(""L`n"")
        foreach ($w in $line.Words) {
          $r = $w.BoundingRect
          $null = $sb.Append([string]::Format($inv, ""W`t{0}`t{1}`t{2}`t{3}`t{4}`n"", $r.X, $r.Y, $r.Width, $r.Height, $w.Text))
        }
      }
      [IO.File]::WriteAllText($f + '.' + $pair[0] + '.txt', $sb.ToString(), (New-Object Text.UTF8Encoding($false)))
    }
    $bmp.Dispose(); $stream.Dispose()
    Write-Output ('OK ' + $n)
  } catch {
    if ($script:ocrTimed) { Write-Output ('TIMEOUT ' + $n) } else { Write-Output ('ERR ' + $n + ' ' + $_.Exception.Message) }
  }
}
exit 0
";
        /// <summary>
        /// RunWindows checks that this file exists before starting it.
        /// </summary>
        public static string PowerShell
        {
            get { return Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"); }
        }
        /// <summary>
        /// Result of one run: Error keeps the first reported failure, and the flags tell which
        /// prerequisite was missing.
        /// </summary>
        public class Result
        {
            public string Error;
            public bool NoLang = false;             // пакет распознавания ru/en не установлен
            public bool NoWinRT = false;            // нет WinRT/PowerShell (Server Core)
            public bool NoEnglish = false;          // ru установлен, en – нет
            public string Missed;                   // номера нераспознанных страниц
            public string Have = "";                // установленные теги (для сообщения)
            public List<string> TimedOut = new List<string>();   // файлы, не распознанные за отведённое время
        }

        /// <summary>
        /// pngs must be non-empty, because the list file and the script are written in the folder
        /// of the first image. progress gets the running count of finished files, and cancel is
        /// polled.
        /// </summary>
        public static Result Run(List<string> pngs, string lang, Action<int> progress, Func<bool> cancel)
        {
            Result res = new Result();
            string dir = Path.GetDirectoryName(pngs[0]);
            string list = Path.Combine(dir, "list.txt");
            string ps1 = Path.Combine(dir, "ocr.ps1");
            File.WriteAllLines(list, pngs.ToArray(), new UTF8Encoding(false));
            // With CPDF_OCR_FAKE=1 no engine runs: it waits up to 1200 sleeps of 100 ms, about two
            // minutes, per file for its .ru.txt to appear, and reports progress either way.
            if (System.Environment.GetEnvironmentVariable("CPDF_OCR_FAKE") == "1")
            {
                for (int i = 0; i < pngs.Count; i++)
                {
                    int waited = 0;
                    while (waited < 1200 && !File.Exists(pngs[i] + ".ru.txt"))
                    {
                        if (cancel()) return res;
                        Thread.Sleep(100);
                        waited++;
                    }
                    progress(i + 1);
                }
                return res;
            }
            string mode = TessOcr.Mode;
            bool t = TessOcr.Available;
            // Tesseract goes first when it is available and either chosen outright or not excluded
            // by "windows" mode while Windows OCR is impossible.
            if (t && (mode == "tesseract" || (mode != "windows" && !TessOcr.WindowsOcrPossible)))
                return TessOcr.Run(pngs, progress, cancel);
            // With neither engine usable, this is reported as NoWinRT with a message to reinstall.
            if (!t && !TessOcr.WindowsOcrPossible)
            {
                res.NoWinRT = true;
                res.Error = Lng.T("Не найдено распознавание из комплекта — переустановите программу");
                return res;
            }
            // For the English interface, English becomes the first language. The script then
            // requires English, and the fallback check below looks for .en.txt files.
            if (Lng.En && lang == "ru,en")
                lang = "en,ru";
            res = RunWindows(pngs, lang, progress, cancel, dir, list, ps1);
            // Tesseract takes over unless the mode is "windows" or the run was cancelled. It does
            // so when Windows reported no WinRT, no language, or wrote no first-language file for
            // any image; with "ru,en", for example, no image has a .ru.txt.
            if (t && mode != "windows" && !cancel() &&
                (res.NoWinRT || res.NoLang || !pngs.Exists(delegate(string f) { return File.Exists(f + "." + lang.Split(',')[0] + ".txt"); })))
            {
                Log.Write("распознавание Windows недоступно (" + (res.NoLang ? "нет языка" : res.Error) + ") — Tesseract");
                return TessOcr.Run(pngs, progress, cancel);
            }
            return res;
        }

        private static Result RunWindows(List<string> pngs, string lang, Action<int> progress, Func<bool> cancel,
            string dir, string list, string ps1)
        {
            Result res = new Result();
            // The script is rewritten on every run, with a UTF-8 byte-order mark.
            File.WriteAllText(ps1, Script, new UTF8Encoding(true));
            if (!File.Exists(PowerShell))
            {
                res.NoWinRT = true;
                res.Error = Lng.T("не найден Windows PowerShell (") + PowerShell + ")";
                return res;
            }
            // PageMs 120000 gives each image two minutes. lang is passed unquoted, so it must not
            // contain spaces.
            ProcessStartInfo psi = new ProcessStartInfo(PowerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + ps1 + "\" -List \"" + list + "\" -Lang " + lang + " -Mode ocr -PageMs 120000");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Matches the script, which sets the console output encoding to UTF-8.
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.WorkingDirectory = dir;
            using (Process pr = Process.Start(psi))
            {
                StringBuilder err = new StringBuilder();
                // Standard error is collected in the background under a lock and used only when
                // nothing else explains a failure.
                pr.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                pr.BeginErrorReadLine();
                int done = 0;
                // Reads status lines on a separate thread so the loop below can keep polling
                // cancel. OK, ERR and TIMEOUT each count one finished file, and only the first ERR
                // message is kept.
                Thread reader = new Thread(delegate()
                {
                    string l;
                    while ((l = pr.StandardOutput.ReadLine()) != null)
                    {
                        if (l.StartsWith("OK ") || l.StartsWith("ERR "))
                        {
                            done++;
                            progress(done);
                            if (l.StartsWith("ERR ") && res.Error == null) res.Error = l.Substring(4);
                        }
                        else if (l.StartsWith("TIMEOUT "))
                        {
                            int num;
                            // The script numbers the non-empty list lines from 1, so TIMEOUT 3
                            // marks pngs[2]. An out-of-range number is ignored but still counted
                            // as done.
                            if (int.TryParse(l.Substring(8).Trim(), out num) && num >= 1 && num <= pngs.Count)
                                lock (res.TimedOut) res.TimedOut.Add(pngs[num - 1]);
                            done++;
                            progress(done);
                        }
                        else if (l.StartsWith("NOLANG")) { res.NoLang = true; res.Have = l.Length > 7 ? l.Substring(7) : ""; }
                        else if (l.StartsWith("NOEXTRA")) res.NoEnglish = true;
                        else if (l.StartsWith("NOWINRT")) { res.NoWinRT = true; res.Error = l.Substring(7).Trim(); }
                    }
                });
                reader.IsBackground = true;
                reader.Start();
                // Checks every 200 ms so cancellation is noticed while PowerShell runs.
                while (!pr.WaitForExit(200))
                {
                    if (cancel())
                    {
                        // After a kill the reader thread is given up to 3 s to read to the end of the
                        // closed stream, then the result is returned as it is.
                        try { pr.Kill(); } catch { }
                        reader.Join(3000);
                        return res;
                    }
                }
                // Gives the reader up to 3 s to take the remaining output after exit.
                reader.Join(3000);
                // If no file finished and no flag or error was set, it uses the standard error
                // text, or else a message with the process exit code.
                if (done == 0 && !res.NoLang && !res.NoWinRT && res.Error == null)
                {
                    string e;
                    lock (err) e = err.ToString().Trim();
                    res.Error = e.Length > 0 ? e : Lng.T("распознавание Windows не ответило (код ") + pr.ExitCode + ")";
                }
            }
            return res;
        }

        // Читает распознанные слова в PDF-единицах (px – пикселей изображения на пункт).
        public static List<OcrWord> Read(string txt, float px)
        {
            // A missing file gives an empty list, for example for an image that timed out.
            List<OcrWord> words = new List<OcrWord>();
            if (!File.Exists(txt)) return words;
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Counts "L" markers, so words of the first text line get 1; Merge groups words by
            // this number.
            int line = 0;
            foreach (string l in File.ReadAllLines(txt, Encoding.UTF8))
            {
                if (l == "L") line++;
                else if (l.StartsWith("W\t"))
                {
                    string[] p = l.Split('\t');
                    float x, y, w, h;
                    // Lines with fewer than six fields or an unparsable number are skipped.
                    // Numbers use invariant culture, as the script writes them.
                    if (p.Length >= 6 && float.TryParse(p[1], System.Globalization.NumberStyles.Float, inv, out x)
                        && float.TryParse(p[2], System.Globalization.NumberStyles.Float, inv, out y)
                        && float.TryParse(p[3], System.Globalization.NumberStyles.Float, inv, out w)
                        && float.TryParse(p[4], System.Globalization.NumberStyles.Float, inv, out h))
                    {
                        // Fields after the fifth are joined back with tabs so text containing a
                        // tab survives. Blank text is dropped. Boxes are divided by px: with px 4,
                        // x 400 and width 80 become 100 and 20.
                        string text = string.Join("\t", p, 5, p.Length - 5).Trim();
                        if (text.Length > 0)
                            words.Add(new OcrWord { Text = text, Box = new RectangleF(x / px, y / px, w / px, h / px), Line = line });
                    }
                }
            }
            return words;
        }

        /// <summary>
        /// Needs at least one ASCII letter and no other letters; digits and punctuation don't
        /// count. "A4" is Latin, while "Aд" and "123" are not.
        /// </summary>
        private static bool Latin(string w)
        {
            bool any = false;
            foreach (char c in w)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) any = true;
                else if (char.IsLetter(c)) return false;
            }
            return any;
        }

        /// <summary>
        /// The Unicode Cyrillic block, U+0400 to U+04FF.
        /// </summary>
        private static bool Cyr(char c) { return (c >= 0x0400 && c <= 0x04FF); }

        /// <summary>
        /// A word longer than one character whose Cyrillic letters all come from this set counts as
        /// suspicious.
        /// </summary>
        private const string Look = "АВЕКМНОРСТХаеорсухіВЗЬ";

        /// <summary>
        /// A Russian reading is doubted if it mixes Latin and Cyrillic, uses only Look letters,
        /// contains one of the listed symbols, or has an uppercase letter right after a lowercase
        /// one. "ТеКст" is flagged by that last rule.
        /// </summary>
        private static bool Suspicious(string w)
        {
            bool lat = false, cyr = false, allLook = true, bad = false, camel = false;
            for (int i = 0; i < w.Length; i++)
            {
                char c = w[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) lat = true;
                if (Cyr(c))
                {
                    cyr = true;
                    if (Look.IndexOf(c) < 0) allLook = false;
                }
                if ("@$|{}\\<>#~^_".IndexOf(c) >= 0) bad = true;
                if (i > 0 && char.IsUpper(c) && char.IsLower(w[i - 1])) camel = true;
            }
            return (lat && cyr) || (cyr && allLook && w.Length > 1) || bad || camel;
        }

        // Объединяет RU- и EN-результаты одной строки: сомнительное слово (латиница в кириллице) заменяется латинским.
        public static List<OcrWord> Merge(List<OcrWord> ru, List<OcrWord> en)
        {
            // If either reading is empty, the other is returned unchanged.
            if (en.Count == 0) return ru;
            if (ru.Count == 0) return en;
            List<OcrWord> words = new List<OcrWord>();
            // Russian words grouped by line number and walked in ascending order; the output
            // follows that order.
            SortedDictionary<int, List<OcrWord>> lines = new SortedDictionary<int, List<OcrWord>>();
            foreach (OcrWord w in ru)
            {
                List<OcrWord> l;
                if (!lines.TryGetValue(w.Line, out l)) lines[w.Line] = l = new List<OcrWord>();
                l.Add(w);
            }
            foreach (KeyValuePair<int, List<OcrWord>> kv in lines)
            {
                List<OcrWord> row = kv.Value;
                // The line's band is the union of its Russian boxes. English words whose centre
                // lies inside it, with 2 units of slack left and right, count as the same line.
                RectangleF band = row[0].Box;
                foreach (OcrWord w in row) band = RectangleF.Union(band, w.Box);
                List<OcrWord> ew = new List<OcrWord>();
                foreach (OcrWord w in en)
                {
                    float cx = w.Box.X + w.Box.Width / 2, cy = w.Box.Y + w.Box.Height / 2;
                    if (cy >= band.Top && cy <= band.Bottom && cx >= band.Left - 2 && cx <= band.Right + 2) ew.Add(w);
                }
                int badCount = 0, latCount = 0;
                foreach (OcrWord w in row) if (Suspicious(w.Text)) badCount++;
                foreach (OcrWord w in ew) if (Latin(w.Text) || w.Text.IndexOf('@') >= 0) latCount++;
                // For example, 3 of 5 Russian words suspicious and 4 of 6 English words Latin: 6 ≥
                // 5 and 8 ≥ 6, so the English line replaces the Russian one.
                if (ew.Count > 0 && badCount * 2 >= row.Count && latCount * 2 >= ew.Count)
                {
                    // строка почти не распознана русским – берём английский вариант целиком (диагностика: в русском слишком много латиницы)
                    words.AddRange(ew);
                    continue;
                }
                foreach (OcrWord w in row)
                {
                    OcrWord best = null;
                    float bestOv = 0;
                    // Overlap is the intersection area over the larger box's area: a 10×10 Russian
                    // box fully covering a 10×8 English box gives 80/100 = 0.8.
                    foreach (OcrWord e in ew)
                    {
                        RectangleF inter = RectangleF.Intersect(w.Box, e.Box);
                        if (inter.IsEmpty) continue;
                        // The 0.001 floor avoids dividing by zero for empty boxes.
                        float ov = inter.Width * inter.Height / Math.Max(0.001f, Math.Max(w.Box.Width * w.Box.Height, e.Box.Width * e.Box.Height));
                        if (ov > bestOv) { bestOv = ov; best = e; }
                    }
                    // The English word wins only with overlap above 0.5, Latin text or an "@", and
                    // a suspicious Russian word; otherwise the Russian word stays.
                    words.Add(best != null && bestOv > 0.5f && (Latin(best.Text) || best.Text.IndexOf('@') >= 0) && Suspicious(w.Text) ? best : w);
                }
            }
            return words;
        }

        // Устанавливает пакеты распознавания ru-RU и en-US (с правами администратора).
        public static bool InstallLanguage(IWin32Window owner, string lang)
        {
            // Selects only the ru-RU and en-US OCR capabilities that are not yet installed.
            string cmd = "Get-WindowsCapability -Online | Where-Object { $_.Name -like 'Language.OCR*ru-RU*' -or $_.Name -like 'Language.OCR*en-US*' } | Where-Object { $_.State -ne 'Installed' } | Add-WindowsCapability -Online | Out-Null";
            try
            {
                // The runas verb with shell execute asks for elevation. The call blocks until the
                // elevated process exits, and only exit code 0 counts as success.
                ProcessStartInfo psi = new ProcessStartInfo(PowerShell, "-NoProfile -ExecutionPolicy Bypass -Command \"" + cmd + "\"");
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process pr = Process.Start(psi);
                if (pr == null) return false;
                pr.WaitForExit();
                return pr.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // Failing to start, such as a declined elevation prompt, shows a message and
                // returns false.
                MessageBox.Show(owner, Lng.T("Не удалось запустить установку: ") + ex.Message, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }
    }
}
