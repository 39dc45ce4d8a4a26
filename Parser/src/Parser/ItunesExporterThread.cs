using System;
using System.IO;
using System.Threading;
using Parser.Tasks;

namespace Parser
{
    /// <summary>
    /// Copies a finished task's file into iTunes' watched folder, which iTunes imports from.
    /// </summary>
    public class ItunesExporterThread
    {
        private Task m_Task;

        public ItunesExporterThread(Task task)
        {
            m_Task = task;
        }

        public void StartExportingAsync()
        {
            var thread = new Thread(Export);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Export()
        {
            string watchedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic, Environment.SpecialFolderOption.DoNotVerify),
                "iTunes", "iTunes Media", "Automatically Add to iTunes");
            string file = m_Task.ResultFilePath;
            // No iTunes (no watched folder) or no file: nothing to copy.
            if (file == null || !File.Exists(file) || !Directory.Exists(watchedFolder))
                return;
            try
            {
                File.Copy(file, Path.Combine(watchedFolder, Path.GetFileName(file)), true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A copy that fails on this background thread must not end the program.
            }
        }
    }
}
