using System;
using System.Drawing;

/// <summary>
/// Keeps a borderless always-on-top tool window inside the clip rectangle.
/// Returns false when the clip area cannot contain it.
/// </summary>
static class ClipToolbarPlacement
{
 public static bool TryLocation(Rectangle clip,Rectangle workingArea,
  Rectangle preferredBounds,out Point destination)
 {
  destination=preferredBounds.Location;
  if(preferredBounds.Width<=0||preferredBounds.Height<=0)return false;
  // Already inside the clip rectangle: keep the preferred location.
  if(clip.Contains(preferredBounds))return true;
  // Intersecting with the working area keeps the toolbar off the taskbar as well.
  Rectangle safe=Rectangle.Intersect(clip,workingArea);
  // Never pretend an area that cannot hold the window is legal.
  if(safe.Width<preferredBounds.Width||safe.Height<preferredBounds.Height)
   return false;
  // Arithmetic in long so Left+Width cannot overflow at extreme coordinates.
  long maxLeft=(long)safe.Left+safe.Width-preferredBounds.Width;
  long maxTop=(long)safe.Top+safe.Height-preferredBounds.Height;
  destination=new Point(
   (int)Math.Max(safe.Left,Math.Min(maxLeft,preferredBounds.Left)),
   (int)Math.Max(safe.Top,Math.Min(maxTop,preferredBounds.Top)));
  return true;
 }
}
