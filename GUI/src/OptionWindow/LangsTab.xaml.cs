/*
 * Selects the combo box item whose Tag matches the configured language and tracks the selected Tag
 * in langName. SaveNeeded compares langName with the configuration, and SaveChanges stores and
 * saves it.
 */
using System.Windows;
using System.Windows.Controls;
using Configuration;

namespace GUI.OptionWindow
{
	/// <summary>
	/// Interaction logic for LangsTab.xaml
	/// </summary>
	public partial class LangsTab : System.Windows.Controls.UserControl, OptionScreenTab
	{
		private string langName = "";
		public LangsTab()
		{
			this.InitializeComponent();
			
			langName = ConfigurationManager.Instance.Language;
			
			foreach(ComboBoxItem cbi in langComboBox.Items)
			{
				if((string)cbi.Tag == langName)
				{
					langComboBox.SelectedItem = cbi;
				}
			}
		}
		
		public bool SaveNeeded()
		{
			return langName != ConfigurationManager.Instance.Language;
		}
		
		public void SaveChanges()
		{
			ConfigurationManager.Instance.Language = langName;
			ConfigurationManager.Instance.Save();
		}
		
		void comboBox1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Each item's Tag holds the language name that is compared against
			// ConfigurationManager.Instance.Language.
			langName = (string)((System.Windows.Controls.ComboBoxItem)langComboBox.SelectedItem).Tag;
		}
	}
}
