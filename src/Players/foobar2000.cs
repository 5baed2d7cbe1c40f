/*
 * Reads the now-playing song from the foobar2000 main window title. Update re-parses the title
 * only when it differs from the last one seen, splitting it into artist and title.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NowPlaying.Players
{
    sealed internal class foobar2000 : MediaPlayer
    {
        private IntPtr Handle { get; set; }

        public override void Find()
        {
            // Detect foobar2000 process
            Process[] processes = Process.GetProcessesByName("foobar2000");
            // Only the first matching process is used, and every Process object is disposed after
            // the handle is read.
            Process process = processes.FirstOrDefault();
            if (process != null)
                Handle = process.MainWindowHandle;
            else
                Handle = IntPtr.Zero;
            foreach (Process p in processes)
                p.Dispose();

            // A process without a main window yields a zero handle and counts as not found.
            Available = Handle != IntPtr.Zero;
        }

        private string LastTitle { get; set; }
        public override void Update()
        {
            // Get title from application window title heading
            StringBuilder sb = new StringBuilder(256);
            // The buffer fits at most 255 characters plus the terminator, so longer titles are cut
            // short.
            UnsafeMethods.GetWindowText(Handle, sb, sb.Capacity);

            string title = sb.ToString();
            if (title != LastTitle)
            {
                // A title starting with the program name means no track is shown, so the song is
                // cleared.
                if (title.StartsWith("foobar2000", StringComparison.OrdinalIgnoreCase))
                {
                    if (CurrentlyPlaying != null)
                        CurrentlyPlaying = null;
                }
                else
                {
                    // Format the title nicely, as foobar likes to clutter them always add details
                    string[] values = Regex.Replace(title, @"\s+\[foobar2000.*\]", string.Empty).Split('–');
                    Song song = null;

                    // "Artist – Song [foobar2000]" becomes "Artist – Song" and then artist
                    // "Artist", title "Song". Parts after a second dash are dropped, and a title
                    // without a dash gets no artist.
                    if (values.Length > 1)
                        song = new Song
                        {
                            Artist = values.First().Trim(),
                            Title = values.Skip(1).First().Trim()
                        };
                    else
                        song = new Song
                        {
                            Title = values.First().Trim()
                        };

                    CurrentlyPlaying = song;
                }

                LastTitle = title;
            }
        }
    }
}
