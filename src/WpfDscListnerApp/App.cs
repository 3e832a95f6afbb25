/*
 * Allows only one running instance: it creates a named system mutex, owned, and if that mutex
 * already existed it tells the user and shuts the application down.
 */
using System.Windows;
using System.Threading;

namespace WpfDscListnerApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static Mutex _mutex;
        protected override void OnStartup(StartupEventArgs e)
        {
            bool isNewInstance = false;
            _mutex = new Mutex(true, "EasyDigiSign", out isNewInstance);
            if (!isNewInstance)
            {
                System.Windows.MessageBox.Show("An instance is already running");
                Application.Current.Shutdown();
            }
            base.OnStartup(e);
        }
    }
}
