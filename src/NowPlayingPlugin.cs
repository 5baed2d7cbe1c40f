/*
 * Plugin entry point that picks a media player from the settings, checks that it can be found, and
 * forwards each song change to every connected socket client. The host hands over the application
 * interface in Init and builds the player in Enable. Start then runs a background loop that calls
 * the player's Update once per second, and Stop aborts that loop. A player that fails Find is
 * never stored, so the previous one stays in place.
 */
using System;

using LibStreamOverlay;
using LibStreamOverlay.PluginInterface;

namespace NowPlaying
{
    [Plugin(Name = "Now Playing", Description = "Show notifications about the music that's playing on your stream", Path = "/music")]
    [Author(Name = "Sample Author", Email = "author@plugin-author.example", Webpage = "http://plugin-author.example")]
    [Author(Name = "His Twitch Stream", Webpage = "http://twitch.tv/examplestreamer")]
    [Info("Player Information", "NowPlaying.Resources.PlayerInfo.txt", Encoding = InfoAttribute.EncodingType.UTF8, Type = InfoAttribute.FileType.Html)]
    public class NowPlayingPlugin : IPlugin
    {
        internal static IApplicationInterface App { get; private set; }

        /// <summary>
        /// Settings are static so the player classes read them directly. MPDUri is linked to the
        /// player setting having the value MPD.
        /// </summary>
        [Setting(Name = "Music player in use")]
        public static PlayerTypes Player { get; set; }

        [Setting(Name = "MPD Uri", Description = "URI to the remote endpoint where the player is running")]
        [LinkedSetting("Music player in use", Value = PlayerTypes.MPD)]
        public static string MPDUri { get; set; }

        [Setting(Name = "LastFM API-Key", Description = "API Key for downloading artwork from the Last.FM database")]
        public static string LastFMKey { get; set; }

        [SettingCallback]
        public void Update(System.Reflection.PropertyInfo setting, object value)
        {
            // Only a change of player rebuilds the player. The URI is read at the next Find, and
            // the key at each artwork lookup.
            if (setting.Name == "Player")
                UpdatePlayer();
        }

        bool UpdatePlayer()
        {
            MediaPlayer NewPlayer;

            switch (Player)
            {
                case PlayerTypes.Spotify:
                    NewPlayer = new Players.Spotify();
                    break;
                case PlayerTypes.foobar2000:
                    NewPlayer = new Players.foobar2000();
                    break;
                case PlayerTypes.MPD:
                    NewPlayer = new Players.MPDPlayer();
                    break;

                default:
                    {
                        App.Logger.Error("That player is not fully implemented yet, sorry.");

                        // The base player's Find always clears Available, so this branch logs a
                        // second error below and returns false.
                        NewPlayer = new MediaPlayer();
                    }
                    break;
            }

            NewPlayer.Find();
            if (!NewPlayer.Available)
            {
                App.Logger.Error("Can't find player, check that it's running.");
                return false;
            }

            CurrentPlayer = NewPlayer;
            // The broadcast handler is attached to the newly accepted player only.
            CurrentPlayer.SongChanged += (_, e) => App.Socket.Broadcast(e.Song);
            return true;
        }

        internal MediaPlayer CurrentPlayer { get; set; }

        public bool Init(IApplicationInterface Interface)
        {
            App = Interface;

            App.Socket.OnOpened += (_, sock) =>
             {
                 // Clients that connect while nothing is playing get no initial message and wait
                 // for the next broadcast.
                 if (CurrentPlayer != null && CurrentPlayer.CurrentlyPlaying != null)
                 {
                     sock.Client.SendJSON(CurrentPlayer.CurrentlyPlaying);
                 }
             };

            return true;
        }

        public void Disable()
        {
            CurrentPlayer = null;
        }

        public bool Enable()
        {
            return UpdatePlayer();
        }

        System.Threading.Thread UpdateThread { get; set; }
        public void Start()
        {
            if (CurrentPlayer == null || !CurrentPlayer.Available)
            {
                App.Logger.Fatal("Can't find current player!");
                return;
            }

            // Each iteration reads CurrentPlayer afresh, so a player swapped in by the setting
            // callback is polled from the next tick on.
            UpdateThread = new System.Threading.Thread(() =>
             {
                 while (true)
                 {
                     CurrentPlayer.Update();

                     System.Threading.Thread.Sleep(1000);
                 }
             });
            UpdateThread.Start();
        }

        public void Stop()
        {
            UpdateThread.Abort();
        }
    }
}
