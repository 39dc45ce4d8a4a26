/*
 * Scrapes tweet pages for their video or photo links. ParseUrl normalizes the link and delegates
 * to the base class, then retries on the desktop host when the mobile page gives no video.
 * ParserContent checks in order: protected accounts, picture redirects and og:image tags, an
 * inline videoUrl, the mobile cookie page handled through the status API, and finally links
 * embedded in the tweet. Embedded links are handed to other parsers through ResolveLink, and the
 * Depth counter stops each chain of redirects and delegation. Playlist files and m3u8 streams are
 * passed to the twimg parser.
 */
using AuthenticationManager;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Utils = Parser.Utils;

namespace Parser.Parsers
{
	public class TwitterParser : ParserBase
	{
		/// <summary>
		/// Turns vmap playlists and m3u8 streams found in tweet data into video links.
		/// </summary>
		private TwitterWimgParser twitterWimgParser;
		/// <summary>
		/// Finds the parser for a link embedded in a tweet, so that link can be parsed by its own
		/// parser.
		/// </summary>
		private ParserManager parserManager;
		
		internal TwitterWimgParser TwitterWimgParser
		{
			get { return this.twitterWimgParser; }
		}

		public TwitterParser(TwitterWimgParser twitterWimgParser,ParserManager parserManager,AuthenticatorBase authenticator)
			: base(authenticator)
		{
			this.twitterWimgParser = twitterWimgParser;
			this.parserManager = parserManager;
		}

		public override ParseResult ParseUrl(ParseConfig parseConfig)
		{
			// Only the first level strips a trailing /photo/1, so a photo link is read as its
			// tweet page; e.g. ".../status/123/photo/1" becomes ".../status/123/".
			if (parseConfig.Depth == 0 && parseConfig.Url.EndsWith("/photo/1"))
				parseConfig.Url = parseConfig.Url.Replace("/photo/1", "/");

			parseConfig.Url = parseConfig.Url.Replace("http://", "https://");

			// At depth 2 and beyond the host is left alone, so nested calls from ParserContent
			// keep the host they were given.
			if (parseConfig.Depth < 2 && Regex.Match(parseConfig.Url, @"https?://twitter\.").Success)
				parseConfig.Url = parseConfig.Url.Replace("://", "://mobile.");

			// The query string is dropped, so ids and later host comparisons see only the path.
			parseConfig.Url = parseConfig.Url.Split('?')[0];

			ParseResult p = base.ParseUrl(parseConfig);
			// A mobile page without video links is fetched again from the desktop host. This is
			// skipped when the mobile page reported a private account, because the desktop page
			// would be private too.
			if (parseConfig.Depth < 2 && Regex.Match(parseConfig.Url, @"https?://mobile\.twitter\.").Success && !HasVideoLinks(p))
			{
				if ((p == null || p.Result != AuthenticationNeededReason.PrivateNeeded))
				{
					parseConfig.Url = parseConfig.Url.Replace("://mobile.", "://"); //desktop version
					p = base.ParseUrl(parseConfig);
				}
			}
			return p;
		}

		private bool HasVideoLinks(ParseResult p)
		{
			// True only for a VideoParseResult holding at least one link; null and other result
			// types give false.
			return (p is VideoParseResult video
				&& video.VideoLinks != null
				&& video.VideoLinks.Count > 0);
		}

		public override bool IsUrlSupported(string Url)
		{
			// && binds tighter than ||, so the link passes when it is a twitter.com status or
			// statuses link, or contains pic.twitter.com or twitter.com/i/. The base check must
			// then agree.
			if (!(Url.Contains("twitter.com") &&
				(Url.Contains("/status/") || Url.Contains("/statuses/")) ||
				Url.Contains("pic.twitter.com")||Url.Contains("twitter.com/i/")))
				return false;
			return base.IsUrlSupported(Url);
		}

		public override string GetId(string Url)
		{
			// Walks the path segments from the end and returns the first one longer than 8
			// characters that is not a host name. For example ".../user/status/1234567890?s=20"
			// yields "1234567890". Returns "" when no segment qualifies.
			string[] parts = Url.Split('/');
			for (int i = parts.Length - 1; i >= 0; i--)
			{
				string id = parts[i].Split('?')[0];
				if (id != "" && id != "twitter.com" && id != "mobile.twitter.com" && id.Length > 8)
					return id;
			}
			return "";
		}

		public override ParserId GetParserId()
		{
			return ParserId.Twitter;
		}

		public override bool IsTitleSupported(string title)
		{
			return title.Contains("on Twitter:");
		}

		public override string FixTitle(string title)
		{
			// Returns the text after "on Twitter:", which IsTitleSupported requires to be present.
			return title.Split(new string[] { "on Twitter:" }, StringSplitOptions.RemoveEmptyEntries)[1];
		}

		protected override ParseResult ParserContent(ParseConfig parseConfig)
		{
			// Protected accounts stop parsing at once with PrivateNeeded, which also keeps
			// ParseUrl from retrying on the desktop host.
			if (parseConfig.PageContent.Contains("'s Tweets are protected.") ||
				parseConfig.ActualUrl == "https://twitter.com/twitter?protected_redirect=true")
				return new VideoParseResult(null, null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.PrivateNeeded, parseConfig.Url, "", "");

			if (parseConfig.Url.Contains("pic.twitter.com") || parseConfig.Url.Contains("/photo/"))
			{
				// http://pic.twitter.com/U0gWyx3J  or legacy urls containing /photo/
				Match picTwitterMatch = Regex.Match(parseConfig.PageContent, "<META[^>]*content=\"0;\\s*URL=(?<url>http[^\"]*)\"[^>]*>", RegexOptions.IgnoreCase);
				// Only a zero-delay meta refresh counts as a picture redirect; its target is
				// parsed one level deeper.
				if (picTwitterMatch.Success && picTwitterMatch.Value.Contains("http-equiv=\"refresh\""))
				{
					string url = WebUtility.HtmlDecode(picTwitterMatch.Groups["url"].Value);
					// 46 is the length of the nojs_router prefix, so the decoded path that follows
					// it is joined onto the plain twitter.com host.
					if (url.StartsWith("https://mobile.twitter.com/i/nojs_router?path="))
						url = "https://twitter.com" + HttpUtility.UrlDecode(url.Substring(46));

					// In online mode the target is moved to the mobile host, matching the host
					// ParseUrl picks for shallow links.
					if (Online && Regex.Match(url, @"https?://(www\.)?twitter\.").Success)
					{
						url = url.Replace("://www.", "://");
						url = url.Replace("://", "://mobile.");
					}
					return ParseUrl(new ParseConfig(url, parseConfig.Config, parseConfig.Depth + 1));
				}

				picTwitterMatch = Regex.Match(parseConfig.PageContent, "<meta[^>]*property[^>]*=[^>]*\"og:image\"[^>]*content=\"(?<image>[^\"]*)\"");
				if (picTwitterMatch.Success)
				{
					// ":large" is removed from the image link, and the text after the last dot is
					// used as the format, e.g. "jpg".
					string imageLink = HttpUtility.HtmlDecode(picTwitterMatch.Groups["image"].Value).Replace(":large", "");
					string imageType = imageLink.Substring(imageLink.LastIndexOf('.') + 1);
					List<VideoLink> videoLinks = new List<VideoLink>();
					videoLinks.Add(new VideoLink(imageLink, new FormatInfo(imageType, 480, 128, false, false)));
					return new VideoParseResult(MediaType.Photo, null, videoLinks, null, GetSource(), GetTitle(parseConfig.PageContent), 0, imageLink, "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
				}
			}

			// The JSON form escapes slashes as "\/", so they are turned back into "/" before the
			// link is used.
			Match jsonMatch = Regex.Match(parseConfig.PageContent, "\"videoUrl\"\\s*:\\s*\"(?<videoUrl>[^\"]*)\"");
			if (jsonMatch.Success)
			{
				VideoLink videoLink = new VideoLink(jsonMatch.Groups["videoUrl"].Value.Replace("\\/", "/"), new FormatInfo("mp4", 360, 128, false, false));
				List<VideoLink> videoLinks = new List<VideoLink>();
				videoLinks.Add(videoLink);
				return new VideoParseResult(null, videoLinks, null, GetSource(), GetTitle(parseConfig.PageContent), 30, GetImagePartial(parseConfig.PageContent), "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
			}

			// A mobile page ending in a script followed by "Cookies=" carries guest cookies, which
			// HandleSingleTweet_New needs for the status API.
			if(parseConfig.Url.Contains("mobile.twitter") && Regex.Match(parseConfig.PageContent, @"</script>\s*Cookies=").Success)
				return HandleSingleTweet_New(parseConfig);

			MatchCollection mc;
			// Mobile pages mark embedded links with TweetEntity anchors, while desktop pages use
			// data-expanded-url. Links ending in twitter.com are skipped, and the first link that
			// resolves to any video wins.
			if (parseConfig.Url.Contains("://mobile."))
				mc = Regex.Matches(parseConfig.PageContent, "<a[^>]*class=\"[^\"]*TweetEntity[^\"]*\"[^>]*(title|href)=\"(?<link>https?://[^\"]*)\"");
			else
				mc = Regex.Matches(parseConfig.PageContent, "data-expanded-url=\"(?<link>https?://[^\"]*)\"");
			foreach (Match m in mc)
			{
				if (!m.Groups["link"].Value.EndsWith("twitter.com"))
				{
					VideoParseResult result = ResolveLink(new ParseConfig(HttpUtility.HtmlDecode(m.Groups["link"].Value), parseConfig.Config, parseConfig.Depth));
					if (result != null && result.VideoLinks != null && result.VideoLinks.Count > 0)
					{
						// Generic titles from the other parser are replaced by the tweet text, and
						// a missing image by the page's og:image.
						if (result.Title == "Twitter Video" || result.Title == "Video")
							result.Title = GetTitle(parseConfig.PageContent);

						if (string.IsNullOrEmpty(result.Image))
						{
							Match imageMatch = Regex.Match(parseConfig.PageContent, "<meta[^>]*property=\"og:image\"[^>]*content=\"(?<image>[^\"]*)\"");
							if (imageMatch.Success)
								result.Image = HttpUtility.HtmlDecode(imageMatch.Groups["image"].Value);
						}
						return result;
					}
				}
			}

			// Reached when no branch found media; callers get an empty Twitter result instead of
			// null.
			return EmptyParseResult();
		}

		private ParseResult HandleSingleTweet_New(ParseConfig parseConfig)
		{
			HttpWebRequest req = ((HttpWebRequest)HttpWebRequest.Create("https://api.twitter.com/1.1/statuses/show.json?cards_platform=Web-12&include_blocked_by=1&include_blocking=1&include_cards=1&trim_user=false&tweet_mode=extended&include_ext_media_color=true&id=" + GetId(parseConfig.Url)));
			// The cookie text starts right after the last "Cookies=", which is 8 characters long.
			string Cookies=parseConfig.PageContent.Substring(parseConfig.PageContent.LastIndexOf("Cookies=") + 8);
			CookieContainer cookieCont = new CookieContainer();
			string guestId = HttpUtility.UrlDecode(FindStringBetween(Cookies,"guest_id=",";"));
			string guestToken = HttpUtility.UrlDecode(FindStringBetween(Cookies, "gt=", ";"));
			string personalizationId = HttpUtility.UrlDecode(FindStringBetween(Cookies, "personalization_id=", ";"));
			// Each cookie is added only when its value was found. The guest token also goes in the
			// x-guest-token header.
			if (guestId != null)
				cookieCont.Add(new Cookie("guest_id", guestId, "/", ".twitter.com"));
			if (guestToken != null)
				cookieCont.Add(new Cookie("gt", guestToken, "/", ".twitter.com"));
			if (personalizationId != null)
				cookieCont.Add(new Cookie("personalization_id", personalizationId, "/", ".twitter.com"));

			req.CookieContainer = cookieCont;
			req.Headers.Add("authorization: Bearer YOUR_BEARER_TOKEN");
			req.Headers.Add("x-guest-token: "+ guestToken);
			req.Referer = parseConfig.Url;
			string content = parseConfig.PageContent;

			// The page itself is searched first. The API request is sent only when the page has no
			// video links, which saves a network call.
			List<VideoLink> vids = ExtractVideoLinks(content);
			if (vids.Count == 0)
			{
				if (TestMode)
					lastPageContent += req.RequestUri + Environment.NewLine + "***************" + Environment.NewLine;
				AddSourceSpecificHeaders(req);
				content = GetResponse(req);
				if (TestMode)
					lastPageContent += content + Environment.NewLine;
				vids = ExtractVideoLinks(content);
			}
			if (vids.Count == 0)
			{
				Match mc = Regex.Match(content, @"""expanded_url""\s*:\s*""(?<link>[^""]*)""");
				if (mc.Success)
				{
					string link = mc.Groups["link"].Value.Replace("\\/", "/");
					link = link.Replace("http://", "https://");

					// The expanded link is only resolved when it differs from this tweet, ignoring
					// the mobile host. Otherwise ResolveLink would parse the same page again.
					if (!UrlEqual(link, parseConfig.Url)) // prevent resolving the same page again
					{
						VideoParseResult result2 = ResolveLink(new ParseConfig(link, parseConfig.Config, parseConfig.Depth));

						if (result2 != null)
						{
							if (result2.Title == "Twitter Video" || result2.Title == "Video")
								result2.Title = GetSongName(parseConfig, content);

							if (string.IsNullOrEmpty(result2.Image))
								result2.Image = GetImageTwitter(content);

							return result2;
						}
					}
				}
			}

			string image = GetImageTwitter(content);
			MediaType mt = MediaType.Video;
			// No video but an image means the tweet is a photo, so the image becomes the single
			// link and the media type changes to Photo.
			if (!string.IsNullOrEmpty(image) && vids.Count==0)//picture?
			{
				string pictureType = image.Substring(image.LastIndexOf('.') + 1);
				// When the last dot belongs to the host, the text after it is not three letters
				// long, so the value between "format=" and "&" is used instead;
				// "format=jpg&name=small" gives "jpg".
				if(pictureType.Length != 3)//in case the picturetype is declared later
					pictureType = FindStringBetween(image, "format=", "&");
				vids.Add(new VideoLink(image, new FormatInfo(pictureType, 480, 128, false, false)));
				mt = MediaType.Photo;
			}
			return new VideoParseResult(mt, null, vids, null, GetSource(), GetSongName(parseConfig, content), 30, image, "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
		}
		private string GetSongName(ParseConfig parseConfig, string text)
		{
			// Escaped quotes are removed first, so the [^"]* capture below does not end inside the
			// tweet text.
			text = text.Replace(@"\""", "");
			// The full_text that follows this tweet's own id key is preferred. Otherwise the last
			// full_text in the text is used, because the search runs right to left. Text from the
			// first "http" on is cut, which drops trailing links.
			Match nameMatch = Regex.Match(text, GetId(parseConfig.Url)+"\":\\{[^\\}]*\"full_text\"\\s*:\\s*\"(?<name>[^\"]*)\"");
			string resultName = "Twitter";
			if (nameMatch.Success)
				resultName = Utils.ParseJsonString(nameMatch.Groups["name"].Value.Replace("\\/", "/")).Split(new string[] { "http" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
			else
			{
				nameMatch = Regex.Match(text, "\"full_text\"\\s*:\\s*\"(?<name>[^\"]*)\"", RegexOptions.RightToLeft);
				if (nameMatch.Success)
					resultName = Utils.ParseJsonString(nameMatch.Groups["name"].Value.Replace("\\/", "/").Split(new string[] { "http" }, StringSplitOptions.RemoveEmptyEntries)[0]).Trim();
			}
			resultName = Utils.RemoveEverythingButSymbols(resultName);
			// Falls back to "Twitter" when the name is empty after symbol filtering.
			if (resultName == "")
				resultName = "Twitter";
			return resultName;
		}

		private string GetImageTwitter(string text)
		{
			// Tries media_url_https first, then the url inside image_value. Returns null when
			// neither is found.
			Match mc = Regex.Match(text, "\"media_url_https\"\\s*:\\s*\"(?<image>[^\"]*)\"");
			string image = null;
			if (!mc.Success)
				mc = Regex.Match(text, "\"image_value\"\\s*:\\s*\\{\\s*\"url\"\\s*:\\s*\"(?<image>[^\"]*)\"");
			if (mc.Success)
				image = Utils.ParseJsonString(mc.Groups["image"].Value.Replace("\\/", "/"));
			return image;
		}
		private List<VideoLink> ExtractVideoLinks(string text)
		{
			List<VideoLink> videoLinks = new List<VideoLink>();
			// The first pass keeps only mp4 links with a "/WxH" segment and takes H as the
			// quality, e.g. ".../vid/1280x720/a.mp4" gives 720. The found list drops repeated
			// links.
			MatchCollection mc = Regex.Matches(text, "\"url\"\\s*:\\s*\"(?<link>[^\"]*/\\d+x(?<quality>\\d+)[^\"]*\\.mp4[^\"]*)\"");

			List<string> found = new List<string>();
			foreach (Match m in mc)
			{
				string videoLink = m.Groups["link"].Value.Replace("\\/", "/");
				if (!found.Contains(videoLink))
				{
					found.Add(videoLink);
					videoLinks.Add(new VideoLink(videoLink, new FormatInfo("mp4", int.Parse(m.Groups["quality"].Value), 128, false, false)));
				}
			}
			// Any other mp4 link gets the fixed value 480. A vmap playlist is tried only when both
			// mp4 passes found nothing.
			if (videoLinks.Count == 0)
			{
				mc = Regex.Matches(text, "\"url\"\\s*:\\s*\"(?<link>[^\"]*\\.mp4[^\"]*)\"");
				foreach (Match m in mc)
				{
					string videoLink = m.Groups["link"].Value.Replace("\\/", "/");
					if (!found.Contains(videoLink))
					{
						found.Add(videoLink);
						videoLinks.Add(new VideoLink(videoLink, new FormatInfo("mp4", 480, 128, false, false)));
					}
				}
			}
			if (videoLinks.Count == 0)
			{
				Match twimgPlaylist = Regex.Match(text, "\"string_value\":\"(?<vmapLink>http[^\"]*\\.vmap)\"");
				if (twimgPlaylist.Success)
				{
					string playlistContent = RetrieveURL(twimgPlaylist.Groups["vmapLink"].Value.Replace("\\/", "/"), 0);
					videoLinks = twitterWimgParser.GetVideosTwimg(playlistContent);
				}
			}
			return videoLinks;
		}
		private bool UrlEqual(string url1, string url2)
		{
			// Compares two links while ignoring the "mobile." host prefix, so mobile and desktop
			// forms of one page count as equal.
			return url1.Replace("://mobile.", "://") == url2.Replace("://mobile.", "://");
		}

		private bool IsMetaRefreshToSelf(string text, string url)
		{
			Match metaMatch = Regex.Match(text, "<META[^>]*content=\"0;\\s*URL=(?<url>[^\"]*)\"[^>]*>", RegexOptions.IgnoreCase);
			if (metaMatch.Success && metaMatch.Value.Contains("http-equiv=\"refresh\""))
			{
				int startIndexUrlHost = url.IndexOf('/', 9);
				if (startIndexUrlHost > -1)
				{
					string flexRedirectPath = FindStringBetween(metaMatch.Groups["url"].Value, "path=", "&");
					// True when the host plus the decoded "path=" value of the refresh target
					// rebuilds the given url exactly.
					if (!string.IsNullOrEmpty(flexRedirectPath) && url.Substring(0, startIndexUrlHost) + HttpUtility.UrlDecode(flexRedirectPath) == url)
						return true;
				}
			}
			return false;
		}

		private VideoParseResult ResolveLink(ParseConfig parseConfig)
		{
			// snpy.tv links give null straight away and are never visited a second time.
			if (parseConfig.Url.Contains("snpy.tv")) // Prevent visiting snpy.tv the second time
				return null;

			ParserBase parser = parserManager.GetParserForUrl(parseConfig.Url, null, false);
			// A link only the default parser handles is read as a playlist, and only at depth 0.
			// Its first video is followed if it differs from the link itself. Every other case
			// returns null.
			if (parser is DefaultParser)
			{
				if (parseConfig.Depth < 1)
				{
					PlaylistParserResult playlistParserResult = (parser.ParseUrl(new ParseConfig(parseConfig.Url, parseConfig.Config, parseConfig.Depth + 1)) as PlaylistParserResult);
					if (playlistParserResult != null && playlistParserResult.Videos != null && playlistParserResult.Videos.Count > 0 && !UrlEqual(playlistParserResult.Videos[0].VideoUrl, parseConfig.Url))
						return ResolveLink(new ParseConfig(playlistParserResult.Videos[0].VideoUrl, parseConfig.Config, parseConfig.Depth + 1));
				}
				return null;
			}
			// Dedicated parsers are used only below depth 2, and playlist links are refused, so
			// one tweet resolves to at most one video result.
			if (parseConfig.Depth < 2)
			{
				if (parser.IsPlaylist(parseConfig.Url))
					return null;
				else
					return parser.ParseUrl(new ParseConfig(parseConfig.Url, parseConfig.Config, parseConfig.Depth + 1)) as VideoParseResult;
			}
			return null;
		}

		private ParseResult HandleLegacySearchTweetUrl(ParseConfig parseConfig, ref string pageContent)
		{
			// Decodes the caller's buffer in place through ref, so later regexes and the caller
			// both see the decoded page.
			pageContent = HttpUtility.HtmlDecode(pageContent);
			Match vmapMatch = Regex.Match(pageContent, "\"vmap_url\":\"(?<vmap>http[^\"]*)\"");

			List<VideoLink> videoLinks = new List<VideoLink>();
			if (vmapMatch.Success)
			{
				string vmap = vmapMatch.Groups["vmap"].Value.Replace("\\/", "/");
				string playlistContent = RetrieveURL(vmap, 0);
				videoLinks = twitterWimgParser.GetVideosTwimg(playlistContent);
			}
			else
			{
				vmapMatch = Regex.Match(pageContent, "\"player_url\":\"(?<link>http[^\"]*)\"");
				if (vmapMatch.Success)
				{
					VideoParseResult result = ResolveLink(new ParseConfig(vmapMatch.Groups["link"].Value.Replace("\\/","/"), parseConfig.Config, parseConfig.Depth));
					if (result != null)
						return result;
					else
						return this.EmptyParseResult();
				}
				// Reads url, format and bitRate entries; the bitrate is divided by 10000, so
				// 832000 becomes 83.
				MatchCollection mc = Regex.Matches(pageContent, "\\{\"url\":\"(?<url>http[^\"]*)\",\"contentType\":\"video\\\\/(?<format>[^\"]*)\",\"bitRate\":(?<bitrate>\\d+)\\}");
				foreach (Match m in mc)
				{
					string url = m.Groups["url"].Value.Replace("\\/", "/");
					videoLinks.Add(new VideoLink(url, new FormatInfo(m.Groups["format"].Value, GetHeight(url), int.Parse(m.Groups["bitrate"].Value) / 10000, false, false)));
				}

				// The video_url fallback runs only offline. m3u8 links expand into several
				// variants, and other links take their type from the content_type that follows
				// them.
				if(videoLinks.Count==0 && !Online)
				{
					foreach (Match m in Regex.Matches(pageContent, "[\\{\\,]\"video_url\":\"(?<url>http[^\"]*)\","))
					{
						string url = m.Groups["url"].Value.Replace("\\/", "/");
						if (url.Contains(".m3u8"))
							videoLinks.AddRange(twitterWimgParser.TwitterM3U8ToVideoLinks(url));
						else
						{
							string type = FindStringBetween(pageContent.Substring(m.Index), "\"content_type\":\"video\\/", "\"");
							int height = GetHeight(url);
							videoLinks.Add(new VideoLink(url, new FormatInfo(type, height ,GetAudioBitrateFromHeight(height), false, false)));
						}
					}
				}
			}

			// The title comes from the undecoded PageContent, and the tweet's "text" field is used
			// only when GetTitle returned the default "Twitter".
			string title = GetTitle(parseConfig.PageContent);
			if (title == "Twitter")
			{
				Match nameMatch = Regex.Match(pageContent, "\"text\"\\s*:\\s*\"(?<songName>[^\"]+)\"");
				if (nameMatch.Success)
					title = Utils.RemoveEverythingButSymbols(Utils.ParseJsonString(nameMatch.Groups["songName"].Value.Replace("\\/", "/")));
			}
			return new VideoParseResult(null, videoLinks, null, GetSource(), title, 30, GetImage(pageContent), "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
		}

		private int GetAudioBitrateFromHeight(int height)
		{
			// Maps height to a bitrate value: 1080 gives 192, 720 gives 128, 480 or less gives 64.
			if (height > 720)
				return 192;
			if (height > 480)
				return 128;
			return 64;
		}

		private int GetHeight(string url)
		{
			// Reads H from a "/WxH/" path segment, so "/640x360/" gives 360. Without one the
			// result is 480.
			Match m = Regex.Match(url, @"/\d+x(?<height>\d+)/");
			if(m.Success)
				return int.Parse(m.Groups["height"].Value);
			return 480;
		}

		private string GetImage(string pageContent)
		{
			// Matches the JSON-escaped form "https:\/\/" and returns it unescaped; only links
			// containing jpg or png count.
			Match imageMatch = Regex.Match(pageContent, "\"image_src\":\"(?<image>https?:\\\\/\\\\/[^\"]*(jpg|png)[^\"]*)\"");
			if (imageMatch.Success)
				return imageMatch.Groups["image"].Value.Replace("\\/", "/");
			return "";
		}

		private string GetImagePartial(string pageContent)
		{
			// Video thumbnails are preferred, then any image tagged VideoPreview-image. Returns ""
			// when neither matches.
			Match imageMatch = Regex.Match(pageContent, "<img[^>]*src=\"(?<image>[^\"]*ext_tw_video_thumb/[^\"]*\\.jpg)\"");
			if (imageMatch.Success)
				return imageMatch.Groups["image"].Value;

			imageMatch = Regex.Match(pageContent, "<img[^>]*src=\"(?<image>[^\"]*)\"[^>]*class=\"[^\"]*VideoPreview-image[^\"]*\"");
			if (imageMatch.Success)
				return imageMatch.Groups["image"].Value;

			return "";
		}

		private string GetTitle(string pageContent)
		{
			string title = "Twitter";
			// Only the first line of the page title is used. For example, Name on Twitter: "Nice
			// clip https…" becomes Nice clip: the part before "on Twitter:" is dropped, the text
			// is cut at " http", and quotes are removed.
			string tweet = FindStringBetween(pageContent, "<title>", "<");
			if (!string.IsNullOrEmpty(tweet))
				tweet = HttpUtility.HtmlDecode(tweet).Split('\n')[0];
			if (!string.IsNullOrEmpty(tweet))
			{
				title = WebUtility.HtmlDecode(tweet);
				string[] split = title.Split(new string[] { "on Twitter:" }, StringSplitOptions.RemoveEmptyEntries);
				if (split.Length > 1)
					title = split[1].Trim();

				title = title.Split(new string[] { " - http" }, StringSplitOptions.RemoveEmptyEntries)[0];
				title = title.Split(new string[] { " http" }, StringSplitOptions.RemoveEmptyEntries)[0];
				title = title.Replace("\"","");
			}
			// Symbol filtering also covers the default "Twitter".
			return Utils.RemoveEverythingButSymbols(title);
		}

		private string GetThumbnail(string tweetText)
		{
			// Returns the unescaped posterImageUrl, or null when it is absent or empty.
			string thumbnail = FindStringBetween(tweetText, "\"posterImageUrl\":\"", "\"");
			if (!string.IsNullOrEmpty(thumbnail))
				return thumbnail.Replace("\\/", "/");
			return null;
		}

		protected override void AddSourceSpecificHeaders(HttpWebRequest req)
		{
			// The base headers are applied first, so the values set below override them.
			base.AddSourceSpecificHeaders(req);
			req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
			req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
			req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
			req.KeepAlive = true;
		}

		private List<VideoLink> GetVideoLinks(string tweetText)
		{
			// A direct "source" link is used as one link whose type is the text after its last
			// dot. Without it, the vmapUrl playlist is fetched and read by the twimg parser.
			string vmapUrl = FindStringBetween(tweetText, "\"source\":\"", "\"");
			string vmapContent;
			if (string.IsNullOrEmpty(vmapUrl))
			{
				vmapUrl = FindStringBetween(tweetText, "\"vmapUrl\":\"", "\"").Replace("\\/", "/");
				vmapContent = RetrieveURL(vmapUrl, 0);
				return twitterWimgParser.GetVideosTwimg(vmapContent);
			}
			List<VideoLink> videoLinks = new List<VideoLink>();
			vmapUrl = vmapUrl.Replace("\\/", "/");
			string fileType = vmapUrl.Substring(vmapUrl.LastIndexOf('.') + 1);
			VideoLink videoLink = new VideoLink(vmapUrl, new FormatInfo(fileType, 360, 128, false, false));
			videoLinks.Add(videoLink);
			return videoLinks;
		}

		public override string GetSource()
		{
			return "Twitter";
		}

		public override ParseResult EmptyParseResult()
		{
			// No media and no URL, with NotNeeded, so it is not mistaken for a private-account
			// result.
			return new VideoParseResult(null, null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.NotNeeded, "", "", "");
		}
	}
}
