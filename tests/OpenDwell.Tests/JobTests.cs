using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The programs share one display and one pointer, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the built programs as a user does: under mono, from their folder, on the test run's
/// display, with their data in a folder of the test's own.
/// </summary>
sealed class Session : IDisposable
{
    public static readonly string BuildFolder = typeof(Session).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BuildFolder").Value;
    public readonly string DataHome = Path.Combine(Path.GetTempPath(), "OpenDwell.Tests." + Guid.NewGuid().ToString("N"));
    readonly List<Process> started = new List<Process>();
    readonly List<string> folders = new List<string>();

    public Session() { Directory.CreateDirectory(DataHome); folders.Add(DataHome); }

    public Process Start(string file, string arguments, string folder = null, Action<string> output = null)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder ?? BuildFolder, UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
        info.EnvironmentVariables["ALSA_CONFIG_PATH"] = Path.Combine(BuildFolder, "asound.conf");
        if (output != null) { info.RedirectStandardOutput = true; }
        Process process = Process.Start(info);
        if (output != null) { process.OutputDataReceived += (sender, e) => { if (e.Data != null) output(e.Data); }; process.BeginOutputReadLine(); }
        started.Add(process);
        return process;
    }

    public int Run(params string[] args)
    {
        Process process = Start("mono", "OpenDwell.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
        Assert.True(process.WaitForExit(60000), "OpenDwell.exe did not finish");
        return process.ExitCode;
    }

    public string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "OpenDwell.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        folders.Add(folder);
        return folder;
    }

    public static string Tool(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text.Trim();
        }
    }

    /// <summary>The first window whose name matches the pattern, once one is there.</summary>
    public static string Window(string pattern, int milliseconds = 20000)
    {
        string found = null;
        Eventually(() => (found = Tool("xdotool", "search --name \"" + pattern + "\"").Split('\n')[0]) != "", milliseconds);
        return found;
    }

    public static bool Eventually(Func<bool> condition, int milliseconds)
    {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        foreach (Process process in started) { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } }
        // Programs that a program started from a test folder end with it.
        foreach (string folder in folders) { Tool("pkill", "-f \"" + folder + "\""); Directory.Delete(folder, true); }
    }
}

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
            Assert.Equal(11, session.Run("--unknown"));
            Assert.Equal(11, session.Run("--preview-circle"));
        }
    }

    [Fact]
    public void The_ring_preview_is_a_half_filled_circle()
    {
        using (var session = new Session())
        {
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
            File.WriteAllLines(Path.Combine(session.DataHome, "OpenDwell.position"), new[] { "100", "0", "Horizontal", "Top" });
            string bar = Path.Combine(session.DataHome, "bar.png"), ring = Path.Combine(session.DataHome, "ring.png");
            Assert.Equal(0, session.Run("--preview", bar));
            Assert.Equal(0, session.Run("--preview-circle", ring));
            using (var image = new Bitmap(bar))
            {
                Assert.Equal(new Size(474, 58), image.Size);
                Assert.Equal(Color.FromArgb(248, 248, 248).ToArgb(), image.GetPixel(2, 2).ToArgb());
            }
            using (var image = new Bitmap(ring)) Assert.Equal(Color.FromArgb(74, 232, 125).ToArgb(), image.GetPixel(36, 21).ToArgb());
        }
    }

    [Fact]
    public void Dwelling_turns_the_toolbar_on_clicks_the_window_under_the_pointer_and_closes_it()
    {
        using (var session = new Session())
        {
            var events = new List<string>();
            session.Start("xev", "-geometry 200x150+0+0", output: line => { lock (events) events.Add(line); });
            Process toolbar = session.Start("mono", "OpenDwell.exe");
            string start = Session.Window("^Start$");
            // Dwell counts only once the pointer has left the place where the toolbar started.
            Session.Tool("xdotool", "mousemove 250 300 sleep 0.3 mousemove --window " + start + " 26 23");
            Assert.NotEqual("", Session.Window("^Open Dwell .* Left$", 5000));
            Session.Tool("xdotool", "mousemove 100 75");
            Assert.True(Session.Eventually(() => { lock (events) return events.Any(e => e.StartsWith("ButtonRelease")); }, 5000));
            lock (events) Assert.Contains(events, e => e.Contains("button 1,"));
            Session.Tool("xdotool", "mousemove --window " + Session.Window("^Close$") + " 26 23");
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
            Session.Tool("xdotool", "mousemove --window " + toolbar + " 32 9 sleep 0.3 mousedown 1 sleep 0.2 mousemove_relative -- -40 -60 sleep 0.2 mousemove 300 12 sleep 0.3 mouseup 1");
            Assert.True(Session.Eventually(() => File.Exists(position) && File.ReadAllLines(position).Length == 4, 5000));
            string[] saved = File.ReadAllLines(position);
            Assert.Equal(new[] { "0", "Horizontal", "Top" }, saved.Skip(1));
        }
    }

    [Fact]
    public void The_cursor_watchdog_waits_for_its_toolbar_to_end()
    {
        using (var session = new Session())
        {
            Process owner = session.Start("sleep", "60");
            Process watchdog = session.Start("mono", "OpenDwell.exe --cursor-watchdog " + owner.Id);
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
            string folder = session.Folder(), alone = session.Folder();
            Session.Tool("cp", "-a \"" + Session.BuildFolder + "/.\" \"" + folder + "\"");
            File.Copy(Path.Combine(Session.BuildFolder, "OpenDwell-Startup.exe"), Path.Combine(alone, "OpenDwell-Startup.exe"));
            Assert.True(session.Start("mono", "OpenDwell-Startup.exe", folder).WaitForExit(20000));
            Assert.NotEqual("", Session.Window("^Open Dwell ."));
            Session.Tool("pkill", "-f \"" + folder + "\"");
            Process launcher = session.Start("mono", "OpenDwell-Startup.exe", alone);
            Assert.NotEqual("", Session.Window("^Open Dwell$"));
            Assert.False(launcher.HasExited);
        }
    }
}
