using System;
using System.Collections.Generic;
using System.IO;
using TumblRipper.Common.lib;

namespace TumblRipper.Importer.V2
{
    /// <summary>
    /// A blog listed by version 2.
    /// </summary>
    public class Blog
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Reads the blogs listed in the version-2 settings file.
    /// </summary>
    public class Importer
    {
        public static string SettingsFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TumblRipper2", "Blogs.xml");

        /// <summary>
        /// The blogs of the version-2 file; a missing or broken file throws.
        /// </summary>
        public List<Blog> Import()
        {
            return Utils.ReadXml<List<Blog>>(SettingsFilePath);
        }
    }
}
