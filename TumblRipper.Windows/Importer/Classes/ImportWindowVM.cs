using System.Collections.Generic;
using System.Collections.ObjectModel;
using TumblRipper.Common;

namespace TumblRipper.Windows.Importer.Classes
{
    public class ImportWindowVM
    {
        public ObservableCollection<ImportedWebsite> WebsitesToImport { get; } = new ObservableCollection<ImportedWebsite>();

        /// <summary>
        /// The plugin names offered in each row.
        /// </summary>
        public List<string> Plugins { get; set; }
    }

    /// <summary>
    /// A row of the import grid; it updates while plugins and titles are guessed.
    /// </summary>
    public class ImportedWebsite : NotifyingObject
    {
        private bool _import;
        private string _title;
        private string _url;
        private string _plugin;
        private string _directory;
        private string _status;

        public bool Import { get => _import; set => Set(ref _import, value); }
        public string Title { get => _title; set => Set(ref _title, value); }
        public string URL { get => _url; set => Set(ref _url, value); }
        public string Plugin { get => _plugin; set => Set(ref _plugin, value); }
        public string Directory { get => _directory; set => Set(ref _directory, value); }
        public string Status { get => _status; set => Set(ref _status, value); }

        /// <summary>
        /// The site already stored in a folder, for rows found by the folder import.
        /// </summary>
        public Website GeneratedWebsite { get; set; }
    }
}
