/*
 * Two modal dialogs handle image signatures. One records mouse strokes on a white canvas and
 * renders them into a cropped, transparent bitmap. The other lists saved signature images, lets
 * the user add one from a file or a drawing, delete one, or pick one. The picker opens the drawing
 * dialog, passes its Result to SigStore.Save and returns what Save gives back in Picked with
 * DialogResult OK; clicking a card returns the listed file path instead. Stroke points are shared
 * by the on-screen Paint handler and by Render, which repaints them three times larger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PdfEditor
{
    // Нарисовать подпись мышью/пером: сохраняет картинку-подпись (не электронная подпись).
    class DrawSigForm : Form
    {
        /// <summary>
        /// Each inner list is one press-drag-release stroke in canvas pixel coordinates; both
        /// painting and cropping read these raw points.
        /// </summary>
        readonly List<List<PointF>> strokes = new List<List<PointF>>();
        /// <summary>
        /// The stroke being drawn, which is the same list object already added to strokes, so
        /// MouseMove appends land in strokes directly; it is null between strokes.
        /// </summary>
        List<PointF> cur;
        readonly Panel canvas;
        /// <summary>
        /// The starting colour matches the one set by the blue button.
        /// </summary>
        Color ink = Color.FromArgb(20, 40, 150);
        float width = 3.2f;
        /// <summary>
        /// Set only when Save is clicked with at least one stroke; SigPickForm disposes it after
        /// saving.
        /// </summary>
        public Bitmap Result;

        public DrawSigForm()
        {
            Text = Lng.T("Нарисовать подпись");
            Font = App.F(9.5f);
            BackColor = App.Panel; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            int p = App.S(16);
            ClientSize = new Size(App.S(640), App.S(360));

            var hint = new Label
            {
                Text = Lng.T("Распишитесь мышью или пером в белом поле. Подпись сохранится и будет в списке «Добавить подпись».") ,
                Location = new Point(p, p), Size = new Size(ClientSize.Width - 2 * p, App.S(40)),
                ForeColor = App.TextDim
            };
            canvas = new DoubleBufferedPanel
            {
                Location = new Point(p, p + App.S(44)),
                Size = new Size(ClientSize.Width - 2 * p, App.S(220)),
                BackColor = Color.White, Cursor = Cursors.Cross
            };
            // k is 1 here, so strokes are drawn at their recorded canvas coordinates.
            canvas.Paint += (s, e) => PaintStrokes(e.Graphics, 1f, true);
            canvas.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // A left press starts a new stroke; a press with no movement leaves a one-point
                // stroke, which PaintStrokes draws as a dot.
                cur = new List<PointF> { e.Location };
                strokes.Add(cur);
                canvas.Invalidate();
            };
            canvas.MouseMove += (s, e) =>
            {
                // The null check ignores moves that did not begin with a left press on the canvas,
                // and moves after the button was released.
                if (cur == null || e.Button != MouseButtons.Left) return;
                cur.Add(e.Location);
                canvas.Invalidate();
            };
            canvas.MouseUp += (s, e) => { cur = null; };

            int y = canvas.Bottom + App.S(12);
            Button colB = Btn(Lng.T("Синяя"), p, y, () => { ink = Color.FromArgb(20, 40, 150); canvas.Invalidate(); });
            Button colK = Btn(Lng.T("Чёрная"), colB.Right + App.S(6), y, () => { ink = Color.FromArgb(25, 25, 25); canvas.Invalidate(); });
            // Each click subtracts 0.8 with a floor of 1.5: from 3.2 it goes to about 2.4, then
            // about 1.6, then 1.5, since 0.8 falls below the floor.
            Button thin = Btn(Lng.T("Тоньше"), colK.Right + App.S(14), y, () => { width = Math.Max(1.5f, width - 0.8f); canvas.Invalidate(); });
            // Each click adds 0.8 up to a cap of 8, so six clicks take the default 3.2 to 8.
            Button thick = Btn(Lng.T("Толще"), thin.Right + App.S(6), y, () => { width = Math.Min(8f, width + 0.8f); canvas.Invalidate(); });
            Button clear = Btn(Lng.T("Очистить"), thick.Right + App.S(14), y, () => { strokes.Clear(); canvas.Invalidate(); });
            Button ok = new Button
            {
                Text = Lng.T("Сохранить"), Size = new Size(App.S(120), App.S(32)),
                FlatStyle = FlatStyle.Flat, BackColor = Theme.AccentOn, ForeColor = Color.White,
                Font = App.F(9.5f, FontStyle.Bold)
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Location = new Point(ClientSize.Width - p - ok.Width, y);
            ok.Click += (s, e) =>
            {
                // With no strokes, Save does nothing and the dialog stays open.
                if (strokes.Count == 0) return;
                Result = Render();
                DialogResult = DialogResult.OK;
            };

            Controls.AddRange(new Control[] { hint, canvas, colB, colK, thin, thick, clear, ok });
            // The height is recomputed once the button row's y is known, ending one button height
            // plus the margin below that row.
            ClientSize = new Size(ClientSize.Width, y + App.S(32) + p);
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
        }

        /// <summary>
        /// Shared factory for the row buttons that runs the given action on click.
        /// </summary>
        Button Btn(string t, int x, int y, Action a)
        {
            var b = new Button
            {
                Text = t, Location = new Point(x, y), Size = new Size(App.S(84), App.S(32)),
                FlatStyle = FlatStyle.Flat, BackColor = App.Bar, ForeColor = App.Text,
                FlatAppearance = { BorderColor = App.Line }
            };
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// DoubleBuffered is a protected Control property, so a subclass is needed to turn it on;
        /// this avoids flicker from the Invalidate on every mouse move.
        /// </summary>
        class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel() { DoubleBuffered = true; }
        }

        /// <summary>
        /// k scales both point coordinates and pen width, so Render can repaint the same strokes at
        /// a larger size; screen adds the App.Ui factor to the width.
        /// </summary>
        void PaintStrokes(Graphics g, float k, bool screen)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(ink, width * k * (screen ? App.Ui : 1f)))
            {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                foreach (var sk in strokes)
                {
                    // A single point cannot form a curve, so it is drawn as a filled circle one
                    // pen width across, centred on the point.
                    if (sk.Count == 1)
                    {
                        using (var b = new SolidBrush(ink))
                            g.FillEllipse(b, sk[0].X * k - pen.Width / 2, sk[0].Y * k - pen.Width / 2, pen.Width, pen.Width);
                        continue;
                    }
                    var pts = sk.Select(p => new PointF(p.X * k, p.Y * k)).ToArray();
                    // Tension 0.4 gives a lightly smoothed cardinal spline through the sampled
                    // points.
                    g.DrawCurve(pen, pts, 0.4f);
                }
            }
        }

        Bitmap Render()
        {
            // Painting at three times the canvas size gives a higher-resolution image than the
            // screen view; a 600 by 220 canvas becomes 1800 by 660.
            int W = canvas.Width, H = canvas.Height, sc = 3;
            var big = new Bitmap(W * sc, H * sc, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(big))
            {
                g.Clear(Color.Transparent);   // подпись без фона — «поверх» ничего не закрывает
                PaintStrokes(g, sc, true);
            }
            // обрезать по чернилам (с полями)
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = 0, y1 = 0;
            // The ink bounding box is taken from the raw points in canvas coordinates and is
            // scaled by sc afterwards.
            foreach (var sk in strokes)
                foreach (var p in sk)
                {
                    x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                    x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                }
            // Padding covers the half pen width that extends past each point. With the App.Ui
            // factor at 1 and width 3.2, pad is (int)9.6 + 6 = 15 pixels.
            int pad = (int)(width * sc * App.Ui) + 6;
            // The edges are clamped to the bitmap, so ink near the canvas border is cropped at the
            // border instead of producing an out-of-range rectangle.
            var rc = Rectangle.FromLTRB(Math.Max(0, (int)(x0 * sc) - pad), Math.Max(0, (int)(y0 * sc) - pad),
                                        Math.Min(big.Width, (int)(x1 * sc) + pad), Math.Min(big.Height, (int)(y1 * sc) + pad));
            // The crop is copied into a new bitmap and the large one is disposed; the caller owns
            // the returned bitmap.
            var cropped = big.Clone(rc, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            big.Dispose();
            return cropped;
        }
    }

    // Выбор сохранённой подписи (список сохранённых картинок)
    class SigPickForm : Form
    {
        /// <summary>
        /// Either the value returned by SigStore.Save for a new signature or a path listed by
        /// SigStore.All.
        /// </summary>
        public string Picked;
        readonly FlowLayoutPanel list;

        public SigPickForm()
        {
            Text = Lng.T("Добавить подпись");
            Font = App.F(9.5f);
            BackColor = App.Panel; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            int p = App.S(16);
            ClientSize = new Size(App.S(560), App.S(420));

            var hint = new Label
            {
                Text = Lng.T("Подпись-картинка (не электронная подпись): выберите сохранённую и щёлкните по листу. Потом её можно двигать, менять размер, класть «Под текст»."),
                Location = new Point(p, p), Size = new Size(ClientSize.Width - 2 * p, App.S(42)),
                ForeColor = App.TextDim
            };
            list = new FlowLayoutPanel
            {
                Location = new Point(p, hint.Bottom + App.S(6)),
                Size = new Size(ClientSize.Width - 2 * p, App.S(270)),
                AutoScroll = true, BackColor = App.Bar
            };
            int y = list.Bottom + App.S(12);
            Button addFile = new Button { Text = Lng.T("Из файла (PNG, JPG)…"), Location = new Point(p, y), Size = new Size(App.S(180), App.S(32)), FlatStyle = FlatStyle.Flat, BackColor = App.Bar, ForeColor = App.Text };
            Button draw = new Button { Text = Lng.T("Нарисовать…"), Location = new Point(addFile.Right + App.S(8), y), Size = new Size(App.S(130), App.S(32)), FlatStyle = FlatStyle.Flat, BackColor = App.Bar, ForeColor = App.Text };
            // Together with CancelButton, this lets Esc or this button close the picker with
            // Cancel and Picked left null.
            Button close = new Button { Text = Lng.T("Закрыть"), DialogResult = DialogResult.Cancel, Size = new Size(App.S(100), App.S(32)), FlatStyle = FlatStyle.Flat, BackColor = App.Bar, ForeColor = App.Text };
            close.Location = new Point(ClientSize.Width - p - close.Width, y);
            foreach (Button b in new Button[] { addFile, draw, close }) b.FlatAppearance.BorderColor = App.Line;
            CancelButton = close;

            addFile.Click += (s, e) =>
            {
                using (var o = new OpenFileDialog())
                {
                    o.Filter = Lng.T("Картинки (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff");
                    o.Title = Lng.T("Картинка подписи");
                    // Cancelling the file chooser leaves the picker open.
                    if (o.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // The loaded image passes through FromScan and is saved under the file's
                        // base name; both bitmaps are disposed after Save. Any failure shows a
                        // warning and keeps the picker open.
                        using (var raw = SigStore.Load(o.FileName)) using (var clean = SigStore.FromScan(raw))
                            Picked = SigStore.Save(clean, System.IO.Path.GetFileNameWithoutExtension(o.FileName));
                        DialogResult = DialogResult.OK;
                    }
                    catch (Exception ex) { MessageBox.Show(this, Lng.T("Картинка не открылась: ") + ex.Message, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            draw.Click += (s, e) =>
            {
                using (var d = new DrawSigForm())
                    if (d.ShowDialog(this) == DialogResult.OK && d.Result != null)
                    {
                        // A drawn signature is named by the current date and time to the minute;
                        // its bitmap is disposed once saved.
                        using (d.Result) Picked = SigStore.Save(d.Result, Lng.T("Подпись ") + DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
                        DialogResult = DialogResult.OK;
                    }
            };

            Controls.AddRange(new Control[] { hint, list, addFile, draw, close });
            ClientSize = new Size(ClientSize.Width, y + App.S(32) + p);
            Fill();
            HandleCreated += (s, e) => Win11.StyleWindow(Handle);
        }

        void Fill()
        {
            // Fill is also called after a delete, so old cards are cleared before the list is
            // rebuilt from SigStore.All.
            list.Controls.Clear();
            var all = SigStore.All();
            // When nothing is stored, a hint label shows in place of cards.
            if (all.Count == 0)
                list.Controls.Add(new Label { Text = Lng.T("Сохранённых подписей пока нет — «Из файла» или «Нарисовать»."), AutoSize = true, ForeColor = App.TextDim, Margin = new Padding(App.S(10)) });
            foreach (string f in all)
            {
                string file = f;
                var card = new Panel
                {
                    Size = new Size(App.S(160), App.S(110)), Margin = new Padding(App.S(6)),
                    BackColor = Color.White, Cursor = Cursors.Hand
                };
                Bitmap img = null;
                // An image that fails to load still gets a card, showing only its name.
                try { img = SigStore.Load(f); } catch { }
                card.Paint += (s, e) =>
                {
                    e.Graphics.Clear(Color.White);
                    if (img != null)
                    {
                        // The image is fitted into the card minus 8 px side margins and a 34 px
                        // strip at the bottom. For a 160 by 110 card and a 300 by 100 image, fit
                        // is min(144/300, 76/100) = 0.48, giving 144 by 48 drawn at (8, 22).
                        float fit = Math.Min((card.Width - 16f) / img.Width, (card.Height - 34f) / img.Height);
                        int w = (int)(img.Width * fit), h = (int)(img.Height * fit);
                        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        e.Graphics.DrawImage(img, (card.Width - w) / 2, 8 + (card.Height - 34 - h) / 2, w, h);
                    }
                    // The name rectangle stops 30 px short of the right edge, leaving room for the
                    // delete label in that corner.
                    TextRenderer.DrawText(e.Graphics, System.IO.Path.GetFileNameWithoutExtension(file),
                        App.F(8f), new Rectangle(4, card.Height - 24, card.Width - 30, 20), Color.DimGray,
                        TextFormatFlags.EndEllipsis);
                    using (var pen = new Pen(App.Line)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                };
                // удаление из списка
                var del = new Label
                {
                    Text = "✕", ForeColor = Color.Gray, BackColor = Color.White,
                    AutoSize = false, Size = new Size(App.S(20), App.S(20)),
                    Location = new Point(card.Width - App.S(22), card.Height - App.S(22)),
                    Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter
                };
                new ToolTip().SetToolTip(del, Lng.T("Удалить из списка"));
                // After a Yes answer the file is deleted, any error is ignored, and the list is
                // rebuilt either way.
                del.Click += (s, e) =>
                {
                    if (MessageBox.Show(this, Lng.T("Удалить подпись «") + System.IO.Path.GetFileNameWithoutExtension(file) + Lng.T("» из списка?"), "Construct PDF",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    try { System.IO.File.Delete(file); } catch { }
                    Fill();
                };
                card.Controls.Add(del);
                // Clicking a card returns its file path and closes the picker.
                card.Click += (s, e) => { Picked = file; DialogResult = DialogResult.OK; };
                list.Controls.Add(card);
            }
        }
    }

    // Одно распознанное слово: текст, прямоугольник и строка.
    class OcrWord
    {
        public string Text;
        public RectangleF Box;
        public int Line;
    }
}
