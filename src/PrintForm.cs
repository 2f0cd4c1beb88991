/*
 * Shows a print dialog for a PdfDoc and sends the chosen pages to a printer. The left column
 * collects printer, page-range and layout choices. PrLayout.Build turns the chosen pages into a
 * list of PrSheet sheets, the centre panel paints one sheet at a time, and Go sends every sheet to
 * the printer through PrintDocument. Control changes funnel into Changed and then Rebuild, which
 * recomputes pageList and sheets; the loading flag suppresses this while controls are filled in by
 * code. Printer capabilities arrive from a background thread as a PrInfo, printing stays disabled
 * until a valid reply lands, and choices persist through Cfg between runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    // Своя печать: раскладка страниц по листам, предпросмотр и вывод на принтер.
    internal class PrintForm : Form
    {
        /// <summary>
        /// Splits a packed 0xRRGGBB integer into its three channels with full opacity.
        /// </summary>
        private static Color H(int c) { return Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255); }
        /// <summary>
        /// Moves each channel toward 255 by fraction k: k=0 keeps the colour and k=1 gives white.
        /// For example, channel 120 with k=.12 becomes 120 plus 135*.12 truncated to 16, which is
        /// 136.
        /// </summary>
        private static Color Light(Color c, float k)
        {
            return Color.FromArgb(c.R + (int)((255 - c.R) * k), c.G + (int)((255 - c.G) * k), c.B + (int)((255 - c.B) * k));
        }
        /// <summary>
        /// Applies the flat look shared by the buttons here. Hover and pressed states use the same
        /// colour, so there is no separate pressed shade.
        /// </summary>
        private static void Flat(Button b, Color back, Color fore, Color border, Color hover)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = back; b.ForeColor = fore; b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.FlatAppearance.MouseDownBackColor = hover;
        }

        /// <summary>
        /// Document being printed; its Count, Pages sizes and rendering methods drive page lists,
        /// layout and output.
        /// </summary>
        private readonly PdfDoc doc;
        /// <summary>
        /// Zero-based index of the page that was current in the caller, offered as the "Current"
        /// page choice.
        /// </summary>
        private readonly int current;
        /// <summary>
        /// Zero-based page indices of the caller's selection; never null after the constructor.
        /// </summary>
        private readonly int[] selected;
        /// <summary>
        /// PrintDocument whose PrinterSettings are what ps returns; it is disposed together with
        /// the form.
        /// </summary>
        private readonly PrintDocument pd = new PrintDocument();
        /// <summary>
        /// Preview bitmaps keyed by page, render width, rotation and annotation flag (see
        /// PageImage); they are disposed when the form closes.
        /// </summary>
        private readonly Dictionary<long, Bitmap> cache = new Dictionary<long, Bitmap>();
        /// <summary>
        /// Current layout result from Rebuild; Go prints exactly this list.
        /// </summary>
        private List<PrSheet> sheets = new List<PrSheet>();
        /// <summary>
        /// Zero-based pages chosen by the page controls, after parity filtering and optional
        /// reversal.
        /// </summary>
        private List<int> pageList = new List<int>();
        /// <summary>
        /// Index into sheets of the sheet shown in the preview; Turn and Rebuild keep it in range.
        /// </summary>
        private int sheetIx;
        /// <summary>
        /// About 2.835 points per millimetre, so the 4 mm fallback margin in Area is about 11.34
        /// points.
        /// </summary>
        private const float Mm = 72f / 25.4f;   // точек в миллиметре
        /// <summary>
        /// Distance from the printer combo's left edge to the right edge shared by the other
        /// fields; FitButtons aligns the Properties button to it.
        /// </summary>
        private int propsRight;

        // ---- контролы
        private readonly Panel left = new Panel();
        private readonly Panel bottom = new Panel();
        private readonly Panel preview = new Panel();

        /// <summary>
        /// Section panels of the left column in creation order; Relayout stacks them top to bottom
        /// in this order.
        /// </summary>
        private readonly List<Panel> blocks = new List<Panel>();
        private readonly ComboBox printer = new ComboBox();
        private readonly ComboBox paper = new ComboBox();
        private readonly ComboBox orient = new ComboBox();
        private readonly ComboBox what = new ComboBox();
        private readonly ComboBox sides = new ComboBox();
        private readonly ComboBox perSheet = new ComboBox();
        private readonly ComboBox order = new ComboBox();
        private readonly ComboBox scaleBox = new ComboBox();
        private readonly NumericUpDown copies = new NumericUpDown();
        private readonly NumericUpDown custom = new NumericUpDown();
        private readonly NumericUpDown poster = new NumericUpDown();
        private readonly NumericUpDown overlap = new NumericUpDown();
        private readonly CheckBox collate = new CheckBox();
        private readonly CheckBox gray = new CheckBox();
        private readonly CheckBox toner = new CheckBox();
        private readonly CheckBox evenOdd = new CheckBox();
        private readonly CheckBox reverse = new CheckBox();
        private readonly CheckBox paperByPdf = new CheckBox();
        private readonly CheckBox frames = new CheckBox();
        private readonly CheckBox duplex = new CheckBox();
        private readonly CheckBox marks = new CheckBox();
        private readonly RadioButton bindL = new RadioButton();
        private readonly RadioButton bindR = new RadioButton();
        private readonly ComboBox parity = new ComboBox();
        private readonly ComboBox pagesBox = new ComboBox();
        private readonly ComboBox edge = new ComboBox();
        private readonly TextBox range = new TextBox();
        private readonly Label rangeErr = new Label();
        private readonly Label sheetLab = new Label();
        private readonly Label docLab = new Label();
        private readonly Label status = new Label();
        private readonly Label duplexNote = new Label();
        private readonly Label posterNote = new Label();
        /// <summary>
        /// One button and one options panel per layout mode, indexed by mode: 0 size, 1 several per
        /// sheet, 2 booklet, 3 poster.
        /// </summary>
        private readonly Button[] modeBtn = new Button[4];
        private readonly Panel[] modePanel = new Panel[4];
        private readonly Button go = new Button();
        private readonly Button cancel = new Button();
        private readonly Button prev = new Button();
        private readonly Button next = new Button();
        private readonly Button props = new Button();
        private readonly Button sys = new Button();

        /// <summary>
        /// Shorthand for the printer settings of pd, so later reassignment of pd.PrinterSettings is
        /// always seen.
        /// </summary>
        private PrinterSettings ps { get { return pd.PrinterSettings; } }
        /// <summary>
        /// Current layout mode 0–3, changed only through SetMode.
        /// </summary>
        private int mode;
        /// <summary>
        /// Null until the background reply for the current printer arrives; Rebuild and Go refuse
        /// to print while it is null.
        /// </summary>
        private PrInfo info;                    // опрос принтера; может не прийти
        /// <summary>
        /// Generation counter: each PrinterChanged increments it, and a reply carrying an older
        /// value is dropped.
        /// </summary>
        private int infoGen;
        /// <summary>
        /// While loading is true, Changed does nothing, so control changes made by code do not
        /// trigger Rebuild. propsTouched becomes true after the driver properties dialog is
        /// confirmed.
        /// </summary>
        private bool loading = true, propsTouched;

        // Результат для PdfDoc: фактически напечатано.
        public int Printed, Total;
        /// <summary>
        /// Exception thrown by PrintDocument.Print on the print thread, or null.
        /// </summary>
        public Exception Error;
        public bool WasCancelled;
        /// <summary>
        /// Set when the user asks for the system print dialog; the form then closes with
        /// DialogResult.Retry instead of printing.
        /// </summary>
        public bool UseSystem;

        // ------------------------------------------------------------------ Win32
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string name,
            IntPtr outDm, IntPtr inDm, int mode);
        /// <summary>
        /// These pin and release the DEVMODE memory handle that PrinterSettings.GetHdevmode
        /// returns, and GlobalFree releases it afterwards.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr h);

        // ------------------------------------------------------------------ строится
        public PrintForm(PdfDoc d, int currentPage, int[] sel)
        {
            // A null selection becomes an empty array, so later code can read its Length and copy
            // it without checks.
            doc = d; current = currentPage; selected = sel ?? new int[0];
            Text = Lng.T("Печать") + " — " + System.IO.Path.GetFileName(d.Path);
            // Automatic scaling is off; sizes are passed through App.S instead.
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Bar; ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; MinimizeBox = false;
            KeyPreview = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // The window starts at 940×660 scaled units, but never larger than the working area of
            // the screen under the cursor minus 40 units.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            ClientSize = new Size(Math.Min(wa.Width - App.S(40), App.S(940)), Math.Min(wa.Height - App.S(40), App.S(660)));
            MinimumSize = new Size(App.S(760), App.S(600));

            pd.DocumentName = System.IO.Path.GetFileName(d.Path);
            // A printer name remembered from the last run replaces the default printer. If that
            // printer is no longer valid, fresh default settings are used.
            string pn = Cfg.Get("Принтер", "");
            if (pn.Length > 0)
            {
                pd.PrinterSettings.PrinterName = pn;
                if (!pd.PrinterSettings.IsValid) pd.PrinterSettings = new PrinterSettings();
            }

            // Controls are built before options are loaded, because LoadOptions writes into them.
            BuildBottom();
            BuildLeft();
            BuildPreview();
            // Docking is resolved from the last-added control back. So bottom takes the full width
            // first, left takes the left side above it, and preview fills what remains.
            Controls.Add(preview);        // порядок важен: Fill — последний
            Controls.Add(left);
            Controls.Add(bottom);

            // LoadOptions runs while loading is still true, so the control events it raises do not
            // rebuild. The first Rebuild runs once afterwards, with everything set.
            LoadOptions();
            loading = false;
            // Until the reply arrives, Rebuild reports that the printer is being queried and keeps
            // Print disabled.
            PrinterChanged();             // опросить принтер в фоне
            Rebuild();

            KeyDown += (s, e) =>
            {
                // Because && binds tighter than ||, PageDown always turns to the next sheet. The
                // Right arrow does so only when focus is not in a text or numeric box. The same
                // holds for PageUp and Left below.
                if (e.KeyCode == Keys.Next || e.KeyCode == Keys.Right && !(ActiveControl is TextBoxBase) && !(ActiveControl is NumericUpDown))
                { Turn(1); e.Handled = true; }
                if (e.KeyCode == Keys.Prior || e.KeyCode == Keys.Left && !(ActiveControl is TextBoxBase) && !(ActiveControl is NumericUpDown))
                { Turn(-1); e.Handled = true; }
            };
            // Cached preview bitmaps are released when the window closes.
            FormClosed += (s, e) =>
            {
                foreach (Bitmap b in cache.Values) b.Dispose();
                cache.Clear();
            };
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
            // Button sizes depend on measured text, so they are fitted once the form is shown;
            // then the left column and the navigation row are laid out again.
            Shown += (s, e) => { FitButtons(); Relayout(); LayoutNav(); };
        }

        /// <summary>
        /// Builds the bottom bar: Print on the right, Cancel to its left, the system-dialog button
        /// on the left and a status label filling the gap. Positions are recomputed on every resize
        /// of the bar.
        /// </summary>
        private void BuildBottom()
        {
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = App.S(64);
            bottom.BackColor = App.Bar;
            bottom.Paint += (s, e) =>
            {
                using (Pen p = new Pen(App.Line)) e.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
            };
            go.Text = Lng.T("Печать");
            go.Font = App.F(10f, FontStyle.Bold);
            go.Size = new Size(App.S(140), App.S(38));
            go.FlatAppearance.BorderSize = 0;
            Flat(go, Theme.AccentOn, Color.White, Theme.AccentOn, Light(Theme.AccentOn, .12f));
            cancel.Text = Lng.T("Отмена");
            cancel.Size = new Size(App.S(110), App.S(38));
            Flat(cancel, App.Input, App.Text, App.Line, App.Hover);
            cancel.DialogResult = DialogResult.Cancel;
            // Esc triggers Cancel and Enter triggers Print.
            CancelButton = cancel; AcceptButton = go;
            sys.Text = Lng.T("Системное окно печати…");
            sys.Height = App.S(38);
            Flat(sys, App.Bar, App.TextDim, App.Line, App.Hover);
            // Options are saved before the form closes, so the choices made here persist past the
            // switch to the system dialog.
            sys.Click += (s, e) =>
            {
                UseSystem = true;
                SaveOptions();
                DialogResult = DialogResult.Retry;   // не OK — Form1 вызовет системный путь
            };
            status.AutoSize = false;
            status.ForeColor = App.TextDim;
            status.TextAlign = ContentAlignment.MiddleLeft;
            bottom.Controls.AddRange(new Control[] { go, cancel, sys, status });
            bottom.Resize += (s, e) =>
            {
                // Buttons are centred vertically. The status label spans from the system button to
                // Cancel, with a width of at least 10 pixels.
                int sh = (bottom.Height - go.Height) / 2;
                go.Location = new Point(bottom.Width - go.Width - App.S(20), sh);
                cancel.Location = new Point(go.Left - cancel.Width - App.S(10), sh);
                sys.Location = new Point(App.S(20), sh);
                status.SetBounds(sys.Right + App.S(20), 1, Math.Max(10, cancel.Left - sys.Right - App.S(36)), bottom.Height - 1);
            };
            go.Click += (s, e) => Go();
        }

        /// <summary>
        /// Grows buttons to fit their measured text and aligns the Properties button with the right
        /// edge of the other fields. The printer combo is narrowed to make room.
        /// </summary>
        private void FitButtons()
        {
            Func<Button, int, int> fit = (b, pad) =>
                TextRenderer.MeasureText(b.Text, b.Font).Width + App.S(pad);
            // The Properties button is at least as tall as the combo plus 2, or one text line plus
            // 10 units of padding.
            props.Height = Math.Max(printer.Height + 2, b0(props) + App.S(10));
            props.Width = Math.Max(App.S(100), fit(props, 22));
            int right = printer.Left + propsRight;          // правый край — как у других полей
            props.Left = right - props.Width;
            // The printer combo keeps at least 120 scaled units and ends 8 units before the
            // Properties button.
            printer.Width = Math.Max(App.S(120), props.Left - App.S(8) - printer.Left);
            props.Top = printer.Top + (printer.Height - props.Height) / 2;
            Button[] ll = new Button[] { go, cancel, sys };
            foreach (Button b in ll)
            {
                b.Height = Math.Max(App.S(38), b0(b) + App.S(14));
                b.Width = Math.Max(b.Width, fit(b, b == sys ? 28 : 36));
            }
            // The bottom bar grows with taller buttons, keeping 13 units above and below them.
            bottom.Height = Math.Max(App.S(64), go.Height + App.S(26));
            bottom.PerformLayout();
            OnBottomResize();
        }

        /// <summary>
        /// Height of one text line in the control's font, measured with "Ag" to include ascenders
        /// and descenders.
        /// </summary>
        private static int b0(Control c) { return TextRenderer.MeasureText("Ag", c.Font).Height; }

        /// <summary>
        /// Setting Height to its current value raises no Resize. So it is changed by one and set
        /// back, which forces the bottom bar's Resize handler to reposition its controls.
        /// </summary>
        private void OnBottomResize()
        {
            int y = bottom.Height;
            bottom.Height = y + 1; bottom.Height = y;       // вызвать раскладку нижней панели
        }

        // ------------------------------------------------------------------ левая колонка

        private void Combo(ComboBox c, int x, int y, int w)
        {
            // The drop-down list style allows only listed items. Any index change calls Changed,
            // which does nothing while loading is set.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = App.Input; c.ForeColor = App.Text;
            c.Location = new Point(x, y); c.Width = w;
            c.SelectedIndexChanged += (s, e) => Changed();
        }

        private void Check(CheckBox c, string t, int x, int y)
        {
            c.Text = t; c.AutoSize = true; c.Location = new Point(x, y);
            c.CheckedChanged += (s, e) => Changed();
            c.FlatStyle = FlatStyle.Standard;
        }

        private void Radio(RadioButton r, string t, int x, int y)
        {
            r.Text = t; r.AutoSize = true; r.Location = new Point(x, y);
            // A radio reports only when it becomes checked, so switching the binding side calls
            // Changed once instead of twice.
            r.CheckedChanged += (s, e) => { if (r.Checked) Changed(); };
        }

        private void Num(NumericUpDown n, int min, int max, int x, int y, int w)
        {
            // Spinner bounds; LoadOptions clamps values from Cfg to the same bounds before
            // assigning them.
            n.Minimum = min; n.Maximum = max;
            n.Location = new Point(x, y); n.Width = w;
            n.BackColor = App.Input; n.ForeColor = App.Text;
            n.ValueChanged += (s, e) => Changed();
        }

        /// <summary>
        /// Builds the four left-column sections in order: printer, pages, layout mode with its four
        /// option panels, and output sheet. Each section's height comes from its running y
        /// position; the layout section gets its full height later, from SetMode.
        /// </summary>
        private void BuildLeft()
        {
            left.Dock = DockStyle.Left;
            left.Width = App.S(430);
            left.AutoScroll = true;
            left.BackColor = App.Bar;
            int pad = App.S(20);
            // Width inside a section after 20-unit padding on both sides and room for a vertical
            // scrollbar, so rows do not shift when the column starts scrolling.
            int inner = App.S(430) - pad * 2 - SystemInformation.VerticalScrollBarWidth;
            int labw = App.S(110);

            // ---- Принтер
            Panel pr = Block(Lng.T("Принтер"));
            int y = Y0;
            Combo(printer, pad, y, inner - App.S(108));
            // An exception while listing installed printers leaves the list empty rather than
            // stopping the dialog.
            try { foreach (string n in PrinterSettings.InstalledPrinters) printer.Items.Add(n); } catch { }
            props.Text = Lng.T("Свойства…");
            props.Size = new Size(App.S(100), printer.Height + App.S(2));
            props.Location = new Point(pad + inner - App.S(100), y - 1);
            propsRight = inner;
            Flat(props, App.Input, App.Text, App.Line, App.Hover);
            props.Click += (s, e) => PrinterProps();
            // Ignored while loading, so LoadOptions selecting the saved printer does not start a
            // second query. A user's choice updates pd and queries the printer again.
            printer.SelectedIndexChanged += (s, e) =>
            {
                if (loading || printer.SelectedItem == null) return;
                pd.PrinterSettings.PrinterName = (string)printer.SelectedItem;
                PrinterChanged();
            };
            y += App.S(34);
            pr.Controls.Add(new Label { Text = Lng.T("Копии"), AutoSize = true, Location = new Point(pad, y + App.S(3)) });
            Num(copies, 1, 999, pad + App.S(60), y, App.S(60));
            Check(collate, Lng.T("Разобрать по копиям"), pad + App.S(140), y + App.S(2));
            y += App.S(32);
            Check(gray, Lng.T("Оттенки серого"), pad, y);
            Check(toner, Lng.T("Экономия тонера"), pad + App.S(170), y);
            new ToolTip().SetToolTip(toner, Lng.T("Черновое качество принтера: светлее, быстрее и дешевле. Подходит для черновиков."));
            y += App.S(26);
            pr.Controls.AddRange(new Control[] { printer, props, copies, collate, gray, toner });
            pr.Height = y + App.S(4);

            // ---- Страницы
            Panel pg = Block(Lng.T("Страницы"));
            y = Y0;
            Combo(pagesBox, pad, y, App.S(200));
            // Item order fixes the meaning of SelectedIndex in Pages: 0 all, 1 current, 2
            // selected, 3 range.
            pagesBox.Items.Add(Lng.T("Все") + " (" + doc.Count + ")");
            // Labels show one-based numbers, so current page index 0 appears as 1.
            pagesBox.Items.Add(Lng.T("Текущая") + " (" + (current + 1) + ")");
            pagesBox.Items.Add(Lng.T("Выбранные") + " (" + selected.Length + ")");
            pagesBox.Items.Add(Lng.T("Диапазон"));
            range.Location = new Point(pad + App.S(210), y);
            range.Width = inner - App.S(210);
            range.BackColor = App.Input; range.ForeColor = App.Text;
            range.BorderStyle = BorderStyle.FixedSingle;
            // The default range covers the whole document, for example "1-12" for a 12-page file.
            range.Text = "1-" + doc.Count;
            new ToolTip().SetToolTip(range, Lng.T("например: 1, 3, 5-10"));
            // Typing a range selects the Range item, whose own change event rebuilds. If Range is
            // already selected, Changed is called directly, so each keystroke rebuilds once.
            range.TextChanged += (s, e) => { if (!loading) { if (pagesBox.SelectedIndex != 3) pagesBox.SelectedIndex = 3; else Changed(); } };
            // Focusing the range box also switches the page source to Range.
            range.Enter += (s, e) => { if (pagesBox.SelectedIndex != 3) pagesBox.SelectedIndex = 3; };
            y += App.S(32);
            Combo(parity, pad, y, App.S(200));
            // Index 1 keeps odd page numbers and index 2 even ones, counted from 1 as in Pages.
            parity.Items.AddRange(new object[] { Lng.T("Все страницы диапазона"), Lng.T("Только нечётные"), Lng.T("Только чётные") });
            parity.SelectedIndex = 0;
            Check(reverse, Lng.T("В обратном порядке"), pad + App.S(210), y + App.S(2));
            y += App.S(32);
            pg.Controls.AddRange(new Control[] { pagesBox, range, parity, reverse });
            pg.Height = y + App.S(2);

            // ---- Размер и обработка страниц
            Panel lay = Block(Lng.T("Размер и обработка страниц"));
            string[] modes = { Lng.T("Размер"), Lng.T("Несколько"), Lng.T("Брошюра"), Lng.T("Постер") };
            // Four mode buttons share the inner width with three 3-unit gaps; an inner width of
            // 375 gives buttons 91 wide.
            int btw = (inner - App.S(3) * 3) / 4;
            for (int i = 0; i < 4; i++)
            {
                // A copy of the loop variable, so each click handler captures its own mode index.
                int i32 = i;
                Button b = new Button { Text = modes[i], Size = new Size(btw, App.S(30)), Location = new Point(pad + i * (btw + App.S(3)), Y0), Font = App.F(9f) };
                b.Click += (s, e) => SetMode(i32);
                lay.Controls.Add(b); modeBtn[i] = b;
            }

            // ---- панели режимов: видна только панель текущего режима
            int ptop = Y0 + App.S(38);
            for (int i = 0; i < 4; i++)
            {
                // All mode panels sit at the same place under the buttons. SetMode shows one of
                // them and sizes the section to it.
                modePanel[i] = new Panel { Location = new Point(0, ptop), Width = inner + pad, BackColor = App.Bar, Visible = false };
                lay.Controls.Add(modePanel[i]);
            }
            // Размер
            Panel s0 = modePanel[0];
            y = 0;
            Combo(scaleBox, pad, y, App.S(220));
            // Item order fixes the scale index: 0 fit, 1 actual size, 2 shrink only large pages, 3
            // custom. Changed enables the percent box only for 3.
            scaleBox.Items.AddRange(new object[] { Lng.T("Подогнать под лист"), Lng.T("Реальный размер"), Lng.T("Уменьшать только крупные"), Lng.T("Свой масштаб") });
            Num(custom, 10, 400, pad + App.S(230), y, App.S(64));
            custom.Value = 100;
            s0.Controls.Add(new Label { Text = "%", AutoSize = true, Location = new Point(pad + App.S(298), y + App.S(3)) });
            y += App.S(32);
            Check(paperByPdf, Lng.T("Бумага по размеру страницы PDF"), pad, y);
            y += App.S(26);
            s0.Controls.AddRange(new Control[] { scaleBox, custom, paperByPdf });
            s0.Height = y;
            // Несколько
            Panel s1 = modePanel[1];
            y = 0;
            s1.Controls.Add(new Label { Text = Lng.T("На листе"), AutoSize = true, Location = new Point(pad, y + App.S(3)) });
            Combo(perSheet, pad + App.S(80), y, App.S(60));
            // These strings are parsed to numbers in Options; LoadOptions matches the saved value
            // against the same list.
            perSheet.Items.AddRange(new object[] { "2", "4", "6", "9", "16" });
            Combo(order, pad + App.S(150), y, inner - App.S(150));
            order.Items.AddRange(new object[] { Lng.T("По строкам"), Lng.T("По столбцам") });
            y += App.S(32);
            Check(frames, Lng.T("Рамки вокруг страниц"), pad, y);
            y += App.S(26);
            s1.Controls.AddRange(new Control[] { perSheet, order, frames });
            s1.Height = y;
            // Брошюра
            Panel s2 = modePanel[2];
            y = 0;
            Combo(sides, pad, y, App.S(200));
            sides.Items.AddRange(new object[] { Lng.T("Обе стороны"), Lng.T("Только лицевые"), Lng.T("Только оборотные") });
            Panel rb = new Panel { Location = new Point(pad + App.S(210), y), Size = new Size(inner - App.S(210), App.S(26)), BackColor = App.Bar };
            Radio(bindL, Lng.T("слева"), 0, App.S(2));
            Radio(bindR, Lng.T("справа"), App.S(80), App.S(2));
            rb.Controls.Add(bindL); rb.Controls.Add(bindR);
            new ToolTip().SetToolTip(rb, Lng.T("Переплёт"));
            y += App.S(32);
            Label note = new Label
            {
                Text = Lng.T("Без двусторонней печати: сначала «Только лицевые», затем переверните стопку и «Только оборотные»."),
                ForeColor = App.TextDim, Font = App.F(8.5f), AutoSize = true, MaximumSize = new Size(inner, 0),
                Location = new Point(pad, y)
            };
            // The note's height depends on its wrapped text, so the panel grows with the length of
            // the translation.
            y += note.PreferredHeight + App.S(4);
            s2.Controls.AddRange(new Control[] { sides, rb, note });
            s2.Height = y;
            // Постер
            Panel s3 = modePanel[3];
            y = 0;
            s3.Controls.Add(new Label { Text = Lng.T("Масштаб"), AutoSize = true, Location = new Point(pad, y + App.S(3)) });
            Num(poster, 50, 800, pad + App.S(80), y, App.S(64));
            s3.Controls.Add(new Label { Text = "%", AutoSize = true, Location = new Point(pad + App.S(148), y + App.S(3)) });
            s3.Controls.Add(new Label { Text = Lng.T("Перекрытие"), AutoSize = true, Location = new Point(pad + App.S(175), y + App.S(3)) });
            Num(overlap, 0, 50, pad + App.S(270), y, App.S(54));
            s3.Controls.Add(new Label { Text = Lng.T("мм"), AutoSize = true, Location = new Point(pad + App.S(328), y + App.S(3)) });
            y += App.S(32);
            Check(marks, Lng.T("Подписи кусков (A1, A2…) для склейки"), pad, y);
            posterNote.AutoSize = true; posterNote.ForeColor = App.TextDim;
            posterNote.Font = App.F(8.5f); posterNote.Location = new Point(pad + App.S(300), y + App.S(3));
            y += App.S(26);
            s3.Controls.AddRange(new Control[] { poster, overlap, marks, posterNote });
            s3.Height = y;
            // At this point only the mode buttons fit; SetMode later extends this section down to
            // the visible panel.
            lay.Height = ptop;

            // ---- Лист
            Panel outp = Block(Lng.T("Лист"));
            y = Y0;
            outp.Controls.Add(new Label { Text = Lng.T("Ориентация"), AutoSize = true, Location = new Point(pad, y + App.S(3)) });
            Combo(orient, pad + labw, y, inner - labw);
            orient.Items.AddRange(new object[] { Lng.T("Авто"), Lng.T("Книжная"), Lng.T("Альбомная") });
            y += App.S(32);
            outp.Controls.Add(new Label { Text = Lng.T("Бумага"), AutoSize = true, Location = new Point(pad, y + App.S(3)) });
            Combo(paper, pad + labw, y, inner - labw);
            y += App.S(32);
            Check(duplex, Lng.T("С двух сторон"), pad, y + App.S(2));
            Combo(edge, pad + labw, y, inner - labw);
            // Index 0 is the long edge and 1 the short edge; ApplyToSettings maps them to
            // Duplex.Vertical and Duplex.Horizontal.
            edge.Items.AddRange(new object[] { Lng.T("переворот по длинному краю"), Lng.T("переворот по короткому краю") });
            edge.SelectedIndex = 0;
            y += App.S(32);
            outp.Controls.Add(new Label { Text = Lng.T("Пометки"), AutoSize = true, Location = new Point(pad, y + App.S(3)) });
            Combo(what, pad + labw, y, inner - labw);
            // Index 0 prints annotations and index 1 prints only the document. Options, PageImage
            // and SaveOptions test for these indices.
            what.Items.AddRange(new object[] { Lng.T("Печатать (маркер, заметки, штампы, поля)"), Lng.T("Не печатать — только документ") });
            y += App.S(32);
            duplexNote.AutoSize = true; duplexNote.MaximumSize = new Size(inner, 0);
            duplexNote.ForeColor = App.TextDim; duplexNote.Font = App.F(8.5f);
            duplexNote.Location = new Point(pad, y);
            // ApplyInfo shows this note only for a valid printer that reports no duplex support.
            duplexNote.Text = Lng.T("Этот принтер не печатает с двух сторон сам.");
            duplexNote.Visible = false;
            outp.Controls.AddRange(new Control[] { orient, paper, duplex, edge, what, duplexNote });
            outp.Height = y + App.S(20);

            // Sections are stacked again whenever the column resizes.
            left.Resize += (s, e) => Relayout();
        }

        /// <summary>
        /// Creates a section panel at full column width with an optional bold title. The panel is
        /// registered for Relayout and added to the column.
        /// </summary>
        private Panel Block(string title)
        {
            Panel p = new Panel { BackColor = App.Bar, Width = left.ClientSize.Width };
            if (title != null)
                p.Controls.Add(new Label { Text = title, Font = App.F(9.5f, FontStyle.Bold), AutoSize = true,
                    Location = new Point(App.S(20), App.S(10)) });
            blocks.Add(p);
            left.Controls.Add(p);
            return p;
        }

        private int Y0 { get { return App.S(34); } }     // первая строка под заголовком блока

        /// <summary>
        /// Places sections one after another, starting at minus the current scroll offset, because
        /// child positions in a scrolled panel are relative to the visible area.
        /// </summary>
        private void Relayout()
        {
            int baseY = -left.VerticalScroll.Value;
            foreach (Panel p in blocks)
            {
                p.Width = left.ClientSize.Width;
                p.Top = baseY;
                baseY += p.Height;
            }
        }

        /// <summary>
        /// Highlights the chosen mode button, shows only its panel, sizes the layout section to it
        /// plus 8 units, restacks sections and rebuilds.
        /// </summary>
        private void SetMode(int m)
        {
            mode = m;
            for (int i = 0; i < 4; i++)
            {
                bool on = (mode == i);     // индекс панели режима == его пункту кнопки
                Flat(modeBtn[i], on ? Light(Theme.AccentOn, .85f) : App.Input, on ? Theme.AccentOn : App.Text,
                    on ? Theme.AccentOn : App.Line, on ? Light(Theme.AccentOn, .85f) : App.Hover);
                modeBtn[i].Font = App.F(9f);
                modePanel[i].Visible = on;
            }
            ((Panel)modePanel[m].Parent).Height = modePanel[m].Bottom + App.S(8);
            Relayout();
            // Changed is a no-op under SetModeQuiet, which LoadOptions uses.
            Changed();
        }

        // ------------------------------------------------------------------ предпросмотр

        private void BuildPreview()
        {
            // The preview fills the remaining area and is painted entirely by PaintPreview;
            // navigation buttons and labels sit along its bottom edge.
            preview.Dock = DockStyle.Fill;
            preview.BackColor = App.Back;
            // DoubleBuffered is protected on Panel, so it is set through reflection; this avoids
            // flicker when PaintPreview redraws.
            typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(preview, true, null);
            preview.Paint += PaintPreview;
            preview.Resize += (s, e) => { LayoutNav(); preview.Invalidate(); };
            prev.Text = "‹"; next.Text = "›";
            foreach (Button b in new[] { prev, next })
            {
                b.Size = new Size(App.S(40), App.S(34));
                b.Font = App.F(13f, FontStyle.Bold);
                Flat(b, App.Input, App.Text, App.Line, App.Hover);
            }
            prev.Click += (s, e) => Turn(-1);
            next.Click += (s, e) => Turn(1);
            sheetLab.AutoSize = false; sheetLab.TextAlign = ContentAlignment.MiddleCenter;
            sheetLab.Font = App.F(9.5f, FontStyle.Bold);
            sheetLab.BackColor = App.Back;
            docLab.AutoSize = false; docLab.TextAlign = ContentAlignment.MiddleCenter;
            docLab.ForeColor = App.TextDim; docLab.Font = App.F(8.5f);
            docLab.BackColor = App.Back;
            preview.Controls.AddRange(new Control[] { prev, next, sheetLab, docLab });
            // Scrolling down (negative Delta) goes to the next sheet, and scrolling up to the
            // previous one.
            preview.MouseWheel += (s, e) => Turn(e.Delta < 0 ? 1 : -1);
        }

        private void LayoutNav()
        {
            // The navigation row sits 64 units above the bottom, with the document label right
            // below it. The sheet label is centred and 220 units wide.
            int ny = preview.Height - App.S(64);
            sheetLab.SetBounds(preview.Width / 2 - App.S(110), ny, App.S(220), App.S(34));
            prev.Location = new Point(sheetLab.Left - prev.Width - App.S(6), ny);
            next.Location = new Point(sheetLab.Right + App.S(6), ny);
            docLab.SetBounds(App.S(10), ny + App.S(36), preview.Width - App.S(20), App.S(22));
        }

        /// <summary>
        /// Moves by d sheets, clamped to the first and last sheet. It does nothing when the list is
        /// empty or the index would not change.
        /// </summary>
        private void Turn(int d)
        {
            if (sheets.Count == 0) return;
            int n = Math.Max(0, Math.Min(sheets.Count - 1, sheetIx + d));
            if (n == sheetIx) return;
            sheetIx = n;
            UpdateNav();
            preview.Invalidate();
        }

        // ------------------------------------------------------------------ параметры

        private void LoadOptions()
        {
            // Fills controls from Cfg, with defaults for missing keys. Indices and numbers are
            // clamped to each control's range, and unparsable numbers read as 0 through Int.
            int i = printer.Items.IndexOf(ps.PrinterName);
            if (i >= 0) printer.SelectedIndex = i;
            // The copy count is not remembered and always starts at 1.
            copies.Value = 1;
            collate.Checked = Cfg.Get("ПечатьРазобрать", "1") == "1";
            gray.Checked = Cfg.Get("ПечатьСерая", "0") == "1";
            toner.Checked = Cfg.Get("ПечатьЭконом", "0") == "1";
            // More than one selected page preselects "Selected"; otherwise "All" is preselected.
            pagesBox.SelectedIndex = (selected.Length > 1) ? 2 : 0;
            // When the newer scale key is missing, the older fit-to-page key decides: "1" gives
            // fit (0), and anything else gives index 2.
            int sc = Int(Cfg.Get("ПечатьМасштаб", Cfg.Get("ПечатьПоРазмеру", "1") == "1" ? "0" : "2"));
            scaleBox.SelectedIndex = Math.Max(0, Math.Min(3, sc));
            custom.Value = Clamp(Int(Cfg.Get("ПечатьСвой", "100")), 10, 400);
            paperByPdf.Checked = Cfg.Get("ПечатьБумагаPdf", "0") == "1";
            // A saved per-sheet value that is not in the list gives IndexOf -1, which becomes
            // index 0, that is, 2 per sheet.
            perSheet.SelectedIndex = Math.Max(0, Array.IndexOf("2 4 6 9 16".Split(' '), Cfg.Get("ПечатьНаЛист", "2")));
            order.SelectedIndex = (Cfg.Get("ПечатьПорядок", "0") == "1") ? 1 : 0;
            frames.Checked = Cfg.Get("ПечатьРамки", "0") == "1";
            sides.SelectedIndex = 0;                    // обе стороны — значение по умолчанию
            // Binding is on the right only when the saved value is exactly "1".
            bindL.Checked = Cfg.Get("ПечатьПереплёт", "0") != "1"; bindR.Checked = !bindL.Checked;
            poster.Value = Clamp(Int(Cfg.Get("ПечатьПостер", "200")), 50, 800);
            overlap.Value = Clamp(Int(Cfg.Get("ПечатьПерекрытие", "10")), 0, 50);
            marks.Checked = Cfg.Get("ПечатьМетки", "1") == "1";
            // Orientation uses the same fallback: a missing new key reads the old rotate key,
            // where "1" means Auto (0) and anything else portrait (1).
            int orx = Int(Cfg.Get("ПечатьОриентация", Cfg.Get("ПечатьПоворот", "1") == "1" ? "0" : "1"));
            orient.SelectedIndex = Math.Max(0, Math.Min(2, orx));
            what.SelectedIndex = (Cfg.Get("ПечатьПометки", "1") == "1") ? 0 : 1;
            duplex.Checked = Cfg.Get("ПечатьДвусторонняя", "0") == "1";
            edge.SelectedIndex = (Cfg.Get("ПечатьКрай", "0") == "1") ? 1 : 0;
            // The mode is applied last, without triggering Changed.
            SetModeQuiet(Math.Max(0, Math.Min(3, Int(Cfg.Get("ПечатьРежим", "0")))));
        }

        /// <summary>
        /// Runs SetMode with loading forced on, then restores the previous value, so a caller that
        /// is already loading stays loading.
        /// </summary>
        private void SetModeQuiet(int m)
        {
            bool old = loading; loading = true;
            SetMode(m);
            loading = old;
        }

        /// <summary>
        /// Parses an integer, returning 0 for null, empty or unparsable text.
        /// </summary>
        private static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
        /// <summary>
        /// Clamps v to the range a to b and returns a decimal for NumericUpDown.Value.
        /// </summary>
        private static decimal Clamp(int v, int a, int b) { return Math.Max(a, Math.Min(b, v)); }

        /// <summary>
        /// Writes every option back to Cfg as "0"/"1" flags or index strings. The copy count is not
        /// saved, and Go saves the paper name separately.
        /// </summary>
        private void SaveOptions()
        {
            // The default printer is stored as an empty string, so the next run uses whatever
            // printer is the default then.
            Cfg.Set("Принтер", ps.PrinterName == new PrinterSettings().PrinterName ? "" : ps.PrinterName);
            Cfg.Set("ПечатьРазобрать", collate.Checked ? "1" : "0");
            Cfg.Set("ПечатьСерая", gray.Checked ? "1" : "0");
            Cfg.Set("ПечатьЭконом", toner.Checked ? "1" : "0");
            Cfg.Set("ПечатьРежим", mode.ToString());
            Cfg.Set("ПечатьМасштаб", scaleBox.SelectedIndex.ToString());
            Cfg.Set("ПечатьСвой", ((int)custom.Value).ToString());
            Cfg.Set("ПечатьПоРазмеру", scaleBox.SelectedIndex == 0 ? "1" : "0");   // обратная совместимость
            Cfg.Set("ПечатьБумагаPdf", paperByPdf.Checked ? "1" : "0");
            Cfg.Set("ПечатьНаЛист", (string)perSheet.SelectedItem ?? "2");
            Cfg.Set("ПечатьПорядок", order.SelectedIndex.ToString());
            Cfg.Set("ПечатьРамки", frames.Checked ? "1" : "0");
            Cfg.Set("ПечатьПереплёт", bindR.Checked ? "1" : "0");
            Cfg.Set("ПечатьПостер", ((int)poster.Value).ToString());
            Cfg.Set("ПечатьПерекрытие", ((int)overlap.Value).ToString());
            Cfg.Set("ПечатьМетки", marks.Checked ? "1" : "0");
            Cfg.Set("ПечатьОриентация", orient.SelectedIndex.ToString());
            // The old rotate key mirrors the Auto orientation, matching the fallback read by
            // LoadOptions.
            Cfg.Set("ПечатьПоворот", orient.SelectedIndex == 0 ? "1" : "0");
            Cfg.Set("ПечатьПометки", what.SelectedIndex == 0 ? "1" : "0");
            Cfg.Set("ПечатьДвусторонняя", duplex.Checked ? "1" : "0");
            Cfg.Set("ПечатьКрай", edge.SelectedIndex == 1 ? "1" : "0");
        }

        // ------------------------------------------------------------------ принтер

        // Опрос принтера — в фоне: медленный принтер не должен подвешивать окно.
        private void PrinterChanged()
        {
            // Clears info and disables Print and Properties until the reply for this printer
            // arrives; the generation taken here tags that reply.
            info = null;
            int gen = ++infoGen;
            status.Text = Lng.T("Опрашиваем принтер…");
            go.Enabled = false; props.Enabled = false;
            // The name is captured on the UI thread, and the worker builds its own PrinterSettings
            // from it instead of touching pd.
            string name = ps.PrinterName;
            // Context of the calling thread, used to post the result back to it.
            SynchronizationContext ui = SynchronizationContext.Current;
            new Thread(() =>
            {
                PrInfo pi = new PrInfo();
                try
                {
                    PrinterSettings p = new PrinterSettings { PrinterName = name };
                    // Each capability read has its own try, so a failing property leaves its
                    // default without losing the rest of the reply.
                    pi.Valid = p.IsValid;
                    if (pi.Valid)
                    {
                        try { pi.CanDuplex = p.CanDuplex; } catch { }
                        try { foreach (PaperSize s in p.PaperSizes) pi.Papers.Add(s); } catch { }
                        try
                        {
                            // The default paper name and the hard margins come from the driver's
                            // default page settings.
                            PageSettings def = p.DefaultPageSettings;
                            pi.DefPaper = def.PaperSize.PaperName;
                            pi.HardX = def.HardMarginX * 0.72f;   // сотые дюйма → точки
                            pi.HardY = def.HardMarginY * 0.72f;
                        }
                        catch { }
                    }
                }
                catch { }
                // The reply is posted to the UI thread's context, which works before the window
                // exists. A swallowed exception simply means the reply is lost.
                try { Action apply = new Action(() =>
                {
                    if (gen != infoGen || IsDisposed) return;     // устаревший ответ
                    ApplyInfo(pi);
                });
                // Without a captured context, the reply goes through BeginInvoke on the form
                // instead.
                if (ui != null) ui.Post(_ => apply(), null); else BeginInvoke(apply); } catch { }
            }) { IsBackground = true, Name = "CPDF-PrinterInfo" }.Start();
        }

        /// <summary>
        /// Printer chosen in this dialog, readable by the caller after the dialog closes.
        /// </summary>
        public string PrinterName { get { return ps.PrinterName; } }

        /// <summary>
        /// Stores the reply and refreshes the duplex and paper controls with loading forced on, so
        /// their events do not rebuild. One Rebuild follows at the end, unless the caller was
        /// itself loading.
        /// </summary>
        private void ApplyInfo(PrInfo pi)
        {
            info = pi;
            bool old = loading; loading = true;
            try
            {
                // Двусторонняя печать — только если принтер умеет.
                duplex.Enabled = pi.CanDuplex;
                duplexNote.Visible = !pi.CanDuplex && pi.Valid;
                // A printer without duplex support also clears the check, so a remembered duplex
                // choice is dropped for it.
                if (!pi.CanDuplex) duplex.Checked = false;
                edge.Enabled = pi.CanDuplex && duplex.Checked;
                props.Enabled = pi.Valid;

                paper.Items.Clear();
                // Paper choice: the name saved by Go wins, then the printer's default paper, then
                // the first listed. An empty paper list leaves nothing selected.
                string want = Cfg.Get("ПечатьБумага", "");
                int selIx = -1;
                foreach (PaperSize s in pi.Papers)
                {
                    int i = paper.Items.Add(new PaperItem(s));
                    if (want.Length > 0 && s.PaperName == want) selIx = i;
                    else if (selIx < 0 && s.PaperName == pi.DefPaper) selIx = i;
                }
                // Math.Max turns a missing match (-1) into the first item.
                if (paper.Items.Count > 0) paper.SelectedIndex = Math.Max(0, selIx);
            }
            finally { loading = old; }
            if (!loading) Rebuild();
        }

        /// <summary>
        /// Opens the printer driver's own properties dialog on the current DEVMODE. If the user
        /// confirms, it copies copies, collation, colour, duplex and paper back into the controls.
        /// </summary>
        private void PrinterProps()
        {
            // свойства драйвера
            IntPtr dev = IntPtr.Zero, outDm = IntPtr.Zero;
            try
            {
                ApplyToSettings();            // не терять выбор пользователя
                // GetHdevmode returns a global handle holding a DEVMODE built from pd's page
                // settings. It is locked to get a pointer for DocumentProperties and freed in
                // finally.
                dev = ps.GetHdevmode(pd.DefaultPageSettings);
                IntPtr inDm = GlobalLock(dev);
                // With mode 0, DocumentProperties returns the buffer size needed for the output
                // DEVMODE. A non-positive value ends the method without showing anything.
                int need = DocumentProperties(Handle, IntPtr.Zero, ps.PrinterName, IntPtr.Zero, inDm, 0);
                if (need <= 0) { GlobalUnlock(dev); return; }
                outDm = Marshal.AllocHGlobal(need);
                // Shows the driver dialog starting from inDm and writes the result to outDm; a
                // return value of 1 means the user confirmed.
                int r = DocumentProperties(Handle, IntPtr.Zero, ps.PrinterName, outDm, inDm,
                    8 /* DM_IN_PROMPT */ | 4 /* DM_OUT_BUFFER */ | 2 /* DM_IN_BUFFER */);
                GlobalUnlock(dev);
                if (r == 1)
                {
                    // Both the printer settings and the default page settings take the new
                    // DEVMODE, so Go prints with what the driver dialog set.
                    ps.SetHdevmode(outDm);
                    pd.DefaultPageSettings.SetHdevmode(outDm);
                    bool old = loading; loading = true;
                    try
                    {
                        // The driver's copy count is clamped to the spinner's 1–999 range.
                        copies.Value = Math.Max(1, Math.Min(999, (int)ps.Copies));
                        collate.Checked = ps.Collate;
                        try { gray.Checked = !pd.DefaultPageSettings.Color; } catch { }
                        if (info != null && info.CanDuplex)
                        {
                            // Duplex counts as on for any value other than Simplex or Default, and
                            // Horizontal selects the short-edge item.
                            duplex.Checked = (ps.Duplex != Duplex.Simplex && ps.Duplex != Duplex.Default);
                            if (duplex.Checked) edge.SelectedIndex = (ps.Duplex == Duplex.Horizontal) ? 1 : 0;
                        }
                        // The driver's paper is selected in the list by name; a name that is not
                        // listed keeps the current choice.
                        string nm = pd.DefaultPageSettings.PaperSize.PaperName;
                        for (int i = 0; i < paper.Items.Count; i++)
                            if (((PaperItem)paper.Items[i]).P.PaperName == nm) { paper.SelectedIndex = i; break; }
                    }
                    finally { loading = old; }
                    // Changed runs after loading is restored, so one Rebuild reflects all the
                    // copied settings.
                    propsTouched = true;
                    Changed();
                }
            }
            catch (Exception ex) { Log.Write("свойства принтера: " + ex.Message); }
            finally
            {
                // The DEVMODE handle and the output buffer are released on every path, including
                // the early return.
                if (dev != IntPtr.Zero) GlobalFree(dev);
                if (outDm != IntPtr.Zero) Marshal.FreeHGlobal(outDm);
            }
        }

        // ------------------------------------------------------------------ геометрия

        private PrOptions Options()
        {
            // Takes a snapshot of the layout controls for PrLayout. Math.Max turns an index of -1
            // (nothing selected) into 0.
            return new PrOptions
            {
                Mode = mode,
                Scale = scaleBox.SelectedIndex,
                Custom = (int)custom.Value,
                PaperByPdf = paperByPdf.Checked,
                PerSheet = Int((string)perSheet.SelectedItem ?? "2"),
                ByColumns = (order.SelectedIndex == 1),
                Frames = frames.Checked,
                BindRight = bindR.Checked,
                Sides = Math.Max(0, sides.SelectedIndex),
                Poster = (int)poster.Value,
                Overlap = (int)overlap.Value,
                PosterMarks = marks.Checked,
                Orient = Math.Max(0, orient.SelectedIndex),
                Annots = (what.SelectedIndex != 1),
                Gray = gray.Checked
            };
        }

        /// <summary>
        /// Builds the zero-based page list from the page source (0 all, 1 current, 2 selected, 3
        /// range), then filters it by parity and may reverse it. err is set only by the range
        /// parser.
        /// </summary>
        private List<int> Pages(out string err)
        {
            err = null;
            List<int> r;
            switch (pagesBox.SelectedIndex)
            {
                // The current index is clamped into the document; current 15 in a 10-page file
                // gives page 9.
                case 1: r = new List<int> { Math.Max(0, Math.Min(doc.Count - 1, current)) }; break;
                case 2:
                    r = new List<int>(selected);
                    if (r.Count == 0) for (int i = 0; i < doc.Count; i++) r.Add(i);   // ничего не выбрано — все
                    // The selection is sorted, so pages print in document order whatever order
                    // they were selected in.
                    r.Sort(); break;
                case 3:
                    int[] rg = PageRange.Parse(range.Text, doc.Count, out err);
                    // A failed parse yields an empty list, so there is nothing to print and the
                    // status shows err.
                    r = (rg != null) ? new List<int>(rg) : new List<int>();
                    break;
                default:
                    r = new List<int>();
                    for (int i = 0; i < doc.Count; i++) r.Add(i);
                    break;
            }
            switch (parity.SelectedIndex)
            {
                // Parity tests one-based numbers: index 0 is page 1 and counts as odd. So
                // [0,1,2,3] keeps [0,2] for odd and [1,3] for even.
                case 1: r = r.FindAll(i => (i + 1) % 2 == 1); break;
                case 2: r = r.FindAll(i => (i + 1) % 2 == 0); break;
            }
            if (reverse.Checked && mode != 2) r.Reverse();     // у брошюры свой порядок
            return r;
        }

        private PaperSize SelectedPaper
        {
            get { PaperItem it = paper.SelectedItem as PaperItem; return it == null ? null : it.P; }
        }

        /// <summary>
        /// Printable area in points: hundredths of an inch times 0.72, or 595×842 when no paper is
        /// known, minus the hard margin on each side. For example, 850×1100 becomes 612×792, and 4
        /// mm margins leave about 589.3×769.3. Each side stays at least 50, and landscape swaps
        /// them.
        /// </summary>
        private SizeF Area(bool land, PaperSize p)
        {
            float w = p != null ? p.Width * 0.72f : 595f;
            float h = p != null ? p.Height * 0.72f : 842f;   // сотые дюйма → точки
            float mx = info != null ? info.HardX : 0;
            float my = info != null ? info.HardY : 0;
            if (mx <= 0) mx = 4 * Mm;      // запасное, если принтер не ответил
            if (my <= 0) my = 4 * Mm;
            float W = Math.Max(50, w - 2 * mx), H = Math.Max(50, h - 2 * my);
            return land ? new SizeF(H, W) : new SizeF(W, H);
        }

        // В режиме «Размер» с бумагой по размеру страницы — ближайший формат из доступных.
        private PaperSize PaperFor(SizeF page)
        {
            PaperSize sel = SelectedPaper;
            if (mode != 0 || !paperByPdf.Checked) return sel;
            // The page size is converted back to hundredths of an inch with the short side first,
            // so orientation does not matter when matching.
            float pw = Math.Min(page.Width, page.Height) / 0.72f, ph = Math.Max(page.Width, page.Height) / 0.72f;
            // A paper wins only if both sides differ from the page by less than 20 hundredths of
            // an inch; the smallest worst-side difference is taken. For a 612×792 point page
            // (850×1100), an 850×1100 paper matches with d=0, while 827×1169 is rejected with
            // d=69.
            PaperSize best = null; float bestd = 20f;
            if (info != null)
                foreach (PaperSize s in info.Papers)
                {
                    float w = Math.Min(s.Width, s.Height), h = Math.Max(s.Width, s.Height);
                    float d = Math.Max(Math.Abs(w - pw), Math.Abs(h - ph));
                    if (d < bestd) { bestd = d; best = s; }
                }
            return best ?? sel;        // нет подходящего — то, что выбрал пользователь
        }

        // ------------------------------------------------------------------ события

        private void Changed()
        {
            // Ignored while loading; otherwise it updates which dependent controls are enabled,
            // then rebuilds the layout and preview.
            if (loading) return;
            // The edge choice applies only when duplex is available and checked.
            edge.Enabled = duplex.Enabled && duplex.Checked;
            range.Enabled = true;
            // The custom percentage applies only to the custom scale item, index 3.
            custom.Enabled = scaleBox.SelectedIndex == 3;
            Rebuild();
        }

        /// <summary>
        /// Recomputes the page list, the sheets and the status line, keeps the shown sheet in range
        /// and repaints. Print is enabled only with at least one sheet and a valid printer reply.
        /// </summary>
        private void Rebuild()
        {
            string err;
            pageList = Pages(out err);
            // The range box is tinted when Range is the page source and parsing reported an error.
            range.BackColor = (pagesBox.SelectedIndex == 3 && err != null) ? Light(H(0xB3261E), .8f) : App.Input;
            PrOptions o = Options();
            // With paper by PDF size, each page is laid out for the paper matched to that page.
            if (mode == 0 && paperByPdf.Checked)
            {
                // Pages are laid out one at a time, each with the printable area of the paper
                // PaperFor matched to it; the resulting sheets are joined in page order.
                sheets = new List<PrSheet>();
                foreach (int pg in pageList)
                {
                    PaperSize pp = PaperFor(doc.Pages[pg]);
                    sheets.AddRange(PrLayout.Build(new List<int> { pg }, i => doc.Pages[i], land => Area(land, pp), o));
                }
            }
            else
                sheets = PrLayout.Build(pageList, i => doc.Pages[i], land => Area(land, SelectedPaper), o);
            if (mode == 3 && pageList.Count > 0)
            {
                // Poster orientation comes from the first page: landscape if it is wider than
                // tall, or when landscape is forced (orient 2). The note shows how many tiles that
                // page needs.
                bool land = doc.Pages[pageList[0]].Width > doc.Pages[pageList[0]].Height || o.Orient == 2;
                SizeF cell = Area(land, SelectedPaper);
                posterNote.Text = Lng.T("Листов на страницу:") + " " + PrLayout.Tiles(doc.Pages[pageList[0]], cell, o);
            }
            // A shorter sheet list pulls the index back to the last sheet, or to 0 when the list
            // is empty.
            if (sheetIx >= sheets.Count) sheetIx = Math.Max(0, sheets.Count - 1);

            bool can = info != null && info.Valid;
            go.Enabled = sheets.Count > 0 && can;
            string n = SheetsWord(sheets.Count) + (copies.Value > 1 ? " × " + copies.Value : "");
            // Status priority: waiting for the printer, printer unavailable, range error, nothing
            // to print, then the sheet count with copies, such as "3 sheets × 2".
            status.Text = info == null ? Lng.T("Опрашиваем принтер…")
                : !can ? Lng.T("Принтер недоступен")
                : err != null && pagesBox.SelectedIndex == 3 ? err
                : sheets.Count == 0 ? Lng.T("Нечего печатать — проверьте страницы")
                : Lng.T("Будет напечатано:") + " " + n;
            UpdateNav();
            preview.Invalidate();
        }

        /// <summary>
        /// Returns the sheet count with a plural form. English picks sheet or sheets; otherwise
        /// 11–14 take "листов", a last digit of 1 takes "лист", 2–4 take "листа", and the rest
        /// "листов". So 21 gives "лист", 12 "листов", 23 "листа" and 25 "листов".
        /// </summary>
        private static string SheetsWord(int n)
        {
            if (Lng.En) return n.ToString() + (n == 1 ? " sheet" : " sheets");
            int m = n % 100, d = n % 10;
            return n.ToString() + (m >= 11 && m <= 14 ? Lng.T(" листов") : d == 1 ? Lng.T(" лист") : d >= 2 && d <= 4 ? Lng.T(" листа") : Lng.T(" листов"));
        }

        private void UpdateNav()
        {
            // The label and arrow states follow sheetIx. The document label shows the size in mm
            // of the first page on the sheet and the paper it uses.
            sheetLab.Text = sheets.Count == 0 ? "—"
                : Lng.T("Лист") + " " + (sheetIx + 1) + " " + Lng.T("из") + " " + sheets.Count;
            prev.Enabled = sheetIx > 0;
            next.Enabled = sheetIx < sheets.Count - 1;
            string info2 = "";
            if (sheets.Count > 0 && sheets[sheetIx].Cells.Count > 0)
            {
                int first = sheets[sheetIx].Cells[0].Page;
                // A negative page marks an empty slot; empty slots are skipped here and when
                // drawing.
                if (first >= 0)
                {
                    SizeF sz = doc.Pages[first];
                    info2 = Lng.T("Документ:") + " " + Mm1(sz.Width) + " × " + Mm1(sz.Height) + " " + Lng.T("мм");
                }
            }
            // The paper shown follows the same rule as the preview and printing: a per-page match
            // in size mode with paper-by-PDF, otherwise the chosen paper.
            PaperSize p = (mode == 0 && paperByPdf.Checked && sheets.Count > 0 && sheets[sheetIx].Cells.Count > 0 && sheets[sheetIx].Cells[0].Page >= 0)
                ? PaperFor(doc.Pages[sheets[sheetIx].Cells[0].Page]) : SelectedPaper;
            if (p != null) info2 += (info2.Length > 0 ? "   ·   " : "") + Lng.T("Бумага:") + " " + p.PaperName;
            docLab.Text = info2;
        }

        /// <summary>
        /// Converts points to millimetres with at most one decimal; 595 pt gives 209.9.
        /// </summary>
        private static string Mm1(float pt) { return (pt / Mm).ToString("0.#"); }

        // ---- кэш растров: страницы повторяются между ячейками ----
        private Bitmap PageImage(int page, int w, int rot)
        {
            // Returns a cached render of a page at width w, rendering and caching it on a miss.
            bool an = (what.SelectedIndex != 1);
            // The fields use separate bits: page from bit 20, width from bit 2, rotation bit 1,
            // annotation bit 0. Preview widths stay at or below 1000, so XOR acts like OR. Page 3,
            // width 500, rotated and annotated gives 3145728+2000+2+1 = 3147731.
            long key = ((long)page << 20) ^ ((long)w << 2) ^ (rot << 1) ^ (an ? 1 : 0);
            Bitmap b;
            if (cache.TryGetValue(key, out b)) return b;
            // More than 40 entries clears the whole cache and disposes every bitmap, rather than
            // evicting single entries.
            if (cache.Count > 40)
            {
                foreach (Bitmap x in cache.Values) x.Dispose();
                cache.Clear();
            }
            try
            {
                // Width is at least 8 pixels. A rotated cell is rendered upright and then turned
                // 90 degrees, so its rendered width becomes its height.
                b = doc.Render(page, Math.Max(8, w), doc.Gen, an);
                if (b != null && rot == 1) b.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }
            catch { b = null; }
            // A failed render returns null and is not cached, so it is tried again on the next
            // paint.
            if (b != null) cache[key] = b;
            return b;
        }

        // ---- предпросмотр листа ----
        private void PaintPreview(object sender, PaintEventArgs e)
        {
            // Paints the current sheet as white paper scaled to the panel, with a drop shadow and
            // each cell's page clipped to its area. Frames, the sheet label and, for booklets, a
            // dashed fold line are drawn on top.
            Graphics g = e.Graphics;
            g.Clear(App.Back);
            if (sheets.Count == 0)
            {
                TextRenderer.DrawText(g, Lng.T("Нечего печатать — проверьте страницы"), App.F(10f), new Rectangle(0, 0, preview.Width, preview.Height - App.S(70)),
                    App.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            PrSheet sh = sheets[sheetIx];
            // Paper for this sheet, matched from its first page in size mode with paper-by-PDF.
            PaperSize ps2 = (mode == 0 && paperByPdf.Checked && sh.Cells.Count > 0 && sh.Cells[0].Page >= 0)
                ? PaperFor(doc.Pages[sh.Cells[0].Page]) : SelectedPaper;
            // Paper size in points (595×842 if unknown), swapped for landscape. The printable area
            // is centred on it, so ox and oy are the margins.
            float pw = ps2 != null ? ps2.Width * 0.72f : 595f, ph = ps2 != null ? ps2.Height * 0.72f : 842f;
            if (sh.Landscape) { float t = pw; pw = ph; ph = t; }
            SizeF nom = Area(sh.Landscape, ps2);
            float ox = (pw - nom.Width) / 2, oy = (ph - nom.Height) / 2;

            // Scale s fits the whole sheet into the panel minus 60 units across and 110 down,
            // leaving room for navigation. For example, a 612×792 sheet in a 500×600 area gives
            // s=min(0.817, 0.758)=0.758, so it is drawn 463×600.
            int aw = preview.Width - App.S(60), ah = preview.Height - App.S(110);
            float s = Math.Min(aw / pw, ah / ph);
            int W = (int)(pw * s), H = (int)(ph * s);
            int ox0 = (preview.Width - W) / 2, oy0 = App.S(24) + (ah - H) / 2;
            // The shadow is offset 3 pixels right and 4 down.
            using (SolidBrush shd = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillRectangle(shd, ox0 + 3, oy0 + 4, W, H);
            g.FillRectangle(Brushes.White, ox0, oy0, W, H);
            using (Pen pen = new Pen(App.Line)) g.DrawRectangle(pen, ox0, oy0, W - 1, H - 1);
            float zx = ox0 + ox * s, zy = oy0 + oy * s;     // начало печатной области

            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            ImageAttributes ia = null;
            // Grayscale preview: each output colour channel becomes 0.30 R + 0.59 G + 0.11 B, and
            // alpha is unchanged.
            if (gray.Checked)
            {
                ia = new ImageAttributes();
                ia.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[]{.30f,.30f,.30f,0f,0f}, new[]{.59f,.59f,.59f,0f,0f},
                    new[]{.11f,.11f,.11f,0f,0f}, new float[]{0,0,0,1,0}, new float[]{0,0,0,0,1}
                }));
            }
            try
            {
                foreach (PrCell c in sh.Cells)
                {
                    if (c.Page < 0) continue;
                    RectangleF dst = new RectangleF(zx + c.Dest.X * s, zy + c.Dest.Y * s, c.Dest.Width * s, c.Dest.Height * s);
                    RectangleF clip = new RectangleF(zx + c.Clip.X * s, zy + c.Clip.Y * s, c.Clip.Width * s, c.Clip.Height * s);
                    // Render width follows the cell's on-screen width, or its height for rotated
                    // cells, plus 1, capped at 1000 pixels.
                    int cw = (int)Math.Min(1000, (c.Rot == 1 ? dst.Height : dst.Width) + 1);
                    Bitmap b = PageImage(c.Page, cw, c.Rot);
                    // Graphics state is saved and restored around each cell, so one cell's clip
                    // does not carry into the next.
                    GraphicsState st = g.Save();
                    g.SetClip(clip);
                    if (b != null)
                    {
                        // The overload taking ImageAttributes needs an integer destination, so the
                        // rectangle is rounded.
                        if (ia != null) g.DrawImage(b, Rectangle.Round(dst), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, ia);
                        else g.DrawImage(b, dst);
                    }
                    g.Restore(st);
                    if (c.Frame)
                        using (Pen rp = new Pen(Color.FromArgb(120, 0, 0, 0))) g.DrawRectangle(rp, dst.X, dst.Y, dst.Width, dst.Height);
                }
                // подпись листа
                if (sh.Mark != null)
                    TextRenderer.DrawText(g, sh.Mark, App.F(8f), new Point((int)zx + 2, (int)zy + 2), Color.Gray);
                // линия сгиба — для брошюры
                if (mode == 2)
                    using (Pen pen = new Pen(Color.FromArgb(90, 0, 0, 0)) { DashStyle = DashStyle.Dash })
                        g.DrawLine(pen, ox0 + W / 2, oy0 + 4, ox0 + W / 2, oy0 + H - 4);
            }
            finally { if (ia != null) ia.Dispose(); }
        }

        // ---- печать ----

        private void ApplyToSettings()
        {
            // Copies the dialog's choices into pd; it runs before printing and before opening the
            // driver properties.
            ps.Copies = (short)copies.Value;
            ps.Collate = collate.Checked;
            try { pd.DefaultPageSettings.Color = !gray.Checked; } catch { }
            if (info != null && info.CanDuplex)
            {
                bool dup = duplex.Checked || (mode == 2 && sides.SelectedIndex == 0);   // брошюра на обе стороны — двусторонняя
                // Booklets always flip on the short edge (Horizontal); otherwise edge index 1
                // gives Horizontal and 0 gives Vertical. Without duplex support, the printer's
                // duplex setting is left as it was.
                ps.Duplex = dup ? (mode == 2 || edge.SelectedIndex == 1 ? Duplex.Horizontal : Duplex.Vertical) : Duplex.Simplex;
            }
            PaperSize p = SelectedPaper;
            // A failure to assign the paper is ignored, and the previous paper stays.
            if (p != null) { try { pd.DefaultPageSettings.PaperSize = p; } catch { } }
            // Toner saving picks the first draft resolution the printer lists; without one, the
            // resolution is unchanged.
            if (toner.Checked)
                try
                {
                    foreach (PrinterResolution r in ps.PrinterResolutions)
                        if (r.Kind == PrinterResolutionKind.Draft) { pd.DefaultPageSettings.PrinterResolution = r; break; }
                }
                catch { }
        }

        /// <summary>
        /// Saves options, applies settings and hides the dialog, then runs PrintDocument on a
        /// worker thread while a progress window is modal. Afterwards it records the results and
        /// closes with OK.
        /// </summary>
        private void Go()
        {
            if (sheets.Count == 0 || info == null || !info.Valid) return;
            SaveOptions();
            PaperSize p = SelectedPaper;
            if (p != null) Cfg.Set("ПечатьБумага", p.PaperName);
            ApplyToSettings();

            PrOptions o = Options();
            // The sheet list is captured here, and the print handlers use it rather than
            // rebuilding.
            List<PrSheet> list = sheets;
            // The same paper rule as the preview and docLab, so printed sheets match what was
            // shown.
            Func<PrSheet, PaperSize> paperFor = sh => (mode == 0 && paperByPdf.Checked && sh.Cells.Count > 0 && sh.Cells[0].Page >= 0)
                ? PaperFor(doc.Pages[sh.Cells[0].Page]) : SelectedPaper;

            Hide();
            PrintProgress prog = new PrintProgress(list.Count, ps.PrinterName);
            // Index of the sheet being printed, shared by both handlers: QueryPageSettings
            // prepares sheet i, and PrintPage draws it and then advances i.
            int i = 0;
            pd.PrintController = new StandardPrintController();   // без окна состояния печати
            // All positions are computed from the device's printable area, not from the page
            // margins.
            pd.OriginAtMargins = false;
            pd.QueryPageSettings += (s, e) =>
            {
                // Orientation and paper are set per sheet, so sheets in one job can differ.
                if (i >= list.Count) return;
                e.PageSettings.Landscape = list[i].Landscape;
                PaperSize ps2 = paperFor(list[i]);
                if (ps2 != null) { try { e.PageSettings.PaperSize = ps2; } catch { } }
            };
            pd.PrintPage += (s, e) =>
            {
                // Cancelling stops before the current sheet is drawn, so that sheet is not counted
                // in Printed.
                if (prog.Cancelled) { e.Cancel = true; e.HasMorePages = false; return; }
                prog.Step(i + 1);
                // Pages are drawn straight onto the printer device context through doc.PrintCell,
                // in device pixels.
                IntPtr hdc = e.Graphics.GetHdc();
                try
                {
                    // печатная область устройства в пикселях
                    int pw = Gdi.GetDeviceCaps(hdc, Gdi.HORZRES), ph = Gdi.GetDeviceCaps(hdc, Gdi.VERTRES);
                    float dpiX = Gdi.GetDeviceCaps(hdc, Gdi.LOGPIXELSX), dpiY = Gdi.GetDeviceCaps(hdc, Gdi.LOGPIXELSY);
                    PrSheet sh = list[i];
                    SizeF area = Area(sh.Landscape, paperFor(sh));
                    // k maps points to device pixels so the printable area fits. When both axes
                    // are within 5% of the device's dpi/72, k snaps to it, so 72 points print as
                    // one inch. At 600 dpi that is 8.333; 4800 pixels for 570 points gives 8.42,
                    // 1.06% off, so k=8.333 and zx=(4800−4750)/2=25.
                    float sx = pw / area.Width, sy = ph / area.Height;
                    float k = Math.Min(sx, sy);
                    // почти совпадает с реальным размером — печатаем точно 1:1
                    if (Math.Abs(sx - dpiX / 72f) / (dpiX / 72f) < .05f && Math.Abs(sy - dpiY / 72f) / (dpiY / 72f) < .05f)
                        k = Math.Min(dpiX, dpiY) / 72f;
                    float zx = (pw - area.Width * k) / 2, zy = (ph - area.Height * k) / 2;
                    // Converts a rectangle from printable-area points into rounded device pixels,
                    // centred by zx and zy.
                    Func<RectangleF, Rectangle> W = r => Rectangle.Round(new RectangleF(
                        zx + r.X * k, zy + r.Y * k, r.Width * k, r.Height * k));
                    foreach (PrCell c in sh.Cells)
                    {
                        if (c.Page < 0) continue;
                        doc.PrintCell(hdc, c.Page, W(c.Dest), W(c.Clip), c.Rot, o.Annots, o.Gray);
                    }
                    // рамки и подпись листа — поверх страниц
                    if (sh.Mark != null || sh.Cells.Exists(c => c.Frame))
                    {
                        // GDI+ drawing is not allowed while the HDC is held, so the HDC is
                        // released first and zeroed, so that finally does not release it twice.
                        e.Graphics.ReleaseHdc(hdc); hdc = IntPtr.Zero;
                        Graphics g = e.Graphics;
                        // With the Display unit on a printer, one unit is 1/100 inch. kd converts
                        // device pixels to that unit: at 600 dpi it is 0.1667, so 600 pixels are
                        // 100 units.
                        g.PageUnit = GraphicsUnit.Display;
                        float kd = 100f / Math.Max(1f, dpiX);
                        using (Pen pen = new Pen(Color.FromArgb(140, 0, 0, 0), .5f))
                            foreach (PrCell c in sh.Cells)
                                if (c.Frame) { Rectangle r = W(c.Dest); g.DrawRectangle(pen, r.X * kd, r.Y * kd, r.Width * kd, r.Height * kd); }
                        if (sh.Mark != null)
                            using (Font f = new Font("Arial", 7f))
                                g.DrawString(sh.Mark, f, Brushes.Gray, zx * kd + 2, zy * kd + 2);
                    }
                }
                finally { if (hdc != IntPtr.Zero) e.Graphics.ReleaseHdc(hdc); }
                // More pages follow while sheets remain and the progress window has not been
                // cancelled.
                e.HasMorePages = (++i < list.Count) && !prog.Cancelled;
            };
            Exception error = null;
            // Print runs off the UI thread so the modal progress window stays responsive;
            // prog.Done is called whether Print returns or throws.
            Thread t = new Thread(() =>
            {
                try { pd.Print(); } catch (Exception ex) { error = ex; }
                prog.Done();
            }) { IsBackground = true, Name = "CPDF-Print" };
            t.Start();
            prog.ShowDialog(Owner);
            // Waits up to 5 seconds for the print thread after the progress window closes.
            t.Join(5000);
            // Printed counts the sheets that PrintPage finished and Total is the sheet count. The
            // result is OK even after an error or a cancel, so the caller reads Error and
            // WasCancelled.
            Printed = i; Total = list.Count; Error = error;
            WasCancelled = prog.Cancelled;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            // pd is created by this form, so it is disposed with it.
            if (disposing) pd.Dispose();
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------------ вспомогательные типы

        private class PaperItem
        {
            /// <summary>
            /// Paper entry for the combo; ToString supplies the text shown.
            /// </summary>
            public readonly PaperSize P;
            public PaperItem(PaperSize p) { P = p; }
            public override string ToString()
            {
                // Hundredths of an inch times 0.254 give millimetres, rounded, so 827 shows as
                // 210.
                return P.PaperName + "  ·  " + Math.Round(P.Width * 0.254).ToString()
                    + " × " + Math.Round(P.Height * 0.254).ToString() + " " + Lng.T("мм");
            }
        }

        /// <summary>
        /// Result of one background printer query; a field whose read fails stays false, empty or
        /// zero.
        /// </summary>
        private class PrInfo
        {
            public bool Valid, CanDuplex;
            public List<PaperSize> Papers = new List<PaperSize>();
            public string DefPaper;
            /// <summary>
            /// Hard margins in points; a value of zero or less makes Area use the 4 mm fallback.
            /// </summary>
            public float HardX, HardY;
        }
    }
}
