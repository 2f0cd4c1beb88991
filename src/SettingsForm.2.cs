/*
 * A settings dialog with a section list on the left and a scrollable page on the right. Picking a
 * section calls Show, which clears the page and rebuilds it from scratch. Small helpers stack the
 * controls downward by advancing a running offset, and card helpers do the same inside a card with
 * their own offset. Most controls write to Cfg the moment they change. Panel side and visibility
 * are only passed to subscribers through events. When the form closes, NeedRestart is set by
 * comparing the stored theme, size and language with the running or starting values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor
{
    // Окно настроек: оформление, панель страниц, печать, интеграция с Windows, поддержка.
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Raised with true when the first option of the side combo is chosen and false for the
        /// second; nothing is saved to Cfg here, so storing the choice is up to the subscriber.
        /// </summary>
        public event Action<bool> PanelSideChanged;
        /// <summary>
        /// Raised with the checkbox state; like PanelSideChanged, this form writes nothing to Cfg
        /// for it.
        /// </summary>
        public event Action<bool> PanelShowChanged;

        private readonly ListBox nav = new ListBox();
        private readonly NoJumpPanel page = new NoJumpPanel();
        /// <summary>
        /// Translated once, when the type is initialized. Position in this array is the section
        /// index that Show switches on, and it must line up with Glyphs; the constructor also looks
        /// up its section argument by exact match against these translated titles.
        /// </summary>
        private static readonly string[] Sections = {
            Lng.T("Оформление"), Lng.T("Панель страниц"), Lng.T("Печать"),
            Lng.T("Интеграция с Windows"), Lng.T("Клавиши"), Lng.T("О программе") };
        /// <summary>
        /// One glyph per entry of Sections, in the same order, read by index in the list's DrawItem
        /// handler.
        /// </summary>
        private static readonly string[] Glyphs = { "\uE790", "\uE8A9", "\uE749", "\uE7F8", "\uE765", "\uE946" };
        /// <summary>
        /// Running vertical offset of the next control on the page, measured from the top padding;
        /// Begin resets it to 0 and each Add advances it by the slot height.
        /// </summary>
        private int y;
        private string startTheme = App.ThemeName;
        /// <summary>
        /// Values captured when the form is constructed; FormClosed compares them with what Cfg
        /// holds afterwards.
        /// </summary>
        private string startSize = Cfg.Get("РазмерИнтерфейса", "авто");
        private string startLang = Lng.Code;
        /// <summary>
        /// Meaningful only after the form has closed, since it is assigned in the FormClosed
        /// handler.
        /// </summary>
        public bool NeedRestart;

        public SettingsForm(string section)
        {
            Text = Lng.T("Настройки — ") + Support.ProductName;
            // Automatic scaling is off because every size here is scaled explicitly through App.S.
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Panel; ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(App.S(760), App.S(520));
            MinimumSize = new Size(App.S(620), App.S(440));
            // If extracting the icon from the executable fails, the exception is ignored and the
            // form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            nav.Dock = DockStyle.Left;
            nav.Width = App.S(220);
            nav.BorderStyle = BorderStyle.None;
            nav.BackColor = App.Panel; nav.ForeColor = App.Text;
            // Fixed-height owner drawing, so the DrawItem handler below paints every row itself.
            nav.DrawMode = DrawMode.OwnerDrawFixed; nav.ItemHeight = App.S(40);
            nav.IntegralHeight = false;
            nav.Items.AddRange(Sections);
            // Paints the panel background, then for the selected row a rounded highlight plus a
            // thin accent bar, then the glyph and title. Worked case at scale 1: a 40 px row gives
            // r.Height 34, so the bar starts 8 px down and is 17 px tall, vertically centred.
            nav.DrawItem += (s, e) => {
                // An index of -1 is passed when there is no item to draw, and it would overrun
                // both arrays.
                if (e.Index < 0) return;
                var g = e.Graphics;
                using (var bg = new SolidBrush(App.Panel)) g.FillRectangle(bg, e.Bounds);
                bool sel = (e.State & DrawItemState.Selected) != 0;
                var r = new Rectangle(e.Bounds.X + App.S(8), e.Bounds.Y + App.S(3),
                    e.Bounds.Width - App.S(16), e.Bounds.Height - App.S(6));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (sel) using (var p = Win11.Round(r, App.S(5)))
                    using (var b = new SolidBrush(App.Hover)) g.FillPath(b, p);
                if (sel) using (var p = Win11.Round(new Rectangle(r.X, r.Y + r.Height / 4, App.S(3), r.Height / 2), App.S(1)))
                    using (var b = new SolidBrush(Theme.AccentOn)) g.FillPath(b, p);
                var img = Win11.GlyphCached(Glyphs[e.Index]);
                int x = r.X + App.S(14);
                // A missing glyph image leaves only the text; the title keeps its position because
                // x advances by the same amount either way.
                if (img != null) g.DrawImageUnscaled(img, x, r.Y + (r.Height - img.Height) / 2);
                x += App.S(30);
                Win11.Text(g, Sections[e.Index], Font, App.Text, new Rectangle(x, r.Y, r.Right - x, r.Height));
            };
            // Every selection change rebuilds the page, including the first assignment of
            // SelectedIndex in this constructor.
            nav.SelectedIndexChanged += (s, e) => Show(nav.SelectedIndex);

            page.Dock = DockStyle.Fill;
            page.BackColor = App.Bar;
            page.Padding = new Padding(App.S(28), App.S(20), App.S(28), App.S(20));
            page.AutoScroll = true;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = App.S(58), BackColor = App.Bar };
            var done = new Button
            {
                Text = Lng.T("Готово"), DialogResult = DialogResult.OK,
                Size = new Size(App.S(120), App.S(34)),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentOn, ForeColor = Color.White,
                Font = App.F(9.5f, FontStyle.Bold)
            };
            done.FlatAppearance.BorderSize = 0;
            // Keeps the button 20 scaled pixels from the right edge and vertically centred
            // whenever the bar changes size.
            bottom.Resize += (s, e) => { done.Location = new Point(bottom.Width - done.Width - App.S(20),
                (bottom.Height - done.Height) / 2); };
            bottom.Controls.Add(done);

            // WinForms docks in reverse order of addition, so nav, added last, takes the full left
            // height first. The bottom bar then spans only the remaining width, and page fills
            // what is left.
            Controls.Add(page);
            Controls.Add(bottom);
            Controls.Add(nav);
            // Enter and Escape both close with OK; there is nothing to cancel, because changes are
            // written as they are made.
            AcceptButton = done; CancelButton = done;

            // A null section opens the first page. An unknown title gives -1 from IndexOf, which
            // Math.Max turns into 0. The list starts with no selection, so this assignment fires
            // SelectedIndexChanged and builds the first page.
            int si = section == null ? 0 : Array.IndexOf(Sections, section);
            nav.SelectedIndex = Math.Max(0, si);
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
            // Rebuilding after a resize is needed because widths from ContentW and the wrapped
            // heights are fixed at build time.
            ResizeEnd += (s, e) => Show(nav.SelectedIndex);
            FormClosed += (s, e) =>
            {
                // The theme is compared with the one currently applied and the other two with the
                // values captured at construction, so any saved difference asks for a restart.
                NeedRestart = App.ThemeName != Cfg.Get("Тема", "Песочная")
                    || startSize != Cfg.Get("РазмерИнтерфейса", "авто")
                    || startLang != Cfg.Get("Язык", Lng.Code);
            };
        }

        #region построение разделов
        /// <summary>
        /// Starts a section: empties the page, scrolls to the top, resets y and adds the title with
        /// a 52 px slot.
        /// </summary>
        private void Begin(string title)
        {
            page.Controls.Clear();
            // Control positions are given in client coordinates, which match content coordinates
            // only while the page is scrolled to the origin; that is why this happens before
            // anything is added.
            page.AutoScrollPosition = Point.Empty;   // новый раздел открывается с его начала
            y = 0;
            var h = new Label { Text = title, Font = App.F(15, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0), ForeColor = App.Text };
            Add(h, App.S(52));
        }

        /// <summary>
        /// Places a control at the left padding and at the current offset below the top padding,
        /// then reserves h pixels for it. Callers fold the gap to the next control into h.
        /// </summary>
        private void Add(Control c, int h)
        {
            c.Top = y + page.Padding.Top; c.Left = page.Padding.Left;
            page.Controls.Add(c); y += h;
        }

        private Label Caption(string t)
        {
            var l = new Label { Text = t, AutoSize = true, ForeColor = App.Text, Font = App.F(10f, FontStyle.Bold) };
            Add(l, App.S(28));
            return l;
        }

        /// <summary>
        /// Usable width for full-width controls: client width minus the nav list, the 28+28
        /// horizontal padding, the scrollbar thickness and a 16 px margin, never below 280. At
        /// scale 1 with the initial 760 px client, that is 468 minus FluentScroll.Thick.
        /// </summary>
        private int ContentW
        {
            get
            {
                return Math.Max(App.S(280), ClientSize.Width - nav.Width - App.S(56) - FluentScroll.Thick - App.S(16));
            }
        }

        /// <summary>
        /// Height the text needs when word-wrapped to width w; the 10000 limit acts as an unbounded
        /// height.
        /// </summary>
        private int Wrap(string t, Font f, int w)
        {
            return TextRenderer.MeasureText(t, f, new Size(w, 10000), TextFormatFlags.WordBreak).Height;
        }

        private Label Note(string t)
        {
            // точная высота текста — иначе при нескольких строках подписи перекрываются
            var l = new Label { Text = t, ForeColor = App.TextDim, AutoSize = false, Width = ContentW, Font = Font };
            // Four extra pixels below the measured text, and a further 12 between this note and
            // the next control.
            l.Height = Wrap(t, l.Font, l.Width) + App.S(4);
            Add(l, l.Height + App.S(12));
            return l;
        }

        private ComboBox Combo(string[] items, int sel, Action<int> changed)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = App.S(320), FlatStyle = FlatStyle.Flat, BackColor = App.Input, ForeColor = App.Text };
            c.Items.AddRange(items);
            // The saved index is clamped into the item range. Selection is set before the handler
            // is attached, so building the page writes nothing to Cfg.
            c.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, sel));
            c.SelectedIndexChanged += (s, e) => changed(c.SelectedIndex);
            Add(c, App.S(46));
            return c;
        }

        private CheckBox Check(string t, bool on, Action<bool> changed)
        {
            var c = new CheckBox { Text = t, Checked = on, AutoSize = false, Width = ContentW, ForeColor = App.Text, Font = Font,
                CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft };
            // The text is measured 24 px narrower than the control to leave room for the check
            // box. Checked was set in the initializer, before the handler was attached, so the
            // initial state triggers no callback.
            c.Height = Wrap(t, Font, ContentW - App.S(24)) + App.S(8);
            c.CheckedChanged += (s, e) => changed(c.Checked);
            Add(c, c.Height + App.S(10));
            return c;
        }

        private Button Btn(string t, Action a)
        {
            // Sized to its text plus padding, in a fixed 48 px slot.
            var b = new Button { Text = t, AutoSize = true, Padding = new Padding(App.S(10), App.S(4), App.S(10), App.S(4)),
                FlatStyle = FlatStyle.Flat, BackColor = App.Panel, ForeColor = App.Text };
            b.FlatAppearance.BorderColor = App.Line;
            b.Click += (s, e) => a();
            Add(b, App.S(48));
            return b;
        }
        #endregion

        #region раздел "О программе": фирменные карточки с цветными лентами
        // подмешивает цвет к фону поля: в тёмных темах — сильнее, чем в светлых
        private static Color Tint(Color c, float k)
        {
            // Linear blend from the input background toward c by k, with k multiplied by 2.2 on
            // dark themes and capped at 1. Example: bg.R 40, c.R 200, k 0.16 on a dark theme gives
            // k 0.352 and R 40 + 160 × 0.352 = 96. Results always stay between the two colours, so
            // no channel leaves 0–255.
            var bg = App.Input;
            if (App.DarkTheme) k *= 2.2f;                 // на тёмном фоне тонируем сильнее
            k = Math.Min(1f, k);
            return Color.FromArgb((int)(bg.R + (c.R - bg.R) * k),
                                  (int)(bg.G + (c.G - bg.G) * k),
                                  (int)(bg.B + (c.B - bg.B) * k));
        }

        // карточка: фирменный значок, заголовок, ниже — свой слой элементов
        private InfoCard NewCard(int w, string chip, string title, Color back, Color border,
                                 Color accent, Color chipBack, Color chipFore)
        {
            // Starts a card and points cy at the card's content top. Cards must be built one at a
            // time, NewCard through EndCard, because cy is shared.
            var c = new InfoCard { Width = w, Chip = chip, Title = title, Back = back, Border = border,
                                   Accent = accent, ChipBack = chipBack, ChipFore = chipFore };
            cy = c.ContentTop;
            return c;
        }

        /// <summary>
        /// Vertical offset of the next element inside the card under construction, separate from y,
        /// which tracks the page.
        /// </summary>
        private int cy;

        private void CardNote(InfoCard c, string t, bool dim)
        {
            // Spans the card between its paddings. Dim notes use the dimmer colour and a smaller
            // font, and their height comes from wrapping at that font.
            var l = new Label { Text = t, AutoSize = false, Width = c.Width - 2 * c.Pad,
                ForeColor = dim ? App.TextDim : App.Text, BackColor = c.Back,
                Font = dim ? App.F(8.5f) : Font, Location = new Point(c.Pad, cy) };
            l.Height = Wrap(l.Text, l.Font, l.Width) + App.S(2);
            c.Controls.Add(l);
            cy += l.Height + App.S(6);
        }

        private void CardCheck(InfoCard c, string t, bool on, Action<bool> changed)
        {
            var k = new CheckBox { Text = t, Checked = on, AutoSize = false, Width = c.Width - 2 * c.Pad,
                ForeColor = App.Text, BackColor = c.Back, Font = Font, Location = new Point(c.Pad, cy),
                CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft };
            // Same measuring rule as Check: 24 px are left for the box, and the handler is
            // attached after the initial state is set.
            k.Height = Wrap(t, Font, k.Width - App.S(24)) + App.S(8);
            k.CheckedChanged += (s, e) => changed(k.Checked);
            c.Controls.Add(k);
            cy += k.Height + App.S(6);
        }

        // ряд кнопок с переносом на следующую строку, если не помещаются
        private void CardButtons(InfoCard c, params KeyValuePair<string, Action>[] items)
        {
            // x is the next button's left edge within the row and rowH the fixed row pitch.
            int x = c.Pad, rowH = App.S(40);
            cy += App.S(4);
            foreach (var it in items)
            {
                var a = it.Value;
                var b = new Button { Text = it.Key, AutoSize = true,
                    Padding = new Padding(App.S(10), App.S(3), App.S(10), App.S(3)), FlatStyle = FlatStyle.Flat,
                    BackColor = App.Input, ForeColor = App.Text, Cursor = Cursors.Hand };
                b.FlatAppearance.BorderColor = App.Line;
                b.FlatAppearance.MouseOverBackColor = App.Hover;
                b.Click += (s, e) => a();
                var ps = b.PreferredSize;
                // Wraps only when the button is not first in its row and would cross the right
                // padding, so an oversized button still goes on a row of its own. Example: width
                // 400, Pad 16: a 200 px button leaves x at 224, and a next 180 px button would end
                // at 404 > 384, so it moves down one row.
                if (x > c.Pad && x + ps.Width > c.Width - c.Pad) { x = c.Pad; cy += rowH; }
                b.Location = new Point(x, cy);
                c.Controls.Add(b);
                x += ps.Width + App.S(8);
            }
            // Accounts for the last row, whether full or partial.
            cy += rowH;
        }

        private void EndCard(InfoCard c)
        {
            // Card height follows from where its last element ended, plus 10 px of bottom margin;
            // the card is then stacked on the page with a 12 px gap.
            c.Height = cy + App.S(10);
            Add(c, c.Height + App.S(12));
        }
        #endregion

        /// <summary>
        /// Rebuilds the page for section index i. Cases 0–4 follow the order of Sections and every
        /// other index builds the last section. Layout is suspended while controls are added.
        /// </summary>
        private void Show(int i)
        {
            page.SuspendLayout();
            switch (i)
            {
                case 0:
                    Begin(Lng.T("Оформление"));
                    Caption(Lng.T("Тема"));
                    // The selection shown is the saved theme, falling back to the one in use,
                    // which may differ from the applied theme until a restart.
                    var cards = new ThemeCards { Width = ContentW, Selected = Cfg.Get("Тема", App.ThemeName) };
                    // Height comes from the cards' own measurement at the current content width.
                    cards.Height = cards.Need(ContentW);
                    // выбор сразу сохраняется; тема применится после перезапуска окна
                    cards.Picked += n => Cfg.Set("Тема", n);
                    Add(cards, cards.Height + App.S(12));

                    Caption(Lng.T("Размер интерфейса"));
                    var sizes = new List<string>();
                    // The first entry shows the automatic factor as a percentage, for example an
                    // AutoUiK of 1.25 reads as 125 %.
                    sizes.Add(Lng.T("Авто — по размеру экрана (") + Math.Round(App.AutoUiK * 100) + " %)");
                    // vals runs parallel to sizes, holding the stored value for each entry, with
                    // the automatic choice first.
                    var vals = new List<string> { Lng.T("авто") };
                    foreach (int p in new[] { 100, 115, 130, 150, 175, 200 })
                    {
                        sizes.Add(p + " %"); vals.Add(p.ToString());
                    }
                    // A stored value not in vals gives -1, which becomes 0, the automatic choice.
                    // For example, "130" finds index 3 and shows "130 %".
                    Combo(sizes.ToArray(), Math.Max(0, vals.IndexOf(Cfg.Get("РазмерИнтерфейса", "авто"))),
                        k => Cfg.Set("РазмерИнтерфейса", vals[k]));
                    Note(Lng.T("Кнопки, шрифты и панели. Масштаб самих страниц документа — отдельно (Ctrl+колесо).\nТема и размер применяются после перезапуска окна — программа предложит это при закрытии настроек."));

                    Caption(Lng.T("Язык интерфейса"));
                    // Only the stored code "en" selects the second entry; any other value shows
                    // the first, and saving writes "en" or "ru".
                    Combo(new[] { Lng.T("Русский"), "English" }, Cfg.Get("Язык", Lng.Code) == "en" ? 1 : 0,
                        k => Cfg.Set("Язык", k == 1 ? "en" : "ru"));
                    Note(Lng.T("Язык меняется после перезапуска окна — программа предложит это при закрытии настроек."));
                    break;

                case 1:
                    Begin(Lng.T("Панель страниц"));
                    Caption(Lng.T("Расположение"));
                    // With no stored value the panel is taken to be on the right (index 0);
                    // choosing index 0 raises the event with true.
                    Combo(new[] { Lng.T("Справа"), Lng.T("Слева") }, Cfg.Get("ПанельСправа", "1") == "1" ? 0 : 1,
                        k => { if (PanelSideChanged != null) PanelSideChanged(k == 0); });
                    // Checked unless the stored flag is exactly "1".
                    Check(Lng.T("Показывать панель страниц"), Cfg.Get("ПанельСкрыта", "0") != "1",
                        on => { if (PanelShowChanged != null) PanelShowChanged(on); });
                    Note(Lng.T("Свернуть и развернуть можно и в окне: значок на рейке у края, кнопка «»» на плашке или F4."));
                    break;

                case 2:
                    Begin(Lng.T("Печать"));
                    Caption(Lng.T("Принтер по умолчанию"));
                    // Entry 0 stands for the system default printer and is saved as an empty
                    // string.
                    var printers = new List<string> { Lng.T("Как в Windows (принтер по умолчанию)") };
                    // If enumerating printers throws, the list keeps only the default entry.
                    try { foreach (string pn in System.Drawing.Printing.PrinterSettings.InstalledPrinters) printers.Add(pn); }
                    catch { }
                    // An empty preference or a printer that is no longer installed is not found,
                    // so the default entry is selected.
                    string pref = Cfg.Get("Принтер", ""); int pi = Math.Max(0, printers.IndexOf(pref));
                    Combo(printers.ToArray(), pi, k => Cfg.Set("Принтер", k == 0 ? "" : printers[k]));
                    // Count minus one is the number of installed printers, because the first entry
                    // is not a printer.
                    Note(printers.Count <= 1
                        ? Lng.T("Принтеры в Windows не найдены. Добавьте принтер: Параметры → Bluetooth и устройства → Принтеры и сканеры.")
                        : Lng.T("Найдено принтеров: ") + (printers.Count - 1) + Lng.T(". Выбрать другой можно и при каждой печати (Ctrl+P)."));
                    Btn(Lng.T("Принтеры и сканеры Windows…"), () => {
                        // Opens the Windows printer settings page by URI; a failure to launch is
                        // ignored.
                        try { System.Diagnostics.Process.Start("ms-settings:printers"); } catch { }
                    });

                    Caption(Lng.T("Как печатать"));
                    // Both options default to on and are saved as "1" or "0".
                    Check(Lng.T("Вписывать страницу в лист (по размеру бумаги)"), Cfg.Get("ПечатьПоРазмеру", "1") == "1",
                        on => Cfg.Set("ПечатьПоРазмеру", on ? "1" : "0"));
                    Check(Lng.T("Альбомные страницы — на лист альбомом"), Cfg.Get("ПечатьПоворот", "1") == "1",
                        on => Cfg.Set("ПечатьПоворот", on ? "1" : "0"));
                    Note(Lng.T("Без первой галочки страница печатается в реальном размере (уменьшается, только если не помещается)."));
                    break;

                case 3:
                    Begin(Lng.T("Интеграция с Windows"));
                    // Only picks which explanatory note appears.
                    bool installed = Setup.IsInstalled;
                    Note(installed
                        ? Lng.T("Программа установлена: ярлык в «Пуске», удаление — Параметры → Приложения.")
                        : Lng.T("Программа запущена из папки, без установки. Полноценная установка (ярлыки, «Открыть с помощью», удаление через «Приложения») — файлом «Construct PDF — установка.exe»."));

                    // Не для версии из Microsoft Store.
                    if (!App.Store)
                    {
                        Caption(Lng.T("Меню Проводника"));
                        // Installs or removes the Explorer menu entries as the box is toggled;
                        // exceptions are swallowed, so the box state is not rolled back.
                        Check(Lng.T("Правый щелчок на PDF: «Construct PDF ▸» (открыть, к электронной подаче, в Word, уменьшить, снять защиту, объединить) и «Объединить в один PDF»"),
                            ShellMenu.Installed, on => {
                                try { if (on) ShellMenu.Install(); else ShellMenu.Remove(); } catch { } });
                        Note(Lng.T("В Windows 11 эти пункты — в «Показать дополнительные параметры» (или Shift + правый щелчок). Чтобы они были сразу — включите полное меню:"));
                        Check(Lng.T("Windows 11: полное контекстное меню Проводника (как в Windows 10) — для всех программ"),
                            ShellMenu.ClassicMenu, on => ShellMenu.ClassicMenu = on);
                        Note(Lng.T("Меняется после перезапуска Проводника (или входа в Windows). Окна Проводника при этом закроются."));
                        Btn(Lng.T("Перезапустить Проводник"), () => ShellMenu.RestartExplorer());
                    }
                    else
                    {
                        Caption(Lng.T("Меню Проводника"));
                        Note(Lng.T("Меню Проводника установлено вместе с программой из Microsoft Store."));
                        Check(Lng.T("Windows 11: полное контекстное меню Проводника (как в Windows 10) — для всех программ"),
                            ShellMenu.ClassicMenu, on => ShellMenu.ClassicMenu = on);
                    }

                    Caption(Lng.T("Программа для PDF по умолчанию"));
                    Note(Lng.T("Windows 10 и 11 не разрешают программам самим назначать себя главными — это делает пользователь, один раз: Параметры → Приложения по умолчанию → Construct PDF → .pdf."));
                    Btn(Lng.T("Открыть «Приложения по умолчанию»…"), () => {
                        // Tries the default-apps page filtered to this application by escaped
                        // name, and falls back to the unfiltered page if that launch throws.
                        try { System.Diagnostics.Process.Start("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(Support.ProductName)); }
                        catch { try { System.Diagnostics.Process.Start("ms-settings:defaultapps"); } catch { } }
                    });

                    Caption(Lng.T("PDF-принтер"));
                    // Three branches: store build, unsupported system, or a checkbox that installs
                    // or removes the printer.
                    if (App.Store)
                    {
                        Note(Lng.T("В версии из Microsoft Store: PDF-принтер, меню Проводника и запуск по расписанию недоступны. Для них скачайте установщик с сайта."));
                    }
                    else if (!VPrinter.Supported)
                    {
                        Note(Lng.T("Принтер «Construct PDF» работает в Windows 10 и 11 (там есть встроенный драйвер «Печать в PDF»)."));
                    }
                    else
                    {
                        Check(Lng.T("Принтер «Construct PDF»: «Печать» из любой программы (Word, браузер, 1С) открывает документ здесь"),
                            VPrinter.Installed, on => {
                            {
                                // The wait cursor is restored in finally, even if Install or
                                // Remove throws.
                                Cursor = Cursors.WaitCursor;
                                string e1;
                                try { e1 = on ? VPrinter.Install() : VPrinter.Remove(); }
                                finally { Cursor = Cursors.Default; }
                                // Install and Remove return error text, or null on success; only a
                                // non-null result is shown, as a warning.
                                if (e1 != null) MessageBox.Show(this, e1, Support.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        });
                        Note(Lng.T("Установка и удаление — с правами администратора (Windows спросит один раз)."));
                    }

                    Caption(Lng.T("Распознавание текста (сканы)"));
                    // Stored mode values in the same order as the combo's display items.
                    string[] engVals = { Lng.T("авто"), "windows", "tesseract" };
                    Combo(new[] { Lng.T("Автоматически"), Lng.T("Встроенное распознавание Windows"), Lng.T("Tesseract (в комплекте программы)") },
                        Math.Max(0, Array.IndexOf(engVals, TessOcr.Mode)), k => Cfg.Set("Распознавание", engVals[k]));
                    Note(Lng.T("Автоматически: встроенное распознавание Windows (Windows 10 и 11 — быстрее), а если его нет или в нём нет нужного языка — Tesseract из комплекта программы (Windows 7 и 8.1, сборки Windows без компонента распознавания). ")
                        + Lng.T("Если скан прочитался плохо — выберите другой движок и распознайте страницу снова.")
                        + (TessOcr.Available ? "" : Lng.T("\nTesseract не найден рядом с программой (папка «ocr») — переустановите программу."))
                    );
                    break;

                case 4:
                    // Static reference text, one Note per group of shortcuts.
                    Begin(Lng.T("Клавиши"));
                    Note(Lng.T("Сохранить — Ctrl+S. Сохранить как — Ctrl+Shift+S. Открыть — Ctrl+O. Печать — Ctrl+P."));
                    Note(Lng.T("Отменить — Ctrl+Z. Повторить — Ctrl+Y или Ctrl+Shift+Z."));
                    Note(Lng.T("Найти — Ctrl+F. Следующее — F3, предыдущее — Shift+F3. Перейти к странице — Ctrl+G."));
                    Note(Lng.T("Правка листа — Ctrl+E. Закрыть вкладку — Ctrl+W. Следующая вкладка — Ctrl+Tab, предыдущая — Ctrl+Shift+Tab."));
                    Note(Lng.T("Поворот по часовой — Ctrl+R, против — Ctrl+L. Панель страниц — F4. Презентация — F5."));
                    Note(Lng.T("Сомнительные слова — F8, назад — Shift+F8. Маркер — Ctrl+H."));
                    Note(Lng.T("Масштаб: Ctrl+плюс, Ctrl+минус, Ctrl+0 — по ширине, Ctrl+1 — 100 %, Ctrl+2 — страница целиком, Ctrl+3 — две страницы."));
                    Note(Lng.T("Выделить все страницы — Ctrl+A. Удалить страницу или объект — Delete. Настройки — Ctrl+запятая."));
                    Note(Lng.T("Копировать — Ctrl+C. Вырезать — Ctrl+X, только в правке листа. Вставить — Ctrl+V."));
                    break;

                default:                       // О программе
                    Begin(Lng.T("О программе"));
                    int w = ContentW;

                    // карточка доната показывается только сборкам, где приём пожертвований разрешён
                    if (Support.CanDonate)
                    {
                        // The donation card gets a fixed height and opens the support form from
                        // its Donate event.
                        var d = new DonateCard { Width = w, Height = App.S(104) };
                        d.Donate += () => SupportForm.Open(this);
                        Add(d, d.Height + App.S(6));
                        // The stored flag is inverted: checked saves "0" to "СкрытьПоддержку",
                        // unchecked saves "1".
                        Check(Lng.T("Показывать на стартовом экране"), Cfg.Get("СкрытьПоддержку", "0") != "1",
                            on => Cfg.Set("СкрытьПоддержку", on ? "0" : "1"));
                    }

                    // The chip background is a light tint of the card's accent colour, made with
                    // Tint.
                    var about = NewCard(w, "i", "Construct PDF 1.5", App.Input, App.Line,
                        Color.FromArgb(0x5B, 0x6B, 0x7D), Tint(Color.FromArgb(0x5B, 0x6B, 0x7D), 0.16f),
                        Color.FromArgb(0x3B, 0x46, 0x54));
                    CardNote(about, Lng.T("Работает без интернета: распознавание, сравнение, Word, сжатие, подпись — на этом компьютере. Документы никуда не отправляются. Интернет нужен только для проверки обновлений (можно отключить) и для отчёта об ошибке — по вашей кнопке."), false);
                    CardNote(about, Lng.T("Разработчик: ") + Support.Developer + " · " + Support.Copyright, false);
                    CardNote(about, Lng.T("Движок PDF — PDFium (лицензии BSD и Apache 2.0), сборка pdfium-binaries (MIT)."), false);
                    // This dim note shows the executable path and the settings file path, built
                    // from App.DataDir.
                    CardNote(about, Lng.T("Программа: ") + Application.ExecutablePath
                        + Lng.T("\nНастройки: ") + System.IO.Path.Combine(App.DataDir, "Construct PDF.ini"), true);
                    CardButtons(about, new KeyValuePair<string, Action>(Lng.T("Открыть папку настроек"), () => {
                        // The folder path is quoted so that spaces survive as one argument; launch
                        // failures are ignored.
                        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + App.DataDir + "\""); } catch { }
                    }));
                    EndCard(about);

                    var accent = Color.FromArgb(0x2F, 0x6F, 0xD0);
                    // The update and help cards pass Color.Empty for the accent and derive
                    // background, border and chip colours from one base colour at different
                    // strengths.
                    var upd = NewCard(w, "↻", Lng.T("Обновления"), Tint(accent, 0.07f),
                        Tint(accent, 0.22f), Color.Empty, Tint(accent, 0.18f), accent);
                    // Store builds get only a note; other builds get the auto-check option and a
                    // check-now button.
                    if (App.Store)
                    {
                        CardNote(upd, Lng.T("В Microsoft Store обновления устанавливает сам Store."), false);
                    }
                    else
                    {
                        // Shows the current value from Support.AutoCheck and saves "1" or "0".
                        CardCheck(upd, Lng.T("Проверять обновления при запуске (раз в день, нужен интернет)"),
                            Support.AutoCheck, on => Cfg.Set("ПроверятьОбновления", on ? "1" : "0"));
                        CardButtons(upd, new KeyValuePair<string, Action>(Lng.T("Проверить обновления сейчас"), () => Support.CheckUpdatesNow(this)));
                    }
                    EndCard(upd);

                    var help = Color.FromArgb(0x2E, 0x8B, 0x57);
                    var sup = NewCard(w, "?", Lng.T("Помощь и поддержка"), Tint(help, 0.07f),
                        Tint(help, 0.22f), Color.Empty, Tint(help, 0.18f), help);
                    CardNote(sup, Lng.T("Почта поддержки: ") + Support.SupportMail, false);
                    CardNote(sup, Lng.T("Сайт: ") + Support.Site, false);
                    CardButtons(sup,
                        new KeyValuePair<string, Action>(Lng.T("Написать в поддержку"), () => Support.WriteMail(this)),
                        new KeyValuePair<string, Action>(Lng.T("Сообщить об ошибке…"), () => {
                            // Modal, owned by this dialog, and disposed when it closes.
                            using (var f = new ReportForm(null)) f.ShowDialog(this);
                        }),
                        new KeyValuePair<string, Action>(Lng.T("Открыть журнал программы"), () => {
                            // журнал создаётся по кнопке, даже если программа ещё ни разу не писала в него —
                            // иначе Блокнот сообщит, что файла нет
                            try
                            {
                                // Writing one entry creates the log file, so Notepad is handed an
                                // existing file.
                                if (!System.IO.File.Exists(Log.FilePath)) Log.Write("журнал открыт");
                                System.Diagnostics.Process.Start("notepad.exe", "\"" + Log.FilePath + "\"");
                            }
                            catch { }
                        }));
                    EndCard(sup);
                    break;
            }
            // Layout resumes once the whole page has been built.
            page.ResumeLayout();
            // Reset again after layout, because rebuilding can change the scroll range and
            // position.
            page.AutoScrollPosition = Point.Empty;   // не унаследовать прокрутку предыдущего раздела
        }
    }
}
