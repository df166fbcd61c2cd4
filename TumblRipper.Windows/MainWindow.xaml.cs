/*
 * Hosts the main window that lists the download websites and drives ripping runs over them. On
 * first render it checks for updates through Squirrel and takes a single-instance lock. It then
 * initialises the Controller, applies the free-edition limit, and loads each saved website,
 * building that website's status on a worker thread. Start and the Run One and Consolidate menu
 * items all go through startBlogs. startBlogs runs the chosen websites one after another through
 * Controller.Start, sharing one CancellationTokenSource that stop() cancels. The context-menu
 * handlers act on SelectedWebsites, which is refreshed each time the grid's context menu opens,
 * and they persist changes through MySettings.Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using TumblRipper.Common;
using TumblRipper.Common.lib;
using TumblRipper.PluginInterface;
using TumblRipper.Windows.Views;

namespace TumblRipper.Windows
{
    public partial class MainWindow : MetroWindow

    {
        /// <summary>
        /// View model taken from the window's DataContext in the constructor. If the XAML supplies
        /// a DataContext of another type, this is null and every handler that reads it throws.
        /// </summary>
        private readonly MainWindowMv _view;
        /// <summary>
        /// Replaced on each startBlogs call and cancelled by stop(). It stays null until the first
        /// run starts, and stop() checks for that.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private RipperStatusWindow _ripperStatusWindow;
        /// <summary>
        /// Checked once the window has rendered, after the update check has finished.
        /// </summary>
        private readonly SingleInstanceApplicationLock lck = new SingleInstanceApplicationLock();
        /// <summary>
        /// One status object passed to every Controller.Start call and to each RipperStatusWindow
        /// opened from here.
        /// </summary>
        private readonly RipperStatusObject ripperStatus = new RipperStatusObject();

        public MainWindow()
        {
            InitializeComponent();

            _view = DataContext as MainWindowMv;
        }


        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // The beta setting swaps the update feed before checkForUpdate reads App.UpdateURI, so
            // this line must come first.
            if (MySettings.Instance.AppSettings.UseBeta) App.UpdateURI = App.UpdateURIBeta;

            // The update check runs before the single-instance lock, so a second instance still
            // contacts the update server before it shuts down.
            await checkForUpdate();

            // Only one running instance may hold this lock; any other instance requests shutdown
            // and goes no further.
            if (!lck.TryAcquireExclusiveLock())
            {
                Application.Current.Shutdown();
                return;
            }
            // Effectively unlimited for licensed copies; it is cut to 3 below when no licence is
            // found.
            int maxWebsites = 9999;

            Controller.Init();

            if (!MySettings.Instance.IsLicensed())
            {
                maxWebsites = 3;
                Title += " [ FREE Edition ]";
                // Unlicensed copies have usage reporting forced on, whatever the saved setting is.
                MySettings.Instance.AppSettings.AnonymousUsage = true;
                _view.RegisterButtonVisible = Visibility.Visible;
            }
            else
            {
                Title += " [ Collector's Edition ]";
                _view.RegisterButtonVisible = Visibility.Hidden;
            }

            // Counts only websites that load. A path whose LoadWebsite returns null is skipped
            // without using up a slot.
            var ct = 0;
            foreach (var websitePath in MySettings.Instance.WebsiteFilePaths)
            {
                var obj = MySettings.Instance.LoadWebsite(websitePath);

                if (obj == null)
                   continue;

                // The pre-increment makes the fourth loaded site trip the limit on an unlicensed
                // copy (ct becomes 4, and 4 > 3). The method then returns, so that site and all
                // later paths are not listed.
                if (++ct > maxWebsites)
                {
                    MessageBox.Show("You need to donate to manage more than 3 websites");
                    return;
                }

                _view.Websites.Add(obj);

                // Status loading runs off the UI thread but is awaited, so websites initialise one
                // at a time. A failure only marks that site's DisplayStatus, and loading continues
                // with the next path.
                await Task.Factory.StartNew(() =>
                {
                    try
                    {
                        obj.InitStatusObject();
                    }
                    catch (Exception)
                    {
                        obj.Status.DisplayStatus = "Error reading previous Status";
                    }
                });
            }
        }


        /// <summary>
        /// Any failure, including an unreachable server, is shown in a message box and does not
        /// stop startup.
        /// </summary>
        private async Task checkForUpdate()
        {
            try
            {
                var updateFound = false;

                using (var mgr = new Squirrel.UpdateManager(App.UpdateURI))

                {
                    // Registers Squirrel's install hooks: a shortcut is created on first install
                    // and on update, and removed on uninstall. The obsolete-version callback is
                    // left null.
                    Squirrel.SquirrelAwareApp.HandleEvents(

                        v => { mgr.CreateShortcutForThisExe(); },

                        v => { mgr.CreateShortcutForThisExe(); },

                        null, v => { mgr.RemoveShortcutForThisExe(); });


                    var updateInfo = await mgr.CheckForUpdate(true);


                    // An update counts as found when at least one release is pending. Nothing is
                    // downloaded or applied here; only UpdateFoundWindow is shown.
                    if (updateInfo.ReleasesToApply.Count > 0) updateFound = true;
                }

                if (updateFound)
                {
                    var w = new UpdateFoundWindow();
                    w.Show();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error contacting update server : " + e.Message);
            }
        }


        private void btnExitClick(object sender, RoutedEventArgs e)
        {
            stop();

            exit();
        }

        private void btnAddWebsiteClick(object sender, RoutedEventArgs e)
        {
            // Same three-site limit as at startup: with 3 sites already listed, an unlicensed copy
            // is refused a fourth before the dialog opens.
            if (!MySettings.Instance.IsLicensed() && MainWindowMv.Instance.Websites.Count >= 3)
            {
                MessageBox.Show("You need to donate to manage more than 3 websites");
                return;
            }
            var w = new AddWebsitePlugins();

            w.ShowDialog();
        }


        private void btnSettingsClick(object sender, RoutedEventArgs e)
        {
            var w = new Settings();
            w.Show();
        }


        /// <summary>
        /// Each call creates a new window and overwrites the field, so several status windows can
        /// be open at once, all given the same ripperStatus.
        /// </summary>
        private void openRipperStatusWindow()
        {
            try
            {
                _ripperStatusWindow = new RipperStatusWindow(ripperStatus);
                _ripperStatusWindow.Show();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Error Opening Window");
            }
        }


        /// <summary>
        /// Runs the given websites strictly in sequence. Cancellation is checked between websites,
        /// so after a stop request the current site sees the token and the remaining sites are
        /// skipped.
        /// </summary>
        private async Task startBlogs(IEnumerable<Website> websites)


        {
            _view.displayStart();

            // A fresh token source per run keeps an earlier cancellation from carrying into a new
            // run.
            _cancellationToken = new CancellationTokenSource();


            foreach (var s in websites)

            {
                if (_cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // LastRun is stamped and the website file saved only when Controller.Start
                    // returns without throwing. A site that throws is left unsaved and the loop
                    // moves on.
                    await Controller.Start(s, _cancellationToken.Token, new UserInterfaceTrigger(), ripperStatus);
                    s.LastRun = DateTime.Now;
                    MySettings.Instance.SaveWebsite(s);
                }
                catch (Exception e)
                {
                }
            }

            // Restores the idle display. MainWindow_OnClosing reads the start button's visibility
            // to decide whether closing is allowed.
            _view.displayStop();
        }


        public void exit()
        {
            Application.Current.Shutdown();
        }


        private async void btnStart(object sender, RoutedEventArgs e)
        {
            // Only enabled rows are run, in the grid's current item order.
            var sites = DataGridWebsites.Items.Cast<Website>().Where(a => a.Enabled).ToList();

            await startBlogs(sites);
        }


        /// <summary>
        /// Returns early when no run has begun or cancellation was already requested. Repeated
        /// clicks and the exit path therefore call displayStopping only once per run.
        /// </summary>
        private void stop()
        {
            if (_cancellationToken == null) return;

            if (_cancellationToken.IsCancellationRequested) return;

            _view.displayStopping();
            try
            {
                _cancellationToken.Cancel();
            }
            catch (Exception e)
            {
            }
        }

        private async void btnStop(object sender, RoutedEventArgs e)
        {
            stop();
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            // Closing the window cancels any run before the application shuts down.
            stop();

            exit();
        }

        private async void MenuDeleteClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;

            // The count comes from SelectedWebsites, captured when the context menu opened.
            var count = _view.SelectedWebsites.Count;

            var dictionary = new ResourceDictionary();
            // Gives the MahApps dialog the Material Design dialog theme through a custom resource
            // dictionary.
            dictionary.Source =
                new Uri("pack://application:,,,/MaterialDesignThemes.MahApps;component/Themes/MaterialDesignTheme.MahApps.Dialogs.xaml");
            var settings = new MetroDialogSettings();
            settings.CustomResourceDictionary = dictionary;

            var result = await this.ShowMessageAsync($"Delete {count} Entries",
                $"This will remove {count} entries. \r\nBut no files will be deleted.", MessageDialogStyle.AffirmativeAndNegative, settings);
            if (result != MessageDialogResult.Affirmative) return;

            // Removes each entry only from settings and from the list. The downloaded files in
            // each LocalDir stay in place, as the dialog text says.
            foreach (var w in _view.SelectedWebsites)
            {
                MySettings.Instance.RemoveWebsite(w);
                _view.Websites.Remove(w);
            }
        }

        private void MenuOpenFolderClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;

            try
            {
                // Passing a folder path to Process.Start opens it in the Windows shell's file
                // browser.
                Process.Start(_view.SelectedWebsite.LocalDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening folder : " + ex.Message);
            }
        }

        private void MenuEditClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;

            // Opens the add dialog in edit mode for the single SelectedWebsite, not for the whole
            // multi-selection.
            var w = new AddWebsitePlugins(_view.SelectedWebsite);
            w.ShowDialog();
        }

        private void btnAboutClick(object sender, RoutedEventArgs e)
        {
            var w = new AboutWindow();
            w.ShowDialog();
        }

        private void MenuEnableClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;

            // Every selected site is flagged and saved at once; EnableDisableMenu then refreshes
            // the menu state.
            foreach (var w in _view.SelectedWebsites)
            {
                w.Enabled = true;
                MySettings.Instance.SaveWebsite(w);
            }

            _view.EnableDisableMenu();
        }

        private void MenuDisableClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;

            foreach (var w in _view.SelectedWebsites)
            {
                w.Enabled = false;
                MySettings.Instance.SaveWebsite(w);
            }

            _view.EnableDisableMenu();
        }


        private async void MenuConsolidateClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;

            var answer = MessageBox.Show(
                "This will completely re-index the blog and download missing media (skipping existing files)",
                "Consolidate Missing Media ?", MessageBoxButton.YesNo);

            if (answer != MessageBoxResult.Yes)
                return;

            var l = new List<Website>();

            foreach (var w in _view.SelectedWebsites)
            {
                // Deleting the history, failed and pending files makes the following run re-index
                // each site from scratch. Per the prompt text, existing media files are then
                // skipped.
                if (File.Exists(w.HistoryFilePath))
                    File.Delete(w.HistoryFilePath);

                if (File.Exists(w.FailedFilePath))
                    File.Delete(w.FailedFilePath);

                if (File.Exists(w.PendingFilePath))
                    File.Delete(w.PendingFilePath);

                l.Add(w);
            }

            await startBlogs(l);
        }

        private async void MenuRunOneClick(object sender, RoutedEventArgs e)
        {
            var l = new List<Website>();
            // Runs the selection regardless of each site's Enabled flag, unlike btnStart.
            l.AddRange(_view.SelectedWebsites);

            await startBlogs(l);
        }


        private void MenuOpenBrowserClick(object sender, RoutedEventArgs e)
        {
            if (_view.SelectedWebsite == null)
                return;


            try
            {
                Process.Start("http://" + _view.SelectedWebsite.Url);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening website : " + ex.Message);
            }
        }

        private void btnImportWebsites(object sender, RoutedEventArgs e)
        {
            var w = new ImportWindow();
            w.UserInterfaceTrigger = new UserInterfaceTrigger();
            // Only a dialog result of true imports anything; cancelling or closing leaves the
            // settings untouched.
            if (w.ShowDialog() == true)
            {
                var l = w.Websites;

                if (l == null)
                {
                    MessageBox.Show("Found nothing to import. Maybe an error ?");
                    return;
                }

                var skipped = 0;
                var imported = 0;

                // A duplicate is detected by finding the site's LocalDir among the stored website
                // file paths.
                foreach (var webs in l)

                    if (MySettings.Instance.WebsiteFilePaths.Contains(webs.LocalDir))
                        skipped++;
                    else
                    {
                        imported++;

                        // On reaching the free limit, the paths added so far are saved before
                        // returning, so the sites imported up to that point persist.
                        if (!MySettings.Instance.IsLicensed() && MainWindowMv.Instance.Websites.Count >= 3)
                        {
                            MySettings.Instance.SaveWebsites();
                            MessageBox.Show("You need to donate to manage more than 3 websites");
                            return;
                        }

                        MySettings.Instance.WebsiteFilePaths.Add(webs.LocalDir);
                        MainWindowMv.Instance.Websites.Add(webs);
                        webs.InitStatusObject();

                        AnonymousUsageStats.ImportEntry(webs.PluginInName, webs.Url);
                    }

                // The path list is saved once after the loop rather than once per site.
                MySettings.Instance.SaveWebsites();

                MessageBox.Show($"Imported {imported} blogs and skipped {skipped} duplicate entries");
            }
        }

        private void MenuViewErrors(object sender, RoutedEventArgs e)
        {
            try
            {
                var w = new ViewErrorsWindow(_view.SelectedWebsite);
                w.ShowDialog();

                // The status is rebuilt after the errors window closes.
                _view.SelectedWebsite.InitStatusObject();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Opening Window");
            }
        }

        private void MainWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is allowed only while the start button is visible; otherwise it is cancelled
            // with a prompt to stop transfers first.
            if (_view.IsButtonStartVisible == Visibility.Visible) return;

            MessageBox.Show("Please stop all transfers before closing");

            e.Cancel = true;
        }

        private void FrameworkElement_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Snapshots the grid selection each time the context menu opens. The menu handlers
            // work from this list rather than reading the grid directly.
            _view.SelectedWebsites = DataGridWebsites.SelectedItems.Cast<Website>().ToList();
            _view.SelectedWebsitesCount = _view.SelectedWebsites.Count;
        }

        private void btnHelp(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("http://help.example/tumblripper/3/docs/");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening website : " + ex.Message);
            }
        }

        private void btnRipperStatus(object sender, RoutedEventArgs e)
        {
            openRipperStatusWindow();
        }
    }
}
