/*
 * Measures download speed by fetching a large file from a fixed address into a temp file with one
 * WebClient, updating the gauge and the text at most once a second. The download is cancelled once
 * about eight seconds have passed. The completion handler then resets the button, stopwatch and
 * flag and deletes the temp file. inprog keeps a second test from starting while one runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VPN_App
{
    public partial class Speedtest_Page : System.Windows.Controls.Page
    {
        private double lasttime;

        private Stopwatch stopwatch = new Stopwatch();

        private double[] dataPoints = new double[5];

        private WebClient client = new WebClient();

        /// <summary>
        /// Static, so every instance of the page shares one temp path; an empty string means no
        /// file has been created yet.
        /// </summary>
        private static string tmpFile = "";

        private bool inprog;

        public Speedtest_Page()
        {
            this.InitializeComponent();
            this.client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.client_DownloadProgressChanged);
            this.client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(this.client_DownloadFileCompleted);
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.windowFrame.CanGoBack)
            {
                MainWindow.windowFrame.GoBack();
            }
        }

        private string GetFile()
        {
            if (tmpFile == null || tmpFile == "")
            {
                tmpFile = Path.GetTempFileName();
            }
            return tmpFile;
        }

        private void ClearFile()
        {
            if(tmpFile != null && tmpFile != "")
            {
                File.Delete(tmpFile);
                tmpFile = "";
            }
        }
        private void startDownload()
        {   
            if (!this.inprog)
            {
                // Resetting lasttime to 0 makes the first reading appear after one second of
                // downloading.
                this.lasttime = 0d;
                this.inprog = true;
                this.spdTestBtn.Content = "Testing...";
                this.spdTestBtn.IsEnabled = false;
                this.stopwatch.Start();
                this.client.DownloadFileAsync(new Uri("http://ipv4.scaleway.testdebit.info/1G.iso"), GetFile());
            }
        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (this.stopwatch.Elapsed.TotalMilliseconds - this.lasttime > 1000.0)
            {
                this.lasttime = this.stopwatch.Elapsed.TotalMilliseconds;
                // Gives the average since the start in bytes per second, then scales it by 8 over
                // 1048576: 5,242,880 bytes after 2000 ms gives 2,621,440 B/s, shown as 20.00.
                double speed = e.BytesReceived / (this.lasttime / 1000.0);
                speed = speed / 1048576.0 * 8.0;
                // Values above the gauge maximum are clamped so the needle stays on the scale.
                this.datagauge.Value = ((speed > this.datagauge.ToValue) ? this.datagauge.ToValue : speed);
                this.dlSpeedText.Text = "Download Speed: " + speed.ToString("F") + " MB/s";
            }
            // Elapsed.Seconds is the seconds component, so the cancel comes once nine whole
            // seconds have passed, and each later progress event repeats the cancel request.
            if (this.stopwatch.Elapsed.Seconds > 8)
            {
                this.client.CancelAsync();
            }
        }

        private void client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            this.spdTestBtn.Content = "Speed Test";
            this.spdTestBtn.IsEnabled = true;
            this.client.Dispose();
            this.inprog = false;
            this.stopwatch.Reset();
            this.ClearFile();
            // A cancelled download is the normal end of the test; any other error is shown.
            if (!e.Cancelled && e.Error != null)
                MainWindow.GetInstance().showmsg("Error", "Speed test failed: " + e.Error.Message);
        }

        private void SpdTestBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.startDownload();
        }
    }
}
