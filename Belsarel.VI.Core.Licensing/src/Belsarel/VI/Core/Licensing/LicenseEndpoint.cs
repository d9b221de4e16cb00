/*
 * Builds fixed licensing-server addresses once, when the class is first used, by joining a base
 * address with per-operation suffixes taken from string resources.
 */
using System.Text;

namespace Belsarel.VI.Core.Licensing
{
    public static class LicenseEndpoint
    {
        /// <summary>
        /// Static initializers run in text order, so this must stay above the others. The
        /// environment variable overrides the resource and is read only once.
        /// </summary>
        private static readonly string baseUri = System.Environment.GetEnvironmentVariable("BELSAREL_LICENSE_SERVER") ?? global::StringResources.GetString(26357);
        /// <summary>
        /// The suffix is appended directly, with no separator added between base and suffix.
        /// </summary>
        public static readonly string OnlineActivate = baseUri + global::StringResources.GetString(26305);
        public static readonly string RequestCreate = baseUri + global::StringResources.GetString(26141);
        public static readonly string OnlineDeactivate = baseUri + global::StringResources.GetString(26127);
        public static readonly string Reload = baseUri + global::StringResources.GetString(26183);
        public static readonly string Unload = baseUri + global::StringResources.GetString(26552);
        public static readonly string MailSend = baseUri + global::StringResources.GetString(26541);
    }
}
