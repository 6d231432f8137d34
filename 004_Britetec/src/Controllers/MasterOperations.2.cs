/*
 * Reads, writes and classifies the ECU data files a Master device works with. Incoming files are
 * identified by their first bytes. A ZIP backup is unpacked entry by entry into an EcuData, and a
 * RAR archive is read in order through SharpCompress. Anything else, or a ZIP or RAR that fails
 * with InvalidDataException, is taken whole as raw tuned data. Saving works the other way:
 * WriteMapsToStream lays known map areas over a 255-filled image, while BuildFileName and
 * WriteZipBackup produce a timestamped archive in the backup folder that holds the blocks, a
 * metadata.ini naming the ECU type, and a help text.
 */
using System;
using System.IO;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using IniParser;
using IniParser.Model;
using NLog;
using SharpCompress.Readers;
using System.IO.Compression;
using System.Windows;
using DataType = Britetec.Hardware.BritetecInterface.DataType;
using DeviceMode = Britetec.Hardware.BritetecInterface.DeviceMode;

namespace Britetec.Controllers
{
    /// <summary>
    /// Implements file operations relating to Master devices.
    /// </summary>
    internal sealed class MasterOperations : AbstractOperations
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        #region internal or private members

        #region BackupFileHeaderMagic

        /// <summary>
        /// First four bytes of a ZIP local file header. IsSupportedFile and LoadEcuData compare the
        /// start of a file with it.
        /// </summary>
        private readonly byte[] _zipArchiveMagic = new byte[]
        {
            0x50, // P in ascii
            0x4B, // K in ascii
            0x03, 0x04
        };

        /// <summary>
        /// Six-byte RAR signature. IsSupportedFile rejects files that start this way, yet
        /// LoadEcuData still reads them through SharpCompress.
        /// </summary>
        private readonly byte[] _rarArchiveMagic = new byte[]
        {
            0x52, // R in ascii
            0x61, // a
            0x72, // r
            0x21, 0x1A, 0x07
        };

        /// <summary>
        /// Six-byte 7-Zip signature. Only IsSupportedFile checks it; LoadEcuData matches neither of
        /// its own signatures for such a file and reads it as raw data.
        /// </summary>
        private readonly byte[] _7ZipArchiveMagic = new byte[]
        {
            0x37, // 7 in ascii
            0x7A, // z
            0xBC,
            0xAF,
            0x27,
            0x1C
        };

        #endregion

        /// <summary>
        /// Added: the entries of a backup archive, as WriteZipBackup, WriteZipArchive and
        /// LoadEcuData name them; IFlash and DFlash blocks are numbered from 0.
        /// </summary>
        private const string METADATA_INI_FILE_NAME = "metadata.ini";
        /// <summary>
        /// Section and key of metadata.ini whose value names the ECU type. Loading refuses an
        /// archive that lacks either one, but it accepts an empty value.
        /// </summary>
        private const string METADATA_ECU_SECTION = "ECU";
        private const string METADATA_ECU_TYPE_KEY = "Type";
        /// <summary>
        /// In the RAR path this bare name is also used as a substring test on entry keys, so any
        /// key containing it counts as an IFlash block.
        /// </summary>
        private const string FILE_WITHIN_MAP_FILE_NAME = "IFlash";
        private const string DFLASH_WITHIN_MAP_FILE_NAME = "DFlash";
        /// <summary>
        /// Formatted with a zero-based index, so 0 gives IFlash0.data. Loading stops at the first
        /// missing index.
        /// </summary>
        private const string FILE_WITHIN_MAP_FILE_NAME_PATTERN = FILE_WITHIN_MAP_FILE_NAME + "{0}.data";
        private const string DFLASH_WITHIN_MAP_FILE_NAME_PATTERN = DFLASH_WITHIN_MAP_FILE_NAME + "{0}.data";
        /// <summary>
        /// Plain-text entry that only WriteZipBackup adds; loading never reads it.
        /// </summary>
        private const string BACKUP_HELP_USAGE_FILE_NAME = "HowToUseThisBackup.txt";
        /// <summary>
        /// A master's archive holds its firmware in this folder, which a backup never has.
        /// </summary>
        private const string MASTER_FIRMWARE_DIR_NAME = "firmware/";

        public MasterOperations(MwProxy middleWareProxy) : base(middleWareProxy)
        {
        }

        #region File types

        public override string ReadFileExtension
        {
            get { return StringResources.GetString(-495331445); }
        }

        public override string ReadFileFilter
        {
            get { return String.Format(StringResources.GetString(-495331439), Resources.BinaryFiles); }
        }

        public override string WriteFileFilter
        {
            get { return String.Format(StringResources.GetString(-495333271), Resources.BinaryFiles); }
        }

        /// <summary>
        /// Extension that ComposeName appends to the backups written by BuildFileName.
        /// </summary>
        public override string BackupExtension
        {
            get { return StringResources.GetString(-495333341); }
        }

        #endregion
        
        #region IdentifyFile

        /// <summary>
        /// Checks the signatures in the order ZIP, RAR, 7-Zip, reopening the file for each check.
        /// ZIP is accepted. RAR logs a warning and throws
        /// SupportedButNotExpectedFileFormatException. 7-Zip throws FileFormatException. Any other
        /// content returns false.
        /// </summary>
        public override bool IsSupportedFile(string processedFileName)
        {
            if (IsZipArchive(processedFileName))
            {
                return true;
            }
            if (IsRarArchive(processedFileName))
            {
                Log.Warn(StringResources.GetString(-495333335));
                throw new SupportedButNotExpectedFileFormatException(StringResources.GetString(-495333354));
            }
            if (Is7ZipArchive(processedFileName))
            {
                throw new FileFormatException(StringResources.GetString(-495333348));
            }
            return false;
        }
        
        /// <summary>
        /// Each of these three helpers opens the file again and compares only its first bytes with
        /// one signature.
        /// </summary>
        private bool IsZipArchive(string processedFileName)
        {
            return IsFileTypeMatch(processedFileName, _zipArchiveMagic);
        }

        private bool IsRarArchive(string processedFileName)
        {
            return IsFileTypeMatch(processedFileName, _rarArchiveMagic);
        }

        private bool Is7ZipArchive(string processedFileName)
        {
            return IsFileTypeMatch(processedFileName, _7ZipArchiveMagic);
        }
        
        #endregion
        
        #region SaveFile

        #region Write 'sparse' map data

        /// <summary>
        /// Produces a flat image of layout.MapsFileSize bytes. Every byte is first set to 255, then
        /// each map area the layout reports for the data is copied from its source block, starting
        /// at StartAddress, to DestinationOffset. The fill writes from the stream's current
        /// position while the later seeks are absolute, so the stream should start at position 0.
        /// </summary>
        public void WriteMapsToStream(FileStream dataFileStream, ATEcuLayout layout, EcuData data, bool eraseBeforeWrite)
        {
            if (data == null) // do not consider null ecu data as error, this can be a normal use case when the selected protocol has not been used yet
            {
                return;
            }

            byte[] buffer;
            int i;

            // first ensure that dump file is full of 255
            var fullFilesize = layout.MapsFileSize;
            // The fill is byte by byte: a 0x10000-byte image means 65536 WriteByte calls.
            for (i = 0; i < fullFilesize; i++)
            {
                dataFileStream.WriteByte(255);
            }
            // then write known map areas into dump file
            foreach (var entry in layout.GetMapsAreasForData(data))
            {
                buffer = null;
                // In erase mode only IFlash areas are accepted, and every area is copied from
                // IFlash block 0 whatever its LocationIndex. Areas of other types are logged and
                // skipped.
                if (eraseBeforeWrite)
                {
                    if (entry.LocationType != DataType.IFLASH)
                    {
                        Log.Error("Expecting IFlash data location area but got something else ({0}), please report this situation to the support team", entry.LocationType);
                        continue;
                    }
                    buffer = data.GetIFlashData(0);
                }
                else
                {
                    // Otherwise the source block is chosen by type and index, and EFlash has a
                    // single buffer. Any other type, EEPROM among them, leaves buffer null, so
                    // that area stays filled with 255.
                    switch (entry.LocationType)
                    {
                        case DataType.IFLASH:
                            buffer = data.GetIFlashData(entry.LocationIndex);
                            break;
                        case DataType.DFLASH:
                            buffer = data.GetDFlashData(entry.LocationIndex);
                            break;
                        case DataType.EFLASH:
                            {
                                buffer = data.EFlashData;
                            }
                            break;
                    }
                }
                if (buffer != null)
                {
                    dataFileStream.Seek(entry.DestinationOffset, SeekOrigin.Begin);
                    // Clamps the copy so it never runs past the end of the image. With
                    // MapsFileSize 0x10000, DestinationOffset 0xF000 and Size 0x2000, only 0x1000
                    // bytes are written.
                    var realDataSize = Math.Min(entry.Size, fullFilesize - entry.DestinationOffset);
                    // The source must hold realDataSize bytes after StartAddress. For example, a
                    // 0x8000-byte buffer with StartAddress 0x7800 can supply only 0x800 bytes, so
                    // a 0x1000-byte copy throws.
                    if(realDataSize > buffer.Length - entry.StartAddress)
                    {
                        throw new InvalidSparseMapsFileSize("Calibration data is too short");
                    }
                    dataFileStream.Write(buffer, entry.StartAddress, realDataSize);
                }
            }
        }

        /// <summary>
        /// Unlike WriteMapsToStream, which silently returns on null data, this treats missing data
        /// as an error and reports it through OperationException.
        /// </summary>
        public override void WriteEcuData(ATProtocol protocol, FileStream dataFileStream, ATEcuLayout layout, EcuData data, bool eraseBeforeWrite)
        {
            if (data == null)
            {
                throw new OperationException(String.Format(Resources.ErrorF, Resources.Error, Resources.NoDataToSaveError));
            }
            WriteMapsToStream(dataFileStream, layout, data, eraseBeforeWrite);
        }
        
        #endregion
        
        #region Write '.igzip' (ecu file inside archive)

        /// <summary>
        /// Besides returning a name, this writes the backup. It composes a timestamped path,
        /// creates the file, fills it with WriteZipBackup and returns the path. On
        /// PathTooLongException it retries once with the base name built for long paths, and a
        /// second failure propagates. FileMode.Create overwrites any file already at that path.
        /// </summary>
        public override string BuildFileName(ATProtocol protocol, ATEcuLayout layout, EcuData data)
        {
            var processedFileName = BuildFileBaseName(protocol, false);
            // Declared outside the try so the catch can log the path; it is still null there if
            // ComposeName itself threw.
            string fullFilePath = null;
            try
            {
                fullFilePath = ComposeName(processedFileName, BackupExtension);
                using (var fileStream = new FileStream(fullFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    WriteZipBackup(fileStream, layout, data);
                }
            }
            catch (PathTooLongException)
            {
                Log.Warn("Computed full path '{0}' seems to be too long had moving for very-long file path strategy", fullFilePath);
                Log.Warn("Trying again with a different strategy to compute file path");
                fullFilePath = ComposeName(BuildFileBaseName(protocol, true), BackupExtension);
                using (var fileStream = new FileStream(fullFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    WriteZipBackup(fileStream, layout, data);
                }
            }
            return fullFilePath;
        }
        
        /// <summary>
        /// Builds a Create-mode archive over the stream: first the block entries through
        /// WriteEcuDataToArchive, then metadata.ini, then the help text. Disposing the archive at
        /// the end of the using block writes the ZIP central directory. Because leaveOpen is not
        /// set, the archive also disposes dataFileStream.
        /// </summary>
        public void WriteZipBackup(FileStream dataFileStream, ATEcuLayout layout, EcuData data)
        {
            using (var archive = new ZipArchive(dataFileStream, ZipArchiveMode.Create))
            {
                var iniMetaData = new IniData();
                iniMetaData.Sections.AddSection("General");
                iniMetaData["General"]["Creator"] = "Britetec";
                iniMetaData["General"]["Version"] = "2.27.0.0";
                iniMetaData.Sections.AddSection(METADATA_ECU_SECTION);
                // The layout's name becomes the ECU type that LoadEcuData reads back to construct
                // its EcuData.
                iniMetaData[METADATA_ECU_SECTION][METADATA_ECU_TYPE_KEY] = layout.Name;

                WriteEcuDataToArchive(archive, layout, data, null);

                // In Create mode only one entry can be open at a time, so each entry stream is
                // disposed before the next CreateEntry call.
                using (var metaDataFileStream = archive.CreateEntry(METADATA_INI_FILE_NAME).Open())
                {
                    var parser = new StreamIniDataParser();
                    // Disposing the writer flushes the INI text into the entry before the entry
                    // stream closes.
                    using var siw = new StreamWriter(metaDataFileStream);
                    // IdentificationData, when set, replaces the metadata built above; it carries
                    // the ECU type too (the protocol's ECU, whose name the layout has).
                    if (IdentificationData != null)
                    {
                        parser.WriteData(siw, IdentificationData.ToIniData());
                    }
                    else
                    {
                        parser.WriteData(siw, iniMetaData);
                    }
                }

                using var entryStream = archive.CreateEntry(BACKUP_HELP_USAGE_FILE_NAME).Open();
                using var sw = new StreamWriter(entryStream);
                // The help template is written through its string conversion, in the current UI
                // language.
                sw.Write(new TemplateHelpBackupUsage(MainWindow.UILanguage));
            }
        }

        /// <summary>
        /// Works like WriteZipBackup but takes no layout. The ECU type is left empty, every IFlash
        /// and DFlash block is stored under its zero-based pattern name, EEPROM and EFlash entries
        /// are added when present, and no help file is written. Without IdentificationData the
        /// archive carries an empty Type, which LoadEcuData accepts because it only checks that the
        /// key exists.
        /// </summary>
        public void WriteZipArchive(FileStream dataFileStream, EcuData data)
        {
            using (var archive = new ZipArchive(dataFileStream, ZipArchiveMode.Create))
            {
                var iniMetaData = new IniData();
                iniMetaData.Sections.AddSection("General");
                iniMetaData["General"]["Creator"] = "Britetec";
                iniMetaData["General"]["Version"] = "2.27.0.0";
                iniMetaData.Sections.AddSection(METADATA_ECU_SECTION);
                iniMetaData[METADATA_ECU_SECTION][METADATA_ECU_TYPE_KEY] = string.Empty;

                // These indices match the names LoadEcuData probes, so the blocks come back in the
                // same order.
                for (var i = 0; i < data.IFlashDataCount; i++)
                {
                    var iFlashBuffer = data.GetIFlashData(i);
                    WriteZipEntry(archive, DataType.IFLASH, iFlashBuffer, FILE_WITHIN_MAP_FILE_NAME_PATTERN, null, i, 36);
                }
                for (var i = 0; i < data.DFlashDataCount; i++)
                {
                    var dFlashBuffer = data.GetDFlashData(i);
                    WriteZipEntry(archive, DataType.DFLASH, dFlashBuffer, DFLASH_WITHIN_MAP_FILE_NAME_PATTERN, null, i, 36);
                }
                if (data.EepromData != null)
                {
                    WriteZipEntry(archive, DataType.EEPROM, data.EepromData, "EEPROM.data", null, 0, 36);
                }
                if (data.EFlashData != null)
                {
                    WriteZipEntry(archive, DataType.EFLASH, data.EFlashData, "EFlash.data", null, 0, 36);
                }

                using (var metaDataFileStream = archive.CreateEntry(METADATA_INI_FILE_NAME).Open())
                {
                    var parser = new StreamIniDataParser();
                    using var siw = new StreamWriter(metaDataFileStream);
                    if (IdentificationData != null)
                    {
                        parser.WriteData(siw, IdentificationData.ToIniData());
                    }
                    else
                    {
                        parser.WriteData(siw, iniMetaData);
                    }
                }
            }
        }
        #endregion
        
        #endregion
        
        #region LoadFile

        #region LoadFile IrAMConfig

        /// <summary>
        /// Fallback reader that puts the whole file, as one raw image, into TunedData under the
        /// layout's name. It reads from the current position, so callers seek to 0 first. Disposing
        /// the BinaryReader also closes the stream.
        /// </summary>
        private EcuData LoadIrAMConfigData(FileStream dataFileStream, ATEcuLayout layout)
        {
            var dataContentBuilder = new EcuData(layout.Name);
            using (var br = new BinaryReader(dataFileStream))
            {
                dataContentBuilder.TunedData = br.ReadBytes((int)dataFileStream.Length);
            }
            return dataContentBuilder;
        }

        #endregion
        
        #region LoadFile IGZip

        /// <summary>
        /// Reads up to six bytes, rewinds, then picks a reader. ZIP goes through
        /// System.IO.Compression with strict layout checks. RAR goes through a forward-only
        /// SharpCompress reader that matches entries by substring. Anything else is read as raw
        /// data. A ZIP or RAR that throws InvalidDataException is reread as raw data as well, so a
        /// file that merely starts with a signature still loads.
        /// </summary>
        public override EcuData LoadEcuData(string inFileName, ATEcuLayout layout, int timeout=0)
        {
            // Read beginning of file to try to find out file signature
            EcuData dataContentBuilder = null;
            using var dataFileStream = new FileStream(inFileName, FileMode.Open, FileAccess.Read);
            byte[] buffer = null;
            try
            {
                // ReadBytes returns fewer bytes at the end of a short file. A 3-byte file gives a
                // 3-byte buffer, which fails both signature checks on length and falls through to
                // the raw reader.
                buffer = new BinaryReader(dataFileStream).ReadBytes(6);
            }
            catch(EndOfStreamException)
            {
                Log.Error("Invalid file ends without being able to detect its type"); // next statements will handle none type case
            }
            // Rewinds so that every reader below starts at the first byte.
            dataFileStream.Seek(0, SeekOrigin.Begin);
            if (IsFileTypeMatch(buffer, _zipArchiveMagic, _zipArchiveMagic.Length)) // file is of zip type, could be an britetec backup file format
            {
                try
                {
                    // leaveOpen is true so the stream outlives the archive and the catch below can
                    // still reread it as raw data.
                    using var archive = new ZipArchive(dataFileStream, ZipArchiveMode.Read, true);
                    // first, search for not-allowed names : only ecu file archives allowed
                    foreach (var innerEntry in archive.Entries)
                    {
                        // An entry whose path includes the firmware folder marks a master archive.
                        // The user is told, telemetry is sent, and loading stops with
                        // OperationException.
                        if (innerEntry.FullName.Contains(MASTER_FIRMWARE_DIR_NAME))
                        {
                            // master archive detected
                            Log.Error(String.Format("'{0}' is recognized as a master archive type or maybe a Yaml slave configuration ('.yaml') file but the app can only manage slave configuration archives ('.igzip'). Please visit https://docs.lanrabex.com/bro/britetec/guides/importing-bro-files/importing-a-master-file-as-slave to see how to import '.mwm', '.pac' or '.yaml' files", inFileName));
                            MiddleWareProxy.SendTelemetry($"Import master ({Path.GetFileName(inFileName)}) file as slave", null, true);
                            ATMessageBox.Show(MiddleWareProxy.Dispatcher, Resources.MasterCannotWriteSlaveFileError, MessageBoxButton.OK);
                            throw new OperationException(Resources.MasterCannotWriteSlaveFileError);
                        }
                    }

                    string rootBackupFolderName = null;
                    // seek for metadata file to compute root folder path
                    foreach (var entry in archive.Entries)
                    {
                        // Takes the first entry whose full name contains metadata.ini, and its
                        // directory part becomes the root for every later lookup. For example,
                        // backup/metadata.ini gives backup/, and a top-level metadata.ini gives an
                        // empty string.
                        if (entry.FullName.Contains(METADATA_INI_FILE_NAME))
                        {
                            rootBackupFolderName = entry.FullName.Substring(0, entry.FullName.Length - entry.Name.Length);
                            break;
                        }
                    }

                    // A null root means the archive has no metadata entry at all, as opposed to an
                    // empty root.
                    if (rootBackupFolderName == null)
                    {
                        Log.Error(String.Format("'{0}' is invalid : root folder is missing ie. metadata file {1}", inFileName, METADATA_INI_FILE_NAME));
                        ATMessageBox.Show(MiddleWareProxy.Dispatcher, String.Format(Resources.InvalidFileStructure, inFileName), MessageBoxButton.OK);
                        throw new OperationException(String.Format("'{0}' is invalid : no root folder", inFileName));
                    }

                    // A non-empty root means the files sit inside a folder. The user can cancel,
                    // which throws OperationCanceledException, or continue with that folder as the
                    // prefix.
                    if (rootBackupFolderName.Length > 0)
                    {
                        Log.Warn(String.Format("This backup has been created in a sub-folder or in a folder : {0}", rootBackupFolderName));
                        if (ATMessageBox.ShowWarning(MiddleWareProxy.Dispatcher, String.Format("{0}{1}{2}", Resources.InvalidContainedFileStructure, Environment.NewLine, Resources.DoYouWantToProceedAnyway), MessageBoxButton.OKCancel)
                            == MessageBoxResult.Cancel)
                        {
                            Log.Debug("Cancelled load operation");
                            throw new OperationCanceledException("Cancelled load operation");
                        }
                    }

                    // read metadata first
                    string knownEcuFileType;
                    // Looks the metadata up again by its exact name. Path.Combine with an empty
                    // root yields just the file name.
                    var metadataEntry = archive.GetEntry(Path.Combine(rootBackupFolderName, METADATA_INI_FILE_NAME));
                    if (metadataEntry != null)
                    {
                        using (var metaDataFileStream = metadataEntry.Open())
                        {
                            var parser = new StreamIniDataParser();
                            using var tr = new StreamReader(metaDataFileStream);
                            var loadedData = parser.ReadData(tr);
                            // Both the ECU section and its Type key must exist.
                            if (!loadedData.Sections.ContainsSection(METADATA_ECU_SECTION) || !loadedData[METADATA_ECU_SECTION].ContainsKey(METADATA_ECU_TYPE_KEY))
                            {
                                throw new OperationException(String.Format(Resources.ErrorF, Resources.Error, Resources.CouldNotFindWhichEcuFileIsForError));
                            }
                            knownEcuFileType = loadedData[METADATA_ECU_SECTION][METADATA_ECU_TYPE_KEY];
                        }
                    }
                    else // no metadata file in archive
                    {
                        throw new OperationException(String.Format(Resources.ErrorF, Resources.Error, Resources.CouldNotFindWhichEcuFileIsForError));
                    }
                    // read archive entries
                    dataContentBuilder = new EcuData(knownEcuFileType);
                    // 1) load IFlash chunks
                    var i = 0;
                    // The index is post-incremented, so the first probe is IFlash0.data and each
                    // hit moves on to the next number. The first missing number ends the loop, so
                    // an archive with IFlash0 and IFlash2 loads only block 0.
                    var iFlashEntry = archive.GetEntry(Path.Combine(rootBackupFolderName, String.Format(FILE_WITHIN_MAP_FILE_NAME_PATTERN, i++)));
                    while(iFlashEntry != null)
                    {
                        using var entryStream = iFlashEntry.Open();
                        using var entryBr = new BinaryReader(entryStream);
                        // Entry Length is the uncompressed size, so a single ReadBytes call takes
                        // the whole block.
                        dataContentBuilder.AddIFlashData(entryBr.ReadBytes((int)iFlashEntry.Length));
                        iFlashEntry = archive.GetEntry(Path.Combine(rootBackupFolderName, String.Format(FILE_WITHIN_MAP_FILE_NAME_PATTERN, i++)));
                    }
                    // 2) load DFlash chunks
                    i = 0;
                    // DFlash follows the same numbering rule, starting again at 0.
                    var dFlashEntry = archive.GetEntry(Path.Combine(rootBackupFolderName, String.Format(DFLASH_WITHIN_MAP_FILE_NAME_PATTERN, i++)));
                    while(dFlashEntry != null)
                    {
                        using var entryStream = dFlashEntry.Open();
                        using var entryBr = new BinaryReader(entryStream);
                        dataContentBuilder.AddDFlashData(entryBr.ReadBytes((int)dFlashEntry.Length));
                        dFlashEntry = archive.GetEntry(Path.Combine(rootBackupFolderName, String.Format(DFLASH_WITHIN_MAP_FILE_NAME_PATTERN, i++)));
                    }
                    // 3) load EFlash chunks
                    var eflashEntry = archive.GetEntry(Path.Combine(rootBackupFolderName, "EFlash.data"));
                    // EFlash and EEPROM are single optional entries; when one is absent its
                    // property is not assigned.
                    if(eflashEntry != null)
                    {
                        using var entryStream = eflashEntry.Open();
                        using var entryBr = new BinaryReader(entryStream);
                        dataContentBuilder.EFlashData = entryBr.ReadBytes((int)eflashEntry.Length);
                    }
                    // 4) load EEPROM chunks
                    var eepromentry = archive.GetEntry(Path.Combine(rootBackupFolderName, "EEPROM.data"));
                    if(eepromentry != null)
                    {
                        using var entryStream = eepromentry.Open();
                        using var entryBr = new BinaryReader(entryStream);
                        dataContentBuilder.EepromData = entryBr.ReadBytes((int)eepromentry.Length);
                    }
                }
                catch (InvalidDataException)
                {
                    // Reached when the ZIP structure cannot be parsed. The file is reread from the
                    // start as raw data.
                    dataFileStream.Seek(0, SeekOrigin.Begin);
                    dataContentBuilder = LoadIrAMConfigData(dataFileStream, layout);
                }
            }
            else
            {
                // Only the six signature bytes are compared here; ReaderFactory then detects the
                // actual format from the stream.
                if (IsFileTypeMatch(buffer, _rarArchiveMagic, _rarArchiveMagic.Length)) // could be a RAR archive, a cab archive, etc... suppose this is a RAR first
                {
                    if(Log.IsDebugEnabled)
                    {
                        Log.Debug("Found a RAR archive, open it with the proper decoder");
                    }
                    try
                    {
                        // The reader is forward-only, so entries arrive in archive order.
                        // metadata.ini must come before any data entry, or EnsureEcuTypeKnown
                        // throws.
                        using var archive = ReaderFactory.Open(dataFileStream);
                        while (archive.MoveToNextEntry())
                        {
                            using var entryStream = new MemoryStream();
                            // Keys are classified by substring in this order, and a key that
                            // matches none of them is skipped without being extracted.
                            if (archive.Entry.Key.Contains(METADATA_INI_FILE_NAME))
                            {
                                archive.WriteEntryTo(entryStream);
                                entryStream.Seek(0, SeekOrigin.Begin);
                                var parser = new StreamIniDataParser();
                                using var tr = new StreamReader(entryStream);
                                var loadedData = parser.ReadData(tr);
                                if (!loadedData.Sections.ContainsSection(METADATA_ECU_SECTION) || !loadedData[METADATA_ECU_SECTION].ContainsKey(METADATA_ECU_TYPE_KEY))
                                {
                                    throw new OperationException(String.Format(Resources.ErrorF, Resources.Error, Resources.CouldNotFindWhichEcuFileIsForError));
                                }
                                // A second metadata entry would replace the builder and discard
                                // the blocks read so far.
                                dataContentBuilder = new EcuData(loadedData[METADATA_ECU_SECTION][METADATA_ECU_TYPE_KEY]);
                            }
                            else if(archive.Entry.Key.Contains(FILE_WITHIN_MAP_FILE_NAME))
                            {
                                EnsureEcuTypeKnown(dataContentBuilder);
                                archive.WriteEntryTo(entryStream);
                                entryStream.Seek(0, SeekOrigin.Begin);
                                using var br = new BinaryReader(entryStream);
                                // Blocks are appended in archive order, not by the number in their
                                // name.
                                dataContentBuilder.AddIFlashData(br.ReadBytes((int)archive.Entry.Size));
                            }
                            else if(archive.Entry.Key.Contains(DFLASH_WITHIN_MAP_FILE_NAME))
                            {
                                EnsureEcuTypeKnown(dataContentBuilder);
                                archive.WriteEntryTo(entryStream);
                                entryStream.Seek(0, SeekOrigin.Begin);
                                using var br = new BinaryReader(entryStream);
                                dataContentBuilder.AddDFlashData(br.ReadBytes((int)archive.Entry.Size));
                            }
                            else if (archive.Entry.Key.Contains("EFlash.data"))
                            {
                                EnsureEcuTypeKnown(dataContentBuilder);
                                archive.WriteEntryTo(entryStream);
                                entryStream.Seek(0, SeekOrigin.Begin);
                                using var br = new BinaryReader(entryStream);
                                dataContentBuilder.EFlashData = br.ReadBytes((int)archive.Entry.Size);
                            }
                            else if (archive.Entry.Key.Contains("EEPROM.data"))
                            {
                                EnsureEcuTypeKnown(dataContentBuilder);
                                archive.WriteEntryTo(entryStream);
                                entryStream.Seek(0, SeekOrigin.Begin);
                                using var br = new BinaryReader(entryStream);
                                dataContentBuilder.EepromData = br.ReadBytes((int)archive.Entry.Size);
                            }
                        }
                    }
                    catch (InvalidDataException)
                    {
                        dataFileStream.Seek(0, SeekOrigin.Begin);
                        dataContentBuilder = LoadIrAMConfigData(dataFileStream, layout);
                    }
                }
                else
                {
                    // Neither signature matched, which includes a short or empty file, so the
                    // bytes are loaded as raw data; an empty file gives empty TunedData.
                    dataContentBuilder = LoadIrAMConfigData(dataFileStream, layout);
                }
            }
            return dataContentBuilder;
        }
        
        
        /// <summary>
        /// Guards the RAR path: a data entry that comes before metadata.ini has no EcuData to go
        /// into, so loading fails with the same message as missing metadata.
        /// </summary>
        private static void EnsureEcuTypeKnown(EcuData dataContentBuilder)
        {
            if (dataContentBuilder == null)
            {
                throw new OperationException(String.Format(Resources.ErrorF, Resources.Error, Resources.CouldNotFindWhichEcuFileIsForError));
            }
        }
        
        #endregion
        
        #endregion
        
        #region Communication with device

        /// <summary>
        /// Builds "&lt;timestamp&gt;-&lt;DeviceId&gt;-&lt;name&gt;.&lt;extension&gt;" in the backup
        /// folder (Tools/BackupFolder), creating that folder if needed. The timestamp has
        /// one-second resolution, so two saves in the same second with the same name share a path.
        /// </summary>
        protected override string ComposeName(string fileNameUnmodifiable, string extension)
        {
            // The backup folder the user set, created when missing.
            var baseFolder = BackupFolder.GetBackupFolder();

            // compute some file name
            var fullFilename = Path.Combine(baseFolder, $"{DateTime.Now:yyyy-MM-dd HH.mm.ss}-{MiddleWareProxy.DeviceId}-{fileNameUnmodifiable}.{extension}");
            
            // GetFullPath is called only to trigger PathTooLongException, and its result is
            // discarded. The fallback name drops the given name part and keeps a compact
            // timestamp, the device id and the extension.
            try
            {
                Path.GetFullPath(fullFilename);
            }
            catch (PathTooLongException)
            {
                fullFilename = Path.Combine(baseFolder, $"{DateTime.Now:yyyyMMdd_HH-mm-ss}-{MiddleWareProxy.DeviceId}-{extension}");
                Log.Warn($"Computed file name is too long, even for backup folder ! New filename : {fullFilename}");
                MiddleWareProxy.SendTelemetry($"Computed file name is too long, even for backup folder ! New filename : {fullFilename}", null, true);
            }
            return fullFilename;
        }
        
        /// <summary>
        /// Sends one block to the device in Master mode, passing currentSlaveIndex through
        /// unchanged.
        /// </summary>
        public override void WriteDataBlock(DataType dataType, byte currentSlaveIndex, byte[] data)
        {
            MiddleWareProxy.Interface.SendEcuData(DeviceMode.Master, dataType, currentSlaveIndex, data);
        }

        #region Determine file types methods
        
        /// <summary>
        /// Opens the file, reads up to the signature length and compares. A single Read may return
        /// fewer bytes, and the unread positions stay 0; none of the three signatures here contains
        /// a zero byte, so a file shorter than the signature never matches. Null or empty names and
        /// a null signature return false. Access denial is logged and returns false, while other IO
        /// errors, such as a missing file, propagate.
        /// </summary>
        private bool IsFileTypeMatch(string fileName, byte[] defaultFileType)
        {
            if (defaultFileType == null)
            {
                return false;
            }
            if(fileName == null)
            {
                return false;
            }
            if(fileName.Length == 0)
            {
                return false;
            }
            var fileTypeBuffer = new byte[defaultFileType.Length];
            try
            {
                using (var dataFile = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    dataFile.Read(fileTypeBuffer, 0, fileTypeBuffer.Length);
                    dataFile.Close();
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                Log.Error(uae, "Caught authorization exception on load file");
                return false;
            }
            return IsFileTypeMatch(fileTypeBuffer, defaultFileType, defaultFileType.Length);
        }

        /// <summary>
        /// Compares the first defaultFileTypeLength bytes. A shorter buffer returns false, and a
        /// longer one is fine: six sniffed bytes checked against the four-byte ZIP signature
        /// compare positions 0 to 3 only.
        /// </summary>
        private bool IsFileTypeMatch(byte[] buffer, byte[] defaultFileType, int defaultFileTypeLength)
        {
            if (buffer == null)
            {
                return false;
            }
            if(defaultFileType == null)
            {
                return false;
            }
            if(buffer.Length < defaultFileTypeLength)
            {
                return false;
            }
            for(var i=0; i< defaultFileTypeLength; i++)
            {
                if(buffer[i] != defaultFileType[i])
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
        #endregion
        #endregion
    }
}
