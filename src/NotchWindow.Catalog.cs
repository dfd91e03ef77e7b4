/*
 * A clipped text strip measures its string and, when the string is wider than the strip and
 * animation is on, loops a keyframe animation on a TranslateTransform: it slides left to reveal
 * the end, pauses, then slides back. Otherwise the text is either centered or trimmed with an
 * ellipsis. VisualCatalog keeps internal keys in public arrays and passes index-matched Indonesian
 * and English labels to L.T. Unknown keys are returned unchanged. The two portrait classes are
 * fixed-size, click-through tiles whose rendering is handed to NotchVisuals.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalveTix
{
    internal sealed class MarqueeText : Grid
    {
        private TextBlock text;
        /// <summary>
        /// Refresh clears any running animation on this transform before it decides whether to
        /// start a new one.
        /// </summary>
        private TranslateTransform shift = new TranslateTransform();
        private bool enabled = true;
        private double speed = 24;
        private string value = "";
        private double fontSize = 17;
        private FontWeight weight = FontWeights.Bold;
        /// <summary>
        /// Holds the width seen at the last refresh. Starting at -1 means the first unforced
        /// refresh always passes the half-pixel check.
        /// </summary>
        private double lastWidth = -1;
        private bool centered;

        public MarqueeText()
        {
            // Clipping hides the parts of the shifted text that fall outside the strip.
            ClipToBounds = true;
            MinHeight = 23;
            text = UI.Text("", fontSize); text.FontWeight = weight; text.TextTrimming = TextTrimming.None;
            text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; text.RenderTransform = shift;
            Children.Add(text);
            // A size change alone refreshes without forcing, so jitter under half a pixel does not
            // restart the scroll. Visibility changes and loading force a refresh because the
            // animation only starts while the control is visible.
            SizeChanged += (s, e) => Refresh(false);
            IsVisibleChanged += (s, e) => Refresh(true);
            Loaded += (s, e) => Refresh(true);
        }
        public FontFamily ContentFont { get { return text.FontFamily; } set { text.FontFamily = value; Refresh(true); } }
        public double TextCenter
        {
            // Gives the text's horizontal midpoint in this control's coordinates, including the
            // current alignment and scroll offset.
            get { return text.TransformToAncestor(this).Transform(new Point(text.ActualWidth / 2, 0)).X; }
        }
        public string Text { get { return value; } set
        {
            // Null becomes empty. An identical string returns early, so a running scroll is not
            // restarted.
            value = value ?? "";
            if (this.value == value) return;
            this.value = value; text.Text = value; ToolTip = value; Refresh(true);
        }}
        public double FontSize { get { return fontSize; } set
        {
            if (Math.Abs(fontSize - value) < 0.01) return;
            fontSize = value; text.FontSize = value; Refresh(true);
        }}
        public FontWeight FontWeight { get { return weight; } set { weight = value; text.FontWeight = value; Refresh(true); } }
        public void Configure(bool animate, double pixelsPerSecond, bool center)
        {
            // Returns early when nothing has changed. Speed is clamped to at least 10 px/s, so a
            // request of 4 becomes 10.
            if (enabled == animate && Math.Abs(speed - pixelsPerSecond) < 0.01 && centered == center) return;
            enabled = animate; speed = Math.Max(10, pixelsPerSecond); centered = center; Refresh(true);
        }
        public bool IsScrolling { get; private set; }
        public static double Overflow(double naturalWidth, double viewport)
        {
            // Gives how far the text overruns the viewport, never negative, and treats a negative
            // viewport as 0. For example, 250 in 200 gives 50, and 150 in 200 gives 0.
            return Math.Max(0, naturalWidth - Math.Max(0, viewport));
        }
        private void Refresh(bool force = false)
        {
            // An unforced call is skipped when the width moved by less than half a pixel.
            if (text == null || (!force && Math.Abs(lastWidth - ActualWidth) < 0.5)) return;
            lastWidth = ActualWidth;
            // Passing null removes the animation, and X is reset to 0. IsScrolling stays false
            // unless an animation is started below.
            shift.BeginAnimation(TranslateTransform.XProperty, null); shift.X = 0; IsScrolling = false;
            // Below 2 px the control is not really laid out, so the reset state is kept.
            if (ActualWidth < 2) return;
            var measured = new FormattedText(value, L.Culture, FlowDirection.LeftToRight,
                new Typeface(text.FontFamily, FontStyles.Normal, weight, FontStretches.Normal), fontSize, Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The measured width is rounded up, plus 2 px of slack. For example, 211.3 becomes
            // 214, which overruns a 200 px strip by 14.
            double naturalWidth = Math.Ceiling(measured.WidthIncludingTrailingWhitespace) + 2, overflow = Overflow(naturalWidth, ActualWidth);
            // Centering applies only when the text fits; up to 1 px of overrun still counts as
            // fitting.
            text.HorizontalAlignment = centered && overflow <= 1 ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
            // While scrolling, the TextBlock is given its full natural width so the layout does
            // not cut it to the strip. NaN restores automatic width.
            text.Width = enabled && overflow > 1 ? naturalWidth : double.NaN;
            // An ellipsis appears only when animation is off. Scrolling text must stay untrimmed.
            text.TextTrimming = enabled ? TextTrimming.None : TextTrimming.CharacterEllipsis;
            // Hidden or fitting text stops here. A later visibility change forces a refresh that
            // can start the scroll.
            if (!enabled || !IsVisible || overflow <= 1) return;
            // Gives the seconds for one slide at the chosen speed, including 10 extra pixels.
            // Overflow 14 at 24 px/s gives 1 s.
            double segment = (overflow + 10) / speed;
            // The loop holds at 0 for 0.75 s, slides to 8 px past the end over one segment, holds
            // 0.7 s, slides back, and holds 0.75 s. With a 1 s segment, the key times are 0.75,
            // 1.75, 2.45, 3.45 and 4.2.
            var animation = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.75))));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(-overflow - 8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(.75 + segment))));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-overflow - 8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.45 + segment))));
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.45 + segment * 2))));
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.2 + segment * 2))));
            // The frame rate is capped at 60 per second.
            Timeline.SetDesiredFrameRate(animation, 60); shift.BeginAnimation(TranslateTransform.XProperty, animation); IsScrolling = true;
        }
    }
    /// <summary>
    /// Each private label array is matched by index to its public key array. Reordering or adding a
    /// key needs the same change in both label arrays.
    /// </summary>
    internal static class VisualCatalog
    {
        public static readonly string[] Pets = {"cat","dog","fox","bunny","panda","bear","penguin","chick","duck","frog","axolotl","capybara",
            "hamster","raccoon","dragon","ghost"};
        public static readonly string[] Motions = {"auto","walk","hop","dance","wave","float","sleep","peek","roll","zoom","wiggle","heart",
            "blink","orbit","trot","tiptoe","nod","stretch","jelly","sway","excited","bow","wink","yawn","groom","peekaboo"};
        public static readonly string[] Travels = {"mix","shuttle","bounce","wavepath","orbit","figure8","wander","dash","side"};
        public static readonly string[] Effects = {"none","snow","fire","hearts","stars","bubbles","confetti","rain","leaves",
            "sakura","fireflies","sparks","aurora","comets","pixels","clouds"};
        private static readonly string[] PetId = {"Kucing","Anjing","Rubah","Kelinci","Panda","Beruang","Penguin","Anak ayam","Bebek",
            "Katak","Axolotl","Kapibara","Hamster","Rakun","Naga mini","Hantu lucu"};
        private static readonly string[] PetEn = {"Cat","Dog","Fox","Bunny","Panda","Bear","Penguin","Chick","Duck","Frog","Axolotl","Capybara",
            "Hamster","Raccoon","Tiny dragon","Little ghost"};
        private static readonly string[] MotionId = {"Mix animasi otomatis","Jalan","Lompat","Menari","Melambai","Melayang","Tidur","Mengintip",
            "Berguling","Ngebut","Goyang","Sebar hati","Berkedip","Berputar","Lari kecil","Jalan berjinjit","Mengangguk","Peregangan",
            "Kenyal bergoyang","Ayun santai","Lompat senang","Membungkuk lucu","Kedip sebelah","Menguap","Cuci muka","Cilukba"};
        private static readonly string[] MotionEn = {"Automatic animation mix","Walk","Hop","Dance","Wave","Float","Sleep","Peek","Roll",
            "Zoom","Wiggle","Hearts","Blink","Orbit","Trot","Tiptoe","Nod","Stretch","Jelly wobble","Gentle sway","Happy hops","Little bow",
            "Wink","Yawn","Groom","Peekaboo"};
        private static readonly string[] EffectId = {"Tanpa efek","Salju","Api","Hati","Bintang","Gelembung","Konfeti","Hujan","Daun","Sakura",
            "Kunang-kunang","Percikan","Aurora","Komet","Pixel","Awan"};
        private static readonly string[] EffectEn = {"No effect","Snow","Fire","Hearts","Stars","Bubbles","Confetti","Rain","Leaves","Sakura",
            "Fireflies","Sparks","Aurora","Comets","Pixels","Clouds"};
        public static string TravelName(string s)
        {
            // Any key not listed, including "side", falls to the default left-side label.
            switch (s)
            {
                case "mix": return L.T("Mix lintasan otomatis", "Automatic route mix");
                case "shuttle": return L.T("Bolak-balik kiri-kanan", "Left-right shuttle");
                case "bounce": return L.T("Melompat melintasi notch", "Bouncing patrol");
                case "wavepath": return L.T("Lintasan bergelombang", "Wavy crossing");
                case "orbit": return L.T("Putaran oval", "Oval circuit");
                case "figure8": return L.T("Jalur angka delapan", "Figure-eight route");
                case "wander": return L.T("Jelajah acak halus", "Gentle random roaming");
                case "dash": return L.T("Melesat lalu berbalik", "Dash and return");
                default: return L.T("Gerak di area kiri", "Left-side patrol");
            }
        }
        public static string PetName(string s)
        {
            // A key missing from Pets returns the key itself as its display name. MotionName and
            // EffectName follow the same pattern.
            int i = Array.IndexOf(Pets, s);
            return i < 0 ? s : L.T(PetId[i], PetEn[i]);
        }
        public static string MotionName(string s)
        {
            int i = Array.IndexOf(Motions, s);
            return i < 0 ? s : L.T(MotionId[i], MotionEn[i]);
        }
        public static string EffectName(string s)
        {
            int i = Array.IndexOf(Effects, s);
            return i < 0 ? s : L.T(EffectId[i], EffectEn[i]);
        }
    }
    internal sealed class PetPortrait : FrameworkElement
    {
        private string pet;
        /// <summary>
        /// The tile has a fixed 56 by 46 size and ignores hit testing, so clicks reach whatever
        /// lies beneath it.
        /// </summary>
        public PetPortrait(string value) { pet = value; Width = 56; Height = 46; IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext dc)
        { NotchVisuals.DrawPet(dc, pet, ActualWidth / 2, ActualHeight / 2 + 2, 34, 0, "blink"); }
    }
    internal sealed class EffectPortrait : FrameworkElement
    {
        private string effect;
        public EffectPortrait(string value) { effect = value; Width = 68; Height = 42; IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext dc)
        {
            // The dark rounded background is drawn first so the effect particles layer on top of
            // it.
            dc.DrawRoundedRectangle(NotchVisuals.ColorBrush(0x11151C), null, new Rect(0, 0, ActualWidth, ActualHeight), 9, 9);
            NotchVisuals.DrawEffects(dc, effect, ActualWidth, ActualHeight, 2.5, 12);
        }
    }
}
