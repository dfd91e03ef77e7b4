using RalveTix;
using Xunit;

public sealed class FocusClockTests
{
    [Fact]
    public void PauseKeepsRemainingTime()
    {
        var clock = new FocusClock(25);
        clock.Toggle(); clock.Deadline = DateTime.UtcNow.AddMinutes(15);
        clock.Toggle();
        Assert.False(clock.Running);
        Assert.InRange(clock.Remaining.TotalMinutes, 14.99, 15);
        Assert.Equal(clock.Remaining, clock.Left);
        clock.Toggle();
        Assert.InRange((clock.Deadline - DateTime.UtcNow).TotalMinutes, 14.98, 15);
    }

    [Fact]
    public void PastDeadlineFinishesOnce()
    {
        var clock = new FocusClock(25);
        Assert.False(clock.Tick());
        clock.Toggle();
        Assert.False(clock.Tick());
        clock.Deadline = DateTime.UtcNow.AddMinutes(-2);
        Assert.True(clock.Tick());
        Assert.False(clock.Tick());
        Assert.Equal((false, TimeSpan.Zero), (clock.Running, clock.Left));
    }

    [Fact]
    public void ResetStopsAndSetsBreak()
    {
        var clock = new FocusClock(25); clock.Toggle();
        clock.Reset(5, true);
        Assert.Equal((false, true, TimeSpan.FromMinutes(5)), (clock.Running, clock.IsBreak, clock.Left));
    }
}

public sealed class ScheduleTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvetix-tests", Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }
    static readonly DateTime Noon = new DateTime(2026, 11, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void MessageTestsPass()
    {
        var report = new List<string>();
        MessageTests.Run(new StateStore(dir), report);
        Assert.StartsWith("PASS: Unicode/emoji messages", Assert.Single(report));
    }

    [Fact]
    public void LinesAreTrimmedCappedAndUnchangedSettingsKeepRotation()
    {
        var p = new Preferences { RunningTextEnabled = true, TextEveryMinutes = 1, CustomMessages = "  a  \r\n\r\n   \n" + string.Join("\n", Enumerable.Range(1, 25)) };
        var schedule = new MessageSchedule(); schedule.Configure(p, Noon);
        var shown = new List<string>();
        for (int i = 0; i < 21; i++) { schedule.Tick(schedule.NextAt, true); shown.Add(schedule.Current); schedule.Configure(p, Noon); schedule.Tick(schedule.Until, true); }
        Assert.Equal(new[] { "a" }.Concat(Enumerable.Range(1, 19).Select(i => i.ToString())).Append("a"), shown);
    }

    [Fact]
    public void ZeroGapStartsNextAtOnceAndEmptyPreviewDeclines()
    {
        var p = new Preferences { RunningTextEnabled = true, TextEveryMinutes = 0, TextDurationSeconds = 8, CustomMessages = "a\nb" };
        var schedule = new MessageSchedule(); schedule.Configure(p, Noon);
        schedule.Tick(Noon, true);
        schedule.Tick(schedule.Until, true);
        Assert.Equal("b", schedule.Current);
        p.CustomMessages = " \n ";
        Assert.False(schedule.Preview(p, Noon));
        Assert.Equal("", schedule.Current);
    }
}

public sealed class AccessTests
{
    [Fact]
    public void PauseEndsAfterDeadlineOnlyWithPointerOutside()
    {
        var now = new DateTime(2026, 11, 1, 12, 0, 0);
        var pause = new AccessPause(); pause.Begin(now, 10);
        Assert.True(pause.Poll(now.AddSeconds(9), false));
        Assert.True(pause.Poll(now.AddSeconds(10), true));
        Assert.False(pause.Poll(now.AddSeconds(11), false));
        pause.Begin(now, 10); pause.Resume();
        Assert.False(pause.Active);
    }

    [Theory]
    [InlineData(3, 78, true)] [InlineData(2, 32, true)] [InlineData(1, 122, true)] [InlineData(2, 96, true)]
    [InlineData(0, 78, false)] [InlineData(4, 78, false)] [InlineData(10, 78, false)]
    [InlineData(3, 123, false)] [InlineData(3, 47, false)] [InlineData(3, 91, false)]
    public void ShortcutNeedsCtrlOrAltAndAllowedKey(int modifiers, int key, bool valid)
        => Assert.Equal(valid, ShortcutService.Valid(modifiers, key));
}

public sealed class NotchTextTests
{
    [Theory]
    [InlineData("clock", true, "Song", "17:24")]
    [InlineData("music", false, "Song", "Song")]
    [InlineData("auto", true, "Song", "Song")]
    [InlineData("auto", false, "Song", "17:24")]
    [InlineData("music", true, " ", "17:24")]
    public void CompactShowsClockOrTrack(string mode, bool playing, string title, string expected)
        => Assert.Equal(expected, L.Compact(new Preferences { CompactMode = mode }, playing, true, title, new DateTime(2026, 11, 1, 17, 24, 0), 200));

    [Fact]
    public void PlacementCentersOnNegativeMonitorAndClampsToScreen()
    {
        var negative = Native.PositionedBounds(new System.Drawing.Rectangle(-1920, -200, 1920, 1080), 400, 80, 0, 12, 1.5);
        Assert.Equal((-1160, -182), (negative.X, negative.Y));
        Assert.Equal(1920, Native.PositionedBounds(new System.Drawing.Rectangle(0, 0, 1920, 1080), 400, 80, 2, 0, 1).Right);
        Assert.Equal(0, Native.PositionedBounds(new System.Drawing.Rectangle(0, 0, 1920, 1080), 400, 80, -2, 0, 1).X);
    }

    [Fact]
    public void LrcParsesFractionsAndSeveralTagsSkipsMetadataAndSorts()
    {
        var lines = MediaService.ParseLrc("[ar:Artist]\r\n[01:05.25]second\r\n[00:10.50][00:02] first \r\nplain\n");
        Assert.Equal(new[] { (2.0, "first"), (10.5, "first"), (65.25, "second") }, lines.Select(l => (l.Seconds, l.Text)));
    }
}
