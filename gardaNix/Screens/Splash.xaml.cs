using System.IO;
using System.Linq;
using System.Windows;
using gardaNixLibrary;

namespace gardaNix.Screens
{
    using App = gardaNixLibrary.App;

    /// <summary>
    /// The start: the tray icon, the server list and a chosen server, then Main when the last
    /// login was remembered, else Login.
    /// </summary>
    public partial class Splash : Window
    {
        public static System.Windows.Forms.NotifyIcon ni = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// A second instance writes open.app into openAppPath (App.OnActivated) and exits.
        /// </summary>
        private static FileSystemWatcher openApp;

        public Splash()
        {
            InitializeComponent();
            ni.Icon = Properties.Resources.fav_gray;
            ni.Text = "gardaNix - Disconnected";
            ni.Visible = true;
            ni.DoubleClick += (sender, e) => showWindow();
            openApp = new FileSystemWatcher(App.Settings.openAppPath, "open.app");
            openApp.Created += (sender, e) => Dispatcher.Invoke(showWindow);
            openApp.EnableRaisingEvents = true;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await App.Settings.updateservers();
            if (App.Settings.getServer() == null)
            {
                App.Settings.setServer(App.Settings.firstServer(App.Settings.defaultProtocol));
            }
            if (App.Settings.getRemember() && App.Settings.getLoggedin())
            {
                Main main = new Main();
                // Main1_Loaded runs Begin first, then this connects as the Connect button does.
                if (App.Settings.getautoconnect())
                {
                    main.Loaded += (loaded, args) =>
                    {
                        if (!vpn.isConnected())
                        {
                            App.Settings.connecting = true;
                            App.Settings.IntentionalConnect = true;
                            main.connect();
                        }
                    };
                }
                App.Settings.MainWindowVisible = true;
                main.Show();
            }
            else
            {
                new Login().Show();
            }
            Close();
        }

        /// <summary>
        /// Brings back the hidden Main window, or Login when no Main is open.
        /// </summary>
        private static void showWindow()
        {
            Window window = System.Windows.Application.Current.Windows.OfType<Main>().FirstOrDefault() ?? (Window)System.Windows.Application.Current.Windows.OfType<Login>().FirstOrDefault();
            if (window == null)
            {
                return;
            }
            App.Settings.MainWindowVisible = window is Main;
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }
}
