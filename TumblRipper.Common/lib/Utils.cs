/*
 * Helpers for file names and XML storage. PathCleaner turns text into a single safe name. ReadXml
 * and WriteXml store whole objects with XmlSerializer, and WriteXml creates the parent folder
 * first.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace TumblRipper.Common.lib
{
    public static class Utils
    {
        /// <summary>
        /// The platform's invalid characters are joined with the Windows-reserved set, so names are
        /// cleaned the same way on every system.
        /// </summary>
        private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray();

        /// <summary>
        /// The text made safe as one folder or file name: separators and invalid characters become
        /// underscores.
        /// </summary>
        public static string PathCleaner(string name)
        {
            foreach (var c in InvalidChars)
                name = name.Replace(c, '_');
            // Trimming happens after the replacements: "a/b: " becomes "a_b_".
            return name.Trim();
        }

        internal static T ReadXml<T>(string path)
        {
            using (var stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        internal static void WriteXml<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create overwrites any existing file.
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(stream, value);
        }
    }
}
