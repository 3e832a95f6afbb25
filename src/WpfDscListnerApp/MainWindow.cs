/*
 * Handles the main window's controls. Start and stop call WebService and copy its state into
 * Listener.isStarted and the visibility of the two buttons, and exit is refused while the service
 * runs. A font check decides whether starting is offered at all, and ClickOnce calls check for and
 * install updates. CheckFontExist and IsUpdateAvailable run while the window is built, and
 * SetVersion fills the version text the service later reports.
 */
using System;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using DscListnerApp;
using DigitalSignApp;
using DscListnerApp.ClassFiles;

namespace WpfDscListnerApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// StartWebServer returns true when the listener is up; the same value chooses the visible
        /// button and sets Listener.isStarted.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
           bool result = WebService.StartWebServer();
            ManageStartStopButtonDisplay(result);
            if (result)// service started
            {
                ShowConsoleMessage("DSC service has been started");
                txtLog.Foreground = new SolidColorBrush(Colors.DarkGreen);
            }
            else//service not started
                ShowConsoleMessage("Failed to start DSC service");
        }
        /// <summary>
        /// StopWebServer returns false when stopped, so false shows Start again. On failure Stop
        /// stays visible and Listener.isStarted stays true.
        /// </summary>
        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            bool result = WebService.StopWebServer();
            if (!result)
            {
                ShowConsoleMessage("DSC service stopped successfully");
                txtLog.Foreground = new SolidColorBrush(Colors.Red);
            }
            else
                ShowConsoleMessage("Failed to stop DSC service");
            ManageStartStopButtonDisplay(result);
        }
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            // Relies on Listener.isStarted, which ManageStartStopButtonDisplay sets.
            if(Listener.isStarted)
                System.Windows.Forms.MessageBox.Show("DSC Service is still running. Please stop the service first", "Alert");
            else
            {
                Close();
                Application.Current.Shutdown();
            }
        }
        private void ShowConsoleMessage(string message)
        {
            txtLog.Text = message;
        }
        /// <summary>
        /// Keeps Listener.isStarted in step with the buttons; afterwards exactly one of Start and
        /// Stop is visible.
        /// </summary>
        private void ManageStartStopButtonDisplay(bool isStarted)
        {
            Listener.isStarted = isStarted;
            if (isStarted)
            {
                btnStart.Visibility = Visibility.Hidden;
                BtnStop.Visibility = Visibility.Visible;
            }
            else
            {
                btnStart.Visibility = Visibility.Visible;
                BtnStop.Visibility = Visibility.Hidden;
            }
        }
        public void SetVersion()
        {
            Version version = Utilities.GetApplicationVersion();
            txt_version.Text = $"Version {version.Major}.{version.Build}";
            Listener.applicationVersion = $"Version {version.Major}.{version.Build}";
        }
        private void BtnCheckFont_Click(object sender, RoutedEventArgs e)
        {
            // Relative path, resolved against the current working directory rather than the
            // executable's folder.
            string fontLocation = "Assets/Fonts/ArialUnicodeMS.ttf";
            bool isFileExist = File.Exists(fontLocation);
            if (isFileExist)
            {
                string filePath = Path.GetFullPath(fontLocation);
                Process p = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                info.WindowStyle = ProcessWindowStyle.Normal;
                // Asks Explorer to open the font file by its full path; Close releases the Process
                // object without ending Explorer.
                info.Arguments = filePath;
                info.FileName = "explorer.exe";
                p.StartInfo = info;
                p.Start();
                p.Close();
            }
            else
                ShowConsoleMessage("Arial Unicode MS font is missing. Please download from internet and install it on your system");
        }
        /// <summary>
        /// Matches the name exactly and case-sensitively over the installed families. With the font
        /// present only Start is offered, and Listener.isStarted is reset to false. Without it both
        /// Start and Stop are hidden and only the font button shows, so the service can't be
        /// started from this window.
        /// </summary>
        public bool CheckFontExist()
        {
            InstalledFontCollection installedFontCollection = new InstalledFontCollection();
            String strFindFont = "Arial Unicode MS";
            bool fontExist = false;
            // Get the array of FontFamily objects.
            foreach (var font in installedFontCollection.Families)
            {
                if (font.Name == strFindFont)
                {
                    fontExist = true;
                }
            }
            installedFontCollection.Dispose();
            if (fontExist)
            {
                ManageStartStopButtonDisplay(false);
                BtnCheckFont.Visibility = Visibility.Hidden;
            }
            else
            {
                btnStart.Visibility = Visibility.Hidden;
                BtnStop.Visibility = Visibility.Hidden;
                BtnCheckFont.Visibility = Visibility.Visible;
            }
            return fontExist;
        }
        private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            InstallUpdateSyncWithInfo();
        }
        /// <summary>
        /// Acts only for a ClickOnce network deployment and does nothing otherwise. Each failure
        /// while checking shows a message and returns without updating.
        /// </summary>
        private void InstallUpdateSyncWithInfo()
        {
            System.Deployment.Application.UpdateCheckInfo info = null;

            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                System.Deployment.Application.ApplicationDeployment ad =
                    System.Deployment.Application.ApplicationDeployment.CurrentDeployment;

                try
                {
                    info = ad.CheckForDetailedUpdate();
                    Utilities.WriteLog(info.ToString());
                }
                catch (System.Deployment.Application.DeploymentDownloadException dde)
                {
                    MessageBox.Show("The new version of the application cannot be downloaded at this time. \n\n" +
                        "Please check your network connection, or try again later. Error: " + dde.Message);
                    return;
                }
                catch (System.Deployment.Application.InvalidDeploymentException ide)
                {
                    System.Windows.Forms.MessageBox
                    .Show("Cannot check for a new version of the application. The ClickOnce deployment is corrupt. Please redeploy the application and try again. Error: " + ide.Message);
                    return;
                }
                catch (InvalidOperationException ioe)
                {
                    System.Windows.Forms.MessageBox
                        .Show("This application cannot be updated. It is likely not a ClickOnce application. Error: " + ioe.Message);
                    return;
                }

                if (info.UpdateAvailable)
                {
                    Boolean doUpdate = true;

                    // An optional update asks the user first; a required one is installed without
                    // asking, after a message naming the minimum version.
                    if (!info.IsUpdateRequired)
                    {
                        MessageBoxResult dr = System.Windows.MessageBox.Show("An update is available. Would you like to update the application now?",
                            "Update Available", MessageBoxButton.YesNo);
                        if (MessageBoxResult.No == dr)
                        {
                            doUpdate = false;
                        }
                    }
                    else
                    {
                        // Display a message that the app MUST reboot. Display the minimum required version.
                        System.Windows.MessageBox.Show("This application has detected a mandatory update from your current " +
                            "version to version " + info.MinimumRequiredVersion.ToString() +
                            ". The application will now install the update and restart.",
                            "Update Available", MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }

                    if (doUpdate)
                    {
                        try
                        {
                            // Applies the downloaded update, then restarts the process so the new
                            // version runs.
                            ad.Update();
                            System.Windows.MessageBox.Show("The application has been upgraded, and will now restart.");
                            System.Windows.Forms.Application.Restart();
                        }
                        catch (System.Deployment.Application.DeploymentDownloadException dde)
                        {
                            System.Windows.MessageBox.Show("Cannot install the latest version of the application. \n\n" +
                                "Please check your network connection, or try again later. Error: " + dde);
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Silent check used at startup. When an update exists it sets status to true with a
        /// message and shows the update button; any error in the check is swallowed and nothing is
        /// reported.
        /// </summary>
        private ReturnClass.ReturnBool IsUpdateAvailable()
        {
            System.Deployment.Application.UpdateCheckInfo latestUpdateInfo = null;
            ReturnClass.ReturnBool isUpdaterequired = new ReturnClass.ReturnBool();

            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                System.Deployment.Application.ApplicationDeployment appDeployment =
                    System.Deployment.Application.ApplicationDeployment.CurrentDeployment;

                try
                {
                    latestUpdateInfo = appDeployment.CheckForDetailedUpdate();
                    if (latestUpdateInfo.UpdateAvailable)
                    {
                        isUpdaterequired.status = true;
                        if(!latestUpdateInfo.IsUpdateRequired)
                            isUpdaterequired.message = "An update is available";
                        else
                            isUpdaterequired.message = "A mandatory update is available.";
                        BtnCheckUpdate.Visibility = Visibility.Visible;
                    }
                }
                catch
                { }
            }
            return isUpdaterequired;
        }
    }
}
