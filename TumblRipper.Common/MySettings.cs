using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TumblRipper.Common.lib;

namespace TumblRipper.Common
{
    /// <summary>
    /// The program's settings, kept in Settings.xml under BasePath: the application settings, the
    /// folders of the listed sites and the licence.
    /// </summary>
    public class MySettings
    {
        private static MySettings _instance;
        private Licence _checkedLicence;
        private bool _licensed;

        public static MySettings Instance => _instance ?? (_instance = Load());

        /// <summary>
        /// The program's folder under the user's application-data folder.
        /// </summary>
        [XmlIgnore]
        public string BasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TumblRipper3");

        private string SettingsFilePath => Path.Combine(BasePath, "Settings.xml");

        public MyAppSettings AppSettings { get; set; } = new MyAppSettings();
        public List<string> WebsiteFilePaths { get; set; } = new List<string>();
        public Licence Licence { get; set; }

        private static MySettings Load()
        {
            var settings = new MySettings();
            return File.Exists(settings.SettingsFilePath) ? Utils.ReadXml<MySettings>(settings.SettingsFilePath) : settings;
        }

        /// <summary>
        /// True only when the stored licence is accepted by the licence server; asked once per
        /// licence.
        /// </summary>
        public bool IsLicensed()
        {
            if (Licence == null)
                return false;
            if (_checkedLicence != Licence)
            {
                _licensed = LicenceValidation.Validate(Licence.Email, Licence.Serial);
                _checkedLicence = Licence;
            }
            return _licensed;
        }

        public void SaveSettings()
        {
            Utils.WriteXml(SettingsFilePath, this);
        }

        public void SaveWebsites()
        {
            SaveSettings();
        }

        /// <summary>
        /// The site stored in the folder, or null where the folder holds none.
        /// </summary>
        public Website LoadWebsite(string dir)
        {
            var probe = new Website();
            probe.Init(dir);
            if (!File.Exists(probe.WebsiteFilePath))
                return null;

            var website = Utils.ReadXml<Website>(probe.WebsiteFilePath);
            website.Init(dir);
            return website;
        }

        public void SaveWebsite(Website w)
        {
            Utils.WriteXml(w.WebsiteFilePath, w);
        }

        /// <summary>
        /// Takes the site off the list; its files stay on disk.
        /// </summary>
        public void RemoveWebsite(Website w)
        {
            WebsiteFilePaths.Remove(w.LocalDir);
            SaveWebsites();
        }

        /// <summary>
        /// The plugin settings text stored at the path, or null when there is none.
        /// </summary>
        public string LoadPluginSettingsFile(string path)
        {
            return path != null && File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void SavePluginSettingsFiles(string settings, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, settings);
        }

        public string LoadPluginSettingsFileDefaults(string pluginName)
        {
            return LoadPluginSettingsFile(PluginDefaultsPath(pluginName));
        }

        public void SavePluginSettingsFileDefaults(string pluginName, string settings)
        {
            SavePluginSettingsFiles(settings, PluginDefaultsPath(pluginName));
        }

        private string PluginDefaultsPath(string pluginName)
        {
            return pluginName == null ? null : Path.Combine(BasePath, Utils.PathCleaner(pluginName) + ".xml");
        }

        /// <summary>
        /// Deletes BasePath with everything in it and starts afresh.
        /// </summary>
        public void Reset()
        {
            if (Directory.Exists(BasePath))
                Directory.Delete(BasePath, true);
            _instance = new MySettings();
        }
    }

    public class MyAppSettings
    {
        /// <summary>
        /// Where new sites get their folder.
        /// </summary>
        public string LocalDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "TumblRipper");
        public int MaxDownloadThreads { get; set; } = 4;
        public bool UseProxy { get; set; }
        public string ProxyUrl { get; set; }
        public bool ProxyUseAuth { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public bool AnonymousUsage { get; set; } = true;
        public bool UseBeta { get; set; }
    }

    public class Licence
    {
        public string Email { get; set; }
        public string Serial { get; set; }
    }
}
