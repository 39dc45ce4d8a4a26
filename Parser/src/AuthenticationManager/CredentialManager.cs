using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Configuration;

namespace AuthenticationManager
{
    /// <summary>
    /// User names and passwords by key (such as "Proxy"), kept in Credentials.xml in the settings
    /// folder.
    /// </summary>
    public class CredentialManager
    {
        private static readonly CredentialManager instance = new CredentialManager();

        public static CredentialManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Key to (user, password).
        /// </summary>
        private Dictionary<string, KeyValuePair<string, string>> m_Credentials = new Dictionary<string, KeyValuePair<string, string>>();

        internal CredentialManager()
        {
            // With no file there are no credentials. A key repeated in the file keeps its last
            // entry, and a missing attribute is read as null.
            string path = ConfigurationManager.SettingsFile("Credentials.xml");
            if (!File.Exists(path))
                return;
            foreach (XElement credential in XElement.Load(path).Elements("Credential"))
            {
                m_Credentials[(string)credential.Attribute("Key")] =
                    new KeyValuePair<string, string>((string)credential.Attribute("User"), (string)credential.Attribute("Password"));
            }
        }

        /// <summary>
        /// (user, password) saved under the key; ("", "") when there is none.
        /// </summary>
        public KeyValuePair<string, string> GetCredentioal(string key)
        {
            KeyValuePair<string, string> credential;
            if (m_Credentials.TryGetValue(key, out credential))
                return credential;
            return new KeyValuePair<string, string>("", "");
        }

        public void AddCredentioal(string user, string password, string key)
        {
            // A key that exists is replaced.
            m_Credentials[key] = new KeyValuePair<string, string>(user, password);
            // The whole file is rewritten from memory on each call.
            new XElement("Credentials", m_Credentials.Select(c => new XElement("Credential",
                new XAttribute("Key", c.Key), new XAttribute("User", c.Value.Key), new XAttribute("Password", c.Value.Value))))
                .Save(ConfigurationManager.SettingsFile("Credentials.xml"));
        }
    }
}
