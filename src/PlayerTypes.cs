/*
 * Lists six media players as enum values, implicitly numbered zero through five.
 */
namespace NowPlaying
{
    public enum PlayerTypes
    {
        Spotify,
        iTunes,
        WinAmp,
        foobar2000,
        VLC,
        MPD
    }
}
