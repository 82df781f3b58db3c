namespace PublisherToPDF;
using System.Drawing.Drawing2D;
/// <summary>
/// A Button painted with a glass look for the dark window: a light-to-dark gradient over BackColor, a
/// thin border and centred text, dimmed when disabled. Its behaviour is Button's.
/// </summary>
public class GlassButton:Button{
 public GlassButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.FromArgb(24,78,122);ForeColor=Color.White;}
 protected override void OnPaint(PaintEventArgs e){var area=ClientRectangle;if(area.Width<2||area.Height<2)return;
  using(var glass=new LinearGradientBrush(area,ControlPaint.Light(BackColor,.6f),ControlPaint.Dark(BackColor,.2f),LinearGradientMode.Vertical))e.Graphics.FillRectangle(glass,area);
  using(var border=new Pen(Focused?Color.White:ControlPaint.Light(BackColor)))e.Graphics.DrawRectangle(border,0,0,area.Width-1,area.Height-1);
  TextRenderer.DrawText(e.Graphics,Text,Font,area,Enabled?ForeColor:Color.FromArgb(120,ForeColor),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
  if(!Enabled)using(var dim=new SolidBrush(Color.FromArgb(110,Color.Black)))e.Graphics.FillRectangle(dim,area);}
}
