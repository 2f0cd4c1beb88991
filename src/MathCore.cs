/*
 * Converts between a page's display coordinates and its user space, and answers caret, word and
 * highlight questions against per-character boxes. PageMap holds an affine map, an origin plus two
 * basis vectors, and carries points, rectangles and whole transforms across in both directions.
 * PageText pairs the page's text with one box per character in the same system as the picture.
 * PObj and ObjClip are plain records for page objects and for copied content, which can carry its
 * source PageMap and box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace PdfEditor
{
 struct PD
 {
 public double X,Y;
 public PD(double x,double y){X=x;Y=y;}
 }

 class PageMap
 {
 public readonly double Ox,Oy,Ux,Uy,Vx,Vy;
 readonly double det;
 /// <summary>
 /// det is the determinant of the U,V basis, used by the inverse maps; a near-zero value is
 /// replaced by 1 so a degenerate map still divides without error.
 /// </summary>
 public PageMap(double ox,double oy,double ux,double uy,double vx,double vy)
 {Ox=ox;Oy=oy;Ux=ux;Uy=uy;Vx=vx;Vy=vy;det=ux*vy-uy*vx;if(Math.Abs(det)<1e-12)det=1;}
 public PD ToUser(double x,double y)
 {return new PD(Ox+x*Ux+y*Vx,Oy+x*Uy+y*Vy);}
 /// <summary>
 /// Inverts ToUser by Cramer's rule on the offset from O; e.g. O=(0,0), U=(2,0), V=(0,2) gives det
 /// 4, and user (4,6) maps to display (2,3).
 /// </summary>
 public PD ToDisp(double ux,double uy)
 {double x=ux-Ox,y=uy-Oy;return new PD((x*Vy-y*Vx)/det,(Ux*y-Uy*x)/det);}
 public PD ToDispVec(double vx,double vy)
 {return new PD((vx*Vy-vy*Vx)/det,(Ux*vy-Uy*vx)/det);}
 /// <summary>
 /// All four corners are mapped because a rotated or flipped map can send any corner to an extreme;
 /// the result is their axis-aligned bounds.
 /// </summary>
 public RectangleF DispRect(double l,double b,double r,double t)
 {
 PD a=ToDisp(l,b),c=ToDisp(r,t),d=ToDisp(l,t),e=ToDisp(r,b);
 double x0=Math.Min(Math.Min(a.X,c.X),Math.Min(d.X,e.X)),x1=Math.Max(Math.Max(a.X,c.X),Math.Max(d.X,e.X));
 double y0=Math.Min(Math.Min(a.Y,c.Y),Math.Min(d.Y,e.Y)),y1=Math.Max(Math.Max(a.Y,c.Y),Math.Max(d.Y,e.Y));
 return new RectangleF((float)x0,(float)y0,(float)(x1-x0),(float)(y1-y0));
 }
 public double[] UserBox(RectangleF r)
 {
 PD a=ToUser(r.Left,r.Top),c=ToUser(r.Right,r.Bottom),d=ToUser(r.Left,r.Bottom),e=ToUser(r.Right,r.Top);
 return new double[]{Math.Min(Math.Min(a.X,c.X),Math.Min(d.X,e.X)),Math.Min(Math.Min(a.Y,c.Y),Math.Min(d.Y,e.Y)),
  Math.Max(Math.Max(a.X,c.X),Math.Max(d.X,e.X)),Math.Max(Math.Max(a.Y,c.Y),Math.Max(d.Y,e.Y))};
 }
 /// <summary>Единичный квадрат → прямоугольник картинки в системе пользователя.</summary>
 public double[] UnitTo(RectangleF r)
 {
 // Top is the smaller Y of a RectangleF, so the unit origin goes to the bottom-left and (0,1) to
 // the top-left; the result is the two edge vectors and then the origin, in the order Conjugate
 // applies as (a·x+c·y+e, b·x+d·y+f).
 PD a=ToUser(r.Left,r.Bottom),b=ToUser(r.Right,r.Bottom),c=ToUser(r.Left,r.Top);
 return new double[]{b.X-a.X,b.Y-a.Y,c.X-a.X,c.Y-a.Y,a.X,a.Y};
 }
 /// <summary>
 /// Rewrites a display-space transform t as its user-space equivalent, ToUser∘t∘ToDisp, by sending
 /// three points through it; three points fix an affine map. For an identity t the result is
 /// {1,0,0,1,0,0}.
 /// </summary>
 public double[] Conjugate(double[] t)
 {
 PD[] u={new PD(0,0),new PD(1000,0),new PD(0,1000)},d=new PD[3];
 for(int k=0;k<3;k++){PD q=ToDisp(u[k].X,u[k].Y);d[k]=ToUser(t[0]*q.X+t[2]*q.Y+t[4],t[1]*q.X+t[3]*q.Y+t[5]);}
 return new double[]{(d[1].X-d[0].X)/1000,(d[1].Y-d[0].Y)/1000,(d[2].X-d[0].X)/1000,(d[2].Y-d[0].Y)/1000,d[0].X,d[0].Y};
 }
 }
 /// <summary>Текст страницы и где стоит каждый его знак — в той же системе, что
 /// картинка.</summary>
 class PageText
 {
 public string Text="";
 public RectangleF[] Box=new RectangleF[0];
 public string Low="";
 public int Length{get{return Text.Length;}}
 /// <summary>В каком месте между знаками стоит курсор, если на них указали.</summary>
 public int CaretAt(PointF p)
 {
 // Vertical distance weighs four times horizontal, so characters on the pointed line beat nearer
 // ones on other lines; e.g. 2 above and 5 to the left scores 13.
 int best=-1;float bd=float.MaxValue;
 for(int i=0;i<Box.Length;i++)
  {RectangleF r=Box[i];if(r.Width<=0&&r.Height<=0)continue;
   float dy=p.Y<r.Top?r.Top-p.Y:p.Y>r.Bottom?p.Y-r.Bottom:0;
   float dx=p.X<r.Left?r.Left-p.X:p.X>r.Right?p.X-r.Right:0;
   float d=dy*4+dx;
   if(d<bd){bd=d;best=i;}}
 if(best<0)return 0;
 RectangleF b=Box[best];return p.X>b.X+b.Width/2?best+1:best;
 }
 public bool Over(PointF p)
 {foreach(RectangleF r in Box)if(r.Width>0&&RectangleF.Inflate(r,1,1).Contains(p))return true;return false;}
 /// <summary>Слово под указанным местом: буквы и цифры, точки между цифрами,
 /// дефисы и подчёркивания.</summary>
 public void WordAt(int k,out int a,out int b)
 {
 a=b=Math.Max(0,Math.Min(Text.Length,k));
 Func<int,bool> w=i=>
  {if(i<0||i>=Text.Length)return false;
   if(char.IsLetterOrDigit(Text[i]))return true;
   if(Text[i]=='.'&&i>0&&i+1<Text.Length&&char.IsDigit(Text[i-1])&&char.IsDigit(Text[i+1]))return true;
   return Text[i]=='-'||Text[i]=='_';};
 // A position just after a word still selects it; in "v1.2 x" with k=4, a steps back to 3 and the
 // loops widen the range to 0..4, "v1.2".
 if(!w(a)&&w(a-1))a--;
 if(!w(a)){b=Math.Min(Text.Length,a+1);return;}
 while(a>0&&w(a-1))a--;b=a;while(b<Text.Length&&w(b))b++;
 }
 /// <summary>Прямоугольники знаков диапазона; соседние знаки одной строки
 /// склеиваются в один.</summary>
 public List<RectangleF> Rects(int a,int b)
 {
 var res=new List<RectangleF>();RectangleF cur=RectangleF.Empty;bool open=false;
 for(int i=Math.Max(0,a);i<Math.Min(b,Box.Length);i++)
  {RectangleF r=Box[i];if(r.Width<=0||r.Height<=0)continue;
   if(open)
    {float cy=r.Y+r.Height/2,cc=cur.Y+cur.Height/2;
     // Joins the box to the current run when the vertical centres differ by less than half the
     // taller height and it does not restart far to the left.
     if(Math.Abs(cy-cc)<Math.Max(r.Height,cur.Height)*.5f&&r.X>cur.X-r.Height)
      {cur=RectangleF.Union(cur,r);continue;}
     res.Add(cur);
    }
   cur=r;open=true;
  }
 if(open)res.Add(cur);
 return res;
 }
 public string Range(int a,int b)
 {a=Math.Max(0,Math.Min(Text.Length,a));b=Math.Max(a,Math.Min(Text.Length,b));
 return Text.Substring(a,b-a);}
 /// <summary>
 /// Each Replace swaps one character for one, so indices line up with the input.
 /// </summary>
 public static string Norm(string s)
 {return s.ToLowerInvariant().Replace('ё','е').Replace('\u00A0',' ').Replace('\r',' ').Replace('\n',' ');}
 }
 class PObj
 {
 public int Index;
 public int Type;
 public RectangleF Box;
 public string Text;
 public string Font;
 public float Size;
 public bool Embedded;
 public bool Bold,Italic;
 public bool Hidden;
 public bool Detected;
 public string Label;
 public string Kind{get{if(Detected)return Label;
  switch(Type){case 1:return Lng.T("текст");
   case 2:return Lng.T("линия / фигура");
   case 3:return Lng.T("картинка");
   case 5:return Lng.T("блок (форма)");}
  return Lng.T("объект");}}
 public Color Color=Color.Black;
 public float HueLo=-1,HueHi=-1;
 public float Base=float.NaN;
 public bool Under;
 public int SegId;
 public List<int> Parts;
 }
 /// <summary>Что взято с листа для вставки.</summary>
 class ObjClip
 {
 public int Type;
 public byte[] Jpeg;public Bitmap Bmp;public SizeF Size;
 public string Text,Font;public float FontSize;public bool Bold,Italic;
 public Color Color=Color.Black;
 public IntPtr Vec;public PageMap SrcMap;public RectangleF SrcBox;public bool HasPos;
 public int Count=1;
 }
}
