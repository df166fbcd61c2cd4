using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TumblRipper.Common;
using TumblRipper.PluginInterface;
using TumblRipper.Plugins.Tumblr.Importer;
using TumblRipper.Plugins.Tumblr.Tags;
using TumblrStandIn;
using Xunit;

namespace TumblRipper.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// A bool sets a PluginOptionBoolean, and any other value is cast to string for a
        /// PluginOptionText. Any other value type throws InvalidCastException, and an unknown key
        /// throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, PluginOption> Panel(string plugin, params (string Key, object Value)[] values)
        {
            var panel = PluginLoader.GetPlugin(plugin).GetControlPanel(null);
            foreach (var (key, value) in values)
                if (value is bool b)
                    ((PluginOptionBoolean)panel[key]).Value = b;
                else
                    ((PluginOptionText)panel[key]).Value = (string)value;
            return panel;
        }

        private static string[] Files(Website site)
        {
            // The ordinal sort keeps the order of names holding "#", "_" or spaces the same
            // whatever the culture.
            return Directory.GetFiles(site.LocalDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public async Task LikesRunDownloadsEveryLikedFileAndASecondRunQueuesNothingNew()
        {
            var likes = PluginLoader.GetPlugin("Tumblr Likes");
            var config = likes.GetConfiguration(Panel("Tumblr Likes", ("Login", "me@example.com"), ("Password", "secret")));
            var site = TestEnvironment.NewSite("Tumblr Likes", "www.tumblr.com/likes", config);
            var status = new RipperStatusObject();

            await Controller.Start(site, CancellationToken.None, null, status);

            // Names are "Id Slug.ext", and the second file of the photoset gets "_1". Each file's
            // content is expected to be MediaBytes of its media name.
            Assert.Equal(new[] { "101 first photo.jpg", "102 a set.jpg", "102 a set_1.jpg", "103 moving.mp4" }, Files(site));
            Assert.Equal(StandIn.MediaBytes("tumblr_v1.mp4"), File.ReadAllBytes(Path.Combine(site.LocalDir, "103 moving.mp4")));
            Assert.Equal(("done", 4), (status.DisplayStatus, status.TotalPosts));

            // After the file is deleted, the second run is expected to fetch nothing new: still 3
            // files and 4 total, so the history stops it being downloaded again.
            File.Delete(Path.Combine(site.LocalDir, "101 first photo.jpg"));
            await Controller.Start(site, CancellationToken.None, null, status);
            Assert.Equal(3, Files(site).Length);
            Assert.Equal(4, status.TotalPosts);

            var unknown = TestEnvironment.NewSite("Nothing", "www.tumblr.com/likes", config);
            // An unknown plugin name makes Start throw, and also leaves the error text in the
            // site's own status.
            await Assert.ThrowsAnyAsync<Exception>(() => Controller.Start(unknown, CancellationToken.None, null, status));
            Assert.Equal("Error : Unknown plugin Nothing", unknown.Status.DisplayStatus);
        }

        [Fact]
        public async Task LikesValidateSettingsChecksTheSignIn()
        {
            var likes = PluginLoader.GetPlugin("Tumblr Likes");
            // A valid panel gives null, and each failure gives its message. An empty login is
            // caught with its own message.
            Assert.Null(await likes.ValidateSettings(Panel("Tumblr Likes", ("Login", "me@example.com"), ("Password", "secret")), ""));
            Assert.Equal("Error logging in. Check user/pass", await likes.ValidateSettings(Panel("Tumblr Likes", ("Login", "me@example.com"), ("Password", "wrong")), ""));
            Assert.Equal("Login is empty", await likes.ValidateSettings(Panel("Tumblr Likes", ("Login", ""), ("Password", "secret")), ""));
        }

        /// <summary>
        /// The settings are stored as XML in the site's plugin-settings text. No status object is
        /// passed.
        /// </summary>
        private static async Task<Website> RunTags(TumblrSettings settings)
        {
            var xml = new StringWriter();
            new XmlSerializer(typeof(TumblrSettings)).Serialize(xml, settings);
            var site = TestEnvironment.NewSite("Tumblr Tags", "www.tumblr.com/tagged/cats", xml.ToString());
            await Controller.Start(site, CancellationToken.None, null, null);
            return site;
        }

        [Fact]
        public async Task TagsRunHonoursMediaTypesIgnoredExtensionsTagNamingAndLimit()
        {
            var site = await RunTags(new TumblrSettings
            {
                Search = "cats", DoPhotos = true, DoVideos = false, DoAudio = true, DoRename = true, DoTags = true,
                IgnoreExtensions = { "gif" }, LimitItems = 2
            });
            // With the limit of 2, only two files are expected. With DoTags on, a file's tags are
            // added to its name, and the gif and the video are left out.
            Assert.Equal(new[] { "201 cat pic #cats #cute.jpg", "203 cat song #cats.mp3" }, Files(site));
            Assert.Equal(StandIn.MediaBytes("meow.mp3"), File.ReadAllBytes(Path.Combine(site.LocalDir, "203 cat song #cats.mp3")));

            // The first page holds nothing wanted; the walk still goes on to the second.
            site = await RunTags(new TumblrSettings { Search = "cats", DoPhotos = false, DoAudio = true });
            // Without DoRename the file keeps its media name.
            Assert.Equal(new[] { "meow.mp3" }, Files(site));
        }

        [Fact]
        public void FollowingImporterReturnsTheFollowedBlogsOrItsMessage()
        {
            var importer = new TumblrFollowingImporter();
            // Followed blogs come back as hosts with a trailing slash. A wrong password throws
            // with the message checked below.
            Assert.Equal(new[] { "alpha.tumblr.com/", "beta.tumblr.com/" }, importer.GetWebsites(new Downloader(), "me@example.com", "secret", null));
            var e = Assert.ThrowsAny<Exception>(() => importer.GetWebsites(new Downloader(), "me@example.com", "wrong", null));
            Assert.Equal("Error loading Followers. Check user/pass", e.Message);
        }

        [Fact]
        public void LoaderListsBothPluginsAndEachAcceptsItsOwnUrlKind()
        {
            // Exactly two plugins are expected. Each one accepts only its own kinds of URL: Tags
            // takes both tagged and search URLs.
            Assert.Equal(new[] { "Tumblr Likes", "Tumblr Tags" }, PluginLoader.GetListPlugins().OrderBy(p => p));
            Assert.Null(PluginLoader.GetPlugin("Nothing"));
            var likes = PluginLoader.GetPlugin("Tumblr Likes");
            var tags = PluginLoader.GetPlugin("Tumblr Tags");
            Assert.True(likes.ValidateUrl("www.tumblr.com/likes", ""));
            Assert.False(likes.ValidateUrl("www.tumblr.com/tagged/cats", ""));
            Assert.True(tags.ValidateUrl("www.tumblr.com/tagged/cats", ""));
            Assert.True(tags.ValidateUrl("www.tumblr.com/search/cats", ""));
            Assert.False(tags.ValidateUrl("www.tumblr.com/likes", ""));
        }

        [Fact]
        public async Task ControlPanelTurnedIntoConfigurationAndReadBackKeepsItsValues()
        {
            var tags = PluginLoader.GetPlugin("Tumblr Tags");
            var config = tags.GetConfiguration(Panel("Tumblr Tags", ("Search", "cats"), ("Photos", false), ("Videos", true), ("Tags", true), ("Username", "me")));
            var panel = tags.GetControlPanel(config);
            // Rename is not set in the panel, so the false read back here is the default.
            Assert.Equal(("cats", false, true, false, true, "me"), (((PluginOptionText)panel["Search"]).Value, ((PluginOptionBoolean)panel["Photos"]).Value,
                ((PluginOptionBoolean)panel["Videos"]).Value, ((PluginOptionBoolean)panel["Rename"]).Value, ((PluginOptionBoolean)panel["Tags"]).Value, ((PluginOptionText)panel["Username"]).Value));
            Assert.Equal("You won't download anything. Please check either Photos, Videos or Audio",
                await tags.ValidateSettings(Panel("Tumblr Tags", ("Photos", false)), ""));

            var likes = PluginLoader.GetPlugin("Tumblr Likes");
            var likesPanel = likes.GetControlPanel(likes.GetConfiguration(Panel("Tumblr Likes", ("Login", "me"), ("Password", "pw"))));
            Assert.Equal(("me", "pw"), (((PluginOptionText)likesPanel["Login"]).Value, ((PluginOptionText)likesPanel["Password"]).Value));
        }
    }
}
