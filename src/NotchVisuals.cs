/*
 * Animates a companion creature and optional particle effects inside a WPF element, redrawing only
 * when asked to. While animation is allowed, the element hooks CompositionTarget.Rendering,
 * throttles it to a frame rate and calls InvalidateVisual; OnRender then works out a time value,
 * draws the effects and finally draws the creature on top at the point its route gives for that
 * time. When the bar is collapsed, the route position is squeezed into the space left between the
 * reserved text rectangle and the battery rectangle. Configure, SetSample and SetObstacles feed
 * state in, and Refresh decides each time whether the frame hook should run. Frozen brushes, pens
 * and parsed geometries sit in static caches shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace RalveTix
{
    /// <summary>
    /// Hit testing is off and content is clipped to the bounds; all drawing happens in OnRender,
    /// and the Rendering hook is only added or removed through Refresh, StopFrames and Dispose.
    /// </summary>
    internal sealed class NotchVisuals : FrameworkElement, IDisposable
    {
        private Preferences prefs;
        private bool animationRunning;
        /// <summary>
        /// A negative value means no frame has been let through yet, so the next OnFrame always
        /// invalidates; Refresh resets it whenever the hook is added again.
        /// </summary>
        private double lastFrame = -1;
        /// <summary>
        /// Starts at construction and is never reset, so both the animation time and the auto/mix
        /// slot numbers keep growing for the lifetime of the instance.
        /// </summary>
        private Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Keys are the packed colour integers; entries are frozen and never removed, so one brush
        /// per colour serves every instance.
        /// </summary>
        private static readonly Dictionary<int, Brush> brushes = new Dictionary<int, Brush>();
        /// <summary>
        /// Keyed by the path markup string, so each distinct shape is parsed only once.
        /// </summary>
        private static readonly Dictionary<string, Geometry> paths = new Dictionary<string, Geometry>();
        private static readonly Dictionary<string, Pen> pens = new Dictionary<string, Pen>();
        /// <summary>
        /// expanded and preview change the creature's size, baseline and confinement, suspended
        /// blanks the drawing, and disposed stops Refresh from adding the hook again.
        /// </summary>
        private bool expanded, suspended, preview, disposed;
        /// <summary>
        /// A negative value means live clock time; zero or more pins every frame to that fixed
        /// time.
        /// </summary>
        private double sample = -1;
        /// <summary>
        /// Rect.Empty means the obstacle is absent, and Confine then ignores it.
        /// </summary>
        private Rect protectedText = Rect.Empty, battery = Rect.Empty;

        public static Brush ColorBrush(int hex)
        {
            Brush found;
            if (!brushes.TryGetValue(hex, out found))
            {
                // Bits 16–23 give red, 8–15 green and 0–7 blue, and each byte cast keeps only the
                // low 8 bits, so 0x123456 becomes R 0x12, G 0x34, B 0x56, and any bits above 23
                // are ignored.
                SolidColorBrush brush = new SolidColorBrush(Color.FromRgb((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex));
                // Freezing makes the brush immutable, which is what allows one cached instance to
                // be reused on every render.
                brush.Freeze();
                brushes[hex] = found = brush;
            }
            return found;
        }
        public NotchVisuals(Preferences value, bool previewMode = false)
        {
            prefs = value;
            preview = previewMode;
            IsHitTestVisible = false;
            ClipToBounds = true;
            // IsLoaded and IsVisible are part of the animate decision, so Refresh must run again
            // whenever either changes.
            IsVisibleChanged += delegate { Refresh(); };
            Loaded += delegate { Refresh(); };
            // Rendering is a static event, so the hook must come off when the element leaves the
            // tree or OnFrame would keep firing.
            Unloaded += delegate { StopFrames(); };
        }
        public void Configure(Preferences p, bool open, bool paused)
        {
            prefs = p;
            expanded = open;
            suspended = paused;
            Refresh();
        }
        private void StopFrames()
        {
            // Only unsubscribes when subscribed, so calling this twice is harmless.
            if (animationRunning) CompositionTarget.Rendering -= OnFrame;
            animationRunning = false;
        }
        private void OnFrame(object sender, EventArgs e)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Rendering fires on every composition frame, so frames that come sooner than the
            // target interval are skipped; the rate has a floor of 12 fps, and the 0.001 s slack
            // lets slightly early frames through. At 30 fps the gate is about 0.0323 s, so on a 60
            // Hz display every second frame passes.
            if (lastFrame >= 0 && now - lastFrame < 1.0 / Math.Max(12, prefs.AnimationFps) - .001) return;
            lastFrame = now;
            InvalidateVisual();
        }
        public Rect ProtectedText { get { return protectedText; } }
        /// <summary>
        /// With "auto", the slot is floor(elapsed × speed ÷ PetMixSeconds), and a new motion is
        /// picked each time that number steps.
        /// </summary>
        public string ActiveMotion { get { return prefs.PetMotion == "auto" ? MixMotion((int)(clock.Elapsed.TotalSeconds * prefs.AnimationSpeed / prefs.PetMixSeconds)) : prefs.PetMotion; } }
        /// <summary>
        /// Same slot scheme as ActiveMotion, but it picks a route when PetTravel is "mix".
        /// </summary>
        public string ActiveRoute { get { return prefs.PetTravel == "mix" ? MixRoute((int)(clock.Elapsed.TotalSeconds * prefs.AnimationSpeed / prefs.PetMixSeconds)) : prefs.PetTravel; } }
        public void SetObstacles(Rect text, Rect power)
        {
            // Unchanged rectangles return early, so repeated layout passes do not force a redraw.
            if (text == protectedText && power == battery) return;
            protectedText = text; battery = power; InvalidateVisual();
        }
        public Point PositionAt(double seconds)
        {
            double width = ActualWidth, height = ActualHeight;
            // Baseline Y is 28 above the bottom in preview, 62 above it when expanded, and
            // otherwise 2 below the middle; a collapsed height of 32 gives 18.
            double centre = preview ? height - 28.0 : expanded ? height - 62.0 : height / 2.0 + 2.0;
            Point point = TravelPoint(prefs.PetTravel, width, centre, seconds, prefs.PetMixSeconds);
            // Obstacles are avoided only in the collapsed bar; expanded and preview layouts use
            // the raw route point.
            return expanded || preview ? point : Confine(point, width, protectedText, battery, prefs.PetOverClock);
        }
        public static Point Confine(Point position, double width, Rect text, Rect power, bool cross)
        {
            // The right edge stops 17 left of the battery, or 22 from the element edge when there
            // is no battery, and it is never less than the left edge, so the band cannot invert.
            double left = 22, right = Math.Max(left, power.IsEmpty ? width - 22 : power.Left - 17);
            // Converts X into its 0–1 share of the full route span 24…width−24; the Math.Max(1, …)
            // keeps a very narrow element from dividing by zero or a negative number.
            double ratio = Math.Max(0, Math.Min(1, (position.X - 24) / Math.Max(1, width - 48)));
            if (!cross && !text.IsEmpty)
            {
                double leftRoom = Math.Max(left, text.Left - 18), rightRoom = Math.Min(right, text.Right + 18);
                // Keeps whichever side of the text, with an 18 margin, is wider, and ties go to
                // the left. With width 300, no battery and text from 100 to 200, both sides are 60
                // wide, so the band becomes 22…82, and X 150 (ratio 0.5) maps to 52.
                if (right - rightRoom > leftRoom - left) left = rightRoom;
                else right = leftRoom;
            }
            return new Point(left + (right - left) * ratio, position.Y);
        }
        public int PetRenderedFrames { get; private set; }
        public int RenderedFrames { get; private set; }
        /// <summary>
        /// A fixed sample stops the hook, since the picture no longer changes; a negative value
        /// goes back to live time, and Refresh restarts the hook if the other conditions allow it.
        /// </summary>
        public void SetSample(double seconds) { sample = seconds; if (seconds >= 0) StopFrames(); else Refresh(); InvalidateVisual(); }
        public bool AnimationRunning { get { return animationRunning; } }
        public void Refresh()
        {
            if (disposed) return;
            // The hook runs only when there is something moving to show: a creature that OnRender
            // would draw (collapsed or preview) or any effect other than "none".
            bool shouldAnimate = sample < 0 && IsLoaded && IsVisible && !suspended && !prefs.ReduceMotion &&
                ((prefs.PetEnabled && (!expanded || preview)) || prefs.Effect != "none");
            // Subscribes only when not already running, so the handler is never attached twice,
            // and clears lastFrame so the first frame draws at once.
            if (shouldAnimate && !animationRunning) { lastFrame = -1; CompositionTarget.Rendering += OnFrame; animationRunning = true; }
            else if (!shouldAnimate) StopFrames();
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext dc)
        {
            // Returning without drawing leaves the element blank while suspended; RenderedFrames
            // counts every render past this check, including ones too small to draw.
            if (prefs == null || suspended) return; RenderedFrames++;
            double width = ActualWidth, height = ActualHeight;
            if (width < 2 || height < 2) return;
            // Sample time is used as given, while live time is scaled by AnimationSpeed.
            double time = sample >= 0 ? sample : clock.Elapsed.TotalSeconds * prefs.AnimationSpeed;
            // Reduced motion pins everything to time 0, which gives a still pose and still
            // particle positions.
            if (prefs.ReduceMotion) time = 0;
            // Matched by the Pop at the end; effects are drawn before the creature so the creature
            // always sits on top.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
            if (prefs.Effect != "none") DrawEffects(dc, prefs.Effect, width, height, time, prefs.ParticleCount);
            if (prefs.PetEnabled && (!expanded || preview))
            {
                PetRenderedFrames++;
                Point position = PositionAt(time);
                // Drawn at size 38 in preview, 32 when expanded and 24 in the collapsed bar.
                DrawAnimatedPet(dc, prefs.Pet, position.X, position.Y, preview ? 38 : expanded ? 32 : 24, time, prefs.PetMotion, prefs.PetMixSeconds);
            }
            dc.Pop();
        }
        /// <summary>
        /// Index 0 is never chosen; slots step through indices 1… by 7 modulo Length−1. With 10
        /// motions, slots 0, 1 and 2 give indices 1, 8 and 6, and negative slots count as 0.
        /// </summary>
        public static string MixMotion(int slot) { return VisualCatalog.Motions[1 + Math.Max(0, slot) * 7 % (VisualCatalog.Motions.Length - 1)]; }
        /// <summary>
        /// Same scheme with a step of 3; with 8 routes, slots 0–3 give indices 1, 4, 7 and 3.
        /// </summary>
        public static string MixRoute(int slot) { return VisualCatalog.Travels[1 + Math.Max(0, slot) * 3 % (VisualCatalog.Travels.Length - 1)]; }
        /// <summary>
        /// Smoothstep: the phase is clamped to a 0–1 share of duration, then eased as v²(3−2v); a
        /// phase of 0.275 over 0.55 gives 0.5.
        /// </summary>
        private static double Blend(double phase, double duration) { double v = Math.Max(0, Math.Min(1, phase / duration)); return v * v * (3 - 2 * v); }

        public static void DrawAnimatedPet(DrawingContext dc, string pet, double x, double y, double size, double time, string motion, double period)
        {
            if (motion != "auto") { DrawPet(dc, pet, x, y, size, time, motion); return; }
            // Slot 0 shows its motion fully; every later slot fades in over 0.55 s while the
            // previous slot's motion fades out. With a period of 6 and time 12.1, slot 2 is 0.1 s
            // in, so mix ≈ 0.087 and the old motion is still at about 0.91 opacity.
            int slot = (int)(time / period); double mix = slot == 0 ? 1 : Blend(time % period, 0.55);
            if (mix < 1) { dc.PushOpacity(1 - mix); DrawPet(dc, pet, x, y, size, time, MixMotion(slot - 1)); dc.Pop(); }
            dc.PushOpacity(mix); DrawPet(dc, pet, x, y, size, time, MixMotion(slot)); dc.Pop();
        }

        public static Point TravelPoint(string path, double width, double center, double t, double period = 6)
        {
            if (path == "mix")
            {
                // "mix" recurses with concrete routes, so the inner calls never reach this branch
                // again; the first slot has nothing to blend from.
                int slot = (int)(t / period); Point current = TravelPoint(MixRoute(slot), width, center, t, period);
                if (slot == 0) return current;
                // The position slides from the previous route to the current one over 0.85 s of
                // each period, using the same smoothstep.
                Point previous = TravelPoint(MixRoute(slot - 1), width, center, t, period); double mix = Blend(t % period, 0.85);
                return new Point(previous.X + (current.X - previous.X) * mix, previous.Y + (current.Y - previous.Y) * mix);
            }
            // The default sweep, 0.5−0.5·cos(0.95t), starts at the left edge at t = 0 and goes
            // edge to edge and back in about 6.6 time units; any path not matched below keeps this
            // with no vertical offset.
            double left = 24, right = Math.Max(left, width - 24), span = right - left, ratio = .5 - .5 * Math.Cos(t * .95), dy = 0;
            switch (path)
            {
                case "bounce": dy = -Math.Abs(Math.Sin(t * 3.3)) * 5; break;
                case "wavepath": ratio = .5 + .5 * Math.Sin(t * .85); dy = Math.Sin(t * 3.4) * 4; break;
                case "orbit": ratio = .5 + .5 * Math.Cos(t * 1.15); dy = Math.Sin(t * 1.15) * 4; break;
                case "figure8": ratio = .5 + .5 * Math.Sin(t * .9); dy = Math.Sin(t * 1.8) * 4; break;
                case "wander":
                    // A new target is chosen every 2.4 time units from Seed, and the route eases
                    // between consecutive targets; at t = 3.6, start is 1 and blend is 0.5, so the
                    // ratio lies halfway between Seed(194) and Seed(351).
                    double stride = t / 2.4; int start = (int)Math.Floor(stride); double blend = stride - start; blend = blend * blend * (3 - 2 * blend);
                    ratio = Seed(start * 157 + 37) * (1 - blend) + Seed((start + 1) * 157 + 37) * blend; dy = Math.Sin(t * 1.6) * 3; break;
                // tanh of a scaled sine flattens the sweep into pauses near each edge with quick
                // runs between them.
                case "dash": ratio = .5 + .5 * Math.Tanh(Math.Sin(t * .95) * 2.8); dy = Math.Sin(t * 6) * 1.5; break;
                // Returns early: X swings ±11 around a point 7 units inside the left edge, and Y
                // stays on the baseline.
                case "side": return new Point(left + 7 + Math.Sin(t * 1.8) * 11, center);
            }
            return new Point(left + span * ratio, center + dy);
        }

        private static void Oval(DrawingContext d, int color, double x, double y, double rx, double ry) { d.DrawEllipse(ColorBrush(color), null, new Point(x, y), rx, ry); }
        private static Geometry CachedPath(string data)
        {
            Geometry found;
            // Frozen after parsing so the shared geometry can be reused on every draw.
            if (!paths.TryGetValue(data, out found)) { found = Geometry.Parse(data); found.Freeze(); paths[data] = found; }
            return found;
        }
        private static Pen CachedPen(int color, double width)
        {
            // Colour and width together form the key, so each combination gets its own frozen
            // round-capped pen.
            string key = color + ":" + width; Pen found;
            if (!pens.TryGetValue(key, out found)) { found = new Pen(ColorBrush(color), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; found.Freeze(); pens[key] = found; }
            return found;
        }
        private static void Path(DrawingContext d, int color, string data) { d.DrawGeometry(ColorBrush(color), null, CachedPath(data)); }
        private static void Line(DrawingContext d, int color, double width, Point a, Point b) { d.DrawLine(CachedPen(color, width), a, b); }

        public static void DrawPet(DrawingContext d, string pet, double x, double y, double size, double time, string motion)
        {
            // Transforms are pushed as translate, then scale, then rotate, so the creature is
            // rotated in its own design space around the origin, scaled to size and then moved to
            // (x, y). By default the eyes close for 0.14 of every 4.4 time units once time passes
            // 0.1; at time 8.85, 8.85 % 4.4 = 0.05, so they are closed.
            double oy = 0, rot = 0, xo = 0, sy = 1, sx = 1; bool closed = motion == "sleep" || (time % 4.4 < .14 && time > .1);
            switch (motion)
            {
                case "walk": oy = Math.Sin(time * 7) * 2.2; rot = Math.Sin(time * 3.5) * 4; break;
                case "hop": oy = -Math.Abs(Math.Sin(time * 3.2)) * 6; break;
                case "dance": rot = Math.Sin(time * 7) * 13; xo = Math.Sin(time * 4) * 3; break;
                case "wave": rot = Math.Sin(time * 3) * 4; break;
                case "float": oy = Math.Sin(time * 2) * 3; break;
                case "peek": oy = 3 + Math.Max(0, Math.Sin(time * 1.8)) * 4; break;
                case "roll": rot = (time * 110) % 360; break;
                case "zoom": xo = Math.Sin(time * 6) * 5; rot = -9; break;
                case "wiggle": rot = Math.Sin(time * 12) * 9; break;
                case "orbit": xo = Math.Cos(time * 2.5) * 3; oy = Math.Sin(time * 2.5) * 3; break;
                case "sleep": rot = -5; break;
                case "trot": oy = -Math.Abs(Math.Sin(time * 8)) * 3; rot = Math.Sin(time * 8) * 5; break;
                case "tiptoe": oy = -2 + Math.Sin(time * 4) * 1.2; xo = Math.Sin(time * 2) * 2; sy = 1.04; break;
                case "nod": rot = Math.Sin(time * 4) * 9; oy = Math.Sin(time * 4) * 1.3; break;
                case "stretch": sx = 1 + Math.Sin(time * 1.8) * .12; sy = 1 - Math.Sin(time * 1.8) * .10; break;
                case "jelly": sx = 1 + Math.Sin(time * 5) * .13; sy = 1 - Math.Sin(time * 5) * .13; oy = Math.Sin(time * 5) * 1.5; break;
                case "sway": xo = Math.Sin(time * 1.8) * 4; rot = Math.Sin(time * 1.8) * 7; break;
                case "excited": oy = -Math.Abs(Math.Sin(time * 5)) * 5; rot = Math.Sin(time * 5) * 8; break;
                case "bow": rot = 4 + Math.Sin(time * 2) * 12; sy = 1 - Math.Max(0, Math.Sin(time * 2)) * .13; break;
                case "wink": rot = Math.Sin(time * 2) * 3; break;
                case "yawn": closed = Math.Sin(time * 1.7) > .4; sy = 1 + Math.Sin(time * 1.7) * .035; break;
                case "groom": rot = -4 + Math.Sin(time * 3) * 3; break;
                case "peekaboo": oy = 2 + Math.Max(0, Math.Sin(time * 2.4)) * 5; sx = 1 - Math.Max(0, Math.Sin(time * 2.4)) * .08; break;
            }
            // Overrides the default blink: eyes stay closed for 0.26 of every 1.35.
            if (motion == "blink") closed = time % 1.35 < .26;
            d.PushTransform(new TranslateTransform(x + xo, y + oy));
            double breath = motion == "sleep" ? 1 + Math.Sin(time * 1.5) * .025 : 1;
            // Shapes are laid out for a size of 40, so size 24 scales them by 0.6, and the sleep
            // motion adds a slight breathing pulse of ±2.5%.
            d.PushTransform(new ScaleTransform(size / 40 * sx * breath, size / 40 * sy * breath)); d.PushTransform(new RotateTransform(rot));
            // These colours apply to any pet not listed below.
            int body = 13154303, shade = 10652620;
            switch (pet)
            {
                case "dog": body = 13014893; shade = 8738359; break;
                case "fox": body = 16031065; shade = 13070650; break;
                case "bunny": body = 15721460; shade = 15837634; break;
                case "panda": body = 16053229; shade = 3290173; break;
                case "bear": body = 12159853; shade = 9396811; break;
                case "penguin": body = 4936554; shade = 3423312; break;
                case "chick": case "duck": body = 16768888; shade = 15314257; break;
                case "frog": body = 9099931; shade = 6008693; break;
                case "axolotl": body = 16168917; shade = 15171757; break;
                case "capybara": body = 13477755; shade = 10780505; break;
                case "hamster": body = 14924689; shade = 13667700; break;
                case "raccoon": body = 11121348; shade = 5792118; break;
                case "dragon": body = 8444360; shade = 15972479; break;
                case "ghost": body = 15067647; shade = 12174574; break;
            }
            // The ghost body replaces the tail, body, feet, ears and head, but the face block
            // below is still drawn over it.
            if (pet == "ghost") Path(d, body, "M -14,12 L -14,-1 C -14,-19 14,-19 14,-1 L 14,12 L 8,8 L 2,12 L -4,8 L -10,12 Z");
            else
            {
                if (pet == "cat" || pet == "fox" || pet == "raccoon")
                {
                    // The tail is drawn first so the body drawn later covers its base; the fox's
                    // tail uses its own colour instead of shade.
                    PathGeometry tail = new PathGeometry(); PathFigure curl = new PathFigure { StartPoint = new Point(10, 9) };
                    curl.Segments.Add(new BezierSegment(new Point(25, 10), new Point(21, -6), new Point(17, -3), true));
                    tail.Figures.Add(curl); d.DrawGeometry(null, new Pen(ColorBrush(pet == "fox" ? 15174216 : shade), 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, tail);
                    if (pet == "raccoon") { Line(d, 3423570, 2, new Point(18, 5), new Point(22, 5)); Line(d, 3423570, 2, new Point(18, 0), new Point(22, 0)); }
                }
                if (pet == "dragon") { Path(d, shade, "M -8,5 L -23,-6 L -21,8 L -10,12 Z"); Path(d, shade, "M 8,5 L 23,-6 L 21,8 L 10,12 Z"); }
                // In the walking-type motions the feet move in opposite directions by ±2.
                Oval(d, body, 0, 7, 12, 10); double step = motion == "walk" || motion == "zoom" || motion == "trot" || motion == "tiptoe" ? Math.Sin(time * 10) * 2 : 0;
                Oval(d, shade, -7, 15 + step, 4, 2.8); Oval(d, shade, 7, 15 - step, 4, 2.8);
                if (pet == "bunny") { d.DrawRoundedRectangle(ColorBrush(body), null, new Rect(-11, -27, 8, 23), 4, 4); d.DrawRoundedRectangle(ColorBrush(body), null, new Rect(3, -27, 8, 23), 4, 4); d.DrawRoundedRectangle(ColorBrush(shade), null, new Rect(-9, -24, 4, 16), 2, 2); d.DrawRoundedRectangle(ColorBrush(shade), null, new Rect(5, -24, 4, 16), 2, 2); }
                else if (pet == "cat" || pet == "fox") { Path(d, body, "M -14,-4 L -15,-20 L -3,-11 Z"); Path(d, body, "M 14,-4 L 15,-20 L 3,-11 Z"); Path(d, shade, "M -12,-10 L -12,-16 L -6,-11 Z"); Path(d, shade, "M 12,-10 L 12,-16 L 6,-11 Z"); }
                else if (pet == "dog") { Oval(d, shade, -14, -6, 5, 10); Oval(d, shade, 14, -6, 5, 10); }
                else if (pet == "frog") { Oval(d, body, -9, -12, 7, 7); Oval(d, body, 9, -12, 7, 7); }
                else if (pet == "axolotl") { for (int i = 0; i < 3; i++) { Line(d, shade, 3, new Point(-12, -5 + i * 5), new Point(-21, -12 + i * 8)); Line(d, shade, 3, new Point(12, -5 + i * 5), new Point(21, -12 + i * 8)); } }
                else if (pet == "dragon") { Path(d, shade, "M -11,-9 L -9,-22 L -3,-12 Z"); Path(d, shade, "M 11,-9 L 9,-22 L 3,-12 Z"); }
                else if (pet == "penguin" || pet == "chick" || pet == "duck") { Oval(d, shade, -12, 6, 5, 8); Oval(d, shade, 12, 6, 5, 8); }
                else { Oval(d, shade, -11, -13, 5, 5); Oval(d, shade, 11, -13, 5, 5); if (pet == "hamster") { Oval(d, 15974832, -11, -13, 3, 3); Oval(d, 15974832, 11, -13, 3, 3); } }
                // The head is drawn after the ears and feet, so only their outer parts stay
                // visible.
                if (pet == "capybara") d.DrawRoundedRectangle(ColorBrush(body), null, new Rect(-16, -14, 32, 26), 10, 10); else Oval(d, body, 0, -3, 15, 13);
                if (pet == "penguin") Oval(d, 15790568, 0, 3, 10, 14);
                if (pet == "fox") Path(d, 16773336, "M -13,-1 Q -5,0 0,8 Q 5,0 13,-1 Q 11,12 0,12 Q -11,12 -13,-1 Z");
                if (pet == "panda") { Oval(d, 3356997, -6, -3, 4, 5); Oval(d, 3356997, 6, -3, 4, 5); }
                if (pet == "raccoon") d.DrawRoundedRectangle(ColorBrush(shade), null, new Rect(-14, -8, 28, 10), 4, 4);
                if (pet == "hamster") { Oval(d, 16306598, -11, 3, 5, 5); Oval(d, 16306598, 11, 3, 5, 5); }
                if (pet == "capybara") d.DrawRoundedRectangle(ColorBrush(14334351), null, new Rect(-11, -1, 22, 12), 5, 5);
            }
            {
                // Panda and raccoon get a different face colour from the other pets.
                int face = pet == "panda" || pet == "raccoon" ? 16251135 : 3354948;
                double eyeY = pet == "frog" ? -12 : -4;
                // Closed eyes are drawn as short lines; for the wink motion, only the right eye
                // becomes a line, and only while sin(3t) is positive.
                if (closed) { Line(d, face, 1.6, new Point(-9, eyeY), new Point(-4, eyeY)); Line(d, face, 1.6, new Point(4, eyeY), new Point(9, eyeY)); }
                else { Oval(d, face, -6.5, eyeY, 1.6, 2.4); if (motion == "wink" && Math.Sin(time * 3) > 0) Line(d, face, 1.6, new Point(4, eyeY), new Point(9, eyeY)); else Oval(d, face, 6.5, eyeY, 1.6, 2.4); }
                // Mouth: the yawn opening grows with the same sine as the yawn's eye timing,
                // beaked pets get a beak, and all other pets get a nose and a curved mouth.
                if (motion == "yawn") Oval(d, 6966614, 0, 4, 2.6, 2 + Math.Max(0, Math.Sin(time * 1.7)) * 2.6);
                else if (pet == "penguin" || pet == "chick") Path(d, 16100444, "M -3,0 L 3,0 L 0,5 Z");
                else if (pet == "duck") d.DrawRoundedRectangle(ColorBrush(16100705), null, new Rect(-5, 0, 10, 5), 2, 2);
                else { Oval(d, 6966614, 0, 2, 2, 1.3); Geometry mouth = CachedPath("M -3,5 Q 0,8 3,5"); d.DrawGeometry(null, CachedPen(7821409, 1), mouth); }
                if (pet != "panda" && pet != "raccoon" && pet != "penguin") { d.PushOpacity(.65); Oval(d, 15836598, -11, 1, 2.4, 1.3); Oval(d, 15836598, 11, 1, 2.4, 1.3); d.Pop(); }
                if (motion == "groom") { Line(d, shade, 4.5, new Point(-11, 9), new Point(-7, -2 + Math.Sin(time * 8) * 4)); Oval(d, body, -7, -2 + Math.Sin(time * 8) * 4, 3, 3); }
                if (motion == "wave") Line(d, shade, 4, new Point(10, 9), new Point(17, -1 + Math.Sin(time * 10) * 3));
                // Two small hearts rise 15 units above the head and then jump back down, offset
                // from each other by 7 units of rise.
                if (motion == "heart") for (int i = 0; i < 2; i++) { double yy = -14 - (time * 6 + i * 7) % 15; d.PushTransform(new TranslateTransform(-12 + i * 20, yy)); d.PushTransform(new ScaleTransform(.24, .24)); Path(d, 16161986, "M 0,6 C -14,-4 -10,-14 0,-6 C 10,-14 14,-4 0,6 Z"); d.Pop(); d.Pop(); }
                if (motion == "sleep") { d.PushOpacity(.65); Line(d, 13023732, 1.3, new Point(14, -17), new Point(20, -17)); Line(d, 13023732, 1.3, new Point(20, -17), new Point(14, -11)); Line(d, 13023732, 1.3, new Point(14, -11), new Point(20, -11)); d.Pop(); }
            }
            // Pops rotate, scale and translate, in that order.
            d.Pop(); d.Pop(); d.Pop();
        }

        /// <summary>
        /// Gives a fixed pseudo-random value in [0, 1) for each integer, so each particle or wander
        /// target has the same value on every frame; the long multiply keeps large n from
        /// overflowing, and Seed(3) ≈ 0.958.
        /// </summary>
        private static double Seed(int n) { return ((n * 16807L + 12345) % 65521) / 65521.0; }

        public static void DrawEffects(DrawingContext d, string effect, double w, double h, double time, int count)
        {
            if (effect == "none") return;
            if (effect == "aurora")
            {
                // Three faint bands, each with an opacity and two transforms pushed, which is why
                // each pass pops three times; each band is scaled so its 220-unit path spans the
                // width.
                for (int i = 0; i < 3; i++)
                {
                    d.PushOpacity(.14);
                    Geometry wave = CachedPath("M 0,0 C 80,45 160,-30 240,10 L 240,75 C 160,35 80,100 0,50 Z");
                    d.PushTransform(new TranslateTransform(-20 + Math.Sin(time * .4 + i) * 20, h * (.15 + i * .15))); d.PushTransform(new ScaleTransform(w / 220, .5));
                    d.DrawGeometry(ColorBrush(i == 0 ? 6807738 : i == 1 ? 10849009 : 7651310), null, wave); d.Pop(); d.Pop(); d.Pop();
                }
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // Each particle index gets three independent seeds: horizontal place, lane
                // (starting height and opacity) and rise (size).
                double seed = Seed(i * 7 + 3), lane = Seed(i * 11 + 5), rise = Seed(i * 17 + 8);
                // Particles fall at a speed set by the effect and wrap with a modulo of the
                // height, which Math.Max keeps at 1 or more when the element is empty.
                double x = seed * w, y = (lane * h + time * (effect == "rain" ? 47 : effect == "snow" ? 12 : 17)) % Math.Max(1, h), size = 1.3 + rise * 2.4;
                // Matched by the Pop at the end of the loop, so every branch runs under an opacity
                // between 0.28 and 0.73.
                d.PushOpacity(.28 + lane * .45);
                if (effect == "snow")
                { x += Math.Sin(time + i) * 4; Oval(d, 14938367, x, y, size * .65, size * .65); if (i % 4 == 0) { Line(d, 14938367, .7, new Point(x - 3, y), new Point(x + 3, y)); Line(d, 14938367, .7, new Point(x, y - 3), new Point(x, y + 3)); } }
                else if (effect == "fire" || effect == "sparks")
                { y = h - (lane * h + time * (18 + rise * 15)) % Math.Max(1, h); x += Math.Sin(time * 3 + i) * 5; int c = (i % 3 == 0) ? 16768897 : (i % 3 == 1) ? 16747603 : 15689818; if (effect == "fire") { d.PushTransform(new TranslateTransform(x, y)); d.PushTransform(new ScaleTransform(size / 3, size / 3)); Path(d, c, "M 0,-5 C -5,0 -4,5 0,6 C 5,4 5,1 2,-2 C 2,1 0,1 0,-5 Z"); d.Pop(); d.Pop(); } else Line(d, c, 1.5, new Point(x, y), new Point(x + 3, y + 5)); }
                else if (effect == "hearts")
                { d.PushTransform(new TranslateTransform(x, h - y)); d.PushTransform(new ScaleTransform(size / 8, size / 8)); Path(d, 16295621, "M 0,6 C -14,-4 -10,-14 0,-6 C 10,-14 14,-4 0,6 Z"); d.Pop(); d.Pop(); }
                else if (effect == "stars")
                { d.PushTransform(new TranslateTransform(x, y)); d.PushTransform(new RotateTransform(time * 16 + i)); Path(d, 16770210, "M 0,-4 L 1,-1 L 4,0 L 1,1 L 0,4 L -1,1 L -4,0 L -1,-1 Z"); d.Pop(); d.Pop(); }
                else if (effect == "bubbles") { y = h - y; d.DrawEllipse(null, CachedPen(9558002, .8), new Point(x, y), size + 1, size + 1); }
                else if (effect == "confetti" || effect == "pixels") { int[] cs = { 12890111, 16757454, 12054472, 16373909 }; d.PushTransform(new RotateTransform(effect == "pixels" ? 0 : time * 40 + i, x, y)); d.DrawRoundedRectangle(ColorBrush(cs[i % 4]), null, new Rect(x, y, effect == "pixels" ? 3 : 2.5, effect == "pixels" ? 3 : 5), .4, .4); d.Pop(); }
                else if (effect == "rain") Line(d, 8367835, .8, new Point(x, y), new Point(x - 2, y + 8));
                else if (effect == "leaves") { d.PushTransform(new RotateTransform(time * 26 + i, x, y)); d.DrawEllipse(ColorBrush(i % 2 == 0 ? 13225870 : 14921854), null, new Point(x, y), 2, 4); d.Pop(); }
                else if (effect == "sakura") { for (int p = 0; p < 5; p++) { double a = p * Math.PI * 2 / 5 + time * .3; Oval(d, 16105691, x + Math.Cos(a) * 2, y + Math.Sin(a) * 2, 1.7, 1.5); } }
                else if (effect == "fireflies") { d.PushOpacity(.3 + .7 * (.5 + .5 * Math.Sin(time * 1.5 + i))); Oval(d, 14216605, x + Math.Sin(time + i) * 9, lane * h + Math.Cos(time * .8 + i) * 6, 2, 2); d.Pop(); }
                else if (effect == "comets") { x = (seed * w + time * 20) % Math.Max(1, w); Line(d, 12965375, 1, new Point(x - 9, y - 3), new Point(x, y)); Oval(d, 15922687, x, y, 1.6, 1.6); }
                else if (effect == "clouds" && i < 5) { x = (seed * w + time * 6) % Math.Max(1, w); d.PushOpacity(.25); Oval(d, 14278643, x, lane * h, 13, 5); Oval(d, 14278643, x - 5, lane * h - 3, 6, 5); d.Pop(); }
                // Closes the per-particle opacity, including for cloud indices of 5 and above,
                // which draw nothing.
                d.Pop();
            }
        }
        /// <summary>
        /// Setting the flag first makes any later Refresh return before it could add the Rendering
        /// hook again.
        /// </summary>
        public void Dispose() { disposed = true; StopFrames(); }
    }
}
