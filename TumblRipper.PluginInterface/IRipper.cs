using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TumblRipper.PluginInterface
{
    /// <summary>
    /// The program's side of a rip: the site's history, queue and failures, the downloads and the
    /// status shown to the user.
    /// </summary>
    public interface IRipper
    {
        IDownloader Downloader { get; }
        HashSet<IFileToDownload> History { get; }
        Queue<IFileToDownload> PostsFound { get; }
        List<IFileToDownloadFailed> FailedPosts { get; }

        IFileToDownload NewDownloadFile(string url, string filename, string key);
        string MakeValidFileName(string name);

        /// <summary>
        /// Downloads every queued file into the site's folder.
        /// </summary>
        void DownloadPostsFound(CancellationToken ct);
        void SaveHistory();
        void SaveFailed();
        void SavePostsFound();

        void UpdateStatusText(string text);
        void UpdatePercentageComplete(int percentage);
        void UpdateStatusTotalPosts(int count);
        void UpdateStatusPendingPosts(int count);
        void UpdateStatusFailedPosts(int count);
    }

    public interface IDownloader
    {
        /// <summary>
        /// The page, or null on a failure; the cookies the server sets are merged into cookies.
        /// </summary>
        string GetWebPage(string url, ref List<Cookie> cookies);

        /// <summary>
        /// Posts the form, as GetWebPage.
        /// </summary>
        string PostWebPage(string url, Dictionary<string, string> form, ref List<Cookie> cookies);
        Task<FileToDownloadStatusCodes> DownloadFileAsync(IFileToDownload file, string dir);
    }

    /// <summary>
    /// What a plugin may ask of the user interface.
    /// </summary>
    public interface IUserInterfaceTrigger
    {
        /// <summary>
        /// Lets the user sign in in a browser and returns its cookies.
        /// </summary>
        Task<List<Cookie>> LoginForCookiePopPup(string loginURL);
    }

    /// <summary>
    /// A file to fetch; two are the same file when their keys are equal.
    /// </summary>
    public interface IFileToDownload
    {
        string Url { get; set; }
        string Filename { get; set; }
        string Key { get; set; }
    }

    public interface IFileToDownloadFailed : IFileToDownload
    {
        FileToDownloadStatusCodes ErrorCode { get; set; }
    }

    public enum FileToDownloadStatusCodes
    {
        OK,
        NotFound,
        Error
    }
}
