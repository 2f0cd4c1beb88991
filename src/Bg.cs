using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    // Длительная работа вне окна: она идёт в фоновом потоке, пока видна полоска с кнопкой «Отмена».
    // Кнопка или Esc просят работу остановиться между шагами.
    static class Bg
    {
        public sealed class Run
        {
            /// <summary>
            /// The flag is volatile because the UI thread sets it while the worker thread reads it.
            /// </summary>
            internal volatile bool cancel;
            internal BgForm form;
            public bool Cancelled { get { return cancel; } }
            // Сообщает прогресс из рабочего потока и возвращает, можно ли ещё работать. Заголовок
            // меняет текст окна, пустой его не трогает, пока пользователь не нажал «Отмена».
            public bool Step(int done, int total) { return Step(done, total, caption: null); }
            public bool Step(int done, int total, string caption)
            {
                if (form != null) form.Report(done, total, caption);
                // The worker learns of cancellation only here or through Cancelled, so work that
                // never checks runs to the end.
                return !cancel;
            }
        }

        public sealed class Box<T> { public T Value; public Exception Error; public bool Cancelled; }

        // Выполняет work(run) в фоне; исключение OperationCanceledException считается отменой.
        public static Box<T> Go<T>(IWin32Window owner, string title, string start, Func<Run, T> work)
        {
            // ShowDialog blocks until the worker sets DialogResult, so Result is complete when it
            // is returned.
            using (var f = new BgForm<T>(title, start, work))
            {
                Control had = (owner as ContainerControl)?.ActiveControl;
                f.ShowDialog(owner);
                // The control that had the keyboard takes it back, where no window manager gives it.
                had?.Focus();
                return f.Result;
            }
        }
    }

    class BgForm : Form
    {
        protected BgForm()
        {
            Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = ControlBox = MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            // KeyPreview lets Esc reach the form's KeyDown even while a button has focus.
            KeyPreview = true;
        }

        readonly ProgressBar bar = new ProgressBar();
        readonly Label text = new Label();
        /// <summary>
        /// Once stopping is set, later captions never overwrite the stop message.
        /// </summary>
        volatile bool stopping;

        protected void Build(string title, string start, Bg.Run run)
        {
            Text = title + " — Construct PDF";
            run.form = this;
            int w = App.S(420), pad = App.S(16);
            text.Text = start; text.AutoEllipsis = true;
            text.Bounds = new Rectangle(pad, App.S(14), w - 2 * pad, App.S(36));
            Controls.Add(text);
            bar.Bounds = new Rectangle(pad, App.S(56), w - 2 * pad, App.S(18));
            Controls.Add(bar);
            var cancel = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(w - pad - App.S(124), App.S(86), App.S(124), App.S(30)) };
            cancel.Click += (s, e) => AskCancel(run, cancel);
            Controls.Add(cancel);
            ClientSize = new Size(w, App.S(128));
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { AskCancel(run, cancel); e.Handled = true; } };
        }

        void AskCancel(Bg.Run run, Button cancel)
        {
            run.cancel = true; stopping = true;
            cancel.Enabled = false; text.Text = Lng.T("Останавливаю…");
        }

        // Фоновый поток сообщает прогресс: пока у формы нет окна или она уже закрыта, сообщения пропускаются.
        internal void Report(int done, int total, string caption)
        {
            // BeginInvoke needs a window handle; reports sent before the form is shown are
            // dropped.
            if (!IsHandleCreated || IsDisposed) return;
            try
            {
                BeginInvoke(new Action(delegate() {
                    if (IsDisposed) return;
                    if (!stopping && !string.IsNullOrEmpty(caption)) text.Text = caption;
                    // A total of zero or less means the amount of work is unknown, so the bar
                    // switches to marquee.
                    if (total <= 0) { if (bar.Style != ProgressBarStyle.Marquee) bar.Style = ProgressBarStyle.Marquee; return; }
                    if (bar.Style != ProgressBarStyle.Continuous) bar.Style = ProgressBarStyle.Continuous;
                    // For example done 12 of total 10 shows full, and a negative done shows empty.
                    int max = Math.Max(1, total), val = done < 0 ? 0 : (done > max ? max : done);
                    // Значение нельзя выставить больше максимума, поэтому порядок: сперва при нужде ужать его
                    if (bar.Value > max) bar.Value = max;
                    if (bar.Maximum != max) bar.Maximum = max;
                    bar.Value = val;
                }));
            }
            catch (InvalidOperationException) { }   // окно успели закрыть между проверкой и вызовом
        }
    }

    class BgForm<T> : BgForm
    {
        public readonly Bg.Box<T> Result = new Bg.Box<T>();

        public BgForm(string title, string start, Func<Bg.Run, T> work)
        {
            var run = new Bg.Run();
            Build(title, start, run);
            Shown += delegate {
                new Thread(() => {
                    try { Result.Value = work(run); }
                    catch (OperationCanceledException) { run.cancel = true; }
                    catch (Exception ex) { Result.Error = ex; }
                    // An error wins over cancellation, so Cancelled and Error are never both set.
                    Result.Cancelled = run.cancel && Result.Error == null;
                    // Setting DialogResult on the UI thread closes the modal dialog; if the form
                    // is already gone, the result is left as it is.
                    try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(delegate() { if (!IsDisposed) DialogResult = DialogResult.OK; })); }
                    catch (InvalidOperationException) { }
                }) { IsBackground = true, Name = "CPDF-Bg" }.Start();
            };
        }
    }
}
