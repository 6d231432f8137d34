/*
 * Reads and writes .slave files: ZIP archives that hold ECU data blocks along with a descriptor
 * entry recording the file version, the devices involved, the method and one data descriptor per
 * block. Loading opens the archive, parses the descriptor, checks its version, device and method,
 * then reads each known block entry, checks its hash against its data descriptor and fills a
 * SlaveEcuData. Writing puts the data entries in first and passes the descriptor's
 * AddDataDescriptor as a callback so the descriptor collects a record for each entry; the
 * descriptor is then serialized as the last entry. Backups get a path from ComposeName and are
 * written by FinalizeBackup, which reopens the finished archive to append a usage text.
 * SaveArchive and WriteArchiveStream build reply files from a received descriptor by cloning it
 * and swapping its To and From devices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Britetec.Exceptions;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Tools;
using Britetec.Properties;
using IniParser;
using IniParser.Model;
using NLog;
using System.Linq;

namespace Britetec.Controllers
{
	/// <summary>
	/// Operations with files for Slave Ecus.
	/// </summary>	
	internal sealed class SlaveOperations: AbstractOperations
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private static readonly char[] Comma = {','};

		public SlaveOperations (MwProxy proxy) : base (proxy)
		{
		}

		#region AbstractOperations Property Implementation

		/// <summary>
		/// Gets the read file extension.
		/// </summary>
		public override string ReadFileExtension => ".slave";

		/// <summary>
		/// Gets the read file filter.
		/// </summary>
		public override string ReadFileFilter => 
            string.Format ("{0} (*.slave)|*.slave", Resources.SlaveFiles);

		/// <summary>
		/// Gets the write file filter.
		/// </summary>
		public override string WriteFileFilter => 
            string.Format ("{0} (*.slave)|*.slave", Resources.TunedFiles);

		/// <summary>
		/// Gets the file extension for backup files.
		/// </summary>
		public override string BackupExtension => ".slave";

        #endregion AbstractOperations Property Implementation

        /// <summary>
        /// Looks up the descriptor entry and parses it with SlaveFileDescriptorFactory. A missing
        /// entry becomes an OperationException here. Errors from the factory, such as
        /// UnknownSlaveFileDescriptorFormatException, are left to the callers, which both catch
        /// that type. The entry stream is disposed once parsing returns.
        /// </summary>
        private SlaveFileDescriptor ReadSlaveFileDescriptor(ZipArchive archive)
		{
			ZipArchiveEntry infoEntry = archive.GetEntry(SlaveFileDescriptor.infoFilename);
			if (infoEntry == null) {
				throw new OperationException (
					string.Format (Resources.InconsistencyFileFormat,
                    Resources.Error,
                    Resources.CouldNotReadSlaveMetadataError)
                    );
			}

			using (Stream infoEntryStream = infoEntry.Open()) {
				return SlaveFileDescriptorFactory.Read(infoEntryStream);
			}
		}

		/// <summary>
		/// Reads the slave file descriptor stored in the file.
		/// </summary>
		/// <param name="filename">Filename.</param>
		/// <returns>The slave file descriptor.</returns>
		public SlaveFileDescriptor LoadDescriptor (string filename)
		{
			if (Log.IsDebugEnabled)
			{
				Log.Debug("ReadSlaveFileDescriptor. filename:" + filename);
			}

		    // FileShare.Read lets other readers open the file while the descriptor is being
		    // parsed, but writers are blocked.
		    using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				try {
                    // The ZipArchive constructor throws InvalidDataException when the file is not
                    // a readable ZIP archive, so corrupt or non-ZIP files land in the first catch
                    // below.
                    using(var archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                        return ReadSlaveFileDescriptor(archive);
                    }
                } catch (InvalidDataException ex) {
					// Both catch blocks turn a low-level failure into the same user-facing "could
					// not open" OperationException and log the specific cause. An
					// OperationException thrown inside the try, such as a missing descriptor
					// entry, is not caught here and passes through unchanged.
					Log.Error(ex, "The slave file appears to be corrupt");
					throw new OperationException (
						string.Format (Resources.InconsistencyFileFormat,
						               Resources.Error,
						               Resources.SlaveFileCouldNotOpenError)
					);
				} catch (UnknownSlaveFileDescriptorFormatException ex) {
					Log.Error(ex, "The slave file does not have a known version");
					throw new OperationException (
						string.Format (Resources.InconsistencyFileFormat,
						               Resources.Error,
						               Resources.SlaveFileCouldNotOpenError)
					);
				}
			}
		}

		/// <summary>
		/// Load the ecu data from the file into the layout.
		/// Return an EcuData object.
		/// </summary>
		/// <returns>The ecu data if the operation was successful; null otherwise.</returns>
		/// <param name="filename">File name of the input file.</param>
		/// <param name="layout">ATEcuLayout object.</param>
		/// <param name="expectedMethodId">If greater than 0, load the data only if the method Id matches this one.</param>
		public override EcuData LoadEcuData(string filename, ATEcuLayout layout, int expectedMethodId = 0)
		{
			// Stays null only if an exception escapes, so a normal return always carries a
			// SlaveEcuData.
			EcuData data = null;
            using(var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                try {
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                        ZipArchiveEntry entry;

                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug("ReadSlaveFileDescriptor. filename:" + filename);
                        }

                        SlaveFileDescriptor desc = ReadSlaveFileDescriptor(archive);

                        // Guards against the factory returning no descriptor, which is treated the
                        // same as an unsupported format.
                        if (desc == null) {
                            Log.Error("Invalid file format.");
                            throw new OperationException (
                                string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.UnsupportedSlaveFileFormatError));
                        }

                        // Only descriptor versions 1 and 2 are accepted. WriteEcuData always
                        // writes SlaveFileDescriptorV2.
                        if (desc.GetVersion() != 1
                            && desc.GetVersion() != 2) {
                            throw new OperationException (
                                string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.UnsupportedSlaveFileFormatError));
                        }

                        // The file is accepted when this device is either its sender (From) or its
                        // receiver (To). A file moving between two other devices is rejected. For
                        // example, with DeviceId 7, a file with From 3 and To 7 loads, but From 3
                        // and To 5 does not.
                        if (desc.To != MiddleWareProxy.DeviceId && desc.From != MiddleWareProxy.DeviceId)
                        {
                            Log.Warn("Slave File can not be loading at this device -> From {0}, To {1}", MiddleWareProxy.DeviceId, desc.To);
                            throw new OperationException (
                                string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileIncompatibleInterfaceError));
                        }

                        // The check is skipped when expectedMethodId is 0 or negative. Otherwise
                        // the descriptor's protocol looked up for that id must report the same
                        // MethodId.
                        if ((expectedMethodId > 0) && (expectedMethodId != desc.GetProtocol(expectedMethodId).MethodId))
                        {
                            Log.Warn("Unexpected method expectedMethodId {0}, but is {1}", desc.GetProtocol(expectedMethodId).MethodId, expectedMethodId);
                            throw new OperationException (
                                string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileIncompatibleEcuError));
                        }

                        // Every entry loaded below is checked and added to this object in a fixed
                        // order: IFlash blocks, then DFlash blocks, then the demo EEPROM, EEPROM
                        // and tuned entries.
                        data = new SlaveEcuData (layout);

                        // Probes IFlash entry names for indices 0 to 15. Missing indices are
                        // skipped rather than ending the loop, so indices 0 and 2 can load without
                        // 1. Blocks are added in ascending index order.
                        for (int i = 0; i < 16; i++) {
                            entry = archive.GetEntry(string.Format(SlaveFileDescriptor.IFlashPrefix, i));
                            if (entry != null) {
                                SlaveFileDataDescriptor dataDesc =
                                    desc.GetFileDataDescriptor(entry.Name);
                                if (dataDesc == null) {
                                    throw new OperationException (
                                        string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                                }
                                using (var entryStream = entry.Open()) {
                                    using(BinaryReader reader = new BinaryReader(entryStream)) {
                                        // entry.Length is the uncompressed size, so the whole
                                        // block is read in one call. The cast to int limits a
                                        // block to int.MaxValue bytes.
                                        var bytes = reader.ReadBytes ((int)entry.Length);
                                        // The hash recorded in the descriptor must match the bytes
                                        // just read. A mismatch rejects the whole file, and
                                        // nothing partially loaded is returned.
                                        if (!dataDesc.CheckHash (bytes)) {
                                            throw new OperationException (
                                                string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileInconsistentError));
                                        }
                                        data.AddIFlashData (bytes, -1);
                                    }
                                }
                            }
                        }

                        // Same probing, descriptor lookup and hash check as the IFlash loop,
                        // applied to DFlash entry names 0 to 15.
                        for (int i = 0; i < 16; i++) {
                            entry = archive.GetEntry (string.Format (SlaveFileDescriptor.DFlashPrefix, i));
                            if (entry != null) {
                                SlaveFileDataDescriptor dataDesc =
                                    desc.GetFileDataDescriptor(entry.Name);
                                if (dataDesc == null) {
                                    throw new OperationException (
                                        string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                                }
                                using (var entryStream = entry.Open()) {
                                    using (BinaryReader reader = new BinaryReader(entryStream)) {
                                        var bytes = reader.ReadBytes ((int)entry.Length);
                                        if (!dataDesc.CheckHash (bytes)) {
                                            throw new OperationException (
                                                string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileInconsistentError));
                                        }
                                        data.AddDFlashData (bytes, -1);
                                    }
                                }
                            }
                        }

                        // The demo EEPROM entry is optional. When present and verified, its bytes
                        // go to EFlashData, not EepromData.
                        entry = archive.GetEntry (SlaveFileDescriptor.DemoEeprom);
                        if (entry != null) {
                            SlaveFileDataDescriptor dataDesc =
                                desc.GetFileDataDescriptor(entry.Name);
                            if (dataDesc == null) {
                                throw new OperationException (
                                    string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                            }
                            using (var entryStream = entry.Open()) {
                                using (BinaryReader reader = new BinaryReader(entryStream)) {
                                    var bytes = reader.ReadBytes ((int)entry.Length);
                                    if (!dataDesc.CheckHash (bytes)) {
                                        throw new OperationException (
                                            string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileInconsistentError));
                                    }
                                    data.EFlashData = bytes;
                                }
                            }
                        }

                        // The optional EEPROM entry is verified the same way and stored in
                        // EepromData.
                        entry = archive.GetEntry (SlaveFileDescriptor.EepromEntryName);
                        if (entry != null) {
                            SlaveFileDataDescriptor dataDesc =
                                desc.GetFileDataDescriptor(entry.Name);
                            if (dataDesc == null) {
                                throw new OperationException (
                                    string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                            }
                            using (var entryStream = entry.Open()) {
                                using (BinaryReader reader = new BinaryReader(entryStream)) {
                                    var bytes = reader.ReadBytes ((int)entry.Length);
                                    if (!dataDesc.CheckHash (bytes)) {
                                        throw new OperationException (
                                            string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileInconsistentError));
                                    }
                                    data.EepromData = bytes;
                                }
                            }
                        }

                        // The optional tuned entry is stored in TunedData. This is the only data
                        // entry that SaveArchive writes.
                        entry = archive.GetEntry (SlaveFileDescriptor.TunedEntryName);
                        if (entry != null) {
                            SlaveFileDataDescriptor dataDesc =
                                desc.GetFileDataDescriptor(entry.Name);
                            if (dataDesc == null) {
                                throw new OperationException (
                                    string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotLoadDataError));
                            }
                            using (var entryStream = entry.Open()) {
                                using (BinaryReader reader = new BinaryReader(entryStream)) {
                                    var bytes = reader.ReadBytes ((int)entry.Length);
                                    if (!dataDesc.CheckHash (bytes)) {
                                        throw new OperationException (
                                            string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileInconsistentError));
                                    }
                                    data.TunedData = bytes;
                                }
                            }
                        }
                    }
                } catch (InvalidDataException ex) {
                    Log.Error(ex, "Could not load the slave file, it appears to be corrupt");
                    throw new OperationException (
                        string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotOpenError));
                } catch (UnknownSlaveFileDescriptorFormatException ex) {
                    Log.Error(ex, "Could not load the slave file, its version is unknown");
                    throw new OperationException (
                        string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.SlaveFileCouldNotOpenError));
                }
            }

			return data;
		}

		/// <summary>
		/// Write the ecuData to the given stream in .slave format.
		/// </summary>
		/// <param name="prot">The active method.</param>
		/// <param name="stream">Output file stream.</param>
		/// <param name="layout">File Layout.</param>
		/// <param name="ecuData">Ecu data.</param>
		/// <param name="tuned">If set to <c>true</c> output tuned areas.</param>
		/// <exception cref="OperationException">ecuData is null.</exception>
		public override void WriteEcuData (ATProtocol prot, FileStream stream, ATEcuLayout layout, EcuData ecuData, bool tuned)
		{
			// A null ecuData is rejected before any device query or archive write, so the stream
			// is left untouched.
			if (ecuData == null) {
				throw new OperationException (
					string.Format (Resources.InconsistencyFileFormat, Resources.Error, Resources.NoDataToSaveError));
			}

			// The device and master ids are read from the interface and stored in the descriptor,
			// so the file records which tool produced it.
			uint deviceId = MiddleWareProxy.Interface.GetDeviceId ();
			uint masterId = MiddleWareProxy.Interface.GetMasterId ();

			byte[] insecureData;
			try {
				// Asks the interface for 16 bytes starting at address 0. If the interface throws
				// InterfaceException, a zero-filled 16-byte array is written instead, so the save
				// still completes.
				insecureData = MiddleWareProxy.Interface.GetInsecureData (0u, 0, 16);
			} catch (InterfaceException) {
				Log.Warn ("Ignoring insecure data because tool could not load it");
				insecureData = new byte[16];
			}

            // The last constructor argument is always false when called from FinalizeBackup,
            // because backups pass tuned as false.
            SlaveFileDescriptorV2 sfd = 
                new SlaveFileDescriptorV2(deviceId, masterId, prot.ModelYearEngineId, 
                prot.Ecu.Id, prot.Ecu.Name, prot.Method.Id, tuned, insecureData);

            WriteZipFile (sfd, stream, layout, ecuData);
        }

		private List<string> ReadBritetecIds() {
			var britetecIds = MiddleWareProxy.ReadSwIdNamedSlot();
			
			if (string.IsNullOrEmpty(britetecIds)) {
				return new List<string>();
			}
			return britetecIds.Split(Comma, StringSplitOptions.RemoveEmptyEntries).
                Select(x => x.Trim()).ToList();
		}

		/// <summary>
		/// The archive is opened with leaveOpen set to true, so disposing it finishes the ZIP but
		/// keeps the FileStream open. FinalizeBackup relies on this to reopen the same stream. The
		/// data entries must be written before the descriptor entry, because the callback fills the
		/// descriptor's data records as each entry is created.
		/// </summary>
		private void WriteZipFile (SlaveFileDescriptor fileDesc, FileStream stream, ATEcuLayout layout, EcuData ecuData)
		{
			using (ZipArchive archive = new ZipArchive (stream, ZipArchiveMode.Create, true)) {

				WriteEcuDataToArchive (archive, layout, ecuData, fileDesc.AddDataDescriptor);

				using (Stream infoStream = archive.CreateEntry (SlaveFileDescriptor.infoFilename).Open()) {
					using (var writer = new StreamWriter (infoStream)) {
						SlaveFileDescriptorFactory.Write (writer, fileDesc);
					}
				}

				// The tuner identification entry is written only when IdentificationData is set.
				// It is stored in INI format through IniParser.
				if (IdentificationData != null) {
					using (Stream dataStream = archive.CreateEntry (SlaveFileDescriptor.TunerDataInfoFilename).Open()) {
						var helper = new StreamIniDataParser ();
						using (StreamWriter dataWriter = new StreamWriter(dataStream)) {
							helper.WriteData (dataWriter, IdentificationData.ToIniData());
						}
					}
				}
			}
		}

		/// <summary>
		/// Write the data to a new file in .slave format.
		/// </summary>
		/// <param name="filename">Output file name.</param>
		/// <param name="fileDesc">File desc.</param>
		/// <param name="ecuData">Data to store.</param>
		public void SaveArchive (string filename, SlaveFileDescriptor fileDesc, byte[] ecuData)
		{
            // FileMode.Create truncates any existing file at filename.
            using (
			    FileStream stream = new FileStream(filename, FileMode.Create))
			using (ZipArchive archive = new ZipArchive (stream, ZipArchiveMode.Create)) {
				// The archive gets a single data entry holding ecuData under the tuned entry name,
				// followed by the descriptor entry. In Create mode only one entry can be open at a
				// time, so they are written one after the other.
				WriteZipEntry(archive, (DataType)9999, ecuData, SlaveFileDescriptor.TunedEntryName, null, 0, 0);
				using (Stream infoStream = archive.CreateEntry (SlaveFileDescriptor.infoFilename).Open()) {
					using (var writer = new StreamWriter (infoStream)) {

						// The clone is changed rather than the caller's descriptor. The caller's
						// From becomes the new To and this device becomes From, so the file is
						// addressed back to its sender.
						SlaveFileDescriptor newFileDesc = fileDesc.Clone () as SlaveFileDescriptor;

						newFileDesc.To = fileDesc.From;
						newFileDesc.From = MiddleWareProxy.DeviceId;
						newFileDesc.VirtualRead = false;
						// The old data descriptors are dropped, and only the single tuned entry is
						// described, with the same name and type as the entry written above, so
						// LoadEcuData can find and hash-check it.
						newFileDesc.RemoveAllDataDescriptors ();
						newFileDesc.UpdateTimeStamp ();
						newFileDesc.AddDataDescriptor (SlaveFileDescriptor.TunedEntryName, (DataType)9999, 0, ecuData); 

						SlaveFileDescriptorFactory.Write (writer, newFileDesc);
					}
				}
			}
		}

		/// <summary>
		/// Save the content of the ecuData as a backup file.
		/// </summary>
		/// <param name="prot">The method of this save.</param>
		/// <param name="layout">Layout of ecu.</param>
		/// <param name="ecuData">Ecu Data.</param>
		/// <returns>Path of the backup file.</returns>
		public override string BuildFileName (ATProtocol prot, ATEcuLayout layout, EcuData ecuData)
		{
			// The backup is first written under the full base name. If the file write fails with
			// PathTooLongException, it is written again under the base name built with the second
			// argument true. The name that succeeded is returned.
			string filename = BuildFileBaseName(prot, false);

			string backupFilename = null;

			try {
				// ComposeName can already switch to its own shorter format. This catch covers a
				// path that passes ComposeName's check but still fails when FinalizeBackup creates
				// the file.
				backupFilename = ComposeName(filename, BackupExtension);
				FinalizeBackup (prot, layout, ecuData, backupFilename);
			} catch (PathTooLongException) {
				Log.Warn ("Main backup filename is too long: {0}", backupFilename);
				Log.Warn ("Trying with short vin ...");
				string shortVinName = ComposeName(BuildFileBaseName(prot, true), BackupExtension);
				FinalizeBackup (prot, layout, ecuData, shortVinName);
				backupFilename = shortVinName;
			}
			return backupFilename;
		}

		/// <summary>
		/// Write the ecuData to the file stream.
		/// </summary>
		/// <param name="filestream">Output file stream.</param>
		/// <param name="option">Descriptor the new descriptor is based on.</param>
		/// <param name="layout">Layout of ecu data.</param>
		/// <param name="ecuData">Ecu data.</param>
		public void WriteArchiveStream(System.IO.FileStream filestream, SlaveFileDescriptor option, ATEcuLayout layout, EcuData ecuData)
		{
            // Without leaveOpen, disposing this archive also disposes filestream, so the caller
            // cannot use the stream after this returns.
            using (ZipArchive archive = new ZipArchive (filestream, ZipArchiveMode.Create)) {
				SlaveFileDescriptor fileDesc = option.Clone () as SlaveFileDescriptor;
				fileDesc.RemoveAllDataDescriptors ();
				fileDesc.UpdateTimeStamp ();
				// The data descriptors are cleared first, and WriteEcuDataToArchive then adds one
				// through the callback for each entry it writes. The descriptor therefore lists
				// exactly this archive's entries.
				WriteEcuDataToArchive (archive, layout, ecuData, fileDesc.AddDataDescriptor);
				using (Stream infoStream = archive.CreateEntry (SlaveFileDescriptor.infoFilename).Open()) {
					using (var writer = new StreamWriter (infoStream)) {
						// Sets the same addressing as SaveArchive: the reply goes to the option's
						// sender, comes from this device, and has VirtualRead cleared.
						fileDesc.To = option.From;
						fileDesc.From = MiddleWareProxy.DeviceId;
						fileDesc.VirtualRead = false;
						SlaveFileDescriptorFactory.Write (writer, fileDesc);
					}
				}
			}
		}

		private void FinalizeBackup (ATProtocol prot, ATEcuLayout layout, EcuData ecuData, string backupFilename)
		{
            // ReadWrite access and a seekable FileStream are needed because the archive is later
            // reopened in Update mode on the same stream.
            using (FileStream stream = new FileStream(backupFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                // WriteEcuData must finish first. Its archive is disposed, which writes the ZIP
                // central directory, while the stream stays open. Update mode can then read the
                // finished archive and add the usage entry to it.
                WriteEcuData (prot, stream, layout, ecuData, false);
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update))
                using (Stream helpTextStream = archive.CreateEntry(Resources.UsageFilename).Open())
                using (var writer = new StreamWriter(helpTextStream)) {
                    // The usage text is rendered from TemplateHelpBackupUsage in the current UI
                    // language and stored under Resources.UsageFilename.
                    writer.Write(new TemplateHelpBackupUsage(MainWindow.UILanguage));
                }
            }
        }

        #region Send/Write Data procedures

        /// <summary>
        /// Send the data to tool.
        /// </summary>
        /// <param name="section">The DataType section to send.</param>
        /// <param name="saveMode">The  Saving Mode.</param>
        /// <param name="ecuData">The sequences of bytes that form the ecu data.</param>
        public override void WriteDataBlock (DataType section, byte saveMode, byte[] ecuData)
		{
			// Forwards the block to the interface in slave device mode, passing the section and
			// save mode unchanged.
			MiddleWareProxy.Interface.SendEcuData (DeviceMode.Slave, section, saveMode, ecuData);
		}

        #endregion Send/Write Data procedures

        #region Auxiliary Private Methods

        /// <summary>
        /// Returns the filename to be used in the save operation.
        /// The filename is based on the date, the tool device id, the given name
        /// and the extension.
        /// </summary>
        /// <returns>The filename.</returns>
        /// <param name="name">The name part of the filename.</param>
        /// <param name="extension">The file extension.</param>
        protected override string ComposeName(string name, string extension)
        {
            // The backup folder the user set, created when missing.
            string docPath = BackupFolder.GetBackupFolder();

            // Format arguments are 0: current time, 1: device id, 2: name, 3: extension, so the
            // resource string decides the layout. A backup saved at two different times gets two
            // different names.
            string filename = Path.Combine(docPath,
                              string.Format(Resources.FilenameBackup,
                                     DateTime.Now,
                                     MiddleWareProxy.DeviceId,
                                     name,
                                     extension));

            try
            {
                // Used only as a length check. The result is discarded, and only a
                // PathTooLongException changes the outcome.
                Path.GetFullPath(filename);
            }
            catch (PathTooLongException)
            {
                // The fallback format leaves out the name part and takes the extension as argument
                // 2, so the shorter name depends only on time and device id.
                filename = Path.Combine(docPath,
                                  string.Format(Resources.FilenameBackupByEcu,
                                     DateTime.Now,
                                     MiddleWareProxy.DeviceId,
                                     extension));
                Log.Warn("Path too long. Using alternative name " + filename);
                // The fallback is logged locally and also sent as telemetry.
                MiddleWareProxy.SendTelemetry("Path too long. Using alternative name " + filename, null, true);
            }

            return filename;
        }

        /// <summary>
        /// Determines whether the specified file is able to perform an autosave
        /// </summary>
        /// <param name="filename">Filename.</param>
        /// <returns>Is it able to perform an autosave the file?</returns>
        public override bool IsSupportedFile(string filename)
        {
            // Compares lowercased with the invariant culture, so the match ignores case. For
            // example, "Car_AUTOSAVE.SLAVE" matches the "_autosave.slave" suffix.
            if (filename.ToLower(CultureInfo.InvariantCulture).EndsWith("_autosave" + BackupExtension))
            {
                return true;
            }
            // A name ending in "_eeprom" with no extension also returns true.
            if (filename.ToLower(CultureInfo.InvariantCulture).EndsWith("_eeprom"))
            {
                Log.Info("Ignoring autosave on demo eeprom");
                return true;
            }
            return false;
        }
		#endregion Auxiliary Private Methods
    }
}
