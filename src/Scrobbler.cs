/*
 * Looks up album artwork through the Last.fm web API. GetScrobbleArtwork first resolves a
 * corrected artist name, cached in a static dictionary. It then requests album info and copies the
 * medium image URL into the song it was given. RunScrobbleCommand builds each request URL and
 * parses the XML reply, yielding null when the download fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Xml;

namespace NowPlaying
{
    class Scrobbler
    {
        private static Dictionary<string, string> CorrectionCache { get; set; } = new Dictionary<string, string>();

        private static async Task<XmlDocument> RunScrobbleCommand(string baseUri, String apikey, string method, string data)
        {
            // Makes the extra query parameters join the URL with one "&", so "artist=x" becomes
            // "&artist=x".
            if (String.IsNullOrEmpty(data))
                data = "";
            else if (!data.StartsWith("&"))
                data = data.Insert(0, "&");

            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Accept] = "application/xml";
                return await wc.OpenReadTaskAsync($"{baseUri}?method={method}&api_key={apikey}{data}").ContinueWith((task) =>
                {
                    // Download failures become a null document rather than an exception, and
                    // callers check for null.
                    if (task.IsCanceled || task.IsFaulted)
                        return null;

                    XmlDocument xml = new XmlDocument();
                    using (var response = task.Result)
                        xml.Load(response);

                    return xml;
                });
            }
        }

        public static async Task<Song> GetScrobbleArtwork(string baseUri, string apikey, Song song)
        {
            string artistName = song.Artist;

            // Only successful corrections are cached, so artists with no correction are queried
            // again on every lookup.
            if (CorrectionCache.ContainsKey(song.Artist))
            {
                artistName = CorrectionCache[song.Artist];
            }
            else
            {
                XmlDocument correctionRes = await RunScrobbleCommand(baseUri, apikey, "artist.getCorrection", $"artist={HttpUtility.UrlEncode(song.Artist)}");

                var nameNode = correctionRes?.SelectSingleNode("/lfm/corrections/correction/artist/name");
                if (nameNode != null)
                {
                    artistName = nameNode.InnerText;
                    CorrectionCache[song.Artist] = artistName;
                }
            }

            XmlDocument res = await RunScrobbleCommand(baseUri, apikey, "album.getInfo", $"artist={HttpUtility.UrlEncode(artistName)}&album={HttpUtility.UrlEncode(song.Album)}");

            // The song comes back unchanged when album info cannot be downloaded. A missing image
            // node sets ArtworkUri to null.
            if (res == null)
                return song;

            var imageNode = res.SelectSingleNode("/lfm/album/image[@size='medium']");
            song.ArtworkUri = imageNode?.InnerText;

            return song;
        }
    }
}
