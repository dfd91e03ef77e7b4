/*
 * Picks the Indonesian or English text for the language in the host's preferences, and builds the
 * closed notch's text. Without a running host, as in tests and in the update helper, the default
 * language "id" applies. LyricLine is one time-tagged line that MediaService.ParseLrc fills.
 */
using System;
using System.Globalization;

namespace RalveTix
{
    internal static class L
    {
        static bool English { get { return AppHost.Current != null && AppHost.Current.Store.Data.Settings.Language == "en"; } }
        public static string T(string indonesian, string english) { return English ? english : indonesian; }
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(English ? "en-US" : "id-ID"); } }
        /// <summary>
        /// "clock" always shows the time; "music" keeps a paused track; "auto" shows a track only
        /// while it plays. An empty title falls back to the clock in every mode. The mascot flag
        /// and width add nothing: the closed notch has no mascot glyphs and MarqueeText fits the
        /// text itself.
        /// </summary>
        public static string Compact(Preferences p, bool playing, bool mascot, string title, DateTime now, double width)
        {
            string clock = now.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (p.CompactMode == "clock" || string.IsNullOrWhiteSpace(title)) return clock;
            return p.CompactMode == "music" || playing ? title : clock;
        }
        /// <summary>
        /// MediaService stores its lyrics status in the language of the moment it was set; each
        /// known status is shown again in the current language, and any other text as it is.
        /// </summary>
        static readonly string[][] statuses = {
            new[] { "Mencari lirik…", "Looking for lyrics…" }, new[] { "Lirik sinkron · LRCLIB", "Synced lyrics · LRCLIB" }, new[] { "Lirik · LRCLIB", "Lyrics · LRCLIB" },
            new[] { "Lirik belum tersedia di LRCLIB", "Lyrics are not available on LRCLIB" }, new[] { "Lirik tidak ditemukan atau koneksi terputus", "Lyrics not found or connection unavailable" } };
        public static string MediaStatus(string status)
        {
            foreach (var pair in statuses) if (status == pair[0] || status == pair[1]) return T(pair[0], pair[1]);
            return status ?? "";
        }
    }
    public sealed class LyricLine { public double Seconds; public string Text = ""; }
}
