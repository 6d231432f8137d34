using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace Britetec.Hardware
{
    /// <summary>
    /// Added: the local cache of the ECU list in the data folder, kept encrypted for the current
    /// user. The plain-text file of earlier versions, where present, overrides it; an online update
    /// of the list deletes that file.
    /// </summary>
    public static class EcuListCacheManager
    {
        private const string EncryptedFileName = "EcuList.dat";
        private const string LegacyFileName = "EcuList.json";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Britetec.EcuList");

        public static string GetEncryptedFilePath(string dataFolder) => Path.Combine(dataFolder, EncryptedFileName);

        public static string GetLegacyFilePath(string dataFolder) => Path.Combine(dataFolder, LegacyFileName);

        public static bool HasOverride(string dataFolder) => File.Exists(GetLegacyFilePath(dataFolder));

        public static bool TryLoadOverride(string dataFolder, out string json)
        {
            json = null;
            if (!HasOverride(dataFolder))
                return false;
            try
            {
                json = File.ReadAllText(GetLegacyFilePath(dataFolder), Encoding.UTF8);
                return true;
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "Could not read the ECU list override");
                return false;
            }
        }

        public static void DeleteLegacyPlainText(string dataFolder)
        {
            string path = GetLegacyFilePath(dataFolder);
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>False when the file is missing or can't be decrypted (another user's, or damaged).</summary>
        public static bool TryLoadEncrypted(string path, out string json)
        {
            json = null;
            if (!File.Exists(path))
                return false;
            try
            {
                json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser));
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException)
            {
                Logger.Error(ex, "Could not read the cached ECU list {Path}", path);
                return false;
            }
        }

        /// <summary>Writes beside the cache first, so a failed write leaves the previous cache whole.</summary>
        public static void SaveEncrypted(string path, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temporary, path);
        }
    }
}
