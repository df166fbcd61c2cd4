/*
 * Backs the add/edit website dialog, holding the title, URL, download folder and plugin choice,
 * and raising PropertyChanged for data binding. Setting Url strips the scheme and rebuilds Path
 * from the default local directory. If AllowGuess is on and no plugin is chosen, it also starts
 * GuessPlugin. GuessPlugin downloads the page, asks each plugin to validate it, sets Plugin on the
 * UI thread, and then runs GuessTitle to fill Title. Setting Plugin runs LoadPlugin, which reads
 * saved or default plugin settings and builds the ExtraPanel. DonateControlView is a small
 * bindable holder for an integer amount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using TumblRipper.Common;
using TumblRipper.Common.lib;
using TumblRipper.PluginInterface;
using TumblRipper.Windows.Annotations;

namespace TumblRipper.Windows.Views
{
    public class AddWebsitePluginMv : INotifyPropertyChanged
    {
        private List<string> _availablePlugins;
        private bool _enabled;
        private ITrPlugin _loadedPlugin;
        private string _path;
        private string _plugin;
        private string _title;
        private string _url;

        /// <summary>
        ///     Original Website material, this is the input parameters if we are editing an existing download task
        /// </summary>
        public Website OriginalWebsite;

        /// <summary>
        /// Rebuilt by every LoadPlugin call that finds its plugin; ExtraPanel is set to its
        /// UserControlPanel.
        /// </summary>
        public PluginSettingsPanelController pluginSettingsPanel { get; set; }


        /// <summary>
        /// Page HTML cached so GuessTitle can reuse it. It is cleared whenever Url changes.
        /// </summary>
        private string pageHTML;
        private System.Windows.Controls.UserControl _extraPanel;
        private Visibility _urlFieldVisible;

        public Visibility UrlFieldVisible
        {
            get => _urlFieldVisible;
            set
            {
                _urlFieldVisible = value;
                OnPropertyChanged();
            }
        }

        public bool AllowGuess { get; set; }

        /// <summary>
        /// While true, Path keeps the URL-based folder; when false, GuessTitle rebuilds Path from
        /// the guessed title.
        /// </summary>
        public bool ForcedFolder = true;

        public AddWebsitePluginMv()
        {
            // Starts with an empty Website so LoadPlugin can read
            // OriginalWebsite.PluginSettingsFilePath before any existing site is loaded.
            OriginalWebsite = new Website();
        }
        

        public UserControl ExtraPanel
        {
            get => _extraPanel;
            set
            {
                _extraPanel = value;
                OnPropertyChanged();
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Derived from Plugin; the Plugin setter raises this property's change notice by name.
        /// </summary>
        public Visibility PluginSelected
        {
            get
            {
                if (!string.IsNullOrEmpty(Plugin)) return Visibility.Visible;
                return Visibility.Hidden;
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (value == _title) return;
                _title = value;
                OnPropertyChanged();
            }
        }

        public string Url
        {
            get => _url;
            set
            {
                if (value == _url) return;
                _url = CleanupUrl(value);

                pageHTML = null;

                // Path is reset from the default download directory and the cleaned URL on every
                // URL change, replacing any path set earlier.
                Path = System.IO.Path.Combine(MySettings.Instance.AppSettings.LocalDir, Utils.PathCleaner(Url));

                // Guessing starts only when no plugin is set, the URL is longer than one character
                // and AllowGuess is on. Its task is not awaited.
                if (string.IsNullOrEmpty(Plugin) && _url.Length > 1 && AllowGuess)
                    GuessPlugin();
               
                OnPropertyChanged();
            }
        }

        public string Path
        {
            get => _path;
            set
            {
                if (value == _path) return;
                _path = value;
                OnPropertyChanged();
            }
        }

        public string Plugin
        {
            get => _plugin;
            set
            {
                if (value == _plugin) return;
                _plugin = value;
                OnPropertyChanged();

                // LoadPlugin runs after the change notice, so bound views see the new name before
                // the settings panel is rebuilt.
                LoadPlugin();

                OnPropertyChanged("PluginSelected");
            }
        }

        public List<string> AvailablePlugins
        {
            get => _availablePlugins;
            set
            {
                if (Equals(value, _availablePlugins)) return;
                _availablePlugins = value;
                OnPropertyChanged();
            }
        }

        public ITrPlugin LoadedPlugin
        {
            get => _loadedPlugin;
            set
            {
                if (Equals(value, _loadedPlugin)) return;
                _loadedPlugin = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void LoadFromWebsite(Website w)
        {
            // Order matters here. Url resets Path, so Path is assigned afterwards to keep the
            // stored folder. Plugin is set after OriginalWebsite, so LoadPlugin reads that site's
            // settings file.
            OriginalWebsite = w;
            Title = w.Title;
            Url = w.Url;
            Path = w.LocalDir;
            Plugin = w.PluginInName;
            Enabled = w.Enabled;
        }

        public void LoadPlugin()
        {
            LoadedPlugin = PluginLoader.GetPlugin(Plugin);

            // An unknown plugin name leaves the URL field visibility and the settings panel as
            // they were.
            if (LoadedPlugin == null)
                return;

            if (LoadedPlugin.GetInfo().DisableURL)
                UrlFieldVisible = Visibility.Hidden;
            else
                UrlFieldVisible = Visibility.Visible;

            // The edited site's saved settings are preferred; the plugin's defaults are used when
            // that load returns null.
            var settings = MySettings.Instance.LoadPluginSettingsFile(OriginalWebsite.PluginSettingsFilePath);

            if (settings == null)
                settings = MySettings.Instance.LoadPluginSettingsFileDefaults(Plugin);

            pluginSettingsPanel = new PluginSettingsPanelController(LoadedPlugin, settings);

            ExtraPanel = pluginSettingsPanel.UserControlPanel;
        }



        /// <summary>
        /// Runs on a worker thread, passing the URL and the page fetched over https to each listed
        /// plugin; the first one that validates wins. Plugin is set through the dispatcher because
        /// its setter rebuilds the settings panel shown in the UI. Any exception is written to the
        /// console and leaves Plugin unset.
        /// </summary>
        public Task GuessPlugin()
        {
            return Task.Factory.StartNew(async () =>
            {

                try
                {
                    var html = Downloader.GetWebPage("https://" + Url);

                    foreach (string plugin in PluginLoader.GetListPlugins())
                    {
                        if (PluginLoader.GetPlugin(plugin).ValidateUrl(Url, html))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                pageHTML = html;
                                Plugin = plugin;
                            });

                            await GuessTitle();

                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            });
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string CleanupUrl(string url)
        {
            url = url.Replace("http://", "");
            url = url.Replace("https://", "");
            url = url.TrimEnd('/');
            return url;
        }


        /// <summary>
        /// Uses the page cached by GuessPlugin, or downloads it over http when none is cached. The
        /// plugin's title lookup runs on a worker thread and the result is applied on the UI
        /// thread. A blank result becomes "No title". LoadedPlugin must already be set.
        /// </summary>
        public async Task GuessTitle()
        {
            if (Url == null) return;

            if (string.IsNullOrWhiteSpace(pageHTML))
            {
                pageHTML = Downloader.GetWebPage("http://" + Url);
            }

            await Task.Factory.StartNew(() =>
            {
                var title = LoadedPlugin.GetFriendlyUrlTitle(Url, pageHTML);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Title = string.IsNullOrWhiteSpace(title) ? "No title" : title;

                    if (!ForcedFolder)
                        Path = System.IO.Path.Combine(MySettings.Instance.AppSettings.LocalDir,
                            Utils.PathCleaner(Title));
                });
            });
        }
    }

    /// <summary>
    /// Bindable holder for an integer Amount; the change notice fires only when the value actually
    /// changes.
    /// </summary>
    internal class DonateControlView : INotifyPropertyChanged
    {
        private int _amount;

        public int Amount
        {
            get => _amount;
            set
            {
                if (value == _amount) return;
                _amount = value;
                OnPropertyChanged();
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
