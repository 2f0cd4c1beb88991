/*
 * Builds the settings window: an owner-drawn list of sections on the left and a scrolling page on
 * the right. The page is rebuilt from scratch whenever a section is picked or a resize ends. Show
 * clears the page and stacks controls top to bottom through small helpers that share the running
 * offset y. The card helpers lay out inside one InfoCard at a time using a second offset, cy. Most
 * controls write straight to Cfg when changed, while panel placement is passed out through two
 * events. On close, the form compares config against values captured at construction and sets
 * NeedRestart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace PdfEditor
{
    // Окно «Настройки» в стиле Windows 11: слева список разделов иконками, справа страница.
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Section titles, in list order; the index of a title is the same index Show switches on.
        /// The constructor also matches its section argument against these exact strings.
        /// </summary>
        private static readonly string[] Sections = { Lng.T("Оформление"), Lng.T("Панель страниц"), Lng.T("Печать"),
            Lng.T("Интеграция с Windows"), Lng.T("Горячие клавиши"), Lng.T("О программе") };
        /// <summary>
        /// Icon glyphs parallel to Sections: DrawItem reads Glyphs[e.Index] for each row, so both
        /// arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] Glyphs = { "\uE790", "\uE8A9", "\uE749", "\uE7F8", "\uE765", "\uE946" };
        /// <summary>
        /// Raised with true when the user picks the first option (right side); this form does not
        /// write that choice to Cfg itself.
        /// </summary>
        public event Action<bool> PanelSideChanged;
        /// <summary>
        /// Raised with the new state of the "show panel" checkbox; as with side placement, saving
        /// is left to the subscriber.
        /// </summary>
        public event Action<bool> PanelShowChanged;

        private readonly ListBox nav = new ListBox();
        /// <summary>
        /// Page area whose Controls are cleared and refilled by Begin and the section helpers.
        /// </summary>
        private readonly NoJumpPanel page = new NoJumpPanel();
        private string startTheme = App.ThemeName;
        /// <summary>
        /// Snapshots taken at construction; FormClosed compares them with the stored config to
        /// decide NeedRestart.
        /// </summary>
        private string startSize = Cfg.Get("РазмерИнтерфейса", "авто");
        private string startLang = Lng.Code;
        /// <summary>
        /// Set only in FormClosed, so read it after the window has closed.
        /// </summary>
        public bool NeedRestart;

        /// <summary>
        /// section is matched against Sections; null or an unknown title opens the first section.
        /// </summary>
        public SettingsForm(string section)
        {
            Text = Lng.T("Настройки — ") + "Construct PDF";
            // Sizes below come from App.S explicitly, so automatic form scaling is turned off to
            // avoid applying a second scale on top.
            AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f);
            BackColor = App.Panel;
            ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(App.S(760), App.S(520));
            MinimumSize = new Size(App.S(620), App.S(440));
            // Failure to read the executable's icon is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            nav.Dock = DockStyle.Left;
            nav.Width = App.S(220);
            nav.BorderStyle = BorderStyle.None;
            nav.BackColor = App.Panel;
            nav.ForeColor = App.Text;
            // Rows are painted by the DrawItem handler below, with a fixed row height.
            nav.DrawMode = DrawMode.OwnerDrawFixed;
            nav.ItemHeight = App.S(40);
            // Allows a partial last row, so the list fills the docked height exactly instead of
            // snapping to whole rows.
            nav.IntegralHeight = false;
            nav.Items.AddRange(Sections);
            nav.DrawItem += (s, e) =>
            {
                // Skip the call WinForms makes with index -1 when the list has no item to draw.
                if (e.Index < 0) return;
                Graphics g = e.Graphics;
                // Clear the row with the panel colour first, so the default selection highlight
                // never shows through.
                using (SolidBrush b = new SolidBrush(App.Panel)) g.FillRectangle(b, e.Bounds);
                bool sel = (e.State & DrawItemState.Selected) != 0;
                // Inset the row on all sides to get the rounded highlight area; the icon and text
                // are positioned from this rectangle, not from the raw bounds.
                Rectangle r = new Rectangle(e.Bounds.X + App.S(8), e.Bounds.Y + App.S(3), e.Bounds.Width - App.S(16), e.Bounds.Height - App.S(6));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (sel)
                {
                    using (GraphicsPath p = Win11.Round(r, App.S(5))) using (SolidBrush b = new SolidBrush(App.Hover)) g.FillPath(b, p);
                    // Short accent bar on the left edge of the highlight, half the row height tall
                    // and vertically centred by starting at a quarter of the height.
                    using (GraphicsPath p = Win11.Round(new Rectangle(r.X, r.Y + r.Height / 4, App.S(3), r.Height / 2), App.S(1))) using (SolidBrush b = new SolidBrush(Theme.AccentOn)) g.FillPath(b, p);
                }
                Bitmap bm = Win11.GlyphCached(Glyphs[e.Index]);
                int x = r.X + App.S(14);
                // A missing glyph bitmap is skipped, but the text still moves right by the same
                // amount so labels stay aligned.
                if (bm != null) g.DrawImageUnscaled(bm, x, r.Y + (r.Height - bm.Height) / 2);
                x += App.S(30);
                Win11.Text(g, Sections[e.Index], Font, App.Text, new Rectangle(x, r.Y, r.Right - x, r.Height), false);
            };
            // Any selection change rebuilds the page for the new index.
            nav.SelectedIndexChanged += (s, e) => Show(nav.SelectedIndex);

            page.Dock = DockStyle.Fill;
            page.BackColor = App.Bar;
            page.Padding = new Padding(App.S(28), App.S(20), App.S(28), App.S(20));
            // The page scrolls when stacked content is taller than the window.
            page.AutoScroll = true;

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = App.S(58), BackColor = App.Bar };
            Button done = new Button { Text = Lng.T("Готово"), DialogResult = DialogResult.OK, Size = new Size(App.S(120), App.S(34)), FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentOn, ForeColor = Color.White, Font = App.F(9.5f, FontStyle.Bold) };
            done.FlatAppearance.BorderSize = 0;
            // Keeps the Done button pinned right and vertically centred whenever the bottom bar is
            // resized.
            bottom.Resize += (s, e) => done.Location = new Point(bottom.Width - done.Width - App.S(20), (bottom.Height - done.Height) / 2);
            bottom.Controls.Add(done);
            // The page is added first and docked Fill, so it gets whatever space the bottom bar
            // and nav list leave after taking their edges.
            Controls.Add(page); Controls.Add(bottom); Controls.Add(nav);
            // Enter and Esc both trigger the same Done button, and the form closes with
            // DialogResult.OK either way.
            AcceptButton = done; CancelButton = done;

            // IndexOf returns -1 for an unknown title; Math.Max then turns it into 0.
            int i = section != null ? Array.IndexOf(Sections, section) : 0;
            // The list starts with no selection, so this assignment fires SelectedIndexChanged and
            // builds the first page. The handler is already attached above, which this relies on.
            nav.SelectedIndex = Math.Max(0, i);

            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
            // Rebuild after a resize ends, because ContentW and every wrapped-text height depend
            // on the client width at build time.
            ResizeEnd += (s, e) => Show(nav.SelectedIndex);
            FormClosed += (s, e) =>
            {
                // The theme is compared against the live App.ThemeName, while size and language
                // are compared against the snapshots. Any difference from what is now stored in
                // Cfg sets NeedRestart.
                NeedRestart = App.ThemeName != Cfg.Get("Тема", "Песочная") || startSize != Cfg.Get("РазмерИнтерфейса", "авто") || startLang != Cfg.Get("Язык", Lng.Code);
            };
        }

        /// <summary>
        /// Starts a section: removes the old controls, scrolls to the top, resets y, and places the
        /// heading. Call it before any other Add-based helper in Show.
        /// </summary>
        private void Begin(string title)
        {
            page.Controls.Clear();
            // Resetting the scroll before adding controls matters, because new controls are
            // positioned relative to the current scroll offset.
            page.AutoScrollPosition = Point.Empty;
            y = 0;
            Label h = new Label { Text = title, Font = App.F(15f, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0), ForeColor = App.Text };
            Add(h, App.S(52));
        }
        /// <summary>
        /// Running vertical offset of the next control on the page, measured from inside the top
        /// padding.
        /// </summary>
        private int y;
        /// <summary>
        /// Places c at the left padding and at the current offset, then advances y by h. Each
        /// caller passes h as its own height plus the gap it wants below.
        /// </summary>
        private void Add(Control c, int h) { c.Top = y + page.Padding.Top; c.Left = page.Padding.Left; page.Controls.Add(c); y += h; }

        private Label Caption(string t)
        {
            Label l = new Label { Text = t, AutoSize = true, ForeColor = App.Text, Font = App.F(10f, FontStyle.Bold) };
            Add(l, App.S(28));
            return l;
        }
        /// <summary>
        /// Usable text width: the client width minus the list, both horizontal page paddings (28 +
        /// 28), the scrollbar thickness and a further margin. It never drops below App.S(280).
        /// </summary>
        private int ContentW { get { return Math.Max(App.S(280), ClientSize.Width - nav.Width - App.S(56) - FluentScroll.Thick - App.S(16)); } }
        /// <summary>
        /// Height of t when word-wrapped to width w. The 10000 height is only an upper bound for
        /// measuring, so it does not clip the result.
        /// </summary>
        private int Wrap(string t, Font f, int w) { return TextRenderer.MeasureText(t, f, new Size(w, 10000), TextFormatFlags.WordBreak).Height; }
        private Label Note(string t)
        {
            // Fixed width with a height computed from wrapping, because an AutoSize label would
            // not wrap and would grow sideways instead.
            Label l = new Label { Text = t, ForeColor = App.TextDim, AutoSize = false, Width = ContentW, Font = Font };
            l.Height = Wrap(t, l.Font, l.Width) + App.S(4);
            Add(l, l.Height + App.S(12));
            return l;
        }
        private ComboBox Combo(string[] items, int sel, Action<int> changed)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = App.S(320), FlatStyle = FlatStyle.Flat, BackColor = App.Input, ForeColor = App.Text };
            c.Items.AddRange(items);
            // Clamps sel into the item range, so an out-of-range or -1 index selects the first
            // item.
            c.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, sel));
            // The handler is attached after the initial selection, so building the page never
            // fires changed or writes config.
            c.SelectedIndexChanged += (s, e) => changed(c.SelectedIndex);
            Add(c, App.S(46));
            return c;
        }
        private CheckBox Check(string t, bool on, Action<bool> changed)
        {
            // As in Combo, Checked is set in the initializer before the handler exists, so no
            // callback fires while the page is built.
            CheckBox c = new CheckBox { Text = t, Checked = on, AutoSize = false, Width = ContentW, ForeColor = App.Text, Font = Font, CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft };
            // Wraps to ContentW minus room for the check glyph, and adds a margin so the last line
            // is not cut off.
            c.Height = Wrap(t, Font, ContentW - App.S(24)) + App.S(8);
            c.CheckedChanged += (s, e) => changed(c.Checked);
            Add(c, c.Height + App.S(10));
            return c;
        }
        private Button Btn(string t, Action a)
        {
            Button b = new Button { Text = t, AutoSize = true, Padding = new Padding(App.S(10), App.S(4), App.S(10), App.S(4)), FlatStyle = FlatStyle.Flat, BackColor = App.Panel, ForeColor = App.Text };
            b.FlatAppearance.BorderColor = App.Line;
            b.Click += (s, e) => a();
            Add(b, App.S(48));
            return b;
        }

        // --- разделы ---
        private static Color Tint(Color c, float k)
        {
            Color w = App.Input;
            // In a dark theme k is scaled by 2.2: 0.07 becomes 0.154, while 0.5 would become 1.1
            // and is then capped to 1, giving c itself.
            if (App.DarkTheme) k *= 2.2f;          // в тёмной теме нужно чуть заметнее
            k = Math.Min(1f, k);
            return Color.FromArgb((int)(w.R + (c.R - w.R) * k), (int)(w.G + (c.G - w.G) * k), (int)(w.B + (c.B - w.B) * k));
        }
        /// <summary>
        /// Creates a card and resets cy to the card's content top. Cards are built one at a time:
        /// NewCard, then any CardNote, CardCheck or CardButtons calls, then EndCard.
        /// </summary>
        private InfoCard NewCard(int w, string chip, string title, Color back, Color border, Color accent, Color chipBack, Color chipFore)
        {
            InfoCard c = new InfoCard { Width = w, Chip = chip, Title = title, Back = back, Border = border, Accent = accent, ChipBack = chipBack, ChipFore = chipFore };
            cy = c.ContentTop;
            return c;
        }
        /// <summary>
        /// Vertical offset inside the card currently being built; it is shared by all Card* helpers
        /// and reset only by NewCard.
        /// </summary>
        private int cy;
        private void CardNote(InfoCard c, string t, bool dim)
        {
            // Fills the card's inner width between its side padding; dim text uses a smaller font
            // and the dim colour.
            Label l = new Label { Text = t, AutoSize = false, Width = c.Width - 2 * c.Pad, ForeColor = dim ? App.TextDim : App.Text, BackColor = c.Back, Font = dim ? App.F(8.5f) : Font, Location = new Point(c.Pad, cy) };
            l.Height = Wrap(l.Text, l.Font, l.Width) + App.S(2);
            c.Controls.Add(l); cy += l.Height + App.S(6);
        }
        private void CardCheck(InfoCard c, string t, bool on, Action<bool> changed)
        {
            CheckBox k = new CheckBox { Text = t, Checked = on, AutoSize = false, Width = c.Width - 2 * c.Pad, ForeColor = App.Text, BackColor = c.Back, Font = Font, Location = new Point(c.Pad, cy), CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft };
            // Height comes from wrapping to the inner width minus the glyph allowance, as on the
            // page-level Check.
            k.Height = Wrap(t, Font, k.Width - App.S(24)) + App.S(8);
            k.CheckedChanged += (s, e) => changed(k.Checked);
            c.Controls.Add(k); cy += k.Height + App.S(6);
        }
        /// <summary>Кнопки действий внизу карточки — подряд, переносом при нехватке ширины.</summary>
        private void CardButtons(InfoCard c, params KeyValuePair<string, Action>[] items)
        {
            // x walks left to right within a row, and each row advances cy by rowH.
            int x = c.Pad, rowH = App.S(42);
            // Extra gap between the preceding text and the button row.
            cy += App.S(4);
            foreach (KeyValuePair<string, Action> it in items)
            {
                Action a = it.Value;
                Button b = new Button { Text = it.Key, AutoSize = false, Padding = new Padding(App.S(10), App.S(3), App.S(10), App.S(3)), FlatStyle = FlatStyle.Flat, BackColor = App.Input, ForeColor = App.Text, Cursor = Cursors.Hand };
                b.FlatAppearance.BorderColor = App.Line; b.FlatAppearance.MouseOverBackColor = App.Hover;
                b.Click += (s, e) => a();
                b.Font = Font; b.AutoSize = false;
                // Width is the measured text plus room for the padding and border, with a fixed
                // height.
                Size sz = new Size(TextRenderer.MeasureText(it.Key, Font).Width + App.S(32), App.S(34));
                b.Size = sz;
                // Wraps only when a button is not first in its row, so a button wider than the
                // card is still placed rather than looping. With card width 400, Pad 16 and
                // buttons 150 wide, buttons land at x = 16 and 174; the third would end at 482,
                // past 384, so it moves to a new row.
                if (x > c.Pad && x + sz.Width > c.Width - c.Pad) { x = c.Pad; cy += rowH; }
                b.Location = new Point(x, cy); c.Controls.Add(b); x += sz.Width + App.S(8);
            }
            // Accounts for the height of the last row, which the loop never advances past.
            cy += rowH;
        }
        /// <summary>
        /// Sizes the card to its content plus a bottom margin, then stacks it on the page like any
        /// other control.
        /// </summary>
        private void EndCard(InfoCard c) { c.Height = cy + App.S(10); Add(c, c.Height + App.S(12)); }

        /// <summary>
        /// Rebuilds the page for section i. Indexes 0 to 4 follow Sections, and any other value,
        /// including -1, shows the last section.
        /// </summary>
        private void Show(int i)
        {
            // Suspending layout while dozens of controls are added avoids repeated layout passes.
            page.SuspendLayout();
            switch (i)
            {
                case 0: // Оформление
                    Begin(Lng.T("Оформление"));
                    Caption(Lng.T("Тема"));
                    {
                        // Selected falls back to the running theme when no theme is stored yet.
                        ThemeCards tc = new ThemeCards { Width = ContentW, Selected = Cfg.Get("Тема", App.ThemeName) };
                        // The card height is computed for the current content width rather than
                        // taken from a fixed size.
                        tc.Height = tc.Need(ContentW);
                        tc.Picked += n => Cfg.Set("Тема", n); // палитра переключится при перезапуске
                        Add(tc, tc.Height + App.S(12));
                    }
                    Caption(Lng.T("Размер интерфейса"));
                    // The first entry shows the automatic scale as a rounded percentage, for
                    // example an AutoUiK of 1.25 is shown as 125 %.
                    List<string> scaleNames = new List<string> { Lng.T("Авто — по размеру экрана (") + Math.Round(App.AutoUiK * 100f) + " %)" };
                    // Stored values parallel to scaleNames; index k in the combo maps to
                    // scaleVals[k].
                    List<string> scaleVals = new List<string> { Lng.T("авто") };
                    foreach (int p in new[] { 100, 115, 130, 150, 175, 200 }) { scaleNames.Add(p + " %"); scaleVals.Add(p.ToString()); }
                    // A stored value missing from the list gives IndexOf -1, so the combo shows
                    // the automatic option.
                    Combo(scaleNames.ToArray(), Math.Max(0, scaleVals.IndexOf(Cfg.Get("РазмерИнтерфейса", "авто"))), k => { Cfg.Set("РазмерИнтерфейса", scaleVals[k]); });
                    Note(Lng.T("Кнопки, шрифты и панели. Масштаб самих страниц документа — отдельно (Ctrl+колесо).\nТема и размер применяются после перезапуска окна — программа предложит это при закрытии настроек."));
                    Caption(Lng.T("Язык интерфейса"));
                    // Only "en" selects the second item; every other stored code shows the first
                    // and is saved back as "ru" on change.
                    Combo(new[] { Lng.T("Русский"), "English" }, Cfg.Get("Язык", Lng.Code) == "en" ? 1 : 0, k => Cfg.Set("Язык", k == 1 ? "en" : "ru"));
                    Note(Lng.T("Язык меняется после перезапуска окна — программа предложит это при закрытии настроек."));
                    break;
                case 1: // Панель страниц
                    Begin(Lng.T("Панель страниц"));
                    Caption(Lng.T("Расположение"));
                    // The stored "1" means right and maps to index 0. The change is reported as a
                    // bool through PanelSideChanged and is not saved here.
                    Combo(new[] { Lng.T("Справа"), Lng.T("Слева") }, Cfg.Get("ПанельСправа", "1") == "1" ? 0 : 1, k => { if (PanelSideChanged != null) PanelSideChanged(k == 0); });
                    // The stored flag means hidden, so the checkbox shows its inverse.
                    Check(Lng.T("Показывать панель страниц"), (Cfg.Get("ПанельСкрыта", "0") != "1"), on => { if (PanelShowChanged != null) PanelShowChanged(on); });
                    Note(Lng.T("Свернуть и развернуть можно и в окне: значок на рейке у края, кнопка «»» на плашке или F4."));
                    break;
                case 2: // Печать
                    Begin(Lng.T("Печать"));
                    Caption(Lng.T("Принтер по умолчанию"));
                    // Index 0 stands for the system default printer and is saved as an empty
                    // string; installed printers follow from index 1.
                    List<string> printers = new List<string> { Lng.T("Как в Windows (принтер по умолчанию)") };
                    // If enumeration throws, the list keeps only the default entry, which leads to
                    // the "no printers" note below.
                    try { foreach (string n in PrinterSettings.InstalledPrinters) printers.Add(n); } catch { }
                    string cur = Cfg.Get("Принтер", "");
                    // An empty or no longer installed printer name is not found, so the combo
                    // falls back to the default entry.
                    Combo(printers.ToArray(), Math.Max(0, printers.IndexOf(cur)), k => Cfg.Set("Принтер", k == 0 ? "" : printers[k]));
                    // The count excludes the synthetic default entry, hence Count − 1.
                    Note(printers.Count <= 1
                        ? Lng.T("Принтеры в Windows не найдены. Добавьте принтер: Параметры → Bluetooth и устройства → Принтеры и сканеры.")
                        : Lng.T("Найдено принтеров: ") + (printers.Count - 1) + Lng.T(". Выбрать другой можно и при каждой печати (Ctrl+P)."));
                    // Opens the system printer settings page by its URI scheme; failures are
                    // ignored.
                    Btn(Lng.T("Принтеры и сканеры Windows…"), () => { try { System.Diagnostics.Process.Start("ms-settings:printers"); } catch { } });
                    Caption(Lng.T("Как печатать"));
                    Check(Lng.T("Вписывать страницу в лист (по размеру бумаги)"), Cfg.Get("ПечатьПоРазмеру", "1") == "1", on => Cfg.Set("ПечатьПоРазмеру", on ? "1" : "0"));
                    Check(Lng.T("Альбомные страницы — на лист альбомом"), Cfg.Get("ПечатьПоворот", "1") == "1", on => Cfg.Set("ПечатьПоворот", on ? "1" : "0"));
                    Note(Lng.T("Без первой галочки страница печатается в реальном размере (уменьшается, только если не помещается)."));
                    break;
                case 3: // Интеграция с Windows
                    Begin(Lng.T("Интеграция с Windows"));
                    bool inst = Setup.IsInstalled;
                    // Установка не обязательна: программа запускается и без неё (portable).
                    Note(inst
                        ? Lng.T("Программа установлена: ярлык в «Пуске», удаление — Параметры → Приложения.")
                        : Lng.T("Программа запущена из папки, без установки. Полноценная установка (ярлыки, «Открыть с помощью», удаление через «Приложения») — файлом «Construct PDF — установка.exe»."));
                    // Outside App.Store the Explorer menu can be switched on and off here. In the
                    // store build, only the classic-menu option is offered.
                    if (!App.Store)
                    {
                        Caption(Lng.T("Меню Проводника"));
                        Check(Lng.T("Правый щелчок на PDF: «Construct PDF ▸» (открыть, к электронной подаче, в Word, уменьшить, снять защиту, объединить) и «Объединить в один PDF»"), ShellMenu.Installed,
                            on => { try { if (on) ShellMenu.Install(); else ShellMenu.Remove(); } catch { } });
                        Note(Lng.T("В Windows 11 эти пункты — в «Показать дополнительные параметры» (или Shift + правый щелчок). Чтобы они были сразу — включите полное меню:"));
                        Check(Lng.T("Windows 11: полное контекстное меню Проводника (как в Windows 10) — для всех программ"), ShellMenu.ClassicMenu,
                            on => ShellMenu.ClassicMenu = on);
                        Note(Lng.T("Меняется после перезапуска Проводника (или входа в Windows). Окна Проводника при этом закроются."));
                        Btn(Lng.T("Перезапустить Проводник"), () => ShellMenu.RestartExplorer());
                    }
                    else
                    {
                        Caption(Lng.T("Меню Проводника"));
                        Note(Lng.T("Меню Проводника установлено вместе с программой из Microsoft Store."));
                        Check(Lng.T("Windows 11: полное контекстное меню Проводника (как в Windows 10) — для всех программ"), ShellMenu.ClassicMenu,
                            on => ShellMenu.ClassicMenu = on);
                    }
                    Caption(Lng.T("Программа для PDF по умолчанию"));
                    Note(Lng.T("Windows 10 и 11 не разрешают программам самим назначать себя главными — это делает пользователь, один раз: Параметры → Приложения по умолчанию → Construct PDF → .pdf."));
                    Btn(Lng.T("Открыть «Приложения по умолчанию»…"), () =>
                    {
                        // Tries the default-apps page filtered to this program, and falls back to
                        // the general page if starting that URI throws.
                        try { System.Diagnostics.Process.Start("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString("Construct PDF")); }
                        catch { try { System.Diagnostics.Process.Start("ms-settings:defaultapps"); } catch { } }
                    });
                    Caption(Lng.T("PDF-принтер"));
                    // Three mutually exclusive cases: the store build, an unsupported system, or
                    // the install toggle.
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
                        Check(Lng.T("Принтер «Construct PDF»: «Печать» из любой программы (Word, браузер, 1С) открывает документ здесь"), VPrinter.Installed, on =>
                        {
                            // Shows a wait cursor for the duration of the call; finally restores
                            // it even if the call throws.
                            Cursor = Cursors.WaitCursor;
                            string err;
                            try { err = on ? VPrinter.Install() : VPrinter.Remove(); }
                            finally { Cursor = Cursors.Default; }
                            // Install and Remove report a message string on failure and null on
                            // success.
                            if (err != null) MessageBox.Show(this, err, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        });
                        Note(Lng.T("Установка и удаление — с правами администратора (Windows спросит один раз)."));
                    }
                    Caption(Lng.T("Распознавание текста (сканы)"));
                    // Stored values parallel to the three combo items; index k is saved as
                    // engVals[k].
                    string[] engVals = { Lng.T("авто"), "windows", "tesseract" };
                    // The current mode is looked up in engVals, and an unknown value falls back to
                    // the first option.
                    Combo(new[] { Lng.T("Автоматически"), Lng.T("Встроенное распознавание Windows"), Lng.T("Tesseract (в комплекте программы)") }, Math.Max(0, Array.IndexOf(engVals, TessOcr.Mode)),
                        k => Cfg.Set("Распознавание", engVals[k]));
                    Note(Lng.T("Автоматически: встроенное распознавание Windows (Windows 10 и 11 — быстрее), а если его нет или в нём нет нужного языка — Tesseract из комплекта программы (Windows 7 и 8.1, сборки Windows без компонента распознавания). ")
                         + Lng.T("Если скан прочитался плохо — выберите другой движок и распознайте страницу снова.")
                         + (TessOcr.Available ? "" : Lng.T("\nTesseract не найден рядом с программой (папка «ocr») — переустановите программу.")));
                    break;
                case 4: // Горячие клавиши
                    Begin(Lng.T("Горячие клавиши"));
                    {
                        List<KeyTable.Group> kg = new List<KeyTable.Group>();
                        kg.Add(new KeyTable.Group(Lng.T("Файл"), new KeyTable.Row(Lng.T("Открыть файл"), "Ctrl+O"), new KeyTable.Row(Lng.T("Сохранить"), "Ctrl+S"), new KeyTable.Row(Lng.T("Сохранить как"), "Ctrl+Shift+S"), new KeyTable.Row(Lng.T("Печать"), "Ctrl+P"), new KeyTable.Row(Lng.T("Закрыть вкладку"), "Ctrl+W"), new KeyTable.Row(Lng.T("Настройки"), "Ctrl+,")));
                        // Rows can list more than one key combination, as with the redo row.
                        kg.Add(new KeyTable.Group(Lng.T("Правка"), new KeyTable.Row(Lng.T("Отменить"), "Ctrl+Z"), new KeyTable.Row(Lng.T("Повторить"), "Ctrl+Y", "Ctrl+Shift+Z"), new KeyTable.Row(Lng.T("Копировать"), "Ctrl+C"), new KeyTable.Row(Lng.T("Вырезать (в правке листа)"), "Ctrl+X"), new KeyTable.Row(Lng.T("Вставить"), "Ctrl+V"), new KeyTable.Row(Lng.T("Выделить все страницы"), "Ctrl+A"), new KeyTable.Row(Lng.T("Удалить страницу или объект"), "Delete"), new KeyTable.Row(Lng.T("Правка листа"), "Ctrl+E"), new KeyTable.Row(Lng.T("Маркер"), "Ctrl+H")));
                        kg.Add(new KeyTable.Group(Lng.T("Поиск и переходы"), new KeyTable.Row(Lng.T("Найти"), "Ctrl+F"), new KeyTable.Row(Lng.T("Следующее найденное"), "F3"), new KeyTable.Row(Lng.T("Предыдущее найденное"), "Shift+F3"), new KeyTable.Row(Lng.T("Перейти к странице"), "Ctrl+G"), new KeyTable.Row(Lng.T("Следующее сомнительное слово"), "F8"), new KeyTable.Row(Lng.T("Предыдущее сомнительное слово"), "Shift+F8"), new KeyTable.Row(Lng.T("Следующая вкладка"), "Ctrl+Tab"), new KeyTable.Row(Lng.T("Предыдущая вкладка"), "Ctrl+Shift+Tab")));
                        kg.Add(new KeyTable.Group(Lng.T("Страницы и вид"), new KeyTable.Row(Lng.T("Повернуть по часовой стрелке"), "Ctrl+R"), new KeyTable.Row(Lng.T("Повернуть против часовой стрелки"), "Ctrl+L"), new KeyTable.Row(Lng.T("Панель страниц"), "F4"), new KeyTable.Row(Lng.T("Презентация"), "F5"), new KeyTable.Row(Lng.T("Увеличить"), "Ctrl+＋"), new KeyTable.Row(Lng.T("Уменьшить"), "Ctrl+−"), new KeyTable.Row(Lng.T("По ширине"), "Ctrl+0"), new KeyTable.Row(Lng.T("Масштаб 100 %"), "Ctrl+1"), new KeyTable.Row(Lng.T("Страница целиком"), "Ctrl+2"), new KeyTable.Row(Lng.T("Две страницы рядом"), "Ctrl+3")));
                        KeyTable kt = new KeyTable(kg, Font) { Width = ContentW, BackColor = page.BackColor };
                        // The table's height is computed from its content at the current width, so
                        // the page scrolls to show all of it.
                        kt.Height = kt.Need(ContentW);
                        Add(kt, kt.Height + App.S(12));
                    }
                    break;
                default: // О программе
                    Begin(Lng.T("О программе"));
                    {
                        // The content width is read once, so every card on this page shares the
                        // same width.
                        int cw = ContentW;
                        // Поддержка — сразу первой
                        if (Support.CanDonate)
                        {
                            // The donate card is placed first and its height is computed for the
                            // card width.
                            DonateCard sc = new DonateCard { Width = cw, Height = DonateCard.NeedHeight(cw) };
                            sc.Donate += () => SupportForm.Open(this);
                            Add(sc, sc.Height + App.S(6));
                            // The stored flag means hidden, so the checkbox shows and saves the
                            // inverse.
                            Check(Lng.T("Показывать на стартовом экране"), Cfg.Get("СкрытьПоддержку", "0") != "1", on => Cfg.Set("СкрытьПоддержку", on ? "0" : "1"));
                        }
                        // 1. О программе
                        InfoCard c1 = NewCard(cw, "i", "Construct PDF " + App.Version, App.Input, App.Line, Color.FromArgb(0x5B, 0x6B, 0x7D), Tint(Color.FromArgb(0x5B, 0x6B, 0x7D), 0.16f), Color.FromArgb(0x3B, 0x46, 0x54));
                        CardNote(c1, Lng.T("Работает без интернета: распознавание, сравнение, Word, сжатие, подпись — на этом компьютере. Документы никуда не отправляются. Интернет нужен только для проверки обновлений (можно отключить) и для отчёта об ошибке — по вашей кнопке."), false);
                        CardNote(c1, Lng.T("Разработчик: ") + "Example Developer · © 2026 Example Developer", false);
                        CardNote(c1, Lng.T("Движок PDF — PDFium (лицензии BSD и Apache 2.0), сборка pdfium-binaries (MIT)."), false);
                        // The dim note lists the executable path and the settings file path under
                        // App.DataDir.
                        CardNote(c1, Lng.T("Программа: ") + Application.ExecutablePath + Lng.T("\nНастройки: ") + System.IO.Path.Combine(App.DataDir, "Construct PDF.ini"), true);
                        // Opens App.DataDir in Explorer; the path is quoted so spaces survive, and
                        // failures are ignored.
                        CardButtons(c1, new KeyValuePair<string, Action>(Lng.T("Открыть папку настроек"), () => { try { System.Diagnostics.Process.Start("explorer.exe", '"' + App.DataDir + '"'); } catch { } }));
                        EndCard(c1);
                        // 2. Обновления
                        Color blueC = Color.FromArgb(0x2F, 0x6F, 0xD0);
                        // The background, border and chip colours are progressively stronger
                        // blends of the same blue, with no accent stripe.
                        InfoCard c2 = NewCard(cw, "↻", Lng.T("Обновления"), Tint(blueC, 0.07f), Tint(blueC, 0.22f), Color.Empty, Tint(blueC, 0.18f), blueC);
                        // In the store build this card has only a note; otherwise it offers the
                        // automatic-check toggle and a manual check button.
                        if (App.Store) CardNote(c2, Lng.T("В Microsoft Store обновления устанавливает сам Store."), false);
                        else
                        {
                            CardCheck(c2, Lng.T("Проверять обновления автоматически (нужен интернет)"), Support.AutoCheck, on => Cfg.Set("ПроверятьОбновления", on ? "1" : "0"));
                            CardButtons(c2, new KeyValuePair<string, Action>(Lng.T("Проверить обновления сейчас"), () => Support.CheckUpdatesNow(this)));
                        }
                        EndCard(c2);
                        // 3. Помощь и поддержка
                        Color gr = Color.FromArgb(0x2E, 0x8B, 0x57);
                        // The same colour scheme as the updates card, in green.
                        InfoCard c3 = NewCard(cw, "?", Lng.T("Помощь и поддержка"), Tint(gr, 0.07f), Tint(gr, 0.22f), Color.Empty, Tint(gr, 0.18f), gr);
                        CardNote(c3, Lng.T("Почта поддержки: ") + "support@pdf-tool.example", false);
                        CardNote(c3, Lng.T("Сайт: ") + "https://pdf-tool.example", false);
                        CardButtons(c3,
                            new KeyValuePair<string, Action>(Lng.T("Написать в поддержку"), () => Support.WriteMail(this)),
                            new KeyValuePair<string, Action>(Lng.T("Сообщить об ошибке…"), () => { using (ReportForm rf = new ReportForm(null)) rf.ShowDialog(this); }),
                            new KeyValuePair<string, Action>(Lng.T("Открыть журнал программы"), () => { try { if (!System.IO.File.Exists(Log.FilePath)) Log.Write("журнал открыт"); System.Diagnostics.Process.Start("notepad.exe", '"' + Log.FilePath + '"'); } catch { } }));
                        EndCard(c3);
                    }
                    break;
            }
            // After layout resumes, the scroll is reset again so the rebuilt page always starts at
            // the top.
            page.ResumeLayout();
            page.AutoScrollPosition = Point.Empty;
        }
    }
}
