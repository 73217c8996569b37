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

        private Manager mng;

        public StringBuilder cmdOutput = new StringBuilder();

        public string lstat;



        private readonly System.Net.IPAddress _gatewayIpAddress;

        private readonly System.Net.IPAddress _unicastIpAddress;

        private Process op;

        private Dashboard_Page caller;

        // Here we store the deserialized data from server list
        private static Dictionary<string, string>[] dd;

        public OVPNConnection(Dashboard_Page t)
        {
            this.caller = t;
            this._gatewayIpAddress = IPAddress.Parse("10.8.0.1");
            this._unicastIpAddress = IPAddress.Parse("10.8.0.0");
        }

        public static void SetFile(string x)
        {
            Configs.setFile(x);
        }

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
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.caller.updatebc(s);
            }), new object[0]);
        }

        public void setstate(string s)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.caller.updateStatus(s);
            }), new object[0]);
            this.lstat = s;
        }

        public async void Connect()
        {
            if (this.op != null)
            {
                this.Close();
            }


            OVPNConnection.SetFile(Program.selectedServer["File"]);

            await Task.Run(() =>
            {
                OVPNConnection.KillBeforeStarting();
            });
            this.op = new Process();
            this.op.StartInfo.CreateNoWindow = true;
            this.op.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            this.op.EnableRaisingEvents = true;

            // IMPORTANT - Requires administrative privileges to start OpenVPN with PsExec
            this.op.StartInfo.Arguments = "/accepteula -d -s \"" + Directory.GetCurrentDirectory() + "\\Resources\\openvpn.exe\" --config \"" + Configs.tempPath + "\" --auth-user-pass \"" + Configs.authFile + "\"  --log \"" + Configs.logFile + "\" --service WhiteLabelVPNEvent 0 ";
            Console.WriteLine("Arg: " + this.op.StartInfo.Arguments);
            this.op.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\Resources\\PsExec.exe";
            this.op.StartInfo.Verb = "runas";
            this.op.StartInfo.UseShellExecute = false;
            this.op.StartInfo.RedirectStandardOutput = true;
            this.op.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory() + "\\Resources\\";
            this.op.OutputDataReceived += new DataReceivedEventHandler(this.Op_OutputDataReceived);
            this.op.Start();
            this.op.BeginOutputReadLine();
            ThreadStart threadStart = new ThreadStart(this.Status);
            this.statThread = new Thread(threadStart);
            this.statThread.Start();
        }

        private void Op_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("Data" + e.Data);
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
                if (mng == null || this.mng.IsDisposed())
                {
                    this.mng = new Manager("127.0.0.1", 8888, null, null, null, "C:\\Program Files\\OpenVPN\\bin\\openvpn.exe", this);
                }

                this.mng.GetState();

                this.mng.ByteCount();
            }
            catch (Exception ex)
            {
                if (this.mng != null)
                {
                    if (!this.mng.IsDisposed())
                    {
                        this.mng.Dispose();
                    }
                }
                Console.WriteLine("Mng error" + ex.Message + " \n " + ex.StackTrace);
            }
        }

        public void Close()
        {
            try
            {
                this.statThread.Abort();
                if (this.mng != null)
                {
                    this.mng.Dispose();
                }
                Thread.Sleep(500);
                OVPNConnection.KillBeforeStarting();
                this.op.Kill();
                this.op = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "  - " + ex.StackTrace);
            }
        }

        public static Dictionary<string, string> GetIPDetails(bool on = false)
        {
            Dictionary<string, string> result;
            try
            {
                string address = Properties.Settings.Default.api_url + "geoip/index.php" + (on ? "?ip=" + Properties.Settings.Default.serverip : "");
                Dictionary<string, string> dictionary;
                using (WebClient webClient = new WebClient())
                {
                    webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(webClient.DownloadString(address));
                    webClient.Dispose();
                }
                result = dictionary;
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        public string ViewLogAsync()
        {
            if (!File.Exists(Configs.logFile))
            {
                return "";
            }
            string result;
            using (FileStream fileStream = new FileStream(Configs.logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.Default))
                {
                    result = streamReader.ReadToEnd();
                }
            }
            return result;
        }

        public static string ValidateLogin(string u, string p)
        {
            string result;
            using (WebClient webClient = new WebClient())
            {
                string address = Properties.Settings.Default.api_url + "AppController/login";
                webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string data = "email=" + WebUtility.UrlEncode(u) + "&user_pass=" + WebUtility.UrlEncode(p);
                string text = webClient.UploadString(address, "POST", data);
                JObject jobject = JObject.Parse(text);
                if ((string)jobject["success"] == "True")
                {
                    Properties.Settings.Default.panel_user = u;
                    Properties.Settings.Default.panel_pass = p;
                    Properties.Settings.Default.serv_user = u;
                    Properties.Settings.Default.serv_pass = p;

                    Program.userinfo = jobject["users_expiry_date"].ToObject<Dictionary<string, string>>();
                    dd = jobject["server"].ToObject<Dictionary<string, string>[]>();
                    if (Properties.Settings.Default.selectedserver != "")
                    {
                        Program.selectedServer = dd.FirstOrDefault(x => x["IP"] == Properties.Settings.Default.selectedserver);
                    }

                    Configs.setAuth(u, p);
                    result = "success";
                }
                else
                {
                    result = ((string)jobject["message"]);
                }
            }
            return result;
        }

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
                    bool result = true;
                    return result;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Dictionary<string, string>[] GetServerList()
        {
            return dd;
        }

        public static async Task<Dictionary<string, string>[]> SortByPingAsync()
        {

            List<Task> tasks = new List<Task> { };
            foreach (Dictionary<string, string> x in dd)
            {
                try
                {
                    Task dat = Task.Run(() =>
                    {
                        return DoPing(x, x["IP"]);
                    });
                    tasks.Add(dat);
                }
                catch { }

            }
            Thread.Sleep(2000);
            // A server that cannot be pinged keeps no ping and is sorted as 500.
            try
            {
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException) { }
            Console.WriteLine(" Ordeirng now ");
            dd = dd.ToArray().OrderBy(dict =>
            {
                string value;
                return dict.TryGetValue("ping", out value) ? int.Parse(value) : 500;
            }).ToArray();
            return dd;



        }

        public static async Task DoPing(Dictionary<string, string> id, string ip)
        {
            PingReply data;
            using (Ping ping = new Ping())
            {
                data = await ping.SendPingAsync(ip);
            }
            int index = dd.ToList().IndexOf(id);
            Console.WriteLine("Pinging - " + index.ToString());
            string res = data.RoundtripTime.ToString();
            res = (res == "0") ? ("500") : res;
            dd[index]["ping"] = res;

        }
    }
}
