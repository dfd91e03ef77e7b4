/*
 * Exercises the persistent state store against a throwaway folder, covering save and reload,
 * fallback from a corrupt state file to its backup and then to defaults, and logging of a failed
 * save. It also covers migration and clamping of settings at load time, the file shelf, and the
 * water log. Most tests write through one store and then read the result back through a second
 * store built on the same folder.
 */
using RalveTix;
using Xunit;

public sealed class StateStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder under the temp path, so state files never leak
    /// between tests; Dispose removes it and ignores any delete failure.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "ralvetix-tests", Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    StateStore Saved(Action<Preferences> change)
    {
        // Returns a freshly loaded store, so the changed settings pass through whatever load does
        // to them: migration, clamping and fallback.
        var store = new StateStore(dir); change(store.Data.Settings); store.Save(); return new StateStore(dir);
    }

    [Fact]
    public void SaveAndReloadKeepsData()
    {
        var store = new StateStore(dir);
        store.Data.Tasks.Add(new TodoItem { Text = "task", Due = new DateTime(2026, 11, 1, 9, 30, 0) });
        store.Data.Settings.Language = "en"; store.Data.Settings.Scale = 1.25;
        // Subscribed only after the edits, so the count of one shows that a single Save raises
        // Changed exactly once.
        int changed = 0; store.Changed += () => changed++;
        store.Save();
        var loaded = new StateStore(dir);
        Assert.Equal(1, changed);
        Assert.Equal("task", loaded.Data.Tasks.Single().Text);
        Assert.Equal(new DateTime(2026, 11, 1, 9, 30, 0), loaded.Data.Tasks[0].Due);
        Assert.Equal(("en", 1.25, 14), (loaded.Data.Settings.Language, loaded.Data.Settings.Scale, loaded.Data.Settings.SettingsRevision));
    }

    [Fact]
    public void CorruptStateFallsBackToBackupThenDefaults()
    {
        var store = new StateStore(dir);
        store.Data.Tasks.Add(new TodoItem { Text = "first" }); store.Save();
        store.Data.Tasks.Add(new TodoItem { Text = "second" }); store.Save();
        File.WriteAllText(Path.Combine(dir, "state.xml"), "broken");
        // After two saves the backup holds the first save, so a corrupt main file yields only
        // "first".
        Assert.Equal(new[] { "first" }, new StateStore(dir).Data.Tasks.Select(t => t.Text));
        // A truncated backup as well leaves nothing loadable, and the test expects default data
        // with language "id".
        File.WriteAllText(Path.Combine(dir, "state.backup.xml"), "<AppData");
        var fresh = new StateStore(dir);
        Assert.Empty(fresh.Data.Tasks);
        Assert.Equal("id", fresh.Data.Settings.Language);
    }

    [Fact]
    public void FailedSaveIsLoggedAndStillRaisesChanged()
    {
        var store = new StateStore(dir);
        // A directory sitting at the state file's path makes the write fail.
        Directory.CreateDirectory(Path.Combine(dir, "state.xml"));
        bool changed = false; store.Changed += () => changed = true;
        store.Save();
        Assert.True(changed);
        Assert.Contains("Exception", File.ReadAllText(Path.Combine(dir, "errors.log")));
    }

    [Theory]
    [InlineData(12, 0, 0, 60)]
    [InlineData(13, .2, 10, 60)]
    [InlineData(14, .2, 10, 30)]
    public void RevisionMigrationsRunOnce(int revision, double offset, double gap, int fps)
    {
        // Revision 12 expects Offset and TopGap reset to 0 and fps set to 60; revision 13 only
        // changes fps; at revision 14 nothing changes. Every case ends at revision 14.
        var s = Saved(p => { p.SettingsRevision = revision; p.Offset = .2; p.TopGap = 10; p.AnimationFps = 30; }).Data.Settings;
        Assert.Equal((offset, gap, fps, 14), (s.Offset, s.TopGap, s.AnimationFps, s.SettingsRevision));
    }

    [Fact]
    public void OutOfRangeValuesAreClamped()
    {
        // Revision 14 skips the migrations, so only clamping acts: 3→1.5, -1→-.35, -4→1, 900→520,
        // 99→64.
        var s = Saved(p => { p.SettingsRevision = 14; p.Scale = 3; p.Offset = -1; p.FocusMinutes = -4; p.CompactClockWidth = 900; p.TopGap = 99; }).Data.Settings;
        Assert.Equal((1.5, -.35, 1, 520.0, 64.0), (s.Scale, s.Offset, s.FocusMinutes, s.CompactClockWidth, s.TopGap));
    }

    [Fact]
    public void UnknownChoicesFallBackAndInvalidShortcutIsReplacedAsPair()
    {
        var s = Saved(p => { p.Language = "fr"; p.CompactMode = "big"; p.Pet = "unicorn"; p.PetMotion = "fly"; p.PetTravel = "loop"; p.Effect = "smoke"; p.AccessModifiers = 4; p.AccessKey = 77; }).Data.Settings;
        Assert.Equal(("id", "auto", "cat", "walk", "shuttle", "none"), (s.Language, s.CompactMode, s.Pet, s.PetMotion, s.PetTravel, s.Effect));
        // The modifier and key are replaced together, not one at a time.
        Assert.Equal((3, 78), (s.AccessModifiers, s.AccessKey));
    }

    [Fact]
    public void ShelfAddsExistingPathsOnceAndNeverDeletesOriginals()
    {
        var store = new StateStore(dir);
        string file = Path.Combine(dir, "original.txt"); File.WriteAllText(file, "keep");
        store.Data.Shelf.Add(new ShelfItem { IsText = true, Path = file, Text = "note" });
        // The duplicate file path is added once, the folder is accepted and the missing path is
        // skipped; the text item sharing the path does not block the file.
        store.AddFiles(new[] { file, file, dir, Path.Combine(dir, "missing") });
        Assert.Equal(new[] { file, dir }, store.Data.Shelf.Where(x => !x.IsText).Select(x => x.Path));
        store.Data.Shelf.AddRange(Enumerable.Range(0, 97).Select(i => new ShelfItem { IsText = true }));
        // 3 items plus 97 make 100, so one more path is refused and the count stays at 100.
        store.AddFiles(new[] { Path.GetTempPath() });
        Assert.Equal(100, store.Data.Shelf.Count);
        store.Data.Shelf.Clear(); store.Save();
        Assert.Empty(new StateStore(dir).Data.Shelf);
        Assert.Equal("keep", File.ReadAllText(file));
    }

    [Fact]
    public void WaterCountsTodayAndDrinkPrunesOldEntries()
    {
        var store = new StateStore(dir);
        store.Data.Settings.DrinkSize = 300;
        // The entry 31 days old is pruned on Drink while the one from 30 days ago stays; Drink
        // appends 300 ml and saves.
        store.Data.Drinks.Add(new DrinkEntry { At = DateTime.Today.AddDays(-31), Ml = 1 });
        store.Data.Drinks.Add(new DrinkEntry { At = DateTime.Today.AddDays(-30), Ml = 2 });
        store.Data.Drinks.Add(new DrinkEntry { At = DateTime.Today.AddMinutes(-1), Ml = 500 });
        store.Drink();
        var loaded = new StateStore(dir);
        Assert.Equal(new[] { 2, 500, 300 }, loaded.Data.Drinks.Select(d => d.Ml));
        // The 500 ml entry falls one minute before today, so only the new 300 ml counts.
        Assert.Equal(300, loaded.TodayWater);
    }
}
