using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Properties;

namespace Britetec.Operations
{
    /// <summary>
    /// The background worker for writing the original file to the ECU from the server.
    /// </summary>
    public sealed class WriteServerFileOperationWorker : AbstractWriteOperationWorker
    {
        /// <summary>
        /// The original ECU ID to write.
        /// </summary>
        private readonly string _ecuId;

        /// <summary>
        /// The ECU file name.
        /// </summary>
        private readonly string _fileName;

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteServerFileOperationWorker"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="dispatcher">The dispatcher object.</param>
        /// <param name="protocol">The active protocol info.</param>
        /// <param name="ecuId">The ecu id.</param>
        /// <param name="fileName">The file name.</param>
        public WriteServerFileOperationWorker(MwProxy engine, Dispatcher dispatcher, ATProtocol protocol, string ecuId, string fileName)
            : base(engine, dispatcher, StringEncryption.Decrypt("BlpDD9EUyyFc5y+8Ah5XdQ=="), protocol)
        {
            // Neither value is checked; a null fileName makes DoWork throw at ToLower after the
            // ECU id parameter is already added.
            _ecuId = ecuId;
            _fileName = fileName;
        }

        /// <inheritdoc />
        protected override void DoWork (object sender, DoWorkEventArgs e)
        {
            // The ECU id is passed as given and only the file name is lower-cased. The key and the
            // base argument match the stock-file worker's.
            AddParameter(StringEncryption.Decrypt("2qZx+C6it7tdAFQkFkbGSA=="), _ecuId);
            AddParameter(StringEncryption.Decrypt("azzpqp2xph0UX9UWc3+edQ=="), _fileName.ToLower(CultureInfo.InvariantCulture));
            // Success is reported only if PerformReboot returns.
            PerformReboot();
            WriteLogAndUpdateUi(string.Format(Resources.EcuFlashingStatus, Resources.Done), string.Format(Resources.EcuFlashingStatus, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));

            //Success notification
            if (Protocol.Ecu.IsTCU)
            {
                // TCUs get their own success text. Both branches then send SuccessfulWrite a
                // second time with no localized part.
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
        protected override string GetStartString (bool isBegin = false)
        {
            // isBegin selects the invariant-culture StartWriteRawData text; otherwise the
            // localized text is used. Both show the file name in its original case.
            if (isBegin)
            {
                return string.Format(Resources.ResourceManager.GetString("StartWriteRawData", CultureInfo.InvariantCulture),
                    _fileName);
            }

            return string.Format(Resources.WritingIntoTheEcu, _fileName);
        }
    }
}
