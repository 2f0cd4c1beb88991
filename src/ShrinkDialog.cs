/*
 * Shows a modal dialog that estimates how much a PDF shrinks under each of three compression modes
 * and saves the chosen result. Checking a radio button, or first showing the form, calls Calc,
 * which stamps the run with a new runId and computes it on a background thread. The worker reports
 * page progress and the final Shrink.Result back through BeginInvoke, and any callback whose id no
 * longer matches runId is ignored. Only a finished, smaller result enables Save, which writes
 * last.Data to a user-chosen file and closes the dialog with OK, leaving SavedPath and OpenAfter
 * for the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>
    /// Уменьшение размера файла. Картинки внутри PDF пережимаются выбранным режимом,
    /// результат сохраняется в новый файл.
    ///
    /// Подсчёт идёт в фоновом потоке для выбранного режима. Потоку нельзя
    /// обращаться к элементам формы — они созданы в потоке интерфейса, — результат он
    /// доставляет через BeginInvoke, и событие закрытия формы обрывает всё, что не успело.
    /// </summary>
    class ShrinkDialog : Form
    {
        readonly RadioButton[] modes = new RadioButton[3];
        readonly Label result = new Label();
        readonly Button save = new Button();
        readonly CheckBox openAfter = new CheckBox();
        readonly byte[] src;
        readonly string srcPath;
        /// <summary>
        /// Result of the latest completed run; cleared at the start of every Calc so Save never
        /// writes a result from another mode.
        /// </summary>
        Shrink.Result last;
        /// <summary>
        /// runId is a generation counter: each Calc and the FormClosed handler increment it, and a
        /// worker touches the UI only while its captured id still equals it.
        /// </summary>
        int runId, lastMode = -1;
        public string SavedPath;
        public bool OpenAfter { get { return openAfter.Checked; } }

        public ShrinkDialog(byte[] data, string path)
        {
            src = data;
            srcPath = path;
            Text = Lng.T("Уменьшить размер файла — ") + "Construct PDF";
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            int W = App.S(560), pad = App.S(24), y = App.S(18);
            Label title = new Label { Text = Lng.T("Уменьшить размер файла"), Font = App.F(14f, FontStyle.Bold), AutoSize = true,
                Location = new Point(pad, y), ForeColor = App.Text };
            Controls.Add(title);
            y += App.S(44);
            Label hint = new Label
            {
                Text = "«" + Path.GetFileName(path) + Lng.T("» — сейчас ") + Shrink.Size(data.Length) + Lng.T(". Сжимаются картинки и сканы внутри PDF — на них приходится почти весь вес. Текстовый PDF сильно меньше не станет."),
                 Location = new Point(pad, y), Size = new Size(W - 2 * pad, App.S(42)), ForeColor = App.TextDim
            };
            Controls.Add(hint);
            y += App.S(50);
            // int.TryParse writes 0 on failure, so an unparsable stored value selects the first
            // mode; out-of-range values are clamped below, e.g. 7 becomes 2 and -3 becomes 0.
            int def = 1;
            int.TryParse(Cfg.Get("СжатиеРежим", "1"), out def);
            for (int i = 0; i < 3; i++)
            {
                // Copy of the loop variable so each handler captures its own mode index.
                int k = i;
                RadioButton rb = new RadioButton
                {
                    Text = Shrink.Names[i], Font = App.F(10f, FontStyle.Bold),
                    Location = new Point(pad, y), AutoSize = true, ForeColor = App.Text, Checked = i == Math.Max(0, Math.Min(2, def))
                };
                // Attached after Checked is set in the initializer, so the preselected button
                // starts no calculation during construction; the first run comes from Shown.
                // Unchecking also fires this event, hence the Checked test.
                rb.CheckedChanged += (s, e) => { if (rb.Checked) Calc(k); };
                modes[i] = rb;
                Controls.Add(rb);
                Label note = new Label
                {
                    Text = Shrink.Notes[i], Location = new Point(pad + App.S(22), y + App.S(26)),
                    Size = new Size(W - 2 * pad - App.S(22), App.S(36)), ForeColor = App.TextDim
                };
                Controls.Add(note);
                y += App.S(70);
            }
            result.Location = new Point(pad, y);
            result.Size = new Size(W - 2 * pad, App.S(46));
            result.Font = App.F(10.5f, FontStyle.Bold);
            result.ForeColor = App.Text;
            Controls.Add(result);
            y += App.S(50);
            openAfter.Text = Lng.T("Открыть сжатый файл во вкладке");
            openAfter.Checked = true;
            openAfter.AutoSize = true;
            openAfter.Location = new Point(pad, y);
            openAfter.ForeColor = App.Text;
            Controls.Add(openAfter);
            y += App.S(40);
            save.Text = Lng.T("Сохранить сжатый…");
            save.Size = new Size(App.S(190), App.S(34));
            save.FlatStyle = FlatStyle.Flat;
            save.BackColor = Theme.AccentOn;
            save.ForeColor = Color.White;
            save.Font = App.F(9.5f, FontStyle.Bold);
            save.FlatAppearance.BorderSize = 0;
            save.Location = new Point(W - pad - save.Width - App.S(110), y);
            save.Enabled = false;
            save.Click += (s, e) => Save();
            Button close = new Button
            {
                Text = Lng.T("Закрыть"), DialogResult = DialogResult.Cancel, Size = new Size(App.S(100), App.S(34)),
                 FlatStyle = FlatStyle.Flat, BackColor = App.Panel, ForeColor = App.Text
            };
            close.FlatAppearance.BorderColor = App.Line;
            close.Location = new Point(W - pad - close.Width, y);
            Controls.Add(save);
            Controls.Add(close);
            CancelButton = close;
            ClientSize = new Size(W, y + App.S(52));
            HandleCreated += delegate { Win11.StyleWindow(Handle); };
            // The first estimate starts only once the form is visible, so BeginInvoke has a window
            // handle to post to.
            Shown += delegate { Calc(Math.Max(0, Math.Min(2, def))); };
            // Bumping runId makes every in-flight worker stale, so its progress callback answers
            // false and its final UI update is skipped.
            FormClosed += delegate { runId++; };
        }

        void Calc(int mode)
        {
            int id = ++runId;
            lastMode = mode;
            last = null;
            save.Enabled = false;
            result.ForeColor = App.TextDim;
            result.Text = Lng.T("Считаю…");
            // The mode is stored at once, so it becomes the default next time even if nothing is
            // saved.
            Cfg.Set("СжатиеРежим", mode.ToString());
            new System.Threading.Thread(delegate ()
            {
                Shrink.Result r = null;
                Exception err = null;
                try
                {
                    r = Shrink.Run(src, mode, delegate (int p, int n)
                    {
                        // A superseded or closed run answers false here instead of queuing more
                        // progress text.
                        if (id != runId) return false;
                        // BeginInvoke throws once the window handle is gone, which the empty catch
                        // absorbs; the inner id check drops progress that arrives after a newer
                        // run started.
                        try { BeginInvoke(new Action(delegate { if (id == runId) result.Text = Lng.T("Считаю… страница ") + (p + 1) + Lng.T(" из ") + n; })); }
                        catch { }
                        return true;
                    });
                }
                catch (Exception ex) { err = ex; }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // Drops results from stale runs and from a form that is already disposed.
                        if (id != runId || IsDisposed) return;
                        if (err != null) { result.ForeColor = Color.Firebrick; result.Text = Lng.T("Не получилось: ") + err.Message; return; }
                        if (r == null) return;
                        last = r;
                        // Integer percentage: Before 1000 and After 400 give (600 * 100) / 1000 =
                        // 60; a zero Before yields 0 instead of dividing by zero.
                        long saved = r.Before > 0 ? (r.Before - r.After) * 100 / r.Before : 0;
                        result.ForeColor = App.Text;
                        if (r.After >= r.Before)
                            result.Text = Lng.T("Было ") + Shrink.Size(r.Before) + Lng.T(" → меньше не станет.\nКартинок: ") + r.Images + (r.Images == 0 ? Lng.T(" — в файле в основном текст.") : Lng.T(", они уже сжаты."));
                        else
                            result.Text = Lng.T("Было ") + Shrink.Size(r.Before) + Lng.T(" → станет ") + Shrink.Size(r.After) + "  (−" + saved + Lng.T(" %)\nПережато картинок: ") + r.Changed + Lng.T(" из ") + r.Images;
                        // Equal or larger output keeps Save off.
                        save.Enabled = r.After < r.Before;
                    }));
                }
                catch { }
            }) { IsBackground = true, Name = "CPDF-Shrink" }.Start();
        }

        void Save()
        {
            if (last == null) return;
            using (SaveFileDialog sf = new SaveFileDialog())
            {
                sf.Filter = Lng.T("Документ PDF (*.pdf)|*.pdf");
                sf.Title = Lng.T("Сохранить сжатый PDF");
                sf.FileName = Path.GetFileNameWithoutExtension(srcPath) + Lng.T(" (сжатый).pdf");
                // Proposes the source folder and the source name plus the translated suffix.
                sf.InitialDirectory = Path.GetDirectoryName(srcPath);
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                // A failed write shows the reason and returns, leaving the dialog open and
                // SavedPath unset.
                try { PdfDoc.WriteFileSafe(sf.FileName, last.Data); }
                catch (Exception ex) { MessageBox.Show(this, Lng.T("Не удалось сохранить.\n\nПричина: ") + ex.Message, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                SavedPath = sf.FileName;
                // Setting DialogResult closes the modal form; SavedPath is assigned first so the
                // caller can read it.
                DialogResult = DialogResult.OK;
            }
        }
    }
}
