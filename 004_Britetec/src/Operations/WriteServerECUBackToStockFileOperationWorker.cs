/*
 * Runs a write whose content is chosen by identifiers rather than by local data, as a background
 * job on the shared write worker base. The constructor takes a trained file id and a three-element
 * array of model, ECU number and key. DoWork passes these to AddParameter, lowercasing all but the
 * id, then calls PerformReboot and reports a TCU or ECU success. GetStartString builds the start
 * or progress text from the same three values, so both methods depend on the array having been
 * split in the constructor.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Properties;

namespace Britetec.Operations
{
    /// <summary>
    /// The background worker for writing the original file to the ECU from server.
    /// </summary>
    internal sealed class WriteServerECUBackToStockFileOperationWorker : AbstractWriteOperationWorker
    {
        /// <summary>
        /// The NLog logger instance.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The key of the write operation.
        /// </summary>
        private readonly string _key;
        /// <summary>
        /// The trained file id
        /// </summary>
        private readonly string _trainedFileId;
        /// <summary>
        /// The ECU model
        /// </summary>
        private readonly string _model;
        /// <summary>
        /// The ECU number
        /// </summary>
        private readonly string _ecuNumber;

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteServerECUBackToStockFileOperationWorker"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="dispatcher">The dispatcher object.</param>
        /// <param name="protocol">The active protocol info.</param>
        /// <param name="trainedFileId">The file id of the trained file.</param>
        /// <param name="selectedEcuOriInfo">The EcuOri Info.</param>
        public WriteServerECUBackToStockFileOperationWorker(MwProxy engine, Dispatcher dispatcher, ATProtocol protocol,
            string trainedFileId, string[] selectedEcuOriInfo)
            : base(engine, dispatcher, StringEncryption.Decrypt("BlpDD9EUyyFc5y+8Ah5XdQ=="), protocol)
        {
            // The id is kept as given, while the other three values are lowercased only when they
            // are sent in DoWork.
            _trainedFileId = trainedFileId;
            // The array is accepted only with exactly three entries; a null array or any other
            // length leaves model, ECU number and key null and only logs an error.
            if (selectedEcuOriInfo != null && selectedEcuOriInfo.Length == 3)
            {
                // Position matters: index 0 is the model, 1 the ECU number and 2 the key.
                _model = selectedEcuOriInfo[0];
                _ecuNumber = selectedEcuOriInfo[1];
                _key = selectedEcuOriInfo[2];
            }
            else
            {
                logger.Error(StringEncryption.Decrypt("HbjmapPM5NaAHyFlG1QUdOlJr/7Hgm8v8HlbOcc0CDDOSaHjG+TeH7bT1vFyOOL9"));
            }
        }

        /// <inheritdoc />
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // All parameters are added before PerformReboot is called, in the order id, model, ECU
            // number, key.
            AddParameter(StringEncryption.Decrypt("2qZx+C6it7tdAFQkFkbGSA=="), _trainedFileId);
            // Invariant lowercasing keeps the sent values independent of the user's culture, for
            // example of the Turkish dotted and dotless i.
            AddParameter(StringEncryption.Decrypt("9JnDTc2G1F7fnxM4JIzFWF3WtNG3nIvFpNZQ1mwANR8="),
                _model.ToLower(CultureInfo.InvariantCulture));
            AddParameter(StringEncryption.Decrypt("4ycMypO0OhNRzqRnRDCuUw=="),
                _ecuNumber.ToLower(CultureInfo.InvariantCulture));
            AddParameter(StringEncryption.Decrypt("2RwD3DixToc7l0Q/mIGYZw=="), _key.ToLower(CultureInfo.InvariantCulture));
            PerformReboot();
            WriteLogAndUpdateUi(string.Format(Resources.EcuFlashingStatus, Resources.Done), string.Format(Resources.EcuFlashingStatus, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));

            //Success notification
            if (Protocol.Ecu.IsTCU)
            {
                // The TCU flag only chooses the first result text; the invariant text is the same
                // in both branches.
                OnProgressChanged(
                    new ProgressChangedInfo(ProgressType.RESULT, Resources.TcuSuccessfulWrite,
                        Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
                OnProgressChanged(new ProgressChangedInfo(ProgressType.RESULT,
                    Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
            }
            else
            {
                OnProgressChanged(
                    new ProgressChangedInfo(ProgressType.RESULT, Resources.EcuSuccessfulWrite,
                        Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
                OnProgressChanged(new ProgressChangedInfo(ProgressType.RESULT,
                    Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
            }
        }

        /// <inheritdoc />
        protected override string GetStartString(bool isBegin = false)
        {
            // Both texts show the same three values joined by the same separator; isBegin only
            // picks the resource, StartWriteRawData for the beginning and WritingIntoTheEcu
            // otherwise.
            if (isBegin)
            {
                return string.Format(Resources.ResourceManager.GetString("StartWriteRawData", CultureInfo.InvariantCulture),
                    _model + StringEncryption.Decrypt("F/uKeL0hOBrfagHIQ3AWsA==") + _ecuNumber + StringEncryption.Decrypt("F/uKeL0hOBrfagHIQ3AWsA==") + _key);
            }

            // This text uses the resource property for the current culture, whereas the begin text
            // is looked up with the invariant culture.
            return string.Format(Resources.WritingIntoTheEcu,
                _model + StringEncryption.Decrypt("F/uKeL0hOBrfagHIQ3AWsA==") + _ecuNumber + StringEncryption.Decrypt("F/uKeL0hOBrfagHIQ3AWsA==") + _key);
        }
    }
}
