/*
 * Dialog for adding a website or editing an existing one: it binds to an AddWebsitePluginMv view
 * model, lets the user pick a plugin, folder and URL, and on Save validates the plugin settings
 * before writing the website. The parameterless constructor opens it in add mode, where the
 * clipboard may pre-fill the URL and Save also refuses folders that already hold stored settings,
 * registers the new folder and adds the website to the main window. With a Website argument it
 * edits that website with the folder fixed and title guessing off. Save returns whether the window
 * may close, and btnSaveClick shows a wait dialog around it and reports its exceptions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TumblRipper.Common;
using System.IO;
using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;
using TumblRipper.PluginInterface;
using TumblRipper.Windows.Views;
using MahApps.Metro.Controls;
using TumblRipper.Common.lib;

namespace TumblRipper.Windows
{
    /// <summary>
    ///     Interaction logic for AddWebsitePlugins.xaml
    /// </summary>
    public partial class AddWebsitePlugins : MetroWindow
    {
        /// <summary>
        /// View model taken from the XAML DataContext in the constructor; every handler reads and
        /// writes through it, so it must be set before any handler runs.
        /// </summary>
        public AddWebsitePluginMv _view;
        public bool AddMode { get; set; }

        /// <summary>
        /// Chains to the editing constructor with a fresh Website, whose body runs first; these
        /// lines then override its edit-mode settings (folder forced, no guessing, AddMode false).
        /// </summary>
        public AddWebsitePlugins() : this(new Website())
        {
            _view.AllowGuess = true;
            _view.ForcedFolder = false;
            AddMode = true;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            try
            {
                // Any failure while reading the clipboard is swallowed so the window still shows.
                if (AddMode) GetClipboard();
            }
            catch (Exception)
            {
            }
        }

        private void GetClipboard()
        {
            if (!Clipboard.ContainsText()) return;
            var s = Clipboard.GetText();
            if (s.StartsWith("http"))
                try
                {
                    _view.Url = s;
                }
                catch (Exception)
                {
                    _view.Url = "";
                }
        }

        public AddWebsitePlugins(Website selectedWebsite)
        {
            InitializeComponent();
            AddMode = false;
            _view = DataContext as AddWebsitePluginMv;
            _view.ForcedFolder = true;
            _view.AllowGuess = false;
            _view.LoadFromWebsite(selectedWebsite);
            CbPlugins.ItemsSource = PluginLoader.GetListPlugins();
        }


        private void cbPlugins_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private async void btnSaveClick(object sender, RoutedEventArgs e)
        {
            var saved = false;
            // If Save throws, the failure is shown, the wait dialog is closed and the window stays
            // open.
            DialogHostWait.IsOpen = true;
            try
            {
                saved = await Save();
            }
            catch (Exception ex)
            {
                // Await hands on Save's own exception. Of an AggregateException only the first
                // inner exception is reported, since each branch stops the loop.
                foreach (var x in ex is AggregateException ae ? ae.Flatten().InnerExceptions.ToArray() : new[] { ex })
                    if (x is CannotStartBrowserException)
                    {
                        MessageBox.Show(
                            "Cannot Start Internal Browser. Make sure you have VC++ Redist 2013. Check FAQ for link");
                        break;
                    }
                    else
                    {
                        MessageBox.Show("Unknown Error : " + x.Message);
                        break;
                    }
            }
            DialogHostWait.IsOpen = false;
            if (saved)
                this.Close();
        }

        public async Task<bool> Save()
        {
            // Without a loaded plugin Save returns false with no message, so the window stays
            // open.
            if (_view.LoadedPlugin == null) return false;

            if (string.IsNullOrEmpty(_view.Path))
            {
                MessageBox.Show("No folder selected");
                return false;
            }

            if (AddMode)
            {
                // A settings file under <folder>/.tumblripper means the folder already holds a
                // stored website, so a new one is refused.
                if (File.Exists(Path.Combine(Path.Combine(_view.Path, ".tumblripper"), "TRPluginSettings.xml")))
                {
                    MessageBox.Show(
                        "There is already a TR3 Stored in here. If you wish to import it use the FILE\\IMPORT menu in the mainWindow, or else use a different directory");
                    return false;
                }
                // Drops an existing entry for this path; at the end of Save the website's LocalDir
                // is added to the list.
                if (MySettings.Instance.WebsiteFilePaths.Contains(_view.Path))
                    MySettings.Instance.WebsiteFilePaths.Remove(_view.Path);
            }

            ((BaseTRPlugin)_view.LoadedPlugin).UserInterfaceTrigger = new UserInterfaceTrigger();
            var err = await _view.LoadedPlugin.ValidateSettings(_view.pluginSettingsPanel.PluginSettings,
                "http://" + _view.Url);
            if (err != null)
            {
                MessageBox.Show(err);
                return false;
            }

            _view.Enabled = true;
            _view.OriginalWebsite.Enabled = _view.Enabled;
            if (_view.Url != null)
                _view.OriginalWebsite.Url = _view.Url;

            _view.OriginalWebsite.PluginInName = _view.LoadedPlugin.GetName();
            _view.OriginalWebsite.Title = _view.Title;
            _view.OriginalWebsite.Init(_view.Path);

            MySettings.Instance.SaveWebsite(_view.OriginalWebsite);
            MySettings.Instance.SavePluginSettingsFiles(
                _view.LoadedPlugin.GetConfiguration(_view.pluginSettingsPanel.PluginSettings),
                _view.OriginalWebsite.PluginSettingsFilePath);

            // Only a new website is added to the stored path list, the main window's list and the
            // usage stats; editing just rewrites the website and its plugin settings file.
            if (AddMode)
            {
                MySettings.Instance.WebsiteFilePaths.Add(_view.OriginalWebsite.LocalDir);
                MySettings.Instance.SaveWebsites();
                MainWindowMv.Instance.Websites.Add(_view.OriginalWebsite);
                AnonymousUsageStats.AddEntry(_view.OriginalWebsite.PluginInName, _view.OriginalWebsite.Url);
            }
            return true;
        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Title guessing needs a loaded plugin, and the wait dialog covers the call.
            if (_view.LoadedPlugin != null)
            {
                DialogHostWait.IsOpen = true;
                await _view.GuessTitle();
                DialogHostWait.IsOpen = false;
            }
        }

        private void btnBrowseClick(object sender, RoutedEventArgs e)
        {
            using var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true
            };
            // The picker starts in the current folder, or in the app's default LocalDir if none is
            // set; a chosen folder is marked forced.
            var p = MySettings.Instance.AppSettings.LocalDir;
            if (_view.Path != null)
                p = _view.Path;
            dialog.DefaultDirectory = p;
            dialog.InitialDirectory = p;
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                _view.Path = dialog.FileName;
                _view.ForcedFolder = true;
            }
        }
    }
}
