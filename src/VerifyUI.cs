/*
 * Drives the app through two automated runs, each ending by calling host.Exit. Benchmark starts
 * the host and uses a dispatcher timer to take a settled CPU and memory sample, then writes a
 * plain-text report next to the executable. Run rebuilds the notch windows and waits for an idle
 * dispatcher pass. It then checks window placement, renders each panel, the compact clock, the
 * tray menu and every settings section to PNG files, and changes settings and language through the
 * host and the tray. Each passed check adds a PASS line, and any exception stops the remaining
 * checks and is written as a single FAIL line to results.txt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace RalveTix;

internal static class VerifyUI
{
    /// <summary>
    /// The measurement window is one timer interval, from the first tick at about 3 s to the second
    /// at about 6 s, so start-up work before the first tick stays out of the CPU figure.
    /// </summary>
    public static void Benchmark(AppHost host, Application app)
    {
        host.Start();
        var p = System.Diagnostics.Process.GetCurrentProcess();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        int phase = 0;
        // The first tick always overwrites cpu and at before the second tick reads them, so their
        // initial values never reach the report.
        TimeSpan cpu = TimeSpan.Zero;
        DateTime at = DateTime.UtcNow;
        timer.Tick += (_, _) =>
        {
            // phase++ == 0 is true only on the first tick, and every later tick falls through to
            // the report, where Stop prevents any further tick from running it again.
            if (phase++ == 0)
            {
                // Collecting, waiting for finalizers and collecting again also reclaims objects
                // released by finalizers, so the memory figures read afterwards contain less
                // leftover garbage from start-up.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // Process properties are cached after their first read, and Refresh discards that
                // cache so TotalProcessorTime is current for the baseline.
                p.Refresh();
                cpu = p.TotalProcessorTime;
                at = DateTime.UtcNow;
                return;
            }
            timer.Stop();
            p.Refresh();
            // The CPU percent is the CPU delta divided by this wall-time delta, divided by the
            // logical CPU count, times 100; for example 0.06 CPU seconds over 3.0 wall seconds on
            // 8 CPUs gives 0.06 / 3 / 8 * 100 = 0.25.
            var elapsed = DateTime.UtcNow - at;
            var seconds = elapsed.TotalSeconds;
            // Memory is converted at 1048576 bytes per MB and rounded to one decimal, and the
            // media line shows a non-empty Error in preference to the Available flag.
            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "benchmark-results.txt"), new[]
            {
                "Native WPF / .NET Framework 4.8",
                "Notch windows: " + host.Windows.Count,
                "Closed, companion/effects settings active as configured, no online lyrics",
                "Working set MB: " + Math.Round(p.WorkingSet64 / 1048576.0, 1),
                "Private bytes MB: " + Math.Round(p.PrivateMemorySize64 / 1048576.0, 1),
                "CPU seconds across " + Math.Round(seconds, 1) + " wall seconds: " + Math.Round((p.TotalProcessorTime - cpu).TotalSeconds, 3),
                "CPU percent normalized across " + Environment.ProcessorCount + " logical CPUs: " + Math.Round((p.TotalProcessorTime - cpu).TotalSeconds / seconds / Environment.ProcessorCount * 100, 3),
                "Media service: " + (host.Media.Error.Length > 0 ? host.Media.Error : host.Media.Available ? "Active Windows media session" : "No active media session"),
                "Audio endpoint: " + SystemSignals.AudioName(),
                "Environment: local restricted validation process; not a performance guarantee."
            });
            // Exit runs only after WriteAllLines has returned, so the report is complete before
            // shutdown begins.
            host.Exit();
        };
        timer.Start();
    }

    /// <summary>
    /// GetWindowRect reports the window rectangle in screen coordinates as Windows sees them,
    /// rather than WPF's device-independent values, and the placement check compares against these.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr h, out Native.RECT r);

    /// <summary>
    /// RebuildWindows runs first and the checks are queued at ApplicationIdle, so the windows have
    /// been created and laid out before any bounds are read or snapshots taken.
    /// </summary>
    public static void Run(AppHost host, Application app)
    {
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui-verification");
        Directory.CreateDirectory(folder);
        host.RebuildWindows();
        app.Dispatcher.BeginInvoke((Action)(() =>
        {
            // Every check appends to lines, and the list is written whether the run passes or
            // stops at the first exception.
            var lines = new List<string>();
            try
            {
                lines.Add("UI verification " + DateTime.Now.ToString("s"));
                lines.Add("Notch windows: " + host.Windows.Count);
                foreach (var window in host.Windows)
                {
                    GetWindowRect(new WindowInteropHelper(window).Handle, out var bounds);
                    lines.Add(window.Display.DeviceName + " monitor=" + window.Display.Bounds + " window=" + bounds.Left + "," + bounds.Top + "," + bounds.Right + "," + bounds.Bottom);
                    // The expected rectangle comes from the window's own measured width and
                    // height, plus the offset, top gap and per-window DPI, so this tests position
                    // only, not size.
                    var expected = Native.PositionedBounds(window.Display.Bounds, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, host.Store.Data.Settings.Offset, host.Store.Data.Settings.TopGap, Native.WindowDpi(window));
                    // Top must match exactly, while Left may differ by one pixel to allow for
                    // rounding in the horizontal position.
                    if (bounds.Top != expected.Top || Math.Abs(bounds.Left - expected.Left) > 1) throw new Exception("Window placement mismatch");
                }
                // All panel checks use the first window, and the monitor switches further down
                // change the window list, which is why notch is read again later.
                var notch = host.Windows[0];
                // Page indexes 0 to 6 map to these names in order, and index 7 is rendered
                // separately below as the clock page.
                var panels = new[] { "music", "focus", "water", "shelf", "todo", "system", "lyrics" };
                for (int i = 0; i < 7; i++)
                {
                    notch.Navigate(i);
                    notch.RenderSnapshot(Path.Combine(folder, panels[i] + ".png"));
                    notch.CheckLayout();
                    lines.Add("PASS render and layout: " + panels[i]);
                }
                notch.CheckNavigation(lines);
                // Navigation is checked at the default scale and again at 0.8 and 1.5, with
                // Reposition applying each scale before the check runs.
                foreach (var scale in new[] { 0.8, 1.5 })
                {
                    host.Store.Data.Settings.Scale = scale;
                    notch.Reposition();
                    notch.CheckNavigation(lines);
                }
                host.Store.Data.Settings.Scale = 1;
                notch.Reposition();
                notch.Navigate(7);
                notch.RenderSnapshot(Path.Combine(folder, "clock.png"));
                notch.CheckLayout();
                // Switching CompactMode to clock and collapsing puts the notch into the state
                // whose centring the loop below measures.
                host.Store.Data.Settings.CompactMode = "clock";
                notch.Collapse();
                // 3 scales × 2 pet states × 2 battery states × 3 widths gives the 36 combinations
                // in the PASS line. Each snapshot overwrites the same width-check.png, and
                // ClockCenterError must stay within one pixel for every combination.
                foreach (var scale in new[] { 0.8, 1.0, 1.5 })
                foreach (var pet in new[] { false, true })
                foreach (var battery in new[] { false, true })
                foreach (var width in new[] { 180.0, 260.0, 520.0 })
                {
                    var prefs = host.Store.Data.Settings;
                    prefs.Scale = scale;
                    prefs.PetEnabled = pet;
                    prefs.ShowBattery = battery;
                    prefs.CompactClockWidth = width;
                    notch.Reposition();
                    notch.RenderSnapshot(Path.Combine(folder, "width-check.png"));
                    if (Math.Abs(notch.ClockCenterError) > 1) throw new Exception("Clock shifted with companion/battery: " + notch.ClockCenterError);
                }
                // The values the loop changed are set back here before the hover test.
                host.Store.Data.Settings.Scale = 1;
                host.Store.Data.Settings.PetEnabled = true;
                host.Store.Data.Settings.ShowBattery = true;
                host.Store.Data.Settings.CompactClockWidth = 260;
                host.Store.Data.Settings.CompactMode = "auto";
                notch.Reposition();
                lines.Add("PASS: clock stays geometrically centered across 36 width/scale/companion/battery combinations.");
                notch.Navigate(0);
                // PageBuildCount is captured after navigating, so the 30 collapse and expand
                // cycles must leave it unchanged, and any increase means a cycle rebuilt the page.
                var pageBuilds = notch.PageBuildCount;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 0; i < 30; i++)
                {
                    notch.Collapse();
                    notch.Expand();
                }
                sw.Stop();
                if (notch.PageBuildCount != pageBuilds) throw new Exception("Hover rebuilt the page");
                lines.Add("PASS: 30 close/open cycles reuse the existing page; synchronous dispatch total " + sw.ElapsedMilliseconds + "ms (animation duration excluded).");
                notch.Collapse();
                notch.RenderSnapshot(Path.Combine(folder, "closed.png"));
                notch.CheckCollapsed();
                lines.Add("PASS: collapsed notch has visible content after closing a panel.");
                // Items are matched by exact label text in the language active at this point;
                // First throws if no label matches, and that becomes the FAIL line.
                using (var menu = TrayMenu.Create(host))
                {
                    var items = menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().ToArray();
                    var battery = items.First(x => x.Text == "Indikator baterai");
                    var batteryState = host.Store.Data.Settings.ShowBattery;
                    // Clicking twice checks that the flag flips, then restores it for the later
                    // checks.
                    battery.PerformClick();
                    if (host.Store.Data.Settings.ShowBattery == batteryState) throw new Exception("Tray battery toggle failed");
                    battery.PerformClick();
                    var size = items.First(x => x.Text.StartsWith("Ukuran notch"));
                    size.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>().First(x => x.Text == "125%").PerformClick();
                    if (Math.Abs(host.Store.Data.Settings.Scale - 1.25) > .001) throw new Exception("Tray size selection failed");
                    host.UpdatePreferences(s => s.Scale = 1, false);
                    var displays = items.First(x => x.Text == "Monitor");
                    displays.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>().First(x => x.Text == "Hanya monitor utama").PerformClick();
                    // Choosing the primary monitor only must leave exactly one window, and
                    // choosing all monitors must leave one window per Windows Forms screen.
                    if (host.Windows.Count != 1) throw new Exception("Primary monitor selection failed");
                    displays.DropDownItems.OfType<System.Windows.Forms.ToolStripMenuItem>().First(x => x.Text == "Semua monitor").PerformClick();
                    if (host.Windows.Count != System.Windows.Forms.Screen.AllScreens.Length) throw new Exception("All monitors selection failed");
                    // The window list changed with the monitor selection, so notch is read again
                    // from the current first window.
                    notch = host.Windows[0];
                    // The menu is shown at a fixed point so that it has a real Width and Height to
                    // draw into the bitmap.
                    menu.Show(new System.Drawing.Point(20, 20));
                    using (var bitmap = new System.Drawing.Bitmap(menu.Width, menu.Height))
                    {
                        menu.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, menu.Width, menu.Height));
                        bitmap.Save(Path.Combine(folder, "tray-menu.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    menu.Close();
                    lines.Add("PASS: tray menu toggles battery, selects 125% size, and switches primary/all monitors.");
                }
                // Show followed by UpdateLayout gives the window its ActualWidth and ActualHeight,
                // which size the 96 DPI capture.
                var settings = new SettingsWindow(host, 0);
                settings.Show();
                settings.UpdateLayout();
                var shot = new RenderTargetBitmap((int)settings.ActualWidth, (int)settings.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                shot.Render(settings);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(shot));
                using (var file = File.Create(Path.Combine(folder, "settings.png"))) encoder.Save(file);
                settings.Close();
                // After the switch, pages 0 to 7 are rendered again, the settings title must start
                // with "Settings", and the tray must offer "Battery indicator", all without
                // restarting.
                host.UpdatePreferences(s => s.Language = "en", false);
                for (int i = 0; i < 8; i++)
                {
                    notch.Navigate(i);
                    notch.RenderSnapshot(Path.Combine(folder, "en-page-" + i + ".png"));
                    notch.CheckLayout();
                }
                var settingsEnglish = new SettingsWindow(host, 0);
                settingsEnglish.Show();
                settingsEnglish.UpdateLayout();
                if (!settingsEnglish.Title.StartsWith("Settings")) throw new Exception("English settings title failed");
                var englishShot = new RenderTargetBitmap((int)settingsEnglish.ActualWidth, (int)settingsEnglish.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                englishShot.Render(settingsEnglish);
                var englishEncoder = new PngBitmapEncoder();
                englishEncoder.Frames.Add(BitmapFrame.Create(englishShot));
                using (var file = File.Create(Path.Combine(folder, "settings-en.png"))) englishEncoder.Save(file);
                settingsEnglish.Close();
                using (var englishMenu = TrayMenu.Create(host))
                {
                    if (!englishMenu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().Any(x => x.Text == "Battery indicator")) throw new Exception("English tray failed");
                }
                host.UpdatePreferences(s => s.Language = "id", false);
                lines.Add("PASS: English settings, tray, dates, and all 8 panels render; language switches live.");
                host.Store.Data.Settings.Scale = 1.5;
                notch.Reposition();
                notch.Navigate(4);
                notch.RenderSnapshot(Path.Combine(folder, "large-todo.png"));
                notch.CheckLayout();
                var badge = new BatteryBadge();
                // Both updates pass the same power status and differ only in the last argument, so
                // PercentageVisible must follow that argument alone.
                var pwr = new Native.POWERSTATUS { BatteryFlag = 1, Percent = 82, AC = 1 };
                badge.Update(pwr, true, false); if (badge.PercentageVisible) throw new Exception("Battery percentage off failed");
                badge.Update(pwr, true, true); if (!badge.PercentageVisible) throw new Exception("Battery percentage on failed");
                lines.Add("PASS: battery icon and percentage are controlled independently.");
                // Settings sections 0 to 9 are each opened, captured and closed in turn, so only
                // one settings window exists at a time.
                for (int i = 0; i < 10; i++)
                {
                    var window = new SettingsWindow(host, i);
                    window.Show();
                    window.UpdateLayout();
                    var sectionShot = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    sectionShot.Render(window);
                    var sectionEncoder = new PngBitmapEncoder();
                    sectionEncoder.Frames.Add(BitmapFrame.Create(sectionShot));
                    using (var file = File.Create(Path.Combine(folder, "settings-section-" + i + ".png"))) sectionEncoder.Save(file);
                    window.Close();
                }
                VisualVerification.Sheets(folder);
                lines.Add("PASS: all 10 settings sections, 16 companions, 16 effects, 26 motion choices and 9 routes render.");
                // The working set is read after every capture, so it reflects memory at the end of
                // the full run.
                var p = System.Diagnostics.Process.GetCurrentProcess();
                p.Refresh();
                lines.Add("Working set MB: " + Math.Round(p.WorkingSet64 / 1048576.0, 1));
                lines.Add("ALL UI RENDERS PASSED");
            }
            catch (Exception ex) { lines.Add("FAIL: " + ex); }
            // results.txt is written outside the try, so a FAIL report is saved too, and Exit
            // always follows it.
            File.WriteAllLines(Path.Combine(folder, "results.txt"), lines);
            host.Exit();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
