using Accesskey.Gui.SupremaBiometricEnrollmentGui;

namespace Accesskey.Utilities
{
    public partial class BiometricEnrollment
    {
        /// <summary>With the session acknowledged, the Suprema enrollment goes on in the scanning page.</summary>
        private void SupremaEnroll()
        {
            SupremaBiometricEnrollmentWindow.GoToPage("/Gui/SupremaBiometricEnrollmentGui/Pages/ScanningPage.xaml");
        }
    }
}
