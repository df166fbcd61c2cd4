/*
 * Rips the posts under one Tumblr tag in two phases. First it pages through the tag listing: each
 * page is parsed with HtmlAgilityPack into files, and the new ones are added to the ripper's
 * history and download queue. Then it saves that state, has the ripper download the queue and
 * retries any failures. ParsePage picks photo, video and audio addresses by the settings, and
 * getFilename names each file from the post's slug and tags. One cookie list, filled by a sign-in
 * when a username is set, is shared by every page request, and Settings and MyRipper must be
 * assigned before Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using HtmlAgilityPack;
using TumblRipper.PluginInterface;
using TumblRipper.Plugins.Tumblr.Common;

namespace TumblRipper.Plugins.Tumblr.Tags
{
    /// <summary>
    /// Walks the pages of posts under the searched tag, queues the media not yet in the history
    /// and then downloads them.
    /// </summary>
    public class TumblrBlogRipper
    {
        private static readonly Regex VideoRegex = new Regex(@"/video_file/t:\w*/\d*/(tumblr_\w*)(/.*)?", RegexOptions.IgnoreCase);

        private readonly TumblrWebsite _owner;
        /// <summary>
        /// Stays empty, so pages load without a session, unless a username is set; it is passed by
        /// ref so the downloader can update it between page requests.
        /// </summary>
        private List<Cookie> SessionCookies = new List<Cookie>();

        public IRipper MyRipper { get; set; }
        public TumblrSettings Settings { get; set; }

        public TumblrBlogRipper(TumblrWebsite owner)
        {
            _owner = owner;
        }

        public void Start(CancellationToken ct)
        {
            MyRipper.UpdatePercentageComplete(0);
            if (!String.IsNullOrEmpty(Settings.Username))
            {
                MyRipper.UpdateStatusText("Logging in with " + Settings.Username);
                SessionCookies = TumblrLogin.Login(MyRipper.Downloader, Settings.Username, Settings.Password, _owner.UserInterfaceTrigger);
            }

            int queued = 0;
            // The tag is escaped into the path, so a search "cute cats" starts at
            // "/tagged/cute%20cats"; later values come from each page's next link, which is
            // relative to the site root.
            string nextPage = "/tagged/" + Uri.EscapeDataString(Settings.Search);

            // Stops at the last page, on cancellation, at a page that holds nothing new, or once
            // LimitItems files are queued.
            while (nextPage != null && !ct.IsCancellationRequested && queued < Settings.LimitItems)
            {
                MyRipper.UpdateStatusText("Loading page " + nextPage);
                string html = MyRipper.Downloader.GetWebPage("https://www.tumblr.com" + nextPage, ref SessionCookies);
                if (html == null)
                    throw new Exception("Cannot Load tagged page " + nextPage);

                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(html);
                List<IFileToDownload> found = ParsePage(doc);
                // A page whose files are all already in the history ends the walk, taken as the
                // point where the previous rip left off; a page yielding no files at all does not
                // end it.
                if (found.Count > 0 && found.All(MyRipper.History.Contains))
                    break;

                // TakeWhile re-reads queued after each item, so queuing stops exactly at
                // LimitItems; History.Add is false for a file already seen, which is then neither
                // queued nor counted.
                foreach (IFileToDownload f in found.TakeWhile(f => queued < Settings.LimitItems))
                    if (MyRipper.History.Add(f))
                    {
                        MyRipper.PostsFound.Enqueue(f);
                        queued++;
                    }

                MyRipper.UpdateStatusTotalPosts(MyRipper.History.Count);
                MyRipper.UpdateStatusPendingPosts(MyRipper.PostsFound.Count);
                // No next link gives null, which ends the loop at the last page.
                nextPage = doc.DocumentNode.SelectSingleNode("//a[@id='next_page_link']")?.GetAttributeValue("href", null);
            }

            MyRipper.UpdateStatusText("Downloading ...");
            // History, failures and queue are written out before any download begins.
            MyRipper.SaveHistory();
            MyRipper.SaveFailed();
            MyRipper.SavePostsFound();
            MyRipper.DownloadPostsFound(ct);

            // Failed files are queued again for at most two more passes.
            for (int retry = 0; MyRipper.FailedPosts.Count > 0 && retry < 2 && !ct.IsCancellationRequested; retry++)
            {
                MyRipper.UpdateStatusText($"Got {MyRipper.FailedPosts.Count} errors. Retrying {retry + 1}/3");
                // Each failed file goes back on the queue for the next DownloadPostsFound pass,
                // with a one second pause after each pass.
                foreach (IFileToDownloadFailed f in MyRipper.FailedPosts)
                    MyRipper.PostsFound.Enqueue(f);
                MyRipper.DownloadPostsFound(ct);
                Thread.Sleep(1000);
            }

            MyRipper.UpdateStatusFailedPosts(MyRipper.FailedPosts.Count);
            MyRipper.UpdateStatusText(MyRipper.FailedPosts.Count > 0 ? $"done with {MyRipper.FailedPosts.Count} errors" : "done");
            MyRipper.SaveFailed();
            MyRipper.SavePostsFound();
        }

        /// <summary>
        /// The files of the page's posts that the settings ask for, in page order.
        /// </summary>
        public List<IFileToDownload> ParsePage(HtmlDocument doc)
        {
            var result = new List<IFileToDownload>();
            // The concat trick matches "post" as a whole class word: class "post photo" matches,
            // "postcard" does not.
            var posts = doc.DocumentNode.SelectNodes("//ol[@id='posts']//div[contains(concat(' ', @class, ' '), ' post ')]");
            if (posts == null)
                return result;

            foreach (HtmlNode post in posts)
            {
                var urls = new List<string>();
                if (Settings.DoPhotos)
                {
                    urls.AddRange(Values(post, ".//a[contains(@class,'high_res_link')]", "data-big-photo"));
                    urls.AddRange(Values(post, ".//a[contains(@class,'photoset_photo')]", "href"));
                    urls.AddRange(Values(post, ".//figure[contains(@class,'tmblr-full')]//img", "src"));
                }
                if (Settings.DoVideos)
                    urls.AddRange(Values(post, ".//video/source", "src")
                        .Select(u => $"https://ve.media.tumblr.com/{VideoRegex.Match(u).Groups[1].Value}.mp4"));
                if (Settings.DoAudio)
                    urls.AddRange(Values(post, ".//audio/source", "src"));

                // For href ".../post/12345/my-slug" the name is "12345 my-slug"; a post with no
                // such link gets "", which keeps the server's file name.
                string href = post.SelectSingleNode(".//a[@class='post_info_link']")?.GetAttributeValue("href", "") ?? "";
                int at = href.IndexOf("/post/", StringComparison.InvariantCultureIgnoreCase);
                string postName = at < 0 ? "" : WebUtility.HtmlDecode(href.Substring(at + 6).Replace("/", " "));
                // The last path segment is URL-decoded, so ".../tagged/cute%20cats" gives the tag
                // "cute cats".
                List<string> tags = Values(post, ".//a[@class='post_tag']", "href").Select(t => WebUtility.UrlDecode(t.Substring(t.LastIndexOf('/') + 1))).ToList();

                // Counts only files kept after the extension filter, so the first kept file of a
                // post has no suffix and the next gets "_1".
                int number = 0;
                foreach (string url in urls)
                {
                    string ext = Path.GetExtension(new Uri(url).LocalPath);
                    // Dots are stripped on both sides and case is ignored, so ".JPG" in the
                    // settings skips "photo.jpg".
                    if (Settings.IgnoreExtensions.Any(e => e.TrimStart('.').Equals(ext.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
                        continue;
                    result.Add(MyRipper.NewDownloadFile(url, getFilename(url, postName, tags, number++), url));
                }
            }
            return result;
        }

        private static IEnumerable<string> Values(HtmlNode node, string xpath, string attribute)
        {
            // A missing match gives an empty sequence instead of null, and nodes lacking the
            // attribute are dropped.
            return (node.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>())
                .Select(n => n.GetAttributeValue(attribute, null)).Where(v => v != null);
        }

        /// <summary>
        /// The server's file name, or the post's slug with a number after the first file when
        /// DoRename, followed by the post's tags when DoTags.
        /// </summary>
        private string getFilename(string url, string postName, List<string> tags, int number)
        {
            string path = new Uri(url).LocalPath;
            string filename = Path.GetFileNameWithoutExtension(path);
            // With DoRename, slug "12345 my-slug" and number 1 this gives "12345 my slug_1";
            // DoTags then adds " #cute cats", and the extension from the address is kept.
            if (Settings.DoRename && postName.Length > 0)
                filename = postName.Replace("-", " ") + (number > 0 ? "_" + number : "");
            if (Settings.DoTags && tags.Count > 0)
                filename += " " + String.Join(" ", tags.Select(t => "#" + t));
            return MyRipper.MakeValidFileName(filename + Path.GetExtension(path));
        }
    }
}
