/*
 * Runs an always-on-top, non-activating dwell-click toolbar for Windows. A 20 ms timer polls the
 * pointer, and once it has stayed within a tolerance for the set dwell time, the code either
 * activates the toolbar or settings control under it or sends a mouse click to the window beneath.
 * Tick drives each poll in a fixed order: keep the toolbar inside any cursor clip, maintain a held
 * Right button, react to foreground changes, advance the pending press in MousePulse, and only
 * then count the dwell and pick a target. The mode, the lock, the latch, the anchor and the press
 * in pulse are shared by the mode buttons, the timer and the input paths, so changes go through
 * SelectMode, Toggle, Release or ResetDwell. Settings, theme and toolbar position are stored in
 * files through OpenDwellRuntime, and Main also offers self-test and screenshot preview modes that
 * reuse the same form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Only the mouse member of the Win32 INPUT union is declared, so type 0 (mouse) is the only kind
/// this struct sends. The self-test requires its marshalled size to be 40 bytes in a 64-bit process
/// and 28 in a 32-bit one, because that size is passed to SendInput.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct INPUT { public uint type; public MOUSEINPUT mi; }
/// <summary>
/// The field order follows the Win32 MOUSEINPUT layout: dx, dy, mouseData, dwFlags, time and
/// dwExtraInfo. Click paths fill only flags; the pointer-synchronization move also fills x, y and
/// extra.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int x; public int y; public uint data; public uint flags; public uint time; public UIntPtr extra; }
/// <summary>
/// Matches RAWINPUTDEVICE: usage page, usage, registration flags and the window that receives
/// WM_INPUT.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct RAWINPUTDEVICE { public ushort page; public ushort usage; public uint flags; public IntPtr target; }
/// <summary>
/// Same layout as a Win32 RECT, with exclusive right and bottom edges. It is reused for the cursor
/// clip, window rectangles and DWM frame bounds.
/// </summary>
[StructLayout(LayoutKind.Sequential)] struct CursorClip { public int Left; public int Top; public int Right; public int Bottom; }
/// <summary>
/// The form is both the toolbar window and the controller. It owns every setting control, both
/// popups, the overlay ring and the press state, and its timer handler decides every click.
/// </summary>
class DwellClicker : Form {
    const bool GameModeAlways=true;
    /// <summary>
    /// Per-user startup key. The settings checkbox adds or deletes the value named OpenDwell here,
    /// and the presence of that value alone decides whether the box starts checked.
    /// </summary>
    const string RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    [DllImport("user32.dll", SetLastError=true)] static extern uint SendInput(uint n, INPUT[] input, int size);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint x, uint y, uint data, UIntPtr extra);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool ReleaseCapture(); [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr wp,IntPtr lp);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flags);
    [DllImport("user32.dll")] static extern bool GetClipCursor(out CursorClip rect);
    [DllImport("user32.dll")] static extern bool GetPhysicalCursorPos(out Point point);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPhysicalPoint(Point point);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsProcessDPIAware();
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out CursorClip rect, int size);
    [DllImport("user32.dll", SetLastError=true)] static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll")] static extern uint GetRawInputData(IntPtr h, uint command, [Out] byte[] bytes, ref uint size, uint header);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out CursorClip rectangle);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll")] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll")] static extern bool GetTokenInformation(IntPtr token, int info, out int value, int size, out int needed);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int length);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string className, string title);
    /// <summary>
    /// Read once when the type initializes; together with IsAdministrator it decides whether Tick
    /// warns that input to the On-Screen Keyboard may be rejected.
    /// </summary>
    static readonly bool inputUiAccess=ReadUiAccess();
    /// <summary>
    /// ThrowException mode lets UI-thread exceptions propagate out of Application.Run instead of
    /// showing the WinForms error dialog. They then reach the catch below, which writes the text to
    /// the error log and sets exit code 10. A failure while writing that log is swallowed, so the
    /// exit code is still set.
    /// </summary>
    [STAThread] static void Main(string[] args) {
        try {
            // When the watchdog path handles the arguments, the process does nothing else, not
            // even the single-instance check.
            if (SystemCursorRing.TryRunWatchdog(args)) return;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            RunSingleInstance(args);
        } catch (Exception e) { try { OpenDwellRuntime.WriteAllText(OpenDwellRuntime.ErrorLogPath, e.ToString()); } catch {} Environment.ExitCode=10; }}
    /// <summary>
    /// Any argument bypasses the per-user mutex. Arguments that IsUtility rejects end the process
    /// with exit code 11 before any window is created.
    /// </summary>
    static void RunSingleInstance(string[] args) {
        // The explicit self-test is an isolated utility and may run beside the normal app.
        if (args.Length>0) {
            if (!OpenDwellCommandLine.IsUtility(args)) { Environment.ExitCode=11; return; }
            Run(args); return;
        }
        bool owner;
        // Per-user name: each signed-in user gets a separate instance.
        // Mono has no SID for the current user; the user name keeps the name per user there.
        string user; try { user=WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { user=Environment.UserName; }
        // The Local prefix limits the mutex to the current session, and the user suffix keeps
        // users within that session apart.
        string mutexName="Local\\OpenDwell.User."+user;
        System.Threading.Mutex mutex;
        // With initiallyOwned true, the mutex is acquired only when owner comes back true.
        // Otherwise another instance for this user holds it, and this process exits quietly.
        try { mutex=new System.Threading.Mutex(true, mutexName, out owner); }
        catch (UnauthorizedAccessException) {
            // The Store build may be refused the mutex; it then steps aside instead of aborting.
            if (OpenDwellRuntime.IsStoreBuild) return;
            // Outside the Store build, a refused mutex is rethrown and ends up in Main's error
            // log.
            throw;
        }
        using (mutex) {
            if (!owner) return;
            // ReleaseMutex runs in finally on the thread that acquired the mutex, because only the
            // owning thread may release it; the using block then closes the handle.
            try { Run(args); } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// DPI awareness is declared before any window exists. Cursor.Position, WindowFromPoint and
    /// form bounds then all use the same physical pixels that the ring placement and clip checks
    /// compare.
    /// </summary>
    static void Run(string[] args) {
        SetProcessDPIAware(); Application.EnableVisualStyles();
        // Each check ends the process through Environment.Exit with its own code, so a failing run
        // names the stage: 1 struct size, 5 to 7 placement, 9 raw registration, 8 button count, 2
        // to 4 the Start/Stop toggle. Exceptions reach Main and give code 10.
        if (args.Length>0 && args[0]=="--self-test") {
            GamePointerSynchronizer.SelfTest();
            RelativeGameMotion.SelfTest();
            SystemCursorRing.SelfTest();
            if (Marshal.SizeOf(typeof(INPUT))!=(IntPtr.Size==8?40:28)) Environment.Exit(1);
            using (var app=new DwellClicker()) {
                // The timer is stopped so Tick cannot change mode, latch or press state while the
                // checks drive them directly.
                app.timer.Stop();
                app.SelfTestForegroundRearm();
                // This work area lies left of the primary monitor, at negative X, and every picker
                // cell is checked against it. For row 2 the toolbar bottom must land exactly on
                // 40+1040=1080, and for column 0 its left edge must land on -1920.
                var work=new Rectangle(-1920,40,1920,1040);
                for (int row=0; row<3; row++)
                    for (int column=0; column<3; column++) {
                        Point place=PositionPicker.Destination(work,app.Size,column,row);
                        if (!work.Contains(new Rectangle(place,app.Size))) Environment.Exit(5);
                        if (column==0 && place.X!=work.Left) Environment.Exit(6);
                        if (row==2 && place.Y+app.Height!=work.Bottom) Environment.Exit(7);
                    }
                // Creating the handle registers raw input; a skipped registration must fail the self-test.
                IntPtr probe=app.Handle;
                if (!app.rawRegistered) Environment.Exit(9);
                // Eight controls are expected: Start, the four mode buttons, OSK, Settings and
                // Close.
                if (app.toolbar.Controls.Count!=8) Environment.Exit(8);
                if (app.enabled || app.pause.Text!="Start") Environment.Exit(2);
                app.Toggle();
                if (!app.enabled || app.pause.Text!="Stop") Environment.Exit(3);
                app.Toggle();
                // After the second Toggle the form must be off again, with no drag and no press
                // left in pulse. This shows that Toggle's Release leaves nothing held.
                if (app.enabled || app.pause.Text!="Start" || app.drag || app.pulse.Busy) Environment.Exit(4);
            }
            return;
        }
        // args[1] is both handed to ConfigurePreviewData and used as the output image path. The
        // first argument picks which window is captured and in which state.
        if (args.Length>1 && (args[0]=="--preview" || args[0]=="--preview-light" || args[0]=="--preview-settings-light" || args[0]=="--preview-settings" || args[0]=="--preview-games" || args[0]=="--preview-active" || args[0]=="--preview-horizontal" || args[0]=="--preview-circle" || args[0]=="--preview-locked")) {
            OpenDwellRuntime.ConfigurePreviewData(args[1]);
            using (DwellClicker app=new DwellClicker()) { app.timer.Stop();
                if (args[0]=="--preview-light" || args[0]=="--preview-settings-light") { app.lightTheme=true; app.ApplyTheme(); }
                if (app.topmostKeeper!=null) app.topmostKeeper.Dispose();
                if (args[0]=="--preview-active") app.Toggle();
                // Selecting Right twice locks it, so the capture shows the lock tab on a selected,
                // active Right button in the wide layout.
                if (args[0]=="--preview-locked") { app.ApplyOrientation(true); app.SelectMode("Right"); app.SelectMode("Right"); app.Toggle(); }
                if (args[0]=="--preview-horizontal") { app.ApplyOrientation(true); app.Toggle(); }
                app.Show(); app.PerformLayout();
                if (args[0]=="--preview-circle") {
                    if (args.Length>2 && args[2]=="--game-pointer") {
                        var pointer=new Point(200,200);
                        // With the 42x42 frame centered on (200,200), the circle's top-left is
                        // (179,179), and SetFrame adds the drawn arrow at the hotspot.
                        app.ring.SetFrame(new Rectangle(DwellClicker.CenteredCirclePosition(new Size(42,42),pointer),new Size(42,42)),pointer,true);
                    }
                    app.ring.Value=50; app.ring.Show();
                }
                if (args[0]=="--preview-settings" || args[0]=="--preview-settings-light") app.settings.Show(app);
                if (args[0]=="--preview-games") app.gameSettings.Show(app);
                // DoEvents lets pending layout and paint messages run before DrawToBitmap copies
                // the window.
                Application.DoEvents();
                Form capture = args[0]=="--preview-circle"?app.ring:args[0]=="--preview-games"?app.gameSettings:(args[0]=="--preview-settings" || args[0]=="--preview-settings-light"?app.settings:app);
                using (var image=new Bitmap(capture.Width,capture.Height)) { capture.DrawToBitmap(image,new Rectangle(0,0,capture.Width,capture.Height));
                    // The ring's background is its transparency key color, so making that color
                    // transparent leaves only the arc and arrow in the saved image.
                    if (args[0]=="--preview-circle") image.MakeTransparent(app.ring.TransparencyKey);
                    image.Save(args[1]); }
        }
            return;
        }
        // Release runs in an inner try so that nativePointerRing is disposed even if releasing the
        // buttons throws after the message loop ends.
        using (var app = new DwellClicker()) {
            try { Application.Run(app); }
            finally { try { app.Release(); } finally { app.nativePointerRing.Dispose(); } }
    }}
    /// <summary>
    /// anchor is where the current dwell is measured from, and since is the clock time it started.
    /// clickPoint and clickWindow hold the place and root window of the last foreign click. latched
    /// blocks a new countdown after a completed dwell until the pointer leaves the tolerance.
    /// </summary>
    Timer timer=new Timer(); Stopwatch clock=Stopwatch.StartNew(); Point anchor;Point clickPoint;long since;bool enabled,latched;string mode="Left";Control hovered,clickedControl;
    /// <summary>
    /// Dwell stays disarmed until the pointer moves more than movementToArm pixels from
    /// launchPointer. A pointer resting at startup, or on a just-used control, therefore cannot
    /// click at once; 16 px is the start value.
    /// </summary>
    bool awaitingMovement=true; Point launchPointer=Cursor.Position; int movementToArm=16;
    // One-use workflow: Right/Double/Drag may be selected twice to remain locked. Left unlocks.
    string lockedMode; CheckBox repeat=new CheckBox(),snap=new CheckBox(),visual=new CheckBox(); bool soundEnabled=true; bool settingsReady;
    /// <summary>
    /// These NumericUpDown controls are never placed on a form. They hold the values, enforce the
    /// ranges and raise ValueChanged for the sliders and −/+ buttons that edit them.
    /// </summary>
    NumericUpDown delay=new NumericUpDown(),radius=new NumericUpDown(),hold=new NumericUpDown();
    /// <summary>
    /// config is the settings file path; ring is the click-through overlay that shows dwell
    /// progress at the pointer.
    /// </summary>
    Label status=new Label(); ProgressBar progress=new ProgressBar(); Button pause; Indicator ring=new Indicator(); string config=OpenDwellRuntime.SettingsPath;
    SystemCursorRing nativePointerRing = new SystemCursorRing();
    ToolbarTopmostKeeper topmostKeeper;
    /// <summary>
    /// unclippedLocation keeps the user's own toolbar position while a cursor clip has moved the
    /// toolbar. movingToolbar and placingToolbar suppress saving and dwell while the location is
    /// being changed by code or by the move loop.
    /// </summary>
    FlowLayoutPanel toolbar; Label grip; bool horizontal; bool movingToolbar, placingToolbar; Point? unclippedLocation;
    string dockEdge="None"; Form settings; PositionPicker positions=new PositionPicker(); Timer positionSaveTimer=new Timer();
    bool positionReady; string positionFile=OpenDwellRuntime.PositionPath;
    Button soundButton, darkThemeButton, lightThemeButton; bool lightTheme;
    /// <summary>
    /// circleColorIndex indexes both of these parallel arrays and is persisted, so the two arrays
    /// must keep the same length and order.
    /// </summary>
    static readonly Color[] CircleColors={Color.White, Color.FromArgb(74,232,125), Color.FromArgb(72,185,255), Color.FromArgb(255,215,64), Color.FromArgb(255,115,190)};
    static readonly string[] CircleColorNames={"White","Green","Blue","Yellow","Pink"};
    /// <summary>
    /// The swatch buttons keep their own colors; ApplyThemeTo skips any button found in this list.
    /// </summary>
    readonly List<Button> circleColorButtons=new List<Button>(); int circleColorIndex; Panel targetPreview;
    /// <summary>
    /// supportedGameRoot, supportedGameProcess and supportedGame form a one-entry cache for
    /// IsSystemMouseGame.
    /// </summary>
    CheckBox rawMotion=new CheckBox(),hideGameCircle=new CheckBox(),legacy=new CheckBox(),syncGame=new CheckBox(); GamePointerSynchronizer gamePointerSync=new GamePointerSynchronizer(); RelativeGameMotion relativeGameMotion=new RelativeGameMotion(); IntPtr supportedGameRoot; uint supportedGameProcess; bool supportedGame;
    /// <summary>
    /// gameSyncBlocked records whether SendInput refused the last synchronization move.
    /// </summary>
    bool gameSyncBlocked; NumericUpDown doubleGap=new NumericUpDown(); Form gameSettings;
    MousePulse pulse=new MousePulse();
    /// <summary>
    /// drag has no storage of its own; it reports whether pulse holds a drag. rawMoved is set by
    /// ObserveRaw and cleared when Tick or the right-hold code reads it, and rawBuffer receives
    /// each WM_INPUT record.
    /// </summary>
    bool drag{get{return pulse.Dragging;}} bool rawMoved; bool rawRegistered; byte[] rawBuffer=new byte[256];
    /// <summary>
    /// absoluteRaw is the last absolute raw position, so an absolute device counts as moving only
    /// when its report changes. lastForeground is the last root handled by ObserveForegroundChange.
    /// </summary>
    Point? absoluteRaw; IntPtr lastForeground; IntPtr clickWindow;
    /// <summary>
    /// A non-empty inputError replaces the status text until Toggle or a game option change clears
    /// it.
    /// </summary>
    string inputError="";
    // Syberia Remastered keeps Windows' cursor restricted to the game window and lets its
    // own camera rotate the drawn cursor. A locked Right click therefore becomes a held Right
    // button while the pointer remains inside that same window.
    IntPtr rightHoldRoot; uint rightHoldProcess; bool rightHoldGame;
    /// <summary>
    /// The still timer and anchor used to end a held Right once the pointer has rested for one
    /// dwell time.
    /// </summary>
    long rightHoldStillSince; Point rightHoldAnchor;
    // Cache the identity of the root under the pointer so every mouse poll does not
    // inspect its process.
    IntPtr oskRoot; uint oskProcess; bool oskRootMatches;
    /// <summary>
    /// DiagnosticDuration is 30*60*1000 = 1,800,000 ms of the app's own clock; after that, no
    /// diagnostic lines are written at all.
    /// </summary>
    bool diagnostics; long nextDiagnosticsCheck; long nextDiagnostic; long nextMoveDiagnostic; int diagnosticResets; string diagnosticReason="startup"; string diagnosticTarget="none"; bool diagnosticStarted; bool diagnosticOwnRoot; const long DiagnosticDuration=30L*60*1000;
    /// <summary>
    /// File.Exists runs at most once per second. For example, creating the flag file turns logging
    /// on within about one second without a restart, and deleting it turns logging off again.
    /// </summary>
    bool DiagnosticsEnabled { get { long now=clock.ElapsedMilliseconds; if (now>=nextDiagnosticsCheck) { diagnostics=File.Exists(OpenDwellRuntime.DiagnosticsEnabledPath); nextDiagnosticsCheck=now+1000; } return diagnostics; } }
    /// <summary>
    /// Only button captions, with line breaks flattened to spaces, or control type names reach the
    /// log.
    /// </summary>
    static string OwnControlName(Control control) { if (control==null) return "none"; if (control is ButtonBase) return control.Text.Replace("\r"," ").Replace("\n"," "); return control.GetType().Name; }
    /// <summary>
    /// Writing an input line sets nextDiagnostic to zero, so the next TraceDwell call logs the
    /// dwell state right after the input instead of waiting out its 250 ms throttle.
    /// </summary>
    void TraceMouseInput(uint flags, bool accepted, bool legacyInput) {
        if (!DiagnosticsEnabled || clock.ElapsedMilliseconds>DiagnosticDuration) return;
        // The synchronized move's entries are throttled to one per 250 ms.
        if (flags==GamePointerSynchronizer.MoveInputFlags) { long now=clock.ElapsedMilliseconds; if (now<nextMoveDiagnostic) return; nextMoveDiagnostic=now+250; }
        // Logging failures are ignored, so a locked or missing log file cannot interrupt sending
        // input.
        try { OpenDwellRuntime.AppendAllText(OpenDwellRuntime.DiagnosticsLogPath,DateTime.UtcNow.ToString("o")+" mouseFlags="+flags+" accepted="+accepted+" legacy="+legacyInput+"\r\n"); } catch {}
        nextDiagnostic=0;
    }
    void TraceDwell(string phase, int percent) {
        // Temporary toggle contains states only: no window titles, screen pixels or keystrokes.
        long now=clock.ElapsedMilliseconds; if (!DiagnosticsEnabled || now<nextDiagnostic) return;
        // The elapsed-time cap is checked after the enable flag, so the file check still runs on
        // its one-second schedule.
        if (now>DiagnosticDuration) return;
        nextDiagnostic=now+250;
        try { string log=OpenDwellRuntime.DiagnosticsLogPath;
            if (!diagnosticStarted) {
                // The first entry overwrites any earlier log with a header, and later lines
                // append, so each run starts a fresh file.
                OpenDwellRuntime.WriteAllText(log,"OpenDwell temporary diagnostics: states only, no window titles or screen content.\r\nDpiAware="+IsProcessDPIAware()+" windowDpi="+GetDpiForWindow(Handle)+" managedScreen="+Screen.FromControl(this).Bounds.Width+","+Screen.FromControl(this).Bounds.Height+"\r\n");
                diagnosticStarted=true;
            }
            Point pointAbsolute=Cursor.Position;
            CursorClip clipAbsolute; bool clipped=GetClipCursor(out clipAbsolute);
            // The clip rectangle is logged relative to the toolbar's top-left corner as x, y,
            // width and height, or as unavailable when GetClipCursor fails.
            string clipRel=clipped?(clipAbsolute.Left-Left)+","+(clipAbsolute.Top-Top)+","+(clipAbsolute.Right-clipAbsolute.Left)+","+(clipAbsolute.Bottom-clipAbsolute.Top):"unavailable";
            Point physicalAbsolute; CursorClip visibleAbsolute; string physicalRel="unavailable";
            // DWM attribute 9 is the extended frame bounds, and 16 is the RECT size. The physical
            // cursor position is logged relative to that visible frame, together with whether our
            // own window is the root at that point.
            if (GetPhysicalCursorPos(out physicalAbsolute) && DwmGetWindowAttribute(Handle,9,out visibleAbsolute,16)==0)
                physicalRel=(physicalAbsolute.X-visibleAbsolute.Left)+","+(physicalAbsolute.Y-visibleAbsolute.Top)+" physicalBarSize="+(visibleAbsolute.Right-visibleAbsolute.Left)+","+(visibleAbsolute.Bottom-visibleAbsolute.Top)+" physicalOwnRoot="+(GetAncestor(WindowFromPhysicalPoint(physicalAbsolute),2)==Handle);
            bool rightPointOwn=false;
            // Finds the Right mode button and tests whether its center hits our own root window,
            // which shows whether another window covers that button.
            foreach (Control control in toolbar.Controls) if (control.Text=="Right") {
                Point center=control.PointToScreen(new Point(control.Width/2,control.Height/2));
                rightPointOwn=GetAncestor(WindowFromPoint(center),2)==Handle; break;
            }
            IntPtr pointerTarget=GetAncestor(WindowFromPoint(pointAbsolute),2);
            IntPtr foregroundTarget=GetAncestor(GetForegroundWindow(),2);
            OpenDwellRuntime.AppendAllText(log,"display ringVisible="+ring.Visible+" visual="+visual.Checked+" hideGame="+hideGameCircle.Checked+" ringRel="+(ring.Left-pointAbsolute.X)+","+(ring.Top-pointAbsolute.Y)+" ownLeft="+pulse.HoldingLeft+" ownRight="+pulse.HoldingRight+" modeLocked="+ModeIsLocked+" pointerSyberia="+IsRightHoldGame(pointerTarget)+" foregroundSyberia="+IsRightHoldGame(foregroundTarget)+" sameForeground="+(pointerTarget==foregroundTarget)+"\r\n");
            OpenDwellRuntime.AppendAllText(log,DateTime.UtcNow.ToString("o")+" phase="+phase+" on="+enabled+" appEnabled="+Enabled+" mode="+mode+" latched="+latched+" percent="+percent+" elapsedDwell="+(now-since)+" resets="+diagnosticResets+" lastReset="+diagnosticReason+" pulse="+pulse.Busy+" leftHeld="+((GetAsyncKeyState(1)<0))+" rightHeld="+((GetAsyncKeyState(2)<0))+" raw="+rawMotion.Checked+" inputError="+(!string.IsNullOrEmpty(inputError))+" pointerRel="+(pointAbsolute.X-Left)+","+(pointAbsolute.Y-Top)+" barContains="+Bounds.Contains(pointAbsolute)+" barVisible="+Visible+" barSize="+Width+","+Height+" ownRoot="+diagnosticOwnRoot+" target="+diagnosticTarget+" clicked="+OwnControlName(clickedControl)+" hovered="+OwnControlName(hovered)+" gameSync="+syncGame.Checked+" syncBlocked="+gameSyncBlocked+" pointerOsk="+IsWindowsOsk(GetAncestor(WindowFromPoint(pointAbsolute),2))+" rightPointOwn="+rightPointOwn+" settingsVisible="+settings.Visible+" gameSettingsVisible="+gameSettings.Visible+" clipRel="+clipRel+" physicalRel="+physicalRel+"\r\n");
        } catch {}
    }
    /// <summary>
    /// The size is fixed by setting MinimumSize and MaximumSize to the same value, so only
    /// ApplyOrientation, which clears both first, can change it.
    /// </summary>
    public DwellClicker() {
        this.Text="Open Dwell • paused"; ShowInTaskbar=false; Opacity=.99; ClientSize=new Size(64,428); ShowIcon=true;
        FormBorderStyle=FormBorderStyle.None; ClientSize=new Size(64,428); MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
        BackColor=Color.FromArgb(18,18,18); Font=new Font("Segoe UI",10f); AutoScaleMode=AutoScaleMode.None;
        MinimumSize=new Size(64,428); MaximumSize=MinimumSize; ClientSize=MinimumSize;
        // The toolbar panel sits below an 18 px grip strip; in the vertical layout, 18+410 fills
        // the 428 px height.
        toolbar=new FlowLayoutPanel{Location=new Point(0,18),Size=new Size(64,410),FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(4)}; Controls.Add(toolbar);
        grip=new Label{Text="•••",ForeColor=Color.White,TextAlign=ContentAlignment.MiddleCenter,Bounds=new Rectangle(0,0,64,18)};
        // HTCAPTION (2) makes the system treat the press as a title-bar drag. SendMessage blocks
        // until that drag ends, and movingToolbar stays true the whole time, so Tick and the
        // position save stand aside.
        grip.MouseDown+=delegate(object sender,MouseEventArgs e){
            // WM_NCLBUTTONDOWN enters the native move loop; release held buttons first and
            // settle the position when the loop returns.
            if (e.Button==MouseButtons.Left){Release();movingToolbar=true;UpdatePointerCircle(Cursor.Position,enabled,0);
                // ReleaseCapture first drops the label's own mouse capture so the system move loop
                // can take over the pointer.
                try{ReleaseCapture();SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero);}
                finally{movingToolbar=false;FinishToolbarMove();}}}; Controls.Add(grip);
        // The Start/Stop button is the first control and the mode buttons follow in order, so
        // toolbar.Controls[1] is the Left button; the right-hold checks rely on this.
        pause=Btn("Start",delegate{Toggle();}); toolbar.Controls.Add(pause);
        foreach(string label in new[]{"Left","Right","Double","Drag"}){ string choice=label;
            toolbar.Controls.Add(Btn(label,delegate{SelectMode(choice);}));}
        // The native pointer ring is restored before the keyboard toggles, and the Reset
        // afterwards starts a new countdown from wherever the pointer is.
        Button oskButton=Btn("OSK",delegate{
            // Release first so no held button survives the keyboard toggle.
            Release(); nativePointerRing.Restore(); try{ToggleOsk();}catch(Exception e){MessageBox.Show(this,"Could not show or hide Windows On-Screen Keyboard.\n"+e.Message,"On-Screen Keyboard",MessageBoxButtons.OK,MessageBoxIcon.Information);} Reset();
        });
        oskButton.AccessibleDescription="Show or hide Windows On-Screen Keyboard";
        toolbar.Controls.Add(oskButton);
        // Settings toggles its popup, and ShowPopup places it beside the toolbar.
        toolbar.Controls.Add(Btn("Settings",delegate{Release();if(settings.Visible)settings.Hide();else ShowPopup(settings);Reset();}));
        toolbar.Controls.Add(Btn("Close",delegate{Close();}));
        try {Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);} catch {}
        // Order matters. ApplyOrientation needs the toolbar and grip built above, BuildSettings
        // must set the value ranges before LoadPreferences assigns saved values, and HookInputs
        // walks only the children that exist at that moment.
        ApplyOrientation(false); BuildSettings(); BuildGameSettings(); HookInputs(this); HookInputs(settings); HookInputs(gameSettings);
        // A missing or malformed file, or a value outside a control's range, throws here. Values
        // assigned before the failing line stay, and the rest keep their defaults.
        try { LoadPreferences(File.ReadAllLines(config)); } catch {}
        // Only the text Light, trimmed and in any case, selects the light theme; any other text or
        // a missing file leaves the dark theme.
        try { lightTheme=string.Equals(File.ReadAllText(OpenDwellRuntime.ThemePath).Trim(),"Light",StringComparison.OrdinalIgnoreCase);} catch {}
        // settingsReady becomes true only here, so the ValueChanged and CheckedChanged handlers
        // that fire while building and loading cannot save a half-loaded file.
        settingsReady=true; UpdateSoundButton(); UpdateCircleColors(); RefreshModeButtons(); ApplyTheme(); RestorePosition();
        // A 350 ms debounce: each location change restarts the timer, and the position is written
        // once movement has paused for that long.
        positionSaveTimer.Interval=350; positionSaveTimer.Tick+=delegate{positionSaveTimer.Stop();SavePosition();};
        // Position changes are saved only after the toolbar has been shown.
        Shown+=delegate{positionReady=true;};
        // Placement by code and by the move loop is not debounced here, because those paths save
        // through FinishPlacement. This handler schedules no save while the form is minimized or
        // maximized.
        LocationChanged+=delegate{if(positionReady && !placingToolbar && !movingToolbar && WindowState==FormWindowState.Normal){positionSaveTimer.Stop();positionSaveTimer.Start();}};
        // At a 20 ms interval the dwell is checked about 50 times per second, and the first
        // countdown starts from the pointer position at construction.
        anchor=Cursor.Position; since=clock.ElapsedMilliseconds; timer.Interval=20; timer.Tick+=Tick; timer.Start();
        // The keeper receives a predicate that reports whether any popup is open, along with the
        // ring overlay.
        topmostKeeper=new ToolbarTopmostKeeper(this,delegate{return settings.Visible||gameSettings.Visible||positions.Visible;},ring);
        // Closing flushes a pending position save and stops the timer before releasing, so Tick
        // cannot start a new press. Settings are saved last.
        FormClosing+=delegate{positionSaveTimer.Stop(); if(positionReady) SavePosition();timer.Stop();Release();nativePointerRing.Dispose();positions.Close();ring.Close();SaveSettings();};
    }
    /// <summary>
    /// A failed theme write only reports in the status text; the chosen theme stays applied for
    /// this session.
    /// </summary>
    void SetTheme(bool light) {
        lightTheme=light; ApplyTheme();
        try { OpenDwellRuntime.WriteAllText(OpenDwellRuntime.ThemePath,light?"Light":"Dark"); }
        catch { status.Text="Could not save appearance preference."; }
    }
    /// <summary>
    /// The null checks let this run before the settings forms or the theme buttons exist.
    /// </summary>
    void ApplyTheme() {
        foreach (Control root in new Control[]{this,settings,gameSettings}) if (root!=null) ApplyThemeTo(root);
        positions.LightTheme=lightTheme;
        foreach (Button button in new Button[]{darkThemeButton,lightThemeButton}) if (button!=null) {
            // Each theme button counts as selected when its theme matches lightTheme; the selected
            // one gets a 2 px green border and a check mark in its caption.
            bool selected=button==lightThemeButton ? lightTheme : !lightTheme;
            button.FlatAppearance.BorderSize=selected?2:1;
            button.FlatAppearance.BorderColor=selected?Color.FromArgb(25,160,70):Color.FromArgb(120,120,120);
            button.AccessibleDescription=selected?"Selected appearance":"Select appearance";
        }
        if (darkThemeButton!=null) darkThemeButton.Text=lightTheme?"Dark":"✓ Dark";
        if (lightThemeButton!=null) lightThemeButton.Text=lightTheme?"✓ White":"White";
    }
    /// <summary>
    /// Walks a control tree recursively. Swatch buttons return early, which also leaves any
    /// children they have untouched.
    /// </summary>
    void ApplyThemeTo(Control control) {
        if (circleColorButtons.Contains(control as Button)) return;
        control.ForeColor=lightTheme?Color.FromArgb(24,24,24):Color.White;
        // Buttons and numeric boxes get a shade distinct from the background: gray 232 on 248 in
        // the light theme, gray 43 on 18 in the dark theme.
        control.BackColor=(control is Button || control is NumericUpDown)?(lightTheme?Color.FromArgb(232,232,232):Color.FromArgb(43,43,43)):(lightTheme?Color.FromArgb(248,248,248):Color.FromArgb(18,18,18));
        // The target preview stays dark in both themes, so the White circle color remains visible.
        if (control==targetPreview) control.BackColor=Color.FromArgb(32,32,32);
        var icon=control as IconButton; if (icon!=null) icon.LightTheme=lightTheme;
        foreach (Control child in control.Controls) ApplyThemeTo(child);
        control.Invalidate();
    }
    /// <summary>
    /// The path is quoted so that a folder name with spaces still forms one command in the Run
    /// value.
    /// </summary>
    static string StartupCommand() { return "\""+Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"OpenDwell-Startup.exe")+"\""; }
    /// <summary>
    /// The file holds one value per line: 0 delay, 1 radius, 2 hold, 4 repeat, 5 snap, 6 sound, 7
    /// visual, 9 raw motion, 10 hide circle, 11 legacy, 12 double-click gap, 13 version stamp, 14
    /// color index, 15 game sync. Indices up to 5 are required; a shorter file throws on the index
    /// access.
    /// </summary>
    void LoadPreferences(string[] lines) {
        delay.Value=decimal.Parse(lines[0]); radius.Value=decimal.Parse(lines[1]); hold.Value=decimal.Parse(lines[2]);repeat.Checked=bool.Parse(lines[4]); snap.Checked=bool.Parse(lines[5]);
        if(lines.Length>6)soundEnabled=bool.Parse(lines[6]); if(lines.Length>7)visual.Checked=bool.Parse(lines[7]);
        // Motion and hide-circle values are applied only from files stamped "motion-v2".
        bool motionV2=lines.Length>13 && lines[13]=="motion-v2";
        rawMotion.Checked=motionV2 && lines.Length>9 && bool.Parse(lines[9]);
        hideGameCircle.Checked=motionV2 && lines.Length>10 && bool.Parse(lines[10]);
        if(lines.Length>11)legacy.Checked=bool.Parse(lines[11]); if(lines.Length>12)doubleGap.Value=decimal.Parse(lines[12]);
        // An unparsable or out-of-range color index keeps the current index, which starts at 0;
        // the colors are refreshed either way.
        int savedColor; if(lines.Length>14 && int.TryParse(lines[14],out savedColor) && savedColor>=0 && savedColor<CircleColors.Length)circleColorIndex=savedColor; UpdateCircleColors();
        // ETS2 synchronization defaults on for existing files that predate this key.
        if(lines.Length>15)syncGame.Checked=bool.Parse(lines[15]);
    }
    /// <summary>
    /// Writes 16 lines in LoadPreferences' index order. The fixed values at indices 3 and 8 keep
    /// every later value at the index the loader reads. Write failures are ignored.
    /// </summary>
    void SaveSettings() {
        if(!settingsReady)return;
        try{OpenDwellRuntime.WriteAllLines(config,new[]{delay.Value.ToString(),radius.Value.ToString(),hold.Value.ToString(),"False",repeat.Checked.ToString(),snap.Checked.ToString(),soundEnabled.ToString(),visual.Checked.ToString(),"True",rawMotion.Checked.ToString(),hideGameCircle.Checked.ToString(),legacy.Checked.ToString(),doubleGap.Value.ToString(),"motion-v2",circleColorIndex.ToString(),syncGame.Checked.ToString()});}catch{}
    }
    /// <summary>
    /// Each numeric setting uses one loop. The slider or a −/+ button sets the NumericUpDown, whose
    /// ValueChanged handler moves the slider back, updates the caption, restarts the dwell and
    /// saves. The loop ends because setting a control to its current value raises no further
    /// ValueChanged.
    /// </summary>
    void BuildSettings() {
        settings=new Form{Text="Open Dwell — Settings • Free",ClientSize=new Size(500,710),FormBorderStyle=FormBorderStyle.FixedToolWindow,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,TopMost=true,StartPosition=FormStartPosition.Manual,BackColor=BackColor,Font=Font};
        // Ranges are tolerance 2 to 100 px, dwell 250 to 5000 ms and press 10 to 500 ms; values
        // outside them would make the Value setter throw.
        radius.Minimum=2;radius.Maximum=100;radius.Value=15;delay.Minimum=250;delay.Maximum=5000;delay.Value=800;hold.Minimum=10;hold.Maximum=500;hold.Value=60;
        var sizeGroup=Section("Target size",12,112);
        var preview=new Panel{Location=new Point(12,25),Size=new Size(84,74)};
        sizeGroup.Controls.Add(preview);
        targetPreview=preview;
        preview.Paint+=delegate(object sender,PaintEventArgs e){
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The diameter is twice the tolerance, clamped to 10..66. A tolerance of 15 gives a 30
            // px circle drawn at ((84-30)/2,(74-30)/2) = (27,22).
            int size=Math.Max(10,Math.Min(66,(int)radius.Value*2));
            using(var pen=new Pen(CircleColors[circleColorIndex],4f)) e.Graphics.DrawEllipse(pen,(84-size)/2,(74-size)/2,size,size);
        };
        var sizeSlider=new TrackBar{Minimum=2,Maximum=100,Value=15,TickFrequency=10,BackColor=BackColor};
        sizeSlider.SetBounds(155,30,244,45);sizeGroup.Controls.Add(sizeSlider);
        Label sizeText=Caption(sizeGroup,"",150,78,300,24);
        // The −/+ buttons clamp to the range, so the setter never receives an out-of-range value
        // at either end.
        SettingButton(sizeGroup,"−",103,30,46,42,delegate{radius.Value=Math.Max(radius.Minimum,radius.Value-1);});
        SettingButton(sizeGroup,"+",408,30,46,42,delegate{radius.Value=Math.Min(radius.Maximum,radius.Value+1);});
        // Called once right after hookup, so the caption shows the initial value before any
        // change.
        Action updateSize=delegate{sizeSlider.Value=(int)radius.Value;sizeText.Text=radius.Value+" px movement tolerance";preview.Invalidate();Reset();SaveSettings();};
        radius.ValueChanged+=delegate{updateSize();};
        // The slider writes straight into radius; its range matches radius exactly, so the
        // assignment cannot throw.
        sizeSlider.ValueChanged+=delegate{radius.Value=sizeSlider.Value;};updateSize();
        var dwellGroup=Section("Dwell time (seconds)",132,105);
        var dwellSlider=new TrackBar{Minimum=250,Maximum=5000,Value=800,TickFrequency=500,SmallChange=100,LargeChange=500,BackColor=BackColor};
        dwellSlider.SetBounds(155,27,244,45);dwellGroup.Controls.Add(dwellSlider);
        Label dwellText=Caption(dwellGroup,"",155,73,260,25);
        // One press steps 100 ms, matching the slider's small change; at 5000 the + button leaves
        // the value unchanged.
        SettingButton(dwellGroup,"−",103,27,46,42,delegate{delay.Value=Math.Max(delay.Minimum,delay.Value-100);});
        SettingButton(dwellGroup,"+",408,27,46,42,delegate{delay.Value=Math.Min(delay.Maximum,delay.Value+100);});
        Action updateDwell=delegate{dwellSlider.Value=(int)delay.Value;dwellText.Text=SecondsText(delay.Value);Reset();SaveSettings();};
        delay.ValueChanged+=delegate{updateDwell();};
        dwellSlider.ValueChanged+=delegate{delay.Value=dwellSlider.Value;};updateDwell();
        var colorGroup=Section("Circle color / sound",245,66);
        for(int choice=0;choice<CircleColors.Length;choice++){ int index=choice;
            // Swatches are 48 px wide on a 54 px pitch from x=16, so the fifth starts at 232 and
            // ends at 280, ahead of the sound button at 304.
            Button swatch=SettingButton(colorGroup,CircleColorNames[index],16+index*54,23,48,32,delegate{SetCircleColor(index);});
            swatch.Font=new Font("Segoe UI",8);
            swatch.BackColor=CircleColors[index];swatch.ForeColor=Color.Black;swatch.AccessibleName=CircleColorNames[index]+" pointer circle";
            circleColorButtons.Add(swatch);
        }
        // UpdateSoundButton replaces the initial caption; turning sound on plays one sample click
        // as confirmation.
        soundButton=SettingButton(colorGroup,"Sound is off",304,23,150,32,delegate{soundEnabled=!soundEnabled;UpdateSoundButton();SaveSettings();if(soundEnabled)ClickSound.Play();});
        var appearanceGroup=Section("Position / appearance",319,66);
        SettingButton(appearanceGroup,"Position",16,23,130,32,delegate{ChoosePosition();});
        darkThemeButton=SettingButton(appearanceGroup,"Dark",162,23,130,32,delegate{SetTheme(false);});
        darkThemeButton.AccessibleName="Dark theme";
        lightThemeButton=SettingButton(appearanceGroup,"White",308,23,146,32,delegate{SetTheme(true);});
        lightThemeButton.AccessibleName="White theme";
        var startupGroup=Section("Start automatically",393,79);
        var auto=new CheckBox{Text="Start after Windows sign-in",ForeColor=Color.White,AutoSize=true,Location=new Point(16,23)};
        startupGroup.Controls.Add(auto);
        // The box starts checked only when the value exists; a registry read error leaves it
        // unchecked.
        try{using(var run=Registry.CurrentUser.OpenSubKey(RunKey))auto.Checked=run!=null&&run.GetValue("OpenDwell")!=null;}catch{}
        Caption(startupGroup,"Desktop session only; UAC/sign-in screens unsupported.",16,50,440,22);
        bool changingStartup=false;
        // When the registry write fails, the box is flipped back, which raises CheckedChanged
        // again. changingStartup makes that second call return before touching the registry, so
        // the failure is reported once.
        auto.CheckedChanged+=delegate{if(changingStartup)return;try{using(var run=Registry.CurrentUser.CreateSubKey(RunKey))if(auto.Checked)run.SetValue("OpenDwell",StartupCommand());else run.DeleteValue("OpenDwell",false);}catch(Exception e){changingStartup=true;auto.Checked=!auto.Checked;changingStartup=false;MessageBox.Show(settings,"Could not change startup setting.\n"+e.Message,"Startup",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
        var clickGroup=Section("Click options — all included",480,111);
        repeat.Text="Repeat while still";
        repeat.Checked=false; visual.Text="Visual dwell circle"; visual.Checked=true;
        int optionColumn=0;
        // The two options sit in columns 224 px apart and save on every change.
        foreach(CheckBox option in new[]{repeat,visual}){option.ForeColor=Color.White;option.SetBounds(16+optionColumn*224,24,218,25);clickGroup.Controls.Add(option);option.CheckedChanged+=delegate{SaveSettings();};optionColumn++;}
        var procedure=Caption(clickGroup,"Right / Double / Drag: select twice to lock. Left unlocks.",16,53,440,24);procedure.Font=new Font("Segoe UI",9);
        Caption(clickGroup,"Press length",16,84,100,23);
        // The press length is shown as set, but BeginSelectedClick raises any value below 120 ms
        // to 120.
        Label pressText=Caption(clickGroup,SecondsText(hold.Value),237,84,80,23);
        SettingButton(clickGroup,"−",140,80,42,26,delegate{hold.Value=Math.Max(hold.Minimum,hold.Value-10);});
        SettingButton(clickGroup,"+",184,80,42,26,delegate{hold.Value=Math.Min(hold.Maximum,hold.Value+10);});
        hold.ValueChanged+=delegate{pressText.Text=SecondsText(hold.Value);SaveSettings();};
        status.SetBounds(16,600,468,29);status.ForeColor=Color.White;settings.Controls.Add(status);
        // The settings popup hides before the game settings popup opens, so only one of them is
        // visible beside the toolbar.
        SettingButton(settings,"Game settings",16,634,150,34,delegate{Release();settings.Hide();ShowPopup(gameSettings);Reset();});
        Caption(settings,"All features free",185,639,180,25);
        SettingButton(settings,"OK",379,634,105,34,delegate{SaveSettings();settings.Hide();Reset();});
        Caption(settings,"Created by Sample Author",16,677,468,24);
        // Only a user close is turned into Hide, which keeps the form and its controls alive for
        // reuse; other close reasons, such as application exit, close it normally.
        settings.FormClosing+=delegate(object sender,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;SaveSettings();settings.Hide();Reset();}};
    }
    /// <summary>
    /// Invariant culture keeps the decimal point a dot; for example, 1250 gives "1.25 s" and 5000
    /// gives "5.0 s".
    /// </summary>
    static string SecondsText(decimal milliseconds) { return (milliseconds/1000m).ToString("0.0#",CultureInfo.InvariantCulture)+" s"; }
    /// <summary>
    /// Every group is added to the settings form with the same left edge and width; only the top
    /// and height vary.
    /// </summary>
    GroupBox Section(string title,int top,int height) {
        var group=new GroupBox{Text=title,ForeColor=Color.White,BackColor=BackColor};
        group.SetBounds(14,top,472,height);settings.Controls.Add(group);return group;
    }
    Label Caption(Control parent,string text,int x,int y,int w,int h) {
        var label=new Label{Text=text,ForeColor=Color.White,AutoSize=false};
        label.SetBounds(x,y,w,h);parent.Controls.Add(label);return label;
    }
    /// <summary>
    /// Wraps the Action in a Click handler and applies the dark default colors, which ApplyTheme
    /// later replaces.
    /// </summary>
    Button SettingButton(Control parent,string text,int x,int y,int w,int h,Action action) {
        var button=new Button{Text=text,BackColor=Color.FromArgb(43,43,43),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        button.SetBounds(x,y,w,h);button.Click+=delegate{action();};parent.Controls.Add(button);return button;
    }
    /// <summary>
    /// 52 px plus 2 px margins on each side plus the panel's 4 px padding on each side gives
    /// 4+2+52+2+4 = 64, the toolbar's width.
    /// </summary>
    Button Btn(string text,EventHandler action) {
        var button=new IconButton{Text=text,Width=52,Height=46,Margin=new Padding(2,1,2,3)};
        button.Click+=action;return button;
    }
    /// <summary>
    /// Draws its glyph by matching Text, so the caption is also the button's identity for painting,
    /// mode selection and accessibility text. It is not selectable and has no tab stop, so it never
    /// takes focus.
    /// </summary>
    class IconButton : Button {
        public bool LightTheme {get;set;}
        bool isLocked,selected;
        public bool Locked{get{return isLocked;} set{ if(isLocked==value)return; isLocked=value; Invalidate();}}
        public bool Selected{get{return selected;} set{ if(selected==value)return; selected=value; Invalidate();}}
        /// <summary>
        /// OnClick is raised directly because Button.PerformClick acts only when the control can be
        /// selected, and this button turns Selectable off. The Enabled and Visible check keeps a
        /// disabled or hidden button inert.
        /// </summary>
        public void PerformDwellClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }
        public IconButton(){SetStyle(ControlStyles.Selectable,false);TabStop=false;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;BackColor=Color.FromArgb(40,40,40);ForeColor=Color.White;SetStyle(ControlStyles.OptimizedDoubleBuffer,true);}
        protected override void OnPaint(PaintEventArgs e){
            Graphics graphics=e.Graphics; graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // Hover is recomputed from the live cursor on every paint rather than tracked from
            // mouse events.
            bool hover=ClientRectangle.Contains(PointToClient(Cursor.Position));
            graphics.Clear(Selected?(hover?Color.FromArgb(29,82,47):Color.FromArgb(19,54,32)):(hover?(LightTheme?Color.FromArgb(210,210,210):Color.FromArgb(65,65,65)):BackColor));
            if(Selected) using(Pen border=new Pen(Color.FromArgb(74,232,125),2))graphics.DrawRectangle(border,1,1,Width-3,Height-3);
            // Glyphs are laid out on a grid 66 units wide and scaled by 52/66 horizontally and
            // 0.72 vertically; for example, x=33 lands at 26, the center of a 52 px button.
            GraphicsState state=graphics.Save(); graphics.ScaleTransform(52f/66f,0.72f);
            Color inkColor=Selected?Color.FromArgb(74,232,125):ForeColor;
            using(var pen=new Pen(inkColor,2.4f))using(var ink=new SolidBrush(inkColor)){
                string label=Text;
                if(label=="Left"||label=="Right"||label=="Double"||label=="Drag") {
                    // A filled left half marks Left and Double; a filled right half marks Right.
                    if(label=="Left"||label=="Double") graphics.FillRectangle(ink,23,9,10,14);
                    if(label=="Right") graphics.FillRectangle(ink,34,9,10,14);
                    graphics.DrawArc(pen,22,6,23,18,180,180);graphics.DrawLine(pen,22,15,22,33);graphics.DrawArc(pen,22,23,23,20,0,180);graphics.DrawLine(pen,45,15,45,33);
                    graphics.DrawLine(pen,33,7,33,24);graphics.DrawLine(pen,23,24,44,24);
                    if(label=="Double") using(var two=new Font("Segoe UI",12,FontStyle.Bold)) graphics.DrawString("2",two,ink,46,16);
                    if(label=="Drag") {graphics.DrawLine(pen,9,20,19,20);graphics.DrawLine(pen,14,15,19,20);graphics.DrawLine(pen,14,25,19,20);}
                }
                else if (label=="Start" || label=="Stop"){
                    bool isStop=label=="Stop";
                    // Stop is the caption while clicking is on, so the green disc means on and the
                    // red disc means off.
                    Color buttonColor=isStop?Color.FromArgb(74,232,125):Color.FromArgb(239,83,80);
                    using(var fill=new SolidBrush(buttonColor))
                    using(var border=new Pen(Color.FromArgb(220,220,220),1.2f))
                    using(var icon=new Pen(Color.White,2.4f)){
                        // A colored, outlined disc makes ON visible without depending on icon color alone.
                        graphics.FillEllipse(fill,18,6,32,32);graphics.DrawEllipse(border,18,6,32,32);
                        graphics.DrawArc(icon,25,13,18,18,-45,270);graphics.DrawLine(icon,34,10,34,22);
                    }
                }
                else if (label=="Release"){graphics.DrawArc(pen,22,9,25,28,30,290);graphics.DrawLine(pen,22,9,22,20);graphics.DrawLine(pen,22,20,32,20);}
                else if (label=="OSK"){graphics.DrawRectangle(pen,11,11,44,25);for(int r=0;r<2;r++)for(int i=0;i<6;i++)graphics.FillRectangle(ink,16+i*6,16+r*6,3,3);graphics.DrawLine(pen,23,31,43,31);}
                else if (label=="Position"){graphics.DrawLine(pen,14,22,52,22);graphics.DrawLine(pen,33,5,33,39);graphics.DrawLine(pen,14,22,21,15);graphics.DrawLine(pen,14,22,21,29);graphics.DrawLine(pen,52,22,45,15);graphics.DrawLine(pen,52,22,45,29);graphics.DrawLine(pen,33,5,26,12);graphics.DrawLine(pen,33,5,40,12);graphics.DrawLine(pen,33,39,26,32);graphics.DrawLine(pen,33,39,40,32);}
                else if (label=="Settings"){graphics.DrawEllipse(pen,23,10,22,22);graphics.DrawEllipse(pen,30,17,8,8);for(int i=0;i<8;i++){double angle=i*Math.PI/4;graphics.DrawLine(pen,34+(float)Math.Cos(angle)*13,21+(float)Math.Sin(angle)*13,34+(float)Math.Cos(angle)*18,21+(float)Math.Sin(angle)*18);}}
                else {graphics.DrawLine(pen,24,12,43,32);graphics.DrawLine(pen,43,12,24,32);}
            }
            // The transform is undone before the lock tab and caption are drawn, so they use
            // unscaled pixels.
            graphics.Restore(state);
            // A small lock tab marks the mode whose repeated selection has locked it.
            if(Locked){
                // For a 52 px button the tab starts at x=38, inside the top-right corner.
                int x=Width-14,y=3;
                using(var tab=new SolidBrush(Color.FromArgb(19,54,32)))graphics.FillRectangle(tab,x-1,y-1,13,16);
                using(var pen=new Pen(Color.White,1.7f)){graphics.DrawArc(pen,x+3,y,6,9,180,180);graphics.DrawRectangle(pen,x+1,y+5,10,8);}
            }
            // The caption states the current state, ON or OFF, rather than the action the button
            // would perform.
            using(var smallFont=new Font("Segoe UI",7))
                TextRenderer.DrawText(graphics,Text=="Stop"?"ON":Text=="Start"?"OFF":Text,smallFont,new Rectangle(0,32,Width,14),Selected?Color.FromArgb(74,232,125):ForeColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.NoPadding);
        }
    }
    /// <summary>
    /// A borderless, click-through overlay whose background is the transparency key color, so only
    /// the arc and, for a game pointer, the drawn arrow are visible.
    /// </summary>
    class Indicator : Form {
        int value; Color circleColor=Color.White;
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        Rectangle circleFrame; Point pointerHotspot; bool drawPointer;
        /// <summary>
        /// Values are clamped to 0..100 and repaint only on change, so the timer can assign a value
        /// on every tick without flicker.
        /// </summary>
        public int Value{get{return value;}set{int next=Math.Max(0,Math.Min(100,value));if(this.value==next)return;this.value=next;Invalidate();}}
        public Color CircleColor{get{return circleColor;} set{if(circleColor==value)return;circleColor=value;Invalidate();}}
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams { get { CreateParams p=base.CreateParams;
            // These extended styles keep the overlay from activating, out of the taskbar and
            // Alt+Tab, transparent to mouse input, and topmost.
            p.ExStyle|=0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/ | 0x00000020 /*WS_EX_TRANSPARENT*/ | 0x00000008 /*WS_EX_TOPMOST*/; return p; } }
        public Indicator(){
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;AutoScaleMode=AutoScaleMode.None;
            MinimumSize=new Size(42,42);MaximumSize=MinimumSize;Size=MinimumSize;BackColor=Color.FromArgb(1,1,1);TransparencyKey=BackColor;
            // Decorative feedback must never own the interaction already started at this pixel.
            Enabled=false;
        }
        protected override void WndProc(ref Message m){
            // WM_NCHITTEST answers HTTRANSPARENT (-1), so hit testing passes to the window
            // beneath. WM_MOUSEACTIVATE answers MA_NOACTIVATE (3), so a click never activates the
            // overlay.
            if(m.Msg==0x0084){m.Result=(IntPtr)(-1);return;}
            if(m.Msg==0x0021){m.Result=(IntPtr)3;return;}
            base.WndProc(ref m);
        }
        /// <summary>
        /// Translates the circle's screen rectangle into frame coordinates and insets it 6 px on
        /// each side, so a 42 px circle yields a 30 px ink square.
        /// </summary>
        static Rectangle InkBounds(Rectangle circleScreen, Rectangle frame) { return new Rectangle(circleScreen.Left-frame.Left+6,circleScreen.Top-frame.Top+6,circleScreen.Width-12,circleScreen.Height-12); }
        /// <summary>
        /// Example: pointer (200,200) with circle (179,179,42,42) adds the arrow box
        /// (198,198,24,30), giving the frame (179,179,43,49). The ink square is then (6,6,30,30)
        /// and the hotspot (21,21), the ink center. Without an arrow, the frame is the circle
        /// itself and the hotspot is empty.
        /// </summary>
        public void SetFrame(Rectangle circleScreen,Point pointer,bool showPointer){
            // Circle and configured arrow live in one surface, so one atomic
            // location/size/paint cycle keeps the pair together during movement.
            Rectangle target=showPointer ? Rectangle.Union(circleScreen,new Rectangle(pointer.X-2,pointer.Y-2,24,30)) : circleScreen;
            Rectangle newCircleFrame=InkBounds(circleScreen,target);
            Point newHotspot=showPointer ? new Point(pointer.X-target.Left,pointer.Y-target.Top) : Point.Empty;
            bool refresh=circleFrame!=newCircleFrame || pointerHotspot!=newHotspot || drawPointer!=showPointer;
            circleFrame=newCircleFrame; pointerHotspot=newHotspot; drawPointer=showPointer;
            // The minimum and maximum sizes are cleared before setting Bounds, because the
            // fixed-size lock would otherwise clamp the new size; both are then locked again at
            // the new size.
            if(Size!=target.Size){MinimumSize=Size.Empty;MaximumSize=Size.Empty;Bounds=target;MinimumSize=target.Size;MaximumSize=target.Size;refresh=true;}
            else if(Location!=target.Location)Location=target.Location;
            if(refresh)Invalidate();
        }
        public void PinAboveTarget() { ToolbarTopmostKeeper.PinIfNeeded(this); }
        /// <summary>
        /// Setting Owner keeps the overlay above the owning toolbar. Show runs only when the
        /// overlay is hidden, while the pin is refreshed on every call.
        /// </summary>
        public void ShowAbove(Form owner) {
            if(Owner!=owner) Owner=owner;
            if(!Visible) base.Show();
            PinAboveTarget();
        }
        // This shared calculation keeps the 42x42 game marker anchored exactly at its configured corner/center/edge.
        public static void SelfTest(DwellClicker owner) {
            // Visibility, positionReady and the foreground window are captured first. Showing the
            // toolbar raises Shown, which sets positionReady, so the finally block puts it back.
            bool wasVisible=owner.Visible;
            bool wasReady=owner.positionReady;
            IntPtr foreground=GetForegroundWindow();
            try {
                if(!wasVisible) owner.Show();
                using(var ring=new Indicator()){
                Rectangle screen=Screen.PrimaryScreen.Bounds; var size=new Size(42,42);
                // A point near the top-left corner, the last pixel and the center check that the
                // geometry holds even when part of the frame lies off screen.
                foreach(Point point in new[]{new Point(screen.Left+10,screen.Top+10),new Point(screen.Right-1,screen.Bottom-1),new Point(screen.Left+screen.Width/2,screen.Top+screen.Height/2)}) {
                    Rectangle circle=new Rectangle(DwellClicker.CenteredCirclePosition(size,point),size);
                    ring.SetFrame(circle,point,true);
                    Rectangle frame=ring.circleFrame; Point hotspot=ring.pointerHotspot;
                    // Each point must satisfy all of these: the frame contains the pointer and the
                    // circle, the ink is 30x30, the hotspot maps back to the pointer, and the ink
                    // center equals the hotspot.
                    if(!ring.Bounds.Contains(point) || !ring.Bounds.Contains(circle) || frame.Size!=new Size(30,30) || new Point(ring.Left+hotspot.X,ring.Top+hotspot.Y)!=point || frame.Left+frame.Width/2!=hotspot.X || frame.Top+frame.Height/2!=hotspot.Y) throw new InvalidOperationException("Game pointer overlay geometry failed.");
                }
                ring.Value=50;
                IntPtr ownerBefore=GetForegroundWindow();
                ring.ShowAbove(owner);
                IntPtr ownerAfterShow=GetForegroundWindow();
                Application.DoEvents();
                if(ring.Enabled || ring.Owner!=owner) throw new InvalidOperationException("Pointer overlay must remain disabled and owned while shown.");
                // Three pixels right and six below the hotspot lies inside the arrow polygon; at
                // that row the polygon runs from the hotspot column to about eight pixels across.
                Point hotspotPoint=ring.pointerHotspot; Point localArrow=new Point(ring.Left+hotspotPoint.X+3,ring.Top+hotspotPoint.Y+6);
                // The window found at that point must not be the overlay, which proves the
                // hit-test answer in WndProc.
                if(GetAncestor(WindowFromPoint(localArrow),2)==ring.Handle) throw new InvalidOperationException("Game pointer overlay must pass mouse hit testing through.");
                if(GetForegroundWindow()==ring.Handle) throw new InvalidOperationException("Game pointer overlay must not activate. Before="+foreground+" BeforeOverlay="+ownerBefore+" AfterShow="+ownerAfterShow+" Overlay="+ring.Handle+" Owner="+owner.Handle+" Visible="+ring.Visible+" Enabled="+ring.Enabled);
                using(Bitmap bitmap=new Bitmap(ring.Width,ring.Height)) {
                    ring.DrawToBitmap(bitmap,new Rectangle(Point.Empty,ring.Size));
                    Color sampled=bitmap.GetPixel(hotspotPoint.X+3,hotspotPoint.Y+6);
                    if(sampled.ToArgb()==ring.TransparencyKey.ToArgb()) throw new InvalidOperationException("Game pointer arrow did not render.");
                }
                ring.Value=0;
                using(Bitmap bitmap=new Bitmap(ring.Width,ring.Height)) {
                    ring.DrawToBitmap(bitmap,new Rectangle(Point.Empty,ring.Size));
                    Rectangle ringFrame=ring.circleFrame;
                    // With Value 0 no arc is drawn, so the top-center of the ink square, where an
                    // arc would start at -90°, must show the transparency key.
                    Color sampled=bitmap.GetPixel(ringFrame.Left+ringFrame.Width/2,ringFrame.Top);
                    if(sampled.ToArgb()!=ring.TransparencyKey.ToArgb()) throw new InvalidOperationException("Idle pointer must not show a permanent ring.");
                    sampled=bitmap.GetPixel(hotspotPoint.X+3,hotspotPoint.Y+6);
                    if(sampled.ToArgb()==ring.TransparencyKey.ToArgb()) throw new InvalidOperationException("Idle pointer arrow must remain visible.");
                }
                ring.Hide();
            }
            } finally {
                // Restore the toolbar's visibility and position state.
                if(!wasVisible) owner.Hide();
                // The save timer is stopped so that a save scheduled while positionReady was true
                // cannot fire after the test.
                owner.positionReady=wasReady; owner.positionSaveTimer.Stop();
            }
        }
        protected override void OnPaint(PaintEventArgs e){
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // An empty frame falls back to the form inset by 6 px, the layout used before SetFrame
            // is first called.
            Rectangle r=circleFrame.IsEmpty ? new Rectangle(6,6,Width-12,Height-12) : circleFrame;
            if(drawPointer){
                float x=pointerHotspot.X,y=pointerHotspot.Y;
                using(GraphicsPath arrow=new GraphicsPath()){
                    // The arrow is stroked 3 px black, filled white, then edged 1 px black, so it
                    // stays visible over both light and dark content.
                    arrow.AddPolygon(new[]{new PointF(x,y),new PointF(x,y+20),new PointF(x+5,y+15),new PointF(x+10,y+24),new PointF(x+14,y+22),new PointF(x+10,y+14),new PointF(x+19,y+14)});
                    using(Pen outline=new Pen(Color.Black,3f))e.Graphics.DrawPath(outline,arrow);
                    e.Graphics.FillPath(Brushes.White,arrow);
                    using(Pen edge=new Pen(Color.Black,1f))e.Graphics.DrawPath(edge,arrow);
                }
            }
            int percent=Math.Max(0,Math.Min(100,Value));
            // The arc starts at the top and runs clockwise for percent*3.6 degrees; 50 draws a
            // half circle and 100 a full one.
            if(percent>0)using(var pen=new Pen(CircleColor,5))e.Graphics.DrawArc(pen,r,-90,percent*3.6f);
        }
    }
    /// <summary>
    /// Indices outside the color table are ignored and leave the current color in place.
    /// </summary>
    void SetCircleColor(int choice) {
        if(choice<0 || choice>=CircleColors.Length)return;
        circleColorIndex=choice; UpdateCircleColors(); SaveSettings();
    }
    void UpdateCircleColors() {
        ring.CircleColor=CircleColors[circleColorIndex];
        if(targetPreview!=null)targetPreview.Invalidate();
        // The selected swatch shows a check mark and a 3 px black border; the other swatches have
        // no caption text.
        for(int i=0;i<circleColorButtons.Count;i++){Button button=circleColorButtons[i];bool selected=i==circleColorIndex;button.Text=selected?"✓":"";button.FlatAppearance.BorderSize=selected?3:1;button.FlatAppearance.BorderColor=selected?Color.Black:Color.FromArgb(95,95,95);button.AccessibleDescription=selected?"Selected circle color":"Select this circle color";}
    }
    void UpdateSoundButton() { soundButton.Text=soundEnabled?"Click sound is on":"Click sound is off"; }
    /// <summary>
    /// Returns early while the picker is open, so a second dwell on Position does nothing. Settings
    /// and the ring are hidden so the picker is unobstructed.
    /// </summary>
    void ChoosePosition() {
        if (positions.Visible) return;
        Release(); settings.Hide(); ring.Hide(); Rectangle area=Screen.FromControl(this).WorkingArea;
        // A chosen cell docks the toolbar through DockToolbar. Cancelling calls
        // FinishPlacement(false), which keeps any position remembered from a cursor clip.
        positions.Open(area,delegate(int col,int row){DockToolbar(area,col,row);},delegate{FinishPlacement(false);});
        // Re-arming with a 16 px threshold stops the dwell that opened the picker from immediately
        // choosing the cell under the pointer.
        launchPointer=Cursor.Position; movementToArm=16; awaitingMovement=true; hovered=null;clickedControl=null;Reset();
    }
    /// <summary>
    /// For example, a 42x42 size at (200,200) gives (179,179).
    /// </summary>
    static Point CenteredCirclePosition(Size size,Point pointer) { return new Point(pointer.X-size.Width/2,pointer.Y-size.Height/2); }
    /// <summary>
    /// Only forms whose handle already exists are compared, so reading Handle here never creates
    /// one. The first form, in argument order, whose root matches and whose bounds contain the
    /// pointer wins.
    /// </summary>
    static Form MatchingSurface(IntPtr root,Point pointer,params Form[] forms) {
        if (root==IntPtr.Zero) return null;
        foreach (Form form in forms)
            if (form!=null && !form.IsDisposed && form.IsHandleCreated && form.Visible && form.Handle==root
                && form.Bounds.Contains(pointer)) return form;
        return null;
    }
    Form OwnSurfaceAt(IntPtr root,Point pointer) {
        // The picker form at the pointer is checked first, then game settings, settings and the
        // toolbar.
        return MatchingSurface(root,pointer,positions.At(pointer),gameSettings,settings,this);
    }
    /// <summary>
    /// Unlike OwnSurfaceAt, this compares the root window only, with no bounds test.
    /// </summary>
    bool PointerOverOwnControls(Point pointer) {
        IntPtr pointerRoot=GetAncestor(WindowFromPoint(pointer),2);
        Form placementPicker=positions.At(pointer);
        foreach (Form owned in new[]{this,settings,gameSettings,placementPicker})
            if (owned!=null && !owned.IsDisposed && owned.IsHandleCreated && owned.Visible && owned.Handle==pointerRoot) return true;
        return false;
    }
    /// <summary>
    /// Decides where progress appears. Nothing is shown when the form is disabled or disposed, or,
    /// outside the foreground right-hold game, when visible is false or the circle is not wanted.
    /// Otherwise the native ring or the overlay shows it.
    /// </summary>
    void UpdatePointerCircle(Point pointer, bool visible, int percent) {
        IntPtr pointerRoot=GetAncestor(WindowFromPoint(pointer),2);
        bool physicalWindowsOsk=IsWindowsOsk(pointerRoot);
        bool rightHoldBoundary=IsRightHoldGame(pointerRoot) && pointerRoot==GetAncestor(GetForegroundWindow(),2);
        // The circle is wanted only with Visual dwell circle on. When Hide outside the toolbar is
        // also on, it is wanted only over the On-Screen Keyboard or our own windows.
        bool pointerContext=visual.Checked && (!hideGameCircle.Checked || physicalWindowsOsk || PointerOverOwnControls(pointer));
        if (!Enabled || IsDisposed || Disposing || ring.IsDisposed || (!rightHoldBoundary && (!visible || !pointerContext))) {
            nativePointerRing.Restore();
            if (!ring.IsDisposed && ring.Visible) ring.Hide(); return;
        }
        // Progress is zero when the circle is not wanted, or inside the right-hold game while
        // clicking is off; in those cases only the arrow is drawn.
        int feedback=pointerContext && (!rightHoldBoundary || enabled) ? percent : 0;
        bool drawGameRing=enabled && pointerContext && (physicalWindowsOsk || rightHoldBoundary);
        if (drawGameRing) {
            // The native ring is tried only while clicking is on and the circle is wanted over the
            // keyboard or the right-hold game. If it reports success, the overlay is hidden. If it
            // fails, YieldToOverlay runs and the overlay below is shown instead.
            if (nativePointerRing.Show(feedback,CircleColors[circleColorIndex],(int)radius.Value,physicalWindowsOsk,(int)delay.Value)) {
                if (ring.Visible) ring.Hide();
                return;
            }
            nativePointerRing.YieldToOverlay();
        } else nativePointerRing.Restore();
        // A tolerance of 15 gives a 30 px circle and a 42x42 frame; the 14 px floor keeps a
        // tolerance of 2 from producing a smaller ring.
        int diameter=Math.Max(14,(int)radius.Value*2);
        Size size=new Size(diameter+12,diameter+12);
        Point topLeft=CenteredCirclePosition(size,pointer);
        ring.SetFrame(new Rectangle(topLeft,size),pointer,rightHoldBoundary);
        ring.Value=feedback;
        ring.ShowAbove(this);
    }
    void ToggleOsk() {
        IntPtr window=IntPtr.Zero;
        // Only an osk process in this session that has a main window counts. Visited Process
        // objects are disposed, and an error while reading one process skips it.
        foreach(Process process in Process.GetProcessesByName("osk")) using(process) {
            try { if(process.SessionId==Process.GetCurrentProcess().SessionId && process.MainWindowHandle!=IntPtr.Zero){window=process.MainWindowHandle;break;}} catch {}
        }
        // ShowWindowAsync 6 minimizes a visible keyboard, and 9 restores a hidden or minimized
        // one. With no such window, osk.exe is started from the System32 folder.
        if(window!=IntPtr.Zero && IsWindowVisible(window) && !IsIconic(window)) ShowWindowAsync(window,6);
        else if(window!=IntPtr.Zero) ShowWindowAsync(window,9);
        else Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","osk.exe")){UseShellExecute=true});
    }
    static bool IsAdministrator() { using(WindowsIdentity identity=WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
    /// <summary>
    /// Returns false when the token cannot be opened or queried; the token handle is closed on
    /// every path once it is open.
    /// </summary>
    static bool ReadUiAccess() {
        const uint TOKEN_QUERY=0x0008; const int TOKEN_UIACCESS=26; IntPtr token;
        if(!OpenProcessToken(GetCurrentProcess(),TOKEN_QUERY,out token)) return false;
        try { int value,needed; return GetTokenInformation(token,TOKEN_UIACCESS,out value,4,out needed) && value!=0; }
        finally { CloseHandle(token); }
    }
    /// <summary>
    /// A one-entry cache keyed by root handle and process id, so a reused handle that belongs to
    /// another process is looked up again. A failed lookup caches false.
    /// </summary>
    bool IsWindowsOsk(IntPtr root) {
        if(root==IntPtr.Zero) return false;
        uint process; GetWindowThreadProcessId(root,out process);
        if(root==oskRoot && process==oskProcess) return oskRootMatches;
        oskRoot=root; oskProcess=process; oskRootMatches=false;
        try { using(var p=Process.GetProcessById((int)process)) oskRootMatches=string.Equals(p.ProcessName,"osk",StringComparison.OrdinalIgnoreCase); } catch {}
        return oskRootMatches;
    }
    // Only these modes can be used once or locked; Left is the recovery mode.
    static bool SpecialMode(string choice) { return choice=="Right" || choice=="Double" || choice=="Drag"; }
    /// <summary>
    /// A mode counts as locked when the selected special mode is also recorded in lockedMode; Left
    /// is never locked.
    /// </summary>
    bool ModeIsLocked { get { return SpecialMode(mode) && lockedMode==mode; } }
    /// <summary>
    /// Each button is selected when its Text equals mode, and only the selected special button can
    /// show the lock tab.
    /// </summary>
    void RefreshModeButtons() { foreach(Control control in toolbar.Controls){IconButton button=control as IconButton;if(button!=null){button.Selected=button.Text==mode;button.Locked=button.Selected&&ModeIsLocked;if(SpecialMode(button.Text))button.AccessibleDescription=button.Locked?(button.Text=="Right"?"Locked. In Syberia Remastered, dwell in the game to hold Right. Select Left to unlock.":"Locked. Select Left to unlock."):"Select once for one use. Select again to lock.";}} }
    /// <summary>
    /// A one-use special mode returns to Left after its click, while a locked mode or an active
    /// drag keeps the current mode.
    /// </summary>
    void ReturnToLeftAfterUse() { if(!ModeIsLocked && !drag){lockedMode=null;mode="Left";RefreshModeButtons();} }
    /// <summary>
    /// Trace from Left: selecting Right once sets mode Right with no lock. Selecting Right again
    /// finds mode equal to choice, so turnOff is true and lockedMode becomes Right. A third Right
    /// keeps the lock. Any text other than Left or a special mode is ignored.
    /// </summary>
    void SelectMode(string choice) {
        if(choice!="Left" && !SpecialMode(choice)) return;
        bool turnOff=mode==choice && SpecialMode(choice);
        // Release runs before the mode changes, so a held drag or right hold ends under the old
        // mode.
        Release();
        if(choice=="Left") { lockedMode=null; mode="Left"; }
        else { lockedMode=turnOff?choice:null; mode=choice; }
        RefreshModeButtons();Reset();
    }
    /// <summary>
    /// Turning on and turning off both release any held button and clear inputError, and the
    /// caption switches between Stop and Start.
    /// </summary>
    void Toggle() { enabled=!enabled;if(!enabled)nativePointerRing.Restore();Release();inputError="";RefreshModeButtons();Reset();pause.Text=enabled?"Stop":"Start"; }
    // Right hold: only a locked Right in the supported game, pointer and foreground window together.
    static bool UseRightHold(string choice,bool locked,bool syberia) { return choice=="Right" && locked && syberia; }
    /// <summary>
    /// The hold continues only while clicking is on and the mode is a locked Right in the
    /// right-hold game, with both the pointer and the foreground window on the root recorded at the
    /// click.
    /// </summary>
    static bool RightHoldStaysInGame(bool on,string choice,bool locked,bool syberia,IntPtr pointerRoot,IntPtr foregroundRoot,IntPtr heldWindow) {
        return on && UseRightHold(choice,locked,syberia) && heldWindow!=IntPtr.Zero && pointerRoot==heldWindow && foregroundRoot==heldWindow;
    }
    /// <summary>
    /// Returns false without acting when no right hold exists. rawMoved is cleared so that motion
    /// seen during the hold is not counted once Tick resumes normal counting.
    /// </summary>
    bool UpdateRightHoldScope(IntPtr pointerRoot,IntPtr foregroundRoot,bool syberia) {
        if(!pulse.HoldingRight) return false;
        rawMoved=false;
        if(RightHoldStaysInGame(enabled,mode,ModeIsLocked,syberia,pointerRoot,foregroundRoot,clickWindow)) return true;
        // Leaving scope releases the button once; any later call finds no hold and returns at the
        // top.
        Release(); ResetDwell("right hold left game"); return false;
    }
    bool ObserveRightHoldActivity(Point pointer,bool rawMovement,long now) {
        if(!pulse.HoldingRight)return false;
        rawMoved=false;
        // The tolerance is the dwell tolerance clamped to 2..4 px: a tolerance of 15 uses 4, and a
        // tolerance of 2 uses 2.
        int tolerance=Math.Max(2,Math.Min(4,(int)radius.Value));
        // Any movement restarts the still timer at the current position.
        if(rawMovement || MovedBeyond(pointer,rightHoldAnchor,tolerance)) { rightHoldAnchor=pointer;rightHoldStillSince=now; }
        // Example: with a delay of 800 and stillness since 1000, the hold continues at 1799 and is
        // released at 1800.
        if(now-rightHoldStillSince<(long)delay.Value)return true;
        // A pause over a camera-locked target is the release: leave the hold and return
        // to pointing, so the cursor and the indicator can move again. The mode stays
        // locked, and the latch confirms completion until the pointer moves again.
        Release(); ResetDwell("right hold released after pause"); latched=true; anchor=pointer;
        // Returning false makes Tick continue with normal dwell handling; the latch set just above
        // stops that handling from counting again at once.
        return false;
    }
    // While Right is held the game may lock the pointer, so raw input also counts as movement.
    bool MaintainRightHold(long now) {
        if (!pulse.HoldingRight) return false;
        Point pointer=Cursor.Position; IntPtr pointerRoot=GetAncestor(WindowFromPoint(pointer),2);
        if(!UpdateRightHoldScope(pointerRoot,GetAncestor(GetForegroundWindow(),2),IsRightHoldGame(pointerRoot))) return false;
        return ObserveRightHoldActivity(pointer,relativeGameMotion.Consume(Math.Max(2,Math.Min(4,(int)radius.Value))),now);
    }
    void BeginSelectedClick(bool syberia,long now,Func<uint,bool> sender) {
        // Drag alternates: a dwell with no drag in progress starts one, and a dwell during a drag
        // releases it.
        if(mode=="Drag") { if(drag)Release();else pulse.BeginDrag(sender); return; }
        // Only a locked Right in the right-hold game becomes a held button. Stale raw motion is
        // discarded, and the still timer starts now.
        if(UseRightHold(mode,ModeIsLocked,syberia)) { relativeGameMotion.Reset();rightHoldAnchor=Cursor.Position;rightHoldStillSince=now;pulse.BeginDrag(true,sender); return; }
        // The press length is at least 120 ms, so a setting of 60 still holds for 120.
        pulse.Begin(mode=="Right",mode=="Double",Math.Max((int)hold.Value,120),(int)doubleGap.Value,now,sender);
    }
    /// <summary>
    /// Example with a dwell of 800: 400 ms elapsed gives 50, and 800 or more gives 100. A
    /// non-positive dwell, or a start at or after now, gives 0. The multiplication is done in long
    /// to avoid overflow.
    /// </summary>
    static int DwellPercent(long now,long started,int dwellMs) {
        if(dwellMs<=0 || now<=started)return 0;
        long elapsedMs=now-started;
        if(elapsedMs<dwellMs)return (int)(elapsedMs*100L/dwellMs);
        return 100;
    }
    /// <summary>
    /// The per-axis checks catch large moves early; otherwise Euclidean distance decides. With a
    /// tolerance of 15, (10,10) gives 200 ≤ 225 and counts as still, while (11,11) gives 242 &gt;
    /// 225 and counts as moved. Long arithmetic keeps extreme coordinates from overflowing.
    /// </summary>
    static bool MovedBeyond(Point point,Point origin,int tolerance) {
        long x=Math.Abs((long)point.X-origin.X),y=Math.Abs((long)point.Y-origin.Y);
        return x>tolerance || y>tolerance || x*x+y*y>(long)tolerance*tolerance;
    }
    void ClearDwellDisplay() { progress.Value=0;ring.Value=0;nativePointerRing.ClearProgress(); }
    /// <summary>
    /// At completion, progress, pending raw motion and the dwell start are all reset.
    /// </summary>
    void CompleteClickSequence(Point pointer,long completedAt) {
        ClearDwellDisplay(); relativeGameMotion.Reset(); since=completedAt;
        // Repeat while still never applies to the taskbar.
        bool taskbar=IsTaskbarRoot(clickWindow);
        // Without Repeat, or on the taskbar, a pointer still within tolerance of the click point
        // latches there. If it has already moved away, no latch is set and the dwell restarts from
        // the current position.
        latched=(!repeat.Checked || taskbar) && !MovedBeyond(pointer,clickPoint,(int)radius.Value); anchor=latched?clickPoint:pointer;
        ReturnToLeftAfterUse();
    }
    // Returning further than tolerance from the click is new intent, even when the event
    // arrives between one UI timer tick and the next.
    void ObservePointerMovement(Point pointer) {
        // Moving away from the click point while a press runs cancels the press.
        if(pulse.Running && MovedBeyond(pointer,clickPoint,(int)radius.Value)) { Release(); ResetDwell("movement during press"); anchor=pointer; return; }
        // Leaving the latch area unlatches and starts a new countdown at the new position.
        if(latched && MovedBeyond(pointer,anchor,(int)radius.Value)) { ResetDwell("movement after click"); anchor=pointer; }
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { CreateParams p=base.CreateParams;
        // WS_EX_APPWINDOW is removed and the no-activate, topmost and tool-window styles are
        // added, so dwelling on the toolbar never takes focus from the window being clicked.
        p.ExStyle=p.ExStyle & ~0x00040000 /*WS_EX_APPWINDOW*/ | 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000008 /*WS_EX_TOPMOST*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/; return p; } }
    /// <summary>
    /// Usage page 1 with usage 2 is the mouse. RIDEV_INPUTSINK (0x100) delivers its raw input even
    /// while the toolbar is not the foreground window, as it normally is not.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); rawRegistered=RegisterRawInputDevices(new[]{new RAWINPUTDEVICE{page=1,usage=2,flags=0x00000100,target=Handle}},1,(uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))); }
    protected override void WndProc(ref Message m){
        // WM_MOUSEACTIVATE answers MA_NOACTIVATE, so a real click on the toolbar does not activate
        // it.
        if(m.Msg==0x0021){m.Result=(IntPtr)3;return;}
        // On WM_INPUT, the record is copied with RID_INPUT into the 256-byte buffer; the header is
        // 24 bytes in a 64-bit process and 16 in a 32-bit one.
        if(m.Msg==0x00FF){uint got=(uint)rawBuffer.Length;uint header=(uint)(IntPtr.Size==8?24:16);var copied=GetRawInputData(m.LParam,0x10000003,rawBuffer,ref got,header);ObserveRaw(copied,header);}
        // After base processing, WM_DISPLAYCHANGE is forwarded to the topmost keeper.
        base.WndProc(ref m); if(m.Msg==0x007E && topmostKeeper!=null) topmostKeeper.DisplayChanged(); }
    void ObserveRaw(uint got,uint header) {
        // Accepts only a successful read of at least a header plus the 24-byte RAWMOUSE body, with
        // record type 0, a mouse record.
        if(got!=uint.MaxValue && got>=header+24 && BitConverter.ToUInt32(rawBuffer,0)==0) {
            // Within RAWMOUSE, the flags sit at offset 0, last X at 12, last Y at 16 and the extra
            // information at 20.
            int p=(int)header;
            // Pointer synchronization packets carry ExtraInformation 0x4F444D53 and are not user motion.
            if (BitConverter.ToUInt32(rawBuffer,p+20)==0x4F444D53) return;
            int x=BitConverter.ToInt32(rawBuffer,p+12),y=BitConverter.ToInt32(rawBuffer,p+16);
            // Flag bit 1 marks an absolute report. Pending relative motion is dropped, and
            // movement counts only when the position differs from the previous absolute report, so
            // the first report only records it.
            if((BitConverter.ToUInt16(rawBuffer,p)&1)!=0) { relativeGameMotion.Reset();var absolute=new Point(x,y);if(absoluteRaw.HasValue && absoluteRaw.Value!=absolute)rawMoved=true;absoluteRaw=absolute; }
            else { relativeGameMotion.Add(x,y); if(x!=0 || y!=0)rawMoved=true; }
        }
    }
    /// <summary>
    /// The legacy choice is captured when the click starts, so changing it mid-press cannot switch
    /// the sender between the down and up events.
    /// </summary>
    Func<uint,bool> SelectSender() { bool legacyInput=legacy.Checked; return delegate(uint flags){return SendVia(flags,legacyInput);}; }
    /// <summary>
    /// Returns unknown when the process cannot be opened.
    /// </summary>
    static string InputTargetProcess(IntPtr root) {
        uint process; GetWindowThreadProcessId(root,out process);
        try { using(var p=Process.GetProcessById((int)process)) return p.ProcessName; } catch { return "unknown"; }
    }
    /// <summary>
    /// Returns true whenever the batched path is chosen, even if the batch fails, so a timed press
    /// is not sent as well. When BeginPair reports true, the sequence completes right away. Legacy
    /// input always uses the timed press.
    /// </summary>
    bool TryDesktopClick(IntPtr root,long now) {
        string process=InputTargetProcess(root);
        bool paired=!legacy.Checked && DesktopClickCompatibility.ShouldBatch(process,mode);
        // Reads the cached diagnostics field, not the property, so this path never touches the
        // file system to check the flag.
        if(diagnostics && clock.ElapsedMilliseconds<=DiagnosticDuration) {
            try { OpenDwellRuntime.AppendAllText(OpenDwellRuntime.DiagnosticsLogPath,DateTime.UtcNow.ToString("o")+" clickTargetProcess="+process+" delivery="+(paired?"paired":"timed")+"\r\n"); } catch {}
        }
        if(!paired)return false;
        if(pulse.BeginPair(mode=="Right",mode=="Double",now,SendClickPair,delegate(uint flags){return SendVia(flags,false);})) CompleteClickSequence(Cursor.Position,clock.ElapsedMilliseconds);
        return true;
    }
    /// <summary>
    /// Each flag becomes one mouse INPUT without coordinates, so the press happens at the current
    /// pointer position.
    /// </summary>
    uint SendClickPair(uint[] flags) {
        var inputs=new INPUT[flags.Length];
        for(int i=0;i<flags.Length;i++) inputs[i]=new INPUT{type=0,mi=new MOUSEINPUT{flags=flags[i]}};
        // One SendInput call delivers the whole batch; a short count turns dwell clicking off.
        uint sent=SendInput((uint)inputs.Length,inputs,Marshal.SizeOf(typeof(INPUT)));
        if(diagnostics && clock.ElapsedMilliseconds<=DiagnosticDuration) {
            try { OpenDwellRuntime.AppendAllText(OpenDwellRuntime.DiagnosticsLogPath,DateTime.UtcNow.ToString("o")+" clickBatch requested="+inputs.Length+" accepted="+sent+"\r\n"); } catch {}
        }
        // A short count turns clicking off and shows the retry message until Toggle clears it.
        if(sent!=inputs.Length){enabled=false;pause.Text="Start";inputError="Click incomplete. Move away, then turn ON to retry.";}
        return sent;
    }
    // Only the ETS2 process gets system-mouse pointer synchronization.
    bool IsSystemMouseGame(IntPtr root) {
        // Uses the same one-entry cache as IsWindowsOsk, keyed by root and process id, and
        // compares the process name without case.
        uint process; GetWindowThreadProcessId(root,out process);
        if(root==supportedGameRoot && process==supportedGameProcess)return supportedGame;
        supportedGameRoot=root;supportedGameProcess=process;supportedGame=false;
        try { using(var p=Process.GetProcessById((int)process)) supportedGame=string.Equals(p.ProcessName,"eurotrucks2",StringComparison.OrdinalIgnoreCase); } catch {}
        return supportedGame;
    }
    bool IsRightHoldGame(IntPtr root) {
        // A zero root returns false before any lookup, so it never replaces the cached entry.
        if(root==IntPtr.Zero)return false;
        uint process; GetWindowThreadProcessId(root,out process);
        if(root==rightHoldRoot && process==rightHoldProcess)return rightHoldGame;
        rightHoldRoot=root;rightHoldProcess=process;rightHoldGame=false;
        try { using(var p=Process.GetProcessById((int)process)) rightHoldGame=string.Equals(p.ProcessName,"SyberiaHD",StringComparison.OrdinalIgnoreCase); } catch {}
        return rightHoldGame;
    }
    // A physical button is foreign when it is held but not by our own hold; our hold
    // of one button must never mask the other.
    static bool ForeignButtonHeld(bool leftDown,bool rightDown,bool ownLeft,bool ownRight) { return (leftDown && !ownLeft) || (rightDown && !ownRight); }
    void SynchronizeGamePointer(Point pointer,IntPtr pointerRoot,bool own,bool osk,long now) {
        // Examples: right held only by our own hold gives false; left also held while only right
        // is owned gives true; right held while only left is owned gives true.
        bool foreignButton=ForeignButtonHeld((GetAsyncKeyState(1)<0),(GetAsyncKeyState(2)<0),pulse.HoldingLeft,pulse.HoldingRight);
        // GamePointerSynchronizer decides whether to synchronize. Its inputs are whether clicking
        // and sync are both on, the game process check, the foreground root, ownership, the
        // On-Screen Keyboard, a foreign button and a running press.
        bool wanted=GamePointerSynchronizer.ShouldSync(enabled && syncGame.Checked,IsSystemMouseGame(pointerRoot),GetAncestor(GetForegroundWindow(),2),pointerRoot,own,osk,foreignButton,pulse.Running);
        gamePointerSync.TrySync(wanted,pointer,SystemInformation.VirtualScreen,pointerRoot,now,delegate(int x,int y){
            // The extra value is the tag that ObserveRaw filters out, so the two must stay
            // identical.
            var input=new INPUT{type=0,mi=new MOUSEINPUT{x=x,y=y,flags=GamePointerSynchronizer.MoveInputFlags,extra=new UIntPtr(0x4F444D53)}};
            bool sent=SendInput(1,new[]{input},Marshal.SizeOf(typeof(INPUT)))==1;
            // Every attempt updates gameSyncBlocked, so one accepted send clears an earlier block.
            gameSyncBlocked=!sent; TraceMouseInput(GamePointerSynchronizer.MoveInputFlags,sent,false); return sent;
        });
    }
    /// <summary>
    /// mouse_event returns no result, so the legacy path always reports success. SendInput returns
    /// the number of events inserted, and 0 turns clicking off with a message.
    /// </summary>
    bool SendVia(uint flags,bool legacyInput) {
        if(legacyInput){mouse_event(flags,0,0,0,UIntPtr.Zero);TraceMouseInput(flags,true,true);return true;}
        INPUT[] inputs=new[]{new INPUT{type=0,mi=new MOUSEINPUT{flags=flags}}};
        bool sent=SendInput(1,inputs,Marshal.SizeOf(typeof(INPUT)))==1;TraceMouseInput(flags,sent,false);
        if (!sent)
        {
            enabled=false;pause.Text="Start";inputError="Input blocked. Check game permissions or input method.";
}
        return sent;
    }
    /// <summary>
    /// Follows the same popup pattern as the settings form: a user close becomes Hide.
    /// </summary>
    void BuildGameSettings() {
        gameSettings=new Form{Text="Open Dwell — Game settings • Free",ClientSize=new Size(500,540),FormBorderStyle=FormBorderStyle.FixedToolWindow,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,TopMost=true,StartPosition=FormStartPosition.Manual,BackColor=BackColor,Font=Font};
        rawMotion.Text="Locked-cursor movement check (advanced)";rawMotion.Checked=false;
        hideGameCircle.Text="Hide dwell circle outside the toolbar";hideGameCircle.Checked=false;
        legacy.Text="Legacy mouse input (optional alternative)";
        syncGame.Text="Synchronize ETS2 pointer (system mouse)";syncGame.Checked=true;
        Caption(gameSettings,"Game Mode: always ON",18,16,465,28);
        // The four options are stacked 34 px apart from y=50. Any change releases buttons,
        // restarts the dwell, clears the error and sync-block flags, and saves.
        int y=50; foreach(var option in new[]{rawMotion,hideGameCircle,legacy,syncGame}){option.ForeColor=Color.White;option.SetBounds(18,y,465,28);gameSettings.Controls.Add(option);option.CheckedChanged+=delegate{Release();Reset();inputError="";gameSyncBlocked=false;SaveSettings();};y+=34;}
        Caption(gameSettings,"Game Mode is always ON. Mouse presses last at least 0.12 s.",18,199,465,40);
        // The gap ranges from 40 to 500 ms, and the buttons step it by 10 ms.
        doubleGap.Minimum=40;doubleGap.Maximum=500;doubleGap.Value=100;
        Caption(gameSettings,"Double-click gap",18,244,160,25);
        Label gapLabel=Caption(gameSettings,SecondsText(doubleGap.Value),310,244,160,25);
        SettingButton(gameSettings,"−",186,237,48,35,delegate{doubleGap.Value=Math.Max(doubleGap.Minimum,doubleGap.Value-10);});
        SettingButton(gameSettings,"+",242,237,48,35,delegate{doubleGap.Value=Math.Min(doubleGap.Maximum,doubleGap.Value+10);});
        doubleGap.ValueChanged+=delegate{gapLabel.Text=SecondsText(doubleGap.Value);SaveSettings();};
        // Each checkbox or value that actually changes raises its own handler. The final Reset and
        // SaveSettings cover values that were already equal.
        SettingButton(gameSettings,"Apply game defaults",18,288,220,35,delegate{Release();rawMotion.Checked=false;hideGameCircle.Checked=true;legacy.Checked=false;syncGame.Checked=true;snap.Checked=false;hold.Value=120;doubleGap.Value=100;Reset();SaveSettings();});
        Caption(gameSettings,"Administrator access required at startup",252,288,230,42);
        Caption(gameSettings,"Use borderless fullscreen. ETS2 sync needs system-mouse mode; turn it off if movement behaves differently. Try Legacy if standard clicks fail.\nSyberia Remastered: lock Right, then dwell in the game to hold while moving. Pause for a dwell, or choose Left / Release / OFF, to release.",18,340,465,141);
        SettingButton(gameSettings,"Done",368,493,114,34,delegate{SaveSettings();gameSettings.Hide();Reset();});
        gameSettings.FormClosing+=delegate(object sender,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;gameSettings.Hide();SaveSettings();Reset();}};
    }
    /// <summary>
    /// Records the last pressed or clicked button or checkbox in clickedControl, recursively; Tick
    /// keeps that control from dwelling again until the pointer leaves it. Controls added after
    /// this call are not hooked.
    /// </summary>
    void HookInputs(Control root) {
        foreach(Control child in root.Controls) {
            if(child is ButtonBase) { child.MouseDown+=delegate(object sender,MouseEventArgs e){clickedControl=(Control)sender;}; child.Click+=delegate(object sender,EventArgs e){clickedControl=(Control)sender;}; }
            HookInputs(child);
        }
    }
    /// <summary>
    /// Vertical is 64x428 with the grip on top; horizontal is 474x58, with an 18 px grip on the
    /// left and 456 px left for the buttons.
    /// </summary>
    void ApplyOrientation(bool wide) {
        horizontal=wide; var size=new Size(wide?474:64,wide?58:428);
        SuspendLayout();
        toolbar.SuspendLayout();
        try {
            // The size lock is cleared before ClientSize changes and set again at the new size.
            MinimumSize=Size.Empty;MaximumSize=Size.Empty;
            toolbar.FlowDirection=wide?FlowDirection.LeftToRight:FlowDirection.TopDown;
            toolbar.Bounds=wide?new Rectangle(18,0,456,58):new Rectangle(0,18,64,410);
            grip.Bounds=wide?new Rectangle(0,0,18,58):new Rectangle(0,0,64,18);
            grip.Text=wide?"⋮":"•••";
            ClientSize=size;
            MinimumSize=size;
            MaximumSize=size;
        } finally {
            toolbar.ResumeLayout(true);
            ResumeLayout(true);
        }
    }
    // Clamp one popup to one axis of the work area. A popup wider or taller than that area has
    // two legal origins; choose the one that keeps its controls visible, not a third position.
    static int PopupAxis(long value,int start,int span,int popupSpan){ long last=start+Math.Max(0L,(long)span-popupSpan); return (int)Math.Max(start,Math.Min(last,value)); }
    // <summary>Clamp each axis independently. Overlap is accepted only when the popup is larger than the usable area.</summary>
    static Point PopupLocation(Rectangle area,Rectangle bar,Size popup) {
        // Tries the right, left, below and above sides in turn, and each is taken only if the
        // clamped result really clears the bar. Popup sizes of zero or less are rejected before
        // any clamping.
        if(popup.Width<=0 || popup.Height<=0) throw new ArgumentOutOfRangeException("popup");
        // PopupAxis keeps the start between the area start and the last start that still fits. For
        // a 500 px popup in a 1000 px area, 700 becomes 500. A 1200 px popup always starts at the
        // area start, so its left or top edge stays visible.
        int clampedX=PopupAxis(bar.Left,area.Left,area.Width,popup.Width),clampedY=PopupAxis(bar.Top,area.Top,area.Height,popup.Height);
        long right=(long)bar.Left+bar.Width,bottom=(long)bar.Top+bar.Height;
        var rightSide=new Point(PopupAxis(right+8,area.Left,area.Width,popup.Width),clampedY);
        bool fits=popup.Width<=area.Width && popup.Height<=area.Height;
        // Example: area 0..1920, bar at x=1856 with width 64, popup 500. The right side clamps to
        // 1420, which is not past 1920, so it fails. The left side gives 1348, and 1348+500 = 1848
        // ≤ 1856, so the popup goes left.
        if(fits && rightSide.X>=right) return rightSide; // The popup already avoids the bar.
        var leftOverlap=new Point(PopupAxis((long)bar.Left-popup.Width-8,area.Left,area.Width,popup.Width),clampedY);
        if(fits && (long)leftOverlap.X+popup.Width<=bar.Left) return leftOverlap;
        var belowOverlap=new Point(clampedX,PopupAxis(bottom+8,area.Top,area.Height,popup.Height));
        if(fits && belowOverlap.Y>=bottom) return belowOverlap;
        var aboveOverlap=new Point(clampedX,PopupAxis((long)bar.Top-popup.Height-8,area.Top,area.Height,popup.Height));
        if(fits && (long)aboveOverlap.Y+popup.Height<=bar.Top) return aboveOverlap;
        // Neither clear side fits; visibility and the clamp wins over an avoidance position.
        return rightSide;
    }
    /// <summary>
    /// The location is computed before Show, so the popup first appears in place, and again after
    /// Show using the size the shown form reports.
    /// </summary>
    void ShowPopup(Form popup) {
        Rectangle area=Screen.FromControl(this).WorkingArea; popup.StartPosition=FormStartPosition.Manual;
        popup.Location=PopupLocation(area,Bounds,popup.Size); popup.Show(this); popup.Location=PopupLocation(area,Bounds,popup.Size);
    }
    /// <summary>
    /// Example: area (0,0,1920,1040), size 64x428 and point (1900,900) give (1856,612). A size
    /// larger than the area puts the toolbar at the area's left or top.
    /// </summary>
    static Point ClampPosition(Rectangle area,Size size,Point point) {
        return new Point(Math.Max(area.Left,Math.Min(point.X,area.Right-size.Width)),Math.Max(area.Top,Math.Min(point.Y,area.Bottom-size.Height)));
    }
    /// <summary>
    /// With commitUserPosition true, the new location becomes the user's own and any
    /// clip-remembered one is dropped; cancel passes false and keeps it. Dwell re-arms with a 16 px
    /// threshold, and the position is saved once the toolbar has been shown.
    /// </summary>
    void FinishPlacement(bool commitUserPosition=true) {
        if(commitUserPosition) unclippedLocation=null;
        positionSaveTimer.Stop();hovered=null;clickedControl=null;launchPointer=Cursor.Position;movementToArm=16;awaitingMovement=true;Reset();if(positionReady)SavePosition();
        if(topmostKeeper!=null)topmostKeeper.Refresh();
    }
    // Keep the toolbar inside the cursor clip rectangle that a game may set.
    void KeepToolbarReachable() {
        // Layout must not be coerced while starting (before Shown), moving, or selecting a position.
        if (!positionReady || !Visible || movingToolbar || placingToolbar || settings.Visible || gameSettings.Visible || positions.Visible) return;
        // Nothing is adjusted while starting, while moving or placing the toolbar, or while any
        // popup is open.
        CursorClip clipped;
        // Only a readable, non-empty clip rectangle is used.
        if (!GetClipCursor(out clipped) || clipped.Right<=clipped.Left || clipped.Bottom<=clipped.Top) return;
        Rectangle clip=Rectangle.FromLTRB(clipped.Left,clipped.Top,clipped.Right,clipped.Bottom);
        // The working area comes from the monitor that holds most of the clip.
        Rectangle workingArea=Screen.FromRectangle(clip).WorkingArea;
        ApplyCursorClip(clip,workingArea);
    }
    // The user's own placement is remembered while the toolbar is moved into the clip,
    // so the saved position stays the user's choice.
    void ApplyCursorClip(Rectangle clip,Rectangle workingArea) {
        // Do not move the toolbar while a click is being sent.
        if(pulse.Running) return;
        // Placement starts from the remembered user position when there is one, so as the clip
        // changes the toolbar moves back toward the user's choice.
        Point startLocation=unclippedLocation ?? Location;
        Point clipped;
        // ClipToolbarPlacement decides the location; when it returns none, the toolbar stays where
        // it is.
        if(!ClipToolbarPlacement.TryLocation(clip,workingArea,new Rectangle(startLocation,Size),out clipped)) return;
        // The toolbar is already in place; if that place is also the user's own, the remembered
        // position is dropped.
        if(clipped==Location) {
            if(clipped==startLocation) unclippedLocation=null;
            return;
        }
        // The first clip move remembers where the user had put the toolbar.
        if(!unclippedLocation.HasValue) unclippedLocation=Location;
        // placingToolbar keeps the LocationChanged handler from scheduling a save of the clipped
        // position.
        positionSaveTimer.Stop(); placingToolbar=true;
        // Wherever the cursor is after the move is the start of a fresh dwell evaluation,
        // so the latch and anchor reset.
        try { Location=clipped; } finally { placingToolbar=false; }
        // Moving back onto the user's own position ends the need to remember it.
        if(clipped==startLocation) unclippedLocation=null;
        // The hover and clicked control are forgotten, and dwell re-arms with a 16 px threshold.
        hovered=null; clickedControl=null; launchPointer=Cursor.Position; movementToArm=16; awaitingMovement=true;
        ResetDwell("toolbar kept inside pointer area");
        if(topmostKeeper!=null)topmostKeeper.Refresh();
    }
    /// <summary>
    /// The middle row gives the vertical layout, and the top and bottom rows the horizontal one.
    /// dockEdge records the edge, and the location comes from PositionPicker.Destination using the
    /// new size.
    /// </summary>
    void DockToolbar(Rectangle area,int col,int row) {
        placingToolbar=true;
        try {
            ApplyOrientation(row!=1);dockEdge=row==0?"Top":row==2?"Bottom":"None";Location=PositionPicker.Destination(area,Size,col,row);
        } finally {
            placingToolbar=false;
        }
        FinishPlacement();
    }
    /// <summary>
    /// Within 20 px of the top or bottom edge, the toolbar turns horizontal and docks there,
    /// choosing the nearer edge when both apply. Otherwise it turns vertical and snaps to the left
    /// or right edge when within 20 px. Example: an area top of 0 and a bar top of 15 docks
    /// horizontally at y=0.
    /// </summary>
    void PlaceAfterDrag(Rectangle area,Rectangle before) {
        // Distances are computed in long, so large coordinates cannot overflow.
        long topFar=Math.Abs((long)before.Top-area.Top),bottomFar=Math.Abs((long)before.Bottom-area.Bottom);
        bool nearTop=before.Top<=area.Top+20,nearBottom=before.Bottom>=area.Bottom-20;
        placingToolbar=true;
        try {
            if(nearTop||nearBottom){ bool top=nearTop && (!nearBottom || topFar<=bottomFar); ApplyOrientation(true); dockEdge=top?"Top":"Bottom"; var s=ClampPosition(area,Size,before.Location); Location=new Point(s.X,top?area.Top:Math.Max(area.Top,area.Bottom-Height)); }
            else{ ApplyOrientation(false); dockEdge="None"; var s=ClampPosition(area,Size,before.Location); if(Math.Abs((long)before.Left-area.Left)<=20)s.X=area.Left;else if(Math.Abs((long)before.Right-area.Right)<=20)s.X=Math.Max(area.Left,area.Right-Width); Location=s; }
        } finally {
            placingToolbar=false;
        }
        FinishPlacement();
    }
    /// <summary>
    /// Uses the working area of the monitor that holds most of the toolbar.
    /// </summary>
    void FinishToolbarMove() { PlaceAfterDrag(Screen.FromRectangle(Bounds).WorkingArea,Bounds); }
    /// <summary>
    /// The file lines are x, y, orientation and dock edge. A point on no monitor maps to the
    /// nearest one and is clamped into it. A file with only coordinates, or an unknown orientation,
    /// is handled like the end of a drag. A missing or unreadable file leaves the centered start
    /// position.
    /// </summary>
    void RestorePosition() {
        try {var lines=File.ReadAllLines(positionFile);int x,y;if(lines.Length<2||!int.TryParse(lines[0],out x)||!int.TryParse(lines[1],out y))return;
            Rectangle area=Screen.FromPoint(new Point(x,y)).WorkingArea;StartPosition=FormStartPosition.Manual;
            // A horizontal toolbar docked at the top or bottom is pinned to that edge of the
            // current working area, not to the saved Y.
            if(lines.Length>=3 && (lines[2]=="Horizontal"||lines[2]=="Vertical")){ ApplyOrientation(lines[2]=="Horizontal");dockEdge=lines.Length>=4&&(lines[3]=="Top"||lines[3]=="Bottom")?lines[3]:"None";var p=ClampPosition(area,Size,new Point(x,y));if(horizontal&&dockEdge=="Top")p.Y=area.Top;else if(horizontal&&dockEdge=="Bottom")p.Y=Math.Max(area.Top,area.Bottom-Height);Location=p; }
            else PlaceAfterDrag(area,new Rectangle(new Point(x,y),Size));
        } catch {}
    }
    // The clipped location is transient, not the user's last choice.
    void SavePosition() { try { var point=unclippedLocation ?? Location; OpenDwellRuntime.WriteAllLines(positionFile,new[]{point.X.ToString(),point.Y.ToString(),horizontal?"Horizontal":"Vertical",dockEdge}); } catch {} }
    /// <summary>
    /// Runs the overlay and right-hold checks, then drives the foreground, latch and raw-motion
    /// logic directly; failures throw, and the fields changed are reset at the end.
    /// </summary>
    void SelfTestForegroundRearm() {
        Indicator.SelfTest(this);
        SelfTestRightHold();
        // Taskbar class names must match exactly, and a WinForms class must not count as the
        // taskbar.
        if(!IsTaskbarClass("Shell_TrayWnd") || !IsTaskbarClass("Shell_SecondaryTrayWnd") || IsTaskbarClass("WindowsForms10.Window")) throw new InvalidOperationException("Taskbar identity check failed.");
        if(!ExpectedClickActivation(true,false,true) || !ExpectedClickActivation(true,true,false) || ExpectedClickActivation(false,false,true) || ExpectedClickActivation(true,false,false)) throw new InvalidOperationException("Taskbar activation check failed.");
        using(var first=new Form()) using(var second=new Form()) {
            IntPtr firstRoot=first.Handle,secondRoot=second.Handle;
            // Two real forms give distinct root handles. A zero foreground must be ignored and
            // keep the latch, while a switch to the other root must re-arm.
            latched=true;awaitingMovement=false;lastForeground=firstRoot;
            ObserveForegroundChange(IntPtr.Zero);
            if(!latched || awaitingMovement) throw new InvalidOperationException("Transient focus loss must preserve the click latch.");
            ObserveForegroundChange(secondRoot);
            if(!awaitingMovement) throw new InvalidOperationException("Focus changes must not repeat a stationary click.");
            // Activation of the click's own target during a running press must let that
            // press complete instead of resetting it.
            var events=new List<uint>();
            // The fake sender records each flag and reports success, so no real input is sent.
            Func<uint,bool> fake=delegate(uint flags){events.Add(flags);return true;};
            lastForeground=secondRoot;clickWindow=firstRoot;awaitingMovement=false;
            // A left press with a 120 ms length begins at time 0, and the click's own root becomes
            // the foreground during it.
            pulse.Begin(false,false,120,100,0,fake);ObserveForegroundChange(firstRoot);
            // The press must survive that activation and, at 120 ms, send exactly left down
            // (0x0002) and left up (0x0004).
            if(!pulse.Running || awaitingMovement || !pulse.Tick(120) || events.Count!=2 || events[0]!=0x0002 || events[1]!=0x0004) throw new InvalidOperationException("Target activation must complete the original click.");
        }
        // settingsReady is cleared so changing Repeat does not write the settings file; both
        // values come back in finally.
        bool oldReady=settingsReady;bool oldRepeat=repeat.Checked;settingsReady=false;
        try {
            // An existing taskbar window checks the latch without clicking the user's desktop.
            IntPtr taskbar=FindWindow("Shell_TrayWnd",null);
            // Runs only when a taskbar window exists: with Repeat on, a click on it must still
            // latch.
            if(taskbar!=IntPtr.Zero) { repeat.Checked=true;clickWindow=taskbar;clickPoint=Cursor.Position;CompleteClickSequence(clickPoint,clock.ElapsedMilliseconds);if(!latched)throw new InvalidOperationException("Taskbar must not repeat while still."); }
        } finally { repeat.Checked=oldRepeat;settingsReady=oldReady; }
        // ResetDwell must discard pending raw movement.
        relativeGameMotion.Add(10,0);ResetDwell("self-test anchor reset");relativeGameMotion.Add(6,0);
        // After ResetDwell only the later 6 px remains, below the 15 px threshold, so Consume must
        // report no movement.
        if(relativeGameMotion.Consume(15))throw new InvalidOperationException("Dwell reset must discard previous raw movement.");
        relativeGameMotion.Reset();
        relativeGameMotion.Add(10,0);
        // Click completion must discard pending raw movement too.
        clickWindow=IntPtr.Zero;clickPoint=Cursor.Position;CompleteClickSequence(clickPoint,clock.ElapsedMilliseconds);
        // The same check after CompleteClickSequence, which must also drop the earlier 10 px.
        relativeGameMotion.Add(6,0);
        if(relativeGameMotion.Consume(15))throw new InvalidOperationException("Click completion must discard previous raw movement.");
        // Leaves the form disarmed, needing 16 px of movement before the next dwell.
        relativeGameMotion.Reset();lastForeground=IntPtr.Zero;clickWindow=IntPtr.Zero;clickedControl=null;latched=false;awaitingMovement=true;launchPointer=Cursor.Position;movementToArm=16;Reset();
    }
    /// <summary>
    /// The main and secondary taskbars and the notification overflow window all count as the
    /// taskbar.
    /// </summary>
    static bool IsTaskbarClass(string name) { return name=="Shell_TrayWnd" || name=="Shell_SecondaryTrayWnd" || name=="NotifyIconOverflowWindow"; }
    /// <summary>
    /// Reads at most 128 characters of the class name; a zero handle or a failed read is not a
    /// taskbar.
    /// </summary>
    static bool IsTaskbarRoot(IntPtr window) {
        if(window==IntPtr.Zero) return false;
        var name=new StringBuilder(128);
        return GetClassName(window,name,name.Capacity)>0 && IsTaskbarClass(name.ToString());
    }
    /// <summary>
    /// An activation is expected only while a press is busy and either the activated root is the
    /// click's target or the click went to the taskbar.
    /// </summary>
    static bool ExpectedClickActivation(bool busy,bool targetMatch,bool taskbar) { return busy && (targetMatch || taskbar); }

    // A foreground change rearms dwell unless it is the activation caused by our own click.
    void ObserveForegroundChange(IntPtr foreground){
        // A zero handle, as during a transient focus loss, and an unchanged foreground are both
        // ignored.
        if(foreground==IntPtr.Zero || foreground==lastForeground)return;
        // GetAncestor with GA_ROOT (2) compares top-level windows, so activating a child of the
        // clicked window still counts as a match.
        bool expectedActivation=ExpectedClickActivation(pulse.Busy,clickWindow!=IntPtr.Zero && GetAncestor(foreground,2)==clickWindow,IsTaskbarRoot(clickWindow));
        // An unexpected change releases buttons and restarts the dwell. If something had just been
        // clicked, latched or pressed, dwell re-arms only after the pointer moves the tolerance
        // distance, so a resting pointer cannot click the newly active window.
        if(!expectedActivation){bool reset=latched || clickedControl!=null || pulse.Busy;Release();ResetDwell("foreground changed");if(reset){awaitingMovement=true;launchPointer=Cursor.Position;movementToArm=(int)radius.Value;}}
        // lastForeground is updated either way, so each change is handled once.
        lastForeground=foreground;
    }
    static void RequireRightHold(bool condition,string message) { if(!condition) throw new InvalidOperationException("Right-hold self-test: "+message); }
    /// <summary>
    /// Uses fake root handles 101 and 102 and a recording sender, so the right-hold logic runs
    /// without any real window or input; 0x0008 is right down and 0x0010 right up. State is put
    /// back in finally.
    /// </summary>
    void SelfTestRightHold() {
        bool oldEnabled=enabled,oldRaw=rawMotion.Checked,oldReady=settingsReady;string oldMode=mode,oldLocked=lockedMode,oldPause=pause.Text;
        settingsReady=false; var events=new List<uint>();
        Func<uint,bool> fake=delegate(uint flags){events.Add(flags);return true;};
        IntPtr game=new IntPtr(101),other=new IntPtr(102);
        // Left first clears any lock, then Right twice locks it, and a right hold begins in the
        // fake game root.
        Action enterGame=delegate{SelectMode("Left");SelectMode("Right");SelectMode("Right");enabled=true;clickWindow=game;clickPoint=Cursor.Position;events.Clear();BeginSelectedClick(true,0,fake);};
        try {
            RequireRightHold(UseRightHold("Right",true,true) && !UseRightHold("Right",false,true) && !UseRightHold("Right",true,false) && !UseRightHold("Double",true,true),"only locked Syberia Right becomes a hold");
            enterGame();RequireRightHold(pulse.HoldingRight && !pulse.HoldingLeft && pulse.Dragging && events.Count==1 && events[0]==0x0008,"one right-down starts the camera hold");
            // Tick with times up to five million ms must not end a still hold on its own.
            for(int i=1;i<=5;i++){RequireRightHold(UpdateRightHoldScope(game,game,true),"hold remains in its game");RequireRightHold(!pulse.Tick(i*1000000L),"stationary dwell must not end the hold");}
            RequireRightHold(events.Count==1,"holding must not repeat right-down or send right-up");
            enterGame();long dwell=(long)delay.Value;
            // Just under one dwell of stillness keeps the hold, and exactly one dwell releases it
            // while the mode stays locked.
            RequireRightHold(ObserveRightHoldActivity(Cursor.Position,false,dwell-1),"hold allows a full dwell to start moving");
            RequireRightHold(!ObserveRightHoldActivity(Cursor.Position,false,dwell) && !pulse.Busy && latched && ModeIsLocked && events.Count==2 && events[1]==0x0010,"stationary pause releases a camera-locked cursor without unlocking the mode");
            // A stale raw-movement flag must not keep a stationary hold alive.
            rawMotion.Checked=true;enterGame();rawMoved=true;
            // A leftover rawMoved must be cleared, not counted, when the hold ends after a still
            // dwell.
            RequireRightHold(!ObserveRightHoldActivity(Cursor.Position,false,dwell) && latched && !rawMoved,"advanced raw checking must not rearm from stale camera movement");
            rawMotion.Checked=oldRaw;enterGame();long halfDwell=Math.Max(1L,dwell/2);
            // Raw motion every half dwell keeps the hold, and one full dwell after the last motion
            // ends it.
            for(int i=1;i<=5;i++)RequireRightHold(ObserveRightHoldActivity(Cursor.Position,true,i*halfDwell),"raw physical motion keeps a recentered camera cursor held");
            RequireRightHold(events.Count==1 && !ObserveRightHoldActivity(Cursor.Position,false,5*halfDwell+dwell) && events.Count==2 && events[1]==0x0010,"camera hold ends when physical motion stops");
            // The scope cases are 0 pointer on another root, 1 foreground on another root, 2 not
            // the right-hold game, and 3 clicking off. Each must send exactly one right up and
            // keep Right locked.
            for(int scope=0;scope<4;scope++) {
                enterGame();
                if(scope==3)enabled=false;
                bool held=UpdateRightHoldScope(scope==0?other:game,scope==1?other:game,scope!=2);
                RequireRightHold(!held && !pulse.Busy && !pulse.HoldingRight && events.Count==2 && events[1]==0x0010,"leaving pointer/focus/game/power scope releases once");
                RequireRightHold(mode=="Right" && ModeIsLocked,"scope release preserves the locked click type");
                UpdateRightHoldScope(other,other,false);RequireRightHold(events.Count==2,"scope release is not repeated");
            }
            // Left remains the explicit unlock/release; a new camera hold needs Right again.
            enterGame();SelectMode("Left");
            // Selecting Left must release the hold and unlock Right.
            RequireRightHold(!pulse.Busy && mode=="Left" && !ModeIsLocked && events.Count==2 && events[1]==0x0010,"Left releases and unlocks Right");
            enterGame();ReleaseAllButtons(fake);
            // ReleaseAllButtons sends left up and right up after Release's own right up, which
            // gives four events.
            RequireRightHold(!pulse.Busy && events.Count==4 && events[1]==0x0010 && events[2]==0x0004 && events[3]==0x0010,"Release clears both mouse buttons");
            enterGame();Toggle();
            RequireRightHold(!enabled && !pulse.Busy && events.Count==2 && events[1]==0x0010,"OFF releases Right");
            // Unlocked Right stays a short click even in Syberia.
            enabled=true;SelectMode("Left");SelectMode("Right");clickWindow=game;events.Clear();
            // An unlocked Right inside the game must be an ordinary press, right down then right
            // up after 120 ms, returning to Left on completion.
            BeginSelectedClick(true,0,fake);
            RequireRightHold(!pulse.HoldingRight && pulse.Running && pulse.Tick(120) && events.Count==2 && events[0]==0x0008 && events[1]==0x0010,"unlocked Right remains a short click");
            CompleteClickSequence(Cursor.Position,120);RequireRightHold(mode=="Left","one-use Right returns to Left");
            // Locked Right outside Syberia stays a complete click.
            SelectMode("Right");SelectMode("Right");clickWindow=other;events.Clear();
            // A locked Right outside the game is also an ordinary press, and the lock keeps Right
            // selected afterwards.
            BeginSelectedClick(false,0,fake);
            RequireRightHold(!pulse.HoldingRight && pulse.Tick(120) && events.Count==2 && events[0]==0x0008 && events[1]==0x0010,"locked Right outside Syberia remains a short click");
            CompleteClickSequence(Cursor.Position,120);RequireRightHold(mode=="Right" && ModeIsLocked,"ordinary locked clicks keep Right selected");
            // Drag remains independent and still uses ordinary Left down/up.
            SelectMode("Left");SelectMode("Drag");events.Clear();BeginSelectedClick(true,0,fake);
            // Drag inside the game still holds the left button.
            RequireRightHold(pulse.HoldingLeft && !pulse.HoldingRight && events.Count==1 && events[0]==0x0002,"ordinary Drag still holds Left");
            Release();RequireRightHold(!pulse.Busy && events.Count==2 && events[1]==0x0004,"ordinary Drag releases Left");
            // A transient stop failure remains owned and is retried by the normal timer.
            enterGame();Release();events.Clear();int failures=1;
            Func<uint,bool> failingUp=delegate(uint flags){events.Add(flags);if(flags==0x0010&&failures>0){failures--;return false;}return true;};
            BeginSelectedClick(true,0,failingUp);UpdateRightHoldScope(other,game,false);
            RequireRightHold(pulse.Busy && pulse.Running && !pulse.HoldingRight && events.Count==2 && events[1]==0x0010,"failed right-up remains pending");
            RequireRightHold(pulse.Tick(20) && !pulse.Busy && events.Count==3 && events[2]==0x0010,"failed right-up is retried without another down");
            // Explicit ownership preserves the other real physical button during every hold combination.
            RequireRightHold(!ForeignButtonHeld(false,true,false,true) && ForeignButtonHeld(true,true,false,true) && ForeignButtonHeld(true,true,true,false),"owned hold never masks the other physical button");
            // The Left toolbar button must stay usable while a press runs or a button is held.
            RequireRightHold(!MouseBlocksDwell(RecoveryControl(toolbar.Controls[1],true),true),"toolbar Left remains a recovery control");
        } finally {
            // Cancel ends any press left by the checks, and every field the checks touched is put
            // back.
            pulse.Cancel();rawMotion.Checked=oldRaw;settingsReady=oldReady;enabled=oldEnabled;mode=oldMode;lockedMode=oldLocked;pause.Text=oldPause;
            clickWindow=IntPtr.Zero;RefreshModeButtons();Reset();
        }
    }
    /// <summary>
    /// Restarts the dwell after a control change, recorded under the reason control.
    /// </summary>
    void Reset() { ResetDwell("control"); }
    /// <summary>
    /// Starts a fresh countdown from the current pointer: a new anchor, discarded raw motion, a
    /// cleared latch and empty progress. The reason and the count feed diagnostics only.
    /// </summary>
    void ResetDwell(string reason) {
        anchor=Cursor.Position; relativeGameMotion.Reset(); since=clock.ElapsedMilliseconds; latched=false; ClearDwellDisplay();
        diagnosticReason=reason; diagnosticResets++;
    }
    /// <summary>
    /// Returns to Left only when Cancel actually ended a busy press, so releasing an idle state
    /// keeps a one-use mode selected.
    /// </summary>
    void Release() { bool wasBusy=pulse.Busy; pulse.Cancel(); if(wasBusy && !pulse.Busy) ReturnToLeftAfterUse(); }
    /// <summary>
    /// Both button-up events are sent even when no press of ours is pending.
    /// </summary>
    void ReleaseAllButtons(Func<uint,bool> sender) { Release(); sender(0x0004); sender(0x0010); Reset(); }
    /// <summary>
    /// A button or checkbox on one of our own windows counts as a recovery control.
    /// </summary>
    bool RecoveryControl(Control target,bool toolbarTarget) { return toolbarTarget && (target is Button || target is CheckBox); }
    /// <summary>
    /// Foreign targets are blocked while a press runs or a foreign button is held. Recovery
    /// controls never are, so toolbar buttons such as Stop and Left stay reachable.
    /// </summary>
    bool MouseBlocksDwell(bool recoveryControl,bool buttonHeld) { return !recoveryControl && (pulse.Running || buttonHeld); }
    /// <summary>
    /// Each tick runs in this order: clip check, right hold, captions, move loop, foreground, press
    /// progress, right-hold display, movement, game sync, arming, ownership, clicked-control guard,
    /// resets, blocking, then counting and firing.
    /// </summary>
    void Tick(object sender, EventArgs e) {
        KeepToolbarReachable();
        // The hold is checked first, so a hold that has left its scope is released before this
        // tick counts a dwell.
        long now=clock.ElapsedMilliseconds;bool rightHolding=MaintainRightHold(now);
        Text="Open Dwell • "+(enabled?mode:"stopped")+(pulse.HoldingRight?" • holding right":"");
        status.Text=inputError!=""?inputError:(enabled?"ON — "+mode+(pulse.HoldingRight?" (holding right)":""):"OFF — start to enable clicks");
        // While the toolbar is being moved, the dwell start keeps following the clock, so no click
        // can fire.
        if(movingToolbar || placingToolbar) { since=now;UpdatePointerCircle(Cursor.Position,enabled,0);TraceDwell("positioning toolbar",0);return; }
        // Foreground changes are handled before the press advances, so an unexpected activation
        // cancels the press first.
        ObserveForegroundChange(GetForegroundWindow()); if(pulse.Tick(now)) CompleteClickSequence(Cursor.Position,clock.ElapsedMilliseconds);
        // During a hold, the circle shows progress toward the stillness release rather than toward
        // a click.
        if(rightHolding && pulse.HoldingRight){since=now;int holdProgress=DwellPercent(now,rightHoldStillSince,(int)delay.Value);progress.Value=holdProgress;UpdatePointerCircle(Cursor.Position,enabled,holdProgress);TraceDwell("holding right in Syberia",holdProgress);return;}
        Point pointer=Cursor.Position; ObservePointerMovement(pointer);
        IntPtr pointerRoot=GetAncestor(WindowFromPoint(pointer),2);
        // Synchronization applies only when the system-mouse game is both under the pointer and in
        // the foreground.
        bool syncThisTick=enabled && syncGame.Checked && IsSystemMouseGame(pointerRoot) && pointerRoot==GetAncestor(GetForegroundWindow(),2);
        bool gameMouseMoved=false;
        // Otherwise raw motion is discarded every tick, so it cannot build up for later.
        if(syncThisTick) gameMouseMoved=relativeGameMotion.Consume((int)radius.Value);
        else relativeGameMotion.Reset();
        if(gameMouseMoved) { if(pulse.Running)Release();ResetDwell("game mouse moved"); }
        // While disarmed, the circle shows no progress; game mouse motion also arms the dwell.
        if(awaitingMovement) { if(!MovedBeyond(pointer,launchPointer,movementToArm) && !gameMouseMoved){ UpdatePointerCircle(pointer,enabled,0);TraceDwell("waiting for initial movement",0);return; } awaitingMovement=false; }
        Form popup=positions.At(pointer);
        // Ownership is decided by the root window under the pointer.
        Form owner=OwnSurfaceAt(pointerRoot,pointer);
        bool own=owner!=null; Control target=null;
        if(own) {
            // Descends through nested containers such as group boxes until it reaches an input
            // control or finds no child under the pointer.
            Point local=owner.PointToClient(pointer); target=owner.GetChildAtPoint(local);
            while(target!=null && target.HasChildren && !(target is Button||target is CheckBox||target is TrackBar || target is NumericUpDown))
            { Control child=target.GetChildAtPoint(target.PointToClient(pointer)); if(child==null)break;target=child;}
        }
        bool windowsOsk=IsWindowsOsk(pointerRoot);
        SynchronizeGamePointer(pointer,pointerRoot,own,windowsOsk,now);
        // The warning appears over the On-Screen Keyboard in the Store build, or when the process
        // has neither UIAccess nor administrator rights.
        bool oskWarning=windowsOsk && (OpenDwellRuntime.IsStoreBuild || (!inputUiAccess && !IsAdministrator()));
        if(oskWarning)
            status.Text=OpenDwellRuntime.IsStoreBuild?"Protected-window input is unsupported in this Store build":"OSK input needs the trusted accessibility installation.";
        diagnosticOwnRoot=own;diagnosticTarget=OwnControlName(target);
        if(clickedControl!=null) {
            // While the pointer stays on the control just pressed, the dwell restarts on every
            // tick, so that control cannot activate again.
            if(own && target==clickedControl){ UpdatePointerCircle(pointer,enabled?true:own,0);since=now;TraceDwell("waiting to leave toolbar button",0); return; }
            clickedControl=null;
        }
        // Raw movement resets the dwell only with the advanced check on.
        bool rawMovement=rawMoved;rawMoved=false;
        // rawMoved is read and cleared on every tick, so motion from earlier ticks never counts
        // later; over our own windows it is ignored.
        if(rawMotion.Checked && rawMovement && !own) ResetDwell("raw movement");
        // A new control under the pointer restarts the countdown.
        if(target!=hovered){ hovered=target; ResetDwell("toolbar target changed"); }
        // Moving beyond the tolerance from the anchor restarts the countdown there.
        if(MovedBeyond(pointer,anchor,(int)radius.Value)) ResetDwell("pointer moved");
        // Allow our buttons while OFF so Start and Stop remain discoverable by pointing.
        bool dwellControl=own && (target is Button || target is CheckBox) && (positions.Visible?popup!=null:true);
        // Foreign targets need clicking on, no open picker and a pointer outside our windows; a
        // disabled form blocks every target.
        bool dwellReady=Enabled && (dwellControl || (enabled && !positions.Visible && !own));
        bool buttonHeld=ForeignButtonHeld(GetAsyncKeyState(1)<0,GetAsyncKeyState(2)<0,pulse.HoldingLeft,pulse.HoldingRight);
        bool blocked=!dwellReady || MouseBlocksDwell(RecoveryControl(target,dwellControl),buttonHeld);
        // While blocked, the circle stays empty.
        if(blocked){ since=now;progress.Value=0;UpdatePointerCircle(pointer,enabled?true:dwellControl,0);TraceDwell(!dwellReady?(!enabled?"power off":positions.Visible?"position picker":"own background or disabled"):pulse.Running?"sending click":"mouse button held",0);return; }
        // While latched, progress shows zero even though the elapsed time keeps growing; the
        // countdown restarts only on a reset.
        int percent=DwellPercent(clock.ElapsedMilliseconds,since,(int)delay.Value);progress.Value=latched?0:percent;
        // After a click the circle stays empty until the pointer moves again.
        UpdatePointerCircle(pointer,enabled?true:dwellControl,latched?0:percent); TraceDwell(latched?"waiting for movement":"counting",latched?0:percent);
        if(percent>=100 && !latched) {
            // The latch is set before acting, so the next tick cannot fire again.
            latched=true;ClearDwellDisplay();
            // Play at the latch rather than the send, so completion feedback always
            // matches the circle filling — including while the target is busy.
            if(soundEnabled)ClickSound.Play();
            // For our own controls no mouse input is sent: a checkbox toggles, an IconButton
            // raises its click directly, and any other button uses PerformClick.
            if(dwellControl) { if(target is CheckBox)((CheckBox)target).Checked=!((CheckBox)target).Checked; else if(target is IconButton)((IconButton)target).PerformDwellClick(); else ((Button)target).PerformClick(); latched=true; return; }
            // The click point and root are recorded before sending, for the movement, scope and
            // foreground checks. A right hold is considered only when the right-hold game root is
            // also the foreground.
            clickPoint=Cursor.Position; clickWindow=pointerRoot;
            // Targets that need a batched click get it at once; others get a timed press.
            if(!TryDesktopClick(pointerRoot,now))
                BeginSelectedClick(IsRightHoldGame(pointerRoot) && pointerRoot==GetAncestor(GetForegroundWindow(),2),now,SelectSender());
            // The anchor moves to the current pointer, which becomes the reference for the latch.
            anchor=Cursor.Position;
        }
        Text="Open Dwell • "+(enabled?mode:"paused")+(pulse.HoldingRight?" • holding right":drag?" • dragging":"");
        // An OSK warning is left in place; otherwise the status shows the error, or the state, the
        // mode and any held button.
        if(!oskWarning) status.Text=inputError!=""?inputError:(enabled?"Active":"Paused")+" | "+mode+(pulse.HoldingRight?" (holding right)":pulse.HoldingLeft?" (holding left)":"")+" | Hover Start/Stop or Release";}
}
