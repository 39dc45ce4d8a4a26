using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI
{
    public static class GuiUtils
    {
        /// <summary>
        /// Opens Explorer with the file selected when it exists, else the folder.
        /// </summary>
        public static void OpenFolderAndSelectFileIfDownloadCompelte(string filePath, string dir)
        {
            if (filePath != null && File.Exists(filePath))
                SafeStart("explorer.exe", "/select,\"" + filePath + "\"");
            else
                SafeStart("explorer.exe", "\"" + dir + "\"");
        }

        /// <summary>
        /// Starts a program, document or web page through the shell; a failure is ignored.
        /// </summary>
        public static void SafeStart(string fileName, string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo(fileName, arguments ?? "");
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The name as it fits the width in the label's font, cut and ended with "..." when it
        /// doesn't.
        /// </summary>
        public static string ShrinkVideoName(Label label, string name, double width)
        {
            if (TextWidth(label, name) <= width)
                return name;
            string shrunk = name;
            while (shrunk.Length > 0 && TextWidth(label, shrunk + "...") > width)
                shrunk = shrunk.Substring(0, shrunk.Length - 1);
            return shrunk + "...";
        }

        private static double TextWidth(Label label, string text)
        {
            var typeface = new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch);
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
                label.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(label).PixelsPerDip).Width;
        }
    }
}
