using System;
using System.Windows;
using System.Windows.Controls;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for Login_Page.xaml
    /// </summary>
    public partial class Login_Page : Page
    {
        public Login_Page()
        {
            InitializeComponent();
        }

        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            string result;
            try
            {
                result = OVPNConnection.ValidateLogin(emailBox.Text, passBox.Password);
            }
            catch (Exception ex)
            {
                // No network or the API is down: the request's message is shown instead.
                result = ex.Message;
            }
            if (result == "success")
            {
                MainWindow.windowFrame.Navigate(Dashboard_Page.GetInstance(true));
            }
            else
            {
                MainWindow.GetInstance().showmsg("Error!", result);
            }
        }
    }
}
