using System.Collections.Generic;
using AuthenticationManager;

namespace Parser.Parsers
{
    public enum ParserId { Base, Twitter, Izlesene, LiveLeak, YouTubeUser, YouTubePlaylistPlay }

    public enum MediaType { Video, Photo }

    public abstract class ParseResult
    {
        /// <summary>
        /// Source, Result and Url are fixed here; only Title and Image can be changed later.
        /// </summary>
        protected ParseResult(string source, string title, string image, AuthenticationNeededReason result, string url)
        {
            Source = source;
            Title = title;
            Image = image;
            Result = result;
            Url = url;
        }

        public string Source { get; private set; }

        public string Title { get; set; }

        public string Image { get; set; }

        public AuthenticationNeededReason Result { get; private set; }

        public string Url { get; private set; }
    }

    /// <summary>
    /// One media with the links it can be fetched from; Length is in seconds.
    /// </summary>
    public class VideoParseResult : ParseResult
    {
        /// <summary>
        /// Without a media type the result is a video.
        /// </summary>
        public VideoParseResult(string id, List<VideoLink> videoLinks, string playlistId, string source, string title, int length, string image, string artist, AuthenticationNeededReason result, string url, string album, string description)
            : this(MediaType.Video, id, videoLinks, playlistId, source, title, length, image, artist, result, url, album, description)
        {
        }

        /// <summary>
        /// VideoLinks may be null, as in results that carry only a reason for needing a login.
        /// </summary>
        public VideoParseResult(MediaType mediaType, string id, List<VideoLink> videoLinks, string playlistId, string source, string title, int length, string image, string artist, AuthenticationNeededReason result, string url, string album, string description)
            : base(source, title, image, result, url)
        {
            MediaType = mediaType;
            Id = id;
            VideoLinks = videoLinks;
            PlaylistId = playlistId;
            Length = length;
            Artist = artist;
            Album = album;
            Description = description;
        }

        public MediaType MediaType { get; private set; }

        public string Id { get; private set; }

        public List<VideoLink> VideoLinks { get; private set; }

        public string PlaylistId { get; private set; }

        /// <summary>
        /// For example, a 3:05 video has a Length of 185.
        /// </summary>
        public int Length { get; private set; }

        public string Artist { get; private set; }

        public string Album { get; private set; }

        public string Description { get; private set; }
    }

    /// <summary>
    /// A list of media pages; Videos is null for an empty result.
    /// </summary>
    public class PlaylistParserResult : ParseResult
    {
        /// <summary>
        /// No login reason, no url, nothing preselected and no play flag.
        /// </summary>
        public PlaylistParserResult(List<PlaylistVideo> videos, string title, string source, string image)
            : this(videos, title, source, image, AuthenticationNeededReason.None, "", false, "", false)
        {
        }

        /// <summary>
        /// SelectAll marks every listed video as chosen.
        /// </summary>
        public PlaylistParserResult(List<PlaylistVideo> videos, string title, string source, string image, AuthenticationNeededReason result, string url, bool selectAll, string artist, bool shouldPlay)
            : base(source, title, image, result, url)
        {
            Videos = videos;
            SelectAll = selectAll;
            Artist = artist;
            ShouldPlay = shouldPlay;
        }

        public List<PlaylistVideo> Videos { get; private set; }

        public bool SelectAll { get; private set; }

        public string Artist { get; private set; }

        public bool ShouldPlay { get; private set; }
    }

    public class PlaylistVideo
    {
        /// <summary>
        /// Thumbnail and artist default to empty.
        /// </summary>
        public PlaylistVideo(string title, string videoUrl, string length)
            : this(title, videoUrl, length, "", "")
        {
        }

        public PlaylistVideo(string title, string videoUrl, string length, string thumbnail)
            : this(title, videoUrl, length, thumbnail, "")
        {
        }

        public PlaylistVideo(string title, string videoUrl, string length, string thumbnail, string artist)
        {
            Title = title;
            VideoUrl = videoUrl;
            Length = length;
            Thumbnail = thumbnail;
            Artist = artist;
        }

        public string Title { get; private set; }

        public string VideoUrl { get; private set; }

        /// <summary>
        /// As the page shows it, such as "3:05".
        /// </summary>
        public string Length { get; private set; }

        public string Thumbnail { get; private set; }

        public string Artist { get; private set; }
    }
}
