/*
 * Holds the settings window's values for binding: default folder, download thread count, proxy
 * address and credentials, anonymous usage statistics, beta updates, and the plugin whose defaults
 * are being edited. Each property keeps its own field and notifies through the inherited Set, so
 * bound controls refresh when code assigns a value. No property here checks its input;
 * MaxDownloadThreads, for instance, takes any int, zero or negative included.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using TumblRipper.Common;

namespace TumblRipper.Windows.Views
{
    public class SettingsWindowsMV : NotifyingObject
    {
        private string _defaultDirectory;
        private int _maxDownloadThreads;
        private bool _proxyUse;
        private string _proxyURL;
        private bool _proxyUseAuth;
        private string _proxyUsername;
        private string _proxyPassword;
        private bool _statsUsageAnonymous;
        private bool _statsUsageAnonymousEnabled;
        private bool _useBeta;
        private List<string> _pluginList;
        private string _selectedPlugin;
        private UserControl _extraPanel;

        public string DefaultDirectory { get => _defaultDirectory; set => Set(ref _defaultDirectory, value); }
        public int MaxDownloadThreads { get => _maxDownloadThreads; set => Set(ref _maxDownloadThreads, value); }
        public bool ProxyUse { get => _proxyUse; set => Set(ref _proxyUse, value); }
        public string ProxyURL { get => _proxyURL; set => Set(ref _proxyURL, value); }
        public bool ProxyUseAuth { get => _proxyUseAuth; set => Set(ref _proxyUseAuth, value); }
        public string ProxyUsername { get => _proxyUsername; set => Set(ref _proxyUsername, value); }
        public string ProxyPassword { get => _proxyPassword; set => Set(ref _proxyPassword, value); }
        public bool StatsUsageAnonymous { get => _statsUsageAnonymous; set => Set(ref _statsUsageAnonymous, value); }
        public bool StatsUsageAnonymousEnabled { get => _statsUsageAnonymousEnabled; set => Set(ref _statsUsageAnonymousEnabled, value); }
        public bool UseBeta { get => _useBeta; set => Set(ref _useBeta, value); }
        /// <summary>
        /// Only assigning a new list notifies; adding to the current list does not refresh the
        /// bound control.
        /// </summary>
        public List<string> PluginList { get => _pluginList; set => Set(ref _pluginList, value); }
        /// <summary>
        /// Changing the selection does not itself replace ExtraPanel; the two are assigned
        /// separately.
        /// </summary>
        public string SelectedPlugin { get => _selectedPlugin; set => Set(ref _selectedPlugin, value); }

        /// <summary>
        /// The selected plugin's control panel for its defaults.
        /// </summary>
        public UserControl ExtraPanel { get => _extraPanel; set => Set(ref _extraPanel, value); }
    }
}
