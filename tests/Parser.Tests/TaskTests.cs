/*
 * Drives TasksManager end to end against a LocalServer on loopback. Each test serves page and
 * media bytes, adds a task through TaskWatch, waits for Completed or Failed, and then checks the
 * result file, the requests made and the error codes. VideoPage and YouTubePage build minimal
 * pages under server paths that begin with a site's name, so the matching parser handles them.
 * Several tests change ConfigurationManager.Instance values such as QueueSize, ConvertQueueSize,
 * SpeedLimit and NeverConvertVideo, which the manager reads when it starts a task or a conversion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Configuration;
using Parser.Parsers;
using Parser.Tasks;
using Parser.Tasks.Config;
using Xunit;

namespace Parser.Tests
{
    /// <summary>
    /// Tasks added through a TasksManager, fetching pages and media from 127.0.0.1.
    /// </summary>
    public class TaskTests : TestBase, IDisposable
    {
        private readonly LocalServer m_Server = new LocalServer();
        private readonly TasksManager m_Manager = new TasksManager(new ParserManager());
        private readonly string m_Dir = TestEnvironment.NewFolder();

        public void Dispose()
        {
            m_Server.Dispose();
        }

        /// <summary>
        /// A LiveLeak view page whose one link is the media path; returns the page's address.
        /// </summary>
        private string VideoPage(string id, string title, string mediaPath)
        {
            // The page holds a title and one file line with the media's full local address. The
            // results below are named after the text that follows the title's "LiveLeak.com - "
            // prefix, as "Clip two.mp4" shows.
            m_Server.Serve("/liveleak.com/view?i=" + id, "<title>LiveLeak.com - " + title + "</title>\nfile: \"" + m_Server.Url + mediaPath + "\"\n");
            return m_Server.Url + "/liveleak.com/view?i=" + id;
        }

        private string YouTubePage(string id, string playerResponse)
        {
            // The player response is embedded in the page script as ytInitialPlayerResponse.
            m_Server.Serve("/youtube.com/watch?v=" + id, "<script>var ytInitialPlayerResponse = " + playerResponse + ";</script>");
            return m_Server.Url + "/youtube.com/watch?v=" + id;
        }

        private static byte[] Mp4()
        {
            return TestEnvironment.Media("mp4", "-f lavfi -i testsrc=d=1:s=64x64:r=10 -f lavfi -i sine=d=1 -c:v libx264 -c:a aac -shortest");
        }

        [Fact]
        public void AudioTask_DownloadsBestRankedLinkAndMakesMp3()
        {
            // Only audio.m4a holds real audio; the other two files are three junk bytes. The test
            // checks that the m4a is fetched and that the muxed mp4 is not.
            m_Server.Serve("/media/audio.m4a", TestEnvironment.Media("m4a", "-f lavfi -i sine=d=1 -c:a aac -b:a 160k"));
            m_Server.Serve("/media/muxed.mp4", new byte[] { 1, 2, 3 });
            m_Server.Serve("/media/audio.webm", new byte[] { 1, 2, 3 });
            string url = YouTubePage("aud1", "{\"streamingData\":{\"formats\":[{\"url\":\"" + m_Server.Url + "/media/muxed.mp4\",\"mimeType\":\"video/mp4\",\"height\":360}],"
                + "\"adaptiveFormats\":[{\"url\":\"" + m_Server.Url + "/media/audio.m4a\",\"mimeType\":\"audio/mp4\",\"bitrate\":130000},"
                + "{\"url\":\"" + m_Server.Url + "/media/audio.webm\",\"mimeType\":\"audio/webm\",\"bitrate\":160000}]},"
                + "\"videoDetails\":{\"title\":\"Sine: 440\",\"lengthSeconds\":\"1\",\"author\":\"Lab\"}}");

            // Wait blocks until the task ends and returns the same watch, so its outcome can be
            // read at once.
            TaskWatch watch = TaskWatch.Add(m_Manager, url, new AudioTaskConfig("mp3", m_Dir, AudioQuality.Q128)).Wait();

            Assert.Null(watch.Failed);
            Assert.Equal(1, watch.Completed.CompleteCount);
            Assert.Equal(1, watch.Completed.GenralCount);
            Assert.Contains("/media/audio.m4a", m_Server.Requested);
            Assert.DoesNotContain("/media/muxed.mp4", m_Server.Requested);
            // The colon in the title "Sine: 440" is dropped, which gives the file name "Sine
            // 440.mp3".
            Assert.Equal(Path.Combine(m_Dir, "Sine 440.mp3"), watch.Task.ResultFilePath);
            // The source was encoded at 160k, so a bit rate of 128000 shows that the Q128 setting
            // was applied to the output.
            Assert.Equal("128000", TestEnvironment.Probe(watch.Task.ResultFilePath, "stream=bit_rate"));
            Assert.Equal(new[] { "Sine 440.mp3" }, Directory.GetFiles(m_Dir).Select(Path.GetFileName));
        }

        [Fact]
        public void AudioTask_M4aFromM4aIsCopiedUnderTheSameName()
        {
            m_Server.Serve("/media/only.m4a", TestEnvironment.Media("m4a", "-f lavfi -i sine=d=1 -c:a aac"));
            string url = YouTubePage("m4a1", "{\"streamingData\":{\"adaptiveFormats\":[{\"url\":\"" + m_Server.Url + "/media/only.m4a\",\"mimeType\":\"audio/mp4\",\"bitrate\":128000}]},"
                + "\"videoDetails\":{\"title\":\"Tone\",\"lengthSeconds\":\"1\"}}");

            // Asking for m4a from an m4a source leaves one file named after the title, and it
            // holds an audio stream.
            TaskWatch watch = TaskWatch.Add(m_Manager, url, new AudioTaskConfig("m4a", m_Dir, AudioQuality.Q128)).Wait();

            Assert.NotNull(watch.Completed);
            Assert.Equal(new[] { "Tone.m4a" }, Directory.GetFiles(m_Dir).Select(Path.GetFileName));
            Assert.Equal("audio", TestEnvironment.Probe(watch.Task.ResultFilePath, "stream=codec_type"));
        }

        [Fact]
        public void VideoTask_KeepsOrConvertsByFormat()
        {
            // These four bytes are not a real mp4. Getting them back byte for byte shows that a
            // file already in the wanted format is stored untouched.
            byte[] mp4 = new byte[] { 5, 6, 7, 8 };
            m_Server.Serve("/media/clip.360p.mp4", mp4);
            m_Server.Serve("/media/clip.360p.webm", TestEnvironment.Media("webm", "-f lavfi -i testsrc=d=1:s=64x64:r=10 -c:v libvpx"));

            TaskWatch kept = TaskWatch.Add(m_Manager, VideoPage("v1", "Clip one", "/media/clip.360p.mp4"), new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(mp4, File.ReadAllBytes(kept.Task.ResultFilePath));

            // A webm asked for as mp4 is converted, and the downloaded webm does not remain beside
            // the result.
            TaskWatch converted = TaskWatch.Add(m_Manager, VideoPage("v2", "Clip two", "/media/clip.360p.webm"), new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(Path.Combine(m_Dir, "Clip two.mp4"), converted.Task.ResultFilePath);
            Assert.Contains("mp4", TestEnvironment.Probe(converted.Task.ResultFilePath, "format=format_name"));
            Assert.False(File.Exists(Path.Combine(m_Dir, "Clip two.webm")));

            // With NeverConvertVideo set, the webm is kept under its own extension.
            ConfigurationManager.Instance.NeverConvertVideo = true;
            TaskWatch notConverted = TaskWatch.Add(m_Manager, VideoPage("v3", "Clip three", "/media/clip.360p.webm"), new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(Path.Combine(m_Dir, "Clip three.webm"), notConverted.Task.ResultFilePath);
        }

        [Fact]
        public void PlaylistTask_CountsDoneAndFailed()
        {
            m_Server.Serve("/media/a.360p.mp4", new byte[] { 1 });
            string one = VideoPage("p1", "Part one", "/media/a.360p.mp4");
            string two = VideoPage("p2", "Part two", "/media/a.360p.mp4");
            string broken = m_Server.Url + "/liveleak.com/view?i=missing";
            // A record list in the form the playlist parser reads: a title, then a name, an
            // address and a length for each entry, separated by the two marker strings. "Gone"
            // points at a page the server does not serve.
            m_Server.Serve("/mediatool.example/Playlist/SelectPlaylist.php?id=1",
                "Trip<B@@R>One<D@@R>" + one + "<D@@R>10<B@@R>Gone<D@@R>" + broken + "<D@@R>10<B@@R>Two<D@@R>" + two + "<D@@R>10");
            // Every entry in the second list points at a missing page; the last two have a digit
            // appended, so all three addresses differ.
            m_Server.Serve("/mediatool.example/Playlist/SelectPlaylist.php?id=2",
                "Lost<B@@R>A<D@@R>" + broken + "<D@@R>1<B@@R>B<D@@R>" + broken + "2<D@@R>1<B@@R>C<D@@R>" + broken + "3<D@@R>1");

            // The task is added with the UserPlaylist.php address, while the server only serves
            // SelectPlaylist.php, so a completed task means the list was fetched from the latter.
            TaskWatch some = TaskWatch.Add(m_Manager, m_Server.Url + "/mediatool.example/UserPlaylist.php?id=1", new TaskConfig("mp4", m_Dir)).Wait();
            Assert.IsType<PlaylistTask>(some.Task);
            // Two of the three entries succeed, so the playlist completes with counts 2 of 3 and
            // has no single result file.
            Assert.Equal(2, some.Completed.CompleteCount);
            Assert.Equal(3, some.Completed.GenralCount);
            Assert.True(File.Exists(Path.Combine(m_Dir, "Part two.mp4")));
            Assert.Null(some.Task.ResultFilePath);

            TaskWatch none = TaskWatch.Add(m_Manager, m_Server.Url + "/mediatool.example/UserPlaylist.php?id=2", new TaskConfig("mp4", m_Dir)).Wait();
            // When every entry fails, the playlist itself fails with PlalistError, and both of its
            // counts are 3.
            Assert.Equal(TaskErrors.PlalistError, none.Failed.Error);
            Assert.Equal(3, none.Failed.ErrorCount);
            Assert.Equal(3, none.Failed.GenralCount);
        }

        [Fact]
        public void TaskErrors_FolderConversionAndPrivateVideo()
        {
            m_Server.Serve("/media/bad.360p.webm", new byte[] { 1, 2, 3, 4 });
            m_Server.Serve("/media/ok.360p.mp4", new byte[] { 1 });
            string aFile = Path.Combine(m_Dir, "not-a-folder");
            File.WriteAllText(aFile, "");

            // The folder's parent is a plain file, so the folder cannot be created and the task
            // fails with FolderAccess.
            TaskWatch folder = TaskWatch.Add(m_Manager, VideoPage("e1", "Folder", "/media/ok.360p.mp4"), new TaskConfig("mp4", Path.Combine(aFile, "sub"))).Wait();
            Assert.Equal(TaskErrors.FolderAccess, folder.Failed.Error);

            // Four junk bytes served as webm make the mp4 conversion fail, and no result path is
            // left.
            TaskWatch conversion = TaskWatch.Add(m_Manager, VideoPage("e2", "Broken", "/media/bad.360p.webm"), new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(TaskErrors.Conversion, conversion.Failed.Error);
            Assert.Null(conversion.Task.ResultFilePath);

            // A LOGIN_REQUIRED status whose reason says the video is private ends as PrivateVideo.
            string hidden = YouTubePage("priv1", "{\"playabilityStatus\":{\"status\":\"LOGIN_REQUIRED\",\"reason\":\"This video is private.\"}}");
            TaskWatch privateVideo = TaskWatch.Add(m_Manager, hidden, new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(TaskErrors.PrivateVideo, privateVideo.Failed.Error);

            // A page the server does not serve yields General.
            TaskWatch noLinks = TaskWatch.Add(m_Manager, m_Server.Url + "/liveleak.com/view?i=nothing", new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(TaskErrors.General, noLinks.Failed.Error);
        }

        [Fact]
        public void Retry_CompletesAFailedTaskOnceItsMediaIsServed()
        {
            // The media path is not served yet, so the first run fails with General.
            TaskWatch watch = TaskWatch.Add(m_Manager, VideoPage("r1", "Later", "/media/late.360p.mp4"), new TaskConfig("mp4", m_Dir)).Wait();
            Assert.Equal(TaskErrors.General, watch.Failed.Error);

            m_Server.Serve("/media/late.360p.mp4", new byte[] { 4 });
            // Ended is reset, so the second Wait waits for the retried run instead of returning at
            // once.
            watch.Ended.Reset();
            // Retry sends the same task back through Queue, which sets it to Waiting again and
            // starts it when a slot is free.
            m_Manager.Retry(watch.Task);
            Assert.NotNull(watch.Wait().Completed);
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(watch.Task.ResultFilePath));
        }

        [Fact]
        public void ConvertQueueSize_SecondConversionWaitsForTheFirst()
        {
            m_Server.Serve("/media/c.360p.webm", TestEnvironment.Media("webm", "-f lavfi -i testsrc=d=1:s=64x64:r=10 -c:v libvpx"));
            // With one conversion slot, Convert keeps a second caller waiting on the manager's
            // lock until the first caller releases the slot.
            ConfigurationManager.Instance.ConvertQueueSize = 1;
            // The first conversion writes into a pipe that nobody reads yet, so it keeps the one slot.
            string pipe = Path.Combine(m_Dir, "First.mkv");
            Process.Start("mkfifo", "\"" + pipe + "\"").WaitForExit();

            TaskWatch first = TaskWatch.Add(m_Manager, VideoPage("c1", "First", "/media/c.360p.webm"), new TaskConfig("mkv", m_Dir));
            // Waits up to 30 seconds for the first task to reach Converting, so it holds the slot
            // before the second task is added.
            Assert.True(SpinWait.SpinUntil(() => first.Task.State == ProgressState.Converting, TimeSpan.FromSeconds(30)));
            TaskWatch second = TaskWatch.Add(m_Manager, VideoPage("c2", "Second", "/media/c.360p.webm"), new TaskConfig("mkv", m_Dir));
            // The pipe is still unread, so the second task should still be waiting for the slot
            // when its three seconds run out.
            bool secondEndedFirst = second.Ended.Wait(TimeSpan.FromSeconds(3));
            // Reading the pipe to its end lets the first conversion finish and free the slot for
            // the second.
            using (FileStream reader = File.OpenRead(pipe))
                reader.CopyTo(Stream.Null);

            Assert.False(secondEndedFirst);
            Assert.NotNull(first.Wait().Completed);
            Assert.NotNull(second.Wait().Completed);
        }

        [Fact]
        public void Queue_WaitsForAFreeSlotAndRefreshStartsIt()
        {
            var gate = new ManualResetEventSlim();
            m_Server.Serve("/media/q.360p.mp4", new byte[] { 1 });
            string slow = m_Server.Url + "/liveleak.com/view?i=slow";
            // A callback serves the page: it blocks on the gate for up to 30 seconds and so keeps
            // the first task in Downloading.
            m_Server.Serve("/liveleak.com/view?i=slow", () =>
            {
                gate.Wait(TimeSpan.FromSeconds(30));
                return System.Text.Encoding.UTF8.GetBytes("<title>LiveLeak.com - Slow</title>\nfile: \"" + m_Server.Url + "/media/q.360p.mp4\"\n");
            });
            // One running task at a time, so the second task stays in the waiting list.
            ConfigurationManager.Instance.QueueSize = 1;

            TaskWatch first = TaskWatch.Add(m_Manager, slow, new TaskConfig("mp4", m_Dir));
            TaskWatch second = TaskWatch.Add(m_Manager, VideoPage("fast", "Fast", "/media/q.360p.mp4"), new TaskConfig("mp4", m_Dir));
            // Half a second is long enough for the small second task to have ended if it had been
            // started.
            Assert.False(second.Ended.Wait(TimeSpan.FromMilliseconds(500)));
            Assert.Equal(ProgressState.Downloading, first.Task.State);
            Assert.Equal(ProgressState.Waiting, second.Task.State);

            // Raising QueueSize starts nothing on its own; RefreshQueueSize is the step that moves
            // the waiting task onto a worker.
            ConfigurationManager.Instance.QueueSize = 2;
            m_Manager.RefreshQueueSize();
            Assert.NotNull(second.Wait().Completed);
            // The first task is still held by the gate while the second has already finished.
            Assert.False(first.Ended.IsSet);

            gate.Set();
            Assert.NotNull(first.Wait().Completed);
        }

        [Fact]
        public void UnfinishedAudioTask_ComesBackThroughLoad()
        {
            // With QueueSize 0, RefreshQueueSize never starts the task, so it stays Waiting, and
            // the Save in Queue writes it to Tasks.xml.
            ConfigurationManager.Instance.QueueSize = 0;
            string url = m_Server.Url + "/youtube.com/watch?v=later";
            m_Manager.AddTask(url, new AudioTaskConfig("m4a", m_Dir, AudioQuality.Q256));

            // A second manager rebuilds the task from Tasks.xml, picks AudioTask from its Type
            // attribute, and queues it again, where it stays Waiting because QueueSize is still 0.
            var loaded = new TasksManager(new ParserManager());
            loaded.Load();

            var task = Assert.IsType<AudioTask>(Assert.Single(loaded.Tasks));
            Assert.Equal(url, task.Url);
            Assert.Equal("m4a", task.Config.Format);
            Assert.Equal(m_Dir, task.Config.Dir);
            Assert.Equal(AudioQuality.Q256, ((AudioTaskConfig)task.Config).AudioQuality);
            Assert.Equal(ProgressState.Waiting, task.State);
        }

        [Fact]
        public void SpeedLimit_HoldsDownloadToItsRate()
        {
            var data = new byte[1024 * 1024];
            // A fixed seed gives the same mebibyte on every run.
            new Random(1).NextBytes(data);
            m_Server.Serve("/media/big.360p.mp4", data);
            ConfigurationManager.Instance.SpeedLimit = SpeedLimit.Slow;
            var clock = Stopwatch.StartNew();
            TaskWatch watch = TaskWatch.Add(m_Manager, VideoPage("slow", "slow", "/media/big.360p.mp4"), new TaskConfig("mp4", m_Dir)).Wait();
            double slow = clock.Elapsed.TotalMilliseconds;

            Assert.NotNull(watch.Completed);
            // 1 MiB at 256 KiB a second (one second's burst let through first) takes about three
            // seconds however fast the machine is; on loopback without the limit it takes a blink.
            Assert.True(slow > 2500, "slow " + slow + " ms");
        }

        [Fact]
        public void ItunesExport_CopiesResultIntoWatchedFolder()
        {
            m_Server.Serve("/media/song.360p.mp4", new byte[] { 9, 9 });
            TaskWatch watch = TaskWatch.Add(m_Manager, VideoPage("it", "Song", "/media/song.360p.mp4"), new TaskConfig("mp4", m_Dir)).Wait();
            // The watched folder's path is built under the user's Music folder without checking
            // that it exists, and it is then created so the export has a target.
            string watched = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify), "iTunes", "iTunes Media", "Automatically Add to iTunes");
            Directory.CreateDirectory(watched);

            ItunesExporter.Instance.ExportToiTunes(watch.Task);

            string copy = Path.Combine(watched, "Song.mp4");
            // The copy is polled for up to 100 times 50 ms, five seconds in all, before the test
            // reads it.
            for (int i = 0; i < 100 && !File.Exists(copy); i++)
                Thread.Sleep(50);
            Assert.Equal(new byte[] { 9, 9 }, File.ReadAllBytes(copy));
        }
    }
}
