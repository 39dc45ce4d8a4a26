using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Core;

namespace GUI
{
    /// <summary>
    /// Interaction logic for GreenTitleBar.xaml
    /// </summary>
    public partial class GreenTitleBar : System.Windows.Controls.UserControl
    {

        public void SetTitle(string title)
        {
            SearchedWordsBox.Width = new GridLength(0);
            DisplayTitleLabel.Content = title;
        }

        /// <summary>
        /// This walks logical parents up to the hosting Window. A detached control would reach a
        /// null parent, and a Window-less root would throw on the cast.
        /// </summary>
        public System.Windows.Window ParentWindow
        {
            get
            {
                var parent = (FrameworkElement)this;

                while (!(parent is System.Windows.Window))
                {
                    parent = (FrameworkElement)parent.Parent;
                }

                return (System.Windows.Window)parent;
            }
        }

        public GreenTitleBar()
        {
            InitializeComponent();
        }

        private void CloseProgram_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.Close();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// This fires on every mouse move; only while the left button is pressed does releasing
        /// capture and sending a caption hit to the window start the native window drag.
        /// </summary>
        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            ReleaseCapture();
            SendMessage(new System.Windows.Interop.WindowInteropHelper(ParentWindow).Handle,
                WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }
    }
}
