/*
 * Collects a problem description, an optional reply address and the attachments the user ticks,
 * then sends them with Support.Send or writes them with Support.SaveFolder. The constructor first
 * captures the first open form as a screenshot and reads its document path, and that state decides
 * which checkboxes are enabled. Files() builds the attachment list from the checkboxes each time
 * it is called. Go() sends the report; on HTTP 413 it retries without the document and then
 * without the screenshot, and on failure it offers to save to the desktop instead. The form owns
 * the screenshot bitmap and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    internal class ReportForm : Form
    {
        /// <summary>
        /// Window capture taken during construction. It stays null if there was no visible,
        /// non-minimized first form or if capturing threw, and Dispose releases it.
        /// </summary>
        private readonly Bitmap shot;
        /// <summary>
        /// Document path read once from the first open form. It is null unless that form is a
        /// MainForm.
        /// </summary>
        private readonly string docPath;
        private readonly TextBox text = new TextBox();
        private readonly TextBox mail = new TextBox();
        private readonly CheckBox withLog = new CheckBox();
        private readonly CheckBox withShot = new CheckBox();
        private readonly CheckBox withHot = new CheckBox();
        private readonly CheckBox withDoc = new CheckBox();

        public ReportForm(string error)
        {
            Text = Lng.T("Сообщить об ошибке — ") + "Construct PDF";
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(App.S(560), App.S(496));

            try
            {
                // Only the first entry of OpenForms is captured. This runs in the constructor,
                // before the dialog is shown, so the dialog itself cannot appear in the picture.
                Form owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (owner != null && owner.Visible && owner.WindowState != FormWindowState.Minimized)
                {
                    // The bitmap matches the whole window including its border, and CopyFromScreen
                    // reads screen pixels at the window's location, so anything covering the
                    // window on screen is captured too.
                    this.shot = new Bitmap(owner.Width, owner.Height);
                    using (Graphics g = Graphics.FromImage(this.shot))
                    {
                        g.CopyFromScreen(owner.Location, Point.Empty, owner.Size);
                    }
                }
                MainForm mw = owner as MainForm;
                if (mw != null)
                {
                    this.docPath = mw.CurrentPath;
                }
            }
            catch
            {
                // On any failure the screenshot checkbox ends up disabled because shot is null;
                // docPath keeps whatever was assigned before the throw.
                this.shot = null;
            }

            int pad = App.S(20);
            int inner = ClientSize.Width - 2 * pad;
            int y = App.S(16);

            // Places a label at the current y across the inner width and advances y by its height,
            // with bold headings taller than hints. The closure shares y with the code below, so
            // every later control continues the same vertical stack.
            Func<string, bool, Label> add = delegate(string t, bool bold)
            {
                Label l = new Label();
                l.Text = t;
                l.AutoSize = false;
                l.Location = new Point(pad, y);
                l.Width = inner;
                l.Height = App.S(bold ? 26 : 22);
                l.ForeColor = bold ? App.Text : App.TextDim;
                l.Font = App.F(bold ? 10.5f : 9f, bold ? FontStyle.Bold : FontStyle.Regular);
                Controls.Add(l);
                y += l.Height;
                return l;
            };

            add(Lng.T("Что случилось?"), true);
            add(Lng.T("Опишите, что вы делали и что пошло не так. Чем подробнее — тем быстрее исправим."), false);
            text.Multiline = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Location = new Point(pad, y + App.S(4));
            text.Size = new Size(inner, App.S(130));
            text.BackColor = App.Input;
            text.ForeColor = App.Text;
            text.BorderStyle = BorderStyle.FixedSingle;
            // A supplied error message is put after two blank lines, leaving the top of the box
            // free for the user's own description.
            if (!string.IsNullOrEmpty(error))
            {
                text.Text = Lng.T("\r\n\r\n— Сообщение программы: ") + error;
            }
            Controls.Add(text);
            y = text.Bottom + App.S(12);

            add(Lng.T("Почта для ответа (необязательно)"), false);
            mail.Location = new Point(pad, y + App.S(2));
            mail.Width = inner;
            mail.BackColor = App.Input;
            mail.ForeColor = App.Text;
            mail.BorderStyle = BorderStyle.FixedSingle;
            // Prefills the reply address saved under this key; Go writes the trimmed address back
            // on every send or save.
            mail.Text = Cfg.Get("ПочтаДляОтвета", "");
            Controls.Add(mail);
            y = mail.Bottom + App.S(14);

            // Stacks checkboxes the same way as labels. Only the program log is ticked by default.
            Action<CheckBox, string, bool> cb = delegate(CheckBox c, string txt, bool on)
            {
                c.Text = txt;
                c.Checked = on;
                c.AutoSize = false;
                c.Location = new Point(pad, y);
                c.Width = inner;
                c.Height = App.S(26);
                c.ForeColor = App.Text;
                Controls.Add(c);
                y += c.Height;
            };
            cb(withLog, Lng.T("Приложить журнал программы (версия, Windows, ошибки — без содержимого документов)"), true);
            cb(withHot, Lng.T("Приложить журнал горячей папки (имена обработанных файлов)"), false);
            cb(withShot, Lng.T("Приложить снимок окна программы"), false);
            // The screenshot option can only be used when a capture exists.
            withShot.Enabled = this.shot != null;
            cb(withDoc, Lng.T("Приложить открытый документ (только если в нём нет секретных данных)"), false);
            // The document option needs a path that still exists on disk when the dialog is built.
            withDoc.Enabled = !string.IsNullOrEmpty(docPath) && File.Exists(docPath);

            Button send = new Button();
            send.Text = Lng.T("Отправить");
            send.Size = new Size(App.S(140), App.S(34));
            send.FlatStyle = FlatStyle.Flat;
            send.BackColor = Theme.AccentOn;
            send.ForeColor = Color.White;
            send.Font = App.F(9.5f, FontStyle.Bold);
            send.FlatAppearance.BorderSize = 0;

            Button toFolder = new Button();
            toFolder.Text = Lng.T("Сохранить на рабочий стол");
            toFolder.Size = new Size(App.S(210), App.S(34));
            toFolder.FlatStyle = FlatStyle.Flat;
            toFolder.BackColor = App.Panel;
            toFolder.ForeColor = App.Text;

            Button cancel = new Button();
            cancel.Text = Lng.T("Отмена");
            cancel.Size = new Size(App.S(100), App.S(34));
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.BackColor = App.Panel;
            cancel.ForeColor = App.Text;
            cancel.DialogResult = DialogResult.Cancel;

            // All three buttons share one row 50 units above the bottom: send at the right edge,
            // cancel 10 units left of it, and the desktop button at the left margin.
            int bottom = ClientSize.Height - App.S(50);
            send.Location = new Point(ClientSize.Width - pad - send.Width, bottom);
            cancel.Location = new Point(send.Left - App.S(10) - cancel.Width, bottom);
            toFolder.Location = new Point(pad, bottom);

            send.Click += delegate { Go(false); };
            toFolder.Click += delegate { Go(true); };
            Controls.Add(send);
            Controls.Add(toFolder);
            Controls.Add(cancel);
            // Escape closes the dialog with DialogResult.Cancel.
            CancelButton = cancel;

            HandleCreated += delegate { Win11.StyleWindow(Handle); };
        }

        /// <summary>
        /// Returns name/content pairs for the boxes ticked at call time. The names matter: the 413
        /// retry in Go finds attachments to drop by comparing these keys.
        /// </summary>
        private List<KeyValuePair<string, byte[]>> Files()
        {
            List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
            if (withLog.Checked)
            {
                // System info plus the last 400 KB of the log, with processed-file lines removed,
                // so file names go out only through the hot-folder option.
                files.Add(new KeyValuePair<string,byte[]>(Lng.T("Журнал.log"),
                    Encoding.UTF8.GetBytes(StripHotNames(Log.SystemInfo() + "\r\n\r\n" + Log.Tail(400 * 1024)))));
            }
            if (withHot.Checked)
            {
                try
                {
                    string nl = HotFolder.NamesLog;
                    if (File.Exists(nl))
                    {
                        byte[] b = File.ReadAllBytes(nl);
                        // Keeps only the last 409600 bytes. For a 500000-byte file the copy starts
                        // at offset 90400.
                        if (b.Length > 400 * 1024)
                        {
                            byte[] t = new byte[400 * 1024];
                            Buffer.BlockCopy(b, b.Length - t.Length, t, 0, t.Length);
                            b = t;
                        }
                        files.Add(new KeyValuePair<string,byte[]>(Lng.T("Горячая папка.log"), b));
                    }
                }
                catch { }
            }
            if (withShot.Checked && shot != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    shot.Save(ms, ImageFormat.Png);
                    files.Add(new KeyValuePair<string,byte[]>(Lng.T("Снимок окна.png"), ms.ToArray()));
                }
            }
            if (withDoc.Checked && !string.IsNullOrEmpty(docPath))
            {
                try
                {
                    byte[] b = File.ReadAllBytes(docPath);
                    // Documents larger than 26214400 bytes are left out of the list, as are
                    // documents that fail to read; the user is not told.
                    if (b.Length <= 25 * 1024 * 1024)
                    {
                        files.Add(new KeyValuePair<string,byte[]>(Path.GetFileName(docPath), b));
                    }
                }
                catch { }
            }
            return files;
        }

        /// <summary>Убирает из журнала строки с именами обработанных файлов
        /// (начинаются с «✔ » или «✖ »).</summary>
        private static string StripHotNames(string text)
        {
            StringBuilder sb = new StringBuilder();
            // Splits on CRLF or LF and rejoins with CRLF. The marker test uses the trimmed line,
            // so indented "✔ " or "✖ " lines are also removed, while kept lines retain their
            // leading spaces. Empty lines before the first kept line disappear, because a
            // separator is only added once the builder has content.
            foreach (string line in text.Split(new string[]{"\r\n", "\n"}, StringSplitOptions.None))
            {
                string t = line.TrimStart();
                if (t.StartsWith("✔ ") || t.StartsWith("✖ ")) continue;
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append(line);
            }
            return sb.ToString();
        }

        /// <summary>
        /// With toDesktop true the network step is skipped and execution goes straight to saving
        /// the folder.
        /// </summary>
        private void Go(bool toDesktop)
        {
            // Saves the reply address before anything can fail, so it is remembered even if
            // sending fails.
            Cfg.Set("ПочтаДляОтвета", mail.Text.Trim());
            List<KeyValuePair<string, byte[]>> files = Files();

            if (!toDesktop)
            {
                Cursor = Cursors.WaitCursor;
                string err;
                bool ok = Support.Send(text.Text.Trim(), mail.Text.Trim(), files, out err);
                Cursor = Cursors.Default;
                string dropped = null;

                // Only an HTTP 413 error leads to retries with fewer files; any other error goes
                // straight to the save offer.
                if (!ok && err == "HTTP 413")
                {
                    // Отчёт слишком большой — по очереди убираем документ и снимок окна,
                    // журнал остаётся.
                    string bigName = withDoc.Checked && !string.IsNullOrEmpty(docPath)
                        ? Path.GetFileName(docPath) : null;
                    // Removal order is the document first, then the screenshot. The log is never
                    // removed, and a null entry for an unticked document is skipped.
                    string[] stripOrder = new string[] { bigName, Lng.T("Снимок окна.png") };

                    foreach (string drop in stripOrder)
                    {
                        if (drop == null) continue;
                        // Names absent from the current list cost no extra request.
                        if (!files.Exists(delegate(KeyValuePair<string, byte[]> kv){ return kv.Key == drop; })) continue;

                        List<KeyValuePair<string, byte[]>> smaller = files.FindAll(
                            delegate(KeyValuePair<string, byte[]> kv){ return kv.Key != drop; });
                        Cursor = Cursors.WaitCursor;
                        ok = Support.Send(text.Text.Trim(), mail.Text.Trim(), smaller, out err);
                        Cursor = Cursors.Default;
                        // Each removed name is appended, for example "report.pdf, " plus the
                        // screenshot name, even when the retry that followed also failed.
                        dropped = dropped == null ? drop : dropped + ", " + drop;
                        files = smaller;
                        // Stops at success or at an error other than 413; another 413 moves on to
                        // the next removal.
                        if (ok || err != "HTTP 413") break;
                    }
                    if (dropped != null) Log.Write("отчёт слишком большой — отправлен без: " + dropped);
                }

                // A send that succeeded only after removals tells the user which files were left
                // out and copies the support address to the clipboard.
                if (ok && dropped != null)
                {
                    Log.Write("отчёт отправлен");
                    MessageBox.Show(this, Lng.T("Спасибо! Отчёт отправлен, но без файла «") + dropped + Lng.T("» — он слишком большой для отправки через программу.\n\nЕсли он важен, пришлите его письмом на ") + "support@support.example" + Lng.T(" (адрес скопирован)."), "Construct PDF",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    try { Clipboard.SetText("support@support.example"); } catch { }
                    DialogResult = DialogResult.OK;
                    return;
                }

                if (ok)
                {
                    Log.Write("отчёт отправлен");
                    MessageBox.Show(this, Lng.T("Спасибо! Отчёт отправлен."), "Construct PDF",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    return;
                }

                // Rebuilds the full list so a saved folder also contains any attachments removed
                // during the 413 retries.
                files = Files();

                // An error starting with "HTTP " means the server answered; any other error,
                // including null, is reported as no connection.
                string why = err != null && err.StartsWith("HTTP ")
                    ? Lng.T("Сайт поддержки не принял отчёт (") + err + ")."
                    : Lng.T("Отправить не получилось (нет интернета или сайт недоступен).");
                DialogResult ask = MessageBox.Show(this,
                    why + Lng.T("\n\nСохранить отчёт папкой на рабочий стол, чтобы отправить его на почту ") + "support@support.example?",
                    "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Answering No returns with the dialog still open, so the user can edit the report
                // and try again.
                if (ask != DialogResult.Yes) return;
            }

            try
            {
                // Exceptions from saving are caught below and shown to the user; the dialog then
                // stays open.
                string folder = Support.SaveFolder(text.Text.Trim(), mail.Text.Trim(), files);
                // The path is quoted so Explorer opens folders whose names contain spaces. A
                // failure to open it does not stop the success message.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); }
                catch { }
                try { Clipboard.SetText("support@support.example"); }
                catch { }
                MessageBox.Show(this,
                    Lng.T("Отчёт сохранён папкой на рабочем столе (она открылась). Приложите файлы из неё к письму на ") + "support@support.example" + Lng.T(" — адрес уже скопирован, его можно вставить в поле «Кому»."),
                    "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lng.T("Не удалось сохранить отчёт: ") + ex.Message, "Construct PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The bitmap belongs to this form and is released only on an explicit dispose.
            if (disposing && shot != null) shot.Dispose();
            base.Dispose(disposing);
        }
    }
}
