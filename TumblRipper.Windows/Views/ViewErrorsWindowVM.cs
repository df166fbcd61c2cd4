using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TumblRipper.PluginInterface;

namespace TumblRipper.Windows.Views
{
    public class ViewErrorsWindowVM
    {
        public ObservableCollection<IFileToDownloadFailed> FailedDownloads { get; } = new ObservableCollection<IFileToDownloadFailed>();

        /// <summary>
        /// The rows selected in the grid; none until the selection first changes.
        /// </summary>
        public IEnumerable<IFileToDownloadFailed> SelectedFailedDownloads { get; set; } = Enumerable.Empty<IFileToDownloadFailed>();
    }
}
