/*
 * Keeps a site's history, download queue and failed files, loading them from the site's XML files
 * in Init and saving them back on request. DownloadPostsFound empties the queue with a bounded
 * number of concurrent download tasks. Each result updates FailedPosts under a lock on that list,
 * the same lock SaveFailed takes. Every status change goes to the site's own status object and,
 * when set, to the shared RipperStatus. Files count as equal by Key, which is what lets the
 * history set and the failure lookup match entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TumblRipper.Common.lib;
using TumblRipper.PluginInterface;

namespace TumblRipper.Common
{
    /// <summary>
    /// Holds a site's history, queue and failures, downloads the queue into the site's folder and
    /// reports to the site's status and to the shared status object.
    /// </summary>
    public class Ripper : IRipper
    {
        public Website Website { get; }

        /// <summary>
        /// The status shared with the status window; may be null.
        /// </summary>
        public RipperStatusObject RipperStatus { get; set; }
        public IDownloader Downloader { get; set; } = new Downloader();
        public HashSet<IFileToDownload> History { get; private set; } = new HashSet<IFileToDownload>();
        public Queue<IFileToDownload> PostsFound { get; set; } = new Queue<IFileToDownload>();
        public List<IFileToDownloadFailed> FailedPosts { get; private set; } = new List<IFileToDownloadFailed>();

        public Ripper(Website website)
        {
            Website = website;
        }

        /// <summary>
        /// Loads history, failed and pending from the site's files.
        /// </summary>
        public void Init()
        {
            // A HashSet built this way keeps one entry per key, so duplicate keys in the history
            // file collapse to one.
            History = new HashSet<IFileToDownload>(LoadList<FileToDownload>(Website.HistoryFilePath));
            FailedPosts = LoadList<FileToDownloadFailed>(Website.FailedFilePath).Cast<IFileToDownloadFailed>().ToList();
            PostsFound = new Queue<IFileToDownload>(LoadList<FileToDownload>(Website.PendingFilePath));
        }

        internal static List<T> LoadList<T>(string path)
        {
            // A missing file gives an empty list; a file that does not deserialize makes ReadXml
            // throw.
            return File.Exists(path) ? Utils.ReadXml<List<T>>(path) : new List<T>();
        }

        public void SaveHistory()
        {
            // Entries are copied to the concrete FileToDownload type because XmlSerializer cannot
            // serialize interface-typed items.
            Utils.WriteXml(Website.HistoryFilePath, History.Select(FileToDownload.From).ToList());
        }

        public void SaveFailed()
        {
            // This takes the lock the download tasks hold while they change FailedPosts, so the
            // list is never written while half-updated.
            lock (FailedPosts)
                Utils.WriteXml(Website.FailedFilePath, FailedPosts.Select(f => new FileToDownloadFailed(f, f.ErrorCode)).ToList());
        }

        public void SavePostsFound()
        {
            Utils.WriteXml(Website.PendingFilePath, PostsFound.Select(FileToDownload.From).ToList());
        }

        public IFileToDownload NewDownloadFile(string url, string filename, string key)
        {
            return new FileToDownload { Url = url, Filename = filename, Key = key };
        }

        public string MakeValidFileName(string name)
        {
            return Utils.PathCleaner(name);
        }

        /// <summary>
        /// Downloads the queue, up to MaxDownloadThreads at once, until it is empty or the token is
        /// cancelled. A failure goes into FailedPosts with its code, a success leaves it.
        /// </summary>
        public void DownloadPostsFound(CancellationToken ct)
        {
            // The total is fixed before the loop, so the percentage is measured against the
            // starting queue. When the queue is empty the loop never runs, and nothing is divided
            // by zero.
            var total = PostsFound.Count;
            var done = 0;
            var tasks = new List<Task>();
            using (var slots = new SemaphoreSlim(Math.Max(1, MySettings.Instance.AppSettings.MaxDownloadThreads)))
            {
                while (PostsFound.Count > 0 && !ct.IsCancellationRequested)
                {
                    // The caller blocks here until a slot is free, so at most MaxDownloadThreads
                    // downloads run at once. Only this thread dequeues.
                    slots.Wait();
                    var file = PostsFound.Dequeue();
                    UpdateStatusPendingPosts(PostsFound.Count);
                    // Cancellation only stops new files from being dequeued; files still queued
                    // stay in PostsFound. Downloads already started are not given the token, and
                    // WaitAll waits for them.
                    tasks.Add(Task.Run(async () =>
                    {
                        FileToDownloadStatusCodes code;
                        try
                        {
                            code = await Downloader.DownloadFileAsync(file, Website.LocalDir);
                        }
                        catch (Exception)
                        {
                            // Any exception from the downloader counts as an Error result, so the
                            // task still records it and releases its slot.
                            code = FileToDownloadStatusCodes.Error;
                        }
                        lock (FailedPosts)
                        {
                            RecordResult(file, code);
                            // This uses integer division: with total 8, the third completion
                            // reports 100*3/8 = 37. The value reaches 100 only when every file is
                            // done.
                            UpdatePercentageComplete(100 * ++done / total);
                        }
                        slots.Release();
                    }));
                }
                Task.WaitAll(tasks.ToArray());
            }
            UpdateStatusFailedPosts(FailedPosts.Count);
        }

        /// <summary>
        /// Called under the FailedPosts lock, so results and progress are recorded in order.
        /// </summary>
        private void RecordResult(IFileToDownload file, FileToDownloadStatusCodes code)
        {
            // Find uses FileToDownload.Equals, so an earlier failure with the same key is found.
            var failed = FailedPosts.Find(f => f.Equals(file));
            // On success, any earlier failure entry is removed; Remove(null) does nothing when
            // there was none. A repeated failure updates the code of the existing entry instead of
            // adding a second one.
            if (code == FileToDownloadStatusCodes.OK)
                FailedPosts.Remove(failed);
            else if (failed != null)
                failed.ErrorCode = code;
            else
                FailedPosts.Add(new FileToDownloadFailed(file, code));
        }

        public void UpdateStatusText(string text)
        {
            Update(s => s.DisplayStatus = text);
        }

        public void UpdatePercentageComplete(int percentage)
        {
            Update(s => s.PercentageComplete = percentage);
        }

        public void UpdateStatusTotalPosts(int count)
        {
            Update(s => s.TotalPosts = count);
        }

        public void UpdateStatusPendingPosts(int count)
        {
            Update(s => s.PendingPosts = count);
        }

        public void UpdateStatusFailedPosts(int count)
        {
            Update(s => s.FailedPosts = count);
        }

        private void Update(Action<RipperStatusObject> change)
        {
            // The site's own status is always updated; the shared status only when one was
            // assigned, as Controller.Start does.
            change(Website.Status);
            if (RipperStatus != null)
                change(RipperStatus);
        }
    }

    /// <summary>
    /// A file to fetch; equal to any other file with the same key.
    /// </summary>
    public class FileToDownload : IFileToDownload
    {
        public string Url { get; set; }
        public string Filename { get; set; }
        public string Key { get; set; }

        internal static FileToDownload From(IFileToDownload f)
        {
            return new FileToDownload { Url = f.Url, Filename = f.Filename, Key = f.Key };
        }

        public override bool Equals(object obj)
        {
            // Url and Filename play no part: two files with the same key are equal, and two files
            // with null keys are equal too.
            return obj is IFileToDownload f && f.Key == Key;
        }

        public override int GetHashCode()
        {
            // A null key hashes to 0, which matches Equals treating null keys as equal.
            return Key?.GetHashCode() ?? 0;
        }
    }

    public class FileToDownloadFailed : FileToDownload, IFileToDownloadFailed
    {
        public FileToDownloadStatusCodes ErrorCode { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to read Failed.xml.
        /// </summary>
        public FileToDownloadFailed()
        {
        }

        /// <summary>
        /// This copies the fields into a new concrete object so the failure list can be serialized.
        /// </summary>
        public FileToDownloadFailed(IFileToDownload f, FileToDownloadStatusCodes code)
        {
            Url = f.Url;
            Filename = f.Filename;
            Key = f.Key;
            ErrorCode = code;
        }
    }
}
