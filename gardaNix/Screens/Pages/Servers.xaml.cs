/*
 * Lists the servers of the current default protocol from gardaNixLibrary.App.Settings by replacing
 * the page's DataContext with a new list. Clicking a server asks for confirmation, stores it as
 * the pending server with IntentionalConnect set, and points the main window's frame at Home. The
 * favourite button flips a server's flag, saves it through vpn.favserver and the stored server
 * array, and sets favClicked so that the next server click is skipped. The search box filters the
 * same list by name, and the load handler also fills the main window's location label.
 */
using welsaTor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace gardaNix.Screens.Pages
{
    /// <summary>
    /// Interaction logic for Servers.xaml
    /// </summary>
    public partial class Servers : Page
    {
        /// <summary>
        /// Set by btnFav_Click and cleared by the next BtnServer_Click, which then does nothing
        /// else, so a favourite click does not also prompt to connect.
        /// </summary>
        public bool favClicked = false;
        /// <summary>
        /// Copies the servers into a new List on every call, so DataContext always receives a new
        /// object and the bindings refresh even when the contents are unchanged.
        /// </summary>
        public void listitems()
        {
            List<Server> servers = new List<Server>();
            foreach (Server server in gardaNixLibrary.App.Settings.getServers(gardaNixLibrary.App.Settings.defaultProtocol))
            {
                servers.Add(server);
            }
            DataContext = servers;
        }

        public Servers()
        {
            InitializeComponent();
        }

        private void BtnServer_Click(object sender, RoutedEventArgs e)
        {
            if (favClicked == false)
            {
                Server server = (Server)((Button)sender).DataContext;
                MessageBoxResult res = MessageBox.Show("Do you want to connect to this server?", " Confirmation", MessageBoxButton.YesNo);
                if (res == MessageBoxResult.Yes)
                {
                    gardaNixLibrary.App.Settings.PendingServerforConnection = server;
                    gardaNixLibrary.App.Settings.IntentionalConnect = true;
                    ((Main)Window.GetWindow(this)).ContentFrame.Source = new Uri("Pages/Home.xaml", UriKind.Relative);
                }
            }
            else
            {
                favClicked = false;
            }

        }
        private void LblListServerName_MouseEnter(object sender, MouseEventArgs e)
        {
            ((Label)sender).Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        }
        private void LblListServerName_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Label)sender).Foreground = new SolidColorBrush(Color.FromRgb(69, 79, 99));
        }
        /// <summary>
        /// Walks the visual tree depth first and yields every descendant whose Name equals
        /// childName, then keeps searching inside each match. A null depObj yields nothing, and a
        /// match that is not a T throws InvalidCastException at the cast.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj, string childName) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is FrameworkElement && ((FrameworkElement)child).Name == childName)
                    {
                        yield return (T)child;
                    }
                    foreach (T childOfChild in FindVisualChildren<T>(child, childName))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        private async void btnFav_Click(object sender, RoutedEventArgs e)
        {
            // Set before anything else, so a BtnServer_Click for the same press finds it already
            // set.
            favClicked = true;
            Server server = (Server)((Button)sender).DataContext;
            // The toggle is shown before the server call. If favserver or the lookup fails, the
            // exception is logged and the stored servers keep the old state.
            server.is_favourited = !server.is_favourited;
            this.listitems();
            try
            {

                await gardaNixLibrary.vpn.favserver(server);
                // The lookup is over all servers, not only the current protocol's. First throws if
                // the id is not stored, and the catch logs that.
                Server[] servers = gardaNixLibrary.App.Settings.getServers();
                servers.Where((Server item) => item.id == server.id).First().is_favourited = server.is_favourited;
                gardaNixLibrary.App.Settings.setServers(servers);
            }
            catch (Exception ex)
            {
                gardaNixLibrary.vpn.logException(ex);
            }
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Main mainWindow = Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1") == true);
            mainWindow.otherConnect.Visibility = Visibility.Visible;
            mainWindow.homeConnect.Visibility = Visibility.Hidden;

            // With no stored server, the first server of the current protocol is stored before the
            // list is built.
            if (gardaNixLibrary.App.Settings.getServer() == null)
            {
                gardaNixLibrary.App.Settings.setServer(gardaNixLibrary.App.Settings.firstServer(gardaNixLibrary.App.Settings.defaultProtocol));
            }
            this.listitems();
            // When connected, the label shows the connected server's name; otherwise vpn.getip is
            // awaited before getCurrentLocation is read.
            if (gardaNixLibrary.vpn.isConnected())
            {
                Server connectedServer = gardaNixLibrary.vpn.getConnectedServer();
                mainWindow.lblLocation.Content = connectedServer.name;
            }
            else
            {
                await gardaNixLibrary.vpn.getip();
                mainWindow.lblLocation.Content = await gardaNixLibrary.App.Settings.getCurrentLocation();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Each click moves the view 50 units down, so an offset of 120 becomes 170.
            var scrollposition = ServerScrollViewer.VerticalOffset;
            ServerScrollViewer.ScrollToVerticalOffset(scrollposition + 50);
        }

        private void searchServer_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void searchServer_GotFocus(object sender, RoutedEventArgs e)
        {
            // "Search location" serves as placeholder text: it is cleared on focus, and
            // searchServer_LostFocus puts it back when the box is left empty.
            if (searchServer.Text == "Search location")
            {
                searchServer.Text = "";
            }

        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            List<Server> servers = new List<Server>();
            // The match is a case-insensitive substring test, done by lower-casing both sides, so
            // "ger" keeps "Germany". Empty text keeps every server, since Contains("") is true.
            foreach (Server server in gardaNixLibrary.App.Settings.getServers(gardaNixLibrary.App.Settings.defaultProtocol).Where(item => item.name.ToLower().Contains(searchServer.Text.ToLower())))
            {
                servers.Add(server);
            }
            DataContext = servers;
        }

        private void searchServer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (searchServer.Text == "")
            {
                searchServer.Text = "Search location";
            }
        }
    }
}
