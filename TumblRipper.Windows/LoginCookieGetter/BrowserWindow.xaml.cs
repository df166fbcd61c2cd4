using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TumblRipper.Windows.LoginCookieGetter
{
    /// <summary>
    /// A browser the user signs in with; its cookies for the page's address are then handed on.
    /// </summary>
    public partial class BrowserWindow
    {
        private const int INTERNET_COOKIE_HTTPONLY = 0x2000;

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);

        /// <summary>
        /// The address given to NavigateTo, kept because the browser is gone once the window has closed.
        /// </summary>
        private Uri _address;

        public BrowserWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Has the browser control render pages as the installed Internet Explorer 11 does,
        /// rather than in its default IE7 mode.
        /// </summary>
        public static void Init()
        {
            var exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                key.SetValue(exe, 11001, RegistryValueKind.DWord);
        }

        public void NavigateTo(string url)
        {
            _address = new Uri(url);
            Browser.Navigate(_address);
        }

        /// <summary>
        /// The cookies of the address navigated to (its host's), HttpOnly ones included.
        /// </summary>
        public Task<List<Cookie>> getCookies()
        {
            var uri = _address;
            var cookies = new List<Cookie>();
            var size = 0;
            if (uri == null || !InternetGetCookieEx(uri.AbsoluteUri, null, null, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                return Task.FromResult(cookies);

            var data = new StringBuilder(size);
            if (InternetGetCookieEx(uri.AbsoluteUri, null, data, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                foreach (var pair in data.ToString().Split(';').Select(p => p.Trim()).Where(p => p.Contains('=')))
                {
                    var at = pair.IndexOf('=');
                    cookies.Add(new Cookie(pair.Substring(0, at), pair.Substring(at + 1), "/", uri.Host));
                }
            return Task.FromResult(cookies);
        }
    }
}
