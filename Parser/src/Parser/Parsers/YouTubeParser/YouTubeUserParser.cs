/*
 * Turns a YouTube channel or user page into a playlist of that channel's uploaded videos.
 * ParserContent either parses a "/videos" page directly, or fetches the channel's "/videos" page
 * and puts the featured video found in the original page content at the front. ParseUserVideosPage
 * reads the title, channel name and image from the HTML by string and regex search. It leaves the
 * video list to FillUserVideosUsingApi, which requests the page's JSON form through RetrieveJson
 * and follows continuation tokens until no further page is offered. The client version read from
 * the page is sent with every one of those JSON requests.
 */
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Parser.Parsers.YouTubeParser
{
    public class YouTubeUserParser : ParserBase
    {
        /// <summary>
        /// Matches a backslash-u escape followed by four letters or digits and captures those four
        /// characters as Value for Decoder.
        /// </summary>
        private static Regex YoutubeUnicodeRegex = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);

        public YouTubeUserParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        /// <summary>
        /// Requires the base check to pass, a lowercased URL containing a user, channel or c path,
        /// and no "search?query=" in it.
        /// </summary>
        public override bool IsUrlSupported(string Url)
        {
            if (base.IsUrlSupported(Url))
            {
                if (Url.ToLower().Contains("youtube.com/user/") ||
                    Url.ToLower().Contains("youtube.com/channel/") ||
                    Url.ToLower().Contains("youtube.com/c/"))
                {
                    return !Url.ToLower().Contains("search?query=");
                }
            }
            return false;
        }

        /// <summary>
        /// The answer does not depend on the URL: every page this parser handles yields a list of
        /// videos.
        /// </summary>
        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (parseConfig.Url.EndsWith("/featured"))
            {
                parseConfig.Url = parseConfig.Url.Replace("/featured", "");
            }
            return base.ParseUrl(parseConfig);
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTubeUser;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // A URL already ending in "videos" is parsed from the page content given; any other
            // channel URL is turned into its "/videos" URL and fetched.
            if (!IsVideosPage(parseConfig.Url))
            {
                YouTubeParser youTubeParser = new YouTubeParser(Authenticator);
                parseConfig.Url = CleanUrl(parseConfig.Url);
                if (parseConfig.Url.EndsWith("/playlists"))
                {
                    parseConfig.Url = parseConfig.Url.Substring(0, parseConfig.Url.Length - "/playlists".Length);
                }
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(parseConfig.Url + "/videos");
                AddSourceSpecificHeaders(webRequest);
                string content = GetResponse(webRequest);
                PlaylistParserResult playlist = ParseUserVideosPage(content, parseConfig.Url + "/videos");
                // The featured video is looked for in the original page content, not in the
                // "/videos" page just fetched.
                PlaylistVideo featuredVideo = GetFeaturedVideo(parseConfig.PageContent);
                // Whether it is inserted or moved, a found featured video always ends up at index
                // 0 and is never listed twice.
                if (featuredVideo != null)
                {
                    if (!AlreadyContains(featuredVideo, playlist))
                    {
                        playlist.Videos.Insert(0, featuredVideo);
                    }
                    else
                    {
                        EnsureSameIndex(playlist.Videos, featuredVideo.VideoUrl);
                    }
                }
                return playlist;
            }
            else
            {
                return ParseUserVideosPage(parseConfig.PageContent, parseConfig.Url);
            }
        }

        /// <summary>
        /// Moves the first video whose URL equals toFind to index 0 and keeps the others in order;
        /// if none matches, the loop ends with i equal to Count and the list is left unchanged.
        /// </summary>
        void EnsureSameIndex(List<PlaylistVideo> playlist, string toFind)
        {
            int i;
            for (i = 0; i < playlist.Count; i++)
            {
                if (playlist[i].VideoUrl == toFind)
                {
                    break;
                }
            }
            if (i >= playlist.Count)
            {
                return;
            }
            PlaylistVideo temp = playlist[i];
            playlist.RemoveAt(i);
            playlist.Insert(0, temp);
        }

        /// <summary>
        /// Compares VideoUrl strings exactly, so the same video under a differently written URL
        /// counts as absent.
        /// </summary>
        bool AlreadyContains(PlaylistVideo featuredVideo, PlaylistParserResult result)
        {
            foreach (PlaylistVideo video in result.Videos)
            {
                if (video.VideoUrl == featuredVideo.VideoUrl)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the featured video from a player config held in a data-swf-config attribute and
        /// its title from the first link to that video; it returns null when any step finds
        /// nothing, and also when any exception is thrown.
        /// </summary>
        PlaylistVideo GetFeaturedVideo(string pageContent)
        {
            try
            {
                string[] splittedPageContent;
                string featuredVideoConfig;
                string featuredVideoId;
                string featuredVideoLength;
                string featuredVideoTitle;
                MatchCollection matchCollection;

                splittedPageContent = pageContent.Split(new string[] { "data-swf-config" }, StringSplitOptions.RemoveEmptyEntries);

                // Segment [1] exists only if "data-swf-config" occurs in the page; the attribute
                // value starts right after it.
                if (splittedPageContent.Length > 1)
                {
                    // The text between the first pair of double quotes after the attribute name is
                    // the attribute value.
                    featuredVideoConfig = FindStringBetween(splittedPageContent[1], "\"", "\"");
                    // Decoding twice handles entities encoded twice, e.g. "&amp;quot;" becomes
                    // "&quot;" and then a plain quote.
                    featuredVideoConfig = WebUtility.HtmlDecode(WebUtility.HtmlDecode(featuredVideoConfig));
                    matchCollection = Regex.Matches(featuredVideoConfig, "\"video_id\"\\s*:\\s*\"(?<id>[^\"]*)\"");
                    if (matchCollection.Count == 0)
                    {
                        return null;
                    }
                    featuredVideoId = matchCollection[0].Groups["id"].Value.Trim();
                    // The length runs from the key to the next comma; for "length_seconds": 125,
                    // the text " 125" is trimmed, parsed and passed to Utils.SecondsToString, and
                    // anything not an integer gives "".
                    featuredVideoLength = FindStringBetween(featuredVideoConfig, "\"length_seconds\":", ",");
                    if (featuredVideoLength != null)
                    {
                        featuredVideoLength = featuredVideoLength.Trim();
                        int length = 0;
                        if (int.TryParse(featuredVideoLength, out length))
                        {
                            featuredVideoLength = Utils.SecondsToString(length);
                        }
                        else
                        {
                            featuredVideoLength = "";
                        }
                    }
                    else
                    {
                        featuredVideoLength = "";
                    }

                    // The title is the first title attribute after the first "/watch?v=" link to
                    // this id.
                    string[] splittedById = pageContent.Split(new string[] { "/watch?v=" + featuredVideoId }, StringSplitOptions.RemoveEmptyEntries);
                    if (splittedById.Length > 1 && featuredVideoLength != null)
                    {
                        featuredVideoTitle = FindStringBetween(splittedById[1], "title=\"", "\"");
                        if (featuredVideoTitle != null)
                        {
                            return new PlaylistVideo(featuredVideoTitle, "https://www.youtube.com/watch?v=" + featuredVideoId, featuredVideoLength);
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds the result from the trimmed URL: the video list comes from the JSON API, and the
        /// title, channel name and image come from the HTML.
        /// </summary>
        PlaylistParserResult ParseUserVideosPage(string pageContent, string url)
        {
            url = CleanUrl(url);
            List<PlaylistVideo> temporaryResult;

            string channelName;
            temporaryResult = new List<PlaylistVideo>();
            channelName = GetChannelName(pageContent);

            // The list has just been created empty, so the API fill runs every time.
            if (temporaryResult.Count == 0)
            {
                FillUserVideosUsingApi(pageContent, url, temporaryResult);
            }

            return new PlaylistParserResult(temporaryResult, GetUserVideoTitle(pageContent, url), GetSource(), ObtainChannelImage(pageContent), AuthenticationNeededReason.None, url, true, channelName, false);
        }

        /// <summary>
        /// Sends a GET to url with the online timeout when Online is set, the authenticator's
        /// cookies when one exists, the source headers and the two YouTube client headers, and
        /// returns the response body.
        /// </summary>
        protected string RetrieveJson(string url, string version)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            if (Online)
            {
                webRequest.Timeout = GetOnlineDefaultTimeout();
            }
            if (m_Authenticator != null)
            {
                webRequest.CookieContainer = m_Authenticator.GetCookieContainer();
            }
            AddSourceSpecificHeaders(webRequest);
            webRequest.Headers.Add("X-YouTube-Client-Name: 1");
            webRequest.Headers.Add("X-YouTube-Client-Version: " + version);
            string content = GetResponse(webRequest);
            // In test mode each response is appended to lastPageContent, one per line, so every
            // page fetched in a run is kept.
            if (TestMode)
            {
                lastPageContent = lastPageContent + content + Environment.NewLine;
            }
            return content;
        }

        /// <summary>
        /// Appends to temporaryResult every grid video of the channel page, following continuation
        /// pages until none is offered.
        /// </summary>
        void FillUserVideosUsingApi(string pageContent, string url, List<PlaylistVideo> temporaryResult)
        {
            JToken apiResult = null;

            Match match = Regex.Match(pageContent, "\"clientVersion\":\"(?<version>[\\d\\.]+)\"");
            string version = "";
            if (match.Success)
            {
                version = match.Groups["version"].Value;
                // A version beginning "1." has its leading digit replaced, so "1.5" is sent as
                // "2.5".
                if (version.StartsWith("1."))
                {
                    version = "2" + version.Substring(1);
                }
                // The pbj=1 response is a JSON array whose second element holds the page data
                // under "response"; the query asks for the uploads view sorted with sort=dd.
                pageContent = RetrieveJson(url + "?view=0&sort=dd&shelf_id=0&pbj=1", version);
                apiResult = (JsonConvert.DeserializeObject(pageContent) as JArray)[1]["response"];
            }

            // Without a clientVersion in the page, the JSON is taken from the page content itself
            // and version stays "", so any continuation request sends an empty version header.
            if (apiResult == null)
            {
                apiResult = YouTubePlaylistParser.RetrieveJsonFromVideoPage(pageContent);                
            }

            // The first tab that has content is taken as the selected one; its section list holds
            // the videos.
            JArray resultList = (JArray)apiResult["contents"]["twoColumnBrowseResultsRenderer"]["tabs"];
            JArray contents = null;
            foreach (var item in resultList)
            {
                if (item["tabRenderer"]["content"] != null)
                {
                    contents = (JArray)item["tabRenderer"]["content"]["sectionListRenderer"]["contents"];
                    break;
                }
            }

            if (contents != null)
            {
                // The first item section that has contents supplies the candidates.
                JArray items = new JArray();
                foreach(var item in contents)
                {
                    if (item["itemSectionRenderer"] != null && item["itemSectionRenderer"]["contents"] != null)
                    {
                        items = item["itemSectionRenderer"]["contents"] as JArray;
                        break;
                    }
                }

                // The first shelf with a horizontal list, shelf with a grid, or plain grid
                // replaces items with its own items; if none matches, items stays the section
                // contents and only grid video entries among them are kept.
                foreach(var c in items)
                {
                    if (c["shelfRenderer"] != null && c["shelfRenderer"]["content"] != null && c["shelfRenderer"]["content"]["horizontalListRenderer"] != null)
                    {
                        items = c["shelfRenderer"]["content"]["horizontalListRenderer"]["items"] as JArray;
                        break;
                    }
                    else if (c["shelfRenderer"] != null && c["shelfRenderer"]["content"] != null && c["shelfRenderer"]["content"]["gridRenderer"] != null)
                    {
                        items = c["shelfRenderer"]["content"]["gridRenderer"]["items"] as JArray;
                        break;
                    }
                    else if (c["gridRenderer"] != null)
                    {
                        items = c["gridRenderer"]["items"] as JArray;
                        break;
                    }
                }

                // Counts the videos added, across all continuation pages, to number the fallback
                // titles.
                int index = 1;
                while (items != null)
                {
                    foreach (JObject o in items)
                    {
                        // Playlists, channels and other entries beside the videos are skipped.
                        if (o["gridVideoRenderer"] == null)
                        {
                            continue;
                        }
                        string length = "";
                        try
                        {
                            // The length is the display text of the first thumbnail overlay and
                            // stays "" when that path is missing.
                            length = o["gridVideoRenderer"]["thumbnailOverlays"][0]["thumbnailOverlayTimeStatusRenderer"]["text"]["simpleText"].ToString();
                        }
                        catch { }
                        string thumbnail = "";
                        try
                        {
                            thumbnail = o["gridVideoRenderer"]["thumbnail"]["thumbnails"][0]["url"].ToString();
                        }
                        catch { }
                        string title = null;
                        try
                        {
                            // The title comes from simpleText, else from the first run's text; if
                            // both fail, the third video added, for example, is named "Video (3)".
                            if (o["gridVideoRenderer"]["title"]["simpleText"] != null)
                            {
                                title = o["gridVideoRenderer"]["title"]["simpleText"].ToString();
                            }
                            if (title == null)
                            {
                                title = o["gridVideoRenderer"]["title"]["runs"][0]["text"].ToString();
                            }
                        }
                        catch {
                            title = "Video (" + index + ")";
                        }
                        index++;
                        temporaryResult.Add(new PlaylistVideo(title, "https://www.youtube.com/watch?v=" + o["gridVideoRenderer"]["videoId"].ToString(), length, thumbnail));
                    }

                    // items.Parent is the "items" property, and its Parent is the renderer object
                    // that also holds "continuations" beside it.
                    if (items.Parent.Parent["continuations"] != null)
                    {
                        JToken continuationData = items.Parent.Parent["continuations"][0]["nextContinuationData"];
                        string continuationToken = HttpUtility.UrlEncode(continuationData["continuation"].ToString());
                        string clickTrackingParams = HttpUtility.UrlEncode(continuationData["clickTrackingParams"].ToString());
                        apiResult = null;
                        // The same URL-encoded token is sent as both ctoken and continuation, with
                        // the click tracking value as itct, and the page's client version is
                        // reused.
                        string jsonContent = RetrieveJson("https://www.youtube.com/browse_ajax?ctoken=" + continuationToken + "&continuation=" + continuationToken + "&itct=" + clickTrackingParams, version);
                        // The next page's grid items become items, so the loop ends only when a
                        // renderer comes back without continuations.
                        items = (JsonConvert.DeserializeObject(jsonContent)as JArray)[1]["response"]["continuationContents"]["gridContinuation"]["items"] as JArray;
                    }
                    else
                    {
                        items = null;
                    }
                }
            }            
        }

        /// <summary>
        /// Prefers the title attribute of the channel header image tag and falls back to the
        /// HTML-decoded content of the title meta tag; it returns "" when neither is found.
        /// </summary>
        string GetChannelName(string pageContent)
        {
            string channelNameDiv = FindStringBetween(pageContent, "<img class=\"channel-header-profile-image\"", ">");
            string channelName = "";

            if (!string.IsNullOrEmpty(channelNameDiv))
            {
                channelName = FindStringBetween(channelNameDiv, "title=\"", '"');
            }
            else
            {
                Match match = Regex.Match(pageContent, "<meta\\s+name=\"title\"\\s*content=\"(?<title>[^\"]+)\"");
                if (match.Success)
                {
                    channelName = WebUtility.HtmlDecode(match.Groups["title"].Value);
                }
            }
            return channelName;
        }

        public string Decoder(string value)
        {
            return YoutubeUnicodeRegex.Replace(
                value,
                m => ((Char)int.Parse(m.Groups["Value"].Value, System.Globalization.NumberStyles.HexNumber)).ToString());
        }

        /// <summary>
        /// Tries three sources in turn: the src after "appbar-nav-avatar", the channel header image
        /// tag, then the first avatar thumbnail URL in the embedded JSON; it returns "" when none
        /// is found.
        /// </summary>
        private string ObtainChannelImage(string pageContent)
        {
            var exp = pageContent.Split(new string[] { "appbar-nav-avatar" }, StringSplitOptions.RemoveEmptyEntries);
            string result;
            if (exp.Length > 1)
            {
                result = FindStringBetween(exp[1], "src=\"", '"');
                if (result.StartsWith("//"))
                {
                    result = "http:" + result;
                }
                return result;
            }
            
            Match match = Regex.Match(pageContent, "<img[^>]*class=\"channel-header-profile-image\"[^>]*src=\"(?<image>[^\"]*)\"");
            if (match.Success)
            {
                return match.Groups["image"].Value;
            }

            match = Regex.Match(pageContent, "\"avatar\"\\s*:\\s*\\{\\s*\"thumbnails\"\\s*:\\s*\\[\\s*\\{\\s*\"url\"\\s*:\\s*\"(?<image>[^\"]*)\"");
            if (match.Success)
            {
                // The value is still a JSON string literal, so escaped slashes are restored and
                // Utils.ParseJsonString decodes the rest.
                return Utils.ParseJsonString(match.Groups["image"].Value.Replace("\\/","/"));
            }

            return "";
        }

        /// <summary>
        /// Falls back from the page title to the channel name, then to the URL segment after
        /// "user", then to "User videos".
        /// </summary>
        string GetUserVideoTitle(string pageContent, string url)
        {
            // A bare "YouTube" title carries no channel name, so it is removed and the next title
            // tag or a fallback is used.
            pageContent = pageContent.Replace("<title>YouTube</title>", "");
            string userVideoTitle = FindStringBetween(pageContent, "<title>", "</title>");
            if (string.IsNullOrEmpty(userVideoTitle))
            {
                userVideoTitle = GetChannelName(pageContent);
            }
            if (string.IsNullOrEmpty(userVideoTitle))
            {
                string[] splittedUrl = url.Split('/');
                for (int i = 0; i < splittedUrl.Length - 1; i++)
                {
                    if (splittedUrl[i] == "user")
                    {
                        return splittedUrl[i + 1];
                    }
                }
                return "User videos";
            }
            // Only the page title or channel name passes through FixTitle; the URL segment and
            // "User videos" are returned as they are.
            return FixTitle(userVideoTitle);
        }

        /// <summary>
        /// Compares the last path part case-insensitively after one trailing slash is removed, so
        /// ".../c/name/Videos/" counts as a videos page.
        /// </summary>
        bool IsVideosPage(string url)
        {
            url = CleanUrl(url);
            string[] splitedUrl = url.Split('/');
            return splitedUrl[splitedUrl.Length - 1].ToLower() == "videos";
        }

        /// <summary>
        /// Removes a single trailing slash only: "a//" becomes "a/".
        /// </summary>
        string CleanUrl(string url)
        {
            if (url.EndsWith("/"))
            {
                url = url.Substring(0, url.Length - 1);
            }
            return url;
        }

        public override bool IsTitleSupported(string title)
        {
            // Only page titles ending in the site's suffix are recognised, excluding those that
            // mention "youtube talmezo".
            return title.Contains(" - YouTube") && !title.ToLower().Contains("youtube talmezo");
        }

        /// <summary>
        /// Removes every " - YouTube" suffix occurrence and trims surrounding spaces.
        /// </summary>
        public override string FixTitle(string title)
        {
            return title.Replace(" - YouTube", "").Trim();
        }

        /// <summary>
        /// The empty result has a null video list and empty title and image.
        /// </summary>
        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "");
        }

        public override string GetSource()
        {
            return "YouTube";
        }
    }
}
