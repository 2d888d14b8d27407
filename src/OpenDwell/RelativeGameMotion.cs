using System;

/// <summary>
/// Bounded relative movement accumulator. The caller supplies low-level mouse
/// deltas and filters out its own synthetic input; this class never injects
/// input. Accumulation is saturated—never wrapped or unbounded.
/// </summary>
sealed class RelativeGameMotion
{
 /// <summary>
 /// Limit stays int.MaxValue so squares of both axes sum within long: 2*(2^31)^2 is 2^63, under
 /// long's range only because each term is below it.
 /// </summary>
 const long Limit=int.MaxValue;
 long netX,netY;
 static long Clamp(long value){return Math.Max(-Limit,Math.Min(Limit,value));}
 public void Add(int dx,int dy)
 {
  // dx/dy are already LowLevelMouseProc's next-minus-previous relative
  // displacement. Net addition cancels jitter; never add raw packet distances.
  netX=Clamp(netX+dx);netY=Clamp(netY+dy);
 }
 public void Reset(){netX=0;netY=0;}
 /// <summary>
 /// Returns true once when the net displacement leaves the radius.
 /// Any consumed motion clears counters.
 /// </summary>
 public bool Consume(int radius)
 {
  // A negative radius acts as zero, so any nonzero motion crosses.
  long threshold=Math.Max(0,radius);
  // Inclusive boundary: net (15,0) with radius 15 does not cross, (16,0) does.
  if(netX*netX+netY*netY<=threshold*threshold)return false;
  Reset();return true;
 }
 static void Require(bool condition,string message)
 {
  if(!condition)throw new InvalidOperationException("Relative game motion self-test: "+message);
 }
 public static void SelfTest()
 {
  var motion=new RelativeGameMotion();
  for(int i=0;i<200;i++){motion.Add(3,-2);
   Require(!motion.Consume(15),"small displacement must not rearm");
   motion.Add(-3,2);Require(!motion.Consume(15),
    "back-and-forth jitter must cancel rather than accumulate path length");}
  // Fifteen pixels on the X axis is still inside this inclusive radius.
  motion.Add(15,0);Require(!motion.Consume(15),"exact tolerance boundary");
  motion.Add(1,0);Require(motion.Consume(15) && !motion.Consume(15),
   "threshold crossing consumes once and clears net displacement");
  // A symmetric diagonal must cross once; rounding magnitude cannot be used.
  motion.Add(9,-12);Require(!motion.Consume(15),"diagonal tolerance boundary");
  motion.Add(1,0);Require(motion.Consume(15),"diagonal distance beyond tolerance");
  // Negative movement counts by its magnitude.
  motion.Add(-16,0);Require(motion.Consume(15),"negative direction movement");
  // Synthetic identity is caller-scoped; this abstraction never creates events.
  motion.Add(14,0);
  uint ownTag=0x4F444D53u;
  Action<int,int,uint> hookFilter=delegate(int dx,int dy,uint tag)
  {
   if(tag!=ownTag)motion.Add(dx,dy);
  };
  // A tagged synthetic move must not move or clear the pre-existing motion.
  hookFilter(int.MaxValue,int.MinValue,ownTag);
  Require(!motion.Consume(15),"caller filters its tagged synthetic moves without clearing real motion");
  hookFilter(2,0,0);
  Require(motion.Consume(15),"real motion continues across ignored synthetic packets");
  motion.Add(100,100);motion.Reset();Require(!motion.Consume(15),
   "explicit reset discards outside-game or stale movement");
  motion.Add(16,0);Require(motion.Consume(15),"eligible game consumes genuine movement");
  // Repeated high-speed packets saturate rather than wrapping into bogus motion.
  for(int i=0;i<1000;i++)motion.Add(int.MaxValue,0);
  Require(!motion.Consume(int.MaxValue),"positive saturation does not overflow");
  motion.Add(0,1);Require(motion.Consume(int.MaxValue),"squared distance remains safe at accumulator limit");
  motion.Add(int.MinValue,int.MinValue);
  Require(motion.Consume(int.MaxValue),"negative saturation and two-axis distance remain safe");
 }
}
