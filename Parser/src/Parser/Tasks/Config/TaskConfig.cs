/*
 * Holds a task's output format and folder, and writes them as attributes of a "Config" element
 * that the XmlElement constructors read back. AudioTaskConfig adds an AudioQuality attribute,
 * stored as the enum name such as "Q192".
 */
using System;
using System.Xml;

namespace Parser.Tasks.Config
{
    /// <summary>
    /// What a task makes (the format, such as "mp4" or "mp3") and the folder it goes to.
    /// </summary>
    public class TaskConfig
    {
        public TaskConfig(string format, string dir)
        {
            Format = format;
            Dir = dir;
        }

        /// <summary>
        /// An absent attribute reads as an empty string, because GetAttribute returns "" for it.
        /// </summary>
        public TaskConfig(XmlElement config)
            : this(config.GetAttribute("Format"), config.GetAttribute("Dir"))
        {
        }

        public string Format { get; private set; }

        public string Dir { get; private set; }

        internal virtual XmlElement ToXml(XmlDocument document)
        {
            XmlElement config = document.CreateElement("Config");
            config.SetAttribute("Format", Format);
            config.SetAttribute("Dir", Dir);
            return config;
        }
    }

    /// <summary>
    /// The name after its first letter is the bitrate in kbps.
    /// </summary>
    public enum AudioQuality { Q64, Q128, Q192, Q256, Q320 }

    public class AudioTaskConfig : TaskConfig
    {
        public AudioTaskConfig(string format, string dir, AudioQuality quality)
            : base(format, dir)
        {
            AudioQuality = quality;
        }

        public AudioTaskConfig(XmlElement config)
            : base(config)
        {
            // Enum.Parse accepts only the names ToXml writes, so an absent attribute, read as "",
            // throws here.
            AudioQuality = (AudioQuality)Enum.Parse(typeof(AudioQuality), config.GetAttribute("AudioQuality"));
        }

        public AudioQuality AudioQuality { get; private set; }

        internal override XmlElement ToXml(XmlDocument document)
        {
            XmlElement config = base.ToXml(document);
            // The name is stored rather than the number, so Enum.Parse on load gives back the same
            // value.
            config.SetAttribute("AudioQuality", AudioQuality.ToString());
            return config;
        }
    }
}
