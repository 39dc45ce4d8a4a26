/*
 * Picks the audio link to download and builds the argument string for converting the downloaded
 * file. If the base class finds no link, the parsed links are sorted with the nested comparer so
 * the preferred one ends up last, and that link is taken. Choosing it also decides whether
 * conversion is still needed. Both constructors start with conversion required. The configured
 * format drives both the format weights and the arguments produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
  public class AudioTask : DownloadTask
  {
    public AudioTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer = null)
      : base(parser, config, url, tasksManager, referrer)
    {
      m_ConversionNeeded = true;
    }


    public AudioTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
      : base(t, parser, tasksManager)
    {
      m_ConversionNeeded = true;

      m_Config = new AudioTaskConfig((XmlElement)t.GetElementsByTagName("Config")[0]);
    }

    /// <summary>
    /// A higher weight sorts later and so wins ties. m4a, aac and wav outputs favour m4a sources;
    /// every other output favours mp4.
    /// </summary>
    private Dictionary<string, int> GetAudioFormatWeight(AudioTaskConfig cfg)
    {
      var audiotypes = new Dictionary<string, int>();
      if (cfg.Format == "m4a" || cfg.Format == "aac" || cfg.Format == "wav")
      {
        audiotypes.Add("m4a", 3);
        audiotypes.Add("webm", 2);
        audiotypes.Add("mp4", 1);
      }
      else
      {
        audiotypes.Add("m4a", 1);
        audiotypes.Add("webm", 2);
        audiotypes.Add("mp4", 3);
      }
      return audiotypes;
    }

    public override VideoLink FindBestVideoLinkAccordingToConfiguration()
    {
      var videoLink = base.FindBestVideoLinkAccordingToConfiguration();
      if (videoLink != null)
        return videoLink;

      // Drops the first character of the quality value's string form and parses the rest, so a
      // name of one letter plus digits yields those digits; any other shape throws
      // FormatException.
      int quality = int.Parse(((AudioTaskConfig)m_Config).AudioQuality.ToString().Substring(1));

      // SORTING       
      VidParseResult.VideoLinks.Sort(new QualityComparer(quality, GetAudioFormatWeight((AudioTaskConfig)m_Config)));

      // Last() throws if the list is empty. Links with a null FormatInfo sort first, so a null
      // here means no link had one.
      var res = VidParseResult.VideoLinks.Last();
      if (res.FormatInfo == null)
        return null;

      // Conversion is skipped only when the source format already matches the target and is not
      // m4a; an m4a source is always passed through the converter.
      m_ConversionNeeded = !m_Config.Format.Equals(res.FormatInfo.Format) || res.FormatInfo.Format == "m4a";
      return res;
    }

    public override string GetConversionParams(string originalFile, string convertedFilePath)
    {
      // Without a dot, LastIndexOf returns -1 and the whole name becomes the extension.
      string originalFileExt = originalFile.Substring(originalFile.LastIndexOf('.') + 1);
      int quality = int.Parse(((AudioTaskConfig)m_Config).AudioQuality.ToString().Substring(1));


      if (m_Config.Format == "wav")
      {
        return "-i \"" + originalFile + "\" -y \"" + convertedFilePath + "\"";
      }

      // mp3 sources are re-encoded to AAC at the target bitrate; m4a and any other sources have
      // their audio stream copied unchanged.
      if (m_Config.Format == "m4a")
      {
        if (originalFileExt == "mp3")
        {
          return string.Format("-i \"{0}\" -c:a aac -b:a {1}k -strict -2 \"{2}\"", originalFile, quality, convertedFilePath);
        }

        else if (originalFileExt == "m4a")
        {
          return "-i \"" + originalFile + "\" -vn -c:a copy \"" + convertedFilePath + "\"";
        }

        else if (originalFileExt == "webm")
        {
          return string.Format("-i \"{0}\" -vn -ab {1}k -strict -2 -y \"{2}\"", originalFile, quality, convertedFilePath);
        }
        else return "-i \"" + originalFile + "\" -vn -c:a copy \"" + convertedFilePath + "\"";

        
      }
      // For aac output, webm and mp3 sources are re-encoded at the target bitrate, and anything
      // else is stream-copied.
      if (m_Config.Format == "aac")
      {

        if (originalFileExt == "webm")
        {
          return string.Format("-i \"{0}\" -vn -ab {1}k -strict -2 -y \"{2}\"", originalFile, quality, convertedFilePath);
        }

        else if (originalFileExt == "mp3")
        {
          return string.Format("-i \"{0}\" -strict experimental -c:a aac -b:a {1}k \"{2}\"", originalFile, quality, convertedFilePath);
        }

        else return "-i \"" + originalFile + "\" -acodec copy \"" + convertedFilePath + "\"";


      }

      // Every other format is encoded as MP3 with libmp3lame at the target bitrate.
      return string.Format("-i \"{0}\" -y -acodec libmp3lame -ab {1}k  \"{2}\"", originalFile, quality, convertedFilePath);
    }

    private class QualityComparer : IComparer<VideoLink>
    {
      private int m_AudioQuality;
      private Dictionary<string, int> m_Formats;

      public QualityComparer(int aQuality, Dictionary<string, int> formats)
      {
        m_AudioQuality = aQuality;
        m_Formats = formats;
      }

      /// <summary>
      /// The sort is ascending, so whichever link compares greatest ends up last and is chosen.
      /// Later checks run only when both infos exist.
      /// </summary>
      public int Compare(VideoLink x, VideoLink y)
      {
        var fi_x = x.FormatInfo;
        var fi_y = y.FormatInfo;

        int result = this.CompareAudioQuality(fi_x, fi_y);
        if (result == 0 && fi_x != null && fi_y != null)
          result = this.CompareVideoQuality(fi_x, fi_y);

        if (result == 0 && fi_x != null && fi_y != null)
          result = CompareFormats(fi_x, fi_y);

        return result;
      }

      /// <summary>
      /// Links at or above the target all compare equal here. Below it, higher is better: with a
      /// target of 128, 96 vs 64 gives 32, so 96 sorts later.
      /// </summary>
      private int CompareAudioQuality(FormatInfo fi_x, FormatInfo fi_y)
      {

        if (fi_x == null && fi_y == null)
          return 0;
        if (fi_x == null)
          return -1;
        if (fi_y == null)
          return 1;

        if (fi_x.AudioQuality < m_AudioQuality && fi_y.AudioQuality >= m_AudioQuality)
          return -1;

        if (fi_x.AudioQuality >= m_AudioQuality && fi_y.AudioQuality < m_AudioQuality)
          return 1;

        if (fi_x.AudioQuality < m_AudioQuality && fi_y.AudioQuality < m_AudioQuality)
          return fi_x.AudioQuality - fi_y.AudioQuality;


        return 0;


      }

      /// <summary>
      /// The order is reversed, so a lower audio-plus-height score sorts later. Audio 128 with
      /// height 0 beats 160 with height 0, which prefers the smallest stream that meets the target.
      /// </summary>
      private int CompareVideoQuality(FormatInfo fi_x, FormatInfo fi_y)
      {

        int scoreX = fi_x.AudioQuality + fi_x.Height;
        return (fi_y.AudioQuality + fi_y.Height) - scoreX;
      }

      private int CompareFormats(FormatInfo fi_x, FormatInfo fi_y)
      {
        if (m_Formats.ContainsKey(fi_x.Format) && m_Formats.ContainsKey(fi_y.Format))
        {
          return m_Formats[fi_x.Format] - m_Formats[fi_y.Format];
        }

        return 0;
      }


    }

  }
}
