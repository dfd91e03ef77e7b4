/*
 * Factory helpers build the dark-styled WPF pieces from shared fonts and brushes. The two XAML
 * control templates are parsed once and cached in static fields, so every later button and slider
 * reuses the same instance. BatteryBadge takes a power status, hides itself when the status fails
 * its checks, and redraws its custom glyph only when the percent or AC state changes.
 * StartupSetting reads and writes a per-user Run registry value. TrayMenu builds a WinForms
 * context menu from the current preferences, rebuilds it each time it opens, and routes every
 * click back to AppHost.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Media = System.Windows.Media;
namespace RalveTix {
  /// <summary>
  /// Stateless apart from the two lazily parsed templates, so callers can mix these builders
  /// freely. Each call returns a new element that can be placed in exactly one parent.
  /// </summary>
  static class UI {
    public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Text, Segoe UI");
    public static readonly Brush White = Brushes.White;
    public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(137, 137, 146));
    public static readonly Brush Green = new SolidColorBrush(Color.FromRgb(74, 222, 128));
    public static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(91, 174, 255));
    /// <summary>
    /// Renders the mark at a fixed 128 px through System.Drawing, then round-trips it as PNG so WPF
    /// can decode it. The requested size only sets the Image box, and Uniform stretch scales the
    /// bitmap into it.
    /// </summary>
    public static Image BrandMark(double size) {
      using (System.Drawing.Bitmap mark = Branding.Draw(128, false))
      using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
        mark.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        BitmapImage bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit. Without it, decoding would be deferred,
        // and the using block disposes the stream before the image is shown.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap immutable, so it no longer depends on the disposed stream and
        // can be shared across threads.
        bitmap.Freeze();
        return new Image { Width = size, Height = size, Source = bitmap, Stretch = Media.Stretch.Uniform };
      }
    }
    public static Path GearIcon() {
      // 8-tooth vector gear.
      StreamGeometry body = new StreamGeometry();
      using (StreamGeometryContext ctx = body.Open()) {
        // Forty points split into eight groups of five give the eight teeth, with each point 9
        // degrees apart.
        const int segments = 40, step = 5;
        for (int s = 0; s < segments; s++) {
          double angle = s * Math.PI * 2 / segments - Math.PI / 2;
          // In each group of five, positions 0 and 4 sit on the inner radius and 1 to 3 on the
          // outer one, forming a flat-topped tooth. For s=0 the angle is -90 degrees and the
          // radius 6.2, giving (8, 1.8) at the top of the 16x16 box.
          double radius = s % step == 0 || s % step == step - 1 ? 6.2 : 8;
          Point p = new Point(8 + radius * Math.Cos(angle), 8 + radius * Math.Sin(angle));
          // The first point opens a filled, closed figure, so the last point links back to the
          // start without an extra LineTo.
          if (s == 0) ctx.BeginFigure(p, true, true); else ctx.LineTo(p, true, false);
        }
      }
      body.Freeze();
      // EvenOdd makes the small centre circle punch a hole through the body instead of filling on
      // top of it.
      GeometryGroup gear = new GeometryGroup { FillRule = FillRule.EvenOdd };
      gear.Children.Add(body);
      gear.Children.Add(new EllipseGeometry(new Point(8, 8), 2.8, 2.8));
      gear.Freeze();
      return new Path { Data = gear, Fill = White, Width = 16, Height = 16, Stretch = Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }
    public static TextBlock Text(string text, double size = 13, Brush color = null) => new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.Normal, Foreground = color ?? White, FontFamily = Font, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    public static StackPanel Stack(bool horizontal = false) => new StackPanel { Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical };
    /// <summary>
    /// Parsed on the first Button call and shared by every button after that.
    /// </summary>
    static ControlTemplate buttonTemplate;
    /// <summary>
    /// NaN width leaves the button auto-sized. Primary buttons swap to black text on a white
    /// background.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false, double width = double.NaN) {
      Button b = new Button { Content = text, FontSize = 11.5, FontFamily = Font, Foreground = primary ? Brushes.Black : White, Background = primary ? White : new SolidColorBrush(Color.FromRgb(29, 29, 33)), BorderThickness = new Thickness(0), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(3), Cursor = Cursors.Hand, Width = width, MinHeight = 30 };
      // The template draws a rounded Border that follows the button's Background and Padding.
      // Triggers only change its opacity. Pressed is listed after hover, so while both hold, the
      // later 0.5 setter wins over 0.72.
      b.Template = buttonTemplate ?? (buttonTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border x:Name='B' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='{TemplateBinding Background}' CornerRadius='14' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.72'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.35'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>"));
      // The callback is invoked with no arguments. Passing a null action builds the button, but a
      // click then throws.
      b.Click += (_, __) => action(); return b;
    }
    /// <summary>
    /// Reuses the standard button and overrides its font so the glyph string renders from the icon
    /// font. The label goes to the tooltip and the automation name because the visible content is
    /// only a symbol.
    /// </summary>
    public static Button Icon(string glyph, string label, Action action) { Button b = Button(glyph, action, false); b.FontFamily = new FontFamily("Segoe MDL2 Assets"); b.FontSize = 16; b.Background = Brushes.Transparent; b.Padding = new Thickness(9); b.ToolTip = label; System.Windows.Automation.AutomationProperties.SetName(b, label); return b; }
    public static TextBox Input(string value = "", double width = double.NaN) => new TextBox { Text = value, Width = width, FontFamily = Font, FontSize = 13, Foreground = White, Background = new SolidColorBrush(Color.FromRgb(24, 24, 28)), BorderBrush = new SolidColorBrush(Color.FromRgb(45, 45, 51)), BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(3), CaretBrush = White, SelectionBrush = Blue, VerticalContentAlignment = VerticalAlignment.Center };
    public static Border Card(UIElement child, Thickness? padding = null) => new Border { Background = new SolidColorBrush(Color.FromRgb(19, 19, 23)), CornerRadius = new CornerRadius(15), Padding = padding ?? new Thickness(14), Margin = new Thickness(0, 8, 0, 0), Child = child };
    /// <summary>
    /// The left element takes the star column and fills the remaining width. The right element's
    /// auto column shrinks to its content.
    /// </summary>
    public static Grid Row(UIElement left, UIElement right) {
      Grid g = new Grid(); g.ColumnDefinitions.Add(new ColumnDefinition()); g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      g.Children.Add(left); Grid.SetColumn(right, 1); g.Children.Add(right); return g;
    }
    /// <summary>
    /// Two equal star columns flank an auto column, so the centre element stays centred whatever
    /// the right element's width. Column 0 is left empty on purpose to balance column 2.
    /// </summary>
    public static Grid CenteredHeader(UIElement center, UIElement right) {
      Grid g = new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition());
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      g.ColumnDefinitions.Add(new ColumnDefinition());
      Grid.SetColumn(center, 1); g.Children.Add(center);
      Grid.SetColumn(right, 2); if (right is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Right; g.Children.Add(right);
      return g;
    }
    /// <summary>
    /// Adds an empty Border of the given height as a vertical spacer.
    /// </summary>
    public static void Gap(Panel p, double h = 10) => p.Children.Add(new Border { Height = h });
    static ControlTemplate seekTemplate;
    public static void StyleSeek(Slider slider) {
      // The Track must be named PART_Track for the Slider to find and drive it. The played part is
      // light and the rest dark. The repeat buttons are not focusable and jump by LargeChange on
      // click.
      slider.Template = seekTemplate ?? (seekTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'><Grid Background='Transparent' Height='20'><Track x:Name='PART_Track' Height='12' VerticalAlignment='Center'><Track.DecreaseRepeatButton><RepeatButton Command='{x:Static Slider.DecreaseLarge}' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Height='3' CornerRadius='2' Background='#F4F4F5'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton><Track.Thumb><Thumb Width='7' Height='7'><Thumb.Template><ControlTemplate TargetType='Thumb'><Ellipse Fill='White'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='{x:Static Slider.IncreaseLarge}' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='RepeatButton'><Border Height='3' CornerRadius='2' Background='#363639'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate>"));
    }
  }
  /// <summary>
  /// Hit testing is off, so clicks pass through the badge to whatever it sits on.
  /// </summary>
  sealed class BatteryBadge : StackPanel {
    /// <summary>
    /// percent starts at -1, so the first visible update normally misses the cache check and draws.
    /// </summary>
    BatteryGlyph glyph = new BatteryGlyph(); System.Windows.Controls.TextBlock label = UI.Text("", 11.5); int percent = -1; bool charging;
    public BatteryBadge() { Orientation = System.Windows.Controls.Orientation.Horizontal; VerticalAlignment = System.Windows.VerticalAlignment.Center; Margin = new System.Windows.Thickness(8, 0, 2, 0); label.FontWeight = System.Windows.FontWeights.SemiBold; label.Margin = new System.Windows.Thickness(5, 0, 0, 0); Children.Add(glyph); Children.Add(label); IsHitTestVisible = false; }
    /// <summary>
    /// Shows only when the caller allows it, bit 128 of BatteryFlag is clear, the flag is not 255
    /// and the percent is at most 100. For example, flag 8 with percent 64 passes.
    /// </summary>
    public static bool IsAvailable(Native.POWERSTATUS status, bool enabled) {
      return enabled && (status.BatteryFlag & 128) == 0 && status.BatteryFlag != 255 && status.Percent <= 100;
    }
    public void Update(Native.POWERSTATUS status, bool enabled) {
      // With no running AppHost, the percentage defaults to shown. Otherwise the stored preference
      // decides.
      Update(status, enabled, AppHost.Current == null || AppHost.Current.Store.Data.Settings.ShowBatteryPercentage);
    }
    public void Update(Native.POWERSTATUS status, bool enabled, bool percentage) {
      bool show = IsAvailable(status, enabled);
      // Visibility is applied before the cache check, so hiding, showing and toggling the label
      // take effect even when the battery reading has not changed.
      Visibility = show ? Visibility.Visible : Visibility.Collapsed;
      label.Visibility = percentage ? Visibility.Visible : Visibility.Collapsed;
      if (!show) return;
      // Skips text, tooltip and redraw work when neither the percent nor the AC == 1 state differs
      // from the last drawn values.
      if (percent == status.Percent && charging == (status.AC == 1)) return;
      percent = status.Percent; charging = status.AC == 1;
      label.Text = percent + "%";
      ToolTip = (charging ? L.T("Mengisi daya", "Charging") : L.T("Baterai", "Battery")) + " " + percent + "%";
      // The glyph reads these public fields in OnRender. InvalidateVisual forces that render,
      // because plain fields do not trigger one.
      glyph.Percent = percent; glyph.Charging = charging; glyph.InvalidateVisual();
    }
    public bool PercentageVisible { get { return label.Visibility == Visibility.Visible; } }

    sealed class BatteryGlyph : System.Windows.FrameworkElement {
      public int Percent; public bool Charging;
      public BatteryGlyph() { Width = 23; Height = 12; VerticalAlignment = System.Windows.VerticalAlignment.Center; }
      /// <summary>
      /// Coordinates assume the fixed 23x12 box set in the constructor. Rectangles use half-pixel
      /// offsets so the 1 px outline lands on whole pixels.
      /// </summary>
      protected override void OnRender(Media.DrawingContext d) {
        base.OnRender(d);
        Media.SolidColorBrush outline = new Media.SolidColorBrush(Media.Color.FromRgb(165, 165, 173));
        // Green while charging, white above 20 percent, and a red tone at 20 percent or below.
        // Exactly 20 therefore shows red.
        Media.Brush fill = Charging ? UI.Green : Percent > 20 ? Media.Brushes.White : new Media.SolidColorBrush(Media.Color.FromRgb(255, 100, 100));
        d.DrawRoundedRectangle(null, new Media.Pen(outline, 1), new System.Windows.Rect(0.5, 1, 19, 10), 2.3, 2.3);
        d.DrawRoundedRectangle(outline, null, new System.Windows.Rect(20.5, 4, 2, 4), 0.8, 0.8);
        // Scales the percent to 16 px of fill, with a 0.8 px floor so 0 percent still shows a
        // sliver. For example, 55 percent gives 8.8 px, and 100 percent gives 16 px, ending at
        // x=18 inside the body outline.
        double width = Math.Max(0.8, 16 * Percent / 100.0);
        d.DrawRoundedRectangle(fill, null, new System.Windows.Rect(2, 2.5, width, 7), 1, 1);
        if (Charging) {
          // The bolt is drawn in black over the fill, so it stays visible on the green bar.
          Media.Geometry bolt = Media.Geometry.Parse("M 12,0 L 7,6 L 10,6 L 8,12 L 15,4.5 L 11,4.5 Z");
          d.DrawGeometry(Media.Brushes.Black, new Media.Pen(Media.Brushes.Black, 0.4), bolt);
        }
      }
    }
  }
  static class StartupSetting {
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// Only checks that a value with this name exists, not that its path matches this executable.
    /// Any registry error counts as disabled.
    /// </summary>
    public static bool Enabled { get { try { using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return key != null && key.GetValue("RalveTix") != null; } catch { return false; } } }
    /// <summary>
    /// Can throw, for example when the key cannot be opened for writing. The tray item catches this
    /// and reports it.
    /// </summary>
    public static void Set(bool enabled) {
      using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) {
        // Values under the current user's Run key are launched at logon. The path is quoted so a
        // path containing spaces is read as one command.
        if (enabled) key.SetValue("RalveTix", "\"" + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName + "\"");
        else key.DeleteValue("RalveTix", false);
      }
    }
  }
  static class TrayMenu {
    /// <summary>
    /// Begin, middle and end gradient colours are set to the same value, so highlights and margins
    /// render flat. SeparatorLight matches the background, leaving only the dark separator line
    /// visible.
    /// </summary>
    sealed class DarkColors : System.Windows.Forms.ProfessionalColorTable {
      public override System.Drawing.Color ToolStripDropDownBackground { get { return System.Drawing.Color.FromArgb(25, 25, 29); } }
      public override System.Drawing.Color MenuBorder { get { return System.Drawing.Color.FromArgb(58, 58, 64); } }
      public override System.Drawing.Color MenuItemSelected { get { return System.Drawing.Color.FromArgb(51, 51, 59); } }
      public override System.Drawing.Color MenuItemBorder { get { return System.Drawing.Color.FromArgb(64, 64, 72); } }
      public override System.Drawing.Color MenuItemSelectedGradientBegin { get { return MenuItemSelected; } }
      public override System.Drawing.Color MenuItemSelectedGradientEnd { get { return MenuItemSelected; } }
      public override System.Drawing.Color MenuItemPressedGradientBegin { get { return MenuItemSelected; } }
      public override System.Drawing.Color MenuItemPressedGradientEnd { get { return MenuItemSelected; } }
      public override System.Drawing.Color ImageMarginGradientBegin { get { return ToolStripDropDownBackground; } }
      public override System.Drawing.Color ImageMarginGradientMiddle { get { return ToolStripDropDownBackground; } }
      public override System.Drawing.Color ImageMarginGradientEnd { get { return ToolStripDropDownBackground; } }
      public override System.Drawing.Color SeparatorDark { get { return System.Drawing.Color.FromArgb(55, 55, 61); } }
      public override System.Drawing.Color SeparatorLight { get { return ToolStripDropDownBackground; } }
      public override System.Drawing.Color CheckBackground { get { return System.Drawing.Color.FromArgb(64, 64, 70); } }
      public override System.Drawing.Color CheckSelectedBackground { get { return MenuItemSelected; } }
    }
    /// <summary>
    /// The menu is built once here and then rebuilt on every Opening, so check marks and labels
    /// always reflect the settings and registry state at the moment it opens.
    /// </summary>
    public static System.Windows.Forms.ContextMenuStrip Create(AppHost app) {
      System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip { Font = new System.Drawing.Font("Segoe UI", 9.5f), ForeColor = System.Drawing.Color.FromArgb(242, 242, 246), BackColor = System.Drawing.Color.FromArgb(25, 25, 29), ShowImageMargin = false, ShowCheckMargin = true, Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(new DarkColors()) };
      Populate(menu, app);
      Style(menu, menu.Renderer);
      // Clear does not dispose the removed items, so they are disposed first. The snapshot array
      // is needed because disposing an item can change the collection during the loop.
      menu.Opening += (s, e) => { foreach (System.Windows.Forms.ToolStripItem old in menu.Items.Cast<System.Windows.Forms.ToolStripItem>().ToArray()) old.Dispose(); menu.Items.Clear(); Populate(menu, app); Style(menu, menu.Renderer); };
      return menu;
    }
    /// <summary>
    /// Recursive, so the renderer and colours reach every nested drop-down that has items.
    /// Sub-menus created in Populate would otherwise not get the dark styling.
    /// </summary>
    static void Style(System.Windows.Forms.ToolStripDropDown menu, System.Windows.Forms.ToolStripRenderer renderer) {
      menu.Renderer = renderer;
      menu.BackColor = System.Drawing.Color.FromArgb(25, 25, 29); menu.ForeColor = System.Drawing.Color.FromArgb(242, 242, 246);
      var main = menu as System.Windows.Forms.ToolStripDropDownMenu; if (main != null) { main.ShowCheckMargin = true; main.ShowImageMargin = false; }
      foreach (System.Windows.Forms.ToolStripMenuItem item in menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>()) { item.ForeColor = menu.ForeColor; if (item.DropDownItems.Count > 0) Style(item.DropDown, renderer); }
    }
    /// <summary>
    /// CheckOnClick is off, so a mark only shows the isChecked value from build time. It updates
    /// because the whole menu is rebuilt when it next opens.
    /// </summary>
    static System.Windows.Forms.ToolStripMenuItem Item(string text, Action action, bool check = false, bool isChecked = false) {
      System.Windows.Forms.ToolStripMenuItem item = new System.Windows.Forms.ToolStripMenuItem(text) { Checked = isChecked, CheckOnClick = false };
      item.Click += (s, e) => action(); return item;
    }
    // One title font for every opening: disposing the old items does not dispose their fonts.
    static readonly System.Drawing.Font TitleFont = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
    static void Populate(System.Windows.Forms.ContextMenuStrip menu, AppHost app) {
      // Read once, so every label and check below reflects this single snapshot.
      Preferences s = app.Store.Data.Settings;
      System.Windows.Forms.ToolStripMenuItem title = new System.Windows.Forms.ToolStripMenuItem("RalveTix  1.5.1") { Enabled = false, Font = TitleFont };
      menu.Items.Add(title);
      menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
      // While hiding is active the item offers to show the notch. Otherwise its label includes the
      // configured hide duration in seconds.
      menu.Items.Add(Item(app.BehindAccess.Active ? L.T("Tampilkan notch sekarang", "Show notch now") : L.T("Akses belakang - sembunyikan ", "Access behind - hide ") + s.AccessHideSeconds + L.T(" detik", " seconds"), app.ToggleBehindAccess));
      menu.Items.Add(Item(L.T("Posisi & shortcut...", "Position & shortcut..."), () => app.ShowSettingsPage(0)));
      menu.Items.Add(Item(L.T("Indikator baterai", "Battery indicator"), () => app.UpdatePreferences(p => p.ShowBattery = !p.ShowBattery, false), true, s.ShowBattery));
      menu.Items.Add(Item(L.T("Persentase baterai", "Battery percentage"), () => app.UpdatePreferences(p => p.ShowBatteryPercentage = !p.ShowBatteryPercentage, false), true, s.ShowBatteryPercentage));
      menu.Items.Add(Item(L.T("Hewan & efek...", "Companions & effects..."), () => app.ShowSettingsPage(3)));
      menu.Items.Add(Item(L.T("Update aplikasi...", "App updates..."), () => app.ShowSettingsPage(7)));
      menu.Items.Add(Item(L.T("Mode minimal", "Minimal notch"), () => app.UpdatePreferences(p => p.Minimal = !p.Minimal, false), true, s.Minimal));
      menu.Items.Add(Item(L.T("Sembunyikan saat fullscreen", "Hide in full screen"), () => app.UpdatePreferences(p => p.HideFullscreen = !p.HideFullscreen, false), true, s.HideFullscreen));
      System.Windows.Forms.ToolStripMenuItem compact = new System.Windows.Forms.ToolStripMenuItem(L.T("Tampilan default", "Default view"));
      string[] modes = { "clock", "music", "auto" }; string[] labels = { L.T("Jam", "Clock"), L.T("Lagu", "Music"), L.T("Otomatis", "Auto") };
      // Each delegate gets its own copy of the mode. Capturing i instead would leave every item
      // reading i after the loop, which is 3 and out of range.
      for (int i = 0; i < modes.Length; i++) { string mode = modes[i]; compact.DropDownItems.Add(Item(labels[i], delegate { app.UpdatePreferences(p => p.CompactMode = mode, false); }, true, s.CompactMode == mode)); }
      menu.Items.Add(compact);
      menu.Items.Add(Item(L.T("Lebar jam & lagu...", "Clock & music width..."), () => app.ShowSettingsPage(1)));
      System.Windows.Forms.ToolStripMenuItem language = new System.Windows.Forms.ToolStripMenuItem(L.T("Bahasa", "Language"));
      language.DropDownItems.Add(Item("Indonesia", () => app.UpdatePreferences(p => p.Language = "id", false), true, s.Language == "id")); language.DropDownItems.Add(Item("English", () => app.UpdatePreferences(p => p.Language = "en", false), true, s.Language == "en"));
      menu.Items.Add(language);
      // The header shows the current scale rounded to a whole percent, so 1.25 shows as 125%.
      System.Windows.Forms.ToolStripMenuItem scale = new System.Windows.Forms.ToolStripMenuItem(L.T("Ukuran notch  ", "Notch size  ") + Math.Round(s.Scale * 100) + "%");
      // The check uses a 0.01 tolerance instead of exact equality, because the stored scale is a
      // double. A custom value such as 1.33 matches none of the presets, so no preset is checked.
      foreach (int v in new[] { 80, 90, 100, 110, 125, 150 }) { scale.DropDownItems.Add(Item(v + "%" + (v == 100 ? "  (default)" : ""), delegate { app.UpdatePreferences(p => p.Scale = v / 100.0, false); }, true, Math.Abs(s.Scale - v / 100.0) < .01)); }
      scale.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator()); scale.DropDownItems.Add(Item(L.T("Ukuran & posisi kustom...", "Custom size & position..."), app.ShowSettings));
      menu.Items.Add(scale);
      System.Windows.Forms.ToolStripMenuItem display = new System.Windows.Forms.ToolStripMenuItem("Monitor");
      display.DropDownItems.Add(Item(L.T("Semua monitor", "All monitors"), () => app.UpdatePreferences(p => p.Monitor = "all", true), true, s.Monitor == "all"));
      display.DropDownItems.Add(Item(L.T("Hanya monitor utama", "Primary monitor only"), () => app.UpdatePreferences(p => p.Monitor = "primary", true), true, s.Monitor == "primary"));
      // Screen device names carry a leading \\.\ prefix, which is stripped only for display. The
      // full name is what gets stored and compared, so the check follows the exact device.
      foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens) { string device = screen.DeviceName; display.DropDownItems.Add(Item(device.Replace("\\\\.\\", "") + (screen.Primary ? L.T(" (utama)", " (primary)") : ""), delegate { app.UpdatePreferences(p => p.Monitor = device, true); }, true, s.Monitor == device)); }
      menu.Items.Add(display);
      menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
      // Reads the registry state at click time and writes its opposite. On failure the error is
      // logged and a notification is shown, and the next rebuild's check mark still shows the real
      // registry value.
      menu.Items.Add(Item(L.T("Jalankan bersama Windows", "Start with Windows"), () => { try { StartupSetting.Set(!StartupSetting.Enabled); } catch (Exception ex) { app.Store.Log(ex); app.Notify(L.T("Pengaturan startup belum bisa disimpan", "Could not save the startup setting"), true); } }, true, StartupSetting.Enabled));
      menu.Items.Add(Item(L.T("Pengaturan...", "Settings..."), app.ShowSettings));
      menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
      menu.Items.Add(Item(L.T("Keluar RalveTix", "Quit RalveTix"), app.Exit));
    }
  }
}
