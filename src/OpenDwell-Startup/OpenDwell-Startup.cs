/*
 * Works out where Open Dwell keeps its settings, theme, position and log files, and launches the
 * main program, elevated, unless this user already has a copy running. OpenDwellRuntime picks
 * either desktop locations (LocalApplicationData, the executable's folder, the temp folder) or a
 * store layout under the package's LocalState. The store directory is worked out once, lazily,
 * from the native local app data folder and the current package family; a preview directory set
 * through ConfigurePreviewData overrides it. SelfTest checks these path rules.
 * StartupLauncher.Main checks for a per-user mutex and, if none exists, starts OpenDwell.exe with
 * the runas verb.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

public static class OpenDwellRuntime
{
  public const string StartupTaskId = "OpenDwellStartup";
  /// <summary>
  /// Lazy, so the native lookups run only on the first store-layout data path and at most once per
  /// process.
  /// </summary>
  private static readonly Lazy<string> storeDirectory = new Lazy<string>(FindStoreDirectory);
  /// <summary>
  /// Null until ConfigurePreviewData sets it; once set, DataFile uses it ahead of storeDirectory.
  /// </summary>
  private static string previewDirectory;

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  private static extern int GetCurrentPackageFamilyName(ref uint length, System.Text.StringBuilder family);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr path);

  /// <summary>
  /// This build returns a constant false, so NativeCursorEnabled is true and every path below takes
  /// its desktop form.
  /// </summary>
  public static bool IsStoreBuild { get { return false; } }
  public static bool NativeCursorEnabled { get { return !IsStoreBuild; } }
  public static string SettingsPath { get { return DataFile("OpenDwell.settings"); } }
  public static string ThemePath { get { return DataFile("OpenDwell.theme"); } }
  public static string PositionPath { get { return DataFile("OpenDwell.position"); } }
  public static string ErrorLogPath { get { return IsStoreBuild ? DataFile("OpenDwell-error.txt") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-error.txt"); } }
  public static string DiagnosticsEnabledPath { get { return IsStoreBuild ? DataFile("OpenDwell-diagnostics.enabled") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-diagnostics.enabled"); } }
  /// <summary>
  /// On the desktop, the error log and the diagnostics switch sit beside the executable while the
  /// diagnostics log goes to the temp folder; the store layout puts all three in the data
  /// directory.
  /// </summary>
  public static string DiagnosticsLogPath { get { return IsStoreBuild ? DataFile("OpenDwell-diagnostics.txt") : Path.Combine(Path.GetTempPath(), "OpenDwell-diagnostics.txt"); } }

  /// <summary>
  /// Example: on the desktop, SettingsPath is LocalApplicationData joined directly with
  /// "OpenDwell.settings", with no subfolder.
  /// </summary>
  private static string DataFile(string name) { return Path.Combine(IsStoreBuild ? (previewDirectory ?? storeDirectory.Value) : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name); }

  /// <summary>
  /// Has an effect only in the store layout: an imagePath of C:\x\shot.png sends later data paths
  /// to C:\x\PreviewData.
  /// </summary>
  public static void ConfigurePreviewData(string imagePath) {
    if (IsStoreBuild) {
      string root = Path.GetFullPath(imagePath);
      previewDirectory = Path.Combine(Path.GetDirectoryName(root), "PreviewData");
    }
  }

  /// <summary>
  /// Only the store layout creates the parent folder first; desktop writes go straight to File and
  /// expect the folder to exist.
  /// </summary>
  private static void PrepareWrite(string path) { if (IsStoreBuild) { string directory = Path.GetDirectoryName(path); if (!String.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory); } }
  public static void WriteAllLines(string path, string[] contents) { PrepareWrite(path); File.WriteAllLines(path, contents); }
  public static void WriteAllText(string path, string contents) { PrepareWrite(path); File.WriteAllText(path, contents); }
  public static void AppendAllText(string path, string contents) { PrepareWrite(path); File.AppendAllText(path, contents); }

  public static void OpenStartupSettings() {
    ProcessStartInfo info = new ProcessStartInfo("ms-settings:startupapps");
    info.UseShellExecute = true;
    Process.Start(info);
  }

  private static string FindStoreDirectory()
  {
    return ResolveStoreDirectory(NativeLocalAppData(), CurrentPackageFamily());
  }

  // Keep package identity at the data boundary: one family has isolated settings.
  // Tests may supply another OS-resolved directory but not another identity.
  private static string ResolveStoreDirectory(string localAppData, string family)
  {
    // A relative root is rejected so the result cannot resolve against the current directory.
    if (String.IsNullOrEmpty(localAppData) || !Path.IsPathRooted(localAppData))
      throw new InvalidOperationException("A rooted local application data path is required.");
    // Without package identity, a loose run gets its own StorePreview folder and shares no
    // package's data.
    if (String.IsNullOrEmpty(family))
      return Path.Combine(localAppData, "OpenDwell", "StorePreview");
    // The family must be a single path segment; with "." or "..", or any separator, Path.Combine
    // could climb out of Packages, as SelfTest checks with ..\OtherPackage.
    if (family == "." || family == ".." || family.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
        family.IndexOf('\\') >= 0 || family.IndexOf('/') >= 0)
      throw new InvalidOperationException("Invalid package family name.");
    return Path.Combine(localAppData, "Packages", family, "LocalState", "OpenDwell");
  }

  private static string CurrentPackageFamily()
  {
    // The first call passes a null buffer with zero length to ask for the required size; any
    // result except the no-package code and 122 is an error, and the 32768 cap limits the
    // allocation.
    uint length = 0;
    int result = GetCurrentPackageFamilyName(ref length, null);
    if (result == 15700) return null; // APPMODEL_ERROR_NO_PACKAGE: loose desktop run.
    if (result != 122 || length == 0 || length > 32768)
      throw new Win32Exception(result, "Could not determine package identity.");
    System.Text.StringBuilder family = new System.Text.StringBuilder((int)length);
    // This fills a buffer sized from the reported length and must return 0.
    result = GetCurrentPackageFamilyName(ref length, family);
    if (result != 0) throw new Win32Exception(result, "Could not read package identity.");
    if (family.Length == 0) throw new InvalidOperationException("The package family name is empty.");
    return family.ToString();
  }

  private static string NativeLocalAppData()
  {
    Guid id = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
    IntPtr value = IntPtr.Zero;
    try
    {
      // The shell allocates the returned string; the finally block frees it, even when the
      // conversion or the empty-path check throws.
      int result = SHGetKnownFolderPath(ref id, 0x10000, IntPtr.Zero, out value);
      if (result < 0) Marshal.ThrowExceptionForHR(result);
      string path = Marshal.PtrToStringUni(value);
      if (String.IsNullOrEmpty(path)) throw new InvalidOperationException("Local application data is unavailable.");
      return path;
    }
    finally { if (value != IntPtr.Zero) Marshal.FreeCoTaskMem(value); }
  }

  /// <summary>
  /// Works from fixed inputs and writes nothing to disk; Require throws on the first rule that
  /// fails.
  /// </summary>
  public static void SelfTest()
  {
    const string localAppData = @"C:\Users\StoreTest\AppData\Local";
    const string family = "Example.OpenDwell_123456789abcd";
    string packaged = ResolveStoreDirectory(localAppData, family);
    Require(packaged == Path.Combine(localAppData, "Packages", family, "LocalState", "OpenDwell"), "Packaged data must use its own LocalState.");
    Require(ResolveStoreDirectory(localAppData, null) == Path.Combine(localAppData, "OpenDwell", "StorePreview"), "A loose preview must have separate data.");
    bool rejected = false;
    try { ResolveStoreDirectory(localAppData, @"..\OtherPackage"); } catch (InvalidOperationException) { rejected = true; }
    Require(rejected, "Package identity cannot escape its data directory.");
    Require(NativeCursorEnabled != IsStoreBuild, "Only the desktop build may claim the global cursor lease.");
    Require(StartupTaskId == "OpenDwellStartup", "The startup task identity must match the package manifest.");
    // Only the desktop paths are compared here, because the store paths depend on package identity
    // found at run time.
    if (!IsStoreBuild) {
      Require(SettingsPath == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenDwell.settings"), "Desktop preferences path changed.");
      Require(PositionPath == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenDwell.position"), "Desktop position path changed.");
      Require(ErrorLogPath == Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-error.txt"), "Desktop error path changed.");
      Require(DiagnosticsEnabledPath == Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-diagnostics.enabled"), "Desktop diagnostic switch changed.");
      Require(DiagnosticsLogPath == Path.Combine(Path.GetTempPath(), "OpenDwell-diagnostics.txt"), "Desktop diagnostic log path changed.");
    }
  }

  private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("Runtime environment self-test: " + message); }
}

internal class StartupLauncher
{
  [STAThread]
  private static void Main()
  {
    // The name is per session and per user SID, so another user's running copy never blocks this
    // launcher.
    // Mono has no SID for the current user; the user name keeps the name per user there.
    string user;
    try { user = WindowsIdentity.GetCurrent().User.Value; }
    catch (NotImplementedException) { user = Environment.UserName; }
    string mutexName = "Local\\OpenDwell.User." + user;
    try
    {
      // Synchronize rights are enough to learn that the name exists; if it opens, a copy is
      // already running, so the handle is disposed and the launch is skipped.
      using (Mutex.OpenExisting(mutexName, MutexRights.Synchronize))
        return;
    }
    catch (WaitHandleCannotBeOpenedException) { }
    catch (UnauthorizedAccessException) { return; }

    // Looks for the target in the launcher's own folder, not the current directory.
    string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDwell.exe");
    if (!File.Exists(app))
    {
      MessageBox.Show("OpenDwell.exe must be in the same folder as this launcher.", "Open Dwell");
      return;
    }
    try
    {
      ProcessStartInfo info = new ProcessStartInfo(app);
      info.UseShellExecute = true;
      // runas asks for elevation, which needs UseShellExecute set above.
      info.Verb = "runas";
      info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
      Process.Start(info);
    }
    catch (Win32Exception ex)
    {
      // Error 1223 returns silently; any other failure to start is shown to the user.
      if (ex.NativeErrorCode != 1223) MessageBox.Show(ex.Message, "Open Dwell");
    }
  }
}
