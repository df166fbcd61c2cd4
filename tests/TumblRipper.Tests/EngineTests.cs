using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TumblRipper.Common;
using TumblRipper.Common.lib;
using TumblRipper.PluginInterface;
using System.Xml.Serialization;
using TumblrStandIn;
using Xunit;

namespace TumblRipper.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// A fresh XmlSerializer reads the file, so the result reflects the last SaveWebsites or
        /// RemoveWebsite and not the in-memory WebsiteFilePaths list.
        /// </summary>
        private static MySettings Stored()
        {
            using (var file = File.OpenRead(Path.Combine(MySettings.Instance.BasePath, "Settings.xml")))
                return (MySettings)new XmlSerializer(typeof(MySettings)).Deserialize(file);
        }

        [Fact]
        public void SiteIsSavedListedLoadedAndRemovedWithItsPluginSettings()
        {
            var settings = MySettings.Instance;
            var site = TestEnvironment.NewSite("Tumblr Tags", "www.tumblr.com/tagged/cats", "<site settings/>");
            // The path has to be in WebsiteFilePaths before SaveWebsites runs, since the stored
            // file is what the first assertion reads.
            settings.WebsiteFilePaths.Add(site.LocalDir);
            settings.SaveWebsites();
            settings.SavePluginSettingsFileDefaults("Tumblr Tags", "<defaults/>");

            Assert.Contains(site.LocalDir, Stored().WebsiteFilePaths);
            // The path is given with a trailing separator, yet LocalDir is expected to come back
            // without one.
            var loaded = settings.LoadWebsite(site.LocalDir + Path.DirectorySeparatorChar);
            Assert.Equal(site.LocalDir, loaded.LocalDir);
            Assert.Equal(("Tumblr Tags", "www.tumblr.com/tagged/cats", true), (loaded.PluginInName, loaded.Url, loaded.Enabled));
            Assert.Equal("<site settings/>", settings.LoadPluginSettingsFile(loaded.PluginSettingsFilePath));
            Assert.Equal("<defaults/>", settings.LoadPluginSettingsFileDefaults("Tumblr Tags"));
            // With no defaults saved for a plugin, the result is null. A folder holding no site
            // also gives null rather than an exception.
            Assert.Null(settings.LoadPluginSettingsFileDefaults("Tumblr Likes"));
            Assert.Null(settings.LoadWebsite(Path.Combine(TestEnvironment.Root, "nothing here")));

            // Removing a site is expected to drop it from the stored list while leaving its site
            // file on disk.
            settings.RemoveWebsite(loaded);
            Assert.DoesNotContain(site.LocalDir, Stored().WebsiteFilePaths);
            Assert.True(File.Exists(loaded.WebsiteFilePath));
        }

        [Fact]
        public void RipperSavesAndLoadsHistoryFailedAndPending()
        {
            var site = TestEnvironment.NewSite("Tumblr Likes", "www.tumblr.com/likes", "");
            var ripper = new Ripper(site);
            ripper.Init();
            var first = ripper.NewDownloadFile("https://64.media.tumblr.com/1/a.jpg", "a.jpg", "https://64.media.tumblr.com/1/a.jpg");
            var second = ripper.NewDownloadFile("https://64.media.tumblr.com/1/b.jpg", "b.jpg", "https://64.media.tumblr.com/1/b.jpg");
            ripper.History.Add(first);
            ripper.History.Add(second);
            // second is both in History and pending, and first is both in History and failed.
            // After reloading, that gives 2 history, 1 pending and 1 failed, and the status object
            // at the end is expected to show the same counts.
            ripper.PostsFound.Enqueue(second);
            ripper.FailedPosts.Add(new FileToDownloadFailed(first, FileToDownloadStatusCodes.NotFound));
            ripper.SaveHistory();
            ripper.SaveFailed();
            ripper.SavePostsFound();

            var again = new Ripper(site);
            again.Init();
            Assert.Equal(2, again.History.Count);
            // A FileToDownload that carries only the Key is expected to match the reloaded entry.
            Assert.Contains(new FileToDownload { Key = first.Key }, again.History);
            Assert.Equal("b.jpg", Assert.Single(again.PostsFound).Filename);
            Assert.Equal(FileToDownloadStatusCodes.NotFound, Assert.Single(again.FailedPosts).ErrorCode);

            site.InitStatusObject();
            Assert.Equal((2, 1, 1), (site.Status.TotalPosts, site.Status.PendingPosts, site.Status.FailedPosts));
        }

        [Fact]
        public void RipperDownloadsThroughTheProxyAndMovesAMissingFileIntoFailed()
        {
            var site = TestEnvironment.NewSite("Tumblr Likes", "www.tumblr.com/likes", "");
            var status = new RipperStatusObject();
            var ripper = new Ripper(site) { RipperStatus = status };
            ripper.Init();
            var found = ripper.NewDownloadFile("https://64.media.tumblr.com/101/tumblr_p1_1280.jpg", "found.jpg", "found");
            var missing = ripper.NewDownloadFile("https://64.media.tumblr.com/101/nothing.jpg", "missing.jpg", "missing");
            // found starts out as failed with Error. After it downloads, the test expects it gone
            // from FailedPosts, so a success clears an earlier failure.
            ripper.FailedPosts.Add(new FileToDownloadFailed(found, FileToDownloadStatusCodes.Error));
            ripper.PostsFound.Enqueue(found);
            ripper.PostsFound.Enqueue(missing);
            // missing is queued twice, but only one failed entry is expected for it, with NotFound
            // as its code.
            ripper.PostsFound.Enqueue(missing);

            ripper.DownloadPostsFound(CancellationToken.None);

            Assert.Equal(StandIn.MediaBytes("tumblr_p1_1280.jpg"), File.ReadAllBytes(Path.Combine(site.LocalDir, "found.jpg")));
            Assert.False(File.Exists(Path.Combine(site.LocalDir, "missing.jpg")));
            var failed = Assert.Single(ripper.FailedPosts);
            Assert.Equal(("missing", FileToDownloadStatusCodes.NotFound), (failed.Key, failed.ErrorCode));
            // The percentage is expected to reach 100 even though one file failed.
            Assert.Equal((100, 1), (status.PercentageComplete, status.FailedPosts));
            Assert.Equal(1, site.Status.FailedPosts);

            Assert.Contains("<title>alpha</title>", Downloader.GetWebPage("http://alpha.tumblr.com/"));
            Assert.ThrowsAny<Exception>(() => Downloader.GetWebPage("http://www.tumblr.com/nothing"));
        }

        [Fact]
        public void StoredLicenceRefusedByTheServerLeavesTheFreeEdition()
        {
            MySettings.Instance.Licence = new Licence { Email = "me@example.com", Serial = "1234-5678" };
            try
            {
                Assert.False(MySettings.Instance.IsLicensed());
            }
            finally
            {
                MySettings.Instance.Licence = null;
            }
        }

        [Fact]
        public void VersionTwoImportReadsTheBlogsAndThrowsOnAMissingOrBrokenFile()
        {
            var path = Importer.V2.Importer.SettingsFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<ArrayOfBlog><Blog><Name>Alpha</Name><Url>alpha.tumblr.com</Url></Blog><Blog><Name>Beta</Name><Url>beta.tumblr.com</Url></Blog></ArrayOfBlog>");
            var blogs = new Importer.V2.Importer().Import();
            Assert.Equal(new[] { "Alpha:alpha.tumblr.com", "Beta:beta.tumblr.com" }, blogs.Select(b => b.Name + ":" + b.Url));

            // A truncated file and then a deleted file are both expected to throw, rather than
            // give an empty list.
            File.WriteAllText(path, "<ArrayOfBlog><Blog>");
            Assert.ThrowsAny<Exception>(() => new Importer.V2.Importer().Import());
            File.Delete(path);
            Assert.ThrowsAny<Exception>(() => new Importer.V2.Importer().Import());
        }

        [Fact]
        public async Task UsageStatisticsArePostedOnlyWhenAllowed()
        {
            await AnonymousUsageStats.AddEntry("Tumblr Likes", "www.tumblr.com/likes");
            // The body is expected to be form-encoded, with a space as "+" and "/" as "%2F".
            // StatsEntries collects entries from all tests, so the check is Contains rather than
            // an exact match.
            Assert.Contains("action=add&plugin=Tumblr+Likes&url=www.tumblr.com%2Flikes", TestEnvironment.Tumblr.StatsEntries);

            MySettings.Instance.AppSettings.AnonymousUsage = false;
            await AnonymousUsageStats.ImportEntry("Tumblr Tags", "www.tumblr.com/tagged/cats");
            // The setting is turned back on before the assertion, so the other tests post
            // statistics as usual.
            MySettings.Instance.AppSettings.AnonymousUsage = true;
            Assert.DoesNotContain(TestEnvironment.Tumblr.StatsEntries, e => e.Contains("Tumblr+Tags"));
        }

        [Fact]
        public void ErrorLogWritesTheExceptionUnderBasePath()
        {
            // LogError returns the path of the file it wrote, and that path is expected to sit
            // under BasePath.
            var path = new ErrorLog().LogError(new InvalidOperationException("boom"));
            Assert.StartsWith(MySettings.Instance.BasePath, path);
            Assert.Contains("boom", File.ReadAllText(path));
        }
    }
}
