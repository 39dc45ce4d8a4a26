using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    /// <summary>
    /// Runs the tasks on worker threads, at most QueueSize at once and at most ConvertQueueSize
    /// conversions at once; the unfinished ones are kept in Tasks.xml.
    /// </summary>
    public class TasksManager
    {
        private static readonly object saveLock = new object();
        private readonly object m_Lock = new object();
        private readonly List<Task> m_Waiting = new List<Task>();
        private int m_Running;
        private int m_Converting;

        public TasksManager(ParserManager parserManager)
        {
            ParserManager = parserManager;
            Tasks = new List<Task>();
        }

        public ParserManager ParserManager { get; private set; }

        public List<Task> Tasks { get; private set; }

        /// <summary>
        /// Raised with the new task as sender, before it is queued.
        /// </summary>
        public event EventHandler TaskAdded;

        public Task AddTask(string url, TaskConfig config, string referrer = null)
        {
            Task task = CreateTask(url, config, referrer, null);
            Add(task);
            return task;
        }

        /// <summary>
        /// A PlaylistTask when the address's parser lists several media, an AudioTask for an audio
        /// format, else a DownloadTask.
        /// </summary>
        internal Task CreateTask(string url, TaskConfig config, string referrer, string title)
        {
            ParserBase parser = ParserManager.GetParserForUrl(url, title, false);
            if (parser.IsPlaylist(url))
                return new PlaylistTask(parser, config, url, this, referrer);
            if (config is AudioTaskConfig)
                return new AudioTask(parser, config, url, this, referrer);
            return new DownloadTask(parser, config, url, this, referrer);
        }

        /// <summary>
        /// Queues a failed task again.
        /// </summary>
        public void Retry(Task task)
        {
            Queue(task);
        }

        /// <summary>
        /// Starts waiting tasks up to the current QueueSize, and lets waiting conversions check
        /// ConvertQueueSize again.
        /// </summary>
        public void RefreshQueueSize()
        {
            lock (m_Lock)
            {
                while (m_Running < ConfigurationManager.Instance.QueueSize && m_Waiting.Count > 0)
                {
                    Task task = m_Waiting[0];
                    m_Waiting.RemoveAt(0);
                    m_Running++;
                    var worker = new Thread(() => Work(task));
                    worker.IsBackground = true;
                    worker.Start();
                }
                Monitor.PulseAll(m_Lock);
            }
        }

        /// <summary>
        /// Makes the tasks Tasks.xml holds again and queues them.
        /// </summary>
        public void Load()
        {
            string path = ConfigurationManager.SettingsFile("Tasks.xml");
            if (!File.Exists(path))
                return;
            var document = new XmlDocument();
            document.Load(path);
            foreach (XmlElement t in document.GetElementsByTagName("Task").Cast<XmlElement>().ToList())
            {
                ParserBase parser = ParserManager.GetParserForUrl(t.GetAttribute("Url"), null, false);
                if (t.GetAttribute("Type") == "AudioTask")
                    Add(new AudioTask(t, parser, this));
                else if (t.GetAttribute("Type") == "PlaylistTask")
                    Add(new PlaylistTask(t, parser, this));
                else
                    Add(new DownloadTask(t, parser, this));
            }
        }

        /// <summary>
        /// Runs ffmpeg once a conversion slot is free.
        /// </summary>
        internal int Convert(string arguments)
        {
            lock (m_Lock)
            {
                while (m_Converting >= ConfigurationManager.Instance.ConvertQueueSize)
                    Monitor.Wait(m_Lock);
                m_Converting++;
            }
            try
            {
                return DownloadTask.RunFfmpeg(arguments);
            }
            finally
            {
                lock (m_Lock)
                {
                    m_Converting--;
                    Monitor.PulseAll(m_Lock);
                }
            }
        }

        private void Add(Task task)
        {
            lock (m_Lock)
                Tasks.Add(task);
            if (TaskAdded != null)
                TaskAdded(task, EventArgs.Empty);
            Queue(task);
        }

        private void Queue(Task task)
        {
            task.SetProgress(0, ProgressState.Waiting);
            lock (m_Lock)
                m_Waiting.Add(task);
            Save();
            RefreshQueueSize();
        }

        private void Work(Task task)
        {
            task.Execute();
            lock (m_Lock)
                m_Running--;
            Save();
            RefreshQueueSize();
        }

        /// <summary>
        /// Keeps the tasks that have not ended in Tasks.xml.
        /// </summary>
        private void Save()
        {
            var document = new XmlDocument();
            XmlElement tasks = document.CreateElement("Tasks");
            document.AppendChild(tasks);
            lock (m_Lock)
            {
                foreach (Task task in Tasks.Where(t => t.State != ProgressState.NonSenddingInforamation))
                    tasks.AppendChild(task.ToXml(document));
            }
            lock (saveLock)
                document.Save(ConfigurationManager.SettingsFile("Tasks.xml"));
        }
    }
}
