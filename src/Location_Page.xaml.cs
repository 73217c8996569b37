/*
 * Shows the server list page, with favourite servers in a separate list and the current server
 * highlighted. populateServers clears and rebuilds both lists from OVPNConnection.GetServerList.
 * It is reached from the first Page_Loaded, the ping-sort and clear-favourites buttons, and the
 * debounced search box. Clicking an item's favourite icon moves it between the lists and updates
 * the favorites setting. Clicking the item itself stores its IP, sets Program.selectedServer and
 * navigates back. GetInstance hands out one shared page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.Windows.Input;

namespace VPN_App
{
    /// <summary>
    /// Interaction logic for Location_Page.xaml
    /// </summary>
    public partial class Location_Page : Page
    {       
        private static Location_Page instance = null;
        /// <summary>
        /// Set by populateServers so that Page_Loaded fills the lists only on the first load of the
        /// shared instance.
        /// </summary>
        bool isLoaded = false;
        const int millisecondsToWait = 500;


        // initialize with some timestamp
        static DateTime s_lastTimeOfTyping = default(DateTime);

        /// <summary>
        /// Creates the page once and returns the same instance afterwards, so its lists and
        /// isLoaded state persist between navigations.
        /// </summary>
        public static Location_Page GetInstance()
        {
            
            if (instance == null)
            {
                  
                instance = new Location_Page();
            }
            return instance;

        }

        public Location_Page()
        {
        
         
                InitializeComponent();
            
            
        }


        public void populateServers(String search=null)
        {
            Console.WriteLine("popping - "+search);
            isLoaded = true;

            // An empty search is treated like no search, so the full list is shown.
            if (search == ""){
                search = null;
            }

            ServerListItemCtrl.Items.Clear();

            FavServerListItemCtrl.Items.Clear();

            ServerListItemCtrl.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;

            Dictionary<string,string>[] arr = OVPNConnection.GetServerList();
            if(arr == null){
                (Window.GetWindow(this) as MainWindow).showmsg("Error", "No servers found.");
                return;
            }


            if(search != null){             
               
                try{
                    // The filter lowercases City and Country but not search, so callers pass
                    // lowercase text, as SearchBox_TextChanged does; a server missing either key
                    // throws, which is reported as no servers found.
                    arr = arr.Where(k => k["City"].ToLower().Contains(search) || k["Country"].ToLower().Contains(search)).ToArray() ;
                }catch(Exception){
                    (Window.GetWindow(this) as MainWindow).ShowAlert("No servers found.");
                    return;
                }
            }

            if(arr.Length == 0 ){
                (Window.GetWindow(this) as MainWindow).ShowAlert("No servers found.");
                return;
            }

            foreach (Dictionary<string, string> dict in arr)
            {
                string logo = dict["Flag"];

                // Flag is a file name under Images/flag in the application resources, e.g. a Flag
                // of "x" loads Images/flag/x.png.
                logo = "pack://application:,,,/Images/flag/" + logo + ".png";
                ServerItems_UserControl sic = new ServerItems_UserControl(dict["City"] + ", " + dict["Country"], logo, dict);
                if(dict.ContainsKey("ping")){
                    sic.setPing(Int64.Parse(dict["ping"]));
                }
                // Tag keeps the server dictionary so handlers can read its IP and selectServer can
                // compare it by reference.
                sic.Tag = dict;            
                sic.Width = ServerListItemCtrl.Width;
                sic.premium.PreviewMouseDown  += Premium_PreviewMouseDown;
                sic.MouseDown += SelectServer_MouseDown;
                // favorites holds server IPs; a match puts the item in the favourites list instead
                // of the main one, and ToggleFavorite marks it.
                if (Properties.Settings.Default.favorites.Contains(dict["IP"]) )
                {
                    FavServerListItemCtrl.Items.Add(sic);
                    sic.ToggleFavorite();
                }
                else
                { 
                    ServerListItemCtrl.Items.Add(sic);
                }
                if(Properties.Settings.Default.serverip == dict["IP"]){ 
                    sic.ToggleSelect(true);
                }

            }
            // With nothing selected yet, the last server of the possibly filtered or ping-sorted
            // array becomes the default, chosen with exit false so loading does not navigate away.
            // Example: a search matching three servers picks the third.
            Dictionary<string, string> defaultServer = arr.Last();
            
               
            if (Program.selectedServer == null)
            {
                Program.selectedServer = defaultServer;
                selectServer(defaultServer, false );
            }
        }

        private void Premium_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
           
            // The icon's Tag is cast to its owning item, from which the server dictionary and IP
            // are read.
            ServerItems_UserControl sic = (ServerItems_UserControl)(sender as PackIcon).Tag;

            string ip = ((Dictionary<string, string>)sic.Tag)["IP"];

            if (sic.isFavorite)
            {
                    
                Properties.Settings.Default.favorites.Remove(ip);

                // The break right after moving the item leaves the foreach before the changed
                // collection is enumerated again.
                foreach(ServerItems_UserControl x  in FavServerListItemCtrl.Items)
                {
                    if (x.IP == sic.IP)
                    {
                        int i = FavServerListItemCtrl.Items.IndexOf(x);
                        FavServerListItemCtrl.Items.RemoveAt(i);
                        ServerListItemCtrl.Items.Add(x);
                        break;
                    }
                }

            }
            else
            {
                Properties.Settings.Default.favorites.Add(ip);

                foreach (ServerItems_UserControl x in ServerListItemCtrl.Items)
                {
                    if (x.IP == sic.IP)
                    {
                        int i = ServerListItemCtrl.Items.IndexOf(x);
                        ServerListItemCtrl.Items.RemoveAt(i);
                        FavServerListItemCtrl.Items.Add(x);
                        break;
                    }
                }
            }

            sic.ToggleFavorite();
            Properties.Settings.Default.Save();
            // Handling the preview event also marks the bubbling MouseDown as handled, so clicking
            // the icon does not select the server.
            e.Handled = true;
            
        }

        void selectServer(Dictionary<string, string> d,bool exit = true)
        {       
            Properties.Settings.Default.serverip = d["IP"];
            Properties.Settings.Default.selectedserver = d["IP"];
            Properties.Settings.Default.Save();

            foreach (ServerItems_UserControl x in ServerListItemCtrl.Items)
            {
                
                // Reference comparison: only the item built from this very dictionary instance is
                // highlighted.
                x.ToggleSelect((Dictionary<string, string>)x.Tag == d);
            }

            foreach (ServerItems_UserControl x in FavServerListItemCtrl.Items)
            {
               
                x.ToggleSelect((Dictionary<string, string>)x.Tag == d);
            }

          

            Program.selectedServer = d;
  
            // exit is false for the automatic default choice, so only a user click navigates back.
            if ( MainWindow.windowFrame.CanGoBack & exit)
            {
                
                MainWindow.windowFrame.GoBack();
            }

        }

        void SelectServer_MouseDown(object sender, MouseButtonEventArgs e)
        {

            ServerItems_UserControl s = (sender) as ServerItems_UserControl;

            Dictionary<string,string> d = (Dictionary<string, string>)s.Tag;

            
            selectServer(d, true);

        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
            {    
                populateServers();
            }
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
           
            if (MainWindow.windowFrame.CanGoBack)
            {         
                MainWindow.windowFrame.GoBack();
            }

        }


        private async void PingBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pinging and re-sorting are skipped while the dashboard reports the VPN as connected.
            if (!Dashboard_Page.GetInstance(false).vpnstate)
            {
                
                MainWindow.ToggleLoader(true);
                
                // Task.Run with an async delegate returns a task that completes when
                // SortByPingAsync does, so the await covers the whole sort.
                await Task.Run(() => OVPNConnection.SortByPingAsync());

                Action populatePings = (() =>
                {
                    populateServers();
                });

                // The rebuild is only queued here, so the loader is hidden before the list
                // refreshes.
                Application.Current.Dispatcher.BeginInvoke(populatePings, DispatcherPriority.Normal);
                MainWindow.ToggleLoader(false);
            }
        }

        private void ClearBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Properties.Settings.Default.favorites.Clear();
            Properties.Settings.Default.Save();

            Action repopulate = (() =>
            {
                populateServers();
            });
            

            Application.Current.Dispatcher.BeginInvoke(repopulate, DispatcherPriority.Normal);

        
        }

     

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            DateTime latestTimeOfTyping = DateTime.Now;           
            s_lastTimeOfTyping = latestTimeOfTyping;

            string text = SearchBox.Text;

            // Lowercasing matches the lowercase comparison in populateServers, and whitespace-only
            // text trims to an empty string, which populateServers also treats as no search.
            text = (text == "") ? null : text.ToLower().Trim();
            Task.Run(() => DelayedCheckAsync(latestTimeOfTyping,text));
            
        }


        private async Task DelayedCheckAsync(DateTime latestTimeOfTyping,string text)
        {
            await Task.Delay(millisecondsToWait );
            // Example: keystrokes at 0 ms and 200 ms start two checks. The first wakes at 500 ms,
            // sees the newer timestamp and does nothing, while the second wakes at 700 ms and
            // searches.
            if (latestTimeOfTyping.Equals(s_lastTimeOfTyping))
            {

                Action populateSearch = (() =>
                {
                    populateServers(text);
                     
                });

                // This runs on a thread-pool thread, so the UI lists are rebuilt through the
                // dispatcher.
                Application.Current.Dispatcher.BeginInvoke(populateSearch, DispatcherPriority.Normal);
            }
        }
   
    }
}
