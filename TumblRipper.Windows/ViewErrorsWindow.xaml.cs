/*
 * Lists the failed downloads of one website and lets the user open, retry or delete selected
 * entries. The Website constructor builds and initialises a Ripper for it, whose FailedPosts list
 * feeds the grid through updateList, and each grid selection change is copied into the view model.
 * A retry downloads each selected entry again into the website's folder and removes the ones that
 * succeed; pressing Close or closing the window stops the loop and saves the failed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TumblRipper.Common;
using TumblRipper.PluginInterface;
using TumblRipper.Windows.Views;
using MahApps.Metro.Controls;

namespace TumblRipper.Windows
{
    /// <summary>
    ///     Interaction logic for ViewErrorsWindow.xaml
    /// </summary>
    public partial class ViewErrorsWindow
    {
        private ViewErrorsWindowVM View { get; set; }
        private Website MyWebsite { get; set; }
        private Ripper MyRipper { get; set; }
        /// <summary>
        /// Used by XAML; without the Website constructor MyRipper and View stay null and the
        /// handlers cannot run.
        /// </summary>
        public ViewErrorsWindow()
        {
            InitializeComponent();
        }

        private bool Running { get; set; }
        public ViewErrorsWindow(Website w):this()
        {
            MyWebsite = w;
            MyRipper = new Ripper(MyWebsite);
            MyRipper.Init();
            View = (DataContext as ViewErrorsWindowVM);
            updateList();
        }

        private void updateList()
        {
            // Rebuilds the list from the ripper each time, so it mirrors FailedPosts after a retry
            // or delete.
            View.FailedDownloads.Clear();

            foreach (var f in MyRipper.FailedPosts)
                View.FailedDownloads.Add(f);
        }

        private void BtnOpenInBrowserclick(object sender, RoutedEventArgs e)
        {
            var i = View.SelectedFailedDownloads.Count();
            // Asks for confirmation only when more than one browser window would open.
            if (i > 1)
                if (MessageBox.Show($"This will open {i} browser windows !", "Are you sure ?", MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                    return;

            foreach (var d in View.SelectedFailedDownloads) System.Diagnostics.Process.Start(d.Url);
        }

        private async void btnRetryClick(object sender, RoutedEventArgs e)
        {
            Running = true;
            var i = View.SelectedFailedDownloads.Count();

            // The found-posts queue is set aside and emptied for the retries, then restored
            // afterwards.
            var back = new Queue<IFileToDownload>(MyRipper.PostsFound);
            MyRipper.PostsFound.Clear();
            // A copy is taken because updateList clears the grid during the loop, which changes
            // the selection.
            var selected = View.SelectedFailedDownloads.ToList();

            foreach (var f in selected)
            {
                var status = await MyRipper.Downloader.DownloadFileAsync(f, MyWebsite.LocalDir);
                f.ErrorCode = status;
                if (status == FileToDownloadStatusCodes.OK) MyRipper.FailedPosts.Remove(f);
                updateList();
                // Closing the window clears Running, which stops the retries after the current
                // download.
                if (!Running)
                    break;
            }
            MyRipper.PostsFound = back;
            Running = false;
        }

        private void btnDeleteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var i = View.SelectedFailedDownloads.Count();
                if (i == 0)
                    return;

                if (MessageBox.Show($"This will delete {i} entries !", "Are you sure ?", MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                    return;

                // Copied before removing entries, because the removals change the selection being
                // enumerated.
                var selected = View.SelectedFailedDownloads.ToList();
                foreach (var f in selected) MyRipper.FailedPosts.Remove(f);

                updateList();
            }
            catch (Exception)
            {
                MessageBox.Show("Error deleting");
            }
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var gd = sender as DataGrid;
            // Stores a lazy cast over SelectedItems, so counting and enumeration see the grid's
            // selection at the moment they run.
            View.SelectedFailedDownloads = gd.SelectedItems.Cast<IFileToDownloadFailed>();
        }
        private void btnClose(object sender, RoutedEventArgs e)
        {
            Running = false;
            MyRipper.SaveFailed();
            this.Close();
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            // Closing the window by any means also stops a running retry and saves the failed
            // list.
            Running = false;
            MyRipper.SaveFailed();
        }
    }
}
