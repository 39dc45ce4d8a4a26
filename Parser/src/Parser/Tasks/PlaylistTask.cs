/*
 * Parses the address as a playlist. For each entry, it asks the TasksManager for a task with this
 * task's config and the playlist address as referrer, then runs it on this thread, counting its
 * Completed and Failed events. The playlist counts as completed if at least one entry completes.
 */
using System.Collections.Generic;
using System.Xml;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    /// <summary>
    /// An address whose parser lists several media: each is fetched in turn by the task its
    /// format calls for.
    /// </summary>
    public class PlaylistTask : Task
    {
        public PlaylistTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer = null)
            : base(parser, config, url, tasksManager, referrer)
        {
        }

        public PlaylistTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : base(t, parser, tasksManager)
        {
            // The base constructor reads the Config as a plain TaskConfig. An AudioQuality
            // attribute marks it as audio, so it is read again to keep the quality for the child
            // tasks.
            var config = (XmlElement)t.GetElementsByTagName("Config")[0];
            if (config.HasAttribute("AudioQuality"))
                m_Config = new AudioTaskConfig(config);
        }

        protected override void Run()
        {
            Parse();
            var playlist = ParseResult as PlaylistParserResult;
            List<PlaylistVideo> videos = playlist != null && playlist.Videos != null ? playlist.Videos : new List<PlaylistVideo>();
            if (videos.Count == 0)
            {
                OnFailed(TaskErrors.General, 1, 1);
                return;
            }

            int done = 0;
            int failed = 0;
            foreach (PlaylistVideo video in videos)
            {
                Task videoTask = m_TasksManager.CreateTask(video.VideoUrl, m_Config, Url, video.Title);
                videoTask.Completed += (sender, e) => done++;
                videoTask.Failed += (sender, e) => failed++;
                videoTask.Execute();
                // Execute runs synchronously, so the counters are current here: 10 videos with 3
                // done and 1 failed gives 40.
                SetProgress(100.0 * (done + failed) / videos.Count, ProgressState.Downloading);
            }

            // A failure reports the failed count against the total; a success reports the
            // completed count against the total.
            if (done == 0)
                OnFailed(TaskErrors.PlalistError, failed, videos.Count);
            else
                OnCompleted(done, videos.Count);
        }
    }
}
