using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Keep the toolbar above ordinary apps by re-pinning it as a topmost
/// top-level window.
/// </summary>
sealed class ToolbarTopmostKeeper:IDisposable
{
 /// <summary>
 /// SWP_NOSIZE, SWP_NOMOVE, SWP_NOACTIVATE and SWP_NOOWNERZORDER: change only Z-order, without
 /// activating.
 /// </summary>
 const uint PinFlags=0x0001|0x0002|0x0010|0x0200;
 nint observedForeground;
 Rectangle observedForegroundBounds;
 long displayRecoveryAt,recoveryAt;
 [StructLayout(LayoutKind.Sequential)]struct ForegroundRect
 {
  public int Left;public int Top;public int Right;public int Bottom;
  public Rectangle Bounds{get{return Rectangle.FromLTRB(Left,Top,Right,Bottom);}}
 }
 [DllImport("user32.dll",SetLastError=true)]
 static extern bool SetWindowPos(nint window,nint insertAfter,int x,int y,
  int width,int height,uint flags);
 [DllImport("user32.dll")]
 static extern int GetWindowLong(nint window,int index);
 [DllImport("user32.dll")]
 static extern nint GetForegroundWindow();
 [DllImport("user32.dll")]static extern nint GetTopWindow(nint parent);
 [DllImport("user32.dll")]static extern nint GetWindow(nint window,uint command);
 [DllImport("user32.dll")]
 static extern uint GetWindowThreadProcessId(nint window,out uint process);
 [DllImport("user32.dll")]
 static extern bool GetWindowRect(nint window,out ForegroundRect bounds);
 internal static bool MayRaiseAfterTransition(Rectangle foreground,
  Rectangle monitor,bool sameProcess)
 {
  // When our own surface is foreground, raising is always allowed.
  if(sameProcess)return true;
  if(foreground.Width<=0||foreground.Height<=0||
   monitor.Width<=0||monitor.Height<=0)return false;
  // One physical pixel absorbs driver rounding. Only a window that does not
  // fill its monitor lets the toolbar be raised.
  return foreground.Left>monitor.Left+1 || foreground.Top>monitor.Top+1 ||
   (long)foreground.Right<(long)monitor.Right-1 ||
   (long)foreground.Bottom<(long)monitor.Bottom-1;
 }
 static bool MayRaiseOverForeground(nint foreground,Rectangle bounds)
 {
  if(foreground==IntPtr.Zero)return false;
  uint process;GetWindowThreadProcessId(foreground,out process);
  // Process ids are compared to allow our own windows to be raised over.
  return MayRaiseAfterTransition(bounds,Screen.FromHandle(foreground).Bounds,
   (int)process==System.Diagnostics.Process.GetCurrentProcess().Id);
 }
 static bool CoveredByForeground(Form surface,nint foreground)
 {
  if(foreground==IntPtr.Zero||foreground==surface.Handle)return false;
  // Walk at most 512 windows in Z-order from the top. The toolbar wins when
  // it is found first or when neither window is found.
  nint window=GetTopWindow(IntPtr.Zero);
  // The 512-window cap bounds the cost of each timer tick.
  for(int depth=0;window!=IntPtr.Zero && depth<512;depth++,
   window=GetWindow(window,2 /*GW_HWNDNEXT*/))
  {
   if(window==surface.Handle)return false;
   if(window==foreground)return true;
  }
  return false;
 }
 /// <summary>Defer re-pinning for two seconds after a display change.</summary>
 public void DisplayChanged()
 {
  // Applied as a recovery deadline at the next Refresh.
  displayRecoveryAt=System.Diagnostics.Stopwatch.GetTimestamp()+System.Diagnostics.Stopwatch.Frequency*2L;
 }
 public static void PinIfNeeded(Form surface)
 {
  if(surface.IsDisposed||surface.Disposing||!surface.IsHandleCreated||!surface.Visible)return;
  nint window=surface.Handle;
  // Already topmost: nothing to do.
  if((GetWindowLong(window,-20/*GWL_EXSTYLE*/)&0x00000008/*WS_EX_TOPMOST*/)!=0)
   return;
  // Raise ONLY this separate top-level surface. Do not move the foreground
  // game, set it as our owner, or attach its input queue/thread to us.
  SetWindowPos(window,new IntPtr(-1),0,0,0,0,PinFlags);
 }
 readonly Timer pinTimer=new Timer();readonly Form host;
 readonly Form pointerOverlay;readonly Func<bool> popupOpen;
 bool disposed,queued;
 public ToolbarTopmostKeeper(Form toolbar,Func<bool> hasPopup,Form overlay=null)
 {
  host=toolbar;pointerOverlay=overlay;popupOpen=hasPopup;
  pinTimer.Interval=750;pinTimer.Tick+=OnTimer;
  host.Shown+=OnChanged;host.VisibleChanged+=OnChanged;
  host.Deactivate+=OnChanged;host.Disposed+=OnDisposed;pinTimer.Start();
 }
 bool CanPin()
 {
  return !disposed && !host.IsDisposed && !host.Disposing &&
   host.IsHandleCreated && host.Visible && host.Enabled &&host.WindowState!=FormWindowState.Minimized;
 }
 public void Refresh()
 {
  if(!CanPin())return;
  nint foreground=GetForegroundWindow();
  ForegroundRect bounds=new ForegroundRect();
  bool haveBounds=foreground!=IntPtr.Zero && GetWindowRect(foreground,out bounds);
  if(!haveBounds)bounds=new ForegroundRect();
  // A move or resize of the same foreground window counts as a transition and restarts the grace.
  bool foregroundChanged=foreground!=IntPtr.Zero &&
   (foreground!=observedForeground ||
    (haveBounds && bounds.Bounds!=observedForegroundBounds));
  observedForeground=foreground;
  if(haveBounds)observedForegroundBounds=bounds.Bounds;
  long now=System.Diagnostics.Stopwatch.GetTimestamp();
  if(foregroundChanged)
   recoveryAt=now+System.Diagnostics.Stopwatch.Frequency*2L;
  // A pending display deadline only ever extends the grace, then is consumed.
  if(displayRecoveryAt>recoveryAt)recoveryAt=displayRecoveryAt;
  displayRecoveryAt=0;
  bool inGrace=recoveryAt!=0 && now<recoveryAt;
  // True only for the first Refresh after the deadline passes, as recoveryAt is zeroed here.
  bool restoreAfterGrace=recoveryAt!=0 && !inGrace;
  if(restoreAfterGrace)recoveryAt=0;
  // No re-pin while a popup is open or during the post-transition grace.
  if(!popupOpen() && !inGrace)
   {
    PinIfNeeded(host);
    // Once the grace period ends, raise only over a foreground window that is
    // ours or does not fill its monitor, and that currently covers the toolbar.
    if(restoreAfterGrace && haveBounds &&
     MayRaiseOverForeground(foreground,bounds.Bounds) &&
     CoveredByForeground(host,foreground))
     SetWindowPos(host.Handle,new IntPtr(-1),0,0,0,0,PinFlags);
   }
  // Re-pin the pointer overlay too, outside the grace period.
  if(pointerOverlay!=null && !inGrace)PinIfNeeded(pointerOverlay);
 }
 void OnTimer(object sender,EventArgs e){Refresh();}
 void OnChanged(object sender,EventArgs e)
 {
  // queued coalesces bursts of Shown, VisibleChanged and Deactivate into one Refresh.
  if(queued||!CanPin())return;queued=true;
  try
  {
   MethodInvoker invoke=delegate{queued=false;Refresh();};
   host.BeginInvoke(invoke);
  }
  catch(InvalidOperationException){queued=false;}
 }
 void OnDisposed(object sender,EventArgs e){Dispose();}
 public void Dispose()
 {
  if(disposed)return;disposed=true;pinTimer.Stop();pinTimer.Tick-=OnTimer;
  pinTimer.Dispose();host.Shown-=OnChanged;
  host.VisibleChanged-=OnChanged;host.Deactivate-=OnChanged;
  host.Disposed-=OnDisposed;
 }
}
