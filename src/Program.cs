/*
 * Starts the app as a single instance guarded by a named mutex, after deleting a corrupt user
 * settings file. It runs the driver check in the background, clears the first-run flag, hooks
 * assembly loading to embedded DLLs and runs the WPF application. When that returns or throws, it
 * stops an active kill switch, kills openvpn processes, deletes the Configs temp files and
 * releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VPN_App
{
    internal class Program
    {
        // Storing the info of the account in a external variable
        public static Dictionary<string, string> userinfo;

        // Global dictionary for storing the selected server details for connecting
        public static Dictionary<string, string> selectedServer;

        // Check app instance with mutex lock
        static Mutex mutex = new Mutex(true, "b73f6cddfd7f0b3ffabbbf3e234774e2");

        public static string CurLoc = "";

        public static string CurIp = "";

        /// <summary>
        /// The mutex is created owned, so the first instance already holds it and the zero-timeout
        /// WaitOne succeeds at once. In a second process the mutex already exists, so the owner
        /// flag is ignored and the wait fails immediately.
        /// </summary>
        [STAThread]
        public static void Main()
        {



            // Check if already a instance of app is running 
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // check the settings and override with defaults if needed
                Program.CheckSettings();


                // run the driver check in background
                Console.WriteLine("First run " + VPN_App.Properties.Settings.Default.firstrun.ToString());

                Task.Run(() =>
                {
                    DriverCheck.search();
                });
                // Cleared and saved right after being logged, so later launches read false unless
                // the settings file is reset.
                VPN_App.Properties.Settings.Default.firstrun = false;
                VPN_App.Properties.Settings.Default.Save();
                // Registered before App.Main so that assemblies first needed while the app runs
                // can be loaded from embedded resources.
                AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
                try
                {
                    App.Main();
                }
                catch (Exception ex)
                {
                    // An error that escapes the application is shown in a centred message box,
                    // with openvpn processes killed before and after it and the temp files
                    // removed.
                    OVPNConnection.KillBeforeStarting();
                    MsgBox m = new MsgBox("Error!", ex.Message);
                    m.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    m.ShowDialog();
                    OVPNConnection.KillBeforeStarting();
                    Configs.ClearAll();
                    mutex.ReleaseMutex();
                }

                // Stop the kill switch on exit if it was active
                if (VPN_App.Properties.Settings.Default.killswitchActive)
                {
                    Dashboard_Page t = Dashboard_Page.GetInstance(false);
                    t.stopKillSwitch();
                }

                OVPNConnection.KillBeforeStarting();
                Configs.ClearAll();

                // Program closed
                mutex.ReleaseMutex();

            }
            else
            {
                // Already a instance running output to user and close
                MsgBox m = new MsgBox("Error!", "Only one instance of the app can be running at a given time!");
                m.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                m.ShowDialog();
                return;
            }

        }

        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Maps a requested assembly to a resource name: Newtonsoft.Json becomes
            // Newtonsoft.Json.dll, and a request with a non-invariant culture gets that culture as
            // a folder prefix, such as de\App.resources.dll.
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            if (assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture) == false) path = $@"{assemblyName.CultureInfo}\{path}";
            using (Stream stream = thisAssembly.GetManifestResourceStream(path))
            {
                if (stream == null) return null;
                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }

        /// <summary>
        /// Opening the per-user configuration throws when the settings file is corrupt. The file
        /// name is taken from the exception or from its inner exception, and that file is deleted
        /// so settings start again from defaults. Returns true only when a file was deleted.
        /// </summary>
        public static bool CheckSettings()
        {
            bool reset = false;
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException cex)
            {
                string filename = string.Empty;
                if (!string.IsNullOrEmpty(cex.Filename))
                {
                    filename = cex.Filename;
                }
                else if (cex.InnerException is ConfigurationErrorsException innerEx &&
                    !string.IsNullOrEmpty(innerEx.Filename))
                {
                    filename = innerEx.Filename;
                }
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    FileInfo fileDetail = new FileInfo(filename);

                    //Prep the FileSystemWatcher
                    using (FileSystemWatcher watcher = new FileSystemWatcher(fileDetail.Directory.FullName, fileDetail.Name))
                    {
                        //Delete the file.  Can't recover the settings at this point
                        File.Delete(filename);
                        reset = true; // flag as deleted

                        // If the file still exists right after Delete, the watcher blocks until
                        // its deletion is reported.
                        if (File.Exists(filename)) watcher.WaitForChanged(WatcherChangeTypes.Deleted);
                    }
                }
            }
            return reset;
        }
    }
}
