/*
 * Lists the VPN servers for the current default protocol and lets the user pick, search,
 * favourite, connect to or disconnect from them. The server list is set as the page's DataContext
 * and rebuilt whenever the filter, the protocol or a favourite changes. On load the page checks
 * the stored credentials on a background thread and syncs the main window with the current
 * connection state. Connect, disconnect and reconnect work is handed to the open Main window named
 * "Main1", which is looked up again on each call. Before each call the page sets the connecting
 * and intentional-connect or intentional-disconnect flags in App.Settings.
 */
using gardaNixLibrary;
using welsaTor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;
using System.Threading;

namespace gardaNix.Screens.Pages
{
    using App = gardaNixLibrary.App;

    public partial class Home : System.Windows.Controls.Page
    {

        /// <summary>
        /// Set by btnFav_Click so the next server click is ignored, letting the favourite star be
        /// used without also selecting or connecting to that server; every server click handler
        /// resets it.
        /// </summary>
        private bool favClicked = false;

        /// <summary>
        /// Copies the servers of App.Settings.defaultProtocol into a new list and sets it as
        /// DataContext, which makes the bindings re-read the whole list; SettingsPanel also calls
        /// this when the protocol changes.
        /// </summary>
        public void listitems() {
            List<Server> servers = new List<Server>();
            foreach (var server in App.Settings.getServers(App.Settings.defaultProtocol))
            {
                servers.Add(server);
            }
            DataContext = servers;
        }
        public Home()
        {
            InitializeComponent();
           
        }

        private async void PgeHome_Loaded(object sender, RoutedEventArgs e){

            // First throws if no Main window named "Main1" is open, and every lookup in this page
            // depends on that window existing.
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).homeConnect.Visibility = Visibility.Visible;
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).otherConnect.Visibility = Visibility.Hidden;
            // The credential check runs off the UI thread so loading goes on meanwhile; any UI
            // work it does has to go through the dispatcher.
            Thread thread = new Thread(async delegate ()
            {

                var r = await vpn.authenticate(App.Settings.getEmail(), App.Settings.getPassword());
                // Only a failure whose message contains "Invalid Credentials" logs the user out;
                // any other result is ignored.
                if (r.error && r.message.Contains("Invalid Credentials"))
                {
                    // Deleting the saved account file and clearing the logged-in and remember
                    // flags stops the next start from reusing the rejected credentials.
                    File.Delete(App.Settings.openvpnaccPath);
                    App.Settings.setLoggedin(false);
                    App.Settings.setRemember(false);

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Login login = new Login(AuthUpdateMsg: "Your username or password has been changed.");
                        Window.GetWindow(this).Close();
                        login.Show();
                       
                    });
                }
            });
            thread.Start();

            // Makes sure a server is selected before the list and connect buttons are used,
            // falling back to the first server of the default protocol.
            if (App.Settings.getServer() == null){
                App.Settings.setServer(App.Settings.firstServer(App.Settings.defaultProtocol));
            }

            listitems();

            // When already connected, Main checks status for OpenVPN protocols, then the connected
            // server is read into settings and Main switches to its connected display. Otherwise
            // the public IP is fetched before the location label is filled in.
            if (vpn.isConnected())
            {
                if (App.Settings.openvpnProtocols.Contains(App.Settings.defaultProtocol))
                {
                    System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).CheckOpenVPNStatus();
                }
                   
                vpn.getConnectedServer();
                App.Settings.setServerConnect();
                System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).onConnected();
            }
            else
            { 
                await vpn.getip();
                System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).lblLocation.Content = await App.Settings.getCurrentLocation(false);
            }

            // A server queued for connection is handed to Main.reConnect once and then cleared, so
            // a later load of this page does not reconnect again.
            if (App.Settings.PendingServerforConnection != null){
                System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).reConnect(App.Settings.PendingServerforConnection);
                App.Settings.PendingServerforConnection = null;
            }
            
      }
      
        /// <summary>
        /// Shows the server's name and its flag image, loaded from the relative URI in server.flag,
        /// in Main's connect area, then stores the server as the selection.
        /// </summary>
        public void setServer(Server server){
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).lblconnect.Content = server.name;
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).flagconnect.Source = new BitmapImage(new Uri(server.flag, UriKind.Relative));
            App.Settings.setServer(server);
        }
        private void BtnServer_Click(object sender, RoutedEventArgs e) {
           
            if (!favClicked)
            {
                // While connected, a click asks before switching servers. Otherwise the click only
                // selects the server and reveals the connect and smart-connect buttons.
                if (vpn.isConnected())
                {
                    System.Windows.MessageBoxResult r = System.Windows.MessageBox.Show("Do you want to connect to this server?", " Confirmation", System.Windows.MessageBoxButton.YesNo);
                    if (r == MessageBoxResult.Yes)
                    {
                        // Marks the switch as user-requested in the shared settings before Main
                        // performs it.
                        App.Settings.IntentionalConnect = true;
                        System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).reConnect((Server)((Button)sender).DataContext);
                    }
                }
                else
                {
                    btnServerConnect.Visibility = Visibility.Visible;
                    SmartConnectBtn.Visibility = Visibility.Visible;
                    setServer((Server)((Button)sender).DataContext);
                }
            }

            favClicked = false;
        }

        private void LblListServerName_MouseEnter(object sender, MouseEventArgs e){
            ((Label)sender).Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        }

        private void LblListServerName_MouseLeave(object sender, MouseEventArgs e) {
            ((Label)sender).Foreground = new SolidColorBrush(Color.FromRgb(69, 79, 99));
        }

        private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// The inactive connect image shows the disconnect background while hovered and reverts on
        /// leave; the active image below does the reverse.
        /// </summary>
        private void ServerConnectInActiveImage_MouseEnter(object sender, MouseEventArgs e)
        {
            connectbtnimage.Source = new BitmapImage(new Uri("/gardaNix;component/Assets/disconnect-bg.png", UriKind.Relative));
        }

        private void ServerConnectInActiveImage_MouseLeave(object sender, MouseEventArgs e)
        {
            connectbtnimage.Source = new BitmapImage(new Uri("/gardaNix;component/Assets/connect-bg.png", UriKind.Relative));
        }

        private async void BtnServerConnect_Click(object sender, RoutedEventArgs e)
        {

            // An existing connection is awaited down before the new one starts. The connecting and
            // IntentionalConnect flags are set before connect is called.
            if (vpn.isConnected())
            {
                App.Settings.IntentionalDisconnect = true;
                await System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).disconnect();
            }
            App.Settings.connecting = true;
            App.Settings.IntentionalConnect = true;
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).connect();
        }

        private async void btnServerDisConnect_Click(object sender, RoutedEventArgs e)
        {
            App.Settings.IntentionalDisconnect = true;
            await System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).disconnect();
        }

        private void ServerConnectActiveImage_MouseEnter(object sender, MouseEventArgs e)
        {
            disconnectbtnimage.Source = new BitmapImage(new Uri("/gardaNix;component/Assets/connect-bg.png", UriKind.Relative));
        }

        private void ServerConnectActiveImage_MouseLeave(object sender, MouseEventArgs e)
        {
            disconnectbtnimage.Source = new BitmapImage(new Uri("/gardaNix;component/Assets/disconnect-bg.png", UriKind.Relative));
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Options are blocked while connected; the user is notified and the frame is left
            // unchanged.
            if (vpn.isConnected())
            {
                vpn.notify("Please disconnect vpn first.", System.Windows.Application.Current.Windows.OfType<Main>().First(item => item.Name == "Main1"));
                return;
            }
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).ContentFrame.Source = new Uri("Pages/Options.xaml", UriKind.Relative);
        }

        private async void btnSmartConnect_Click(object sender, RoutedEventArgs e)
        {
            // Shows the loading animation and hides it again only if the internet check fails.
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).loadinggif(true);
            Boolean isinternet = await vpn.IsInternetAvailable(System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")));
            if (!isinternet){
                System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).loadinggif(false);
                return;
            }
            
            App.Settings.connecting = true;
            // smartserver picks the server. It is then displayed and stored through setServer
            // before connect is called.
            Server server = await App.Settings.smartserver();
            setServer(server);
            App.Settings.IntentionalConnect = true;
            System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).connect();
        }

        private async void btnFav_Click(object sender, RoutedEventArgs e){
            // The favourite flag is flipped and the list redrawn at once. The change is then sent,
            // and the server with the same id in the cached list of all servers gets the new
            // value. First throws if that id is missing, and that case is logged the same way as a
            // failed request.
            favClicked = true;
            Server server = (Server)(((Button)sender).DataContext);
            server.is_favourited = server.is_favourited ? false : true;
            listitems();
            try
            {
                await vpn.favserver(server);
                var servers = App.Settings.getServers();
                servers.Where(item => item.id == server.id).First().is_favourited = server.is_favourited;
                App.Settings.setServers(servers);
            }
            catch (Exception ex)
            {
                vpn.logException(ex);
            }

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Each click scrolls down 50 device-independent units from the current offset.
            double goDown = ServerScrollViewer.VerticalOffset;
            ServerScrollViewer.ScrollToVerticalOffset(goDown+50);
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            List<Server> servers = new List<Server>();
            // Case-insensitive substring match on the server name; empty text matches every server
            // of the default protocol.
            foreach (Server server in App.Settings.getServers(App.Settings.defaultProtocol).Where(item => item.name.ToLower().Contains(searchServer.Text.ToLower())))
            {
                servers.Add(server);
            }
            DataContext = servers;
        }

        private void searchServer_TextChanged(object sender, TextChangedEventArgs e)
        {
           
        }

        private void searchServer_GotFocus(object sender, RoutedEventArgs e)
        {
            // Placeholder handling: the hint text is cleared on focus and put back on blur when
            // the box is empty.
            if (searchServer.Text == "Search location"){
                searchServer.Text = "";
            }
        }

        private void searchServer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (searchServer.Text == ""){
                searchServer.Text = "Search location";
            }
        }

        /// <summary>
        /// Unlike a single click, a double click while disconnected connects straight away instead
        /// of only selecting the server.
        /// </summary>
        private void btnServer_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!favClicked)
            {
                if (vpn.isConnected())
                {
                    System.Windows.MessageBoxResult r = System.Windows.MessageBox.Show("Do you want to connect to this server?", " Confirmation", System.Windows.MessageBoxButton.YesNo);
                    if (r == MessageBoxResult.Yes)
                    {
                        App.Settings.IntentionalConnect = true;
                        System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).reConnect((Server)((Button)sender).DataContext);
                    }
                }
                else
                {
                    App.Settings.IntentionalConnect = true;
                    System.Windows.Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1")).reConnect((Server)((Button)sender).DataContext);
                }
            }
            favClicked = false;
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the support page with the system's default handler.
            System.Diagnostics.Process.Start("https://support.gardanix.example");
        }
        
    }
}
