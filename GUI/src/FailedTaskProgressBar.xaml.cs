/*
 * Shows why a download task failed. Error records the error kind, picks a resource text for the
 * label, and for folder access, login and private video errors appends " (?)" and makes the label
 * clickable. A click opens a message box suited to the stored error kind and, if the user answers
 * No, starts the matching help address. SetTask must be called before a click in the login and
 * folder cases, which read the parent task.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using GUI.Messages;
using Parser;
using CoreTask = Parser.Tasks.Task;
using Parser.Tasks;

namespace GUI
{
    /// <summary>
    /// Interaction logic for FailedTaskProgressBar.xaml
    /// </summary>
    public partial class FailedTaskProgressBar : UserControl
    {
        /// <summary>
        /// Read only by the click handler, for the task source and target folder.
        /// </summary>
        private CoreTask ParentTask;

        /// <summary>
        /// Kept from the last Error call so the click handler knows which message to show.
        /// </summary>
        private TaskErrors ErrorType;

        public FailedTaskProgressBar()
        {
            InitializeComponent();
        }

        public void SetTask(CoreTask task)
        {
            ParentTask = task;
        }

        public void Retry()
        {
            failedPanel.Visibility = Visibility.Hidden;
        }

        public void Error(TaskErrorEventArgs e, double TaskPercentage)
        {
            var showHelpArrow = false;
            ErrorType = e.Error;


            progressBar.SetProgress(0, ProgressState.NonSenddingInforamation);

            failedPanel.Visibility = Visibility.Visible;

            // Removing any earlier subscription first means repeated Error calls on the same
            // control attach at most one handler.
            failedLabel.MouseDown -= failedLabel_MouseDown;
            // This is a separate if, outside the chain below; no later branch matches
            // FolderAccess, so its text stays.
            if (e.Error == TaskErrors.FolderAccess)
            {
                failedLabel.Content = FindResource("Failed_to_access_folder").ToString();
                failedLabel.MouseDown += failedLabel_MouseDown;
                showHelpArrow = true;
            }
            if (e.Error == TaskErrors.General)
            {
                //if there is no progress we didnt even start downloding, else its probably conversion error
                if (TaskPercentage == 0)
                {
                    failedLabel.Content = FindResource("Failed_to_retrieve_data").ToString();
                }
                else
                {
                    failedLabel.Content = FindResource("Download_Failed").ToString();
                }
            }
            else if (e.Error == TaskErrors.LoginRequired)
            {
                failedLabel.Content = FindResource("Login_required").ToString();
                failedLabel.MouseDown += failedLabel_MouseDown;
                showHelpArrow = true;
            }
            else if (e.Error == TaskErrors.PrivateVideo)
            {
                failedLabel.Content = FindResource("Private_video").ToString();
                failedLabel.MouseDown += failedLabel_MouseDown;
                showHelpArrow = true;
            }
            else if (e.Error == TaskErrors.Conversion)
            {
                failedLabel.Content = FindResource("Conversion_Failed").ToString();
            }
            else if (e.Error == TaskErrors.PlalistError)
            {
                // For example, 2 failures out of 5 gives "2/5 " followed by the Failed resource
                // text.
                failedLabel.Content = e.ErrorCount + "/" + e.GenralCount + " " + FindResource("Failed").ToString();
            }
            // The cursor is reset to Arrow for non-clickable kinds because an earlier call may
            // have set Hand.
            if (showHelpArrow)
            {
                failedLabel.Content += " (?)";
                failedLabel.Cursor = Cursors.Hand;
            }
            else
            {
                failedLabel.Cursor = Cursors.Arrow;
            }
        }

        void failedLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var m = new NiceMessageBox();
            // Default address for error kinds without a branch below.
            string moreInformationUrl = "https://www.video-grabber.example?Software=true";

            if (ErrorType == TaskErrors.PrivateVideo)
            {
                moreInformationUrl = "https://www.video-grabber.example/How-to-download-private-videos.php?Software=true#LoggedandPrivate";
                m.DownloadPrivateVideoMessage();
            }
            else if (ErrorType == TaskErrors.LoginRequired)
            {
                moreInformationUrl = "https://www.video-grabber.example/How-to-download-private-videos.php?Software=true";
                m.LoginRequiredMessage(ParentTask.GetSource());
            }
            else if (ErrorType == TaskErrors.FolderAccess)
            {
                moreInformationUrl = "https://www.video-grabber.example/where-downloads-saved.php?Software=true";
                m.FolderAccessMessage(ParentTask.Config.Dir);
            }

            // ShowDialog blocks until the box closes, so ExitButton is read only after the user
            // answered.
            m.ShowDialog();

            // Only a No answer opens the help address chosen above; other answers just close the
            // box.
            if (m.ExitButton == NiceMessageBox.ExitButtonTypes.No)
            {
                GuiUtils.SafeStart(moreInformationUrl, null);
            }
        }
    }
}
