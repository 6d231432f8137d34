using System.Reflection;

namespace Britetec
{
    /// <summary>
    /// Added: the program's name and version as the support requests send them (SamProxy), read
    /// from this assembly's attributes.
    /// </summary>
    public static class ATConstants
    {
        public static readonly string APP_NAME = typeof(ATConstants).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;

        public static readonly string APP_VERSION = typeof(ATConstants).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// The value under the program's registry path holding the id of the newest news item read.
        /// </summary>
        public const string REGISTRY_LAST_READ_NEWS_ID = "LatestNewsRead";
    }
}
