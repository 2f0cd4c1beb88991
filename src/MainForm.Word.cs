/*
 * Exports the open document to a .docx: a dialog chooses the pages and whether to recognise text
 * on scanned pages first, a save dialog picks the target, and the conversion runs through Bg.Go
 * with per-page progress. The result counts go to the status line and to a message that offers to
 * open the file. Small nested helper types sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    internal partial class MainForm : Form
    {
        // Сохранение в Word: диалоговое окно, выбранное распознавание, имя файла, конвертация
        private void SaveToWord()
        {
            if (doc == null)
            {
                return;
            }
            // Pages with no text layer; their count is shown in the dialog, and they are the only
            // candidates for recognition.
            List<int> scans = doc.PagesWithoutText();
            WordOptions wo;
            bool ocrFirst;
            using (WordForm dlg = new WordForm(doc.Count, view.CurrentPage, scans.Count))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                wo = dlg.Options;
                ocrFirst = dlg.OcrFirst;
            }
            if (ocrFirst)
            {
                // Null Pages means the whole document, so every scanned page is recognised;
                // otherwise only scanned pages in the chosen set, e.g. scans 2, 5, 7 with chosen
                // pages 5, 7, 9 give 5 and 7.
                List<int> toOcr = wo.Pages == null ? scans : scans.FindAll(p => wo.Pages.Contains(p));
                if (toOcr.Count > 0)
                {
                    // Runs only when at least one page is left, and before the save dialog is
                    // shown.
                    RunOcr(false, null, toOcr);
                }
            }
            // The default name keeps the PDF's name with the .docx extension.
            string stem = Path.GetFileNameWithoutExtension(doc.Path);
            string outFile;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = Lng.T("Документ Word (*.docx)|*.docx");
                dlg.Title = Lng.T("Сохранить в Word");
                dlg.FileName = stem + ".docx";
                try
                {
                    // An unusable document path makes this throw; the dialog then opens in its
                    // default folder.
                    dlg.InitialDirectory = Path.GetDirectoryName(doc.Path);
                }
                catch
                {
                }
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                outFile = dlg.FileName;
            }
            // The callback's page index is zero-based, so n 0 with total 12 shows as Страница 1 из
            // 12.
            Bg.Box<WordResult> done = Bg.Go(this, Lng.T("Сохранить в Word"), Lng.T("Готовлю документ Word…"), run => PdfToWord.Convert(doc, outFile, wo, (n, total) => run.Step(n, total, string.Format(Lng.T("Страница {0} из {1}…"), n + 1, total))));
            // Cancellation is checked before the error, so a stopped run is reported as stopped,
            // not as a failure.
            if (done.Cancelled)
            {
                Status(Lng.T("Сохранение в Word остановлено"));
                return;
            }
            if (done.Error != null)
            {
                Error("Не удалось сохранить в Word", done.Error);
                return;
            }
            WordResult wr = done.Value;
            // Tables, images and scanned pages are appended only when their count is above zero;
            // e.g. with no tables and 2 images only the images part follows the page count.
            string summary = Lng.T("Сохранено в Word: ") + Path.GetFileName(outFile) + " — " + wr.Pages + " " + ThumbList.Plural(wr.Pages, Lng.T("страница"), Lng.T("страницы"), Lng.T("страниц")) + (wr.Tables > 0 ? Lng.T(", таблиц ") + wr.Tables : "") + (wr.Images > 0 ? Lng.T(", картинок ") + wr.Images : "") + (wr.ScanPages > 0 ? Lng.T(", сканов картинкой ") + wr.ScanPages : "");
            Status(summary);
            // The question reuses the summary, so the message and the status line show the same
            // counts.
            if (MessageBox.Show(this, summary + Lng.T("\n\nОткрыть документ?"), "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    // ShellOpen opens the .docx in whatever program the system has for that
                    // type. A missing association ends in the catch below.
                    Support.ShellOpen(outFile);
                }
                catch (Exception ex)
                {
                    Error("Не удалось открыть документ", ex);
                }
            }
        }

        private class HeadItem
        {
            public int Page;
            public string Title;
            public override string ToString()
            {
                // Shows the zero-based Page as a one-based number, e.g. Page 0 becomes стр. 1.
                return Lng.T("стр. ") + (Page + 1) + " — " + Title;
            }
        }

        private class GlyphPlan
        {
            public bool Keep;
            public FontFace Sub;
            public string Note;
        }

        private class NoChange : Exception
        {
            public NoChange() : base("")
            {
            }
        }

        private class FolderHit
        {
            public string File;
            public int Page;
            public string Snip;
        }
    }
}
