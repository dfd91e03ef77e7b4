/*
 * Runs a scripted self-check of hiding, the global shortcut, compact layout, caption animations,
 * the volume notice, the mute control and position presets. Each block adds a PASS line, or a SKIP
 * line when the session denies hotkeys. Check throws on the first false condition, so the catch
 * records one FAIL with the exception text and every later block is skipped. The live host windows
 * and settings are driven in order, with awaited delays that let transitions run. The finally
 * block always writes results.txt and exits the host.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Win = System.Windows;
using Input = System.Windows.Input;
using Controls = System.Windows.Controls;
using Brush = System.Windows.Media.SolidColorBrush;
using Media = System.Windows.Media;

namespace RalveTix;

static class AccessVerification
{
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out Native.RECT rect);
    static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    public static async void Run(AppHost host, Win.Application app)
    {
        var results = new List<string>();
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "access-verification");
        Directory.CreateDirectory(dir);
        try
        {
            // The times are synthetic: at 9 s the 10 s pause must hold; at 11 s it must hold while
            // the pointer is inside; at 11 s with the pointer outside it must end.
            var pause = new AccessPause();
            var started = DateTime.UtcNow;
            pause.Begin(started, 10);
            Check(pause.Poll(started.AddSeconds(9), false), "Pause expired early");
            Check(pause.Poll(started.AddSeconds(11), true), "Pause restored under pointer");
            Check(!pause.Poll(started.AddSeconds(11), false), "Pause did not restore after pointer exit");
            pause.Begin(started, 10); pause.Resume(); Check(!pause.Active, "Explicit resume failed");
            results.Add("PASS: hide deadline, pointer-exit guard and explicit resume.");

            int dispatched = 0;
            // The two services own separate hidden windows, so the second can hold a key that the
            // first then tries to take.
            using (var shortcut = new ShortcutService(() => dispatched++))
            using (var second = new ShortcutService(() => { }))
            {
                // These are virtual keys F8-F11 and then F7, used with modifiers 7
                // (Ctrl+Alt+Shift). The first free key wins, and error 5 stops the search.
                var candidates = new[] { 0x77, 0x78, 0x79, 0x7A, 0x76 };
                int first = 0;
                foreach (var candidate in candidates)
                {
                    if (shortcut.TryConfigure(true, 7, candidate, out _)) { first = candidate; break; }
                    if (shortcut.LastNativeError == 5) break;
                }
                // A SKIP needs both conditions: nothing registered and error 5. Any other failure
                // reaches the Check below and fails the run.
                if (first == 0 && shortcut.LastNativeError == 5)
                {
                    // Some restricted validation/service sessions deny all RegisterHotKey calls.
                    // The tray remains available.
                    results.Add("SKIP: Windows denies RegisterHotKey (error 5) inside this restricted validation session. Global shortcut dispatch/conflict behavior requires verification in a regular desktop session. Tray access remains available.");
                }
                else
                {
                    Check(first != 0, "No test shortcut available. Native error=" + shortcut.LastNativeError);
                    int secondKey = 0;
                    foreach (var candidate in candidates.Where(x => x != first))
                        if (second.TryConfigure(true, 7, candidate, out _)) { secondKey = candidate; break; }
                    Check(secondKey != 0, "No second test shortcut available");
                    // Moving onto the key the other service holds must fail with a message.
                    // Because the old id is kept until a registration succeeds, the original key
                    // must still dispatch exactly once.
                    Check(!shortcut.TryConfigure(true, 7, secondKey, out var conflict) && conflict.Length > 0, "Conflicting shortcut accepted");
                    shortcut.VerifyDispatch(); Check(dispatched == 1, "Original shortcut lost after conflict");
                    // Modifiers 0 have neither Ctrl nor Alt, and 0x7B is 123, above the F1-F11
                    // range, so Valid rejects both before any native call.
                    Check(!shortcut.TryConfigure(true, 0, 0x4E, out _), "Unmodified typing key accepted");
                    Check(!shortcut.TryConfigure(true, 3, 0x7B, out _), "Reserved F12 accepted");
                    // Disabling must clear the id. The other service then taking the same key
                    // proves that Windows released it.
                    Check(shortcut.TryConfigure(false, 7, first, out _) && !shortcut.Registered, "Shortcut disable failed");
                    Check(second.TryConfigure(true, 7, first, out _), "Disabled shortcut was not released");
                    results.Add("PASS: Windows shortcut registration, conflict rejection, old binding preservation, WM_HOTKEY dispatch and disable/release.");
                }
            }

            // Show the companion with the clock in the notch.
            host.Store.Data.Settings.CompactMode = "clock";
            host.Store.Data.Settings.HideFullscreen = false;
            host.Store.Data.Settings.PetEnabled = true;
            host.RebuildWindows();
            await Task.Delay(350);
            var w = host.Windows[0]; w.Collapse(); await Task.Delay(320);
            // The baselines are read after the collapse so that the avoid-mode check can compare
            // notch height and clock font size against them.
            var originalClockSize = host.Store.Data.Settings.CompactClockSize;
            var originalCompactHeight = w.CompactFrameHeight;

            // A pet can cross over the clock. An avoiding pet routes around it using
            // the clock's actual rendered bounds; compact mode itself keeps the same
            // height, font and clock position while visible.
            host.Store.Data.Settings.PetOverClock = true;
            w.Reposition(); w.UpdateLayout();
            var area = w.ClockProtectedBounds;
            // 121 samples at times 0, 0.1 through 12.0 trace the path. Crossing needs at least one
            // point strictly between the clock's left and right edges.
            var crossing = Enumerable.Range(0, 121).Select(i => w.CompanionPosition(i * .1)).ToArray();
            Check(crossing.Any(p => p.X > area.Left && p.X < area.Right), "Allowed pet never crosses clock");
            w.RenderCompanionSample(Path.Combine(dir, "pet-crosses-clock.png"), 2);

            host.Store.Data.Settings.PetOverClock = false;
            w.Reposition(); w.UpdateLayout();
            area = w.ClockProtectedBounds;
            var avoided = Enumerable.Range(0, 121).Select(i => w.CompanionPosition(i * .1)).ToArray();
            // Each sample needs a 14-unit margin on one side: with the clock's left edge at 100, a
            // point on the left must have X at most 86.
            Check(avoided.All(p => p.X + 14 <= area.Left || p.X - 14 >= area.Right), "Pet overlaps clock in avoid mode");
            // A spread above 10 rules out a companion parked in one spot just to pass the overlap
            // test.
            Check(avoided.Max(p => p.X) - avoided.Min(p => p.X) > 10, "Avoiding pet does not move");
            Check(w.CompactFrameHeight == originalCompactHeight && originalClockSize == host.Store.Data.Settings.CompactClockSize, "Pet mode changed notch height or font");
            Check(Math.Abs(w.ClockCenterError) < 1, "Clock is not centered");
            w.RenderCompanionSample(Path.Combine(dir, "pet-avoids-clock.png"), 2);
            results.Add("PASS: crossing pet overlaps the clock; avoid mode moves beside digits; same compact height and font; clock remains centered.");

            // Running text uses the same surface, animates in and returns to the clock.
            host.Store.Data.Settings.CustomMessages = "Semangat 🌻 tetap melaju ✨"; host.Store.Data.Settings.TextDurationSeconds = 4; host.PreviewRunningText();
            // Right after the preview, the caption must show the emoji text and be mid-transition;
            // 450 ms later the transition flag must be clear.
            Check(w.DisplayedMessage.Contains("🌻") && w.CaptionTransitioning, "Message entry transition missing");
            await Task.Delay(450); Check(!w.CaptionTransitioning, "Message entry did not settle");
            w.CaptureLiveFrame(Path.Combine(dir, "running-text.png"));
            // Ticking the message clock 1 ms past Until forces expiry without waiting the 4
            // seconds, and the refresh then starts the return.
            host.Messages.Tick(host.Messages.Until.AddMilliseconds(1), true); w.RefreshCaption();
            Check(w.DisplayedMessage == "" && w.CaptionTransitioning, "Return-to-clock transition missing");
            await Task.Delay(450); Check(!w.CaptionTransitioning, "Return transition did not settle");
            w.CaptureLiveFrame(Path.Combine(dir, "return-to-clock.png"));
            results.Add("PASS: emoji message entry and return-to-clock animate, settle, and reuse the compact surface.");

            // Material volume/status HUD is geometrically centred.
            w.Toast("Volume · 50%"); w.RenderSnapshot(Path.Combine(dir, "volume-centered.png"));
            Check(Math.Abs(w.ToastCenterError) < 1, "Volume notice is not centered: " + w.ToastCenterError);
            results.Add("PASS: volume notice is geometrically centered with companion and battery enabled.");

            // Mute control exercises the real button/icon/state path. A synthetic action
            // does not touch customer system audio during validation.
            var muted = false;
            // It is declared before construction so the action can call Refresh on its own
            // control; the action flips a local flag and feeds it back as the new state.
            MuteControl control = null!;
            control = new MuteControl(() => { muted = !muted; control.Refresh(muted, true); });
            // Raising ClickEvent on the button runs the same handlers that a real click would.
            control.Refresh(false, true); control.Toggle.RaiseEvent(new Win.RoutedEventArgs(Controls.Primitives.ButtonBase.ClickEvent));
            Check(control.IsMuted, "Mute control did not enter muted state"); VisualVerification.Save(control, Path.Combine(dir, "mute-active.png"), 110, 46);
            control.Toggle.RaiseEvent(new Win.RoutedEventArgs(Controls.Primitives.ButtonBase.ClickEvent));
            Check(!control.IsMuted, "Mute control did not leave muted state"); VisualVerification.Save(control, Path.Combine(dir, "mute-inactive.png"), 110, 46);
            results.Add("PASS: mute control click/state/icon/label behavior in both states (test uses a fake action; does not mute customer audio).");

            // Position presets change the native WPF window position, not just the model.
            var xs = new List<int>();
            // Offsets -0.3, 0 and 0.3 must give strictly increasing native left edges in screen
            // pixels. The offset then returns to 0 so later checks see the centred window.
            foreach (var preset in new[] { -.3, 0, .3 })
            {
                host.UpdatePreferences(p => p.Offset = preset, false);
                GetWindowRect(new WindowInteropHelper(w).Handle, out var r);
                xs.Add(r.Left);
            }
            Check(xs[0] < xs[1] && xs[1] < xs[2], "Position presets did not move the native window");
            host.UpdatePreferences(p => p.Offset = 0, false);
            results.Add("PASS: left/center/right presets move the native notch window.");

            // Behind-access hides every notch and survives settings edits, the periodic
            // service tick and an actual monitor/DPI rebuild.
            host.ToggleBehindAccess();
            Check(host.BehindAccess.Active && host.Windows.All(x => !x.IsVisible && !IsWindowVisible(new WindowInteropHelper(x).Handle)), "Not all notches hidden");
            // A settings edit, a manual tick on each window and a full rebuild follow in turn, and
            // after each step every window must stay hidden at both the WPF and native levels.
            host.UpdatePreferences(p => p.TopGap = 4, false);
            foreach (var notch in host.Windows) notch.Tick();
            Check(host.Windows.All(x => !x.IsVisible && !IsWindowVisible(new WindowInteropHelper(x).Handle)), "Settings/fullscreen tick resurfaced hidden notch");
            host.RebuildWindows(); await Task.Delay(150);
            Check(host.Windows.All(x => !x.IsVisible && !IsWindowVisible(new WindowInteropHelper(x).Handle)), "Monitor rebuild resurfaced hidden notch");
            // The second toggle ends the hide, and every window must be visible again at both
            // levels.
            host.ToggleBehindAccess();
            Check(host.Windows.All(x => x.IsVisible && IsWindowVisible(new WindowInteropHelper(x).Handle)), "Explicit restore failed");
            results.Add("PASS: all displays hide; settings edits, periodic ticks and monitor rebuild keep both WPF and native HWND hidden; toggle restores.");
            results.Add("ALL ACCESS CHECKS PASSED");
        }
        catch (Exception ex) { results.Add("FAIL: " + ex); }
        finally { File.WriteAllLines(Path.Combine(dir, "results.txt"), results); host.Exit(); }
    }
}
