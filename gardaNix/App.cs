/*
 * Runs the WPF application as a single instance: Main builds the app, loads its XAML, which opens
 * the splash screen, and starts the message loop. A named mutex is requested as the object is
 * built. On activation, an instance that cannot take the mutex writes an empty open.app file and
 * shuts down. Startup starts Bugsnag error reporting. Exit can disconnect the VPN and reset the
 * stored connection state before the base exit runs.
 */
namespace gardaNix {
    
    
    /// <summary>
    /// App
    /// </summary>
    public class App : global::System.Windows.Application {

        private const int SW_SHOWNORMAL = 1;
        private const string MUTEXNAME = "gardaNix.exe";

        /// <summary>
        /// Set by InitializeComponent so that repeated calls do not load the XAML twice.
        /// </summary>
        private bool _contentLoaded;
        
        /// <summary>
        /// _mutex
        /// </summary>
        private readonly System.Threading.Mutex _mutex = new System.Threading.Mutex(true, MUTEXNAME);

        protected override void OnActivated(System.EventArgs e) {
            // A zero timeout tests the mutex without blocking. The owning instance passes because
            // a mutex is reentrant for its owning thread, while a second process gets false and
            // takes the exit path.
            if (!_mutex.WaitOne(System.TimeSpan.Zero))
            {
                // Any failure to delete is swallowed; if the old file survives, OpenOrCreate plus
                // seeking to the end leaves its contents as they were.
                try
                {
                    System.IO.File.Delete(gardaNixLibrary.App.Settings.openAppPath + "\\" + "open.app");
                }
                catch
                {
                }
                System.IO.StreamWriter sw = new System.IO.StreamWriter(new System.IO.FileStream(gardaNixLibrary.App.Settings.openAppPath + "\\" + "open.app", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write));
                sw.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                sw.Write("");
                sw.Flush();
                sw.Close();
                // Shutdown only requests the exit, so the tray icon is still hidden on the next
                // line.
                this.Shutdown();
                Screens.Splash.ni.Visible = false;
                return;
            }

            base.OnActivated(e);
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e) {
            base.OnStartup(e);
            Bugsnag.Clients.WPFClient.Start();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // With disconnect-on-exit off, the VPN and network state are left as they are when the
            // app closes.
            if (gardaNixLibrary.App.Settings.getdisconnectonExit())
            {
                gardaNixLibrary.vpn.unprotectDNSLeak();
                gardaNixLibrary.vpn.disconnect();
                System.Windows.MessageBox.Show("You are disconnected from gardaNix");
                gardaNixLibrary.App.Settings.setconnectedServerIP("");

                // The OpenVPN connected flag is cleared only when the default protocol is one of
                // the configured OpenVPN protocols.
                if (System.Linq.Enumerable.Contains(gardaNixLibrary.App.Settings.openvpnProtocols, gardaNixLibrary.App.Settings.defaultProtocol))
                {
                    gardaNixLibrary.App.Settings.setopenvpnConnected(false);
                }

                gardaNixLibrary.App.Settings.setServerDisconnect();
                gardaNixLibrary.App.Settings.disconnecting = false;
                gardaNixLibrary.vpn.removeEntries(true);

                // With the kill switch on, the openInternet and opentcpudp calls are skipped.
                if (!gardaNixLibrary.App.Settings.getinternetKillSwitch())
                {
                    gardaNixLibrary.App.Settings.openInternet();
                    gardaNixLibrary.App.Settings.opentcpudp();
                }
            }
            base.OnExit(e);
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            
            #line 9 "..\..\..\..\App.xaml"
            this.StartupUri = new System.Uri("Screens/Splash.xaml", System.UriKind.Relative);
            
            #line default
            #line hidden
            System.Uri resourceLocater = new System.Uri("/gardaNix;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.STAThreadAttribute()]
        public static void Main() {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
