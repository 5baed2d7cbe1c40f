/*
 * Media player backed by an MPD server at the configured URI. Find connects and marks the player
 * available when the greeting is accepted. Each Update reads the playback state and, while
 * playing, the current song's tags. On a song change, artwork is looked up asynchronously: from a
 * spotify album URI if the server reports one, otherwise through Last.fm when a key is set.
 */
using System;
using System.Linq;

namespace NowPlaying.Players
{
    class MPDPlayer : MediaPlayer, IDisposable
    {
        private MPDConnection Connection { get; set; } = new MPDConnection();

        public void Dispose()
        {
            Connection.Close();
        }

        public override void Find()
        {
            if (String.IsNullOrEmpty(NowPlayingPlugin.MPDUri))
            {
                Available = false;
                return;
            }

            string uri = NowPlayingPlugin.MPDUri;
            if (!uri.Contains("://"))
                uri = "mpd://" + uri;

            Uri res = new Uri(uri);

            Connection.Connect(res.Host, res.Port);

            Available = Connection.IsValid;
        }

        public override void Update()
        {
            Song song;

            string playing = Connection.Exec("status").Data.FirstOrDefault(f => f.Key == "state").Value;
            // Paused and stopped both count as nothing playing, and the end of the method clears
            // the current song.
            if (playing != "play")
                song = null;
            else
            {
                MPDResponse.CurrentSong nowPlaying = new MPDResponse.CurrentSong(Connection.Exec("currentsong"));
                song = new Song
                {
                    Title = nowPlaying.Title,
                    Album = nowPlaying.Album,
                    Artist = nowPlaying.Artist
                };

                if (CurrentlyPlaying != song)
                {
                    if (!String.IsNullOrEmpty(nowPlaying.X_AlbumUri) && nowPlaying.X_AlbumUri.StartsWith("spotify:"))
                    {
                        song.ArtworkUri = nowPlaying.X_AlbumUri;
                        // The continuation may set CurrentlyPlaying, and so raise SongChanged,
                        // from a thread-pool thread. A failed or canceled lookup still publishes
                        // the song with the raw album URI.
                        Spotify.UpdateArtworkUri(song).ContinueWith(task =>
                        {
                            if (!task.IsCanceled && !task.IsFaulted)
                            {
                                CurrentlyPlaying = task.Result;
                            }
                            else
                            {
                                CurrentlyPlaying = song;
                            }
                        });
                        // Returning skips the final assignment, so only the continuation publishes
                        // the change, with artwork.
                        return;
                    }
                    else if (!String.IsNullOrEmpty(NowPlayingPlugin.LastFMKey))
                    {
                        Scrobbler.GetScrobbleArtwork("http://ws.audioscrobbler.com/2.0/", NowPlayingPlugin.LastFMKey, song).ContinueWith(task =>
                        {
                            if (!task.IsCanceled && !task.IsFaulted)
                            {
                                CurrentlyPlaying = task.Result;
                            }
                            else
                            {
                                CurrentlyPlaying = song;
                            }
                        });
                        return;
                    }
                }
            }

            // Reached when nothing is playing, when the song is unchanged, or when no artwork
            // source applies.
            if (song != CurrentlyPlaying)
                CurrentlyPlaying = song;
        }
    }
}
