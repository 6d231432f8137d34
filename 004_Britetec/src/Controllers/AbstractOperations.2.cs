/*
 * Holds the shared part of an ECU file-operations base class: file-type checks, dialog filters,
 * file-name building and the writing of ECU memory regions into a zip backup. Subclasses supply
 * the extensions, filters, loading, writing and naming. WriteEcuDataToArchive walks the IFlash
 * blocks, then the DFlash blocks, then EEPROM, then EFlash, and passes each block to
 * WriteZipEntry, which creates one entry per block and reports it through an optional callback.
 * The middleware proxy is set once by the constructor and can be read only by subclasses.
 */
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Britetec.Controllers
{

    public abstract class AbstractOperations
    {

        private IdentData identificationData;
        private MwProxy middleWareProxy;
        public abstract string ReadFileExtension { get; }
        public abstract string ReadFileFilter { get; }
        /// <summary>
        /// TrimStart lets BackupExtension carry a leading dot or not; with "bkp" or ".bkp" the
        /// pattern part is "(*.bkp)|*.bkp".
        /// </summary>
        public string BackupFileFilter { get => string.Format("{0} (*.{1})|*.{1}", Resources.BackupFiles, BackupExtension.TrimStart('.')); }
        public abstract string WriteFileFilter { get; }
        public abstract string BackupExtension { get; }
        /// <summary>
        /// A file dialog's filter: the given filters (each "label|patterns"), less those that are
        /// empty, as a filter taken from a hidden string is here, then all files.
        /// </summary>
        public static string DialogFilter(params string[] filters)
        {
            // The all-files entry is always appended last, so the result is never empty even if
            // every given filter is empty.
            return string.Join("|", filters.Where(filter => !string.IsNullOrEmpty(filter))
                .Concat(new[] { string.Format("{0} (*.*)|*.*", Resources.AllFiles) }));
        }
        public IdentData IdentificationData { get => identificationData; set => identificationData = value; }
        protected MwProxy MiddleWareProxy { get => middleWareProxy; private set => middleWareProxy = value; }

        public AbstractOperations(MwProxy mwp)
        {
            MiddleWareProxy = mwp;
        }

        public virtual bool IsSupportedFile(string filename)
        {
            // The file name is lowercased with the invariant culture, so the match ignores case
            // and does not change with the user's locale.
            if (filename.ToLower(CultureInfo.InvariantCulture).EndsWith("." + BackupExtension)) return true;
            if (filename.ToLower(CultureInfo.InvariantCulture).EndsWith(".bin"))
            {
                // Any .bin file is accepted as a generic image, which is logged.
                logger.Info("Reading generic BIN files ...");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The callback receives the entry name, region type, block index and the whole data array,
        /// not only the part written after the offset.
        /// </summary>
        public delegate void EcuDataProcessed(string filename, BritetecInterface.DataType type, int index, byte[] data);

        protected void WriteZipEntry(ZipArchive backupZipArchive, BritetecInterface.DataType type,
            byte[] data, string id, EcuDataProcessed p, int index, int offset)
        {
            if (data != null)
            {
                // id is a format pattern whose {0} takes the block index, so a pattern like
                // "part_{0}" with index 2 gives the entry "part_2".
                var filename = string.Format(id, index);
                using (var stream = backupZipArchive.CreateEntry(filename).Open())
                {
                    // Bytes from offset to the end are written, so offset must lie between 0 and
                    // data.Length. Null data creates no entry and fires no callback.
                    stream.Write(data, offset, data.Length - offset);
                    // The callback runs after the bytes are written but before the entry stream is
                    // disposed.
                    p?.Invoke(filename, type, index, data);
                }
            }
        }

        protected void WriteEcuDataToArchive(ZipArchive backupZipArchive, ATEcuLayout ecuLayout, EcuData ecuData, EcuDataProcessed p)
        {
            // The loop stops at the smaller of the layout count and the data count. With 3 layout
            // blocks and 2 data blocks, only indices 0 and 1 are written.
            for (var index = 0; index < Math.Min(ecuLayout.IFlashCount, ecuData.IFlashDataCount); index++)
            {
                var data = ecuData.GetIFlashData(index);
                WriteZipEntry(backupZipArchive, BritetecInterface.DataType.IFLASH, data, Resources.IFlashPart, p, index, 0);
            }
            for (var index = 0; index < Math.Min(ecuLayout.DFlashCount, ecuData.DFlashDataCount); index++)
            {
                var data = ecuData.GetDFlashData(index);
                WriteZipEntry(backupZipArchive, BritetecInterface.DataType.DFLASH, data, Resources.DFlashPart, p, index, 0);
            }
            // EEPROM and EFlash are single regions written with index 0, only when data exists and
            // the layout gives them a positive size.
            if (ecuData.EepromData != null && ecuLayout.EepromSize > 0)
            {
                WriteZipEntry(backupZipArchive, BritetecInterface.DataType.EEPROM, ecuData.EepromData, Resources.EepromPart, p, 0, 0);
            }
            if (ecuData.EFlashData != null && ecuLayout.EFlashSize > 0)
            {
                WriteZipEntry(backupZipArchive, BritetecInterface.DataType.EFLASH, ecuData.EFlashData, Resources.EFlashPart, p, 0, 0);
            }
        }
        public abstract EcuData LoadEcuData(string filename, ATEcuLayout ecuLayout, int length);
        public abstract void WriteEcuData(ATProtocol protocol, FileStream fileStream, ATEcuLayout ecuLayout, EcuData ecuData, bool full);
        public abstract string BuildFileName(ATProtocol protocol, ATEcuLayout ecuLayout, EcuData ecuData);
        public abstract void WriteDataBlock(BritetecInterface.DataType type, byte index, byte[] data);
        /// <summary>
        /// A full export gives Brand-Model-Year-Ecu-Method, and a partial export gives Ecu-Method.
        /// Hyphens stay unambiguous as separators because CleanForFilename turns hyphens inside a
        /// field into underscores.
        /// </summary>
        public string BuildFileBaseName(ATProtocol protocol, bool partialExport)
        {
            StringBuilder sb = new StringBuilder();
            if (!partialExport)
            {
                sb.Append(CleanForFilename(protocol.Brand.Name));
                sb.Append('-');
                sb.Append(CleanForFilename(protocol.Model.Name));
                sb.Append('-');
                sb.Append(CleanForFilename(protocol.Model.YearStartString));
                sb.Append('-');
                sb.Append(CleanForFilename(protocol.Ecu.Name));
                sb.Append('-');
                sb.Append(CleanForFilename(protocol.Method.Name));
            }
            else
            {
                sb.Append(CleanForFilename(protocol.Ecu.Name));
                sb.Append('-');
                sb.Append(CleanForFilename(protocol.Method.Name));
            }
            return sb.ToString();
        }
        private string CleanForFilename(string originalStr)
        {
            // Null or whitespace-only input is returned unchanged, so a null field adds nothing
            // and blanks are kept.
            if (string.IsNullOrWhiteSpace(originalStr)) return originalStr;
            // FormD splits accented letters into a base letter plus combining marks. Dropping the
            // marks and recomposing turns "Citroën" into "Citroen".
            originalStr = originalStr.Normalize(NormalizationForm.FormD);
            var noAccent = new string(originalStr.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).Normalize(NormalizationForm.FormC);

            StringBuilder cleanNameStr = new StringBuilder(noAccent);

            // Space, slash, hyphen, dot, star and plus each become an underscore, so "1.6 16V"
            // becomes "1_6_16V".
            cleanNameStr.Replace(" ", "_");
            cleanNameStr.Replace("/", "_");
            cleanNameStr.Replace("-", "_");
            cleanNameStr.Replace(".", "_");
            cleanNameStr.Replace("*", "_");
            cleanNameStr.Replace("+", "_");
            return cleanNameStr.ToString();
        }
        protected abstract string ComposeName(string petName, string userComment);
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
