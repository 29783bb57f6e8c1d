using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using gardaNixApi;
using gardaNixLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gardaNix.Tests
{
    /// <summary>
    /// Starts the API stand-in on a free loopback port and points the library's settings at it,
    /// at the OpenVPN stand-in and at a temporary data folder.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string email = "jane@example.com";
        public const string password = "jane-secret";
        private readonly ApiServer api;

        public StandIns()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so that
            // ApiServer can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            App.Settings.apiUrl = "http://localhost:" + port + "/";
            App.Settings.dataPath = Path.Combine(Path.GetTempPath(), "gardaNix-tests-" + Guid.NewGuid());
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries, one parent folder at a time, until a folder holding
            // stubs/openvpn is found.
            while (!Directory.Exists(Path.Combine(folder, "stubs", "openvpn")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            App.Settings.openvpnPath = Path.Combine(folder, "stubs", "openvpn", "openvpn");
            api = new ApiServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            api.Start();
        }

        /// <summary>
        /// Signs in and saves the account as Login does.
        /// </summary>
        public static async Task signIn()
        {
            Assert.False((await vpn.authenticate(email, password)).error);
            App.Settings.setEmail(email);
            App.Settings.setPassword(password);
            await App.Settings.updateservers();
        }

        public void Dispose()
        {
            // Disconnecting first ends any connection a test left open before the API stops and
            // the data folder, with all it holds, is deleted.
            vpn.disconnect();
            api.Stop();
            Directory.Delete(App.Settings.dataPath, true);
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
