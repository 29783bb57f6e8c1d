using System;
using System.Windows;
using System.Windows.Controls;

namespace gardaNix.Screens.Pages
{
    /// <summary>
    /// The menu in Main's NavFrame: it puts the page named by a button's Tag into ContentFrame and
    /// opens the SettingsPanel window with Main as its Owner.
    /// </summary>
    public partial class Menu : Page
    {
        public Menu()
        {
            InitializeComponent();
        }

        private void page_Click(object sender, RoutedEventArgs e)
        {
            ((Main)Window.GetWindow(this)).ContentFrame.Source = new Uri((string)((Button)sender).Tag, UriKind.Relative);
        }

        private void settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsPanel { Owner = Window.GetWindow(this) }.Show();
        }
    }
}
