using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using AuthenticationManager;

namespace Parser.Parsers
{
    /// <summary>
    /// Reads the media lists behind a tweet's player: VMAP/VAST XML and HLS (m3u8) playlists.
    /// </summary>
    public class TwitterWimgParser
    {
        /// <summary>
        /// One mp4 link per video/mp4 MediaFile of the VMAP; the height comes from a "/WxH/" part
        /// of its address.
        /// </summary>
        public List<VideoLink> GetVideosTwimg(string vmapContent)
        {
            var videoLinks = new List<VideoLink>();
            var document = new XmlDocument();
            document.LoadXml(vmapContent);
            foreach (XmlElement mediaFile in document.SelectNodes("//*[local-name()='MediaFile']"))
            {
                if (mediaFile.GetAttribute("type") != "video/mp4")
                    continue;
                string url = mediaFile.InnerText.Trim();
                Match size = Regex.Match(url, @"/\d+x(?<height>\d+)/");
                int height = size.Success ? int.Parse(size.Groups["height"].Value) : 480;
                videoLinks.Add(new VideoLink(url, new FormatInfo("mp4", height, 128, false, false)));
            }
            return videoLinks;
        }

        /// <summary>
        /// One "ts" link per variant of the master playlist, holding every segment of that
        /// variant in order.
        /// </summary>
        public List<VideoLink> TwitterM3U8ToVideoLinks(string m3u8Url)
        {
            var videoLinks = new List<VideoLink>();
            string[] master = Fetch(m3u8Url);
            for (int i = 0; i < master.Length; i++)
            {
                if (!master[i].StartsWith("#EXT-X-STREAM-INF"))
                    continue;
                Match resolution = Regex.Match(master[i], @"RESOLUTION=\d+x(?<height>\d+)");
                int height = resolution.Success ? int.Parse(resolution.Groups["height"].Value) : 480;
                // The variant's address is the next line that is not a tag.
                int next = i + 1;
                while (next < master.Length && (master[next] == "" || master[next].StartsWith("#")))
                    next++;
                if (next == master.Length)
                    break;
                Uri variantUrl = new Uri(new Uri(m3u8Url), master[next]);
                VideoLink videoLink = null;
                foreach (string line in Fetch(variantUrl.AbsoluteUri))
                {
                    if (line == "" || line.StartsWith("#"))
                        continue;
                    string segment = new Uri(variantUrl, line).AbsoluteUri;
                    if (videoLink == null)
                        videoLink = new VideoLink(segment, new FormatInfo("ts", height, 128, false, false));
                    else
                        videoLink.Url.Add(segment);
                }
                if (videoLink != null)
                    videoLinks.Add(videoLink);
            }
            return videoLinks;
        }

        private static string[] Fetch(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd().Replace("\r", "").Split('\n');
            }
        }
    }
}
