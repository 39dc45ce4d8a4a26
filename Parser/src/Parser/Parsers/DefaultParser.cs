using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// For any page no dedicated parser claims: lists the video pages it points to through
    /// og:video meta tags and iframes.
    /// </summary>
    public class DefaultParser : ParserBase
    {
        public DefaultParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        /// <summary>
        /// Never claims a page by its title.
        /// </summary>
        public override bool IsTitleSupported(string title)
        {
            return false;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        public override string GetSource()
        {
            return "Web";
        }

        public override ParseResult EmptyParseResult()
        {
            // Videos is null here, as for any empty playlist result.
            return new PlaylistParserResult(null, "", GetSource(), "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // An absent title tag gives an empty title; HTML entities in it are decoded.
            string title = WebUtility.HtmlDecode(FindStringBetween(parseConfig.PageContent, "<title>", "<") ?? "").Trim();
            var videos = new List<PlaylistVideo>();
            // Both alternatives capture into the same "link" group, so either match yields its
            // address there.
            MatchCollection matches = Regex.Matches(parseConfig.PageContent,
                "<meta[^>]*property=\"og:video(:url)?\"[^>]*content=\"(?<link>[^\"]+)\"|<iframe[^>]*src=\"(?<link>[^\"]+)\"",
                RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                string link = WebUtility.HtmlDecode(match.Groups["link"].Value);
                if (link.StartsWith("//"))
                    link = "https:" + link;
                // An address met twice is listed once, in the order first seen.
                if (!videos.Exists(v => v.VideoUrl == link))
                    videos.Add(new PlaylistVideo(title, link, ""));
            }
            // Every video found is marked selected, and all take the page title.
            return new PlaylistParserResult(videos, title, GetSource(), "", AuthenticationNeededReason.None, parseConfig.Url, true, "", false);
        }
    }
}
