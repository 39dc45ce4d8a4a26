using Parser.Tasks.Config;

namespace Parser.Parsers
{
    /// <summary>
    /// What one parse needs: the address, the task's settings and how deep in a chain of parses it
    /// is. FromFile, when set, is read instead of fetching the address.
    /// </summary>
    public class ParseConfig
    {
        public ParseConfig(string url, TaskConfig config, int depth)
        {
            Url = url;
            Config = config;
            Depth = depth;
        }

        public string Url { get; set; }

        public TaskConfig Config { get; set; }

        public int Depth { get; set; }

        public string FromFile { get; set; }

        public string Referrer { get; set; }

        public string ActualUrl { get; set; }

        public string PageContent { get; set; }

        public ParseConfig Clone()
        {
            return (ParseConfig)MemberwiseClone();
        }
    }
}
