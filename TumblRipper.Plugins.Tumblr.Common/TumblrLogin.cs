using System.Collections.Generic;
using System.Linq;
using System.Net;
using TumblRipper.PluginInterface;

namespace TumblRipper.Plugins.Tumblr.Common
{
    /// <summary>
    /// Signs in to Tumblr and hands back the session cookies.
    /// </summary>
    public static class TumblrLogin
    {
        public static readonly string LoginURL = "https://www.tumblr.com/login";

        /// <summary>
        /// Loads the sign-in page and posts the pair to it; signed in when the cookies then hold
        /// logged_in=1. Otherwise the trigger's sign-in browser, where one is given, supplies the
        /// cookies.
        /// </summary>
        public static List<Cookie> Login(IDownloader downloader, string username, string password, IUserInterfaceTrigger trigger)
        {
            var cookies = new List<Cookie>();
            downloader.GetWebPage(LoginURL, ref cookies);
            downloader.PostWebPage(LoginURL, new Dictionary<string, string> { { "user[email]", username }, { "user[password]", password } }, ref cookies);

            if (cookies.Any(c => c.Name == "logged_in" && c.Value == "1") || trigger == null)
                return cookies;

            return trigger.LoginForCookiePopPup(LoginURL).GetAwaiter().GetResult();
        }
    }
}
