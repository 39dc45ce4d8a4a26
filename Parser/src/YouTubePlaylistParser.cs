/*
 * Builds a playlist from a YouTube watch page opened with a list parameter. While the shared
 * YouTubeParser reports a captcha, ParseUrl returns a captcha result without fetching; otherwise
 * it logs the request when Online and uses the base fetch. ParserContent tries three sources in
 * turn: scroller units in the page HTML, then the ytInitialData JSON, and, if both give no videos,
 * the single video named in the URL, loaded through the YouTubeParser. The video whose id is in
 * the URL is moved to the front. The title falls back through several page patterns to a fixed
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;
using AuthenticationManager;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class YouTubePlaylistParser : ParserBase
{
    /// <summary>
    /// Shared with the single-video parser; its Captcha flag is read here, and it loads one video
    /// when no playlist entries are found.
    /// </summary>
    YouTubeParser youtubeParser;

    public YouTubePlaylistParser(AuthenticatorBase authenticator,YouTubeParser youtubeParser)
        : base(authenticator)
    {
        this.youtubeParser = youtubeParser;
    }

    public override bool IsPlaylist(string Url)
    {
        return true;
    }
    public override string GetSource()
    {
        return "YouTube";
    }
    public override bool IsTitleSupported(string title)
    {
        // Titles that contain youtube talmezo in any letter case are left to ElsaNexParser, whose
        // titles include that text.
        return title.Contains(" - YouTube") && !title.ToLower().Contains("youtube talmezo");
    }

    public override string FixTitle(string title)
    {
        return title.Replace(" - YouTube", "");
    }
    public override ParseResult EmptyParseResult()
    {
        return new Parser.Parsers.PlaylistParserResult(null, "", GetSource(), "");
    }

    public override ParserId GetParserId()
    {
        return ParserId.YouTubePlaylistPlay;
    }

    protected override void AddSourceSpecificHeaders(HttpWebRequest req)
    {
        base.AddSourceSpecificHeaders(req);
        AddYouTubeHeaders(req);
    }

    /// <summary>
    /// The headers every YouTube page request carries; the watch page parser sends them too.
    /// </summary>
    internal static void AddYouTubeHeaders(HttpWebRequest req)
    {
        req.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;

        req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
        req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
        req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
        // The manual Cookie header is added only when RetrieveURL attached no cookie container,
        // which it does before this hook runs.
        if (req.CookieContainer == null)
            req.Headers.Add("Cookie", "PREF=hl=en;" + YouTubeParser.extraCookies);
        req.KeepAlive = true;
    }

    protected override ParseResult ParserContent(ParseConfig parseConfig)
    {
        string selectedLink = GetLinkWithoutPlaylist(parseConfig.Url);
        string title = null;

        List<string> videoInfos = parseConfig.PageContent.Split(new string[] { "yt-uix-scroller-scroll-unit" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // The first piece is the page text before the first unit, not a video.
        videoInfos.RemoveAt(0);

        string image = "";
        bool firstIteration = true;
        List<PlaylistVideo> playlistVideos = new List<PlaylistVideo>();

        foreach (var videoInfo in videoInfos)
        {
            string videoId = FindStringBetween(videoInfo, "data-video-id=\"", '"');
            if (!string.IsNullOrEmpty(videoId))
            {
                // The playlist image comes from the first entry that has an id, even if that entry
                // is later skipped as deleted.
                if (firstIteration)
                {
                    image = GetImageFromId(videoId);
                    firstIteration = false;
                }
                string name = FindStringBetween(videoInfo, "data-video-title=\"", '"');
                // Line breaks are removed and entities decoded before the name is compared with
                // the deleted-video marker.
                name = name.Replace("\n", string.Empty);
                name = name.Trim();
                name = System.Net.WebUtility.HtmlDecode(name);
                
                if (name == "[Deleted video]")
                    continue;

                var pv = new PlaylistVideo(name, "http://www.youtube.com/watch?v=" + videoId, "",  GetThumbnail(videoInfo), GetArtist(videoInfo));
                // The video named in the URL goes first; the rest keep page order.
                if (selectedLink == videoId)
                    playlistVideos.Insert(0, pv);
                else
                    playlistVideos.Add(pv);
              
            }


        }
        // With no HTML units the JSON is read; its title and image replace the earlier values only
        // when they are found.
        if (playlistVideos.Count == 0)
        {
            string playlistTitle;
            string newImage;
            playlistVideos = ParsePlaylistFromJson(parseConfig, selectedLink, out playlistTitle, out newImage);
            if (playlistTitle != null)
                title = playlistTitle;
            if (newImage != null)
                image = newImage;

        }

        string artist = "";
        bool shouldPlay = false;
        // If the list is still empty and the URL has a video id, that one video is loaded through
        // the YouTubeParser, using a cloned config whose Url is the watch page, and the result is
        // marked to play.
        if (playlistVideos.Count == 0 && selectedLink != "")
        {

            var newConfig = parseConfig.Clone();
            newConfig.Url = "https://www.youtube.com/watch?v=" + selectedLink;
            var result = youtubeParser.GetParseResultForPage(newConfig) as VideoParseResult;
            if (result != null && result.VideoLinks != null && result.VideoLinks.Count > 0)
            {
                playlistVideos.Add(new PlaylistVideo(result.Title, "https://www.youtube.com/watch?v=" + selectedLink, Parser.Utils.SecondsToString(result.Length), result.Image, result.Artist));
                title = result.Title;
                artist = result.Artist;
                image = GetImageFromId(selectedLink);
                shouldPlay = true;
            }
            else
            {
                title = "YouTube Playlist";
            }
             
        }
        else if(title == null)
        {
            // Reached when videos were found or the URL had no id, and no JSON title was set. It
            // tries the data-list-title attribute, then two playlist-title patterns (a failed
            // match gives an empty string), then the fixed name.
            title = FindStringBetween(parseConfig.PageContent, @"data-list-title=""", '"');
            if (title == null || title == "")
            {
                Match m = Regex.Match(parseConfig.PageContent, @"""playlist-title"">\s*<a href="".*>(?<playlistName>.*)</a>");
                title = m.Groups["playlistName"].Value;
                                    
            }
            if (title == null || title == "")
            {
                Match m = Regex.Match(parseConfig.PageContent, @"""playlist-title"">\s*(?<playlistName>.*)\s*</");
                title = m.Groups["playlistName"].Value;
            }
            if (string.IsNullOrEmpty(title))
            {
                title = "YouTube Playlist";
            }
            else
            {
                title = title.Replace("\n", string.Empty);
                title = title.Trim();
                title = HttpUtility.HtmlDecode(title);
            }
            // artist is null when the page has no author field.
            artist = FindStringBetween(parseConfig.PageContent, @"""author"":""", '"');  
        }

        return new PlaylistParserResult(playlistVideos, title, "Youtube", image,AuthenticationNeededReason.None, parseConfig.Url, true, artist, shouldPlay);
    }

    private List<PlaylistVideo> ParsePlaylistFromJson(ParseConfig parseConfig, string selectedLink, out string playlistTitle, out string image)
    {
        playlistTitle = null;
        image = null;
        List<PlaylistVideo> playlistVideos = new List<PlaylistVideo>();

        var obj = RetrieveJsonFromVideoPage(parseConfig.PageContent) as JContainer;

        // Each level of contents.twoColumnWatchNextResults.playlist.playlist is checked before
        // indexing, so a page without it gives an empty list.
        if (obj!=null && obj["contents"] != null && obj["contents"]["twoColumnWatchNextResults"] != null && obj["contents"]["twoColumnWatchNextResults"]["playlist"] != null && obj["contents"]["twoColumnWatchNextResults"]["playlist"]["playlist"] != null)
        {
            if (obj["contents"]["twoColumnWatchNextResults"]["playlist"]["playlist"]["title"] != null)
            {
                playlistTitle = obj["contents"]["twoColumnWatchNextResults"]["playlist"]["playlist"]["title"].ToString();
            }
            var vids = obj["contents"]["twoColumnWatchNextResults"]["playlist"]["playlist"]["contents"] as JContainer;
            int count = 0;
            bool firstTime = true;
            foreach (JContainer vid in vids)
            {
                // Entries without a renderer or a videoId are skipped and not counted, so fallback
                // names stay consecutive; ParsePlaylistVideo needs videoId to be present.
                if (vid["playlistPanelVideoRenderer"] != null && vid["playlistPanelVideoRenderer"]["videoId"] != null)
                {
                    var videoInfo = vid["playlistPanelVideoRenderer"] as JContainer;
                    string id;
                    var plv = ParsePlaylistVideo(count, videoInfo, out id);
                    count++;
                    if(firstTime)
                    {
                        image = GetImageFromId(id);
                        firstTime = false;
                    }
                    if(selectedLink == id)
                    {
                        playlistVideos.Insert(0, plv);
                    }

                    else
                    {
                        playlistVideos.Add(plv);
                    }
                }
            }

        }

        return playlistVideos;
    }

    /// <summary>
    /// The page's ytInitialData object; null when the page holds none.
    /// </summary>
    public static JToken RetrieveJsonFromVideoPage(string pageContent)
    {
        // Captures from the first { after the assignment up to the first };. Without Singleline
        // the dot does not match line breaks, so the object must sit on one line. The second
        // pattern covers the form without window[...].
        var matchTry = Regex.Match(pageContent, @"window\[""ytInitialData""\]\s*=\s*(?<json>\{.*?\});");
        if(!matchTry.Success)
        {
            matchTry = Regex.Match(pageContent, @"ytInitialData\s*=\s*(?<json>\{.*?\});");
        }
        // An unmatched page gives an empty string, which deserializes to null.
        return JsonConvert.DeserializeObject(matchTry.Groups["json"].Value) as JToken;
    }

    public static PlaylistVideo ParsePlaylistVideo(int counter, JContainer videoInfo,out string id)
    {
        id = videoInfo["videoId"].ToString();
        string title;
        // The title falls back from simpleText to the first text run, then to Video plus the
        // counter, such as Video 0.
        if(videoInfo["title"] != null  && videoInfo["title"]["simpleText"] != null)
        {
            title = videoInfo["title"]["simpleText"].ToString();
        } 
        else
        {
            title = "Video " + counter;
            var titleArray = videoInfo["title"] != null ? videoInfo["title"]["runs"] as JArray : null;
            if (titleArray != null && titleArray.Count > 0) 
            {
                if(titleArray[0]["text"] != null)
                {
                    title = titleArray[0]["text"].ToString();
                }
            }
        }

        // thumbnail stays null, and artist and length stay empty, when their paths are missing;
        // length is kept as the page's text, not converted to seconds.
        string thumbnail = null;
        if(videoInfo["thumbnail"] != null && videoInfo["thumbnail"]["thumbnails"] is JContainer && (videoInfo["thumbnail"]["thumbnails"] as JContainer).Count > 0 && videoInfo["thumbnail"]["thumbnails"][0]["url"] != null)
        {
            thumbnail = videoInfo["thumbnail"]["thumbnails"][0]["url"].ToString();
        }
        string artist = "";
        if(videoInfo["shortBylineText"] != null && videoInfo["shortBylineText"]["runs"] is JContainer && (videoInfo["shortBylineText"]["runs"] as JContainer).Count > 0 && videoInfo["shortBylineText"]["runs"][0]["text"] != null)
        {
            artist = videoInfo["shortBylineText"]["runs"][0]["text"].ToString();
        }

        string length = "";
        if (videoInfo["lengthText"] != null && videoInfo["lengthText"]["simpleText"] != null)
        {
            length = videoInfo["lengthText"]["simpleText"].ToString();
        }
        return new PlaylistVideo(title, "https://www.youtube.com/watch?v=" + id, length, thumbnail, artist);
    }

    private string GetThumbnail(string video)
    {
        // Looks inside the first img tag, preferring src and using data-thumb only when there is
        // no src. The value ends at the next quote and is HTML-decoded, and a value starting with
        // // gets https: in front.
        string thumbSec = FindStringBetween(video, "<img", ">");
        if (!string.IsNullOrEmpty(thumbSec))
        {
            string[] thumbSplit = thumbSec.Split(new string[] { "src=\"" }, StringSplitOptions.None);
            if (thumbSplit.Length == 1)
            {
                thumbSplit = thumbSec.Split(new string[] { "data-thumb=\"" }, StringSplitOptions.None);
            }
            if (thumbSplit.Length > 1)
            {
                var thumb = HttpUtility.HtmlDecode(thumbSplit[1].Split('"')[0]);
                if(thumb.StartsWith("//"))
                {
                    return "https:" + thumb;
                }
                return thumb;
               
            }
        }
        return "";
    }

    private string GetArtist(string video)
    {
        string artistSect = FindStringBetween(video, "data-ytid=", "</span>");
        if (!string.IsNullOrEmpty(artistSect))
        {
            // The piece after the first > is the text up to the closing span. Example: "x1">Name
            // gives Name.
            string[] artistSplit = artistSect.Split(new char[] { '>' });

            if (artistSplit.Length > 1)
            {
                return artistSplit[1];
            }
        }
        return "";
    }

    private string GetImageFromId(string videoId)
    {
        // Builds the thumbnail address from the id alone, without a request.
        return "https://img.youtube.com/vi/" + videoId+"/1.jpg";
    }

    public override ParseResult ParseUrl(ParseConfig parseConfig)
    {
        // No request is made while a captcha is pending.
        if (youtubeParser.Captcha)
        return new VideoParseResult(null, null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "","");

        if (Online)
        {
            string requestLogFile = @"Log/Requests";
            // The |tmm marker, which IsUrlSupported requires in Online mode, is removed before
            // fetching, and a timestamped line is appended to Log/Requests.
            parseConfig.Url = parseConfig.Url.Replace("|tmm", "");
            System.IO.File.AppendAllText(requestLogFile, String.Format("{0:HH:mm:ss tt}", DateTime.Now) + ": url = " + parseConfig.Url + " format = playlist\n");
        }

        return base.ParseUrl(parseConfig);
    }
    public override bool IsUrlSupported(string Url)
    {
        // Accepts watch? links with &list= or youtu.be/ links with ?list=, compared in lower case.
        bool parentUrl = base.IsUrlSupported(Url) && ((Url.ToLower().Contains("youtube.com/watch?") && Url.ToLower().Contains("&list=")) || (Url.ToLower().Contains("youtu.be/") && Url.ToLower().Contains("?list=")));
        if (Online && parentUrl)
            return Url.EndsWith("|tmm");
        return parentUrl;
    }
    private string GetLinkWithoutPlaylist(string Url)
    {
        // The patterns are checked in this order. The id ends at the next & for v= and at ? for
        // youtu.be/. Example: watch?v=abc&list=PL1 gives abc. An empty result prevents the
        // single-video fallback.
        if (Url.Contains("?v="))
        {
            return FindStringBetween(Url, "?v=", "&");
        }
        if (Url.Contains("&v="))
        {
            return FindStringBetween(Url, "&v=", "&");
        }
        if (Url.Contains("youtu.be/"))
        {
            return FindStringBetween(Url, "youtu.be/", "?");
        }
        return "";
    }
}
