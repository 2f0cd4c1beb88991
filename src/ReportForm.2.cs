/*
 * Shows a bug-report dialog that captures the first open window's screen image and the open
 * document's path while it is built, then lets the user describe the problem, give a reply address
 * and tick which attachments to include. A running vertical offset shared by two local helpers
 * lays the controls out top to bottom in call order. Pressing a button runs Go, which saves the
 * reply address, collects the ticked attachments through Files and either sends them through
 * Support or saves them as a folder. If sending fails, the user is offered the folder route
 * instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Отчёт об ошибке: пользователь описывает, что случилось, выбирает что приложить
    // (журнал, снимок окна, документ) и отправляет в поддержку.
    internal class ReportForm : Form
    {
        /// <summary>
        /// The form owns this bitmap and releases it in Dispose; it stays null when no window could
        /// be captured, which disables the screenshot option.
        /// </summary>
        private readonly Bitmap shot;       // снимок окна вызывающей программы
        /// <summary>
        /// Set only when the captured window is a MainForm, taken from its CurrentPath.
        /// </summary>
        private readonly string docPath;    // открытый файл (если есть)
        private readonly TextBox text = new TextBox();
        private readonly TextBox mail = new TextBox();
        private readonly CheckBox withLog = new CheckBox();
        private readonly CheckBox withShot = new CheckBox();
        private readonly CheckBox withHot = new CheckBox();
        private readonly CheckBox withDoc = new CheckBox();

        public ReportForm(string error)
        {
            Text = Lng.T("Сообщить об ошибке — ") + App.Name;
            AutoScaleMode = AutoScaleMode.None; Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(App.S(560), App.S(496));

            try
            {
                // The first open form is the one captured, because this dialog is still being
                // built and is not yet shown.
                Form back = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (back != null && back.Visible && back.WindowState != FormWindowState.Minimized)
                {
                    shot = new Bitmap(back.Width, back.Height);
                    // CopyFromScreen reads screen pixels at the window's position, so anything
                    // lying over that window ends up in the image too.
                    using (Graphics g = Graphics.FromImage(shot)) g.CopyFromScreen(back.Location, Point.Empty, back.Size);
                }
                MainForm mf = back as MainForm;
                if (mf != null) docPath = mf.CurrentPath;
            }
            catch { shot = null; }

            // x is the left margin, w the control width and y the running top edge; the lab and cb
            // closures capture y and advance it, so reordering their calls reorders the layout.
            int x = App.S(20), w = ClientSize.Width - 2 * x, y = App.S(16);
            Func<string, bool, Label> lab = delegate(string t, bool bold)
            {
                Label l = new Label(); l.Text = t; l.AutoSize = false; l.Location = new Point(x, y);
                l.Width = w; l.Height = App.S(bold ? 26 : 22);
                l.ForeColor = bold ? App.Text : App.TextDim;
                l.Font = App.F(bold ? 10.5f : 9f, bold ? FontStyle.Bold : FontStyle.Regular);
                Controls.Add(l); y += l.Height; return l;
            };
            lab(Lng.T("Что случилось?"), true);
            lab(Lng.T("Опишите, что вы делали и что пошло не так. Чем подробнее — тем быстрее исправим."), false);
            text.Multiline = true; text.ScrollBars = ScrollBars.Vertical;
            text.Location = new Point(x, y + App.S(4)); text.Size = new Size(w, App.S(130));
            text.BackColor = App.Input; text.ForeColor = App.Text; text.BorderStyle = BorderStyle.FixedSingle;
            // The program's message goes after two blank lines so the user's own description comes
            // first in the text.
            if (!string.IsNullOrEmpty(error)) text.Text = Lng.T("\r\n\r\n— Сообщение программы: ") + error;
            Controls.Add(text);
            y = text.Bottom + App.S(12);

            lab(Lng.T("Почта для ответа (необязательно)"), false);
            mail.Location = new Point(x, y + App.S(2)); mail.Width = w;
            mail.BackColor = App.Input; mail.ForeColor = App.Text; mail.BorderStyle = BorderStyle.FixedSingle;
            // The address is remembered under this key and written back at the start of Go, so it
            // is pre-filled the next time.
            mail.Text = Cfg.Get("ПочтаДляОтвета", "");
            Controls.Add(mail);
            y = mail.Bottom + App.S(14);

            Action<CheckBox, string, bool> cb = delegate(CheckBox c, string t, bool on)
            {
                c.Text = t; c.Checked = on; c.AutoSize = false;
                c.Location = new Point(x, y); c.Width = w; c.Height = App.S(26);
                c.ForeColor = App.Text; Controls.Add(c); y += c.Height;
            };
            cb(withLog, Lng.T("Приложить журнал программы (версия, Windows, ошибки — без содержимого документов)"), true);
            cb(withHot, Lng.T("Приложить журнал горячей папки (имена обработанных файлов)"), false);
            cb(withShot, Lng.T("Приложить снимок окна программы"), false); withShot.Enabled = shot != null;
            cb(withDoc, Lng.T("Приложить открытый документ (только если в нём нет секретных данных)"), false);
            // The option is available only if a path was captured and the file still exists when
            // the dialog opens.
            withDoc.Enabled = !string.IsNullOrEmpty(docPath) && File.Exists(docPath);

            Button ok = new Button(), save = new Button(), cancel = new Button();
            ok.Text = Lng.T("Отправить"); ok.Size = new Size(App.S(140), App.S(34)); ok.FlatStyle = FlatStyle.Flat;
            ok.BackColor = Theme.AccentOn; ok.ForeColor = Color.White; ok.Font = App.F(9.5f, FontStyle.Bold); ok.FlatAppearance.BorderSize = 0;
            save.Text = Lng.T("Сохранить на рабочий стол"); save.Size = new Size(App.S(210), App.S(34));
            save.FlatStyle = FlatStyle.Flat; save.BackColor = App.Panel; save.ForeColor = App.Text;
            cancel.Text = Lng.T("Отмена"); cancel.Size = new Size(App.S(100), App.S(34)); cancel.FlatStyle = FlatStyle.Flat;
            cancel.BackColor = App.Panel; cancel.ForeColor = App.Text; cancel.DialogResult = DialogResult.Cancel;
            // All three buttons share one row 50 units above the bottom: Send sits on the right
            // margin, Cancel to its left with a 10-unit gap, and Save on the left margin.
            int bt = ClientSize.Height - App.S(50);
            ok.Location = new Point(ClientSize.Width - x - ok.Width, bt);
            cancel.Location = new Point(ok.Left - App.S(10) - cancel.Width, bt);
            save.Location = new Point(x, bt);
            ok.Click += delegate { Go(false); };
            save.Click += delegate { Go(true); };
            Controls.Add(ok); Controls.Add(save); Controls.Add(cancel);
            // Esc then closes the dialog with DialogResult.Cancel.
            CancelButton = cancel;
            // The styling call needs the window handle, so it waits until the handle exists.
            HandleCreated += delegate { Win11.StyleWindow(Handle); };
        }

        // файлы, которые приложить
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>> Files()
        {
            // Entries are name and content pairs in a fixed order: program log, hot-folder log,
            // screenshot, document; each one appears only if its box is ticked.
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>> fs
                = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, byte[]>>();
            // The program log is system info plus the last 400 KB of the log, with hot-folder
            // file-name lines removed by StripHotNames.
            if (withLog.Checked)
                fs.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(Lng.T("Журнал.log"),
                    Encoding.UTF8.GetBytes(StripHotNames(Log.SystemInfo() + "\r\n\r\n" + Log.Tail(400 * 1024)))));
            if (withHot.Checked)
            {
                try
                {
                    string hl = HotFolder.NamesLog;
                    if (File.Exists(hl))
                    {
                        byte[] hb = File.ReadAllBytes(hl);
                        // Only the last 400 KB is kept; for example, a 500 KB file is copied from
                        // offset 102400 onward.
                        if (hb.Length > 400 * 1024) { byte[] tail = new byte[400 * 1024]; Buffer.BlockCopy(hb, hb.Length - tail.Length, tail, 0, tail.Length); hb = tail; }
                        fs.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(Lng.T("Горячая папка.log"), hb));
                    }
                }
                catch { }
            }
            if (withShot.Checked && shot != null)
            {
                using (MemoryStream ms = new MemoryStream()) { shot.Save(ms, System.Drawing.Imaging.ImageFormat.Png); fs.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(Lng.T("Снимок окна.png"), ms.ToArray())); }
            }
            if (withDoc.Checked && !string.IsNullOrEmpty(docPath))
            {
                // Documents over 25 MB (26214400 bytes) or ones that cannot be read are skipped
                // without telling the user.
                try { byte[] db = File.ReadAllBytes(docPath); if (db.Length <= 25 * 1024 * 1024) fs.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(Path.GetFileName(docPath), db)); } catch { }
            }
            return fs;
        }

        // в присоединяемые журналы — без имён файлов горячей папки (могут быть чужими)
        private static string StripHotNames(string text)
        {
            StringBuilder sb = new StringBuilder();
            // Splits on both CRLF and LF, then rejoins the kept lines with CRLF. For example, "a\n
            // ✔ x.pdf\nb" becomes "a\r\nb".
            foreach (string line in text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string t = line.TrimStart();
                // The leading whitespace is trimmed only for this test; a kept line is appended
                // unchanged.
                if (t.StartsWith("✔ ") || t.StartsWith("✖ ")) continue;   // «обработан/не получилось имя» — имена файлов
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append(line);
            }
            return sb.ToString();
        }

        private void Go(bool toDesktop)
        {
            // The address is stored before sending, so it is remembered even if sending fails.
            Cfg.Set("ПочтаДляОтвета", mail.Text.Trim());
            // Attachments are built once, so the send path and the fallback folder use the same
            // files.
            var files = Files();
            if (!toDesktop)
            {
                Cursor = Cursors.WaitCursor;
                string err; bool ok = Support.Send(text.Text.Trim(), mail.Text.Trim(), files, out err);
                Cursor = Cursors.Default;
                // On success the dialog closes with OK.
                if (ok)
                {
                    Log.Write("отчёт отправлен");
                    MessageBox.Show(this, Lng.T("Спасибо! Отчёт отправлен."), App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK; return;
                }
                // Answering No returns and leaves the dialog open with its contents intact.
                if (MessageBox.Show(this, Lng.T("Отправить не получилось (нет интернета или сайт недоступен).\n\nСохранить отчёт папкой на рабочий стол, чтобы отправить его на почту ") + Support.Mail + "?",
                    App.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            // Reached directly from the desktop button, or after the user agrees to the fallback.
            try
            {
                string folder = Support.SaveFolder(text.Text.Trim(), mail.Text.Trim(), files);
                // A failure to open the folder in Explorer is ignored, because the report is
                // already saved.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch { }
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show(this, Lng.T("Не удалось сохранить отчёт: ") + ex.Message, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Releases the captured bitmap along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && shot != null) shot.Dispose(); base.Dispose(disposing); }
    }
}
