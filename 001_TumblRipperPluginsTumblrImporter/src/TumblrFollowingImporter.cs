namespace TumblRipper.Plugins.Tumblr.Importer
{
    using System;
    using System.Collections.Generic;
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
                var microsoft       = this.fetchHTMLPage("http://www.tumblr.com/following");
                var followingFollowings = this.ParseFollowingPage(microsoft);
                return followingFollowings;
            }
            catch (Exception)
            {
                // Any failure, including a page with no avatar links, is reported as a credential
                // problem; the original exception is dropped.
                throw new Exception("Error loading Followers. Check user/pass");
            }
        }

        private string fetchHTMLPage(string url)
        {
            // Passed by ref so cookies set by this request replace the session cookies kept from
            // login.
            var microsoft = MyDownloader.GetWebPage(url, ref this.MyCookies);
            return microsoft;
        }

        private IList<string> ParseFollowingPage(string html)
        {
            var d = new List<string>();
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var articles = doc.DocumentNode.SelectSingleNode("//div[@id='left_column']");
            // The XPath starts with "//", so it searches the whole document, not just the left
            // column; SelectNodes returns null when nothing matches, which the foreach turns into
            // an exception.
            foreach (var element in articles.SelectNodes("//a[@class='avatar']"))
            {
                var website = element.Attributes["href"].Value;
                website     = website.Replace("https://", "");
                website     = website.Replace("http://", "");
                d.Add(website);
            }

            return d;
        }
    }
}
