/*
 * Loads the proxy settings from ConfigurationManager and the credential stored under the "Proxy"
 * key into the tab's controls. It keeps the default-proxy and manual-proxy boxes mutually
 * exclusive, and enables the address, port and credential fields only when they apply. SaveNeeded
 * compares each control with the stored values. SaveChanges writes them back, saves the
 * configuration and then calls ProxyUtils.UpdateProxy. A stored port of 0 and a credential with an
 * empty user name both mean "not set" and show as empty controls.
 */
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Parser;
using Configuration;
using AuthenticationManager;

namespace GUI.OptionWindow
{
	/// <summary>
	/// Interaction logic for ConnectionsTab.xaml
	/// </summary>
	public partial class ConnectionsTab : System.Windows.Controls.UserControl, OptionScreenTab
	{
		public ConnectionsTab()
		{
			this.InitializeComponent();

            InitConnections();
		}



        private void InitConnections()
        {
            defaultProxyCheckBox.IsChecked = ConfigurationManager.Instance.UseDefaultProxy;

            // Manual mode is shown only when a proxy is used and it is not the default one, so
            // UseDefaultProxy wins if both flags are true.
            manualProxyCheckBox.IsChecked = !ConfigurationManager.Instance.UseDefaultProxy && ConfigurationManager.Instance.UseProxy;
            proxyIPTextBox.Text = ConfigurationManager.Instance.ProxyIP;

            // Port 0 counts as unset and leaves the box empty; SaveNeeded maps 0 to "" the same
            // way, so an untouched empty box is not reported as a change.
            if (ConfigurationManager.Instance.ProxyPort != 0)
            {
            	proxyPortTextBox.Text = ConfigurationManager.Instance.ProxyPort.ToString();
            }

            KeyValuePair<string, string> credential = AuthenticationManager.CredentialManager.Instance.GetCredentioal("Proxy");

            // An empty user name means no proxy credential is stored. SaveChanges writes an empty
            // pair when authentication is off, and in that case the authentication box keeps its
            // XAML state.
            if (credential.Key != "")
            {
                proxyAuthCheckBox.IsChecked = true;

                proxyUserNameTextBox.Text = credential.Key;
                proxyPasswordTextBox.Password = credential.Value;
            }
        }

        private void checkBox1_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            defaultProxyCheckBox.IsChecked = false;
            proxyIPTextBox.IsEnabled = true;
            proxyPortTextBox.IsEnabled = true;
            proxyAuthCheckBox.IsEnabled = true;

            // The credential boxes follow the authentication box rather than being enabled
            // outright.
            proxyPasswordTextBox.IsEnabled = (bool)proxyAuthCheckBox.IsChecked;
            proxyUserNameTextBox.IsEnabled = (bool)proxyAuthCheckBox.IsChecked;
        }

        private void checkBox1_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            proxyIPTextBox.IsEnabled = false;
            proxyPortTextBox.IsEnabled = false;
            proxyUserNameTextBox.IsEnabled = false;
            proxyPasswordTextBox.IsEnabled = false;
            proxyAuthCheckBox.IsEnabled = false;
        }

        private void checkBox2_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            proxyPasswordTextBox.IsEnabled = true;
            proxyUserNameTextBox.IsEnabled = true;
        }

        private void checkBox2_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            proxyPasswordTextBox.IsEnabled = false;
            proxyUserNameTextBox.IsEnabled = false;
        }

        public bool SaveNeeded()
        {
            string currentPort = ConfigurationManager.Instance.ProxyPort.ToString();
            if (currentPort == "0")
                currentPort = "";

            if (ConfigurationManager.Instance.UseProxy != (bool)manualProxyCheckBox.IsChecked)
                return true;
            if (ConfigurationManager.Instance.UseDefaultProxy != (bool)defaultProxyCheckBox.IsChecked)
                return true;
            if (ConfigurationManager.Instance.ProxyIP != proxyIPTextBox.Text)
                return true;
            if(currentPort != proxyPortTextBox.Text)
                return true;
            if (CredentialManager.Instance.GetCredentioal("Proxy").Key != proxyUserNameTextBox.Text)
                return true;
            if (CredentialManager.Instance.GetCredentioal("Proxy").Value != proxyPasswordTextBox.Password)
                return true;
            // Unchecking authentication while the stored user name and password are still in the
            // boxes passes both checks above, so this check catches it: stored "user1", box
            // unchecked, text "user1" returns true.
            if (CredentialManager.Instance.GetCredentioal("Proxy").Key != "" && !(bool)proxyAuthCheckBox.IsChecked)
                return true;
            return false;
        }

        public void SaveChanges()
        {
        	ConfigurationManager.Instance.UseDefaultProxy = ((bool)defaultProxyCheckBox.IsChecked);
            ConfigurationManager.Instance.UseProxy = ((bool)manualProxyCheckBox.IsChecked);
            
            // Empty address or port text leaves the stored value unchanged instead of clearing it.
            if(proxyIPTextBox.Text != "")
            	ConfigurationManager.Instance.ProxyIP = proxyIPTextBox.Text;
            
            if(proxyPortTextBox.Text != "")
            	ConfigurationManager.Instance.ProxyPort = int.Parse(proxyPortTextBox.Text);

            // With authentication off, an empty pair is stored under "Proxy", which
            // InitConnections and SaveNeeded then read as no credential.
            if ((bool)proxyAuthCheckBox.IsChecked)
                CredentialManager.Instance.AddCredentioal(proxyUserNameTextBox.Text, proxyPasswordTextBox.Password, "Proxy");
            else
                CredentialManager.Instance.AddCredentioal("", "", "Proxy");


            ConfigurationManager.Instance.Save();
            ProxyUtils.UpdateProxy();
        }

        private void portTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only keys in the D0–D9 and NumPad0–NumPad9 ranges of the Key enum pass; any other
            // key is marked handled.
            if (e.Key < System.Windows.Input.Key.D0 || e.Key > System.Windows.Input.Key.D9)
            {
                if (e.Key < System.Windows.Input.Key.NumPad0 || e.Key > System.Windows.Input.Key.NumPad9)
                {
                    e.Handled = true;
                }
            }
        }

        private void portTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            proxyPortTextBox.Text = Parser.Utils.RemoveAllButNumbers(proxyPortTextBox.Text);
            // Values above IPEndPoint.MaxPort (65535) are clamped to it, so typing 70000 leaves
            // 65535 in the box.
            if (proxyPortTextBox.Text != "" && int.Parse(proxyPortTextBox.Text) > IPEndPoint.MaxPort)
            {
                proxyPortTextBox.Text = IPEndPoint.MaxPort.ToString();
            }
        }

        private void checkBox3_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            manualProxyCheckBox.IsChecked = false;
        }
	}
}
