/*
 * Writes a stock file into the ECU or TCU through the write-operation base class and reports
 * success. DoWork first loads using the connection id, then loads the lower-cased tune file path,
 * verifies the calibration and finally sends progress texts whose wording depends on whether the
 * protocol's ECU is a TCU. The operation name shown to the user embeds the tune file path as
 * given, with its original casing.
 */
using System;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using NLog;

namespace Britetec.Operations.Ecu
{
    /// <summary>
    /// Class <c>WriteServerTCUBackToStockFileOperationWorker</c> represents a worker thread that writes a stock file into the ECU.
    /// </summary>
    internal sealed class WriteServerTCUBackToStockFileOperationWorker : AbstractWriteOperationWorker, IDisposable
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        #region Class properties

        /// <summary>
        /// Passed as the first load target in DoWork.
        /// </summary>
        private readonly string connectionId;
        /// <summary>
        /// Set only when the constructor receives a non-null path.
        /// </summary>
        private readonly string tuneFilePath;

        #endregion

        public WriteServerTCUBackToStockFileOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol, string connectionId, string tuneFilePath)
            : base(mwProxy, dispatcher, Operations.OPERATION_WRITE_ECU_ORIGINAL, protocol)
        {
            this.connectionId = connectionId;
            // A null path is only logged; the field is left unset and nothing is thrown here.
            if (tuneFilePath != null)
            {
                this.tuneFilePath = tuneFilePath;
            }
            else
            {
                LOGGER.Error("No tuneFilePath could be found. Missing id");
            }
        }


        /// <summary>
        /// Order matters: both loads must finish before VerifyCalibration, and the success reports
        /// come only after verification has returned.
        /// </summary>
        protected override void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            LoadTuneFileIntoEcu("LoadingSelectedTuneFile", connectionId);

            // Lower-casing uses the invariant culture so the path does not change with the user's
            // locale; only this argument is lower-cased, not the stored field.
            LoadTuneFileIntoEcu("LoadingCalibration", this.tuneFilePath.ToLower(CultureInfo.InvariantCulture));

            #region Validate calibration integrity

            VerifyCalibration();

            #endregion

            /*
            * Report result.
            */
            OnProgress(ProgressType.Progress,
                string.Format(Properties.Resources.ServerSuccessfulWrite, Properties.Resources.ResourceManager.GetString("Done")),
                string.Format(Properties.Resources.ServerSuccessfulWrite, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)),
                showMessageBox: true);

            OnProgress(ProgressType.Info, Properties.Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture));

            // Chooses the TCU or ECU success text; both branches send a Complete report with a
            // message box, then the invariant text on its own.
            if (Protocol.Ecu.IsTCU)
            {
                OnProgress(ProgressType.Complete, Properties.Resources.TcuSuccessfulWrite, Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture), showMessageBox: true);
                OnProgress(ProgressType.Complete, Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
            else
            {
                OnProgress(ProgressType.Complete, Properties.Resources.EcuSuccessfulWrite, Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture), showMessageBox: true);
                OnProgress(ProgressType.Complete, Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
        }


        /// <summary>
        /// With defaultLocale true the invariant resource is used; in both cases the tune file path
        /// fills the format.
        /// </summary>
        protected override string GetOperationNameLocalized(bool defaultLocale = false)
            => defaultLocale
                ? string.Format(Properties.Resources.ResourceManager.GetString("WritingIntoTheEcu", CultureInfo.InvariantCulture), this.tuneFilePath)
                : string.Format(Properties.Resources.WritingIntoTheEcu, this.tuneFilePath);
    }
}
