/*
 * Ensures a network adapter with a fixed name exists by running the bundled tapctl tool from the
 * Resources folder under the current working directory. search lists adapters and calls InstallTUN
 * when the name is absent from the listing. InstallTUN asks tapctl to create a Wintun adapter with
 * that name. If creation writes to standard error, it quietly installs the Wintun MSI with msiexec
 * and retries through the shared static counter tries, and a later failure is raised as an
 * Exception carrying the tool's error text.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace VPN_App
{
    class DriverCheck
    {
        /// <summary>
        /// Static, so the count is shared by every call in the process; starting at 1, the tries
        /// &lt; 2 check allows one recursive retry, after which tries is 2 and the next failure
        /// throws.
        /// </summary>
        public static int tries = 1;

        public static void search()
        {
            ProcessStartInfo processInfo = null;

            processInfo = new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\Resources\\tapctl.exe", "list");
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.CreateNoWindow = true;
            processInfo.WorkingDirectory = Directory.GetCurrentDirectory() + "\\Resources\\";
            processInfo.Verb = "runas";

            Process process = new Process { StartInfo = processInfo };
            Console.WriteLine(process.StartInfo.FileName);
            process.Start();

            // Console Response Messages
            string output = process.StandardOutput.ReadToEnd();
            // Any text at all on standard error is treated as failure, whatever the exit code.
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            process.Close();

            if (errors.Length > 0)
            {
                Console.WriteLine(errors);
                throw new Exception(errors);
            }
            else
            {
                Console.WriteLine(output);

                // Detection is a plain substring match on the listing output.
                if (output.Contains("WhiteLabelVPNTun"))
                {
                    Console.WriteLine("Driver found");
                }
                else
                { 
                    InstallTUN();
                }

            }
        }

        public static void InstallTUN()
        {
            ProcessStartInfo processInfo = null;
            Process process = null;
            try
            {
                // --hwid wintun selects the Wintun driver and --name gives the adapter the exact
                // name search looks for, so the next listing finds it.
                processInfo = new ProcessStartInfo(Directory.GetCurrentDirectory() + "\\Resources\\tapctl.exe", "create --hwid wintun --name WhiteLabelVPNTun");
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardOutput = true;
                processInfo.RedirectStandardError = true;
                processInfo.CreateNoWindow = true;
                processInfo.WorkingDirectory = Directory.GetCurrentDirectory() + "\\Resources\\";
                processInfo.Verb = "runas";

                process = new Process();
                process.StartInfo = processInfo;

                process.Start();

                // Console Response Messages
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // Error text from create is answered by installing the Wintun package and trying
                // again.
                if (errors.Length > 0)
                {
                    // install app
                    Process InstallerProcess = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.Arguments = "/i  \"" + Directory.GetCurrentDirectory() + "\\Resources\\wintun.msi\" /q";
                    startInfo.FileName = "msiexec";
                    startInfo.WorkingDirectory = Directory.GetCurrentDirectory() + "\\Resources\\";
                    InstallerProcess.StartInfo = startInfo;
                    InstallerProcess.Start();
                    InstallerProcess.WaitForExit();
                    InstallerProcess.Close();

                    Console.WriteLine(errors);
                    if (tries < 2)
                    {
                        tries++;
                        // When the retry returns normally, control falls through to print this
                        // first attempt's output and return.
                        InstallTUN();
                    }
                    else{
                        throw new Exception(errors);
                    }
                }

                Console.WriteLine(output);
                return;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                processInfo = null;
                if (process != null)
                {
                    process.Close();
                }
            }
        }
    }
}
