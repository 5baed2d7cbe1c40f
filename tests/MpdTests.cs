/*
 * Runs the MPD tests against a real mpd, which an xUnit class fixture starts on a free loopback
 * port with its own temporary directory, and kills and deletes once the class is done. Tests
 * either join the plug-in to it through Host and read the JSON lines broadcast to an overlay
 * client, or send commands straight through Mpd.Exec. Every test's constructor first sends "play".
 * The artwork tests route web requests through the WebApis proxy, and one of them replaces mpd
 * with a scripted peer that reports one fixed song.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NowPlaying.Players;
using Xunit;

namespace NowPlaying.Tests
{
    /// <summary>A real mpd started by example/start-mpd.sh on its own port and data.</summary>
    public sealed class Mpd : IDisposable
    {
        /// <summary>
        /// A fresh directory for each fixture, so this mpd's configuration and data clash with no
        /// other run.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "nowplaying-mpd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Port 0 lets the operating system choose an unused port, which is released again before
        /// mpd is started on it.
        /// </summary>
        public readonly int Port = FreePort();

        /// <summary>
        /// Climbs four levels from the test binaries to example/start-mpd.sh and passes it the
        /// directory and the port; Run asserts exit code 0, so a failing script fails the whole
        /// fixture.
        /// </summary>
        public Mpd() { Run("bash", $"{AppDomain.CurrentDomain.BaseDirectory}/../../../../example/start-mpd.sh {Dir} {Port}"); }

        public void Dispose()
        {
            // Stops mpd by its configuration file before the directory holding that file is
            // deleted.
            Run("mpd", $"--kill {Dir}/mpd.conf");
            Directory.Delete(Dir, true);
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Opens a new connection for each command and closes it in finally, even when Exec throws.
        /// </summary>
        internal MPDResponse Exec(string command, params string[] args)
        {
            var connection = new MPDConnection();
            connection.Connect("127.0.0.1", Port);
            try { return connection.Exec(command, args); }
            finally { connection.Close(); }
        }
    }

    public class MpdTests : IClassFixture<Mpd>
    {
        static readonly string[] Songs =
        {
            "{\"Title\":\"Quiet Morning\",\"Album\":\"Empty Rooms\",\"Artist\":\"Silence Band\",\"ArtworkUri\":null}",
            "{\"Title\":\"Pause Between\",\"Album\":\"Zero Samples\",\"Artist\":\"Null Output\",\"ArtworkUri\":null}",
            "{\"Title\":\"Rest\",\"Album\":\"Four Minutes\",\"Artist\":\"Tacet Ensamble\",\"ArtworkUri\":null}",
        };

        readonly Mpd mpd;

        public MpdTests(Mpd mpd)
        {
            this.mpd = mpd;
            mpd.Exec("play");
        }

        [Fact]
        public void EachTrackChangeIsBroadcastAndNewClientsGetTheCurrentSong()
        {
            using (var host = new Host(PlayerTypes.MPD, $"localhost:{mpd.Port}"))
            {
                var client = host.Connect();
                Assert.True(host.EnableAndStart());
                // The first line is whatever mpd plays now, and IndexOf gives -1 for any line not
                // in Songs; the next broadcast must be the following entry in Songs, wrapping
                // around, e.g. first 2 gives (2 + 1) % 3 = 0, so Songs must be in playlist order.
                int first = Array.IndexOf(Songs, client.ReadLine());
                Assert.NotEqual(-1, first);
                string next = client.ReadLine();
                Assert.Equal(Songs[(first + 1) % Songs.Length], next);

                // A client that connects later gets the current song at once, without waiting for
                // a change.
                Assert.Equal(next, host.Connect().ReadLine());

                mpd.Exec("pause", "1");
                // Pausing broadcasts the JSON literal null rather than a song.
                Assert.Equal("null", client.ReadLine());
            }
        }

        [Fact]
        public void WithALastFMKeyEverySongGetsItsArtwork()
        {
            Host.UseWebApis();
            using (var host = new Host(PlayerTypes.MPD, $"localhost:{mpd.Port}", "test-key"))
            {
                var client = host.Connect();
                Assert.True(host.EnableAndStart());
                for (int i = 0; i < 3; i++)
                    Assert.Matches("\"ArtworkUri\":\"https://images.example/lastfm/64s/[a-z-]+.png\"}$", client.ReadLine());
            }

            var unknown = new Song { Title = "A Song", Artist = "Nobody Known", Album = "Unheard" };
            // Calls Scrobbler directly: an artist and album not in the catalogue give a null
            // ArtworkUri instead of an exception.
            Assert.Null(Scrobbler.GetScrobbleArtwork("http://ws.audioscrobbler.com/2.0/", "test-key", unknown).Result.ArtworkUri);
        }

        [Fact]
        public void RefusedCommandGivesTheError()
        {
            // Index 99 is past the playlist, so mpd answers with an ACK of error 2 (bad argument),
            // which MPDResponse splits into ErrorID, Command and Message.
            MPDResponse response = mpd.Exec("play", "99");
            Assert.True(response.IsError);
            Assert.Equal(2, response.ErrorID);
            Assert.Equal("play", response.Command);
            Assert.Equal("Bad song index", response.Message);
        }

        [Fact]
        public void SpotifyAlbumGetsItsArtworkFromTheEmbedService()
        {
            Host.UseWebApis();
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            new Thread(() =>
            {
                while (true)
                    using (var connection = peer.AcceptTcpClient())
                    using (var reader = new StreamReader(connection.GetStream()))
                    using (var writer = new StreamWriter(connection.GetStream()) { NewLine = "\n", AutoFlush = true })
                    {
                        writer.WriteLine("OK MPD 0.23.0");
                        for (string command; (command = reader.ReadLine()) != null;)
                            writer.WriteLine(command == "status" ? "state: play\nOK" :
                                "Title: Quiet Morning\nArtist: The Silence Band\nAlbum: Empty Rooms\nX-AlbumUri: spotify:album:3mptyR00ms\nOK");
                    }
            }) { IsBackground = true }.Start();

            // The host is pointed at the scripted peer's port, not at the fixture's mpd.
            using (var host = new Host(PlayerTypes.MPD, $"localhost:{((IPEndPoint)peer.LocalEndpoint).Port}", "test-key"))
            {
                var client = host.Connect();
                Assert.True(host.EnableAndStart());
                Assert.Equal("{\"Title\":\"Quiet Morning\",\"Album\":\"Empty Rooms\",\"Artist\":\"The Silence Band\"," +
                    "\"ArtworkUri\":\"https://images.example/spotify/empty-rooms-300.jpg\"}", client.ReadLine());
            }
        }
    }
}
