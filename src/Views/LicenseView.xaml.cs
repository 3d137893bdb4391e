/*
 * Window that shows license status from LicenseService: when activated and the stored expiry
 * parses as a date, it prints that expiry and the whole days left in green; when not activated, a
 * red notice. Links in its markup open through the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JaldeVik.Services;

namespace JaldeVik.Views
{
    public partial class LicenseView : Window
    {
        /// <summary>
        /// Nothing in this class assigns it, so it keeps its default of false.
        /// </summary>
        public bool IsActivated { get; private set; }

        public LicenseView()
        {
            InitializeComponent();
            LoadLicenseInfo();
        }

        private void LoadLicenseInfo()
        {
            if (LicenseService.IsActivated())
            {
                var expiryStr = LicenseService.GetExpiryDate();
                // An activated license whose expiry text does not parse leaves the info text as
                // the markup set it.
                if (System.DateTime.TryParse(expiryStr, out var expiry))
                {
                    // Days truncates toward zero, so 1.9 days left shows 1, and a date already
                    // past gives a negative value that is clamped to 0.
                    int daysRemaining = (expiry - System.DateTime.Now).Days;
                    if (daysRemaining < 0) daysRemaining = 0;
                    LicenseInfoText.Text = $"Expiry Date: {expiryStr}\nRemaining: {daysRemaining} Days";
                    LicenseInfoText.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94)); // Green
                }
            }
            else
            {
                LicenseInfoText.Text = "Status: Not Activated";
                LicenseInfoText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
