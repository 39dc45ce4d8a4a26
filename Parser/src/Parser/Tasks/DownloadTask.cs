/*
 * Runs one download. It parses the address and picks a link, then streams each of the link's URL
 * parts into one file in the task folder. When the format differs, it converts the file with
 * ffmpeg through the TasksManager. The private, login, no-link and folder cases end the task with
 * a matching TaskErrors. Exceptions during download or conversion fall through to Task.Execute,
 * which reports them as General. Progress is split evenly across parts, and conversion is shown at
 * 100 percent. Subclasses can change the link choice and the ffmpeg arguments.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using AuthenticationManager;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    /// <summary>
    /// Fetches one media into the task's folder and converts it to the task's format with ffmpeg
    /// when that differs. Also the task for video formats.
    /// </summary>
    public class DownloadTask : Task
    {
        /// <summary>
        /// Run sets this for photos and non-audio configs only; with an AudioTaskConfig it keeps
        /// whatever value it already had, false by default.
        /// </summary>
        protected bool m_ConversionNeeded;

        public DownloadTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer = null)
            : base(parser, config, url, tasksManager, referrer)
        {
        }

        public DownloadTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : base(t, parser, tasksManager)
        {
        }

        public VideoParseResult VidParseResult
        {
            get { return ParseResult as VideoParseResult; }
        }

        /// <summary>
        /// The only link when there is exactly one; else null, and the run takes the highest.
        /// </summary>
        public virtual VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            // With several links this returns null, and Run then takes the tallest one.
            if (VidParseResult.VideoLinks.Count == 1)
                return VidParseResult.VideoLinks[0];
            return null;
        }

        public virtual string GetConversionParams(string originalFile, string convertedFilePath)
        {
            // ffmpeg picks the output type from the target's extension, and -y overwrites it:
            // "a.webm" to "a.mp4" gives -i "a.webm" -y "a.mp4".
            return "-i \"" + originalFile + "\" -y \"" + convertedFilePath + "\"";
        }

        /// <summary>
        /// Runs ffmpeg (from PATH) with the arguments and returns its exit code; -1 when it can't
        /// be started.
        /// </summary>
        public static int RunFfmpeg(string arguments)
        {
            // -nostdin keeps ffmpeg from reading console input.
            var startInfo = new ProcessStartInfo("ffmpeg", "-nostdin " + arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // Stderr is redirected and drained asynchronously so ffmpeg cannot stall on a full
            // pipe; no handler is attached, so the lines are dropped.
            startInfo.RedirectStandardError = true;
            try
            {
                using (Process ffmpeg = Process.Start(startInfo))
                {
                    ffmpeg.BeginErrorReadLine();
                    ffmpeg.WaitForExit();
                    return ffmpeg.ExitCode;
                }
            }
            catch (Win32Exception)
            {
                // Process.Start throws Win32Exception when the executable cannot be found or
                // started.
                return -1;
            }
        }

        protected override void Run()
        {
            Parse();

            // The private case is checked before the login case, and both are checked before the
            // links.
            if (ParseResult.Result == AuthenticationNeededReason.PrivateNeeded)
            {
                OnFailed(TaskErrors.PrivateVideo, 1, 1);
                return;
            }
            if (ParseResult.Result == AuthenticationNeededReason.LoginNeeded)
            {
                OnFailed(TaskErrors.LoginRequired, 1, 1);
                return;
            }
            VideoParseResult result = VidParseResult;
            // A null here also covers a parser that returned a result that is not a
            // VideoParseResult.
            if (result == null || result.VideoLinks == null || result.VideoLinks.Count == 0)
            {
                OnFailed(TaskErrors.General, 1, 1);
                return;
            }
            Length = result.Length;

            // The sort is stable, so equal heights keep list order; a link without FormatInfo
            // counts as height 0.
            VideoLink link = FindBestVideoLinkAccordingToConfiguration()
                ?? result.VideoLinks.OrderByDescending(l => l.FormatInfo != null ? l.FormatInfo.Height : 0).First();
            // A link without FormatInfo is taken to be in the task's format already, so it never
            // triggers conversion.
            string linkFormat = link.FormatInfo != null ? link.FormatInfo.Format : m_Config.Format;
            // Photos are never converted, and the NeverConvertVideo setting turns off video
            // conversion.
            if (result.MediaType == MediaType.Photo)
                m_ConversionNeeded = false;
            else if (!(m_Config is AudioTaskConfig))
                m_ConversionNeeded = linkFormat != m_Config.Format && !ConfigurationManager.Instance.NeverConvertVideo;

            string name = FileName(result.Title);
            string originalFile = Path.Combine(m_Config.Dir, name + "." + linkFormat);
            string convertedFile = Path.Combine(m_Config.Dir, name + "." + m_Config.Format);
            // If conversion is wanted but both names are equal, the download gets an ".original."
            // infix, such as "Clip.original.m4a", so ffmpeg never reads and writes the same file.
            if (m_ConversionNeeded && originalFile == convertedFile)
                originalFile = Path.Combine(m_Config.Dir, name + ".original." + linkFormat);

            FileStream file;
            try
            {
                // An existing folder is fine, and FileMode.Create truncates any existing file with
                // the same name.
                Directory.CreateDirectory(m_Config.Dir);
                file = new FileStream(originalFile, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                OnFailed(TaskErrors.FolderAccess, 1, 1);
                return;
            }
            using (file)
            {
                // Parts are appended in list order into one stream, so HLS segments join into a
                // single .ts file.
                for (int part = 0; part < link.Url.Count; part++)
                    DownloadPart(link.Url[part], file, part, link.Url.Count);
            }

            string resultFile = originalFile;
            if (m_ConversionNeeded)
            {
                SetProgress(100, ProgressState.Converting);
                // A nonzero result fails the task and leaves the downloaded original on disk.
                if (m_TasksManager.Convert(GetConversionParams(originalFile, convertedFile)) != 0)
                {
                    OnFailed(TaskErrors.Conversion, 1, 1);
                    return;
                }
                // The original is removed only after a successful conversion.
                File.Delete(originalFile);
                resultFile = convertedFile;
            }
            ResultFilePath = resultFile;
            OnCompleted(1, 1);
        }

        /// <summary>
        /// The title without the characters a file name can't hold.
        /// </summary>
        private string FileName(string title)
        {
            // The listed characters are added so that they are dropped even where the platform's
            // own list leaves them out.
            char[] invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            string name = new string((title ?? "").Where(c => !invalid.Contains(c)).ToArray()).Trim();
            // A title that is empty after filtering falls back to the source name, such as
            // "YouTube".
            return name != "" ? name : GetSource();
        }

        /// <summary>
        /// Appends one part to the file, in requests of at most the parser's bytes per request,
        /// held to the speed limit.
        /// </summary>
        private void DownloadPart(string url, Stream file, int part, int parts)
        {
            byte[] buffer = new byte[64 * 1024];
            long position = 0;
            long size = -1;
            long bytesPerRequest = long.MaxValue;
            // The loop repeats while a known size still has bytes left. When the size is unknown
            // (-1), it runs once.
            do
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
                // The first request has no Range; its length sets size and the chunk size. Later
                // requests ask for the next chunk: size 10,000,000 with 4,000,000 per request
                // gives ranges 4,000,000–7,999,999, then 8,000,000–9,999,999.
                if (position > 0)
                    request.AddRange(position, Math.Min(size, position + bytesPerRequest) - 1);
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    if (position == 0)
                    {
                        size = response.ContentLength;
                        if (size > 0)
                            bytesPerRequest = m_Parser.GetBytesPerRequest(size, Length);
                    }
                    // With an unknown size, the read goes on until the body ends.
                    long end = size > 0 ? Math.Min(size, position + bytesPerRequest) : long.MaxValue;
                    int read = 1;
                    while (position < end && read > 0)
                    {
                        read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, end - position));
                        file.Write(buffer, 0, read);
                        position += read;
                        DownloadThrottle.RecordBytes(read);
                        // The thread waits in 10 ms steps for as long as the throttle reports the
                        // limit is exceeded.
                        while (DownloadThrottle.IsThrottled())
                            Thread.Sleep(10);
                        if (size > 0)
                            SetProgress((part + (double)position / size) * 100 / parts, ProgressState.Downloading);
                    }
                    // The body ended: the part is whole (or its size was not given).
                    if (read == 0)
                        break;
                }
            }
            while (position < size);
            // Each part ends at its full share, even when its size was unknown.
            SetProgress((part + 1) * 100.0 / parts, ProgressState.Downloading);
        }
    }
}
