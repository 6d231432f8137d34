using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Logs;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using Britetec.Usb;
using NLog;

namespace Britetec.Hardware
{
	public delegate void BritetecTransferProgressEventHandler(int percent);

	public delegate void BritetecProgressEventHandler(int percent);

	public delegate void BritetecMessageEventHandler(BritetecInterface.ProgressType type, string message);

	/// <summary>
	/// The program's USB interface device: its identity and mode, the ECU data it reads and writes,
	/// the scripts it runs, its datalog and its unlock. Device errors come out as
	/// InterfaceCommandException (a refused command), UsbInterfaceException (the link) or
	/// ScriptCancelledException.
	/// </summary>
	public class BritetecInterface : IDisposable
	{
		/// <summary>
		/// The device's mode, and the mode a block is read or written in (a master's blocks come
		/// behind a header, a slave's bare). An unlocked device is a master or a slave; the start
		/// (MainWindow) names the same two modes by what it does in them: Operation, a slave at
		/// work for the master it is bound to (whose id it reads), and ProgrammingWait, a master
		/// waiting for the ECU programming (no master).
		/// </summary>
		public enum DeviceMode
		{
			None,
			Disconnected,
			Locked,
			Bootloader,
			Master,
			Slave,
			Operation = Slave,
			ProgrammingWait = Master
		}

		/// <summary>The memory areas of an ECU; the value is the area number the device uses.</summary>
		public enum DataType
		{
			IFLASH,
			DFLASH,
			EEPROM,
			EFLASH
		}

		public enum ProgressType
		{
			INFO,
			MESSAGE,
			LOG,
			WARNING,
			ERROR,
			FAIL,
			FAILED,
			SUCCESS,
			COMPLETED,
			RESULT,
			OPERATION_ERROR,
			OPERATION_SUCCESS
		}

		/// <summary>Where the file offered for a missing VR comes from.</summary>
		public enum VR_TYPE
		{
			NONE,
			SERVER_FILE,
			BMW_ECU_FG,
			BMW_TCU_FG
		}

		/// <summary>The boot (bench) supply: millivolts, milliamperes and whether it is on.</summary>
		public class BootVoltageInfo
		{
			public uint Voltage { get; set; }

			public uint Current { get; set; }

			public bool PowerState { get; set; }
		}

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private UsbInterface mDevice;
		private volatile bool mScriptRunning;

		public event BritetecTransferProgressEventHandler TransferProgressEvent;

		public event BritetecProgressEventHandler ProgressEvent;

		public event BritetecMessageEventHandler MessageEvent;

		/// <summary>
		/// Opens the device with these USB ids; a serial number, when given, picks that device.
		/// </summary>
		public BritetecInterface(int vendorId, int productId, int release, int interfaceNumber, string serialNumber = null)
		{
			try
			{
				mDevice = UsbInterface.Open(vendorId, productId, release, interfaceNumber, serialNumber);
			}
			catch (IOException ex)
			{
				throw new UsbInterfaceException("Could not open the interface", ex);
			}
		}

		#region Device

		public uint GetDeviceId() => Call(() => mDevice.Id);

		public DeviceMode GetDeviceMode()
		{
			if (mDevice == null)
				return DeviceMode.Disconnected;
			switch (Call(() => mDevice.Mode))
			{
				case UsbDeviceMode.Locked: return DeviceMode.Locked;
				case UsbDeviceMode.Master: return DeviceMode.Master;
				case UsbDeviceMode.Bootloader: return DeviceMode.Bootloader;
				case UsbDeviceMode.Slave: return DeviceMode.Slave;
				default: return DeviceMode.None;
			}
		}

		public ATHardwareVersion GetHardwareVersion()
		{
			return Call(() =>
			{
				int[] b = mDevice.BootloaderVersion, f = mDevice.FirmwareVersion;
				return new ATHardwareVersion(new ATHardwareVersionPart(b[0], b[1], b[2], mDevice.Driver),
					new ATHardwareVersionPart(f[0], f[1], f[2], mDevice.Driver));
			});
		}

		public string GetDriver() => Call(() => mDevice.Driver);

		public ulong GetCapabilities() => Call(() => mDevice.Capabilities);

		/// <summary>Seconds left before the device locks itself again; 0 when locked.</summary>
		public uint GetRemainingTTL() => Call(() => mDevice.RemainingTtl);

		/// <summary>The master a slave device is bound to; 0 for a master.</summary>
		public uint GetMasterId() => Call(() => mDevice.MasterId);

		/// <summary>A named slot (VIN, SWID, ...) that the last script filled; null when empty.</summary>
		public byte[] GetNamedSlot(string name) => Call(() => mDevice.GetSlot(name));

		/// <summary>Empties the named slots, so that an operation only finds what it filled.</summary>
		public void ResetMemorySlots() => Call(() => mDevice.ClearSlots());

		/// <summary>Data the device gives while locked: length bytes from offset, all when 0.</summary>
		public byte[] GetInsecureData(uint index, int offset, int length)
		{
			byte[] data = Call(() => mDevice.GetInsecureData(index));
			length = length > 0 ? Math.Min(length, data.Length - offset) : data.Length - offset;
			return data.Skip(offset).Take(length).ToArray();
		}

		/// <summary>The OBD supply in millivolts.</summary>
		public uint GetOBDVoltage() => Call(() => mDevice.ObdVoltage);

		public BootVoltageInfo GetBootVoltage()
		{
			return Call(() => new BootVoltageInfo { Voltage = mDevice.BootVoltage, Current = mDevice.BootCurrent, PowerState = mDevice.BootPowerState });
		}

		/// <summary>The device's log of its commands.</summary>
		public byte[] GetLogs() => Call(() => mDevice.GetLog());

		/// <summary>
		/// Added (the desktop-log menu item saves it as a .zip): a ZIP archive of the device's
		/// command log and its CAN history.
		/// </summary>
		public byte[] DownloadLogs()
		{
			byte[] log = GetLogs(), canHistory = GetCanHistory();
			using (var zip = new MemoryStream())
			{
				using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
				{
					foreach (var file in new[] { Tuple.Create("interface.log", log), Tuple.Create("can_history.bin", canHistory) })
					{
						using (Stream entry = archive.CreateEntry(file.Item1).Open())
							entry.Write(file.Item2, 0, file.Item2.Length);
					}
				}
				return zip.ToArray();
			}
		}

		public byte[] GetCanHistory() => Call(() => mDevice.GetCanHistory());

		#endregion

		#region ECU data

		/// <summary>
		/// Reads block index of an area, length bytes from offset; length 0 reads the size the
		/// layout gives the area.
		/// </summary>
		public byte[] GetEcuData(ATEcuLayout layout, DeviceMode mode, DataType type, uint index, int offset = 0, int length = 0)
		{
			return DownloadData(mode, type, index, offset, length > 0 ? length : layout.GetAreaSize(type));
		}

		/// <summary>
		/// Reads block index of an area, length bytes from offset; length 0 reads all the device holds.
		/// In slave mode the block comes bare, else behind the master's 36-byte header (MasterEcuData).
		/// </summary>
		public byte[] DownloadData(DeviceMode mode, DataType type, uint index, int offset = 0, int length = 0)
		{
			return Call(() => mDevice.Read((byte)type, index, offset, length, TransferMode(mode), OnTransferProgress));
		}

		public void SendEcuData(DeviceMode mode, DataType type, uint index, byte[] data)
		{
			Call(() => mDevice.Write((byte)type, index, 0, data, TransferMode(mode), OnTransferProgress));
		}

		private static UsbDeviceMode TransferMode(DeviceMode mode) => mode == DeviceMode.Slave ? UsbDeviceMode.Slave : UsbDeviceMode.Master;

		/// <summary>Writes the bootloader (block 0) or the firmware (block 1); in bootloader mode.</summary>
		public void FlashBlock(uint block, byte[] image)
		{
			Call(() => mDevice.Flash(block, image, OnTransferProgress));
		}

		#endregion

		#region Scripts

		public void ExecuteScript(ATEcuScript script, BackgroundWorker worker, ScriptExecutor.UserFeedbackHandler userFeedback,
			ATProtocol protocol, string operation, ScriptExecutor.UserChallengeHandler userChallenge = null)
		{
			RunScripts(new[] { script }, ScriptParameters(protocol, operation), worker, userFeedback, userChallenge);
		}

		/// <summary>
		/// Added (the generic script worker calls it): runs the script as ExecuteScript does, telling
		/// it (parameter "withLoader") to work through the loader it puts on the ECU first.
		/// </summary>
		public void ExecuteScriptWithLoader(ATEcuScript script, BackgroundWorker worker, ScriptExecutor.UserFeedbackHandler userFeedback,
			ATProtocol protocol, string operation, ScriptExecutor.UserChallengeHandler userChallenge = null)
		{
			List<ATScriptParameter> parameters = ScriptParameters(protocol, operation);
			parameters.Add(new ATScriptParameter("withLoader", 1));
			RunScripts(new[] { script }, parameters, worker, userFeedback, userChallenge);
		}

		public void ExecuteScriptList(ATEcuScriptList scripts, BackgroundWorker worker, ScriptExecutor.UserFeedbackHandler userFeedback,
			ATProtocol protocol, string operation, ScriptExecutor.UserChallengeHandler userChallenge = null)
		{
			RunScripts(scripts.Scripts, ScriptParameters(protocol, operation), worker, userFeedback, userChallenge);
		}

		public void ExecuteDetectionScript(ATDetectionScriptList scripts, List<ATScriptParameter> parameters, BackgroundWorker worker,
			ScriptExecutor.UserFeedbackHandler userFeedback, ScriptExecutor.UserChallengeHandler userChallenge = null)
		{
			RunScripts(scripts.Scripts, parameters, worker, userFeedback, userChallenge);
		}

		/// <summary>
		/// Runs an operation (read, write, identify, ...) of the protocol's method on the device: the
		/// script the device is handed for that operation, with the protocol and the caller's parameters.
		/// </summary>
		public void ExecuteEcuOperation(ATProtocol protocol, string operation, List<ATScriptParameter> parameters, BackgroundWorker worker,
			ScriptExecutor.UserFeedbackHandler userFeedback, ScriptExecutor.UserChallengeHandler userChallenge)
		{
			List<ATScriptParameter> all = ScriptParameters(protocol, operation);
			all.AddRange(parameters ?? Enumerable.Empty<ATScriptParameter>());
			Run(new ScriptExecutor(operation, null, all, userFeedback, userChallenge), worker, 0, 1, 1);
		}

		/// <summary>Runs a script the device holds, by its name.</summary>
		public void ExecuteGenericScript(string scriptName, List<ATScriptParameter> parameters, BackgroundWorker worker,
			ScriptExecutor.UserFeedbackHandler userFeedback)
		{
			Run(new ScriptExecutor(scriptName, null, parameters, userFeedback), worker, 0, 1, 1);
		}

		/// <summary>Asks the running script to stop; false when none runs.</summary>
		public bool CancelScript()
		{
			if (!mScriptRunning || mDevice == null)
				return false;
			mDevice.CancelScript();
			return true;
		}

		private static List<ATScriptParameter> ScriptParameters(ATProtocol protocol, string operation)
		{
			var parameters = new List<ATScriptParameter> { new ATScriptParameter("operation", operation ?? string.Empty) };
			if (protocol?.Method != null)
				parameters.Add(new ATScriptParameter("methodId", protocol.Method.Id));
			if (protocol?.Ecu != null)
				parameters.Add(new ATScriptParameter("ecuId", protocol.Ecu.Id));
			if (protocol != null)
				parameters.Add(new ATScriptParameter("modelYearEngineId", protocol.ModelYearEngineId));
			return parameters;
		}

		/// <summary>Runs the scripts in position order; progress is weighted by each script's share.</summary>
		private void RunScripts(IEnumerable<ATEcuScript> scripts, List<ATScriptParameter> parameters, BackgroundWorker worker,
			ScriptExecutor.UserFeedbackHandler userFeedback, ScriptExecutor.UserChallengeHandler userChallenge)
		{
			List<ATEcuScript> ordered = scripts.OrderBy(s => s.Position).ToList();
			int total = Math.Max(1, ordered.Sum(s => s.ProgressWeight)), done = 0;
			foreach (ATEcuScript script in ordered)
			{
				Run(new ScriptExecutor("script " + script.Position, script.ByteCode, parameters, userFeedback, userChallenge), worker, done, script.ProgressWeight, total);
				done += script.ProgressWeight;
			}
		}

		private void Run(ScriptExecutor executor, BackgroundWorker worker, int done, int weight, int total)
		{
			mScriptRunning = true;
			try
			{
				Call(() => executor.Run(mDevice, worker,
					percent => ProgressEvent?.Invoke((done * 100 + percent * weight) / total),
					(type, message) => MessageEvent?.Invoke(type, message)));
			}
			finally
			{
				mScriptRunning = false;
			}
		}

		#endregion

		#region Datalog

		/// <summary>Whether the ECU answers this measure.</summary>
		public bool TestDatalogId(ushort did, int timeoutMs = 1000) => Call(() => mDevice.TestMeasure(did));

		public void EnableDatalogId(ushort did, ushort idDb, bool enable, int timeoutMs = 1000)
		{
			Call(() => mDevice.EnableMeasure(did, idDb, enable));
		}

		/// <summary>
		/// Adds the samples the device has logged to the session; false when it had none.
		/// ScriptNotRunningException when the device no longer logs, LogSessionDurationExceededException
		/// when a recording has run its full time.
		/// </summary>
		public bool PollLogs(RecordSession session, int timeoutMs)
		{
			IList<KeyValuePair<ushort, float>> samples;
			try
			{
				samples = Call(() => mDevice.PollSamples());
			}
			catch (InterfaceCommandException ex)
			{
				throw new ScriptNotRunningException(ex.Message, ex);
			}
			return session.Add(samples.Select(s => new PollingSample(s.Key, s.Value)));
		}

		public void StopDatalog(int timeoutMs) => Call(() => mDevice.StopLog());

		#endregion

		#region Unlock and modes

		/// <summary>
		/// Unlocks the device: its challenge goes to processChallenge (the server), whose answer the
		/// device checks. UnlockException when the device refuses the answer.
		/// </summary>
		public void Unlock(Func<byte[], byte[]> processChallenge, uint slaveId = 0)
		{
			byte[] answer = processChallenge(Call(() => mDevice.GetChallenge()));
			try
			{
				Call(() => mDevice.Unlock(answer));
			}
			catch (InterfaceCommandException ex)
			{
				throw new UnlockException(ex.Message, ex);
			}
		}

		public void Lock() => Call(() => mDevice.Lock());

		public void BootloaderMode() => Call(() => mDevice.EnterBootloader());

		public void Reset() => Call(() => mDevice.Reset());

		public void Close()
		{
			mDevice?.Dispose();
			mDevice = null;
		}

		public void Dispose()
		{
			Close();
		}

		#endregion

		private void OnTransferProgress(int percent)
		{
			TransferProgressEvent?.Invoke(percent);
		}

		private void Call(Action command)
		{
			Call(() =>
			{
				command();
				return 0;
			});
		}

		/// <summary>Runs a device command, turning the device's errors into the interface's exceptions.</summary>
		private T Call<T>(Func<T> command)
		{
			if (mDevice == null)
				throw new UsbInterfaceException("The interface is closed");
			try
			{
				return command();
			}
			catch (UsbCommandException ex) when (ex.Status == UsbCommandException.StatusCancelled)
			{
				throw new ScriptCancelledException();
			}
			catch (UsbVrMissingException ex)
			{
				byte[] vin = mDevice.GetSlot("VIN");
				throw new ScriptVrMissingException(ex.VrType, ex.VrId, vin == null ? null : Encoding.UTF8.GetString(vin));
			}
			catch (UsbCommandException ex)
			{
				Logger.Warn("Command 0x{0:X2} failed with status {1}: {2}", ex.Command, ex.Status, ex.Message);
				throw new InterfaceCommandException(ex.Command, (InterfaceCommandException.ErrorCode)ex.Status, ex.Message);
			}
			catch (IOException ex)
			{
				throw new UsbInterfaceException(ex.Message, ex);
			}
		}
	}
}
