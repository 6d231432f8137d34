/*
 * Runs the flashing of the original file as a background job on the shared write worker base. Its
 * DoWork ignores the worker argument and makes no WriteData call. The only step between its start
 * and completion messages is PerformReboot, after which it reports a TCU or ECU success result.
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
    /// The background worker for writing the original file to the ECU.
    /// </summary>
    public sealed class WriteOriginalOperationWorker : AbstractWriteOperationWorker
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WriteOriginalOperationWorker"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="dispatcher">The dispatcher object.</param>
        /// <param name="protocol">The active protocol info.</param>
        public WriteOriginalOperationWorker(MwProxy engine, Dispatcher dispatcher, ATProtocol protocol)
            : base(engine, dispatcher, StringEncryption.Decrypt("gB7wrDAO4D0oIBp5ICtHlA=="), protocol)
        {
        }

        /// <inheritdoc />
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Logs the start with the localized and invariant texts, then repeats the invariant
            // text as a LOG progress event.
            WriteLogAndUpdateUi(Resources.FlashingOriginalFile, Resources.ResourceManager.GetString("FlashingOriginalFile", CultureInfo.InvariantCulture));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("FlashingOriginalFile", CultureInfo.InvariantCulture)));
            // Unlike the tuned write, no upload precedes this call and no progress percentages are
            // reported.
            PerformReboot();
            WriteLogAndUpdateUi(string.Format(Resources.EcuFlashingStatus, Resources.Done), string.Format(Resources.EcuFlashingStatus, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));

            //Success notification
            if (Protocol.Ecu.IsTCU)
            {
                // Success is reported only if PerformReboot returned without throwing; TCUs get
                // their own first message, while the invariant text is shared.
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
    }
}
