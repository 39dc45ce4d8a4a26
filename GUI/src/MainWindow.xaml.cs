using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Configuration;
using Core;
using GUI.Messages;
using Parser;
using Parser.Parsers;
using Parser.Tasks;
using Parser.Tasks.Config;
using CoreTask = Parser.Tasks.Task;

namespace GUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the address box, one row per task, the Top 10 panel
    /// and the tray icon.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The title check in YouTubeParser leaves out titles holding this name.
        /// </summary>
        public const string AppName = "YouTube talmeZo";

        /// <summary>
        /// The open main window.
        /// </summary>
        public static Window win;

        private TasksManager tasksManager = new TasksManager(new ParserManager());
        private List<GuiHistoryItem> history = new List<GuiHistoryItem>();
        private System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();

        public MainWindow()
        {
            InitializeComponent();
            win = this;
            Title = AppName;
            titleBar.SetTitle(AppName);
            folderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

            notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            notifyIcon.Text = AppName;
            notifyIcon.Visible = true;
            notifyIcon.Click += (sender, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };

            // The ten rows are made once; RefreshTop10 only changes what each row shows.
            for (int i = 1; i <= 10; i++)
                top10Panel.Children.Add(new Top10Item { SeqNumber = i.ToString() });

            // Rows are made as tasks are added, before they start; Load brings back the tasks an
            // earlier run left unfinished.
            tasksManager.TaskAdded += (sender, e) => Dispatcher.Invoke(new Action(() => AddRow((CoreTask)sender)));
            tasksManager.Load();
        }

        public void ShowMessageBox(Messages.Messages message)
        {
            var messageBox = new NiceMessageBox();
            // The enum member's name is the resource key, so each member needs a string in every
            // language file.
            messageBox.messageText.Text = FindResource(message.ToString()).ToString();
            messageBox.ShowDialog();
        }

        private void AddRow(CoreTask task)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // Both bars share column 1. The complete bar is added first, so the failed bar lies
            // over it until completion collapses it.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Shows the address until the parser supplies a title.
            var title = new Label { Content = task.Url };
            var failedBar = new FailedTaskProgressBar();
            var completeBar = new CompleteTaskProgressBar();
            var retryButton = new Button { Content = "Retry", Padding = new Thickness(8, 0, 8, 0), Visibility = Visibility.Collapsed };
            Grid.SetColumn(failedBar, 1);
            Grid.SetColumn(completeBar, 1);
            Grid.SetColumn(retryButton, 2);
            row.Children.Add(title);
            row.Children.Add(completeBar);
            row.Children.Add(failedBar);
            row.Children.Add(retryButton);
            tasksPanel.Children.Add(row);
            // The failed bar is the one that tracks progress and errors.
            failedBar.SetTask(task);

            // The button shows only after a failure; it is hidden and the bar reset before the
            // task is queued again.
            retryButton.Click += (sender, e) =>
            {
                CoreManager.Instance.AddAction("Retry");
                retryButton.Visibility = Visibility.Collapsed;
                failedBar.Retry();
                tasksManager.Retry(task);
            };
            // Task events come from worker threads.
            task.ProgressChanged += (sender, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                failedBar.progressBar.SetProgress(task.Percentage, task.State);
                if (task.ParseResult != null && !string.IsNullOrEmpty(task.ParseResult.Title))
                    title.Content = task.ParseResult.Title;
            }));
            task.Failed += (sender, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                // The error code is written as its number.
                CoreManager.Instance.AddError("download", (int)e.Error);
                failedBar.Error(e, task.Percentage);
                retryButton.Visibility = Visibility.Visible;
            }));
            task.Completed += (sender, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                failedBar.Visibility = Visibility.Collapsed;
                completeBar.OnTaskComplete(task, e);
                // An empty or missing title falls back to the address, both on screen and in the
                // history.
                string name = task.ParseResult != null && !string.IsNullOrEmpty(task.ParseResult.Title) ? task.ParseResult.Title : task.Url;
                title.Content = name;
                AddToHistory(name);
                ItunesExporter.Instance.ExportToiTunes(task);
                if (ConfigurationManager.Instance.DownloadFinishedBalloon)
                    notifyIcon.ShowBalloonTip(3000, AppName, "Download finished: " + name, System.Windows.Forms.ToolTipIcon.Info);
                // With this setting the row goes away; the history and the Top 10 keep the entry.
                if (ConfigurationManager.Instance.RemoveCompleted)
                    tasksPanel.Children.Remove(row);
            }));
        }

        private void AddToHistory(string title)
        {
            var item = new GuiHistoryItem(title);
            item.IsSelectedChanged += (sender, e) => RefreshTop10();
            history.Add(item);
            RefreshTop10();
        }

        /// <summary>
        /// The selected history items, newest first, in the ten rows; the rows left over are empty.
        /// </summary>
        private void RefreshTop10()
        {
            // History is appended oldest first, so Reverse puts the newest on top. With 14
            // selected items, the 4 oldest are left out.
            List<GuiHistoryItem> selected = history.Where(h => h.IsSelected).Reverse().Take(10).ToList();
            for (int i = 0; i < top10Panel.Children.Count; i++)
                ((Top10Item)top10Panel.Children[i]).HistoryItem = i < selected.Count ? selected[i] : null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Top 10 titles are fitted to the rows' widths, which are known once laid out.
            RefreshTop10();
        }

        private void FormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The event can fire while InitializeComponent is still building the window, before
            // qualityComboBox is set.
            if (qualityComboBox != null)
                qualityComboBox.IsEnabled = SelectedFormat() != "mp4";
        }

        private string SelectedFormat()
        {
            return (string)((ComboBoxItem)formatComboBox.SelectedItem).Content;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank or all-space address is ignored and nothing is logged.
            string url = urlTextBox.Text.Trim();
            if (url == "")
                return;
            CoreManager.Instance.AddAction("Download");
            string format = SelectedFormat();
            // mp4 is the only video choice and takes no quality. Any other format is audio, with
            // the quality combo item's Tag naming an AudioQuality member.
            TaskConfig config = format == "mp4"
                ? new TaskConfig(format, folderTextBox.Text)
                : new AudioTaskConfig(format, folderTextBox.Text,
                    (AudioQuality)Enum.Parse(typeof(AudioQuality), (string)((ComboBoxItem)qualityComboBox.SelectedItem).Tag));
            tasksManager.AddTask(url, config);
            urlTextBox.Clear();
            if (ConfigurationManager.Instance.DownloadStartedBalloon)
                notifyIcon.ShowBalloonTip(3000, AppName, "Download started: " + url, System.Windows.Forms.ToolTipIcon.Info);
        }

        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            CoreManager.Instance.AddAction("Options");
            var options = new OptionWindow.OptionsWindow(tasksManager);
            options.Owner = this;
            options.ShowDialog();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Minimizing hides the window only when the tray setting is on; clicking the tray icon
        /// restores it.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && ConfigurationManager.Instance.MinimizeToTray)
                Hide();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Disposing removes the tray icon once the window is closed.
            notifyIcon.Dispose();
        }
    }
}
