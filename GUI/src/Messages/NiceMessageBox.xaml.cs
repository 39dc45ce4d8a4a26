using System.Windows;

namespace GUI.Messages
{
    /// <summary>
    /// Interaction logic for NiceMessageBox.xaml: a text with OK and More information.
    /// </summary>
    public partial class NiceMessageBox : Window
    {
        public enum ExitButtonTypes { None, Yes, No }

        public NiceMessageBox()
        {
            InitializeComponent();
            Title = MainWindow.AppName;
        }

        /// <summary>
        /// Yes for OK, No for More information, None when closed otherwise.
        /// </summary>
        public ExitButtonTypes ExitButton { get; private set; }

        public void DownloadPrivateVideoMessage()
        {
            messageText.Text = FindResource("Private_video_message").ToString();
        }

        public void LoginRequiredMessage(string source)
        {
            messageText.Text = string.Format(FindResource("Login_required_message").ToString(), source);
        }

        public void FolderAccessMessage(string dir)
        {
            messageText.Text = string.Format(FindResource("Folder_access_message").ToString(), dir);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ExitButton = ExitButtonTypes.Yes;
            Close();
        }

        private void MoreInformationButton_Click(object sender, RoutedEventArgs e)
        {
            ExitButton = ExitButtonTypes.No;
            Close();
        }
    }
}
