/*
 * Builds the tools side of the main window. It adds a tools entry to the left rail, fills the side
 * tools list, inserts tool buttons into the main toolbar, and builds two extra strips: a marker
 * bar (kind, colour, eraser, notes) and a find-and-replace bar. InitTools hooks PageView events so
 * the marker bar follows the view's mode, and so highlight and erase requests become edits run
 * through Edit. Marker kind and colour are read from Cfg at startup and saved whenever they
 * change. SetMarkKind always ends by calling SetMarkColor, so the view's drawing colour follows
 * the palette that is shown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security;
using System.Windows.Forms;
using System.IO.Compression;
namespace PdfEditor
{
    internal partial class MainForm
    {
        // ---------- боковые панели и вкладка ----------

        void InitTools(bool wine)
        {
            // The tools list goes into the side panel next to its other content. BringToFront puts
            // it at the top of that panel's z-order.
            side.Controls.Add(toolsList);
            toolsList.BringToFront();

            // Keeps the first ToolStripLabel found on the side bar as sideTitle. If the bar has no
            // label, sideTitle keeps whatever value it already had.
            foreach (ToolStripItem it in sideBar.Items)            // заголовок «Страницы: N» слева
                if (it is ToolStripLabel) { sideTitle = (ToolStripLabel)it; break; }

            // В ленту панелей слева добавилась своя кнопка «Инструменты».
            rail.Items.Add(new Rail.Item
            {
                Glyph = "\uE90F", Alt = "⚒", Tip = Lng.T("Инструменты"),
                Click = delegate { ShowPane(true); },
                Active = delegate { return side.Visible && paneKind == 1; },
            });

            // The list is filled here and nowhere else in this code. Calling InitTools a second
            // time would add every tool item again.
            BuildToolsList();
            InitBookmarks(wine);

            // Кнопки инструментов — после «Сохранить» или после «Добавить PDF».
            int at = bar.Items.IndexOf(saveBtn) + 3;
            // The default slot is three items past saveBtn, or 2 if saveBtn is not on the bar,
            // because IndexOf returns -1. A button whose text matches the translated "Добавить
            // PDF" overrides it, and the last match wins. Example: saveBtn at 4 gives 7; that
            // button at 9 gives 10.
            for (int i = 0; i < bar.Items.Count; i++)
                if (bar.Items[i].Text == Lng.T("Добавить PDF"))
                    at = i + 1;

            // This button opens the same pane as the rail item above.
            ToolStripButton toolsBtn = Win11.Button(Lng.T("Инструменты"), "\uE90F", delegate { ShowPane(true); },
                Lng.T("Инструменты для листа: маркер, распознавание текста, правка PDF, вырезка печати"));
            markBtn = Win11.Button(Lng.T("Маркер"), "\uE7E6", delegate { ToggleMarker(); },
                Lng.T("Маркер: проведите по тексту — выделится цветом (Ctrl+H)"));
            // Inserting at at, at+1 … at+8 keeps the nine items in written order, starting with a
            // separator. Everything that was at or after at moves nine places to the right.
            bar.Items.Insert(at, new ToolStripSeparator());
            bar.Items.Insert(at + 1, toolsBtn);
            bar.Items.Insert(at + 2, markBtn);
            bar.Items.Insert(at + 3, new ToolStripSeparator());
            bar.Items.Insert(at + 4, Win11.Button(Lng.T("Сканировать"), "\uE8FE", delegate { ScanDialogShow(); },
                Lng.T("Со сканера или МФУ прямо в PDF (Ctrl+Shift+N)")));
            bar.Items.Insert(at + 5, Win11.Button(Lng.T("Объединить"), "\uEA3C", delegate { MergeDialogFromMenu(); },
                Lng.T("Объединить в один PDF: PDF, фото, картинки, Word, Excel")));
            bar.Items.Insert(at + 6, Win11.Button(Lng.T("Сжать"), "\uE73F", delegate { ShowShrink(); },
                Lng.T("Уменьшить размер файла: слабое, среднее, сильное сжатие")));
            bar.Items.Insert(at + 7, Win11.Button(Lng.T("Извлечь"), "\uE8E5", delegate { ExtractPages(); },
                Lng.T("Извлечь страницы «1, 3, 5–10» — одним PDF или каждую отдельным файлом")));
            bar.Items.Insert(at + 8, Win11.Button(Lng.T("В картинки"), "\uEB9F", delegate { SaveAsImages(); },
                Lng.T("Сохранить страницы картинками PNG / JPEG (150, 200, 300 точек на дюйм)")));

            // Скорость: «Найти» — крупная кнопка справа, как в браузере.
            ToolStripButton findBtn = Win11.Button(null, "\uE721", delegate { ShowFind(); },
                Lng.T("Найти в документе (Ctrl+F)"));
            // The find button is right-aligned and inserted just after zoomBtn. If zoomBtn is
            // missing, IndexOf(-1)+1 puts it at index 0.
            findBtn.Alignment = ToolStripItemAlignment.Right;
            bar.Items.Insert(bar.Items.IndexOf(zoomBtn) + 1, findBtn);

            // The marker bar holds, in order: a caption, three kind buttons, three colour buttons,
            // the eraser, note and list buttons, a hint, and a right-aligned Done button.
            StyleStrip(markBar, wine);
            markBar.Padding = new Padding(App.S(10), App.S(3), App.S(8), App.S(3));
            markBar.Items.Add(new ToolStripLabel(Lng.T("Маркер:")) { Font = App.F(9.5f, FontStyle.Bold), ForeColor = App.Text });
            for (int k = 0; k < 3; k++)
            {
                // Each delegate needs its own copy of the index. Otherwise every delegate would
                // capture the one shared loop variable and see its final value, 3.
                int kk = k;
                ToolStripButton b = new ToolStripButton(Marks.KindNames[k], null, delegate { SetMarkKind(kk); }) { ForeColor = App.Text };
                b.Padding = new Padding(App.S(6), App.S(3), App.S(6), App.S(3));
                // kindBtns and colorBtns are filled here by index 0–2. SetMarkKind and
                // SetMarkColor later index into them.
                kindBtns[k] = b;
                markBar.Items.Add(b);
            }
            markBar.Items.Add(new ToolStripSeparator());
            for (int i = 0; i < 3; i++)
            {
                int ii = i;
                // The first swatches use the fill palette. SetMarkKind replaces them when the kind
                // is restored a few lines below.
                ToolStripButton b = new ToolStripButton(Marks.Names[i], Swatch(Marks.Colors[i]),
                    delegate { SetMarkColor(ii); }) { ForeColor = App.Text, DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
                b.Padding = new Padding(App.S(6), App.S(3), App.S(6), App.S(3));
                colorBtns[i] = b;
                markBar.Items.Add(b);
            }
            markBar.Items.Add(new ToolStripSeparator());
            // The eraser toggles between Erase and Highlight. From any other mode, such as Select,
            // it goes straight to Erase.
            eraseBtn = Win11.Button(Lng.T("Ластик"), "\uE75C", delegate { view.Mode = view.Mode == PageView.Tool.Erase ? PageView.Tool.Highlight : PageView.Tool.Erase; },
                Lng.T("Ластик: щёлкните по выделению — оно исчезнет; проведите — сотрутся все, которых коснулись (Esc — назад)"));
            markBar.Items.Add(eraseBtn);
            markBar.Items.Add(Win11.Button(Lng.T("Заметка"), "\uE70B", delegate { NoteStart(); }, Lng.T("Заметка-«стикер»: щёлкните по листу и напишите текст; щелчок по значку — прочитать, изменить, удалить")));
            markBar.Items.Add(Win11.Button(Lng.T("Список"), "\uE7C1", delegate { ShowMarks(); }, Lng.T("Список пометок и заметок по всему файлу")));
            markBar.Items.Add(new ToolStripLabel(Lng.T("  Проведите мышью по тексту. Двойной щелчок — слово.")) { ForeColor = App.TextDim });
            // Done returns the view to Select. ModeChanged then hides the marker bar and unchecks
            // markBtn.
            ToolStripButton markDone = Win11.Button(Lng.T("Готово"), "\uE73E", delegate { view.Mode = PageView.Tool.Select; },
                Lng.T("Выйти из маркера (Esc)"));
            markDone.Alignment = ToolStripItemAlignment.Right;
            markBar.Items.Add(markDone);
            // On a missing or non-numeric value, TryParse leaves 0. The result is clamped to 0–2,
            // so "7" becomes 2 and "-1" becomes 0. markColor must be set before SetMarkKind runs,
            // because SetMarkKind finishes with SetMarkColor(markColor).
            int cc = 0; int.TryParse(Cfg.Get("МаркерЦвет", "0"), out cc); markColor = Math.Max(0, Math.Min(2, cc));
            int kk0 = 0; int.TryParse(Cfg.Get("МаркерВид", "0"), out kk0);
            // The saved kind is clamped the same way. This call also redraws the swatches and
            // pushes the colour to the view.
            SetMarkKind(Math.Max(0, Math.Min(2, kk0)));

            // Панель «Найти»: поиск без диалога — Enter скачет между совпадениями,
            // Shift — назад, Esc закрывает.
            StyleStrip(findBar, wine);
            findBar.Padding = new Padding(App.S(10), App.S(3), App.S(8), App.S(3));
            findBar.Items.Add(new ToolStripLabel(Lng.T("Найти:")) { Font = App.F(9.5f, FontStyle.Bold), ForeColor = App.Text });
            // With AutoSize off, the strip keeps the fixed scaled width instead of sizing the box
            // itself.
            findBox.AutoSize = false;
            findBox.Width = App.S(200);
            // Mono lays a hosted text box out at its preferred width, which is nothing without a minimum.
            findBox.TextBox.MinimumSize = new Size(findBox.Width, 0);
            findBox.BackColor = App.Input; findBox.ForeColor = App.Text;
            findBox.BorderStyle = BorderStyle.FixedSingle; findBox.Font = App.F(10f);
            // Enter searches forward and Shift+Enter searches back. SuppressKeyPress stops the key
            // from going on to the text box after it has been handled here.
            findBox.KeyDown += delegate (object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; FindStep(e.Shift ? -1 : 1); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; HideFind(); }
            };
            findBar.Items.Add(findBox);
            findBar.Items.Add(Win11.Button(null, "\uE70E", delegate { FindStep(-1); }, Lng.T("Предыдущее (Shift+Enter, Shift+F3)")));
            findBar.Items.Add(Win11.Button(null, "\uE70D", delegate { FindStep(1); }, Lng.T("Следующее (Enter, F3)")));
            findBar.Items.Add(new ToolStripLabel(Lng.T("Заменить:")) { ForeColor = App.Text });
            replaceBox.AutoSize = false;
            replaceBox.Width = App.S(160);
            // This is the same minimum-width setting used for findBox, applied to the replace box.
            replaceBox.TextBox.MinimumSize = new Size(replaceBox.Width, 0);
            replaceBox.BackColor = App.Input; replaceBox.ForeColor = App.Text;
            replaceBox.BorderStyle = BorderStyle.FixedSingle; replaceBox.Font = App.F(10f);
            replaceBox.KeyDown += delegate (object s, KeyEventArgs e) {
                // In the replace box, plain Enter replaces the current match and Ctrl+Enter
                // replaces all. The "Это" and "Все" buttons make the same two calls.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ReplaceFind(e.Control); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; HideFind(); }
            };
            findBar.Items.Add(replaceBox);
            findBar.Items.Add(Win11.Button(Lng.T("Это"), null, delegate { ReplaceFind(false); }, Lng.T("Заменить это вхождение (Enter в поле «Заменить»)")));
            findBar.Items.Add(Win11.Button(Lng.T("Все"), null, delegate { ReplaceFind(true); }, Lng.T("Заменить все вхождения обычного текста (Ctrl+Enter)")));
            findCount.ForeColor = App.TextDim;
            // findCount is a shared label added to the strip here and updated elsewhere by the
            // find code.
            findBar.Items.Add(findCount);
            ToolStripButton findClose = Win11.Button(null, "\uE711", delegate { HideFind(); }, Lng.T("Закрыть поиск (Esc)"));
            findClose.Alignment = ToolStripItemAlignment.Right;
            findBar.Items.Add(findClose);

            // Both strips are added at the end of the z-order and then moved next to the main
            // toolbar.
            Controls.Add(markBar);
            Controls.Add(findBar);
            // Each SetChildIndex takes the slot of the named control and pushes that control one
            // place back. The final order is markBar, findBar, bar, in adjacent slots, which fixes
            // their docking order relative to the toolbar.
            Controls.SetChildIndex(findBar, Controls.GetChildIndex(bar));
            Controls.SetChildIndex(markBar, Controls.GetChildIndex(findBar));
            // Moving the view to the front of the z-order makes WinForms lay it out last among
            // docked controls, after the strips.
            view.BringToFront();

            // The marker bar shows in Highlight and Erase modes only. The tools list is
            // invalidated because its Active delegates, such as the edit-mode check, depend on
            // view state.
            view.ModeChanged += delegate {
                bool m = view.Mode == PageView.Tool.Highlight || view.Mode == PageView.Tool.Erase;
                markBar.Visible = m;
                markBtn.Checked = m;
                eraseBtn.Checked = view.Mode == PageView.Tool.Erase;
                toolsList.Invalidate();
            };
            // The colour passed on is the view's current MarkColor. SetMarkColor keeps it in step
            // with the chosen kind and swatch.
            view.HighlightRequested += delegate (int page, List<RectangleF> rects) { AddMark(page, rects, view.MarkColor); };
            view.EraseRequested += delegate (int page, PointF pt)
            {
                if (doc == null) return;
                // The delegate returns the page it changed. When RemoveMarkAt reports that no mark
                // was found at the point, it throws NoChange instead of returning.
                Edit(delegate
                {
                    if (!doc.RemoveMarkAt(page, pt)) throw new NoChange();
                    return page;
                }, Lng.T("Выделение маркером удалено"), true);
            };
            // TextMenu supplies a screen point for placing the menu and a page point for ViewMenu
            // to act on.
            view.TextMenu += delegate (Point scr, int page, PointF pt) { ViewMenu(page, pt).Show(scr); };
            view.NoteClicked += delegate (int page, int k) { NoteClicked(page, k); };

            // Eraser, edit and form setup follow once the strips and view events are in place.
            InitEraser();
            InitEdit(wine);
            InitForms();
        }

        // ---------- маркер: цвета, виды пометок и ластик ----------

        static Bitmap Swatch(Color c)
        {
            // Draws a colour dot at the scaled 16-pixel size. The circle starts at 1,1 with side
            // s-3; at s=16 it spans pixels 1–14, leaving room for the antialiased edge and the
            // translucent dark outline. The caller owns the bitmap; SetMarkKind disposes the one
            // it replaces.
            int s = App.S(16);
            Bitmap b = new Bitmap(s, s);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush br = new SolidBrush(c)) g.FillEllipse(br, 1, 1, s - 3, s - 3);
                using (Pen p = new Pen(Color.FromArgb(90, 0, 0, 0))) g.DrawEllipse(p, 1, 1, s - 3, s - 3);
            }
            return b;
        }

        // Вид пометки (заливка, подчёркивание, зачёркивание) меняет картинки
        // палитры: у каждого цвета свой кружок.
        private void SetMarkKind(int k)
        {
            // Kind 0 uses the fill palette, Colors and Names. Kinds 1 and 2 use LineColors and
            // LineNames, for the same three colour slots.
            markKind = k;
            for (int i = 0; i < 3; i++)
            {
                kindBtns[i].Checked = i == k;
                Color c = k == 0 ? Marks.Colors[i] : Marks.LineColors[i];
                colorBtns[i].Text = k == 0 ? Marks.Names[i] : Marks.LineNames[i];
                // The old image is read first and disposed only after the new swatch is assigned,
                // so the button never holds a disposed image.
                Image im = colorBtns[i].Image;
                colorBtns[i].Image = Swatch(c);
                if (im != null) im.Dispose();
            }
            // The kind is saved before the colour is reapplied. SetMarkColor then saves the colour
            // and sets the view colour from the new palette.
            Cfg.Set("МаркерВид", k.ToString());
            SetMarkColor(markColor);
        }

        private void SetMarkColor(int k)
        {
            markColor = k;
            // The same colour index maps to a different Color depending on markKind. For example,
            // index 1 gives Colors[1] for fill and LineColors[1] for lines.
            view.MarkColor = markKind == 0 ? Marks.Colors[k] : Marks.LineColors[k];
            for (int i = 0; i < 3; i++) colorBtns[i].Checked = i == k;
            Cfg.Set("МаркерЦвет", k.ToString());
            // Choosing a colour while erasing switches back to drawing, so the choice takes effect
            // at once.
            if (view.Mode == PageView.Tool.Erase) view.Mode = PageView.Tool.Highlight;
        }

        private void AddMark(int page, List<RectangleF> rects, Color c)
        {
            // Empty or null rectangle lists, or no open document, add nothing and record no edit.
            if (doc == null || rects == null || rects.Count == 0) return;
            // Kinds turns the button index into the code stored by AddHighlight. The status text
            // follows that code: 9 gives highlight, 10 underline, and any other value
            // strikethrough.
            int kind = Marks.Kinds[markKind];
            Edit(delegate
            {
                doc.AddHighlight(page, rects, c, kind);
                return page;
            }, kind == 9 ? Lng.T("Выделено маркером") : kind == 10 ? Lng.T("Подчёркнуто") : Lng.T("Зачёркнуто"), true);
        }

        // ---------- список «Инструменты» ----------

        private void BuildToolsList()
        {
            // Items are appended in the order written here. Active, where set, is a live check,
            // and ModeChanged invalidates the list so it gets repainted.
            List<ToolsList.Item> a = toolsList.Items;
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE70F", Alt = "✎", Group = "Правка", Title = Lng.T("Редактировать PDF"),
                Note = Lng.T("Текст и картинки листа: править, двигать, печати и подписи — в другой файл, слои (Ctrl+E)."),
                Do = ToggleEdit, Active = delegate { return view.EditMode; },
            });
            // This only switches the view's tool, and only when a document is open. Otherwise the
            // click does nothing.
            a.Add(new ToolsList.Item
            {
                Glyph = Win11.Pick("\uF683", "\uE710"), Alt = "A", Group = "Правка", Title = Lng.T("Добавить текст"),
                Note = Lng.T("Щёлкните по листу и пишите — шрифт и размер на панели правки."),
                Do = delegate { if (doc != null) view.Mode = PageView.Tool.AddText; },
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE762", Alt = "☐", Group = "Правка", Title = Lng.T("Поля формы"),
                Note = Lng.T("Бланк — в форму для заполнения: поля находятся сами (линии, клетки, ИНН по клеткам, квадратики) или ставятся рамкой. Работает и на сканах."),
                Do = FieldsMenu,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = Win11.Pick("\uF28B", "\uE8EC"), Alt = "▭", Group = "Правка", Title = Lng.T("Поставить штамп"),
                Note = Lng.T("«Копия верна», «Подлинник», «Получено», входящий №, дата и свои штампы: на лист или на все страницы."),
                Do = OfficeStampStart,
            });
            // Two ways to redact are offered through PopMenu. The names and actions arrays pair up
            // by index.
            a.Add(new ToolsList.Item
            {
                Glyph = "\uED1A", Alt = "■", Group = "Правка", Title = Lng.T("Скрыть данные (закрасить)"),
                Note = Lng.T("Паспорт, телефон, подпись — плашкой с настоящим удалением из файла: рамкой на листе или поиском (паспорт, СНИЛС, ИНН, телефон, e-mail, карта)."),
                Do = delegate { PopMenu(new string[] { Lng.T("Рамкой на листе"), Lng.T("Найти данные и закрасить…") }, new Action[] { RedactStart, RedactFindStart }); },
            });
            // The second, third and fourth entries are wrapped in delegates, while OcrChoose is
            // passed as a method group. Either way, each runs only when its menu item is clicked.
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8D2", Alt = Lng.T("Аа"), Group = "Сканы", Title = Lng.T("Распознать текст"),
                Note = Lng.T("Скан становится текстом: поиск, выделение, копирование, маркер."),
                Do = delegate { PopMenu(new string[] { Lng.T("Выбрать страницы…"), Lng.T("Сохранить распознанный скан…"), Lng.T("Распознать пачку файлов…"), Lng.T("Сомнительные слова (F8)") }, new Action[] { OcrChoose, delegate { SaveRecognized(); }, delegate { OcrBatch(); }, delegate { ToggleSuspects(); } }); },
            });
            a.Add(new ToolsList.Item
            {
                Glyph = Win11.Pick("\uF1BA", "\uE7AD"), Alt = "⟲", Group = "Сканы", Title = Lng.T("Выровнять скан"),
                Note = Lng.T("Одним нажатием: программа сама находит перекос сканов и выпрямляет их. Обрезать поля и A4 — правый щелчок по странице."),
                Do = StraightenAuto,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE7A8", Alt = "⬚", Group = "Сканы", Title = Lng.T("Вырезать область"),
                Note = Lng.T("Со скана: печать или подпись — в отдельную картинку: двигать, копировать в другой файл."),
                Do = delegate { if (doc != null) view.Mode = PageView.Tool.Region; },
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uEE56", Alt = "✒", Group = "Подпись", Title = Lng.T("Подпись картинкой"),
                Note = Lng.T("Своя подпись: из файла PNG/JPG или нарисованная мышью. Ставится щелчком по листу."),
                Do = AddSignature,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uEB95", Alt = "✍", Group = "Подпись", Title = Lng.T("Электронная подпись"),
                Note = Lng.T("КриптоПро, ГОСТ: этот документ или пачка файлов; внутри PDF со штампом и/или файлом .sig. Там же — вид штампа подписи."),
                Do = delegate
                {
                    // The third entry opens the stamp editor modally, with the current layout
                    // name. The using block disposes the form when it closes.
                    PopMenu(new string[] { Lng.T("Подписать этот документ…"), Lng.T("Подписать несколько файлов…"), Lng.T("Вид штампа подписи…") },
                            new Action[] { SignStart, SignBatch, delegate { using (StampEditorForm f = new StampEditorForm(null, StampLayouts.Current.Name)) f.ShowDialog(this); } });
                },
            });
            a.Add(new ToolsList.Item
            {
                Glyph = Win11.Pick("\uF760", "\uE73E"), Alt = "✔", Group = "Подпись", Title = Lng.T("Проверить подписи"),
                Note = Lng.T("Подписи внутри PDF и файл .sig рядом: кто подписал, когда, не изменён ли документ."),
                Do = SigCheck,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uEA3C", Alt = "⊕", Group = "Страницы", Title = Lng.T("Объединить файлы"),
                Note = Lng.T("PDF, фото, картинки, Word, Excel — в один PDF; опись вложений и закладки — по желанию."),
                Do = MergeDialogFromMenu,
            });
            // InsertAfterCurrent is called when the item is clicked, so the position reflects the
            // page current at that moment.
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8B5", Alt = "+", Group = "Страницы", Title = Lng.T("Вставить страницы из файла"),
                Note = Lng.T("Страницы другого PDF — после текущей страницы этого документа."),
                Do = delegate { AddFilesDialog(InsertAfterCurrent()); },
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8E5", Alt = "⇱", Group = "Страницы", Title = Lng.T("Извлечь страницы"),
                Note = Lng.T("«1, 3, 5–10» — одним PDF или каждую отдельным файлом."),
                Do = ExtractPages,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8C6", Alt = "✂", Group = "Страницы", Title = Lng.T("Разделить PDF"),
                Note = Lng.T("Каждые N страниц, по диапазонам или по размеру файла."),
                Do = SplitPdf,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8FD", Alt = "№", Group = "Страницы", Title = Lng.T("Нумерация страниц"),
                Note = Lng.T("Этот файл или несколько файлов подряд со сквозным номером и префиксом."),
                Do = delegate { PopMenu(new string[] { Lng.T("Этот файл…"), Lng.T("Несколько файлов подряд…") }, new Action[] { NumberPages, NumberBatch }); },
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8A5", Alt = Lng.T("Т"), Group = "Страницы", Title = Lng.T("Колонтитул и надпись"),
                Note = Lng.T("Свой текст у края листа или бледная надпись «ПРОЕКТ», «КОПИЯ» на всех страницах. В документ или в копию рядом."),
                Do = MarkPages,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8B7", Alt = "📎", Group = "Ещё", Title = Lng.T("Вложения"),
                Note = Lng.T("Файлы внутри PDF: список, открыть, сохранить на диск."),
                Do = ShowAttachments,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE721", Alt = "⌕", Group = "Ещё", Title = Lng.T("Найти в папке"),
                Note = Lng.T("Фраза во всех PDF папки: файл, страница, кусок строки. Щелчок открывает это место."),
                Do = FindInFolder,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE7C1", Alt = "☰", Group = "Правка", Title = Lng.T("Список пометок"),
                Note = Lng.T("Маркер, подчёркивание, зачёркивание и заметки по всему файлу: перейти, скопировать, удалить."),
                Do = ShowMarks,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE9A6", Alt = "A4", Group = "Страницы", Title = Lng.T("Привести к A4"),
                Note = Lng.T("Листы любого размера — в A4, содержимое по центру без искажений."),
                Do = NormalizeA4,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE724", Alt = "⇪", Group = "Сохранить как", Title = Lng.T("Подготовка к электронной подаче"),
                Note = Lng.T("Мой арбитр, ГАС «Правосудие», ЕИС, площадки, ФНС, Госуслуги: проверка, распознать, сжать до лимита, каждый документ — отдельным файлом, «… на N л.», подпись .sig."),
                Do = SubmitStart,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8A5", Alt = "W", Group = "Сохранить как", Title = Lng.T("Сохранить в Word"),
                Note = Lng.T("Редактируемый .docx: абзацы, шрифты, таблицы, печати и подписи на местах."),
                Do = SaveToWord,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8A9", Alt = "X", Group = "Сохранить как", Title = Lng.T("Сохранить в Excel"),
                Note = Lng.T("Таблицы из PDF и распознанных сканов — в .xlsx: ячейка в ячейку, суммы — числами."),
                Do = SaveToExcel,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uEB9F", Alt = "▣", Group = "Сохранить как", Title = Lng.T("Сохранить картинками"),
                Note = Lng.T("Страницы — PNG или JPEG (150, 200, 300 точек на дюйм)."),
                Do = SaveAsImages,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE73F", Alt = Lng.T("МБ"), Group = "Сохранить как", Title = Lng.T("Сжать до размера"),
                Note = Lng.T("«Не больше N МБ»: картинки ужимаются ступенями до первой, при которой файл укладывается."),
                Do = ShrinkToSize,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE785", Alt = "PW", Group = "Сохранить как", Title = Lng.T("Снять защиту PDF"),
                Note = Lng.T("Копия без пароля и без запретов на печать, копирование и правку. Пароль нужно знать."),
                Do = UnlockPdf,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE72E", Alt = "🔒", Group = "Сохранить как", Title = Lng.T("Защитить паролем"),
                Note = Lng.T("Файл открывается только по паролю (AES-256); можно запретить печать, копирование и правку."),
                Do = ProtectWithPassword,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE8B7", Alt = "▣", Group = "Ещё", Title = Lng.T("Горячая папка"),
                Note = Lng.T("Положил PDF в папку — программа сама распознаёт и сжимает; готовое — в «Готово». Можно по расписанию."),
                Do = ShowHotFolder,
            });
            // The printer entry is left out entirely when App.Store is set.
            if (!App.Store)
                a.Add(new ToolsList.Item
                {
                    Glyph = "\uE749", Alt = "⎙", Group = "Ещё", Title = Lng.T("PDF-принтер"),
                    Note = Lng.T("Принтер «Construct PDF»: «Печать» из Word, браузера, 1С — и документ уже здесь. Windows 10 и 11."),
                    Do = delegate
                    {
                        // On systems VPrinter does not support, the item only shows an information
                        // box.
                        if (!VPrinter.Supported)
                        {
                            MessageBox.Show(this, Lng.T("Принтер «Construct PDF» работает в Windows 10 и 11."), "Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // fresh decides both the question asked (install, or remove the existing
                        // printer) and the argument to TogglePdfPrinter. Nothing happens unless
                        // the answer is Yes.
                        bool fresh = !VPrinter.Installed;
                        if (MessageBox.Show(this, fresh ? Lng.T("Установить принтер «Construct PDF»?\n\n«Печать» из любой программы будет открывать документ в Construct PDF. Windows спросит права администратора.") : Lng.T("Принтер «Construct PDF» уже установлен. Удалить его?"), "Construct PDF",
                                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            TogglePdfPrinter(fresh);
                    },
                });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uF57D", Alt = "⇄", Group = "Ещё", Title = Lng.T("Сравнить документы"),
                Note = Lng.T("Две версии рядом: удалённое — красным, добавленное — зелёным."),
                Do = CompareStart,
            });
            a.Add(new ToolsList.Item
            {
                Glyph = "\uE946", Alt = "i", Group = "Ещё", Title = Lng.T("Свойства документа"),
                Note = Lng.T("Название, автор, тема, ключевые слова."),
                Do = EditProperties,
            });
        }

        /// <summary>
        /// Shows a one-off popup at the mouse pointer with one item per name. acts must have at
        /// least as many entries as names, because item i runs acts[i].
        /// </summary>
        private void PopMenu(string[] names, Action[] acts)
        {
            ContextMenuStrip m = new ContextMenuStrip
            {
                ShowImageMargin = false, Renderer = new Win11.Renderer(), Font = App.F(10f), BackColor = App.Bar,
            };
            for (int i = 0; i < names.Length; i++)
            {
                // Copying the action into a local gives each menu item's delegate its own action,
                // not the shared loop index.
                Action a = acts[i];
                m.Items.Add(new ToolStripMenuItem(names[i], null, delegate { a(); })
                {
                    ForeColor = App.Text, Padding = new Padding(App.S(4), App.S(3), App.S(4), App.S(3)),
                });
            }
            // Закрытое меню освобождается отложенно — после того, как отработает выбранный пункт.
            m.Closed += delegate { BeginInvoke((Action)delegate { m.Dispose(); }); };
            // The menu opens at the pointer's screen position, which is next to the tools list
            // item that was clicked.
            m.Show(Cursor.Position);
        }

        private void MergeDialogFromMenu()
        {
            // Several files can be chosen at once, and MergeFiles receives every selected path in
            // the order the dialog returns them. Cancelling merges nothing, and the dialog is
            // disposed either way.
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = Conv.Filter;
                d.Multiselect = true;
                d.Title = Lng.T("Выберите файлы для объединения: PDF, картинки, Word, Excel");
                if (d.ShowDialog(this) == DialogResult.OK)
                    MergeFiles(d.FileNames);
            }
        }

        /// <summary>
        /// Pane kind 1 is the tools list and 0 is the other pane. The rail item's Active check
        /// reads paneKind == 1 to match.
        /// </summary>
        private void ShowPane(bool tools)
        {
            ShowPaneKind(tools ? 1 : 0);
        }

    }
}
