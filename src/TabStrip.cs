/*
 * DocTab bundles an open PdfDoc with two lists of byte-array snapshots and a saved view state.
 * TabStrip paints a list of such tabs, supplied from outside through Tabs, in one row with a close
 * cross and a trailing plus button. The strip only reports user intent through its events
 * (selection, closing, context menu and add) and never changes Tabs or Current itself. Setting
 * Current does not repaint by itself. All geometry derives from TabRect, which painting and
 * hit-testing share, and DropHint lets outside code highlight a tab as a drop target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    // Одна вкладка = один открытый документ: свой файл, своя история отмены, свой вид.
    internal class DocTab
    {
        public PdfDoc Doc;
        /// <summary>
        /// Read from Doc.Path on every access, so the caption always reflects the document's
        /// current path. Doc must be non-null.
        /// </summary>
        public string Name { get { return Path.GetFileName(Doc.Path); } }
        /// <summary>
        /// Per-document snapshot lists stored as raw byte arrays. The strip itself never reads or
        /// changes them.
        /// </summary>
        public readonly List<byte[]> Undo = new List<byte[]>();
        public readonly List<byte[]> Redo = new List<byte[]>();
        public PageView.ViewState State;
    }

    // Полоска вкладок. GDI+-втулка, а не WinForms TabControl — чтобы вкладки выглядели как все наши
    // элементы интерфейса, с одним набором цветов.
    internal class TabStrip : Control
    {
        public List<DocTab> Tabs;
        public DocTab Current;
        public event Action<DocTab> Selected;      // клик по вкладке — открыть её документ
        public event Action<DocTab> Closing;       // крестик / средняя кнопка — закрыть
        public event Action<DocTab, Point> Menu;   // правый клик — контекстное меню (экранные координаты)
        public event Action AddClicked;            // «+» справа: добавить ещё один PDF — ведёт к диалогу открытия

        private int hover = -1;
        private bool hoverClose, hoverAdd;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Static, so the icon is extracted once and shared by every strip. If extraction fails it
        /// stays null, tabs are drawn without an icon, and each later constructor tries again.
        /// </summary>
        private static Bitmap fileIcon;   // иконка exe этого приложения для вкладок

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = App.S(38);
            try
            {   // под Wine всплывающие подсказки не показываем
                using (Microsoft.Win32.RegistryKey wine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine"))
                    if (wine != null) tip.Active = false;
            }
            catch { }
            if (fileIcon == null)
            {
                try { using (Icon ico = new Icon(Icon.ExtractAssociatedIcon(Application.ExecutablePath), App.S(16), App.S(16))) fileIcon = ico.ToBitmap(); }
                catch { }
            }
        }

        /// <summary>
        /// The width left after an App.S(60) reserve is split evenly among the tabs, then clamped
        /// to the range App.S(120) to App.S(260). For example, with S as identity, a width of 800
        /// and 4 tabs gives (800-60)/4 = 185. n is at least 1, so a null or empty list never
        /// divides by zero.
        /// </summary>
        private int TabW { get { int n = Math.Max(1, Tabs == null ? 1 : Tabs.Count); return Math.Max(App.S(120), Math.Min(App.S(260), (Width - App.S(60)) / n)); } }
        /// <summary>
        /// Tabs start App.S(6) from the left and top edges, are spaced App.S(2) apart, and reach
        /// the bottom edge of the strip.
        /// </summary>
        private Rectangle TabRect(int i) { int w = TabW; return new Rectangle(App.S(6) + i * (w + App.S(2)), App.S(6), w, Height - App.S(6)); }
        /// <summary>
        /// An App.S(22) square near the tab's right end, centred vertically. The name text is
        /// clipped to stop App.S(4) before it.
        /// </summary>
        private Rectangle CloseRect(int i) { Rectangle r = TabRect(i); int s = App.S(22); return new Rectangle(r.Right - s - App.S(6), r.Y + (r.Height - s) / 2, s, s); }
        /// <summary>
        /// Placed App.S(6) right of the last tab. With no tabs, an empty rectangle at x 0 is used,
        /// which puts the button at App.S(6).
        /// </summary>
        private Rectangle AddRect { get { int n = Tabs == null ? 0 : Tabs.Count; Rectangle last = n > 0 ? TabRect(n - 1) : new Rectangle(0, App.S(6), 0, Height - App.S(6)); int s = App.S(28); return new Rectangle(last.Right + App.S(6), last.Y + (last.Height - s) / 2, s, s); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Caption);
            using (Pen line = new Pen(App.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            // Without a list, only the background and the bottom line are drawn.
            if (Tabs == null) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Font f = App.F(9.5f), fb = App.F(9.5f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(App.Text), td = new SolidBrush(App.TextDim))
            {
                StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                for (int i = 0; i < Tabs.Count; i++)
                {
                    Rectangle r = TabRect(i);
                    bool sel = Tabs[i] == Current;
                    // The drop-target styling replaces both the selected and the hover look for
                    // that tab.
                    if (Tabs[i] == dropHint)
                    {   // цель переноса: акцентная подсветка и рамка
                        using (GraphicsPath p = Win11.Round(Rectangle.Inflate(r, -App.S(1), -App.S(1)), App.S(7)))
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(App.DarkTheme ? 70 : 45, Theme.AccentOn)))
                        using (Pen pen = new Pen(Theme.AccentOn, App.S(2)))
                        { g.FillPath(fill, p); g.DrawPath(pen, p); }
                    }
                    else
                    {
                        // The rounded fill extends App.S(6) below the strip, so its lower corners
                        // are clipped off and only the top corners look rounded.
                        if (sel || i == hover)
                            using (GraphicsPath p = Win11.Round(new Rectangle(r.X, r.Y, r.Width, r.Height + App.S(6)), App.S(7)))
                            using (SolidBrush b = new SolidBrush(sel ? App.Bar : App.Hover))
                            {
                                g.FillPath(b, p);
                                if (sel) using (Pen line = new Pen(App.Line)) g.DrawPath(line, p);
                            }
                        // Paints over the strip's bottom line beneath the selected tab, so the tab
                        // appears open at its base.
                        if (sel) using (SolidBrush b = new SolidBrush(App.Bar)) g.FillRectangle(b, r.X + 1, Height - 2, r.Width - 1, 2);
                    }
                    int tx = r.X + App.S(10);
                    if (fileIcon != null) { g.DrawImage(fileIcon, tx, r.Y + (r.Height - fileIcon.Height) / 2); tx += fileIcon.Width + App.S(7); }
                    // A leading dot marks a document whose Modified flag is set.
                    string name = (Tabs[i].Doc.Modified ? "● " : "") + Tabs[i].Name;
                    Rectangle cx = CloseRect(i);
                    // When Theme.BarDark is set, every tab name uses Theme.BarText. Otherwise the
                    // selected tab uses the normal text colour and the others the dim one.
                    Win11.Text(g, name, sel ? fb : f, Theme.BarDark ? Theme.BarText : (sel ? App.Text : App.TextDim),
                               new Rectangle(tx, r.Y, cx.X - tx - App.S(4), r.Height), false);
                    // The cross is drawn only on the selected or hovered tab. Clicks, however, are
                    // hit-tested against CloseRect on any tab.
                    if (sel || i == hover)
                    {
                        if (i == hover && hoverClose)
                            using (GraphicsPath p = Win11.Round(cx, App.S(4))) using (SolidBrush b = new SolidBrush(App.Pressed)) g.FillPath(b, p);
                        using (Pen pen = new Pen(Theme.BarDark ? Theme.BarText : App.TextDim, App.S(1.4f)))
                        {
                            // The cross is inset by a third of its box on each side. With a
                            // 22-pixel box, m is 7, which gives an 8-pixel cross.
                            int m = cx.Width / 3;
                            g.DrawLine(pen, cx.X + m, cx.Y + m, cx.Right - m, cx.Bottom - m);
                            g.DrawLine(pen, cx.Right - m, cx.Y + m, cx.X + m, cx.Bottom - m);
                        }
                    }
                }
                Rectangle add = AddRect;
                // The highlight follows hoverAdd only, while the plus sign is drawn whenever a
                // list is attached.
                if (hoverAdd)
                    using (GraphicsPath p = Win11.Round(add, App.S(5))) using (SolidBrush b = new SolidBrush(App.Hover)) g.FillPath(b, p);
                using (Pen pen = new Pen(Theme.BarDark ? Theme.BarText : App.TextDim, App.S(1.5f)))
                {
                    int m = add.Width / 3;
                    g.DrawLine(pen, add.X + add.Width / 2, add.Y + m, add.X + add.Width / 2, add.Bottom - m);
                    g.DrawLine(pen, add.X + m, add.Y + add.Height / 2, add.Right - m, add.Y + add.Height / 2);
                }
            }
        }

        private int At(Point p)
        {
            if (Tabs != null) for (int i = 0; i < Tabs.Count; i++) if (TabRect(i).Contains(p)) return i;
            return -1;
        }

        // Вкладка под точкой экрана (или null).
        public DocTab TabAt(Point screen)
        {
            // Takes screen coordinates. A point outside the client area returns null before any
            // tab is hit-tested.
            Point c = PointToClient(screen);
            if (!ClientRectangle.Contains(c)) return null;
            int i = At(c);
            return i < 0 ? null : Tabs[i];
        }

        // Вкладка-цель переноса (null — без подсветки).
        private DocTab dropHint;
        /// <summary>
        /// Repaints only when the target actually changes, so it can be assigned repeatedly with
        /// the same value at no cost.
        /// </summary>
        public DocTab DropHint { get { return dropHint; } set { if (dropHint != value) { dropHint = value; Invalidate(); } } }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = At(e.Location);
            bool hc = h >= 0 && CloseRect(h).Contains(e.Location);
            bool ha = AddRect.Contains(e.Location);
            // Any change in tab, cross or plus hover triggers one repaint and a tooltip update.
            // The tooltip shows the full document path over a tab, a translated hint over the
            // plus, and nothing elsewhere.
            if (h != hover || hc != hoverClose || ha != hoverAdd)
            {
                hover = h; hoverClose = hc; hoverAdd = ha; Invalidate();
                tip.SetToolTip(this, h >= 0 ? Tabs[h].Doc.Path : (ha ? Lng.T("Открыть файл в новой вкладке (Ctrl+O)") : ""));
            }
        }
        /// <summary>
        /// Clears all hover flags, so no tab, cross or plus stays highlighted after the pointer
        /// leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = -1; hoverClose = hoverAdd = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int i = At(e.Location);
            // A middle click anywhere on a tab raises Closing, not only a click on the cross.
            if (e.Button == MouseButtons.Middle && i >= 0) { if (Closing != null) Closing(Tabs[i]); return; }
            // Selected is raised before Menu, so the owner can make the clicked tab current before
            // the menu opens. The menu position is converted to screen coordinates.
            if (e.Button == MouseButtons.Right && i >= 0) { if (Selected != null) Selected(Tabs[i]); if (Menu != null) Menu(Tabs[i], PointToScreen(e.Location)); return; }
            if (e.Button == MouseButtons.Left)
            {
                // The plus is tested first because it lies outside every tab. The cross is tested
                // before the tab body because CloseRect lies inside TabRect.
                if (AddRect.Contains(e.Location)) { if (AddClicked != null) AddClicked(); return; }
                if (i < 0) return;
                if (CloseRect(i).Contains(e.Location)) { if (Closing != null) Closing(Tabs[i]); return; }
                if (Selected != null) Selected(Tabs[i]);
            }
        }
    }
}
