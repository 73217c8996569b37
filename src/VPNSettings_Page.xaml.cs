/*
 * Loads saved VPN options into this page's controls and writes each change straight back to the
 * application settings. Each toggle saves its option as soon as it is clicked; the DNS pair is
 * saved by the Save button after both boxes pass ValidateIPv4, set from a preset choice, or
 * cleared. The Dashboard page reads the kill-switch and auto-connect options from these same
 * settings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for VPNSettings_Page.xaml
    /// </summary>
    public partial class VPNSettings_Page : Page
    {
        public VPNSettings_Page()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns only when the frame has a back entry; otherwise the click does nothing.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.windowFrame.CanGoBack)
                MainWindow.windowFrame.GoBack();
        }

        public bool ValidateIPv4(string ipString)
        {
            if (String.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            byte tempForParsing;

            // All stops at the first part that fails to parse.
            return splitValues.All(r => byte.TryParse(r, out tempForParsing));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            dns1.Text = Properties.Settings.Default.dns1;
            dns2.Text = Properties.Settings.Default.dns2;
            ipv6TglBtn.IsChecked = Properties.Settings.Default.ipv6Protect;
            dropProtectTglBtn.IsChecked = Properties.Settings.Default.killswitch;
            autoConTglBtn.IsChecked = Properties.Settings.Default.autcon;
            adblockTglBtn.IsChecked = Properties.Settings.Default.blockAds;
        }

        private void AutoConTglBtn_Click_1(object sender, RoutedEventArgs e)
        {
            // The cast reads IsChecked as a plain true or false.
            Properties.Settings.Default.autcon = (bool)autoConTglBtn.IsChecked;
            Properties.Settings.Default.Save();
        }

        private void AdblockTglBtn_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.blockAds = (bool)adblockTglBtn.IsChecked;
            Properties.Settings.Default.Save();
        }

        private void Ipv6TglBtn_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ipv6Protect = (bool)ipv6TglBtn.IsChecked;
            Properties.Settings.Default.Save();
        }

        private void DropProtectTglBtn_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.killswitch = (bool)dropProtectTglBtn.IsChecked;
            Properties.Settings.Default.Save();
        }

        private void SaveBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            string trimmed_dns1 = dns1.Text.Trim();
            string trimmed_dns2 = dns2.Text.Trim();
            // Both boxes must hold an IPv4 address. Otherwise neither value is stored and the saved
            // pair stays as it was.
            if (ValidateIPv4(trimmed_dns1) && ValidateIPv4(trimmed_dns2))
            {
                Properties.Settings.Default.dns1 = trimmed_dns1;
                Properties.Settings.Default.dns2 = trimmed_dns2;
                Properties.Settings.Default.Save();
            }
            else
            {
                MainWindow window = MainWindow.GetInstance();
                window.showmsg("Error", "Incorrect IP Address!");
            }
        }

        /// <summary>
        /// Each known provider name sets a fixed address pair; any other item clears both. The pair
        /// is saved at once without ValidateIPv4.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string dns1 = "", dns2 = "";

            // The local dns1 and dns2 hide the text-box fields, so the boxes are reached through
            // this below.
            switch (((ComboBoxItem)dselect.SelectedItem).Content.ToString())
            {
                case "Google":
                    dns1 = "8.8.8.8";
                    dns2 = "8.8.4.4";
                    break;
                case "Cloudflare":
                    dns1 = "1.1.1.1";
                    dns2 = "1.0.0.1";
                    break;
                case "Quad9":
                    dns1 = "9.9.9.9";
                    dns2 = "149.112.112.112";
                    break;
                case "OpenDNS":
                    dns1 = "208.67.222.222";
                    dns2 = "208.67.220.220";
                    break;
                case "Comodo":
                    dns1 = "8.26.56.26";
                    dns2 = "8.20.247.20";
                    break;
                default:
                    dns1 = "";
                    dns2 = "";
                    break;
            }

            Properties.Settings.Default.dns1 = dns1;
            Properties.Settings.Default.dns2 = dns2;
            this.dns1.Text = dns1;
            this.dns2.Text = dns2;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Clears both the saved pair and the boxes and saves at once.
        /// </summary>
        private void ClearBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Properties.Settings.Default.dns1 = "";
            Properties.Settings.Default.dns2 = "";
            dns1.Text = dns2.Text = "";
            Properties.Settings.Default.Save();
        }
    }
}
