using System.Windows;
using Parser;

namespace GUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Strings are merged before the window is built, since the window looks its texts up by
        /// resource key; the proxy is set before the window's constructor loads saved tasks.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            LanguageManager.Instance.SetLanguage(Resources);
            ProxyUtils.UpdateProxy();
            new MainWindow().Show();
        }
    }
}
