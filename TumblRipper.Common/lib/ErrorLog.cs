using System;
using System.IO;

namespace TumblRipper.Common.lib
{
    public class ErrorLog
    {
        /// <summary>
        /// Writes the exception to a new file under BasePath/Errors and returns that file's path.
        /// </summary>
        public string LogError(Exception ex)
        {
            var path = Path.Combine(MySettings.Instance.BasePath, "Errors", $"error-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ex.ToString());
            return path;
        }
    }
}
