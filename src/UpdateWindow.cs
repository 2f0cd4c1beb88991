/*
 * Offers a found update and, when the update can run inside the program, downloads it while
 * showing progress. The constructor lays the window out top to bottom with a running y, and puts
 * the action buttons and the progress panel in the same place; Start swaps them and starts Run on
 * a worker thread. Run downloads and checks the file, unpacks a portable archive, and reports back
 * through Ui. On success it sets File and ends the dialog with OK; on failure it shows Fail, or
 * closes if the user cancelled. The busy, cancel and chose flags link the buttons, FormClosing and
 * the worker.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
// Окно проверки обновлений: версия, что нового, кнопки «Напомнить позже» /
// «Обновить сейчас» и ссылка «Пропустить эту версию». Если обновиться изнутри
// программы нельзя, кнопка ведёт на страницу загрузки.
class UpdateWindow : Form
{
	/// <summary>
	/// Unpacks 0xRRGGBB: 0x123456 gives R 0x12, G 0x34, B 0x56, with full alpha.
	/// </summary>
	static Color H(int c) { return Color.FromArgb((c >> 16) & 255, (c >> 8) & 255, c & 255); }

	// Иконка нужного размера из самого файла программы; не нашлась — запасной путь
	// через ExtractAssociatedIcon.
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern uint PrivateExtractIcons(string file, int index, int cx, int cy,
		IntPtr[] icons, uint[] ids, uint n, uint flags);
	[DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
	/// <summary>
	/// Only one non-null extracted handle is used. ToBitmap copies the image before DestroyIcon
	/// frees the handle, which Icon.FromHandle does not own. Any failure falls through to the
	/// associated icon, and null comes back if that fails too.
	/// </summary>
	static Image BigIcon(int px)
	{
		try {
			var hs = new IntPtr[1]; var ids = new uint[1];
			if (PrivateExtractIcons(System.Windows.Forms.Application.ExecutablePath,
			    0, px, px, hs, ids, 1, 0) == 1 && hs[0] != IntPtr.Zero) {
				using (var ic = Icon.FromHandle(hs[0])) {
					var b = ic.ToBitmap(); DestroyIcon(hs[0]); return b;
				}
			}
		} catch {}
		try { return Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath).ToBitmap(); }
		catch { return null; }
	}

	// Подпись с переносом строк по ширине w.
	static Label Wrap(string text, Font f, Color fore, Color back, int x, int y, int w)
	{
		return Fit(new Label {
			Text = text, Font = f, ForeColor = fore, BackColor = back,
			AutoSize = true, MaximumSize = new Size(w, 0), Location = new Point(x, y),
		});
	}
	// Mono keeps an AutoSize label on one line and cuts it at its MaximumSize width: off Windows the
	// label gets the size of its text wrapped to that width.
	static Label Fit(Label l)
	{
		if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
			l.AutoSize = false;
			l.Size = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.MaximumSize.Width, 0), TextFormatFlags.WordBreak);
		}
		return l;
	}
	// Цвет, осветлённый к белому на долю k — для наведения.
	static Color Light(Color c, float k)
	{
		// Each channel moves k of the way toward 255: a channel of 32 with k 0.12 gives 32 +
		// (int)(223 × 0.12) = 58.
		return Color.FromArgb(c.R + (int)((255 - c.R) * k), c.G + (int)((255 - c.G) * k),
			c.B + (int)((255 - c.B) * k));
	}
	// Плоская кнопка с рамкой и цветом наведения.
	static void Flat(Button b, Color back, Color fore, Color border, Color hover)
	{
		b.FlatStyle = FlatStyle.Flat;
		b.BackColor = back;
		b.ForeColor = fore;
		b.Cursor = Cursors.Hand;
		b.UseVisualStyleBackColor = false;
		b.FlatAppearance.BorderColor = border;
		b.FlatAppearance.MouseOverBackColor = hover;
		b.FlatAppearance.MouseDownBackColor = hover;
	}

	/// <summary>
	/// Set on the UI thread just before DialogResult becomes OK: the installer file for an
	/// installed copy, the extracted program folder for a portable one.
	/// </summary>
	public string File;          // скачанный установщик или папка с новой версией
	readonly UpdInfo u;

	readonly Panel actions = new Panel();
	readonly Panel progress = new Panel();
	readonly Label status = new Label();
	readonly Label sub = new Label();
	readonly BarBox bar = new BarBox();
	readonly Button go = new Button();
	readonly Button later = new Button();
	readonly Button stop = new Button();
	readonly LinkLabel skip = new LinkLabel();
	readonly ContextMenuStrip laterMenu = new ContextMenuStrip();
	/// <summary>
	/// The UI thread writes cancel and the download worker polls it. busy is true while the worker
	/// runs, and makes closing act as a cancel. chose means the user picked an action, which
	/// suppresses the three-day reminder.
	/// </summary>
	volatile bool cancel;
	bool busy, chose;

	public UpdateWindow(UpdInfo info, bool manual)
	{
		u = info;
		Text = Lng.T("Обновление") + " Construct PDF";
		AutoScaleMode = AutoScaleMode.None;
		Font = App.F(9.5f);
		BackColor = App.Bar;
		ForeColor = App.Text;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		MinimizeBox = false;
		MaximizeBox = false;
		FormBorderStyle = FormBorderStyle.FixedDialog;

		// y is the top of the next free row, and iw is the inner width between the side paddings.
		int w = App.S(560f), pad = App.S(32f), iw = w - pad * 2;
		int y = App.S(28f);

		// --- Шапка: иконка и заголовок; текст начинается правее иконки.
		int tx;
		var ic = new PictureBox {
			Location = new Point(pad, y), Size = new Size(App.S(56f), App.S(56f)),
			SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent,
		};
		ic.Image = BigIcon(App.S(56f));
		Controls.Add(ic);
		tx = pad + ic.Width + App.S(16f);
		int th = w - tx - pad;
		var head = Wrap(Lng.T("Вышла новая версия") + " Construct PDF " + u.Ver,
			App.F(14f, FontStyle.Bold), App.Text, App.Bar, tx, y, th);
		Controls.Add(head);
		sub.Text = Lng.T("У вас версия") + " " + App.Version + ". " +
			(Upd.CanInApp(u)
				? Lng.T("Обновление займёт около минуты, ваши настройки сохранятся.")
				: Lng.T("Новую версию можно скачать на странице загрузки."));
		sub.ForeColor = App.TextDim;
		sub.Font = App.F(9.5f);
		sub.AutoSize = true;
		sub.MaximumSize = new Size(th, 0);
		Fit(sub);
		sub.Location = new Point(tx, head.Bottom + App.S(4f));
		Controls.Add(sub);
		// The next row starts below whichever is lower, so a short heading never overlaps the
		// icon.
		y = Math.Max(ic.Bottom, sub.Bottom) + App.S(22f);

		// --- Блок с перечнем изменений (не больше восьми строк)
		string[] nl = u.NewsLines;
		if (nl.Length > 0) {
			var box = new Panel { Location = new Point(pad, y), Width = iw, BackColor = App.Panel };
			box.Paint += (s, e) => {
				using (Pen p = new Pen(App.Line)) e.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1);
			};
			int by = App.S(14f), bx = App.S(18f), bw = iw - bx * 2;
			var nh = new Label {
				Text = Lng.T("Что нового"), Font = App.F(10f, FontStyle.Bold),
				AutoSize = true, Location = new Point(bx, by), BackColor = App.Panel,
			};
			box.Controls.Add(nh);
			by += App.S(28f);
			int shown = 0;
			foreach (string l in nl) {
				if (shown == 8) break;
				var dot = new Label {
					Text = "•", Font = App.F(10f, FontStyle.Bold),
					ForeColor = Theme.AccentOn, AutoSize = true,
					Location = new Point(bx, by - App.S(1f)), BackColor = App.Panel,
				};
				// Each item wraps to the column right of its bullet, and by grows by the real
				// wrapped height, so items with several lines push the next bullet down.
				var line = Wrap(l, App.F(9.5f), App.Text, App.Panel,
					bx + App.S(16f), by, bw - App.S(16f));
				box.Controls.Add(dot);
				box.Controls.Add(line);
				by += line.Height + App.S(6f);
				shown++;
			}
			box.Height = by + App.S(8f);
			Controls.Add(box);
			y = box.Bottom + App.S(22f);
		}

		// --- Кнопки действий --------------------------------------------------
		actions.Location = new Point(pad, y);
		actions.Size = new Size(iw, App.S(44f));
		actions.BackColor = App.Bar;
		// inApp decides what the go button does and whether the note about closing and reopening
		// is added.
		bool inApp = Upd.CanInApp(u);
		go.Text = inApp ? Lng.T("Обновить сейчас") : Lng.T("Открыть страницу загрузки");
		go.Font = App.F(10f, FontStyle.Bold);
		go.FlatAppearance.BorderSize = 0;
		go.Size = new Size(Math.Max(App.S(190f),
			TextRenderer.MeasureText(go.Text, go.Font).Width + App.S(40f)), App.S(42f));
		Flat(go, Theme.AccentOn, Color.White, Theme.AccentOn, Light(Theme.AccentOn, 0.12f));
		// go is pinned to the right edge and later is placed to its left, so both positions depend
		// on the measured button widths.
		go.Location = new Point(iw - go.Width, 0);
		later.Text = Lng.T("Напомнить позже");
		later.Font = App.F(9.5f);
		try {
			later.Image = (Image)Win11.Glyph("\uE70D", App.TextDim);
			later.TextImageRelation = TextImageRelation.TextBeforeImage;
		} catch {}
		later.Size = new Size(Math.Max(App.S(170f),
			TextRenderer.MeasureText(later.Text, later.Font).Width + App.S(52f)), App.S(42f));
		Flat(later, App.Input, App.Text, App.Line, App.Hover);
		later.Location = new Point(go.Left - later.Width - App.S(10f), 0);
		skip.Text = Lng.T("Пропустить эту версию");
		skip.AutoSize = true; skip.Font = App.F(9f);
		skip.LinkColor = App.TextDim; skip.ActiveLinkColor = Theme.AccentOn;
		skip.LinkBehavior = LinkBehavior.HoverUnderline;
		skip.BackColor = App.Bar;
		skip.Location = new Point(0, (App.S(42f) - skip.PreferredHeight) / 2);
		actions.Controls.Add(later);
		actions.Controls.Add(go);
		Controls.Add(actions);

		// Если подпись не влезла рядом — отдельной строкой под кнопками, слева.
		bool skipOwn = skip.PreferredWidth + App.S(16f) > later.Left;
		// When the link plus a 16-unit gap is wider than the space left of later, it moves below
		// the panel, at the form's left padding.
		if (skipOwn) {
			skip.Location = new Point(pad, actions.Bottom + App.S(12f));
			Controls.Add(skip);
		} else {
			actions.Controls.Add(skip);
		}
		laterMenu.Font = App.F(9.5f);
		// Every menu choice sets chose before closing, so FormClosing does not add its own
		// three-day delay on top.
		laterMenu.Items.Add(Lng.T("Завтра"), null, (s, e) => {
			chose = true; Upd.Later(1); Close();
		});
		laterMenu.Items.Add(Lng.T("Через неделю"), null, (s, e) => {
			chose = true; Upd.Later(7); Close();
		});
		later.Click += (s, e) => laterMenu.Show(later, new Point(0, later.Height));
		skip.LinkClicked += delegate { chose = true; Upd.Skip(u.Ver); Close(); };
		go.Click += (s, e) => {
			chose = true;
			if (inApp) Start(); else { Support.Open(PageUrl); Close(); }
		};

		// --- Область хода обновления (на месте кнопок) -----------------------------
		progress.Location = actions.Location;
		// Sits where the actions panel is but is taller; Start hides one and shows the other.
		progress.Size = new Size(iw, App.S(76f));
		progress.BackColor = App.Bar;
		progress.Visible = false;
		status.AutoSize = false;
		status.Location = new Point(0, 0);
		status.Size = new Size(iw, App.S(22f));
		status.Font = App.F(9.5f, FontStyle.Bold);
		bar.Location = new Point(0, App.S(28f));
		bar.Size = new Size(iw, App.S(8f));
		// Заполнение линии — акцент, тот же что у «Обновить сейчас».
		bar.Fill = Theme.AccentOn;
		bar.Track = App.Line;
		stop.Text = Lng.T("Отмена");
		stop.Font = App.F(9.5f);
		stop.Size = new Size(App.S(110f), App.S(32f));
		Flat(stop, App.Input, App.Text, App.Line, App.Hover);
		stop.Location = new Point(iw - stop.Width, App.S(44f));
		// During a download this only raises cancel; the worker notices it, and its catch closes
		// the window. After Fail, busy is false, so the button closes at once.
		stop.Click += delegate { cancel = true; if (!busy) Close(); };
		progress.Controls.Add(status);
		progress.Controls.Add(bar);
		progress.Controls.Add(stop);
		Controls.Add(progress);

		y = (skipOwn ? skip.Bottom : actions.Bottom) + App.S(16f);

		// --- Подсказка — только при обновлении изнутри программы.
		var note = Wrap(
			Lng.T("Перед установкой программа закроется и предложит сохранить открытые документы, а после — откроется снова."),
			App.F(8.5f), App.TextDim, App.Bar, pad, y, iw);
		if (inApp) { Controls.Add(note); y = note.Bottom; }

		// The taller progress panel can reach below the last row when there is no separate link or
		// note, so the height covers both.
		ClientSize = new Size(w, Math.Max(y, progress.Bottom) + App.S(26f));
		AcceptButton = go;
		ActiveControl = go;
		// Пока идёт скачивание, закрытие окна лишь отменяет его. Закрыли окно сами, ничего
		// не выбрав, — напомнить через три дня.
		FormClosing += (s, e) => {
			if (busy) { cancel = true; e.Cancel = true; return; }
			// The reminder is set only for an automatic check that the user closed without a
			// choice and without a finished download.
			if (DialogResult != DialogResult.OK && !manual && e.CloseReason == CloseReason.UserClosing && !chose)
				Upd.Later(3);
		};
		HandleCreated += (s, e) => Win11.StyleWindow(Handle);
	}

	// Страница загрузки: из сведений об обновлении либо общая.
	string PageUrl
	{
		get {
			return string.IsNullOrEmpty(u.Url)
				? "https://downloads.example/skachat.html" : u.Url;
		}
	}

	// Из потока работника в поток окна
	void Ui(Action a)
	{
		// Actions are posted, so the worker never waits for the UI. Before the handle exists or
		// after disposal they are dropped, and exceptions from a disposal race are swallowed.
		try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
	}

	// Нажали «Обновить сейчас»: кнопки прячутся, окно становится ходом дела.
	void Start()
	{
		// Retry calls this too, so it resets cancel, the stop text, the status colour and the bar
		// that an earlier attempt changed.
		actions.Visible = false;
		skip.Visible = false;
		progress.Visible = true;
		progress.BringToFront();
		busy = true;
		cancel = false;
		stop.Text = Lng.T("Отмена");
		status.ForeColor = App.Text;
		status.Text = Lng.T("Подключаемся к сайту…");
		bar.Value = 0;
		bar.Invalidate();
		new Thread(Run) { IsBackground = true, Name = "CPDF-Update" }.Start();
	}

	void Run()
	{
		string temp = Upd.TempRoot;
		bool installed = Upd.Installed;
		// установленной программе — установщик, портативной — архив
		string file = Path.Combine(temp, installed
			? "ConstructPDF-" + u.Ver + "-Setup.exe"
			: "ConstructPDF-" + u.Ver + ".zip");
		try {
			Directory.CreateDirectory(temp);
			// An installed copy falls back to a fixed download address when SetupUrl is null; the
			// hash passed to Download matches the chosen file.
			string url = installed
				? (u.SetupUrl ?? "https://downloads.example/download/windows?from=update")
				: u.ZipUrl;
			// The first delegate is polled for cancellation, and the second gets bytes received
			// and the total. With got 5242880 and total 10485760, the bar is 0.5 and the text
			// shows 5.0 of 10.0 MB; a total of 0 or less leaves the bar empty and shows only the
			// received amount.
			Upd.Download(url, file, installed ? u.Sha : u.ZipSha,
				() => cancel,
				(got, total) => Ui(delegate {
					bar.Value = total > 0 ? (float)Math.Min(1.0, (double)got / total) : 0;
					bar.Invalidate();
					status.Text = Lng.T("Скачиваем") + "  " +
						(got / 1048576.0).ToString("0.0") +
						(total > 0 ? " " + Lng.T("из") + " " + (total / 1048576.0).ToString("0.0") : "") +
						" " + Lng.T("МБ");
				}));
			string result = file;
			if (!installed) {
				Ui(delegate { status.Text = Lng.T("Проверено. Распаковываем…"); });
				// Leftovers from an earlier attempt are removed first; after extraction the
				// archive is deleted, and result becomes the folder that holds the program.
				string dir = Path.Combine(temp, u.Ver);
				try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
				UnZip.Extract(file, dir);
				try { System.IO.File.Delete(file); } catch { }
				result = FindExeDir(dir);
				if (result == null) throw new Exception(Lng.T("в архиве нет программы"));
			}
			Ui(delegate {
				busy = false;
				bar.Value = 1;
				bar.Invalidate();
				status.ForeColor = H(0x2E7D32);
				status.Text = Lng.T("Скачано и проверено. Программа закроется и обновится…");
				File = result;
				// короткая пауза, чтобы пользователь успел увидеть итог
				var t = new System.Windows.Forms.Timer { Interval = 900 };
				// Setting DialogResult to OK ends a modal dialog; busy is already false, so
				// FormClosing lets it through and, seeing OK, adds no reminder.
				t.Tick += (s, e) => { t.Stop(); t.Dispose(); DialogResult = DialogResult.OK; };
				t.Start();
			});
		} catch (Exception ex) {
			try { System.IO.File.Delete(file + ".part"); } catch { }
			// A failure after Cancel counts as the user's choice: nothing is logged, and the
			// window closes instead of showing the error.
			bool mine = cancel || ex is OperationCanceledException;
			if (!mine) Log.Write("обновление не скачалось: " + ex.Message);
			Ui(delegate {
				// Cleared before Close, otherwise FormClosing would cancel the close again.
				busy = false;
				if (mine) { Close(); return; }
				Fail(ex.Message);
			});
		}
	}

	// Программа лежит в корне архива или в одной из его папок.
	static string FindExeDir(string root)
	{
		// Checks the root and then its direct subfolders only, returning the first match in
		// GetDirectories order; a deeper program gives null.
		if (System.IO.File.Exists(Path.Combine(root, "Construct PDF.exe"))) return root;
		foreach (string d in Directory.GetDirectories(root))
			if (System.IO.File.Exists(Path.Combine(d, "Construct PDF.exe"))) return d;
		return null;
	}

	// Ошибка скачивания: причина, «Повторить» и ссылка на страницу загрузки.
	void Fail(string why)
	{
		// Turns the progress panel into an error view: the bar is hidden, the status gets two
		// lines with an ellipsis for long text, and Stop becomes Close.
		status.ForeColor = H(0xB3261E);
		status.Text = Lng.T("Обновление не скачалось:") + " " + why;
		status.AutoEllipsis = true;
		status.Font = App.F(9f, FontStyle.Bold);
		status.Height = App.S(40f);
		bar.Visible = false;
		stop.Text = Lng.T("Закрыть");
		var again = new Button {
			Text = Lng.T("Повторить"), Font = App.F(9.5f, FontStyle.Bold),
			Size = new Size(App.S(130f), App.S(32f)),
		};
		again.FlatAppearance.BorderSize = 0;
		Flat(again, Theme.AccentOn, Color.White, Theme.AccentOn,
			Light(Theme.AccentOn, 0.12f));
		var page = new LinkLabel {
			Text = Lng.T("Открыть страницу загрузки"), AutoSize = true,
			Font = App.F(9f), LinkColor = App.TextDim, ActiveLinkColor = Theme.AccentOn,
			BackColor = App.Bar,
		};
		again.Location = new Point(stop.Left - again.Width - App.S(10f), stop.Top);
		page.Location = new Point(0, stop.Top + (stop.Height - page.PreferredHeight) / 2);
		again.Click += delegate {
			// Retry removes and disposes its own controls first, so repeated failures don't pile
			// up copies.
			progress.Controls.Remove(again); progress.Controls.Remove(page);
			again.Dispose(); page.Dispose();
			bar.Visible = true;
			Start();
		};
		page.LinkClicked += delegate { Support.Open(PageUrl); Close(); };
		progress.Controls.Add(again);
		progress.Controls.Add(page);
	}

	// Линия прогресса со скруглёнными концами.
	class BarBox : Control
	{
		public float Value;
		public Color Fill;
		public Color Track;
		public BarBox()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer, true);
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// Clearing with the parent's colour makes the corners outside the rounded track blend
			// in.
			g.Clear(Parent != null ? Parent.BackColor : BackColor);
			using (SolidBrush b = new SolidBrush(Track)) Round(g, b,
				new RectangleF(0, 0, Width - 1, Height - 1));
			float to = (Width - 1) * Math.Max(0f, Math.Min(1f, Value));
			// The fill is drawn only once it is at least as wide as the bar is tall, because its
			// ends are half circles of that diameter. With width 497, height 8 and Value 0.01, the
			// fill would be 4.96 wide, so it is skipped.
			if (to >= Height)
			{
				using (SolidBrush b = new SolidBrush(Fill)) Round(g, b,
					new RectangleF(0, 0, to, Height - 1));
			}
		}
		static void Round(Graphics g, Brush b, RectangleF r)
		{
			// The left half circle sweeps from 90° to 270° and the right one from 270° on;
			// CloseFigure joins them with straight top and bottom edges.
			float d = r.Height;
			using (GraphicsPath p = new GraphicsPath()) {
				p.AddArc(r.X, r.Y, d, d, 90, 180);
				p.AddArc(r.Right - d, r.Y, d, d, 270, 180);
				p.CloseFigure();
				g.FillPath(b, p);
			}
		}
	}
}
}
