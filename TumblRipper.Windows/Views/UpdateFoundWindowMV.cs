/*
 * Holds the update window's bindable state: the current and latest version text, whether updating
 * is allowed, and whether the buttons or the progress bar show. UpdateEnabled starts false.
 */
using System.Windows;
using TumblRipper.Common;

namespace TumblRipper.Windows.Views
{
    public class UpdateFoundWindowMV : NotifyingObject
    {
        private string _currentVersion;
        private string _latestVersion;
        private bool _updateEnabled;
        private Visibility _showButtons = Visibility.Visible;
        /// <summary>
        /// Left at the enum default, which is Visibility.Visible, since Visible is its zero value.
        /// </summary>
        private Visibility _showProgressBar;

        public string CurrentVersion { get => _currentVersion; set => Set(ref _currentVersion, value); }
        public string LatestVersion { get => _latestVersion; set => Set(ref _latestVersion, value); }

        /// <summary>
        /// Off until the check has finished, and while the update runs.
        /// </summary>
        public bool UpdateEnabled { get => _updateEnabled; set => Set(ref _updateEnabled, value); }
        public Visibility ShowButtons { get => _showButtons; set => Set(ref _showButtons, value); }
        public Visibility ShowProgressBar { get => _showProgressBar; set => Set(ref _showProgressBar, value); }
    }
}
