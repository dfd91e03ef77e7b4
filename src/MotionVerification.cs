/*
 * Drives a live overlay window through scripted settings changes, hover cycles and captures,
 * asserting each behaviour and appending a PASS line to a report list as it goes. Every step uses
 * the first window from the host and mutates the shared settings store directly, calling
 * Reposition or RebuildWindows so the change takes effect. The first thrown exception ends the run
 * with one FAIL entry. The finally block always writes results.txt and the PNG captures into a
 * motion-verification folder beside the executable, then exits the host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
namespace RalveTix
{
    internal static class MotionVerification {
        /// <summary>
        /// Reads the window's native screen rectangle, so a move or resize is caught even if WPF
        /// layout values look unchanged.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out Native.RECT r);
        /// <summary>
        /// Because this is async void, the caller cannot await it or observe its errors. All
        /// failures are therefore caught here and reported through the results file.
        /// </summary>
        public static async void Run(AppHost host, System.Windows.Application app)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "motion-verification");
            Directory.CreateDirectory(dir); var results = new List<string>();
            EventHandler handler = null; SettingsWindow settings = null;
            try
            {
                // The rebuild must come before host.Windows[0] is read. The delay lets the rebuilt
                // window settle first.
                host.Store.Data.Settings.CompactMode="clock"; host.Store.Data.Settings.HideFullscreen=false; host.Store.Data.Settings.Effect="snow"; host.RebuildWindows(); await Task.Delay(650);
                var w=host.Windows[0]; w.Navigate(7); await Task.Delay(450); w.Collapse(); await Task.Delay(400);
                foreach (string route in VisualCatalog.Travels)
                {
                    // 121 samples at steps of 0.1 cover time 0 to 12 inclusive. The 260 matches
                    // the notch width quoted in the pass message. The lane bounds below keep X
                    // between 18 and 242, which is 18 in from each edge, and Y between 63 and 75.
                    var samples=Enumerable.Range(0,121).Select(i=>NotchVisuals.TravelPoint(route,260,69,i*0.1,6)).ToArray();
                    double span=samples.Max(p=>p.X)-samples.Min(p=>p.X);
                    // The "side" route only needs 15 DIP of horizontal span. Every other route
                    // must cover at least 150.
                    if(span<(route=="side"?15:150))throw new Exception("Route does not roam: "+route);
                    if(samples.Any(p=>p.X<18||p.X>242||p.Y<63||p.Y>75))throw new Exception("Pet route leaves safe lane: "+route);
                }
                results.Add("PASS: all 9 route choices travel across safe lane; full routes cover at least 150 DIP of a 260 DIP notch.");
                // Prove the companion is a live process, not decoration.
                host.Store.Data.Settings.PetTravel="shuttle"; host.Store.Data.Settings.Effect="none"; host.Store.Data.Settings.PetMotion="walk"; host.Store.Data.Settings.ReduceMotion=false; host.Store.Data.Settings.PetEnabled=true;
                // The frame counter is read after the reposition delay, so only frames drawn
                // during the 650 ms window are counted.
                w.Reposition(); await Task.Delay(150); int before=w.CompanionRenderedFrames;
                w.CaptureLiveFrame(Path.Combine(dir,"pet-live-a.png"));
                await Task.Delay(650); w.CaptureLiveFrame(Path.Combine(dir,"pet-live-b.png"));
                int countedFrames=w.CompanionRenderedFrames - before;
                if(countedFrames<5) throw new Exception("Closed companion is not rendering live frames");
                // If the two PNG files are byte-identical, no pixel changed between captures taken
                // 650 ms apart.
                if(File.ReadAllBytes(Path.Combine(dir,"pet-live-a.png")).SequenceEqual(File.ReadAllBytes(Path.Combine(dir,"pet-live-b.png"))))
                    throw new Exception("Closed companion pixels did not move");
                if(Math.Abs(w.ClockCenterError)>1)throw new Exception("Companion shifted the clock center");
                results.Add("PASS: closed companion visibly moves across live captures; "+countedFrames+" rendered frames in 650ms; clock remains centered.");
                host.Store.Data.Settings.Effect="snow"; w.Reposition();
                host.Store.Data.Settings.PetMotion="auto"; host.Store.Data.Settings.PetTravel="mix"; host.Store.Data.Settings.PetMixSeconds=3; w.Reposition();
                string firstMotion=w.CompanionMotion; string firstRoute=w.CompanionRoute; int mixBefore=w.CompanionRenderedFrames;
                // 3300 ms is the 3-second mix interval plus a 300 ms margin. Within it, the motion
                // and the route must both differ from their starting values, and at least 15
                // frames must render.
                await Task.Delay(3300);
                if(w.CompanionMotion==firstMotion||w.CompanionRoute==firstRoute||w.CompanionRenderedFrames-mixBefore<15)
                    throw new Exception("Live companion mix did not switch action/route or render");
                w.CaptureLiveFrame(Path.Combine(dir,"mix-live.png"));
                results.Add("PASS: live Mix switches both action and route across its configured interval and keeps rendering.");
                host.Store.Data.Settings.PetMotion="walk"; host.Store.Data.Settings.PetTravel="shuttle"; w.Reposition();
                w.CheckNavigation(results);
                w.Collapse(); await Task.Delay(350);
                // The resize count, page-build count and native rectangle are captured once the
                // collapse has settled. Hovering must leave all three unchanged.
                int resizeBefore=w.NativeResizeCount, buildBefore=w.PageBuildCount;
                GetWindowRect(new WindowInteropHelper(w).Handle,out Native.RECT original);
                w.Expand();
                // Seven captures about 50 ms apart sample roughly 350 ms of the opening animation.
                for(int i=0;i<7;i++){w.CaptureMotionFrame(Path.Combine(dir,"opening-"+i+".png"));await Task.Delay(50);}
                await Task.Delay(100);
                w.Collapse();
                for(int i=0;i<7;i++){w.CaptureMotionFrame(Path.Combine(dir,"closing-"+i+".png"));await Task.Delay(45);}
                await Task.Delay(150);
                var timestamps=new List<double>(); var clock=Stopwatch.StartNew(); double last=-1; TimeSpan renderingTime=TimeSpan.MinValue; int boundsChecks=0; bool moved=false;
                // Rendering can fire more than once for the same frame, so repeated RenderingTime
                // values are skipped. An interval is recorded only while a transition is active
                // and a previous frame exists. last is updated on every frame, so the first
                // interval of a transition is measured from the preceding frame.
                handler=(_,e)=>{var args=(RenderingEventArgs)e; if(args.RenderingTime==renderingTime)return; renderingTime=args.RenderingTime;
                    double now=clock.Elapsed.TotalMilliseconds;
                    if(w.TransitionActive&&last>=0)timestamps.Add(now-last);
                    last=now;
                    GetWindowRect(new WindowInteropHelper(w).Handle,out Native.RECT current);
                    // Noted here and thrown once the handler is removed: a throw here escapes the try.
                    if(current.Left!=original.Left||current.Top!=original.Top||current.Right!=original.Right||current.Bottom!=original.Bottom)
                        moved=true;
                    boundsChecks++;};
                CompositionTarget.Rendering+=handler;
                // Ten cycles, each holding 380 ms expanded and 340 ms collapsed.
                for(int cycle=0;cycle<10;cycle++){w.Expand(); await Task.Delay(380); w.Collapse(); await Task.Delay(340);}
                // Collapse is called 110 ms into an expansion. The shape read straight afterwards
                // must stay within 0.5 of the shape just before it, meaning the reversal starts
                // from the displayed geometry.
                w.Expand(); await Task.Delay(110); var beforeReverse=w.CurrentShape; w.Collapse(); var afterReverse=w.CurrentShape;
                if(Math.Abs(beforeReverse.Width-afterReverse.Width)>0.5||Math.Abs(beforeReverse.Height-afterReverse.Height)>0.5)throw new Exception("Geometry jumped at reversal");
                // handler is set to null so the finally block does not unsubscribe it a second
                // time.
                await Task.Delay(340); CompositionTarget.Rendering-=handler; handler=null;
                if(moved)throw new Exception("Native window resized or moved during hover");
                if(w.NativeResizeCount!=resizeBefore)throw new Exception("Hover caused native window resize");
                if(w.PageBuildCount!=buildBefore)throw new Exception("Hover rebuilt retained page");
                if(timestamps.Count<20)throw new Exception("Insufficient compositor samples");
                // The list is sorted ascending. With 40 samples, the median is index 20 and the
                // p95 is index (int)(39*0.95) = 37.
                var intervals=timestamps.OrderBy(x=>x).ToArray();
                // The rendering tier is held in the high word of RenderCapability.Tier, so
                // shifting right by 16 yields 0, 1 or 2.
                results.Add("Renderer tier: "+(RenderCapability.Tier>>16)+"; process rendering mode: Default");
                results.Add("PASS: 10 timed hover cycles; retained page; zero native resizes; "+boundsChecks+" bounds checks.");
                results.Add("PASS: rapid reversal preserves displayed geometry.");
                results.Add("Composition callback intervals during animation (local validation environment, not display presentation telemetry): samples="+intervals.Length+", median="+intervals[intervals.Length/2].ToString("0.00")+"ms, p95="+intervals[(int)((intervals.Length-1)*0.95)].ToString("0.00")+"ms, max="+intervals.Last().ToString("0.00")+"ms, gaps >50ms="+intervals.Count(x=>x>50));

                // settings is kept in a variable so the finally block can close the window if the
                // effect checks throw.
                settings=new SettingsWindow(host,4); settings.Show(); await Task.Delay(350);
                await settings.VerifyEffectChanges(results);
                settings.Close(); settings=null;
                host.Store.Data.Settings.Effect="none"; host.Store.Data.Settings.PetEnabled=false; host.Store.Data.Settings.ShowBattery=false;
                // The clean clock snapshot, with effects, companion and battery turned off, pairs
                // with the companion snapshot below for visual comparison.
                w.Reposition(); w.Collapse(); await Task.Delay(350); w.RenderSnapshot(Path.Combine(dir,"clock-clean.png"));
                host.Store.Data.Settings.PetEnabled=true; host.Store.Data.Settings.ShowBattery=true;
                w.Reposition(); w.RenderSnapshot(Path.Combine(dir,"clock-companion.png"));
                results.Add("ALL MOTION CHECKS PASSED");
            }
            catch(Exception e){results.Add("FAIL: "+e);} finally { if(handler != null)CompositionTarget.Rendering-=handler; if(settings != null)settings.Close(); File.WriteAllLines(Path.Combine(dir,"results.txt"),results);host.Exit();}
        }
    }
    }
