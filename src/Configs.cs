/*
 * Holds the temp file paths for the OpenVPN config, the credentials and the log in shared static
 * fields, and writes or deletes those files. Each path is created on first use and reused after
 * that. The connection passes these paths to openvpn.exe, so setFile and setAuth must run before
 * it starts. ClearAll deletes the files but keeps the paths set.
 */
using System;
using System.IO;
using System.Threading;

namespace VPN_App
{
    public static class Configs
    {
        public static string tempPath;
        public static string authFile;
        public static string logFile;

        public static void setFile(string config)
        {
            if (Configs.tempPath == null || Configs.tempPath == "")
            {
                Configs.tempPath = Path.GetTempFileName();
            }
            Console.WriteLine(Configs.tempPath);
            if (Configs.logFile == null || Configs.logFile == "")
            {
                string tempFileName = Path.GetTempFileName();
                Configs.logFile = tempFileName;
                Console.WriteLine(" Logfile: " + tempFileName);
            }
            config = "management 127.0.0.1 8888 \r\nwindows-driver wintun\r\n" + config;
            // Ad blocking takes priority; custom DNS servers are added only when it is off and
            // both dns1 and dns2 are non-empty.
            if (Properties.Settings.Default.blockAds)
            {
                config += "\r\ndhcp-option DNS 94.140.14.14";
                config += "\r\ndhcp-option DNS 94.140.15.15";
            }
            else if (Properties.Settings.Default.dns1 != "" && Properties.Settings.Default.dns2 != "")
            {
                config = config + "\r\ndhcp-option DNS " + Properties.Settings.Default.dns1;
                config = config + "\r\ndhcp-option DNS " + Properties.Settings.Default.dns2;
            }
            Thread.Sleep(1000);
            File.WriteAllText(Configs.tempPath, config);
        }

        public static void ClearAll()
        {
            if (Configs.tempPath != null && Configs.tempPath != "")
            {
                File.Delete(Configs.tempPath);
            }
            if (Configs.authFile != null && Configs.authFile != "")
            {
                File.Delete(Configs.authFile);
            }
            if (Configs.logFile != null && Configs.logFile != "")
            {
                File.Delete(Configs.logFile);
            }
        }

        public static void setAuth(string u, string p)
        {
            // Only null makes a new path here, whereas setFile also treats an empty string as
            // unset.
            if (Configs.authFile == null)
            {
                Configs.authFile = Path.GetTempFileName();
            }
            string[] contents = new string[]
            {
                u,
                p
            };
            File.WriteAllLines(Configs.authFile, contents);
            Properties.Settings.Default.Save();
        }
    }
}
