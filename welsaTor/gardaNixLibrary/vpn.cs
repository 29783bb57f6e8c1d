/*
 * Runs the tunnel and the provider's web API. call is the one HTTP path: a GET without a body or a
 * JSON POST with one, sent against App.Settings.apiUrl, returning parsed JSON; authenticate,
 * favserver, getip and the Settings helpers build on it. connect reads the chosen server and
 * protocol from App.Settings. It either starts the OpenVPN process, kept in the openvpn field and
 * watched through its log, or rebuilds one entry in a private phone book and dials it through RAS;
 * disconnect and isConnected check both paths. authenticate, getip, disconnect, isConnected and
 * removeEntries log failures and return, while connect and favserver let them reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DotRas;
using gardaNixLibrary.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Messages;
using ToastNotifications.Position;
using welsaTor;

namespace gardaNixLibrary
{
    /// <summary>
    /// The tunnel and the provider's web API. RAS (DotRas) dials IKEV2, L2TP and PPTP; the OpenVPN
    /// program carries TCP and UDP.
    /// </summary>
    public static class vpn
    {
        public static RasConnectionWatcher watcher = new RasConnectionWatcher();
        /// <summary>
        /// Created on the thread that first uses vpn, the program's UI thread, so it ticks there
        /// whichever thread connect runs on.
        /// </summary>
        public static DispatcherTimer OpenVpnLogs = new DispatcherTimer();
        private static readonly HttpClient http = new HttpClient();
        private static readonly object logLock = new object();
        private static Process openvpn;
        /// <summary>
        /// One Notifier a window, kept while the window lives. Typed object, so that loading vpn
        /// needs no WPF assembly.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> notifiers = new ConditionalWeakTable<object, object>();

        /// <summary>
        /// A phone book file of the program's own in the data folder, opened by connect and
        /// removeEntries; only the entry named appName is changed in it.
        /// </summary>
        private static string phoneBookPath => Path.Combine(App.Settings.folder(), App.Settings.appName + ".pbk");

        /// <summary>
        /// The path is appended to apiUrl as plain text, so apiUrl must end with a slash or "ip"
        /// would run into its last segment. A non-success status throws HttpRequestException before
        /// the body is read, and a body that is not JSON throws from JToken.Parse.
        /// </summary>
        internal static async Task<JToken> call(string path, object body)
        {
            HttpResponseMessage response = body == null
                ? await http.GetAsync(App.Settings.apiUrl + path)
                : await http.PostAsync(App.Settings.apiUrl + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Only a failed request or an unreadable answer becomes the canned error. An answer the
        /// API marked with error is returned as sent, and Json.NET maps its keys onto
        /// LoginResponse's fields by name.
        /// </summary>
        public static async Task<LoginResponse> authenticate(string email, string password)
        {
            try
            {
                return (await call("login", new { email, password })).ToObject<LoginResponse>();
            }
            catch (Exception ex)
            {
                logException(ex);
                return new LoginResponse { error = true, message = "The server could not be reached." };
            }
        }

        /// <summary>
        /// Sends is_favourited as the server object holds it, so it must already be the wanted
        /// state; network and status errors reach the caller.
        /// </summary>
        public static async Task favserver(Server server)
        {
            await call("favourite", new { email = App.Settings.getEmail(), password = App.Settings.getPassword(), server_id = server.id, favourite = server.is_favourited });
        }

        /// <summary>
        /// Asks the API for the caller's public IP and location and keeps them in
        /// App.Settings.location.
        /// </summary>
        public static async Task<string> getip()
        {
            // The cast throws when the answer is not a JSON object. Then, as on any failure,
            // location keeps its previous value and the empty string is returned.
            try
            {
                App.Settings.location = (JObject)await call("ip", null);
                return (string)App.Settings.location["ip"];
            }
            catch (Exception ex)
            {
                logException(ex);
                return "";
            }
        }

        /// <summary>
        /// Dials the chosen server with the chosen protocol. For OpenVPN, logTick is added to
        /// OpenVpnLogs, which reads the program's log each second.
        /// </summary>
        public static void connect(EventHandler logTick)
        {
            // Requires a chosen server; with none, reading server.ip throws to the caller on
            // either path.
            Server server = App.Settings.getServer();
            string protocol = App.Settings.defaultProtocol;
            if (App.Settings.openvpnProtocols.Contains(protocol))
            {
                // Deleting the old log keeps isConnected from finding the completion line of an
                // earlier session; File.Delete does nothing when the file is absent.
                File.Delete(App.Settings.openvpnLogPath);
                // The protocol is lower-cased ("UDP" becomes "udp"), the server's ip and port form
                // --remote, credentials come from account.txt, and output goes to openvpn.log.
                // Both paths are quoted because they may contain spaces. Start returns at once, so
                // the tunnel comes up later.
                openvpn = Process.Start(new ProcessStartInfo(App.Settings.openvpnPath,
                    "--client --dev tun --proto " + protocol.ToLower() + " --remote " + server.ip + " " + server.port +
                    " --auth-user-pass \"" + App.Settings.openvpnaccPath + "\" --log \"" + App.Settings.openvpnLogPath + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
                // Removes before adding so that a handler passed on every connect is attached once
                // and does not run twice per tick; removing an absent handler is harmless.
                OpenVpnLogs.Tick -= logTick;
                OpenVpnLogs.Tick += logTick;
                OpenVpnLogs.Interval = TimeSpan.FromSeconds(1);
                OpenVpnLogs.Start();
                return;
            }
            RasVpnStrategy strategy = protocol == "IKEV2" ? RasVpnStrategy.IkeV2Only : protocol == "L2TP" ? RasVpnStrategy.L2tpOnly : RasVpnStrategy.PptpOnly;
            using (RasPhoneBook book = new RasPhoneBook())
            {
                book.Open(phoneBookPath);
                book.Entries.Remove(App.Settings.appName);
                // The device is found by the protocol in parentheses, with IKEV2 written as IKEv2,
                // so L2TP looks for "(L2TP)". Only L2TP uses a pre-shared key, the server's ipsec
                // value, which is stored after the entry joins the book.
                RasEntry entry = RasEntry.CreateVpnEntry(App.Settings.appName, server.ip, strategy, RasDevice.GetDeviceByName("(" + (protocol == "IKEV2" ? "IKEv2" : protocol) + ")", RasDeviceType.Vpn));
                entry.Options.UsePreSharedKey = protocol == "L2TP";
                book.Entries.Add(entry);
                if (entry.Options.UsePreSharedKey)
                {
                    entry.UpdateCredentials(RasPreSharedKey.Client, server.ipsec);
                }
            }
            // Dial is synchronous: it returns once RAS has connected and throws on failure, and
            // that exception reaches connect's caller. The saved account email and password serve
            // as the VPN credentials.
            new RasDialer
            {
                EntryName = App.Settings.appName,
                PhoneBookPath = phoneBookPath,
                Credentials = new NetworkCredential(App.Settings.getEmail(), App.Settings.getPassword())
            }.Dial();
        }

        /// <summary>
        /// Handles both tunnel kinds without knowing which one is up: RAS hang-ups first, then the
        /// log timer, then the OpenVPN process, which is awaited so it is gone on return. A failure
        /// in one step is logged and skips the later steps.
        /// </summary>
        public static void disconnect()
        {
            try
            {
                hangUp();
                OpenVpnLogs.Stop();
                if (openvpn != null && !openvpn.HasExited)
                {
                    openvpn.Kill();
                    openvpn.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                logException(ex);
            }
        }

        /// <summary>
        /// The active RAS connections of the entries named after appName.
        /// </summary>
        private static RasConnection[] connections()
        {
            return RasConnection.GetActiveConnections().Where(c => c.EntryName.Contains(App.Settings.appName)).ToArray();
        }

        private static void hangUp()
        {
            foreach (RasConnection connection in connections())
            {
                connection.HangUp();
            }
        }

        /// <summary>
        /// True while a RAS connection named after appName is up, or while the OpenVPN program
        /// runs and its log says the tunnel is complete.
        /// </summary>
        public static bool isConnected()
        {
            try
            {
                if (connections().Any())
                {
                    return true;
                }
                if (openvpn == null || openvpn.HasExited || !File.Exists(App.Settings.openvpnLogPath))
                {
                    return false;
                }
                // Opened with FileShare.ReadWrite because the running OpenVPN process holds the
                // log open for writing; the whole log is read on each check.
                using (StreamReader reader = new StreamReader(File.Open(App.Settings.openvpnLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Contains("Initialization Sequence Completed");
                }
            }
            catch (Exception ex)
            {
                logException(ex);
                return false;
            }
        }

        /// <summary>
        /// The server of the current protocol at the IP that onConnected saved, else the chosen one.
        /// </summary>
        public static Server getConnectedServer()
        {
            // Searches only the cached servers of the current protocol. An empty saved IP, or a
            // protocol changed since connecting, therefore falls back to the chosen server.
            string ip = App.Settings.getconnectedServerIP();
            return App.Settings.getServers(App.Settings.defaultProtocol).FirstOrDefault(server => server.ip == ip) ?? App.Settings.getServer();
        }

        /// <summary>
        /// Removes the phone book entry named appName; hangUp first ends its connection.
        /// </summary>
        public static void removeEntries(bool hangUp)
        {
            try
            {
                if (hangUp)
                {
                    // Qualified with vpn because the parameter named hangUp hides the method of
                    // that name.
                    vpn.hangUp();
                }
                using (RasPhoneBook book = new RasPhoneBook())
                {
                    book.Open(phoneBookPath);
                    book.Entries.Remove(App.Settings.appName);
                }
            }
            catch (Exception ex)
            {
                logException(ex);
            }
        }

        /// <summary>
        /// Blocks DNS queries on every adapter but the tunnel's.
        /// </summary>
        public static void protectDNSLeak()
        {
            // Both rules share one name, so unprotectDNSLeak's single delete removes them,
            // including copies added by repeated calls; only UDP traffic to port 53 is blocked.
            App.Settings.netsh("advfirewall firewall add rule name=\"" + App.Settings.appName + " DNS\" dir=out action=block protocol=UDP remoteport=53 interfacetype=lan");
            App.Settings.netsh("advfirewall firewall add rule name=\"" + App.Settings.appName + " DNS\" dir=out action=block protocol=UDP remoteport=53 interfacetype=wireless");
            App.Settings.isDNSLeakProtectionEnabled = true;
        }

        public static void unprotectDNSLeak()
        {
            App.Settings.netsh("advfirewall firewall delete rule name=\"" + App.Settings.appName + " DNS\"");
            App.Settings.isDNSLeakProtectionEnabled = false;
        }

        public static Task<bool> IsInternetAvailable(Window window)
        {
            return IsInternetAvailable(0, true, window);
        }

        public static Task<bool> IsInternetAvailable(bool notifyUser, Window window)
        {
            return IsInternetAvailable(0, notifyUser, window);
        }

        /// <summary>
        /// Waits wait milliseconds, then asks whether a network is up; notifyUser tells the user
        /// when it is not.
        /// </summary>
        public static async Task<bool> IsInternetAvailable(int wait, bool notifyUser, Window window)
        {
            // Task.Delay(0) completes at once. GetIsNetworkAvailable is true when any interface
            // other than loopback or tunnel is up, so it reports a local link, not that the
            // internet or the API can be reached.
            await Task.Delay(wait);
            bool available = NetworkInterface.GetIsNetworkAvailable();
            if (!available && notifyUser)
            {
                notify("No internet connection.", window);
            }
            return available;
        }

        public static void notify(string message, Window window)
        {
            // Invoke runs synchronously on the window's dispatcher, so worker threads can call
            // notify. GetValue builds the window's Notifier on first use and returns the same one
            // afterwards, and the weak table lets it go with the window. Toasts show at the top
            // centre with a Y offset of 350, last three seconds, and at most five appear at once.
            window.Dispatcher.Invoke(() =>
            {
                Notifier notifier = (Notifier)notifiers.GetValue(window, parent => new Notifier(cfg =>
                {
                    cfg.PositionProvider = new WindowPositionProvider(parentWindow: window, corner: Corner.TopCenter, offsetX: 0, offsetY: 350);
                    cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                        notificationLifetime: TimeSpan.FromSeconds(3),
                        maximumNotificationCount: MaximumNotificationCount.FromCount(5));
                    cfg.Dispatcher = window.Dispatcher;
                }));
                notifier.ShowError(message, new MessageOptions { FontSize = 12, ShowCloseButton = false, FreezeOnMouseEnter = true, UnfreezeOnMouseLeave = true });
            });
        }

        public static void logException(Exception ex)
        {
            lock (logLock)
            {
                // Writes one entry per call: the local time in the "s" sortable pattern, then
                // ex.ToString() with type, message and stack trace, so one entry can span several
                // lines. A failure to write here throws out of the caller's catch block.
                File.AppendAllText(Path.Combine(App.Settings.folder(), "error.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            }
        }
    }
}
