/*
 * Write-side worker for ECU checksum handling; it takes the protocol, the ECU layout and optional
 * ECU data, and uses the checksum resource text as its description.
 */
using System.ComponentModel;
using System.Windows.Threading;
using NLog;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Autotuner.MapFunctions;
using Britetec.Models;
using Britetec.Properties;

namespace Britetec.Operations
{
	public sealed class ChecksumOperationWorker : AbstractWriteOperationWorker
	{
		private static readonly Logger slog = LogManager.GetCurrentClassLogger();

		private ATEcuLayout _selectedEcuLayout;
		private EcuData _selectedEcuData;

		public ChecksumOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol usedprotocol, ATEcuLayout selectedEcuLayout, EcuData selectedEcuData = null)
			: base(mwProxy, dispatcher, Resources.EcuChecksum, usedprotocol)
		{
			// Stores the layout and the optional ECU data for the worker's own use; the data
			// defaults to null when the caller omits it.
			_selectedEcuLayout = selectedEcuLayout;
			_selectedEcuData = selectedEcuData;
		}

		/// <summary>
		/// Worker main method
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected override void OnDoWork(object sender, DoWorkEventArgs e)
		{
		}
	}
}
