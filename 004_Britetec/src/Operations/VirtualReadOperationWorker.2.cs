/*
 * Reads a layout's map data from the device on a background thread and hands it back as the
 * worker's result. The proxy, dispatcher, protocol and the status and progress helpers come from
 * the inherited read worker. This worker runs the precondition step first and reads only when the
 * layout gives a nonzero map size. It reports each stage as a status line followed by a progress
 * event. When the map size is zero or the read returns null, e.Result stays unset and no success
 * message is sent.
 */
#region Using Directives

using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using NLog;

#endregion Using Directives

namespace Britetec.Operations
{
	/// <summary>
	/// Reads the maps for a given ECU layout from the device
	/// </summary>
	internal sealed class VirtualReadOperationWorker : AbstractReadOperationWorker
	{
		#region Fields

		/// <summary>
		/// Layout passed in at construction; it gives the map size checked before reading and is
		/// the argument to the read.
		/// </summary>
		readonly ATEcuLayout _ecuLayout;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Passes the worker name and protocol to the base and keeps only the layout.
		/// </summary>
		public VirtualReadOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout newLayout)
			: base(middleWareProxy, dispatcher, "VirtualReadOperationWorker", protocol)
		{
			_ecuLayout = newLayout;
		}

		#endregion Constructors

		/// <summary>
		/// Performs background processing, read from the Autotuner
		/// </summary>
		/// <param name="sender">event source</param>
		/// <param name="e">read information</param>
		protected override void MWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			// Runs before the size check, so it happens even when there is nothing to read.
			PreConditionChecksAndActions();
			// Read the maps from the device
			if (_ecuLayout.MapsFileSize > 0)
			{
				// Each status line carries the current-culture text and the invariant-culture text
				// of the same resource key. The following progress event repeats only the
				// invariant text.
				StatusChangedEventArgsAddStatusLineAction(string.Format(Resources.RetrievingDataFromATDevice), string.Format(Resources.ResourceManager.GetString("RetrievingDataFromATDevice", CultureInfo.InvariantCulture)), true);
				OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("RetrievingDataFromATDevice", CultureInfo.InvariantCulture));

				// Uses whatever device mode the proxy is in at this moment.
				var data = ReadMapsFromDevice(_ecuLayout, MiddleWareProxy.DeviceMode);
				// Check everything went well; if not, data == null
				if (data != null)
				{
					StatusChangedEventArgsAddStatusLineAction(string.Format(Resources.Done), string.Format(Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
					OnUpdateProgressEvent(AutotunerInterface.ProgressType.ActionCompleted, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
					// Set before the final messages, so the completion handler receives the map
					// bytes.
					e.Result = data;

					// The success text depends only on whether the protocol's ECU is a TCU. Each
					// branch sends the four-argument overload with the current-culture text and a
					// flag, then the two-argument overload with the invariant text.
					if (Protocol.Ecu.IsTCU)
					{
						OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.TcuSuccessfulRead, Resources.ResourceManager.GetString("TcuSuccessfulRead", CultureInfo.InvariantCulture), true); ;
						OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.ResourceManager.GetString("TcuSuccessfulRead", CultureInfo.InvariantCulture));
					}
					else
					{
						OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.EcuSuccessfulRead, Resources.ResourceManager.GetString("EcuSuccessfulRead", CultureInfo.InvariantCulture), true); ;
						OnUpdateProgressEvent(AutotunerInterface.ProgressType.CurrentActionCompleted, Resources.ResourceManager.GetString("EcuSuccessfulRead", CultureInfo.InvariantCulture));
					}
				}
			}
		}
	}
}
