/*
 * Holds process-wide static state shared by the window and the HTTP service: the listening port,
 * the started flag that the exit button checks, the version text returned by /checkservice, and
 * preference values copied from defaults.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using DigitalSignApp;
using WpfDscListnerApp;
using WpfDscListnerApp.Classfiles;

namespace DscListnerApp
{
    public partial class Listener
    {
        //Page Properties
        public static int documentPageNumber;
        public static bool isSignStart;
        public static int statusCode;
        public static MainWindow mainWindow;
        public static bool isStarted = false;
        public static uint portNumber = 39385;
        public static bool isDeviceAttached;
        public static TokenCertificates CertificatesOnUsb;
        //Preferences
        public static string timestampUrl;
        public static double pdfVersion;
        public static string applicationVersion;
        public void SetAppPreferences()
        {
            timestampUrl = ApplicationDefaults.timestampUrl;
            pdfVersion = SaveOptions.pdfVersion;
        }
        /// <summary>
        /// mainWindow must be assigned before this is called.
        /// </summary>
        public void ShowConsoleMessage(string message)
        {
            mainWindow.txtLog.Text = message;
        }
    }
}
