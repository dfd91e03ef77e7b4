/*
 * Runs the notch app for its whole lifetime. The constructor loads saved state and takes first
 * readings of power, Caps Lock, keyboard layout and volume. Start then sets up the tray icon,
 * named events, the hide shortcut, one notch window per chosen screen, system event handlers and a
 * one-second timer that compares new readings with the old ones and shows toasts. Work from other
 * threads reaches the dispatcher through UI, which drops it once Exit has begun. Program allows
 * one instance per session through a named mutex, and a second launch signals the first one to
 * open settings.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Media; using System.Net.NetworkInformation; using System.Runtime.CompilerServices; using System.Threading; using System.Windows; using System.Windows.Media; using System.Windows.Threading; using System.Windows.Forms; using Microsoft.Win32;
using Application=System.Windows.Application; using MessageBox=System.Windows.MessageBox;
namespace RalveTix {
internal sealed class AppHost {
 /// <summary>
 /// Current is set in the constructor and is the only static handle to the host. LastDrinkReminder
 /// starts at construction time, so the first water reminder waits a full ReminderMinutes.
 /// PreviewRunningText returns false without touching any window when the schedule declines the
 /// preview.
 /// </summary>
 public static AppHost Current; public StateStore Store; public FocusClock Focus; public MediaService Media; public Audio Audio; public UpdateService Updates; public List<NotchWindow> Windows=new List<NotchWindow>(); public DateTime LastDrinkReminder=DateTime.Now; public MessageSchedule Messages=new MessageSchedule(); public AccessPause BehindAccess=new AccessPause(); public bool PreviewRunningText(){ if(!Messages.Preview(Store.Data.Settings,DateTime.UtcNow)) return false; foreach(var w in Windows){ w.Collapse(); w.RefreshCaption(); } return true; }
 public bool Testing; ShortcutService shortcuts; public string ShortcutError{ get; private set; } DispatcherTimer accessTimer;
 /// <summary>
 /// The service is created here when StartShortcut never ran, as in test runs. Preferences are
 /// saved only when TryConfigure succeeds. On failure the old settings stay and the message is kept
 /// in ShortcutError.
 /// </summary>
 public bool TryAccessShortcut(bool enabled,int modifiers,int key,out string error){ if(shortcuts==null) shortcuts=new ShortcutService(()=>ToggleBehindAccess()); if(!shortcuts.TryConfigure(enabled,modifiers,key,out error)){ ShortcutError=error; return false; } ShortcutError=""; UpdatePreferences(p=>{p.AccessShortcutEnabled=enabled;p.AccessModifiers=modifiers;p.AccessKey=key;}); return true; }
 /// <summary>
 /// The result of TryConfigure is ignored at launch, and whatever error text it gives is stored as
 /// it is.
 /// </summary>
 void StartShortcut(){ shortcuts=new ShortcutService(()=>ToggleBehindAccess()); shortcuts.TryConfigure(Store.Data.Settings.AccessShortcutEnabled,Store.Data.Settings.AccessModifiers,Store.Data.Settings.AccessKey,out string error); ShortcutError=error; }
 /// <summary>
 /// A second toggle while the pause is active ends it early and stops polling. Otherwise the pause
 /// begins with the configured seconds and every window hides. The 150 ms poll timer is created
 /// once and reused.
 /// </summary>
 public void ToggleBehindAccess(){ if(BehindAccess.Active){ BehindAccess.Resume(); if(accessTimer!=null) accessTimer.Stop(); foreach(var w in Windows) w.SyncVisibility(); return; } BehindAccess.Begin(DateTime.UtcNow,Store.Data.Settings.AccessHideSeconds); foreach(var w in Windows) w.HideForBehindAccess(); if(accessTimer==null){accessTimer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(150)}; accessTimer.Tick+=(s,e)=>PollBehindAccess();} accessTimer.Start(); }
 /// <summary>
 /// Polling reports whether the pointer is over any notch area and stops the timer when the pause
 /// ends, so the timer runs only during a pause.
 /// </summary>
 public void PollBehindAccess(){ BehindAccess.Poll(DateTime.UtcNow,Windows.Any(w=>w.PointerInNotchArea())); foreach(var w in Windows) w.SyncVisibility(); if(!BehindAccess.Active && accessTimer!=null) accessTimer.Stop(); }
 Application application; NotifyIcon tray; DispatcherTimer tick; SettingsWindow settings; SystemSignals signals; bool preview,exiting;
 byte lastAC; bool lastCaps; string lastLanguage; float lastVolume; int ticks; EventWaitHandle showEvent,exitEvent; RegisteredWaitHandle registeredWait,exitWait;
 /// <summary>
 /// Store must be built before FocusClock, because the clock reads FocusMinutes from the loaded
 /// settings.
 /// </summary>
 public AppHost(Application a,string data,bool p){ Current=this; application=a;preview=p;Store=new StateStore(data);Focus=new FocusClock(Store.Data.Settings.FocusMinutes);Audio=new Audio();Media=new MediaService();Updates=new UpdateService(this);
  // These first readings mean that Tick and PowerChanged toast only on later changes, not at
  // launch. 0x14 is the Caps Lock virtual-key code, and the low bit of GetKeyState is its toggle
  // state.
  lastAC=Native.Power().AC; lastCaps=(Native.GetKeyState(0x14)&1)!=0; lastLanguage=Native.Language(); lastVolume=Audio.Volume;
  Store.Changed+=Refresh; Media.Changed+=()=>UI(()=>{foreach(var w in Windows) w.OnMediaChanged();}); }
 public async void Start(){
  // Startup registration is applied again only when it is already on, and never in test runs. An
  // error is logged and launch goes on.
  if(!Testing && StartupSetting.Enabled) try{StartupSetting.Set(true);}catch(Exception ex){Store.Log(ex);}
  tray=new NotifyIcon(); tray.Text=L.T("RalveTix - klik kanan untuk pengaturan","RalveTix - right-click for settings"); tray.Icon=Branding.TrayIcon(); tray.Visible=true; tray.ContextMenuStrip=TrayMenu.Create(this); tray.MouseClick+=(s,e)=>{if(e.Button==MouseButtons.Left)UI(ShowSettings);};
  // A second instance sets this auto-reset event to bring up settings here. Test runs use a
  // per-process name so they can't catch the real instance's signal. The wait repeats
  // (executeOnlyOnce false), and its callback runs on a thread-pool thread, which is why it goes
  // through UI.
  showEvent=new EventWaitHandle(false,EventResetMode.AutoReset,Testing?"Local\\RalveTix.Test.Show."+Process.GetCurrentProcess().Id:"Local\\RalveTix.Show"); registeredWait=ThreadPool.RegisterWaitForSingleObject(showEvent,(o,t)=>UI(ShowSettings),null,Timeout.Infinite,false);
  // The exit wait is registered for a single signal, because Exit runs only once.
  exitEvent=new EventWaitHandle(false,EventResetMode.AutoReset,Testing?"Local\\RalveTix.Test.Exit."+Process.GetCurrentProcess().Id:"Local\\RalveTix.Exit"); exitWait=ThreadPool.RegisterWaitForSingleObject(exitEvent,(o,t)=>UI(Exit),null,Timeout.Infinite,true);
  Messages.Configure(Store.Data.Settings,DateTime.UtcNow);
  if(!Testing) StartShortcut();
  // Windows are built before the display, network and power handlers are attached.
  RebuildWindows(); SystemEvents.DisplaySettingsChanged+=DisplaysChanged; NetworkChange.NetworkAvailabilityChanged+=NetworkChanged; SystemEvents.PowerModeChanged+=PowerChanged;
  tick=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromSeconds(1)}; tick.Tick+=Tick; tick.Start(); Updates.Start(); signals=new SystemSignals(this); signals.Start(); await Media.Start(); }
 /// <summary>
 /// Runs the action inline on the dispatcher thread and queues it without waiting from any other
 /// thread. After Exit starts it does nothing, so late callbacks never touch closed windows.
 /// </summary>
 public void UI(Action action){ if(exiting)return; if(application.Dispatcher.CheckAccess())action(); else application.Dispatcher.BeginInvoke(action); }
 void DisplaysChanged(object s,EventArgs e)=>UI(RebuildWindows);
 void NetworkChanged(object s,NetworkAvailabilityEventArgs e)=>UI(()=>Notify(e.IsAvailable?L.T("Jaringan tersambung","Network connected"):L.T("Jaringan terputus","Network disconnected")));
 /// <summary>
 /// Power events fire for many reasons. A toast appears only when the AC state differs from the
 /// last value and battery alerts are on, and a value of 1 is shown as charger connected. Refresh
 /// always runs so battery display can update.
 /// </summary>
 void PowerChanged(object s,PowerModeChangedEventArgs e)=>UI(()=>{var p=Native.Power(); if(lastAC!=p.AC){lastAC=p.AC; if(Store.Data.Settings.BatteryAlerts)Notify(p.AC==1?L.T("Charger terhubung","Charger connected"):L.T("Charger dilepas","Charger disconnected"));} Refresh();});
 /// <summary>
 /// Language and compact mode are captured before the change, so each window is told only what
 /// flipped. The message schedule is set up again and saved before windows react. With
 /// monitors=true the windows are rebuilt instead of notified.
 /// </summary>
 public void UpdatePreferences(Action<Preferences> change,bool monitors=false){ UI(()=>{var lang=Store.Data.Settings.Language;var compact=Store.Data.Settings.CompactMode; change(Store.Data.Settings); Messages.Configure(Store.Data.Settings,DateTime.UtcNow); Store.Save(); if(monitors)RebuildWindows(); else foreach(var w in Windows)w.PreferencesChanged(lang!=Store.Data.Settings.Language,compact!=Store.Data.Settings.CompactMode); if(tray!=null)tray.Text=L.T("RalveTix - klik kanan untuk pengaturan","RalveTix - right-click for settings");}); }
 /// <summary>
 /// Monitor is "all", "primary" or a screen device name. A name that matches no current screen
 /// falls back to the primary screen. A window built while the hide pause is active is hidden at
 /// once.
 /// </summary>
 public void RebuildWindows(){ if(exiting)return; foreach(var w in Windows.ToArray())w.Close(); Windows.Clear(); var screens=Screen.AllScreens; var mode=Store.Data.Settings.Monitor; var targets=mode=="all"?screens:mode=="primary"?screens.Where(x=>x.Primary).ToArray():screens.Where(x=>x.DeviceName==mode).ToArray(); if(targets.Length==0)targets=screens.Where(x=>x.Primary).ToArray(); foreach(var target in targets){var w=new NotchWindow(this,target,preview);Windows.Add(w);w.Show();if(BehindAccess.Active)w.HideForBehindAccess();}}
 public void Reposition(){foreach(var w in Windows)w.Reposition();}
 public void Refresh()=>UI(()=>{foreach(var w in Windows)w.DataChanged();});
 public void ShowSettings() => ShowSettingsPage(0);
 /// <summary>
 /// Only one settings window exists. A later call switches its section and activates it, and Closed
 /// clears the field so the next call builds a new one.
 /// </summary>
 public void ShowSettingsPage(int page){ if(exiting) return; if(settings!=null){settings.SelectSection(page);settings.Activate();return;} settings=new SettingsWindow(this,page);settings.Closed+=(s,e)=>settings=null;settings.Show();settings.Activate(); }
 /// <summary>
 /// Every window gets the toast. The tray balloon is extra and lasts 6000 ms.
 /// </summary>
 public void Notify(string text,bool balloon=false){foreach(var w in Windows)w.Toast(text);if(balloon&&tray!=null){tray.BalloonTipTitle="RalveTix";tray.BalloonTipText=text;tray.ShowBalloonTip(6000);}}
 /// <summary>
 /// The schedule is set up again every second, and custom text may show only outside a hide pause
 /// and when at least one window can display it.
 /// </summary>
 void Tick(object sender,EventArgs e){Messages.Configure(Store.Data.Settings,DateTime.UtcNow);Messages.Tick(DateTime.UtcNow,!BehindAccess.Active&&Windows.Any(w=>w.CanShowCustomMessage));ticks++;
  if(Focus.Tick()) {Notify(Focus.IsBreak?L.T("Istirahat selesai. Siap fokus lagi?","Break is over. Ready to focus again?"):L.T("Fokus selesai. Waktunya istirahat.","Focus is done. Time for a break."),true);SystemSounds.Asterisk.Play();Refresh();}
  // Due equal to DateTime.MinValue means no due date. Notified makes each task fire once. The
  // snapshot lets flags change inside the loop, and the store is saved once afterwards.
  bool taskChanged=false; foreach(var task in Store.Data.Tasks.Where(x=>!x.Done&&!x.Notified&&x.Due!=DateTime.MinValue&&x.Due<=DateTime.Now).ToArray()){task.Notified=true;taskChanged=true;Notify(L.T("Pengingat: ","Reminder: ")+task.Text,true);}if(taskChanged)Store.Save();
  // Water reminders fire only from 08:00 to 21:59 local time and stop once today's total reaches
  // DailyGoal. For example, with ReminderMinutes 60 and the last reminder at 09:10, the next comes
  // no sooner than 10:10.
  var s=Store.Data.Settings; if(s.WaterReminders&&DateTime.Now.Hour>=8&&DateTime.Now.Hour<22&&Store.TodayWater<s.DailyGoal&&(DateTime.Now-LastDrinkReminder).TotalMinutes>=s.ReminderMinutes){LastDrinkReminder=DateTime.Now;Notify(L.T("Waktunya minum air · ","Time for some water · ")+s.DrinkSize+" ml",true);}
  bool c=(Native.GetKeyState(0x14)&1)!=0; if(c!=lastCaps){lastCaps=c;Notify(c?L.T("Caps Lock aktif","Caps Lock is on"):L.T("Caps Lock nonaktif","Caps Lock is off"));}
  string lang=Native.Language(); if(lang!=lastLanguage){lastLanguage=lang;Notify("Keyboard · "+lang);}
  // A negative reading counts as unavailable. A toast needs a change above 0.009, so 0.50 to 0.51
  // shows "51%". Smaller changes still move the baseline, so very slow drift never toasts.
  float volume=Audio.Volume; if(volume>=0&&lastVolume>=0&&Math.Abs(volume-lastVolume)>0.009){lastVolume=volume;Notify("Volume  ·  "+Math.Round(volume*100)+"%");}else lastVolume=volume;
  // Every tenth tick, about every ten seconds, a lost audio device is reconnected.
  if(ticks%10==0&&!Audio.Available)Audio.Reconnect();
  foreach(var w in Windows.ToArray())w.Tick(); }
 /// <summary>
 /// Saving happens before exiting is set. Once it is set, UI ignores queued work and a second Exit
 /// returns at once. Static system event handlers are detached so they no longer call into this
 /// host.
 /// </summary>
 public void Exit(){ if(exiting)return;Store.Save();exiting=true;if(shortcuts!=null)shortcuts.Dispose();if(accessTimer!=null)accessTimer.Stop();if(tick!=null)tick.Stop();SystemEvents.DisplaySettingsChanged-=DisplaysChanged;NetworkChange.NetworkAvailabilityChanged-=NetworkChanged;SystemEvents.PowerModeChanged-=PowerChanged;
 // Each wait is unregistered before its event handle is disposed. Windows close last, just before
 // the application shuts down.
 if(signals!=null)signals.Dispose();Updates.Dispose();Media.Dispose();Audio.Dispose();if(exitWait!=null)exitWait.Unregister(null);if(exitEvent!=null)exitEvent.Dispose();if(registeredWait!=null)registeredWait.Unregister(null);if(showEvent!=null)showEvent.Dispose();if(tray!=null){tray.Visible=false;tray.Dispose();}if(settings!=null)settings.Close();foreach(var w in Windows.ToArray())w.Close();Windows.Clear();application.Shutdown(); }
}
static class Program {
 /// <summary>
 /// "--apply-update &lt;path&gt;" and "--self-test" run and return their own exit codes.
 /// Verification and benchmark modes take a per-process mutex so they can run beside a real
 /// instance. When the mutex is already owned, the running instance's Show event is set and this
 /// process returns 0.
 /// </summary>
 static Mutex mutex;[STAThread]
 public static int Main(string[] args){ if(args.Length==2&&args[0]=="--apply-update")return UpdateEngine.RunHelper(args[1]); if(args.Contains("--self-test"))return SelfTest.Run(); var data=Environment.GetEnvironmentVariable("RALVETIX_DATA")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RalveTix"); bool isolated=args.Contains("--verify-ui")||args.Contains("--benchmark")||args.Contains("--motion-test")||args.Contains("--verify-access"); mutex=new Mutex(true,isolated?"Local\\RalveTix.Test."+Process.GetCurrentProcess().Id:"Local\\RalveTix.Application",out var created);if(!created){try{using(var e=EventWaitHandle.OpenExisting("Local\\RalveTix.Show"))e.Set();}catch{}mutex.Dispose();return 0;}try{
  // Explicit shutdown keeps the app alive when windows close, so only Exit ends it. Unhandled
  // dispatcher exceptions are logged and marked handled. A test flag routes Startup to its
  // verifier instead of Start. A startup failure is appended to errors.log, shown in a message box
  // and returns 1, and the mutex is always released.
  System.Windows.Media.RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.Default;var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};var host=new AppHost(app,data,args.Contains("--preview"));host.Testing=isolated;app.DispatcherUnhandledException+=(s,e)=>{host.Store.Log(e.Exception);e.Handled=true;};app.Startup+=(s,e)=>{if(args.Contains("--verify-ui")){VerifyUI.Run(host,app);return;} if(args.Contains("--motion-test")){MotionVerification.Run(host,app);return;} if(args.Contains("--verify-access")){AccessVerification.Run(host,app);return;} if(args.Contains("--benchmark")){VerifyUI.Benchmark(host,app);return;} host.Start();};app.SessionEnding+=(s,e)=>host.Exit();app.Run();return 0;}catch(Exception ex){try{Directory.CreateDirectory(data);File.AppendAllText(Path.Combine(data,"errors.log"),ex.ToString());}catch{}MessageBox.Show(L.T("RalveTix belum bisa dijalankan.\n","RalveTix could not start.\n")+ex.Message,"RalveTix");return 1;}finally{mutex.ReleaseMutex();mutex.Dispose();}} }
}
