/*
 * Builds the main editor window in its constructor. It restores the saved window bounds and state,
 * then builds the top toolbar with its zoom menu, the page side panel with thumbnails, the rail
 * and the tab strip, and wires events between the page view, thumbnails, tabs and a render worker.
 * Panel side, visibility and width share are read from Cfg, and the share is written back whenever
 * the splitter moves. The render worker is created only once the window handle exists, and files
 * passed at startup are opened in the Shown handler, so both happen after the constructor returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PdfEditor
{
    partial class MainForm : Form
    {
        readonly List<string> mergePending = new List<string>();
        /// <summary>
        /// Acts as a one-shot delay: its Tick handler stops it before calling RunMerge, so each
        /// Start leads to at most one merge, 700 ms later.
        /// </summary>
        readonly Timer mergeTimer = new Timer { Interval = 700 };
        readonly List<DocTab> tabs = new List<DocTab>();
        readonly TabStrip tabStrip = new TabStrip { Dock = DockStyle.Top };
        readonly PageView view = new PageView { Dock = DockStyle.Fill };
        readonly Panel side = new Panel();
        readonly ToolStrip sideBar = new ToolStrip(), sideTools = new ToolStrip();
        readonly ThumbList thumbs = new ThumbList { Dock = DockStyle.Fill };
        readonly Splitter split = new Splitter();
        readonly Rail rail = new Rail();
        readonly ToolStrip bar = new ToolStrip();
        readonly ToolStripDropDownButton zoomBtn = new ToolStripDropDownButton();
        readonly ToolStripLabel status = new ToolStripLabel();
        /// <summary>
        /// Clears the status label 4 s after being started; its Tick handler stops it first, so it
        /// fires once per Start.
        /// </summary>
        readonly Timer statusTimer = new Timer { Interval = 4000 };

        readonly ToolStrip editBar = new ToolStrip { Dock = DockStyle.Top, Visible = false };
        readonly ToolStripComboBox fontBox = new ToolStripComboBox();
        readonly ToolStripComboBox sizeBox = new ToolStripComboBox();
        readonly Panel regionPanel = new Panel { Visible = false };
        readonly Panel bmPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
        readonly TreeView bmTree = new TreeView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false,
            LabelEdit = true, FullRowSelect = true, ShowLines = false
        };

        int bmGen = -1;
        List<BmNode> bmModel = new List<BmNode>();
        readonly Label bmEmpty = new Label { Dock = DockStyle.Top, Height = 0, AutoSize = false };
        int suspIdx = -1;
        int fieldPending = -1;
        readonly Dictionary<PdfDoc, HashSet<int>> ocrTried = new Dictionary<PdfDoc, HashSet<int>>();
        readonly ToolsList toolsList = new ToolsList { Dock = DockStyle.Fill, Visible = false };
        readonly ToolStrip markBar = new ToolStrip { Dock = DockStyle.Top, Visible = false };
        readonly ToolStrip findBar = new ToolStrip { Dock = DockStyle.Top, Visible = false };
        readonly ToolStripTextBox findBox = new ToolStripTextBox(), replaceBox = new ToolStripTextBox();
        readonly ToolStripLabel findCount = new ToolStripLabel();
        readonly ToolStripButton[] colorBtns = new ToolStripButton[3], kindBtns = new ToolStripButton[3];
        List<TextHit> findHits = new List<TextHit>();
        int findCur = -1;
        /// <summary>
        /// Delay before a thumbnail drag that rests over another tab switches to that tab; see the
        /// DragOutside and Tick handlers below.
        /// </summary>
        readonly Timer tabHoverTimer = new Timer { Interval = 450 };

        /// <summary>
        /// Order matters here: every strip and panel is filled and added to Controls before
        /// InitTools, OrderBar, ShowZoom and UpdateUi run at the end.
        /// </summary>
        public MainForm()
        {
            // Automatic scaling is off because sizes, paddings and fonts are scaled explicitly
            // through App.S and App.F.
            Text = "Construct PDF"; AutoScaleMode = AutoScaleMode.None;
            Font = App.F(9.5f); BackColor = App.Pages; ForeColor = App.Text;
            Prof.Mark(Lng.T("  окно: оформление"));
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Prof.Mark(Lng.T("  окно: значок"));
            var wa = Screen.PrimaryScreen.WorkingArea;
            int sw, sh, sx, sy;
            // Saved bounds are used only if all four values parse and a rectangle at the saved
            // corner, at most 200×100, fits inside the virtual screen. For example, x = -1500 with
            // a virtual screen spanning 0–1920 fails the test, and the window is centred at the
            // default size instead.
            if (int.TryParse(Cfg.Get("ОкноШирина", ""), out sw) && int.TryParse(Cfg.Get("ОкноВысота", ""), out sh)
                && int.TryParse(Cfg.Get("ОкноX", ""), out sx) && int.TryParse(Cfg.Get("ОкноY", ""), out sy)
                && SystemInformation.VirtualScreen.Contains(new Rectangle(sx, sy, Math.Min(sw, 200), Math.Min(sh, 100))))
            {
                StartPosition = FormStartPosition.Manual;
                // The saved size is raised to at least App.S(640) by App.S(420), so a stored tiny
                // size cannot produce an unusable window.
                Bounds = new Rectangle(sx, sy, Math.Max(App.S(640), sw), Math.Max(App.S(420), sh));
            }
            else
            {
                // Default size keeps a margin inside the working area. With a 1366×728 area and
                // App.S as identity, this gives min(1286, 1240) = 1240 by min(668, 920) = 668.
                Size = new Size(Math.Min(wa.Width - 80, App.S(1240)), Math.Min(wa.Height - 60, App.S(920)));
                StartPosition = FormStartPosition.CenterScreen;
            }
            if (Cfg.Get("ОкноРазвёрнуто", "0") == "1") WindowState = FormWindowState.Maximized;
            // Lets the form's key handlers see keystrokes before the focused child control does.
            KeyPreview = true;

            bool wine = false;
            // Wine is detected by the presence of the Software\Wine key under HKLM. Any registry
            // error leaves the flag false. The flag is passed to StyleStrip and InitTools.
            try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine")) wine = k != null; } catch { }

            StyleStrip(bar, wine);
            bar.Padding = new Padding(App.S(8), App.S(6), App.S(8), App.S(6));
            bar.Items.Add(BuildOpenButton());
            saveBtn = BuildSaveButton(); bar.Items.Add(saveBtn);
            printBtn = Win11.Button(Lng.T("Печать"), "\uE749", (s, e) => Print(), Lng.T("Печать (Ctrl+P)"));
            bar.Items.Add(printBtn);
            bar.Items.Add(new ToolStripSeparator());
            undoBtn = Win11.Button(null, "\uE7A7", (s, e) => Undo(), Lng.T("Отменить (Ctrl+Z)"));
            redoBtn = Win11.Button(null, "\uE7A6", (s, e) => Redo(), Lng.T("Повторить (Ctrl+Y)"));
            bar.Items.Add(undoBtn); bar.Items.Add(redoBtn);
            bar.Items.Add(new ToolStripSeparator());
            // Passes -1 as the position, as opposed to InsertAfterCurrent() in the side panel. Per
            // its tooltip, this adds the pages at the end of the document.
            bar.Items.Add(Win11.Button(Lng.T("Добавить PDF"), "\uE8B5", (s, e) => AddFilesDialog(-1),
                Lng.T("Добавить страницы другого PDF в конец документа")));
            bar.Items.Add(BuildMore());
            var gear = Win11.Button(null, "\uE713", (s, e) => ShowSettings(null), Lng.T("Настройки (Ctrl+,)"));
            gear.Alignment = ToolStripItemAlignment.Right;
            bar.Items.Add(gear);

            Win11.Setup(zoomBtn, Lng.T("По ширине"), null, Lng.T("Масштаб"));
            zoomBtn.Alignment = ToolStripItemAlignment.Right;
            zoomBtn.DropDownDirection = ToolStripDropDownDirection.BelowLeft;
            var zm = (ToolStripDropDownMenu)zoomBtn.DropDown;
            StyleMenu(zm);
            foreach (string z in new[] { Lng.T("По ширине"), Lng.T("Страница целиком"), Lng.T("Две страницы"),
                "50 %", "75 %", "100 %", "125 %", "150 %", "200 %", "300 %", "400 %" })
            {
                // Each menu item hands its own label text to ApplyZoomText, so the visible text
                // doubles as the zoom command.
                var tgt = z;
                zm.Items.Add(new ToolStripMenuItem(z, null, (s, e) => ApplyZoomText(tgt)) { ForeColor = App.Text });
            }
            bar.Items.Add(zoomBtn);

            status.Alignment = ToolStripItemAlignment.Right;
            status.ForeColor = App.TextDim;
            // Mono draws a label's text 7 px in from its left edge in the overflow, at its full width:
            // the room on the right keeps it whole.
            status.Padding = new Padding(0, 0, 8, 0);
            // Added after the right-aligned gear and zoom buttons.
            bar.Items.Add(status);
            // Tick stops the timer before clearing, so a later message needs a fresh Start to be
            // cleared again.
            statusTimer.Tick += (s, e) => { statusTimer.Stop(); status.Text = ""; };
            // A new text lays the whole bar out again: Mono would lay out only the overflow that holds
            // the label. Mono places a right-aligned item by the width it had before the pass (the
            // overflow's, when it comes back from there), so a second pass places it by its new width.
            status.TextChanged += (s, e) => { bar.PerformLayout(); bar.PerformLayout(); };
            Prof.Mark(Lng.T("  окно: верхняя панель"));

            StyleStrip(sideBar, wine);
            sideBar.Dock = DockStyle.Top;
            sideBar.Padding = new Padding(App.S(8), App.S(4), App.S(4), App.S(4));
            sideBar.Items.Add(new ToolStripLabel(Lng.T("Страницы"))
            { Font = App.F(9.5f, FontStyle.Bold), ForeColor = App.Text, Margin = new Padding(0, 0, App.S(6), 0) });
            // The close glyph does not close anything; it calls TogglePanel, the same action as
            // F4.
            var close = Win11.Button(null, "\uE89F", (s, e) => TogglePanel(), Lng.T("Свернуть панель (F4)"));
            close.Alignment = ToolStripItemAlignment.Right;
            sideBar.Items.Add(close);
            var sideMore = Win11.Setup(new ToolStripDropDownButton(), null, "\uE712", Lng.T("Ещё"));
            sideMore.ShowDropDownArrow = false;
            sideMore.Alignment = ToolStripItemAlignment.Right;
            sideMore.DropDownDirection = ToolStripDropDownDirection.BelowLeft;
            var sm = (ToolStripDropDownMenu)sideMore.DropDown;
            StyleMenu(sm);
            var miLeft = new ToolStripMenuItem(Lng.T("Панель слева"), null, (s, e) => SetPanelSide(false)) { ForeColor = App.Text };
            var miRight = new ToolStripMenuItem(Lng.T("Панель справа"), null, (s, e) => SetPanelSide(true)) { ForeColor = App.Text };
            sm.Items.Add(new ToolStripMenuItem(Lng.T("Выделить все страницы"), null, (s, e) => thumbs.SelectAll())
            { ForeColor = App.Text, ShortcutKeyDisplayString = "Ctrl+A" });
            sm.Items.Add(new ToolStripMenuItem(Lng.T("Вставить страницы из файла…"), null,
                (s, e) => AddFilesDialog(InsertAfterCurrent())) { ForeColor = App.Text });
            sm.Items.Add(BlankMenu());
            sm.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить выбранные страницы как PDF…"), null, (s, e) => Extract()) { ForeColor = App.Text });
            sm.Items.Add(new ToolStripMenuItem(Lng.T("Извлечь страницы…"), null, (s, e) => ExtractPages()) { ForeColor = App.Text });
            sm.Items.Add(new ToolStripMenuItem(Lng.T("Выровнять скан (поля, A4)…"), null, (s, e) => Straighten()) { ForeColor = App.Text });
            sm.Items.Add(new ToolStripMenuItem(Lng.T("Сохранить как картинки (PNG, JPEG)…"), null, (s, e) => SaveAsImages()) { ForeColor = App.Text });
            sm.Items.Add(new ToolStripSeparator());
            sm.Items.Add(miLeft); sm.Items.Add(miRight);
            // Check marks are recomputed from side.Dock on every opening, so they also reflect
            // side changes made elsewhere, such as by ApplySide at startup.
            sm.Opening += (s, e) => { miLeft.Checked = side.Dock == DockStyle.Left; miRight.Checked = side.Dock == DockStyle.Right; };
            sideBar.Items.Add(sideMore);

            StyleStrip(sideTools, wine);
            Prof.Mark(Lng.T("  окно: боковые панели"));
            sideTools.Dock = DockStyle.Top;
            sideTools.Padding = new Padding(App.S(6), 0, App.S(4), App.S(4));
            var rotL = Win11.Setup(new ToolStripButton(), null, null, Lng.T("Повернуть против часовой (Ctrl+L)"));
            // The counter-clockwise button reuses the clockwise glyph through GlyphMirror. If that
            // yields no image, it falls back to an arrow character shown as text.
            rotL.Image = Win11.GlyphMirror("\uE7AD", App.Text);
            if (rotL.Image == null) rotL.Text = "↺";
            rotL.DisplayStyle = rotL.Image != null ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.Text;
            rotL.Click += (s, e) => Rotate(-1);
            sideTools.Items.Add(rotL);
            sideTools.Items.Add(Win11.Button(null, "\uE7AD", (s, e) => Rotate(1), Lng.T("Повернуть по часовой (Ctrl+R)")));
            sideTools.Items.Add(new ToolStripSeparator());
            sideTools.Items.Add(Win11.Button(null, "\uE8B5", (s, e) => AddFilesDialog(InsertAfterCurrent()),
                Lng.T("Вставить страницы из файла после текущей")));
            sideTools.Items.Add(Win11.Button(null, "\uE792", (s, e) => Extract(),
                Lng.T("Сохранить выбранные страницы как отдельный PDF")));
            sideTools.Items.Add(new ToolStripSeparator());
            sideTools.Items.Add(Win11.Button(null, "\uE74D", (s, e) => DeletePages(), Lng.T("Удалить страницы (Delete)")));
            // Only ToolStripButton items get the larger padding, including rotL above; separators
            // keep their defaults.
            foreach (ToolStripItem it in sideTools.Items)
                if (it is ToolStripButton) ((ToolStripButton)it).Padding = new Padding(App.S(5), App.S(4), App.S(5), App.S(4));
            // Docking goes from the last-added control outward, so sideBar takes the top edge,
            // sideTools sits below it, and thumbs fills the rest.
            side.Controls.Add(thumbs);
            side.Controls.Add(sideTools);
            side.Controls.Add(sideBar);
            side.BackColor = App.Panel;
            split.Width = App.S(3); split.BackColor = App.Line;
            split.MinSize = App.S(150);
            // The rail's single item here is highlighted when the side panel is visible with
            // paneKind 0. Clicking it calls ShowPane(false).
            rail.Width = App.S(48);
            rail.Items.Add(new Rail.Item
            {
                Glyph = "\uE8A9", Alt = "▦", Tip = Lng.T("Страницы (F4)"),
                Click = () => ShowPane(false),
                Active = () => side.Visible && paneKind == 0
            });
            // доля панели страниц запоминается между запусками
            if (!float.TryParse(Cfg.Get("ПанельДоля", "0.12").Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out panelShare))
                panelShare = 0.12f;
            // The stored text has any comma turned into a dot and is parsed with the invariant
            // culture, so "0,15" reads as 0.15. A parse failure falls back to 0.12. The result is
            // clamped to 0.06–0.3, so a stored 0.5 becomes 0.3.
            panelShare = Math.Max(0.06f, Math.Min(0.3f, panelShare));

            // The panel sits on the right unless the config holds something other than "1". The
            // splitter shares the panel's visibility.
            bool onRight = Cfg.Get("ПанельСправа", "1") == "1";
            ApplySide(onRight);
            side.Visible = split.Visible = Cfg.Get("ПанельСкрыта", "0") != "1";
            split.SplitterMoved += (s, e) =>
            {
                // Skips the ratio when the client area has no width, for example while minimized.
                if (ClientSize.Width <= 0) return;
                // For example, a 300 px panel in a 1500 px client area gives 0.2, saved as "0.2"
                // with at most three decimals.
                panelShare = Math.Max(0.06f, Math.Min(0.3f, (float)side.Width / ClientSize.Width));
                Cfg.Set("ПанельДоля", panelShare.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            };

            // Same docking rule as the side panel: tabStrip, added last, takes the top edge, bar
            // sits under it, then rail, side and split, and view fills what is left.
            Controls.Add(view);
            Controls.Add(split);
            Controls.Add(side);
            Controls.Add(rail);
            Controls.Add(bar);
            Controls.Add(tabStrip);
            // The strip gets the same list object the form adds tabs to and removes them from.
            tabStrip.Tabs = tabs;
            tabStrip.Selected += t => Switch(t);
            tabStrip.Closing += t => CloseTab(t);
            tabStrip.Menu += (t, pt) =>
            {
                // A new context menu is built on each request, so its items always act on the tab
                // that was right-clicked.
                var m = new ContextMenuStrip { Renderer = new Win11.Renderer(), Font = App.F(9.5f), BackColor = App.Bar };
                m.Items.Add(new ToolStripMenuItem(Lng.T("Показать в папке"), null, (s, e) => ShowInFolder(t.Doc.Path)) { ForeColor = App.Text });
                m.Items.Add(new ToolStripMenuItem(Lng.T("Закрыть"), null, (s, e) => CloseTab(t)) { ForeColor = App.Text });
                m.Show(pt);
            };
            tabStrip.AddClicked += OpenDialog;
            FitPanel();
            Prof.Mark(Lng.T("  окно: раскладка"));

            // LeaveIfScanTooBig is called only when scanBigGuard is false. If either stops the
            // handler, the edit-mode hint and the OCR scheduled 700 ms later are skipped.
            // Thumbnails are kept in step only while a document is open.
            view.PageChanged += () =>
            {
                if (doc != null) thumbs.SetCurrent(view.CurrentPage);
                if (scanBigGuard || LeaveIfScanTooBig()) return;
                if (view.EditMode) { ScanHint(); EditOcrSoon(700); }
            };
            view.ZoomChanged += ShowZoom;
            view.StartTiles.Add(new PageView.StartTile
            {
                Title = Lng.T("Открыть PDF"), Note = Lng.T("Или перетащите файл в окно · Ctrl+O"),
                Glyph = "\uED25", Col = Color.FromArgb(192, 138, 46), Do = OpenDialog
            });
            view.StartTiles.Add(new PageView.StartTile
            {
                Title = Lng.T("Объединить в один PDF"), Note = Lng.T("Фото, картинки и документы — одним файлом"),
                Glyph = "\uEA3C", Col = Color.FromArgb(142, 91, 208), Do = MergeDialogFromMenu
            });
            view.StartTiles.Add(new PageView.StartTile
            {
                Title = Lng.T("Сканировать"), Note = Lng.T("Со сканера или МФУ прямо в PDF"),
                Glyph = "\uE8FE", Col = Color.FromArgb(62, 155, 74), Do = ScanDialogShow
            });
            view.StartTiles.Add(new PageView.StartTile
            {
                Title = Lng.T("Подготовка к подаче"), Note = Lng.T("Суд, ЕИС, площадка, налоговая — по их требованиям"),
                Glyph = "\uE724", Col = Color.FromArgb(217, 119, 43), Do = SubmitStart
            });
            view.StartRecent = () => Recent();
            view.StartPinned = IsPinned;
            view.StartPin = TogglePin;
            view.StartOpen = p => OpenFile(p);
            view.StartClearRecent = ClearUnpinnedRecent;
            // The support tile shows only when Support.CanDonate is true and the user has not
            // hidden it. Hiding it writes the config flag this check reads.
            view.StartSupportVisible = () => Support.CanDonate && Cfg.Get("СкрытьПоддержку", "0") != "1";
            view.StartSupport = () => SupportForm.Open(this);
            view.StartHideSupport = () => Cfg.Set("СкрытьПоддержку", "1");
            thumbs.PageClicked += p => view.GoTo(p);
            thumbs.MoveRequested += (pages, dest) => MovePages(pages, dest);
            thumbs.InsertRequested += (files, at) =>
            {
                // With no document open, only the first dropped file is opened, and the rest of
                // the list is ignored.
                if (doc == null) { OpenFile(files[0]); return; }
                InsertFiles(files, at);
            };
            thumbs.MenuRequested += pt => PageMenu().Show(pt);
            thumbs.CopyRequested += (src, pages, at) => CopyPages(src, pages, at);
            thumbs.DragOutside += pt =>
            {
                var t = tabStrip.TabAt(pt);
                tabStrip.DropHint = t != null && t != cur ? t : null;
                // The timer restarts only when the hovered tab changes, so lingering over one tab
                // lets the 450 ms run out. Hovering over the current tab or over no tab stops it,
                // with no hint shown.
                if (t != tabHoverTarget)
                {
                    tabHoverTarget = t;
                    tabHoverTimer.Stop();
                    if (t != null && t != cur) tabHoverTimer.Start();
                }
            };
            thumbs.DropOutside += (src, pages, pt) =>
            {
                tabHoverTimer.Stop(); tabHoverTarget = null; tabStrip.DropHint = null;
                var t = tabStrip.TabAt(pt);
                // Pages are copied only into another tab's document, at position t.Doc.Count,
                // which appends them after its last page. The tab is switched to first.
                if (t != null && t.Doc != src) { Switch(t); CopyPages(src, pages, t.Doc.Count); }
            };
            tabHoverTimer.Tick += (s, e) =>
            {
                tabHoverTimer.Stop();
                var t = tabHoverTarget; tabStrip.DropHint = null;
                // The tab is switched to only if it still exists in tabs and is not already
                // current, so a tab closed during the wait is ignored.
                if (t != null && tabs.Contains(t) && t != cur) Switch(t);
            };
            view.AllowDrop = true;
            // Dragged data is accepted only when PdfFrom finds a PDF in it; otherwise the drop is
            // refused.
            view.DragEnter += (s, e) => e.Effect = PdfFrom(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None;
            view.DragDrop += (s, e) => DropOnView(e);
            HandleCreated += (s, e) =>
            {
                Win11.StyleWindow(Handle);
                // The worker is built here, after the handle exists, and then shared by the view
                // and the thumbnail list. Finished jobs marked Thumb go to the thumbnail list, and
                // all others go to the page view.
                worker = new RenderWorker(this);
                worker.Done = (j, b) =>
                {
                    if (j.Thumb) { thumbs.Accept(j, b); return; }
                    view.Accept(j, b);
                    Prof.Finish(Lng.T("первая страница нарисована"));
                };
                view.Worker = worker;
                thumbs.Worker = worker;
            };
            mergeTimer.Tick += (s, e) => { mergeTimer.Stop(); RunMerge(); };
            Shown += (s, e) =>
            {
                Prof.Mark(Lng.T("окно показано"));
                // Startup files that no longer exist are skipped silently.
                if (OpenOnShow != null)
                    foreach (var f in OpenOnShow)
                        if (File.Exists(f)) { OpenFile(f); Prof.Mark(Lng.T("файл открыт: ") + Path.GetFileName(f)); }
                if (OpenOnShow == null || OpenOnShow.Length == 0)
                    BeginInvoke(new Action(() => Prof.Finish(Lng.T("готово (без файла)"))));
                if (MergeOnShow != null && MergeOnShow.Length > 0) Remote("merge", MergeOnShow);
                if (ShrinkOnShow != null && ShrinkOnShow.Length > 0) Remote("shrink", ShrinkOnShow);
                // A custom action runs only when both the action name and a non-empty file list
                // were given.
                if (ActOnShow != null && ActFiles != null && ActFiles.Length > 0) Remote(ActOnShow, ActFiles);
                // меню проводника обновляется в фоне, не задерживая показ окна
                new System.Threading.Thread(() => { try { ShellMenu.Refresh(); } catch { } })
                { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
                // As a background thread at below-normal priority, it does not keep the process
                // alive, and any exception it throws is swallowed.
                view.Focus();
            };
            Prof.Mark(Lng.T("  окно: события, вид страниц"));
            InitTools(wine);
            Prof.Mark(Lng.T("  окно: инструменты (InitTools)"));
            OrderBar();
            Prof.Mark(Lng.T("  окно: порядок кнопок"));
            ShowZoom();
            UpdateUi();
        }

        void StyleStrip(ToolStrip t, bool wine)
        {
            t.GripStyle = ToolStripGripStyle.Hidden;
            // Icons are 20×20 scaled through App.S, to match the scaled paddings set on each
            // strip.
            t.ImageScalingSize = new Size(App.S(20), App.S(20));
            t.Renderer = new Win11.Renderer();
            t.BackColor = App.Bar; t.ForeColor = App.Text; t.Font = App.F(10.5f);
            if (wine) t.ShowItemToolTips = false;   // под Wine подсказки отключены
        }

        /// <summary>
        /// Gives drop-down menus the same renderer, font and background as the strips, plus a
        /// scaled top and bottom padding of 4.
        /// </summary>
        static void StyleMenu(ToolStripDropDownMenu d)
        {
            d.Renderer = new Win11.Renderer();
            d.Font = App.F(9.5f);
            d.BackColor = App.Bar;
            d.Padding = new Padding(0, App.S(4), 0, App.S(4));
        }
    }
}
