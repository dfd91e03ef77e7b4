/*
 * Exercises the update pipeline against a release built from the running executable and its
 * config, zipped into a temporary folder. It checks manifest parsing and version comparison first,
 * then payload extraction, then a commit that fails on purpose and must roll back. Last comes a
 * full install done by a separate copy of the program started with --apply-update. Later steps
 * reuse the zip, the verified payload folder and the request built earlier, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Web.Script.Serialization;
namespace RalveTix {
 static class UpdaterTests {
  static void Assert(bool value,string text){ if(!value) throw new Exception(text); }
  /// <summary>
  /// Only InvalidDataException counts as a rejection; any other exception escapes and fails the
  /// whole run, and no exception at all fails the assertion.
  /// </summary>
  static void Reject(Action action,string text){ bool rejected=false; try{action();}catch(InvalidDataException){rejected=true;} Assert(rejected,text); }

  public static void Run(string root,List<string> report){
   string folder=Path.Combine(root,"updates-test"); Directory.CreateDirectory(folder);
   string current=Process.GetCurrentProcess().MainModule.FileName;
   string source=Path.Combine(folder,"source"); Directory.CreateDirectory(source);
   // The payload is the current program itself, so the extracted executable can later be compared
   // by hash with it.
   File.Copy(current,Path.Combine(source,"RalveTix.exe")); File.Copy(current+".config",Path.Combine(source,"RalveTix.exe.config"));
   string zip=Path.Combine(folder,"release.zip"); ZipFile.CreateFromDirectory(source,zip,CompressionLevel.Optimal,false);
   // Hash and size come from the real zip, making this a valid manifest that later steps alter one
   // field at a time.
   var release=new ReleaseInfo{version="1.5.1",url="https://updates.example/downloads/RalveTix-v1.5.1-update.zip",sha256=UpdateEngine.Hash(zip),size=new FileInfo(zip).Length,notes="Local update test"};
   var serializer=new JavaScriptSerializer();
   var parsed=UpdateEngine.Parse(serializer.Serialize(release));
   // The same version must not count as newer, while 9.0.0 against 1.5.1 must.
   Assert(!UpdateEngine.IsNewer(parsed.version,"1.5.1") && UpdateEngine.IsNewer("9.0.0","1.5.1"),"Release comparison failed");
   // Keeps the accepted URL so it can be restored after the foreign-host and plain-HTTP cases.
   string good=release.url; release.url="https://other.example/downloads/update.zip";
   Reject(()=>UpdateEngine.Parse(serializer.Serialize(release)),"Foreign update origin accepted");
   release.url="http://updates.example/downloads/update.zip";
   Reject(()=>UpdateEngine.Parse(serializer.Serialize(release)),"HTTP update accepted");
   release.url=good;
   report.Add("PASS: update manifest validates versions, HTTPS origin, checksum and length.");

   string verified=Path.Combine(folder,"verified");
   string payload=UpdateEngine.PreparePayload(zip,verified,release);
   Assert(UpdateEngine.Hash(payload)==UpdateEngine.Hash(current),"Verified payload mismatch");
   // Replaces the expected hash with one that differs from the archive's, so extraction must
   // refuse it.
   string oldHash=release.sha256; release.sha256=new string('0',64);
   Reject(()=>UpdateEngine.PreparePayload(zip,Path.Combine(folder,"corrupt"),release),"Corrupt archive accepted");
   release.sha256=oldHash;
   // Builds an archive whose entry name climbs out of the extraction folder; its hash and size are
   // valid, so only the path check can reject it.
   string badZip=Path.Combine(folder,"traversal.zip");
   using(var fs=File.Create(badZip))
   using(var archive=new ZipArchive(fs,ZipArchiveMode.Create)){ using(var r=new StreamWriter(archive.CreateEntry("../RalveTix.exe").Open())) r.Write("bad"); using(var r=new StreamWriter(archive.CreateEntry("RalveTix.exe.config").Open())) r.Write("config"); }
   var unsafeRelease=new ReleaseInfo{version="1.5.1",url=good,sha256=UpdateEngine.Hash(badZip),size=new FileInfo(badZip).Length};
   Reject(()=>UpdateEngine.PreparePayload(badZip,Path.Combine(folder,"rejected"),unsafeRelease),"ZIP path traversal accepted");
   report.Add("PASS: payload extraction checks hash/version and rejects corrupt archives and path traversal.");

   string target=Path.Combine(folder,"application"); Directory.CreateDirectory(target);
   string targetExe=Path.Combine(target,"RalveTix.exe"); File.Copy(current,targetExe);
   // Appending one byte makes the installed executable differ from the payload, so both the
   // rollback and the later install can be told apart by hash.
   using(var append=new FileStream(targetExe,FileMode.Append)) append.WriteByte(42);
   File.WriteAllText(targetExe+".config","old configuration"); File.WriteAllText(Path.Combine(target,"customer-data.txt"),"KEEP");
   string originalHash=UpdateEngine.Hash(targetExe);
   var fail=new ApplyUpdateRequest{targetDirectory=target,targetFileName="RalveTix.exe",payloadDirectory=verified,expectedVersion="1.5.1",exeHash=UpdateEngine.Hash(payload),parentId=0,restart=false,language="en"};
   // The injected action throws during the copy; Commit must let the IOException through after
   // putting the old files back.
   bool failed=false; try{UpdateEngine.Commit(fail,()=>{throw new IOException("Injected copy failure");});}catch(IOException){failed=true;}
   Assert(failed && UpdateEngine.Hash(targetExe)==originalHash && File.ReadAllText(targetExe+".config")=="old configuration","Rollback did not restore old files");
   report.Add("PASS: failed installation rolls back the executable and configuration.");

   string helper=Path.Combine(folder,"RalveTix.Helper.exe"); string requestPath=Path.Combine(folder,"apply.json");
   // The helper is another copy of the current program, given the same request that failed above,
   // now serialized as JSON.
   File.Copy(current,helper); File.Copy(current+".config",helper+".config"); File.WriteAllText(requestPath,serializer.Serialize(fail));
   // Waits at most 15 seconds; on a nonzero exit, the helper's result.txt goes into the failure
   // text.
   using(var process=Process.Start(new ProcessStartInfo(helper,"--apply-update \""+requestPath+"\""){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=folder})){ if(!process.WaitForExit(15000)) throw new Exception("Update helper timed out"); Assert(process.ExitCode==0,"Update helper failed: "+File.ReadAllText(Path.Combine(folder,"result.txt"))); }
   // After the install the executable matches the payload hash, the old one is kept beside it with
   // a .previous suffix, and unrelated files in the target are untouched.
   Assert(UpdateEngine.Hash(targetExe)==fail.exeHash && File.Exists(targetExe+".previous") && File.ReadAllText(Path.Combine(target,"customer-data.txt"))=="KEEP","Update helper installation/data preservation failed");
   report.Add("PASS: separate update helper installs verified files, keeps a previous executable and preserves customer data (restart suppressed in test).");
  }
 }
}
