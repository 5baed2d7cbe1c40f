/*
 * Defines a song compared by title, artist and album, the event payload that carries it, and a
 * base player that reports the current song. Subclasses override Find to set Available and Update
 * to assign CurrentlyPlaying. The CurrentlyPlaying setter raises SongChanged only when the new
 * song differs in those three fields, so listeners see each change once.
 */
using System;

namespace NowPlaying
{
    public class Song
    {
        public string Title { get; set; }
        public string Album { get; set; }
        public string Artist { get; set; }
        public string ArtworkUri { get; set; }

        /// <summary>
        /// Null-aware equality: two nulls are equal. When only a is null, the comparison is handed
        /// to b, so a null song and a non-null song are unequal.
        /// </summary>
        public static bool operator ==(Song a, Song b)
        {
            if (ReferenceEquals(a, b))
                return true;
            else if (ReferenceEquals(a, null))
                return b.Equals(a);
            else
                return a.Equals(b);
        }

        public static bool operator !=(Song a, Song b)
        {
            return !(a == b);
        }

        /// <summary>
        /// ArtworkUri is left out, so a song that later gains artwork still equals its earlier
        /// copy.
        /// </summary>
        public override bool Equals(object obj)
        {
            Song other = obj as Song;
            if (other == null)
                return false;

            return Title == other.Title && Artist == other.Artist && Album == other.Album;
        }

        public bool Equals(Song other)
        {
            if (other == null)
                return false;

            return Title == other.Title && Artist == other.Artist && Album == other.Album;
        }

        public override int GetHashCode()
        {
            return Title.GetHashCode() ^ Artist.GetHashCode() ^ Album.GetHashCode();
        }
    }

    public class SongEventArgs : EventArgs
    {
        public Song Song { get; private set; }
        public SongEventArgs(Song s) { Song = s; }
    }

    public class MediaPlayer
    {
        public bool Available { get; protected set; } = false;

        private Song _currentSong;
        public Song CurrentlyPlaying
        {
            get { return _currentSong; }
            protected set
            {
                // Uses the overloaded operator, so replacing a song with an equal one that only
                // adds artwork raises no event. Going from null to null is no change either.
                if (_currentSong != value)
                {
                    _currentSong = value;
                    if (SongChanged != null)
                        SongChanged(this, new SongEventArgs(_currentSong));
                }
            }
        }

        public event EventHandler<SongEventArgs> SongChanged;

        /// <summary>
        /// The base player never reports itself as available, so the plugin rejects any player left
        /// on this default.
        /// </summary>
        public virtual void Find() { Available = false; }
        public virtual void Update()
        {
        }
    }
}
