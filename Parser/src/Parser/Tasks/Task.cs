/*
 * Base of every task. It holds the address, referrer, config and parser, and publishes progress,
 * completion and failure through events. A subclass's Run starts with Parse and ends by calling
 * OnCompleted or OnFailed. Execute wraps Run, so an exception becomes a General failure unless the
 * task has already ended. ToXml and the XmlElement constructor round-trip a task, with its
 * concrete class name stored in Type.
 */
using System;
using System.Xml;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    /// <summary>
    /// A task's state; NonSenddingInforamation once it has ended and sends no more progress.
    /// </summary>
    public enum ProgressState { Waiting, Downloading, Converting, NonSenddingInforamation }

    public enum TaskErrors { General, FolderAccess, LoginRequired, PrivateVideo, Conversion, PlalistError }

    public class CompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Counts of items completed out of the total; single tasks pass 1 and 1.
        /// </summary>
        public CompleteEventArgs(int completeCount, int genralCount)
        {
            CompleteCount = completeCount;
            GenralCount = genralCount;
        }

        public int CompleteCount { get; private set; }

        public int GenralCount { get; private set; }
    }

    public class TaskErrorEventArgs : EventArgs
    {
        public TaskErrorEventArgs(TaskErrors error, int errorCount, int genralCount)
        {
            Error = error;
            ErrorCount = errorCount;
            GenralCount = genralCount;
        }

        public TaskErrors Error { get; private set; }

        public int ErrorCount { get; private set; }

        public int GenralCount { get; private set; }
    }

    /// <summary>
    /// One address to fetch, run by the TasksManager on a worker thread; its events come from
    /// that thread.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Subclasses may replace this after construction, as the playlist task does when loading.
        /// </summary>
        protected TaskConfig m_Config;
        protected ParserBase m_Parser;
        protected TasksManager m_TasksManager;

        protected Task(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer)
        {
            m_Parser = parser;
            m_Config = config;
            m_TasksManager = tasksManager;
            Url = url;
            Referrer = referrer;
        }

        /// <summary>
        /// Reads the element ToXml writes.
        /// </summary>
        protected Task(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : this(parser, new TaskConfig((XmlElement)t.GetElementsByTagName("Config")[0]), t.GetAttribute("Url"), tasksManager,
                t.HasAttribute("Referrer") ? t.GetAttribute("Referrer") : null)
        {
        }

        public TaskConfig Config
        {
            get { return m_Config; }
        }

        public string Url { get; private set; }

        public string Referrer { get; private set; }

        /// <summary>
        /// Parse replaces this on every call.
        /// </summary>
        public ParseResult ParseResult { get; protected set; }

        /// <summary>
        /// Null until the task has made its file.
        /// </summary>
        public string ResultFilePath { get; protected set; }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int Length { get; protected set; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public double Percentage { get; private set; }

        public ProgressState State { get; private set; }

        public event EventHandler<CompleteEventArgs> Completed;

        public event EventHandler<TaskErrorEventArgs> Failed;

        public event EventHandler ProgressChanged;

        public string GetSource()
        {
            return m_Parser.GetSource();
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread, and the percentage is not clamped.
        /// </summary>
        protected internal void SetProgress(double percentage, ProgressState state)
        {
            Percentage = percentage;
            State = state;
            if (ProgressChanged != null)
                ProgressChanged(this, EventArgs.Empty);
        }

        protected void OnCompleted(int completeCount, int genralCount)
        {
            // State is set before the event, so handlers see an ended task, and Execute will not
            // raise a second failure.
            State = ProgressState.NonSenddingInforamation;
            if (Completed != null)
                Completed(this, new CompleteEventArgs(completeCount, genralCount));
        }

        protected void OnFailed(TaskErrors error, int errorCount, int genralCount)
        {
            State = ProgressState.NonSenddingInforamation;
            if (Failed != null)
                Failed(this, new TaskErrorEventArgs(error, errorCount, genralCount));
        }

        /// <summary>
        /// Starts the run: parses the Url, passing the Referrer on, into ParseResult.
        /// </summary>
        protected void Parse()
        {
            SetProgress(0, ProgressState.Downloading);
            var parseConfig = new ParseConfig(Url, m_Config, 0);
            parseConfig.Referrer = Referrer;
            // The Referrer is passed through the ParseConfig.
            ParseResult = m_Parser.ParseUrl(parseConfig);
        }

        protected abstract void Run();

        /// <summary>
        /// Runs the task to its end; what it did not foresee ends it as a General failure.
        /// </summary>
        internal void Execute()
        {
            try
            {
                Run();
            }
            catch (Exception)
            {
                // An exception thrown after the task has ended, for example from a handler, is
                // swallowed without a second event.
                if (State != ProgressState.NonSenddingInforamation)
                    OnFailed(TaskErrors.General, 1, 1);
            }
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement t = document.CreateElement("Task");
            // Type holds the class name, such as "DownloadTask".
            t.SetAttribute("Type", GetType().Name);
            t.SetAttribute("Url", Url);
            // The attribute is omitted for a null referrer. The loading constructor checks
            // HasAttribute, so null comes back as null rather than "".
            if (Referrer != null)
                t.SetAttribute("Referrer", Referrer);
            // Config is written as a child, and the virtual ToXml lets AudioTaskConfig add its
            // quality.
            t.AppendChild(m_Config.ToXml(document));
            return t;
        }
    }
}
