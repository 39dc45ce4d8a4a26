using System.Collections.Generic;

namespace Parser
{
    /// <summary>
    /// One media a parser found: the addresses of its parts, in order, and its format.
    /// </summary>
    public class VideoLink
    {
        public VideoLink(string url, FormatInfo formatInfo)
        {
            Url = new List<string> { url };
            FormatInfo = formatInfo;
        }

        public List<string> Url { get; private set; }

        public FormatInfo FormatInfo { get; private set; }
    }

    public class FormatInfo
    {
        public FormatInfo(string format, int height, int audioQuality, bool audioOnly, bool videoOnly)
        {
            Format = format;
            Height = height;
            AudioQuality = audioQuality;
            AudioOnly = audioOnly;
            VideoOnly = videoOnly;
        }

        public string Format { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// In kbps.
        /// </summary>
        public int AudioQuality { get; private set; }

        public bool AudioOnly { get; private set; }

        public bool VideoOnly { get; private set; }
    }
}
