using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace TumblRipper.Common.lib
{
    /// <summary>
    /// Tells the usage-statistics server which plugins are used, when the user allows it.
    /// </summary>
    public static class AnonymousUsageStats
    {
        internal static readonly string StatsURL = "https://stats.vendor.example/tumblripper/3/entry";

        public static Task AddEntry(string plugin, string url)
        {
            return Post("add", plugin, url);
        }

        public static Task ImportEntry(string plugin, string url)
        {
            return Post("import", plugin, url);
        }

        /// <summary>
        /// Sent in the background; errors are ignored.
        /// </summary>
        private static Task Post(string action, string plugin, string url)
        {
            if (!MySettings.Instance.AppSettings.AnonymousUsage)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                var cookies = new List<Cookie>();
                new Downloader().PostWebPage(StatsURL,
                    new Dictionary<string, string> { { "action", action }, { "plugin", plugin }, { "url", url } }, ref cookies);
            });
        }
    }
}
