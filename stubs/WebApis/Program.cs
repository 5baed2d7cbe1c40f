// Stand-in for the web APIs the plug-in calls: Spotify's track search and embed (oembed) services and
// Last.fm's 2.0 API, answered from catalogue.json. It is an HTTP proxy on a loopback port, reached by
// setting http_proxy=http://127.0.0.1:PORT; HTTPS to embed.spotify.com goes through CONNECT and TLS
// with the certificate that make-certs.sh signs with a local CA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebApis
{
    public class Track
    {
        public string Name, Artist, Album, AlbumUri, Thumbnail, LastfmImage;
    }

    public class Catalogue
    {
        public List<Track> Tracks = new List<Track>();
        public Dictionary<string, string> Corrections = new Dictionary<string, string>();
    }

    public class Proxy
    {
        private static readonly Regex Word = new Regex(@"\w+");

        private readonly TcpListener listener;
        private readonly Catalogue catalogue;
        private readonly X509Certificate2 certificate;

        public Proxy(int port)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            catalogue = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(Path.Combine(dir, "catalogue.json")));
            string pfx = Path.Combine(dir, "certs", "server.pfx");
            if (!File.Exists(pfx))
                throw new FileNotFoundException("Run stubs/WebApis/make-certs.sh, then build again.", pfx);
            certificate = new X509Certificate2(pfx, "");

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        static int Main(string[] args)
        {
            var proxy = new Proxy(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine($"WebApis stand-in: http_proxy=http://127.0.0.1:{proxy.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string[] request = ReadHead(stream);
                    if (request[0] == "CONNECT")
                    {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                        string[] inner = ReadHead(stream);
                        inner[1] = $"https://{request[1].Split(':')[0]}{inner[1]}";
                        request = inner;
                    }
                    Answer(stream, new Uri(request[1]));
                    stream.Flush();
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException)
                {
                    Console.Error.WriteLine($"WebApis: {e.Message}");
                }
            }
        }

        /// <summary>Reads the request line and headers; returns the method and the target.</summary>
        private static string[] ReadHead(Stream stream)
        {
            string first = null;
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    string text = line.ToString().TrimEnd('\r');
                    if (text.Length == 0)
                        break;
                    first = first ?? text;
                    line.Clear();
                }
                else
                    line.Append((char)b);
            }
            if (first == null)
                throw new IOException("no request");
            return first.Split(' ');
        }

        private void Answer(Stream stream, Uri uri)
        {
            var query = HttpUtility.ParseQueryString(uri.Query);
            switch (uri.Host + uri.AbsolutePath)
            {
                case "ws.spotify.com/search/1/track.json":
                    Reply(stream, 200, "application/json", Search(query["q"] ?? "").ToString(Formatting.None));
                    return;
                case "embed.spotify.com/oembed/":
                    var album = catalogue.Tracks.FirstOrDefault(t => t.AlbumUri == query["url"]);
                    if (album == null)
                        Reply(stream, 404, "application/json", "{\"error\":\"not found\"}");
                    else
                        Reply(stream, 200, "application/json", new JObject { ["thumbnail_url"] = album.Thumbnail }.ToString(Formatting.None));
                    return;
                case "ws.audioscrobbler.com/2.0/":
                    Reply(stream, 200, "application/xml", LastFm(query).ToString(SaveOptions.DisableFormatting));
                    return;
                default:
                    Reply(stream, 404, "text/plain", "unknown");
                    return;
            }
        }

        /// <summary>Every track whose artist and name hold all the query's words.</summary>
        private JObject Search(string q)
        {
            var words = Word.Matches(q).Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToList();
            var hits = catalogue.Tracks.Where(t =>
            {
                var own = new HashSet<string>(Word.Matches($"{t.Artist} {t.Name}".ToLowerInvariant()).Cast<Match>().Select(m => m.Value));
                return words.Any() && words.All(own.Contains);
            });
            return new JObject
            {
                ["tracks"] = new JArray(hits.Select(t => new JObject
                {
                    ["name"] = t.Name,
                    ["album"] = new JObject { ["name"] = t.Album, ["href"] = t.AlbumUri },
                    ["artists"] = new JArray(new JObject { ["name"] = t.Artist })
                }))
            };
        }

        private XElement LastFm(System.Collections.Specialized.NameValueCollection query)
        {
            string artist = query["artist"] ?? "";
            // The api_key parameter is never read here, so any key, or none, gets an answer; the
            // real Last.fm API refuses an invalid key with error 10.
            switch (query["method"])
            {
                case "artist.getCorrection":
                    var corrections = new XElement("corrections");
                    string corrected = catalogue.Corrections.FirstOrDefault(c => Same(c.Key, artist)).Value;
                    if (corrected != null)
                        corrections.Add(new XElement("correction", new XAttribute("index", 0),
                            new XElement("artist", new XElement("name", corrected))));
                    return new XElement("lfm", new XAttribute("status", "ok"), corrections);
                case "album.getInfo":
                    var track = catalogue.Tracks.FirstOrDefault(t => Same(t.Artist, artist) && Same(t.Album, query["album"]));
                    if (track == null)
                        return new XElement("lfm", new XAttribute("status", "failed"), new XElement("error", new XAttribute("code", 6), "Album not found"));
                    return new XElement("lfm", new XAttribute("status", "ok"), new XElement("album",
                        new XElement("name", track.Album), new XElement("artist", track.Artist),
                        new XElement("image", new XAttribute("size", "medium"), track.LastfmImage)));
                default:
                    return new XElement("lfm", new XAttribute("status", "failed"), new XElement("error", new XAttribute("code", 3), "Invalid Method"));
            }
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static void Reply(Stream stream, int status, string type, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            Write(stream, $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: {type}; charset=utf-8\r\n" +
                $"Content-Length: {data.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(data, 0, data.Length);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
