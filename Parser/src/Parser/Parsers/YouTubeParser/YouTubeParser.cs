/*
 * Turns a fetched YouTube watch page into a VideoParseResult by cutting the
 * ytInitialPlayerResponse JSON out of the page text held in the ParseConfig. ParserContent checks
 * for a captcha first, then for a login wall. It then takes links either from the live HLS
 * playlist, through TwitterWimgParser, or from the muxed and adaptive format lists, through
 * AddLinks. The Captcha field is rewritten on every ParserContent call, so it reflects only the
 * latest page. Requests get the YouTube headers on top of the base ones.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using AuthenticationManager;
using Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    /// <summary>
    /// Watch pages without a list: reads the page's ytInitialPlayerResponse for the muxed and the
    /// audio-only links.
    /// </summary>
    public class YouTubeParser : ParserBase
    {
        /// <summary>
        /// Sent after "PREF=hl=en;" when a request carries no cookie container.
        /// </summary>
        public static string extraCookies = "";

        /// <summary>
        /// True while the last page fetched was a captcha; the playlist parser then asks for it too.
        /// </summary>
        public bool Captcha;

        public YouTubeParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            string url = Url.ToLower();
            return base.IsUrlSupported(Url)
                && ((url.Contains("youtube.com/watch?") && url.Contains("v=")) || url.Contains("youtu.be/"))
                && !url.Contains("list=");
        }

        public ParseResult GetParseResultForPage(ParseConfig parseConfig)
        {
            return ParseUrl(parseConfig);
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // Any occurrence of "recaptcha" in the page counts, and a page without it resets the
            // flag to false.
            Captcha = parseConfig.PageContent.Contains("recaptcha");
            if (Captcha)
                return NoLinksResult(AuthenticationNeededReason.Captcha, parseConfig.Url);

            // Without RegexOptions.Singleline the dot does not cross line breaks, so the JSON must
            // sit on one line, and the match ends at the first "};". With no match the group value
            // is an empty string, and the as-cast leaves player null for anything that is not a
            // JToken.
            Match match = Regex.Match(parseConfig.PageContent, @"ytInitialPlayerResponse\s*=\s*(?<json>\{.*?\});");
            JToken player = JsonConvert.DeserializeObject(match.Groups["json"].Value) as JToken;
            if (player == null)
                return EmptyParseResult();

            JToken status = player["playabilityStatus"];
            // LOGIN_REQUIRED is split by whether the reason text contains "private" in any case; a
            // missing reason counts as a plain login need.
            if (status != null && (string)status["status"] == "LOGIN_REQUIRED")
            {
                bool isPrivate = ((string)status["reason"] ?? "").ToLower().Contains("private");
                return NoLinksResult(isPrivate ? AuthenticationNeededReason.PrivateNeeded : AuthenticationNeededReason.LoginNeeded, parseConfig.Url);
            }

            JToken details = player["videoDetails"];
            JToken streamingData = player["streamingData"];
            var links = new List<VideoLink>();
            // The nullable cast makes a missing isLive read as null, so such videos take the
            // normal branch.
            if (details != null && (bool?)details["isLive"] == true)
            {
                // A broadcast still running is fetched from its HLS playlist only when the settings
                // ask to download while live.
                string hlsManifestUrl = streamingData != null ? (string)streamingData["hlsManifestUrl"] : null;
                // When the mode is not Download or there is no manifest, links stays empty and the
                // result carries no links. Otherwise each HLS variant becomes one "ts" link that
                // holds all of its segments.
                if (ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.Download && hlsManifestUrl != null)
                    links = new TwitterWimgParser().TwitterM3U8ToVideoLinks(hlsManifestUrl);
            }
            else if (streamingData != null)
            {
                // Muxed links are added before audio ones, and the list keeps that order.
                AddLinks(links, streamingData["formats"], false);
                AddLinks(links, streamingData["adaptiveFormats"], true);
            }

            string image = "";
            JArray thumbnails = details != null && details["thumbnail"] != null ? details["thumbnail"]["thumbnails"] as JArray : null;
            // The last entry of the thumbnail array is taken; with none, the image stays "".
            if (thumbnails != null && thumbnails.Count > 0)
                image = (string)thumbnails[thumbnails.Count - 1]["url"];

            // Without videoDetails, the title and artist are empty and the length is 0;
            // lengthSeconds arrives as a string and goes through Utils.ParseInt.
            string title = details != null ? (string)details["title"] ?? "" : "";
            int length = details != null ? Utils.ParseInt((string)details["lengthSeconds"]) : 0;
            string artist = details != null ? (string)details["author"] ?? "" : "";
            return new VideoParseResult(null, links, null, GetSource(), title, length, image, artist, AuthenticationNeededReason.None, parseConfig.Url, "", "");
        }

        /// <summary>
        /// Muxed formats give a link each; of the adaptive formats only the audio ones are taken.
        /// Entries without a plain url (ciphered) are skipped.
        /// </summary>
        private void AddLinks(List<VideoLink> links, JToken formats, bool adaptive)
        {
            if (formats == null)
                return;
            foreach (JToken format in formats)
            {
                string url = (string)format["url"];
                // The parameters after ";" are dropped: "video/mp4; codecs=\"avc1\"" becomes
                // "video/mp4".
                string mimeType = ((string)format["mimeType"] ?? "").Split(';')[0].Trim();
                if (url == null)
                    continue;
                if (!adaptive)
                {
                    // The format is the text after the slash, so "video/webm" gives "webm"; an
                    // empty mimeType has IndexOf -1, so Substring(0) gives "".
                    links.Add(new VideoLink(url, new FormatInfo(mimeType.Substring(mimeType.IndexOf('/') + 1), Utils.ParseInt((string)format["height"]), 128, false, false)));
                }
                else if (mimeType == "audio/mp4" || mimeType == "audio/webm")
                {
                    // The bits-per-second value is turned into kbps by integer division: 129472
                    // gives 129.
                    int bitrate = Utils.ParseInt((string)format["bitrate"]) / 1000;
                    // audio/mp4 is labelled "m4a"; adaptive video-only entries match neither type
                    // and are dropped.
                    links.Add(new VideoLink(url, new FormatInfo(mimeType == "audio/mp4" ? "m4a" : "webm", 0, bitrate, true, false)));
                }
            }
        }

        private VideoParseResult NoLinksResult(AuthenticationNeededReason reason, string url)
        {
            return new VideoParseResult(null, null, null, GetSource(), "", 0, "", "", reason, url, "", "");
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            // Base headers are set first, then the YouTube ones from the helper the playlist
            // parser also uses.
            YouTubePlaylistParser.AddYouTubeHeaders(req);
        }

        public override bool IsTitleSupported(string title)
        {
            // The " - YouTube" check is case-sensitive, while the refused phrase is matched in any
            // case.
            return title.Contains(" - YouTube") && !title.ToLower().Contains("youtube talmezo");
        }

        public override string FixTitle(string title)
        {
            // Every occurrence is removed, not only a trailing one.
            return title.Replace(" - YouTube", "");
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParseResult EmptyParseResult()
        {
            // The empty result has no links, reason Unknown and an empty address.
            return NoLinksResult(AuthenticationNeededReason.Unknown, "");
        }
    }
}
