/*
 * Modal dialogs that collect and check settings for splitting a PDF, numbering pages, numbering
 * several files and stamping text on every page. Each constructor lays out controls through
 * SimpleForm's Caption, Add and Buttons. A FormClosing handler runs only when DialogResult is OK.
 * On bad input it shows a warning and cancels the close, so the dialog stays open. Callers read
 * the public result fields after a successful close. Some choices are remembered in Cfg and
 * written back only once they pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
namespace PdfEditor
{
 class SplitForm:SimpleForm
 {
     public RadioButton ByRanges,ByN,BySize;
     public TextBox Ranges,N,Mb;
     public List<int[]> Groups;
     public long Limit;
     readonly int count;
     public SplitForm(int count):base(Lng.T("Разделить PDF"),460)
     {
     this.count=count;
     Caption(Lng.T("Всего: ")+count+Lng.T(" стр. Каждая часть — отдельный файл PDF."),false);
     ByN=Add(new RadioButton{Text=Lng.T("Каждые N страниц"),Checked=true,ForeColor=App.Text},App.S(24));
     N=Add(new TextBox{Text=Cfg.Get("РазделитьN","1")},0);
     ByRanges=Add(new RadioButton{Text=Lng.T("По диапазонам — части через точку с запятой"),ForeColor=App.Text},App.S(24));
     // Suggests two halves, e.g. 9 pages gives "1–4; 5–9"; a single page gives "1".
     Ranges=Add(new TextBox{Text=count>1?("1–"+(count/2)+"; "+(count/2+1)+"–"+count):"1"},0);
     Caption(Lng.T("Например: 1–3; 4–7; 8–")+count,false);
     BySize=Add(new RadioButton{Text=Lng.T("По размеру — каждая часть не больше, МБ"),ForeColor=App.Text},App.S(24));
     Mb=Add(new TextBox{Text=Cfg.Get("РазделитьМБ","10")},0);
     Caption(Lng.T("Для порталов с ограничением размера файла (Мой арбитр — 30 МБ, ЕИС — 50 МБ и т. п.)."),false);
     // Typing in a box checks its radio button, so the mode read at OK is the one last edited.
     N.TextChanged+=delegate{ByN.Checked=true;};Ranges.TextChanged+=delegate{ByRanges.Checked=true;};
     Mb.TextChanged+=delegate{BySize.Checked=true;};
     Buttons(Lng.T("Разделить…"));
     FormClosing+=delegate(object s,FormClosingEventArgs e)
     {
     if(DialogResult!=DialogResult.OK)return;
     string err=null;
     // Rebuilt on every OK attempt, so a cancelled close leaves no groups from an earlier try.
     Groups=new List<int[]>();
     if(ByN.Checked){int k;if(!int.TryParse(N.Text.Trim(),out k)||k<1)err=Lng.T("укажите число страниц в части");
      else {for(int i=0;i<count;i+=k)Groups.Add(Enumerable.Range(i,Math.Min(k,count-i)).ToArray());
       Cfg.Set("РазделитьN",k.ToString());}}
     else if(ByRanges.Checked)
      {foreach(string part in Ranges.Text.Split(';'))if(part.Trim().Length>0)
        {var g=PageRange.Parse(part,count,out err);if(g==null){err="«"+part.Trim()+"» — "+err;break;}Groups.Add(g);}
       // Blank parts were skipped and the first bad part stopped parsing with its text prefixed to
       // the error; input made only of blanks is rejected here too.
       if(err==null&&Groups.Count==0)err=Lng.T("не указаны части");}
     else {double mb;if(!double.TryParse(Mb.Text.Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out mb)&&!double.TryParse(Mb.Text.Trim(),out mb)||mb<=0)err=Lng.T("укажите размер в мегабайтах");
      else {Limit=(long)(mb*1024*1024);Cfg.Set("РазделитьМБ",Mb.Text.Trim());}}
     // In size mode the number is tried in invariant culture with a comma turned to a dot, then in
     // the current culture; Limit is bytes, e.g. 10 MB is 10485760, and Groups stays empty.
     if(err!=null){MessageBox.Show(this,err,"Construct PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning);e.Cancel=true;}
     };}
 }
 class NumberForm:SimpleForm
{public TextBox Pages,Start,MarginBox;public ComboBox Fmt,Pos,SizeBox;
 public int[] Result;
 public int StartNo;
 public float MarginMm;
 /// <summary>
 /// NumText switches on these same positions, and the chosen index is what gets stored.
 /// </summary>
 public static readonly string[] Formats={"1",Lng.T("стр. 1"),Lng.T("Страница 1 из 9"),"1 / 9","– 1 –"};
 public static readonly string[] Places={Lng.T("Вверху слева"),Lng.T("Вверху по центру"),Lng.T("Вверху справа"),Lng.T("Внизу слева"),Lng.T("Внизу по центру"),Lng.T("Внизу справа")};
 static int CI(string k,int d){int v;return int.TryParse(Cfg.Get(k,d.ToString()),out v)?v:d;}
 public NumberForm(int count):base(Lng.T("Нумерация страниц"),440)
 {
 Caption(Lng.T("Какие страницы нумеровать. Всего: ")+count+Lng.T(" стр."),false);
 Pages=Add(new TextBox{Text=count>1?("1–"+count):"1"},0);
 if(count>2)Caption(Lng.T("Например: 2–")+count+Lng.T(" — без титульного листа"),false);
 Caption(Lng.T("Первый номер"),false);
 Start=Add(new TextBox{Text="1"},0);
 Caption(Lng.T("Вид"),false);
 Fmt=Add(new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},0);
 Fmt.Items.AddRange(Formats);
 // The remembered index is clamped so a stale setting cannot point past the list.
 Fmt.SelectedIndex=Math.Max(0,Math.Min(Formats.Length-1,CI(Lng.T("НумерацияВид"),0)));
 Caption(Lng.T("Место"),false);
 Pos=Add(new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},0);
 Pos.Items.AddRange(Places);
 Pos.SelectedIndex=Math.Max(0,Math.Min(5,CI(Lng.T("НумерацияМесто"),1)));
 Caption(Lng.T("Размер шрифта (Times New Roman)"),false);
 SizeBox=Add(new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},0);
 SizeBox.Items.AddRange(new object[]{"9","10","11","12","14"});SizeBox.SelectedItem=Cfg.Get("НумерацияРазмер","12");
 // A remembered size not in the list leaves no selection, so index 3, "12", is used.
 if(SizeBox.SelectedIndex<0)SizeBox.SelectedIndex=3;
 Caption(Lng.T("Отступ от края листа, мм"),false);
 MarginBox=Add(new TextBox{Text=Cfg.Get("НумерацияОтступ","10")},0);
 Buttons(Lng.T("Пронумеровать"));
 FormClosing+=delegate(object s,FormClosingEventArgs e)
 {if(DialogResult!=DialogResult.OK)return;
 string err;
 Result=PageRange.Parse(Pages.Text,count,out err);
 // Checks stop at the first failure: page list, then a non-negative first number, then a margin of
 // 0 to 100 mm with either decimal separator.
 if(Result==null)err=Lng.T("Страницы: ")+err;
 else if(!int.TryParse(Start.Text.Trim(),out StartNo)||StartNo<0)err=Lng.T("Первый номер — целое число");
 else if(!float.TryParse(MarginBox.Text.Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out MarginMm)&&!float.TryParse(MarginBox.Text.Trim(),out MarginMm)||MarginMm<0||MarginMm>100)err=Lng.T("Отступ — число от 0 до 100 мм");
 if(err!=null){MessageBox.Show(this,err,"Construct PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning);e.Cancel=true;return;}
 // Pages are sorted ascending whatever order they were typed in, and settings are saved only after
 // every check passes.
 Result=Result.OrderBy(x=>x).ToArray();
 Cfg.Set("НумерацияВид",Fmt.SelectedIndex.ToString());Cfg.Set("НумерацияМесто",Pos.SelectedIndex.ToString());
 Cfg.Set("НумерацияРазмер",(string)SizeBox.SelectedItem);Cfg.Set("НумерацияОтступ",MarginBox.Text.Trim());
 };}
 /// <summary>
 /// fmt indexes Formats; e.g. fmt 3 with k=3 and total=9 gives "3 / 9", and an unknown fmt falls
 /// back to the bare number.
 /// </summary>
 public static string NumText(int fmt,int k,int total)
 {switch(fmt){case 1:return Lng.T("стр. ")+k;case 2:return Lng.T("Страница ")+k+Lng.T(" из ")+total;
  case 3:return k+" / "+total;case 4:return "– "+k+" –";}
 return k.ToString();}
}
 class BatchNumForm:SimpleForm
 {
 public string PrefixText;public int StartNo,Digits;
 readonly TextBox prefix,start,digits;
 public BatchNumForm(int count):base(Lng.T("Нумерация нескольких файлов"),460)
 {
 Caption(Lng.T("Файлов: ")+count+Lng.T(". Номер идёт сквозь все файлы по порядку выбора. Копии лягут рядом, исходные не изменятся."),false);
 Caption(Lng.T("Префикс, например А-"),false);
 prefix=Add(new TextBox{Text=""},0);
 Caption(Lng.T("Первый номер"),false);
 start=Add(new TextBox{Text="1"},0);
 Caption(Lng.T("Знаков в номере (4 — это 0001; 0 — без нулей)"),false);
 digits=Add(new TextBox{Text="4"},0);
 Caption(Lng.T("Место и вид — как в прошлый раз в «Нумерация страниц». Префикс заменяет вид «1» и «стр. 1»."),false);
 Buttons(Lng.T("Пронумеровать"));
 FormClosing+=delegate(object s,FormClosingEventArgs e)
 {
 if(DialogResult!=DialogResult.OK)return;
 string err=null;PrefixText=prefix.Text??"";
 // The first number must be a non-negative integer and Digits must be 0 to 6; the first failure is
 // reported.
 if(!int.TryParse(start.Text.Trim(),out StartNo)||StartNo<0)err=Lng.T("Первый номер — целое число");
 else if(!int.TryParse(digits.Text.Trim(),out Digits)||Digits<0||Digits>6)err=Lng.T("Знаков — от 0 до 6");
 if(err!=null){MessageBox.Show(this,err,"Construct PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning);e.Cancel=true;}
 };}
 }
 class MarkForm:SimpleForm
 {readonly TextBox words,margin;readonly ComboBox place,size;
 readonly RadioButton header,water,here,copy;
 public string Words;public int Place;public float SizePt,MarginPt;public bool Pale,AsCopy;
 public MarkForm():base(Lng.T("Колонтитул и надпись"),460)
 {
 Caption(Lng.T("Текст на всех листах"),false);
 words=Add(new TextBox{Text=Lng.T("КОПИЯ")},0);
 header=Add(new RadioButton{Text=Lng.T("Колонтитул — обычным текстом у края"),Checked=true,ForeColor=App.Text},App.S(24));
 water=Add(new RadioButton{Text=Lng.T("Бледная надпись по центру листа (ПРОЕКТ, КОПИЯ)"),ForeColor=App.Text},App.S(24));
 Caption(Lng.T("Место колонтитула"),false);
 place=Add(new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},0);
 place.Items.AddRange(NumberForm.Places);place.SelectedIndex=4;
 Caption(Lng.T("Размер шрифта"),false);
 size=Add(new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},0);
 size.Items.AddRange(new object[]{"10","12","14","18","24","36"});size.SelectedIndex=1;
 Caption(Lng.T("Отступ от края, мм"),false);
 margin=Add(new TextBox{Text="10"},0);
 here=Add(new RadioButton{Text=Lng.T("В этот документ (можно отменить)"),Checked=true,ForeColor=App.Text},App.S(24));
 copy=Add(new RadioButton{Text=Lng.T("В копию рядом — исходный файл не меняется"),ForeColor=App.Text},App.S(24));
 // The destination pair is a group of its own, apart from header / pale text.
 Panel dest=new Panel{Bounds=System.Drawing.Rectangle.Union(here.Bounds,copy.Bounds)};Controls.Add(dest);
 // Child positions are relative to the parent, so each button is shifted by the panel's position
 // to stay where it was drawn.
 foreach(RadioButton r in new[]{here,copy}){r.Top-=dest.Top;r.Left-=dest.Left;dest.Controls.Add(r);}
 // Place and margin apply only to the edge header, so they are disabled while the pale centred
 // text is chosen.
 header.CheckedChanged+=delegate{place.Enabled=margin.Enabled=header.Checked;};
 Buttons(Lng.T("Поставить"));
 FormClosing+=delegate(object s,FormClosingEventArgs e)
 {if(DialogResult!=DialogResult.OK)return;
 Words=(words.Text??"").Trim();string err=null;
 if(Words.Length==0)err=Lng.T("Напишите текст");
 else if(Words.Length>80)err=Lng.T("Текст длиннее 80 знаков");
 // The margin is parsed only after the text passes, invariant culture first and then the current
 // one.
 float m=0;if(err==null&&(!float.TryParse(margin.Text.Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out m)&&!float.TryParse(margin.Text.Trim(),out m)||m<0||m>100))err=Lng.T("Отступ — число от 0 до 100 мм");
 if(err!=null){MessageBox.Show(this,err,"Construct PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning);e.Cancel=true;return;}
 Pale=water.Checked;AsCopy=copy.Checked;Place=place.SelectedIndex;
 // An unparsable size falls back to 12 pt.
 float si;float.TryParse((string)size.SelectedItem,out si);SizePt=si>0?si:12;
 // Millimetres to points at 72 per inch; e.g. 10 mm gives about 28.35 pt.
 MarginPt=m*72f/25.4f;
 };}
 }
}
