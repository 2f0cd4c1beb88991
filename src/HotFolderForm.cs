/*
 * Settings dialog for the hot folder. The constructor lays controls out from top to bottom with a
 * running y offset and fills them from HotFolder's current values. Apply writes the values back to
 * Cfg, creates or removes the scheduled task and restarts watching. The scheduled-task state is
 * not known when the form opens: a background thread queries it once the window handle exists, and
 * ApplySchedule sets the checkbox on the UI thread. Three flags keep that late answer and user
 * edits from overwriting each other. The process-now button saves the settings before it runs a
 * pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    internal class HotFolderForm : Form
    {
        public HotFolderForm()
        {
            Text = Lng.T("Горячая папка — ") + "Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            // W is the client width and x the side margin, so full-width controls are W - 2 * x
            // wide; y is the top of the next row, and every block below adds its row height to it.
            int W = App.S(560), x = App.S(20), y = App.S(16);
            // The lambda captures y, so each call places its label at the current y and then moves
            // y down by h; it returns the label so callers can change its font or color.
            Func<string, int, Label> txt = (t, h) => { var l = new Label { Text = t, AutoSize = false, ForeColor = App.Text, Bounds = new Rectangle(x, y, W - 2 * x, h) }; Controls.Add(l); y += h; return l; };
            txt(Lng.T("Положите PDF в папку — программа сама обработает их: готовые файлы появятся в подпапке «Готово», исходные — в «Исходные», файлы с ошибкой — в «Ошибки»."), App.S(44));
            y += App.S(6);
            txt(Lng.T("Папка:"), App.S(22)).Font = App.F(9.5f, FontStyle.Bold);
            folder.Text = HotFolder.Folder;
            folder.Bounds = new Rectangle(x, y, W - 2 * x - App.S(110), App.S(26));
            Controls.Add(folder);
            var browse = new Button { Text = Lng.T("Выбрать…"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - x - App.S(100), y - 1, App.S(100), App.S(28)) };
            browse.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = Lng.T("Папка, в которую будете класть PDF для обработки"), ShowNewFolderButton = true }) { if (Directory.Exists(folder.Text)) d.SelectedPath = folder.Text; if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath; } };
            Controls.Add(browse);
            y += App.S(38);
            txt(Lng.T("Что делать с каждым файлом:"), App.S(24)).Font = App.F(9.5f, FontStyle.Bold);
            ocr.Text = Lng.T("Распознать сканы — текст можно искать и копировать");
            ocr.Checked = HotFolder.Ocr;
            ocr.ForeColor = App.Text;
            ocr.Bounds = new Rectangle(x, y, W - 2 * x, App.S(24));
            Controls.Add(ocr);
            y += App.S(30);
            var slbl = new Label { Text = Lng.T("Сжать:"), ForeColor = App.Text, Bounds = new Rectangle(x, y + App.S(3), App.S(70), App.S(22)) };
            Controls.Add(slbl);
            shrink.DropDownStyle = ComboBoxStyle.DropDownList;
            shrink.Items.AddRange(new object[] { Lng.T("Не сжимать"), Lng.T("Слабое — без потери качества"),
                Lng.T("Среднее — для почты, СБИС, ЕИС"), Lng.T("Сильное — для тяжёлых сканов") });
            // The list has one more entry than there are compression levels: index 0 means no
            // compression and stands for level -1, so level 1 selects index 2; Apply subtracts the
            // one back.
            shrink.SelectedIndex = HotFolder.ShrinkLevel + 1;
            shrink.Bounds = new Rectangle(x + App.S(70), y, App.S(300), App.S(26));
            Controls.Add(shrink);
            y += App.S(34);
            gray.Text = Lng.T("Серый — как для суда и площадки");
            gray.Checked = HotFolder.Gray;
            gray.ForeColor = App.Text;
            gray.Bounds = new Rectangle(x, y, W - 2 * x, App.S(24));
            Controls.Add(gray);
            y += App.S(28);
            var mlbl = new Label { Text = Lng.T("Ужать до, МБ"), ForeColor = App.Text, Bounds = new Rectangle(x, y + App.S(3), App.S(110), App.S(22)) };
            Controls.Add(mlbl);
            // The stored value is capped at the maximum because NumericUpDown throws when Value is
            // outside Minimum..Maximum, so a stored 800 shows as 500.
            maxMb.Minimum = 0; maxMb.Maximum = 500; maxMb.Value = Math.Min(500, HotFolder.MaxMb);
            maxMb.Bounds = new Rectangle(x + App.S(116), y, App.S(70), App.S(26));
            Controls.Add(maxMb);
            var mhint = new Label { Text = Lng.T("0 — не ужимать по размеру"), ForeColor = App.TextDim, Bounds = new Rectangle(x + App.S(196), y + App.S(3), App.S(240), App.S(22)) };
            Controls.Add(mhint);
            y += App.S(32);
            nums.Text = Lng.T("Пронумеровать листы");
            nums.Checked = HotFolder.Number;
            nums.ForeColor = App.Text;
            nums.Bounds = new Rectangle(x, y, W - 2 * x, App.S(24));
            Controls.Add(nums);
            y += App.S(28);
            txt(Lng.T("Когда обрабатывать:"), App.S(24)).Font = App.F(9.5f, FontStyle.Bold);
            watch.Text = Lng.T("Сразу, пока программа открыта");
            watch.Checked = HotFolder.Watch;
            watch.ForeColor = App.Text;
            watch.Bounds = new Rectangle(x, y, W - 2 * x, App.S(24));
            Controls.Add(watch);
            y += App.S(28);
            sched.Text = Lng.T("И когда программа закрыта — каждые");
            // Starts unchecked because the real task state arrives later through ApplySchedule.
            sched.Checked = false;
            sched.ForeColor = App.Text;
            // Only user changes count as touched; ApplySchedule sets schedQuiet around its own
            // assignment so this handler ignores it.
            sched.CheckedChanged += (s, ev) => { if (!schedQuiet) schedTouched = true; };
            sched.Bounds = new Rectangle(x, y, App.S(290), App.S(24));
            Controls.Add(sched);
            every.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (int m in Minutes) every.Items.Add(m + Lng.T(" мин"));
            // If the stored value does not parse, mm stays 0. A value missing from Minutes, such
            // as 20, makes IndexOf return -1 and falls back to index 0, which is 5 minutes, while
            // 30 selects index 3.
            int mm; int.TryParse(Cfg.Get("ГорячаяМинут", "15"), out mm);
            every.SelectedIndex = Math.Max(0, Array.IndexOf(Minutes, mm));
            every.Bounds = new Rectangle(x + App.S(292), y - 1, App.S(100), App.S(26));
            Controls.Add(every);
            y += App.S(28);
            txt(App.Store ? Lng.T("В версии из Microsoft Store горячая папка работает только пока программа открыта.")
                          : Lng.T("Расписание — через Планировщик заданий Windows, пока вы вошли в систему; окно программы при этом не открывается."), App.S(36)).ForeColor = App.TextDim;
            y += App.S(6);
            // Hiding these controls rather than skipping them keeps the layout the same; Apply
            // never touches the schedule when App.Store is set.
            if (App.Store) { sched.Visible = false; every.Visible = false; }
            result.ForeColor = App.TextDim;
            result.Text = Lng.T("состояние расписания неизвестно");
            result.Bounds = new Rectangle(x, y, W - 2 * x, App.S(40));
            Controls.Add(result);
            y += App.S(44);
            var now = new Button { Text = Lng.T("Обработать сейчас"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(x, y, App.S(160), App.S(32)) };
            var open = new Button { Text = Lng.T("Открыть папку"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(x + App.S(168), y, App.S(130), App.S(32)) };
            var save = new Button { Text = Lng.T("Сохранить"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - x - App.S(210), y, App.S(100), App.S(32)) };
            var close = new Button { Text = Lng.T("Закрыть"), DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - x - App.S(100), y, App.S(100), App.S(32)) };
            now.Click += (s, e) =>
            {
                // Settings are saved first so the pass uses what the dialog shows; if Apply fails,
                // its message is already in the result label.
                if (!Apply()) return;
                // ProcessOnce gets a cancellation check and a progress callback wired to the run;
                // its string result becomes the summary text.
                var done = Bg.Go<string>(this, Lng.T("Горячая папка"), Lng.T("Обрабатываю…"),
                    run => HotFolder.ProcessOnce(() => run.Cancelled, (i, n, caption) => run.Step(i, n, caption)));
                // A failure inside the background run is rethrown here on the UI thread instead of
                // being shown as a summary.
                if (done.Error != null) throw done.Error;
                string summary = (done.Cancelled ? Lng.T("Остановлено: ") : Lng.T("Готово: ")) + done.Value;
                result.Text = summary;
                using (var r = new HotFolderResultForm(summary, HotFolder.LastReport)) r.ShowDialog(this);
            };
            open.Click += (s, e) => { if (Directory.Exists(folder.Text)) { Support.Open(folder.Text); } };
            // The dialog closes with OK only when Apply succeeded; otherwise it stays open with
            // the error in the result label.
            save.Click += (s, e) => { if (Apply()) DialogResult = DialogResult.OK; };
            Controls.AddRange(new Control[] { now, open, save, close });
            CancelButton = close;
            ClientSize = new Size(W, y + App.S(48));
            // состояние задания — фоновым потоком, чтобы не задерживать форму
            HandleCreated += (s, ev) =>
            {
                // No schedule is offered when App.Store is set, so there is nothing to query.
                if (App.Store) return;
                var t = new System.Threading.Thread(() =>
                {
                    int code = HotFolder.QuerySchedule();
                    // BeginInvoke needs a live window handle, which is why the query starts from
                    // HandleCreated. If the form closed before the query returned, the call throws
                    // and the answer is dropped.
                    try { BeginInvoke((Action)(() => ApplySchedule(code))); } catch { }
                }) { IsBackground = true };
                t.Start();
            };
        }

        static readonly int[] Minutes = new int[] { 5, 10, 15, 30, 60 };
        /// <summary>
        /// schedKnown is true once a schedule query succeeded, schedQuiet marks a change of sched
        /// made by code, and schedTouched records that the user changed it.
        /// </summary>
        bool schedKnown = false, schedQuiet = false, schedTouched = false;
        readonly TextBox folder = new TextBox();
        readonly CheckBox ocr = new CheckBox();
        readonly CheckBox watch = new CheckBox();
        readonly CheckBox sched = new CheckBox();
        readonly CheckBox gray = new CheckBox();
        readonly CheckBox nums = new CheckBox();
        readonly ComboBox shrink = new ComboBox();
        readonly ComboBox every = new ComboBox();
        readonly NumericUpDown maxMb = new NumericUpDown();
        readonly Label result = new Label();

        void ApplySchedule(int code)
        {
            // The answer can arrive after the form has been closed.
            if (IsDisposed) return;
            // A negative code means the state could not be determined; schedKnown stays false, so
            // Apply will not remove a task it never saw.
            if (code < 0) { result.Text = Lng.T("состояние расписания неизвестно"); return; }
            schedKnown = true;
            // Code 0 means a task exists. The box is updated only if the user has not changed it
            // yet, so a late answer cannot override their choice.
            if (!schedTouched) { schedQuiet = true; sched.Checked = code == 0; schedQuiet = false; }
            // Clears only the placeholder, keeping any message written meanwhile by Apply or a
            // processing run.
            if (result.Text == Lng.T("состояние расписания неизвестно")) result.Text = "";
        }

        bool Apply()
        {
            string p = folder.Text.Trim();
            if (p.Length == 0) { result.Text = Lng.T("Выберите папку."); return false; }
            // CreateDirectory also succeeds when the folder already exists, so this doubles as an
            // access check on the entered path.
            try { Directory.CreateDirectory(p); }
            catch (Exception e) { result.Text = Lng.T("Папка недоступна: ") + e.Message; return false; }
            Cfg.Set("ГорячаяПапка", p);
            Cfg.Set("ГорячаяРаспознать", ocr.Checked ? "1" : "0");
            Cfg.Set("ГорячаяСжать", (shrink.SelectedIndex - 1).ToString());
            Cfg.Set("ГорячаяСерый", gray.Checked ? "1" : "0");
            Cfg.Set("ГорячаяМаксМБ", ((int)maxMb.Value).ToString());
            Cfg.Set("ГорячаяНомера", nums.Checked ? "1" : "0");
            Cfg.Set("ГорячаяСледить", watch.Checked ? "1" : "0");
            // Math.Max maps a SelectedIndex of -1 (nothing selected) to the first entry instead of
            // indexing out of range.
            Cfg.Set("ГорячаяМинут", Minutes[Math.Max(0, every.SelectedIndex)].ToString());
            // горячая папка только пока программа открыта — расписание для версии из магазина не предлагается
            if (!App.Store)
            {
                // All settings are already written before scheduling is attempted, so a failure
                // here leaves them saved but skips StartWatch and keeps the dialog open. An
                // unchecked box removes the task only when schedKnown is true, because the
                // unchecked default would otherwise delete a task whose state was never read.
                if (sched.Checked) { if (!HotFolder.Schedule(Minutes[Math.Max(0, every.SelectedIndex)])) { result.Text = Lng.T("Не удалось создать задание в Планировщике Windows."); return false; } }
                else if (schedKnown) HotFolder.Unschedule();
            }
            // Reached on every successful Apply, from both Save and the process-now button.
            HotFolder.StartWatch();
            return true;
        }
    }
}
