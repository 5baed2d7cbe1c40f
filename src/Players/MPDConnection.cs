/*
 * Client for the MPD text protocol over TCP. Connect opens the socket and checks the greeting
 * line. Exec sends one command with its arguments and collects the reply's key/value lines until
 * the closing OK or an ACK error line. MPDResponse holds the result, and CurrentSong adds named
 * accessors for song tags. Exec does nothing until Connect has succeeded, and it reopens the
 * socket if it has dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NowPlaying.Players
{
    class MPDResponse
    {
        /// <summary>
        /// Wraps a plain response from the currentsong command. Each tag lookup takes the first
        /// matching key and gives null when the tag is absent, because the default KeyValuePair has
        /// a null Value.
        /// </summary>
        public class CurrentSong : MPDResponse
        {
            public CurrentSong(MPDResponse copy)
            {
                ErrorID = copy.ErrorID;
                CommandID = copy.CommandID;
                Command = copy.Command;
                Message = copy.Message;
                Data = copy.Data;
            }

            public string Title { get { return Data.FirstOrDefault(f => f.Key == "Title").Value; } }
            public string Artist { get { return Data.FirstOrDefault(f => f.Key == "Artist").Value; } }
            public string Album { get { return Data.FirstOrDefault(f => f.Key == "Album").Value; } }

            public string X_AlbumUri { get { return Data.FirstOrDefault(f => f.Key == "X-AlbumUri").Value; } }
        }

        public MPDResponse() { }

        public int ErrorID { get; set; } = 0;
        public int CommandID { get; set; } = 0;
        public string Command { get; set; }
        public string Message { get; set; }

        public KeyValuePair<string, string>[] Data { get; set; }

        /// <summary>
        /// ErrorID stays 0 unless it was parsed from an ACK line.
        /// </summary>
        public bool IsError { get { return ErrorID != 0; } }
    }

    class MPDConnection
    {
        private static readonly Regex ACK_REGEX = new Regex(@"^ACK \[([0-9]*)@([0-9]*)] \{([a-z]*)} (.*)$");

        public bool IsValid { get; private set; } = false;

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;

        private TcpClient Socket { get; set; }
        private string Host { get; set; }
        private int Port { get; set; }

        public void Connect(String host, Int32 port)
        {
            Socket = new TcpClient();

            Host = host;
            Port = port;

            Socket.Connect(host, port);

            StreamReader reader = new StreamReader(Socket.GetStream());
            string status = reader.ReadLine();

            // Any greeting not beginning with OK leaves IsValid false, which disables Exec.
            IsValid = status.StartsWith("OK");
        }

        public void Close()
        {
            Socket.Close();
        }

        public MPDResponse Exec(string command, params string[] args)
        {
            if (!IsValid)
                return null;

            if (String.IsNullOrEmpty(command))
                throw new ArgumentNullException("command");
            // A space or newline would split the command into extra arguments or a second command.
            if (command.Contains(' ') || command.Contains('\n'))
                throw new ArgumentException("command can't contain whitespace or newlines");

            if (!Socket.Connected)
            {
                Socket = new TcpClient();
                Socket.Connect(Host, Port);
            }

            NetworkStream stream = Socket.GetStream();
            // Both wrappers leave the network stream open so the socket survives this call. The
            // writer ends lines with a bare newline, writes UTF-8 without a byte order mark and
            // flushes each line at once.
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\n", AutoFlush = true })
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            {
                writer.WriteLine($"{command}{(args.Any() ? " " + String.Join(" ", args) : "")}");

                List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();
                string line = reader.ReadLine();
                while (line != "OK" && !line.StartsWith("ACK"))
                {
                    string[] split = line.Split(':');
                    data.Add(new KeyValuePair<string, string>(split.First(), String.Join(":", split.Skip(1)).Trim()));

                    line = reader.ReadLine();
                }

                if (line == "OK")
                    return new MPDResponse
                    {
                        Command = command,
                        Data = data.ToArray()
                    };

                // Parses a line such as "ACK [50@0] {play} No such song" into error 50, command
                // index 0, command "play" and the message text.
                Match m = ACK_REGEX.Match(line);
                int errorID = Int32.Parse(m.Groups[1].Value);
                int commandID = Int32.Parse(m.Groups[2].Value);
                string cmd = m.Groups[3].Value;
                string message = m.Groups[4].Value;
                return new MPDResponse
                {
                    ErrorID = errorID,
                    CommandID = commandID,
                    Command = cmd,
                    Message = message,
                    Data = data.ToArray()
                };
            }
        }
    }
}
