using System.Collections.Generic;
using System.Net;

namespace TumblRipper.Common
{
    /// <summary>
    /// Asks the licence server whether an email and serial pair is a valid licence.
    /// </summary>
    public static class LicenceValidation
    {
        internal static readonly string LicenceURL = "https://licence.vendor.example/tumblripper/3/validate";

        /// <summary>
        /// True only when the server answers "VALID"; false on any other answer or failure.
        /// </summary>
        public static bool Validate(string email, string serial)
        {
            var cookies = new List<Cookie>();
            var answer = new Downloader().PostWebPage(LicenceURL,
                new Dictionary<string, string> { { "email", email }, { "serial", serial } }, ref cookies);
            return answer != null && answer.Trim() == "VALID";
        }
    }
}
