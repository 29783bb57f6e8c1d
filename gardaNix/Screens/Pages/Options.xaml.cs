/*
 * Lets the user view and change app options: five protocol radio buttons and toggles for redial,
 * autoconnect, launch at startup, kill switch and disconnect on exit. Page_Loaded copies each
 * value from gardaNixLibrary.App.Settings into its control, except launch at startup, which is
 * read from the current user's Run registry key. Each toggle handler writes its value straight
 * back to Settings, and the startup handlers also add or remove the Run value through
 * PlaceInStartup. A protocol change goes through Protocol_Checked, which stores the protocol,
 * resets the server to that protocol's first server, and calls switchProtocol to update the check
 * marks and label colors.
 */
using welsaTor;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using gardaNixLibrary;

namespace gardaNix.Screens.Pages
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : Page
    {
        public Options()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // First throws InvalidOperationException when no open Main window has the Name
            // "Main1", so this page expects that window to be open.
            Main mainWindow = Application.Current.Windows.OfType<Main>().First(w => w.Name.Equals("Main1") == true);
            mainWindow.otherConnect.Visibility = Visibility.Visible;
            mainWindow.homeConnect.Visibility = Visibility.Hidden;
            gardaNixLibrary.App.Settings.getredialAutomatically();
            redialAutomatically.IsChecked = gardaNixLibrary.App.Settings.getredialAutomatically();
            autoconnect.IsChecked = gardaNixLibrary.App.Settings.getautoconnect();
            // Startup state comes from the registry rather than the stored setting, so the box
            // shows whether the Run value exists right now.
            launchStartup.IsChecked = this.isStartup();
            internetKillSwitch.IsChecked = gardaNixLibrary.App.Settings.getinternetKillSwitch();
            disconnectonExit.IsChecked = gardaNixLibrary.App.Settings.getdisconnectonExit();
            // A null or unrecognized defaultProtocol matches no case, so no button is checked and
            // no label is recolored.
            switch (gardaNixLibrary.App.Settings.defaultProtocol)
            {
                case "PPTP":
                    this.switchProtocol(this.PPTP);
                    break;
                case "L2TP":
                    this.switchProtocol(this.L2TP);
                    break;
                case "IKEV2":
                    this.switchProtocol(this.IKEV2);
                    break;
                case "TCP":
                    this.switchProtocol(this.TCP);
                    break;
                case "UDP":
                    this.switchProtocol(this.UDP);
                    break;
            }
            // Both branches set all five buttons, so each load applies the current connection
            // state: locked while vpn.isConnected() is true, free otherwise.
            if (vpn.isConnected())
            {
                IKEV2.IsEnabled = false;
                TCP.IsEnabled = false;
                UDP.IsEnabled = false;
                PPTP.IsEnabled = false;
                L2TP.IsEnabled = false;
            }
            else
            {
                IKEV2.IsEnabled = true;
                TCP.IsEnabled = true;
                UDP.IsEnabled = true;
                PPTP.IsEnabled = true;
                L2TP.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns true only when the Run key opens and holds a value named "gardaNix". Any
        /// exception gives false, including the NullReferenceException when OpenSubKey returns null
        /// for a missing key. PlaceInStartup names its value after the executing assembly, so the
        /// two agree only when that name is "gardaNix".
        /// </summary>
        public bool isStartup()
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (registryKey.GetValue("gardaNix") == null)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All five labels are reset to RGB(0, 175, 133) before the given one turns white. The
        /// reset has to come first, because the chosen label is one of the five and would otherwise
        /// be reset too.
        /// </summary>
        private void colorSelectedProtocol(TextBlock text)
        {
            this.ikevtextblock.Foreground = new SolidColorBrush(Color.FromRgb(0, 175, 133));
            this.pptptextblock.Foreground = new SolidColorBrush(Color.FromRgb(0, 175, 133));
            this.l2tptextblock.Foreground = new SolidColorBrush(Color.FromRgb(0, 175, 133));
            this.udptextblock.Foreground = new SolidColorBrush(Color.FromRgb(0, 175, 133));
            this.tcptextblock.Foreground = new SolidColorBrush(Color.FromRgb(0, 175, 133));
            text.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        }

        /// <summary>
        /// Checks the given button and unchecks the other four, but picks the label to highlight
        /// from Settings.defaultProtocol, not from the argument. Both callers pass the button that
        /// matches the stored protocol, so the two agree. With defaultProtocol "TCP", tcptextblock
        /// turns white. An unknown value leaves the colors unchanged.
        /// </summary>
        private void switchProtocol(RadioButton protocol)
        {
            this.PPTP.IsChecked = false;
            this.L2TP.IsChecked = false;
            this.IKEV2.IsChecked = false;
            this.TCP.IsChecked = false;
            this.UDP.IsChecked = false;
            protocol.IsChecked = true;
            string defaultProtocol = gardaNixLibrary.App.Settings.defaultProtocol;
            if (!(defaultProtocol == "PPTP"))
            {
                if (!(defaultProtocol == "L2TP"))
                {
                    if (defaultProtocol == "IKEV2")
                    {
                        this.colorSelectedProtocol(this.ikevtextblock);
                    }
                    else if (defaultProtocol == "TCP")
                    {
                        this.colorSelectedProtocol(this.tcptextblock);
                    }
                    else if (defaultProtocol == "UDP")
                    {
                        this.colorSelectedProtocol(this.udptextblock);
                    }
                }
                else
                {
                    this.colorSelectedProtocol(this.l2tptextblock);
                }
            }
            else
            {
                this.colorSelectedProtocol(this.pptptextblock);
            }
        }

        /// <summary>
        /// Takes the protocol name from the TextBlock held as the radio button's Content, so the
        /// cast throws if Content is anything else. When that name already equals the stored
        /// protocol, nothing happens. This keeps the IsChecked assignments in switchProtocol, if
        /// they raise this handler, from resetting the server again.
        /// </summary>
        private void Protocol_Checked(object sender, RoutedEventArgs e)
        {
            string text = ((TextBlock)((RadioButton)sender).Content).Text;
            if (gardaNixLibrary.App.Settings.defaultProtocol != text)
            {
                gardaNixLibrary.App.Settings.setProtocol(text);
                // Reads defaultProtocol after setProtocol has saved it, so the server becomes the
                // first server of the new protocol; the order of these two calls matters.
                gardaNixLibrary.App.Settings.setServer(gardaNixLibrary.App.Settings.firstServer(gardaNixLibrary.App.Settings.defaultProtocol));
                string defaultProtocol = gardaNixLibrary.App.Settings.defaultProtocol;
                // The button to check is chosen again from the stored value, not from the sender,
                // so the check marks follow whatever setProtocol saved.
                if (!(defaultProtocol == "PPTP"))
                {
                    if (!(defaultProtocol == "L2TP"))
                    {
                        if (defaultProtocol == "IKEV2")
                        {
                            this.switchProtocol(this.IKEV2);
                        }
                        else if (defaultProtocol == "TCP")
                        {
                            this.switchProtocol(this.TCP);
                        }
                        else if (defaultProtocol == "UDP")
                        {
                            this.switchProtocol(this.UDP);
                        }
                    }
                    else
                    {
                        this.switchProtocol(this.L2TP);
                    }
                }
                else
                {
                    this.switchProtocol(this.PPTP);
                }
            }
        }

        private void launchStartup_Checked(object sender, RoutedEventArgs e)
        {
            // PlaceInStartup drops its own exceptions, so the setting is saved even when the
            // registry write failed.
            this.PlaceInStartup(true);
            gardaNixLibrary.App.Settings.setlaunchStartup(true);
        }

        private void launchStartup_Unchecked(object sender, RoutedEventArgs e)
        {
            this.PlaceInStartup(false);
            gardaNixLibrary.App.Settings.setlaunchStartup(false);
        }

        /// <summary>
        /// The remaining toggle pairs only write the checked state to Settings, with no other
        /// effect on this page.
        /// </summary>
        private void internetKillSwitch_Checked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setinternetKillSwitch(true);
        }

        private void internetKillSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setinternetKillSwitch(false);
        }

        private void redialAutomatically_Checked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setredialAutomatically(true);
        }

        private void redialAutomatically_Unchecked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setredialAutomatically(false);
        }

        private void autoconnect_Checked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setautoconnect(true);
        }

        private void autoconnect_Unchecked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setautoconnect(false);
        }

        private void disconnectonExit_Checked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setdisconnectonExit(true);
        }

        private void disconnectonExit_Unchecked(object sender, RoutedEventArgs e)
        {
            gardaNixLibrary.App.Settings.setdisconnectonExit(false);
        }

        /// <summary>
        /// The value is named after the executing assembly and points at BaseDirectory plus
        /// "gardaNix.exe". With BaseDirectory "C:\App\" the value is "C:\App\gardaNix.exe". All
        /// exceptions are dropped, including DeleteValue's when no value exists.
        /// </summary>
        private void PlaceInStartup(bool isChecked)
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();
                    if (isChecked)
                    {
                        registryKey.SetValue(executingAssembly.GetName().Name, AppDomain.CurrentDomain.BaseDirectory + "gardaNix.exe");
                    }
                    else
                    {
                        registryKey.DeleteValue(executingAssembly.GetName().Name);
                    }
                }
            }
            catch
            {
            }
        }

        private void Protocols_Click(object sender, RoutedEventArgs e)
        {
            vpn.isConnected();
        }
    }
}
