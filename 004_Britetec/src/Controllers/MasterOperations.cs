/*
 * Reads and writes ECU data as master archives or raw binary images for the re-flashing flow.
 * IsFileOfExpectedFormat checks a file against three stored byte signatures, and OpenFile compares
 * the file's first bytes against two of them: one leads to a ZipArchive read, the other to a
 * forward-only SharpCompress read, and anything else (or an archive that fails to parse) is loaded
 * whole as TunedData. In both archive paths the ident INI's TUNEDATA/BaseECUFile value names the
 * EcuData before the RAW_IFLA, RAW_DFLA, RAW_EFLA and RAW_EEPR entries fill its buffers.
 * SaveMasterFile writes the matching zip layout, SaveMasterSparseFile lays mapped sections into a
 * fixed-size 0xff-filled image, and SaveFile with BuildBackupFilePath picks a timestamped backup
 * path, shortening it when the path is too long.
 */
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Extensions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using IniParser;
using IniParser.Model;
using NLog;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Britetec.Controllers
{
    /// <summary>
    /// Manage an ECU re-flashing with master file operations.
    /// </summary>
    internal sealed class MasterOperations : AbstractOperations
    {
        /// <summary>
        /// Logging helper
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region public fields

        /// <summary>
        /// Gets master files extensions.
        /// </summary>
        public override string ReadFileExtension => Corporation.MasterFileExtension;

        /// <summary>
        /// Gets master files filter.
        /// </summary>
        public override string ReadFileFilter => string.Format(Resources.MasterFiles, Resources.BinaryFiles);

        /// <summary>
        /// Gets master files filter.
        /// </summary>
        public override string WriteFileFilter => string.Format(Resources.MasterFiles, Resources.BinaryFiles, _extensions);

        /// <summary>
        /// Gets backup files extension.
        /// </summary>
        public override string BackupExtension => Corporation.BackupFileExtension;

        /// <summary>
        /// Extensions accepted for master and backup files; in this class they are read only to
        /// build _extensions.
        /// </summary>
        private static readonly string[] _supportedFileExtensions = new string[]
        {
            Corporation.MasterFileExtension,
            Corporation.BackupFileExtension,
            "ori", "orz", "emo", "efi", "mot", "rfi", "rfz", "ofi", "pfi", "pfz", "mfi",
            "mfz", "lfi", "lfz", "hfi", "hfz", "ofi.", "hsi", "yfi", "yfl", "rfs", "bak", "ofs", "mof", "mop",
            "ofz", "drb", "cal", "cde", "ecu", "epk", "epp", "epz", "err", "flh", "fls", "lod", "mf1", "oar",
            "oez", "pkg", "pky", "prg", "prz", "rom", "run", "sfi", "sfl", "slf", "shi", "xfi", "amf", "vrz", "vri"
        };

        /// <summary>
        /// Prefixes each extension with "." and joins them with " *." into one string, which
        /// WriteFileFilter passes as the third format argument to Resources.MasterFiles.
        /// </summary>
        private static readonly string _extensions = string.Join(" *.", Array.ConvertAll(_supportedFileExtensions, ext => "." + ext));

        /// <summary>
        /// Signature compared with the start of a file to select the ZipArchive path in OpenFile
        /// and the true result of IsFileOfExpectedFormat.
        /// </summary>
        private readonly byte[] _zipHeader = new byte[] { 0x50, 0x4B, 0x03, 0x04 };
        /// <summary>
        /// Six-byte signature that selects the SharpCompress reader path in OpenFile and makes
        /// IsFileOfExpectedFormat throw SupportedButNotExpectedFileFormatException.
        /// </summary>
        private readonly byte[] _bosch1130Header = new byte[] { 82, 97, 114, 33, 26, 7 };
        /// <summary>
        /// Signature checked only by IsFileOfExpectedFormat, which rejects a matching file with
        /// FileFormatException; OpenFile itself has no branch for it.
        /// </summary>
        private readonly byte[] _bosch507Header = new byte[] { 0x37, 0x7a, 0xbc, 0xaf, 0x27, 0x1c };
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterOperations"/> class.
        /// </summary>
        /// <param name="middleWare">A pointer of middle ware layer.</param>
        public MasterOperations(MwProxy middleWare)
            : base(middleWare)
        {
        }

        #region public methods
        /// <summary>
        /// Each check below reopens the file and reads its first bytes, so the order decides which
        /// signature wins. A file matching none of the three returns false rather than throwing.
        /// </summary>
        public override bool IsFileOfExpectedFormat(string filePath)
        {
            if (IsZipFile(filePath))
                return true;

            // This format is recognised but refused here: the caller gets an exception instead of
            // false, so it can tell it apart from an unknown file.
            if (IsBosch1130File(filePath))
            {
                Logger.Warn("Find ECU data but this format is supported but not expected.");
                throw new SupportedButNotExpectedFileFormatException("ECU data but this format is supported but not expected");
            }

            if (IsBosch507File(filePath))
            {
                throw new FileFormatException("Autotuner GUI doesn't support BOSCH 507 master file format");
            }

            return false;
        }

        /// <summary>
        /// Produces an image exactly MapsFileSize bytes long. It first fills the whole range with
        /// 0xff, then seeks to each section's DestinationOffset and overwrites it, so any byte not
        /// covered by a section stays 0xff. A null data argument returns at once, leaving the
        /// stream untouched.
        /// </summary>
        public void SaveMasterSparseFile(FileStream fileStream, ATEcuLayout ecuLayout, EcuData data, bool filterMap)
        {
            if (data == null) return;

            int j;
            byte[] buf;
            int mapsFileSize = ecuLayout.MapsFileSize;
            // Pre-filling fixes the file length and the gap value before the random-access writes
            // below.
            for (j = 0; j < mapsFileSize; ++j) fileStream.WriteByte(0xff);

            int size;
            foreach (var section in ecuLayout.GetMapsAreasForData(data))
            {
                buf = null;

                // With filterMap set, only IFlashData sections are written, and every one of them
                // is copied from internal flash buffer 0, whatever its LocationIndex.
                if (filterMap)
                {
                    if (section.LocationType != AutotunerInterface.DataType.IFlashData)
                    {
                        Logger.Error("Filtering EFLASH map {0}", section.LocationType);
                        continue;
                    }

                    buf = data.GetIFlashData(0);
                }
                else
                {
                    // Section types not listed here leave buf null, so that section is skipped and
                    // keeps its 0xff fill.
                    switch (section.LocationType)
                    {
                        case AutotunerInterface.DataType.IFlashData:
                            buf = data.GetIFlashData(section.LocationIndex);
                            break;
                        case AutotunerInterface.DataType.DFlashData:
                            buf = data.GetDFlashData(section.LocationIndex);
                            break;
                        case AutotunerInterface.DataType.EFlashData:
                            buf = data.EFlashData;
                            break;
                    }
                }
                if (buf != null)
                {
                    fileStream.Seek(section.DestinationOffset, SeekOrigin.Begin);
                    // Clamps the copy so it never runs past the image end. Example: with
                    // MapsFileSize 0x1000, DestinationOffset 0xF00 and Size 0x200, only 0x100
                    // bytes are written.
                    size = Math.Min(section.Size, mapsFileSize - section.DestinationOffset);

                    // The source buffer must hold size bytes from StartAddress. Example: a
                    // 0x180-byte buffer with StartAddress 0x100 has only 0x80 bytes left, so a
                    // size of 0x100 throws.
                    if (size > buf.Length - section.StartAddress)
                        throw new InvalidSparseMapsFileSize("Map can't be copied as requested size didn't match with data size");

                    fileStream.Write(buf, section.StartAddress, size);
                }
            }
        }

        /// <summary>
        /// Fallback reader that keeps the whole file as TunedData under the layout's name.
        /// Disposing the BinaryReader also closes fileStream, so nothing can read the stream after
        /// this call.
        /// </summary>
        private EcuData OpenBosch1130File(FileStream fileStream, ATEcuLayout ecuLayout)
        {
            EcuData ecuData = new EcuData(ecuLayout.Name);

            using (BinaryReader binaryReader = new BinaryReader(fileStream))
            {
                // Reads from the stream's current position, so callers rewind to 0 first to
                // capture the full file. The cast limits this to files that fit in an int length.
                ecuData.TunedData = binaryReader.ReadBytes((int)fileStream.Length);
            }

            return ecuData;
        }

        /// <summary>
        /// Open an ECU data file and convert it as related Ecu object.
        /// </summary>
        /// <param name="filePath">The ECU data file path.</param>
        /// <param name="ecuLayout">The ECU layout.</param>
        /// <returns>An ECU data object related to the given file.</returns>
        public override EcuData OpenFile(string filePath, ATEcuLayout ecuLayout, int fileIndex = 0)
        {
            // Stays null only if the ident-first archive branch ends without creating one; every
            // other path assigns it or throws.
            EcuData ecuData = null;
            byte[] header = null;

            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    // Six bytes covers the longest stored signature. The reader is deliberately
                    // left undisposed because disposing it would close fileStream. ReadBytes
                    // returns a shorter array near the end of a file, and the signature compare
                    // then yields false.
                    header = new BinaryReader(fileStream).ReadBytes(6);
                }
                catch (EndOfStreamException)
                {
                    Logger.Error("Failed to read header from stream");
                }

                // The header read advanced the position; both archive readers and the raw fallback
                // must start from byte 0.
                fileStream.Seek(0, SeekOrigin.Begin);

                #region .ori/.orz (zip containing .ini)

                // A null or too-short header fails this compare, so tiny or empty files go to the
                // raw fallback at the end.
                if (IsZipFile(header, _zipHeader, _zipHeader.Length))
                {
                    try
                    {
                        // leaveOpen is true so that, if the archive turns out unreadable, the
                        // catch below can still rewind and reread the same stream.
                        using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, true))
                        {
                            string dirName = null;

                            #region Locating directory path
                            foreach (var entry in zipArchive.Entries)
                            {
                                // If master .ORZ/.ORI file shouldn't contain FIRMWARE_KWP or FIRMWARE_KW2000 folder which contains .TXT file.
                                if (entry.FullName.Contains(@"FIRMWARE_KWP\"))
                                {
                                    // Any entry path containing that backslash-separated folder
                                    // marks the file as a slave archive; the user is told before
                                    // the exception stops the open.
                                    Logger.Error("Trying to open a slave file {0}", filePath);
                                    MiddleWareProxy.SendTelemetry(string.Format("------------- Trying to open slave file {0} ------------", Path.GetFileName(filePath)), isFileRelated: true);
                                    ATMessageBox.Show(MiddleWareProxy.Dispatcher, Resources.MasterCannotWriteSlaveFileError, System.Windows.MessageBoxButton.OK);
                                    throw new OperationException(Resources.MasterCannotWriteSlaveFileError);
                                }
                            }

                            // Check if the file is a master .ORI or .ORZ file, which should contain the _IDENT file.
                            foreach (var entry in zipArchive.Entries)
                            {
                                // Matching uses Contains rather than equality, and the first match
                                // wins. dirName is the entry's folder prefix with its trailing
                                // separator: FullName "sub/X" with Name "X" gives "sub/", and an
                                // entry at the root gives "".
                                if (entry.FullName.Contains(Corporation.MasterFileIdentIniFilename))
                                {
                                    dirName = entry.FullName.Substring(0, entry.FullName.Length - entry.Name.Length);
                                    break;
                                }
                            }

                            // If is no master file.
                            if (dirName == null)
                            {
                                Logger.Error("Failed to detect master ORI {0} structure", filePath);
                                ATMessageBox.Show(MiddleWareProxy.Dispatcher, string.Format(Resources.InvalidFileStructure, filePath), System.Windows.MessageBoxButton.OK);
                                throw new OperationException(string.Format(@"It seems that the ORI file '{0}' is invalid. Please install a new version.", filePath));
                            }
                            else if (dirName.Length > 0)
                            {
                                Logger.Warn("There is other stuff in the ORI file {0}", dirName);

                                if (ATMessageBox.Show(MiddleWareProxy.Dispatcher, string.Format("{0}{1} {2}", Resources.InvalidContainedFileStructure, Environment.NewLine, Resources.DoYouWantToProceedAnyway), System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
                                {
                                    Logger.Debug("User doesn't want to proceed and so cancel operation");
                                    throw new OperationCanceledException("User doesn't want to proceed and so cancel operation");
                                }
                            }
                            #endregion

                            // Unlike the scan above, GetEntry needs the exact combined name, so a
                            // name that only contained the ident filename is not found here and
                            // the else branch throws.
                            ZipArchiveEntry zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, Corporation.MasterFileIdentIniFilename));

                            if (zipArchiveEntry != null)
                            {
                                using (Stream entryStream = zipArchiveEntry.Open())
                                {
                                    var parser = new StreamIniDataParser();

                                    using (var reader = new StreamReader(entryStream))
                                    {
                                        IniData data = parser.ReadData(reader);

                                        // Both the TUNEDATA section and its BaseECUFile key are
                                        // required, because that value names the EcuData that all
                                        // the buffers below are added to.
                                        if (!data.Sections.ContainsSection("TUNEDATA") || 
                                            !data["TUNEDATA"].ContainsKey("BaseECUFile"))
                                        {
                                            throw new OperationException(
                                                string.Format("{0}: {1}",
                                                Resources.Error,
                                                Resources.CouldNotFindWhichEcuFileIsForError));
                                        }

                                        string ecuProtocolName = data["TUNEDATA"]["BaseECUFile"];
                                        ecuData = new EcuData(ecuProtocolName);
                                    }
                                }
                            }
                            else
                            {
                                throw new OperationException(
                                    string.Format("{0}: {1}",
                                    Resources.Error,
                                    Resources.CouldNotFindWhichEcuFileIsForError));
                            }

                            // Indexes are probed upward from 0 and loading stops at the first
                            // missing one. Example: RAW_IFLA0, RAW_IFLA1 and RAW_IFLA3 load two
                            // buffers, and RAW_IFLA3 is ignored.
                            int count = 0;

                            // Post-increment makes this first lookup use index 0 and leaves count
                            // at 1 for the next probe in the loop.
                            zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, string.Format("RAW_IFLA{0}.BIN", count++)));
                            while (zipArchiveEntry != null)
                            {
                                using (Stream entryStream = zipArchiveEntry.Open())
                                {
                                    using (var binaryReader = new BinaryReader(entryStream))
                                    {
                                        // Reads the entry's full uncompressed length into one
                                        // buffer; AddIFlashData order follows the index order.
                                        ecuData.AddIFlashData(binaryReader.ReadBytes((int)zipArchiveEntry.Length));
                                    }
                                }
                                zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, string.Format("RAW_IFLA{0}.BIN", count++)));
                            }

                            // Reset so the data-flash probe also starts at index 0.
                            count = 0;

                            zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, string.Format("RAW_DFLA{0}.BIN", count++)));
                            while (zipArchiveEntry != null)
                            {
                                using (Stream entryStream = zipArchiveEntry.Open())
                                {
                                    using (var binaryReader = new BinaryReader(entryStream))
                                    {
                                        ecuData.AddDFlashData(binaryReader.ReadBytes((int)zipArchiveEntry.Length));
                                    }
                                }
                                zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, string.Format("RAW_DFLA{0}.BIN", count++)));
                            }

                            // We don't open FIXED_RESOURCES.BIN

                            zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, "RAW_EFLA.BIN"));
                            // EFLASH and EEPROM entries are optional; when absent, the related
                            // EcuData properties are not assigned here.
                            if (zipArchiveEntry != null)
                            {
                                using (Stream entryStream = zipArchiveEntry.Open())
                                {
                                    using (var binaryReader = new BinaryReader(entryStream))
                                    {
                                        ecuData.EFlashData = binaryReader.ReadBytes((int)zipArchiveEntry.Length);
                                    }
                                }
                            }

                            zipArchiveEntry = zipArchive.GetEntry(Path.Combine(dirName, "RAW_EEPR.BIN"));
                            if (zipArchiveEntry != null)
                            {
                                using (Stream entryStream = zipArchiveEntry.Open())
                                {
                                    using (var binaryReader = new BinaryReader(entryStream))
                                    {
                                        ecuData.EepromData = binaryReader.ReadBytes((int)zipArchiveEntry.Length);
                                    }
                                }
                            }
                        }
                    }
                    catch (InvalidDataException)
                    {
                        // A corrupt or non-zip body behind a matching signature is not an error
                        // here; the whole file is kept as raw data instead.
                        fileStream.Seek(0, SeekOrigin.Begin);
                        ecuData = OpenBosch1130File(fileStream, ecuLayout);
                    }

                    // Returns from inside the outer using block, so the later sections of the
                    // method never run for this signature.
                    return ecuData;
                }

                #endregion

                #region .ori/.orz (including files for different ECU files)

                // Despite the name, this compares against the second signature; this path uses
                // SharpCompress, whose ReaderFactory detects the archive type.
                if (IsZipFile(header, _bosch1130Header, _bosch1130Header.Length))
                {
                    if (Logger.IsDebugEnabled) Logger.Debug("File is not a valid zip file type. Trying to open as Bosch1130 binary data.");

                    try
                    {
                        // The reader is forward-only and visits entries in archive order, so the
                        // ident entry must come before the data entries or EnsureEcuTypeKnown
                        // throws on the first one.
                        using (IReader reader = ReaderFactory.Open(fileStream))
                        {
                            while (reader.MoveToNextEntry())
                            {
                                // Each entry gets its own buffer; entries matching none of the
                                // names below are skipped by MoveToNextEntry without being
                                // extracted.
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    if (reader.Entry.Key.Contains(Corporation.MasterFileIdentIniFilename))
                                    {
                                        // The entry is extracted into memory and rewound so the
                                        // INI parser and BinaryReader can read it from the start.
                                        reader.WriteEntryTo(memoryStream);
                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        var parser = new StreamIniDataParser();
                                        using (var streamReader = new StreamReader(memoryStream))
                                        {
                                            IniData data = parser.ReadData(streamReader);

                                            if (!data.Sections.ContainsSection("TUNEDATA") || !data["TUNEDATA"].ContainsKey("BaseECUFile"))
                                            {
                                                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.CouldNotFindWhichEcuFileIsForError));
                                            }

                                            ecuData = new EcuData(data["TUNEDATA"]["BaseECUFile"]);
                                        }
                                    }
                                    else if (reader.Entry.Key.Contains("RAW_IFLA0"))
                                    {
                                        EnsureEcuTypeKnown(ecuData);
                                        reader.WriteEntryTo(memoryStream);
                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        using (var binaryReader = new BinaryReader(memoryStream))
                                        {
                                            ecuData.AddIFlashData(binaryReader.ReadBytes((int)reader.Entry.Size));
                                        }
                                    }
                                    else if (reader.Entry.Key.Contains("RAW_DFLA0"))
                                    {
                                        EnsureEcuTypeKnown(ecuData);
                                        reader.WriteEntryTo(memoryStream);
                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        using (var binaryReader = new BinaryReader(memoryStream))
                                        {
                                            ecuData.AddDFlashData(binaryReader.ReadBytes((int)reader.Entry.Size));
                                        }
                                    }
                                    else if (reader.Entry.Key.Contains("RAW_EFLA.BIN"))
                                    {
                                        EnsureEcuTypeKnown(ecuData);
                                        reader.WriteEntryTo(memoryStream);
                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        using (var binaryReader = new BinaryReader(memoryStream))
                                        {
                                            ecuData.EFlashData = binaryReader.ReadBytes((int)reader.Entry.Size);
                                        }
                                    }
                                    else if (reader.Entry.Key.Contains("RAW_EEPR.BIN"))
                                    {
                                        EnsureEcuTypeKnown(ecuData);
                                        reader.WriteEntryTo(memoryStream);
                                        memoryStream.Seek(0, SeekOrigin.Begin);
                                        using (var binaryReader = new BinaryReader(memoryStream))
                                        {
                                            ecuData.EepromData = binaryReader.ReadBytes((int)reader.Entry.Size);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.IO.InvalidDataException)
                    {
                        // Same fallback as the zip path: an unreadable archive becomes raw
                        // TunedData.
                        fileStream.Seek(0, SeekOrigin.Begin);
                        ecuData = OpenBosch1130File(fileStream, ecuLayout);
                    }
                }
                else
                {
                    // Files matching neither signature, including empty ones whose header is too
                    // short, are always loaded raw.
                    ecuData = OpenBosch1130File(fileStream, ecuLayout);
                }
                #endregion
            }

            return ecuData;
        }

        /// <summary>
        /// Save an ECU data to a given file.
        /// </summary>
        /// <param name="protocol">The middleware layer protocol</param>
        /// <param name="ecuLayout">The ECU's layout to be saved</param>
        /// <param name="ecuData">The ECU's data to be saved</param>
        /// <returns>A path of the backup file</returns>
        public override string SaveFile(ATProtocol protocol, ATEcuLayout ecuLayout, EcuData ecuData)
        {
            // The false argument requests the first form of the serial number; the catch below
            // retries with true if the path is too long.
            string serialNumber = BuildSerialNumber(protocol, false);
            string backupFilePath = null;

            try
            {
                // backupFilePath stays null in the warning below when this call itself threw.
                backupFilePath = BuildBackupFilePath(serialNumber, BackupExtension);

                // FileMode.Create truncates any existing file, and FileShare.Read lets other
                // readers open the backup while it is written.
                using (FileStream backupFileStream = new FileStream(backupFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    SaveMasterFile(backupFileStream, ecuLayout, ecuData);
                }
            }
            catch (PathTooLongException)
            {
                Logger.Warn(@"Following path {0} is too long. Using user desktop instead.", backupFilePath);
                Logger.Warn("This should not happen. Need to be investigated");

                // The retry is not guarded, so a second PathTooLongException or any other error
                // reaches the caller.
                backupFilePath = BuildBackupFilePath(BuildSerialNumber(protocol, true), BackupExtension);

                using (FileStream backupFileStream = new FileStream(backupFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    SaveMasterFile(backupFileStream, ecuLayout, ecuData);
                }
            }

            return backupFilePath;
        }

        /// <summary>
        /// The archive is opened without leaveOpen, so disposing it finalises the zip and closes
        /// fileStream. Entry order is fixed: SaveMaster's entries, then the ident INI, then the
        /// usage text.
        /// </summary>
        public void SaveMasterFile(FileStream fileStream, ATEcuLayout ecuLayout, EcuData ecuData)
        {
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                #region Backup _IDENT.INI

                // The default ident content is built on every call but written only when
                // IdentificationData is null.
                IniData ident_ini = new IniData();
                ident_ini.Sections.AddSection("_IDENT");
                ident_ini["_IDENT"]["File Created by"] = "DRAVONEX Informatica Ltd.";
                // The date uses a two-digit year and a leading "==".
                ident_ini["_IDENT"]["File Creation Date"] = "==" + DateTime.Now.ToString("dd/MM/yy");
                ident_ini.Sections.AddSection("TUNEDATA");
                // This is the value OpenFile later reads back from TUNEDATA/BaseECUFile to name
                // the EcuData.
                ident_ini["TUNEDATA"]["BaseECUFile"] = ecuLayout.Name;

                SaveMaster(zipArchive, ecuLayout, ecuData);

                using (Stream filenameInsideZipStream = zipArchive.CreateEntry(Corporation.MasterFileIdentIniFilename).Open())
                {
                    var parser = new StreamIniDataParser();

                    using (var streamWriter = new StreamWriter(filenameInsideZipStream))
                    {
                        // IdentificationData, when set, replaces the default ident content
                        // entirely, including the BaseECUFile value.
                        if (IdentificationData != null)
                        {
                            parser.WriteData(streamWriter, IdentificationData.GetIniData());
                        }
                        else
                        {
                            parser.WriteData(streamWriter, ident_ini);
                        }
                    }
                }

                using (Stream usageStream = zipArchive.CreateEntry(Corporation.BackupUsageTxtFilename).Open())
                {
                    using (var streamWriter = new StreamWriter(usageStream))
                    {
                        // Write receives the template object itself, so the entry holds its string
                        // form for the current UI language.
                        streamWriter.Write(new TemplateHelpBackupUsage(MainWindow.UILanguage));
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// Layout-free variant that writes each buffer under the same entry names OpenFile probes.
        /// It adds no usage text entry, and its default BaseECUFile is an empty string.
        /// </summary>
        public void SaveMasterFile(FileStream fileStream, EcuData ecuData)
        {
            using (var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                #region Backup _IDENT.INI

                IniData identIni = new IniData();
                identIni.Sections.AddSection("_IDENT");
                identIni["_IDENT"]["File Created by"] = "DRAVONEX Informatica Ltd.";
                identIni["_IDENT"]["File Creation Date"] = "==" + DateTime.Now.ToString("dd/MM/yy");
                identIni.Sections.AddSection("TUNEDATA");
                identIni["TUNEDATA"]["BaseECUFile"] = "";

                int i;

                // Indexes run from 0 without gaps, which matches OpenFile's probing, where the
                // first missing index stops the read.
                for (i = 0; i < ecuData.IFlashDataCount; ++i)
                {
                    byte[] _iFlashData = ecuData.GetIFlashData(i);

                    SaveMaster(zipArchive, AutotunerInterface.DataType.IFlashData, _iFlashData, "RAW_IFLA{0}.BIN", null, i);
                }

                for (i = 0; i < ecuData.DFlashDataCount; ++i)
                {
                    byte[] _dFlashData = ecuData.GetDFlashData(i);

                    SaveMaster(zipArchive, AutotunerInterface.DataType.DFlashData, _dFlashData, "RAW_DFLA{0}.BIN", null, i);
                }

                if (ecuData.EepromData != null)
                {
                    // EEPROM and EFLASH entries are written only when their buffers are non-null.
                    SaveMaster(zipArchive, AutotunerInterface.DataType.EepromData, ecuData.EepromData, "RAW_EEPR.BIN");
                }

                if (ecuData.EFlashData != null)
                {
                    SaveMaster(zipArchive, AutotunerInterface.DataType.EFlashData, ecuData.EFlashData, "RAW_EFLA.BIN");
                }

                using (Stream filenameInsideZipStream = zipArchive.CreateEntry(Corporation.MasterFileIdentIniFilename).Open())
                {
                    var parser = new StreamIniDataParser();

                    using (var streamWriter = new StreamWriter(filenameInsideZipStream))
                    {
                        if (IdentificationData != null)
                        {
                            parser.WriteData(streamWriter, IdentificationData.GetIniData());
                        }
                        else
                        {
                            parser.WriteData(streamWriter, identIni);
                        }
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// Allow to save current ecu data as a sparse maps file.
        /// </summary>
        /// <param name="protocol">The middleware layer protocol</param>
        /// <param name="fileStream">The stream of the file to be saved</param>
        /// <param name="ecuLayout">The ECU's layout to be saved</param>
        /// <param name="ecuData">The ECU's data to be saved</param>
        /// <param name="filterMap">Whether only the first internal flash data is kept.</param>
        public override void SaveFile(ATProtocol protocol, FileStream fileStream, ATEcuLayout ecuLayout, EcuData ecuData, bool filterMap)
        {
            // Unlike SaveMasterSparseFile, which silently returns on null, this entry point
            // reports missing data to the caller.
            if (ecuData == null)
            {
                throw new OperationException(string.Format(@"{0}: {1}", Resources.Error, Resources.NoDataToSaveError));
            }

            SaveMasterSparseFile(fileStream, ecuLayout, ecuData, filterMap);
        }

        public override void WriteToECU(AutotunerInterface.DataType dataType, byte index, byte[] data)
        {
            // Passes the buffer straight through with the SendData device mode; index selects
            // among buffers of the same data type.
            MiddleWareProxy.Interface.SendEcuData(AutotunerInterface.DeviceMode.SendData, dataType, index, data);
        }

        /// <summary>
        /// Builds "&lt;timestamp&gt; - &lt;device id&gt; - &lt;serial&gt;.&lt;ext&gt;" in the
        /// backup folder, with the timestamp formatted as yyyy-MM-dd_HH-mm-ss.
        /// </summary>
        protected override string BuildBackupFilePath(string serialNumber, string backupExtension)
        {
            string backupFolder = BackupFolder.GetBackupFolder();
            string filename = Path.Combine(backupFolder, string.Format(@"{0:yyyy-MM-dd_HH-mm-ss} - {1} - {2}.{3}", DateTime.Now, MiddleWareProxy.DeviceId, serialNumber, backupExtension));

            try
            {
                // The result is discarded; the call only probes whether the combined path is too
                // long.
                Path.GetFullPath(filename);
            }
            catch (PathTooLongException)
            {
                // The too-long case drops the serial number segment, and the event is both logged
                // and sent as telemetry.
                filename = Path.Combine(backupFolder, string.Format(@"{0:yyyy-MM-dd_HH-mm-ss} - {1}.{2}", DateTime.Now, MiddleWareProxy.DeviceId, backupExtension));
                Logger.Warn(@"Replace path  with " + filename);
                MiddleWareProxy.SendTelemetry(@"Replace path  with " + filename, isFileRelated: true);
            }

            return filename;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Data entries cannot be stored until the ident INI has created the EcuData, so a null
        /// here means an entry came before the ident in the archive.
        /// </summary>
        private static void EnsureEcuTypeKnown(EcuData ecuData)
        {
            if (ecuData == null)
            {
                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.CouldNotFindWhichEcuFileIsForError));
            }
        }

        /// <summary>
        /// Checks the start of the file against the first stored signature.
        /// </summary>
        private bool IsZipFile(string filename)
        {
            return IsZipFile(filename, _zipHeader);
        }

        private bool IsBosch1130File(string filename)
        {
            return IsZipFile(filename, _bosch1130Header);
        }

        private bool IsBosch507File(string filename)
        {
            return IsZipFile(filename, _bosch507Header);
        }

        /// <summary>
        /// Null or empty inputs return false without touching the disk. Only
        /// UnauthorizedAccessException is caught, so other exceptions from opening the file reach
        /// the caller.
        /// </summary>
        private bool IsZipFile(string filename, byte[] signature)
        {
            if (signature == null) { return false; }
            if (filename == null) { return false; }
            if (filename.Length == 0) { return false; }

            byte[] header = new byte[signature.Length];

            try
            {
                using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    // A file shorter than the signature leaves the remaining header bytes at zero,
                    // and the compare runs over that partly filled buffer.
                    fileStream.Read(header, 0, header.Length);
                    fileStream.Close();
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                Logger.Error(uae, "Looks like you try to open a forbidden/ protected file");
                return false;
            }

            return IsZipFile(header, signature, signature.Length);
        }

        /// <summary>
        /// Compares the first length bytes only. A header shorter than length returns false, and a
        /// length of 0 returns true.
        /// </summary>
        private bool IsZipFile(byte[] header, byte[] signature, int length)
        {
            if (header == null) { return false; }
            if (signature == null) { return false; }
            if (header.Length < length) { return false; }

            for (int i = 0; i < length; ++i)
            {
                if (header[i] != signature[i]) return false;
            }

            return true;
        }

        #endregion
    }
}
