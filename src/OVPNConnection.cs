/*
 * Runs and watches one OpenVPN connection and holds the server list fetched at login. Connect
 * writes the config through Configs and kills any running openvpn processes. It then starts
 * openvpn.exe through PsExec.exe, plus a background thread that uses Manager on the local
 * management port to request state and byte counts. setstate and setBytes pass results to the
 * dashboard on the UI thread. ValidateLogin must succeed first, because it fills the static server
 * list, the selected server and the auth file that Connect relies on. SortByPingAsync and DoPing
 * add a ping value to each server dictionary for ordering.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VPN_App
{
    public class OVPNConnection
    {
        private Thread statThread;

        private Manager manager;

        public StringBuilder cmdOutput = new StringBuilder();

        public string lastState;



        /// <summary>
        /// IsNetworkAvailable matches this against each adapter's IPv4 gateways, and the unicast
        /// address below against exact unicast addresses, not as a subnet.
        /// </summary>
        private readonly System.Net.IPAddress _gatewayIpAddress;

        private readonly System.Net.IPAddress _unicastIpAddress;

        /// <summary>
        /// Holds the PsExec.exe process started by Connect, not openvpn.exe itself; it is null
        /// before the first Connect and after a Close that succeeds.
        /// </summary>
        private Process openVpnProcess;

        private Dashboard_Page caller;

        // Here we store the deserialized data from server list
        private static Dictionary<string, string>[] servers;

        public OVPNConnection(Dashboard_Page caller)
        {
            this.caller = caller;
            this._gatewayIpAddress = IPAddress.Parse("10.8.0.1");
            this._unicastIpAddress = IPAddress.Parse("10.8.0.0");
        }

        public static void SetFile(string config)
        {
            Configs.setFile(config);
        }

        /// <summary>
        /// Returns true only when the system reports a network and some up, non-loopback adapter
        /// has the gateway or unicast address set in the constructor; general internet access alone
        /// gives false.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }
            NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in allNetworkInterfaces)
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        if (OVPNConnection.GetIpFromGatewayAddresses(nic).Contains(this._gatewayIpAddress))
                        {
                            return true;
                        }
                        if (OVPNConnection.GetIpFromUnicastAddresses(nic).Contains(this._unicastIpAddress))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static IEnumerable<IPAddress> GetIpFromGatewayAddresses(NetworkInterface nic)
        {
            return from ip in nic.GetIPProperties().GatewayAddresses
                   where ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                   select ip.Address;
        }

        private static IEnumerable<IPAddress> GetIpFromUnicastAddresses(NetworkInterface nic)
        {
            return from ip in nic.GetIPProperties().UnicastAddresses
                   where ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                   select ip.Address;
        }

        public void setBytes(string s)
        {
            // BeginInvoke queues the update on the UI thread without waiting, so these setters can
            // be called from the status thread or other background threads.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.caller.updateByteCount(s);
            }));
        }

        public void setstate(string s)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.caller.updateStatus(s);
            }));
            this.lastState = s;
        }

        public async void Connect()
        {
            if (this.openVpnProcess != null)
            {
                this.Close();
            }


            // Writes the selected server's config text to the temp config file; selectedServer
            // must be non-null here or the indexer throws.
            OVPNConnection.SetFile(Program.selectedServer["File"]);

            // Runs on a pool thread so the calling thread does not block while processes are
            // killed.
            await Task.Run(() =>
            {
                OVPNConnection.KillBeforeStarting();
            });
            this.openVpnProcess = new Process();
            this.openVpnProcess.StartInfo.CreateNoWindow = true;
            this.openVpnProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            this.openVpnProcess.EnableRaisingEvents = true;

            // IMPORTANT - Requires administrative privileges to start OpenVPN with PsExec
            this.openVpnProcess.StartInfo.Arguments = "/accepteula -d -s \"" + Directory.GetCurrentDirectory() + "\\Resources\\openvpn.exe\" --config \"" + Configs.tempPath + "\" --auth-user-pass \"" + Configs.authFile + "\"  --log \"" + Configs.logFile + "\" --service WhiteLabelVPNEvent 0 ";
            Console.WriteLine("Arg: " + this.openVpnProcess.StartInfo.Arguments);
            this.openVpnProcess.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\Resources\\PsExec.exe";
            this.openVpnProcess.StartInfo.Verb = "runas";
            this.openVpnProcess.StartInfo.UseShellExecute = false;
            this.openVpnProcess.StartInfo.RedirectStandardOutput = true;
            this.openVpnProcess.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory() + "\\Resources\\";
            this.openVpnProcess.OutputDataReceived += new DataReceivedEventHandler(this.OpenVpnProcess_OutputDataReceived);
            this.openVpnProcess.Start();
            this.openVpnProcess.BeginOutputReadLine();
            // Status makes one pass on this thread, after its own two-second wait.
            this.statThread = new Thread(this.Status);
            this.statThread.Start();
        }

        private void OpenVpnProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("Data" + e.Data);
            // A null Data marks the end of the output stream; lines that mention management, in
            // any case, are left out of cmdOutput.
            if (e.Data != null)
            {
                if (!e.Data.ToLower().Contains("management"))
                {
                    this.cmdOutput.Append(e.Data + "\n");
                }
            }
        }

        public void Status()
        {
            Thread.Sleep(2000);
            try
            {
                if (Process.GetProcessesByName("openvpn").Length == 0)
                {
                    return;
                }
                if (manager == null || this.manager.IsDisposed())
                {
                    this.manager = new Manager("127.0.0.1", 8888, null, null, null, "C:\\Program Files\\OpenVPN\\bin\\openvpn.exe", this);
                }

                this.manager.GetState();

                this.manager.ByteCount();
            }
            catch (Exception ex)
            {
                // Any failure disposes the manager, so the next Status call builds a new one.
                if (this.manager != null)
                {
                    if (!this.manager.IsDisposed())
                    {
                        this.manager.Dispose();
                    }
                }
                Console.WriteLine("Mng error" + ex.Message + " \n " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Stops the status thread, disposes the manager, waits 500 ms, kills every openvpn process
        /// and then the PsExec process. Any exception is logged, the remaining steps are skipped
        /// and openVpnProcess stays set.
        /// </summary>
        public void Close()
        {
            try
            {
                this.statThread.Abort();
                if (this.manager != null)
                {
                    this.manager.Dispose();
                }
                Thread.Sleep(500);
                OVPNConnection.KillBeforeStarting();
                this.openVpnProcess.Kill();
                this.openVpnProcess = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "  - " + ex.StackTrace);
            }
        }

        /// <summary>
        /// With on true, appends the saved serverip as the ip query parameter; otherwise the
        /// request has no query. Any network or JSON failure returns null.
        /// </summary>
        public static Dictionary<string, string> GetIPDetails(bool on = false)
        {
            try
            {
                string address = Properties.Settings.Default.api_url + "geoip/index.php" + (on ? "?ip=" + Properties.Settings.Default.serverip : "");
                using (WebClient webClient = new WebClient())
                {
                    webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(webClient.DownloadString(address));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string ViewLog()
        {
            if (!File.Exists(Configs.logFile))
            {
                return "";
            }
            // FileShare.ReadWrite lets the log be read while openvpn still has it open for
            // writing.
            using (FileStream fileStream = new FileStream(Configs.logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.Default))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Posts the credentials as a URL-encoded form and returns "success" or the server's
        /// message; network and parse errors are not caught and reach the caller.
        /// </summary>
        public static string ValidateLogin(string email, string password)
        {
            string result;
            using (WebClient webClient = new WebClient())
            {
                string address = Properties.Settings.Default.api_url + "AppController/login";
                webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string data = "email=" + WebUtility.UrlEncode(email) + "&user_pass=" + WebUtility.UrlEncode(password);
                string text = webClient.UploadString(address, "POST", data);
                JObject jobject = JObject.Parse(text);
                // Only the exact string True counts as success; anything else, including a missing
                // field, returns the message field.
                if ((string)jobject["success"] == "True")
                {
                    Properties.Settings.Default.panel_user = email;
                    Properties.Settings.Default.panel_pass = password;
                    Properties.Settings.Default.serv_user = email;
                    Properties.Settings.Default.serv_pass = password;

                    Program.userinfo = jobject["users_expiry_date"].ToObject<Dictionary<string, string>>();
                    servers = jobject["server"].ToObject<Dictionary<string, string>[]>();
                    if (Properties.Settings.Default.selectedserver != "")
                    {
                        // FirstOrDefault leaves selectedServer null when no listed server has the
                        // saved IP, and Connect cannot use a null selection.
                        Program.selectedServer = servers.FirstOrDefault(x => x["IP"] == Properties.Settings.Default.selectedserver);
                    }

                    // Writes the auth file that Connect passes to openvpn, and saves the
                    // credentials just stored in settings.
                    Configs.setAuth(email, password);
                    result = "success";
                }
                else
                {
                    result = ((string)jobject["message"]);
                }
            }
            return result;
        }

        /// <summary>
        /// Kills by name, so every openvpn process on the machine is ended, not only one started
        /// here.
        /// </summary>
        public static void KillBeforeStarting()
        {
            foreach (Process process in Process.GetProcessesByName("openvpn"))
            {
                process.Kill();
            }
        }

        public static bool InternetCheck()
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply pingReply = ping.Send("www.google.com");
                    if (pingReply != null && pingReply.Status != IPStatus.Success)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the shared array itself; it is null until a login succeeds.
        /// </summary>
        public static Dictionary<string, string>[] GetServerList()
        {
            return servers;
        }

        /// <summary>
        /// Contains no await, so it runs synchronously on the caller's thread, including the
        /// two-second sleep and the wait on all ping tasks, and then returns an already completed
        /// task.
        /// </summary>
        public static async Task<Dictionary<string, string>[]> SortByPingAsync()
        {

            List<Task> tasks = new List<Task> { };
            foreach (Dictionary<string, string> x in servers)
            {
                try
                {
                    tasks.Add(Task.Run(() =>
                    {
                        return DoPing(x, x["IP"]);
                    }));
                }
                catch { }

            }
            Thread.Sleep(2000);
            // A server that cannot be pinged keeps no ping and is sorted as 500.
            try
            {
                // A failed ping, such as one to an unreachable or invalid address, faults its
                // task; the AggregateException is swallowed once all tasks finish.
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException) { }
            Console.WriteLine(" Ordeirng now ");
            // Example: pings of 120, none and 40 sort as 40, 120, then the unpinged server at 500;
            // the sorted array replaces the shared list.
            servers = servers.OrderBy(dict =>
            {
                string value;
                return dict.TryGetValue("ping", out value) ? int.Parse(value) : 500;
            }).ToArray();
            return servers;



        }

        /// <summary>
        /// Finds the server by reference in the shared array and stores its round-trip time in
        /// milliseconds as a string under ping; a time of 0, which an unsuccessful reply reports,
        /// is stored as 500.
        /// </summary>
        public static async Task DoPing(Dictionary<string, string> server, string ip)
        {
            PingReply reply;
            using (Ping ping = new Ping())
            {
                reply = await ping.SendPingAsync(ip);
            }
            int index = servers.ToList().IndexOf(server);
            Console.WriteLine("Pinging - " + index.ToString());
            string res = reply.RoundtripTime.ToString();
            res = (res == "0") ? ("500") : res;
            servers[index]["ping"] = res;

        }
    }
}
