/*
 * Drives the sign-in window. Clicking login checks connectivity, shows a loading overlay, reads
 * the password from whichever box is visible, and awaits authentication. On success it stores the
 * credentials and user details, opens the main screen and closes itself. Any failure goes through
 * notify, which hides the overlay, marks the user logged out and shows a toast. Two mirrored
 * password boxes stay in sync through their change handlers, so the show/hide toggle never loses
 * input. Loading the window calls the settings helpers openInternet and opentcpudp, then checks
 * for updates. The window can be dragged by any area that forwards its mouse-down.
 */
using System.Windows;
using ToastNotifications.Messages;

namespace gardaNix {
    
    
    /// <summary>
    /// Login
    /// </summary>
    public class Login : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {
        
        /// <summary>
        /// Sent together with SendMessage, these values simulate a left-button press on the title
        /// bar, so Windows starts its own window-move loop.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// The window itself, bound through connection id 1 so its Loaded event reaches
        /// Login1_Loaded.
        /// </summary>
        internal Login Login1;
        internal System.Windows.Controls.Button signupbtn;
        internal System.Windows.Controls.TextBox txtBoxEmail;
        internal System.Windows.Controls.Image imgemailactive;
        internal System.Windows.Controls.PasswordBox txtBoxPassword;
        internal System.Windows.Controls.TextBox txtBoxPasswordVisible;
        internal System.Windows.Controls.Image imgpasswordactive;
        internal System.Windows.Controls.Button btnPasswordvisible;
        internal System.Windows.Controls.Image PasswordVisible;
        internal System.Windows.Controls.CheckBox chkBoxRememberMe;
        internal System.Windows.Controls.Button btnforgetpassword;
        internal System.Windows.Controls.Button btnLogin;
        /// <summary>
        /// Overlay shown while a login is in progress; notify hides it again.
        /// </summary>
        internal System.Windows.Controls.Grid loading;

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SendMessage(System.IntPtr hWnd, int Msg, int wParam, int lParam);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern System.IntPtr GetForegroundWindow();

        public Login()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the running assembly's version to the update check; awaited from Login1_Loaded.
        /// </summary>
        private async System.Threading.Tasks.Task checkUpdates()
        {
            await gardaNixLibrary.App.Settings.checkupdates(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Shows the window at once and reports the given message as an error toast, which also
        /// marks the user logged out.
        /// </summary>
        public Login(string AuthUpdateMsg)
        {
            InitializeComponent();
            this.Show();
            notify(AuthUpdateMsg);

        }

        /// <summary>
        /// Created on the first notify call and reused for every later toast.
        /// </summary>
        private ToastNotifications.Notifier notifier;

        private void notify(string Message){
            loading.Visibility = Visibility.Hidden;

            notifier = notifier ?? new ToastNotifications.Notifier(cfg =>
            {
                // Toasts appear at the top centre of this window, 350 pixels down. Each lives 3
                // seconds, and no more than 5 are shown at once.
                cfg.PositionProvider = new ToastNotifications.Position.WindowPositionProvider(
                    parentWindow: this,
                    corner: ToastNotifications.Position.Corner.TopCenter,
                    offsetX: 0,
                    offsetY: 350);

                cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(
                    notificationLifetime: System.TimeSpan.FromSeconds(3),
                    maximumNotificationCount: ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5));
                cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
            });
            // Hovering freezes a toast so it stays while the pointer is over it; the tag carries
            // the email text at the time of the error.
            var options = new ToastNotifications.Core.MessageOptions
            {
                FontSize = 12,
                ShowCloseButton = false,
                Tag = txtBoxEmail.Text,
                FreezeOnMouseEnter = true,
                UnfreezeOnMouseLeave = true
            };
                // Every error shown here resets the logged-in flag, including errors from
                // validation and from the constructor.
                gardaNixLibrary.App.Settings.setLoggedin(false);
                notifier.ShowError(Message, options);
        }
        
        private bool validateEmpty(string text){
            // Returns true for null, "" and text made only of whitespace; for example "   " counts
            // as empty.
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(text)){
                return true;
            }else{
                return false;
            }
        }

        /// <summary>
        /// Returns silently if IsInternetAvailable reports false; the overlay has not been shown
        /// yet at that point.
        /// </summary>
        private async void btnLogin_Click(object sender, System.Windows.RoutedEventArgs e){

            if (!await gardaNixLibrary.vpn.IsInternetAvailable(this))
            {
                return;
            }

            // The overlay is shown before validation; each failure path hides it again through
            // notify, and success closes the window.
            loading.Visibility = System.Windows.Visibility.Visible;

            string Email = txtBoxEmail.Text;
            string Password;
            // The hidden box holds the same text, because the change handlers mirror it, but
            // reading the visible one follows the current mode.
            if (txtBoxPassword.Visibility == Visibility.Visible){
                Password = txtBoxPassword.Password;
            }else{
                Password = txtBoxPasswordVisible.Text;
            }

            if(validateEmpty(Email) || validateEmpty(Password)){
                notify("Email & Password Fields are required");
                return;
            }

            gardaNixLibrary.Responses.LoginResponse login = await gardaNixLibrary.vpn.authenticate(Email, Password);
            if(login.error){
                notify(login.message);
            }else{

                // IsChecked is a nullable bool, so an indeterminate state (null) is not equal to
                // false and is saved as remember = true.
                if(chkBoxRememberMe.IsChecked == false){
                    gardaNixLibrary.App.Settings.setRemember(false);
                }else{
                    gardaNixLibrary.App.Settings.setRemember(true);
                }

                // WriteAllLines creates or overwrites the file with the email on the first line
                // and the password on the second.
                string[] Lines = { Email, Password };
                System.IO.File.WriteAllLines(gardaNixLibrary.App.Settings.openvpnaccPath, Lines);

                gardaNixLibrary.App.Settings.setEmail(Email);
                gardaNixLibrary.App.Settings.setPassword(Password);
                gardaNixLibrary.App.Settings.setLoggedin(true);
                // First and last names are joined with one space, e.g. "Ann" and "Lee" become "Ann
                // Lee".
                gardaNixLibrary.App.Settings.setName(login.userinfo.firstname + " " + login.userinfo.lastname);
                gardaNixLibrary.App.Settings.setProduct(login.product);

                // The flag is set before the main screen is built, so that screen sees it as
                // visible from the start.
                gardaNixLibrary.App.Settings.MainWindowVisible = true;

                Screens.Main main = new Screens.Main();
                main.Show();

                // Closed only after Main is shown, so the application always has an open window
                // during the hand-over.
                this.Close();
            }
        }

        private void btnforgetpassword_Click(object sender, System.Windows.RoutedEventArgs e){
            // Process.Start with a URL hands it to the shell, which opens the default browser.
            System.Diagnostics.Process.Start("https://vpnclient.example/password/reset");
        }

        private void signupbtn_Click(object sender, System.Windows.RoutedEventArgs e){
            System.Diagnostics.Process.Start("https://vpnclient.example/buy-vpn?device=windows");
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e){
            this.WindowState = WindowState.Minimized;
        }

        private void btnHideApp_Click(object sender, RoutedEventArgs e){
            // Hides the window without closing it, so the application keeps running.
            this.Hide();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // The mouse capture WPF took on the press is released so that the native move loop
                // can track the pointer.
                ReleaseCapture();
                // The message goes to the current foreground window, which after a click on this
                // window is normally this window.
                SendMessage(GetForegroundWindow(), WM_NCLBUTTONDOWN, HT_CAPTION, 0);

            }
        }

        private void btnPasswordvisible_Click(object sender, RoutedEventArgs e){
            // The text is copied into the box about to be shown before the visibility swap, and
            // the eye icon changes to match the new mode.
            if (txtBoxPassword.Visibility == Visibility.Visible){
                PasswordVisible.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/gardaNix;component/Assets/password-visible.png", System.UriKind.Relative));
                txtBoxPasswordVisible.Text = txtBoxPassword.Password;
                txtBoxPassword.Visibility = Visibility.Hidden;
                txtBoxPasswordVisible.Visibility = Visibility.Visible;
            }else{
                PasswordVisible.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/gardaNix;component/Assets/password-hidden.png", System.UriKind.Relative));
                txtBoxPassword.Password = txtBoxPasswordVisible.Text;
                txtBoxPassword.Visibility = Visibility.Visible;
                txtBoxPasswordVisible.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The two change handlers feed each other. The loop stops once the TextBox is given the
        /// text it already holds, because an unchanged Text raises no TextChanged.
        /// </summary>
        private void txtBoxPassword_PasswordChanged(object sender, System.Windows.RoutedEventArgs e){
            txtBoxPasswordVisible.Text = txtBoxPassword.Password;
        }

        private void txtBoxPasswordVisible_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e){
            txtBoxPassword.Password = txtBoxPasswordVisible.Text;
        }

        /// <summary>
        /// Calls openInternet and opentcpudp before awaiting the update check.
        /// </summary>
        private async void Login1_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.openInternet();
            gardaNixLibrary.App.Settings.opentcpudp();
            await checkUpdates();
        }

        private bool _contentLoaded;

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
            System.Uri resourceLocater = new System.Uri("/gardaNix;component/screens/login.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Screens\Login.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Maps the ids that the XAML loader assigns to the named fields and attaches event
            // handlers. Id 2 is a grid whose MouseDown starts the window drag.
            switch (connectionId)
            {
            case 1:
            this.Login1 = ((Login)(target));

            #line 11 "..\..\..\..\Screens\Login.xaml"
            this.Login1.Loaded += new System.Windows.RoutedEventHandler(this.Login1_Loaded);

            #line default
            #line hidden
            return;
            case 2:
            
            #line 31 "..\..\..\..\Screens\Login.xaml"
            ((System.Windows.Controls.Grid)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.Window_MouseDown);

            #line default
            #line hidden
            return;
            case 3:
            this.signupbtn = ((System.Windows.Controls.Button)(target));
            
            #line 160 "..\..\..\..\Screens\Login.xaml"
            this.signupbtn.Click += new System.Windows.RoutedEventHandler(this.signupbtn_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            this.txtBoxEmail = ((System.Windows.Controls.TextBox)(target));
            return;
            case 5:
            this.imgemailactive = ((System.Windows.Controls.Image)(target));
            return;
            case 6:
            this.txtBoxPassword = ((System.Windows.Controls.PasswordBox)(target));
            return;
            case 7:
            this.txtBoxPasswordVisible = ((System.Windows.Controls.TextBox)(target));
            return;
            case 8:
            this.imgpasswordactive = ((System.Windows.Controls.Image)(target));
            return;
            case 9:
            this.btnPasswordvisible = ((System.Windows.Controls.Button)(target));
            
            #line 279 "..\..\..\..\Screens\Login.xaml"
            this.btnPasswordvisible.Click += new System.Windows.RoutedEventHandler(this.btnPasswordvisible_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            this.PasswordVisible = ((System.Windows.Controls.Image)(target));
            return;
            case 11:
            this.chkBoxRememberMe = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 12:
            this.btnforgetpassword = ((System.Windows.Controls.Button)(target));
            
            #line 325 "..\..\..\..\Screens\Login.xaml"
            this.btnforgetpassword.Click += new System.Windows.RoutedEventHandler(this.btnforgetpassword_Click);
            
            #line default
            #line hidden
            return;
            case 13:
            this.btnLogin = ((System.Windows.Controls.Button)(target));
            
            #line 336 "..\..\..\..\Screens\Login.xaml"
            this.btnLogin.Click += new System.Windows.RoutedEventHandler(this.btnLogin_Click);
            
            #line default
            #line hidden
            return;
            case 14:
            this.loading = ((System.Windows.Controls.Grid)(target));
            return;
            }
            // Reached only for an id that no case handles.
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
