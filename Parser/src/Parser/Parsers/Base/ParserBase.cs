/*
 * Base for site parsers: ParseUrl is the shared pipeline, and subclasses supply the site-specific
 * steps. The pipeline stops when Depth passes 4 while Online, and otherwise takes the page text
 * from a local file or from RetrieveURL. It stores the text in PageContent and hands the config to
 * ParserContent; any exception goes to HandleParseException, which by default returns
 * EmptyParseResult. RetrieveURL builds the request, attaches the authenticator's cookies, runs the
 * AddSourceSpecificHeaders hook and reads the body through GetResponse. The static Online and
 * TestMode flags are shared by every parser instance.
 */
using AuthenticationManager;
using Configuration;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Parser.Parsers;

namespace Parser.Parsers.Base
{
    public abstract class ParserBase
    {
        protected AuthenticatorBase m_Authenticator;

        public AuthenticatorBase Authenticator
        {
            get { return m_Authenticator; }
        }


        /// <summary>
        /// Filled only in TestMode, with each requested URL and its response; getPageContent
        /// returns it.
        /// </summary>
        protected string lastPageContent;

        public static bool Online = false;
        public static bool TestMode = false;

        /// <summary>
        /// Read once per instance from the process command line; it turns on the debug log that
        /// ParseUrl writes.
        /// </summary>
        bool exportLogs = Environment.CommandLine.Contains("--writelogs");

        public ParserBase(AuthenticatorBase authenticator)
        {
            m_Authenticator = authenticator;
            lastPageContent = "";
        }
        public virtual bool AllowClipboardAutoDetect()
        {
            return true;
        }
        /// <summary>
        /// Returns the text after the first from up to the next to. It returns the rest of the
        /// string when to is absent, and null when from is absent. Example: "a?q=rock&amp;x" with
        /// "q=" and "&amp;" gives start 2 and end 8, so Substring(4, 4) gives "rock".
        /// </summary>
        protected static string FindStringBetween(string str, string from, string to)
        {
            int startIndex = str.IndexOf(from);
            if (startIndex != -1)
            {
                int endIndex = str.IndexOf(to, startIndex + from.Length);
                if (endIndex != -1)
                    return str.Substring(startIndex + from.Length, endIndex - from.Length - startIndex);
                else
                    return str.Substring(startIndex + from.Length);
                               
            }
            return null;
        }
        protected static string FindStringBetween(string str, string from, char to)
        {
            return FindStringBetween(str, from, to.ToString());
        }

        public string GetResponse(HttpWebRequest req)
        {

            string actualUrls;
            return GetResponse(req, out actualUrls);
        }
        public string GetResponse(HttpWebRequest req, out string actualUrls)
        {
            // In Online mode the per-site timeout is forced before the request is sent.
            if (Online)
                req.Timeout = GetOnlineDefaultTimeout();
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (Exception e)
            {

                // The request is aborted before the exception is passed on to the caller.
                req.Abort();
                throw e;
            }

            // Disposed on every way out, also when reading the body fails.
            using HttpWebResponse response = resp;
            Stream s = resp.GetResponseStream();
            Encoding encode = GetEncoding();
            var reader = new StreamReader(s, encode);
            string result = reader.ReadToEnd();
            // The body, the headers and ResponseUri are all read before Close, which disposes them.

            if (req.RequestUri.ToString().Contains("mobile.twitter"))
                result = result + "Cookies=" + resp.Headers["Set-Cookie"];
            // ResponseUri is the address that answered, which differs from the request URL after a
            // redirect.
            actualUrls = resp.ResponseUri.ToString();
            resp.Close();
            return result;
        }

        protected virtual Encoding GetEncoding()
        {
            return Encoding.GetEncoding("utf-8");
        }

        /// <summary>
        /// The base rule rejects download-page links in any letter case; overrides combine it with
        /// their own checks.
        /// </summary>
        public virtual bool IsUrlSupported(string Url)
        {
            return !Url.ToLower().Contains("mediatool.example/download");
        }

        public virtual string getPageContent()
        {
            return lastPageContent;
        }

        protected string RetrieveURL(string url, int timeout = 0)
        {
            string dummy;
            return RetrieveURL(url, out dummy, timeout);
        }
        protected string RetrieveURL(string url, out string actualLink, int timeout = 0, string referrer = null)
        {

            // create the web request
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Zero keeps the request's default timeout.
            if (timeout != 0)
                req.Timeout = timeout;
            if (m_Authenticator != null && m_Authenticator.AddCookieContainer())
            {
                // Cookies are attached unless the global configuration is Limited and the
                // authenticator also reports that it is limited in trial.
                if (!GlobalConfiguration.Instance.Limited || !m_Authenticator.IsLimitedInTrial())
                    req.CookieContainer = m_Authenticator.GetCookieContainer();
            }
            if (TestMode)
                lastPageContent = lastPageContent + url + Environment.NewLine + "***************" + Environment.NewLine;
            // Runs after the timeout and cookies are set, so an override can see the cookie
            // container; when Online, the base hook replaces any timeout that was passed in.
            AddSourceSpecificHeaders(req);
            // The referrer argument is used only when the header hook set no Referer.
            if (req.Referer == null && referrer != null)
                req.Referer = referrer;

           


            string result = GetResponse(req, out actualLink);
            if (TestMode)
                lastPageContent = lastPageContent + result + Environment.NewLine;
            return result;
        }

        public abstract bool IsTitleSupported(string title);
        public abstract string FixTitle(string title);
        public virtual ParseResult ParseUrl(ParseConfig parseConfig)
        {
            try
            {
                // Depth above 4 in Online mode is treated as a loop: the URL is written to a new
                // file under Log, named with the current ticks, and an empty result is returned.
                if (parseConfig.Depth > 4 && Online)
                {
                    System.IO.File.AppendAllText("Log/Loop" + DateTime.Now.Ticks, parseConfig.Url);
                    return EmptyParseResult();
                }

                string content;
                // A FromFile path replaces the network fetch, so ActualUrl and the debug log are
                // left untouched.
                if(parseConfig.FromFile!=null)
                {
                    content = File.ReadAllText(parseConfig.FromFile);
                }
                else
                {
                    if (exportLogs)
                    {
                        debugFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ElsaNex\\DebugLog.txt";
                        System.IO.File.AppendAllText(debugFilePath, "Url:" + parseConfig.Url + Environment.NewLine);
                    }
                    string actualUrl;
                    content = RetrieveURL(parseConfig.Url, out actualUrl, referrer: parseConfig.Referrer);
                    
                    
                    parseConfig.ActualUrl = actualUrl;
                    if (exportLogs)
                        System.IO.File.AppendAllText(debugFilePath, "Content:" + content + Environment.NewLine);
                }
                parseConfig.PageContent = content;
                return ParserContent(parseConfig);
            }
            catch (Exception e)
            {


                // debugFilePath stays null until this instance has run a logged network fetch.
                if (exportLogs && debugFilePath != null)    
                   HandleDebugMessage(e);

                return HandleParseException(e, parseConfig.Url, parseConfig.ActualUrl);
            }
        }
        string debugFilePath = null;

        /// <summary>
        /// Appends the message, stack trace and Data of the exception, and of its inner exception
        /// when there is one.
        /// </summary>
        private void HandleDebugMessage(Exception e)
        {
         


            System.IO.File.AppendAllText(debugFilePath, " @Message: " + e.Message + "\n");
            System.IO.File.AppendAllText(debugFilePath, " @StackTrace: " + e.StackTrace + "\n");
            System.IO.File.AppendAllText(debugFilePath, " @Data: " + e.Data.ToString() + "\n");
            if (e.InnerException != null)
            {
                System.IO.File.AppendAllText(debugFilePath, " @Inner Message: " + e.InnerException.Message + "\n");
                System.IO.File.AppendAllText(debugFilePath, " @Inner StackTrace: " + e.InnerException.StackTrace + "\n");
                System.IO.File.AppendAllText(debugFilePath, " @Inner Data: " + e.InnerException.Data.ToString() + "\n");
            }
        }

        protected abstract ParseResult ParserContent(ParseConfig parseConfig);

        public abstract string GetSource();
        public abstract ParseResult EmptyParseResult();
        /// <summary>
        /// Unless a subclass overrides this, failures become empty results instead of exceptions.
        /// </summary>
        public virtual ParseResult HandleParseException(Exception e, string url, string lastUrl)
        {
            return EmptyParseResult();
        }

        protected virtual int GetOnlineDefaultTimeout()
        {
            return 5000;
        }

        protected virtual void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            if (Online)
            {

                req.Timeout = GetOnlineDefaultTimeout();
            }
        }

        public virtual long GetBytesPerRequest(long fileSize, long length)
        {

            return long.MaxValue;
        }

        public virtual bool IsPlaylist(string Url)
        {
            return false;
        }

        /// <summary>
        /// Splits Length evenly across the URLs of the last VideoLink, using integer division.
        /// Example: Length 100 over 3 URLs gives parts 0-33, 33-66 and 66-99. An empty videos list
        /// makes Last throw.
        /// </summary>
        protected List<PlaylistVideo> VideoToPlayListVideos(List<VideoLink> videos, string title, string image, int Length)
        {
            List<PlaylistVideo> list = new List<PlaylistVideo>();
            var urls = videos.Last().Url;
            for (int i = 0; i < urls.Count; i++)
            {
                int min = (Length / urls.Count) * i;
                int max = (Length / urls.Count) * (i + 1);
                string partTime = Utils.SecondsToString(min) + " - " + Utils.SecondsToString(max) + " [Part " + (i + 1) + "]";
                list.Add(new PlaylistVideo(title, urls[i], partTime, image, ""));
            }
            return list;
        }

        public virtual string GetId(string Url)
        {
            return "";
        }

        public virtual ParserId GetParserId()
        {
            return ParserId.Base;
        }
        public virtual bool IsFormatSupported(string format)
        {
            return true;
        }
    }
}
