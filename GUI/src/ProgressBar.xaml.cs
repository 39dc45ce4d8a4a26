using System.Windows;
using System.Windows.Controls;
using Parser.Tasks;

namespace GUI
{
    /// <summary>
    /// Interaction logic for ProgressBar.xaml: a task's percentage and state.
    /// </summary>
    public partial class ProgressBar : UserControl
    {
        public ProgressBar()
        {
            InitializeComponent();
        }

        public void SetProgress(double percentage, ProgressState state)
        {
            // An ended task sends no more progress: the bar steps aside for the row's result.
            bar.Visibility = state == ProgressState.NonSenddingInforamation ? Visibility.Hidden : Visibility.Visible;
            bar.Value = state == ProgressState.NonSenddingInforamation ? 0 : percentage;
            if (state == ProgressState.Waiting)
                text.Text = "Waiting";
            else if (state == ProgressState.Downloading)
                text.Text = "Downloading " + (int)percentage + "%";
            else if (state == ProgressState.Converting)
                text.Text = "Converting";
            else
                text.Text = "";
        }
    }
}
