/*
 * Runs the built programs end to end under mono on a live X display and checks their exit codes,
 * preview images, saved files and windows. Session gives each test its own temp folder, set as
 * XDG_DATA_HOME, HOME and TMPDIR, and starts processes into it. On Dispose it kills the processes
 * it started, pkills anything whose command line names one of its folders, and deletes those
 * folders. The toolbar acts on timers the test cannot await, so the tests move the pointer with
 * xdotool, read windows with xwininfo, and poll with Eventually until a window, file or event
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The programs share one display and one pointer, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the built programs as a user does: under mono, from their folder, on the test run's
/// display, with their data, their home (Mono's registry) and their temp folder in a folder of the test's own.
/// </summary>
sealed class Session : IDisposable
{
    /// <summary>
    /// Single throws unless the test assembly carries exactly one "BuildFolder" metadata attribute,
    /// so a build without it fails when Session is first used, not partway through a test.
    /// </summary>
    public static readonly string BuildFolder = typeof(Session).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BuildFolder").Value;
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so the folder name can sit inside the
    /// double-quoted shell arguments built later, such as the pkill pattern, without breaking them.
    /// </summary>
    public readonly string DataHome = Path.Combine(Path.GetTempPath(), "OpenDwell.Tests." + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds every process from Start, including ones a test has already waited for; Dispose skips
    /// those that have exited.
    /// </summary>
    readonly List<Process> started = new List<Process>();
    readonly List<string> folders = new List<string>();

    /// <summary>
    /// DataHome goes into folders so Dispose pkills and deletes it like any folder from Folder.
    /// </summary>
    public Session() { Directory.CreateDirectory(DataHome); folders.Add(DataHome); }

    /// <summary>
    /// Shell execution stays off so the environment changes below take effect. The working folder
    /// defaults to BuildFolder, which is where relative names such as OpenDwell.exe resolve. With
    /// output given, each standard output line is passed to it on a reader thread, so callers guard
    /// their own list with a lock.
    /// </summary>
    public Process Start(string file, string arguments, string folder = null, Action<string> output = null)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder ?? BuildFolder, UseShellExecute = false };
        // With all three pointing at DataHome, saved settings, Mono's registry under HOME/.mono
        // and temp files stay in the test's folder, so one test's saved state never reaches the
        // next.
        info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
        info.EnvironmentVariables["HOME"] = DataHome;
        info.EnvironmentVariables["TMPDIR"] = DataHome;
        // The sound setup is always read from the build folder's asound.conf, even when the
        // program runs from a copy of the build.
        info.EnvironmentVariables["ALSA_CONFIG_PATH"] = Path.Combine(BuildFolder, "asound.conf");
        // Redirection has to be set before Process.Start, or the output can't be read later.
        if (output != null) { info.RedirectStandardOutput = true; }
        Process process = Process.Start(info);
        // The handler is attached before BeginOutputReadLine starts reading, so no early line is
        // lost; a null Data marks the end of the stream and is skipped.
        if (output != null) { process.OutputDataReceived += (sender, e) => { if (e.Data != null) output(e.Data); }; process.BeginOutputReadLine(); }
        started.Add(process);
        return process;
    }

    public int Run(params string[] args)
    {
        // Each argument is wrapped in double quotes so a path stays one argument. A run over 60 s
        // fails the test instead of hanging it.
        Process process = Start("mono", "OpenDwell.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
        Assert.True(process.WaitForExit(60000), "OpenDwell.exe did not finish");
        return process.ExitCode;
    }

    public string Folder()
    {
        // Works like DataHome: a fresh GUID-named folder that Dispose pkills and deletes, for
        // tests that run a program from somewhere other than the build folder.
        string folder = Path.Combine(Path.GetTempPath(), "OpenDwell.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        folders.Add(folder);
        return folder;
    }

    /// <summary>A folder of the test's own with a copy of both programs and the stand-ins.</summary>
    public string CopyOfBuild()
    {
        string folder = Folder();
        // With "/.", cp -a copies the folder's contents, hidden files included and modes kept,
        // into the new folder instead of nesting the build folder inside it.
        Tool("cp", "-a \"" + BuildFolder + "/.\" \"" + folder + "\"");
        return folder;
    }

    public static string Tool(string file, string arguments)
    {
        // Only standard output is redirected. It is read to the end before WaitForExit, so a tool
        // with long output can't block on a full pipe.
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trimming drops the trailing newline, so a tool that printed nothing gives "", which
            // callers test for.
            return text.Trim();
        }
    }

    /// <summary>The first shown window whose name matches the pattern, once one is there.</summary>
    public static string Window(string pattern, int milliseconds = 20000)
    {
        string found = null;
        // xdotool prints one window id per line and the first is taken. If nothing is found in
        // time, Eventually's false is dropped and the "" from the last search is returned; callers
        // assert it is not "".
        Eventually(() => (found = Tool("xdotool", "search --onlyvisible --name \"" + pattern + "\"").Split('\n')[0]) != "", milliseconds);
        return found;
    }

    /// <summary>Rests the pointer on a window, coming from elsewhere: dwell counts only after a move.</summary>
    public static void Dwell(string window)
    {
        // The first move puts the pointer well away from the target, so the second move is a real
        // motion even if the pointer was already resting there. The call returns once xdotool is
        // done; waiting out the dwell is left to the caller's next poll.
        Tool("xdotool", "mousemove 250 300 sleep 0.3 mousemove --window " + window + " 10 10");
    }

    public static bool Eventually(Func<bool> condition, int milliseconds)
    {
        // The condition is checked every 100 ms until the time is up, then once more. A condition
        // that turns true at the deadline still counts, and 0 ms still checks once. A timeout
        // returns false instead of throwing.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        // A process can exit between HasExited and Kill, which throws InvalidOperationException;
        // that is caught so cleanup goes on.
        foreach (Process process in started) { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } }
        // Programs that a program started from a test folder end with it.
        foreach (string folder in folders) { Tool("pkill", "-f \"" + folder + "\""); Directory.Delete(folder, true); }
    }
}

/// <summary>
/// Each test opens its own Session in a using block, so its processes and folders are removed even
/// when an assertion fails.
/// </summary>
public class JobTests
{
    [Fact]
    public void The_self_test_passes()
    {
        using (var session = new Session()) Assert.Equal(0, session.Run("--self-test"));
    }

    [Fact]
    public void Unknown_and_incomplete_arguments_exit_with_11()
    {
        using (var session = new Session())
        {
            // IsUtility needs a path after every preview switch, so "--preview-circle" alone is
            // refused the same way as an unknown switch.
            Assert.Equal(11, session.Run("--unknown"));
            Assert.Equal(11, session.Run("--preview-circle"));
        }
    }

    [Fact]
    public void The_ring_preview_is_a_half_filled_circle()
    {
        using (var session = new Session())
        {
            // A 42 px image is the ring box for a 15 px radius (30 + 12). Pixel (36,21) is the
            // circle's right edge, which a half sweep from the top reaches; (6,21) is its left
            // edge, which it does not.
            string image = Path.Combine(session.DataHome, "ring.png");
            Assert.Equal(0, session.Run("--preview-circle", image));
            using (var ring = new Bitmap(image))
            {
                Assert.Equal(new Size(42, 42), ring.Size);
                Assert.Equal(Color.White.ToArgb(), ring.GetPixel(36, 21).ToArgb());
                Assert.Equal(0, ring.GetPixel(6, 21).A);
            }
        }
    }

    [Fact]
    public void Settings_theme_and_position_are_read_back_at_the_next_start()
    {
        using (var session = new Session())
        {
            // As the settings window writes them: Green circle (colour 1), White theme, docked at the top.
            File.WriteAllLines(Path.Combine(session.DataHome, "OpenDwell.settings"), new[] { "800", "15", "60", "False", "False", "False",
                "True", "True", "True", "False", "False", "False", "100", "motion-v2", "1", "True" });
            File.WriteAllText(Path.Combine(session.DataHome, "OpenDwell.theme"), "Light");
            // Four lines in the form the grip test reads back: a first value, 0, the orientation
            // and the edge.
            File.WriteAllLines(Path.Combine(session.DataHome, "OpenDwell.position"), new[] { "100", "0", "Horizontal", "Top" });
            string bar = Path.Combine(session.DataHome, "bar.png"), ring = Path.Combine(session.DataHome, "ring.png");
            Assert.Equal(0, session.Run("--preview", bar));
            Assert.Equal(0, session.Run("--preview-circle", ring));
            using (var image = new Bitmap(bar))
            {
                // The horizontal orientation makes the bar wider than tall, and the light theme
                // shows in the colour of its corner pixel.
                Assert.Equal(new Size(474, 58), image.Size);
                Assert.Equal(Color.FromArgb(248, 248, 248).ToArgb(), image.GetPixel(2, 2).ToArgb());
            }
            // Colour 1 in the settings inks the ring's right edge in this green instead of the
            // default white.
            using (var image = new Bitmap(ring)) Assert.Equal(Color.FromArgb(74, 232, 125).ToArgb(), image.GetPixel(36, 21).ToArgb());
        }
    }

    [Fact]
    public void Dwelling_turns_the_toolbar_on_clicks_the_window_under_the_pointer_and_closes_it()
    {
        using (var session = new Session())
        {
            // xev lines arrive on the reader thread, so every access to the list takes its lock.
            var events = new List<string>();
            // xev's 200x150 window at the top-left corner puts (100,75) at its centre. xev prints
            // a line for each X event, so a ButtonRelease line shows that a full click arrived.
            session.Start("xev", "-geometry 200x150+0+0", output: line => { lock (events) events.Add(line); });
            Process toolbar = session.Start("mono", "OpenDwell.exe");
            Session.Dwell(Session.Window("^Start$"));
            // The toolbar's title then matches "Open Dwell ... Left", which the test takes as the
            // sign that dwell clicking is on.
            Assert.NotEqual("", Session.Window("^Open Dwell .* Left$", 5000));
            // The pointer comes from the toolbar, so this move alone starts a dwell over xev.
            Session.Tool("xdotool", "mousemove 100 75");
            Assert.True(Session.Eventually(() => { lock (events) return events.Any(e => e.StartsWith("ButtonRelease")); }, 5000));
            // The comma keeps "button 1" from matching a line for any other button whose number
            // begins with 1.
            lock (events) Assert.Contains(events, e => e.Contains("button 1,"));
            Session.Dwell(Session.Window("^Close$"));
            // Closing by dwell must end the toolbar with exit code 0, and by then both the
            // position and settings files exist in DataHome.
            Assert.True(toolbar.WaitForExit(10000), "the toolbar did not close");
            Assert.Equal(0, toolbar.ExitCode);
            Assert.True(File.Exists(Path.Combine(session.DataHome, "OpenDwell.position")));
            Assert.True(File.Exists(Path.Combine(session.DataHome, "OpenDwell.settings")));
        }
    }

    [Fact]
    public void The_grip_drags_the_toolbar_and_it_docks_to_the_near_edge()
    {
        using (var session = new Session())
        {
            session.Start("mono", "OpenDwell.exe");
            // The grip is the toolbar's top 18 pixels.
            string toolbar = Session.Window("^Open Dwell ");
            string position = Path.Combine(session.DataHome, "OpenDwell.position");
            // The press lands at (32,9), inside the grip. The pointer then moves by -40,-60 and on
            // to (300,12), 12 px below the screen's top, before the button is released there.
            Session.Tool("xdotool", "mousemove --window " + toolbar + " 32 9 sleep 0.3 mousedown 1 sleep 0.2 mousemove_relative -- -40 -60 sleep 0.2 mousemove 300 12 sleep 0.3 mouseup 1");
            // Waiting for exactly four lines keeps the check from reading a position file that is
            // only partly written.
            Assert.True(Session.Eventually(() => File.Exists(position) && File.ReadAllLines(position).Length == 4, 5000));
            string[] saved = File.ReadAllLines(position);
            // The first line is not checked; the drop near the top must save 0, Horizontal and
            // Top.
            Assert.Equal(new[] { "0", "Horizontal", "Top" }, saved.Skip(1));
        }
    }

    [Fact]
    public void The_cursor_watchdog_waits_for_its_toolbar_to_end()
    {
        using (var session = new Session())
        {
            // TryRunWatchdog polls by process id, so an unrelated sleep process can be the owner.
            Process owner = session.Start("sleep", "60");
            Process watchdog = session.Start("mono", "OpenDwell.exe --cursor-watchdog " + owner.Id);
            // Still running after 1.5 s shows the watchdog is waiting. After the owner is killed
            // it must exit within 5 s with code 0, well above its 250 ms polling.
            Assert.False(watchdog.WaitForExit(1500));
            owner.Kill();
            owner.WaitForExit();
            Assert.True(watchdog.WaitForExit(5000));
            Assert.Equal(0, watchdog.ExitCode);
        }
    }

    [Fact]
    public void The_launcher_starts_the_toolbar_beside_it_and_says_so_when_it_is_missing()
    {
        using (var session = new Session())
        {
            // The full copy has the toolbar beside the launcher; "alone" has only the launcher, so
            // the launcher there must report that the toolbar is missing.
            string folder = session.CopyOfBuild(), alone = session.Folder();
            File.Copy(Path.Combine(Session.BuildFolder, "OpenDwell-Startup.exe"), Path.Combine(alone, "OpenDwell-Startup.exe"));
            // With the toolbar beside it, the launcher must finish within 20 s, leaving a toolbar
            // window behind.
            Assert.True(session.Start("mono", "OpenDwell-Startup.exe", folder).WaitForExit(20000));
            Assert.NotEqual("", Session.Window("^Open Dwell ."));
            // Ends the copied toolbar, so the only window left for the next search comes from the
            // second launcher.
            Session.Tool("pkill", "-f \"" + folder + "\"");
            Process launcher = session.Start("mono", "OpenDwell-Startup.exe", alone);
            // A window titled exactly "Open Dwell" appears, and the launcher stays running while
            // it is shown.
            Assert.NotEqual("", Session.Window("^Open Dwell$"));
            Assert.False(launcher.HasExited);
        }
    }

    [Fact]
    public void The_settings_window_saves_the_target_size_and_start_after_sign_in_chosen_by_dwell()
    {
        using (var session = new Session())
        {
            session.Start("mono", "OpenDwell.exe");
            Session.Dwell(Session.Window("^Settings$"));
            // The target size's + is the one inside its group.
            string plus = Regex.Match(Session.Tool("xwininfo", "-tree -id " + Session.Window("^Target size$")), "(0x[0-9a-f]+) \"\\+\"").Groups[1].Value;
            // xwininfo -tree prints each child as a hex id followed by its quoted name, and the
            // first child named "+" under the Target size group is taken.
            Session.Dwell(plus);
            string settings = Path.Combine(session.DataHome, "OpenDwell.settings");
            // After one press of +, the settings file's second line must read 16.
            Assert.True(Session.Eventually(() => File.Exists(settings) && File.ReadAllLines(settings).ElementAtOrDefault(1) == "16", 5000));
            Session.Dwell(Session.Window("^Start after Windows sign-in$"));
            // Mono keeps the registry under HOME/.mono, so the CurrentUser Run key's values.xml
            // lands in DataHome. Waiting for the closing tag avoids loading a file that is only
            // partly written.
            string run = Path.Combine(session.DataHome, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
            Assert.True(Session.Eventually(() => File.Exists(run) && File.ReadAllText(run).Contains("</values>"), 5000));
            XElement value = XDocument.Load(run).Root.Elements("value").Single(v => (string)v.Attribute("name") == "OpenDwell");
            // The Run entry must be the quoted path of the launcher in the build folder, not the
            // path of the toolbar.
            Assert.Equal("\"" + Path.Combine(Session.BuildFolder, "OpenDwell-Startup.exe") + "\"", value.Value);
        }
    }

    [Fact]
    public void Game_settings_apply_the_game_defaults_chosen_by_dwell()
    {
        using (var session = new Session())
        {
            string settings = Path.Combine(session.DataHome, "OpenDwell.settings");
            // Press length 60, hide-circle off and a double-click gap of 150 before the defaults.
            File.WriteAllLines(settings, new[] { "800", "15", "60", "False", "False", "False", "False", "True", "True", "False", "False", "False", "150", "motion-v2", "0", "False" });
            session.Start("mono", "OpenDwell.exe");
            Session.Dwell(Session.Window("^Settings$"));
            Session.Dwell(Session.Window("^Game settings$"));
            // Each Dwell opens the next window: settings, then game settings, then the button that
            // applies the defaults.
            Session.Dwell(Session.Window("^Apply game defaults$"));
            // Press length, hide-circle and double-click gap, once the last of their saves is written.
            string[] expected = { "120", "True", "100" }, saved = null;
            // Eventually's result is ignored: the assertion below compares the last lines read, so
            // a failure shows what was actually saved. Indexes 2, 10 and 12 are the three lines
            // named above.
            Session.Eventually(() => { string[] lines = File.ReadAllLines(settings); return (saved = new[] { lines.ElementAtOrDefault(2), lines.ElementAtOrDefault(10), lines.ElementAtOrDefault(12) }).SequenceEqual(expected); }, 5000);
            Assert.Equal(expected, saved);
        }
    }

    [Fact]
    public void The_osk_button_starts_the_on_screen_keyboard_beside_the_exe_and_a_plain_user_is_told_it_needs_rights()
    {
        using (var session = new Session())
        {
            // A user without administrator rights, who runs a copy of the build and reads the display's cookie from the test's folders.
            string folder = session.CopyOfBuild(), osk = Path.Combine(folder, "System32", "osk.exe");
            // Counts only keyboard processes whose /proc exe link is exactly this copy's
            // System32/osk.exe, so keyboards started from other folders are left out.
            Func<Process[]> keyboards = () => Process.GetProcessesByName("osk").Where(p => Session.Tool("readlink", "/proc/" + p.Id + "/exe") == osk).ToArray();
            // Any keyboards already running are recorded so that only a new one counts as started
            // by this test.
            int[] before = keyboards().Select(p => p.Id).ToArray();
            string cookie = Path.Combine(session.DataHome, "Xauthority"), xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
            // The display cookie is copied into DataHome, and the chmod below opens that folder to
            // everyone, so the unprivileged user can connect to the display and write its data
            // there.
            if (xauthority != null) File.Copy(xauthority, cookie);
            Session.Tool("chmod", "-R a+rwX \"" + session.DataHome + "\"");
            // setpriv runs the toolbar as nobody in nogroup with no extra groups, and env points
            // it at the copied cookie.
            session.Start("setpriv", "--reuid=nobody --regid=nogroup --clear-groups env XAUTHORITY=\"" + cookie + "\" mono OpenDwell.exe", folder);
            Session.Dwell(Session.Window("^OSK$"));
            Process keyboard = null;
            // Sets keyboard to the first matching process not in the earlier list; the finally
            // below kills it because the toolbar started it and Session.Start did not.
            bool started = Session.Eventually(() => (keyboard = keyboards().FirstOrDefault(p => !before.Contains(p.Id))) != null, 10000);
            try
            {
                Assert.True(started, "no keyboard was started");
                // The settings window's status line says why clicks into the keyboard may do nothing.
                Session.Dwell(Session.Window("^Settings$"));
                // Waiting for the Game settings window shows the settings window is open before
                // Start is dwelt on.
                Session.Window("^Game settings$");
                Session.Dwell(Session.Window("^Start$"));
                Session.Window("^Open Dwell .* Left$", 5000);
                // Rests the pointer inside the keyboard's window, found by its name prefix; the
                // status line must then show the rights message within 3 s.
                Session.Tool("xdotool", "mousemove --window " + Session.Window("^xvkbd") + " 5 5");
                Assert.NotEqual("", Session.Window("^OSK input needs the trusted accessibility installation\\.$", 3000));
                // Nothing later in the tick puts the plain status back while the pointer stays.
                Assert.False(Session.Eventually(() => Session.Tool("xdotool", "search --onlyvisible --name \"^Active \"") != "", 1000));
            }
            finally { if (keyboard != null) keyboard.Kill(); }
        }
    }

    [Fact]
    public void A_window_opened_over_the_toolbar_is_put_back_below_it()
    {
        using (var session = new Session())
        {
            session.Start("mono", "OpenDwell.exe");
            // xdotool prints window ids in decimal, while xwininfo lists them in hex with a
            // trailing space. The id is rewritten in that form, and the space keeps it from
            // matching a longer id that begins the same way.
            string toolbar = Session.Window("^Open Dwell "), listed = "0x" + long.Parse(toolbar).ToString("x") + " ";
            // The pattern allows negative coordinates. The covering window opens at the toolbar's
            // absolute corner, so it starts out above the toolbar.
            Match place = Regex.Match(Session.Tool("xwininfo", "-id " + toolbar), @"upper-left X:\s+(-?\d+)\s+Absolute upper-left Y:\s+(-?\d+)");
            session.Start("xev", "-name covering -geometry 200x200+" + place.Groups[1].Value + "+" + place.Groups[2].Value);
            Session.Window("^covering$");
            // xwininfo lists the top-level windows top first.
            Assert.True(Session.Eventually(() =>
            {
                List<string> order = Session.Tool("xwininfo", "-root -children").Split('\n').ToList();
                // The toolbar's line must come before the covering window's line in the list.
                return order.FindIndex(l => l.Contains(listed)) < order.FindIndex(l => l.Contains("\"covering\""));
            }, 3000));
        }
    }

    [Fact]
    public void Diagnostics_log_states_while_the_marker_stands_beside_the_exe()
    {
        using (var session = new Session())
        {
            string folder = session.CopyOfBuild();
            // The marker is empty: only its presence next to the exe counts. The log is then
            // expected in DataHome and must contain a " phase=" entry within 20 s.
            File.WriteAllText(Path.Combine(folder, "OpenDwell-diagnostics.enabled"), "");
            session.Start("mono", "OpenDwell.exe", folder);
            string log = Path.Combine(session.DataHome, "OpenDwell-diagnostics.txt");
            Assert.True(Session.Eventually(() => File.Exists(log) && File.ReadAllText(log).Contains(" phase="), 20000));
        }
    }

    [Fact]
    public void A_crash_exits_with_10_and_writes_the_error_log_beside_the_exe()
    {
        using (var session = new Session())
        {
            // Running from a copy keeps OpenDwell-error.txt out of the shared build folder, so
            // finding it proves it came from this run.
            string folder = session.CopyOfBuild();
            // With no display, Windows Forms cannot start.
            Process crashed = session.Start("env", "-u DISPLAY mono OpenDwell.exe --self-test", folder);
            Assert.True(crashed.WaitForExit(60000));
            // Even --self-test fails without a display, and the exit code must be 10, not the 11
            // given for bad arguments.
            Assert.Equal(10, crashed.ExitCode);
            Assert.True(File.Exists(Path.Combine(folder, "OpenDwell-error.txt")));
        }
    }
}
