/*
 * Runs the main window of a VPN client. It handles the connect, disconnect and cancel buttons,
 * starts each connection on background threads, and updates the window, the Home page in its
 * content frame and the tray icon when a link comes up or drops. A link coming up reaches
 * onConnected from the DotRas watcher's Connected event or from the log poll. A drop reaches
 * onDisconnect from disconnect, from the watcher's Disconnected event or from the per-second
 * adapter check. onDisconnect then redials, blocks the internet or reopens it, based on the
 * reconnect field and the intent flags in App.Settings.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DotRas;
using gardaNix.Properties;
using gardaNix.Sync;
using gardaNixLibrary;
using gardaNixLibrary.Responses;
using welsaTor;
namespace gardaNix.Screens {
    using App = gardaNixLibrary.App;

    public partial class Main : Window {
        /// <summary>
        /// Win32 message for a left-button press in the non-client area. Sent with HT_CAPTION, it
        /// tells Windows the press landed on a title bar, which starts a window drag (see
        /// Window_MouseDown).
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// user32 imports that Window_MouseDown uses to let the window be dragged by any
        /// left-button press.
        /// </summary>
        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImportAttribute("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Ticks every 5 s from construction until Closing and calls vpn.isConnected, discarding
        /// the result.
        /// </summary>
        public DispatcherTimer connectionStatus { get; } = new DispatcherTimer();
        /// <summary>
        /// Started by connect with a 10 s interval. Its handler stops it after the first tick, so
        /// it acts as a one-shot delay before the Cancel button appears.
        /// </summary>
        public static DispatcherTimer ConnectionChecker { get; } = new DispatcherTimer();
        /// <summary>
        /// Started at 1 s by onConnected for OpenVPN protocols only and stopped by onDisconnect.
        /// Each tick checks the network adapters.
        /// </summary>
        public static DispatcherTimer OpenVpnStatus { get; } = new DispatcherTimer();
        /// <summary>
        /// Only stopped in this class. The log poll handler is unhooked from vpn.OpenVpnLogs, not
        /// from this timer.
        /// </summary>
        public static DispatcherTimer OpenVpnLogs { get; } = new DispatcherTimer();
        /// <summary>
        /// Started from connect's internet check when auto-redial is on and the connect was not
        /// user-initiated. RedialCheck_Tick stops it once it redials.
        /// </summary>
        public static DispatcherTimer RedialCheck { get; } = new DispatcherTimer();
        /// <summary>
        /// The delegates are kept so Begin and Main1_Closing can remove exactly the instances they
        /// added. Begin creates a new delegate each time, so without these fields the -= would not
        /// match.
        /// </summary>
        public EventHandler<RasConnectionEventArgs> watcherconnected;
        public EventHandler<RasConnectionEventArgs> watcherdisconnected;
        /// <summary>
        /// Set by reConnect. When it is true, the next onDisconnect redials even if automatic
        /// redial is off. Every path that redials clears it first.
        /// </summary>
        public bool reconnect;
        /// <summary>
        /// Four of the timers are static, so each constructed Main adds another handler to them
        /// until Main1_Closing removes it. Only connectionStatus is started here; the other
        /// intervals are set where each timer starts.
        /// </summary>
        public Main() {
            InitializeComponent();
            connectionStatus.Tick += ConnectionStatus_Tick;
            connectionStatus.Interval = TimeSpan.FromSeconds(5);
            connectionStatus.Start();
            OpenVpnStatus.Tick += OpenVpnStatus_Tick;
            RedialCheck.Tick += RedialCheck_Tick;
            RedialCheck.Interval = TimeSpan.FromSeconds(5);
            ConnectionChecker.Tick += ConnectionChecker_Tick;
        }

        public void OpenVpnStatus_Tick(object sender, EventArgs e) {
            CheckOpenVPNStatus();
        }
        /// <summary>
        /// The UI is switched to a disconnecting state before the actual teardown. The try skips
        /// the Home controls when ContentFrame holds a different page and the cast throws.
        /// vpn.disconnect runs on its own thread so the UI thread is not blocked.
        /// </summary>
        public async Task<bool> disconnect() {
            gardaNixLibrary.Library.gardaNix.Administrator.verifygardaNixService();
            ConnectionChecker.Stop();
            loadinggif(true);
            try {
                ((Pages.Home)ContentFrame.Content).ServerConnectActiveLabel.Content = "Disconnecting..";
                ((Pages.Home)ContentFrame.Content).btnServerConnect.Visibility = Visibility.Collapsed;
                ((Pages.Home)ContentFrame.Content).btnServerDisConnect.Visibility = Visibility.Visible;
            }
            catch { }
            // Cleared again by onDisconnect.
            App.Settings.disconnecting = true;
            new Thread(() => {
                try {
                    vpn.disconnect();
                }
                catch (Exception ex) {
                    vpn.logException(ex);
                }
            }).Start();
            // For OpenVPN protocols and user-initiated disconnects, onDisconnect is run here.
            // watcher_Disconnected ignores intentional drops, and the OpenVPN path has no watcher
            // event of its own. Other unexpected drops are left to the watcher.
            if (App.Settings.openvpnProtocols.Contains(App.Settings.defaultProtocol) || App.Settings.IntentionalDisconnect) {
                await onDisconnect();
            }
            return true;
        }
        public async void reConnect(Server server) {
            // The new server is stored first, so whichever path dials next dials it.
            setServer(server);
            reconnect = true;
            // reconnect was just set to true, so when no link is up this branch always dials at
            // once.
            if (!vpn.isConnected()) {
                if (reconnect || App.Settings.getredialAutomatically()) {
                    reconnect = false;
                    connect();
                }
            }
            else {
                // Only tears down here. The reconnect flag left at true makes onDisconnect call
                // connect once the drop is handled.
                await disconnect();
            }
        }
        public void setServer(Server server) {
            App.Settings.setServer(server);
        }
        /// <summary>
        /// Counts the tunnel as alive if any adapter is Up, is not of Tunnel or Loopback type, and
        /// has a description containing the TAP driver name. The match is case-sensitive. If none
        /// matches, it runs the full disconnect handling, and onDisconnect stops this timer.
        /// </summary>
        public async void CheckOpenVPNStatus() {
            bool openvpnConnected = false;
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces()) {
                if (item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Tunnel && item.NetworkInterfaceType != NetworkInterfaceType.Loopback) {
                    if (item.Description.Contains("TAP-Windows")) {
                        openvpnConnected = true;
                    }
                }
            }
            if (!openvpnConnected) {
                await onDisconnect();
            }
        }
        /// <summary>
        /// Called from Main1_Loaded. It fills the header from the stored server and account, then
        /// rebinds the DotRas watcher to this window. The flag path is loaded as a relative URI.
        /// </summary>
        public void Begin() {
            Server currentServer = App.Settings.getServer();
            lblconnect.Content = currentServer.name;
            flagconnect.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(currentServer.flag, UriKind.Relative));
            name.Content = App.Settings.getName();
            email.Content = App.Settings.getEmail();
            userShortName.Content = App.Settings.getShortName();
            // Removing the old delegate before adding the new one keeps a repeated Begin on the
            // same window from handling each event twice.
            vpn.watcher.Connected -= watcherconnected;
            watcherconnected = new EventHandler<RasConnectionEventArgs>(watcher_Connected);
            vpn.watcher.Connected += watcherconnected;
            vpn.watcher.Disconnected -= watcherdisconnected;
            watcherdisconnected = new EventHandler<RasConnectionEventArgs>(watcher_Disconnected);
            vpn.watcher.Disconnected += watcherdisconnected;
            vpn.watcher.EnableRaisingEvents = true;
            // The watcher then raises its events on the UI dispatcher, so the handlers can touch
            // controls directly.
            vpn.watcher.SynchronizingObject = new DispatcherSynchronizingObject(Application.Current.Dispatcher);
        }
        public void watcher_Connected(object sender, RasConnectionEventArgs e) {
            onConnected();
        }
        public async void watcher_Disconnected(object sender, RasConnectionEventArgs e) {
            // Drops the user asked for are skipped because disconnect already handles them.
            // Entries whose name doesn't contain the app name belong to other dial-up connections.
            if (!App.Settings.IntentionalDisconnect && e.Connection.EntryName.Contains(App.Settings.appName)) {
                await onDisconnect();
            }
        }
        /// <summary>
        /// LoadingText is found by searching the open windows for a Main named "Main1", not through
        /// this instance. If there is none, First throws and the exception is logged. The Cancel
        /// button is hidden for both true and false. The spinner is Hidden rather than Collapsed,
        /// so it keeps its layout space.
        /// </summary>
        public void loadinggif(bool visibility) {
            try {
                if (visibility == false) {
                    Application.Current.Windows.OfType<Main>().First(item => item.Name == "Main1").LoadingText.Visibility = Visibility.Collapsed;
                    Application.Current.Windows.OfType<Main>().First(item => item.Name == "Main1").LoadingText.Content = "";
                }
                btnCancel.Visibility = Visibility.Collapsed;
                loading.Visibility = visibility ? Visibility.Visible : Visibility.Hidden;
            }
            catch (Exception ex) {
                vpn.logException(ex);
            }
        }
        public void onConnected() {
            // Does nothing unless vpn reports a live connection, so a premature event or log line
            // leaves the UI unchanged.
            if (vpn.isConnected()) {
                try {
                    btnDisConnect.Visibility = Visibility.Visible;
                    btnConnect.Visibility = Visibility.Collapsed;
                    App.Settings.opentcpudp();
                    Splash.ni.Icon = Properties.Resources.fav;
                    Splash.ni.Text = "gardaNix - Connected";
                    loadinggif(false);
                    toaster("You are connected to gardaNix");
                    try {
                        ((Pages.Home)ContentFrame.Content).btnServerConnect.Visibility = Visibility.Collapsed;
                        ((Pages.Home)ContentFrame.Content).SmartConnectBtn.Visibility = Visibility.Collapsed;
                        ((Pages.Home)ContentFrame.Content).btnServerDisConnect.Visibility = Visibility.Visible;
                    }
                    catch { }
                    vpn.protectDNSLeak();
                    App.Settings.setconnectedServerIP(App.Settings.getServer().ip);
                    // Only OpenVPN protocols get the per-second adapter check, since RAS
                    // connections are covered by the watcher.
                    if (App.Settings.openvpnProtocols.Contains(App.Settings.defaultProtocol)) {
                        App.Settings.setopenvpnConnected(true);
                        OpenVpnStatus.Interval = TimeSpan.FromSeconds(1);
                        OpenVpnStatus.Start();
                    }
                    Server connectedServer = vpn.getConnectedServer();
                    App.Settings.setServerConnect();
                    try {
                        lblconnect.Content = connectedServer.name;
                        lblLocation.Content = connectedServer.name;
                    }
                    catch { }
                    // If any earlier step throws, the catch returns before this line, and
                    // connecting stays true.
                    App.Settings.connecting = false;
                }
                catch (Exception ex) {
                    vpn.logException(ex);
                    return;
                }
            }
        }
        public static void toaster(string message) {
            new toast(message).Show();
        }
        /// <summary>
        /// Rereads the whole log from the start on every tick. FileShare.ReadWrite lets it open the
        /// file while the VPN process still writes to it. InStrRev with Binary comparison returning
        /// more than 0 is a case-sensitive "contains". Every matching line calls onConnected, not
        /// just the first.
        /// </summary>
        public void OpenVPNLogs_Tick(object sender, EventArgs e) {
            string path = App.Settings.openvpnLogPath;
            if (!File.Exists(path)) {
                return;
            }
            try {
                using (StreamReader reader = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        if (Microsoft.VisualBasic.Strings.InStrRev(line, "Initialization Sequence Completed", -1, Microsoft.VisualBasic.CompareMethod.Binary) > 0) {
                            onConnected();
                            vpn.OpenVpnLogs.IsEnabled = false;
                            vpn.OpenVpnLogs.Stop();
                        }
                    }
                }
            }
            catch (IOException ex) {
                vpn.logException(ex);
            }
        }
        /// <summary>
        /// Resets the window, tray icon, Home page, DNS protection, timers and connection settings,
        /// then chooses what happens next. It redials for a drop under auto-redial, e.g. redial on,
        /// IntentionalDisconnect false. It applies the kill switch or reopens the internet for a
        /// user disconnect or when redial is off. Inner failures are logged. The outer catch only
        /// covers the lookup of the spinner state.
        /// </summary>
        public async Task<bool> onDisconnect() {
            OpenVpnLogs.Stop();
            btnConnect.Visibility = Visibility.Visible;
            btnDisConnect.Visibility = Visibility.Collapsed;
            Splash.ni.Icon = Properties.Resources.fav_gray;
            Splash.ni.Text = "gardaNix - Disconnected";
            toaster("You are disconnected from gardaNix");
            vpn.unprotectDNSLeak();
            try {
                var loadingVisibility = ((Main)Window.GetWindow(this)).loading.Visibility;
                try {
                    loadinggif(false);
                    try {
                        ((Pages.Home)ContentFrame.Content).btnServerDisConnect.Visibility = Visibility.Collapsed;
                        ((Pages.Home)ContentFrame.Content).btnServerConnect.Visibility = Visibility.Visible;
                        ((Pages.Home)ContentFrame.Content).SmartConnectBtn.Visibility = Visibility.Visible;
                        ((Pages.Home)ContentFrame.Content).ServerConnectActiveLabel.Content = "Connected";
                    }
                    catch { }
                    vpn.unprotectDNSLeak();
                    App.Settings.isDNSLeakProtectionEnabled = false;
                    OpenVpnStatus.Stop();
                    App.Settings.setconnectedServerIP("");
                    if (App.Settings.openvpnProtocols.Contains(App.Settings.defaultProtocol)) {
                        App.Settings.setopenvpnConnected(false);
                    }
                    App.Settings.setServerDisconnect();
                    App.Settings.disconnecting = false;
                    // Entry removal runs in the background so the UI thread continues to the
                    // branch below.
                    new Thread(() => {
                        vpn.removeEntries(true);
                    }).Start();
                    // Both intent flags are cleared before redialing so the new connection starts
                    // with no user intent recorded.
                    if (reconnect || (App.Settings.getredialAutomatically() && !App.Settings.IntentionalDisconnect)) {
                        App.Settings.IntentionalConnect = false;
                        App.Settings.IntentionalDisconnect = false;
                        reconnect = false;
                        connect();
                        return true;
                    }
                    else if (App.Settings.IntentionalDisconnect || App.Settings.getredialAutomatically() == false) {
                        // The kill switch closes the internet once. If it is already closed, the
                        // dialog is not shown again.
                        if (App.Settings.getinternetKillSwitch() && !App.Settings.iscloseInternet()) {
                            App.Settings.closeInternet();
                            Pages.internetkillswitch killSwitchWindow = new Pages.internetkillswitch();
                            killSwitchWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            killSwitchWindow.Owner = this;
                            // Shown modally over this window only when the window is visible. From
                            // the tray it opens modeless and centred on screen.
                            if (this.IsVisible) {
                                killSwitchWindow.ShowDialog();
                            }
                            else {
                                killSwitchWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                                killSwitchWindow.Show();
                            }
                        }
                        else {
                            App.Settings.openInternet();
                            App.Settings.opentcpudp();
                        }
                    }
                    // Reached only when no redial happened, because the redial branch returns
                    // earlier.
                    lblLocation.Content = await App.Settings.getCurrentLocation(false);
                }
                catch (Exception ex) {
                    vpn.logException(ex);
                }
            }
            catch {
                return true;
            }
            // IntentionalDisconnect stays set until the next connect() clears it, so a drop event
            // that arrives after this is still taken as the user's.
            return true;
        }
        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await, with no extra wait before the
        /// internet check.
        /// </summary>
        public async void connect() {
            await connect(0);
        }
        /// <summary>
        /// Returns true as soon as three threads are started, without waiting for any of them. One
        /// checks the internet and may arm RedialCheck, one re-validates the stored credentials,
        /// and one dials. Success is reported later through onConnected. The ConnectionChecker
        /// interval is set here so Cancel appears if there is still no link after 10 s.
        /// </summary>
        public async Task<bool> connect(int wait) {
            gardaNixLibrary.Library.gardaNix.Administrator.verifygardaNixService();
            loadinggif(true);
            vpn.unprotectDNSLeak();
            ConnectionChecker.Interval = TimeSpan.FromSeconds(10);
            ConnectionChecker.Start();
            // The TAP driver is prepared only when it is missing and the chosen protocol needs it.
            if (!App.Settings.isTapDriverInstalled()) {
                if (Array.Exists(App.Settings.openvpnProtocols, p => p == App.Settings.defaultProtocol)) {
                    App.Settings.PrepareTapDriver();
                }
            }
            App.Settings.openVPN();
            new Thread(async () => {
                if (!await vpn.IsInternetAvailable(wait, false, this)) {
                    if (App.Settings.getredialAutomatically() && !App.Settings.IntentionalConnect) {
                        RedialCheck.Start();
                    }
                }
            }).Start();
            new Thread(async () => {
                LoginResponse res = await vpn.authenticate(App.Settings.getEmail(), App.Settings.getPassword());
                // Only this exact server message logs the user out. It deletes the stored account
                // file and clears the login and remember settings.
                if (res.error && res.message.Contains("Invalid Credentials")) {
                    File.Delete(App.Settings.openvpnaccPath);
                    App.Settings.setLoggedin(false);
                    App.Settings.setRemember(false);

                    // Invoke is needed because windows must be created and closed on the UI
                    // thread, not on this worker thread.
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        var loginscreen = new Login("Your username or password has been changed.");
                        ((Main)Window.GetWindow(this)).Close();
                        loginscreen.Show();
                    }));
                }
            }).Start();
            App.Settings.skipAuthenticationCheck = false;
            // Cleared before dialing so a later drop of this connection is treated as unexpected
            // by watcher_Disconnected and onDisconnect.
            App.Settings.IntentionalDisconnect = false;
            new Thread(() => {
                try {
                    vpn.connect(new EventHandler(OpenVPNLogs_Tick));
                }
                catch (Exception ex) {
                    vpn.logException(ex);
                }
            }).Start();
            return true;
        }
        /// <summary>
        /// Runs once per connect attempt. If still not connected after the interval, the user can
        /// cancel.
        /// </summary>
        public void ConnectionChecker_Tick(object sender, EventArgs e) {
            if (!vpn.isConnected()) {
                try {
                    btnCancel.Visibility = Visibility.Visible;
                }
                catch (Exception ex) {
                    vpn.logException(ex);
                }
            }
            ConnectionChecker.Stop();
        }
        /// <summary>
        /// Retries every 5 s until the internet is reachable, automatic redial is on, the user has
        /// not disconnected and no link is up. Then it stops itself and dials.
        /// </summary>
        public async void RedialCheck_Tick(object sender, EventArgs e) {
            App.Settings.IntentionalConnect = false;
            if (await vpn.IsInternetAvailable(false, this)) {
                if (App.Settings.getredialAutomatically()) {
                    if (!App.Settings.IntentionalDisconnect) {
                        if (!vpn.isConnected()) {
                            RedialCheck.Stop();
                            reconnect = false;
                            connect();
                        }
                    }
                }
            }
        }
        public void ConnectionStatus_Tick(object sender, EventArgs e) {
            vpn.isConnected();
        }
        public void Window_Closed(object sender, EventArgs e) {
            App.Settings.MainWindowVisible = false;
        }
        public void btnMinimize_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Hides rather than closes, so Main1_Closing does not run and the timers and watcher
        /// handlers stay active.
        /// </summary>
        public void btnHideApp_Click(object sender, RoutedEventArgs e) {
            App.Settings.MainWindowVisible = false;
            Hide();
        }
        /// <summary>
        /// Releasing mouse capture and sending a caption press to the foreground window makes
        /// Windows start a native drag.
        /// </summary>
        public void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                ReleaseCapture();
                SendMessage(GetForegroundWindow(), WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }

        }
        public void Button_Click(object sender, RoutedEventArgs e) {
        }
        public async void fetchservers() {
            await App.Settings.updateservers();
        }
        /// <summary>
        /// Marking the disconnect as intentional makes disconnect run onDisconnect directly, and
        /// onDisconnect then takes the kill-switch or reopen branch instead of redialing.
        /// </summary>
        public async void btnCancel_Click(object sender, RoutedEventArgs e) {
            App.Settings.IntentionalDisconnect = true;
            await disconnect();
        }

        public async void Main1_Loaded(object sender, RoutedEventArgs e) {
            Begin();
            await checkUpdates();
        }

        /// <summary>
        /// The update check waits 2 s after Begin, using the running assembly's version.
        /// </summary>
        private async Task checkUpdates() {
            Version curVersion = Assembly.GetExecutingAssembly().GetName().Version;
            await Task.Delay(2000);
            await App.Settings.checkupdates(curVersion);
        }

        /// <summary>
        /// Undoes what the constructor and Begin added: it removes this window's watcher delegates
        /// and stops all five timers.
        /// </summary>
        private void Main1_Closing(object sender, CancelEventArgs e) {
            vpn.watcher.Connected -= watcherconnected;
            vpn.watcher.Disconnected -= watcherdisconnected;
            connectionStatus.Stop();
            ConnectionChecker.Stop();
            OpenVpnStatus.Stop();
            OpenVpnLogs.Stop();
            RedialCheck.Stop();
            // Their handlers are removed too, so a closed window no longer reacts to their ticks.
            OpenVpnStatus.Tick -= OpenVpnStatus_Tick;
            RedialCheck.Tick -= RedialCheck_Tick;
            ConnectionChecker.Tick -= ConnectionChecker_Tick;
            // The log handler was given to vpn.connect, so it is removed from vpn.OpenVpnLogs.
            vpn.OpenVpnLogs.Tick -= OpenVPNLogs_Tick;
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e) {
            // Hands the support address to Process.Start to open it.
            System.Diagnostics.Process.Start("https://support.vpnhelpdesk.example");
        }

        private async void btnConnect_Click(object sender, RoutedEventArgs e) {
            // An active link is torn down first as a user disconnect, so onDisconnect does not
            // redial it.
            if (vpn.isConnected()) {
                App.Settings.IntentionalDisconnect = true;
                await disconnect();
            }
            App.Settings.connecting = true;
            // IntentionalConnect keeps connect's internet check from arming RedialCheck for this
            // user-started attempt.
            App.Settings.IntentionalConnect = true;
            connect();
        }

        private async void btnDisConnect_Click(object sender, RoutedEventArgs e) {
            // Flagged as intentional for the same reasons as btnCancel_Click.
            App.Settings.IntentionalDisconnect = true;
            await disconnect();
        }
    }
}
