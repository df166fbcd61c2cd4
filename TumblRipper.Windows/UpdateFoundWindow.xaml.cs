/*
 * Window that checks the update feed named by App.UpdateURI and, on request, installs the update
 * through Squirrel's UpdateManager. The constructor hides the progress bar and starts the check
 * without waiting for it; a successful check fills in the current and latest versions and enables
 * Update. Clicking Update swaps the buttons for the progress bar, runs the update and asks for a
 * restart, or restores the buttons if it fails.
 */
using System;
using TumblRipper.Windows.Views;
using MahApps.Metro.Controls;
using Squirrel;

namespace TumblRipper.Windows
{
    public partial class UpdateFoundWindow
    {
        private readonly UpdateFoundWindowMV _view;

        public UpdateFoundWindow()
        {
            InitializeComponent();
            _view = DataContext as UpdateFoundWindowMV;
            _view.ShowProgressBar = System.Windows.Visibility.Collapsed;
            // Returns at the first await, so the window opens while the check is still running.
            checkForUpdate();
        }

        /// <summary>
        /// This is an async void method, so exceptions must be caught inside it; a failed check
        /// is shown and leaves Update disabled.
        /// </summary>
        public async void checkForUpdate()
        {
            try
            {
                // Each call creates and disposes its own UpdateManager for the configured feed.
                using (var mgr = new UpdateManager(App.UpdateURI))
                {
                    var ui = await mgr.CheckForUpdate();

                    // Each version is shown only when the check returned it; otherwise that field
                    // is left unchanged.
                    if (ui.CurrentlyInstalledVersion != null) _view.CurrentVersion = ui.CurrentlyInstalledVersion.Version.ToString();
                    if (ui.FutureReleaseEntry != null) _view.LatestVersion = ui.FutureReleaseEntry.Version.ToString();

                    ui.FetchReleaseNotes();

                    _view.UpdateEnabled = true;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error contacting update server : \n\n" + ex.Message);
            }
        }

        private async void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _view.ShowButtons = System.Windows.Visibility.Collapsed;
            _view.ShowProgressBar = System.Windows.Visibility.Visible;

            try
            {
                using (var mgr = new UpdateManager(App.UpdateURI))
                {
                    // Update is disabled while updating so it cannot be started twice.
                    _view.UpdateEnabled = false;
                    await mgr.UpdateApp();
                    System.Windows.MessageBox.Show("Update done. Please restart");
                    Close();
                }
            }
            catch (Exception ex)
            {
                // A failed update brings the buttons back, so it can be tried again or closed.
                System.Windows.MessageBox.Show("Error updating : \n\n" + ex.Message);
                _view.ShowProgressBar = System.Windows.Visibility.Collapsed;
                _view.ShowButtons = System.Windows.Visibility.Visible;
                _view.UpdateEnabled = true;
            }
        }

        private void btnCloseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
