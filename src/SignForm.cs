/*
 * Collects the user's signing choices and verifies existing signatures, and also holds the data
 * types for a stamp design. SignForm builds its whole layout in the constructor, restores earlier
 * choices from Cfg and fills a certificate list from Crypto.Certs. It keeps the preview and the
 * enabled state of the controls up to date through Sync and ShowPreview. It publishes the choices
 * in public fields only after Done has passed all its checks and saved them back to Cfg.
 * SigCheckForm checks the signatures inside a PDF byte array and in a detached .sig file, writing
 * coloured lines into a read-only rich text box. Both forms set Mchd.Current: ShowPreview sets it
 * only for the duration of the render, while Done sets it for the signing that follows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfEditor
{
    // ---------------------------------------------------------- подпись по сертификату

    class SignForm : Form
    {
        /// <summary>
        /// Batch mode offers a different set of placement choices and saves the chosen index under
        /// its own config key, because the same index means different places in the two lists.
        /// </summary>
        private readonly bool batch;
        public SignForm(string file) : this(file, false) { }
        public SignForm(string file, bool batch)
        {
            this.batch = batch;
            Text = (batch ? Lng.T("Подписать пачку файлов — ") : Lng.T("Подписать — ")) + "Construct PDF";
            Font = App.F(9.5f); BackColor = App.Bar; ForeColor = App.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;

            // y is the running top edge. Each block of controls is placed at y and then adds its
            // own height, so the final y also sets the window height. Every size is passed through
            // App.S.
            int W = App.S(700), PAD = App.S(18), y = App.S(14);

            // A null version means the CSP was not found, so the header turns red and explains
            // that only RSA certificates can be used.
            string prov = Crypto.CryptoProVersion();
            Label head = new Label
            {
                Text = "«" + Path.GetFileName(file) + "»\n" + (prov != null ? Lng.T("КриптоПро CSP: ") + prov
                    : Lng.T("КриптоПро CSP не найден — подпись по ГОСТ невозможна (сертификаты RSA работают и без него)")),
                Bounds = new Rectangle(PAD, y, W - 2 * PAD, App.S(40)),
                ForeColor = prov != null ? App.Text : Color.FromArgb(196, 43, 28)
            };
            Controls.Add(head); y += App.S(46);

            Controls.Add(new Label { Text = Lng.T("Сертификат (из «Личные» Windows, с закрытым ключом):"), Bounds = new Rectangle(PAD, y, W - 2 * PAD, App.S(22)) });
            y += App.S(24);

            list.View = View.Details; list.FullRowSelect = true; list.HideSelection = false; list.MultiSelect = false;
            list.Bounds = new Rectangle(PAD, y, W - 2 * PAD, App.S(170));
            list.BackColor = App.Input; list.ForeColor = App.Text;
            list.Columns.Add(Lng.T("Владелец"), App.S(200)); list.Columns.Add(Lng.T("Организация"), App.S(190)); list.Columns.Add(Lng.T("Действует до"), App.S(100)); list.Columns.Add(Lng.T("Удостоверяющий центр"), App.S(150));
            // If reading the certificates fails, the form still builds with an empty list and
            // appends the error to the header. Sync then disables the OK button because the count
            // is zero.
            try { certs = Crypto.Certs(); }
            catch (Exception e) { certs = new List<Crypto.Cert>(); head.Text += Lng.T("\nОшибка чтения сертификатов: ") + e.Message; }
            foreach (Crypto.Cert c in certs)
            {
                // The Tag holds the Cert object itself, so SelCert and Done can read the
                // certificate back from the selected row.
                ListViewItem li = new ListViewItem(new string[] { c.Owner, c.Org, c.To.ToString("dd.MM.yyyy"), c.Issuer }) { Tag = c };
                // Certificates that are not valid are greyed but can still be selected. Done asks
                // the user to confirm before signing with one.
                if (!c.Valid) li.ForeColor = Color.FromArgb(150, 150, 150);
                list.Items.Add(li);
            }
            // The first row is preselected, so with at least one certificate the user can press OK
            // at once.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            Controls.Add(list); y += App.S(176);
            if (certs.Count == 0)
                Controls.Add(new Label
                {
                    Text = Lng.T("Сертификатов с ключом нет. Вставьте носитель (Рутокен, флешку) и установите сертификат через «КриптоПро CSP» → «Сервис» → «Просмотреть сертификаты в контейнере» → «Установить»."),
                    Bounds = new Rectangle(PAD, y, W - 2 * PAD, App.S(40)), ForeColor = Color.FromArgb(196, 43, 28)
                });
            // The hint label and its extra height are added only when no certificate is available.
            if (certs.Count == 0) y += App.S(44);

            kPdf.Text = Lng.T("Внутри PDF (подпись хранится в самом файле)");
            kSig.Text = Lng.T("Отдельный файл .sig (СБИС, Госуслуги, ЕИС)");
            kBoth.Text = Lng.T("Оба вида");
            kPdf.Bounds = new Rectangle(PAD, y, App.S(330), App.S(24));
            kSig.Bounds = new Rectangle(PAD + App.S(335), y, W - 2 * PAD - App.S(335), App.S(24));
            y += App.S(26); kBoth.Bounds = new Rectangle(PAD, y, App.S(200), App.S(24)); y += App.S(32);
            // If the stored value matches none of "pdf", "sig" or "both", no radio button starts
            // out checked.
            var kind = Cfg.Get("ПодписьВид", "pdf");
            kPdf.Checked = kind == "pdf"; kSig.Checked = kind == "sig"; kBoth.Checked = kind == "both";
            // Every change of the signature kind runs Sync again, because the stamp controls only
            // apply when a PDF signature is produced.
            foreach (RadioButton r in new RadioButton[] { kPdf, kSig, kBoth }) { r.ForeColor = App.Text; Controls.Add(r); r.CheckedChanged += delegate { Sync(); }; }

            stamp.Text = Lng.T("Видимый штамп на листе");
            stamp.Checked = Cfg.Get("ПодписьШтамп", "1") == "1";
            stamp.Bounds = new Rectangle(PAD, y, App.S(200), App.S(24)); stamp.ForeColor = App.Text; Controls.Add(stamp);
            layout.DropDownStyle = ComboBoxStyle.DropDownList;
            layout.Bounds = new Rectangle(PAD + App.S(205), y - App.S(1), App.S(250), App.S(26)); Controls.Add(layout);
            setup.Text = Lng.T("Настроить…"); setup.FlatStyle = FlatStyle.System;
            setup.Bounds = new Rectangle(PAD + App.S(460), y - App.S(2), App.S(110), App.S(28)); Controls.Add(setup);
            y += App.S(32);

            pic.Bounds = new Rectangle(PAD + App.S(22), y, W - 2 * PAD - App.S(22), App.S(118));
            pic.BackColor = Color.White; pic.BorderStyle = BorderStyle.FixedSingle; pic.SizeMode = PictureBoxSizeMode.CenterImage;
            Controls.Add(pic); y += App.S(126);
            where.DropDownStyle = ComboBoxStyle.DropDownList;
            if (batch) where.Items.AddRange(new object[] { Lng.T("Внизу справа последней страницы"), Lng.T("Внизу справа первой страницы") });
            else where.Items.AddRange(new object[] { Lng.T("Место — указать на листе (штамп виден у курсора)"), Lng.T("Внизу справа последней страницы"), Lng.T("Внизу справа текущей страницы") });
            // The saved index is clamped to the list. For example, a stored 2 in the two-item
            // batch list becomes 1, and a value that does not parse leaves sw at 0.
            int sw; int.TryParse(Cfg.Get(batch ? "ПодписьМестоПачка" : "ПодписьМесто", "0"), out sw);
            where.SelectedIndex = Math.Max(0, Math.Min(where.Items.Count - 1, sw));
            where.Bounds = new Rectangle(PAD + App.S(22), y, App.S(420), App.S(26)); Controls.Add(where); y += App.S(34);

            stamp.CheckedChanged += delegate { Sync(); };
            // FillLayouts runs before the SelectedIndexChanged handler is attached, and it calls
            // ShowPreview itself to draw the first preview.
            FillLayouts(StampLayouts.Current.Name);
            layout.SelectedIndexChanged += delegate { ShowPreview(); };
            list.SelectedIndexChanged += delegate { ShowPreview(); };
            setup.Click += delegate
            {
                // The editor receives stamp data built from the selected certificate, or null when
                // none is selected, together with the current layout name. On OK the list is
                // reloaded from storage and the layout the editor chose is selected.
                using (StampEditorForm f = new StampEditorForm(SelCert != null ? StampData.From_(SelCert) : null, layout.SelectedItem as string))
                    if (f.ShowDialog(this) == DialogResult.OK) FillLayouts(f.Chosen != null ? f.Chosen.Name : null);
            };

            Controls.Add(new Label { Text = Lng.T("Причина (необязательно):"), Bounds = new Rectangle(PAD, y + App.S(3), App.S(170), App.S(22)) });
            reason.Bounds = new Rectangle(PAD + App.S(175), y, W - 2 * PAD - App.S(175), App.S(26));
            reason.BackColor = App.Input; reason.ForeColor = App.Text; reason.Text = Cfg.Get("ПодписьПричина", "");
            Controls.Add(reason); y += App.S(36);

            poa.Text = Lng.T("По доверенности (МЧД):"); poa.ForeColor = App.Text;
            poa.Bounds = new Rectangle(PAD, y + App.S(2), App.S(175), App.S(24)); Controls.Add(poa);
            poaPath.Bounds = new Rectangle(PAD + App.S(175), y, W - 2 * PAD - App.S(175) - App.S(110), App.S(26));
            poaPath.BackColor = App.Input; poaPath.ForeColor = App.Text;
            // The power-of-attorney box always starts unchecked, even when a path was remembered.
            // Only picking a file through Browse checks it automatically.
            poaPath.Text = Cfg.Get("ПодписьМЧД", ""); poa.Checked = false;
            Controls.Add(poaPath);
            Button browse = new Button { Text = Lng.T("Выбрать…"), FlatStyle = FlatStyle.System, Bounds = new Rectangle(W - PAD - App.S(104), y - 1, App.S(104), App.S(28)) };
            browse.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog { Filter = Lng.T("Машиночитаемая доверенность (*.xml)|*.xml|Все файлы|*.*"), Title = Lng.T("Файл МЧД (XML); подпись доверителя (.sig) — рядом с ним") })
                    if (d.ShowDialog(this) == DialogResult.OK) { poaPath.Text = d.FileName; poa.Checked = true; ShowPreview(); }
            };
            Controls.Add(browse);
            poa.CheckedChanged += delegate { ShowPreview(); };
            y += App.S(40);

            ok.Text = Lng.T("Подписать"); ok.Bounds = new Rectangle(W - PAD - App.S(230), y, App.S(110), App.S(32));
            // Only Cancel closes the dialog by itself. The OK button has no DialogResult, so the
            // form stays open until Done sets OK after every check has passed.
            no.Text = Lng.T("Отмена"); no.Bounds = new Rectangle(W - PAD - App.S(110), y, App.S(110), App.S(32)); no.DialogResult = DialogResult.Cancel;
            foreach (Button b in new Button[] { ok, no }) { b.FlatStyle = FlatStyle.System; Controls.Add(b); }
            AcceptButton = ok; CancelButton = no;
            // The client height comes from the final y plus room for the button row.
            ClientSize = new Size(W, y + App.S(46));

            ok.Click += delegate { Done(); };
            list.DoubleClick += delegate { Done(); };
            // Runs Sync once so the enabled states match the restored settings before the form is
            // shown.
            Sync();
        }
        private readonly ListView list = new ListView();
        private readonly RadioButton kPdf = new RadioButton(), kSig = new RadioButton(), kBoth = new RadioButton();
        private readonly CheckBox stamp = new CheckBox();
        private readonly ComboBox where = new ComboBox(), layout = new ComboBox();
        private readonly Button setup = new Button();
        private readonly PictureBox pic = new PictureBox();
        private readonly TextBox reason = new TextBox();
        private readonly Button ok = new Button(), no = new Button();
        private readonly CheckBox poa = new CheckBox();
        private readonly TextBox poaPath = new TextBox();
        /// <summary>
        /// The form owns these certificate contexts and releases them in OnFormClosed.
        /// </summary>
        private readonly List<Crypto.Cert> certs;

        /// <summary>
        /// These result fields are meaningful only after the dialog has returned OK.
        /// </summary>
        public Crypto.Cert Cert;
        public bool Pdf, Sig, Stamp;
        public int Where;
        public string Reason;
        public StampLayout StampLay;

        /// <summary>
        /// Returns the certificate in the selected row, or null when nothing is selected.
        /// </summary>
        private Crypto.Cert SelCert { get { return list.SelectedItems.Count > 0 ? (Crypto.Cert)list.SelectedItems[0].Tag : null; } }

        /// <summary>
        /// Reloads the layouts from storage and selects the one whose name equals select. When
        /// nothing matches, including when select is null, index 0 is used. An empty store leaves
        /// no selection.
        /// </summary>
        private void FillLayouts(string select)
        {
            StampLayouts.Load();
            layout.Items.Clear();
            int si = 0;
            for (int i = 0; i < StampLayouts.All.Count; i++)
            {
                layout.Items.Add(StampLayouts.All[i].Name);
                if (StampLayouts.All[i].Name == select) si = i;
            }
            if (layout.Items.Count > 0) layout.SelectedIndex = si;
            ShowPreview();
        }

        /// <summary>
        /// An out-of-range index, such as -1 when the combo box is empty, falls back to
        /// StampLayouts.Current.
        /// </summary>
        private StampLayout SelLayout
        {
            get
            {
                int i = layout.SelectedIndex;
                return (i >= 0 && i < StampLayouts.All.Count) ? StampLayouts.All[i] : StampLayouts.Current;
            }
        }

        /// <summary>
        /// Renders the selected layout into the picture box, scaled to fit inside a 14-unit margin
        /// while keeping the millimetre aspect ratio.
        /// </summary>
        private void ShowPreview()
        {
            StampLayout L = SelLayout;
            if (L == null) return;
            Image old = pic.Image;
            // Example at scale 1: h = 118 − 14 = 104. A 72×27 mm layout then gives w = 104·72/27 =
            // 277, which fits inside 642 − 14. The Max(1f, …) guards against a zero height.
            int h = pic.Height - App.S(14), w = (int)(h * L.WidthMm / Math.Max(1f, L.HeightMm));
            // A layout too wide for the box is instead limited by width, and the height is
            // recomputed from the ratio.
            if (w > pic.Width - App.S(14)) { w = pic.Width - App.S(14); h = (int)(w * L.HeightMm / Math.Max(1f, L.WidthMm)); }
            // Mchd.Current is swapped only while rendering, so the preview can show the power of
            // attorney without changing the value Done sets later. The finally block restores the
            // old value.
            Mchd oldP = Mchd.Current;
            // An unreadable power-of-attorney file is simply left out of the preview, without
            // raising an error.
            try { Mchd.Current = poa.Checked ? Mchd.Read(poaPath.Text.Trim()) : null; } catch { Mchd.Current = null; }
            // The size is kept to at least 20×10. If rendering fails, the preview is left blank.
            try { pic.Image = StampLayouts.Render(L, StampData.From_(SelCert), Math.Max(20, w), Math.Max(10, h)); }
            catch { pic.Image = null; }
            finally { Mchd.Current = oldP; }
            // The previous image is disposed only after the new one has been assigned, so the
            // control never shows an image that has been disposed.
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Stamp options apply only when a PDF signature is produced, and placement, layout,
        /// preview and setup also need the stamp box checked. OK depends only on there being
        /// certificates.
        /// </summary>
        private void Sync()
        {
            bool p = kPdf.Checked || kBoth.Checked;
            stamp.Enabled = p;
            where.Enabled = layout.Enabled = pic.Enabled = setup.Enabled = p && stamp.Checked;
            ok.Enabled = certs.Count > 0;
        }

        /// <summary>
        /// Each failed check returns early, which leaves the dialog open. Results and settings are
        /// written only once every check has passed.
        /// </summary>
        private void Done()
        {
            if (list.SelectedItems.Count == 0) { MessageBox.Show(this, Lng.T("Выберите сертификат."), "Construct PDF"); return; }
            Cert = (Crypto.Cert)list.SelectedItems[0].Tag;
            // For an invalid certificate, the message says whether it has expired (now is past To)
            // or is not yet valid, and signing continues only on Yes.
            if (!Cert.Valid && MessageBox.Show(this, Lng.T("Срок действия сертификата ") + (DateTime.Now > Cert.To ? Lng.T("истёк ") + Cert.To.ToString("dd.MM.yyyy") : Lng.T("ещё не начался")) +
                Lng.T(". Такую подпись проверка признает недействительной.\n\nВсё равно подписать?"), "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            // Clears any earlier power of attorney, so signing without the box checked never
            // carries one over.
            Mchd.Current = null;
            if (poa.Checked)
            {
                Mchd m;
                try { m = Mchd.Read(poaPath.Text.Trim()); }
                catch (Exception e) { MessageBox.Show(this, Lng.T("Не удалось прочитать доверенность: ") + e.Message, "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Check returns a list of remarks about the power of attorney for this
                // certificate. If there are any, they are shown with its summary, and signing
                // continues only on Yes.
                List<string> notes = m.Check(Cert);
                if (notes.Count > 0 && MessageBox.Show(this, m.Summary + Lng.T("\n\nОбратите внимание:\n• ") + string.Join("\n• ", notes.ToArray()) + Lng.T("\n\nВсё равно подписать по этой доверенности?"), "Construct PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                Mchd.Current = m; Cfg.Set("ПодписьМЧД", m.Path);
            }
            Pdf = kPdf.Checked || kBoth.Checked;
            Sig = kSig.Checked || kBoth.Checked;
            // A visible stamp is possible only inside the PDF, so a .sig-only choice always gives
            // Stamp = false.
            Stamp = Pdf && stamp.Checked;
            Where = where.SelectedIndex; Reason = reason.Text.Trim();
            StampLay = SelLayout;
            // Making the chosen layout current lets the next dialog preselect it through
            // FillLayouts(StampLayouts.Current.Name).
            StampLayouts.Current = StampLay;
            Cfg.Set("ПодписьВид", kBoth.Checked ? "both" : (kSig.Checked ? "sig" : "pdf"));
            Cfg.Set("ПодписьШтамп", stamp.Checked ? "1" : "0");
            // The placement index is saved under the batch or single key, to match the list it
            // came from.
            Cfg.Set(batch ? "ПодписьМестоПачка" : "ПодписьМесто", Where.ToString());
            Cfg.Set("ПодписьПричина", Reason);
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Frees the native context of each certificate except the one stored in Cert, which the
        /// caller keeps using after the dialog closes. Errors during freeing are ignored.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (Crypto.Cert c in certs) { if (c != Cert) try { Crypto.CertFreeCertificateContext(c.Ctx); } catch { } }
            base.OnFormClosed(e);
        }
    }

    // ------------------------------------------------ проверка подписей

    class SigCheckForm : Form
    {
        /// <summary>
        /// path is used to find the .sig file next to the document and as the starting folder for
        /// Browse. The bytes in file are what is actually verified.
        /// </summary>
        private readonly string path;
        private readonly byte[] file;
        private readonly RichTextBox box = new RichTextBox();

        public SigCheckForm(string path, byte[] file)
        {
            this.path = path; this.file = file;
            Text = Lng.T("Подписи документа — ") + "Construct PDF";
            Font = App.F(9.5f); BackColor = App.Bar; ForeColor = App.Text;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false; MinimizeBox = false;
            ClientSize = new Size(App.S(680), App.S(480));

            box.ReadOnly = true; box.BorderStyle = BorderStyle.None;
            box.BackColor = App.Input; box.ForeColor = App.Text; box.Font = App.F(10);
            box.SetBounds(App.S(14), App.S(14), App.S(652), App.S(408));
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(box);

            Button pick = new Button
            {
                Text = Lng.T("Проверить другой файл .sig…"), FlatStyle = FlatStyle.System,
                Bounds = new Rectangle(App.S(14), App.S(434), App.S(240), App.S(32)),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Button close = new Button
            {
                Text = Lng.T("Закрыть"), FlatStyle = FlatStyle.System,
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(App.S(556), App.S(434), App.S(110), App.S(32)),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            Controls.Add(pick); Controls.Add(close); CancelButton = close;
            pick.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog { Filter = Lng.T("Подпись (*.sig;*.sgn;*.p7s)|*.sig;*.sgn;*.p7s|Все файлы|*.*"), InitialDirectory = Path.GetDirectoryName(path) })
                    if (d.ShowDialog(this) == DialogResult.OK) { Head(Lng.T("Файл подписи «") + Path.GetFileName(d.FileName) + "»"); Detached(d.FileName); }
            };
            // Verification starts on Shown, so the window is already visible while the wait cursor
            // is displayed.
            Shown += delegate { Run(); };
        }

        /// <summary>
        /// Moves the caret to the end and sets the colour and font there, so the appended line
        /// takes that style.
        /// </summary>
        private void Put(string t, Color c, bool bold)
        {
            box.SelectionStart = box.TextLength; box.SelectionLength = 0;
            box.SelectionColor = c;
            box.SelectionFont = App.F(bold ? 10.5f : 10f, bold ? FontStyle.Bold : FontStyle.Regular);
            box.AppendText(t + "\n");
        }

        /// <summary>
        /// Writes an empty line followed by a bold title, separating one section from the next.
        /// </summary>
        private void Head(string t) { Put("", App.Text, false); Put(t, App.Text, true); }

        /// <summary>
        /// A good result is green, with any extra note appended. NoGost turns a failure into an
        /// amber warning, because a GOST signature cannot be checked on this machine. Any other
        /// failure is red.
        /// </summary>
        private void Show(Crypto.Check r, string extra)
        {
            Color green = Color.FromArgb(16, 124, 16), red = Color.FromArgb(196, 43, 28), amber = Color.FromArgb(157, 93, 0);
            if (r.Ok) Put(Lng.T("✔ Подпись верна — документ не изменён после подписания") + (extra ?? ""), green, true);
            else Put((r.NoGost ? "⚠ " : "✖ ") + (r.Error ?? Lng.T("подпись не подтверждена")), r.NoGost ? amber : red, true);
            if (!string.IsNullOrEmpty(r.Owner)) Put(Lng.T("Подписал: ") + r.Owner + (string.IsNullOrEmpty(r.Org) ? "" : " · " + r.Org), App.Text, false);
            if (r.Time.HasValue) Put(Lng.T("Время подписи: ") + r.Time.Value.ToString("dd.MM.yyyy HH:mm:ss"), App.Text, false);
            if (!string.IsNullOrEmpty(r.Serial))
                Put(Lng.T("Сертификат: ") + r.Serial + Lng.T(" · действует ") + r.From.ToString("dd.MM.yyyy") + " – " + r.To.ToString("dd.MM.yyyy") +
                    (r.Time.HasValue && (r.Time.Value > r.To || r.Time.Value < r.From) ? Lng.T(" (на момент подписи НЕ действовал)") : ""), App.Text, false);
            if (!string.IsNullOrEmpty(r.Issuer)) Put(Lng.T("Выдан: ") + r.Issuer, App.TextDim, false);
            if (!string.IsNullOrEmpty(r.Chain)) Put(Lng.T("Доверие: ") + r.Chain, App.TextDim, false);
        }

        /// <summary>
        /// Each section reports its own errors as lines of text, so a failure in one part does not
        /// stop the later sections from appearing.
        /// </summary>
        private void Run()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                Head(Lng.T("Подписи внутри PDF"));
                List<PdfSigner.Found> inside = null;
                try { inside = PdfSigner.CheckPdf(file); }
                catch (Exception e) { Put(Lng.T("Не удалось прочитать подписи: ") + e.Message, Color.FromArgb(196, 43, 28), false); }
                if (inside != null)
                {
                    if (inside.Count == 0) Put(Lng.T("Нет."), App.TextDim, false);
                    foreach (PdfSigner.Found f in inside)
                    {
                        Put(Lng.T("Подпись ") + f.Index + (string.IsNullOrEmpty(f.SubFilter) ? "" : " (" + f.SubFilter + ")"), App.Text, true);
                        // A valid signature whose Whole flag is false gets a note that data was
                        // appended to the file after it.
                        Show(f.Res, f.Res.Ok && !f.Whole ? Lng.T(" (после неё в файл дописаны изменения или другие подписи)") : null);
                    }
                }
                // The companion signature name is the full file name plus ".sig", so "a.pdf"
                // becomes "a.pdf.sig".
                string side = path + ".sig";
                Head(Lng.T("Отдельная подпись .sig рядом с файлом"));
                if (File.Exists(side)) Detached(side);
                else Put(Lng.T("Файла «") + Path.GetFileName(side) + Lng.T("» нет. Другой файл подписи — кнопкой ниже."), App.TextDim, false);
                if (Crypto.CryptoProVersion() == null)
                {
                    Put("", App.Text, false);
                    Put(Lng.T("КриптоПро CSP на этом компьютере нет — подписи по ГОСТ здесь не проверить (RSA проверяются)."), Color.FromArgb(157, 93, 0), false);
                }
                Put("", App.Text, false);
                Put(Lng.T("Подпись по ГОСТ проверяется только программами с поддержкой российской криптографии (КриптоПро CSP). В других программах просмотра PDF у такой подписи может показываться ошибка — это не значит, что подпись недействительна. Проверяйте исходный файл, без пересохранения."), App.TextDim, false);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void Detached(string sigPath)
        {
            try
            {
                byte[] sig = PdfSigner.ReadSig(sigPath);
                // A detached signature covers the whole document, so verification is given a
                // single range that starts at 0 and spans all file.Length bytes.
                Crypto.Check r = Crypto.Verify(sig, new List<KeyValuePair<long, long>>(new[] { new KeyValuePair<long, long>(0L, (long)file.Length) }), file);
                Show(r, null);
            }
            catch (Exception e) { Put(Lng.T("Не удалось проверить: ") + e.Message, Color.FromArgb(196, 43, 28), false); }
        }
    }

    // ---------------------------------------------------------- макет штампа

    class StampLine
    {
        /// <summary>
        /// Every field is a value type or a string, so the shallow MemberwiseClone below is enough
        /// for a separate copy.
        /// </summary>
        public string Text = ""; public bool Bold, Band; public int Align;
        public int Size = 100;
        public StampLine Clone() { return (StampLine)MemberwiseClone(); }
    }

    class StampLayout
    {
        public string Name = Lng.T("Новый макет"), Font = "Arial";
        public Color Border = Color.FromArgb(0, 112, 192), Band = Color.FromArgb(0, 112, 192),
                     Text = Color.Black, BandText = Color.White;
        public float WidthMm = 72, HeightMm = 27, RadiusMm = 3, BorderMm = 0.8f;
        public bool Transparent = true;
        public string Logo = "";
        public List<StampLine> Lines = new List<StampLine>();
        /// <summary>
        /// Besides the memberwise copy, the lines are copied one by one, so editing the clone's
        /// lines never changes the original layout.
        /// </summary>
        public StampLayout Clone()
        {
            StampLayout c = (StampLayout)MemberwiseClone();
            c.Lines = new List<StampLine>();
            foreach (StampLine l in Lines) c.Lines.Add(l.Clone());
            return c;
        }
        /// <summary>
        /// Converts millimetres to points at 72 points per 25.4 mm, so the default 72 mm width is
        /// about 204.1 pt and the 27 mm height about 76.5 pt.
        /// </summary>
        public float WidthPt { get { return WidthMm * 72f / 25.4f; } }
        public float HeightPt { get { return HeightMm * 72f / 25.4f; } }
    }
}
