/*
 * Builds a list of candidate websites from one of four sources chosen in a combo box, fills in
 * missing details, and turns the checked candidates into saved Website objects. A run clears the
 * view model's WebsitesToImport and adds entries from a V2 config, a Tumblr following list, a scan
 * of a folder or pasted URLs. Plugins are then guessed by downloading each page, and titles are
 * guessed after that. The import button passes the checked entries to MakeWebsites, which stores
 * the result in Websites and closes the dialog with a true result. Entries rebuilt from an
 * existing folder carry a GeneratedWebsite, and every later step skips them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Threading.Tasks;
using TumblRipper.Common;
using TumblRipper.Common.lib;
using TumblRipper.Windows.Importer;
using TumblRipper.Windows.Importer.Classes;
using TumblRipper.PluginInterface;
using System.Text.RegularExpressions;

namespace TumblRipper.Windows
{
    /// <summary>
    /// Interaction logic for ImportWindow.xaml
    /// </summary>
    public partial class ImportWindow : MetroWindow
    {
        public IUserInterfaceTrigger UserInterfaceTrigger { get; set; }
        /// <summary>
        /// Filled only when the import button is pressed, so it stays null if the window closes any
        /// other way.
        /// </summary>
        public List<Website> Websites;
        public ImportWindowVM View { get; set; }
        public ImportWindow()
        {
            InitializeComponent();
            // Relies on the XAML setting the DataContext to an ImportWindowVM; any other type
            // leaves View null and the next line throws.
            View = this.DataContext as ImportWindowVM;
            View.Plugins = PluginLoader.GetListPlugins();
        }

        /// <summary>
        /// Turns raw URLs into unchecked candidates with no plugin or title. A null or empty list
        /// gives an empty result, and entries that are blank after trimming and scheme removal are
        /// skipped.
        /// </summary>
        private List<ImportedWebsite> UrlToWebsiteToImport(IList<string> list)
        {
            var ret = new List<ImportedWebsite>();
            if (list == null)
                return ret;
            if (list.Count == 0)
                return ret;

            var websites = MySettings.Instance.WebsiteFilePaths;


            //remove duplicates
            var urls = list.Distinct();

            //normalize and create website
            foreach (var inputUrl in urls)
            {
                var url = inputUrl.Trim();
                url = Regex.Replace(url, "^(http|https)://", "", RegexOptions.IgnoreCase); //strip headers;
                if (url.Length < 1)
                    continue;

                var targetDir = Path.Combine(MySettings.Instance.AppSettings.LocalDir, Utils.PathCleaner(url.Replace("www.", "").Replace("/", "")));

                var m = new ImportedWebsite()
                {
                    URL = url,
                    Directory = targetDir,
                    Import = false
                };

                ret.Add(m);

            }
            return ret;
        }


        private async void btnRunClick(object sender, RoutedEventArgs e)
        {
            View.WebsitesToImport.Clear();
            // The Tag of the selected combo item picks the branch. An unknown tag adds nothing,
            // but the guessing steps and the button reveal below still run.
            string selectedImporter = ((ComboBoxItem)ComboBox.SelectedItem).Tag.ToString();
            IList<string> urlList = new List<string>();
            string targetDir;
            ImportedWebsite w;

            if (selectedImporter =="v2")
            {
                try
                {
                    var t = new TumblRipper.Importer.V2.Importer();
                    var webs = t.Import();
                    foreach (var website in webs)
                    {
                        if (website == null)
                            continue;
                        // The folder name is built the same way as in UrlToWebsiteToImport, but
                        // the URL is stored as read, without removing the scheme.
                        targetDir = Path.Combine(MySettings.Instance.AppSettings.LocalDir, Utils.PathCleaner(website.Url.Replace("www.", "").Replace("/", "")));
                        
                        // No plugin is set, so GuessPlugins tests these entries and may change
                        // Import. The title from the config is kept, so GuessTitles skips them.
                        w = new ImportedWebsite()
                        {
                            Import = true,
                            Title = website.Name,
                            URL = website.Url,
                            Directory = targetDir
                        };
                        View.WebsitesToImport.Add(w);
                    }
                }
                catch (Exception)
                {

                    MessageBox.Show("Error loading V2 config file");
                    // The run ends here: thrown out of this async void handler, the exception
                    // would end the program.
                    return;
                }
                

            }
            else if (selectedImporter == "tumblrFollowers")
            {
                var importer = new Plugins.Tumblr.Importer.TumblrFollowingImporter();
                try
                {
                    var i = new ImporterCredentials();
                    if (i.ShowDialog() == true)
                    {
                        // Runs only after the credentials window returns true, then reads its text
                        // boxes. Any failure in the dialog or the fetch is shown as a message, and
                        // the run goes on to the guessing steps.
                        urlList = importer.GetWebsites(new Downloader(), i.txtLogin.Text, i.txtPassword.Text,
                            UserInterfaceTrigger);

                        this.UrlToWebsiteToImport(urlList).ForEach(a => View.WebsitesToImport.Add(a));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);

                }
            }
            else if(selectedImporter == "folder")
            {

                using CommonOpenFileDialog dlg = new CommonOpenFileDialog();
                dlg.IsFolderPicker = true;

                var defolder = MySettings.Instance.AppSettings.LocalDir;

                dlg.DefaultDirectory = defolder;
                dlg.InitialDirectory = defolder;

                if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // Each directory named ".tumblripper" anywhere under the chosen folder marks a
                    // saved website. Removing that name from the path gives the parent path that
                    // LoadWebsite is given.
                    foreach (var tumblrip in Directory.GetDirectories(dlg.FileName, ".tumblripper", SearchOption.AllDirectories))
                    {
                        var website = MySettings.Instance.LoadWebsite(tumblrip.Replace(".tumblripper", ""));
                        if (website == null)
                            continue;

                        w = new ImportedWebsite()
                        {
                            Plugin = website.PluginInName,
                            Import = true,
                            Title = website.Title,
                            Directory = website.LocalDir,
                            URL = website.Url,
                            GeneratedWebsite = website
                        };
                        View.WebsitesToImport.Add(w);


                    }
                    if (View.WebsitesToImport.Count > 0)
                        btnImport.Visibility = Visibility.Visible;

                }

            }
            else if(selectedImporter == "bulk")
            {
                var bulkDialog = new BulkImportPaster();
                if (bulkDialog.ShowDialog() == true)
                {
                    // Splits on the platform line break and drops empty lines. Lines containing
                    // only spaces pass here and are dropped later, after trimming.
                    urlList = bulkDialog.Blogs.Split(new string[] { Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries).ToList();
                    this.UrlToWebsiteToImport(urlList).ForEach(a => View.WebsitesToImport.Add(a));
                }
            }

            // The order matters: GuessTitles only handles entries that already have a plugin, so
            // plugins must be guessed first.
            await GuessPlugins();
            await GuessTitles();
            btnImport.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// Processes entries one at a time, and only those with a plugin, no title and no
        /// GeneratedWebsite. A failure marks that entry with an error status and unchecks it
        /// without stopping the loop.
        /// </summary>
        private async Task GuessTitles()
        {
            foreach (var w in View.WebsitesToImport)
            {
                if (w.Plugin != null
                    && w.Title == null
                    && w.GeneratedWebsite == null)
                {
                    try
                    {
                        w.Status = "Looking for title";
                        w.Title = await GuessTitle(w.URL, w.Plugin);
                        w.Status = String.Empty;
                    }
                    catch (Exception)
                    {
                        w.Status = "Error Getting Title";
                        w.Import = false;
                    }
                }
            }
        }

        private Task<string> GuessTitle(string url, string plugin)
        {
            if (!url.StartsWith("http"))
                url = "http://" + url;

            return Task.Factory.StartNew<string>(() =>
            {

                try
                {
                    var body = Downloader.GetWebPage(url);
                    return PluginLoader.GetPlugin(plugin).GetFriendlyUrlTitle(url, body);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            });
        }


        /// <summary>
        /// Processes one entry at a time, skipping entries that already have a plugin or a
        /// GeneratedWebsite. An entry is checked exactly when a plugin was found, and an exception
        /// unchecks it.
        /// </summary>
        private async Task GuessPlugins()
        {
            foreach (var w in View.WebsitesToImport)
            {
                try
                {
                    if (w.Plugin != null)
                        continue;
                    if (w.GeneratedWebsite != null)
                        continue;

                    w.Status = "Testing plugins";
                    w.Plugin = await GuessPlugin(w.URL);
                    w.Import = w.Plugin != null;
                    w.Status = String.Empty;
                }
                catch (Exception)
                {
                    w.Import = false;
                    w.Status = "Error Guessing plugin";
                }
            }
        }

        /// <summary>
        /// Downloads the page once and tries each plugin in GetListPlugins order. The first whose
        /// ValidateUrl accepts the URL and body gives the returned name, and null means none
        /// matched. Download or plugin errors are written to the console and rethrown to the
        /// awaiting caller.
        /// </summary>
        private Task<string> GuessPlugin(string url)
        {
            
            if (!url.StartsWith("http"))
                url = "http://" + url;

            
            return Task.Factory.StartNew<string>(() =>
            {
                try
                {
                    var body = Downloader.GetWebPage(url);
                    foreach (var item in PluginLoader.GetListPlugins())
                    {
                        var plugin = PluginLoader.GetPlugin(item);
                        if (plugin.ValidateUrl(url, body))
                            return plugin.GetName();
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
               
                return null;
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            // Only entries still checked are converted; the caller reads Websites after the dialog
            // returns true.
            Websites = MakeWebsites(View.WebsitesToImport.Where(a => a.Import));
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Entries with a GeneratedWebsite are returned as they are, without saving. Each other
        /// entry becomes an enabled Website set up in its directory and saved, and it gets a copy
        /// of its plugin's default settings.
        /// </summary>
        private List<Website> MakeWebsites(IEnumerable<ImportedWebsite> WebsitesToImport)
        {

            var ret = new List<Website>();


            foreach (var m in WebsitesToImport)
            {
                if (m.GeneratedWebsite != null)
                {
                    ret.Add(m.GeneratedWebsite);
                    continue;
                }
                var w = new Website()
                {
                    Enabled = true,
                    PluginInName = m.Plugin,
                    Title =  m.Title,
                    Url = m.URL,
                };

                w.Init(m.Directory);
                ret.Add(w);

                MySettings.Instance.SaveWebsite(w);

                //also copy the appropriate PluginSettingsDefault that the plugin requires.
                var pluginSettings = MySettings.Instance.LoadPluginSettingsFileDefaults(m.Plugin);
                // The defaults are looked up by the entry's plugin name and written to the path
                // the new website reports, so each website starts with its own settings file.
                MySettings.Instance.SavePluginSettingsFiles(pluginSettings, w.PluginSettingsFilePath);

            }

            return ret;
        }
    }
}
