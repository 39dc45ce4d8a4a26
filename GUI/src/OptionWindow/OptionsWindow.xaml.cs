using System.Windows;
using Parser.Tasks;

namespace GUI.OptionWindow
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window
    {
        public OptionsWindow(TasksManager tasksManager)
        {
            InitializeComponent();
            generalTab.SetTasksManager(tasksManager);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Only tabs that report changes are saved; Cancel closes without saving any.
            foreach (OptionScreenTab tab in new OptionScreenTab[] { generalTab, connectionsTab, langsTab })
            {
                if (tab.SaveNeeded())
                    tab.SaveChanges();
            }
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
