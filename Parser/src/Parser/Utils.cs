using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Parser
{
    /// <summary>
    /// Text helpers shared by the parsers and the option tabs.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// "m:ss" under an hour, "h:mm:ss" from an hour on: 81 gives "1:21", 3725 gives "1:02:05".
        /// </summary>
        public static string SecondsToString(int seconds)
        {
            if (seconds >= 3600)
                return string.Format("{0}:{1:00}:{2:00}", seconds / 3600, seconds % 3600 / 60, seconds % 60);
            return string.Format("{0}:{1:00}", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// The number the text holds, or 0 when it holds none.
        /// </summary>
        public static int ParseInt(string text)
        {
            int number;
            if (text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number;
            return 0;
        }

        /// <summary>
        /// Undoes the escapes of a JSON string: \u00e9, \n, \", \\ and \/.
        /// </summary>
        public static string ParseJsonString(string text)
        {
            return Regex.Replace(text, @"\\(u[0-9a-fA-F]{4}|.)", m =>
            {
                string escape = m.Groups[1].Value;
                if (escape.Length == 5)
                    return ((char)Convert.ToInt32(escape.Substring(1), 16)).ToString();
                switch (escape)
                {
                    case "n": return "\n";
                    case "r": return "\r";
                    case "t": return "\t";
                    case "b": return "\b";
                    case "f": return "\f";
                    default: return escape;
                }
            });
        }

        /// <summary>
        /// Keeps letters, digits, punctuation, symbols and spaces; control characters and
        /// characters outside the Basic Multilingual Plane (emoji) are dropped.
        /// </summary>
        public static string RemoveEverythingButSymbols(string text)
        {
            var result = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || char.IsPunctuation(c) || char.IsSymbol(c) ||
                    char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator)
                    result.Append(c);
            }
            return result.ToString().Trim();
        }

        public static string RemoveAllButNumbers(string text)
        {
            return new string(text.Where(c => c >= '0' && c <= '9').ToArray());
        }
    }
}
