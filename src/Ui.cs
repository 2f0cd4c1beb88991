using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor {
  internal class TabStrip : Control {
    public List<DocTab> Tabs;
    public DocTab Current;
    private int hover = -1;
    private bool hoverClose, hoverAdd;
    private readonly ToolTip tip = new ToolTip();
    public event Action<DocTab> Selected;
    public event Action<DocTab> Closing;
    public event Action<DocTab, Point> Menu;
    public event Action AddClicked;
    private static Bitmap fileIcon;

    public TabStrip() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Height = App.S(38);
      // Wine/Proton на Linux: ToolTip со временем вытаскивает хост-окно на передний план при покое
      // мыши — клики «мимо» главного окна. На наивных машинах Wine ставит раздел Software\Wine.
      try {
        // If the registry read throws, the exception is ignored and tooltips stay active.
        using (var r = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine")) { if (r != null) tip.Active = false; }
      } catch { }
      // Shared by all instances and loaded once; if extraction fails it stays null and tabs are
      // drawn without an icon.
      if (fileIcon == null) {
        try { using (Icon ic = new Icon(Icon.ExtractAssociatedIcon(Application.ExecutablePath), App.S(16), App.S(16))) fileIcon = ic.ToBitmap(); } catch { }
      }
    }

    private int TabW {
      get {
        int n = Math.Max(1, Tabs == null ? 1 : Tabs.Count);
        // Count is held at 1 or more to avoid dividing by zero. The width stays within the two
        // bounds, so with many tabs they keep the minimum width and can run past the right edge.
        return Math.Max(App.S(120), Math.Min(App.S(260), (Width - App.S(60)) / n));
      }
    }

    private Rectangle TabRect(int i) {
      int w = TabW;
      return new Rectangle(App.S(6) + i * (w + App.S(2)), App.S(6), w, Height - App.S(6));
    }

    private Rectangle CloseRect(int i) {
      Rectangle tr = TabRect(i);
      int s = App.S(22);
      return new Rectangle(tr.Right - s - App.S(6), tr.Y + (tr.Height - s) / 2, s, s);
    }

    private Rectangle AddRect {
      get {
        int n = Tabs == null ? 0 : Tabs.Count;
        // With no tabs, a zero-width rectangle at x 0 places the add button at the left edge.
        Rectangle last = n > 0 ? TabRect(n - 1) : new Rectangle(0, App.S(6), 0, Height - App.S(6));
        int s = App.S(28);
        return new Rectangle(last.Right + App.S(6), last.Y + (last.Height - s) / 2, s, s);
      }
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.Caption);
      using (Pen p = new Pen(App.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
      if (Tabs == null) return;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      using (Font f = App.F(9.5f), fb = App.F(9.5f, FontStyle.Bold))
      using (var b = new SolidBrush(App.Text)) using (var dim = new SolidBrush(App.TextDim)) {
        StringFormat sf = new StringFormat();
        sf.LineAlignment = StringAlignment.Center;
        sf.Trimming = StringTrimming.EllipsisCharacter;
        sf.FormatFlags = StringFormatFlags.NoWrap;
        for (int i = 0; i < Tabs.Count; i++) {
          Rectangle r = TabRect(i);
          bool cur = Tabs[i] == Current;
          // The drop highlight takes precedence over the current and hover styles.
          if (Tabs[i] == dropHint) {
            using (GraphicsPath path = Win11.Round(Rectangle.Inflate(r, -App.S(1), -App.S(1)), App.S(7)))
            using (SolidBrush bh = new SolidBrush(Color.FromArgb(App.DarkTheme ? 70 : 45, Theme.AccentOn)))
            using (Pen hp = new Pen(Theme.AccentOn, App.S(2))) { g.FillPath(bh, path); g.DrawPath(hp, path); }
          } else if (cur || i == hover) {
            // The body is extended below the tab so its lower rounded corners fall outside the
            // control and the tab meets the content with a flat bottom.
            Rectangle body = new Rectangle(r.X, r.Y, r.Width, r.Height + App.S(6));
            using (GraphicsPath path = Win11.Round(body, App.S(7))) {
              using (SolidBrush bg = new SolidBrush(cur ? App.Bar : App.Hover)) g.FillPath(bg, path);
              if (cur) { using (Pen p = new Pen(App.Line)) { g.DrawPath(p, path); } }
            }
            // Covers the bottom border line under the current tab, joining it to the area below.
            if (cur) using (SolidBrush bar = new SolidBrush(App.Bar)) g.FillRectangle(bar, r.X + 1, Height - 2, r.Width - 1, 2);
          }
          int tx = r.X + App.S(10);
          if (fileIcon != null) { g.DrawImage(fileIcon, tx, r.Y + (r.Height - fileIcon.Height) / 2); tx += fileIcon.Width + App.S(7); }
          string name = (Tabs[i].Doc.Modified ? "● " : "") + Tabs[i].Name;
          Rectangle cr = CloseRect(i);
          Win11.Text(g, name, cur ? fb : f, Theme.BarDark ? Theme.BarText : (cur ? App.Text : App.TextDim),
                 new Rectangle(tx, r.Y, cr.X - tx - App.S(4), r.Height), false);
          if (cur || i == hover) {
            if (i == hover && hoverClose) { using (GraphicsPath path = Win11.Round(cr, App.S(4))) using (SolidBrush hp = new SolidBrush(App.Pressed)) g.FillPath(hp, path); }
            using (Pen p = new Pen(Theme.BarDark ? Theme.BarText : App.TextDim, App.S(1.4f))) {
              int m = cr.Width / 3;
              g.DrawLine(p, cr.X + m, cr.Y + m, cr.Right - m, cr.Bottom - m);
              g.DrawLine(p, cr.Right - m, cr.Y + m, cr.X + m, cr.Bottom - m);
            }
          }
        }
        Rectangle ar = AddRect;
        if (hoverAdd) { using (GraphicsPath path = Win11.Round(ar, App.S(5))) using (SolidBrush hp = new SolidBrush(App.Hover)) g.FillPath(hp, path); }
        using (Pen p = new Pen(Theme.BarDark ? Theme.BarText : App.TextDim, App.S(1.5f))) {
          int m = ar.Width / 3;
          g.DrawLine(p, ar.X + ar.Width / 2, ar.Y + m, ar.X + ar.Width / 2, ar.Bottom - m);
          g.DrawLine(p, ar.X + m, ar.Y + ar.Height / 2, ar.Right - m, ar.Y + ar.Height / 2);
        }
      }
    }

    private int At(Point p) {
      if (Tabs != null) for (int i = 0; i < Tabs.Count; i++) if (TabRect(i).Contains(p)) return i;
      return -1;
    }

    /// <summary>
    /// Takes screen coordinates; returns null outside the control or between tabs.
    /// </summary>
    public DocTab TabAt(Point screen) {
      Point c = PointToClient(screen);
      if (!ClientRectangle.Contains(c)) return null;
      int i = At(c);
      return i < 0 ? null : Tabs[i];
    }

    // подсветка вкладки под курсором при перетаскивании вкладки
    private DocTab dropHint;
    public DocTab DropHint { get { return dropHint; } set { if (dropHint != value) { dropHint = value; Invalidate(); } } }

    protected override void OnMouseMove(MouseEventArgs e) {
      int i = At(e.Location);
      bool hc = i >= 0 && CloseRect(i).Contains(e.Location);
      bool ha = AddRect.Contains(e.Location);
      // Repaint and reset the tooltip only when the hover state changes, not on every mouse move.
      if (i != hover || hc != hoverClose || ha != hoverAdd) {
        hover = i; hoverClose = hc; hoverAdd = ha; Invalidate();
        tip.SetToolTip(this, i >= 0 ? Tabs[i].Doc.Path : (ha ? Lng.T("Открыть файл в новой вкладке (Ctrl+O)") : ""));
      }
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; hoverClose = hoverAdd = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) {
      int i = At(e.Location);
      if (e.Button == MouseButtons.Middle && i >= 0) { if (Closing != null) Closing(Tabs[i]); return; }
      // The tab is selected before the menu event is raised.
      if (e.Button == MouseButtons.Right && i >= 0) { if (Selected != null) Selected(Tabs[i]); if (Menu != null) Menu(Tabs[i], PointToScreen(e.Location)); return; }
      if (e.Button != MouseButtons.Left) return;
      if (AddRect.Contains(e.Location)) { if (AddClicked != null) AddClicked(); return; }
      if (i < 0) return;
      if (CloseRect(i).Contains(e.Location)) { if (Closing != null) Closing(Tabs[i]); return; }
      if (Selected != null) Selected(Tabs[i]);
    }
  }

  internal class PagePreview : Control {
    private Bitmap img;
    private string caption;
    public string Empty = "";
    public PagePreview() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    /// <summary>
    /// Takes ownership of the bitmap: the previous one is disposed unless the same instance is
    /// passed again, so callers must not dispose a bitmap after handing it over.
    /// </summary>
    public void Set(Bitmap b, string cap) { if (img != null && img != b) img.Dispose(); img = b; caption = cap; Invalidate(); }
    protected override void Dispose(bool disposing) { if (disposing && img != null) { img.Dispose(); img = null; } base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.Clear(BackColor);
      int margin = App.S(16), capH = App.S(40);
      // Sizes are clamped to at least 1 so a very small control still gives a valid rectangle.
      Rectangle area = new Rectangle(margin, margin, Math.Max(1, Width - 2 * margin), Math.Max(1, Height - margin - capH));
      if (img == null) { TextRenderer.DrawText(g, Empty, Font, area, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); return; }
      // Scale is capped at 1, so images are shrunk to fit but never enlarged. Example: a 2000x1000
      // image in a 500x400 area gives k = min(1, 0.25, 0.4) = 0.25, drawn at 500x250 and centred
      // 75 px down.
      double k = Math.Min(1.0, Math.Min(area.Width / (double)img.Width, area.Height / (double)img.Height));
      int w = Math.Max(1, (int)(img.Width * k)), h = Math.Max(1, (int)(img.Height * k));
      Rectangle dst = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
      // The offset shadow is filled first so the image covers all but its lower-right edge.
      using (SolidBrush sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillRectangle(sh, dst.X + App.S(2), dst.Y + App.S(3), dst.Width, dst.Height);
      // At k = 1 the image is drawn at its own size, so nearest neighbour keeps pixels sharp;
      // bicubic only smooths a reduction.
      g.InterpolationMode = k < 1.0 ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
      g.DrawImage(img, dst);
      // Width and height minus one keep the one-pixel frame inside the image bounds.
      using (Pen p = new Pen(App.Line)) g.DrawRectangle(p, dst.X, dst.Y, dst.Width - 1, dst.Height - 1);
      if (!string.IsNullOrEmpty(caption)) TextRenderer.DrawText(g, caption, Font,
        new Rectangle(margin, Height - capH, Math.Max(1, Width - 2 * margin), capH), ForeColor,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
  }
}
