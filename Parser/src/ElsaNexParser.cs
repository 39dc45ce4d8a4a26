/*
 * Parses a playlist page that is served as delimited plain text rather than HTML. ParseUrl
 * rewrites the URL to the playlist-selection path and lets the base class fetch it. ParserContent
 * then reads the first record as the playlist title and each later record as name, link and length
 * in seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AuthenticationManager;
using Parser.Parsers;
using Parser.Parsers.Base;

class ElsaNexParser : ParserBase
{
    public ElsaNexParser(AuthenticationManager.AuthenticatorBase authenticator)
        : base(authenticator)
    {
    }
    public override bool IsPlaylist(string Url)
    {
        return true;
    }
    public override string GetSource()
    {
        return "YouTube talmeZo";
    }

    public override bool IsTitleSupported(string title)
    {
        return title.Contains("Top 10 - YouTube talmeZo");
    }

    public override string FixTitle(string title)
    {
        return title.Replace("Top 10 - YouTube talmeZo - ", "");
    }

    public override bool IsUrlSupported(string Url)
    {
        return Url.Contains("mediatool.example/UserPlaylist.php");
    }

    public override ParseResult EmptyParseResult()
    {
        return new PlaylistParserResult(null, "", GetSource(), "");
    }

    public override ParseResult ParseUrl(ParseConfig parseConfig)
    {
        // Example: .../UserPlaylist.php?id=1 becomes .../Playlist/SelectPlaylist.php?id=1.
        parseConfig.Url = parseConfig.Url.Replace("/UserPlaylist", "/Playlist/SelectPlaylist");
        return base.ParseUrl(parseConfig);
    }

    protected override ParseResult ParserContent(ParseConfig parseConfig)
    {

        // A page whose whole text is Error yields an empty result rather than a playlist.
        if (parseConfig.PageContent == "Error")
        {
            return EmptyParseResult();
        }
        List<PlaylistVideo> playlistVideos = new List<PlaylistVideo>();
        // Empty pieces are discarded, so doubled delimiters do not create records.
        string[] content = parseConfig.PageContent.Split(new string[] { "<B@@R>" }, StringSplitOptions.RemoveEmptyEntries);
        string headerTitle = content[0];
        string[] fields;
        for (int i = 1; i < content.Length; i++)
        {

            fields = content[i].Split(new string[] { "<D@@R>" }, StringSplitOptions.RemoveEmptyEntries);
            // Records without exactly three fields are skipped. A non-numeric third field makes
            // Int32.Parse throw, and the base ParseUrl catches that and returns an empty result.
            if (fields.Length == 3)
            {
                playlistVideos.Add(new PlaylistVideo(fields[0], fields[1], Parser.Utils.SecondsToString(Int32.Parse(fields[2])), "", ""));
            }


        }

        return new PlaylistParserResult(playlistVideos, headerTitle, GetSource(), "", AuthenticationNeededReason.None, parseConfig.Url, true, "", false);
    }
}
