/*
 * Decides which custom message is due and animates the switch between the normal status element
 * and that message. The owner calls Configure with the current preferences, then calls Tick on
 * each update with whether the display may be taken, and reads Current. MessageCaption takes that
 * text through Show and slides and fades its two stacked layers between the two states.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalveTix
{
    // Optional attention messages. Supports emoji because targets use Segoe UI Emoji/Symbol fallback fonts.
    internal sealed class MessageSchedule
    {
        private string signature = ""; private string[] messages = new string[0]; private int index; private int gap = 5; private int seconds = 12; private bool enabled;
        public string Current { get; private set; }
        public DateTime Until { get; private set; }
        public DateTime NextAt { get; private set; }
        public MessageSchedule() { Current = ""; }
        public void Configure(Preferences p, DateTime now)
        {
            // Joining the four relevant settings lets repeated calls with unchanged preferences
            // keep the rotation and timers running instead of restarting them.
            string next = p.RunningTextEnabled + "|" + p.CustomMessages + "|" + p.TextEveryMinutes + "|" + p.TextDurationSeconds;
            // Lines are trimmed, blank ones are dropped, and only the first 20 are kept. Any real
            // change clears the current message and restarts the wait: at 12:00 with a 2-minute
            // gap, nothing can show before 12:02.
            if (next == signature) return; signature = next; enabled = p.RunningTextEnabled; messages = (p.CustomMessages ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).Take(20).ToArray(); gap = p.TextEveryMinutes; seconds = p.TextDurationSeconds; Current = ""; index = 0; NextAt = now.AddMinutes(gap);
        }
        private void Begin(DateTime now) { if (messages.Length == 0) return; Current = messages[index++ % messages.Length]; Until = now.AddSeconds(seconds); }
        /// <summary>
        /// Expiry runs before the start check, so ending a message schedules the next one a full
        /// gap later. With a gap of 0, the same tick starts the next message at once. A due message
        /// waits while canDisplay is false and starts on the first allowed tick.
        /// </summary>
        public void Tick(DateTime now, bool canDisplay) { if (Current.Length > 0 && now >= Until) { Current = ""; NextAt = now.AddMinutes(gap); } if (Current.Length == 0 && enabled && messages.Length > 0 && now >= NextAt && canDisplay) Begin(now); }
        /// <summary>
        /// Bypasses the enabled flag and canDisplay, showing the next message in rotation for the
        /// usual duration.
        /// </summary>
        public bool Preview(Preferences p, DateTime now) { Configure(p, now); if (messages.Length == 0) return false; Begin(now); return true; }
    }
    // Native two-layer switch: the normal status slides away while the message emerges from underneath.
    internal sealed class MessageCaption : Grid
    {
        /// <summary>
        /// version rises on every text change. Completion handlers compare it with their captured
        /// token, so an older animation cannot hide a newer message.
        /// </summary>
        private UIElement normal; private MarqueeText message; private string shown = ""; private int version;
        private TranslateTransform normalShift = new TranslateTransform(), messageShift = new TranslateTransform();
        public bool Transitioning { get; private set; }
        public string Shown { get { return shown; } }
        public MessageCaption(UIElement original)
        {
            normal = original; normal.RenderTransform = normalShift; Children.Add(normal);
            message = new MarqueeText { FontSize = 16, FontWeight = FontWeights.SemiBold, ContentFont = new FontFamily("Segoe UI Variable Text, Segoe UI Emoji, Segoe UI Symbol"), Opacity = 0, Visibility = Visibility.Hidden, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            message.RenderTransform = messageShift; Children.Add(message);
        }
        public void Show(string value, Preferences p, bool allowAnimation)
        {
            // The marquee is reconfigured even when the text is unchanged, so motion preferences
            // apply at once. When clearing, the old text is left in place so it can fade out.
            value = value ?? ""; message.Configure(!p.ReduceMotion && value.Length > 0, p.TextScrollSpeed, center: true); if (shown == value) return; shown = value; int token = ++version; bool active = value.Length > 0; message.Visibility = Visibility.Visible; if (active) message.Text = value;
            bool move = allowAnimation && !p.ReduceMotion;
            if (!move)
            {
                // Each animation is removed first, because a held animation value would override
                // the local values assigned here.
                Transitioning = false; normal.BeginAnimation(UIElement.OpacityProperty, null); message.BeginAnimation(UIElement.OpacityProperty, null); normalShift.BeginAnimation(TranslateTransform.YProperty, null); messageShift.BeginAnimation(TranslateTransform.YProperty, null); normal.Opacity = active ? 0 : 1; message.Opacity = active ? 1 : 0; normalShift.Y = messageShift.Y = 0; message.Visibility = active ? Visibility.Visible : Visibility.Hidden; return;
            }
            Transitioning = true; TimeSpan duration = TimeSpan.FromMilliseconds(380); IEasingFunction ease = p.TextPlayful ? (IEasingFunction)new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .35 } : new SineEase { EasingMode = EasingMode.EaseInOut };
            normal.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(active ? 0 : 1, TimeSpan.FromMilliseconds(active ? 170 : 300)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            message.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(active ? 1 : 0, TimeSpan.FromMilliseconds(active ? 280 : 180)));
            DoubleAnimation normalSlide = new DoubleAnimation(active ? -10 : 0, duration) { EasingFunction = ease };
            // When entering, the normal layer rises to -10 while the message climbs from 16 to 0.
            // When leaving, the normal layer restarts at 12 and settles at 0 while the message
            // rises to -12.
            if (!active) { normalShift.BeginAnimation(TranslateTransform.YProperty, null); normalShift.Y = 12; } normalShift.BeginAnimation(TranslateTransform.YProperty, normalSlide);
            if (active) { messageShift.BeginAnimation(TranslateTransform.YProperty, null); messageShift.Y = 16; }
            DoubleAnimation messageSlide = new DoubleAnimation(active ? 0 : -12, duration) { EasingFunction = ease };
            Timeline.SetDesiredFrameRate(messageSlide, 60);
            messageSlide.Completed += delegate { if (token != version) return; Transitioning = false; if (!active) { message.Visibility = Visibility.Hidden; message.Configure(false, p.TextScrollSpeed, center: true); } };
            messageShift.BeginAnimation(TranslateTransform.YProperty, messageSlide);
        }
    }
}
