/*
 * Reads, writes and backs up zip-packaged ECU image files exchanged with a slave device. ReadFile
 * opens the archive and parses the metadata descriptor. It checks the version, the device
 * addressing and the method. It then loads each image entry, verifies its hash and stores it in a
 * SlaveEcuData. WriteFile, AddFile and AddNamedFile work the other way: image entries are written
 * first while a descriptor collects one data descriptor per entry, and only then is the metadata
 * entry saved, so it lists what the archive holds. Backup builds a file name, writes through
 * WriteFile, and retries under a shorter folder when the path is too long.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using IniParser;
using NLog;

namespace Britetec.Controllers
{
    /// <summary>
    /// Every device query and transfer goes through the MwProxy handed to the base constructor,
    /// reached here as MiddleWareProxy.
    /// </summary>
    internal sealed class SlaveOperations : AbstractOperations
    {
        public SlaveOperations(MwProxy middleWareProxy)
            : base(middleWareProxy)
        { }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Separator used by GetSwIdNamedSlot to split the proxy's named-slot list.
        /// </summary>
        private static readonly char[] _separator = new char[] { ',' };

        public override string ReadFileExtension
        {
            get { return ".adfz"; }
        }

        public override string ReadFileFilter
        {
            get { return string.Format("SLAVE files|*.{0}|All files (*.*)|*.*", Resources.SlaveFiles); }
        }

        public override string WriteFileFilter
        {
            get { return string.Format("ADFZ files|*.{0}", Resources.TunedFiles); }
        }

        public override string BackupExtension
        {
            get { return ".gsam"; }
        }

        /// <summary>
        /// Looks up the metadata entry and parses it with SlaveFileDescriptorFactory. A missing
        /// entry becomes an OperationException instead of a null result. The entry stream is
        /// disposed as soon as the descriptor has been loaded.
        /// </summary>
        private SlaveFileDescriptor GetFileDescriptor(ZipArchive archive)
        {
            ZipArchiveEntry entry = archive.GetEntry(Constants.SLAVE_FILE_METADATA);
            if (entry == null)
            {
                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.CouldNotReadSlaveMetadataError));
            }
            using (var metadataStream = entry.Open())
            {
                return SlaveFileDescriptorFactory.Load(metadataStream);
            }
        }
        /// <summary>
        /// Opens the file read-only with FileShare.Read, so other readers are not blocked. A
        /// corrupt zip (InvalidDataException) and an unrecognised descriptor format are both logged
        /// and then surfaced as the same user-facing OperationException.
        /// </summary>
        public SlaveFileDescriptor GetFileDescriptor(string path)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Getting file descriptor: " + path);
            }
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                    {
                        return GetFileDescriptor(archive);
                    }
                }
                catch (InvalidDataException ex)
                {
                    Log.Error(ex, "Failed to open ZipArchive.");
                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotOpenError));
                }
                catch (UnknownSlaveFileDescriptorFormatException ex)
                {
                    Log.Error(ex, "Failed to open SlaveFileDescriptor, unknown format");
                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotOpenError));
                }
            }
        }

        /// <summary>
        /// All checks run before any image data is read: metadata present, version 1 or 2, this
        /// device is the To or the From party, and, when methodId is above zero, the method
        /// matches. Example: a file with To=5 and From=9 passes the address check on device 9 and
        /// fails on device 7.
        /// </summary>
        public override EcuData ReadFile(string path, ATEcuLayout layout, int methodId = 0)
        {
            EcuData ecuData = null;

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug("Loading slave file: " + path);
                        }
                        SlaveFileDescriptor fileDescriptor = GetFileDescriptor(archive);
                        if (fileDescriptor == null)
                        {
                            Log.Error("File descriptoris null");
                            throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.UnsupportedSlaveFileFormatError));
                        }
                        // Only versions 1 and 2 are accepted; WriteFile always produces a
                        // SlaveFileDescriptorV2.
                        if (fileDescriptor.GetVersion() != 1 && fileDescriptor.GetVersion() != 2)
                        {
                            throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.UnsupportedSlaveFileFormatError));
                        }
                        if (fileDescriptor.To != MiddleWareProxy.DeviceId && fileDescriptor.From != MiddleWareProxy.DeviceId)
                        {
                            Log.Warn("Searching for data in another target. Hardware ID: {0}. File ID: {1}", MiddleWareProxy.DeviceId, fileDescriptor.To);
                            throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileIncompatibleInterfaceError));
                        }
                        // The default methodId of 0 skips this check. Otherwise the protocol the
                        // descriptor returns for methodId must report that same id.
                        if (methodId > 0 && methodId != fileDescriptor.GetProtocol(methodId).MethodId)
                        {
                            Log.Warn("Searching method {0} in file for ecu {1}", fileDescriptor.GetProtocol(methodId).MethodId, methodId);
                            throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileIncompatibleEcuError));
                        }
                        // Created only after every header check passes, so a rejected file never
                        // yields partially filled data.
                        ecuData = new SlaveEcuData(layout);

                        // load flash data
                        for (int flashIndex = 0; flashIndex < 16; flashIndex++)
                        {
                            // Flash entries are probed by index 0 to 15 through the name pattern,
                            // and missing indices are skipped, so gaps are allowed. Blocks are
                            // appended in index order: a file holding only indices 0 and 2 adds
                            // two blocks, 0 then 2.
                            ZipArchiveEntry entry = archive.GetEntry(string.Format(Constants.SLAVE_FILE_IFLASH_DESCRIPTOR, flashIndex));
                            if (entry != null)
                            {
                                // Each entry found in the zip must also be listed in the
                                // descriptor; an unlisted entry aborts the whole read.
                                SlaveFileDataDescriptor dataDescriptor = fileDescriptor.GetFileDataDescriptor(entry.Name);
                                if (dataDescriptor == null)
                                {
                                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                                }
                                using (Stream entryStream = entry.Open())
                                using (BinaryReader reader = new BinaryReader(entryStream))
                                {
                                    // entry.Length is the uncompressed size, so the whole entry is
                                    // read in one call.
                                    byte[] data = reader.ReadBytes((int)entry.Length);
                                    // A hash mismatch against the descriptor rejects the file
                                    // instead of loading altered bytes.
                                    if (!dataDescriptor.CheckHash(data))
                                    {
                                        throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileInconsistentError));
                                    }
                                    ecuData.AddIFlashData(data);
                                }
                            }
                        }
                        // load data memory
                        for (int dflashIndex = 0; dflashIndex < 16; dflashIndex++)
                        {
                            // Same probing as the flash loop, for up to 16 data-memory entries
                            // appended through AddDFlashData.
                            ZipArchiveEntry entry = archive.GetEntry(string.Format(Constants.SLAVE_FILE_DFLASH_DESCRIPTOR, dflashIndex));
                            if (entry != null)
                            {
                                SlaveFileDataDescriptor dataDescriptor = fileDescriptor.GetFileDataDescriptor(entry.Name);
                                if (dataDescriptor == null)
                                {
                                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                                }
                                using (Stream entryStream = entry.Open())
                                using (BinaryReader reader = new BinaryReader(entryStream))
                                {
                                    byte[] data = reader.ReadBytes((int)entry.Length);
                                    if (!dataDescriptor.CheckHash(data))
                                    {
                                        throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileInconsistentError));
                                    }
                                    ecuData.AddDFlashData(data);
                                }
                            }
                        }
                        // load eflash
                        ZipArchiveEntry efentry = archive.GetEntry(Constants.SLAVE_FILE_EFLASH_DESCRIPTOR);
                        // The remaining three images are optional single entries that get the same
                        // descriptor lookup and hash check. Each one sets a property instead of
                        // appending.
                        if (efentry != null)
                        {
                            SlaveFileDataDescriptor dataDescriptor = fileDescriptor.GetFileDataDescriptor(efentry.Name);
                            if (dataDescriptor == null)
                            {
                                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                            }
                            using (Stream entryStream = efentry.Open())
                            using (BinaryReader reader = new BinaryReader(entryStream))
                            {
                                byte[] data = reader.ReadBytes((int)efentry.Length);
                                if (!dataDescriptor.CheckHash(data))
                                {
                                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileInconsistentError));
                                }
                                ecuData.EFlashData = data;
                            }
                        }
                        // load eeprom
                        ZipArchiveEntry eentry = archive.GetEntry(Constants.SLAVE_FILE_EEPROM_DESCRIPTOR);
                        // A missing eeprom entry leaves EepromData as SlaveEcuData set it.
                        if (eentry != null)
                        {
                            SlaveFileDataDescriptor dataDescriptor = fileDescriptor.GetFileDataDescriptor(eentry.Name);
                            if (dataDescriptor == null)
                            {
                                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                            }
                            using (Stream entryStream = eentry.Open())
                            using (BinaryReader reader = new BinaryReader(entryStream))
                            {
                                byte[] data = reader.ReadBytes((int)eentry.Length);
                                if (!dataDescriptor.CheckHash(data))
                                {
                                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileInconsistentError));
                                }
                                ecuData.EepromData = data;
                            }
                        }
                        // load tuned memory
                        ZipArchiveEntry dentry = archive.GetEntry(Constants.SLAVE_FILE_TUNED_DESCRIPTOR);
                        // The tuned entry is the one AddNamedFile writes, so a named-slot file
                        // loads through this branch alone.
                        if (dentry != null)
                        {
                            SlaveFileDataDescriptor dataDescriptor = fileDescriptor.GetFileDataDescriptor(dentry.Name);
                            if (dataDescriptor == null)
                            {
                                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                            }
                            using (Stream entryStream = dentry.Open())
                            using (BinaryReader reader = new BinaryReader(entryStream))
                            {
                                byte[] data = reader.ReadBytes((int)dentry.Length);
                                if (!dataDescriptor.CheckHash(data))
                                {
                                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileInconsistentError));
                                }
                                ecuData.TunedData = data;
                            }
                        }
                    }
                }
                catch (InvalidDataException ex)
                {
                    // Zip corruption can surface while reading any entry, not only when opening,
                    // so this catch spans the whole load.
                    Log.Error(ex, "Failed to open ZipArchive.");
                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotOpenError));
                }
                catch (UnknownSlaveFileDescriptorFormatException ex)
                {
                    Log.Error(ex, "Failed to open SlaveFileDescriptor, unknown format");
                    throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.SlaveFileCouldNotOpenError));
                }
            }
            // Reached only on success; every failed check above leaves by exception.
            return ecuData;
        }
        /// <summary>
        /// Builds a version 2 descriptor from the device and master ids, the protocol's
        /// ModelYearEngineId, its ECU id and name, its method id, the secure flag and a 16-byte
        /// key. Archive writing is then delegated to DoWriteFile. Null data is rejected before any
        /// device call is made.
        /// </summary>
        public override void WriteFile(ATProtocol protocol, FileStream fs, ATEcuLayout layout, EcuData data, bool secure)
        {
            if (data == null)
            {
                throw new OperationException(string.Format("{0}: {1}", Resources.Error, Resources.NoDataToSaveError));
            }

            // Both ids are read from the interface here rather than taken from
            // MiddleWareProxy.DeviceId, which the read checks use.
            uint deviceId = MiddleWareProxy.Interface.GetDeviceId();
            uint masterId = MiddleWareProxy.Interface.GetMasterId();
            byte[] key;
            try
            {
                key = MiddleWareProxy.Interface.GetInsecureData(0, 0, 16);
            }
            catch (InterfaceException)
            {
                Log.Warn("Failed to retrieve Protocol Key from Cloner device");
                // If the key cannot be read, the write still goes ahead, with a newly allocated
                // 16-byte array in place of the key.
                key = new byte[16];
            }

            SlaveFileDescriptor fileDescriptor = new SlaveFileDescriptorV2(deviceId, masterId, protocol.ModelYearEngineId, protocol.Ecu.Id, protocol.Ecu.Name, protocol.Method.Id, secure, key);
            DoWriteFile(fileDescriptor, fs, layout, data);
        }
        /// <summary>
        /// Splits the comma-separated string from ReadSwIdNamedSlot, drops empty items and trims
        /// each remaining item; null or empty input gives an empty list. Example: "a,,b " becomes
        /// ["a", "b"].
        /// </summary>
        private List<string> GetSwIdNamedSlot()
        {
            var named = MiddleWareProxy.ReadSwIdNamedSlot();
            if (string.IsNullOrEmpty(named))
            {
                return new List<string>();
            }
            return named.Split(_separator, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
        /// <summary>
        /// Passing leaveOpen as true keeps the caller's FileStream usable after the archive is
        /// disposed, which DoBackup relies on to reopen it in Update mode. ProcessEcuData runs
        /// first so that its callback fills the descriptor before the metadata entry is serialised.
        /// </summary>
        private void DoWriteFile(SlaveFileDescriptor fileDescriptor, FileStream fs, ATEcuLayout layout, EcuData data)
        {
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create, true))
            {
                ProcessEcuData(archive, layout, data, new EcuDataProcessed(fileDescriptor.AddDataDescriptor));

                // SlaveFileDescriptor
                using (Stream metadata = archive.CreateEntry(Constants.SLAVE_FILE_METADATA).Open())
                using (StreamWriter writer = new StreamWriter(metadata))
                {
                    SlaveFileDescriptorFactory.Save(writer, fileDescriptor);
                }

                // The identification entry is written, as INI data, only when IdentificationData
                // has been set.
                if (IdentificationData != null)
                {
                    using (Stream opId = archive.CreateEntry(Constants.SLAVE_FILE_OPID).Open())
                    {
                        StreamIniDataParser parser = new StreamIniDataParser();
                        using (StreamWriter writer = new StreamWriter(opId))
                        {
                            parser.WriteData(writer, IdentificationData.GetIniData());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Creates the file, replacing any existing one, with one tuned entry holding the given
        /// bytes. Its metadata comes from a copy of the incoming descriptor, re-addressed back to
        /// the sender. That copy's data descriptor list is rebuilt to contain just this entry, so
        /// the metadata matches the archive content.
        /// </summary>
        public void AddNamedFile(string path, SlaveFileDescriptor descriptor, byte[] data)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // The null callback means no descriptor is filled here; the matching data
                    // descriptor is added by hand below.
                    ProcessEcuData(archive, DataType.EcuReadNamedSlot, data, Constants.SLAVE_FILE_TUNED_DESCRIPTOR, null);

                    var entry = archive.CreateEntry(Constants.SLAVE_FILE_METADATA);
                    using (Stream metadata = entry.Open())
                    using (StreamWriter writer = new StreamWriter(metadata))
                    {
                        // The changes that follow are made on the object returned by Clone, not on
                        // descriptor itself.
                        SlaveFileDescriptor clone = descriptor.Clone() as SlaveFileDescriptor;
                        // Swapping the addresses directs the file back to the device that sent the
                        // original, with this device as the sender.
                        clone.To = descriptor.From;
                        clone.From = MiddleWareProxy.DeviceId;
                        clone.VirtualRead = false;
                        clone.RemoveAllDataDescriptors();
                        clone.UpdateTimeStamp();
                        clone.AddDataDescriptor(Constants.SLAVE_FILE_TUNED_DESCRIPTOR, DataType.EcuReadNamedSlot, 0, data);
                        SlaveFileDescriptorFactory.Save(writer, clone);
                    }
                }
            }
        }
        /// <summary>
        /// Tries the normal subfolder first. On PathTooLongException it recreates the folder with
        /// the short flag and writes again, returning whichever path was actually written. If the
        /// second attempt also fails, the exception propagates to the caller.
        /// </summary>
        public override string Backup(ATProtocol protocol, ATEcuLayout layout, EcuData data)
        {
            string subfolder = CreateSubfolderAndGet(protocol, false);
            string path = null;
            try
            {
                path = CreateBackupFileName(subfolder, BackupExtension);
                DoBackup(protocol, layout, data, path);
            }
            catch (PathTooLongException)
            {
                // path is still null here when the exception came from CreateBackupFileName
                // itself.
                Log.Warn("Backup path too long: {0}", path);
                Log.Warn("Recreating folder structure in a different folder");
                // backup using a shorter folder for backup
                var backupLocation = CreateBackupFileName(CreateSubfolderAndGet(protocol, true), BackupExtension);
                DoBackup(protocol, layout, data, backupLocation);
                path = backupLocation;
            }
            return path;
        }
        /// <summary>
        /// The full-data counterpart of AddNamedFile. The descriptor copy is emptied and re-stamped
        /// before ProcessEcuData, so its callback refills it with exactly the entries written here.
        /// Addressing is reversed just before saving. Unlike DoWriteFile, this archive does not
        /// leave fs open.
        /// </summary>
        public void AddFile(FileStream fs, SlaveFileDescriptor fileDescriptor, ATEcuLayout layout, EcuData data)
        {
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                var clone = fileDescriptor.Clone() as SlaveFileDescriptor;
                clone.RemoveAllDataDescriptors();
                clone.UpdateTimeStamp();

                ProcessEcuData(archive, layout, data, new EcuDataProcessed(clone.AddDataDescriptor));

                // SlaveFileDescriptor
                using (Stream metadata = archive.CreateEntry(Constants.SLAVE_FILE_METADATA).Open())
                using (StreamWriter writer = new StreamWriter(metadata))
                {
                    clone.To = fileDescriptor.From;
                    clone.From = MiddleWareProxy.DeviceId;
                    clone.VirtualRead = false;

                    SlaveFileDescriptorFactory.Save(writer, clone);
                }
            }
        }
        /// <summary>
        /// Writes in two passes on one stream. WriteFile creates the archive and leaves the stream
        /// open, then the same stream is reopened as a zip in Update mode to append the usage help
        /// entry. Update mode needs a readable, writable, seekable stream, which is why the file is
        /// opened with FileAccess.ReadWrite.
        /// </summary>
        private void DoBackup(ATProtocol protocol, ATEcuLayout layout, EcuData data, string backupFilePath)
        {
            using (FileStream fsBackup = new FileStream(backupFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                WriteFile(protocol, fsBackup, layout, data, false);
                using (ZipArchive archive = new ZipArchive(fsBackup, ZipArchiveMode.Update))
                {
                    using (Stream fs = archive.CreateEntry(Constants.BACKUP_USAGE).Open())
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        // The help text is built for the current UI language and written through
                        // the object's string conversion.
                        writer.Write(new TemplateHelpBackupUsage(MainWindow.UILanguage));
                    }
                }
            }
        }
        /// <summary>
        /// Sends one data block to the device through the interface, using DeviceMode.Start.
        /// </summary>
        public override void WriteData(DataType dataType, byte channel, byte[] data)
        {
            MiddleWareProxy.Interface.SendEcuData(DeviceMode.Start, dataType, channel, data);
        }
        /// <summary>
        /// Places the file in the backup root, named from the current time, the device id and the
        /// subfolder text, then the extension. GetFullPath is called only to trigger
        /// PathTooLongException, and when it does, the subfolder part is dropped from the name.
        /// Example: device 42 with subfolder Car gives &lt;timestamp&gt;_42_Car, or just
        /// &lt;timestamp&gt;_42 when that path is too long.
        /// </summary>
        protected override string CreateBackupFileName(string shortBackupFolder, string extension)
        {
            string backupFolderName = BackupFolder.GetRootFolder();
            string fileName = System.IO.Path.Combine(backupFolderName, string.Format("{0:yyyyMMdd_HHmmss}_{1}_{2}.{3}", DateTime.Now, MiddleWareProxy.DeviceId, shortBackupFolder, extension));
            try
            {
                System.IO.Path.GetFullPath(fileName);
            }
            catch (PathTooLongException)
            {
                // path too long, let's go shorter!
                fileName = System.IO.Path.Combine(backupFolderName, string.Format("{0:yyyyMMdd_HHmmss}_{1}.{2}", DateTime.Now, MiddleWareProxy.DeviceId, extension));
                Log.Warn("Filename shortened: " + fileName);
                // The shortening is also reported through the proxy's telemetry.
                MiddleWareProxy.SendTelemetry("Filename shortened: " + fileName, null, true);
            }
            return fileName;
        }
        /// <summary>
        /// Accepts by suffix only, lower-casing with the invariant culture so the result does not
        /// depend on the user's locale. Paths ending in the tmp suffix below are accepted in any
        /// letter case.
        /// </summary>
        public override bool CanRead(string path)
        {
            if (path.ToLower(CultureInfo.InvariantCulture).EndsWith("." + this.BackupExtension))
            {
                return true;
            }
            if (path.ToLower(CultureInfo.InvariantCulture).EndsWith("16-0b.tmp"))
            {
                Log.Info("Accepting file in 16-0B.tmp folder");
                return true;
            }
            return false;
        }
    }
}
