/*
 * Shows a small notice window in the bottom-right corner of the desktop work area. The message
 * text is set right after the XAML loads. A five-second timer then closes the window unless the
 * close button does so first. Both closing paths stop the timer, so a stopped window never
 * receives another tick.
 */
namespace gardaNix.Screens {
    
    
    /// <summary>
    /// toast
    /// </summary>
    public class toast : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {

        /// <summary>
        /// Created in the constructor and stopped by whichever closing path runs first.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;

        internal System.Windows.Controls.Image imgaboutactive;
        internal System.Windows.Controls.TextBlock message;
        internal System.Windows.Controls.Button btnClose;
        internal System.Windows.Controls.Image imgClose;

        public toast(string Message)
        {
            InitializeComponent();
            message.Text = Message;

            timer = new System.Windows.Threading.DispatcherTimer();
            // Ticks once after five seconds; Timer_Tick stops it, so it does not fire again.
            timer.Interval = System.TimeSpan.FromSeconds(5);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick(object sender, System.EventArgs e) {
            timer.Stop();
            this.Close();
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e){
            timer.Stop();
            this.Close();
        }

        /// <summary>
        /// WorkArea leaves out the taskbar. For example, with a work area whose right edge is at
        /// 1920 and bottom at 1040, a 300 by 100 window lands at Left 1620 and Top 940.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e){
            var desktopWorkingArea = System.Windows.SystemParameters.WorkArea;
            this.Left = desktopWorkingArea.Right - this.Width;
            this.Top = desktopWorkingArea.Bottom - this.Height;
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
            System.Uri resourceLocater = new System.Uri("/gardaNix;component/screens/toast.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Screens\toast.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Wires the Loaded handler to the window and binds the message text block and the
            // close button by their XAML ids.
            switch (connectionId)
            {
            case 1:
            
            #line 10 "..\..\..\..\Screens\toast.xaml"
            ((gardaNix.Screens.toast)(target)).Loaded += new System.Windows.RoutedEventHandler(this.Window_Loaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this.imgaboutactive = ((System.Windows.Controls.Image)(target));
            return;
            case 3:
            this.message = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 4:
            this.btnClose = ((System.Windows.Controls.Button)(target));
            
            #line 65 "..\..\..\..\Screens\toast.xaml"
            this.btnClose.Click += new System.Windows.RoutedEventHandler(this.btnClose_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            this.imgClose = ((System.Windows.Controls.Image)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
