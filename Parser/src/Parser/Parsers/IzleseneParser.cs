/*
 * Recognises Izlesene list, video and music page URLs, derives an "iz" id from the last path
 * segment, and turns a fetched page's HTML into a VideoParseResult. ParserContent runs four
 * independent regex scans over the same page content: mp4 links from the embedded _videoObj
 * object, the first h1 as title, a millisecond duration converted to seconds, and a thumbnail URL.
 * Audio bitrate for each link comes from the link name, or else is estimated from the video
 * quality. Request headers ask for compressed HTML with a fixed language and no keep-alive.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Linq;
using AuthenticationManager;
using Parser.Parsers.Base;
using Configuration;

namespace Parser.Parsers
{
    public class IzleseneParser : ParserBase
    {
        public IzleseneParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            // Both the base check and the page-shape check in IsVideoPage must pass.
            return base.IsUrlSupported(Url) && IsVideoPage(Url);
        }

        public override ParserId GetParserId()
        {
            return ParserId.Izlesene;
        }

        public override string GetId(string Url)
        {
            // The id is the last path segment with '#' and '_' removed, e.g.
            // ".../video/clip/12345#" splits to "12345#", becomes "12345" and yields "iz12345".
            return "iz" + Url.Split('/').Last().Replace("#", "").Replace("_", "");
        }

        private bool IsVideoPage(string Url)
        {
            // List pages are accepted without any check on their id.
            if (Url.Contains("izlesene.com/liste/"))
            {
                return true;
            }

            // A video URL only counts when its last segment, with '#' and '_' removed, has at least
            // five characters and the first five parse to a non-zero number.
            if (Url.Contains("izlesene.com/video/"))
            {
                var id = Url.Substring(Url.LastIndexOf('/') + 1).Replace("#", "").Replace("_", "");
                if (id.Length >= 5)
                {
                    return Utils.ParseInt(id.Substring(0, 5)) != 0;
                }

                return false;
            }

            // Music pages are likewise accepted without looking at the id.
            if (Url.Contains("izlesene.com/muzik/"))
            {
                return true;
            }

            return false;
        }

        public override string GetSource()
        {
            return "Izlesene";
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains("| İzlesene.com Video");
        }

        public override string FixTitle(string title)
        {
            return title.Replace("| İzlesene.com Video", "").Trim();
        }

        public override ParseResult EmptyParseResult()
        {
            // Placeholder result that only fills the source name; the other text fields are empty
            // and the duration is 0.
            return new VideoParseResult(null, null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.Unknown, "", "", "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            var links = FindLinks(parseConfig.PageContent);
            var title = FindTitle(parseConfig.PageContent);
            var duration = FindDuration(parseConfig.PageContent);
            var image = FindImage(parseConfig.PageContent);

            // The page URL from the config is passed through into the result, next to the source
            // name.
            return new VideoParseResult(null, links, null, GetSource(), title, duration, image, "", AuthenticationNeededReason.Unknown, parseConfig.Url, "", "");
        }

        private string FindImage(string pageContent)
        {
            // The thumbnail assigned to a script variable is preferred; the thumbnailUrl link tag
            // is only tried when that variable is absent.
            var match = Regex.Match(pageContent, @"var\s+thumbAnnotThumbnail\s+=\s+""(?<image>[^""]*)""");
            string image = "";
            if (match.Success)
            {
                image = match.Groups["image"].Value;
            }
            else
            {
                match = Regex.Match(pageContent, @"<link[^>]*thumbnailUrl[^>]*href=""(?<image>[^""]*)""");
                if (match.Success)
                {
                    image = match.Groups["image"].Value;
                }
            }
            if (image.StartsWith("//"))
            {
                image = "http:" + image;
            }
            return image;
        }

        private int FindDuration(string pageContent)
        {
            // videoduration       = '81200';
            var match = Regex.Match(pageContent, @"videoduration\s*=\s*'(?<duration>\d+)'");
            if (match.Success)
            {
                // Integer division drops the remainder, so '81200' gives 81 seconds; a missing
                // value gives 0.
                return int.Parse(match.Groups["duration"].Value) / 1000;
            }
            return 0;
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            // Base headers are applied first so the settings below can override them for this
            // source.
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = false;
        }

        private string FindTitle(string pageContent)
        {
            // Only the first h1 counts, and only if it holds no nested tags; entities are decoded,
            // and a fixed title is used when nothing matches.
            var match = Regex.Match(pageContent, @"<h1[^>]*>(?<title>[^<]*)</h1>");
            if (match.Success)
            {
                return WebUtility.HtmlDecode(match.Groups["title"].Value);
            }
            return "Izlesene Video";
        }

        private System.Collections.Generic.List<VideoLink> FindLinks(string pageContent)
        {
            // The lazy match ends at the first "}" followed by ";", and since "." does not cross
            // line breaks, the object must sit on one line.
            var match = Regex.Match(pageContent, @"_videoObj\s*=\s*(?<json>\{.+?\});");
            var links = new System.Collections.Generic.List<VideoLink>();

            if (match.Success)
            {
                // Each entry must read {"value":"N","source":"..."} with exactly this key order
                // and no spaces, and its source must contain ".mp4"; other entries are skipped.
                var matches = Regex.Matches(match.Groups["json"].Value, "\\{\"value\":\"(?<quality>\\d+)\"\\,\"source\":\"(?<link>[^\"]*\\.mp4[^\"]*)\"");
                foreach (Match m in matches)
                {
                    var quality = int.Parse(m.Groups["quality"].Value);
                    // JSON-escaped slashes ("\/") are turned back into plain "/".
                    var link = m.Groups["link"].Value.Replace("\\/", "/");
                    links.Add(new VideoLink(link,
                        new FormatInfo("mp4", quality, FindAudioQuality(quality, link), false, false)));
                }
            }

            return links;
        }

        /// <summary>
        /// An explicit "-NNNk.mp4" suffix in the link wins; otherwise the video quality picks a
        /// band, e.g. 240 gives 64, 360 gives 128, 480 gives 160 and 720 gives 300.
        /// </summary>
        private int FindAudioQuality(int quality, string link)
        {
            var match = Regex.Match(link, @"\-(?<audioQuality>\d+)k\.mp4");
            if (match.Success)
            {
                return int.Parse(match.Groups["audioQuality"].Value);
            }

            if (quality < 300)
            {
                return 64;
            }
            if (quality < 400)
            {
                return 128;
            }
            if (quality < 500)
            {
                return 160;
            }
            return 300;
        }
    }
}
