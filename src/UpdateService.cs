/*
 * Checks an HTTPS manifest for a newer release and, on request, downloads and prepares it, then
 * starts a copy of the running executable to apply it and exits. Check and Install share the
 * phase, details, Busy and Release state, and Busy keeps them from running at the same time.
 * Install does nothing until a Check has set Release. Every state change reaches listeners through
 * Raise, and Status turns phase into localized text.
 */
using System; using System.IO; using System.Diagnostics; using System.Threading; using System.Threading.Tasks; using System.Net.Http; using System.Windows.Threading; using System.Web.Script.Serialization;
namespace RalveTix {
sealed class UpdateService:IDisposable{AppHost app;DispatcherTimer timer;bool disposed;public bool Busy{get;private set;}public double Progress{get;private set;}public ReleaseInfo Release{get;private set;}public event Action Changed;string phase="idle";string details="";
/// <summary>
/// Status maps each phase key to a localized line, and any key it does not know falls to the
/// default prompt.
/// </summary>
public UpdateService(AppHost host){app=host;}public string Status{get{switch(phase){
case"checking": return L.T("Memeriksa versi terbaru...","Checking for updates...");case"current":return L.T("Kamu memakai versi terbaru.","You're up to date.");
case"available":return L.T("Versi baru tersedia: ","A new version is available: ")+(Release==null?"":Release.version);
case"download":return L.T("Mengunduh dan memverifikasi... ","Downloading and verifying... ")+Math.Round(Progress)+"%";
// Raise is silent after Dispose. It hands the Changed call to app.UI and copies the delegate
// first, so the null check and the call see the same value.
case"install":return L.T("Menyiapkan restart...","Preparing to restart...");case"failed":return L.T("Update belum berhasil. Versi saat ini tetap aman.","Update failed. Your current version is unchanged.");case"offline":return L.T("Belum bisa terhubung ke server update.","Could not reach the update server.");default:return L.T("Cek update dari server RalveTix.","Check the RalveTix update server.");}}}public string Details{get{return details;}}void Raise(){if(disposed) return;app.UI(delegate{Action item=Changed; if(item!=null) item();});}
/// <summary>
/// The first tick comes 45 seconds after start. It resets the interval to six hours before
/// checking, and Check returns at once if a check is still running.
/// </summary>
public void Start(){if(app.Testing)return;timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(45)};timer.Tick+=async delegate{timer.Interval=TimeSpan.FromHours(6);if(app.Store.Data.Settings.AutoCheckUpdates)await Check(false);};timer.Start();}
/// <summary>
/// Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode. Each call builds
/// its own client and disposes it.
/// </summary>
static HttpClient Client(){HttpClientHandler h=new HttpClientHandler{AllowAutoRedirect=false};var c=new HttpClient(h){Timeout=TimeSpan.FromMinutes(3)};c.DefaultRequestHeaders.UserAgent.ParseAdd("RalveTix/"+Branding.Version);c.DefaultRequestHeaders.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true};return c;}
/// <summary>
/// The manifest is capped at 64 KiB twice: once by the declared length and again by counting bytes
/// as they stream in, because the header may be absent. LastNotifiedVersion is saved before
/// notifying, so each version notifies once even across restarts. Any failure, including a parse
/// error, ends as "offline".
/// </summary>
public async Task Check(bool manual){if(Busy||disposed)return;Busy=true;phase="checking";details="";Raise();try{using(var c=Client())using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(20)))using(var response=await c.GetAsync(UpdateEngine.ManifestUrl,HttpCompletionOption.ResponseHeadersRead,timeout.Token)){response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>64*1024)throw new InvalidDataException("Manifest too large.");using(var s=await response.Content.ReadAsStreamAsync())using(var ms=new MemoryStream()){var buffer=new byte[8192];int n;while((n=await s.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){if(ms.Length+n>64*1024)throw new InvalidDataException("Manifest too large.");ms.Write(buffer,0,n);}var latest=UpdateEngine.Parse(System.Text.Encoding.UTF8.GetString(ms.ToArray()));if(UpdateEngine.IsNewer(latest.version,Branding.Version)){Release=latest;phase="available";if(app.Store.Data.Settings.NotifyUpdates&&app.Store.Data.Settings.LastNotifiedVersion!=latest.version){app.Store.Data.Settings.LastNotifiedVersion=latest.version;app.Store.Save();app.Notify(L.T("Update RalveTix tersedia: ","RalveTix update available: ")+latest.version,true);}}else{Release=null;phase="current";}}}}catch(Exception ex){phase="offline";details=ex.Message;app.Store.Log(ex);}finally{Busy=false;Raise();}}
/// <summary>
/// Release is copied to a local variable so the whole install uses one release. Each attempt gets
/// its own GUID-named folder.
/// </summary>
public async Task Install(){if(Busy||Release==null||disposed)return;Busy=true;phase="download";Progress=0;details="";Raise();try{var release=Release;string root=Path.Combine(app.Store.DirectoryPath,"updates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);string package=Path.Combine(root,"package.zip");
using(var c=Client())using(var cts=new CancellationTokenSource(TimeSpan.FromMinutes(3))){
// The download is rejected if the declared length differs from release.size, if the running total
// exceeds release.size or 32 MiB, or if it ends short. Progress is raised at most about every 120
// ms; for example, 5,000,000 of 10,000,000 bytes gives 50.
using(var r=await c.GetAsync(release.url,HttpCompletionOption.ResponseHeadersRead,cts.Token)){r.EnsureSuccessStatusCode();if(r.Content.Headers.ContentLength.HasValue&&r.Content.Headers.ContentLength.Value!=release.size)throw new InvalidDataException("Unexpected package length.");using(var stream=await r.Content.ReadAsStreamAsync())using(var output=File.Create(package)){byte[] buffer=new byte[32768];long total=0;var stopwatch=Stopwatch.StartNew();int n;while((n=await stream.ReadAsync(buffer,0,buffer.Length,cts.Token))>0){total+=n;if(total>release.size||total>UpdateEngine.MaxPackageBytes)throw new InvalidDataException("Update package exceeded its expected size.");await output.WriteAsync(buffer,0,n,cts.Token);if(stopwatch.ElapsedMilliseconds>120){Progress=total*100.0/release.size;Raise();stopwatch.Restart();}}if(total!=release.size)throw new InvalidDataException("Incomplete update download.");}
}
}
string payload=Path.Combine(root,"payload");
// PreparePayload runs off the UI thread, and the hash of the path it returns goes into the
// request.
string actual=await Task.Run(delegate{return UpdateEngine.PreparePayload(package,payload,release);});
string oldExe=Process.GetCurrentProcess().MainModule.FileName;string helper=Path.Combine(root,"RalveTix.Update.exe");File.Copy(oldExe,helper);if(File.Exists(oldExe+".config"))File.Copy(oldExe+".config",helper+".config");
// The helper receives the target location, the expected version and hash, and this process's id,
// then the app exits right after starting it.
var req=new ApplyUpdateRequest{targetDirectory=Path.GetDirectoryName(oldExe),targetFileName=Path.GetFileName(oldExe),payloadDirectory=payload,expectedVersion=release.version,exeHash=UpdateEngine.Hash(actual),parentId=Process.GetCurrentProcess().Id,language=app.Store.Data.Settings.Language};string requestPath=Path.Combine(root,"apply.json");File.WriteAllText(requestPath,new JavaScriptSerializer().Serialize(req));Progress=100;phase="install";Raise();var psi=new ProcessStartInfo(helper,"--apply-update \""+requestPath+"\"");psi.UseShellExecute=false;psi.CreateNoWindow=true;psi.WorkingDirectory=root;Process.Start(psi);app.Exit();}
catch(Exception ex){phase="failed";details=ex.Message;app.Store.Log(ex);}finally{Busy=false;Raise();}}
/// <summary>
/// A Check or Install already running still finishes, but it raises no further events.
/// </summary>
public void Dispose(){disposed=true;if(timer!=null)timer.Stop();}}}
