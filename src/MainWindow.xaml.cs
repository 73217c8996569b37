using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // The frame that shows the pages
        public static Frame windowFrame;

        static MainWindow instance;

        public MainWindow()
        {
            InitializeComponent();
            instance = this;
            windowFrame = frame;
            windowFrame.Navigate(new Login_Page());
        }

        public static MainWindow GetInstance()
        {
            return instance;
        }

        public void showmsg(string title, string msg)
        {
            MsgBox m = new MsgBox(title, msg);
            m.Owner = this;
            m.ShowDialog();
        }

        /// <summary>
        /// Shows a short notice that hides itself after two seconds.
        /// </summary>
        public void ShowAlert(string msg)
        {
            alertTxt.Text = msg;
            alert.Visibility = Visibility.Visible;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                alert.Visibility = Visibility.Collapsed;
            };
            timer.Start();
        }

        public static void ToggleLoader(bool show)
        {
            instance.loader.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        // The tray menu connects and disconnects as the dashboard's connect button does.
        private void Conmenu_Click(object sender, RoutedEventArgs e)
        {
            Dashboard_Page dashboard = Dashboard_Page.GetInstance();
            if (!dashboard.vpnstate)
            {
                dashboard.startConnect();
            }
            else
            {
                dashboard.stopConnect();
            }
        }

        // Without the tray icon nothing keeps App.Main running, so Program.Main's clean-up follows.
        private void Window_Closed(object sender, EventArgs e)
        {
            nicon.Dispose();
        }
    }
}
