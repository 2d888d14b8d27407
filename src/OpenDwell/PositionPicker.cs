using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
class PositionPicker:IDisposable
{
 Action<int,int> selected;
 Action cancelled;
 Point openingPointer;
 bool open,opening,completing,armed,disposed;
 public readonly List<Form> Windows=new List<Form>();
 public bool LightTheme{get;set;}
 public bool Visible{get{return open;}}
 // Motion relative to the opening pointer, not an absolute interval:
 // the first movement after Open arms arbitrarily late input once.
 public bool Armed{get{return open&&armed;}}

 public void Open(Rectangle area,Action<int,int> choose,Action onCancelled=null)
 {
  if(disposed) throw new ObjectDisposedException("PositionPicker");
  // Reentrant UI clicks must neither replace the choice action nor close the
  // visible nine-window set.
  if(open||opening||completing) return;
  if(choose==null) throw new ArgumentNullException("choose");
  opening=true;
  try
  {
	   openingPointer=Cursor.Position;armed=false;
	   selected=choose;cancelled=onCancelled;open=true;
  // Side is a seventh of the shorter area edge, held to 54..100 px; a 1920x1080 area gives
  // 1080/7=154, capped to 100.
  int size=Math.Max(54,Math.Min(100,Math.Min(area.Width,area.Height)/7));
  string[] labels=new string[]{"↖","↑","↗",
	   "←","Cancel","→",
	   "↙","↓","↘"};
  for(int r=0;r<3;r++)for(int c=0;c<3;c++)
  {
   int row=r,col=c; // capture this iteration's values, not the final 2/2
   Form f=new Form{FormBorderStyle=FormBorderStyle.None,ShowInTaskbar=false,
	    TopMost=true,StartPosition=FormStartPosition.Manual,
	    BackColor=LightTheme?Color.White:Color.FromArgb(25,25,25),
	    Size=new Size(size,size),Location=new Point(area.Left+c*(area.Width-size)/2,area.Top+r*(area.Height-size)/2)};
	   Button b=new Button{Dock=DockStyle.Fill,Text=labels[r*3+c],
	   Font=new Font("Segoe UI",(r==1&&c==1)?11F:30F,FontStyle.Bold),
	   BackColor=LightTheme?Color.FromArgb(235,235,235):Color.FromArgb(35,35,35),
	   ForeColor=LightTheme?Color.Black:Color.White,FlatStyle=FlatStyle.Flat};
	   b.Click+=delegate{ObservePointer(Cursor.Position);Select(col,row);};
	   b.Disposed+=delegate{b.Font.Dispose();};
   // The user closing a picker window (e.g. ALT+F4) is a cancellation.
   f.FormClosed+=delegate{if(open&&!completing)Complete(null,f);};
   f.Controls.Add(b);Windows.Add(f);f.Show();
  }
  }
  catch
  {
   // Not-yet-shown Forms are not in FormCollection and have no native owner
   // from which Dispose(disposing:true) could discover and destroy them.
   Close();throw;
  }
  finally{opening=false;}
 }
 public bool ObservePointer(Point pointer)
 {
  if(!open)return false;
  long dx=Math.Abs((long)pointer.X-openingPointer.X);
  long dy=Math.Abs((long)pointer.Y-openingPointer.Y);
  // 16px radius without integer/SQRT drift.
  if(!armed&&(dx>16||dy>16||dx*dx+dy*dy>256))armed=true;return armed;
 }
 // Reads only our own nine always-on-top windows.
 public Form At(Point pointer)
 {
  if(!ObservePointer(pointer))return null;
  foreach(Form w in Windows)if(!w.IsDisposed&&w.Visible&&w.Bounds.Contains(pointer))return w;
  return null;
 }
 public bool Select(int col,int row)
 {
  if(col<0||col>2||row<0||row>2)throw new ArgumentOutOfRangeException("col/row");
  // Clicks are ignored until the pointer has moved beyond the 16px radius, and while opening or
  // completing.
  if(!open||opening||!armed||completing)return false;
  if(col==1&&row==1){Complete(null,null);return true;}
  // The callback is copied because CloseWindows clears selected before the choice runs.
  Action<int,int> callback=selected;Complete(delegate{callback(col,row);},null);return true;
 }
 // Window closing calls Complete directly.
 public bool Cancel()
 {
  if(!open||opening||completing)return false;
  Complete(null,null);return true;
 }
 void Complete(Action choice,Form alreadyClosed)
 {
  if(!open||completing)return;
  // cancelled is copied for the same reason; completing stays set while callbacks run, so a
  // reentrant close cannot complete twice.
  completing=true;Action cancel=cancelled;
  try{CloseWindows(alreadyClosed);if(choice!=null)choice();else if(cancel!=null)cancel();}
  finally{completing=false;}
 }
 // Leaves the completing/opening flags owned by their active frames so a
 // reentrant child-Form FormClosed can neither invoke the host callback twice
 // nor let ordinary Close clear the user-cancel guard.
 void CloseWindows(Form alreadyClosed)
 {
  open=false;armed=false;selected=null;cancelled=null;
  // The list is cleared before closing, so FormClosed handlers raised by Close see open false and
  // an empty set.
  Form[] all=Windows.ToArray();Windows.Clear();
  foreach(Form w in all)if(w!=alreadyClosed&&!w.IsDisposed&&!w.Disposing){w.Close();w.Dispose();}
 }
 public void Close()
 {
  CloseWindows(null);
 }
 public static Point Destination(Rectangle area,Size size,int col,int row)
 {
  // Same layout as Open but with slack clamped to zero, so a size larger than the area pins to the
  // area's top-left.
  return new Point(area.Left+col*Math.Max(0,area.Width-size.Width)/2,area.Top+row*Math.Max(0,area.Height-size.Height)/2);
 }
 public void Dispose()
 {
  // Later Open calls throw; Close alone leaves the picker reusable.
  if(disposed)return;disposed=true;Close();
 }
}
