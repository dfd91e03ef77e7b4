/*
 * Renders catalog previews that exist only as drawing code into PNG contact sheets. Sheets builds
 * one UniformGrid each for companions, effects, travel routes and motions, filling the cells from
 * VisualCatalog. It then hands each grid to Save, which lays the grid out at a fixed pixel size
 * without a window and encodes it. Two private elements draw a route path and a pair of pets
 * directly through NotchVisuals.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static RalveTix.UI;

namespace RalveTix;

internal static class VisualVerification
{
    /// <summary>
    /// The element belongs to no window, so Measure and Arrange must run here by hand to give it a
    /// layout before rendering; at 96 DPI one layout unit is one pixel.
    /// </summary>
    public static void Save(UIElement element, string file, int width, int height)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using (var output = File.Create(file)) encoder.Save(output);
    }

    public static void Sheets(string folder)
    {
        // Each cell stacks a portrait above its catalog name, and UniformGrid divides the fixed
        // capture size equally among the cells.
        var pets = new UniformGrid { Columns = 4, Background = new SolidColorBrush(Color.FromRgb(13, 16, 23)) };
        foreach (var id in VisualCatalog.Pets)
        {
            var item = Stack();
            item.HorizontalAlignment = HorizontalAlignment.Center;
            item.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(new PetPortrait(id));
            var name = Text(VisualCatalog.PetName(id), 11);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            item.Children.Add(name);
            pets.Children.Add(item);
        }
        Save(pets, Path.Combine(folder, "companions.png"), 560, 400);
        var effects = new UniformGrid { Columns = 4, Background = new SolidColorBrush(Color.FromRgb(13, 16, 23)) };
        foreach (var id in VisualCatalog.Effects)
        {
            var item = Stack();
            item.HorizontalAlignment = HorizontalAlignment.Center;
            item.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(new EffectPortrait(id));
            var name = Text(VisualCatalog.EffectName(id), 11);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 6, 0, 0);
            item.Children.Add(name);
            effects.Children.Add(item);
        }
        Save(effects, Path.Combine(folder, "effects.png"), 560, 400);
        var routes = new UniformGrid { Columns = 2, Background = new SolidColorBrush(Color.FromRgb(13, 16, 23)) };
        foreach (var path in VisualCatalog.Travels)
        {
            var item = Stack();
            item.Children.Add(new TravelPortrait(path));
            var name = Text(VisualCatalog.TravelName(path), 10);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            item.Children.Add(name);
            routes.Children.Add(item);
        }
        // Two columns with (count + 1) / 2 rows rounds up, so 9 routes give 5 rows and a height of
        // 550 pixels.
        Save(routes, Path.Combine(folder, "routes.png"), 640, (VisualCatalog.Travels.Length + 1) / 2 * 110);
        var motions = new UniformGrid { Columns = 4, Background = new SolidColorBrush(Color.FromRgb(13, 16, 23)) };
        foreach (var motion in VisualCatalog.Motions)
        {
            var item = Stack();
            item.HorizontalAlignment = HorizontalAlignment.Center;
            item.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(new MotionPortrait(motion));
            var name = Text(VisualCatalog.MotionName(motion), 10);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            item.Children.Add(name);
            motions.Children.Add(item);
        }
        // Four columns with (count + 3) / 4 rows rounds up, so 26 motions give 29 / 4 = 7 rows and
        // a height of 700 pixels.
        Save(motions, Path.Combine(folder, "motions.png"), 560, (VisualCatalog.Motions.Length + 3) / 4 * 100);
    }

    /// <summary>
    /// Draws a route as an 81-point open polyline by sampling TravelPoint at steps of 0.12 from 0
    /// to 9.6, then draws a walking cat at the point given by 2.2.
    /// </summary>
    private sealed class TravelPortrait : FrameworkElement
    {
        private readonly string route;
        public TravelPortrait(string path) { route = path; Width = 270; Height = 68; }
        protected override void OnRender(DrawingContext dc)
        {
            var geometry = new StreamGeometry();
            using (var sg = geometry.Open())
            {
                for (int i = 0; i <= 80; i++)
                {
                    var point = NotchVisuals.TravelPoint(route, 270, 37, i * .12, 6);
                    // The first sample starts an unfilled, open figure, and every later sample is
                    // joined to it by a stroked line.
                    if (i == 0) sg.BeginFigure(point, false, false);
                    else sg.LineTo(point, true, false);
                }
            }
            dc.DrawGeometry(null, new Pen(NotchVisuals.ColorBrush(0x51436D), 1), geometry);
            var p = NotchVisuals.TravelPoint(route, 270, 37, 2.2, 6);
            NotchVisuals.DrawPet(dc, "cat", p.X, p.Y, 27, 2.2, "walk");
        }
    }

    /// <summary>
    /// Draws the same motion twice, at x 29 and 84, with different fifth arguments so each tile
    /// shows two states: "auto" uses 2.2 and 8.2, "blink" uses 0.6 and 4.45, and every other motion
    /// uses 0.6 and 1.7.
    /// </summary>
    private sealed class MotionPortrait : FrameworkElement
    {
        private readonly string motion;
        public MotionPortrait(string value) { motion = value; Width = 115; Height = 50; }
        protected override void OnRender(DrawingContext dc)
        {
            NotchVisuals.DrawAnimatedPet(dc, "cat", 29, 28, 30, motion == "auto" ? 2.2 : .6, motion, 6);
            NotchVisuals.DrawAnimatedPet(dc, "cat", 84, 28, 30, motion == "auto" ? 8.2 : motion == "blink" ? 4.45 : 1.7, motion, 6);
        }
    }
}
