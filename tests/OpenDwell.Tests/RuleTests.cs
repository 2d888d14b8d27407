/*
 * Checks pure rules in-process, without a display: which argument lists count as utilities, the
 * ring cursor's image, resource layout, redraw steps and watchdog arguments, MousePulse's timed
 * button sequences, and the placement, raising and batching decisions. Most tests call static
 * methods or a fresh object and compare against worked numbers. MousePulseTests records every flag
 * a pulse sends through a fake sender that can refuse chosen flags once, then reads timing and
 * failure from Tick, Busy, Running and Failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void Only_the_self_test_and_complete_preview_lists_are_utilities()
    {
        Assert.True(OpenDwellCommandLine.IsUtility(new[] { "--self-test" }));
        foreach (string preview in new[] { "--preview", "--preview-light", "--preview-settings", "--preview-settings-light",
            "--preview-games", "--preview-active", "--preview-horizontal", "--preview-circle", "--preview-locked" })
        {
            Assert.True(OpenDwellCommandLine.IsUtility(new[] { preview, "out.png" }), preview);
            Assert.False(OpenDwellCommandLine.IsUtility(new[] { preview }), preview + " without a path");
        }
        Assert.True(OpenDwellCommandLine.IsUtility(new[] { "--preview-circle", "out.png", "--game-pointer" }));
        Assert.False(OpenDwellCommandLine.IsUtility(new[] { "--preview", "out.png", "--game-pointer" }));
        Assert.False(OpenDwellCommandLine.IsUtility(new[] { "--self-test", "extra" }));
        // "--cursor-watchdog" is missing from the preview list, so IsUtility rejects it;
        // TryRunWatchdog is what accepts it.
        Assert.False(OpenDwellCommandLine.IsUtility(new[] { "--cursor-watchdog", "12" }));
        Assert.False(OpenDwellCommandLine.IsUtility(new[] { "--unknown" }));
        Assert.False(OpenDwellCommandLine.IsUtility(new string[0]));
    }
}

public class SystemCursorRingTests
{
    /// <summary>
    /// Any nonzero alpha counts, so antialiased edge pixels count as ink.
    /// </summary>
    static bool Inked(Bitmap image, int x, int y) { return image.GetPixel(x, y).A > 0; }

    [Fact]
    public void The_ring_image_fills_clockwise_from_the_top_around_a_centred_hotspot()
    {
        Point hotspot;
        // Box = max(14, 15*2) + 12 = 42, and the hotspot is 42/2 = 21. (21,6) is the top of the
        // circle where the arc starts; at 0 % Draw skips the arc.
        using (Bitmap idle = SystemCursorRing.Draw(0, Color.Green, 15, false, out hotspot))
        {
            Assert.Equal(new Size(42, 42), idle.Size);
            Assert.Equal(new Point(21, 21), hotspot);
            Assert.False(Inked(idle, 21, 6));
        }
        using (Bitmap half = SystemCursorRing.Draw(50, Color.Green, 15, false, out hotspot))
        {
            // 50 % sweeps 180° clockwise from -90°, so the arc ends at the bottom and covers the
            // right half. (36,21) is on the right edge at 6 + 30, under the 5 px pen, so it keeps
            // the full colour.
            Assert.True(Inked(half, 36, 21));
            Assert.False(Inked(half, 6, 21));
            Assert.Equal(Color.Green.ToArgb(), half.GetPixel(36, 21).ToArgb());
        }
        // A radius under 7 keeps the 14 px minimum circle.
        using (Bitmap small = SystemCursorRing.Draw(100, Color.Green, 2, false, out hotspot))
            Assert.Equal(new Size(26, 26), small.Size);
    }

    [Fact]
    public void The_arrow_stands_on_the_hotspot_only_over_the_keyboard()
    {
        Point plain, keyboard;
        // (24,27) lies about 6.7 px from the centre, inside the circle and clear of the ring, so
        // only the arrow can ink it.
        using (Bitmap ring = SystemCursorRing.Draw(50, Color.White, 15, false, out plain))
            Assert.False(Inked(ring, plain.X + 3, plain.Y + 6));
        using (Bitmap ring = SystemCursorRing.Draw(50, Color.White, 15, true, out keyboard))
        {
            // The arrow's tip is put on the hotspot, so osk leaves the hotspot where it was.
            Assert.Equal(plain, keyboard);
            Assert.True(Inked(ring, keyboard.X + 3, keyboard.Y + 6));
            // (31,43) is in the arrow's tail, between its points (x+10,y+24) and (x+14,y+22). Row
            // 43 is outside a 42 px box, so the image must have grown to max(42, 21+28) = 49 rows.
            Assert.True(Inked(ring, keyboard.X + 10, keyboard.Y + 22));
        }
    }

    [Fact]
    public void The_cursor_resource_is_bottom_up_with_a_mask_where_the_image_is_clear()
    {
        Point hotspot;
        byte[] resource;
        using (Bitmap image = SystemCursorRing.Draw(50, Color.White, 15, false, out hotspot))
            resource = SystemCursorRing.CursorResource(image, hotspot);
        Assert.Equal(21, BitConverter.ToUInt16(resource, 0));
        Assert.Equal(21, BitConverter.ToUInt16(resource, 2));
        // Offsets 0 and 2 hold the hotspot and 4 the header size. 8 holds the width, 12 twice the
        // height (84) for the colour and mask halves together, and 18 the 32 bits per pixel.
        Assert.Equal(42, BitConverter.ToInt32(resource, 8));
        Assert.Equal(84, BitConverter.ToInt32(resource, 12));
        Assert.Equal(32, BitConverter.ToUInt16(resource, 18));
        // Pixels start after the 4 hotspot bytes and the 40-byte header. Each mask row is
        // (42+31)/32*4 = 8 bytes, hence the 20 * 8 row offsets.
        int pixels = 44, mask = pixels + 42 * 42 * 4;
        // Image row 21 (the centre) is stored as row 42-1-21 = 20 from the bottom.
        int inked = pixels + (20 * 42 + 36) * 4, clear = pixels + (20 * 42 + 6) * 4;
        Assert.Equal(255, resource[inked + 3]);
        Assert.Equal(0, resource[clear + 3]);
        // Column 36 is bit 0x80 >> 4 of mask byte 4. Its bit is clear where the ring is inked and
        // set at transparent column 6.
        Assert.Equal(0, resource[mask + 20 * 8 + 36 / 8] & (0x80 >> (36 % 8)));
        Assert.NotEqual(0, resource[mask + 20 * 8 + 6 / 8] & (0x80 >> (6 % 8)));
    }

    /// <summary>
    /// 800 ms: step = ceil(5000/800) = 7, so 55 becomes 49 and 100 becomes 98; a full dwell never
    /// shows more than 98 % at that length.
    /// </summary>
    [Fact]
    public void Redraw_steps_span_at_least_fifty_milliseconds_of_the_dwell()
    {
        // 800 ms: steps of 7 % (56 ms); 2000 ms: steps of 3 % (60 ms); 5000 ms: every percent.
        Assert.Equal(new[] { 0, 7, 49, 98 }, Array.ConvertAll(new[] { 6, 7, 55, 100 }, p => SystemCursorRing.StepPercent(p, 800)));
        // ceil(5000/2000) = 3, so 50 drops to 48. At 5000 ms the step is 1, and at 250 ms it is
        // 20, with 150 first clamped to 100.
        Assert.Equal(new[] { 0, 3, 48 }, Array.ConvertAll(new[] { 2, 3, 50 }, p => SystemCursorRing.StepPercent(p, 2000)));
        Assert.Equal(37, SystemCursorRing.StepPercent(37, 5000));
        Assert.Equal(100, SystemCursorRing.StepPercent(150, 250));
    }

    [Fact]
    public void The_watchdog_runs_for_its_own_argument_list_only()
    {
        Assert.False(SystemCursorRing.TryRunWatchdog(new string[0]));
        Assert.False(SystemCursorRing.TryRunWatchdog(new[] { "--self-test" }));
        Assert.False(SystemCursorRing.TryRunWatchdog(new[] { "--cursor-watchdog" }));
        // NumberStyles.None rejects a sign, so "-5" fails to parse and is refused before any
        // polling.
        Assert.False(SystemCursorRing.TryRunWatchdog(new[] { "--cursor-watchdog", "-5" }));
        Assert.False(SystemCursorRing.TryRunWatchdog(new[] { "--cursor-watchdog", "12", "13" }));
    }
}

public class MousePulseTests
{
    /// <summary>
    /// Shared by every sender a test makes; tests clear it between scenarios.
    /// </summary>
    readonly List<uint> sent = new List<uint>();
    Func<uint, bool> Sender(params uint[] refusedOnce)
    {
        var refuse = new List<uint>(refusedOnce);
        // Remove succeeds only on a listed flag's first send, so that send is refused and any
        // later send of the same flag is accepted.
        return flags => { sent.Add(flags); return !refuse.Remove(flags); };
    }

    [Fact]
    public void Timed_clicks_hold_each_press_and_wait_the_gap_between_double_presses()
    {
        // The press goes out inside Begin; the arguments here give a 120 ms hold starting at time
        // 0, and Tick returns true only once the release is sent.
        var pulse = new MousePulse();
        pulse.Begin(true, false, 120, 100, 0, Sender());
        Assert.True(pulse.Running);
        Assert.False(pulse.Tick(119));
        Assert.True(pulse.Tick(120));
        Assert.Equal(new uint[] { 0x0008, 0x0010 }, sent);

        sent.Clear();
        // Starting at 1000: release at 1120, the 100 ms gap until 1220, second press at 1220,
        // second release at 1340, when Tick first returns true.
        pulse.Begin(false, true, 120, 100, 1000, Sender());
        Assert.False(pulse.Tick(1120));
        Assert.False(pulse.Tick(1219));
        Assert.False(pulse.Tick(1220));
        Assert.True(pulse.Tick(1340));
        Assert.Equal(new uint[] { 0x0002, 0x0004, 0x0002, 0x0004 }, sent);
        Assert.False(pulse.Busy);
    }

    [Fact]
    public void A_refused_press_sends_no_release_and_a_refused_release_is_retried()
    {
        var pulse = new MousePulse();
        // The press is refused inside Begin. Failed is set, and no release is owed because nothing
        // was pressed.
        pulse.Begin(false, false, 120, 100, 0, Sender(0x0002));
        Assert.True(pulse.Failed);
        Assert.False(pulse.Busy);
        Assert.Equal(new uint[] { 0x0002 }, sent);

        sent.Clear();
        pulse.Begin(false, false, 120, 100, 0, Sender(0x0004));
        // The refused release leaves the pulse Busy. It is retried 20 ms later: not at 139, but at
        // 140.
        Assert.False(pulse.Tick(120));
        Assert.True(pulse.Failed && pulse.Busy);
        Assert.False(pulse.Tick(139));
        Assert.True(pulse.Tick(140));
        Assert.Equal(new uint[] { 0x0002, 0x0004, 0x0004 }, sent);
    }

    [Fact]
    public void A_batch_cut_after_a_press_owes_its_release_at_once()
    {
        var pulse = new MousePulse();
        // The batch function's result is taken as how many of the pair's events went out: all 4 of
        // a double click means nothing is owed.
        Assert.True(pulse.BeginPair(false, true, 0, batch => 4, Sender()));
        Assert.False(pulse.Busy);

        // Only 1 event went out, the press, so the release is owed and Tick sends it at once
        // through the sender, which is the only flag recorded.
        Assert.False(pulse.BeginPair(true, false, 50, batch => 1, Sender()));
        Assert.True(pulse.Failed && pulse.Running);
        Assert.True(pulse.Tick(50));
        Assert.Equal(new uint[] { 0x0010 }, sent);

        // With 0 sent nothing was pressed and nothing is owed; a right double click is rejected
        // with ArgumentException.
        Assert.False(pulse.BeginPair(false, false, 60, batch => 0, Sender()));
        Assert.False(pulse.Busy);
        Assert.Throws<ArgumentException>(() => pulse.BeginPair(true, true, 0, batch => 4, Sender()));
    }

    [Fact]
    public void A_drag_holds_its_button_until_cancelled_and_a_refused_release_stays_owed()
    {
        var pulse = new MousePulse();
        // Right drag: the press is held however many ticks pass. Cancel sends the refused release,
        // which stays owed until the next Tick retries it.
        pulse.BeginDrag(true, Sender(0x0010));
        Assert.True(pulse.HoldingRight && !pulse.HoldingLeft && !pulse.Running);
        Assert.False(pulse.Tick(1000000));
        pulse.Cancel();
        Assert.True(pulse.Busy && pulse.Failed && !pulse.Dragging);
        Assert.True(pulse.Tick(0));
        Assert.Equal(new uint[] { 0x0008, 0x0010, 0x0010 }, sent);

        sent.Clear();
        // With no side chosen the drag uses the left button, and an accepted release on Cancel
        // leaves nothing owed.
        pulse.BeginDrag(Sender());
        Assert.True(pulse.HoldingLeft);
        pulse.Cancel();
        Assert.False(pulse.Busy);
        Assert.Equal(new uint[] { 0x0002, 0x0004 }, sent);
    }
}

public class PlacementTests
{
    [Fact]
    public void Picker_destinations_span_the_area_and_pin_an_oversized_bar_to_its_corner()
    {
        // The area lies left of the primary screen. Free space is 1920-64 = 1856 across and
        // 1040-428 = 612 down; the middle cell adds half of each (928, 306), and cell 2 adds all
        // of it.
        var area = new Rectangle(-1920, 40, 1920, 1040);
        var bar = new Size(64, 428);
        Assert.Equal(new Point(-1920, 40), PositionPicker.Destination(area, bar, 0, 0));
        Assert.Equal(new Point(-1920 + 928, 40 + 306), PositionPicker.Destination(area, bar, 1, 1));
        Assert.Equal(new Point(-64, 1080 - 428), PositionPicker.Destination(area, bar, 2, 2));
        // A 50x50 area cannot hold the bar, so even cell 2,2 pins it to the area's top-left
        // corner.
        Assert.Equal(new Point(10, 20), PositionPicker.Destination(new Rectangle(10, 20, 50, 50), bar, 2, 2));
    }

    [Fact]
    public void The_toolbar_is_kept_inside_the_clip_and_the_working_area_or_refused()
    {
        var screen = new Rectangle(0, 0, 1920, 1080);
        var work = new Rectangle(0, 0, 1920, 1040);
        Point destination;
        Assert.True(ClipToolbarPlacement.TryLocation(screen, work, new Rectangle(100, 100, 64, 428), out destination));
        Assert.Equal(new Point(100, 100), destination);
        var game = new Rectangle(400, 300, 800, 600);
        // The bar is pulled inside the 400..1200 by 300..900 clip: x = 1200-64 and y = 900-428.
        Assert.True(ClipToolbarPlacement.TryLocation(game, work, new Rectangle(1800, 900, 64, 428), out destination));
        Assert.Equal(new Point(1200 - 64, 900 - 428), destination);
        // The working area's bottom of 1040 moves the bar up to 940, which still lies inside the
        // clip that starts at 900.
        Assert.True(ClipToolbarPlacement.TryLocation(new Rectangle(0, 900, 500, 180), work, new Rectangle(0, 1000, 100, 100), out destination));
        Assert.Equal(new Point(0, 940), destination);
        // A clip only 200 px tall can't hold a 428 px bar, and a zero-width bar is refused as
        // well.
        Assert.False(ClipToolbarPlacement.TryLocation(new Rectangle(0, 0, 300, 200), work, new Rectangle(500, 500, 64, 428), out destination));
        Assert.False(ClipToolbarPlacement.TryLocation(screen, work, new Rectangle(5, 5, 0, 428), out destination));
    }

    [Fact]
    public void The_toolbar_is_raised_only_over_our_own_or_windowed_foregrounds()
    {
        var monitor = new Rectangle(0, 0, 1920, 1080);
        Assert.True(ToolbarTopmostKeeper.MayRaiseAfterTransition(monitor, monitor, true));
        Assert.False(ToolbarTopmostKeeper.MayRaiseAfterTransition(monitor, monitor, false));
        // A 1 px inset on every side still counts as covering the monitor; 2 px in from the left,
        // or 80 px short of the bottom, counts as windowed, and an empty rectangle is refused.
        Assert.False(ToolbarTopmostKeeper.MayRaiseAfterTransition(new Rectangle(1, 1, 1918, 1078), monitor, false));
        Assert.True(ToolbarTopmostKeeper.MayRaiseAfterTransition(new Rectangle(2, 0, 1918, 1080), monitor, false));
        Assert.True(ToolbarTopmostKeeper.MayRaiseAfterTransition(new Rectangle(0, 0, 1920, 1000), monitor, false));
        Assert.False(ToolbarTopmostKeeper.MayRaiseAfterTransition(Rectangle.Empty, monitor, false));
    }

    [Fact]
    public void Only_the_shell_processes_batch_single_and_double_clicks()
    {
        // Process names match regardless of case; drags are never batched, and a null name is
        // refused.
        Assert.True(DesktopClickCompatibility.ShouldBatch("explorer", "Left"));
        Assert.True(DesktopClickCompatibility.ShouldBatch("EXPLORER", "Double"));
        Assert.True(DesktopClickCompatibility.ShouldBatch("nortonui", "Right"));
        Assert.False(DesktopClickCompatibility.ShouldBatch("explorer", "Drag"));
        Assert.False(DesktopClickCompatibility.ShouldBatch("notepad", "Left"));
        Assert.False(DesktopClickCompatibility.ShouldBatch(null, "Left"));
    }
}
