/*
 * Accepts LiveLeak "view?i=" URLs, builds an "ll" id from the i parameter, and extracts links,
 * title, duration and thumbnail from the page text. Links come from player "file:" entries or,
 * when there are none, from mp4 source tags. Quality and extension are cut from each link's file
 * name, while audio quality is fixed at 128. The duration and image lookups fall back to 3599 and
 * null when nothing is found.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Configuration;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class LiveLeakParser : ParserBase
    {
        public LiveLeakParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.Contains(@"liveleak.com/view?i=");
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains("LiveLeak.com - ");
        }

        public override string FixTitle(string title)
        {
            return title.Replace("LiveLeak.com - ", "");
        }

        public override ParserId GetParserId()
        {
            return ParserId.LiveLeak;
        }

        public override string GetId(string Url)
        {
            // The id is "ll" followed by the text between "liveleak.com/view?i=" and the next "&".
            return "ll" + FindStringBetween(Url, "liveleak.com/view?i=", "&");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            var links = FindLinks(parseConfig.PageContent);
            var title = FindTitle(parseConfig.PageContent);
            var duration = FindDuration(parseConfig.PageContent);
            var image = FindImage(parseConfig.PageContent);

            return new VideoParseResult(null, links, null, GetSource(), title, duration, image, "",
                AuthenticationNeededReason.Unknown, parseConfig.Url, "", "");
        }

        private string FindImage(string pageContent)
        {
            // The preview image is a URL-encoded parameter value, so it is decoded; a
            // single-quoted http(s) thumb entry is the fallback.
            var image = FindStringBetween(pageContent, "&preview_image_url=", "&");
            if (!string.IsNullOrEmpty(image))
            {
                return HttpUtility.UrlDecode(image);
            }

            var match = Regex.Match(pageContent, "thumb\\s*:\\s*'(?<image>https?://[^']*)'");
            if (match.Success)
            {
                return match.Groups["image"].Value;
            }

            // Unlike the title, a missing image yields null rather than an empty string.
            return null;
        }

        private int FindDuration(string pageContent)
        {
            string dur = FindStringBetween(pageContent, "duration: ", " seconds");
            // A missing "duration: N seconds" falls back to 3599 seconds.
            if (dur == null)
                return 3599;
            return Utils.ParseInt(dur);
        }

        private string FindTitle(string pageContent)
        {
            string rawTitle = FindStringBetween(pageContent, "<title>", "</title>");
            // Keeps the text after the first " - "; when there is none, the whole title is kept.
            int separator = rawTitle.IndexOf(" - ");
            return HttpUtility.HtmlDecode(separator == -1 ? rawTitle : rawTitle.Substring(separator + 3));
        }

        private List<VideoLink> FindLinks(string pageContent)
        {
            var links = new List<VideoLink>();

            // Source tags are scanned only when no "file:" entry exists, and then only http links
            // containing ".mp4".
            var matches = Regex.Matches(pageContent, "file: \"(?<link>[^\"]+)\"");
            if (matches.Count == 0)
            {
                matches = Regex.Matches(pageContent, "<source[^>]* src=\"(?<link>http[^\"]*\\.mp4[^\"]*)\"[^>]*>");
            }

            foreach (Match match in matches)
            {
                var link = match.Groups["link"].Value;
                // Audio quality is fixed at 128 for every link.
                links.Add(new VideoLink(link, new FormatInfo(FindExtension(link), FindQuality(link), 128, false,
                    false)));
            }
            return links;
        }

        private int FindQuality(string link)
        {
            // e.g. http://cdn.liveleak.com/272/676/7382ac5ae153e4a14e3ec5bd65eab017.1479427816_nero2re.360p.mp4?st=-0CICmn_bk4iFlyy7osKvQ&e=1479509043
            var splitted = link.Split('?');
            // The part before the query is used (the second-to-last piece when there are several
            // '?'); in the example, splitting on '.' gives "360p" as the second-to-last piece, its
            // last '_' piece is also "360p", and removing "p" parses to 360.
            var splittedPoint = splitted[splitted.Length > 1 ? splitted.Length - 2 : 0].Split('.');
            var splittedUnderscore = splittedPoint[splittedPoint.Length - 2].Split('_');
            int quality;
            if (int.TryParse(splittedUnderscore[splittedUnderscore.Length - 1].Replace("p", ""), out quality))
            { 
                return quality;
            }
            // Any name piece that does not parse as a number falls back to 480.
            return 480;
        }

        private string FindExtension(string link)
        {
            var splitted = link.Split('?');
            var splittedPoint = splitted[splitted.Length > 1 ? splitted.Length - 2 : 0].Split('.');
            // The extension is the last dot-separated piece before the query, "mp4" in the
            // FindQuality example.
            return splittedPoint[splittedPoint.Length - 1];
        }

        public override string GetSource()
        {
            return "LiveLeak";
        }

        public override ParseResult EmptyParseResult()
        {
            // Placeholder result that only fills the source name, matching the Izlesene parser's
            // layout.
            return new VideoParseResult(null, null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.Unknown,
                "", "", "");
        }
    }
}
