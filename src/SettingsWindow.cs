/*
 * Builds a two-column settings window: the left menu picks one of ten sections, and the right
 * scroll area is rebuilt from scratch for that section on every Render call. Each section method
 * appends a header, cards and controls to the shared panel field through the Header, Card, Toggle,
 * Slider, Number, Options and Choice helpers. Each control passes its new value to
 * app.UpdatePreferences, which writes into the Preferences object read through P. Many changes
 * call Render again so the highlighted choices redraw, while effect picks restyle their buttons in
 * place to keep the running preview. Update progress arrives through the Updates.Changed event,
 * which the constructor subscribes and the Closed handler removes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace RalveTix
{
    sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Static brushes are shared by every instance of the window. Accent marks selected
        /// buttons, the eyebrow text and value readouts.
        /// </summary>
        static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(193, 178, 255));
        static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(160, 173, 167));
        /// <summary>
        /// Parsed once on the first Toggle call, then reused by every switch in every window
        /// instance.
        /// </summary>
        static ControlTemplate switchTemplate;
        /// <summary>
        /// Goes through the store on every access instead of caching, so code that runs after
        /// app.UpdatePreferences reads whatever object Store.Data.Settings holds at that moment.
        /// </summary>
        Preferences P { get { return app.Store.Data.Settings; } }
        readonly AppHost app;
        StackPanel panel;
        /// <summary>
        /// Maps each effect id to its button. EffectSettings fills it, and RefreshEffectSelection
        /// and VerifyEffectChanges read it.
        /// </summary>
        Dictionary<string, Button> effectButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Only the pet and effects pages create this, through AddScenePreview. Render disposes it
        /// before rebuilding and the Closed handler disposes the last one, so only one preview
        /// animates at a time.
        /// </summary>
        NotchVisuals livePreview;
        /// <summary>
        /// These four controls are assigned only by UpdatesSettings. OnUpdateChanged checks section
        /// and updateStatus before it touches them.
        /// </summary>
        TextBlock updateStatus;
        ProgressBar updateProgress;
        Button updateButton;
        Button checkButton;
        /// <summary>
        /// Kept so PreviewOffscreen can measure the preview against the current viewport outside
        /// the ScrollChanged handler.
        /// </summary>
        ScrollViewer settingsScroll;
        Grid root;
        TextBlock saved;
        /// <summary>
        /// Index into the menu order below. The dispatch at the end of Render sends 8, and any
        /// value it does not match, to About.
        /// </summary>
        int section;

        /// <summary>
        /// Unlike SelectSection, this stores initialSection without clamping it. A value outside
        /// 0–9 still renders the About page through the final else, but then no menu row is
        /// highlighted.
        /// </summary>
        public SettingsWindow(AppHost host, int initialSection = 0)
        {
            app = host;
            section = initialSection;
            // The updates service holds a delegate to this window until the Closed handler removes
            // it. Without that removal, OnUpdateChanged would keep running after the window
            // closes.
            app.Updates.Changed += OnUpdateChanged;
            Closed += delegate
            {
                app.Updates.Changed -= OnUpdateChanged;
                if (livePreview != null) livePreview.Dispose();
            };
            // Sizes the window to 810 px each way unless the work area is smaller. For example, a
            // 1366x728 work area gives 810 wide and 728 - 48 = 680 high.
            Width = Math.Min(810, SystemParameters.WorkArea.Width - 40);
            Height = Math.Min(810, SystemParameters.WorkArea.Height - 48);
            MinWidth = 630; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(13, 15, 20));
            Foreground = UI.White;
            FontFamily = UI.Font;
            // Display mode snaps glyph metrics to whole pixels, which sharpens the small 9–13 pt
            // text used across the page.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Render();
        }
        /// <summary>
        /// Clamps to the valid sections, so 12 opens the running-text page (9) and -3 opens the
        /// first page, then rebuilds everything.
        /// </summary>
        public void SelectSection(int value)
        {
            section = Math.Max(0, Math.Min(9, value));
            Render();
        }
        /// <summary>
        /// Replaces the window Content with a new tree on every call. All control fields (panel,
        /// updateStatus, settingsScroll and so on) then point at the new controls and the old ones
        /// are dropped.
        /// </summary>
        void Render()
        {
            // Stops and releases the previous page's preview before its element is discarded. A
            // section without a preview then leaves the field null, which the scroll and refresh
            // handlers check for.
            if (livePreview != null) { livePreview.Dispose(); livePreview = null; }
            // Because every label passes through L.T again here, a language switch followed by
            // Render also relabels the title bar.
            Title = L.T("Pengaturan - RalveTix", "Settings - RalveTix");
            // Two columns (a fixed 172 px menu and the rest) and two rows (a 76 px top bar and the
            // rest).
            root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(172) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) });
            root.RowDefinitions.Add(new RowDefinition());
            Content = root;
            var top = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 21, 28)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(35, 39, 49)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 15, 24, 15)
            };
            // The top bar spans both columns, so the menu and the page content both start below
            // it.
            Grid.SetColumnSpan(top, 2);
            root.Children.Add(top);
            var brand = UI.Stack(true);
            brand.Children.Add(Mascot(54, 34));
            var brandText = UI.Stack(false);
            brandText.Margin = new Thickness(13, 0, 0, 0);
            var title = UI.Text("RalveTix", 20);
            title.FontWeight = FontWeights.SemiBold;
            brandText.Children.Add(title);
            brandText.Children.Add(UI.Text("FENNELIN desktop essentials", 10, UI.Muted));
            brand.Children.Add(brandText);
            saved = UI.Text(L.T("Tersimpan otomatis", "Saved automatically"), 10, Soft);
            top.Child = UI.Row(brand, saved);

            var left = new Grid { Background = new SolidColorBrush(Color.FromRgb(16, 18, 24)) };
            Grid.SetRow(left, 1);
            root.Children.Add(left);
            // The menu and the footer share the single cell of the left grid. The menu stays at
            // the top and the footer is pinned to the bottom by its own alignment.
            var menu = UI.Stack(false);
            menu.Margin = new Thickness(13, 23, 13, 0);
            left.Children.Add(menu);
            // The glyphs line up one-to-one with items, and each position is also the section
            // number that the dispatch below expects. Adding a section means extending both arrays
            // and the if chain together.
            string[] icons = { "\uE770", "\uE8D6", "\uE850", "\uE8D4", "\uE790", "\uE916", "\uE72E", "\uE777", "\uE946", "\uE8D2" };
            // The running-text page is listed last as index 9 even though About is 8, which is why
            // the dispatch tests 9 explicitly and leaves About to the final else.
            string[] items = {
                L.T("Posisi & layar", "Position & display"), L.T("Jam & lagu", "Clock & music"),
                L.T("Baterai", "Battery"), L.T("Hewan lucu", "Little companions"),
                L.T("Efek & gerakan", "Effects & motion"), L.T("Kebiasaan", "Habits"),
                L.T("Musik & privasi", "Music & privacy"), L.T("Update aplikasi", "App updates"),
                L.T("Tentang", "About"), L.T("Running text", "Running text") };
            for (int i = 0; i < items.Length; i++)
            {
                // A C# for loop shares one variable across iterations, so the click lambda
                // captures this per-iteration copy. Otherwise every button would see items.Length.
                int index = i;
                var row = UI.Stack(true);
                var icon = UI.Text(icons[i], 13, i == section ? Accent : UI.Muted);
                icon.FontFamily = new FontFamily("Segoe MDL2 Assets");
                icon.Width = 24;
                row.Children.Add(icon);
                row.Children.Add(UI.Text(items[i], 11.5, i == section ? UI.White : UI.Muted));
                // A click only sets the index and rebuilds. The highlight colours below come from
                // comparing against section during that rebuild.
                var menuButton = UI.Button("", () => { section = index; Render(); });
                menuButton.Content = row;
                menuButton.Padding = new Thickness(10, 11, 9, 11);
                menuButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                menuButton.Background = i == section ? new SolidColorBrush(Color.FromRgb(40, 38, 58)) : Brushes.Transparent;
                menu.Children.Add(menuButton);
            }
            var footer = UI.Stack(false);
            footer.VerticalAlignment = VerticalAlignment.Bottom;
            footer.Margin = new Thickness(17, 0, 17, 21);
            footer.Children.Add(Mascot(54, 30));
            UI.Gap(footer, 10);
            var note = UI.Text(L.T("Atur ritme.\nNikmati harimu.", "Set your pace.\nKeep your space."), 12, UI.Muted);
            note.LineHeight = 19;
            footer.Children.Add(note);
            UI.Gap(footer, 16);
            // Passes app.Exit itself as the click action, so quitting needs no confirmation from
            // this window.
            var exit = UI.Button(L.T("Keluar aplikasi", "Quit RalveTix"), app.Exit);
            exit.Foreground = new SolidColorBrush(Color.FromRgb(233, 158, 162));
            exit.Background = new SolidColorBrush(Color.FromRgb(40, 25, 32));
            exit.FontSize = 10;
            footer.Children.Add(exit);
            left.Children.Add(footer);

            // Turning off horizontal scrolling constrains children to the viewport width, which is
            // what lets the wrapped descriptions actually wrap.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            Grid.SetColumn(scroll, 1);
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);
            panel = UI.Stack(false);
            panel.Margin = new Thickness(27, 24, 27, 26);
            settingsScroll = scroll;
            scroll.Content = panel;
            // Each scroll finds the preview's top edge in viewport coordinates and passes true as
            // the last argument when the preview is entirely out of view. For example, a 100 px
            // preview at y = -120 ends at -20 and counts as hidden, while at y = -50 it still
            // shows 50 px and counts as visible.
            scroll.ScrollChanged += (o, e) =>
            {
                if (livePreview == null) return;
                var position = livePreview.TransformToAncestor(scroll).Transform(new Point(0, 0));
                livePreview.Configure(P, false, position.Y + livePreview.ActualHeight < 0 || position.Y > scroll.ViewportHeight);
            };
            // Only one section method runs per Render, and each assumes that panel has just been
            // created empty above.
            if (section == 0) Appearance();
            else if (section == 1) ClockMusic();
            else if (section == 2) BatterySettings();
            else if (section == 3) PetSettings();
            else if (section == 4) EffectSettings();
            else if (section == 5) Habits();
            else if (section == 6) MusicPrivacy();
            else if (section == 7) UpdatesSettings();
            else if (section == 9) RunningTextSettings();
            else About();
        }
        /// <summary>
        /// The brand mark is sized from the height, and the border fixes the box and left-aligns
        /// it.
        /// </summary>
        static Border Mascot(double width, double height)
        {
            return new Border { Width = width, Height = height, Child = UI.BrandMark(height), HorizontalAlignment = HorizontalAlignment.Left };
        }
        /// <summary>
        /// Always appends to the current panel, so it must run after Render has created that panel.
        /// Each section calls it first so the title block sits at the top.
        /// </summary>
        void Header(string eyebrow, string title, string description)
        {
            var kicker = UI.Text(eyebrow, 9, Accent);
            kicker.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(kicker);
            UI.Gap(panel, 8);
            var heading = UI.Text(title, 27);
            heading.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(heading);
            var detail = UI.Text(description, 11.5, UI.Muted);
            detail.TextWrapping = TextWrapping.Wrap;
            detail.LineHeight = 18;
            detail.Margin = new Thickness(0, 8, 0, 15);
            panel.Children.Add(detail);
        }
        /// <summary>
        /// Adds the card to panel immediately and returns its inner stack, so callers keep adding
        /// controls to a card that is already placed. Cards therefore appear in the order they are
        /// created. A null description omits the detail line.
        /// </summary>
        StackPanel Card(string title, string description = null)
        {
            var content = UI.Stack(false);
            var heading = UI.Text(title, 13);
            heading.FontWeight = FontWeights.SemiBold;
            content.Children.Add(heading);
            if (description != null)
            {
                var detail = UI.Text(description, 10.5, UI.Muted);
                detail.TextWrapping = TextWrapping.Wrap;
                detail.LineHeight = 17;
                detail.Margin = new Thickness(0, 5, 0, 8);
                content.Children.Add(detail);
            }
            var card = UI.Card(content, new Thickness(17));
            card.Background = new SolidColorBrush(Color.FromRgb(23, 26, 34));
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(38, 42, 53));
            card.BorderThickness = new Thickness(1);
            card.CornerRadius = new CornerRadius(15);
            panel.Children.Add(card);
            return content;
        }
        /// <summary>
        /// Holds the focus and water settings. Each value is range-checked by Number before it
        /// reaches the lambda.
        /// </summary>
        void Habits()
        {
            Header("FENNELIN FOCUS RHYTHM.", L.T("Jaga ritmemu.", "Find your rhythm."), L.T("Fokus sebentar, istirahat sebentar. Jangan lupa minum.", "A little focus, a little break. And a sip of water."));
            var focus = Card(L.T("Ritme Fokus", "Focus Rhythm"), L.T("Timer akan memakai durasi baru pada sesi berikutnya.", "New durations apply to the next session."));
            // Stores the new focus length, then restarts the timer with it only when the timer is
            // stopped in its focus phase. A running session keeps its old length, as the card text
            // promises. The second Reset argument matches the phase, false for focus.
            Number(focus, L.T("Fokus (menit)", "Focus (minutes)"), P.FocusMinutes, 1, 180, v =>
            {
                // Across this window, only the monitor choice passes true as the second
                // UpdatePreferences argument.
                app.UpdatePreferences(s => s.FocusMinutes = v, false);
                if (!app.Focus.Running && !app.Focus.IsBreak) app.Focus.Reset(v, false);
            });
            // Mirrors the focus rule for breaks: only a stopped timer that is in its break phase
            // restarts, with true marking the break phase.
            Number(focus, L.T("Istirahat (menit)", "Break (minutes)"), P.BreakMinutes, 1, 60, v =>
            {
                app.UpdatePreferences(s => s.BreakMinutes = v, false);
                if (!app.Focus.Running && app.Focus.IsBreak) app.Focus.Reset(v, true);
            });
            var water = Card(L.T("Sedikit air, lebih segar.", "A little water goes a long way."));
            // Accepted ranges: daily goal 250–8000 ml, one drink 50–1500 ml and reminder interval
            // 5–240 minutes. Anything outside these ranges is reverted by Number.
            Number(water, L.T("Target harian (ml)", "Daily goal (ml)"), P.DailyGoal, 250, 8000, v => app.UpdatePreferences(s => s.DailyGoal = v, false));
            Number(water, L.T("Satu gelas (ml)", "One drink (ml)"), P.DrinkSize, 50, 1500, v => app.UpdatePreferences(s => s.DrinkSize = v, false));
            Number(water, L.T("Ingatkan setiap (menit)", "Reminder interval (minutes)"), P.ReminderMinutes, 5, 240, v => app.UpdatePreferences(s => s.ReminderMinutes = v, false));
            Toggle(water, L.T("Pengingat minum", "Water reminders"), L.T("Aktif pukul 08.00-22.00 waktu komputer.", "Active from 08:00 to 22:00, local time."), P.WaterReminders, v => app.UpdatePreferences(s => s.WaterReminders = v, false));
        }
        void RunningTextSettings()
        {
            Header("FENNELIN MESSAGE LOOP.",
                L.T("Pesan kecil, giliran tampil.", "Your messages, on rotation."),
                L.T("Tulis pesan atau emoji. Pesan muncul sesekali, lalu kembali ke jam atau lagu yang sedang dipilih.",
                "Write messages or emoji. They appear occasionally, then return to your selected clock or music view."));
            var schedule = Card(L.T("Jadwal pesan", "Message schedule"));
            Toggle(schedule, L.T("Aktifkan running text", "Enable running text"),
                L.T("Ditampilkan saat notch tertutup. Panel terbuka, notifikasi, dan timer fokus mendapat prioritas.",
                "Shows when the notch is closed. Open panels, notifications and focus timers take priority."),
                P.RunningTextEnabled, v => app.UpdatePreferences(s => s.RunningTextEnabled = v, false));
            var messages = Card(L.T("Pesanmu", "Your messages"), L.T("Satu pesan per baris, maksimal 20 pesan. Emoji boleh; tekan Win + titik untuk membuka pemilih emoji Windows.", "One message per line, up to 20 messages. Emoji are welcome; press Win + period for the Windows emoji picker."));
            // A null stored value shows as an empty box instead of throwing when the text is set.
            var input = UI.Input(P.CustomMessages ?? "");
            input.AcceptsReturn = true;
            input.TextWrapping = TextWrapping.Wrap;
            input.Height = 135;
            // Limits typing and pasting to 2000 characters.
            input.MaxLength = 2000;
            input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AutomationProperties.SetName(input, L.T("Daftar pesan running text", "Running text message list"));
            messages.Children.Add(input);
            // Counts messages by splitting on both CR and LF with empty entries removed, so blank
            // lines and CRLF pairs do not count. For example, "a\r\n\r\nb" gives 2. Over 20 shows
            // a message, stores nothing and returns false. Otherwise it stores the raw text, blank
            // lines included, not the split array.
            Func<bool> save = () =>
            {
                string[] lines = input.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length > 20)
                {
                    MessageBox.Show(L.T("Maksimal 20 pesan. Kurangi jumlah baris dahulu.", "Use up to 20 messages. Remove some lines first."), "RalveTix");
                    return false;
                }
                app.UpdatePreferences(s => s.CustomMessages = input.Text, false);
                return true;
            };
            var actions = UI.Stack(true);
            // The Boolean result is ignored here because a rejected save has already shown its own
            // message.
            actions.Children.Add(UI.Button(L.T("Simpan pesan", "Save messages"), () => save(), true));
            actions.Children.Add(UI.Button(L.T("Coba di notch", "Preview on notch"), () =>
            {
                // Saving first means the preview uses the text currently in the box. A rejected
                // save, Minimal mode or a false result from PreviewRunningText each stop with a
                // message.
                if (!save()) return;
                if (P.Minimal) { MessageBox.Show(L.T("Matikan Mode minimal untuk melihat running text.", "Turn off Minimal notch to view running text."), "RalveTix"); return; }
                if (!app.PreviewRunningText()) MessageBox.Show(L.T("Isi setidaknya satu pesan dahulu.", "Enter at least one message first."), "RalveTix");
            }));
            messages.Children.Add(actions);
            var motion = Card(L.T("Waktu & gerakan", "Timing & motion"));
            // Gap 1–180 minutes, display 4–60 seconds and speed 15–80 px/s. The speed readout
            // rounds, so 42.6 shows "43 px/s".
            Number(motion, L.T("Jeda antarpesan (menit)", "Gap between messages (minutes)"), P.TextEveryMinutes, 1, 180, v => app.UpdatePreferences(s => s.TextEveryMinutes = v, false));
            Number(motion, L.T("Durasi tampil (detik)", "Display duration (seconds)"), P.TextDurationSeconds, 4, 60, v => app.UpdatePreferences(s => s.TextDurationSeconds = v, false));
            Slider(motion, L.T("Kecepatan tulisan", "Text speed"), 15, 80, P.TextScrollSpeed, v => app.UpdatePreferences(s => s.TextScrollSpeed = v, false), v => Math.Round(v) + " px/s");
            Toggle(motion, L.T("Transisi dengan pantulan kecil", "Playful transition bounce"),
                L.T("Masuk dan kembali dengan pantulan lembut. Kurangi gerakan menonaktifkan animasi ini.", "A gentle bounce on entry and return. Reduce motion disables this animation."),
                P.TextPlayful, v => app.UpdatePreferences(s => s.TextPlayful = v, false));
        }
        /// <summary>
        /// Has no header of its own because Appearance calls it partway through, placing this card
        /// between placement and behaviour.
        /// </summary>
        void AccessSettings()
        {
            var access = Card(L.T("Akses tab di belakang notch", "Access tabs behind the notch"),
                L.T("Sembunyikan notch dengan shortcut atau menu tray. Tekan lagi untuk langsung menampilkan. Setelah durasi habis, notch menunggu mouse keluar dari areanya.", "Hide the notch with a shortcut or tray menu. Press again to restore it. After the timer ends, it waits for the pointer to leave its area."));
            // Switching applies at once with the stored combination. On failure the error is shown
            // and Render rebuilds the page from P, so the switch shows whatever setting remains
            // stored after the failed attempt.
            Toggle(access, L.T("Aktifkan shortcut global", "Enable global shortcut"), L.T("Bekerja saat kamu sedang memakai aplikasi lain.", "Works while you use other applications."), P.AccessShortcutEnabled,
                v =>
                {
                    string error;
                    if (!app.TryAccessShortcut(v, P.AccessModifiers, P.AccessKey, out error))
                    { MessageBox.Show(error, "RalveTix"); Render(); }
                });
            // The pending combination lives in these locals, shared by the key handler and the
            // save button. It reaches the service only when Save shortcut is clicked.
            int shortcutModifiers = P.AccessModifiers, shortcutKey = P.AccessKey;
            // Starts with the service's current error text, so a combination that could not be
            // registered earlier is visible when the page opens.
            var shortcutHint = UI.Text(app.ShortcutError, 10, Accent);
            shortcutHint.TextWrapping = TextWrapping.Wrap;
            var input = UI.Input(ShortcutService.Format(shortcutModifiers, shortcutKey));
            // Read-only keeps typed characters out of the box while PreviewKeyDown still receives
            // every key.
            input.IsReadOnly = true;
            input.ToolTip = L.T("Klik di sini lalu tekan kombinasi tombol pilihanmu.", "Click here, then press your preferred key combination.");
            AutomationProperties.SetName(input, L.T("Kombinasi shortcut akses belakang", "Behind-notch access shortcut"));
            input.PreviewKeyDown += (s, e) =>
            {
                // Alt combinations arrive as Key.System with the real key in SystemKey. Without
                // this swap, Alt+letter would be read as the System key and rejected.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                // Tab is left unhandled so keyboard focus can still move out of the box.
                if (key == Key.Tab) return;
                // Escape drops the pending combination, puts back the stored one and clears the
                // hint.
                if (key == Key.Escape)
                {
                    shortcutModifiers = P.AccessModifiers;
                    shortcutKey = P.AccessKey;
                    input.Text = ShortcutService.Format(shortcutModifiers, shortcutKey);
                    shortcutHint.Text = "";
                    e.Handled = true;
                    return;
                }
                // Marking every other key handled keeps it from also acting elsewhere in the
                // window while the user records a combination.
                e.Handled = true;
                // A press of only Ctrl, Alt or Shift changes nothing, so the handler waits for the
                // key that completes the combination.
                if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift)
                    return; // wait for the final key
                // Builds a bitmask with Alt = 1, Ctrl = 2 and Shift = 4. Ctrl+Shift+K, for
                // example, yields modifiers 6 with the virtual-key code of K.
                int virtualKey = KeyInterop.VirtualKeyFromKey(key), modifiers = 0;
                var keyModifiers = Keyboard.Modifiers;
                if ((keyModifiers & ModifierKeys.Alt) != 0) modifiers |= 1;
                if ((keyModifiers & ModifierKeys.Control) != 0) modifiers |= 2;
                if ((keyModifiers & ModifierKeys.Shift) != 0) modifiers |= 4;
                // Any combination that holds the Windows key is rejected before Valid is
                // consulted. Everything else is accepted or rejected by ShortcutService.Valid.
                if ((keyModifiers & ModifierKeys.Windows) != 0 || !ShortcutService.Valid(modifiers, virtualKey))
                {
                    shortcutHint.Text = L.T("Pilih Ctrl/Alt + huruf, angka, Space, atau F1-F11.", "Choose Ctrl/Alt + a letter, number, Space, or F1-F11.");
                    return;
                }
                // Only an accepted combination replaces the pending values. A rejected one leaves
                // the previous pending combination in place.
                shortcutModifiers = modifiers; shortcutKey = virtualKey;
                input.Text = ShortcutService.Format(modifiers, virtualKey);
                shortcutHint.Text = L.T("Tekan Simpan shortcut untuk menerapkan.", "Click Save shortcut to apply.");
            };
            access.Children.Add(input);
            access.Children.Add(shortcutHint);
            access.Children.Add(UI.Button(L.T("Simpan shortcut", "Save shortcut"), () =>
            {
                string error;
                // Applies the pending combination while keeping the current enabled state, and
                // shows either the saved combination or the service's error.
                if (app.TryAccessShortcut(P.AccessShortcutEnabled, shortcutModifiers, shortcutKey, out error))
                    shortcutHint.Text = L.T("Shortcut tersimpan: ", "Shortcut saved: ") + ShortcutService.Format(shortcutModifiers, shortcutKey);
                else shortcutHint.Text = error;
            }, true));
            // Hide duration is 3–60 seconds. The try button calls the same toggle that the
            // shortcut and tray menu use.
            Number(access, L.T("Durasi sembunyi (detik)", "Hide duration (seconds)"), P.AccessHideSeconds, 3, 60, v => app.UpdatePreferences(s => s.AccessHideSeconds = v, false));
            access.Children.Add(UI.Button(L.T("Coba sembunyikan sekarang", "Try hiding now"), app.ToggleBehindAccess));
        }

        /// <summary>
        /// Builds display choice, placement, the access card, behaviour and language, in that
        /// order.
        /// </summary>
        void Appearance()
        {
            Header("DISPLAY LAYOUT.", L.T("Pas di layarmu.", "Right where you want it."), L.T("Menempel di atas layar, atau sedikit mengambang. Posisi dihitung per monitor.", "At the top edge, or floating a little. Placement follows each display."));
            var displayCard = Card(L.T("Pilih layar", "Choose your display"));
            var monitor = new ComboBox { Padding = new Thickness(8), Margin = new Thickness(0, 10, 0, 8), Foreground = Brushes.Black, FontSize = 12 };
            monitor.Items.Add(new ComboBoxItem { Content = L.T("Semua monitor", "All monitors"), Tag = "all" });
            monitor.Items.Add(new ComboBoxItem { Content = L.T("Hanya monitor utama", "Primary monitor only"), Tag = "primary" });
            // Lists each screen by its device name without the "\\.\" prefix plus its resolution.
            // For example, "\\.\DISPLAY2" at 1920x1080 shows as "DISPLAY2  -  1920 x 1080". The
            // Tag keeps the full name, which is the value stored in P.Monitor.
            foreach (var screen in WinForms.Screen.AllScreens) monitor.Items.Add(new ComboBoxItem { Content = screen.DeviceName.Replace("\\\\.\\", "") + "  -  " + screen.Bounds.Width + " x " + screen.Bounds.Height, Tag = screen.DeviceName });
            // A stored name that matches no connected screen leaves nothing selected, so the first
            // entry ("all") is shown but not written back. Selecting before SelectionChanged is
            // attached keeps this initial choice from being saved.
            foreach (ComboBoxItem item in monitor.Items) if ((string)item.Tag == P.Monitor) monitor.SelectedItem = item;
            if (monitor.SelectedIndex < 0) monitor.SelectedIndex = 0;
            monitor.SelectionChanged += delegate { app.UpdatePreferences(p => p.Monitor = (string)((ComboBoxItem)monitor.SelectedItem).Tag, true); };
            displayCard.Children.Add(monitor);
            var placement = Card(L.T("Ukuran & posisi", "Size & placement"));
            var choices = new[] { L.T("Kiri", "Left"), L.T("Tengah", "Center"), L.T("Kanan", "Right") };
            var choiceValues = new[] { "left", "center", "right" };
            // Maps the stored offset to a preset: below -0.15 is left, above 0.15 is right,
            // otherwise center. So 0.2 lights Right and 0.1 lights Center. A click stores -0.3,
            // 0.3 or 0 and rebuilds so the buttons and the offset slider agree.
            Options(placement, choices, choiceValues, P.Offset < -0.15 ? "left" : (P.Offset > 0.15 ? "right" : "center"), v => { app.UpdatePreferences(p => p.Offset = v == "left" ? -0.3 : (v == "right" ? 0.3 : 0), false); Render(); });
            // Scale runs from 0.8 to 1.5 and is shown as a percentage, so 1.25 reads "125%".
            Slider(placement, L.T("Ukuran keseluruhan", "Overall size"), 0.8, 1.5, P.Scale, v => app.UpdatePreferences(p => p.Scale = v, false), v => Math.Round(v * 100) + "%");
            // Values within 0.005 of zero read "Center" instead of a rounded "0%". Moving this
            // slider does not rebuild the page, so the preset buttons above keep their highlight
            // until the next Render.
            Slider(placement, L.T("Posisi horizontal", "Horizontal position"), -0.35, 0.35, P.Offset, v => app.UpdatePreferences(p => p.Offset = v, false), v => Math.Abs(v) < 0.005 ? L.T("Tengah", "Center") : Math.Round(v * 100) + "%");
            // The gap is rounded to whole pixels before it is stored, so dragging to 12.6 saves
            // 13.
            Slider(placement, L.T("Jarak dari tepi atas", "Gap from top edge"), 0, 64, P.TopGap, v => app.UpdatePreferences(p => p.TopGap = Math.Round(v), false), v => Math.Round(v) + " px");
            // Resets both offset and gap in one update, then rebuilds so both sliders and the
            // preset buttons show the new values.
            placement.Children.Add(UI.Button(L.T("Reset ke tengah atas", "Reset to top center"), () => { app.UpdatePreferences(p => { p.Offset = 0; p.TopGap = 0; }, false); Render(); }, true));
            AccessSettings();
            var behavior = Card(L.T("Saat kamu bekerja", "While you work"));
            Toggle(behavior, L.T("Mode minimal", "Minimal notch"), L.T("Garis tipis saat tertutup.", "A thin line when closed."), P.Minimal, v => app.UpdatePreferences(p => p.Minimal = v, false));
            Toggle(behavior, L.T("Sembunyikan saat fullscreen", "Hide in full screen"), L.T("Beri ruang untuk game dan video.", "Make room for games and videos."), P.HideFullscreen, v => app.UpdatePreferences(p => p.HideFullscreen = v, false));
            var language = Card(L.T("Bahasa", "Language"));
            // Rebuilding after the change recreates every label through L.T, including the menu
            // and the window title.
            Options(language, new[] { "Indonesia", "English" }, new[] { "id", "en" }, P.Language, v => { app.UpdatePreferences(p => p.Language = v, false); Render(); });
        }
        void ClockMusic()
        {
            Header("CLOCK & TRACK LAYOUT.", L.T("Jam besar. Lagu mengalir.", "A bigger clock. Music in motion."), L.T("Pilih isi notch saat tertutup, ukuran jam, dan gerakan judul lagu.", "Choose your closed view, clock size, and scrolling song titles."));
            var view = Card(L.T("Tampilan default", "Default view"));
            // The rebuild is what moves the highlight, because Options paints the selected button
            // only when it is created.
            Options(view, new[] { L.T("Jam", "Clock"), L.T("Lagu", "Music"), L.T("Otomatis", "Auto") }, new[] { "clock", "music", "auto" }, P.CompactMode, v => { app.UpdatePreferences(p => p.CompactMode = v, false); Render(); });
            var clock = Card(L.T("Jam & bingkai hitam", "Clock & black frame"), L.T("Lebar bingkai terpisah dari ukuran angka. Lebar minimum mengikuti jam dan ikon aktif agar tidak terpotong.", "Frame width is separate from the digits. A minimum fit keeps the clock and active icons visible."));
            // The frame width (180–520 px) and the digit size (22–42 px) are stored separately and
            // both rounded to whole pixels.
            Slider(clock, L.T("Lebar bingkai jam", "Clock frame width"), 180, 520, P.CompactClockWidth, v => app.UpdatePreferences(p => p.CompactClockWidth = Math.Round(v), false), v => Math.Round(v) + " px");
            Slider(clock, L.T("Ukuran jam tertutup", "Closed clock size"), 22, 42, P.CompactClockSize, v => app.UpdatePreferences(p => p.CompactClockSize = Math.Round(v), false), v => Math.Round(v) + " px");
            // Formats the current time once when the page is built, and the preview does not tick
            // afterwards.
            var clockPreview = UI.Text(DateTime.Now.ToString("HH:mm"), 58);
            clockPreview.FontWeight = FontWeights.Bold;
            clockPreview.HorizontalAlignment = HorizontalAlignment.Center;
            clock.Children.Add(clockPreview);
            var music = Card(L.T("Judul lagu", "Song titles"));
            Toggle(music, L.T("Judul bergerak saat panjang", "Scroll long titles"), L.T("Bergerak bolak-balik. Judul pendek tetap diam.", "Long titles gently scroll. Short titles stay still."), P.ScrollTitles, v => app.UpdatePreferences(p => p.ScrollTitles = v, false));
            Slider(music, L.T("Kecepatan judul", "Title speed"), 10, 70, P.TitleSpeed, v => app.UpdatePreferences(p => p.TitleSpeed = v, false), v => Math.Round(v) + " px/s");
            Slider(music, L.T("Lebar notch lagu", "Music notch width"), 240, 520, P.CompactMusicWidth, v => app.UpdatePreferences(p => p.CompactMusicWidth = Math.Round(v), false), v => Math.Round(v) + " px");
            var preview = new MarqueeText { Text = "FENNELIN playlist preview - your next track appears here", FontSize = 14, Height = 27, Margin = new Thickness(0, 9, 0, 0) };
            // The sample title scrolls only when title scrolling is on and Reduce motion is off,
            // using the stored speed at build time.
            preview.Configure(P.ScrollTitles && !P.ReduceMotion, P.TitleSpeed, false);
            music.Children.Add(preview);
        }
        void BatterySettings()
        {
            Header("POWER DISPLAY CONTROLS.", L.T("Baterai, sesuai maumu.", "Battery, your way."), L.T("Ikon, angka persentase, dan notifikasi diatur secara terpisah.", "Control the icon, percentage, and charging alerts separately."));
            var card = Card(L.T("Tampilan baterai", "Battery display"));
            // Both display switches rebuild the page so the badge below is recreated with the new
            // flags. The alerts switch needs no rebuild because the badge does not show alerts.
            Toggle(card, L.T("Tampilkan ikon baterai", "Show battery icon"), L.T("Otomatis disembunyikan bila Windows tidak mendeteksi baterai.", "Automatically hidden when Windows detects no battery."), P.ShowBattery, v => { app.UpdatePreferences(p => p.ShowBattery = v, false); Render(); });
            Toggle(card, L.T("Tampilkan persentase", "Show battery percentage"), L.T("Matikan untuk menyisakan ikon saja.", "Turn off to keep only the icon."), P.ShowBatteryPercentage, v => { app.UpdatePreferences(p => p.ShowBatteryPercentage = v, false); Render(); });
            Toggle(card, L.T("Notifikasi charger", "Charging alerts"), L.T("Pemberitahuan saat charger dipasang atau dilepas.", "Notify when the charger is connected or disconnected."), P.BatteryAlerts, v => app.UpdatePreferences(p => p.BatteryAlerts = v, false));
            var badge = new BatteryBadge();
            // Reads the power state once at render time, so the badge is a snapshot rather than a
            // live reading.
            badge.Update(Native.Power(), P.ShowBattery, P.ShowBatteryPercentage);
            badge.Margin = new Thickness(0, 18, 0, 0);
            card.Children.Add(badge);
        }
        /// <summary>
        /// Fills the single livePreview slot, which Render has already cleared. The preview then
        /// follows scrolling through the ScrollChanged handler.
        /// </summary>
        void AddScenePreview()
        {
            var stage = UI.Card(null, new Thickness(0));
            stage.Height = 100;
            stage.Background = new LinearGradientBrush(Color.FromRgb(45, 38, 66), Color.FromRgb(22, 37, 43), 30);
            livePreview = new NotchVisuals(P, true);
            stage.Child = livePreview;
            panel.Children.Add(stage);
        }
        void PetSettings()
        {
            Header("FENNELIN CHARACTER COLLECTION.", L.T("Pilih teman kecilmu.", "Choose your tiny companion."), L.T("16 karakter vektor dengan ekspresi dan bentuk yang berbeda.", "16 vector companions, each with its own look and expression."));
            var card = Card(L.T("Teman di notch", "Your notch companion"));
            // Switching the companion on or off rebuilds the whole page, including a fresh
            // preview.
            Toggle(card, L.T("Aktifkan hewan bergerak", "Enable animated companion"), L.T("Memiliki ruang sendiri agar tidak menutupi judul.", "A dedicated space keeps your song title clear."), P.PetEnabled, v => { app.UpdatePreferences(p => p.PetEnabled = v, false); Render(); });
            AddScenePreview();
            // Four equal columns, so the catalog flows row by row in catalog order.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 13, 0, 4) };
            panel.Children.Add(grid);
            foreach (string pet in VisualCatalog.Pets)
            {
                var item = UI.Stack(false);
                item.HorizontalAlignment = HorizontalAlignment.Center;
                item.Children.Add(new PetPortrait(pet));
                var name = UI.Text(VisualCatalog.PetName(pet), 10, P.Pet == pet ? Accent : UI.White);
                name.HorizontalAlignment = HorizontalAlignment.Center;
                item.Children.Add(name);
                // A pet pick rebuilds the page, which recreates the preview and the highlighted
                // tile, unlike effect picks.
                var button = UI.Button("", () => { app.UpdatePreferences(p => p.Pet = pet, false); Render(); });
                button.Content = item;
                button.Background = P.Pet == pet ? new SolidColorBrush(Color.FromRgb(49, 41, 72)) : new SolidColorBrush(Color.FromRgb(24, 28, 36));
                button.Padding = new Thickness(4, 5, 4, 9);
                AutomationProperties.SetName(button, VisualCatalog.PetName(pet));
                grid.Children.Add(button);
            }
            // The crossing and mix controls here are the same helpers shown on the effects page,
            // and both copies write the same preferences.
            var route = Card(L.T("Lintasan & aksi karakter", "Character route & action"),
                L.T("Hewan tetap satu baris dengan jam. Izinkan melintas di depan angka atau batasi ke area kosong di sisi jam.",
                "Pets share the clock row. Allow crossing in front of the digits, or restrict movement to free space beside them."));
            PetCrossingToggle(route);
            PetMixSettings(route);
        }
        /// <summary>
        /// The buttons are recreated on every render, so the map is emptied first to keep only the
        /// current ones.
        /// </summary>
        void EffectSettings()
        {
            effectButtons.Clear();
            Header("ANIMATION STUDIO.", L.T("Salju, api, dan kejutan kecil.", "Snow, sparks, and little surprises."), L.T("Efek tetap berada di dalam notch. Bisa dimatikan kapan saja.", "Effects stay inside the notch. Turn them off whenever you like."));
            AddScenePreview();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 14, 0, 2) };
            panel.Children.Add(grid);
            foreach (string effect in VisualCatalog.Effects)
            {
                var item = UI.Stack(false);
                item.HorizontalAlignment = HorizontalAlignment.Center;
                item.Children.Add(new EffectPortrait(effect));
                var label = UI.Text(VisualCatalog.EffectName(effect), 10, P.Effect == effect ? Accent : UI.White);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Margin = new Thickness(0, 5, 0, 1);
                item.Children.Add(label);
                // Deliberately avoids Render: the existing buttons are restyled and the preview
                // reconfigured, so the window Content and livePreview stay the same objects.
                // VerifyEffectChanges checks for exactly that.
                var button = UI.Button("", () => { app.UpdatePreferences(p => p.Effect = effect, false); RefreshEffectSelection(); });
                button.Content = item;
                button.Background = P.Effect == effect ? new SolidColorBrush(Color.FromRgb(49, 41, 72)) : new SolidColorBrush(Color.FromRgb(24, 28, 36));
                button.Padding = new Thickness(3, 5, 3, 7);
                AutomationProperties.SetName(button, VisualCatalog.EffectName(effect));
                effectButtons[effect] = button;
                grid.Children.Add(button);
            }
            var motion = Card(L.T("Gerakan & performa", "Motion & performance"));
            PetCrossingToggle(motion);
            PetMixSettings(motion);
            // Each slider commits when released and then pushes the new value into the preview.
            // Speed runs from 0.4 to 2 and reads like "1.5x".
            Slider(motion, L.T("Kecepatan animasi", "Animation speed"), 0.4, 2, P.AnimationSpeed, v => { app.UpdatePreferences(p => p.AnimationSpeed = v, false); RefreshScenePreview(); }, v => v.ToString("0.0") + "x");
            // Particle count and frame rate are rounded to whole numbers before storage, so 23.6
            // particles are saved as 24.
            Slider(motion, L.T("Jumlah partikel", "Particle count"), 6, 32, P.ParticleCount, v => { app.UpdatePreferences(p => p.ParticleCount = (int)Math.Round(v), false); RefreshScenePreview(); }, v => Math.Round(v).ToString());
            Slider(motion, L.T("Frame per detik", "Frames per second"), 12, 60, P.AnimationFps, v => { app.UpdatePreferences(p => p.AnimationFps = (int)Math.Round(v), false); RefreshScenePreview(); }, v => Math.Round(v) + " fps");
            Toggle(motion, L.T("Kurangi gerakan", "Reduce motion"), L.T("Membekukan efek/hewan dan menghentikan judul bergulir.", "Freeze effects/companions and stop scrolling titles."), P.ReduceMotion, v => { app.UpdatePreferences(p => p.ReduceMotion = v, false); RefreshScenePreview(); });
        }
        /// <summary>
        /// The mix button's lambda reads route and action when clicked, after the Choice calls
        /// below have assigned them. Setting SelectedItem raises SelectionChanged, whose handlers
        /// skip the store when P already holds the value but still refresh the preview.
        /// </summary>
        void PetMixSettings(Panel parent)
        {
            ComboBox route = null, action = null;
            parent.Children.Add(UI.Button(L.T("Aktifkan Mix animasi & lintasan", "Enable animation & route mix"), () =>
            {
                app.UpdatePreferences(p => { p.PetMotion = "auto"; p.PetTravel = "mix"; }, false);
                foreach (ComboBoxItem item in route.Items) if ((string)item.Tag == "mix") route.SelectedItem = item;
                foreach (ComboBoxItem item in action.Items) if ((string)item.Tag == "auto") action.SelectedItem = item;
                RefreshScenePreview();
            }, true));
            route = Choice(parent, VisualCatalog.Travels, P.PetTravel, VisualCatalog.TravelName,
                v => { if (P.PetTravel != v) app.UpdatePreferences(p => p.PetTravel = v, false); RefreshScenePreview(); });
            action = Choice(parent, VisualCatalog.Motions, P.PetMotion, VisualCatalog.MotionName,
                v => { if (P.PetMotion != v) app.UpdatePreferences(p => p.PetMotion = v, false); RefreshScenePreview(); });
            // The interval is 3–30 seconds, and the label notes that it is measured at 1x
            // animation speed.
            Number(parent, L.T("Ganti Mix setiap (detik, pada 1x)", "Mix interval (seconds, at 1x)"), P.PetMixSeconds, 3, 30,
                v => { app.UpdatePreferences(p => p.PetMixSeconds = v, false); RefreshScenePreview(); });
        }
        /// <summary>
        /// Used on both the pet and effects pages, so either switch changes the same preference and
        /// refreshes that page's preview.
        /// </summary>
        void PetCrossingToggle(Panel parent)
        {
            Toggle(parent, L.T("Boleh melintas di depan jam", "Allow crossing in front of clock"),
                L.T("Aktif: hewan bergerak melewati angka. Mati: hewan bergerak di ruang kosong sebelah jam. Tinggi notch tetap sama.", "On: pets cross the digits. Off: pets roam beside the clock. Notch height stays the same."),
                P.PetOverClock, v => { app.UpdatePreferences(p => p.PetOverClock = v, false); RefreshScenePreview(); });
        }

        /// <summary>
        /// A self-check meant to run while the effects page is shown, because it looks every effect
        /// up in effectButtons. It raises each button's Click synchronously, times it, and throws
        /// if the page was rebuilt or P.Effect did not follow, pausing 80 ms between effects.
        /// Finally it requires the preview to be animating and appends a PASS line with the slowest
        /// click.
        /// </summary>
        public async Task VerifyEffectChanges(List<string> report)
        {
            object content = this.Content;
            var preview = livePreview;
            double worst = 0;
            foreach (var effect in VisualCatalog.Effects)
            {
                var stopwatch = Stopwatch.StartNew();
                effectButtons[effect].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                stopwatch.Stop();
                worst = Math.Max(worst, stopwatch.Elapsed.TotalMilliseconds);
                // Compares object identity, so any Render during a click fails the check even if
                // the rebuilt page looks the same.
                if (!ReferenceEquals(content, Content) || !ReferenceEquals(preview, livePreview))
                    throw new Exception("Effect choice rebuilt settings");
                if (P.Effect != effect) throw new Exception("Effect selection failed");
                await Task.Delay(80);
            }
            if (livePreview == null || !livePreview.AnimationRunning) throw new Exception("Effect preview not running");
            // Reports the slowest synchronous click in milliseconds with two decimals, for example
            // "3.47ms".
            report.Add("PASS: all 16 effect choices retain controls and preview; worst synchronous click=" + worst.ToString("0.00") + "ms.");
        }
        /// <summary>
        /// Uses the same visibility test as the ScrollChanged handler for callers outside scroll
        /// events. It returns false (treated as visible) when there is no preview, it has not
        /// loaded yet, or there is no scroll viewer to measure against.
        /// </summary>
        bool PreviewOffscreen()
        {
            if (livePreview == null || !livePreview.IsLoaded || settingsScroll == null) return false;
            var top = livePreview.TransformToAncestor(settingsScroll).Transform(new Point(0, 0));
            return top.Y + livePreview.ActualHeight < 0 || top.Y > settingsScroll.ViewportHeight;
        }
        /// <summary>
        /// Pushes the current preferences into the preview, telling it whether it is scrolled out
        /// of view.
        /// </summary>
        void RefreshScenePreview()
        {
            if (livePreview != null)
                livePreview.Configure(P, false, PreviewOffscreen());
        }
        /// <summary>
        /// 0x312948 and 0x181c24 carry the same byte values as the RGB(49, 41, 72) and RGB(24, 28,
        /// 36) brushes used when the buttons were built, so restyling matches a fresh render.
        /// </summary>
        void RefreshEffectSelection()
        {
            foreach (var item in effectButtons)
            {
                bool selected = item.Key == P.Effect;
                item.Value.Background = NotchVisuals.ColorBrush(selected ? 0x312948 : 0x181c24);
                // Relies on each button's Content being the item stack built in EffectSettings.
                // Only the TextBlock labels are recoloured, and the portraits stay untouched.
                foreach (var text in ((StackPanel)item.Value.Content).Children.OfType<TextBlock>())
                    text.Foreground = selected ? Accent : UI.White;
            }
            RefreshScenePreview();
        }
        /// <summary>
        /// Each item shows label(value) and carries the raw value in Tag. The initial selection is
        /// set before SelectionChanged is attached, so building never fires change. A selected
        /// value found in no item leaves the box blank. The combo is returned so callers can select
        /// items later.
        /// </summary>
        ComboBox Choice(Panel parent, string[] values, string selected, Func<string, string> label, Action<string> change)
        {
            var input = new ComboBox { Padding = new Thickness(8), Margin = new Thickness(0, 9, 0, 10), Foreground = Brushes.Black, FontFamily = UI.Font, FontSize = 12 };
            foreach (var value in values) input.Items.Add(new ComboBoxItem { Content = label(value), Tag = value });
            foreach (ComboBoxItem item in input.Items) if ((string)item.Tag == selected) input.SelectedItem = item;
            // The null check skips SelectionChanged events that fire with nothing selected, so
            // change only receives a real Tag.
            input.SelectionChanged += (s, e) => { if (input.SelectedItem != null) change((string)((ComboBoxItem)input.SelectedItem).Tag); };
            parent.Children.Add(input);
            return input;
        }
        /// <summary>
        /// Creates the status, progress and button controls, then calls OnUpdateChanged once so
        /// they start with the service's current state.
        /// </summary>
        void UpdatesSettings()
        {
            Header("FENNELIN RELEASE CENTER.", L.T("Selalu ikut berkembang.", "Keep your notch up to date."), L.T("Cek versi baru, lalu update dan buka kembali secara otomatis.", "Check for new releases, then update and reopen automatically."));
            var card = Card("RalveTix 1.5.1", L.T("Versi yang sedang kamu gunakan.", "Your currently installed version."));
            updateStatus = UI.Text(app.Updates.Status, 12, Accent);
            updateStatus.TextWrapping = TextWrapping.Wrap;
            card.Children.Add(updateStatus);
            updateProgress = new ProgressBar
            {
                Height = 4, Maximum = 100, Value = app.Updates.Progress,
                Margin = new Thickness(0, 14, 0, 10), Foreground = Accent,
                Background = new SolidColorBrush(Color.FromRgb(48, 48, 58)), BorderThickness = new Thickness(0)
            };
            card.Children.Add(updateProgress);
            var actions = UI.Stack(true);
            checkButton = UI.Button(L.T("Cek update", "Check for updates"), async () => await app.Updates.Check(true));
            updateButton = UI.Button(L.T("Update & restart", "Update & restart"), async () => await app.Updates.Install(), true);
            actions.Children.Add(checkButton);
            actions.Children.Add(updateButton);
            card.Children.Add(actions);
            var updatePreferences = Card(L.T("Pemberitahuan", "Update preferences"));
            Toggle(updatePreferences, L.T("Cek otomatis", "Check automatically"), L.T("Saat aplikasi dibuka, lalu setiap 6 jam.", "After startup, then every 6 hours."), P.AutoCheckUpdates, v => app.UpdatePreferences(s => s.AutoCheckUpdates = v, false));
            Toggle(updatePreferences, L.T("Notifikasi versi baru", "New version notifications"), L.T("Pelanggan mendapat notifikasi ketika ada rilis baru.", "Notify when a new release is available."), P.NotifyUpdates, v => app.UpdatePreferences(s => s.NotifyUpdates = v, false));
            var data = Card(L.T("Data tetap tersimpan", "Your data stays"));
            var note = UI.Text(L.T("Pengaturan dan data tetap disimpan. File update diperiksa SHA-256 sebelum dipasang. Aplikasi ditutup saat mengganti file, lalu versi baru dibuka. Jika pemasangan gagal, file versi sebelumnya dipulihkan.",
                "Preferences and data are preserved. Update files are checked with SHA-256. The app closes to replace its files, then the new version opens. If installation fails, previous files are restored."), 11, UI.Muted);
            note.TextWrapping = TextWrapping.Wrap;
            note.LineHeight = 19;
            data.Children.Add(note);
            OnUpdateChanged();
        }
        /// <summary>
        /// Runs on every Updates.Changed event. The section test matters because the update control
        /// fields keep pointing at detached controls after the user opens another page. The update
        /// button is enabled only when the service is idle and has found a release.
        /// </summary>
        void OnUpdateChanged()
        {
            if (section != 7 || updateStatus == null) return;
            updateStatus.Text = app.Updates.Status;
            updateStatus.ToolTip = app.Updates.Details;
            updateProgress.Value = app.Updates.Progress;
            checkButton.IsEnabled = !app.Updates.Busy;
            updateButton.IsEnabled = !app.Updates.Busy && app.Updates.Release != null;
        }
        void MusicPrivacy()
        {
            Header("MEDIA & DATA CONTROLS.", L.T("Dekat, tetap pribadi.", "Close by. Still private."), L.T("Tanpa akun. Tanpa analitik. Datamu tetap di komputer.", "No accounts. No analytics. Your everyday data stays here."));
            var lyrics = Card(L.T("Lirik online", "Online lyrics"));
            // Stores the switch first, then awaits EnableLyrics only when turning lyrics on.
            // Turning them off just stores false.
            Toggle(lyrics, L.T("Lirik sinkron dari LRCLIB", "Synced lyrics from LRCLIB"), L.T("Saat aktif, judul, artis, dan durasi lagu dikirim ke LRCLIB.", "When enabled, track title, artist, and duration are sent to LRCLIB."), P.LyricsEnabled, async v =>
            {
                app.UpdatePreferences(s => s.LyricsEnabled = v, false);
                if (v) await app.Media.EnableLyrics();
            });
            var behavior = Card(L.T("Siap saat kamu mulai.", "Ready when you are."));
            // Reads and writes StartupSetting directly instead of P. A failed write is logged and
            // reported in a message box.
            Toggle(behavior, L.T("Jalankan bersama Windows", "Start with Windows"), L.T("Buka RalveTix saat kamu masuk Windows.", "Open RalveTix when you sign in."), StartupSetting.Enabled, v =>
            {
                try { StartupSetting.Set(v); } catch (Exception ex) { app.Store.Log(ex); MessageBox.Show(L.T("Pengaturan startup belum bisa disimpan.", "Could not save the startup setting."), "RalveTix"); }
            });
            var privacy = Card(L.T("Disimpan di sini", "Kept on this PC"));
            var text = UI.Text(L.T("Tugas, rak file, catatan minum, dan pengaturan disimpan lokal. Rak file hanya mengingat lokasi file asli.", "Tasks, file shelf, water logs, and preferences are stored locally. The shelf remembers original file locations."), 11, UI.Muted);
            text.TextWrapping = TextWrapping.Wrap;
            text.LineHeight = 19;
            privacy.Children.Add(text);
        }
        /// <summary>
        /// The display count is read when the page is built and is not refreshed afterwards.
        /// </summary>
        void About()
        {
            Header("BUILT BY FENNELIN.", L.T("Ruang pilihanmu.", "A space you configure."), L.T("Utilitas desktop Windows dari FENNELIN, dengan kontrol tampilan dan karakter pilihanmu.", "FENNELIN desktop tools for Windows, with your choice of layout and characters."));
            var about = Card("RalveTix 1.5.1");
            about.Children.Add(Mascot(84, 46));
            UI.Gap(about, 13);
            about.Children.Add(UI.Text("Native Windows  -  .NET Framework 4.8", 11, UI.Muted));
            UI.Gap(about, 8);
            about.Children.Add(UI.Text(WinForms.Screen.AllScreens.Length + L.T(" monitor terdeteksi", " displays detected"), 11, Accent));
        }
        /// <summary>
        /// Gives each label an equal-width column. labels and values must be the same length and in
        /// the same order. Selection is matched on the value, and when nothing matches, every
        /// button is drawn unselected.
        /// </summary>
        void Options(Panel parent, string[] labels, string[] values, string selected, Action<string> action)
        {
            var grid = new Grid { Margin = new Thickness(0, 7, 0, 1) };
            for (int i = 0; i < labels.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                // Copies the value for this iteration, because the for loop's counter is shared by
                // every click lambda.
                string v = values[i];
                var button = UI.Button(labels[i], () => action(v));
                button.Background = v == selected ? Accent : new SolidColorBrush(Color.FromRgb(35, 39, 50));
                button.Foreground = v == selected ? new SolidColorBrush(Color.FromRgb(28, 23, 42)) : UI.White;
                button.FontWeight = v == selected ? FontWeights.SemiBold : FontWeights.Normal;
                button.Padding = new Thickness(8, 10, 8, 10);
                Grid.SetColumn(button, i);
                grid.Children.Add(button);
            }
            parent.Children.Add(grid);
        }
        void Toggle(Panel parent, string title, string description, bool initial, Action<bool> action)
        {
            // The XAML template slides the dot to the right and recolours the track when checked.
            // The checked track colour #C1B2FF has the same bytes as Accent, RGB(193, 178, 255).
            if (switchTemplate == null) switchTemplate = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'><Border x:Name='Track' Width='35' Height='21' CornerRadius='11' Background='#3C414F'><Ellipse x:Name='Dot' Width='15' Height='15' Fill='#AFB4C0' Margin='3' HorizontalAlignment='Left'/></Border><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Track' Property='Background' Value='#C1B2FF'/><Setter TargetName='Dot' Property='Fill' Value='#251D3C'/><Setter TargetName='Dot' Property='HorizontalAlignment' Value='Right'/></Trigger><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Track' Property='Opacity' Value='.8'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            var content = UI.Stack(false);
            content.Margin = new Thickness(0, 0, 15, 0);
            content.Children.Add(UI.Text(title, 11.5));
            var detail = UI.Text(description, 10, UI.Muted);
            detail.TextWrapping = TextWrapping.Wrap;
            detail.LineHeight = 16;
            detail.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(detail);
            // IsChecked is set before the Checked and Unchecked handlers are attached, so building
            // the switch never runs its action.
            var check = new CheckBox { Template = switchTemplate, IsChecked = initial, VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = title };
            AutomationProperties.SetName(check, title);
            check.Checked += (s, e) => action(true);
            check.Unchecked += (s, e) => action(false);
            var row = UI.Row(content, check);
            row.Margin = new Thickness(0, 12, 0, 5);
            parent.Children.Add(row);
        }
        /// <summary>
        /// The readout follows the thumb on every ValueChanged, but the setting is committed only
        /// on mouse-up or key-up, so a drag saves once rather than at each step. A release without
        /// movement still commits the unchanged value.
        /// </summary>
        void Slider(Panel parent, string title, double min, double max, double value, Action<double> commit, Func<double, string> format)
        {
            var label = UI.Text(title, 11);
            var number = UI.Text(format(value), 10, Accent);
            var row = UI.Row(label, number);
            row.Margin = new Thickness(0, 6, 0, 0);
            parent.Children.Add(row);
            // The initial Value is set before ValueChanged is attached, so the readout starts from
            // format(value) set just above.
            var slider = new Slider { Minimum = min, Maximum = max, Value = value, Margin = new Thickness(0, 9, 0, 7), Height = 22 };
            UI.StyleSeek(slider);
            slider.ValueChanged += (s, e) => number.Text = format(e.NewValue);
            slider.PreviewMouseLeftButtonUp += (s, e) => commit(slider.Value);
            slider.PreviewKeyUp += (s, e) => commit(slider.Value);
            AutomationProperties.SetName(slider, title);
            parent.Children.Add(slider);
        }
        /// <summary>
        /// Keeps the last accepted value in current and checks the text when focus leaves or Enter
        /// is pressed. Example with range 1–180 and current 25: "200" reverts to 25 and shows "Use
        /// a number from 1 - 180", while "030" parses to 30 and calls set(30).
        /// </summary>
        void Number(Panel parent, string title, int value, int min, int max, Action<int> set)
        {
            int current = value;
            var input = UI.Input(value.ToString(), 76);
            // Five characters covers every maximum used here, the largest being 8000.
            input.MaxLength = 5;
            var label = UI.Text(title, 11);
            var error = UI.Text("", 9, new SolidColorBrush(Color.FromRgb(242, 161, 168)));
            Action commit = () =>
            {
                int typed;
                if (int.TryParse(input.Text, out typed) && typed >= min && typed <= max)
                {
                    // Calls set only for a changed value, so leaving the box without editing
                    // writes nothing.
                    if (typed != current) { current = typed; set(typed); }
                    error.Text = "";
                }
                else { input.Text = current.ToString(); error.Text = L.T("Gunakan angka ", "Use a number from ") + min + " - " + max; }
            };
            input.LostKeyboardFocus += (s, e) => commit();
            input.KeyDown += (s, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            AutomationProperties.SetName(input, title);
            var row = UI.Row(label, input);
            row.Margin = new Thickness(0, 9, 0, 0);
            parent.Children.Add(row);
            parent.Children.Add(error);
        }
    }
}
