/*
 * Sets up shared state for the test assembly: a unique temporary root, a fixed data set served by
 * a StandIn instance, and program settings that route traffic through its proxy URL. The module
 * initializer does this setup before tests run. NewSite then builds saved sites under the same
 * root. Test parallelization is off because every test shares the static MySettings.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TumblRipper.Common;
using TumblrStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TumblRipper.Tests
{
    /// <summary>
    /// Every test runs with the application-data folder in a temporary folder and reaches the
    /// Tumblr stand-in through the program's own proxy setting.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// The GUID in "N" format keeps each run's folder apart from earlier runs; the config and
        /// sites folders both live under it.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tr-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Stays null until Init assigns it.
        /// </summary>
        public static StandIn Tumblr;

        /// <summary>
        /// The first three posts are marked Liked. The last four carry the "cats" tag and cover
        /// photo, video, audio and regular post types.
        /// </summary>
        public static readonly DataSet Data = new DataSet
        {
            Email = "me@example.com",
            Password = "secret",
            Following = new List<string> { "alpha", "beta" },
            Posts = new List<Post>
            {
                new Post { Id = 101, Slug = "first-photo", Type = "photo", Media = { "tumblr_p1_1280.jpg" }, Liked = true },
                new Post { Id = 102, Slug = "a-set", Type = "photoset", Media = { "tumblr_s1_1280.jpg", "tumblr_s2_1280.jpg" }, Liked = true },
                new Post { Id = 103, Slug = "moving", Type = "video", Media = { "tumblr_v1.mp4" }, Liked = true },
                new Post { Id = 201, Slug = "cat-pic", Type = "photo", Media = { "tumblr_c1_1280.jpg", "tumblr_c2_1280.gif" }, Tags = { "cats", "cute" } },
                new Post { Id = 202, Slug = "cat-video", Type = "video", Media = { "tumblr_cv.mp4" }, Tags = { "cats" } },
                new Post { Id = 203, Slug = "cat-song", Type = "audio", Media = { "meow.mp3" }, Tags = { "cats" } },
                new Post { Id = 204, Slug = "cat-text", Type = "regular", Media = { "tumblr_c3_1280.png" }, Tags = { "cats" } },
            }
        };

        /// <summary>
        /// XDG_CONFIG_HOME is set before this method first reads MySettings.Instance.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // GetFolderPath(ApplicationData) answers "" for a folder that doesn't exist.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
            Tumblr = new StandIn(Data);
            // These settings are written after the StandIn is built, because its ProxyUrl is the
            // value used.
            MySettings.Instance.AppSettings.UseProxy = true;
            MySettings.Instance.AppSettings.ProxyUrl = Tumblr.ProxyUrl;
        }

        /// <summary>
        /// A new site in its own folder, saved with the given plugin settings.
        /// </summary>
        public static Website NewSite(string plugin, string url, string pluginSettings)
        {
            var site = new Website { Enabled = true, Title = url, Url = url, PluginInName = plugin };
            // A fresh GUID subfolder per call keeps two sites with the same url from sharing
            // files.
            site.Init(Path.Combine(Root, "sites", Guid.NewGuid().ToString("N")));
            MySettings.Instance.SaveWebsite(site);
            // The plugin settings are written to the initialised site's PluginSettingsFilePath
            // after the site itself is saved.
            MySettings.Instance.SavePluginSettingsFiles(pluginSettings, site.PluginSettingsFilePath);
            return site;
        }
    }
}
