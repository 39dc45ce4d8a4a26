/*
 * Shows the general options loaded from ConfigurationManager and writes them back through
 * SaveNeeded and SaveChanges. These cover tray balloons, minimizing to tray, removing completed
 * items, video conversion, live video mode, the MP3 cover image and the download and convert queue
 * limits. A queue limit is stored as int.MaxValue when there is no limit, and getQueueSize and
 * getConvertQueueSize turn each check box and text box pair into that form for both comparing and
 * saving. In limited installations the cover option is neither loaded nor saved, and checking it
 * is undone with a message. SetTasksManager must supply the TasksManager before SaveChanges raises
 * a queue limit, because raising one refreshes the queue sizes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Configuration;
using GUI.Messages;
using Parser.Tasks;

namespace GUI.OptionWindow
{
	/// <summary>
	/// Interaction logic for GeneralTab.xaml
	/// </summary>
	public partial class GeneralTab : System.Windows.Controls.UserControl, OptionScreenTab
	{
		/// <summary>
		/// Set only by SetTasksManager; SaveChanges uses it only when a queue limit is raised.
		/// </summary>
		private TasksManager tm;
		public GeneralTab()
		{
			this.InitializeComponent();
			
			// Applies the chosen language to the resources before FindResource reads the
			// description text below.
			LanguageManager.Instance.SetLanguage(this.Resources);
			
			// The fixed name inside the resource text is replaced with MainWindow.AppName.
			generalDescriptionLabel.Text = 	FindResource("Minimize_button_minimizes_YouTube_talmeZo_to_tray").ToString().
											Replace("YouTube TalmeZo", MainWindow.AppName);

            showBalloonWhenDownloadStartedCheckBox.IsChecked = ConfigurationManager.Instance.DownloadStartedBalloon;
            showBalloonWhenDownloadFinishedCheckBox.IsChecked = ConfigurationManager.Instance.DownloadFinishedBalloon;
            minimizeToTrayCheckBox.IsChecked = ConfigurationManager.Instance.MinimizeToTray;
            removeCompletedCheckBox.IsChecked = ConfigurationManager.Instance.RemoveCompleted;
            neverConvertcheckBox.IsChecked = ConfigurationManager.Instance.NeverConvertVideo;
            liveRadioButton.IsChecked = ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.Download;
            finishedRadioButton.IsChecked = ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.DownloadFinished;
            if(!GlobalConfiguration.Instance.Limited)
            	addCoverCheckBox.IsChecked = ConfigurationManager.Instance.AttachImageToMp3;
            // int.MaxValue is the stored form of "no limit", so any smaller stored value makes the
            // limit box start checked.
            limitQueueCheckBox.IsChecked = (ConfigurationManager.Instance.QueueSize < int.MaxValue);
            limitConvertQueueCheckBox.IsChecked = (ConfigurationManager.Instance.ConvertQueueSize < int.MaxValue);
            
            if(GlobalConfiguration.Instance.Limited)
            {
                // Limited installations cannot change this option
                addCoverCheckBox.Checked += new RoutedEventHandler(checkBox6_Checked); 
            }
            
            // Without a stored limit, the boxes show 10 and 4 as suggested values; these are saved
            // only if the limit box is then checked.
            if ((bool)limitQueueCheckBox.IsChecked)
            	queueTextBox.Text = ConfigurationManager.Instance.QueueSize.ToString();
            else
                queueTextBox.Text = "10";

            queueTextBox.IsEnabled = ((bool)limitQueueCheckBox.IsChecked);
            
            if ((bool)limitConvertQueueCheckBox.IsChecked)
            	convertQueueTextBox.Text = ConfigurationManager.Instance.ConvertQueueSize.ToString();
            else
                convertQueueTextBox.Text = "4";

            convertQueueTextBox.IsEnabled = ((bool)limitConvertQueueCheckBox.IsChecked);
            
		}
		
		/// <summary>
		/// Returns the typed limit only when the limit box is checked and the text parses to a
		/// positive number; otherwise it returns int.MaxValue, so "0" or an empty box means
		/// unlimited.
		/// </summary>
		private int getConvertQueueSize()
		{
			if((bool)limitConvertQueueCheckBox.IsChecked && convertQueueTextBox.Text != "" && Parser.Utils.ParseInt(convertQueueTextBox.Text) > 0)
			{
				return Parser.Utils.ParseInt(convertQueueTextBox.Text);
			}
			else
			{
				return int.MaxValue;
			}
		}
		
		private int getQueueSize()
		{
			if((bool)limitQueueCheckBox.IsChecked && queueTextBox.Text != "" && Parser.Utils.ParseInt(queueTextBox.Text) > 0)
			{
				return Parser.Utils.ParseInt(queueTextBox.Text);
			}
			else
			{
				return int.MaxValue;
			}
		}
		
		public bool SaveNeeded()
		{
            if (ConfigurationManager.Instance.DownloadStartedBalloon != (bool)showBalloonWhenDownloadStartedCheckBox.IsChecked)
                return true;
            if (ConfigurationManager.Instance.DownloadFinishedBalloon != (bool)showBalloonWhenDownloadFinishedCheckBox.IsChecked)
                return true;
            if (ConfigurationManager.Instance.MinimizeToTray != (bool)minimizeToTrayCheckBox.IsChecked)
                return true;
            if (ConfigurationManager.Instance.RemoveCompleted != (bool)removeCompletedCheckBox.IsChecked)
                return true;
            if (ConfigurationManager.Instance.NeverConvertVideo != (bool)neverConvertcheckBox.IsChecked)
                return true;

            // In limited installations the cover box is never loaded from the configuration, so
            // comparing it would report a change that the user did not make.
            if (!GlobalConfiguration.Instance.Limited)
            {
            	if (ConfigurationManager.Instance.AttachImageToMp3 != (bool)addCoverCheckBox.IsChecked)
                    return true;
            }
            
            // Both sides use the int.MaxValue convention, so an unchecked limit box matches a
            // stored unlimited size.
            if (getQueueSize() != ConfigurationManager.Instance.QueueSize)
                return true;
            
            if (getConvertQueueSize() != ConfigurationManager.Instance.ConvertQueueSize)
                return true;

            if (ConfigurationManager.Instance.LiveVideoMode != getLiveMode())
                return true;
            
            return false;
	    }
		
		private LiveVideoMode getLiveMode()
		{
			    // Any state in which liveRadioButton is not checked maps to DownloadFinished.
			    LiveVideoMode m = LiveVideoMode.DownloadFinished;
                if ((bool)liveRadioButton.IsChecked)
                    m = LiveVideoMode.Download;
                return m;
		}
		
		public void SaveChanges()
		{
			// The raised flags must be taken before the new sizes are stored, because afterwards
			// both sides compare equal; for example, stored 5 and typed 8 gives true. Unlimited is
			// int.MaxValue and so compares larger than any limit, which means unchecking a limit
			// also counts as raised.
			bool queueSizeRaised = getQueueSize() > ConfigurationManager.Instance.QueueSize;
			bool convertQueueSizeRaised = getConvertQueueSize() > ConfigurationManager.Instance.ConvertQueueSize;
			
			ConfigurationManager.Instance.DownloadStartedBalloon = (bool)showBalloonWhenDownloadStartedCheckBox.IsChecked;
                ConfigurationManager.Instance.DownloadFinishedBalloon = (bool)showBalloonWhenDownloadFinishedCheckBox.IsChecked;
                ConfigurationManager.Instance.MinimizeToTray = (bool)minimizeToTrayCheckBox.IsChecked;
                ConfigurationManager.Instance.RemoveCompleted = (bool)removeCompletedCheckBox.IsChecked;
                ConfigurationManager.Instance.NeverConvertVideo = (bool)neverConvertcheckBox.IsChecked;

                if (!GlobalConfiguration.Instance.Limited)
                {
                	ConfigurationManager.Instance.AttachImageToMp3 = (bool)addCoverCheckBox.IsChecked;
                }
                
                ConfigurationManager.Instance.QueueSize = getQueueSize();

                ConfigurationManager.Instance.ConvertQueueSize = getConvertQueueSize();

                ConfigurationManager.Instance.LiveVideoMode = getLiveMode();

                ConfigurationManager.Instance.Save();
                // Lowering a limit does not refresh the queues here; only a raised download or
                // convert limit calls RefreshQueueSize.
                if (queueSizeRaised || convertQueueSizeRaised)
                    tm.RefreshQueueSize();
		}
		
		void checkBox5_Checked(object sender, System.Windows.RoutedEventArgs e)
		{
			queueTextBox.IsEnabled = true;
		}
		
		void checkBox5_Unchecked(object sender, System.Windows.RoutedEventArgs e)
		{
			queueTextBox.IsEnabled = false;
		}
		
		void queueTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			queueTextBox.Text = Parser.Utils.RemoveAllButNumbers(queueTextBox.Text);
		}
		
		void checkBox7_Checked(object sender, System.Windows.RoutedEventArgs e)
		{
			convertQueueTextBox.IsEnabled = true;
		}
		
		void checkBox7_Unchecked(object sender, System.Windows.RoutedEventArgs e)
		{
			convertQueueTextBox.IsEnabled = false;
		}
		
		void ConvertqueueTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			convertQueueTextBox.Text = Parser.Utils.RemoveAllButNumbers(convertQueueTextBox.Text);
		}
		
		internal void SetTasksManager(TasksManager tasksManager)
		{
			tm = tasksManager;
		}

        /// <summary>
        /// Walks the logical Parent chain from this control up to the first Window ancestor.
        /// </summary>
        private Window ParentWindow
        {
            get
            {
                System.Windows.FrameworkElement par = this;
                while (!(par is Window))
                {
                    par = (FrameworkElement)par.Parent;
                }
                return (Window)par;
            }
        }

        /// <summary>
        /// Does nothing unless the installation is limited. In that case it undoes the check, hides
        /// the parent window while MainWindow.win shows the Messages.Tags message, and then makes
        /// the window visible again.
        /// </summary>
        void checkBox6_Checked(object sender, RoutedEventArgs e)
        {
            if (GlobalConfiguration.Instance.Limited)
            {
                addCoverCheckBox.IsChecked = false;
                ParentWindow.Visibility = Visibility.Hidden;
                ((MainWindow)(MainWindow.win)).ShowMessageBox(Messages.Messages.Tags);
                ParentWindow.Visibility = Visibility.Visible;
           }
        }
	}
}
