/*
 * Holds the main window's bindable state: the site list, the current and context-menu selections,
 * and the Start, Stop and Register buttons. The menu's Enable and Disable entries are computed
 * from SelectedWebsites and have no field of their own, so they refresh only when
 * EnableDisableMenu raises their change events. The three display methods move the buttons through
 * a run: displayStart when ripping begins, displayStopping while a stop is pending, displayStop
 * when it is over.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TumblRipper.Common;

namespace TumblRipper.Windows.Views
{
    /// <summary>
    /// View model of the main window: the listed sites, the selection and the buttons' state. The
    /// one made by MainWindow.xaml is Instance.
    /// </summary>
    public class MainWindowMv : NotifyingObject
    {
        private Website _selectedWebsite;
        private List<Website> _selectedWebsites = new List<Website>();
        private int _selectedWebsitesCount;
        private Visibility _registerButtonVisible = Visibility.Hidden;
        private Visibility _isButtonStartVisible = Visibility.Visible;
        private bool _isButtonStopEnabled = true;

        /// <summary>
        /// Each constructed MainWindowMv overwrites this, so it points to the most recent one.
        /// </summary>
        public static MainWindowMv Instance { get; private set; }

        public MainWindowMv()
        {
            Instance = this;
        }

        public ObservableCollection<Website> Websites { get; } = new ObservableCollection<Website>();

        public Website SelectedWebsite { get => _selectedWebsite; set => Set(ref _selectedWebsite, value); }

        /// <summary>
        /// The selection when the context menu opened.
        /// </summary>
        public List<Website> SelectedWebsites
        {
            get => _selectedWebsites;
            set
            {
                Set(ref _selectedWebsites, value);
                // Set notifies only SelectedWebsites; this refreshes the two computed menu entries
                // that depend on it.
                EnableDisableMenu();
            }
        }

        public int SelectedWebsitesCount { get => _selectedWebsitesCount; set => Set(ref _selectedWebsitesCount, value); }
        public Visibility RegisterButtonVisible { get => _registerButtonVisible; set => Set(ref _registerButtonVisible, value); }
        public Visibility IsButtonStartVisible { get => _isButtonStartVisible; set => Set(ref _isButtonStartVisible, value); }
        public bool IsButtonStopEnabled { get => _isButtonStopEnabled; set => Set(ref _isButtonStopEnabled, value); }

        /// <summary>
        /// For a selection of one enabled and one disabled site both entries show; for an empty
        /// selection both are collapsed.
        /// </summary>
        public Visibility EnableMenuVisible => SelectedWebsites.Any(w => !w.Enabled) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DisableMenuVisible => SelectedWebsites.Any(w => w.Enabled) ? Visibility.Visible : Visibility.Collapsed;

        public void displayStart()
        {
            IsButtonStartVisible = Visibility.Collapsed;
            IsButtonStopEnabled = true;
        }

        public void displayStopping()
        {
            // Stop stays visible but greyed, so it cannot be pressed twice while a stop is
            // pending.
            IsButtonStopEnabled = false;
        }

        public void displayStop()
        {
            IsButtonStartVisible = Visibility.Visible;
            IsButtonStopEnabled = true;
        }

        /// <summary>
        /// Enable is offered for a selection holding a disabled site, Disable for one holding an
        /// enabled site.
        /// </summary>
        public void EnableDisableMenu()
        {
            OnPropertyChanged(nameof(EnableMenuVisible));
            OnPropertyChanged(nameof(DisableMenuVisible));
        }
    }
}
