/*
 * Provides one lazily created exporter shared by all callers. Each export request starts a new
 * ItunesExporterThread for the task and returns without waiting for it.
 */
using System;
using Parser.Tasks;
using System.Xml.Serialization;

namespace Parser
{
    public class ItunesExporter
    {
        private static ItunesExporter instance;
        private static object syncRoot = new Object();
        private ItunesExporter()
        {
        }
        public static ItunesExporter Instance
        {
            
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock, so two threads that both saw null create
                        // only one instance.
                        if (instance == null)
                            instance = new ItunesExporter();
                     }
                }

                return instance;
            }
        }
        public void ExportToiTunes(Task task)
        {
            ItunesExporterThread itunesExporterThread = new ItunesExporterThread(task);
            itunesExporterThread.StartExportingAsync();
        }
    }
}
