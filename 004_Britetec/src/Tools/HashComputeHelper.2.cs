/*
 * Computes SHA-256 digests of file contents, as raw bytes or as hex text, through one SHA256
 * instance that every method shares. The path overload logs and returns null for a blank name or
 * any failure while opening or reading, and the text overload passes that null on.
 */
using NLog;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Britetec.Tools
{
    public static class HashComputeHelper
    {
        private static Logger FirmLogger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly SHA256 sha256 = SHA256.Create();

        public static byte[] ComputeHashFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                FirmLogger.Error("El nombre del fichero es vacio");
                return null;
            }

            try
            {
                using (var fs = File.OpenRead(fileName))
                {
                    return sha256.ComputeHash(fs);
                }
            }
            catch (FileNotFoundException ex)
            {
                FirmLogger.Error(ex, "Error al computar el hash");
                return null;
            }
            catch (IOException ex)
            {
                FirmLogger.Error(ex, "Error al computar el hash");
                return null;
            }
            catch (Exception ex)
            {
                FirmLogger.Error(ex, "Error al computar el hash");
                return null;
            }
        }

        public static string ComputeHashFileToString(string fileName)
        {
            var hash = ComputeHashFile(fileName);
            if (hash != null)
                return BitConverter.ToString(hash).Replace("-", string.Empty);

            return null;
        }

        public static string ComputeHashFile(FileStream fs)
        {
            // Rewinds first so that bytes the caller has already read are still hashed; the stream
            // is left at its end, and exceptions reach the caller.
            fs.Seek(0, SeekOrigin.Begin);
            byte[] hash = sha256.ComputeHash(fs);
            if (hash != null)
                return BitConverter.ToString(hash).Replace("-", string.Empty);

            return null;
        }
    }
}
