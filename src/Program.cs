/*
 * Starts the program in one of three modes chosen from the command-line arguments. With exactly
 * three arguments, the first being "--update", it runs Core.Update headless, appends progress
 * lines to the log file named by the third argument and returns 0 or 1. With "--preview" it lays
 * out a Launcher off-screen and saves it as a PNG. Otherwise it runs the Launcher as the main
 * window. AccentButton is a button that can paint a skin image, dimmed or brightened by mouse and
 * enabled state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
namespace SolleLin{
static class Program{
 [STAThread] static int Main(string[] args){
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  var preview=args.Length>0&&args[0]=="--preview";
  if(args.Length==3&&args[0]=="--update"){
   string last="";Stopwatch watch=Stopwatch.StartNew();bool ok=false;
   // A line is logged only when the progress key changes, so ("a",10), ("a",50), ("b",0) writes
   // two lines, and the 50 is never written.
   try{ok=Core.Update(Path.GetFullPath(args[1]),(key,pct)=>{if(key!=last){last=key;File.AppendAllText(args[2],watch.Elapsed.TotalSeconds.ToString("0")+" s "+key+" "+pct+"\r\n");}},CancellationToken.None);}
   catch(Exception ex){File.AppendAllText(args[2],"HATA "+ex.Message+"\r\n");}
   File.AppendAllText(args[2],watch.Elapsed.TotalSeconds.ToString("0")+" s SONUC "+ok+"\r\n");
   // The exit code follows the update result, and an exception also leaves ok false, giving 1.
   return ok?0:1;
  }
  try{
   using(var f=new Launcher(preview)){
   if(preview&&args.Length>3)f.SetPreviewLanguage(args[3]);
   if(preview){
    // The scale is parsed with the invariant culture, so "1.5" works in any locale and gives a
    // 1440×810 client area.
    var output=args.Length>1?args[1]:"ekran-goruntusu.png";float scale=args.Length>2?float.Parse(args[2],System.Globalization.CultureInfo.InvariantCulture):1;
    // The window is shown far off-screen and events are pumped so layout finishes before
    // DrawToBitmap captures it.
    f.ClientSize=new Size((int)(960*scale),(int)(540*scale));f.ShowInTaskbar=false;f.StartPosition=FormStartPosition.Manual;f.Location=new Point(-20000,-20000);f.Show();f.CreateHandles();f.PerformLayout();Application.DoEvents();
    using(var shot=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(shot,new Rectangle(Point.Empty,f.Size));shot.Save(output,ImageFormat.Png);}f.Hide();return 0;
   }
   Application.Run(f);return 0;
   }
  }catch(Exception ex){if(!preview)MessageBox.Show("SOLLELIN açılamadı.\n"+ex.Message,"SOLLELIN");return 1;}
 }
}
public class AccentButton:Button{
 bool primary,hovered,pressed;Image skin;
 public float TextStart=0,TextEnd=1;
 public bool OwnsSkinImage=true;public bool RenderText=true;
 /// <summary>
 /// Assigning the same image is ignored, so the image that is kept is never disposed; the old one
 /// is disposed only when OwnsSkinImage is true.
 /// </summary>
 public Image SkinImage{get{return skin;}set{if(!ReferenceEquals(skin,value)){if(skin!=null&&OwnsSkinImage)skin.Dispose();skin=value;Invalidate();}}}
 public bool Primary{get{return primary;}set{primary=value;BackColor=value?Color.FromArgb(190,48,23):Color.FromArgb(28,29,32);}}
 public AccentButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=1;FlatAppearance.BorderColor=Color.FromArgb(90,78,68);FlatAppearance.MouseOverBackColor=Color.FromArgb(123,50,31);Cursor=Cursors.Hand;ForeColor=Color.White;BackColor=Color.FromArgb(28,29,32);UseVisualStyleBackColor=false;}
 protected override void OnMouseEnter(EventArgs e){hovered=true;Invalidate();base.OnMouseEnter(e);}
 protected override void OnMouseLeave(EventArgs e){hovered=pressed=false;Invalidate();base.OnMouseLeave(e);}
 protected override void OnMouseDown(MouseEventArgs e){pressed=e.Button==MouseButtons.Left;Invalidate();base.OnMouseDown(e);}
 protected override void OnMouseUp(MouseEventArgs e){pressed=false;Invalidate();base.OnMouseUp(e);}
 protected override void OnEnabledChanged(EventArgs e){Invalidate();base.OnEnabledChanged(e);}
 protected override void OnPaint(PaintEventArgs e){
  if(skin==null){base.OnPaint(e);return;}
  // Brightness factor: disabled 0.48, pressed 0.86, hovered 1.12, otherwise 1.
  float b=!Enabled?.48f:pressed?.86f:hovered?1.12f:1;
  // The matrix starts as identity, so only red, green and blue are scaled and alpha stays
  // unchanged.
  using(var attributes=new ImageAttributes()){var m=new ColorMatrix();m.Matrix00=m.Matrix11=m.Matrix22=b;attributes.SetColorMatrix(m);e.Graphics.DrawImage(skin,ClientRectangle,0,0,skin.Width,skin.Height,GraphicsUnit.Pixel,attributes);}
  // TextStart and TextEnd are fractions of the width: at width 200 with 0.25 and 0.75, the label
  // starts at x=52 and is 96 pixels wide.
  var labelBounds=new Rectangle((int)(Width*TextStart)+2,2,Math.Max(1,(int)(Width*(TextEnd-TextStart))-4),Math.Max(1,Height-4));
  if(RenderText){TextRenderer.DrawText(e.Graphics,Text,Font,labelBounds,Enabled?ForeColor:Color.FromArgb(153,153,153),TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis);}
  if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-5,-5),ForeColor,Color.Black);
 }
 protected override void Dispose(bool disposing){if(disposing&&skin!=null){if(OwnsSkinImage)skin.Dispose();skin=null;}base.Dispose(disposing);}}}
