/*
 * Hosts one navigation frame for the enrollment pages and exposes it through static members, so
 * pages and background code can navigate without holding the window. Arguments must be assigned
 * before the window is built, because the constructor passes it to the BiometricEnrollment it
 * stores in EnrollmentInstance. The Loaded handler then opens the initializing page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Accesskey.Utilities;

namespace Accesskey.Gui.SupremaBiometricEnrollmentGui
{
    public partial class SupremaBiometricEnrollmentWindow : Window
    {
        public static EventHandler PageChangedEventHandler;

        public static string Arguments;
        public static BiometricEnrollment EnrollmentInstance;
        public static string[] SupremaFinalEnrollmentData;
        
        private static SupremaBiometricEnrollmentWindow s_instance;
        public static SupremaBiometricEnrollmentWindow Instance
        {
            get { return s_instance; }
        }
        
        public SupremaBiometricEnrollmentWindow()
        {
            // Stored before InitializeComponent so the static helpers see this window as soon as
            // it exists; a second window would replace the first.
            s_instance = this;
            InitializeComponent();
            EnrollmentInstance = new BiometricEnrollment(Arguments, BiometricEnrollment.BiometricThirdParty.Suprema);
        }

        public static void GoToPage(string pageAddress)
        {
            if (s_instance == null)
                return;
            // Invoke runs the navigation on the UI thread and blocks the caller until it returns,
            // so any thread may call this.
            s_instance.Dispatcher.Invoke(() =>
            {
                Uri destination = new Uri(pageAddress, UriKind.Relative);
                s_instance.MainFrame.Navigate(destination);
            });
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            
        }

        public static void GoBack()
        {
            if (s_instance == null)
                return;
            s_instance.Dispatcher.Invoke(() =>
            {
                if (s_instance.MainFrame.CanGoBack)
                    s_instance.MainFrame.GoBack();
            });
        }

        public static void ClearBackHistory()
        {
            s_instance.Dispatcher.Invoke(() =>
            {
                // Removes entries one at a time until none remain, so the frame cannot return to
                // earlier pages.
                while (s_instance.MainFrame.CanGoBack)
                    s_instance.MainFrame.RemoveBackEntry();
            });
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            GoToPage("/Gui/SupremaBiometricEnrollmentGui/Pages/InitializingPage.xaml");
        }
    }
}
