/*
 * Shows the finished state of a download task. OnTaskComplete stores the task, resets the progress
 * bar, fades in the completion label and image, and shows a partial count when only some items
 * finished. Both button handlers read the stored task's result path, format and folder, so
 * OnTaskComplete must run before either click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Parser;
using Parser.Tasks;
using CoreTask = Parser.Tasks.Task;
using Core;
using GUI.Messages;
using AuthenticationManager;

namespace GUI
{
    /// <summary>
    /// Interaction logic for CompleteTaskProgressBar.xaml
    /// </summary>
    public partial class CompleteTaskProgressBar : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set by OnTaskComplete and read by every handler below; null until then.
        /// </summary>
        private CoreTask Task;
        public CompleteTaskProgressBar()
        {
            InitializeComponent();
        }

        public void OnTaskComplete(CoreTask task, CompleteEventArgs e)
        {
            Task = task;
            progressBar.SetProgress(0, ProgressState.NonSenddingInforamation);

            CheckIsMp3();

            // Opacity starts at zero so the one-second fade from 0 to 1 is visible; one animation
            // object drives both elements.
            completeLabel.Opacity = 0;
            completeImg.Opacity = 0;

            completPanel.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0,1,TimeSpan.FromSeconds(1));
            completeLabel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            completeImg.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            // For example, 3 of 5 done gives "3/5 Complete"; when every item finished, the label
            // keeps its existing content.
            if (e.CompleteCount < e.GenralCount)
            {
                completeLabel.Content = e.CompleteCount + "/" + e.GenralCount + " Complete";
            }

        }

        /// <summary>
        /// Hides the MP3 editor button when the result file is not an MP3.
        /// </summary>
        private void CheckIsMp3()
        {
            if (Task.Config.Format != "mp3")
            {
                ItunesButton.Visibility = Visibility.Hidden;
                buttonsPanel.Width = new GridLength(48);
                endText.Width = new GridLength(31);
            }
        }

        private void ItunesButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a result file there is nothing to open in the editor, so an error is logged
            // instead.
            if (Task.ResultFilePath != null)
            {
                CoreManager.Instance.AddEditorAction("EditorOpened");
                var mp3Window = new MP3CutterWindow(Task.ResultFilePath, Task.ParseResult.Title, Task.Length, Task.Config.Format, Task.Config.Dir);
                mp3Window.Show();
            }
            else
            {
                CoreManager.Instance.AddError("cutter", 211);
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            CoreManager.Instance.AddAction("ShowInFolder");
            // Passes both the file path and its folder to the helper.
            GuiUtils.OpenFolderAndSelectFileIfDownloadCompelte(Task.ResultFilePath, Task.Config.Dir);
        }
    }
}
