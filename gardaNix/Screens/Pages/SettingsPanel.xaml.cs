/*
 * Lets the user choose the VPN protocol from a combo box in a window owned by Main. On load it
 * adds one item per protocol from App.Settings and preselects the default protocol. On a selection
 * change it saves the protocol, then has the Home or Servers page shown in Main's frame reload its
 * server list.
 */
using gardaNixLibrary;
using System;
using System.Linq;
using System.Windows.Controls;

namespace gardaNix.Screens.Pages
{
    using App = gardaNixLibrary.App;

    /// <summary>
    /// Interaction logic for SettingsPanel.xaml
    /// </summary>
    public partial class SettingsPanel
    {
        public SettingsPanel()
        {
            InitializeComponent();
        }

        private void protocolSelection_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            App.Settings.setProtocol(((ComboBoxItem) protocolSelection.SelectedItem).Content.ToString());
            // Owner must be a Main window. The page type is compared by full name, so only Home
            // and Servers refresh at once, and any other page sees the new protocol when it next
            // lists servers.
            if (((Main)Owner).ContentFrame.Content.GetType() == Type.GetType("gardaNix.Screens.Pages.Home")) {
                ((Home)((Main)Owner).ContentFrame.Content).listitems();
            }else if (((Main) Owner).ContentFrame.Content.GetType() == Type.GetType("gardaNix.Screens.Pages.Servers")) {
                ((Servers)((Main)Owner).ContentFrame.Content).listitems();
            }
        }
        

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            ComboBoxItem[] items = new ComboBoxItem[App.Settings.getProtocols().Count()];
            foreach (string protocol in App.Settings.getProtocols())
            {
                items[0] = new ComboBoxItem();
                items[0].Name = protocol;
                items[0].Content = protocol;
                items[0].IsSelected = App.Settings.defaultProtocol == protocol;
                protocolSelection.Items.Add(items[0]);
            }
        }
        
    }
}
