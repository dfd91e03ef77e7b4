/*
 * The notch window: one borderless, transparent, topmost window per chosen monitor that never takes
 * focus. Its native size stays fixed at the open notch's size times Scale, placed in pixels by
 * Native.PositionedBounds; only the black shape inside it grows and shrinks. Closed, the shape
 * shows the compact text (clock or track) inside a MessageCaption, the battery badge and a
 * NotchVisuals layer for the companion and effects; notices replace the caption for a few seconds.
 * Hovering opens the shape onto a header and one of eight panels, each built once and kept until
 * the language changes. AppHost drives it through Tick, DataChanged, OnMediaChanged and
 * PreferencesChanged, and the verification runs read its geometry and render it to PNG files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalveTix
{
    internal sealed class NotchWindow : Window
    {
        /// <summary>
        /// The open shape in layout units; the window is this size times Scale, so opening never
        /// resizes the native window.
        /// </summary>
        const double OpenWidth = 640, OpenHeight = 270;
        static readonly Brush Accent = NotchVisuals.ColorBrush(0xC1B2FF);
        /// <summary>
        /// Panels whose content follows the clock or the track, refreshed on every Tick: music,
        /// focus, system, lyrics and clock.
        /// </summary>
        static readonly bool[] Timed = { true, true, false, false, false, true, true, true };
        readonly AppHost app; readonly bool preview;
        public readonly System.Windows.Forms.Screen Display;
        Preferences P { get { return app.Store.Data.Settings; } }
        Grid root, compact, openContent, header; Border shape, pageHost; MarqueeText clock, notice; MessageCaption caption; BatteryBadge battery; NotchVisuals visuals; MuteControl mute;
        Button[] nav = new Button[8]; FrameworkElement[] pages = new FrameworkElement[8]; Action[] refreshers = new Action[8];
        DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        System.Drawing.Rectangle placed; bool open, toasting; int page, transitions; double targetWidth = -1, targetHeight = -1;
        public int NativeResizeCount { get; private set; }
        public int PageBuildCount { get; private set; }
        public bool TransitionActive { get; private set; }

        public NotchWindow(AppHost host, System.Windows.Forms.Screen display, bool previewMode)
        {
            app = host; Display = display; preview = previewMode;
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize; Title = "RalveTix";
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            clock = new MarqueeText { VerticalAlignment = VerticalAlignment.Center };
            caption = new MessageCaption(clock) { VerticalAlignment = VerticalAlignment.Center };
            notice = new MarqueeText { FontSize = 15, FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
            battery = new BatteryBadge { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 14, 0) };
            compact = new Grid(); compact.Children.Add(caption); compact.Children.Add(notice); compact.Children.Add(battery);
            openContent = new Grid { Width = OpenWidth, Height = OpenHeight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
            openContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); openContent.RowDefinitions.Add(new RowDefinition());
            pageHost = new Border { Margin = new Thickness(22, 8, 22, 16) }; Grid.SetRow(pageHost, 1); openContent.Children.Add(pageHost);
            BuildHeader();
            visuals = new NotchVisuals(P);
            var layers = new Grid(); layers.Children.Add(compact); layers.Children.Add(openContent); layers.Children.Add(visuals);
            // The shape hangs from the top edge; only its drawn pixels take the pointer, so clicks
            // beside it reach the windows below.
            shape = new Border { Background = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true, AllowDrop = true, Child = layers };
            shape.MouseEnter += delegate { Expand(); };
            shape.MouseLeave += delegate { if (!preview) Collapse(); };
            // A file dragged onto the closed notch opens the shelf; the drop is always a copy.
            shape.DragEnter += delegate { if (!open || page != 3) Navigate(3); };
            shape.DragOver += (s, e) => { e.Effects = DragDropEffects.Copy; e.Handled = true; };
            shape.Drop += (s, e) => { e.Effects = DragDropEffects.Copy; AddToShelf(e.Data); };
            root = new Grid { Width = OpenWidth, Height = OpenHeight }; root.Children.Add(shape);
            Content = root;
            toastTimer.Tick += delegate { toastTimer.Stop(); toasting = false; notice.Visibility = Visibility.Collapsed; caption.Visibility = Visibility.Visible; RefreshCompact(); Layer(); };
            SourceInitialized += delegate { Native.NoActivate(this); Reposition(); };
            Loaded += delegate { Reposition(); if (preview) Navigate(0); };
            DpiChanged += delegate { Reposition(); };
            SizeChanged += delegate { NativeResizeCount++; };
            LayoutUpdated += delegate { UpdateObstacles(); };
            Closed += delegate { toastTimer.Stop(); visuals.Dispose(); };
            Reposition();
        }

        bool Thin { get { return P.Minimal && !toasting; } }
        /// <summary>
        /// The companion layer pauses only in the thin line, where it has no room.
        /// </summary>
        void Layer() { visuals.Configure(P, open, !open && Thin); }
        public double CompactFrameHeight { get { return Thin ? 5 : Math.Max(34, P.CompactClockSize + 14); } }
        /// <summary>
        /// Applies Scale, widths, clock size, battery and the companion settings, then places the
        /// native window in pixels. It never shows a hidden window.
        /// </summary>
        public void Reposition()
        {
            root.LayoutTransform = new ScaleTransform(P.Scale, P.Scale); Width = OpenWidth * P.Scale; Height = OpenHeight * P.Scale;
            Layer(); battery.Update(Native.Power(), P.ShowBattery);
            RefreshCompact(true); if (open) Animate(OpenWidth, OpenHeight, true);
            if (new WindowInteropHelper(this).Handle != IntPtr.Zero)
            {
                double dpi = Native.WindowDpi(this);
                placed = Native.PositionedBounds(Display.Bounds, (int)Math.Round(Width * dpi), (int)Math.Round(Height * dpi), P.Offset, P.TopGap, dpi);
                Native.Place(this, placed);
            }
            UpdateLayout(); UpdateObstacles();
        }
        /// <summary>
        /// Sets the compact text and the closed size. The caption and notice keep equal margins on
        /// both sides, as wide as the battery needs, so their text stays centred on the bar.
        /// </summary>
        void RefreshCompact(bool instant = false)
        {
            var now = DateTime.Now; string time = L.Compact(P, false, false, "", now, 0);
            string text = L.Compact(P, app.Media.Playing, P.Mascot, app.Media.Available ? app.Media.Title : "", now, P.CompactMusicWidth); bool track = text != time;
            clock.Text = text; clock.FontSize = track ? 17 : P.CompactClockSize; clock.Configure(P.ScrollTitles && !P.ReduceMotion, P.TitleSpeed, true);
            notice.Configure(!P.ReduceMotion, 30, true);
            battery.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double side = battery.Visibility == Visibility.Visible ? battery.DesiredSize.Width + 6 : 18; caption.Margin = notice.Margin = new Thickness(side, 0, side, 0);
            compact.Visibility = open ? Visibility.Collapsed : Thin ? Visibility.Hidden : Visibility.Visible;
            var digits = new FormattedText(time, L.Culture, FlowDirection.LeftToRight, new Typeface(UI.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), P.CompactClockSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            double width = Thin ? 150 : Math.Min(OpenWidth, Math.Max(track ? P.CompactMusicWidth : P.CompactClockWidth, Math.Ceiling(digits.WidthIncludingTrailingWhitespace) + 2 * side + 16));
            if (!open) Animate(width, CompactFrameHeight, instant);
        }
        /// <summary>
        /// Moves the shape to a size. Without From, each animation starts at the value shown now, so
        /// a reversal mid-way does not jump. Hidden windows and reduced motion change at once.
        /// </summary>
        void Animate(double width, double height, bool instant)
        {
            if (!instant && width == targetWidth && height == targetHeight) return;
            targetWidth = width; targetHeight = height; int token = ++transitions;
            shape.CornerRadius = new CornerRadius(0, 0, open ? 26 : 16, open ? 26 : 16);
            if (instant || P.ReduceMotion || !IsVisible)
            {
                shape.BeginAnimation(WidthProperty, null); shape.BeginAnimation(HeightProperty, null); shape.Width = width; shape.Height = height; TransitionActive = false; return;
            }
            TransitionActive = true; var duration = TimeSpan.FromMilliseconds(open ? 320 : 260); var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var w = new DoubleAnimation(width, duration) { EasingFunction = ease }; var h = new DoubleAnimation(height, duration) { EasingFunction = ease };
            Timeline.SetDesiredFrameRate(w, 60); Timeline.SetDesiredFrameRate(h, 60);
            h.Completed += delegate { if (token == transitions) TransitionActive = false; };
            shape.BeginAnimation(WidthProperty, w); shape.BeginAnimation(HeightProperty, h);
        }
        public Size CurrentShape { get { return new Size(shape.Width, shape.Height); } }
        public void Expand() { if (!open) Open(false); }
        /// <summary>
        /// Opens on the given panel at once, without the animation, so that what follows sees the
        /// panel laid out inside the open notch.
        /// </summary>
        public void Navigate(int index) { page = index; Open(true); UpdateLayout(); }
        void Open(bool instant)
        {
            if (!open) { open = true; compact.Visibility = Visibility.Collapsed; openContent.Visibility = Visibility.Visible; Layer(); }
            ShowPage(page); mute.Refresh(app.Audio.Muted, app.Audio.Available);
            openContent.BeginAnimation(OpacityProperty, instant ? null : new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            Animate(OpenWidth, OpenHeight, instant);
        }
        public void Collapse()
        {
            if (!open) return;
            open = false; openContent.Visibility = Visibility.Collapsed; Layer(); RefreshCompact();
        }

        void BuildHeader()
        {
            string[] glyphs = { "\uE8D6", "\uE916", "\uEB42", "\uE8B7", "\uE8FD", "\uE770", "\uE8D2", "\uE823" };
            string[] labels = { L.T("Musik", "Music"), L.T("Fokus", "Focus"), L.T("Air minum", "Water"), L.T("Rak file", "Shelf"), L.T("Tugas", "To-do"), L.T("Sistem", "System"), L.T("Lirik", "Lyrics"), L.T("Jam", "Clock") };
            var bar = UI.Stack(true);
            for (int i = 0; i < 8; i++) { int index = i; nav[i] = UI.Icon(glyphs[i], labels[i], () => ShowPage(index)); nav[i].Padding = new Thickness(7); nav[i].FontSize = 15; bar.Children.Add(nav[i]); }
            mute = new MuteControl(() => { app.Audio.ToggleMute(); mute.Refresh(app.Audio.Muted, app.Audio.Available); });
            var gear = UI.Button("", app.ShowSettings); gear.Content = UI.GearIcon(); gear.Background = Brushes.Transparent; gear.Padding = new Thickness(9); gear.ToolTip = L.T("Pengaturan", "Settings");
            var right = UI.Stack(true); right.Children.Add(mute); right.Children.Add(gear);
            header = UI.CenteredHeader(bar, right); header.Margin = new Thickness(16, 10, 16, 0);
            openContent.Children.Add(header);
        }
        void ShowPage(int index)
        {
            page = index;
            if (pages[index] == null)
            {
                pages[index] = index switch { 0 => MusicPage(out refreshers[0]), 1 => FocusPage(out refreshers[1]), 2 => WaterPage(out refreshers[2]), 3 => ShelfPage(out refreshers[3]), 4 => TodoPage(out refreshers[4]), 5 => SystemPage(out refreshers[5]), 6 => LyricsPage(out refreshers[6]), _ => ClockPage(out refreshers[7]) };
                PageBuildCount++;
            }
            pageHost.Child = pages[index];
            for (int i = 0; i < 8; i++) nav[i].Foreground = i == index ? Accent : UI.White;
            refreshers[index]();
        }
        static TextBlock Big(string text, double size) { var t = UI.Text(text, size); t.FontWeight = FontWeights.Bold; t.HorizontalAlignment = HorizontalAlignment.Center; return t; }
        /// <summary>
        /// A centred column of a panel's parts, or a centred row of its buttons set off above.
        /// </summary>
        static StackPanel Group(bool row, params UIElement[] items) { var s = UI.Stack(row); s.VerticalAlignment = VerticalAlignment.Center; s.HorizontalAlignment = HorizontalAlignment.Center; if (row) s.Margin = new Thickness(0, 12, 0, 0); foreach (var e in items) s.Children.Add(e); return s; }
        static string Span(TimeSpan t) { return (int)t.TotalMinutes + ":" + t.Seconds.ToString("00"); }
        static Grid Rows(UIElement top, UIElement rest) { var g = new Grid(); g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); g.RowDefinitions.Add(new RowDefinition()); g.Children.Add(top); Grid.SetRow(rest, 1); g.Children.Add(rest); return g; }
        static ScrollViewer Scroll(UIElement content) { return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) }; }
        /// <summary>
        /// The notch never takes focus on a click; a text box asks for it, so typing reaches it.
        /// </summary>
        TextBox Input(double width) { var box = UI.Input("", width); box.PreviewMouseLeftButtonDown += delegate { Activate(); }; return box; }

        FrameworkElement MusicPage(out Action refresh)
        {
            var media = app.Media; var art = new Image { Width = 136, Height = 136, Stretch = Stretch.UniformToFill };
            var frame = new Border { Width = 136, Height = 136, CornerRadius = new CornerRadius(14), Background = NotchVisuals.ColorBrush(0x1D1D22), Child = art, VerticalAlignment = VerticalAlignment.Center };
            var title = new MarqueeText { FontSize = 19 }; var artist = UI.Text("", 12.5, UI.Muted);
            var seek = new Slider { Minimum = 0, IsMoveToPointEnabled = true, Margin = new Thickness(0, 12, 0, 0) }; UI.StyleSeek(seek);
            // The slider stops following the track while it is held, and seeks where it is let go.
            bool seeking = false; seek.PreviewMouseLeftButtonDown += delegate { seeking = true; }; seek.PreviewMouseLeftButtonUp += delegate { seeking = false; media.Seek(seek.Value); };
            var elapsed = UI.Text("", 10.5, UI.Muted); var total = UI.Text("", 10.5, UI.Muted);
            var play = UI.Icon("\uE768", L.T("Putar / jeda", "Play / pause"), () => media.Control("play"));
            var info = UI.Stack(); info.VerticalAlignment = VerticalAlignment.Center; info.Margin = new Thickness(20, 0, 0, 0);
            info.Children.Add(title); info.Children.Add(artist); info.Children.Add(seek); info.Children.Add(UI.Row(elapsed, total));
            info.Children.Add(Group(true, UI.Icon("\uE892", L.T("Sebelumnya", "Previous"), () => media.Control("prev")), play, UI.Icon("\uE893", L.T("Berikutnya", "Next"), () => media.Control("next"))));
            var view = new Grid(); view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); view.ColumnDefinitions.Add(new ColumnDefinition());
            view.Children.Add(frame); Grid.SetColumn(info, 1); view.Children.Add(info);
            refresh = () =>
            {
                title.Text = media.DisplayTitle; title.Configure(P.ScrollTitles && !P.ReduceMotion, P.TitleSpeed, false); artist.Text = media.DisplayArtist; art.Source = media.Artwork;
                play.Content = media.Playing ? "\uE769" : "\uE768"; seek.IsEnabled = media.Available; seek.Maximum = Math.Max(1, media.Duration.TotalSeconds);
                if (!seeking) seek.Value = media.CurrentPosition.TotalSeconds; elapsed.Text = Span(media.CurrentPosition); total.Text = Span(media.Duration);
            };
            return view;
        }
        FrameworkElement FocusPage(out Action refresh)
        {
            var focus = app.Focus; var time = Big("", 54); var mode = UI.Text("", 12.5, UI.Muted); mode.HorizontalAlignment = HorizontalAlignment.Center;
            var toggle = UI.Button("", () => { focus.Toggle(); refreshers[1](); }, true);
            var view = Group(false, mode, time, Group(true, toggle, UI.Button(L.T("Ulang fokus", "Reset focus"), () => { focus.Reset(P.FocusMinutes, false); refreshers[1](); }), UI.Button(L.T("Istirahat", "Take a break"), () => { focus.Reset(P.BreakMinutes, true); refreshers[1](); })));
            refresh = () => { time.Text = Span(focus.Left); mode.Text = focus.IsBreak ? L.T("Istirahat", "Break") : L.T("Fokus", "Focus"); toggle.Content = focus.Running ? L.T("Jeda", "Pause") : L.T("Mulai", "Start"); };
            return view;
        }
        FrameworkElement WaterPage(out Action refresh)
        {
            var amount = Big("", 44); var goal = UI.Text("", 12.5, UI.Muted); goal.HorizontalAlignment = HorizontalAlignment.Center;
            var fill = new Border { Background = UI.Blue, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
            var track = new Border { Background = NotchVisuals.ColorBrush(0x2A2A31), CornerRadius = new CornerRadius(3), Width = 320, Height = 6, Margin = new Thickness(0, 10, 0, 0), Child = fill };
            var drink = UI.Button("", () => app.Store.Drink(), true);
            var view = Group(false, amount, goal, track, Group(true, drink));
            refresh = () =>
            {
                int water = app.Store.TodayWater; amount.Text = water + " ml"; goal.Text = L.T("dari target ", "of your daily ") + P.DailyGoal + L.T(" ml hari ini", " ml goal");
                fill.Width = 320 * Math.Min(1, water / (double)P.DailyGoal); drink.Content = L.T("Minum ", "Drink ") + P.DrinkSize + " ml";
            };
            return view;
        }
        /// <summary>
        /// The shelf only keeps paths and text. Opening starts the file with its own program,
        /// removing and clearing drop the entries, and a drop is always taken as a copy, so the
        /// originals are never moved or deleted.
        /// </summary>
        void AddToShelf(IDataObject data)
        {
            var store = app.Store;
            if (data.GetDataPresent(DataFormats.FileDrop)) store.AddFiles((string[])data.GetData(DataFormats.FileDrop));
            else if (data.GetDataPresent(DataFormats.UnicodeText)) { store.Data.Shelf.Add(new ShelfItem { IsText = true, Text = (string)data.GetData(DataFormats.UnicodeText) }); store.Save(); }
        }
        FrameworkElement ShelfPage(out Action refresh)
        {
            var store = app.Store; var list = UI.Stack();
            var view = Rows(UI.Row(UI.Text(L.T("Tarik file, folder, atau teks ke sini.", "Drop files, folders or text here."), 12, UI.Muted), UI.Button(L.T("Kosongkan", "Clear"), () => { store.Data.Shelf.Clear(); store.Save(); })), Scroll(list));
            refresh = () =>
            {
                list.Children.Clear();
                foreach (var item in store.Data.Shelf.ToArray())
                {
                    var actions = UI.Stack(true);
                    actions.Children.Add(UI.Icon(item.IsText ? "\uE8C8" : "\uE8E5", item.IsText ? L.T("Salin teks", "Copy text") : L.T("Buka", "Open"), () =>
                    {
                        try { if (item.IsText) { Clipboard.SetText(item.Text); Toast(L.T("Teks disalin", "Text copied")); } else Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); }
                        catch (Exception ex) { store.Log(ex); Toast(L.T("Item tidak bisa dibuka", "Could not open the item")); }
                    }));
                    actions.Children.Add(UI.Icon("\uE711", L.T("Hapus dari rak", "Remove from shelf"), () => { store.Data.Shelf.Remove(item); store.Save(); }));
                    list.Children.Add(UI.Row(UI.Text(item.IsText ? "\u201C" + item.Text.Replace('\n', ' ').Trim() + "\u201D" : (Path.GetFileName(item.Path.TrimEnd('\\', '/')) is string name && name.Length > 0 ? name : item.Path), 12.5), actions));
                }
            };
            return view;
        }
        /// <summary>
        /// A due time is optional and read as H:mm; a time already past today means tomorrow.
        /// AppHost.Tick reminds of a task once its due time comes.
        /// </summary>
        FrameworkElement TodoPage(out Action refresh)
        {
            var store = app.Store; var list = UI.Stack(); var text = Input(double.NaN); var due = Input(74); due.ToolTip = L.T("Jam pengingat (HH:mm), opsional", "Reminder time (HH:mm), optional");
            Action add = () =>
            {
                if (text.Text.Trim().Length == 0) return;
                var at = DateTime.MinValue;
                if (DateTime.TryParseExact(due.Text.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) { at = DateTime.Today + time.TimeOfDay; if (at <= DateTime.Now) at = at.AddDays(1); }
                store.Data.Tasks.Add(new TodoItem { Text = text.Text.Trim(), Due = at }); text.Text = due.Text = ""; store.Save();
            };
            text.KeyDown += (s, e) => { if (e.Key == Key.Enter) add(); }; due.KeyDown += (s, e) => { if (e.Key == Key.Enter) add(); };
            var form = new DockPanel(); var plus = UI.Button(L.T("Tambah", "Add"), add, true); DockPanel.SetDock(plus, Dock.Right); DockPanel.SetDock(due, Dock.Right);
            form.Children.Add(plus); form.Children.Add(due); form.Children.Add(text);
            refresh = () =>
            {
                list.Children.Clear();
                foreach (var item in store.Data.Tasks.ToArray())
                {
                    var done = new CheckBox { IsChecked = item.Done, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
                    done.Click += delegate { item.Done = done.IsChecked == true; store.Save(); };
                    var label = UI.Text(item.Text + (item.Due != DateTime.MinValue ? "  ·  " + item.Due.ToString(item.Due.Date == DateTime.Today ? "HH:mm" : "d MMM HH:mm", L.Culture) : ""), 12.5, item.Done ? UI.Muted : UI.White);
                    if (item.Done) label.TextDecorations = TextDecorations.Strikethrough;
                    var line = new DockPanel(); DockPanel.SetDock(done, Dock.Left); line.Children.Add(done); line.Children.Add(label);
                    list.Children.Add(UI.Row(line, UI.Icon("\uE74D", L.T("Hapus", "Delete"), () => { store.Data.Tasks.Remove(item); store.Save(); })));
                }
            };
            return Rows(form, Scroll(list));
        }
        FrameworkElement SystemPage(out Action refresh)
        {
            var badge = new BatteryBadge { HorizontalAlignment = HorizontalAlignment.Right }; var power = UI.Text("", 12.5); var volume = UI.Text("", 12.5); var keyboard = UI.Text("", 12.5); var caps = UI.Text("", 12.5);
            var powerRow = UI.Stack(true); powerRow.Children.Add(power); powerRow.Children.Add(badge);
            var view = UI.Stack();
            view.Children.Add(UI.Row(UI.Text(L.T("Baterai", "Battery"), 12.5, UI.Muted), powerRow));
            view.Children.Add(UI.Row(UI.Text("Volume", 12.5, UI.Muted), volume));
            view.Children.Add(UI.Row(UI.Text(L.T("Tata letak keyboard", "Keyboard layout"), 12.5, UI.Muted), keyboard));
            view.Children.Add(UI.Row(UI.Text("Caps Lock", 12.5, UI.Muted), caps));
            view.Children.Add(Group(true, UI.Button(L.T("Akses belakang", "Access behind"), app.ToggleBehindAccess), UI.Button(L.T("Pengaturan", "Settings"), app.ShowSettings)));
            refresh = () =>
            {
                var status = Native.Power(); bool present = BatteryBadge.IsAvailable(status, true); badge.Update(status, true, true);
                power.Text = !present ? L.T("Tidak ada baterai", "No battery") : status.AC == 1 ? L.T("Mengisi daya", "Charging") : L.T("Memakai baterai", "On battery");
                float level = app.Audio.Volume; volume.Text = level < 0 ? L.T("Tidak ada perangkat", "No device") : Math.Round(level * 100) + "%" + (app.Audio.Muted ? L.T(" · dibisukan", " · muted") : "");
                keyboard.Text = Native.Language(); caps.Text = (Native.GetKeyState(0x14) & 1) != 0 ? L.T("Aktif", "On") : L.T("Nonaktif", "Off");
            };
            return view;
        }
        FrameworkElement LyricsPage(out Action refresh)
        {
            var media = app.Media;
            var off = Group(false, Big(L.T("Lirik online nonaktif", "Online lyrics are off"), 17), UI.Text(L.T("Lirik dicari di LRCLIB dari judul dan artis lagu.", "Lyrics are looked up on LRCLIB by title and artist."), 11.5, UI.Muted),
                Group(true, UI.Button(L.T("Aktifkan lirik", "Turn on lyrics"), async () => { app.UpdatePreferences(p => p.LyricsEnabled = true); await media.EnableLyrics(); }, true)));
            var status = UI.Text("", 11, UI.Muted); var line = Big("", 20); var next = UI.Text("", 13, UI.Muted); next.HorizontalAlignment = HorizontalAlignment.Center;
            line.TextWrapping = TextWrapping.Wrap; line.TextAlignment = TextAlignment.Center; line.MaxHeight = 84;
            var plain = UI.Text("", 12.5); plain.TextWrapping = TextWrapping.Wrap; var plainScroll = Scroll(plain);
            var synced = Group(false, line, next); var content = new Grid(); content.Children.Add(synced); content.Children.Add(plainScroll);
            var on = Rows(status, content); var view = new Grid(); view.Children.Add(off); view.Children.Add(on);
            refresh = () =>
            {
                off.Visibility = P.LyricsEnabled ? Visibility.Collapsed : Visibility.Visible; on.Visibility = P.LyricsEnabled ? Visibility.Visible : Visibility.Collapsed;
                status.Text = media.DisplayLyricsStatus; var lyrics = media.Lyrics; double at = media.CurrentPosition.TotalSeconds; int i = lyrics.FindLastIndex(x => x.Seconds <= at);
                synced.Visibility = lyrics.Count > 0 ? Visibility.Visible : Visibility.Collapsed; plainScroll.Visibility = lyrics.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                line.Text = i >= 0 ? lyrics[i].Text : "\u266A"; next.Text = i + 1 < lyrics.Count ? lyrics[i + 1].Text : ""; plain.Text = media.PlainLyrics;
            };
            return view;
        }
        FrameworkElement ClockPage(out Action refresh)
        {
            var time = Big("", 64); var date = UI.Text("", 14, UI.Muted); date.HorizontalAlignment = HorizontalAlignment.Center;
            refresh = () => { time.Text = DateTime.Now.ToString("HH:mm:ss", L.Culture); date.Text = DateTime.Now.ToString("dddd, d MMMM yyyy", L.Culture); };
            return Group(false, time, date);
        }

        /// <summary>
        /// Each second: the full-screen and access rules, the compact text, the battery, the caption
        /// and the shown panel when it follows the time.
        /// </summary>
        public void Tick()
        {
            SyncVisibility(); if (!IsVisible) return;
            battery.Update(Native.Power(), P.ShowBattery); RefreshCompact(); RefreshCaption();
            if (open) { if (Timed[page]) refreshers[page](); mute.Refresh(app.Audio.Muted, app.Audio.Available); }
        }
        public void DataChanged() { battery.Update(Native.Power(), P.ShowBattery); RefreshCompact(); if (open) refreshers[page](); }
        public void OnMediaChanged() { RefreshCompact(); if (open && Timed[page]) refreshers[page](); }
        /// <summary>
        /// A language change rebuilds the header and drops the kept panels, which are built again
        /// with the new labels when shown.
        /// </summary>
        public void PreferencesChanged(bool languageChanged, bool compactModeChanged)
        {
            if (languageChanged) { openContent.Children.Remove(header); BuildHeader(); pageHost.Child = null; pages = new FrameworkElement[8]; refreshers = new Action[8]; }
            Reposition(); if (open) ShowPage(page);
        }
        public bool CanShowCustomMessage { get { return !open && !P.Minimal && !toasting && !app.Focus.Running && IsVisible; } }
        public void RefreshCaption() { caption.Show(app.Messages.Current, P, IsVisible); }
        public string DisplayedMessage { get { return caption.Shown; } }
        public bool CaptionTransitioning { get { return caption.Transitioning; } }
        /// <summary>
        /// A notice takes the caption's place for a few seconds, even in minimal mode, where the bar
        /// grows back to its compact height while the notice shows.
        /// </summary>
        public void Toast(string text)
        {
            toasting = true; notice.Text = text; notice.Visibility = Visibility.Visible; caption.Visibility = Visibility.Hidden;
            toastTimer.Stop(); toastTimer.Start(); RefreshCompact(); Layer();
        }
        double CenterError(MarqueeText text) { UpdateLayout(); return text.TranslatePoint(new Point(text.TextCenter, 0), shape).X - shape.ActualWidth / 2; }
        public double ClockCenterError { get { return CenterError(clock); } }
        public double ToastCenterError { get { return CenterError(notice); } }

        /// <summary>
        /// Hands the companion layer the clock's rendered text and the battery as obstacles, both in
        /// the layer's own coordinates; an open or thin notch has none.
        /// </summary>
        void UpdateObstacles()
        {
            if (visuals.ActualWidth < 1) return;
            var glyphs = clock.Children[0]; bool closed = !open && !Thin;
            visuals.SetObstacles(closed && glyphs.IsVisible && clock.Text.Length > 0 ? glyphs.TransformToVisual(visuals).TransformBounds(new Rect(glyphs.RenderSize)) : Rect.Empty,
                closed && battery.IsVisible ? battery.TransformToVisual(visuals).TransformBounds(new Rect(battery.RenderSize)) : Rect.Empty);
        }
        public Rect ClockProtectedBounds { get { return visuals.ProtectedText; } }
        public Point CompanionPosition(double seconds) { return visuals.PositionAt(seconds); }
        public int CompanionRenderedFrames { get { return visuals.PetRenderedFrames; } }
        public string CompanionMotion { get { return visuals.ActiveMotion; } }
        public string CompanionRoute { get { return visuals.ActiveRoute; } }

        public void HideForBehindAccess() { Hide(); }
        /// <summary>
        /// Shows the window unless access-behind is active or, with HideFullscreen, a full-screen
        /// window is in front on its display.
        /// </summary>
        public void SyncVisibility()
        {
            bool show = !app.BehindAccess.Active && !(P.HideFullscreen && Native.FullScreen(Display));
            if (show && !IsVisible) { Show(); Reposition(); } else if (!show && IsVisible) Hide();
        }
        public bool PointerInNotchArea() { return placed.Contains(Native.Cursor()); }

        public void CheckCollapsed()
        {
            UpdateLayout();
            if (open || !IsVisible || shape.ActualWidth < 1 || shape.ActualHeight < 1) throw new Exception("Collapsed notch is not shown");
            if (!Thin && (clock.Text.Length == 0 || !clock.IsVisible || clock.ActualWidth < 1)) throw new Exception("Collapsed notch has no visible content");
        }
        /// <summary>
        /// Every visible element of the open notch, header and shown panel, must lie inside the
        /// shape, and the shape inside the window. Scrolled lists and marquees clip by design, so
        /// only their own box is checked.
        /// </summary>
        public void CheckLayout()
        {
            UpdateLayout();
            if (!open || pageHost.Child == null) throw new Exception("No panel is shown");
            var outer = shape.TransformToAncestor(this).TransformBounds(new Rect(shape.RenderSize));
            if (outer.Left < -1 || outer.Top < -1 || outer.Right > ActualWidth + 1 || outer.Bottom > ActualHeight + 1) throw new Exception("Notch is cut off by its window at scale " + P.Scale);
            Inside(openContent, new Rect(shape.RenderSize));
        }
        void Inside(DependencyObject node, Rect notch)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                if (!(VisualTreeHelper.GetChild(node, i) is FrameworkElement child) || !child.IsVisible) continue;
                var box = child.TransformToAncestor(shape).TransformBounds(new Rect(child.RenderSize));
                if (box.Left < notch.Left - .5 || box.Top < notch.Top - .5 || box.Right > notch.Right + .5 || box.Bottom > notch.Bottom + .5) throw new Exception("Panel " + page + ": " + child.GetType().Name + " lies outside the notch at " + box);
                if (!(child is MarqueeText || child is ScrollViewer)) Inside(child, notch);
            }
        }
        /// <summary>
        /// Opens the notch, reaches each panel through its header button and checks its layout,
        /// then returns to the panel shown before.
        /// </summary>
        public void CheckNavigation(List<string> report)
        {
            int before = page; Navigate(before);
            for (int i = 0; i < 8; i++)
            {
                nav[i].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                if (page != i) throw new Exception("Header did not open panel " + i);
                CheckLayout();
            }
            ShowPage(before); report.Add("PASS: header reaches all 8 panels inside the notch at scale " + P.Scale.ToString(CultureInfo.InvariantCulture) + ".");
        }
        /// <summary>
        /// Renders the window as it is shown now, after a layout pass, at its pixel size.
        /// </summary>
        public void RenderSnapshot(string png)
        {
            UpdateLayout(); double dpi = Native.WindowDpi(this);
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(ActualWidth * dpi)), Math.Max(1, (int)Math.Round(ActualHeight * dpi)), 96 * dpi, 96 * dpi, PixelFormats.Pbgra32);
            bitmap.Render(this); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(png)) encoder.Save(file);
        }
        public void CaptureLiveFrame(string png) { RenderSnapshot(png); }
        public void CaptureMotionFrame(string png) { RenderSnapshot(png); }
        public void RenderCompanionSample(string png, double seconds) { visuals.SetSample(seconds); try { RenderSnapshot(png); } finally { visuals.SetSample(-1); } }
    }
}
