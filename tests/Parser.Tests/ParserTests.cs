/*
 * Feeds saved or generated pages to the parser that ParserManager picks for each address, then
 * checks titles, lengths, images, links and authentication results. Parse<T> is the shared path:
 * it builds a ParseConfig with FromFile set, asks the manager for the address's parser, and
 * asserts the result's type. Tests whose parser has to make further fetches write their own page,
 * which points at a LocalServer that serves the follow-up documents. Settings such as
 * LiveVideoMode are changed through ConfigurationManager.Instance.
 */
using System.IO;
using System.Linq;
using AuthenticationManager;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Xunit;

namespace Parser.Tests
{
    /// <summary>
    /// Saved pages read through ParseConfig.FromFile by the parser ParserManager picks.
    /// </summary>
    public class ParserTests : TestBase
    {
        private readonly ParserManager m_Manager = new ParserManager();

        /// <summary>
        /// Assert.IsType fails unless the result is exactly of type T, not a subclass, and it
        /// returns the result already cast, so callers read the fields of that type directly.
        /// </summary>
        private T Parse<T>(string url, string page) where T : ParseResult
        {
            var parseConfig = new ParseConfig(url, null, 0);
            parseConfig.FromFile = page;
            return Assert.IsType<T>(m_Manager.GetParserForUrl(url, null, false).ParseUrl(parseConfig));
        }

        [Fact]
        public void Twitter_StatusPhotoAndProtectedAccount()
        {
            var video = Parse<VideoParseResult>("https://twitter.com/jane/status/1234567890", TestEnvironment.Page("twitter_video.html"));
            Assert.Equal("Look at this cat", video.Title);
            VideoLink link = Assert.Single(video.VideoLinks);
            Assert.Equal("https://video.twimg.com/ext_tw_video/1/pu/vid/640x360/cat.mp4", link.Url.Single());
            Assert.Equal("mp4", link.FormatInfo.Format);
            Assert.Equal("https://pbs.twimg.com/ext_tw_video_thumb/1/pu/img/cat.jpg", video.Image);

            // A photo still comes back as a VideoParseResult, with the image as its one link, its
            // format taken as png, and MediaType set to Photo.
            var photo = Parse<VideoParseResult>("https://pic.twitter.com/AbCdEf12", TestEnvironment.Page("twitter_photo.html"));
            Assert.Equal("https://pbs.twimg.com/media/Sunset.png", Assert.Single(photo.VideoLinks).Url.Single());
            Assert.Equal("png", photo.VideoLinks[0].FormatInfo.Format);
            Assert.Equal("Sunset", photo.Title);
            Assert.Equal(MediaType.Photo, photo.MediaType);

            // A protected account is reported through Result on an ordinary VideoParseResult, not
            // through an exception or another result type.
            var locked = Parse<VideoParseResult>("https://twitter.com/jane/status/1234567890", TestEnvironment.Page("twitter_protected.html"));
            Assert.Equal(AuthenticationNeededReason.PrivateNeeded, locked.Result);
        }

        [Fact]
        public void TwitterVmap_GivesMp4FilesWithHeightFromAddress()
        {
            using (var server = new LocalServer())
            {
                // The served document lists two mp4 files, one of them wrapped in CDATA, and one
                // x-mpegURL playlist. The test expects exactly two links, so the playlist entry is
                // left out.
                server.Serve("/t/player.vmap", "<vmap:VMAP xmlns:vmap=\"http://www.iab.net/videosuite/vmap\"><VAST><Ad><InLine><Creatives><Creative><Linear><MediaFiles>"
                    + "<MediaFile type=\"video/mp4\"><![CDATA[https://video.twimg.com/v/1280x720/a.mp4]]></MediaFile>"
                    + "<MediaFile type=\"video/mp4\">https://video.twimg.com/v/a.mp4</MediaFile>"
                    + "<MediaFile type=\"application/x-mpegURL\">https://video.twimg.com/v/a.m3u8</MediaFile>"
                    + "</MediaFiles></Linear></Creative></Creatives></InLine></Ad></VAST></vmap:VMAP>");
                // A mobile tweet page as the fetch leaves it: the card's player and the cookies appended.
                string page = Path.Combine(TestEnvironment.NewFolder(), "tweet.html");
                // The page's string_value points the parser at the local VMAP document, and
                // full_text is what the title is checked against.
                File.WriteAllText(page, "<script>{\"full_text\":\"Cat clip\",\"string_value\":\"" + server.Url + "/t/player.vmap\"}</script>Cookies=gt=1;");

                var result = Parse<VideoParseResult>("https://twitter.com/jane/status/1234567890", page);
                Assert.Equal("Cat clip", result.Title);
                // The first mp4's address holds 1280x720, so it gets height 720; the second
                // address has no size in it and gets 480.
                Assert.Equal(new[] { 720, 480 }, result.VideoLinks.Select(l => l.FormatInfo.Height));
                Assert.Equal("https://video.twimg.com/v/1280x720/a.mp4", result.VideoLinks[0].Url.Single());
            }
        }

        [Fact]
        public void Izlesene_VideoPage()
        {
            var result = Parse<VideoParseResult>("https://www.izlesene.com/video/kedi-videosu/10000123", TestEnvironment.Page("izlesene.html"));
            Assert.Equal("Kedi & Köpek", result.Title);
            // Length is given in seconds; 81 is what SecondsToString shows as 1:21.
            Assert.Equal(81, result.Length);
            Assert.Equal("http://i1.izlesene.com/vi/10000123.jpg", result.Image);
            Assert.Equal(new[] { 360, 720 }, result.VideoLinks.Select(l => l.FormatInfo.Height));
            // Heights and audio rates pair up by index: the 360 link has 128 kbps and the 720 link
            // has 300.
            Assert.Equal(new[] { 128, 300 }, result.VideoLinks.Select(l => l.FormatInfo.AudioQuality));
            Assert.Equal("https://v.izlesene.com/10000123_360p-128k.mp4", result.VideoLinks[0].Url.Single());
        }

        [Fact]
        public void LiveLeak_QualityAndExtensionFromFileName()
        {
            var result = Parse<VideoParseResult>("https://www.liveleak.com/view?i=abc_123", TestEnvironment.Page("liveleak.html"));
            Assert.Equal("Storm over the bay", result.Title);
            Assert.Equal(95, result.Length);
            Assert.Equal("https://cdn.liveleak.com/thumbs/storm.jpg", result.Image);
            // The test's name ties each link's format and height to its file name, as
            // clip.360p.mp4 does in the task tests.
            Assert.Equal(new[] { "mp4", "webm" }, result.VideoLinks.Select(l => l.FormatInfo.Format));
            Assert.Equal(new[] { 360, 720 }, result.VideoLinks.Select(l => l.FormatInfo.Height));
        }

        [Fact]
        public void YouTubeChannel_VideosPageFromPageJson()
        {
            // The page's grid holds a playlist between the two videos; it is not listed.
            var result = Parse<PlaylistParserResult>("https://www.youtube.com/user/catlover/videos", TestEnvironment.Page("youtube_channel.html"));
            Assert.Equal("Cat Lover", result.Title);
            // The channel's name is expected in both Title and Artist.
            Assert.Equal("Cat Lover", result.Artist);
            Assert.Equal("https://yt3.ggpht.com/cat.jpg", result.Image);
            Assert.Equal(new[] { "First cat", "Second cat" }, result.Videos.Select(v => v.Title));
            // Video lengths are checked as m:ss strings, not as seconds.
            Assert.Equal(new[] { "3:05", "0:42" }, result.Videos.Select(v => v.Length));
            Assert.Equal("https://www.youtube.com/watch?v=vid2", result.Videos[1].VideoUrl);
            Assert.Equal("https://i.ytimg.com/vi/vid1/1.jpg", result.Videos[0].Thumbnail);
        }

        [Fact]
        public void YouTubeList_OldMarkupAndInitialData()
        {
            // Two pages cover the older list markup and the page's JSON data. In both the listed
            // order is kept, so index 1 is the second entry.
            var old = Parse<PlaylistParserResult>("https://www.youtube.com/watch?v=bbb&list=PL1", TestEnvironment.Page("youtube_list_old.html"));
            Assert.Equal("Cats & more", old.Title);
            Assert.Equal(new[] { "Second", "First" }, old.Videos.Select(v => v.Title));
            Assert.Equal("https://i.ytimg.com/vi/aaa/default.jpg", old.Videos[1].Thumbnail);
            Assert.Equal("Chan A", old.Videos[1].Artist);

            var json = Parse<PlaylistParserResult>("https://www.youtube.com/watch?v=v2&list=PL2", TestEnvironment.Page("youtube_list_json.html"));
            Assert.Equal("Road trip", json.Title);
            Assert.Equal(new[] { "Two", "One" }, json.Videos.Select(v => v.Title));
            Assert.Equal("1:00", json.Videos[1].Length);
            Assert.Equal("Band", json.Videos[1].Artist);
        }

        [Fact]
        public void YouTubeWatch_LinksLoginAndCaptcha()
        {
            var result = Parse<VideoParseResult>("https://www.youtube.com/watch?v=abc123", TestEnvironment.Page("youtube_watch.html"));
            Assert.Equal("Cat song", result.Title);
            Assert.Equal(213, result.Length);
            Assert.Equal("Cat Band", result.Artist);
            Assert.Equal("https://i.ytimg.com/vi/abc123/maxresdefault.jpg", result.Image);
            // The muxed mp4 and the plain-url audio; the video-only and ciphered entries are left out.
            Assert.Equal(new[] { "mp4", "m4a" }, result.VideoLinks.Select(l => l.FormatInfo.Format));
            // The audio-only m4a link has height 0, and the AudioOnly flag marks it.
            Assert.Equal(new[] { 360, 0 }, result.VideoLinks.Select(l => l.FormatInfo.Height));
            Assert.Equal(new[] { 128, 130 }, result.VideoLinks.Select(l => l.FormatInfo.AudioQuality));
            Assert.True(result.VideoLinks[1].FormatInfo.AudioOnly);

            // A login wall and a captcha both come back through Result; the short youtu.be address
            // still gives a VideoParseResult.
            var login = Parse<VideoParseResult>("https://www.youtube.com/watch?v=adult1", TestEnvironment.Page("youtube_login.html"));
            Assert.Equal(AuthenticationNeededReason.LoginNeeded, login.Result);

            var captcha = Parse<VideoParseResult>("https://youtu.be/abc123", TestEnvironment.Page("youtube_captcha.html"));
            Assert.Equal(AuthenticationNeededReason.Captcha, captcha.Result);
            var list = Parse<VideoParseResult>("https://www.youtube.com/watch?v=v2&list=PL2", TestEnvironment.Page("youtube_list_json.html"));
            Assert.Equal(AuthenticationNeededReason.Captcha, list.Result);
        }

        [Fact]
        public void YouTubeLive_FollowsLiveVideoMode()
        {
            using (var server = new LocalServer())
            {
                // The master playlist has one 640x360 variant, which points at a media playlist of
                // two two-second segments.
                server.Serve("/live/master.m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\n360/index.m3u8\n");
                server.Serve("/live/360/index.m3u8", "#EXTM3U\n#EXTINF:2.0,\nseg1.ts\n#EXTINF:2.0,\nseg2.ts\n");
                string page = Path.Combine(TestEnvironment.NewFolder(), "live.html");
                File.WriteAllText(page, "<script>var ytInitialPlayerResponse = {\"playabilityStatus\":{\"status\":\"OK\"},\"streamingData\":{\"hlsManifestUrl\":\""
                    + server.Url + "/live/master.m3u8\"},\"videoDetails\":{\"title\":\"Live cats\",\"lengthSeconds\":\"0\",\"isLive\":true}};</script>");

                // With LiveVideoMode as the test starts, a live video yields no links.
                var finished = Parse<VideoParseResult>("https://www.youtube.com/watch?v=live1", page);
                Assert.Empty(finished.VideoLinks);

                ConfigurationManager.Instance.LiveVideoMode = LiveVideoMode.Download;
                // In Download mode the master playlist is followed: the height comes from
                // RESOLUTION, and each segment is resolved against its media playlist's folder, so
                // 360/index.m3u8 with seg1.ts becomes /live/360/seg1.ts.
                var live = Parse<VideoParseResult>("https://www.youtube.com/watch?v=live1", page);
                VideoLink link = Assert.Single(live.VideoLinks);
                Assert.Equal(360, link.FormatInfo.Height);
                Assert.Equal(new[] { server.Url + "/live/360/seg1.ts", server.Url + "/live/360/seg2.ts" }, link.Url);
            }
        }

        [Fact]
        public void VendorPlaylist_RecordsAndErrorPage()
        {
            var result = Parse<PlaylistParserResult>("https://mediatool.example/UserPlaylist.php?id=7", TestEnvironment.Page("vendor_playlist.txt"));
            Assert.Equal("My list", result.Title);
            Assert.Equal(new[] { "Song A", "Song B" }, result.Videos.Select(v => v.Title));
            // These are the forms SecondsToString gives for 81 and 3725 seconds.
            Assert.Equal(new[] { "1:21", "1:02:05" }, result.Videos.Select(v => v.Length));

            // An error page yields a playlist result with null Videos and an empty title, not an
            // exception.
            var error = Parse<PlaylistParserResult>("https://mediatool.example/UserPlaylist.php?id=8", TestEnvironment.Page("vendor_error.txt"));
            Assert.Null(error.Videos);
            Assert.Equal("", error.Title);
        }

        [Fact]
        public void SoundCloud_SearchResults()
        {
            var result = Parse<PlaylistParserResult>("https://soundcloud.com/search?q=daft%20punk&page=2", TestEnvironment.Page("soundcloud_search.html"));
            // The search query's q value, decoded from daft%20punk, becomes the title; the page
            // parameter does not appear in it.
            Assert.Equal("daft punk", result.Title);
            Assert.Equal(new[] { "Get Lucky & more", "One More Time" }, result.Videos.Select(v => v.Title));
            Assert.Equal("https://soundcloud.com/daftpunk/get-lucky", result.Videos[0].VideoUrl);
        }

        [Fact]
        public void ParserManager_EachAddressReachesItsParser()
        {
            // An Izlesene address whose id is not a number is not a video page.
            Assert.IsType<DefaultParser>(m_Manager.GetParserForUrl("https://www.izlesene.com/video/kedi/abcdefg", null, false));
            // The title decides when no parser claims the address.
            Assert.IsType<Parsers.YouTubeParser.YouTubeUserParser>(m_Manager.GetParserForUrl("https://example.com/page", "Cat Lover - YouTube", false));
            // When neither the address nor the title matches a parser, DefaultParser takes the
            // address.
            Assert.IsType<DefaultParser>(m_Manager.GetParserForUrl("https://example.com/page", "My blog", false));
        }

        [Fact]
        public void DefaultParser_FindsOgVideoAndIframe()
        {
            // On a generic page DefaultParser returns a playlist of the media it finds: the
            // og:video address first and then the iframe's embed address.
            var result = Parse<PlaylistParserResult>("https://blog.example.com/post/1", TestEnvironment.Page("default.html"));
            Assert.Equal("My blog", result.Title);
            Assert.Equal(new[] { "https://cdn.example.com/clip.mp4", "https://www.youtube.com/embed/xyz" }, result.Videos.Select(v => v.VideoUrl));
        }
    }
}
