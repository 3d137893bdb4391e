/*
 * Code-behind for the borderless main window: its custom title bar buttons drag, minimize, toggle
 * maximize and close the window, and a MainViewModel becomes its DataContext. Failures while
 * loading markup or building the view model are shown in message boxes instead of being thrown, so
 * the constructor still returns and the window can open. The maximize handler and the StateChanged
 * handler both keep the maximize button's glyph matching the window state. Closing kills yt-dlp
 * processes before shutting the application down.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using JaldeVik.ViewModels;
using JaldeVik.Views;

namespace JaldeVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only MaximizeButton_Click reads or writes this flag, so a state change made another way,
        /// such as minimizing, leaves it as it was.
        /// </summary>
        private bool _isMaximized = false;

        public MainWindow()
        {
            try
            {
                // Capping the size at the work area keeps a maximized window from covering the
                // taskbar.
                this.MaxHeight = SystemParameters.WorkArea.Height;
                this.MaxWidth = SystemParameters.WorkArea.Width;
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Init Error: " + ex.Message + "\n\n" + ex.StackTrace, "XAML Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Kept apart from the first try block so a markup failure still lets the view model be
            // attached, and the other way round.
            try
            {
                this.DataContext = new MainViewModel();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ViewModel Error: " + ex.Message + "\n\n" + ex.StackTrace, "VM Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Both branches keep WindowStyle None; only the resize mode and state differ, and
            // NoResize while maximized removes the resize grip.
            if (_isMaximized)
            {
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.CanResizeWithGrip;
                this.WindowState = WindowState.Normal;
                _isMaximized = false;
                MaximizeButton.Content = "□";
            }
            else
            {
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
                this.WindowState = WindowState.Maximized;
                _isMaximized = true;
                MaximizeButton.Content = "❐";
            }
        }

        /// <summary>
        /// Runs on every state change, including ones not made by the button, so the glyph follows
        /// the real window state.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                MaximizeButton.Content = "❐";
            }
            else
            {
                MaximizeButton.Content = "□";
            }
        }

        /// <summary>
        /// Every process named yt-dlp is killed, not only ones started here. Errors such as an
        /// already exited process are swallowed, each on its own, so the rest are killed and
        /// shutdown always runs.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Kill any running yt-dlp processes
            foreach (var proc in Process.GetProcessesByName("yt-dlp"))
            {
                try
                {
                    proc.Kill();
                }
                catch
                {
                }
            }
            Application.Current.Shutdown();
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            var view = new LicenseView();
            view.ShowDialog();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler opens the Downloads folder under the user profile in Explorer; if that
            // folder does not exist, nothing happens.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(path))
            {
                Process.Start("explorer.exe", path);
            }
        }
    }
}
