using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Configuration
{
    public enum LiveVideoMode { Download, DownloadFinished }

    public enum SpeedLimit { NoLimit, Maximum, High, Medium, Low, Slow }

    /// <summary>
    /// The user's settings, kept in Settings.xml in the settings folder; a setting the file does
    /// not hold keeps its default.
    /// </summary>
    public class ConfigurationManager
    {
        private static readonly ConfigurationManager instance = new ConfigurationManager();

        public static ConfigurationManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A file of the settings folder (AppData/ElsaNex), made when missing.
        /// </summary>
        public static string SettingsFile(string fileName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ElsaNex");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        internal ConfigurationManager()
        {
            ProxyIP = "";
            LiveVideoMode = LiveVideoMode.DownloadFinished;
            QueueSize = int.MaxValue;
            ConvertQueueSize = int.MaxValue;
            Language = "English";
            SpeedLimit = SpeedLimit.NoLimit;

            string path = SettingsFile("Settings.xml");
            if (!File.Exists(path))
                return;
            foreach (XElement setting in XElement.Load(path).Elements())
            {
                PropertyInfo property = GetType().GetProperty(setting.Name.LocalName);
                if (property == null)
                    continue;
                property.SetValue(this, property.PropertyType.IsEnum
                    ? Enum.Parse(property.PropertyType, setting.Value)
                    : Convert.ChangeType(setting.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        public bool UseDefaultProxy { get; set; }

        public bool UseProxy { get; set; }

        public string ProxyIP { get; set; }

        public int ProxyPort { get; set; }

        public bool DownloadStartedBalloon { get; set; }

        public bool DownloadFinishedBalloon { get; set; }

        public bool MinimizeToTray { get; set; }

        public bool RemoveCompleted { get; set; }

        public bool NeverConvertVideo { get; set; }

        public bool AttachImageToMp3 { get; set; }

        public LiveVideoMode LiveVideoMode { get; set; }

        /// <summary>
        /// How many tasks run at once; int.MaxValue is no limit.
        /// </summary>
        public int QueueSize { get; set; }

        /// <summary>
        /// How many conversions run at once; int.MaxValue is no limit.
        /// </summary>
        public int ConvertQueueSize { get; set; }

        public string Language { get; set; }

        public SpeedLimit SpeedLimit { get; set; }

        public void Save()
        {
            var settings = new XElement("Settings");
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                settings.Add(new XElement(property.Name, Convert.ToString(property.GetValue(this), CultureInfo.InvariantCulture)));
            settings.Save(SettingsFile("Settings.xml"));
        }
    }

    /// <summary>
    /// The edition in use. Limited is always true in the program: nothing unlocks it.
    /// </summary>
    public class GlobalConfiguration
    {
        private static readonly GlobalConfiguration instance = new GlobalConfiguration();

        public static GlobalConfiguration Instance
        {
            get { return instance; }
        }

        private GlobalConfiguration()
        {
            Limited = true;
        }

        public bool Limited { get; private set; }
    }
}
