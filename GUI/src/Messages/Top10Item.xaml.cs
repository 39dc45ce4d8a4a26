/*
 * Displays one slot of a top-ten list, with a sequence number, a title shortened to fit the label
 * and a delete button; assigning a history item or null switches the slot between filled and empty
 * styling, and delete clears the item's IsSelected flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI.Messages {

    /// <summary>
    /// Interaction logic for Top10Item.xaml
    /// </summary>
    public partial class Top10Item {
        private GuiHistoryItem historyItem;

        public Top10Item() {
            InitializeComponent();
        }

        public String SeqNumber {
            get {
                return label_sequenceNumber.Content.ToString();
            }
            set {
                label_sequenceNumber.Content = value;
            }
        }

        private string Title {
            get {
                return label_text.Content.ToString();
            }
            set {
                // The label stores the shortened text, so the getter returns that text, not the
                // full title.
                label_text.Content = GuiUtils.ShrinkVideoName(label_text, value, label_text.ActualWidth);
            }
        }

        public GuiHistoryItem HistoryItem {
            get { return historyItem; }
            set {
                historyItem = value;
                if (historyItem != null) {
                    Title = historyItem.Title;
                    label_sequenceNumber.Foreground = new SolidColorBrush(Color.FromRgb(252, 132, 43));
                    button_delete.Visibility = Visibility.Visible;
                } else {
                    Title = "";
                    label_sequenceNumber.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 161));
                    button_delete.Visibility = Visibility.Hidden;
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e) {
            // Only unsets IsSelected; HistoryItem stays assigned and the slot's styling is
            // unchanged here.
            if (historyItem != null) {
                historyItem.IsSelected = false;
            }
        }
    }
}
