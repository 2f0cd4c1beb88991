/*
 * Builds a modal dialog that searches the open document for the ticked categories of text, plus an
 * optional string the user types. Each hit is listed with a checkbox, and the ticked hits are
 * handed back through Chosen. Controls are placed top to bottom with a running y offset, so the
 * final client height follows from the last row. Find copies the control values and runs
 * RedactFind.Find through Bg.Go with a per-page progress callback. Apply closes with OK only when
 * at least one hit is ticked, so callers read Chosen after an OK result.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PdfEditor
{
    internal class RedactFindForm : Form
    {
        private readonly PdfDoc doc;
        /// <summary>
        /// One checkbox per entry of RedactFind.Names. Index k is passed to RedactFind.Find as
        /// ks[k], so this order must match Names.
        /// </summary>
        private readonly CheckBox[] kinds = new CheckBox[RedactFind.Names.Length];
        private readonly TextBox own = new TextBox();
        private readonly CheckedListBox list = new CheckedListBox();
        private readonly Label info = new Label();
        /// <summary>
        /// Results of the latest search. They are replaced by each search and emptied when a search
        /// is cancelled.
        /// </summary>
        private List<RedactFind.Hit> hits = new List<RedactFind.Hit>();
        /// <summary>
        /// Filled only by Apply, which clears it first, so repeated clicks never accumulate
        /// duplicates.
        /// </summary>
        public List<RedactFind.Hit> Chosen = new List<RedactFind.Hit>();

        public RedactFindForm(PdfDoc d)
        {
            doc = d;
            Text = Lng.T("Найти и закрасить — ") + "Construct PDF";
            Font = App.F(9.5f);
            BackColor = App.Bar;
            ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;

            // w is the client width, m the margin and y the running top edge. Every size goes
            // through App.S, and automatic scaling is off in the constructor.
            int w = App.S(640f), m = App.S(14f), y = App.S(14f);
            Controls.Add(new Label
            {
                Text = Lng.T("Что искать:"),
                Font = App.F(9.5f, FontStyle.Bold),
                Bounds = new Rectangle(m, y, App.S(200f), App.S(22f))
            });
            y += App.S(26f);
            for (int k = 0; k < kinds.Length; k++)
            {
                // Two columns: k % 2 picks the column and k / 2 the row, so k = 5 lands in the
                // right column, third row. The first four kinds start ticked.
                kinds[k] = new CheckBox
                {
                    Text = RedactFind.Names[k],
                    Checked = k < 4,
                    ForeColor = App.Text,
                    Bounds = new Rectangle(m + (k % 2) * App.S(300f), y + (k / 2) * App.S(26f), App.S(290f), App.S(24f))
                };
                Controls.Add(kinds[k]);
            }
            // Rows are rounded up: 5 kinds give (5 + 1) / 2 = 3 rows of 26 scaled pixels.
            y += ((kinds.Length + 1) / 2) * App.S(26f) + App.S(4f);
            Controls.Add(new Label
            {
                Text = Lng.T("Свой текст:"),
                Bounds = new Rectangle(m, y + App.S(3f), App.S(100f), App.S(22f))
            });
            own.Bounds = new Rectangle(m + App.S(104f), y, App.S(300f), App.S(26f));
            own.BackColor = App.Input;
            own.ForeColor = App.Text;
            Controls.Add(own);
            Button find = new Button
            {
                Text = Lng.T("Найти"),
                FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(m + App.S(414f), y - App.S(2f), App.S(110f), App.S(30f))
            };
            Controls.Add(find);
            y += App.S(36f);

            list.Bounds = new Rectangle(m, y, w - 2 * m, App.S(220f));
            list.BackColor = App.Input;
            list.ForeColor = App.Text;
            list.CheckOnClick = true;
            list.IntegralHeight = false;
            Controls.Add(list);
            y += App.S(226f);

            info.Bounds = new Rectangle(m, y, w - 2 * m, App.S(40f));
            info.ForeColor = App.TextDim;
            info.Text = Lng.T("Сканы сначала распознайте («Распознать текст») — иначе искать негде.\nЗакрашенное удаляется из файла по-настоящему: текст, картинка под плашкой, скрытый слой.");
            Controls.Add(info);
            y += App.S(46f);

            Button apply = new Button
            {
                Text = Lng.T("Закрасить отмеченное"),
                FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(w - m - App.S(320f), y, App.S(190f), App.S(32f))
            };
            Button cancel = new Button
            {
                Text = Lng.T("Отмена"),
                FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(w - m - App.S(124f), y, App.S(124f), App.S(32f))
            };
            Controls.Add(apply);
            Controls.Add(cancel);
            CancelButton = cancel;
            ClientSize = new Size(w, y + App.S(46f));

            find.Click += delegate
            {
                // The checkbox states and typed text are copied into locals first, so the search
                // delegate never reads the controls.
                bool[] ks = new bool[kinds.Length];
                for (int q = 0; q < ks.Length; q++) ks[q] = kinds[q].Checked;
                string ownText = own.Text;
                var run = Bg.Go(this, Lng.T("Найти и закрасить"), Lng.T("Ищу…"), delegate(Bg.Run rn)
                {
                    // Find reports zero-based page p of n; the label shows p + 1. The value
                    // returned by rn.Step is passed back to Find.
                    return RedactFind.Find(doc, ks, ownText,
                        delegate(int p, int n) { return rn.Step(p, n, string.Format(Lng.T("Страница {0} из {1}…"), p + 1, n)); });
                });
                // A cancelled search clears both the stored hits and the list, so results from an
                // earlier search cannot be applied.
                if (run.Cancelled)
                {
                    hits = new List<RedactFind.Hit>();
                    list.Items.Clear();
                    info.Text = Lng.T("Поиск остановлен");
                    return;
                }
                // A failure inside the background search is rethrown here, on the dialog's side.
                if (run.Error != null) throw run.Error;
                hits = run.Value;
                list.Items.Clear();
                // Every hit is added already ticked, and the list shows it through its ToString.
                // The user unticks what should stay visible.
                foreach (RedactFind.Hit h in hits) list.Items.Add(h, true);
                info.Text = hits.Count == 0
                    ? Lng.T("Ничего не найдено.")
                    : (Lng.T("Найдено: ") + hits.Count + Lng.T(". Снимите галочки с того, что закрашивать не нужно."));
            };

            apply.Click += delegate
            {
                Chosen.Clear();
                // The items are the Hit objects themselves, so they are cast back directly.
                foreach (object o in list.CheckedItems) Chosen.Add((RedactFind.Hit)o);
                if (Chosen.Count == 0)
                {
                    MessageBox.Show(this, Lng.T("Ничего не отмечено."), "Construct PDF");
                    return;
                }
                // Setting DialogResult on a modal form closes it; the empty-selection branch above
                // keeps the dialog open instead.
                DialogResult = DialogResult.OK;
            };
        }
    }
}
