// Stand-in for the account API that the VPN client signs in to. It serves the accounts and servers
// of accounts.json beside it:
//   POST {prefix}AppController/login   form fields email and user_pass
//   GET  {prefix}geoip/index.php       [?ip=...]
// Start: dotnet run --project stubs/VpnApi -- http://127.0.0.1:8080/api/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace VpnApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/api/";
            HttpListener listener = Start(prefix, Path.Combine(AppContext.BaseDirectory, "accounts.json"));
            Console.WriteLine("Serving " + prefix + " - press Enter to stop.");
            Console.ReadLine();
            listener.Stop();
        }

        /// <summary>
        /// Serves the data file at prefix (ending in "/") until the listener is stopped.
        /// </summary>
        public static HttpListener Start(string prefix, string dataFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string basePath = new Uri(prefix).AbsolutePath;
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    Answer(context, context.Request.Url.AbsolutePath.Substring(basePath.Length), data);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string path, JObject data)
        {
            HttpListenerRequest request = context.Request;
            JObject reply;
            if (path == "AppController/login" && request.HttpMethod == "POST")
            {
                string body;
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                reply = Login(HttpUtility.ParseQueryString(body), data);
            }
            else if (path == "geoip/index.php")
            {
                reply = new JObject { ["query"] = request.QueryString["ip"] ?? request.RemoteEndPoint.Address.ToString() };
            }
            else
            {
                context.Response.StatusCode = 404;
                reply = new JObject { ["message"] = "Not found" };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JObject Login(System.Collections.Specialized.NameValueCollection form, JObject data)
        {
            JToken account = data["accounts"].FirstOrDefault(a =>
                (string)a["email"] == form["email"] && (string)a["password"] == form["user_pass"]);
            if (account == null)
            {
                return new JObject { ["success"] = "False", ["message"] = "Wrong email or password!" };
            }
            return new JObject
            {
                ["success"] = "True",
                ["users_expiry_date"] = new JObject { ["user_name"] = account["user_name"], ["premiumdate"] = account["premiumdate"] },
                ["server"] = data["servers"]
            };
        }
    }
}
