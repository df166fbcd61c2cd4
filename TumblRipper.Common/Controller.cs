using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TumblRipper.PluginInterface;

namespace TumblRipper.Common
{
    /// <summary>
    /// Runs a site's plugin.
    /// </summary>
    public static class Controller
    {
        /// <summary>
        /// Loads the plugins and sets the connection limit from the settings.
        /// </summary>
        public static void Init()
        {
            PluginLoader.Init();
            ServicePointManager.DefaultConnectionLimit = Math.Max(1, MySettings.Instance.AppSettings.MaxDownloadThreads);
        }

        /// <summary>
        /// Rips the site with its plugin and stored plugin settings on a worker task. On a failure
        /// the status says so and the exception goes on to the caller.
        /// </summary>
        public static Task Start(Website website, CancellationToken token, IUserInterfaceTrigger trigger, RipperStatusObject status)
        {
            return Task.Run(() =>
            {
                var ripper = new Ripper(website) { RipperStatus = status };
                if (status != null)
                    status.Title = website.Title;
                try
                {
                    ripper.Init();
                    var plugin = PluginLoader.GetPlugin(website.PluginInName) ?? throw new Exception("Unknown plugin " + website.PluginInName);
                    SetUp(plugin, ripper.Downloader, trigger);
                    var instance = plugin.NewInstance(ripper, MySettings.Instance.LoadPluginSettingsFile(website.PluginSettingsFilePath));
                    SetUp(instance, ripper.Downloader, trigger);
                    instance.Start(token);
                }
                catch (Exception e)
                {
                    ripper.UpdateStatusText("Error : " + e.Message);
                    throw;
                }
            }, token);
        }

        private static void SetUp(ITrPlugin plugin, IDownloader downloader, IUserInterfaceTrigger trigger)
        {
            if (plugin is BaseTRPlugin p)
            {
                p.Downloader = downloader;
                p.UserInterfaceTrigger = trigger;
            }
        }
    }

    /// <summary>
    /// Finds the plugins in the TumblRipper.Plugins.*.dll files beside this assembly.
    /// </summary>
    public static class PluginLoader
    {
        private static Dictionary<string, Type> _plugins;

        private static Dictionary<string, Type> Plugins
        {
            get
            {
                if (_plugins == null)
                    Init();
                return _plugins;
            }
        }

        public static void Init()
        {
            var plugins = new Dictionary<string, Type>();
            var dir = Path.GetDirectoryName(typeof(PluginLoader).Assembly.Location);
            foreach (var file in Directory.GetFiles(dir, "TumblRipper.Plugins.*.dll").OrderBy(f => f))
                foreach (var type in Assembly.LoadFrom(file).GetExportedTypes())
                    if (type.IsClass && !type.IsAbstract && typeof(ITrPlugin).IsAssignableFrom(type))
                        plugins[((ITrPlugin)Activator.CreateInstance(type)).GetName()] = type;
            _plugins = plugins;
        }

        public static List<string> GetListPlugins()
        {
            return Plugins.Keys.ToList();
        }

        /// <summary>
        /// A new, initialised instance of the named plugin, or null for an unknown name.
        /// </summary>
        public static ITrPlugin GetPlugin(string name)
        {
            if (name == null || !Plugins.TryGetValue(name, out var type))
                return null;

            var plugin = (ITrPlugin)Activator.CreateInstance(type);
            if (plugin is BaseTRPlugin p)
                p.Downloader = new Downloader();
            plugin.Init();
            return plugin;
        }
    }

    /// <summary>
    /// Keeps a second copy of the program from running, through a named mutex.
    /// </summary>
    public class SingleInstanceApplicationLock
    {
        private Mutex _mutex;

        public bool TryAcquireExclusiveLock()
        {
            _mutex = new Mutex(false, "TumblRipper3.SingleInstance");
            try
            {
                return _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }
    }
}
