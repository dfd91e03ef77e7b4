/*
 * Follows the current Windows media session and keeps a snapshot of its track, playback state,
 * artwork and lyrics for listeners of Changed. Start gets the session manager, and Bind attaches
 * to whichever session is current, binding again whenever the current session changes. Session
 * events lead to RefreshTrack or RefreshPlayback, and each of these ends in Raise. A shared
 * version counter stamps every track load, so metadata, artwork or lyrics that arrive after a
 * newer load began are dropped. Await turns Windows Runtime async operations into Tasks, and
 * ParseLrc turns time-tagged lyric text into a sorted list of lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RalveTix
{
    internal sealed class MediaService : IDisposable
    {
        /// <summary>
        /// A single static client is shared by every instance, and each lyrics request is limited
        /// to 12 seconds.
        /// </summary>
        static HttpClient http = CreateHttp();
        GlobalSystemMediaTransportControlsSessionManager manager;
        GlobalSystemMediaTransportControlsSession session;
        public string Title = L.T("Belum ada musik", "No music playing"), Artist = L.T("Putar Spotify, YouTube, atau pemutar musik", "Play Spotify, YouTube, or your music player"), Album = "", Error = "", LyricsStatus = "";
        public bool Playing, Available;
        public ImageSource Artwork;
        public TimeSpan Duration, Position;
        public List<LyricLine> Lyrics = new List<LyricLine>();
        public string PlainLyrics = "";
        /// <summary>
        /// Holds the UTC time at which Position was last read, so CurrentPosition can add the time
        /// that has passed since then.
        /// </summary>
        DateTime positionAt;
        /// <summary>
        /// Goes up on every track refresh and whenever the session disappears. Async work captures
        /// the value first and compares it after each await to detect a newer load.
        /// </summary>
        int version;
        bool disposed;
        event Action changedHandlers;
        public string DisplayTitle => Available ? Title : L.T("Belum ada musik", "No music playing");
        public string DisplayArtist => Available ? Artist : L.T("Putar Spotify, YouTube, atau pemutar musik", "Play Spotify, YouTube, or your music player");
        public string DisplayLyricsStatus => L.MediaStatus(LyricsStatus);
        /// <summary>
        /// The accessors wrap a private event field so that Raise can invoke the handlers directly.
        /// </summary>
        public event Action Changed { add { changedHandlers += value; } remove { changedHandlers -= value; } }
        static HttpClient CreateHttp()
        {
            var h = new HttpClient {
                Timeout = TimeSpan.FromSeconds(12)
            };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("RalveTix/1.2");
            return h;
        }
        /// <summary>
        /// The Completed callback settles the task. A Canceled status gives a cancelled task, and a
        /// failure from GetResults becomes the task's exception. The operation is closed in every
        /// case, and any error from Close is ignored.
        /// </summary>
        public static Task<T> Await<T>(IAsyncOperation<T> op)
        {
            var t = new TaskCompletionSource<T>();
            op.Completed = delegate (IAsyncOperation<T> o, AsyncStatus s) {
                try {
                    if(s == AsyncStatus.Canceled) t.TrySetCanceled();
                    else t.TrySetResult(o.GetResults());
                }
                catch(Exception ex) {
                    t.TrySetException(ex);
                }
                finally {
                    try {
                        o.Close();
                    }
                    catch {}
                }
            };
            return t.Task;
        }
        public async Task Start()
        {
            try {
                // If any step here fails, Error is set, the exception is logged and listeners are
                // notified. Available stays false.
                manager = await Await(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
                manager.CurrentSessionChanged += SessionChanged;
                Bind();
            }
            catch(Exception ex) {
                Error = L.T("Sesi media Windows tidak tersedia", "Windows media session unavailable");
                AppHost.Current.Store.Log(ex);
                Raise();
            }
        }
        void SessionChanged(GlobalSystemMediaTransportControlsSessionManager m, CurrentSessionChangedEventArgs e)
        {
            AppHost.Current.UI(Bind);
        }
        void Bind()
        {
            // After Dispose this does nothing. The old session's handlers are removed first so
            // that the previous player stops driving refreshes and handlers don't pile up.
            if(disposed) return;
            if(session != null) {
                session.MediaPropertiesChanged -= PropertiesChanged;
                session.PlaybackInfoChanged -= PlaybackChanged;
                session.TimelinePropertiesChanged -= TimelineChanged;
            }
            session = manager.GetCurrentSession();
            Available = session != null;
            if(session == null) {
                // Raising version makes any pending track or lyrics load for the old session
                // discard its result.
                version++;
                Title = L.T("Belum ada musik", "No music playing");
                Artist = L.T("Putar Spotify, YouTube, atau pemutar musik", "Play Spotify, YouTube, or your music player");
                Album = "";
                LyricsStatus = "";
                Playing = false;
                Artwork = null;
                Lyrics.Clear();
                PlainLyrics = "";
                Raise();
                return;
            }
            session.MediaPropertiesChanged += PropertiesChanged;
            session.PlaybackInfoChanged += PlaybackChanged;
            session.TimelinePropertiesChanged += TimelineChanged;
            // RefreshPlayback runs first and synchronously. RefreshTrack is async void and returns
            // to the caller at its first await.
            RefreshPlayback();
            RefreshTrack();
        }
        void PropertiesChanged(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs e)
        {
            AppHost.Current.UI(RefreshTrack);
        }
        void PlaybackChanged(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs e)
        {
            AppHost.Current.UI(RefreshPlayback);
        }
        void TimelineChanged(GlobalSystemMediaTransportControlsSession s, TimelinePropertiesChangedEventArgs e)
        {
            AppHost.Current.UI(RefreshPlayback);
        }
        async void RefreshTrack()
        {
            var activeSession = session;
            // The session and the new version number are captured before any await, so this load
            // stays tied to the session it started on.
            var v = ++version;
            if(activeSession == null) return;
            try {
                var props = await Await(activeSession.TryGetMediaPropertiesAsync());
                // A newer load or a disposal while properties were being fetched makes this load
                // give up without touching any state.
                if(v != version || disposed) return;
                Title = props.Title ?? "";
                Artist = props.Artist ?? "";
                Album = props.AlbumTitle ?? "";
                Artwork = null;
                Lyrics.Clear();
                PlainLyrics = "";
                LyricsStatus = "";
                RefreshPlayback();
                // An unreadable thumbnail is logged and leaves no artwork; the track and its lyrics
                // still load.
                if(props.Thumbnail != null) try {
                    using(var stream = await Await(props.Thumbnail.OpenReadAsync())) {
                        // At most 4 MiB is read. A 6 MiB thumbnail would load only its first
                        // 4,194,304 bytes, and the cap also keeps the cast to uint in range.
                        uint size = (uint) Math.Min(stream.Size, 4 * 1024 * 1024);
                        using(var reader = new DataReader(stream)) {
                            await Await(reader.LoadAsync(size));
                            var bytes = new byte[size];
                            reader.ReadBytes(bytes);
                            using(var memory = new MemoryStream(bytes)) {
                                var image = new BitmapImage();
                                image.BeginInit();
                                // OnLoad decodes the whole image inside EndInit, so the memory
                                // stream can be disposed afterwards. Freeze makes the bitmap
                                // usable from other threads. DecodePixelWidth decodes the image at
                                // 160 pixels wide.
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.DecodePixelWidth = 160;
                                image.StreamSource = memory;
                                image.EndInit();
                                image.Freeze();
                                // The artwork is kept only if no newer load started while the
                                // thumbnail was being read.
                                if(v == version) Artwork = image;
                            }
                        }
                    }
                }
                catch(Exception ex) {
                    AppHost.Current.Store.Log(ex);
                }
                Raise();
                // Lyrics are fetched only when the setting is on. EnableLyrics can fetch them
                // later for the same track.
                if(AppHost.Current.Store.Data.Settings.LyricsEnabled)
                    await LoadLyrics(v);
            }
            catch(Exception ex) {
                AppHost.Current.Store.Log(ex);
            }
        }
        void RefreshPlayback()
        {
            try {
                // Any failure reading playback or timeline data is swallowed, and the previous
                // values remain.
                if(session == null) return;
                var info = session.GetPlaybackInfo();
                Playing = info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                var timeline = session.GetTimelineProperties();
                Duration = timeline.EndTime - timeline.StartTime;
                Position = timeline.Position;
                positionAt = DateTime.UtcNow;
                Raise();
            }
            catch {}
        }
        public TimeSpan CurrentPosition
        {
            get {
                // While playing, the elapsed time is added: a Position of 30 s read 2.5 s ago
                // gives 32.5 s. The result is then clamped to zero and, when Duration is positive,
                // to Duration. While paused, Position is returned as it is.
                var p = Position + (Playing ? DateTime.UtcNow - positionAt : TimeSpan.Zero);
                if(p < TimeSpan.Zero) return TimeSpan.Zero;
                return Duration > TimeSpan.Zero && p > Duration ? Duration : p;
            }
        }
        public async void Control(string action)
        {
            var activeSession = session;
            if(activeSession == null) return;
            try {
                // "play" toggles play and pause, "next" skips forward, and any other string skips
                // to the previous track.
                if(action == "play") await Await(activeSession.TryTogglePlayPauseAsync());
                else if(action == "next") await Await(activeSession.TrySkipNextAsync());
                else await Await(activeSession.TrySkipPreviousAsync());
                RefreshPlayback();
            }
            catch(Exception ex) { AppHost.Current.Store.Log(ex); }
        }
        public async void Seek(double seconds)
        {
            var activeSession = session;
            if(activeSession == null) return;
            try {
                // The request is clamped to the range 0 to Duration: 500 s with a 240 s track
                // becomes 240 s, and a negative value becomes 0. When Duration is zero, every seek
                // goes to 0. The API expects the position in ticks.
                var position = TimeSpan.FromSeconds(Math.Max(0, Math.Min(seconds, Duration.TotalSeconds)));
                await Await(activeSession.TryChangePlaybackPositionAsync(position.Ticks));
                RefreshPlayback();
            }
            catch {}
        }
        public async Task EnableLyrics()
        {
            // The current version is reused without being raised, so a track change during the
            // fetch still discards the result.
            await LoadLyrics(version);
        }
        async Task LoadLyrics(int v)
        {
            // Nothing is fetched without a bound session and a non-blank title.
            if(!Available || string.IsNullOrWhiteSpace(Title)) return;
            LyricsStatus = L.T("Mencari lirik…", "Looking for lyrics…");
            Raise();
            // Title and Artist are copied before the await so the request matches the track it was
            // started for.
            string title = Title, artist = Artist;
            try {
                string url = "https://lrclib.net/api/get?track_name=" +
                    Uri.EscapeDataString(title) +
                    "&artist_name=" + Uri.EscapeDataString(artist);
                // Duration is sent only when it is over one second, rounded to whole seconds in
                // invariant format: 213.6 s is sent as 214.
                if(Duration.TotalSeconds > 1) url += "&duration=" + Math.Round(Duration.TotalSeconds).ToString(CultureInfo.InvariantCulture);
                string j = await http.GetStringAsync(url);
                if(v != version || disposed) return;
                var s = new System.Web.Script.Serialization.JavaScriptSerializer();
                var d = s.Deserialize<Dictionary<string, object>>(j);
                object plain, synced;
                d.TryGetValue("plainLyrics", out plain);
                d.TryGetValue("syncedLyrics", out synced);
                PlainLyrics = plain as string ?? "";
                // A new list replaces Lyrics instead of the old one being cleared in place.
                Lyrics = ParseLrc(synced as string ?? "");
                // Synced lyrics take priority over plain text, and plain text takes priority over
                // the not-available message.
                LyricsStatus = Lyrics.Count > 0 ? L.T("Lirik sinkron · LRCLIB", "Synced lyrics · LRCLIB") : PlainLyrics.Length > 0 ? L.T("Lirik · LRCLIB", "Lyrics · LRCLIB") : L.T("Lirik belum tersedia di LRCLIB", "Lyrics are not available on LRCLIB");
            }
            catch {
                // Any failure, such as a non-success HTTP status from GetStringAsync, a timeout or
                // unreadable JSON, ends in the not-found status, but only for a load that is still
                // current.
                if(v == version) LyricsStatus = L.T("Lirik tidak ditemukan atau koneksi terputus", "Lyrics not found or connection unavailable");
            }
            if(v == version) Raise();
        }
        /// <summary>
        /// Every tag of the form [m:ss] or [m:ss.xx] on a line creates an entry holding that line's
        /// text with all bracketed tags removed. "[00:12.50][01:03]Hi" gives "Hi" at 12.5 s and
        /// again at 63 s. Lines without such a tag, like [ar:...], are skipped. The result is
        /// sorted by time.
        /// </summary>
        public static List<LyricLine> ParseLrc(string text)
        {
            var list = new List<LyricLine>();
            foreach(var line in text.Split('\n')) {
                var matches = Regex.Matches(line, @"\[(\d+):(\d+(?:\.\d+)?)\]");
                if(matches.Count == 0) continue;
                string lyric = Regex.Replace(line, @"\[[^\]]*\]", "").Trim();
                foreach(Match m in matches)
                    list.Add(new LyricLine {
                        Seconds = int.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), Text = lyric
                    });
            }
            return list.OrderBy(x => x.Seconds).ToList();
        }
        void Raise()
        {
            // Once disposed, late async work no longer reaches the listeners.
            if(!disposed && changedHandlers != null) changedHandlers();
        }
        public void Dispose()
        {
            // Setting disposed first makes pending refreshes and lyric loads stop at their next
            // check. The shared HttpClient is left open.
            disposed = true;
            if(manager != null) manager.CurrentSessionChanged -= SessionChanged;
            if(session != null) {
                session.MediaPropertiesChanged -= PropertiesChanged;
                session.PlaybackInfoChanged -= PlaybackChanged;
                session.TimelinePropertiesChanged -= TimelineChanged;
            }
        }
    }
}
