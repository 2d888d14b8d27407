using System;

/// <summary>
/// The argument lists that DwellClicker.Run handles as a utility beside the toolbar: the
/// self-test, and each preview switch followed by its image path.
/// </summary>
static class OpenDwellCommandLine
{
 static readonly string[] Previews={"--preview","--preview-light","--preview-settings",
  "--preview-settings-light","--preview-games","--preview-active","--preview-horizontal",
  "--preview-circle","--preview-locked"};
 public static bool IsUtility(string[] args)
 {
  if(args==null||args.Length==0)return false;
  if(args[0]=="--self-test")return args.Length==1;
  if(Array.IndexOf(Previews,args[0])<0)return false;
  // Only the ring preview takes a third argument, the game pointer drawn beside it.
  return args.Length==2||(args.Length==3&&args[0]=="--preview-circle"&&args[2]=="--game-pointer");
 }
}
