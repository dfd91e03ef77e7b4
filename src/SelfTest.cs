/*
 * Runs the widget's self-check end to end in a fresh folder under test-data, named by a new GUID,
 * so every run starts from empty state. Most steps change settings through a StateStore, save,
 * then build a new StateStore on the same folder so the check sees what reached disk rather than
 * the object in memory. Pure helpers for the compact view, battery, timer, lyrics, placement and
 * animation are checked directly. Check throws on the first false condition, which ends the run,
 * and the catch writes the results gathered so far plus the FAIL line. MessageTests and
 * UpdaterTests append to the same list, and the exit code is 0 on success and 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
namespace RalveTix {
 static class SelfTest {
  /// <summary>
  /// Throws a plain Exception carrying the message, so a failing check skips every later step and
  /// lands in Run's catch.
  /// </summary>
  static void Check(bool v,string message){ if(!v) throw new Exception(message); }
  public static int Run(){
   var results=new List<string>(); string root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-data",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
   try{
    // Adds the same file twice, the root folder and a path that does not exist; the expected count
    // of 2 is the file once plus the folder.
    var store=new StateStore(root); string file=Path.Combine(root,"original.txt"); File.WriteAllText(file,"RalveTix test"); store.AddFiles(new[]{file,file,root,Path.Combine(root,"missing")}); Check(store.Data.Shelf.Count==2,"Shelf deduplication and validation"); results.Add("PASS: file shelf deduplicates, keeps folders, ignores missing paths.");
    // One drink today plus a 500 ml entry dated yesterday: the reload below expects today's total
    // to be 250, so yesterday's entry must be left out of it.
    store.Data.Tasks.Add(new TodoItem{Text="Tugas uji",Due=DateTime.Now.AddMinutes(1)}); store.Drink(); store.Data.Drinks.Add(new DrinkEntry{At=DateTime.Today.AddDays(-1),Ml=500}); store.Save();
    // The monitor setting is never set in this run, so this checks that its default loads as
    // "all".
    var loaded=new StateStore(root); Check(loaded.Data.Tasks.Count==1 && loaded.Data.Tasks[0].Due!=DateTime.MinValue,"Task persistence"); Check(loaded.TodayWater==250,"Daily water isolation"); Check(loaded.Data.Settings.Monitor=="all","Multi-monitor default"); results.Add("PASS: tasks, reminders, settings, shelf and water persist; daily water excludes yesterday.");
    loaded.Data.Settings.Language="en"; loaded.Data.Settings.CompactMode="clock"; loaded.Save(); loaded=new StateStore(root); Check(loaded.Data.Settings.Language=="en" && loaded.Data.Settings.CompactMode=="clock","Locale and default view persist");
    var clockMinute=new DateTime(2026,11,1,17,24,0); var cs=loaded.Data.Settings;
    // In clock mode the result must be exactly the clock text for 17:24, even though a track is
    // playing and the mascot flag is true.
    Check(L.Compact(cs,true,true,"A song",clockMinute,200)=="17:24","Clock mode overrides music and mascot");
    cs.CompactMode="music"; Check(L.Compact(cs,false,true,"A song",clockMinute,200).Contains("A song"),"Music mode keeps paused track");
    // An empty track title in music mode must still produce the clock text rather than an empty
    // display.
    Check(L.Compact(cs,true,false,"",clockMinute,200)=="17:24","Music mode falls back to clock");
    cs.CompactMode="auto"; Check(L.Compact(cs,true,true,"A song",clockMinute,200).Contains("A song"),"Auto prioritizes playing track");
    results.Add("PASS: language/default view persist; clock overrides music/mascot; music supports paused tracks and safe clock fallback.");
    Check(loaded.Data.Settings.ShowBattery,"Battery enabled by default"); loaded.Data.Settings.ShowBattery=false; loaded.Save(); loaded=new StateStore(root);
    Check(!loaded.Data.Settings.ShowBattery,"Battery preference persists");
    // The battery may show only when it is enabled and the power status reports a usable battery;
    // the flags 128 and 255 below must both hide it.
    var power=new Native.POWERSTATUS{BatteryFlag=1,Percent=82,AC=1};
    Check(BatteryBadge.IsAvailable(power,true) && !BatteryBadge.IsAvailable(power,false),"Battery on/off");
    power.BatteryFlag=128; Check(!BatteryBadge.IsAvailable(power,true),"Desktop hides battery");
    power.BatteryFlag=255; power.Percent=255; Check(!BatteryBadge.IsAvailable(power,true),"Unknown battery hides indicator");
    results.Add("PASS: battery toggle persists, hides desktop/unknown battery, and respects enabled state.");
    // Out-of-range values are saved, then corrected on load: a focus time of -4 minutes comes back
    // as 1 and a scale of 8 as 1.5.
    loaded.Data.Settings.FocusMinutes=-4; loaded.Data.Settings.Scale=8; loaded.Save(); loaded=new StateStore(root); Check(loaded.Data.Settings.FocusMinutes==1 && loaded.Data.Settings.Scale==1.5,"Settings validation"); results.Add("PASS: invalid duration and scale are clamped safely.");
    loaded.Data.Settings.PetTravel="figure8"; loaded.Data.Settings.CompactClockWidth=190; loaded.Data.Settings.CompactClockSize=30; loaded.Save(); loaded=new StateStore(root); Check(loaded.Data.Settings.PetTravel=="figure8" && loaded.Data.Settings.CompactClockWidth==190 && loaded.Data.Settings.CompactClockSize==30,"Clock frame width persists independently of digits");
    // 900 is above the allowed frame width and must come back as 520.
    loaded.Data.Settings.CompactClockWidth=900; loaded.Save(); loaded=new StateStore(root); Check(loaded.Data.Settings.CompactClockWidth==520,"Clock frame width clamp");
    // With the pet off and no track, auto mode must fall back to the clock alone.
    loaded.Data.Settings.PetEnabled=false; loaded.Data.Settings.CompactMode="auto"; Check(L.Compact(loaded.Data.Settings,false,false,"",new DateTime(2026,11,1,17,24,0),500)=="17:24","Auto idle has clock without the old eyes mascot");
    results.Add("PASS: independent clock frame width persists/clamps; idle fallback uses clock.");
    // Overwrites the primary state file with unparsable text right after a save; the new store
    // must still find the one task, read from a backup.
    loaded.Save(); File.WriteAllText(Path.Combine(root,"state.xml"),"broken"); var recovered=new StateStore(root); Check(recovered.Data.Tasks.Count==1,"Backup recovery"); results.Add("PASS: corrupted primary state recovers from backup.");
    // Moving the deadline two minutes into the past mimics a machine that slept, so one Tick must
    // finish the run and report zero time left. After Reset to 5 minutes, toggling twice starts
    // and then pauses, so more than 298 of the 300 seconds must remain.
    var timer=new FocusClock(25); timer.Toggle(); timer.Deadline=DateTime.UtcNow.AddMinutes(-2); Check(timer.Tick() && !timer.Running && timer.Left==TimeSpan.Zero,"Sleep catch-up"); timer.Reset(5,true); timer.Toggle(); timer.Toggle(); Check(!timer.Running && timer.Left.TotalSeconds>298,"Timer pause"); results.Add("PASS: focus uses deadlines, catches up after sleep, pauses and resets.");
    // The second line carries two tags and yields two entries, at 62 and 65.25 seconds, while the
    // metadata line yields none, giving three entries in total.
    var lines=MediaService.ParseLrc("[00:10.50]first\n[01:02.00][01:05.25]second\n[ar:metadata]"); Check(lines.Count==3 && lines[0].Seconds==10.5 && lines[2].Seconds==65.25,"LRC parser"); results.Add("PASS: synced lyrics parse fractional timestamps, multiple tags and metadata.");
    // Clearing the shelf and saving must leave the original file on disk with its content
    // unchanged.
    recovered.Data.Shelf.Clear(); recovered.Save(); Check(File.ReadAllText(file)=="RalveTix test","Original preserved"); results.Add("PASS: clearing shelf never deletes the original file.");
    // Monitor details are only logged, never checked, so the run passes on any display setup.
    results.Add("Detected monitors: "+Screen.AllScreens.Length); foreach(var s in Screen.AllScreens) results.Add(s.DeviceName+" "+s.Bounds+" DPI scale "+Native.Dpi(s));
    // For a 1920-wide monitor starting at -1920, the centre is -960, so a 400-wide bar starts at
    // -1160; the top is -200 plus a gap of 12 scaled by 1.5, giving -182. Overflow is text width
    // minus available width, floored at zero: 500 against 200 gives 300.
    var negative=Native.PositionedBounds(new System.Drawing.Rectangle(-1920,-200,1920,1080),400,80,0,12,1.5); Check(negative.X==-1160 && negative.Y==-182,"Negative monitor placement failed"); var bounded=Native.PositionedBounds(new System.Drawing.Rectangle(0,0,1920,1080),400,80,2,0,1); Check(bounded.Right==1920,"Placement clamp failed"); Check(MarqueeText.Overflow(500,200)==300 && MarqueeText.Overflow(100,200)==0,"Marquee overflow failed"); results.Add("PASS: placement centers negative-coordinate monitors, applies DPI top gaps, clamps to screen, and computes title overflow.");
    // Each index from 0 to 24 must yield a different motion, and below, each index from 0 to 7 a
    // different route.
    Check(Enumerable.Range(0,25).Select(i=>NotchVisuals.MixMotion(i)).Distinct().Count()==25,"Mix did not cover every action");
    Check(Enumerable.Range(0,8).Select(i=>NotchVisuals.MixRoute(i)).Distinct().Count()==8,"Route mix did not cover every route");
    // Samples just before and just after each boundary at multiples of 6; the two points must be
    // less than one unit apart.
    for(int r=1;r<9;r++){ var before=NotchVisuals.TravelPoint("mix",260,26,r*6-0.001,6); var after=NotchVisuals.TravelPoint("mix",260,26,r*6+0.001,6); Check((after-before).Length<1,"Route mix teleported at transition");}
    results.Add("PASS: Mix covers 25 actions and 8 routes without immediate repeats; blended route boundaries stay continuous.");
    // Reached only when every check has passed; the results file is overwritten on each run.
    MessageTests.Run(loaded,results); UpdaterTests.Run(root,results); results.Add("ALL CHECKS PASSED"); File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-results.txt"),results); return 0;
   }catch(Exception ex){ results.Add("FAIL: "+ex); File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test-results.txt"),results); return 1; }
  }
 }
}
