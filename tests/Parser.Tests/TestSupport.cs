/*
 * Supplies the shared test plumbing: a per-run temporary folder set up at module load, ffmpeg and
 * ffprobe helpers, a base class that resets the settings singleton, a loopback HTTP server and a
 * watcher for one task's end. Each LocalServer request runs the answer function registered for its
 * exact path and query on a thread-pool thread, so an answer may block without stalling other
 * requests. TaskWatch hooks a new task's Completed and Failed events during AddTask, records which
 * thread raised them, and lets Wait join that thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using AuthenticationManager;
using Configuration;
using Parser;
using Parser.Tasks;
using Parser.Tasks.Config;
using Xunit;

// The settings singletons and the download throttle are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Parser.Tests
{
    static class TestEnvironment
    {
        /// <summary>
        /// The 32-hex-digit Guid makes each process use its own root, so separate runs never share
        /// settings or media.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "elsanex-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every run gets its own settings folder (AppData) and music folder (HOME/Music).
        /// </summary>
        [ModuleInitializer]
        internal static void PointSettingsAtTempFolder()
        {
            // The module initializer runs before any test code, so the settings singleton first
            // reads these variables when it is created.
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // Passing null deletes the variable for this process, so a value inherited from the
            // shell can't reach the run.
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", null);
        }

        public static string NewFolder()
        {
            // Each call makes a fresh folder under Root, so files from different tests never
            // collide.
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Page(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Pages", name);
        }

        /// <summary>
        /// A media file made by ffmpeg from the arguments, e.g. "-f lavfi -i sine=d=1 -c:a aac".
        /// </summary>
        public static byte[] Media(string extension, string arguments)
        {
            string file = Path.Combine(NewFolder(), "media." + extension);
            // The path is quoted so spaces in the temp folder survive, and "-y" lets ffmpeg write
            // without prompting; checking for exit code 0 makes a test fail here rather than later
            // on missing media.
            Assert.Equal(0, Parser.Tasks.DownloadTask.RunFfmpeg(arguments + " -y \"" + file + "\""));
            return File.ReadAllBytes(file);
        }

        public static string Probe(string file, string entry)
        {
            // With "nw=1:nk=1" ffprobe prints bare values, without section headers or keys.
            var ffprobe = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffprobe",
                "-v error -show_entries " + entry + " -of default=nw=1:nk=1 \"" + file + "\"") { RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit, so a full pipe can't stall both
            // processes.
            string output = ffprobe.StandardOutput.ReadToEnd();
            ffprobe.WaitForExit();
            return output.Trim();
        }
    }

    /// <summary>
    /// Puts the settings the tests change back to their defaults before each test.
    /// </summary>
    public abstract class TestBase
    {
        protected TestBase()
        {
            // xUnit builds a new instance for each test, so these resets run before every test.
            ConfigurationManager settings = ConfigurationManager.Instance;
            settings.QueueSize = int.MaxValue;
            settings.ConvertQueueSize = int.MaxValue;
            settings.SpeedLimit = SpeedLimit.NoLimit;
            settings.NeverConvertVideo = false;
            settings.LiveVideoMode = LiveVideoMode.DownloadFinished;
            settings.UseProxy = false;
            settings.UseDefaultProxy = false;
            // Called after the proxy flags are set, so it sees the reset values.
            ProxyUtils.UpdateProxy();
        }
    }

    /// <summary>
    /// Serves pages and media on 127.0.0.1; each answer may wait on a gate first.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Func<byte[]>> m_Answers = new ConcurrentDictionary<string, Func<byte[]>>();
        public readonly ConcurrentQueue<string> Requested = new ConcurrentQueue<string>();
        public readonly string Url;

        public LocalServer()
        {
            // HttpListener needs an explicit port, so a TcpListener on port 0 gets a free one from
            // the OS and then releases it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_Listener.Prefixes.Add(Url + "/");
            m_Listener.Start();
            // A background thread doesn't keep the test process alive after the run.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Serve(string pathAndQuery, byte[] body)
        {
            // The key must match the request's path and query exactly, and a later Serve call
            // replaces an earlier answer for that key.
            m_Answers[pathAndQuery] = () => body;
        }

        public void Serve(string pathAndQuery, string page)
        {
            Serve(pathAndQuery, Encoding.UTF8.GetBytes(page));
        }

        public void Serve(string pathAndQuery, Func<byte[]> answer)
        {
            m_Answers[pathAndQuery] = answer;
        }

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends the loop.
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string pathAndQuery = context.Request.Url.PathAndQuery;
            // Paths are recorded before the lookup, so requests that get a 404 appear in Requested
            // too.
            Requested.Enqueue(pathAndQuery);
            Func<byte[]> answer;
            try
            {
                if (m_Answers.TryGetValue(pathAndQuery, out answer))
                {
                    byte[] body = answer();
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Close sends the response; a 404 goes out with an empty body.
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }

    /// <summary>
    /// Follows the task a TasksManager adds, from before it starts to its end.
    /// </summary>
    sealed class TaskWatch
    {
        public Task Task;
        public CompleteEventArgs Completed;
        public TaskErrorEventArgs Failed;
        public Thread Worker;
        /// <summary>
        /// Set only after Completed or Failed and Worker are stored, so a reader that passes Wait
        /// sees those fields.
        /// </summary>
        public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();

        public static TaskWatch Add(TasksManager manager, string url, TaskConfig config)
        {
            var watch = new TaskWatch();
            EventHandler added = (sender, e) =>
            {
                watch.Task = (Task)sender;
                // The raising thread is kept so Wait can join it.
                watch.Task.Completed += (s, args) => { watch.Completed = args; watch.Worker = Thread.CurrentThread; watch.Ended.Set(); };
                watch.Task.Failed += (s, args) => { watch.Failed = args; watch.Worker = Thread.CurrentThread; watch.Ended.Set(); };
            };
            manager.TaskAdded += added;
            manager.AddTask(url, config);
            // Removing the handler right after AddTask stops a later AddTask on the same manager
            // from overwriting this watch's Task.
            manager.TaskAdded -= added;
            return watch;
        }

        public TaskWatch Wait()
        {
            // A task that hasn't ended within 60 seconds fails the test instead of hanging it.
            Assert.True(Ended.Wait(TimeSpan.FromSeconds(60)), "the task did not end");
            // The worker saves Tasks.xml after the task's events; once it has ended, it can't
            // overwrite the file a later test reads.
            Worker.Join();
            return this;
        }
    }
}
