/*
 * A modal dialog lets the user pick an office stamp layout from the shared library and fill in
 * date, incoming number, name, position and organization. It shows a live preview and asks whether
 * to stamp every page. On accept it exposes the choice in public fields and saves the entered
 * values to settings. The constructor places the controls by hand in scaled pixels, then Fill
 * loads the library and selects a layout, and each edit redraws the preview through Make and
 * StampLayouts.Render. SubmitTpl keeps submission presets in a text file in the data folder,
 * writing built-in defaults first when the file is absent. SubmitInfo is a plain record of
 * document measurements plus the planned output parts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PdfEditor
{
    /// <summary>Штамп «документ подготовлен в электронной форме»: выбор штампа и реквизитов.</summary>
    internal class OfficeStampForm : Form
    {
        /// <summary>Выбранный штамп и подставленные значения.</summary>
        public StampLayout Chosen;
        public StampData   Data;
        /// <summary>Ставить на все страницы документа (в том же месте).</summary>
        public bool        AllPages;

        /// <summary>
        /// Items are layout names in the same order as StampLib.Office.All, so a list index maps
        /// straight to a layout; Sel relies on this.
        /// </summary>
        private readonly ListBox         list  = new ListBox();
        private readonly DateTimePicker  date  = new DateTimePicker();
        private readonly TextBox         num   = new TextBox();

        private readonly TextBox         fio   = new TextBox();

        private readonly TextBox         pos   = new TextBox();

        private readonly TextBox         org   = new TextBox();

        private readonly CheckBox        all   = new CheckBox();
        private readonly PictureBox      pic   = new PictureBox();

        public OfficeStampForm(int pages)
        {
            Text            = Lng.T("Поставить штамп — ") + "Construct PDF";
            Font            = App.F(9.5f);
            BackColor       = App.Bar;
            ForeColor       = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar   = false;
            StartPosition   = FormStartPosition.CenterParent;
            AutoScaleMode   = AutoScaleMode.None;
            // Левый столбец — список штампов.
            // Правый — реквизиты; под ними «где ставить», а ниже, под свободным местом,
            // картинка штампа — по центру.
            int W = App.S(720), M = App.S(14), top = App.S(14);

            Controls.Add(new Label { Text = Lng.T("Штамп:"), Bounds = new Rectangle(M, top, App.S(200), App.S(22)) });
            list.Bounds = new Rectangle(M, top + App.S(24), App.S(210), App.S(236));
            list.BackColor = App.Input; list.ForeColor = App.Text;
            list.IntegralHeight = false;
            Controls.Add(list);

            var more = new Button
            {
                Text = Lng.T("Настроить штампы…"),
                FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(M, top + App.S(266), App.S(210), App.S(30))
            };
            Controls.Add(more);

            // The field column starts right of the stamp list; the label width is lw, and the
            // editor width fw takes what is left of W after both margins; fy is the running row
            // top.
            int fx = M + App.S(226), lw = App.S(110);
            int fw = W - fx - M - lw, fy = top;
            // Adds a label and its control on the current row and moves fy down one scaled row, so
            // rows appear in call order and the checkbox lands below the last one.
            Action<string, Control> row = (t, c) =>
            {
                Controls.Add(new Label { Text = t, Bounds = new Rectangle(fx, fy + App.S(3), lw, App.S(22)) });
                c.Bounds = new Rectangle(fx + lw, fy, fw, App.S(26));
                Controls.Add(c);
                fy += App.S(32);
            };

            date.Format = DateTimePickerFormat.Custom; date.CustomFormat = "dd.MM.yyyy";
            date.Value = DateTime.Today;
            row(Lng.T("Дата:"), date);

            num.Text = NextNumber();
            row(Lng.T("Вх. номер:"), num);

            // Name, position and organization come back as Done last saved them, so repeated
            // stamping needs no retyping.
            fio.Text = Cfg.Get("ШтампФИО", "");
            row(Lng.T("ФИО:"), fio);
            pos.Text = Cfg.Get("ШтампДолжность", "");
            row(Lng.T("Должность:"), pos);
            org.Text = Cfg.Get("ШтампОрганизация", "");
            row(Lng.T("Организация:"), org);
            foreach (var t in new[] { num, fio, pos, org })
            { t.BackColor = App.Input; t.ForeColor = App.Text; }

            // После ФИО/должности/организации — куда ставить штамп.
            all.Text      = Lng.T("На всех страницах (") + pages + Lng.T(") — в том же месте");
            all.ForeColor = App.Text;
            all.Checked   = false;
            all.Bounds    = new Rectangle(fx, fy, App.S(400), App.S(24));
            Controls.Add(all);
            fy += App.S(30);

            // под реквизитами в той же колонке
            Controls.Add(new Label
            {
                Text = Lng.T("Пустые поля останутся пустыми — их можно вписать от руки."),
                ForeColor = App.TextDim,
                Bounds = new Rectangle(fx, fy, App.S(470), App.S(22))
            });

            // The preview starts below the settings button (top + 266 + 30 plus a small gap) and
            // spans the full width between the margins.
            int y = top + App.S(306);          // под списком штампов и реквизитами
            pic.Bounds = new Rectangle(M, y, W - 2 * M, App.S(150));
            pic.BackColor = Color.White; pic.BorderStyle = BorderStyle.FixedSingle;
            pic.SizeMode = PictureBoxSizeMode.CenterImage;
            Controls.Add(pic);

            int by = y + App.S(160);
            Button ok = new Button { Text = Lng.T("Поставить на лист"), FlatStyle = FlatStyle.System,
                                     Bounds = new Rectangle(W - M - App.S(290), by, App.S(160), App.S(32)) };
            Button cancel = new Button { Text = Lng.T("Отмена"), FlatStyle = FlatStyle.System,
                                     DialogResult = DialogResult.Cancel,
                                     Bounds = new Rectangle(W - M - App.S(124), by, App.S(124), App.S(32)) };
            Controls.Add(ok); Controls.Add(cancel);
            // Escape closes with Cancel because cancel carries DialogResult.Cancel; ok has none,
            // so Enter or a click runs Done, which decides whether the dialog closes.
            AcceptButton = ok; CancelButton = cancel;
            ClientSize = new Size(W, by + App.S(46));

            // Selects the layout used last, before the change handlers are attached, so Fill's own
            // Preview call draws the first image.
            Fill(StampLib.Office.Current.Name);
            list.SelectedIndexChanged += (s, e) => Preview();
            date.ValueChanged += (s, e) => Preview();
            foreach (var t in new[] { num, fio, pos, org }) t.TextChanged += (s, e) => Preview();
            list.DoubleClick += (s, e) => Done();
            ok.Click += (s, e) => Done();

            // Редактору штампов отдаём реквизиты такими, какие введены — и на картинке
            // штампа будет то, чем штамп будут ставить на документ.
            more.Click += (s, e) =>
            {
                // The editor gets the details as typed, so its picture matches what would be
                // stamped; on OK the list is rebuilt and keeps the editor's chosen layout
                // selected, or the first one when it returns none.
                using (var dlg = new StampEditorForm(Make(), list.SelectedItem as string, StampLib.Office))
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        Fill(dlg.Chosen != null ? dlg.Chosen.Name : null);
            };
        }

        /// <summary>Следующий вх. номер: число в начале номера увеличивается на единицу.</summary>
        private static string NextNumber()
        {
            // Only the leading run of digits is incremented and the rest is kept: '12/в' gives
            // '13/в', '007' gives '8'. No stored value gives '1'; a value without leading digits,
            // or with digits too long for an int, is returned unchanged.
            string s = Cfg.Get("ШтампНомер", "");
            if (s.Length == 0) return "1";
            int i = 0;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            int n;
            if (i > 0 && int.TryParse(s.Substring(0, i), out n))
                return (n + 1) + s.Substring(i);
            return s;
        }

        private void Fill(string select)
        {
            // Reloads the library each time so layouts changed in the stamp editor show up; pick
            // stays 0 when no name matches select, including when select is null.
            StampLib.Office.Load();
            list.Items.Clear();
            int pick = 0;
            for (int i = 0; i < StampLib.Office.All.Count; i++)
            {
                list.Items.Add(StampLib.Office.All[i].Name);
                if (StampLib.Office.All[i].Name == select) pick = i;
            }
            // The event fires Preview only when the index really changes and only once the handler
            // is attached, so the explicit call below still redraws; an empty library leaves
            // nothing selected and Preview returns without drawing.
            if (list.Items.Count > 0) list.SelectedIndex = pick;   // → Preview()
            Preview();
        }

        private StampLayout Sel
        {
            get
            {
                int i = list.SelectedIndex;
                // Covers both -1 for no selection and an index past the library, returning null so
                // callers can stop early.
                return i < 0 || i >= StampLib.Office.All.Count ? null : StampLib.Office.All[i];
            }
        }

        private StampData Make()
        {
            // Every text field is trimmed, so an entry of only spaces becomes empty and stays
            // blank on the stamp, as the hint label promises.
            return new StampData
            {
                When = date.Value, Number = num.Text.Trim(),
                Owner = fio.Text.Trim(), Title = pos.Text.Trim(), Org = org.Text.Trim()
            };
        }

        private void Preview()
        {
            var lay = Sel;
            if (lay == null) return;
            // The previous bitmap is disposed only after the new one is assigned, so the
            // PictureBox never holds a disposed image.
            var old = pic.Image;
            // Пропорции картинки — по размерам штампа в миллиметрах, в пределах рамки.
            int SH = pic.Height - App.S(16);
            int W  = (int)(SH * lay.WidthMm / Math.Max(1f, lay.HeightMm));
            if (W > pic.Width - App.S(16)) { W = pic.Width - App.S(16); SH = (int)(W * lay.HeightMm / Math.Max(1f, lay.WidthMm)); }
            // The 20×10 minimum keeps Render from getting a degenerate size; any exception from
            // rendering just blanks the preview.
            try { pic.Image = StampLayouts.Render(lay, Make(), Math.Max(20, W), Math.Max(10, SH)); }
            catch { pic.Image = null; }
            if (old != null) old.Dispose();
        }

        private void Done()
        {
            Chosen = Sel;
            // With no layout selected the dialog stays open and Data and AllPages are left
            // untouched.
            if (Chosen == null) return;
            Data = Make();
            AllPages = all.Checked;
            // Making this the current layout means the next dialog opens with it selected.
            StampLib.Office.Current = Chosen;
            // Вх. номер запоминаем — следующий будет на единицу больше.
            if (Data.Number.Length > 0
                && Chosen.Lines.Exists(l => l.Text.Contains("{Номер}")))
                Cfg.Set("ШтампНомер", Data.Number);
            // The number above is stored only when it is non-empty and the layout prints it
            // through a {Номер} placeholder, so other stamps don't advance the sequence; these
            // three are saved every time, even empty, which clears the stored defaults.
            Cfg.Set("ШтампФИО",            Data.Owner);
            Cfg.Set("ШтампДолжность",      Data.Title);
            Cfg.Set("ШтампОрганизация",    Data.Org);
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>Шаблон «Подготовка к электронной подаче».</summary>
    internal class SubmitTpl
    {
        /// <summary>Размер документа, МБ; 0 — без лимита.</summary>
        public double MaxMB;
        public bool   Gray;     // в оттенки серого
        public bool   Split;    // закладки → каждый документ в отдельный файл
        public bool   Ocr;      // слой распознанного текста (сканы не ищутся)
        public bool   Sig;      // подпись .sig — отдельным файлом (УКЭП в PDF не кладут)
        /// <summary>В имя файла добавлять «… на N л.», иначе — как есть.</summary>
        public bool   Sheets = true;

        /// <summary>
        /// Written by Save inside square brackets as the block header; Load reads it back trimmed.
        /// </summary>
        public string Name = "";
        public string Note = "";    // чек-лист подачи: что проверить перед отправкой

        // Встроенные — если файла «Шаблоны подачи.txt» нет, и чтобы продукт читался
        // сразу: конкретные суды/площадки с нормами и с пояснением, что именно требуют.
        private static readonly SubmitTpl[] Builtin = {
            new SubmitTpl { Name = Lng.T("Мой арбитр (арбитражные суды)"), MaxMB = 30, Split = true, Ocr = true, Sig = true,
                Note = Lng.T("Порядок подачи (приказ СД при ВС РФ № 252, п. 2.2): PDF до 30 МБ, каждый документ — отдельным файлом, имя — название и число листов; без защиты от копирования и печати; сканы 1:1, 200–300 dpi, ч/б или серый (цвет — где важен); перевёрнутые страницы — основание отклонить; подпись — отдельный файл .sig.") },
            new SubmitTpl { Name = Lng.T("ГАС «Правосудие» (суды общей юрисдикции)"), MaxMB = 30, Split = true, Ocr = true,
                Note = Lng.T("Порядок подачи (приказ СД при ВС РФ № 251, ред. 2025, п. 2.2): PDF до 30 МБ, каждый документ — отдельным файлом (иск, ходатайство, доверенность — раздельно), имя — название и число листов; сканы 1:1, 200–300 dpi, ч/б или серый (цвет — где важен); без защиты от копирования и печати; электронный документ — только УКЭП, подпись отдельным файлом. С 2026 по уголовным делам — также через Госуслуги («Правосудие онлайн»).") },
            new SubmitTpl { Name = Lng.T("ЕИС (исполнение контракта)"), MaxMB = 50, Ocr = true, Sheets = false,
                Note = Lng.T("До 50 МБ на файл, до 150 МБ на контракт от стороны; текст должен копироваться.") },
            new SubmitTpl { Name = Lng.T("Электронная площадка (заявка)"), MaxMB = 20, Split = true, Ocr = true,
                Note = Lng.T("Лимит у каждой площадки свой — поправьте размер. Один документ — один файл; имя по форме заявки; при объединении — опись вложений.") },
            new SubmitTpl { Name = Lng.T("ФНС — ответ на требование"), MaxMB = 60, Ocr = false, Sheets = false,
                Note = Lng.T("Формат — приказ ФНС ЕД-7-26/535@ (с 22.09.2025): скан TIF, JPG, PDF или PNG, 150–300 dpi, ч/б — 256 оттенков серого; многостраничный документ — одним файлом, каждый запрошенный документ — отдельно; файл до 60 МБ, весь пакет до 72 МБ; без пароля и запрета печати.") },
            new SubmitTpl { Name = Lng.T("СБИС / ЭДО контрагенту"), MaxMB = 10, Sheets = false,
                Note = Lng.T("Ориентир — до 10–20 МБ; подпись — средствами СБИС.") },
            new SubmitTpl { Name = Lng.T("Госуслуги, интернет-приёмные"), MaxMB = 10, Gray = true, Sheets = false,
                Note = Lng.T("Госуслуги: файл до 10 МБ; у отдельных услуг и интернет-приёмных лимит меньше (часто 5 МБ) — поправьте размер под форму.") }
        };

        /// <summary>
        /// Preset file in App.DataDir; TplPath exposes the same path.
        /// </summary>
        private static string FilePath { get { return System.IO.Path.Combine(App.DataDir, "Шаблоны подачи.txt"); } }

        public static List<SubmitTpl> Load()
        {
            var list = new List<SubmitTpl>();
            try
            {
                // A missing file is first written from the built-ins and then parsed like any user
                // file, so one reading path serves both.
                if (!System.IO.File.Exists(FilePath)) Save(new List<SubmitTpl>(Builtin));
                // Key lines before the first [header] have no block and are skipped.
                SubmitTpl cur = null;
                foreach (string raw in System.IO.File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                {
                    string s = raw.Trim();
                    if (s.Length == 0 || s.StartsWith(";")) continue;
                    if (s.StartsWith("[") && s.EndsWith("]"))
                    {
                        // Blocks read from the file start with Sheets off, unlike the field
                        // default of true, so a block without Листы_в_имени adds no sheet count to
                        // file names.
                        cur = new SubmitTpl { Name = s.Substring(1, s.Length - 2).Trim(), Sheets = false };
                        list.Add(cur); continue;
                    }
                    int i = s.IndexOf('=');
                    if (cur == null || i < 0) continue;
                    string key = s.Substring(0, i).Trim(), val = s.Substring(i + 1).Trim();
                    // Only '1' or 'да' in any letter case counts as on; any other value is off.
                    bool on = val == "1" || val.ToLowerInvariant() == "да";
                    // Unknown keys are ignored; a repeated key overwrites the earlier value.
                    switch (key)
                    {
                        // A decimal comma is accepted by turning it into a point; an unparsable
                        // value leaves MaxMB at 0, which means no limit.
                        case "Размер_МБ": double.TryParse(val.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                              System.Globalization.CultureInfo.InvariantCulture, out cur.MaxMB); break;
                        case "Серый":     cur.Gray  = on; break;
                        case "Разделить": cur.Split = on; break;
                        case "Распознать":cur.Ocr   = on; break;
                        case "Подпись":   cur.Sig   = on; break;
                        case "Листы_в_имени": cur.Sheets = on; break;
                        case "Пояснение": cur.Note  = val; break;
                    }
                }
            }
            catch { }
            // A file with no blocks falls back to the built-ins; if reading fails after some
            // blocks were read, only those blocks are returned.
            if (list.Count == 0) list.AddRange(Builtin);
            return list;
        }

        public static void Save(List<SubmitTpl> list)
        {
            // Builds the whole file in memory in the format Load parses: ';' comment lines, then
            // for each preset a [Name] line, one key=value per line, and a blank separator.
            var sb = new System.Text.StringBuilder();
            sb.Append(Lng.T("; Шаблоны «Подготовка к электронной подаче» — Construct PDF\r\n"));
            sb.Append(Lng.T("; Блок: [Название]. Ключи: Размер_МБ (0 — без лимита), Серый, Разделить (по закладкам — один документ один файл),\r\n"));
            sb.Append(Lng.T("; Распознать (сканы без текста), Подпись (.sig КриптоПро), Листы_в_имени («… на N л.»), Пояснение. Да/нет — 1/0.\r\n\r\n"));
            foreach (var v in list)
            {
                sb.Append('[').Append(v.Name).Append("]\r\n");
                sb.Append(Lng.T("Размер_МБ=")).Append(v.MaxMB.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                sb.Append(Lng.T("Серый="))    .Append(v.Gray  ? 1 : 0).Append(Lng.T("\r\nРазделить="))   .Append(v.Split ? 1 : 0).Append(Lng.T("\r\nРаспознать=")).Append(v.Ocr ? 1 : 0)
                  .Append(Lng.T("\r\nПодпись=")).Append(v.Sig   ? 1 : 0).Append(Lng.T("\r\nЛисты_в_имени=")).Append(v.Sheets ? 1 : 0).Append("\r\n");
                // Line breaks in the note become spaces because Load reads one key per line; an
                // empty note is left out.
                if (v.Note.Length > 0) sb.Append(Lng.T("Пояснение=")).Append(v.Note.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
                sb.Append("\r\n");
            }
            // Creates the data folder on first use and writes UTF-8 with a byte order mark; any
            // I/O failure is ignored without notice.
            try { System.IO.Directory.CreateDirectory(App.DataDir);
                  System.IO.File.WriteAllText(FilePath, sb.ToString(), new System.Text.UTF8Encoding(true)); }
            catch { }
        }

        /// <summary>
        /// Exposes the preset file path to callers outside this class.
        /// </summary>
        public static string TplPath { get { return FilePath; } }
    }

    internal class SubmitInfo
    {
        public long   Size;
        public int    Pages;
        public int    NoText;
        public int    Rotated;
        public bool   Encrypted;
        public bool   Restricted;
        // куда пойдёт: части, каждая — имя файла и число страниц
        public List<KeyValuePair<string, int>> Parts = new List<KeyValuePair<string, int>>();
    }
}
