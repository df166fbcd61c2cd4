/*
 * Connects tag and search ripping to the host and hands the download work to a TumblrBlogRipper.
 * GetControlPanel turns a stored settings string into panel options. ValidateSettings checks that
 * at least one media kind is chosen. GetConfiguration turns the panel back into a settings string.
 * NewInstance reads such a string into a new instance's BlogRipper, which Start then runs. The
 * panel keys (Search, Photos, Videos, Audio, Rename, Tags, Username, Password) are shared by these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TumblRipper.PluginInterface;

namespace TumblRipper.Plugins.Tumblr.Tags
{
    public class TumblrWebsite : BaseTRPlugin
    {
        public TumblrSettings TumblrSettings { get; set; }
        public TumblrBlogRipper BlogRipper { get; set; }

        public TumblrWebsite()
        {
            TumblrSettings = new TumblrSettings();
        }

        public override string GetName()
        {
            return "Tumblr Tags";
        }

        public override TrPluginConfiguration GetInfo()
        {
            return new TrPluginConfiguration()
            {
                HasExtraConfiguration = true,
                DisableURL = true,
                Version = 1,
                Author = "SymeBex",
                AuthorWebsite = "http://www.symebex.example/"
            };            
        }

        public override bool ValidateUrl(string url, string html)
        {
            // Matching is a plain substring test, so the likes exclusion is checked first and wins
            // over any search or tagged match in the same URL.
            if (url.Contains("www.tumblr.com/likes"))
            {
                return false;
            }

            if (url.Contains("tumblr.com/search/"))
            {
                return true;
            } 

            if (url.Contains("tumblr.com/tagged/"))
            {
                return true;
            }

            return false;
        }
        public override string GetFriendlyUrlTitle(string url, string html)
        {
            try
            {
                // Reads Search from this object's own TumblrSettings, not from
                // BlogRipper.Settings. A fresh instance starts with an empty Search and so gets
                // the plain title.
                if (TumblrSettings != null && !String.IsNullOrEmpty(TumblrSettings.Search))
                {
                    return "Tumblr Tags [" + TumblrSettings.Search + "]";
                }
            }
            catch (Exception) { throw; }

            return "Tumblr Tags";
        }

        public override void Init()
        {
        }

        public override ITrPlugin NewInstance(IRipper w, string xmlConfig)
        {
            // The settings read from xmlConfig and the host ripper go to the new instance's
            // BlogRipper, which is built with this factory instance as its plugin. The new
            // instance's own TumblrSettings keep their constructor defaults.
            var ret = new TumblrWebsite();
            TumblrSettings settings = readSettings<TumblrSettings>(xmlConfig);

            ret.BlogRipper = new TumblrBlogRipper(this);
            ret.BlogRipper.MyRipper = w;
            ret.BlogRipper.Settings = settings;            

            return ret;
        }


        public override void Start(CancellationToken _cancellationToken)
        {
            // Requires BlogRipper to have been set by NewInstance. On an instance made by the
            // constructor alone, it is null.
            BlogRipper.Start(_cancellationToken);
        }

        public override async Task<string> ValidateSettings(Dictionary<string, PluginOption> settings, string url)
        {
            // The work runs on a background task. A missing key or wrong option type throws inside
            // it, and the error surfaces when the returned task is awaited.
            return await Task.Factory.StartNew<string>(delegate
            {
                string usernameTumblr = ((PluginOptionText)settings["Username"]).Value;
                string passwordTumblr = ((PluginOptionText)settings["Password"]).Value;
                getPluginOption<PluginOptionText>(settings["Search"]);

                PluginOptionBoolean photos = getPluginOption<PluginOptionBoolean>(settings["Photos"]);
                PluginOptionBoolean videos = getPluginOption<PluginOptionBoolean>(settings["Videos"]);
                PluginOptionBoolean audio = getPluginOption<PluginOptionBoolean>(settings["Audio"]);
                

                // Null means the settings are valid. With Photos, Videos and Audio all false, the
                // caller gets this message; any one of them set to true passes.
                if (!photos.Value && !videos.Value && !audio.Value)
                {
                    return "You won't download anything. Please check either Photos, Videos or Audio";
                }

                return null;
            });
        }

        public override Dictionary<string, PluginOption> GetControlPanel(string s)
        {
            Dictionary<string, PluginOption> ret = new Dictionary<string, PluginOption>();

            // Each key added here is read back by GetConfiguration and ValidateSettings with a
            // cast. Renaming a key or changing its option type must therefore be done in all three
            // places.
            var settings = readSettings<TumblrSettings>(s);

            ret.Add("Search", new PluginOptionText("Search", settings.Search));

            ret.Add("Photos", new PluginOptionBoolean("Download Photos", settings.DoPhotos));
            ret.Add("Videos", new PluginOptionBoolean("Download Videos", settings.DoVideos));
            ret.Add("Audio", new PluginOptionBoolean("Download Audio", settings.DoAudio));
            ret.Add("Rename", new PluginOptionBoolean("Rename files using Post title", settings.DoRename));
            ret.Add("Tags", new PluginOptionBoolean("Include Tags in filename", settings.DoTags));
            ret.Add("Username", new PluginOptionText("Tumblr Email", settings.Username));
            ret.Add("Password", new PluginOptionText("Tumblr Password", settings.Password));

            return ret;
        }

        public override string GetConfiguration(Dictionary<string, PluginOption> s)
        {
            PluginOptionBoolean videos = (PluginOptionBoolean)s["Videos"];
            PluginOptionBoolean audio = (PluginOptionBoolean)s["Audio"];
            PluginOptionBoolean rename = (PluginOptionBoolean)s["Rename"];
            PluginOptionBoolean tags = (PluginOptionBoolean)s["Tags"];

            PluginOptionBoolean photos = (PluginOptionBoolean)s["Photos"];
            PluginOptionText username = (PluginOptionText)s["Username"];
            PluginOptionText password = (PluginOptionText)s["Password"];
            PluginOptionText searchTerm = (PluginOptionText)s["Search"];

            // Fields not on the panel (LimitItems, IgnoreExtensions, LastTs) take constructor
            // defaults rather than earlier values, so saving resets LimitItems to 1000.
            // FilenameMask is set to empty.
            var c = new TumblrSettings() {
                Search = searchTerm.Value,
                DoAudio = audio.Value,
                DoPhotos = photos.Value,
                DoVideos = videos.Value,
                DoRename = rename.Value,
                DoTags = tags.Value,
                FilenameMask = ""
            };

            c.Username = username.Value;
            c.Password = password.Value;

            return writeSettings(c);
        }
    }
}
