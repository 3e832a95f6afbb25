/*
 * Places the main window in the bottom-right corner of the screen's work area, then checks for the
 * required font and for updates before setting the status line. The update notice is appended only
 * when the font exists; otherwise the prerequisite message is shown instead. SetVersion runs last
 * and fills the version text the service reports.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfDscListnerApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Left = SystemParameters.WorkArea.Width - this.Width;
            Top = SystemParameters.WorkArea.Height - this.Height;
            bool isFontExist = CheckFontExist();
            ReturnClass.ReturnBool returnUpdateStatus = IsUpdateAvailable();
            if (isFontExist)
            {
                ShowConsoleMessage("DSC service not started");
                if(returnUpdateStatus.status)
                {
                    ShowConsoleMessage("DSC service not started." + Environment.NewLine + returnUpdateStatus.message);
                }
            }
            else
                ShowConsoleMessage("Prerequisuite missing. Please click on Complete Prerequisite and install the font. After installation reopen EDS App");
            txtLog.Foreground = new SolidColorBrush(Colors.Maroon);
            SetVersion();
        }
    }
}
