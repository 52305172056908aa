/*
 * Last page of the enrollment flow: it only loads its XAML, and its button handler shuts down the
 * whole application.
 */
using System.Windows;
using System.Windows.Controls;

namespace Accesskey.Gui.SupremaBiometricEnrollmentGui.Pages
{
    public partial class SuccessPage : Page
    {
        public SuccessPage()
        {
            InitializeComponent();
        }

        ~SuccessPage()
        {
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {

        }

        private void GoToPanelButtonClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
