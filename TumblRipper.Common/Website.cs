using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace TumblRipper.Common
{
    /// <summary>
    /// A download task: a site ripped by one plugin into its own folder. The site's own files are
    /// in LocalDir/.tumblripper.
    /// </summary>
    public class Website : NotifyingObject
    {
        private bool _enabled;
        private string _title;
        private string _url;
        private DateTime _lastRun;

        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
        public string Title { get => _title; set => Set(ref _title, value); }

        /// <summary>
        /// Kept without a scheme.
        /// </summary>
        public string Url { get => _url; set => Set(ref _url, value); }
        public DateTime LastRun { get => _lastRun; set => Set(ref _lastRun, value); }
        public string PluginInName { get; set; }

        [XmlIgnore] public string LocalDir { get; private set; }
        [XmlIgnore] public string WebsiteFilePath { get; private set; }
        [XmlIgnore] public string PluginSettingsFilePath { get; private set; }
        [XmlIgnore] public string HistoryFilePath { get; private set; }
        [XmlIgnore] public string FailedFilePath { get; private set; }
        [XmlIgnore] public string PendingFilePath { get; private set; }
        [XmlIgnore] public RipperStatusObject Status { get; } = new RipperStatusObject();

        /// <summary>
        /// Sets the folder, without a trailing separator, and the paths of the site's files.
        /// </summary>
        public void Init(string dir)
        {
            LocalDir = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var settingsDir = Path.Combine(LocalDir, ".tumblripper");
            WebsiteFilePath = Path.Combine(settingsDir, "Website.xml");
            PluginSettingsFilePath = Path.Combine(settingsDir, "TRPluginSettings.xml");
            HistoryFilePath = Path.Combine(settingsDir, "History.xml");
            FailedFilePath = Path.Combine(settingsDir, "Failed.xml");
            PendingFilePath = Path.Combine(settingsDir, "Pending.xml");
        }

        /// <summary>
        /// Reads the counts of the last run from the site's files.
        /// </summary>
        public void InitStatusObject()
        {
            Status.TotalPosts = Ripper.LoadList<FileToDownload>(HistoryFilePath).Count;
            Status.FailedPosts = Ripper.LoadList<FileToDownloadFailed>(FailedFilePath).Count;
            Status.PendingPosts = Ripper.LoadList<FileToDownload>(PendingFilePath).Count;
            Status.DisplayStatus = $"{Status.TotalPosts} posts, {Status.PendingPosts} pending, {Status.FailedPosts} failed";
        }
    }

    /// <summary>
    /// The status of a rip, shown in the main grid and in the status window.
    /// </summary>
    public class RipperStatusObject : NotifyingObject
    {
        private string _title;
        private string _displayStatus;
        private int _percentageComplete;
        private int _totalPosts;
        private int _pendingPosts;
        private int _failedPosts;

        public string Title { get => _title; set => Set(ref _title, value); }
        public string DisplayStatus { get => _displayStatus; set => Set(ref _displayStatus, value); }
        public int PercentageComplete { get => _percentageComplete; set => Set(ref _percentageComplete, value); }
        public int TotalPosts { get => _totalPosts; set => Set(ref _totalPosts, value); }
        public int PendingPosts { get => _pendingPosts; set => Set(ref _pendingPosts, value); }
        public int FailedPosts { get => _failedPosts; set => Set(ref _failedPosts, value); }
    }

    /// <summary>
    /// Tells the views which property changed.
    /// </summary>
    public abstract class NotifyingObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
