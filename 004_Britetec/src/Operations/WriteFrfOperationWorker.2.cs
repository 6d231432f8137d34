/*
 * Writes an uploaded frf in stages. The server manager converts it, the result is uploaded as
 * EEPROM data, and the precondition step then runs under the flashing status line. The byte array
 * arrives as the BackgroundWorker argument, and any other argument ends the work silently.
 * Conversion is asynchronous but is waited on synchronously, because DoWork already runs on the
 * worker's own thread. An exception from conversion or upload leaves DoWork, which skips every
 * later stage and the success message.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Properties;
using NLog;

#endregion Using Directives

namespace Britetec.Operations
{
	/// <summary>
	/// Operation where Autotuner gets to use frf file
	/// </summary>
	public sealed class WriteFrfOperationWorker : AbstractWriteOperationWorker
	{
		#region Constructors

		/// <summary>
		/// Adds no state: the worker name and protocol go straight to the base write worker.
		/// </summary>
		public WriteFrfOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol)
			: base(middleWareProxy, dispatcher, "WriteFrfOperationWorker", protocol)
		{
		}

		#endregion Constructors

		/// <summary>
		/// Performs background processing, write to the Autotuner
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">write information</param>
		protected override void MWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			// A null or non-byte[] argument returns before any status line or progress event and
			// sets no result.
			if (!(e.Argument is byte[] frf))  return; // Argument is the uploaded frf

			// STEP 1: Convert the frf to data applicable for the EEPROM
			StatusChangedEventArgsAddStatusLineAction(Resources.ConvertingFrf, Resources.ResourceManager.GetString("ConvertingFrf", CultureInfo.InvariantCulture), true);
			OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("ConvertingFrf", CultureInfo.InvariantCulture));

			// on backgroundworker thread!!
			// Convert frf to data, to upload
			byte[] data = null;
			try
			{
				// Task.Run starts the async conversion on the thread pool, and .Result blocks this
				// worker thread until it completes. A fault surfaces as an AggregateException, not
				// as the original exception.
				data = Task.Run(async () => await MiddleWareProxy.ServerMgr.ConvertFrfAsync(frf)).Result;
			}
			catch (AggregateException ae)
			{
				// Flatten unwraps nested aggregates. The first inner exception is thrown and ends
				// the loop, so the caller sees its own type instead of the wrapper. Only if the
				// flattened list were empty would execution fall through with data still null.
				foreach (var e1 in ae.Flatten().InnerExceptions)
					throw e1; //rethrow inner exceptions
			}

			// STEP 2: Write the converted data to the computer
			StatusChangedEventArgsAddStatusLineAction(Resources.Done, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
			// Marks the conversion stage finished before the upload stage is announced.
			OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));

			StatusChangedEventArgsAddStatusLineAction(Resources.UploadingData, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture), true);
			OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture));

			// Uploads the converted bytes from offset 0x00, with EEPROM as both the device mode
			// and the data type.
			WriteDataToComputer(AutotunerInterface.DeviceMode.EEPROM, AutotunerInterface.DataType.EEPROM_DATA, 0x00, data); // write data

			// STEP 3: Program the EEPROM
			StatusChangedEventArgsAddStatusLineAction(Resources.Done, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
			OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
			StatusChangedEventArgsAddStatusLineAction(Resources.FlashingFrf, Resources.ResourceManager.GetString("FlashingFrf", CultureInfo.InvariantCulture), true);
			OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("FlashingFrf", CultureInfo.InvariantCulture));

			// precondition checks and actions
			PreConditionChecksAndActions();

			// This Done closes the flashing stage. Unlike the read worker, the precondition step
			// here runs only after the upload has already happened.
			StatusChangedEventArgsAddStatusLineAction(string.Format(Resources.Done), string.Format(Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
			OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));

			// Same pattern as the read worker: per outcome, the overload with the current-culture
			// message and a flag, then the invariant-culture text alone. Nothing is assigned to
			// e.Result in this worker.
			if (Protocol.Ecu.IsTCU)
			{
				OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.TcuSuccessfulWrite, Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture), true); ;
				OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture));
			}
			else
			{
				OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.EcuSuccessfulWrite, Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture), true); ;
				OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture));
			}
		}
	}
}
