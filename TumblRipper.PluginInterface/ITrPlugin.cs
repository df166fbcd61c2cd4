using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace TumblRipper.PluginInterface
{
    /// <summary>
    /// A plugin that recognises one kind of site and rips it.
    /// </summary>
    public interface ITrPlugin
    {
        string GetName();
        TrPluginConfiguration GetInfo();
        bool ValidateUrl(string url, string html);
        string GetFriendlyUrlTitle(string url, string html);
        void Init();

        /// <summary>
        /// A new plugin object that rips through the given ripper with the stored settings.
        /// </summary>
        ITrPlugin NewInstance(IRipper w, string xmlConfig);
        void Start(CancellationToken _cancellationToken);

        /// <summary>
        /// Null when the options are acceptable, otherwise a message for the user.
        /// </summary>
        Task<string> ValidateSettings(Dictionary<string, PluginOption> settings, string url);
        string GetConfiguration(Dictionary<string, PluginOption> s);
        Dictionary<string, PluginOption> GetControlPanel(string settings);
    }

    /// <summary>
    /// What a plugin tells about itself.
    /// </summary>
    public class TrPluginConfiguration
    {
        public string Author { get; set; }
        public string AuthorWebsite { get; set; }
        public bool HasExtraConfiguration { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// The plugin needs no address: the url field is hidden.
        /// </summary>
        public bool DisableURL { get; set; }
    }

    /// <summary>
    /// The base the plugins derive from: the program hands it a downloader and the user interface.
    /// </summary>
    public abstract class BaseTRPlugin : ITrPlugin
    {
        public IDownloader Downloader { get; set; }
        public IUserInterfaceTrigger UserInterfaceTrigger { get; set; }

        public abstract string GetName();
        public abstract TrPluginConfiguration GetInfo();
        public abstract bool ValidateUrl(string url, string html);
        public abstract string GetFriendlyUrlTitle(string url, string html);
        public abstract void Init();
        public abstract ITrPlugin NewInstance(IRipper w, string xmlConfig);
        public abstract void Start(CancellationToken _cancellationToken);
        public abstract Task<string> ValidateSettings(Dictionary<string, PluginOption> settings, string url);
        public abstract string GetConfiguration(Dictionary<string, PluginOption> s);
        public abstract Dictionary<string, PluginOption> GetControlPanel(string settings);

        /// <summary>
        /// Settings read from their XML text; a new T for null or empty text.
        /// </summary>
        protected T readSettings<T>(string xml) where T : new()
        {
            if (String.IsNullOrEmpty(xml))
                return new T();

            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        protected string writeSettings<T>(T settings)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, settings);
                return writer.ToString();
            }
        }

        protected T getPluginOption<T>(PluginOption option) where T : PluginOption
        {
            return (T)option;
        }
    }
}
