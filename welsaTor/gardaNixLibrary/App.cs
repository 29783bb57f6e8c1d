/*
 * Holds the client's configuration and state: paths from the executable's config file with literal
 * defaults, flags that last only for the process, and persisted values in one JSON file in the
 * data folder. Every persisted read goes through get, which re-parses the file, and every write
 * goes through set, which rewrites it whole, both under one lock. Server lists come from the API
 * through vpn.call and are cached in that file, and smartserver ranks them by distance from the
 * location that vpn.getip stores. The firewall helpers run netsh synchronously; closeInternet
 * makes outbound blocking the default, so only allow rules such as those from opentcpudp and
 * openVPN let traffic out.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using welsaTor;

namespace gardaNixLibrary
{
    public static class App
    {
        /// <summary>
        /// The program's settings. Saved ones live in settings.json under dataPath and are read
        /// from disk on every get; the flags below them live only as long as the process.
        /// </summary>
        public static class Settings
        {
            public const string appName = "gardaNix";
            /// <summary>
            /// Each value is read from appSettings when the key exists, else the literal default is
            /// used; as static fields they stay fixed for the process unless code assigns them. The
            /// default data folder is appName under the user's roaming application data folder.
            /// </summary>
            public static string apiUrl = ConfigurationManager.AppSettings["apiUrl"] ?? "http://localhost:8080/";
            public static string openvpnPath = ConfigurationManager.AppSettings["openvpnPath"] ?? @"C:\Program Files\OpenVPN\bin\openvpn.exe";
            public static string dataPath = ConfigurationManager.AppSettings["dataPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
            /// <summary>
            /// Protocols carried by the OpenVPN program. vpn.connect tests membership with exact,
            /// case-sensitive matching, so "tcp" would go down the RAS path instead.
            /// </summary>
            public static readonly string[] openvpnProtocols = { "TCP", "UDP" };

            public static bool connecting;
            public static bool disconnecting;
            public static bool IntentionalConnect;
            public static bool IntentionalDisconnect;
            public static bool skipAuthenticationCheck;
            public static bool MainWindowVisible;
            public static bool isDNSLeakProtectionEnabled;
            public static Server PendingServerforConnection;
            /// <summary>
            /// The caller's public IP and location as the API last told them (vpn.getip).
            /// </summary>
            public static JObject location;

            /// <summary>
            /// Makes each set's read, change and write of settings.json one step within this
            /// process, so two concurrent sets cannot each leave the other's key out of the file.
            /// </summary>
            private static readonly object store = new object();

            public static string openAppPath => folder();
            public static string openvpnaccPath => Path.Combine(folder(), "account.txt");
            public static string openvpnLogPath => Path.Combine(folder(), "openvpn.log");
            private static string settingsFile => Path.Combine(folder(), "settings.json");

            /// <summary>
            /// CreateDirectory returns the existing folder, or creates it with any missing parents,
            /// so every path built on folder() has a parent to write into; FullName turns a
            /// relative dataPath into an absolute one.
            /// </summary>
            internal static string folder()
            {
                return Directory.CreateDirectory(dataPath).FullName;
            }

            /// <summary>
            /// A missing file, a missing key or a JSON null yields fallback; anything else is
            /// converted with ToObject. With {"loggedin":true} on disk, get("loggedin", false)
            /// gives true and get("remember", false) gives false. A malformed file, or a value that
            /// cannot convert to T, throws.
            /// </summary>
            private static T get<T>(string key, T fallback)
            {
                lock (store)
                {
                    string file = settingsFile;
                    JToken value = File.Exists(file) ? JObject.Parse(File.ReadAllText(file))[key] : null;
                    return value == null || value.Type == JTokenType.Null ? fallback : value.ToObject<T>();
                }
            }

            /// <summary>
            /// Keeps every other key by loading the current object, or an empty one when the file
            /// is absent, before replacing this key and rewriting the file. Null is stored as JSON
            /// null, which get reads back as the fallback.
            /// </summary>
            private static void set(string key, object value)
            {
                lock (store)
                {
                    string file = settingsFile;
                    JObject all = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                    all[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                    File.WriteAllText(file, all.ToString());
                }
            }

            /// <summary>
            /// This is IKEV2 until a protocol is saved; vpn.connect treats any stored value outside
            /// TCP, UDP, IKEV2 and L2TP as PPTP.
            /// </summary>
            public static string defaultProtocol => get("protocol", "IKEV2");
            public static void setProtocol(string protocol) => set("protocol", protocol);
            public static string[] getProtocols() => new[] { "IKEV2", "L2TP", "PPTP" }.Concat(openvpnProtocols).ToArray();

            public static string getEmail() => get("email", "");
            public static void setEmail(string email) => set("email", email);
            public static string getPassword() => get("password", "");
            public static void setPassword(string password) => set("password", password);
            public static string getName() => get("name", "");
            public static void setName(string name) => set("name", name);
            public static Product getProduct() => get<Product>("product", null);
            public static void setProduct(Product product) => set("product", product);
            public static bool getLoggedin() => get("loggedin", false);
            public static void setLoggedin(bool loggedin) => set("loggedin", loggedin);
            public static bool getRemember() => get("remember", false);
            public static void setRemember(bool remember) => set("remember", remember);

            /// <summary>
            /// The initials of the name: "Jane Doe" gives "JD".
            /// </summary>
            public static string getShortName()
            {
                // RemoveEmptyEntries drops the empty words that doubled or outer spaces would
                // produce, so word[0] always exists and an empty name yields an empty string. Only
                // spaces split words, so "Ann-Marie Lee" gives "AL".
                return string.Concat(getName().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(word => char.ToUpper(word[0])));
            }

            public static bool getredialAutomatically() => get("redialAutomatically", false);
            public static void setredialAutomatically(bool value) => set("redialAutomatically", value);
            public static bool getautoconnect() => get("autoconnect", false);
            public static void setautoconnect(bool value) => set("autoconnect", value);
            public static bool getinternetKillSwitch() => get("internetKillSwitch", false);
            public static void setinternetKillSwitch(bool value) => set("internetKillSwitch", value);
            public static bool getdisconnectonExit() => get("disconnectonExit", false);
            public static void setdisconnectonExit(bool value) => set("disconnectonExit", value);
            public static void setlaunchStartup(bool value) => set("launchStartup", value);
            public static void setopenvpnConnected(bool value) => set("openvpnConnected", value);

            /// <summary>
            /// Posts the stored credentials and replaces the cached list wholesale. On a network,
            /// status or conversion failure the old list stays, the error is logged, and the task
            /// still completes normally.
            /// </summary>
            public static async Task updateservers()
            {
                try
                {
                    setServers((await vpn.call("servers", new { email = getEmail(), password = getPassword() })).ToObject<Server[]>());
                }
                catch (Exception ex)
                {
                    vpn.logException(ex);
                }
            }

            public static Server[] getServers() => get("servers", new Server[0]);
            public static Server[] getServers(string protocol) => getServers().Where(server => server.protocol == protocol).ToArray();
            public static void setServers(Server[] servers) => set("servers", servers);
            public static Server firstServer(string protocol) => getServers(protocol).FirstOrDefault();
            public static Server getServer() => get<Server>("server", null);
            public static void setServer(Server server) => set("server", server);
            public static void setServerConnect() => markServer(true);
            public static void setServerDisconnect() => markServer(false);
            public static string getconnectedServerIP() => get("connectedServerIP", "");
            public static void setconnectedServerIP(string ip) => set("connectedServerIP", ip);

            /// <summary>
            /// Changes only the saved copy of the chosen server; that server's entry in the cached
            /// servers list keeps its own isConnected. With no chosen server nothing is written.
            /// </summary>
            private static void markServer(bool connected)
            {
                Server server = getServer();
                if (server != null)
                {
                    server.isConnected = connected;
                    setServer(server);
                }
            }

            /// <summary>
            /// Smart Connect: the server of the current protocol nearest to the user's location, by
            /// great-circle distance. Without a location it keeps the chosen server.
            /// </summary>
            public static async Task<Server> smartserver()
            {
                try
                {
                    // getip logs its own failures and leaves location unchanged. A location still
                    // null here therefore throws on the next line and ends in the catch, as does
                    // First on an empty server list.
                    if (location == null)
                    {
                        await vpn.getip();
                    }
                    double latitude = radians((string)location["latitude"]);
                    double longitude = radians((string)location["longitude"]);
                    // Spherical law of cosines: the central angle to each server orders servers
                    // exactly as distance would, so no Earth radius is needed. Math.Min(1, …)
                    // clamps rounding that can push the cosine above 1 for a server at the user's
                    // own position, where Acos would give NaN. Example: a user at 0,0 with servers
                    // at 0,10 and 0,20 gives angles of about 0.175 and 0.349 radians, so the first
                    // server is picked.
                    return getServers(defaultProtocol).OrderBy(server => Math.Acos(Math.Min(1,
                        Math.Sin(latitude) * Math.Sin(radians(server.Latitude)) +
                        Math.Cos(latitude) * Math.Cos(radians(server.Latitude)) * Math.Cos(radians(server.Longitude) - longitude)))).First();
                }
                catch (Exception ex)
                {
                    vpn.logException(ex);
                    return getServer();
                }
            }

            /// <summary>
            /// Converts degrees given as text to radians, parsing with the invariant culture so
            /// "51.5" reads the same under a comma-decimal locale. An input of 180 gives π, and
            /// null or non-numeric text throws.
            /// </summary>
            private static double radians(string degrees)
            {
                return double.Parse(degrees, CultureInfo.InvariantCulture) * Math.PI / 180;
            }

            /// <summary>
            /// "City, Country" of the caller's public IP; refresh asks the API again first.
            /// </summary>
            public static async Task<string> getCurrentLocation(bool refresh = false)
            {
                // Reuses a fetched location unless refresh is set, and the result is empty while
                // no location is held. A missing key contributes nothing:
                // {"city":"Oslo","country":"Norway"} gives "Oslo, Norway", and a location without
                // a city gives ", Norway".
                if (refresh || location == null)
                {
                    await vpn.getip();
                }
                return location == null ? "" : location["city"] + ", " + location["country"];
            }

            /// <summary>
            /// Versions are compared as System.Version, field by field, so "1.10" counts as newer
            /// than "1.9" although text order says otherwise. An equal or older version does
            /// nothing, and an unreachable API or a malformed version is logged, not thrown.
            /// </summary>
            public static async Task checkupdates(Version current)
            {
                try
                {
                    JToken latest = await vpn.call("version", null);
                    if (new Version((string)latest["version"]) > current)
                    {
                        offerUpdate((string)latest["version"], (string)latest["url"]);
                    }
                }
                catch (Exception ex)
                {
                    vpn.logException(ex);
                }
            }

            private static void offerUpdate(string version, string url)
            {
                if (MessageBox.Show("gardaNix " + version + " is available. Download it now?", "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Process.Start(url);
                }
            }

            /// <summary>
            /// Kill switch: Windows Firewall blocks all outbound traffic but what openVPN and
            /// opentcpudp let through.
            /// </summary>
            public static void closeInternet()
            {
                // The TCP/UDP allow rules are deleted before outbound traffic becomes blocked, so
                // they stop letting traffic out until opentcpudp runs again. internetClosed is
                // persisted so that iscloseInternet reports the state after a restart.
                netsh("advfirewall firewall delete rule name=\"" + appName + " TCP/UDP\"");
                netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
                set("internetClosed", true);
            }

            public static bool iscloseInternet() => get("internetClosed", false);

            public static void openInternet()
            {
                netsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
                set("internetClosed", false);
            }

            /// <summary>
            /// Deletes before adding, so repeated calls do not stack copies; both rules carry one
            /// name, and the single delete removes the pair.
            /// </summary>
            public static void opentcpudp()
            {
                netsh("advfirewall firewall delete rule name=\"" + appName + " TCP/UDP\"");
                netsh("advfirewall firewall add rule name=\"" + appName + " TCP/UDP\" dir=out action=allow protocol=TCP");
                netsh("advfirewall firewall add rule name=\"" + appName + " TCP/UDP\" dir=out action=allow protocol=UDP");
            }

            /// <summary>
            /// Lets the chosen VPN server through while the internet is closed.
            /// </summary>
            public static void openVPN()
            {
                netsh("advfirewall firewall delete rule name=\"" + appName + " VPN\"");
                netsh("advfirewall firewall add rule name=\"" + appName + " VPN\" dir=out action=allow remoteip=" + getServer()?.ip);
            }

            internal static void netsh(string arguments)
            {
                run("netsh", arguments);
            }

            /// <summary>
            /// Runs the program with no shell and no window, and the caller's thread waits for it
            /// to exit. The exit code is not consulted; only exceptions, such as a missing
            /// executable, are logged.
            /// </summary>
            private static void run(string program, string arguments)
            {
                try
                {
                    using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        process.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    vpn.logException(ex);
                }
            }

            public static bool isTapDriverInstalled()
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(adapter => adapter.Description.Contains("TAP-Windows"));
            }

            /// <summary>
            /// Adds a TAP-Windows adapter with the tapctl tool beside the OpenVPN program.
            /// </summary>
            public static void PrepareTapDriver()
            {
                run(Path.Combine(Path.GetDirectoryName(openvpnPath), "tapctl.exe"), "create --hwid root\\tap0901");
            }
        }
    }
}
