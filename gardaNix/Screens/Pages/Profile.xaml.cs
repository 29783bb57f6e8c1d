/*
 * Fills the name, email and package labels from gardaNixLibrary.App.Settings once, when the page
 * is constructed.
 */
using System.Windows.Controls;
using gardaNix;
using welsaTor;

namespace gardaNix.Screens.Pages
{
    /// <summary>
    /// Interaction logic for profile.xaml
    /// </summary>
    public partial class Profile : Page
    {
        public Profile()
        {
            InitializeComponent();
            name.Content = gardaNixLibrary.App.Settings.getName();
            email.Content = gardaNixLibrary.App.Settings.getEmail();
            package.Content = gardaNixLibrary.App.Settings.getProduct().productName;

        }
    }
}
