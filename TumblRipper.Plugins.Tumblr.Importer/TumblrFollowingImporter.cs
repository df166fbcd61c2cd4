namespace TumblRipper.Plugins.Tumblr.Importer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Common;
    using HtmlAgilityPack;
    using PluginInterface;

    //Import a users following list
    public class TumblrFollowingImporter
    {
        private List<Cookie> MyCookies;

        private IDownloader MyDownloader { get; set; }

        public IList<string> GetWebsites(IDownloader Downloader, string username, string password, IUserInterfaceTrigger UserInterfaceTrigger)
        {
            MyDownloader = Downloader;
            MyCookies    = TumblrLogin.Login(MyDownloader, username, password, UserInterfaceTrigger);
            try
            {
                var html = this.fetchHTMLPage("http://www.tumblr.com/following");
                return this.ParseFollowingPage(html);
            }
            catch (Exception e)
            {
                // Any failure, including a page without the left column, is reported as a
                // credential problem; the original exception is kept as the inner one.
                throw new Exception("Error loading Followers. Check user/pass", e);
            }
        }

        private string fetchHTMLPage(string url)
        {
            // Passed by ref so cookies set by this request replace the session cookies kept from
            // login.
            return MyDownloader.GetWebPage(url, ref this.MyCookies);
        }

        private IList<string> ParseFollowingPage(string html)
        {
            var websites = new List<string>();
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var leftColumn = doc.DocumentNode.SelectSingleNode("//div[@id='left_column']");
            // Only the left column's avatar links are taken; a column without any gives an empty
            // list. A page without the column (the sign-in page) throws.
            foreach (var element in leftColumn.SelectNodes(".//a[@class='avatar']") ?? Enumerable.Empty<HtmlNode>())
            {
                var website = element.Attributes["href"].Value;
                website     = website.Replace("https://", "");
                website     = website.Replace("http://", "");
                websites.Add(website);
            }

            return websites;
        }
    }
}
