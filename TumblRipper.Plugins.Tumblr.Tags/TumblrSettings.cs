/*
 * Holds the serializable options for a tag or search rip. These cover which media kinds to fetch,
 * naming choices, credentials, an item cap, extensions to ignore and a timestamp field.
 */
using System;
using System.Collections.Generic;

namespace TumblRipper.Plugins.Tumblr.Tags
{
    [Serializable]
    public class TumblrSettings
    {
        public bool DoPhotos { get; set; }
        public string Search { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool DoVideos { get; set; }
        public bool DoAudio { get; set; }
        public bool DoRename { get; set; }
        public int LimitItems { get; set; }
        public bool DoTags { get; set; }
        public string FilenameMask { get; set; }

        public List<string> IgnoreExtensions { get; set; }
        public int LastTs { get; set; }

        /// <summary>
        /// Defaults are photos on, a cap of 1000 items, an empty Search and an empty ignore list.
        /// Other flags start false, and the other strings start null.
        /// </summary>
        public TumblrSettings()
        {
            IgnoreExtensions = new List<string>();
            DoPhotos = true;
            LimitItems = 1000;
            Search = string.Empty;
        }
    }
}
