using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VPN_App.Properties;
using Xunit;

namespace VPN_App.Tests
{
    /// <summary>
    /// The tests share Properties.Settings and the static fields of Program and Configs, so they
    /// stay in this one class, which xunit runs one test at a time; each puts back what it changed.
    /// </summary>
    public class VPN_AppTests : IDisposable
    {
        private readonly Dictionary<string, object> savedSettings = new Dictionary<string, object>();
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the test; sign-in replaces both.
        /// </summary>
        private readonly Dictionary<string, string> savedUserinfo = Program.userinfo;
        private readonly Dictionary<string, string> savedServer = Program.selectedServer;
        private HttpListener api;

        public VPN_AppTests()
        {
            // Each value is copied by name, so that Dispose can write back whatever a test or the
            // code under test changed.
            foreach (SettingsProperty property in Settings.Default.Properties)
                savedSettings[property.Name] = Settings.Default[property.Name];
        }

        public void Dispose()
        {
            api?.Stop();
            foreach (KeyValuePair<string, object> setting in savedSettings)
                Settings.Default[setting.Key] = setting.Value;
            // Saving keeps the stored settings equal to the restored ones, whether or not the code
            // under test saved its own changes.
            Settings.Default.Save();
            Program.userinfo = savedUserinfo;
            Program.selectedServer = savedServer;
            Configs.ClearAll();
            Configs.tempPath = Configs.authFile = Configs.logFile = null;
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the system pick an unused port; stopping the probe frees
            // that port for the caller.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the account API's stand-in and points api_url at it.</summary>
        private JObject StartApi()
        {
            string dataFile = Path.Combine(AppContext.BaseDirectory, "accounts.json");
            // HttpListener needs a prefix ending in "/", which "/api/" gives; the client also
            // builds its requests from this same setting.
            Settings.Default.api_url = "http://127.0.0.1:" + FreePort() + "/api/";
            api = VpnApi.Program.Start(Settings.Default.api_url, dataFile);
            return JObject.Parse(File.ReadAllText(dataFile));
        }

        private static string SignIn(JObject data, string password = null)
        {
            // Only the first account is used; with password null its real password is sent, so any
            // other string gives a mismatch.
            JToken account = data["accounts"][0];
            return OVPNConnection.ValidateLogin((string)account["email"], password ?? (string)account["password"]);
        }

        /// <summary>
        /// With blockAds true, the fixed pair replaces dns1 and dns2; an empty dns2 drops both DNS
        /// lines, even though dns1 is set.
        /// </summary>
        [Theory]
        [InlineData(true, "1.1.1.1", "1.0.0.1", "\r\ndhcp-option DNS 94.140.14.14\r\ndhcp-option DNS 94.140.15.15")]
        [InlineData(false, "1.1.1.1", "1.0.0.1", "\r\ndhcp-option DNS 1.1.1.1\r\ndhcp-option DNS 1.0.0.1")]
        [InlineData(false, "1.1.1.1", "", "")]
        public void ConnectConfigHasManagementThenServerThenDns(bool blockAds, string dns1, string dns2, string dnsLines)
        {
            Settings.Default.blockAds = blockAds;
            Settings.Default.dns1 = dns1;
            Settings.Default.dns2 = dns2;

            // setFile writes the full config to Configs.tempPath, which the assertion then reads
            // back.
            Configs.setFile("client\r\nremote 127.0.0.2 1194");

            Assert.Equal("management 127.0.0.1 8888 \r\nwindows-driver wintun\r\nclient\r\nremote 127.0.0.2 1194" + dnsLines,
                File.ReadAllText(Configs.tempPath));
        }

        [Fact]
        public void SignInFillsAccountServersSelectionAndAuthFile()
        {
            JObject data = StartApi();
            JToken account = data["accounts"][0];
            JToken saved = data["servers"][1];
            // The second server is picked, so a match on IP is needed; taking the list's first
            // entry would fail the File check.
            Settings.Default.selectedserver = (string)saved["IP"];

            Assert.Equal("success", SignIn(data));

            Assert.Equal((string)account["user_name"], Program.userinfo["user_name"]);
            Assert.Equal((string)account["premiumdate"], Program.userinfo["premiumdate"]);
            Assert.Equal(data["servers"].Select(s => (string)s["IP"]), OVPNConnection.GetServerList().Select(s => s["IP"]));
            Assert.Equal((string)saved["File"], Program.selectedServer["File"]);
            Assert.Equal(new[] { (string)account["email"], (string)account["password"] }, File.ReadAllLines(Configs.authFile));
        }

        [Fact]
        public void SignInWithWrongPasswordReturnsTheApisMessageAndSetsNothing()
        {
            JObject data = StartApi();
            Settings.Default.selectedserver = (string)data["servers"][0]["IP"];
            // The list is fetched before the failed sign-in, so that Assert.Same can show the same
            // array survives.
            Dictionary<string, string>[] servers = OVPNConnection.GetServerList();

            Assert.Equal("Wrong email or password!", SignIn(data, "wrong"));

            Assert.Null(Program.userinfo);
            Assert.Null(Program.selectedServer);
            Assert.Same(servers, OVPNConnection.GetServerList());
            Assert.Null(Configs.authFile);
        }

        [Fact]
        public void IPDetailsAskForTheSavedServerIp()
        {
            StartApi();
            Settings.Default.serverip = "127.0.0.4";

            Assert.Equal("127.0.0.4", OVPNConnection.GetIPDetails(true)["query"]);
        }

        [Fact]
        public void WithTheApiDownTheIpIsNullAndSignInThrows()
        {
            Settings.Default.api_url = "http://127.0.0.1:" + FreePort() + "/api/";

            // With nothing listening, the lookup gives null, but sign-in lets the WebException
            // through; Login_Page catches it and shows its message.
            Assert.Null(OVPNConnection.GetIPDetails());
            Assert.Throws<WebException>(() => OVPNConnection.ValidateLogin("user@example.com", "password"));
        }

        [Fact]
        public async Task PingSortGivesEveryServerANumericPingInOrder()
        {
            JObject data = StartApi();
            Assert.Equal("success", SignIn(data));
            // A server whose name does not resolve cannot be pinged and keeps no ping.
            Dictionary<string, string> unknown = OVPNConnection.GetServerList()[0];
            // This edits the stored dictionary in place, which works because GetServerList hands
            // out the same objects. A name under .invalid never resolves.
            unknown["IP"] = "unknown-server.invalid";

            Dictionary<string, string>[] sorted = await OVPNConnection.SortByPingAsync();

            Assert.False(unknown.ContainsKey("ping"));
            // The unpinged server counts as 500, so the order check holds only if it sorts as if
            // it had that ping. For example, pings 3, 5 and the unknown server give 3, 5, 500,
            // which is ascending.
            List<int> pings = sorted.Select(s => s == unknown ? 500 : int.Parse(s["ping"])).ToList();
            Assert.Equal(data["servers"].Count(), pings.Count);
            Assert.Equal(pings.OrderBy(p => p), pings);
        }
    }
}
