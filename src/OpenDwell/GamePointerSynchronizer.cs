/*
 * Decides whether and when to forward the pointer to a foreground game as a normalized absolute
 * coordinate pair. ShouldSync folds the caller's state flags into the allowed gate. TrySync then
 * requires the point to lie inside the virtual desktop, skips repeats of the last delivered point
 * and window, and after a failed send blocks attempts for 250 units of the caller's clock
 * (milliseconds in the self-test). The instance keeps the last delivered point, the window and the
 * retry deadline, so one instance serves one stream of calls. SelfTest checks these rules and
 * throws InvalidOperationException at the first one that breaks.
 */
using System;

using System.Collections.Generic;using System.Drawing;
/// <summary>
/// Opt-in bridge that sends a movement-only, absolute pointer packet to a
/// foreground game while our own surfaces are not involved.
/// </summary>
sealed class GamePointerSynchronizer
{
 public const uint MoveInputFlags=1u|0x2000u|0x4000u|0x8000u;
 bool hasLastPosition;Point lastPosition;nint lastWindow;long nextAttemptAt;
 public static bool ShouldSync(bool enabled,bool knownGame,IntPtr foregroundRoot,
  nint pointerRoot,bool own,bool osk,bool physicalHeld,bool pulseRunning)
 {
  // The foreground and pointer roots must be nonzero and equal. Any own surface, on-screen
  // keyboard, held physical button or running pulse blocks syncing.
  return enabled && knownGame && foregroundRoot!=IntPtr.Zero && foregroundRoot==pointerRoot &&
   !own && !osk && !physicalHeld && !pulseRunning;
 }
 /// <summary>Windows normalized-absolute 0..65535 coordinate for a pixel.</summary>
 public static int NormalizePixel(int pixel,int origin,int extent)
 {
  if(extent<=0)throw new ArgumentOutOfRangeException("extent");
  // The offset is clamped into 0..extent-1, and long arithmetic keeps extreme coordinates from
  // overflowing.
  long local=Math.Max(0,Math.Min(extent-1L,(long)pixel-origin));
  // Select the containing source pixel deterministically, including its own
  // exclusive edge, then encode the centre of that source pixel. Proportional
  // half-up pixel/extent*65536 can select an adjacent pixel at a boundary.
  long normalized=((local*2+1)*65536)/(2*extent);
  // Example: pixel 0 with origin -1920 and extent 3840 gives local 1920, then (3841*65536)/7680 =
  // 32776, which maps back to 1920.
  return (int)Math.Max(0,Math.Min(65535,normalized));
 }
 public bool TrySync(bool allowed,Point point,Rectangle virtualDesktop,IntPtr root,
  long now,Func<int,int,bool> send)
 {
  // Bounds are half-open, so the Right and Bottom edges fall outside. The long casts stop
  // Left+Width from overflowing.
  bool inVirtual=virtualDesktop.Width>0 && virtualDesktop.Height>0 &&
   (long)point.X>=virtualDesktop.Left && point.X<(long)virtualDesktop.Left+virtualDesktop.Width &&
   (long)point.Y>=virtualDesktop.Top && point.Y<(long)virtualDesktop.Top+virtualDesktop.Height;
  if(!allowed || root==IntPtr.Zero || !inVirtual)
  {
   // Force the next eligible entry to send even for an identical coordinate.
   hasLastPosition=false;return false;
  }
  // Rate-limit retries after a failed send.
  if(now<nextAttemptAt)return false;
  // Only the last successful point and window suppress a send, so moving to another window resends
  // the same point.
  if(hasLastPosition && point==lastPosition && root==lastWindow)return false;
  if(send==null)throw new ArgumentNullException("send");
  bool delivered;
  try{delivered=send(NormalizePixel(point.X,virtualDesktop.Left,virtualDesktop.Width),
   NormalizePixel(point.Y,virtualDesktop.Top,virtualDesktop.Height));}
  catch{delivered=false;}
  if(delivered)
  {
   hasLastPosition=true;lastPosition=point;lastWindow=root;nextAttemptAt=0;
  }
  else
  {
   hasLastPosition=false;
   // The deadline saturates instead of wrapping near Int64.MaxValue. Clearing the last position
   // lets the retry resend an unchanged point.
   nextAttemptAt=now>Int64.MaxValue-250L?Int64.MaxValue:now+250L;
  }
  return delivered;
 }
 static void Require(bool condition,string message)
 {
  if(!condition)throw new InvalidOperationException("Game pointer synchronization self-test: "+message);
 }
 public static void SelfTest()
 {
  var desktop=new Rectangle(-1920,-1080,3840,2160);
  var points=new Point[]{new Point(-1920,-1080),new Point(1919,1079),
   new Point(-1,-1),new Point(0,0),new Point(1100,550)};
  foreach(var point in points)
  {
   int nx=NormalizePixel(point.X,desktop.Left,desktop.Width);
   int ny=NormalizePixel(point.Y,desktop.Top,desktop.Height);
   Require(nx>=0 && nx<=65535 && ny>=0 && ny<=65535,"normalized range");
   // Truncating nx*width/65536 must give back the original offset, which shows that each encoded
   // value lands inside its source pixel.
   Require(desktop.Left+(long)nx*desktop.Width/65536==point.X &&
    desktop.Top+(long)ny*desktop.Height/65536==point.Y,"exact pixel-centre inverse including negative coordinates and edges");
  }
  // With extent 1, local is 0, so the result is 65536/2 = 32768.
  Require(NormalizePixel(7,7,1)==32768,"single-pixel centre");
  Require(NormalizePixel(0,0,65536)==0 && NormalizePixel(65535,0,65536)==65535,
   "full absolute-coordinate domain");
  Require(MoveInputFlags==57345,"movement-only flags");
  nint root=new IntPtr(1),other=new IntPtr(2);
  Require(ShouldSync(true,true,root,root,false,false,false,false),"eligible foreground game");
  Require(!ShouldSync(false,true,root,root,false,false,false,false) && !ShouldSync(true,false,root,root,false,false,false,false),
   "power and known-game filters");
  Require(!ShouldSync(true,true,IntPtr.Zero,IntPtr.Zero,false,false,false,false) &&
   !ShouldSync(true,true,root,other,false,false,false,false),"nonzero matching roots");
  Require(!ShouldSync(true,true,root,root,true,false,false,false) &&
   !ShouldSync(true,true,root,root,false,true,false,false),"own toolbar and OSK exclusions");
  Require(!ShouldSync(true,true,root,root,false,false,true,false) &&
   !ShouldSync(true,true,root,root,false,false,false,true),"held-button and active finite-pulse exclusions");
  var sent=new List<Point>();Func<int,int,bool> intercept=delegate(int x,int y)
  {sent.Add(new Point(x,y));return true;};
  var sync=new GamePointerSynchronizer();
  var a=new Point(500,400);var b=new Point(501,400);
  Require(!sync.TrySync(false,a,desktop,root,0,intercept) && sent.Count==0,"ineligible state does not send");
  Require(sync.TrySync(true,a,desktop,root,0,intercept) && sent.Count==1,"first eligible position");
  Require(!sync.TrySync(true,a,desktop,root,20,intercept) && sent.Count==1,"duplicate suppression");
  Require(sync.TrySync(true,b,desktop,root,40,intercept) && sent.Count==2,"position change");
  Require(sync.TrySync(true,b,desktop,other,60,intercept) && sent.Count==3,"window change");
  // The ineligible call clears the last position, so the unchanged point and window are sent
  // again.
  Require(!sync.TrySync(false,b,desktop,other,80,intercept) && sync.TrySync(true,b,desktop,other,100,intercept) && sent.Count==4,
   "re-entry refreshes unchanged position");
  Require(!sync.TrySync(true,new Point(desktop.Right,0),desktop,other,120,intercept) && sent.Count==4,
   "outside-desktop point is never forwarded");
  int attempts=0;bool accept=false;Point latest=Point.Empty;
  var failing=new GamePointerSynchronizer();
  Func<int,int,bool> fail=delegate(int x,int y){attempts++;latest=new Point(x,y);return accept;};
  Require(!failing.TrySync(true,a,desktop,root,1000,fail) && attempts==1,"initial failure");
  // The failure at 1000 sets the deadline to 1250, so even a new point is refused at 1100.
  Require(!failing.TrySync(true,b,desktop,root,1100,fail) && attempts==1,"failure cooldown despite motion");
  failing.TrySync(false,b,desktop,root,1200,fail);
  // An ineligible call clears the last position but leaves the retry deadline in place.
  Require(!failing.TrySync(true,b,desktop,root,1249,fail) && attempts==1,"failure cooldown survives brief re-entry");
  accept=true;
  Require(failing.TrySync(true,b,desktop,root,1250,fail) && attempts==2,"retry after250 milliseconds");
  Require(latest==new Point(NormalizePixel(b.X,desktop.Left,desktop.Width),NormalizePixel(b.Y,desktop.Top,desktop.Height)),
   "retry uses current position, never stale failed coordinates");
  // After a successful retry the point is recorded again, so a repeat at 1270 is suppressed.
  Require(!failing.TrySync(true,b,desktop,root,1270,fail) && attempts==2,"successful retry restores duplicate suppression");
 }
}
