/*
 * Fetches pages and files over HttpClient, building a new client for each call from the current
 * proxy settings and a cookie container. GetWebPage with cookies and PostWebPage both go through
 * Send, which fills the container from the caller's cookie list, returns the body or null, and
 * hands back a merged cookie list through the ref argument. DownloadFileAsync streams a file into
 * a ".part" file, renames it once complete, and turns the outcome into a FileToDownloadStatusCodes
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TumblRipper.PluginInterface;

namespace TumblRipper.Common
{
    /// <summary>
    /// Fetches pages and files, through the proxy set in the application settings.
    /// </summary>
    public class Downloader : IDownloader
    {
        /// <summary>
        /// The settings are read again on every call, so a changed proxy applies from the next
        /// request on.
        /// </summary>
        private static HttpClient NewClient(CookieContainer cookies)
        {
            var settings = MySettings.Instance.AppSettings;
            var handler = new HttpClientHandler { CookieContainer = cookies };
            // A proxy is used only when UseProxy is on and ProxyUrl is not empty; credentials are
            // attached only with ProxyUseAuth, otherwise they are null.
            if (settings.UseProxy && !String.IsNullOrEmpty(settings.ProxyUrl))
            {
                handler.UseProxy = true;
                handler.Proxy = new WebProxy(settings.ProxyUrl)
                {
                    Credentials = settings.ProxyUseAuth ? new NetworkCredential(settings.ProxyUsername, settings.ProxyPassword) : null
                };
            }
            // The client takes ownership of the handler, so disposing the client also disposes the
            // handler.
            return new HttpClient(handler);
        }

        /// <summary>
        /// The page; throws on a failure.
        /// </summary>
        public static string GetWebPage(string url)
        {
            // Any cookies the server sets are thrown away with the fresh container. Unlike Send,
            // errors are not caught: GetStringAsync throws on a non-success status, and that
            // exception reaches the caller.
            using (var client = NewClient(new CookieContainer()))
                return client.GetStringAsync(url).GetAwaiter().GetResult();
        }

        public string GetWebPage(string url, ref List<Cookie> cookies)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, url), ref cookies);
        }

        public string PostWebPage(string url, Dictionary<string, string> form, ref List<Cookie> cookies)
        {
            // FormUrlEncodedContent sends the dictionary as an application/x-www-form-urlencoded
            // body.
            return Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) }, ref cookies);
        }

        /// <summary>
        /// The answer's text, or null on a failure; the cookies the server sets replace those of
        /// the same name.
        /// </summary>
        private static string Send(HttpRequestMessage request, ref List<Cookie> cookies)
        {
            var container = new CookieContainer();
            // A null cookie list is treated as empty.
            foreach (var c in cookies ?? new List<Cookie>())
                container.Add(c);
            try
            {
                using (var client = NewClient(container))
                using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    // A non-success status yields null text, but the cookies are still merged
                    // below.
                    var text = response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null;
                    var merged = new List<Cookie>(cookies ?? new List<Cookie>());
                    // The container holds the seeded cookies plus those the response set for this
                    // address. Each one replaces any cookie of the same name in the copy. For
                    // example, [a=1, b=2] with the server setting b=3 becomes [a=1, b=3].
                    foreach (Cookie c in container.GetCookies(request.RequestUri))
                    {
                        merged.RemoveAll(o => o.Name == c.Name);
                        merged.Add(c);
                    }
                    cookies = merged;
                    return text;
                }
            }
            catch (Exception)
            {
                // On any exception the caller's cookie list is left as it was.
                return null;
            }
        }

        /// <summary>
        /// Saves the file into dir under its name. An existing file is left alone and answers OK;
        /// a half-written file is never left behind.
        /// </summary>
        public async Task<FileToDownloadStatusCodes> DownloadFileAsync(IFileToDownload file, string dir)
        {
            var path = Path.Combine(dir, file.Filename);
            // Only the name is checked, so an existing file of any size or content counts as done.
            if (File.Exists(path))
                return FileToDownloadStatusCodes.OK;

            var part = path + ".part";
            try
            {
                using (var client = NewClient(new CookieContainer()))
                using (var response = await client.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return FileToDownloadStatusCodes.NotFound;
                    if (!response.IsSuccessStatusCode)
                        return FileToDownloadStatusCodes.Error;

                    // The folder is created only after a successful response, so a failed fetch
                    // leaves no empty folder.
                    Directory.CreateDirectory(dir);
                    using (var output = File.Create(part))
                        await response.Content.CopyToAsync(output);
                }
                // The rename happens after the output stream is closed, so the complete file
                // appears under its real name in one step. If the move throws, the catch below
                // deletes the ".part" file.
                File.Move(part, path);
                return FileToDownloadStatusCodes.OK;
            }
            catch (Exception)
            {
                if (File.Exists(part))
                    File.Delete(part);
                return FileToDownloadStatusCodes.Error;
            }
        }
    }
}
