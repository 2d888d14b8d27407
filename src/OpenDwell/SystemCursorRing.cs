using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Draws the dwell ring into the global system pointer where the overlay window cannot be seen
/// above the target. The user's pointers always come back: on Restore, on Dispose, and through a
/// watchdog process when this one dies.
/// </summary>
sealed class SystemCursorRing:IDisposable
{
 const uint SetCursors=0x0057;const uint NormalCursor=32512;
 const string WatchdogSwitch="--cursor-watchdog";
 [DllImport("user32.dll",SetLastError=true)]
 static extern nint CreateIconFromResourceEx(byte[] bits,uint size,bool icon,uint version,
  int width,int height,uint flags);
 [DllImport("user32.dll",SetLastError=true)]static extern bool SetSystemCursor(nint cursor,uint id);
 [DllImport("user32.dll",SetLastError=true)]static extern bool DestroyCursor(nint cursor);
 [DllImport("user32.dll",SetLastError=true)]
 static extern bool SystemParametersInfo(uint action,uint parameter,IntPtr value,uint update);
 bool replaced,yielded,disposed;Process watchdog;
 int shownStep,shownRadius;Color shownColor;bool shownOsk;
 /// <summary>
 /// Runs only as "--cursor-watchdog PID": waits for that process to end, then puts the user's
 /// pointers back. Every other argument list returns false at once.
 /// </summary>
 public static bool TryRunWatchdog(string[] args)
 {
  int owner;
  if(args==null||args.Length!=2||args[0]!=WatchdogSwitch||
   !int.TryParse(args[1],NumberStyles.None,CultureInfo.InvariantCulture,out owner))return false;
  // Polling works for any process, not only for a child of this one.
  while(Running(owner))System.Threading.Thread.Sleep(250);
  SystemParametersInfo(SetCursors,0,IntPtr.Zero,0);
  return true;
 }
 static bool Running(int id)
 {
  try{using(Process process=Process.GetProcessById(id))return !process.HasExited;}
  catch(ArgumentException){return false;}
  catch(InvalidOperationException){return false;}
 }
 /// <summary>
 /// Each step spans at least 50 ms of the dwell: 800 ms gives steps of 7 %, 5000 ms steps of 1 %.
 /// </summary>
 internal static int StepPercent(int percent,int delayMs)
 {
  long dwell=Math.Max(1,delayMs);
  int step=(int)Math.Min(100L,(5000L+dwell-1)/dwell);
  return Math.Max(0,Math.Min(100,percent))/step*step;
 }
 /// <summary>
 /// The overlay Indicator's geometry: a box of max(14, radius*2)+12, ink inset 6 px, a 5 px arc
 /// from the top, and the hotspot at the circle's centre. With osk the arrow's tip sits on the
 /// hotspot and the image grows to hold it.
 /// </summary>
 internal static Bitmap Draw(int percent,Color color,int radius,bool osk,out Point hotspot)
 {
  int box=Math.Max(14,radius*2)+12;hotspot=new Point(box/2,box/2);
  var image=new Bitmap(osk?Math.Max(box,hotspot.X+22):box,osk?Math.Max(box,hotspot.Y+28):box,
   PixelFormat.Format32bppArgb);
  using(Graphics graphics=Graphics.FromImage(image))
  {
   graphics.Clear(Color.Transparent);graphics.SmoothingMode=SmoothingMode.AntiAlias;
   if(osk)using(var arrow=new GraphicsPath())
   {
    float x=hotspot.X,y=hotspot.Y;
    arrow.AddPolygon(new[]{new PointF(x,y),new PointF(x,y+20),new PointF(x+5,y+15),
     new PointF(x+10,y+24),new PointF(x+14,y+22),new PointF(x+10,y+14),new PointF(x+19,y+14)});
    using(var outline=new Pen(Color.Black,3f))graphics.DrawPath(outline,arrow);
    graphics.FillPath(Brushes.White,arrow);
    using(var edge=new Pen(Color.Black,1f))graphics.DrawPath(edge,arrow);
   }
   if(percent>0)using(var pen=new Pen(color,5))
    graphics.DrawArc(pen,new Rectangle(6,6,box-12,box-12),-90,percent*3.6f);
  }
  return image;
 }
 /// <summary>
 /// Cursor resource bits for CreateIconFromResourceEx: the hotspot, a BITMAPINFOHEADER of double
 /// height, the BGRA rows bottom-up, then the 1-bit AND mask, set where the image is clear.
 /// </summary>
 internal static byte[] CursorResource(Bitmap image,Point hotspot)
 {
  int width=image.Width,height=image.Height,maskStride=(width+31)/32*4;
  var pixels=new byte[width*height*4];var mask=new byte[maskStride*height];
  BitmapData data=image.LockBits(new Rectangle(0,0,width,height),ImageLockMode.ReadOnly,
   PixelFormat.Format32bppArgb);
  try
  {
   // Format32bppArgb rows are already B, G, R, A in memory; only their order is reversed.
   for(int row=0;row<height;row++)
    Marshal.Copy(IntPtr.Add(data.Scan0,(height-1-row)*data.Stride),pixels,row*width*4,width*4);
  }
  finally{image.UnlockBits(data);}
  for(int i=0;i<width*height;i++)
   if(pixels[i*4+3]==0)mask[i/width*maskStride+i%width/8]|=(byte)(0x80>>(i%width%8));
  using(var stream=new MemoryStream())using(var writer=new BinaryWriter(stream))
  {
   writer.Write((ushort)hotspot.X);writer.Write((ushort)hotspot.Y);
   writer.Write(40);writer.Write(width);writer.Write(height*2);writer.Write((ushort)1);
   writer.Write((ushort)32);writer.Write(0);writer.Write(pixels.Length+mask.Length);
   writer.Write(0);writer.Write(0);writer.Write(0);writer.Write(0);
   writer.Write(pixels);writer.Write(mask);writer.Flush();
   return stream.ToArray();
  }
 }
 bool WatchdogStarted()
 {
  if(watchdog!=null)return true;
  try
  {
   watchdog=Process.Start(new ProcessStartInfo(Application.ExecutablePath,
    WatchdogSwitch+" "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true});
  }
  catch(System.ComponentModel.Win32Exception){watchdog=null;}
  catch(InvalidOperationException){watchdog=null;}
  return watchdog!=null;
 }
 /// <summary>
 /// Sets the ring as the system pointer. The pointer is rebuilt only when the step, colour,
 /// radius or osk changes; false asks the caller to use the overlay window instead.
 /// </summary>
 public bool Show(int percent,Color color,int radius,bool osk,int delayMs)
 {
  if(disposed||yielded||!OpenDwellRuntime.NativeCursorEnabled)return false;
  int step=StepPercent(percent,delayMs);
  if(replaced&&step==shownStep&&color==shownColor&&radius==shownRadius&&osk==shownOsk)return true;
  if(!WatchdogStarted())return false;
  Point hotspot;byte[] resource;
  using(Bitmap image=Draw(step,color,radius,osk,out hotspot))resource=CursorResource(image,hotspot);
  nint cursor=CreateIconFromResourceEx(resource,(uint)resource.Length,false,0x00030000,0,0,0);
  if(cursor==IntPtr.Zero)return false;
  // The system takes ownership of a cursor it accepts; a refused one is still ours to free.
  if(!SetSystemCursor(cursor,NormalCursor)){DestroyCursor(cursor);return false;}
  replaced=true;shownStep=step;shownColor=color;shownRadius=radius;shownOsk=osk;
  return true;
 }
 void PutBack()
 {
  if(replaced)replaced=!SystemParametersInfo(SetCursors,0,IntPtr.Zero,0);
 }
 /// <summary>Puts the user's pointers back if they were replaced, and allows Show again.</summary>
 public void Restore(){yielded=false;PutBack();}
 /// <summary>Puts the user's pointers back; Show refuses until the next Restore.</summary>
 public void YieldToOverlay(){PutBack();yielded=true;}
 public void ClearProgress()
 {
  // At 0 % the dwell time cannot change the step.
  if(replaced)Show(0,shownColor,shownRadius,shownOsk,0);
 }
 public void Dispose()
 {
  if(disposed)return;
  Restore();disposed=true;
  if(watchdog==null)return;
  try{if(!watchdog.HasExited)watchdog.Kill();}
  catch(InvalidOperationException){}
  catch(System.ComponentModel.Win32Exception){}
  watchdog.Dispose();watchdog=null;
 }
 static void Require(bool condition,string message)
 {
  if(!condition)throw new InvalidOperationException("System cursor ring self-test: "+message);
 }
 public static void SelfTest()
 {
  Point hotspot;
  // Radius 15 gives the overlay's 42 px box, its ink 15 px from the centre.
  using(Bitmap idle=Draw(0,Color.White,15,false,out hotspot))
   Require(hotspot==new Point(21,21)&&idle.Width==42&&idle.GetPixel(hotspot.X,6).A==0,
    "an idle ring has no ink at the top of the circle");
  foreach(bool osk in new[]{false,true})
   using(Bitmap half=Draw(50,Color.White,15,osk,out hotspot))
   {
    Require(hotspot==new Point(21,21),"hotspot at the circle's centre");
    Require(half.GetPixel(hotspot.X+15,hotspot.Y).A>0&&half.GetPixel(hotspot.X-15,hotspot.Y).A==0,
     "half progress inks the right side only");
    // Inside the arrow's white body, as the overlay's own self-test samples it.
    Require((half.GetPixel(hotspot.X+3,hotspot.Y+6).A>0)==osk,"the arrow is drawn only with the keyboard");
   }
  byte[] resource;
  using(Bitmap image=Draw(50,Color.White,15,false,out hotspot))resource=CursorResource(image,hotspot);
  Require(BitConverter.ToUInt16(resource,0)==21&&BitConverter.ToInt32(resource,12)==84&&
   resource.Length==4+40+42*42*4+8*42,"cursor resource layout");
  Require(StepPercent(50,800)==49&&StepPercent(6,800)==0&&StepPercent(50,5000)==50&&StepPercent(100,250)==100,
   "each redraw step spans at least 50 ms of the dwell");
  Require(!TryRunWatchdog(new string[0])&&!TryRunWatchdog(new[]{"--self-test"})&&
   !TryRunWatchdog(new[]{WatchdogSwitch})&&!TryRunWatchdog(new[]{WatchdogSwitch,"x"})&&
   !TryRunWatchdog(new[]{WatchdogSwitch,"1","2"}),"the watchdog runs only for its own arguments");
 }
}
