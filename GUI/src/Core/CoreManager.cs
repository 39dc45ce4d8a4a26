using System;
using System.IO;
using Configuration;

namespace Core
{
    /// <summary>
    /// Appends what the user does, and errors, as dated lines to Actions.log in the settings folder.
    /// </summary>
    public class CoreManager
    {
        /// <summary>
        /// One log writer for the whole program.
        /// </summary>
        private static readonly CoreManager instance = new CoreManager();
        private readonly object syncRoot = new object();

        public static CoreManager Instance
        {
            get { return instance; }
        }

        public void AddAction(string action)
        {
            Write("Action " + action);
        }

        public void AddEditorAction(string action)
        {
            Write("Editor " + action);
        }

        public void AddError(string area, int code)
        {
            Write("Error " + area + " " + code);
        }

        private void Write(string line)
        {
            // Tasks report from worker threads as well as the UI thread; the lock keeps two
            // appends from interleaving. Times are local, in "yyyy-MM-dd HH:mm:ss" form.
            lock (syncRoot)
                File.AppendAllText(ConfigurationManager.SettingsFile("Actions.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
        }
    }
}
