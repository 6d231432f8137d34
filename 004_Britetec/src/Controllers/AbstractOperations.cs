/*
 * Base class for reading and writing EcuData files. Subclasses supply the extensions, file-dialog
 * filters, serialization and filename rules, while this class keeps the MwProxy and IdentData and
 * offers shared helpers. AddToArchive writes IFlash, DFlash, EEPROM and EFlash images into a
 * ZipArchive as separate entries and calls an optional callback for each one.
 * GenerateMWUniqueFilename joins protocol names into a filename, passing each through
 * NormalizeString to strip diacritics and path-unsafe characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.IO.Compression;

using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;

using NLog;

namespace Britetec.Controllers
{
    public abstract class AbstractOperations
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private IdentData _identificationData;
        private MwProxy _middleWareProxy;

        public IdentData IdentificationData
        {
            get { return _identificationData; }
            set { _identificationData = value; }
        }

        protected MwProxy MiddleWareProxy
        {
            get { return _middleWareProxy; }
            private set { _middleWareProxy = value; }
        }

        /// <summary>
        /// Builds a filter in the "description|*.ext" form; for example, a BackupExtension of "bak"
        /// gives the localized label followed by "|*.bak".
        /// </summary>
        public string BackupFileFilter
        {
            get
            {
                return string.Format("{0}|*.{1}", Resources.BackupFiles, BackupExtension);
            }
        }

        public abstract string ReadFileExtension { get; }
        public abstract string ReadFileFilter { get; }
        public abstract string WriteFileFilter { get; }
        public abstract string BackupExtension { get; }

        public AbstractOperations(MwProxy middleWareProxy)
        {
            MiddleWareProxy = middleWareProxy;
        }

        /// <summary>
        /// The extension match ignores case, and a .zip name is also accepted after an info log. A
        /// null filename throws on ToLower.
        /// </summary>
        public virtual bool IsCompatibleOriginalFile(string filename)
        {
            if (filename.ToLower(CultureInfo.InvariantCulture).EndsWith("." + BackupExtension))
                return true;
            if (filename.ToLower(CultureInfo.InvariantCulture).EndsWith(".zip"))
            {
                _logger.Info("ZIP file support is experimental");
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Called after an entry is written, with the entry name, data type, index and the full
        /// data array, including any bytes skipped in the entry.
        /// </summary>
        public delegate void EcuDataProcessed(string filename, BritetecInterface.DataType type, int index, byte[] data);

        protected void AddToArchive(ZipArchive zipOut, BritetecInterface.DataType type, byte[] data, string entryName, EcuDataProcessed cb, int index = 0, int cbOffset = 0)
        {
            // Null data creates no entry and skips the callback.
            if (data == null)
                return;

            // entryName is a format string in which index fills {0}; for example, "IFlash{0}.bin"
            // with index 1 becomes "IFlash1.bin". Names without {0} are used as given.
            string entry = string.Format(entryName, index);
            using (Stream entryStream = zipOut.CreateEntry(entry).Open())
            {
                // skip the first cbOffset bytes
                entryStream.Write(data, cbOffset, data.Length - cbOffset);

                // The callback runs inside the using block, so the entry stream is still open
                // while it executes.
                if (cb == null)
                    return;
                cb(entry, type, index, data);
            }
        }

        protected void AddToArchive(ZipArchive zipOut, ATEcuLayout ecuLayout, EcuData ecuData, EcuDataProcessed cb)
        {
            // Only indices present in both the layout and the data are written; for example, a
            // layout of 3 IFlash blocks with 2 data blocks writes IFlash0 and IFlash1.
            for (int i = 0; i < Math.Min(ecuLayout.IFlashCount, ecuData.IFlashDataCount); i++)
            {
                byte[] dataIFlash = ecuData.GetIFlashData(i);

                AddToArchive(zipOut, BritetecInterface.DataType.IFLASH, dataIFlash, "IFlash{0}.bin", cb, i);
            }

            for (int i = 0; i < Math.Min(ecuLayout.DFlashCount, ecuData.DFlashDataCount); i++)
            {
                byte[] dataDFlash = ecuData.GetDFlashData(i);

                AddToArchive(zipOut, BritetecInterface.DataType.DFLASH, dataDFlash, "DFlash{0}.bin", cb, i);
            }

            // EEPROM and EFlash are single entries with index 0. Each is written only when its
            // data exists and the layout gives it a non-zero size.
            if (ecuData.EepromData != null && ecuLayout.EepromSize > 0)
            {
                AddToArchive(zipOut, BritetecInterface.DataType.EXT_EEPROM, ecuData.EepromData, "EEPROM.bin", cb);
            }

            if (ecuData.EFlashData != null && ecuLayout.EFlashSize > 0)
            {
                AddToArchive(zipOut, BritetecInterface.DataType.EXT_FLASH, ecuData.EFlashData, "EFlash.bin", cb);
            }
        }

        public abstract EcuData Deserialize(string filename, ATEcuLayout ecuLayout, int watermarksOffset);
        public abstract void SerializeSingle(ATProtocol protocol, FileStream fileStream, ATEcuLayout ecuLayout, EcuData ecuData, bool processChecksum);
        public abstract string GenerateUniqueFilename(ATProtocol protocol, ATEcuLayout ecuLayout, EcuData ecuData);
        protected abstract string BuildFilename(string baseName, string extension);
        public abstract void SetData(BritetecInterface.DataType type, byte index, byte[] data);

        /// <summary>
        /// With ecShortName false the name is Brand-Model-YearStart-Ecu-Method; otherwise it is
        /// Ecu-Method. Each part is normalized, so spaces and dots inside names become underscores
        /// while the joining dashes stay.
        /// </summary>
        public string GenerateMWUniqueFilename(ATProtocol protocol, bool ecShortName)
        {
            StringBuilder filenameBuilder = new StringBuilder();
            if (!ecShortName)
            {
                filenameBuilder.Append(NormalizeString(protocol.Brand.Name));
                filenameBuilder.Append('-');
                filenameBuilder.Append(NormalizeString(protocol.Model.Name));
                filenameBuilder.Append('-');
                filenameBuilder.Append(NormalizeString(protocol.Model.YearStartString));
                filenameBuilder.Append('-');
                filenameBuilder.Append(NormalizeString(protocol.Ecu.Name));
                filenameBuilder.Append('-');
                filenameBuilder.Append(NormalizeString(protocol.Method.Name));
            }
            else
            {
                filenameBuilder.Append(NormalizeString(protocol.Ecu.Name));
                filenameBuilder.Append('-');
                filenameBuilder.Append(NormalizeString(protocol.Method.Name));
            }
            return filenameBuilder.ToString();
        }

        // NormalizationForm.FormD splits base chars and the symbols used in
        // diacritics. Normalize the string in FormD, filter diacritics,
        // return to FormC, then replace characters unsuitable in filenames
        private string NormalizeString(string text)
        {
            // Null, empty or whitespace-only text is returned unchanged, so whitespace keeps its
            // spaces. A null name appends nothing to the builder.
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // 1st filter
            text = text.Normalize(NormalizationForm.FormD);
            // For example, "é" splits into "e" plus a combining accent under FormD, and dropping
            // NonSpacingMark characters leaves "e".
            StringBuilder sb = new StringBuilder(
                new string(text
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .ToArray()
                ).Normalize(NormalizationForm.FormC)
            );
            // 2nd filter
            sb.Replace(" ", "_");
            // Path separators, dots, colons and asterisks become underscores, as spaces do; other
            // characters such as '?' or '|' pass through.
            sb.Replace("/", "_");
            sb.Replace("\\", "_");
            sb.Replace(".", "_");
            sb.Replace(":", "_");
            sb.Replace("*", "_");

            return sb.ToString();
        }

    }
}
