using NLog;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Britetec.Tools
{
    public static class HashComputeHelper
    {
        #region Variables
        static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once and reused by every call in this class. A SHA256 result is always 32 bytes.
        /// </summary>
        private static readonly SHA256 Sha = SHA256.Create();
        #endregion Variables

        #region Methods
        /// <summary>
        /// Computes the SHA256 hash for a file. Returns byte array.
        /// </summary>
        /// <param name="filePath">The path to the file that will be hashed.</param>
        /// <returns>A byte array containing the value of the hash.</returns>
        public static byte[] Hash(string filePath)
        {

            // Whitespace-only paths are rejected too. Failures here and below are logged and
            // return null instead of throwing, so callers must check for null.
            if (string.IsNullOrEmpty(filePath?.Trim()))
            {
                Logger.Error("Given file path is null or empty.");
                return null;
            }
            try
            {
                // Opened read-only. The using block closes the file even when hashing throws.
                using (FileStream fs = File.OpenRead(filePath))
                {
                    return Sha.ComputeHash(fs);
                }
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so this handler must stay above
                // the IOException one; C# rejects a handler placed after one for its base type.
                Logger.Error(ex, "Could not find the file.");
                return null;
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "Could not find the file or could not lock it.");
                return null;
            }
            catch (Exception ex)
            {
                // Other failures, such as denied access or an invalid path, also return null.
                Logger.Error(ex, "Something went wrong when calculating the file hash.");
                return null;
            }

        }

        /// <summary>
        /// Computes the SHA256 hash for a file. Returns hash as string.
        /// </summary>
        /// <param name="filePath">The path to the file that will be hashed.</param>
        /// <returns>A string containing the value of the hash.</returns>
        public static string HashAsString(string filePath)
        {
            var data = Hash(filePath);
            if (data != null)
                return BitConverter.ToString(data).Replace("-", string.Empty);
            else
                return null;
        }

        /// <summary>
        /// Computes the SHA256 hash for an open file. Returns hash as string.
        /// </summary>
        /// <param name="fs">The stream of the file that will be hashed.</param>
        /// <returns>A string containing the value of the hash.</returns>
        public static string Hash(FileStream fs)
        {
            // Always hashes from offset 0, whatever the current position, and leaves the stream at
            // its end. The stream must be seekable. Unlike the path overload, exceptions are not
            // caught here.
            fs.Seek(0, SeekOrigin.Begin);
            var data = Sha.ComputeHash(fs);
            if (data != null)
                return BitConverter.ToString(data).Replace("-", string.Empty);
            else
                return null;
        }
        #endregion Methods
    }
}
