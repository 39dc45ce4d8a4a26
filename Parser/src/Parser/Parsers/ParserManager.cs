using System.Collections.Generic;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// Holds one parser of each kind, sharing one authenticator, and picks the one for an address.
    /// </summary>
    public class ParserManager
    {
        private List<ParserBase> m_Parsers = new List<ParserBase>();
        private DefaultParser m_DefaultParser;

        public ParserManager()
        {
            var authenticator = new AuthenticatorBase();
            var youTubeParser = new YouTubeParser.YouTubeParser(authenticator);
            m_Parsers.Add(new ElsaNexParser(authenticator));
            m_Parsers.Add(new TwitterParser(new TwitterWimgParser(), this, authenticator));
            m_Parsers.Add(new IzleseneParser(authenticator));
            m_Parsers.Add(new LiveLeakParser(authenticator));
            m_Parsers.Add(new YouTubeParser.YouTubeUserParser(authenticator));
            m_Parsers.Add(new YouTubePlaylistParser(authenticator, youTubeParser));
            m_Parsers.Add(youTubeParser);
            m_Parsers.Add(new SoundCloudParser(authenticator));
            m_DefaultParser = new DefaultParser(authenticator);
        }

        /// <summary>
        /// The first parser that claims the address (and, from the clipboard, allows that); else
        /// the first that claims the page title; else the DefaultParser.
        /// </summary>
        public ParserBase GetParserForUrl(string url, string title, bool fromClipboard)
        {
            foreach (ParserBase parser in m_Parsers)
            {
                if (parser.IsUrlSupported(url) && (!fromClipboard || parser.AllowClipboardAutoDetect()))
                    return parser;
            }
            if (title != null)
            {
                foreach (ParserBase parser in m_Parsers)
                {
                    if (parser.IsTitleSupported(title))
                        return parser;
                }
            }
            return m_DefaultParser;
        }
    }
}
