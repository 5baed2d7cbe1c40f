/*
 * Checks what the plug-in logs when no usable player runs, and that its info page exists. Each
 * Host sends the logger's output to a StringWriter, so a test compares the logged text directly;
 * the last test reads the embedded resource that InfoAttribute names.
 */
using System.IO;
using System.Reflection;
using System.Text;
using LibStreamOverlay.PluginInterface;
using Xunit;

namespace NowPlaying.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The exact lines the Logger writes, including its level prefix.
        /// </summary>
        const string NotImplemented = "[ERROR] That player is not fully implemented yet, sorry.";
        const string NotFound = "[ERROR] Can't find player, check that it's running.";

        [Fact]
        public void PlayerWithNoImplementationIsNotEnabled()
        {
            using (var host = new Host(PlayerTypes.VLC))
            {
                Assert.False(host.EnableAndStart());
                // Carriage returns are removed so the comparison holds with either newline;
                // exactly these two errors must appear, in this order.
                Assert.Equal($"{NotImplemented}\n{NotFound}\n", host.Log.ToString().Replace("\r", ""));
            }
        }

        [Fact]
        public void StartWithNoPlayerIsFatal()
        {
            using (var host = new Host(PlayerTypes.WinAmp))
            {
                // Start is called without Enable, so no player was ever found.
                host.Plugin.Start();
                Assert.Contains("[FATAL] Can't find current player!", host.Log.ToString());
            }
        }

        [Fact]
        public void CallbackFindsThePlayerOnlyWhenThePlayerChanges()
        {
            using (var host = new Host(PlayerTypes.iTunes))
            {
                var type = typeof(NowPlayingPlugin);
                // A change to a setting other than Player logs nothing; a Player change, even to
                // the same value, searches for the player again.
                host.Plugin.Update(type.GetProperty(nameof(NowPlayingPlugin.MPDUri)), "localhost:1");
                Assert.Equal("", host.Log.ToString());

                host.Plugin.Update(type.GetProperty(nameof(NowPlayingPlugin.Player)), PlayerTypes.iTunes);
                Assert.Contains(NotImplemented, host.Log.ToString());
                Assert.Contains(NotFound, host.Log.ToString());
            }
        }

        [Fact]
        public void InfoPageIsTheEmbeddedResourceTheAttributeNames()
        {
            var info = typeof(NowPlayingPlugin).GetCustomAttribute<InfoAttribute>();
            using (var stream = typeof(NowPlayingPlugin).Assembly.GetManifestResourceStream(info.Resource))
            {
                Assert.NotNull(stream);
                string page = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                Assert.StartsWith("<h1>Music Player Information</h1>", page);
                // The manifest stream must match the text compiled into Properties.Resources.
                Assert.Equal(page, Properties.Resources.PlayerInfo);
            }
        }
    }
}
