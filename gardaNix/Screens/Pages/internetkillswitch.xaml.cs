/*
 * Window offering two actions. Button_Click brings the main process window to the front, calls
 * Settings.openInternet and opentcpudp, and closes. Button_Click_1 closes, shows the main window's
 * loading indicator, calls vpn.unprotectDNSLeak and Settings.openVPN, sets the connection flags,
 * sends the owner's frame to Home and awaits Main.connect.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using welsaTor;

namespace gardaNix.Screens.Pages
{
    /// <summary>
    /// Interaction logic for internetkillswitch.xaml
    /// </summary>
    public partial class internetkillswitch : Window
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        public internetkillswitch()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raises the first process named "gardaNix". Does nothing when none runs or it has no main
        /// window handle yet.
        /// </summary>
        public void focuswindow()
        {
            Process[] processes = Process.GetProcessesByName("gardaNix");
            if (processes.Length > 0)
            {
                if (processes[0].MainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(processes[0].MainWindowHandle);
                }
            }
        }
        /// <summary>
        /// The window is raised before the Settings calls run, and this window closes only after
        /// both return.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            focuswindow();
            gardaNixLibrary.App.Settings.openInternet(); gardaNixLibrary.App.Settings.opentcpudp();
            Close();
        }

        /// <summary>
        /// Owner must be the Main window, or the cast fails. First throws when no Main named
        /// "Main1" is open. All flags are set before connect is awaited as the last step.
        /// </summary>
        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
            Main mainWindow = Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1") == true);
            mainWindow.loadinggif(true);
          gardaNixLibrary.vpn.unprotectDNSLeak();
            gardaNixLibrary.App.Settings.openVPN();
            focuswindow();
            gardaNixLibrary.App.Settings.connecting = true;
            ((Main)Owner).ContentFrame.Source = new Uri("Pages/Home.xaml", UriKind.Relative);
            gardaNixLibrary.App.Settings.IntentionalConnect = false;
            gardaNixLibrary.App.Settings.skipAuthenticationCheck = true;
            await mainWindow.connect(2000);
        }
    }
}
