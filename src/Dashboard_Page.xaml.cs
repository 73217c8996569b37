/*
 * Drives one VPN session through an OVPNConnection and shows its state, elapsed time, traffic,
 * public IP and log. The connect button calls startConnect or stopConnect. Status text passed into
 * updateStatus sets ConnectionStatus (0 disconnected, 1 connecting, 2 connected, 3 failed), and
 * its setter recolours the shared BtnColor resource and the main window's tray labels. A
 * one-second timer counts the session time and refreshes the log every fifth second. When the
 * kill-switch setting is on, the timer calls killswitch, which hooks address changes; if the
 * tunnel adapter goes down, the callback releases addresses and sets netkill, and the next start
 * renews them first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VPN_App
{
    public partial class Dashboard_Page : Page
    {
        /// <summary>
        /// Ticks once a second only while a session runs; timeStart starts and stops it.
        /// </summary>
        private DispatcherTimer Clock = new DispatcherTimer();
        /// <summary>
        /// The shared page returned by GetInstance, so its state lasts across navigation.
        /// </summary>
        static Dashboard_Page instance;
        /// <summary>
        /// Counts up from the default DateTime, so its time-of-day fields hold the elapsed session
        /// time.
        /// </summary>
        DateTime elapsed;
        /// <summary>
        /// True from startConnect until stopConnect; the connect button uses it to pick which of
        /// the two to call.
        /// </summary>
        public bool vpnstate = false;
        /// <summary>
        /// Counts "CONNECTED,SUCCESS" reports in this session so that the IP lookup runs only on
        /// some of them.
        /// </summary>
        int successCount;
        private int odl = 0, oup;
        private OVPNConnection con = null;
        /// <summary>
        /// Name of the tunnel adapter that killswitch found, matched by AddressChangedCallback;
        /// empty means it has not been found yet.
        /// </summary>
        string netint = "";
        /// <summary>
        /// Set once the tunnel adapter is seen down and addresses are released; cleared by
        /// killswitch and stopKillSwitch.
        /// </summary>
        bool netkill = false;
        string netid = "";
        public bool firstView = false;
        NetworkInterface tapadapter = null;
        MainWindow main;
        Dictionary<string, string> selectedServer;
        Storyboard loop;


        /// <summary>
        /// The first flag is stored so that Page_Loaded can auto-connect only on the page's first
        /// showing.
        /// </summary>
        public Dashboard_Page(bool first = false)
        {
            InitializeComponent();
            firstView = first;
            main = MainWindow.GetInstance();
            loop = FindResource("ButtonAnim") as Storyboard;
            // Goes through the setter, so the colours and labels start in the disconnected state.
            ConnectionStatus = 0;
            this.DataContext = this;
            Clock.Tick += Clock_Tick;
            Clock.Interval = new TimeSpan(0, 0, 1);
            UserName.Text = Program.userinfo["user_name"];
            memExpiry.Text = Program.userinfo["premiumdate"];

            // A saved true flag means addresses were released by the kill switch and not renewed
            // since, so they are renewed at startup.
            if (Properties.Settings.Default.killswitchActive)
                stopKillSwitch();
        }

        /// <summary>
        /// The flag counts only on the call that creates the page; later calls return the existing
        /// page unchanged.
        /// </summary>
        public static Dashboard_Page GetInstance(bool firstView = false)
        {
            if (instance == null)
                instance = new Dashboard_Page(firstView);
            return instance;
        }

        private int connectionStatus { get; set; }
        public int ConnectionStatus
        {
            get { return connectionStatus; }
            // statusChanged runs before the backing field changes, so it must use its parameter,
            // not this property.
            set { statusChanged(value); connectionStatus = value; }
        }

        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // Closes any running session before every setting is reset to its default and saved,
            // which clears the kill-switch and auto-connect options too.
            stopConnect();
            Properties.Settings.Default.Reset();
            Properties.Settings.Default.Save();
            MainWindow.windowFrame.Navigate(new Login_Page());
        }

        private async void UpdateIP(bool on = false)
        {
            // The lookup runs off the UI thread; only a non-null result updates the IP box, so a
            // failed lookup leaves the old text.
            var ipinfo = await Task.Run(() => OVPNConnection.GetIPDetails(on));
            if (ipinfo != null)
            {
                IPTB.Text = ipinfo["query"];
            }
        }

        /// <summary>
        /// Renews addresses released by AddressChangedCallback and clears the tunnel adapter name
        /// so killswitch searches for it again.
        /// </summary>
        public void stopKillSwitch()
        {
            netint = "";
            netkill = false;
            Process p = new Process();
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.Arguments = "/c ipconfig /renew";
            p.StartInfo.FileName = "cmd.exe";
            // The "runas" verb asks Windows to run cmd elevated; the call blocks until ipconfig
            // ends so the saved flag is cleared only after renewal.
            p.StartInfo.Verb = "runas";
            p.Start();
            p.WaitForExit();
            Properties.Settings.Default.killswitchActive = false;
            Properties.Settings.Default.Save();
        }

        public void startConnect()
        {
            // After a kill-switch trip the addresses are renewed and given two seconds before the
            // internet check, which would fail otherwise.
            if (netkill)
            {
                stopKillSwitch();
                Thread.Sleep(2000);
            }
            if (!OVPNConnection.InternetCheck())
            {
                MainWindow win = MainWindow.GetInstance();
                win.showmsg("Error", "You are not connected to the internet!");
                return;
            }
            if (selectedServer == null)
            {
                MainWindow win = MainWindow.GetInstance();
                win.showmsg("Error", "Server not selected!");
                return;
            }
            contxt.Text = "Connecting...";
            ConStat.Text = "Connecting...";
            vpnstate = true;
            // Setting 1 starts the button animation in statusChanged.
            ConnectionStatus = 1;
            con = new OVPNConnection(this);
            con.Connect();
            timeStart(true);
        }

        /// <summary>
        /// Does nothing when no connection exists, so repeated calls from the timer or callbacks
        /// are harmless.
        /// </summary>
        public void stopConnect()
        {
            if (con != null)
            {

                if (netkill)
                {
                    // netkill is true only after AddressChangedCallback released addresses, so
                    // this message marks a kill-switch stop.
                    main.showmsg("Error", "VPN Network leak or disconnected. Kill switch is on and you are protected! Press the connect button to restart connection...");
                }
                timeStart(false);
                vpnstate = false;
                // Resetting the count lets the next session fetch the IP on its first success
                // report.
                successCount = 0;
                odl = oup = 0;
                con.Close();
                con = null;
                // With addresses released there is no route for the IP lookup, so it is skipped.
                if (!netkill)
                    UpdateIP();
                dltxt.Text = uptxt.Text = "--";
                ConnectionStatus = 0;
                contxt.Text = "Start";
                ConStat.Text = "Disconnected";
                main.conmenu.Header = "Connect";
                main.statLbl.Header = "Status - Disconnected";
                main.nicon.ToolTipText = "WhiteLabelVPN - Disconnected";
            }
        }

        /// <summary>
        /// Takes the last line holding "bytecount", drops its first 11 characters and reads the
        /// comma-separated download and upload totals. A line whose remainder is "1536,2048" shows
        /// 1.5KB down and 2KB up.
        /// </summary>
        public void updateByteCount(string s)
        {
            s = s.ToLower();
            string rs = "";
            foreach (string ss in s.Split(Environment.NewLine.ToCharArray()))
            {
                if (ss.Contains("bytecount"))
                {
                    rs = ss;
                }
            }

            string[] parseinfo = rs.Substring(11).Split(',');
            long download = long.Parse(parseinfo[0]);
            long upload = long.Parse(parseinfo[1]);


            dltxt.Text = BytesToString(download);
            uptxt.Text = BytesToString(upload);
        }

        /// <summary>
        /// Picks the unit by the base-1024 logarithm and rounds to one decimal. For 1536, log1024
        /// is about 1.06, so place is 1 and 1536/1024 gives "1.5KB". Zero returns "0B" because the
        /// logarithm of zero is undefined.
        /// </summary>
        private static string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0" + suf[0];
            // The sign is stripped for the logarithm and put back on the result.
            long bytes = Math.Abs(byteCount);
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * num).ToString() + suf[place];
        }


        /// <summary>
        /// The checks run in order, so text holding "ERROR" is handled as an error even if it also
        /// holds "tun".
        /// </summary>
        public void updateStatus(string s)
        {
            Console.WriteLine("Stat: " + s);
            if (s.Contains("ERROR"))
            {
                stopConnect();
                // Set after stopConnect, which resets the status to 0, so the failed colour stays
                // shown.
                ConnectionStatus = 3;
                main.showmsg("Error!", "An error has occurred and the connection closed.");
            }
            else if (s.Contains("CONNECTED,SUCCESS"))
            {
                successCount++;
                // The IP is refreshed on the 1st, 10th, 20th and each later tenth success report.
                if (successCount % 10 == 0 || successCount == 1)
                    UpdateIP(true);
                main.conmenu.Header = "Disconnect";
                main.statLbl.Header = "Status - Connected";
                main.nicon.ToolTipText = "NortaNia - Connected";
                ConnectionStatus = 2;
                contxt.Text = "Disconnect";
                ConStat.Text = "Connected";
            }
            else if (s.ToLower().Contains("tun"))
            {
                // Any status text containing "tun" in any letter case stops the session and
                // installs the driver.
                stopConnect();
                ConnectionStatus = 3;
                main.showmsg("Error", "TUN driver missing! Press OK and please wait a minute while it installs");
                DriverCheck.InstallTUN();
            }
            else if (s.ToLower().Contains("bytecount"))
            {
                updateByteCount(s);
            }
        }

        /// <summary>
        /// Starting only resets the time when the timer is stopped, so a repeated start keeps the
        /// elapsed time. The elapsed field begins at midnight of year one, so its time fields give
        /// the elapsed time, wrapping to 00 after 24 hours.
        /// </summary>
        private void timeStart(bool t)
        {
            if (t && !Clock.IsEnabled)
            {
                elapsed = new DateTime();
                Clock.Start();
            }
            else if (!t)
            {
                Clock.Stop();
                timeCon.Text = "-- : -- : -- ";
            }
        }

        /// <summary>
        /// Until an adapter is found, each call scans every adapter whose description has "TUN" for
        /// an IPv4 address containing "10.8." and records it; once found, calls only log its
        /// status.
        /// </summary>
        public void killswitch()
        {
            if (netid == "" || netint == "")
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.Description.ToUpper().Contains("TUN"))
                    {

                        foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString().Contains("10.8."))
                            {
                                netid = ni.Id;
                                Console.WriteLine("OpStat: " + ni.OperationalStatus.ToString() + " - " + ip.Address.ToString());
                                netkill = false;
                                netint = ni.Name;
                                tapadapter = ni;
                                Console.WriteLine("Network interface: " + ni.Name + " - " + ip.Address.ToString() + " OpStat: " + ni.OperationalStatus.ToString());
                                // Removing before adding keeps one subscription however often the
                                // adapter is found again.
                                NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(AddressChangedCallback);
                                NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
                                // Ends only the address loop; later matching adapters can still
                                // overwrite the recorded one.
                                break;
                            }
                        }
                    }
                }
            }
            else if (NetworkInterface.GetAllNetworkInterfaces().Count(x => x.Id == netid) != 0)
            {
                Console.WriteLine("OpStat: " + NetworkInterface.GetAllNetworkInterfaces().First(x => x.Id == netid).OperationalStatus.ToString());
            }
        }

        /// <summary>
        /// Looks up the recorded adapter by name and, the first time it is seen down, sets netkill,
        /// saves the flag, releases addresses and queues stopConnect.
        /// </summary>
        private void AddressChangedCallback(object sender, EventArgs e)
        {

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface ni = null;
            foreach (NetworkInterface iface in nics.Where(y => y.Name == netint))
            {
                foreach (UnicastIPAddressInformation ip in iface.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.ToString().Contains("10.8."))
                    {
                        ni = iface;
                        Console.WriteLine("Changed!!!!!!: " + iface.OperationalStatus.ToString() + " - " + ip.Address.ToString());
                    }
                }
            }
            if (!netkill && ni != null && ni.OperationalStatus == OperationalStatus.Down)
            {
                netkill = true;
                Properties.Settings.Default.killswitchActive = true;
                Properties.Settings.Default.Save();
                var ps = new Process();
                ps.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ps.StartInfo.CreateNoWindow = true;
                ps.StartInfo.Arguments = "/c ipconfig /release";
                ps.StartInfo.FileName = "cmd.exe";
                ps.StartInfo.Verb = "runas";
                ps.Start();
                // Close does not wait for ipconfig, so the release may still run when stopConnect
                // starts.
                ps.Close();
                // stopConnect touches page controls, so it is queued on the page's dispatcher, not
                // run on this callback's thread.
                Dispatcher.BeginInvoke(new Action(stopConnect));
            }
        }

        private void UpdateLog()
        {
            if (con == null)
                return;
            // The whole log replaces the box text each time, then the view scrolls to its end.
            var log = con.ViewLog();
            LogTxtBox.Text = log;
            LogTxtBox.ScrollToEnd();
        }

        private void Clock_Tick(object sender, EventArgs e)
        {
            if (Properties.Settings.Default.killswitch)
                killswitch();
            elapsed = elapsed.AddSeconds(1);
            timeCon.Text = (elapsed.Hour < 10 ? $"0{elapsed.Hour}" : elapsed.Hour.ToString()) + " : " + (elapsed.Minute < 10 ? $"0{elapsed.Minute}" : elapsed.Minute.ToString()) + " : " + (elapsed.Second < 10 ? $"0{elapsed.Second}" : elapsed.Second.ToString());
            // Checked every tick so that a kill-switch trip ends the session even when it was not
            // stopped from the callback.
            if (netkill)
            {
                stopConnect();
            }
            // The refresh is queued, so it runs after this tick finishes.
            if (elapsed.Second % 5 == 0)
            {
                Action del = () => UpdateLog();
                Application.Current.Dispatcher.BeginInvoke(del);
            }
        }
        /// <summary>
        /// Integer division drops the fraction before formatting, so 5,767,168 bytes gives "5_MB",
        /// not 5.5.
        /// </summary>
        private static string FormatBytes(long bytes, bool force = false)
        {
            return string.Format("{0:0.##}_{1}", bytes / 1024 / 1024, "MB");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued so the page finishes loading before the IP lookup starts.
            Action a = () => UpdateIP();
            Application.Current.Dispatcher.BeginInvoke(a);
            if (Program.selectedServer != null)
            {
                selectedServer = Program.selectedServer;
                CtrTB.Text = selectedServer["City"] + "\n" + selectedServer["Country"];
                ImageBrush img = new ImageBrush();
                // The flag image is a packed resource named by the server's Flag value.
                img.ImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/flag/" + selectedServer["Flag"] + ".png", UriKind.RelativeOrAbsolute));
                selectedFlag.Fill = img;
                roundFlag.Fill = img;
            }
            main.conmenu.IsEnabled = true;
            main.conmenu.ToolTip = null;
            // firstView is cleared afterwards so that revisiting the page does not connect again.
            if (Properties.Settings.Default.autcon && firstView)
            {
                startConnect();
                firstView = false;
            }
        }


        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MainWindow.windowFrame.NavigationService.Content = Location_Page.GetInstance();
        }

        private void SpdTest_Btn(object sender, MouseButtonEventArgs e)
        {
            MainWindow.windowFrame.NavigationService.Content = new Speedtest_Page();
        }

        private void Button_PreviewMouseDown_1(object sender, MouseButtonEventArgs e)
        {
            MainWindow.windowFrame.NavigationService.Content = new VPNSettings_Page();
        }

        private void CopyLog_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Copies the log text as shown, which is refreshed every fifth second during a
            // session.
            Clipboard.SetText(LogTxtBox.Text);
            main.ShowAlert("Copied!");
        }

        private void Button_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any answer other than "success" is shown as the error text and signs the user out.
            string error = OVPNConnection.ValidateLogin(Properties.Settings.Default.panel_user, Properties.Settings.Default.panel_pass);
            if (error != "success")
            {
                ((MainWindow)Window.GetWindow(this)).showmsg("Error!", error);
                SignOut_Click(null, null);
            }
        }

        private void Conbtn_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the double click handled keeps it from going further.
            e.Handled = true;
        }

        private void Conbtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!vpnstate)
            {
                startConnect();
            }
            else
            {
                stopConnect();
            }
        }

        /// <summary>
        /// Maps each status to a colour resource and label; only status 1 runs the button
        /// animation, and every other value stops it.
        /// </summary>
        private void statusChanged(int value)
        {
            if (value == 2)
            {
                Application.Current.Resources["BtnColor"] = (Color)FindResource("ColorConnected");
                ConStat.Text = "CONNECTED";
            }
            else if (value == 1)
            {
                loop.Begin();
                Application.Current.Resources["BtnColor"] = (Color)FindResource("ColorConnecting");
                ConStat.Text = "CONNECTING";
            }
            else if (value == 3)
            {
                Application.Current.Resources["BtnColor"] = (Color)FindResource("ColorFailed");
                ConStat.Text = "CONNECTION FAILED";
            }
            else if (value == 0)
            {
                Application.Current.Resources["BtnColor"] = (Color)FindResource("ColorDisconnected");
                ConStat.Text = "DISCONNECTED";
            }
            if (value != 1)
            {
                loop.Stop();
            }
            // The tray labels copy ConStat, so they always match the page's status text.
            main.statLbl.Header = "Status - " + ConStat.Text;
            main.nicon.ToolTipText = "WhiteLabelVPN - " + ConStat.Text;
        }
    }
}
