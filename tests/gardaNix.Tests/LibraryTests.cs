using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DotRas;
using gardaNixLibrary;
using gardaNixLibrary.Responses;
using welsaTor;
using Xunit;

namespace gardaNix.Tests
{
    [Collection("stand-ins")]
    public class AccountTests
    {
        [Fact]
        public async Task SignIn_AcceptsTheAccount_ThenRefusesAWrongPassword()
        {
            // authenticate is called directly, so nothing is saved to the settings, unlike
            // StandIns.signIn.
            LoginResponse good = await vpn.authenticate(StandIns.email, StandIns.password);
            Assert.False(good.error);
            Assert.Equal("Doe", good.userinfo.lastname);
            Assert.Equal("gardaNix Premium", good.product.productName);

            // A wrong password must come back as a response with error set, not as an exception.
            LoginResponse wrong = await vpn.authenticate(StandIns.email, "not-her-password");
            Assert.True(wrong.error);
            Assert.Contains("Invalid Credentials", wrong.message);
        }

        [Fact]
        public async Task ApiUnreachable_SignInFailsWithoutInvalidCredentials_AndKeepsTheServers()
        {
            await StandIns.signIn();
            string saved = App.Settings.apiUrl;
            // No listener is expected on loopback port 1, so the request fails to connect instead
            // of getting an answer.
            App.Settings.apiUrl = "http://localhost:1/";
            try
            {
                LoginResponse offline = await vpn.authenticate(StandIns.email, StandIns.password);
                Assert.True(offline.error);
                // A network failure must be told apart from rejected credentials, so the message
                // must not be the one the API gives for a bad login.
                Assert.DoesNotContain("Invalid Credentials", offline.message);
                // With the API unreachable, updateservers must keep the 20 servers that signIn
                // fetched rather than empty the list.
                await App.Settings.updateservers();
                Assert.Equal(20, App.Settings.getServers().Length);
            }
            finally
            {
                // Restored in finally so that later tests in the shared collection still reach the
                // API server.
                App.Settings.apiUrl = saved;
            }
        }

        [Fact]
        public void ShortName_IsTheInitialsOfEachWord()
        {
            // The double space and lower-case words check that empty pieces give no letter and
            // that each initial is upper-cased: "jane  van Doe" gives J, V, D.
            App.Settings.setName("jane  van Doe");
            Assert.Equal("JVD", App.Settings.getShortName());
        }

        [Fact]
        public void Setting_IsReadBackFromDisk_UnderDataPath()
        {
            App.Settings.setredialAutomatically(true);
            App.Settings.setProtocol("PPTP");
            string saved = App.Settings.dataPath;
            // Settings are read from disk under dataPath on each get: an empty subfolder must
            // yield the defaults (false, IKEV2), and switching back must yield the saved values
            // again.
            App.Settings.dataPath = Path.Combine(saved, "elsewhere");
            Assert.False(App.Settings.getredialAutomatically());
            Assert.Equal("IKEV2", App.Settings.defaultProtocol);
            App.Settings.dataPath = saved;
            Assert.True(App.Settings.getredialAutomatically());
            Assert.Equal("PPTP", App.Settings.defaultProtocol);
        }

        [Fact]
        public void KillSwitch_KeepsItsStateAndLogs_WhenTheFirewallCannotBeReached()
        {
            // The netsh firewall commands are expected to fail on a test machine; the flag must
            // still follow each call, and the failure must be written to error.log under dataPath.
            App.Settings.closeInternet();
            Assert.True(App.Settings.iscloseInternet());
            App.Settings.openInternet();
            Assert.False(App.Settings.iscloseInternet());
            Assert.Contains("netsh", File.ReadAllText(Path.Combine(App.Settings.dataPath, "error.log")));
        }
    }

    [Collection("stand-ins")]
    public class ServerTests
    {
        [Fact]
        public async Task ServerList_OfOneProtocol_AndTheChosenServer()
        {
            await StandIns.signIn();
            Server[] l2tp = App.Settings.getServers("L2TP");
            Assert.Equal(4, l2tp.Length);
            Assert.All(l2tp, server => Assert.Equal("L2TP", server.protocol));
            Assert.Equal(20, App.Settings.getServers().Length);

            // firstServer is expected to return the first server of the filtered list, with its
            // ipsec value taken from the data file.
            App.Settings.setServer(App.Settings.firstServer("L2TP"));
            Assert.Equal(l2tp[0].id, App.Settings.getServer().id);
            Assert.Equal("us-shared-key", App.Settings.getServer().ipsec);
        }

        [Fact]
        public async Task Favourite_IsKeptAcrossAFreshFetch()
        {
            await StandIns.signIn();
            Server server = App.Settings.getServers("UDP").Last();
            server.is_favourited = true;
            await vpn.favserver(server);
            // Emptying the local list means only the API's stored favourite can mark the server
            // again after the refetch.
            App.Settings.setServers(new Server[0]);

            await App.Settings.updateservers();
            Assert.Equal(new[] { server.id }, App.Settings.getServers().Where(s => s.is_favourited).Select(s => s.id));
        }

        [Fact]
        public async Task SmartConnect_PicksTheNearestServerOfTheProtocol()
        {
            await StandIns.signIn();
            App.Settings.setProtocol("TCP");
            // smartserver must keep to the protocol set above and pick the server nearest the
            // caller's location, which the data file is taken to put in Berlin, so Frankfurt is
            // expected.
            Server nearest = await App.Settings.smartserver();
            Assert.Equal("Frankfurt", nearest.city);
            Assert.Equal("TCP", nearest.protocol);
        }

        [Fact]
        public async Task Location_IsTheCityAndCountryOfTheCallersIP()
        {
            // The API answers /ip from the caller's loopback address, matched by prefix against
            // the data file's locations.
            Assert.Equal("Berlin, Germany", await App.Settings.getCurrentLocation(true));
        }
    }

    [Collection("stand-ins")]
    public class ConnectionTests
    {
        [Fact]
        public async Task Ras_ConnectThenDisconnect_RaisesTheWatchersEvents()
        {
            await StandIns.signIn();
            App.Settings.setProtocol("IKEV2");
            App.Settings.setServer(App.Settings.getServers("IKEV2")[2]);
            List<string> events = new List<string>();
            EventHandler<RasConnectionEventArgs> connected = (sender, e) => events.Add("connected " + e.Connection.EntryName);
            EventHandler<RasConnectionEventArgs> disconnected = (sender, e) => events.Add("disconnected " + e.Connection.EntryName);
            vpn.watcher.Connected += connected;
            vpn.watcher.Disconnected += disconnected;
            // The DotRas classes skip watchers whose EnableRaisingEvents is false, so it must be
            // set before dialling.
            vpn.watcher.EnableRaisingEvents = true;
            try
            {
                vpn.connect(null);
                Assert.True(vpn.isConnected());
                App.Settings.setconnectedServerIP(App.Settings.getServer().ip);
                Assert.Equal("Amsterdam", vpn.getConnectedServer().city);

                vpn.disconnect();
                Assert.False(vpn.isConnected());
                // Both events carry the entry name gardaNix, whichever server was chosen.
                Assert.Equal(new[] { "connected gardaNix", "disconnected gardaNix" }, events);
            }
            finally
            {
                // vpn.watcher is static, so these handlers are removed; otherwise later connects
                // in other tests would still add to this list.
                vpn.watcher.Connected -= connected;
                vpn.watcher.Disconnected -= disconnected;
            }
        }

        [Fact]
        public async Task OpenVpn_ConnectsThroughTheProgram_AndStopsIt()
        {
            await StandIns.signIn();
            App.Settings.setProtocol("UDP");
            App.Settings.setServer(App.Settings.firstServer("UDP"));
            // The OpenVPN connection comes up asynchronously, so the loop below polls at most 50
            // times at 100 ms, about 5 seconds.
            vpn.connect((sender, e) => { });
            Assert.True(vpn.OpenVpnLogs.IsEnabled);
            for (int i = 0; i < 50 && !vpn.isConnected(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(vpn.isConnected());

            vpn.disconnect();
            Assert.False(vpn.isConnected());
            Assert.False(vpn.OpenVpnLogs.IsEnabled);
        }
    }

    /// <summary>
    /// Not in the collection, since it only sets Server.flag and needs neither the API nor the
    /// settings.
    /// </summary>
    public class ServerRuleTests
    {
        [Fact]
        public void Flag_RewritesBothRemotePrefixesToTheAssets_AndLeavesOthers()
        {
            // Both remote prefixes are rewritten to the pack path keeping the file name (de.png),
            // while a URL from any other host is left as given.
            Assert.Equal("/gardaNix;component/Assets/flags/de.png", new Server { flag = "https://flags-host.example/flags/de.png" }.flag);
            Assert.Equal("/gardaNix;component/Assets/flags/us.png", new Server { flag = "https://b1.flags-host.example/flags/us.png" }.flag);
            Assert.Equal("https://other.example/flags/jp.png", new Server { flag = "https://other.example/flags/jp.png" }.flag);
        }
    }
}
