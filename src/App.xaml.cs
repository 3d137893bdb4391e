/*
 * Starts the app by hooking a last-chance error box, then creates, shows and activates the main
 * window, and offers a static helper that opens the license window modally.
 */
using System;
using System.Windows;

namespace JaldeVik
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Set shutdown mode to explicit until the main window is created
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The handler only shows a message and does not keep the process alive; if the
            // exception object is not an Exception, the message ends after the prefix.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                MessageBox.Show("Sorry, an unexpected error occurred: " + (args.ExceptionObject as Exception)?.Message, "System Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            var mainWindow = new MainWindow();
            this.MainWindow = mainWindow;
            
            // Set back to auto shutdown mode when main window appears
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            
            mainWindow.Show();
            // Activate brings the freshly shown window to the foreground.
            mainWindow.Activate();
        }

        public static void ShowLicenseDialog()
        {
            var view = new Views.LicenseView
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            view.ShowDialog();
        }
    }
}
