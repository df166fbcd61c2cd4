/*
 * Gives plugins a way to show a browser login window on the UI thread and get back the cookies
 * collected there. Browser setup runs at most once per process, guarded by the static _browser
 * field, and a failure there becomes a CannotStartBrowserException.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using TumblRipper.PluginInterface;
using TumblRipper.Windows.LoginCookieGetter;

namespace TumblRipper.Windows
{
    internal class UserInterfaceTrigger : IUserInterfaceTrigger
    {
        /// <summary>
        ///     Popuo a logiin form , user can then login with Browser in the form
        /// </summary>
        /// <param name="loginURL"></param>
        /// <returns>List of Cookies</returns>
        public async Task<List<Cookie>> LoginForCookiePopPup(string loginURL)
        {
            // Invoke runs the lambda on the UI thread and returns its Task, which is awaited for
            // the cookies; ShowDialog blocks until the user closes the window.
            return await Application.Current.Dispatcher.Invoke(async () =>
            {
                if (_browser == null)
                    try
                    {
                        BrowserWindow.Init();
                    }
                    catch (System.Exception e)
                    {
                        System.Console.WriteLine(e);
                        throw new CannotStartBrowserException("Error Running BrowserWindow Init", e);
                    }

                _browser = new BrowserWindow();
                _browser.NavigateTo(loginURL);
                _browser.ShowDialog();
                return await _browser.getCookies();
            });
        }

        ~UserInterfaceTrigger()
        {
            
        }

        /// <summary>
        /// Static, so once any trigger has created a window, later triggers skip
        /// BrowserWindow.Init.
        /// </summary>
        private static BrowserWindow _browser;
    }
}
