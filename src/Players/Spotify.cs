/*
 * Detects the desktop player's current track by polling its main window title and turns each new
 * title into a song record. Find locates the window and must run before Update, which reads the
 * title through that handle. When the title changes, Update clears the current song if the title
 * is just the player's name, as shown while paused. Otherwise it starts a search whose result
 * becomes CurrentlyPlaying, taking the first track hit and then fetching its thumbnail; with no
 * hit, the title is split into artist and song.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NowPlaying.Players
{
    internal sealed class Spotify : MediaPlayer
    {
        /// <summary>
        /// Window handle found by Find; zero when the player's window is not open.
        /// </summary>
        private IntPtr Handle { get; set; }
        /// <summary>
        /// Title seen on the previous Update, so each distinct title is handled once.
        /// </summary>
        private string LastTitle { get; set; }

        public override void Find()
        {
            Handle = UnsafeMethods.FindWindow("SpotifyMainWindow", null);
            Available = Handle != IntPtr.Zero;
        }

        public override void Update()
        {
            string title;

            // Retrieves the window title
            var sb = new System.Text.StringBuilder(256);
            UnsafeMethods.GetWindowText(Handle, sb, sb.Capacity);
            title = sb.ToString();

            if (title != LastTitle)
            {
                if (title == "Spotify")
                {
                    // Resets the song info if we're paused (done specifically in case someone is paused and leaves the song playing)
                    if (CurrentlyPlaying != null) CurrentlyPlaying = null;
                }
                else downloadJson(title).ContinueWith(task =>
                {
                    var result = task.Result;
                    if (result != CurrentlyPlaying) CurrentlyPlaying = result;
                });

                // Recorded at once, before the lookup finishes, so later polls with the same title
                // start no second request.
                LastTitle = title;
            }
        }

        /// <summary>
        /// Returns the first search hit with its thumbnail, or a song built by splitting the title
        /// when the search gives nothing.
        /// </summary>
        private async Task<Song> downloadJson(string title)
        {
            using (var wc = new WebClient())
            {
                var song = await wc.OpenReadTaskAsync(
                    String.Format(CultureInfo.InvariantCulture,
                    @"http://ws.spotify.com/search/1/track.json?q={0}", 
                    System.Web.HttpUtility.UrlEncode(title))).ContinueWith<Song>(task =>
                {
                    // A failed or cancelled request yields null, which sends control to the
                    // title-split fallback below.
                    if (task.IsFaulted || task.IsCanceled) return null;

                    using (var sr = new StreamReader(task.Result))
                    using (var reader = new JsonTextReader(sr))
                    {
                        var serializer    = new JsonSerializer();
                        dynamic deserialized = serializer.Deserialize(reader);
                        if (deserialized != null && deserialized.tracks != null && deserialized.tracks.Count > 0)
                        {
                            var track = deserialized.tracks[0];
                            // ArtworkUri holds the album link for now; UpdateArtworkUri later
                            // replaces it with a thumbnail URL.
                            return new Song
                            {
                                Title      = (string)track.name.Value, 
                                ArtworkUri = (string)track.album.href.Value, 
                                Album      = (string)track.album.name.Value, 
                                Artist     = (string)track.artists[0].name.Value
                            };
                        }
                        return null;
                    }
                });

                if (song == null)
                {
                    // Only the first dash separates artist from song: "Artist - Song - Remix"
                    // gives artist "Artist" and title "Song - Remix", and a title with no dash
                    // becomes the artist with an empty title.
                    var split = title.Split('-');
                    return new Song
                    {
                        Artist = split.First().Trim(),
                        Title = String.Join("-", split.Skip(1)).Trim()
                    };
                }

                // A song equal to the current one skips the artwork request.
                if (song == CurrentlyPlaying) return song;

                return await UpdateArtworkUri(song);
            }
        }

        /// <summary>
        /// Sends the song's album link to the embed endpoint and writes the returned thumbnail_url
        /// into ArtworkUri on the same object it returns.
        /// </summary>
        public static async Task<Song> UpdateArtworkUri(Song song)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Accept]    = "application/json";
                wc.Headers[HttpRequestHeader.UserAgent] = "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; rv:11.0) like Gecko";

                var response = await wc.DownloadStringTaskAsync(
                    String.Format(CultureInfo.InvariantCulture,
                        @"https://embed.spotify.com/oembed/?url={0}",
                        song.ArtworkUri)).ContinueWith<string>(task =>
                {
                    // On failure the continuation returns null, so ArtworkUri ends up null.
                    if (task.IsFaulted ||
                        task.IsCanceled)
                        return null;

                    using (var sr           = new StringReader(task.Result))
                    using (var reader       = new JsonTextReader(sr))
                    {
                        var serializer = new JsonSerializer();
                        dynamic deserialized = serializer.Deserialize(reader);
                        return (string)deserialized.thumbnail_url.Value;
                    }
                });
                song.ArtworkUri = response;

                return song;
            }
        }
    }
}
