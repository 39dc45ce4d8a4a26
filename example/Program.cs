/*
 * Command-line example that runs one address through the parser library. With one or two arguments
 * it prints what the address's parser finds, reading the page from a file when one is given. With
 * three or more it downloads the address through a TasksManager and blocks until the task reports
 * completion or failure. Main only chooses by argument count, and Download takes its exit code
 * from the task's events.
 */
using System;
using System.Threading;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks;
using Parser.Tasks.Config;

/// <summary>
/// dotnet run --project example -- url [page-file]                 : what the url's parser finds
/// dotnet run --project example -- url format folder [quality]      : downloads it through a task
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // With no arguments it prints the usage line and exits with 2, which is kept apart from
        // the 1 that Download returns for a failed task.
        if (args.Length == 0)
        {
            Console.WriteLine("usage: url [page-file] | url format folder [64|128|192|256|320]");
            return 2;
        }
        var parserManager = new ParserManager();
        // Up to two arguments means an address and an optional page file; a third argument makes
        // it a download with format and folder.
        return args.Length <= 2 ? Parse(parserManager, args) : Download(parserManager, args);
    }

    static int Parse(ParserManager parserManager, string[] args)
    {
        ParserBase parser = parserManager.GetParserForUrl(args[0], null, false);
        Console.WriteLine("Parser: " + parser.GetType().Name);
        var parseConfig = new ParseConfig(args[0], null, 0);
        // The second argument makes the parser read the page from that file instead of fetching
        // the address.
        if (args.Length == 2)
            parseConfig.FromFile = args[1];
        ParseResult result = parser.ParseUrl(parseConfig);
        Console.WriteLine("Title: " + result.Title + " (" + result.Source + ", " + result.Result + ")");

        var video = result as VideoParseResult;
        if (video != null)
        {
            Console.WriteLine("Length: " + Parser.Utils.SecondsToString(video.Length));
            // A null link list prints no links instead of throwing.
            foreach (var link in video.VideoLinks ?? new System.Collections.Generic.List<Parser.VideoLink>())
                Console.WriteLine("  " + link.FormatInfo.Format + " " + link.FormatInfo.Height + "p " + link.FormatInfo.AudioQuality + "kbps " + link.Url[0]);
        }
        var playlist = result as PlaylistParserResult;
        if (playlist != null && playlist.Videos != null)
        {
            foreach (PlaylistVideo item in playlist.Videos)
                Console.WriteLine("  " + item.Title + " [" + item.Length + "] " + item.VideoUrl);
        }
        return 0;
    }

    static int Download(ParserManager parserManager, string[] args)
    {
        string format = args[1];
        // Only "mp4" gives a plain TaskConfig; any other format gives an AudioTaskConfig, whose
        // quality is "Q" plus the fourth argument, so 320 gives Q320 and no fourth argument gives
        // Q192. A value with no matching AudioQuality member makes Enum.Parse throw.
        TaskConfig config = format == "mp4"
            ? new TaskConfig(format, args[2])
            : new AudioTaskConfig(format, args[2], (AudioQuality)Enum.Parse(typeof(AudioQuality), "Q" + (args.Length > 3 ? args[3] : "192")));
        var tasksManager = new TasksManager(parserManager);
        var ended = new ManualResetEvent(false);
        int exitCode = 0;
        // Events are joined as the task is added, before it can start.
        tasksManager.TaskAdded += (added, ignored) =>
        {
            var task = (Task)added;
            task.ProgressChanged += (sender, e) => Console.WriteLine(task.State + " " + (int)task.Percentage + "%");
            task.Completed += (sender, e) =>
            {
                // A playlist task may have no single result file, so the target folder is printed
                // in its place.
                Console.WriteLine("Completed " + e.CompleteCount + "/" + e.GenralCount + ": " + (task.ResultFilePath ?? task.Config.Dir));
                ended.Set();
            };
            task.Failed += (sender, e) =>
            {
                Console.WriteLine("Failed: " + e.Error);
                // exitCode is written on the worker thread before Set, and it is read only after
                // WaitOne returns.
                exitCode = 1;
                ended.Set();
            };
        };
        tasksManager.AddTask(args[0], config);
        // There is no timeout: this returns only once the Completed or Failed handler sets the
        // event.
        ended.WaitOne();
        return exitCode;
    }
}
