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
            System.Threading.Thread.Sleep(200); // lets the socket's accept thread take the client in
            return new StreamReader(client.GetStream());
        }

        static WebApis.Proxy webApis;

        /// <summary>Sends the web requests through the WebApis stand-in, started once.</summary>
        public static void UseWebApis()
        {
            if (webApis == null)
            {
                webApis = new WebApis.Proxy(0);
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy($"http://127.0.0.1:{webApis.Port}");
            }
        }

        /// <summary>Sets the windows that the user32 stand-in knows, one "class\ttitle" a line.</summary>
        public static void Windows(params string[] lines)
        {
            if (windows == null)
                Environment.SetEnvironmentVariable("USER32_WINDOWS", windows = Path.GetTempFileName());
            File.WriteAllLines(windows, lines);
        }

        static string windows;

        public void Dispose()
        {
            if (started)
                Plugin.Stop();
            Plugin.Disable();
        }
    }
}
