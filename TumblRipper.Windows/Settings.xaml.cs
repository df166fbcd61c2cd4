/*
 * Runs the settings window. The constructor copies application settings from MySettings into the
 * SettingsWindowsMV data context, and btnSave copies them back, saves and closes. Choosing a
 * plugin builds a PluginSettingsPanelController from that plugin's saved defaults and shows its
 * panel. btnSaveSettings then reads that panel, has the plugin turn the options into text and
 * stores the text. Other handlers pick a folder, reset stored data after three confirmations and
 * check for updates through Squirrel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using Squirrel;
using TumblRipper.Common;
using TumblRipper.PluginInterface;
using TumblRipper.Windows.Views;

// ReSharper disable once CheckNamespace

namespace TumblRipper.Windows
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : MetroWindow
    {
        private readonly SettingsWindowsMV _view;
        private PluginSettingsPanelController pluginSettingsPanel;
        private ITrPlugin LoadedPlugin;

        public Settings()
        {
            InitializeComponent();
            this._view = DataContext as SettingsWindowsMV;

            var settings = MySettings.Instance.AppSettings;
            _view.DefaultDirectory = settings.LocalDir;
            _view.ProxyPassword = settings.ProxyPassword;
            _view.ProxyURL = settings.ProxyUrl;
            _view.ProxyUsername = settings.ProxyUsername;
            _view.ProxyUse = settings.UseProxy;
            _view.ProxyUseAuth = settings.ProxyUseAuth;
            _view.MaxDownloadThreads = settings.MaxDownloadThreads;
            _view.StatsUsageAnonymous = settings.AnonymousUsage;
            _view.UseBeta = settings.UseBeta;
            _view.PluginList = PluginLoader.GetListPlugins();
            // Anonymous usage statistics can be changed only on a licensed copy; an unlicensed
            // copy sees the option disabled.
            _view.StatsUsageAnonymousEnabled = true;
            
            if(!MySettings.Instance.IsLicensed())
            {
                _view.StatsUsageAnonymousEnabled = false;
            }
        }

        private void btnBrowseClick(object sender, RoutedEventArgs e)
        {
            using CommonOpenFileDialog cfd = new CommonOpenFileDialog();
            cfd.IsFolderPicker = true;
            var res = cfd.ShowDialog();
            // Cancelling the dialog keeps the current directory.
            if (res == CommonFileDialogResult.Ok)
            {
                _view.DefaultDirectory = cfd.FileName;
            }
            
            Topmost = true;
        }

        /// <summary>
        /// Only this handler writes the view-model fields into the shared AppSettings, so closing
        /// the window any other way drops the edits.
        /// </summary>
        private void btnSave(object sender, RoutedEventArgs e)
        {
            var s = MySettings.Instance.AppSettings;
            s.UseBeta = _view.UseBeta;
            s.LocalDir = _view.DefaultDirectory;
            s.AnonymousUsage = _view.StatsUsageAnonymous;
            s.ProxyPassword = _view.ProxyPassword;
            s.ProxyUrl = _view.ProxyURL;
            s.ProxyUsername = _view.ProxyUsername;
            s.UseProxy = _view.ProxyUse;
            s.ProxyUseAuth = _view.ProxyUseAuth;
            s.MaxDownloadThreads = _view.MaxDownloadThreads;
            MySettings.Instance.SaveSettings();
            Close();
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadPlugin();
        }

        /// <summary>
        /// Each selection change builds a new controller and panel, replacing LoadedPlugin and
        /// pluginSettingsPanel, which btnSaveSettings then uses.
        /// </summary>
        public void LoadPlugin()
        {
            LoadedPlugin = PluginLoader.GetPlugin(this._view.SelectedPlugin);
            pluginSettingsPanel = new PluginSettingsPanelController(LoadedPlugin, MySettings.Instance.LoadPluginSettingsFileDefaults(this._view.SelectedPlugin));
            _view.ExtraPanel = pluginSettingsPanel.UserControlPanel;
        }

        private void btnSaveSettings(object sender, RoutedEventArgs e)
        {
            if (this._view.SelectedPlugin == null)
            {
                return;
            }
            // Relies on LoadPlugin having run for the current selection. The panel values go into
            // the controller's option objects, which the plugin then turns into text.
            var result = pluginSettingsPanel.readSettingsFromPanel(_view.ExtraPanel);
            var text = LoadedPlugin.GetConfiguration(result);
            MySettings.Instance.SavePluginSettingsFileDefaults(_view.SelectedPlugin, text);
        }

        private void ResetSettings(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show(
                    "This will reset your TumblRipper3 SETTINGS file.\n You will lose : \n * licence information \n * list of sites to rip.\n * Application Settings \n * Individual plugin default settings \n\n You will NOT lose : \n * any ripped media \n * individual site settings\n\n You can re-import your list of sites later using the IMPORT function",
                    "Reset Data", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            // Any of the three prompts can stop the reset; only OK, then Yes, then OK reaches
            // Reset, after which the app shuts down.
            if (res == MessageBoxResult.Cancel)
            {
                return;
            }

            var confirmResult = MessageBox.Show("Are you really sure ? ", "Check", MessageBoxButton.YesNo);
            if (confirmResult == MessageBoxResult.No)
            {
                return;
            }

            var secondResult = MessageBox.Show(
                    "I will now delete the following folder and all it's contents : \n " + MySettings.Instance.BasePath +
                    " ", "Sure ?", MessageBoxButton.OKCancel);
            if (secondResult == MessageBoxResult.Cancel) return;

            MySettings.Instance.Reset();
            MessageBox.Show("All clean. Shutting down now ...", "Restart App");
            Application.Current.Shutdown();
        }

        private async void CheckForUpdates(object sender, RoutedEventArgs e)
        {
            try
            {
                // The flag carries the result out of the using block, so the UpdateManager is
                // disposed before any window or message box appears.
                bool updateFound = false;

                using (var mgr = new UpdateManager(App.UpdateURI))
                {
                    // Registers shortcut creation on install and on update, and shortcut removal
                    // on uninstall, for this executable.
                    SquirrelAwareApp.HandleEvents(
                            onInitialInstall: v => mgr.CreateShortcutForThisExe(),
                            onAppUpdate: v => mgr.CreateShortcutForThisExe(),
                            onAppUninstall: v => mgr.RemoveShortcutForThisExe());

                    var updateInfo = await mgr.CheckForUpdate();

                    // Any pending release counts as an update; with zero releases the user gets
                    // the "No update found" message.
                    if (updateInfo.ReleasesToApply.Count > 0)
                    {
                        updateFound = true;
                    }
                }
                if (updateFound)
                {
                    UpdateFoundWindow window = new UpdateFoundWindow();
                    window.Show();
                }
                else
                {
                    MessageBox.Show("No update found");
                }

            }
            catch (Exception ex)
            {
                // Failures from creating the manager or from the check itself end up here; because
                // this is an async void handler, nothing is passed back to the caller.
                MessageBox.Show("Error contacting update server : \n\n" + ex.Message);
            }
        }

        private void ResetCookies(object sender, RoutedEventArgs e)
        {

        }
    }
}
