using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfEditor {
  /// <summary>
  /// Draws a bitmap scaled down to fit, with a shadow, a border and a caption strip below it. When
  /// no bitmap is set, it shows the Empty text centered instead.
  /// </summary>
  internal class PagePreview : Control {
    private Bitmap img;
    private string caption;
    public string Empty = "";
    public PagePreview() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    /// <summary>
    /// Takes ownership of b. The previous bitmap is disposed unless it is the same object, so
    /// callers must not use a bitmap after replacing it.
    /// </summary>
    public void Set(Bitmap b, string cap) { if (img != null && img != b) img.Dispose(); img = b; caption = cap; Invalidate(); }
    protected override void Dispose(bool disposing) { if (disposing && img != null) { img.Dispose(); img = null; } base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.Clear(BackColor);
      int margin = App.S(16), capH = App.S(40);
      Rectangle area = new Rectangle(margin, margin, Math.Max(1, Width - 2 * margin), Math.Max(1, Height - margin - capH));
      if (img == null) { TextRenderer.DrawText(g, Empty, Font, area, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); return; }
      // k is capped at 1, so small images are never enlarged. For example, a 1000x500 image in an
      // 800x800 area gives k = 0.8 and a size of 800x400.
      double k = Math.Min(1.0, Math.Min(area.Width / (double)img.Width, area.Height / (double)img.Height));
      int w = Math.Max(1, (int)(img.Width * k)), h = Math.Max(1, (int)(img.Height * k));
      Rectangle dst = new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
      // The translucent shadow is drawn before the image, so only its right and bottom edges stay
      // visible.
      using (SolidBrush sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillRectangle(sh, dst.X + App.S(2), dst.Y + App.S(3), dst.Width, dst.Height);
      // Bicubic smoothing is used only when shrinking; at k = 1 pixels are copied unchanged.
      g.InterpolationMode = k < 1.0 ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
      g.DrawImage(img, dst);
      // Subtracting 1 keeps the border inside dst.
      using (Pen p = new Pen(App.Line)) g.DrawRectangle(p, dst.X, dst.Y, dst.Width - 1, dst.Height - 1);
      // NoPrefix keeps '&' literal, and EndEllipsis trims captions too long for the strip.
      if (!string.IsNullOrEmpty(caption)) TextRenderer.DrawText(g, caption, Font,
        new Rectangle(margin, Height - capH, Math.Max(1, Width - 2 * margin), capH), ForeColor,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
  }
}
