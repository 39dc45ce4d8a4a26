/*
 * Turns a SoundCloud link that carries a q= search term into a playlist of the search results.
 * ParseUrl rebuilds the URL as the site's search page for that term and lets the base class fetch
 * it with browser-like headers. ParserContent collects each result heading's link with a regular
 * expression and titles the playlist with the decoded term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Parser.Parsers;
using Parser.Parsers.Base;
using AuthenticationManager;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;

class SoundCloudParser : ParserBase
{
    public SoundCloudParser(AuthenticatorBase authenticator)
        : base(authenticator)
    {
    }

    public override bool IsUrlSupported(string Url)
    {
        // Both the site path and a ?q= query are required, on top of the base download-page check.
        return base.IsUrlSupported(Url) && (Url.Contains("soundcloud.com/") && Url.Contains("?q="));
    }
    public override bool IsTitleSupported(string title)
    {
        return false;
    }

    public override string FixTitle(string title)
    {
        return title;
    }

    public override bool IsPlaylist(string Url)
    {
        return true;
    }
    public override string GetSource()
    {
        return "SoundCloud";
    }
    public override ParseResult EmptyParseResult()
    {
       return new PlaylistParserResult(null, "", GetSource(), "");
    }
    public override ParseResult ParseUrl(ParseConfig parseConfig)
    {
        // The term runs from q= to the next & or to the end, and it is reused without re-encoding.
        string artist = FindStringBetween(parseConfig.Url, "q=", "&");
        parseConfig.Url = "https://soundcloud.com/search?q=" + artist;
        return base.ParseUrl(parseConfig);
    }

    protected override ParseResult ParserContent(ParseConfig parseConfig)
    {
        
        // Only list items whose heading holds a site-relative link (starting with /) are taken;
        // the link gets the site root in front and the name is HTML-decoded.
        MatchCollection matches = Regex.Matches(parseConfig.PageContent, @"<li><h2><a href=""(?<link>/[^""]*)"">(?<name>[^<]*)</a></h2></li>");
        string link, name;
        List<PlaylistVideo> playlistVideos = new List<PlaylistVideo>();
        foreach (Match match in matches)
        {
            link = match.Groups["link"].Value;
            name  = match.Groups["name"].Value;
            
            playlistVideos.Add(new PlaylistVideo(System.Web.HttpUtility.HtmlDecode(name), "https://soundcloud.com" + link, "", "", ""));
        }

        // Reads the term from the rewritten search URL; UrlDecode turns a+b into "a b".
        return new PlaylistParserResult(playlistVideos, HttpUtility.UrlDecode(FindStringBetween(parseConfig.Url, "q=", "&")).Trim(), GetSource(), "", AuthenticationNeededReason.None, parseConfig.Url, true, "", false);
    }

    protected override void AddSourceSpecificHeaders(HttpWebRequest req)
    {
        base.AddSourceSpecificHeaders(req);
        req.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;

        req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
        req.UserAgent =  AuthenticatorBase.GetDefaultUserAgent();
        req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
        req.KeepAlive = true;
    }

    public override bool IsFormatSupported(string format)
    {
        // Every format except mp4 is accepted.
        return format != "mp4";
    }
}
