/*
 * Keeps the widget's saved state, runs its focus timer and checks and installs update packages.
 * StateStore loads the state from XML, falling back to a backup and then to defaults, and clamps
 * every setting into range before saving it atomically. FocusClock counts down against a
 * wall-clock deadline. UpdateEngine works in order: Parse checks a manifest, PreparePayload checks
 * the downloaded zip and extracts it, and the RunHelper process waits for the widget to exit.
 * RunHelper then calls Commit, which swaps in the staged files and restores the previous ones if
 * any step fails.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Wpf = System.Windows;

namespace RalveTix
{
 /// <summary>
 /// Owns the single AppData instance. Callers change Data and then call Save.
 /// </summary>
 public sealed class StateStore
 {
  public readonly string DirectoryPath;
  public AppData Data;
  /// <summary>
  /// The folder is created before Load, so Save and Log can write to it even on first run.
  /// </summary>
  public StateStore(string folder) { DirectoryPath = folder; Directory.CreateDirectory(folder); Load(); }
  public void Load()
  {
   // Tries the main file, then the backup that Save leaves behind, then fresh defaults. A corrupt
   // main file therefore falls back to the last good save.
   Data = Read(Path.Combine(DirectoryPath, "state.xml")) ?? Read(Path.Combine(DirectoryPath, "state.backup.xml")) ?? new AppData();
   // Nulls the lists an older or partial file may leave empty, so later code can enumerate them
   // without checks.
   if (Data.Settings == null) Data.Settings = new Preferences(); if (Data.Tasks == null) Data.Tasks = new List<TodoItem>(); if (Data.Shelf == null) Data.Shelf = new List<ShelfItem>(); if (Data.Drinks == null) Data.Drinks = new List<DrinkEntry>();
   var s = Data.Settings;
   // Revision migrations run before the clamps below. Each one applies once, then raises
   // SettingsRevision, so an old file at revision 12 gets both resets and ends at 14.
   if (s.SettingsRevision < 13) { s.Offset = 0; s.TopGap = 0; s.SettingsRevision = 13; }
   if (s.SettingsRevision < 14) { s.AnimationFps = 60; s.SettingsRevision = 14; }
   // Unknown enum-like strings fall back to defaults. Numeric values are clamped, so a Scale of 3
   // becomes 1.5 and an Offset of -1 becomes -0.35.
   if (s.Language != "id" && s.Language != "en") s.Language = "id"; if (s.CompactMode != "clock" && s.CompactMode != "music" && s.CompactMode != "auto") s.CompactMode = "auto"; s.Scale=Math.Max(.8,Math.Min(1.5,s.Scale)); s.Offset=Math.Max(-.35,Math.Min(.35,s.Offset)); s.FocusMinutes=Math.Max(1,Math.Min(180,s.FocusMinutes)); s.BreakMinutes=Math.Max(1,Math.Min(60,s.BreakMinutes));
   s.DailyGoal=Math.Max(250,Math.Min(8000,s.DailyGoal)); s.DrinkSize=Math.Max(50,Math.Min(1500,s.DrinkSize)); s.ReminderMinutes=Math.Max(5,Math.Min(240,s.ReminderMinutes));
   s.TextEveryMinutes=Math.Max(1,Math.Min(180,s.TextEveryMinutes)); s.TextDurationSeconds=Math.Max(4,Math.Min(60,s.TextDurationSeconds)); s.TextScrollSpeed=Math.Max(15,Math.Min(80,s.TextScrollSpeed)); if(s.CustomMessages==null)s.CustomMessages=""; s.PetMixSeconds=Math.Max(3,Math.Min(30,s.PetMixSeconds)); s.AccessHideSeconds=Math.Max(3,Math.Min(60,s.AccessHideSeconds));
   // An invalid shortcut combination is replaced as a pair, so the modifier and key never end up
   // mismatched.
   if(!ShortcutService.Valid(s.AccessModifiers,s.AccessKey)){s.AccessModifiers=3;s.AccessKey=78;} s.CompactClockWidth=Math.Max(180,Math.Min(520,s.CompactClockWidth)); s.TopGap=Math.Max(0,Math.Min(64,s.TopGap)); s.CompactMusicWidth=Math.Max(240,Math.Min(520,s.CompactMusicWidth)); s.CompactClockSize=Math.Max(22,Math.Min(42,s.CompactClockSize)); s.TitleSpeed=Math.Max(10,Math.Min(70,s.TitleSpeed)); s.AnimationSpeed=Math.Max(.4,Math.Min(2,s.AnimationSpeed)); s.ParticleCount=Math.Max(6,Math.Min(32,s.ParticleCount)); s.AnimationFps=Math.Max(12,Math.Min(60,s.AnimationFps));
   // Visual choices not listed in the catalog revert to the default entry.
   if(!VisualCatalog.Travels.Contains(s.PetTravel))s.PetTravel="shuttle"; if(!VisualCatalog.Pets.Contains(s.Pet))s.Pet="cat"; if(!VisualCatalog.Motions.Contains(s.PetMotion))s.PetMotion="walk"; if(!VisualCatalog.Effects.Contains(s.Effect))s.Effect="none";
  }
  /// <summary>
  /// Any failure, such as a missing file or malformed XML, yields null, which lets Load fall
  /// through to the next source.
  /// </summary>
  static AppData Read(string p) { try { using(var f=File.OpenRead(p)) return (AppData)new XmlSerializer(typeof(AppData)).Deserialize(f); } catch { return null; } }
  public event Action Changed;
  public void Save()
  {
   var path=Path.Combine(DirectoryPath,"state.xml"); var temp=path+".tmp"; var backup=Path.Combine(DirectoryPath,"state.backup.xml");
   // Writes to a temp file and flushes it to disk first. File.Replace then swaps it in and keeps
   // the previous state as the backup; the first save has nothing to replace, so it moves the
   // file. Changed is raised even when the save failed and was only logged.
   try{using(FileStream f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){new XmlSerializer(typeof(AppData)).Serialize(f,Data);f.Flush(true);} if(File.Exists(path))File.Replace(temp,path,backup,true); else File.Move(temp,path);}
   catch(Exception ex){Log(ex);} if(Changed!=null)Changed();
  }
  /// <summary>
  /// Logging swallows its own errors, so a failed log write cannot mask the original exception.
  /// </summary>
  public void Log(Exception ex) { try { File.AppendAllText(Path.Combine(DirectoryPath, "errors.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine); } catch { } }
  /// <summary>
  /// Uses the local date, so drinks logged before midnight drop out of the total the next day.
  /// </summary>
  public int TodayWater => Data.Drinks.Where(x=>x.At.Date==DateTime.Today).Sum(x=>x.Ml);
  /// <summary>
  /// Entries older than 30 days before today are pruned on each drink, which bounds the log's size.
  /// </summary>
  public void Drink(){Data.Drinks.Add(new DrinkEntry{At=DateTime.Now,Ml=Data.Settings.DrinkSize});Data.Drinks.RemoveAll(x=>x.At<DateTime.Today.AddDays(-30));Save();}
  public void AddFiles(IEnumerable<string> paths)
  {foreach(string p in paths.Take(100))if(Data.Shelf.Count<100&&(File.Exists(p)||Directory.Exists(p))&&!Data.Shelf.Any(x=>!x.IsText&&string.Equals(x.Path,p,StringComparison.OrdinalIgnoreCase)))Data.Shelf.Add(new ShelfItem{Path=p});Save();}
 }
 /// <summary>
 /// Remaining holds the time left while paused. While running, the live value comes from Deadline,
 /// so the countdown does not drift with timer tick jitter.
 /// </summary>
 public sealed class FocusClock {
  public bool Running, IsBreak; public DateTime Deadline; public TimeSpan Remaining;
  public FocusClock(int minutes) { Remaining = TimeSpan.FromMinutes(minutes); }
  /// <summary>
  /// Pausing stores the current Left. With 25 minutes set and a pause after 10, Remaining becomes
  /// 15 and resuming sets Deadline 15 minutes ahead.
  /// </summary>
  public void Toggle() { if (Running) { Remaining = Left; Running = false; } else { Deadline = DateTime.UtcNow + Remaining; Running = true; } }
  public TimeSpan Left => Running ? (Deadline > DateTime.UtcNow ? Deadline - DateTime.UtcNow : TimeSpan.Zero) : Remaining;
  public void Reset(int minutes, bool isBreak) { Running = false; IsBreak = isBreak; Remaining = TimeSpan.FromMinutes(minutes); }
  /// <summary>
  /// Reports true only once, at expiry, because it also stops the clock.
  /// </summary>
  public bool Tick() { if (Running && Left.TotalSeconds <= 0) { Running = false; Remaining = TimeSpan.Zero; return true; } return false; }
 }
 /// <summary>
 /// Field names are lowercase to match the manifest JSON keys.
 /// </summary>
 public sealed class ReleaseInfo { public string version, url, sha256, notes; public long size; }
 public sealed class ApplyUpdateRequest {
  public string targetDirectory, targetFileName, payloadDirectory, expectedVersion, exeHash, language;
  /// <summary>
  /// restart defaults to true when the request JSON omits it.
  /// </summary>
  public int parentId; public bool restart = true;
 }
 static class UpdateEngine {
  public const long MaxPackageBytes = 32L * 1024 * 1024;
  public const string Origin = "https://updates.example", ManifestUrl = Origin + "/updates/latest.json";
  public static ReleaseInfo Parse(string json) {
   // Size is capped before deserializing.
   if (json == null || json.Length > 65536) throw new InvalidDataException("Invalid update manifest size.");
   var r = new JavaScriptSerializer().Deserialize<ReleaseInfo>(json); Version version;
   if (r == null || !Version.TryParse(r.version, out version) || version.Major < 1 || version.Revision >= 0 || version.Build < 0) throw new InvalidDataException("Invalid release version.");
   Uri uri; var ok = Uri.TryCreate(r.url, UriKind.Absolute, out uri);
   // The download must use HTTPS on the default port and the fixed host, with no credentials,
   // query or fragment, and a path under /downloads/ ending in .zip.
   if (!ok || uri.Scheme != "https" || uri.Host != "updates.example" || !uri.IsDefaultPort || uri.UserInfo.Length>0 || uri.Query.Length>0 || uri.Fragment.Length>0 || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) || !uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update URL is outside the trusted download origin.");
   // The checksum must be 64 hex characters and the size between 1 byte and MaxPackageBytes.
   if (r.sha256 == null || !Regex.IsMatch(r.sha256, "^[a-fA-F0-9]{64}$") || r.size < 1 || r.size > MaxPackageBytes) throw new InvalidDataException("Invalid update checksum or size.");
   return r;
  }
  /// <summary>
  /// Compares numerically, so "1.10.0" is newer than "1.9.0". Malformed strings make Version.Parse
  /// throw.
  /// </summary>
  public static bool IsNewer(string release, string installed) { return Version.Parse(release) > Version.Parse(installed); }
  /// <summary>
  /// Returns lowercase hex without separators, which lets the case-insensitive comparisons match
  /// the manifest.
  /// </summary>
  public static string Hash(string path) { using (var s=SHA256.Create())using (var f=File.OpenRead(path)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
  public static string PreparePayload(string zip, string directory, ReleaseInfo release) {
   var actual = new FileInfo(zip);
   // The length check runs first and short-circuits, so a package of the wrong size is never
   // hashed.
   if (actual.Length != release.size || !string.Equals(Hash(zip), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update package checksum mismatch.");
   Directory.CreateDirectory(directory);
   using (var archive = ZipFile.OpenRead(zip)) {
    // Exactly two entries are allowed, and the name check below pins them to the executable and
    // its config.
    if (archive.Entries.Count!=2) throw new InvalidDataException("Unexpected update package contents.");
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in archive.Entries) {
     var name = entry.FullName;
     if (name!="RalveTix.exe" && name!="RalveTix.exe.config") throw new InvalidDataException("Unexpected update package path.");
     // The seen set rejects duplicate names. The config may be up to 64 KiB and the executable up
     // to 16 MiB.
     long max=name.EndsWith(".config")?65536:16777216; if (!seen.Add(name) || entry.Length<1 || entry.Length>max) throw new InvalidDataException("Invalid update payload length.");
     using (var input=entry.Open()) using (var output=File.Create(Path.Combine(directory,name))) {
      var buffer=new byte[32768]; long total=0; int read;
      // Counts the bytes actually expanded, so an entry that inflates past its declared length
      // stops at once instead of filling the disk.
      while((read=input.Read(buffer,0,buffer.Length))>0){total+=read; if(total>entry.Length)throw new InvalidDataException("Expanded update exceeds declared size.");output.Write(buffer,0,read);}
      if(total!=entry.Length)throw new InvalidDataException("Truncated update payload.");
     }
    }
   }
   var exe=Path.Combine(directory,"RalveTix.exe");
   // Checks the two-byte MZ header that every Windows executable starts with.
   using (var stream=File.OpenRead(exe))if(stream.ReadByte()!='M'||stream.ReadByte()!='Z')throw new InvalidDataException("Invalid Windows executable.");
   // The release version has three parts, so ".0" is appended to match the four-part file version:
   // "2.3.1" is compared with 2.3.1.0.
   var version=FileVersionInfo.GetVersionInfo(exe).FileVersion; if(Version.Parse(version)!=new Version(release.version+".0"))throw new InvalidDataException("Payload version does not match release.");
   return exe;
  }
  public static void Commit(ApplyUpdateRequest request, Action afterExe = null) {
   string targetDirectory=Path.GetFullPath(request.targetDirectory), payloadDirectory=Path.GetFullPath(request.payloadDirectory);
   // The target must be a bare file name ending in .exe, so it cannot point outside
   // targetDirectory.
   if(request.targetFileName!=Path.GetFileName(request.targetFileName)||!request.targetFileName.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid update target.");
   var target=Path.Combine(targetDirectory,request.targetFileName); var sourceExe=Path.Combine(payloadDirectory,"RalveTix.exe");
   var sourceConfig=Path.Combine(payloadDirectory,"RalveTix.exe.config"); var targetConfig=target+".config";
   var backupExe=target+".previous"; var backupConfig=targetConfig+".previous";
   // The staged executable is hashed again here, because it sat on disk between staging and this
   // call.
   if(!File.Exists(target)||!File.Exists(sourceExe)||!string.Equals(Hash(sourceExe),request.exeHash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Staged executable failed verification.");
   if(Version.Parse(FileVersionInfo.GetVersionInfo(sourceExe).FileVersion)!=new Version(request.expectedVersion+".0")) throw new InvalidDataException("Staged executable version mismatch.");
   var hadConfig=File.Exists(targetConfig); var exeReplaced=false;
   // Random suffixes keep the temp names from clashing with leftovers of an earlier run.
   var tempExe=target+".new-"+Guid.NewGuid().ToString("N"); var tempConfig=targetConfig+".new-"+Guid.NewGuid().ToString("N");
   try{
    // The .previous copies are made before anything is replaced, and they stay afterwards, which
    // is what rollback restores from.
    File.Copy(target,backupExe,true); if(hadConfig)File.Copy(targetConfig,backupConfig,true);
    // Copying to a temp file first means File.Replace swaps in a complete file. exeReplaced marks
    // the point after which a rollback is needed.
    File.Copy(sourceExe,tempExe,true); File.Replace(tempExe,target,null,true); exeReplaced=true;
    // afterExe runs between the executable swap and the config swap, so an exception it throws
    // exercises the rollback.
    if(afterExe!=null)afterExe();
    File.Copy(sourceConfig,tempConfig,true); if(hadConfig)File.Replace(tempConfig,targetConfig,null,true); else File.Move(tempConfig,targetConfig);
   }catch{
    // Restores the old executable and config, or deletes a config that did not exist before. The
    // exception is then rethrown so the caller still sees the failure.
    if(exeReplaced){File.Copy(backupExe,target,true);if(hadConfig)File.Copy(backupConfig,targetConfig,true);else if(File.Exists(targetConfig))File.Delete(targetConfig);}throw;
   }finally{if(File.Exists(tempExe))File.Delete(tempExe);if(File.Exists(tempConfig))File.Delete(tempConfig);}
  }
  public static int RunHelper(string file) {
   ApplyUpdateRequest request = null;
   try {
    request=new JavaScriptSerializer().Deserialize<ApplyUpdateRequest>(File.ReadAllText(file)); if(request==null)throw new InvalidDataException("Missing update request.");
    // Waits up to 30 seconds for the widget to exit so its executable can be replaced.
    // GetProcessById throws ArgumentException when that process is already gone, which counts as
    // exited.
    if(request.parentId>0){try{using(var parent=Process.GetProcessById(request.parentId))if(!parent.WaitForExit(30000))throw new TimeoutException("RalveTix is still running.");}catch(ArgumentException){}}
    // result.txt is written next to the request file so the outcome can be read afterwards.
    Commit(request); File.WriteAllText(Path.Combine(Path.GetDirectoryName(file),"result.txt"),"Update installed: "+request.expectedVersion);
    if(request.restart)Process.Start(new ProcessStartInfo(Path.Combine(request.targetDirectory,request.targetFileName)){UseShellExecute=true,WorkingDirectory=request.targetDirectory});
    return 0;
   }catch(Exception ex){try{File.WriteAllText(Path.Combine(Path.GetDirectoryName(file),"result.txt"),ex.ToString());}catch{ }
    // Starts whichever executable is now in place, either the restored one or the new one if the
    // failure came after Commit. The message is English only when the request says "en".
    if(request!=null&&request.restart){try{Process.Start(new ProcessStartInfo(Path.Combine(request.targetDirectory,request.targetFileName)){UseShellExecute=true});}catch{ }
     MessageBox.Show(request.language=="en"?"The update could not be completed. Backup files were kept. Try opening RalveTix again.\n"+ex.Message:"Update belum selesai. File cadangan disimpan. Coba buka kembali RalveTix.\n"+ex.Message,"RalveTix");
    } return 1; }
  }
 }
}
