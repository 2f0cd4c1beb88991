/*
 * Builds a read-only dialog that shows the summary line followed by at most 28 non-empty report
 * lines, plus a note on how many were left out. The text box height follows the row count, the log
 * link and Close button sit below it, and Close serves as both the accept and the cancel button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Итог обработки горячей папки: сводка и первые строки отчёта, полностью — в журнале.
    internal class HotFolderResultForm : Form
    {
        public HotFolderResultForm(string summary, string report)
        {
            Text = Lng.T("Результат горячей папки");
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            // Splitting on both CR and LF with empty entries removed keeps CRLF line ends and
            // blank lines from producing empty rows; a null report gives no lines.
            string[] lines = (report ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int shown = Math.Min(28, lines.Length);
            var text = new StringBuilder(summary);
            for (int i = 0; i < shown; i++) text.AppendLine().Append(lines[i]);
            if (lines.Length > shown)
                text.AppendLine().Append(string.Format(Lng.T("… ещё {0}, полностью — в журнале"), lines.Length - shown));
            // Counts the summary, the shown lines and the note if present: a 40-line report gives
            // 1 + 28 + 1 = 30 rows, each 18 units high plus 8 in all, never below 42.
            int rows = 1 + shown + (lines.Length > shown ? 1 : 0);
            int W = App.S(720), m = App.S(16), y = App.S(14);
            int boxH = Math.Max(App.S(42), rows * App.S(18) + App.S(8));
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = App.Bar, ForeColor = App.Text,
                Text = text.ToString(), Bounds = new Rectangle(m, y, W - 2 * m, boxH)
            };
            Controls.Add(box);
            y += boxH + App.S(5);
            var log = new LinkLabel { Text = Lng.T("Открыть Горячая папка.log"), AutoSize = true,
                LinkColor = App.Accent, ActiveLinkColor = App.Accent, Location = new Point(m, y) };
            log.Click += (s, e) =>
            {
                try
                {
                    // Creates an empty log if none exists so notepad opens an existing file; the
                    // path is quoted to survive spaces, and any failure is ignored.
                    if (!File.Exists(HotFolder.NamesLog)) File.WriteAllText(HotFolder.NamesLog, "", Encoding.UTF8);
                    Process.Start("notepad.exe", "\"" + HotFolder.NamesLog + "\"");
                }
                catch { }
            };
            Controls.Add(log);
            var close = new Button { Text = Lng.T("Закрыть"), DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(W - m - App.S(100), y - App.S(4), App.S(100), App.S(30)) };
            Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;
            ClientSize = new Size(W, y + App.S(36));
        }
    }
}
