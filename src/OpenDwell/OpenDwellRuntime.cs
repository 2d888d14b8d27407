/*
 * Works out where the program keeps its settings, theme, position, error and diagnostic files, and
 * wraps file writes so the target folder can be created first. Every data path is recomputed on
 * each property read through DataFile, which picks a root from the IsStoreBuild flag. In the store
 * branch the root is the preview folder if ConfigurePreviewData set one, or else a folder found
 * once from the native local application data path and the package family name. A second class
 * builds a short click sound as an in-memory WAV and plays it. Both classes carry SelfTest methods
 * that throw InvalidOperationException when a path or the sound's format drifts from what they
 * expect.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

public static class OpenDwellRuntime {
    public const string StartupTaskId = "OpenDwellStartup";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder family);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        ref Guid folder, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// Every path property and PrepareWrite branch on this flag, so changing it moves every data
    /// file at once.
    /// </summary>
    public static bool IsStoreBuild { get { return false; } }
    public static bool NativeCursorEnabled { get { return !IsStoreBuild; } }
    public static string SettingsPath { get { return DataFile("OpenDwell.settings"); } }
    public static string ThemePath { get { return DataFile("OpenDwell.theme"); } }
    public static string PositionPath { get { return DataFile("OpenDwell.position"); } }
    public static string ErrorLogPath {
        get {
            return IsStoreBuild
                ? DataFile("OpenDwell-error.txt")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-error.txt");
        }
    }
    public static string DiagnosticsEnabledPath {
        get {
            return IsStoreBuild
                ? DataFile("OpenDwell-diagnostics.enabled")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "OpenDwell-diagnostics.enabled");
        }
    }
    /// <summary>
    /// Unlike the error log and diagnostic switch, the desktop log goes to the temp folder rather
    /// than next to the executable.
    /// </summary>
    public static string DiagnosticsLogPath {
        get {
            // Standard accounts may not write to the executable's folder.
            return IsStoreBuild
                ? DataFile("OpenDwell-diagnostics.txt")
                : Path.Combine(Path.GetTempPath(), "OpenDwell-diagnostics.txt");
        }
    }

    /// <summary>
    /// Store builds use the preview folder in preference to the package folder, so a later
    /// ConfigurePreviewData call redirects every path read after it.
    /// </summary>
    private static string DataFile(string name) {
        string root = IsStoreBuild
            ? (previewDirectory ?? storeDirectory.Value)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, name);
    }
    private static string previewDirectory;
    /// <summary>
    /// Does nothing in desktop builds; in store builds it puts data in a PreviewData folder beside
    /// the given image, e.g. C:\shots\a.png gives C:\shots\PreviewData.
    /// </summary>
    public static void ConfigurePreviewData(string imagePath) {
        if (IsStoreBuild) {
            // Keep local visual testing away from the real packaged settings.
            string root = Path.GetDirectoryName(Path.GetFullPath(imagePath));
            previewDirectory = Path.Combine(root, "PreviewData");
        }
    }
    /// <summary>
    /// Only store builds create the parent folder, because their data folder may not exist yet;
    /// desktop writes assume the folder is already there.
    /// </summary>
    private static void PrepareWrite(string path) {
        if (!IsStoreBuild) {
            return;
        }
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }
    }
    public static void WriteAllLines(string path, string[] contents) {
        PrepareWrite(path); File.WriteAllLines(path, contents);
    }
    public static void WriteAllText(string path, string contents) {
        PrepareWrite(path); File.WriteAllText(path, contents);
    }
    public static void AppendAllText(string path, string contents) {
        PrepareWrite(path); File.AppendAllText(path, contents);
    }
    /// <summary>
    /// UseShellExecute is required so the ms-settings URI is handed to the shell instead of being
    /// run as an executable.
    /// </summary>
    public static void OpenStartupSettings() {
        Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
    }
    /// <summary>
    /// Lazy with its default thread-safe mode resolves the package folder once; if the lookup
    /// throws, that same exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<string> storeDirectory = new Lazy<string>(FindStoreDirectory);
    private static string FindStoreDirectory() {
        return ResolveStoreDirectory(NativeLocalAppData(), CurrentPackageFamily());
    }
    /// <summary>
    /// Pure path logic kept apart from the native calls so SelfTest can check it with fixed inputs.
    /// </summary>
    private static string ResolveStoreDirectory(string localAppData, string family) {
        // Packaged and loose-folder previews can otherwise share one folder.
        if (string.IsNullOrEmpty(localAppData) || !Path.IsPathRooted(localAppData)) {
            throw new InvalidOperationException("A rooted local application data path is required.");
        }
        if (string.IsNullOrEmpty(family)) {
            return Path.Combine(localAppData, "OpenDwell", "StorePreview");
        }
        // A family containing "..", a slash or another invalid file-name character could climb out
        // of Packages, so it is refused rather than combined.
        if (family == "." || family == ".." ||
            family.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            family.IndexOf('\\') >= 0 || family.IndexOf('/') >= 0) {
            throw new InvalidOperationException("Invalid package family name.");
        }
        // For example, family Example.OpenDwell_123456789abcd gives
        // LocalAppData\Packages\Example.OpenDwell_123456789abcd\LocalState\OpenDwell.
        return Path.Combine(localAppData, "Packages", family, "LocalState", "OpenDwell");
    }
    /// <summary>
    /// Uses the two-call pattern: a null buffer first asks for the required length, then a buffer
    /// of that size receives the name.
    /// </summary>
    private static string CurrentPackageFamily() {
        uint length = 0;
        int result = GetCurrentPackageFamilyName(ref length, null);
        if (result == 15700) { return null; } // app is not package-activated
        // Anything other than 122 with a length from 1 to 32768 on the sizing call is treated as a
        // failure, which also bounds the buffer allocation.
        if (result != 122 || length == 0 || length > 32768) {
            throw new Win32Exception(result, "Could not determine package identity.");
        }
        var family = new StringBuilder((int)length);
        // The length is passed by reference again so the call can check it against the buffer's
        // capacity.
        result = GetCurrentPackageFamilyName(ref length, family);
        if (result != 0) {
            throw new Win32Exception(result, "Could not read package identity.");
        }
        if (family.Length == 0) { throw new InvalidOperationException("The package family name is empty."); }
        return family.ToString();
    }
    /// <summary>
    /// The native call returns a COM-allocated string that the finally block frees even when a
    /// check below throws.
    /// </summary>
    private static string NativeLocalAppData() {
        Guid folder = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        IntPtr path = IntPtr.Zero;
        try {
            int result = SHGetKnownFolderPath(ref folder, 0x00010000,
                IntPtr.Zero, out path);
            // Negative results are failure HRESULTs, turned into managed exceptions here.
            if (result < 0) { Marshal.ThrowExceptionForHR(result); }
            string value = Marshal.PtrToStringUni(path);
            if (string.IsNullOrEmpty(value)) {
                throw new InvalidOperationException("Local application data is unavailable.");
            }
            return value;
        } finally {
            if (path != IntPtr.Zero) { Marshal.FreeCoTaskMem(path); }
        }
    }
    public static void SelfTest() {
        const string source = @"C:\Users\StoreTest\AppData\Local";
        const string family = "Example.OpenDwell_123456789abcd";
        Require(ResolveStoreDirectory(source, family) ==
            Path.Combine(source, "Packages", family, "LocalState", "OpenDwell"),
            "Packaged data must use its own LocalState.");
        Require(ResolveStoreDirectory(source, null) ==
            Path.Combine(source, "OpenDwell", "StorePreview"),
            "A loose preview must have separate data.");
        // The escape case contains a backslash, so ResolveStoreDirectory must throw; reaching
        // Require with false means it did not.
        bool rejectedEscape = false;
        try { ResolveStoreDirectory(source, "..\\OtherPackage"); }
        catch (InvalidOperationException) { rejectedEscape = true; }
        Require(rejectedEscape, "Package identity cannot escape its data directory.");
        Require(NativeCursorEnabled != IsStoreBuild,
            "Only the desktop build may claim the global cursor lease.");
        Require(StartupTaskId == "OpenDwellStartup",
            "The startup task identity must match the package manifest.");
        // Desktop paths are compared against freshly built expectations, so any change to a
        // desktop file name or folder fails here.
        if (!IsStoreBuild) {
            string desktopData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            Require(SettingsPath == Path.Combine(desktopData, "OpenDwell.settings"),
                "Desktop preferences path changed.");
            Require(PositionPath == Path.Combine(desktopData, "OpenDwell.position"),
                "Desktop position path changed.");
            Require(ErrorLogPath == Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-error.txt"),
                "Desktop error path changed.");
            Require(DiagnosticsEnabledPath == Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "OpenDwell-diagnostics.enabled"),
                "Desktop diagnostic switch changed.");
            Require(DiagnosticsLogPath == Path.Combine(Path.GetTempPath(),
                "OpenDwell-diagnostics.txt"), "Desktop diagnostic log path changed.");
        }
    }
    private static void Require(bool condition, string message) {
        if (!condition) { throw new InvalidOperationException("Runtime environment self-test: " + message); }
    }
}

/// <summary>
/// Creates the click sound once and plays it with any playback exception swallowed.
/// </summary>
internal static class ClickSound {
    // Plain PCM keeps the package independent of Windows' notification sounds.
    private static class Playback {
        private static System.Media.SoundPlayer CreatePlayer() {
            var player = new System.Media.SoundPlayer(
                new MemoryStream(ClickSound.CreateWave(), false));
            player.Load(); // Avoid preparing the feedback sound on the first click.
            return player;
        }
        internal static readonly System.Media.SoundPlayer Player = CreatePlayer();
    }
    private const int SampleRate = 22050;
    /// <summary>
    /// Writes a 44-byte RIFF header then 16-bit mono samples: 882 samples at 22050 Hz is 40 ms and
    /// 1764 data bytes, making the RIFF size 36 + 1764 = 1800, the whole array of 1808 bytes minus
    /// 8.
    /// </summary>
    internal static byte[] CreateWave() {
        // A very short, decaying tick avoids a loud keyboard-style click.
        int sampleCount = 882; // 40 ms
        using (MemoryStream stream = new MemoryStream()) {
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + sampleCount * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16); writer.Write((short)1); writer.Write((short)1);
                // The second value is bytes per second, 22050 samples times 2 bytes for one 16-bit
                // channel.
                writer.Write(SampleRate); writer.Write(SampleRate * 2);
                writer.Write((short)2); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(sampleCount * 2);
                // The fixed seed makes every call return identical bytes.
                uint seed = 0x9E3779B9;
                for (int i = 0; i < sampleCount; i++) {
                    // Deterministic xorshift noise keeps the package reproducible.
                    seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                    double time = i / (double)SampleRate;
                    // Gentle attack and release avoids a hard, speaker-breaking edge.
                    double attack = Math.Min(1.0, i / 12.0);
                    // Attack is 0 at i = 0 and release is 0 at i = 881, so the first and last
                    // samples are exactly zero, which SelfTest checks.
                    double release = Math.Min(1.0, (sampleCount - 1 - i) / 20.0);
                    // The exponential decay drops to about 0.08 halfway through, since exp(-125 ×
                    // 0.02) ≈ 0.082.
                    double envelope = Math.Exp(-125.0 * time) * attack * release;
                    // The low 16 bits, 0 to 65535, map onto roughly -1 to 1.
                    double noise = (seed & 0xFFFF) / 32767.5 - 1.0;
                    // The weights sum to 1, so tone stays within -1 to 1 and, with the envelope at
                    // most 1, samples stay within ±15000.
                    double tone = 0.65 * Math.Sin(2 * Math.PI * 1800 * time) + 0.35 * noise;
                    writer.Write((short)(15000.0 * envelope * tone));
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
    public static void Play() {
        try { Playback.Player.Play(); }
        catch { /* Muted audio output must not stop timer-driven GUI code. */ }
    }
    /// <summary>
    /// Reads the header back at fixed offsets: RIFF size at 4, channels at 22, sample rate at 24,
    /// bits per sample at 34 and data size at 40.
    /// </summary>
    public static void SelfTest() {
        byte[] wave = CreateWave();
        if (Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" ||
            Encoding.ASCII.GetString(wave, 8, 8) != "WAVEfmt " ||
            BitConverter.ToInt32(wave, 4) != wave.Length - 8 ||
            BitConverter.ToInt32(wave, 24) != SampleRate ||
            BitConverter.ToInt16(wave, 22) != 1 ||
            BitConverter.ToInt16(wave, 34) != 16 ||
            BitConverter.ToInt32(wave, 40) != wave.Length - 44) {
            throw new InvalidOperationException("Invalid click sound WAV format.");
        }
        // The peak is taken over the first half of the samples and the tail over those after the
        // three-quarter mark, index 662 onward for 882 samples.
        int samples = (wave.Length - 44) / 2;
        int peak = 0, tail = 0;
        for (int i = 0; i < samples; i++) {
            int value = Math.Abs(BitConverter.ToInt16(wave, 44 + i * 2));
            if (i < samples / 2) { peak = Math.Max(peak, value); }
            if (i > samples * 3 / 4) { tail = Math.Max(tail, value); }
        }
        // A tail of a quarter of the peak or more means the decay was lost; a peak below 1000
        // means the tick is nearly silent.
        if (samples != 882 || peak < 1000 || peak > 15000 || tail >= peak / 4 ||
            BitConverter.ToInt16(wave, 44) != 0 ||
            BitConverter.ToInt16(wave, wave.Length - 2) != 0) {
            throw new InvalidOperationException("Click sound must be a short, fading tick.");
        }
    }
}
