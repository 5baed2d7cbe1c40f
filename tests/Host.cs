using System;
using System.IO;
using LibStreamOverlay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NowPlaying.Tests
{
    /// <summary>The plug-in joined to the stand-in app as the example host joins it.</summary>
    sealed class Host : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly NowPlayingPlugin Plugin = new NowPlayingPlugin();
        public readonly Socket Socket = new Socket(0);
        bool started;

        public Host(PlayerTypes player, string mpdUri = null, string lastFMKey = null)
        {
            NowPlayingPlugin.Player = player;
            NowPlayingPlugin.MPDUri = mpdUri;
            NowPlayingPlugin.LastFMKey = lastFMKey;
            Plugin.Init(new Application(new Logger(Log), Socket));
        }

        public bool EnableAndStart()
        {
            started = Plugin.Enable();
            if (started)
                Plugin.Start();
            return started;
        }

        /// <summary>An overlay client connected to the socket; reads one JSON line a call.</summary>
        public StreamReader Connect()
        {
            var client = new System.Net.Sockets.TcpClient("127.0.0.1", Socket.Port) { ReceiveTimeout = 20000 };
            return new StreamReader(client.GetStream());
        }

        public void Dispose()
        {
            if (started)
                Plugin.Stop();
            Plugin.Disable();
        }
    }
}
