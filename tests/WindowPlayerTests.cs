using Xunit;

namespace NowPlaying.Tests
{
    public class WindowPlayerTests
    {
        [Fact]
        public void SpotifyBroadcastsTheSongWithArtworkThenNullWhenPaused()
        {
            Host.UseWebApis();
            Host.Windows("SpotifyMainWindow\tThe Silence Band - Quiet Morning");
            using (var host = new Host(PlayerTypes.Spotify))
            {
                var client = host.Connect();
                Assert.True(host.EnableAndStart());
                // A title "Artist - Title" that matches a catalogue track gives its album and the
                // Spotify artwork.
                Assert.Equal("{\"Title\":\"Quiet Morning\",\"Album\":\"Empty Rooms\",\"Artist\":\"The Silence Band\"," +
                    "\"ArtworkUri\":\"https://images.example/spotify/empty-rooms-300.jpg\"}", client.ReadLine());

                // A title of just "Spotify" counts as paused, so null is broadcast.
                Host.Windows("SpotifyMainWindow\tSpotify");
                Assert.Equal("null", client.ReadLine());
            }
        }

        [Fact]
        public void SpotifyTitleWithNoHitIsSplitAtTheFirstDash()
        {
            Host.UseWebApis();
            // Only the SpotifyMainWindow class is read; with no search hit the title is split at
            // the first " - ", so the rest, dash included, stays in the title and album and
            // artwork stay null.
            Host.Windows("OtherWindow\tThe Silence Band - Quiet Morning", "SpotifyMainWindow\tNobody Known - A Song - Remix");
            using (var host = new Host(PlayerTypes.Spotify))
            {
                var client = host.Connect();
                Assert.True(host.EnableAndStart());
                Assert.Equal("{\"Title\":\"A Song - Remix\",\"Album\":null,\"Artist\":\"Nobody Known\",\"ArtworkUri\":null}", client.ReadLine());
            }
        }

        [Fact]
        public void Foobar2000ReadsArtistAndTitleAndClearsTheSongWhenStopped()
        {
            // An en dash separates artist and title, and the trailing "[foobar2000 v1.3.8]" must
            // not end up in the title.
            Host.Windows("foobar2000\tTacet Ensemble – Rest [foobar2000 v1.3.8]");
            var player = new Players.foobar2000();
            typeof(Players.foobar2000).GetProperty("Handle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(player, UnsafeMethods.FindWindow("foobar2000", null));

            player.Update();
            Assert.Equal("Tacet Ensemble", player.CurrentlyPlaying.Artist);
            Assert.Equal("Rest", player.CurrentlyPlaying.Title);

            // A title without artist and song counts as stopped, so CurrentlyPlaying becomes null.
            Host.Windows("foobar2000\tfoobar2000 v1.3.8");
            player.Update();
            Assert.Null(player.CurrentlyPlaying);

            player.Find(); // no foobar2000 process runs: the handle found before is gone
            Assert.False(player.Available);
        }
    }
}
