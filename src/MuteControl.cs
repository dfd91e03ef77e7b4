/*
 * Wraps a single button that shows and toggles device-audio mute. The owner passes in the click
 * action, then calls Refresh with the current muted and availability flags. Refresh rebuilds the
 * icon, label, colors, tooltip and accessible name only when either flag has changed.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RalveTix
{
    // Expanded-header audio control with one stable toggle.
    internal sealed class MuteControl : Border
    {
        public readonly Button Toggle;
        /// <summary>
        /// Nullable, so the first Refresh never matches and always builds the content.
        /// </summary>
        private bool? last;
        private bool available;
        public bool IsMuted { get; private set; }
        public MuteControl(Action action)
        {
            Toggle = UI.Button("", action, false, double.NaN);
            Toggle.MinWidth = 98;
            Toggle.Padding = new Thickness(10, 8, 10, 8);
            Child = Toggle;
        }
        public void Refresh(bool muted, bool enabled)
        {
            // Skipping unchanged states lets callers invoke Refresh repeatedly without recreating
            // the visual tree each time.
            if (last == muted && available == enabled) return;
            last = muted; available = enabled; IsMuted = muted; Toggle.IsEnabled = enabled;
            Brush icon = muted ? NotchVisuals.ColorBrush(0xC1B2FF) : UI.White;
            StackPanel stack = UI.Stack(true);
            // Classic horn plus either waves or a cross, so mute/unmute is readable without color.
            GeometryGroup horn = new GeometryGroup();
            horn.Children.Add(Geometry.Parse("M 1,6 L 4,6 L 8,2 L 8,14 L 4,10 L 1,10 Z"));
            Grid art = new Grid { Width = 18, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            art.Children.Add(new Path { Data = horn, Fill = icon });
            art.Children.Add(new Path { Data = Geometry.Parse(muted ? "M 11,5 L 16,11 M 16,5 L 11,11" : "M 11,5 C 14,7 14,9 11,11 M 14,2 C 20,6 20,10 14,14"), Stroke = icon, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            stack.Children.Add(art);
            // The label names the action a click performs, not the current state, so a muted
            // control reads Unmute.
            TextBlock label = UI.Text(muted ? L.T("Bersuara", "Unmute") : L.T("Bisukan", "Mute"), 12, icon);
            label.Margin = new Thickness(6, 0, 0, 0);
            stack.Children.Add(label);
            Toggle.Content = stack;
            Toggle.Background = NotchVisuals.ColorBrush(muted ? 0x322944 : 0x24242D);
            Toggle.ToolTip = enabled ? (muted ? L.T("Aktifkan kembali audio perangkat", "Unmute device audio") : L.T("Bisukan audio perangkat", "Mute device audio")) : L.T("Perangkat audio belum tersedia", "Audio device unavailable");
            // Screen readers get the tooltip text, which also reports when the device is
            // unavailable.
            AutomationProperties.SetName(Toggle, Toggle.ToolTip.ToString());
        }
    }
}
