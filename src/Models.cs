using System; using System.Collections.Generic; namespace RalveTix { public class TodoItem{public string Id=Guid.NewGuid().ToString(),Text="";public bool Done;public DateTime Due;public bool Notified;}
public class ShelfItem{public bool IsText;public string Path="",Text="";}
public class DrinkEntry{public DateTime At;public int Ml;}
/// <summary>
/// The access shortcut fields are what TryAccessShortcut saves and StartShortcut applies at launch.
/// AccessHideSeconds sets how long the hide pause lasts.
/// </summary>
public class Preferences { public bool RunningTextEnabled; public bool ReduceMotion; public double TopGap; public int SettingsRevision; public bool Minimal; public bool LyricsEnabled; public double Offset; public bool PetOverClock = true; public bool AccessShortcutEnabled = true; public int AccessModifiers = 3; public int AccessKey = 78; public int AccessHideSeconds = 10; public int PetMixSeconds = 6; public bool TextPlayful = true; public string CustomMessages=""; public int TextEveryMinutes=5; public int TextDurationSeconds=12; public double TextScrollSpeed=35;
 /// <summary>
 /// Monitor holds "all", "primary" or a screen device name. UpdatePreferences compares Language and
 /// CompactMode before and after a change.
 /// </summary>
 public string Monitor="all",Language="id",CompactMode="auto",Pet="cat",PetMotion="walk",PetTravel="shuttle",Effect="none";public string LastNotifiedVersion="";
 public bool ShowBatteryPercentage=true,BatteryAlerts=true,ScrollTitles=true,PetEnabled=true,AutoCheckUpdates=true,NotifyUpdates=true;
public double CompactClockWidth=260,CompactMusicWidth=330,CompactClockSize=30,TitleSpeed=24,AnimationSpeed=1;public int ParticleCount=16,AnimationFps=60;
/// <summary>
/// FocusMinutes is read once when the host is built. DailyGoal, DrinkSize in ml and ReminderMinutes
/// drive the water reminder.
/// </summary>
public bool Mascot=true,HideFullscreen=true,WaterReminders=true,ShowBattery=true;public int FocusMinutes=30,BreakMinutes=7,DailyGoal=2000,DrinkSize=250,ReminderMinutes=60;public double Scale=1;}
/// <summary>
/// Every list starts empty rather than null.
/// </summary>
public class AppData { public Preferences Settings=new Preferences(); public List<TodoItem> Tasks=new List<TodoItem>(); public List<ShelfItem> Shelf=new List<ShelfItem>(); public List<DrinkEntry> Drinks=new List<DrinkEntry>(); }
}
