using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Core;
using Parser.Tasks;

namespace GUI
{
    /// <summary>
    /// Interaction logic for MP3CutterWindow.xaml: cuts a span of a finished file into
    /// "name (cut).format" in the same folder.
    /// </summary>
    public partial class MP3CutterWindow : Window
    {
        private string filePath;
        private string format;
        private string dir;

        public MP3CutterWindow(string filePath, string title, int length, string format, string dir)
        {
            InitializeComponent();
            this.filePath = filePath;
            this.format = format;
            this.dir = dir;
            titleText.Text = title;
            startTextBox.Text = "0";
            endTextBox.Text = length.ToString();
        }

        private void SecondsTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = (TextBox)sender;
            box.Text = Parser.Utils.RemoveAllButNumbers(box.Text);
        }

        private void CutButton_Click(object sender, RoutedEventArgs e)
        {
            CoreManager.Instance.AddEditorAction("Cut");
            // The downloaded file's name is the title as a file name can hold it.
            string cutFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(filePath) + " (cut)." + format);
            string arguments = string.Format("-ss {0} -to {1} -i \"{2}\" -c copy -y \"{3}\"",
                Parser.Utils.ParseInt(startTextBox.Text), Parser.Utils.ParseInt(endTextBox.Text), filePath, cutFile);
            cutButton.IsEnabled = false;
            resultText.Text = "Cutting...";
            // ffmpeg runs off the window's thread; its answer comes back through the Dispatcher.
            var cutter = new Thread(() =>
            {
                bool cut = DownloadTask.RunFfmpeg(arguments) == 0;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    resultText.Text = cut ? "Saved to " + cutFile : "Cutting failed.";
                    cutButton.IsEnabled = true;
                }));
            });
            cutter.IsBackground = true;
            cutter.Start();
        }
    }
}
