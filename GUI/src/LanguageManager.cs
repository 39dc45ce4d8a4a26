using System;
using System.IO;
using System.Windows;
using Configuration;

namespace GUI
{
    /// <summary>
    /// Merges the strings of the chosen language (Languages/Language.xaml) into a resource
    /// dictionary; English when that language has no file.
    /// </summary>
    public class LanguageManager
    {
        private static readonly LanguageManager instance = new LanguageManager();

        public static LanguageManager Instance
        {
            get { return instance; }
        }

        public void SetLanguage(ResourceDictionary resources)
        {
            ResourceDictionary language;
            // Loading a language with no compiled file throws IOException; English is then used,
            // and its file is taken to exist.
            try
            {
                language = Load(ConfigurationManager.Instance.Language);
            }
            catch (IOException)
            {
                language = Load("English");
            }
            // Added, not swapped in; lookups through these resources now find the language's
            // strings.
            resources.MergedDictionaries.Add(language);
        }

        private static ResourceDictionary Load(string language)
        {
            var dictionary = new ResourceDictionary();
            // A pack URI into this assembly; the language name is the file name, e.g. "English"
            // gives src/Languages/English.xaml.
            dictionary.Source = new Uri("/GUI;component/src/Languages/" + language + ".xaml", UriKind.Relative);
            return dictionary;
        }
    }
}
