/*
 * Logs into Tumblr with stored credentials, walks the account's liked-posts pages, pulls photo,
 * photoset and video file URLs out of each page's HTML, and queues the new ones for download with
 * retries. TumblrLikes is the plugin entry point: NewInstance parses the XML settings into a
 * TumblrLikesRipper, and Start hands control to it. The ripper logs in once and keeps the session
 * cookies for every page fetch. It follows "next page" links until none is left or a page holds
 * only already-known posts, then saves its history, failed and pending lists and downloads.
 * ParsePage and findPhotos turn post markup into download entries, and getFilename names each
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TumblRipper.PluginInterface;
using TumblRipper.Plugins.Tumblr.Common;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Threading.Tasks;

namespace TumblRipper.Plugins.Tumblr.Likes
{
	public class TumblrLikeSettings
	{
		public string Login { get; set; }
		public string Password { get; set; }
		public bool DoRename { get; set; }

		public TumblrLikeSettings()
		{
			// GetConfiguration builds settings through this constructor without setting DoRename,
			// so the written configuration always carries true.
			DoRename = true;
		}
	}

	public class TumblrLikes : BaseTRPlugin
	{

		/// <summary>
		/// Set only by NewInstance, and Start relies on it being there.
		/// </summary>
		TumblrLikesRipper MyRipper { get; set; }

		public override string GetName()
		{
			return "Tumblr Likes";
		}

		public override TrPluginConfiguration GetInfo()
		{
			TrPluginConfiguration Result = new TrPluginConfiguration()
			{
				Author = "SymeBex",
				AuthorWebsite = "www.symebex.be",
				HasExtraConfiguration = true,
				Version = 1,
				DisableURL = true
			};

			return Result;
		}

		public override bool ValidateUrl(string url, string html)
		{
			if (url == null) return false;
			return url.Contains("www.tumblr.com/likes");
		}
		public override string GetFriendlyUrlTitle(string url, string html)
		{
			return "My Tumblr Likes";

		}

		public override void Init()
		{
		}

		/// <summary>
		/// Builds a separate plugin instance rather than configuring this one; its ripper gets the
		/// host IRipper and the parsed settings.
		/// </summary>
		public override ITrPlugin NewInstance(IRipper w, string xmlConfig)
		{
			TumblrLikes Result = new TumblrLikes();

			TumblrLikeSettings set = readSettings<TumblrLikeSettings>(xmlConfig);

			Result.MyRipper = new TumblrLikesRipper() { MyRipper = w, Settings = set };

			return Result;
		}

		public override void Start(CancellationToken _cancellationToken)
		{
			MyRipper.Start(_cancellationToken, this);
	   }

		public override Task<string> ValidateSettings(Dictionary<string, PluginOption> s, string url)
		{
			// Runs on a background task and returns null on success or a message to show
			// otherwise. Expects the "Login" and "Password" keys that GetControlPanel creates.
			return Task.Factory.StartNew(() =>
			{
				string login = getPluginOption<PluginOptionText>(s["Login"]).Value;
				string pass = getPluginOption<PluginOptionText>(s["Password"]).Value;

				if (String.IsNullOrEmpty(login)) return "Login is empty";
				if (String.IsNullOrEmpty(pass)) return "Password is empty";

				//Login
				List<Cookie> SessionCookies = TumblrLogin.Login(this.Downloader, login, pass, this.UserInterfaceTrigger);
				string html = this.Downloader.GetWebPage("http://www.tumblr.com/likes", ref SessionCookies);
				if (html == null) return "Cannot Load liked page /likes";

				// Login success is judged only by this marker in the likes page; a page without
				// it, such as a login form, gives the error.
				if (!html.Contains("data-page-root=\"/likes\""))
					return "Error logging in. Check user/pass";
				
				return null;
			});
		}

		public override string GetConfiguration(Dictionary<string, PluginOption> s)
		{

			PluginOptionText Login = getPluginOption<PluginOptionText>(s["Login"]);
			PluginOptionText Password = getPluginOption<PluginOptionText>(s["Password"]);

			TumblrLikeSettings set = new TumblrLikeSettings()
			{
				Login = Login.Value,
				Password = Password.Value
			};

			return writeSettings<TumblrLikeSettings>(set);

		}

		public override Dictionary<string, PluginOption> GetControlPanel(string settings)
		{
			var set = readSettings<TumblrLikeSettings>(settings);

			PluginOptionText Login = new PluginOptionText("Login", set.Login);
			PluginOptionText Password = new PluginOptionText("Password", set.Password);

			var Result = new Dictionary<string, PluginOption>();

			Result.Add("Login", Login);
			Result.Add("Password", Password);

			return Result;
		}

	}


	class TumblrLikesRipper
	{

		/// <summary>
		/// Replaced by the login result in Start, then passed by ref on each fetch so the
		/// downloader can update it.
		/// </summary>
		private List<Cookie> SessionCookies = new List<Cookie>();

		private TumblrLikes _parent;

		private CancellationToken _cancellationToken;

		public IRipper MyRipper { get; set; }
		public TumblrLikeSettings Settings { get; set; }

		public string getLikePageHTML(string pageURL)
		{
			string html = null;
			// The post-decrement test breaks only when tries was already 0, so there are four
			// attempts in all (status shows 3, 2, 1, 0), each failure followed by a one-second
			// pause.
			int tries = 3;

			for (;;)
			{
				html = MyRipper.Downloader.GetWebPage("https://www.tumblr.com" + pageURL, ref SessionCookies);

				if (html != null)
					return html;

				MyRipper.UpdateStatusText($"Hard time getting Page {pageURL} ... Retrying {tries} times");
				Thread.Sleep(1000);

				if (tries-- == 0)
				{
					break;
				}
			}
			MyRipper.UpdateStatusText("Impossible to load page " + pageURL + " ... quitting");
			// Not caught in Start, so an unloadable page aborts the whole run before anything is
			// saved or downloaded.
			throw new Exception("Cannot Load liked page " + pageURL);
		}
		public string getNextPage(string html)
		{
			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(html);

			HtmlNode next = doc.DocumentNode.SelectSingleNode(".//a[@id='next_page_link']");
			if (next == null) return null;

			string url = next.GetAttributeValue("href", null);
			// Only links containing "like" are followed; any other next link counts as the end of
			// the likes.
			return (url.Contains("like")) ? url : null;
		}

		public void Start(CancellationToken _ct, TumblrLikes parent)
		{
			_parent = parent;
			MyRipper.UpdatePercentageComplete(0);
			MyRipper.UpdateStatusText("Logging in with " + Settings.Login);
			_cancellationToken = _ct;
			SessionCookies = TumblrLogin.Login(MyRipper.Downloader, Settings.Login, Settings.Password, _parent.UserInterfaceTrigger);

			bool lastpagereached = false;
			int duplicate = 0;
			string nextPage = "/likes/page/1";

			for (;;)
			{
				duplicate = 0;
				MyRipper.UpdateStatusText("Loading page " + nextPage);
				// Cancellation is checked only before each page fetch; after breaking, the save
				// and download steps below still run.
				if (_ct.IsCancellationRequested)
				{
					break;
				}

				string likePageHTML = getLikePageHTML(nextPage);
				// ParsePage returns null when it finds nothing, so the list is replaced by an
				// empty one for the duplicate test below.
				List<IFileToDownload> PostsFound = ParsePage(likePageHTML) ?? new List<IFileToDownload>();

				foreach (IFileToDownload p in PostsFound)
				{
					if (MyRipper.History.Contains(p))
						duplicate++;
					else
					{
						MyRipper.History.Add(p);
						MyRipper.PostsFound.Enqueue(p);
					}
				}

				MyRipper.UpdateStatusTotalPosts(MyRipper.History.Count);
				MyRipper.UpdateStatusPendingPosts(MyRipper.PostsFound.Count);

				// Checked after the page's posts are recorded, so a flag set on the previous pass
				// ends the loop only after this iteration's fetch and parse.
				if (lastpagereached)
				{
					break;
				}

				nextPage = getNextPage(likePageHTML);

				Console.WriteLine("pageURL : " + nextPage);

				// Note that a page yielding no files gives 0 == 0 in the duplicate test below and
				// also stops paging.
				if (String.IsNullOrWhiteSpace(nextPage))
					lastpagereached = true;

				//If every post on this page was already in the history...
				//Implies we're done with this download ...
				if (duplicate == PostsFound.Count) break;
			}

			MyRipper.UpdateStatusTotalPosts(MyRipper.History.Count);
			MyRipper.UpdateStatusPendingPosts(MyRipper.PostsFound.Count);
			MyRipper.UpdateStatusText("Downloading ...");

			// State is written before downloading so the queue exists on disk even if the download
			// is interrupted.
			MyRipper.SaveHistory();
			MyRipper.SaveFailed();
			MyRipper.SavePostsFound();

			MyRipper.DownloadPostsFound(_ct);

			int retry = 0;
			// retry takes the values 0 and 1, so at most two extra rounds run after the first
			// download pass.
			while (MyRipper.FailedPosts.Count > 0 && retry < 2)
			{

				MyRipper.UpdateStatusText($"Got {MyRipper.FailedPosts.Count} errors. Retrying {retry + 1}/3");

				MyRipper.SaveFailed();

				//Add failed to the tostart list
				foreach (IFileToDownloadFailed f in MyRipper.FailedPosts)
					MyRipper.PostsFound.Enqueue(f);

				// Same token as _ct, kept in the field by Start.
				MyRipper.DownloadPostsFound(_cancellationToken);
				MyRipper.SaveFailed(); //Save the successes

				MyRipper.UpdateStatusFailedPosts(MyRipper.FailedPosts.Count);

				retry++;
				Thread.Sleep(1000);
			}
			if (MyRipper.FailedPosts.Count > 0)
				MyRipper.UpdateStatusText($"done with {MyRipper.FailedPosts.Count} errors");
			else
				MyRipper.UpdateStatusText("done");

			MyRipper.UpdateStatusFailedPosts(MyRipper.FailedPosts.Count);

			MyRipper.SaveFailed();
			MyRipper.SavePostsFound();

		}

		public List<IFileToDownload> ParsePage(string html)
		{
			// Group 1 captures the "tumblr_" id, e.g. "/video_file/t:abc/123/tumblr_xyz/480" gives
			// "tumblr_xyz". With no match the group value is empty.
			var videoRegex = new Regex(@"/video_file/t:\w*/\d*/(tumblr_\w*)(/.*)?", RegexOptions.IgnoreCase);


			List<IFileToDownload> PostsFound = new List<IFileToDownload>();

			HtmlDocument doc = new HtmlDocument();

			doc.LoadHtml(html);
			HtmlNode posts = doc.DocumentNode.SelectSingleNode("//ol[@id='posts']");

			// A missing posts list gives an empty list here, while an empty result at the end
			// gives null; Start treats both as empty.
			if (posts == null) return PostsFound;

			// All nested divs are visited, and the class test below keeps only post containers.
			foreach (HtmlNode post in posts.SelectNodes(".//div"))
			{
				if (!post.HasClass("post"))
					continue;


				string url = string.Empty;
				string type = post.GetAttributeValue("data-type", null);

				if (type == null)
				{
					// A post div without data-type ends parsing of the whole page, returning
					// whatever was collected so far.
					return PostsFound;
				}

				string postName = "";

				HtmlNode postInfo = post.SelectSingleNode(".//a[@class='post_info_link']");
                if (postInfo != null)
				{
					string href = postInfo.Attributes["href"].Value;

					// Takes the permalink text after "/post/" with slashes turned into spaces,
					// e.g. ".../post/12345/my-title" gives "12345 my-title".
					string path = href.Substring(href.IndexOf("/post/", StringComparison.InvariantCultureIgnoreCase) + 6).Replace("/", " ");

					postName = WebUtility.HtmlDecode(path);
				}
			
			

				//Regular posts
				if (type.Equals("regular"))
				{
					// Reassigning type sends mp4 text posts into the video branch below instead of
					// the photo search.
					if (post.InnerHtml.Contains("video/mp4"))
						type = "video";
					else
						PostsFound.AddRange(findPhotos(postName, post));
				}

				//Photo find a img and extract the src
				//Photo set
				//Video
				if (type.Equals("photo"))
				{
					PostsFound.AddRange(findPhotos(postName, post));
                
                }
                else if (type.Equals("photoset"))
                {
                    // Starts at 0 because getFilename adds a suffix only for numbers above 0,
                    // giving name, name_1, name_2 and so on.
                    int photosetnumber = 0;
                    HtmlNodeCollection photos = post.SelectNodes(".//a[contains(@class,'photoset_photo')]");

                    if (photos == null)
                    {
                        // In this case Photosets doesn't have readable data in the html 
                        continue;
                    }

					foreach (HtmlNode photo in photos)
						if (photo.Attributes.Contains("href"))
						{
						
							url = photo.Attributes["href"].Value;
							string filename = getFilename(url, postName, string.Empty, photosetnumber++);
							PostsFound.Add(MyRipper.NewDownloadFile(url, filename, url));
						}

                }
                else if (type.Equals("video"))
                {
                    HtmlNode videoNode = post.SelectSingleNode(".//source");

                    if (videoNode == null)
                    {
                        //Tumblr doesn't like us !! :( !!
                        continue;
                    }

                    if (videoNode.Attributes.Contains("src"))
                    {

                        url = videoNode.Attributes["src"].Value;

						string videoHash = videoRegex.Match(url).Groups[1].Value;

						// The download URL is rebuilt from the captured id alone; any path after
						// it in the source URL is dropped.
						url = $"https://ve.media.tumblr.com/{videoHash}.mp4";

						string filename = getFilename(url, postName, string.Empty);
                        PostsFound.Add(MyRipper.NewDownloadFile(url, filename, url));
                    }

                }

			}

            if (PostsFound.Count == 0)
				return null;

			return PostsFound;
		}

		private List<IFileToDownload> findPhotos(string postName, HtmlNode node)
		{
			List<IFileToDownload> PostsFound = new List<IFileToDownload>();

			//The counters will act as a padding for images when there is more than one image in the post.
			int count = 0;
			string url;
			string filename;
			// Photo anchors are preferred. When none exist, bare images are searched instead.
			HtmlNodeCollection photos = node.SelectNodes(".//a[contains(@class,'post_media_photo_anchor')]");



			if (photos == null)
			{
				//There is probably still high definition title links, but they are only accessible on the next page

                if (!node.InnerHtml.Contains("tmblr-full"))
                {
                    // Inline images get their size suffix rewritten, e.g. "tumblr_abc_500.jpg"
                    // becomes "tumblr_abc_1280.jpg". Every "_" followed by digits and a dot is
                    // replaced.
                    photos = node.SelectNodes(".//img[contains(@class,'post_media_photo')]");
                    if (photos == null) return PostsFound;

                    foreach (HtmlNode photo in photos)
                        if (photo.Attributes.Contains("src"))
                        {
                            url = photo.Attributes["src"].Value;

                            url = Regex.Replace(url, @"_\d*\.", "_1280.", RegexOptions.IgnoreCase);

                            filename = getFilename(url, postName, string.Empty, count++);
                            PostsFound.Add(MyRipper.NewDownloadFile(url, filename, url));
                        }
                }

				// count carries on from the inline images. If figures are found, photos now holds
				// img nodes that the loop below also walks, adding entries only for nodes with a
				// res_link class.
				photos = node.SelectNodes(".//figure[contains(@class,'tmblr-full')]//img");
				if (photos == null) return PostsFound;

				foreach (HtmlNode photo in photos)
					if (photo.Attributes.Contains("src"))
					{
						url = photo.Attributes["src"].Value;

						filename = getFilename(url, postName, string.Empty, count++);
						PostsFound.Add(MyRipper.NewDownloadFile(url, filename, url));
					}
			}

			// count rises for every node, matched or not, so file suffixes follow node position.
			foreach (HtmlNode photo in photos)
			{
				if (photo.GetClasses().Contains("high_res_link"))
				{
					// High-resolution anchors carry the full-size URL in data-big-photo; normal
					// ones fall back to the inner image resized to 1280.
					url = photo.Attributes["data-big-photo"].Value;
					filename = getFilename(url, postName, string.Empty, count);

					PostsFound.Add(MyRipper.NewDownloadFile(url, filename, url));
				}
				else if (photo.GetClasses().Contains("normal_res_link"))
				{
					HtmlNode image = photo.SelectSingleNode(".//img[contains(@class,'post_media_photo')]");
					url = image.GetAttributeValue("src", null);

					url = Regex.Replace(url, @"_\d*\.", "_1280.", RegexOptions.IgnoreCase);

					filename = getFilename(url, postName, string.Empty, count);

					PostsFound.Add(MyRipper.NewDownloadFile(url, filename, url));
				}
				count++;
			}

			return PostsFound;
		}

		private string getFilename(string url, string postName, string tags)
		{
			return getFilename(url, postName, tags, 0);
		}
		/// <summary>
		/// Name comes from the URL path unless renaming applies. For ".../tumblr_abc_1280.jpg" with
		/// postName "12345 my-title" and number 2, the result is "12345 my title_2.jpg". Without
		/// renaming it stays "tumblr_abc_1280.jpg" whatever the number, so photos in one post get
		/// distinct names only through their URLs.
		/// </summary>
		private string getFilename(string url, string postName, string tags, int number)
		{

			Uri uri = new Uri(url);

			string filename = Path.GetFileName(uri.LocalPath);
			string ext = Path.GetExtension(filename);

			filename = Path.GetFileNameWithoutExtension(filename);
			bool UseNamingOption = false;
			if (Settings.DoRename && postName.Length > 0)
			{
				postName = System.Net.WebUtility.HtmlDecode(postName);
				postName = postName.Replace("-", " ");
				filename = MyRipper.MakeValidFileName(postName);
				UseNamingOption = true;
			}

			// The numeric suffix is added only when the post name replaced the file name, since
			// only then could several files share a name.
			if (number > 0 & UseNamingOption) filename += "_" + number;

			return filename + ext;
		}

	}

}
