/*
 * Runs one ECU operation as a background worker on top of AbstractOperationWorker. HandleDoWork
 * subscribes to the interface's progress and message events, prints the operation header, resets
 * the interface's memory slots and calls OnDoWork; a subclass can then call ExecuteEcuOperation,
 * which hands the protocol, the operation name and the collected script parameters to the
 * interface. While the script runs, it calls back HandleUserMessageScript and
 * HandleUserChallengeScript, which open the download window, message boxes or a challenge dialog
 * through the UI dispatcher. HandleRunWorkerCompleted then classifies any error, writes it to the
 * progress log, sends the operation log as numbered telemetry chunks and unsubscribes the events.
 * The download window field and the finished flag are shared between the worker thread and the UI
 * thread and are guarded by two static locks.
 */
using Britetec.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Tools;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using static Britetec.Hardware.ServerManager;
using static Britetec.Hardware.BritetecInterface;
using System.Collections.Concurrent;
using Britetec.Properties;
using NLog;
using static Britetec.Hardware.Scripts.ScriptExecutor;

namespace Britetec.Operations
{
    /// <summary>
    /// Subclasses supply OnDoWork and may override GetHeaderText, GetDefaultFileTemplate,
    /// GetfileName and HandleInterfaceMessage. HandleRunWorkerCompleted is sealed, so completion
    /// reporting and telemetry are the same for every subclass.
    /// </summary>
    public abstract class AbstractEcuOperationWorker : AbstractOperationWorker
    {
        /// <summary>
        /// Raised first in HandleRunWorkerCompleted, before IsOperationFinished is set and before
        /// any error is reported. Handlers are added and removed through the two lock-free methods
        /// below.
        /// </summary>
        public event RunWorkerCompletedEventHandler OnOperationWorkerCompleted = null;

        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        private static readonly string SEPARATOR = Environment.NewLine + "-------------------------------------" + Environment.NewLine;

        /// <summary>
        /// Line break between the lines of the header the write operations print.
        /// </summary>
        protected static readonly string NEW_LINE = Environment.NewLine;

        /// <summary>
        /// Put before each message of a failed download; empty, as the other copy of the read
        /// worker puts nothing there.
        /// </summary>
        protected static readonly string TextTitleDownloadFail = string.Empty;
        /// <summary>
        /// Static, so it is shared by every worker in the process. It is held while the message box
        /// delegate runs, so another worker's script callback waits until that box returns.
        /// </summary>
        private static readonly object LOCKOBJ = new object();
        /// <summary>
        /// Guards the writes of IsOperationFinished: it is set to true at completion and back to
        /// false at the start of ExecuteEcuOperation.
        /// </summary>
        private static readonly object LOCKOBJ_OPERATION_COMPLETED = new object();

        /// <summary>
        /// Built on first read and then cached. GetHeaderText also fills OperationName and
        /// OperationTarget as a side effect, so the cached text does not follow later changes to
        /// the name or the protocol.
        /// </summary>
        private string HeaderText
        {
            get
            {
                if (this.headerText == null)
                {
                    this.headerText = this.GetHeaderText(false);
                }

                return this.headerText;
            }
        }

        /// <summary>
        /// Cached English header that FormatOpLogToSend puts at the top of the telemetry log; the
        /// operation name in it comes from OperationNameEN.
        /// </summary>
        private string HeaderTextInvariantCulture
        {
            get
            {
                if (this.headerTextInvariantCulture == null)
                {
                    this.headerTextInvariantCulture = this.GetHeaderText(true);
                }

                return this.headerTextInvariantCulture;
            }
        }

        /// <summary>
        /// Passed as-is to the interface by ExecuteEcuOperation. The constructor adds five entries
        /// and ExecuteEcuOperation adds three more; entries are appended by name without any check
        /// for an existing one.
        /// </summary>
        protected List<ATScriptParameter> Parameters = new List<ATScriptParameter>();

        /// <summary>
        /// Never null once constructed, because the constructor throws on a null protocol.
        /// </summary>
        protected ATProtocol Protocol { get; private set; }

        /// <summary>
        /// When true, a ScriptVrMissingException at completion is reported without opening
        /// NoVRAvailableDialog.
        /// </summary>
        protected bool IsBackToStockContext { get; set; }

        public string OperationName { get; set; }

        public string OperationNameEN { get; set; }

        public string OperationTarget { get; set; }

        /// <summary>
        /// Set to true by the constructor. It controls both the on-screen header in HandleDoWork
        /// and the header block at the start of the telemetry log.
        /// </summary>
        public bool PrintOperationHeader { get; set; }

        /// <summary>
        /// This flag and the two below become the 1/0 parameters isEcuIdentifiable, isEcuReadable
        /// and isEcuWritable only when ExecuteEcuOperation runs, so they must be set before it is
        /// called.
        /// </summary>
        public bool EcuIsIdentifiable { get; set; }

        public bool EcuIsReadable { get; set; }

        public bool EcuIsWritable { get; set; }

        /// <summary>
        /// Created in HandleDoWork if still null. PrintNetworkUsage and the completion telemetry
        /// read its NetworkUsage value.
        /// </summary>
        public NetworkUsageCounter NetworkUsage { get; set; }

        /// <summary>
        /// Lock-free add. The loop reads the current delegate, builds the combined one, and
        /// CompareExchange stores it only if the field still holds the value that was read. If two
        /// threads add at once, the loser sees o != _assumed and retries, combining with the
        /// winner's result so that neither handler is lost.
        /// </summary>
        public void AddOperationCompletedHandler(RunWorkerCompletedEventHandler handler)
        {
            RunWorkerCompletedEventHandler _assumed;
            var o = this.OnOperationWorkerCompleted;
            do
            {
                _assumed = o;
                var combinedEventHandlers = (RunWorkerCompletedEventHandler) Delegate.Combine(_assumed,
                    handler);
                o = Interlocked.CompareExchange(ref this.OnOperationWorkerCompleted, combinedEventHandlers, _assumed);
            } while (o != _assumed);
        }

        /// <summary>
        /// Same retry loop as the add method, but with Delegate.Remove. Removing a handler that is
        /// not in the list leaves the list unchanged and still ends the loop.
        /// </summary>
        public void RemoveOperationCompletedHandler(RunWorkerCompletedEventHandler handler)
        {
            RunWorkerCompletedEventHandler _assumed;
            var o = this.OnOperationWorkerCompleted;
            do
            {
                _assumed = o;
                var combinedEventHandlers =
                    (RunWorkerCompletedEventHandler) Delegate.Remove(_assumed, handler);
                o = Interlocked.CompareExchange(ref this.OnOperationWorkerCompleted, combinedEventHandlers, _assumed);
            } while (o != _assumed);
        }

        /// <summary>
        /// Use this method to try to close the download message box
        /// </summary>
        public void TryCloseDownloadMessageBox()
        {
            // Closes the window on the caller's thread and leaves dmbw set. The HideMsgHw path
            // instead closes through the dispatcher and clears the field.
            if (dmbw != null)
            {
                this.dmbw.Close();
            }
        }

        /// <summary>
        /// Null means that no download window is open. The field is set and cleared in
        /// HandleUserMessageScript under LOCKOBJ, and it is closed at completion and in the finally
        /// block of HandleDoWork.
        /// </summary>
        public ATMessageBoxDownloadWindow dmbw;
        /// <summary>
        /// While true, DisplayMsgHw and UpdateMsgHw requests do not open a download window, so
        /// script messages that arrive after completion cannot reopen one.
        /// </summary>
        private bool IsOperationFinished = false;
        private string headerText;
        private string headerTextInvariantCulture;

        public AbstractEcuOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, string operation, ATProtocol protocol) :
            base(mwProxy, dispatcher, operation)
        {
            // The protocol and the operation name are both required. Every parameter and header
            // built later dereferences Protocol's Method, Ecu, Brand, Model and Engine.
            this.Protocol = protocol ?? throw new ArgumentNullException("Null protocol when creating operation worker");

            this.OperationNameEN = operation ?? throw new ArgumentNullException("Null ops name when creating operation worker");
            this.PrintOperationHeader = true;

            this.IsBackToStockContext = false;

            // DefaultThreadCurrentCulture is used when it is set process-wide, and the current
            // culture otherwise. For example, "de-DE" splits to "de". The invariant culture has an
            // empty Name, which leads to the "en" fallback.
            var _currentThreadCulture = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
            var languageISOCode = _currentThreadCulture.Name.Split('-').First();
            if (string.IsNullOrEmpty(languageISOCode))
            {
                LOGGER.Warn("Failed to get ISO language code");
                languageISOCode = "en"; // fallback to English
            }

            if (LOGGER.IsDebugEnabled)
            {
                LOGGER.Debug("current culture: '{0}'. Language code: '{1}'", _currentThreadCulture, languageISOCode);
            }

            // Names are lower-cased, and isMaster and isTCU are passed as the strings "true" and
            // "false", unlike the 1/0 integers that ExecuteEcuOperation adds.
            this.AddParameter("ProtocolName", this.Protocol.Method.Name.ToLower());
            this.AddParameter("operationName", operation.ToLower());
            this.AddParameter("isMaster", mwProxy.IsMaster ? "true" : "false");
            this.AddParameter("isTCU", this.Protocol.Ecu.IsTCU ? "true" : "false");
            this.AddParameter("language", languageISOCode);
        }

        /// <summary>
        /// Subscribed to the interface's MessageEvent in HandleDoWork and removed at completion.
        /// The same text is passed as both the localized and the English message.
        /// </summary>
        protected virtual void HandleInterfaceMessage(ProgressType progressType, string message)
        {
            this.AddMsgToLog(progressType, message);
            this.UpdateProgress(progressType, message, message, true);
        }

        protected virtual string GetHeaderText(bool invariantCulture)
        {
            // The UI culture picks the displayed name; the invariant culture picks the English
            // name used for telemetry.
            CultureInfo culture = CultureInfo.InvariantCulture;
            if (!invariantCulture)
            {
                culture = CultureInfo.CurrentUICulture;
            }

            // The constructor sets OperationNameEN to the operation, so the invariant path only
            // falls back here if that name was later cleared. The name is looked up first from the
            // protocol method, then from the resource strings keyed by operation, and finally the
            // raw operation key is used.
            if ((!invariantCulture && string.IsNullOrEmpty(this.OperationName)) || (invariantCulture && string.IsNullOrEmpty(this.OperationNameEN)))
            {
                string operation0;
                operation0 = this.Protocol.Method.GetOperationName(this.Operation);
                if ((!invariantCulture && string.IsNullOrEmpty(operation0)) || (invariantCulture && string.IsNullOrEmpty(this.OperationNameEN)))
                {
                    switch (this.Operation)
                    {
                        case "read":
                            operation0 = Properties.Resources.ResourceManager.GetString("ReadOperationName", culture);
                            break;
                        case "write":
                            operation0 = Properties.Resources.ResourceManager.GetString("WriteOperationName", culture);
                            break;
                        case "checkpsn":
                            operation0 = Properties.Resources.ResourceManager.GetString("CheckPSNOperationName", culture);
                            break;
                        case "resetpsn":
                            operation0 = Properties.Resources.ResourceManager.GetString("ResetPSNOperationName", culture);
                            break;
                        case "backuppsn":
                            operation0 = Properties.Resources.ResourceManager.GetString("BackupPSNOperationName", culture);
                            break;
                        case "restorepsn":
                            operation0 = Properties.Resources.ResourceManager.GetString("RestorePSNOperationName", culture);
                            break;
                        default:
                            operation0 = this.Operation;
                            break;
                    }
                }

                // The resolved name is stored back, so later calls skip the lookup.
                if (!invariantCulture)
                    this.OperationName = operation0; 
                else 
                    this.OperationNameEN = operation0;
            }

            String operationName = this.OperationName;
            if (invariantCulture)
                operationName = OperationNameEN;

            // Example with a version: brand B, model M, engine E, version V, year Y, ECU C, MCU U
            // and name Read give the target "B M (E) V [Y], C" and the header "B M (E) V [Y], C
            // (U) Read: ".
            if (this.Protocol.Model.HasVersion)
            {
                this.OperationTarget = string.Format(@"{0} {1} ({2}) {3} [{4}], {5}", 
                    this.Protocol.Brand.Name, 
                    this.Protocol.Model.Name, 
                    this.Protocol.Engine.Fullname,
                    this.Protocol.Model.Version, 
                    this.Protocol.Model.YearStart, 
                    this.Protocol.Ecu.Fullname);

                return string.Format(@"{0} {1} ({2}) {3} [{4}], {5} ({6}) {7}: ", 
                    this.Protocol.Brand.Name, 
                    this.Protocol.Model.Name,
                    this.Protocol.Engine.Fullname, 
                    this.Protocol.Model.Version, 
                    this.Protocol.Model.YearStart, 
                    this.Protocol.Ecu.Fullname, 
                    this.Protocol.Method.Mcu, 
                    operationName);
            }

            // Without a model version, the same values give the target "B M (E) [Y], C" and the
            // header "B M (E) [Y], C (U) Read: ".
            this.OperationTarget = string.Format("{0} {1} ({2}) [{3}], {4}", 
                this.Protocol.Brand.Name, 
                this.Protocol.Model.Name        , 
                this.Protocol.Engine.Fullname, 
                this.Protocol.Model.YearStart, 
                this.Protocol.Ecu.Fullname);

            return string.Format("{0} {1} ({2}) [{3}], {4} ({5}) {6}: ", 
                this.Protocol.Brand.Name,
                this.Protocol.Model.Name,
                this.Protocol.Engine.Fullname,  
                this.Protocol.Model.YearStart, 
                this.Protocol.Ecu.Fullname, 
                this.Protocol.Method.Mcu, 
                operationName);
        }

        /// <summary>
        /// Handles the different messages that can be received from the MW and the related timeouts by displaying windows or send events to the MW
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="messageType">message type</param>
        /// <param name="buttons">buttons</param>
        /// <param name="timeoutMs">timeout in millisecond</param>
        /// <param name="requestType">request type</param>
        /// <returns>ScriptExecutor.UserFeedbackResult</returns>
        protected ScriptExecutor.UserFeedbackResult HandleUserMessageScript(string message, ScriptExecutor.UserFeedbackType messageType, ScriptExecutor.UserFeedbackButton buttons, int timeoutMs, ServerRequestType requestType)
        {
            MessageBoxDelegate messageboxDel = null;
            MessageBoxButton mBoxButtons;
            ScriptExecutor.UserFeedbackResult serverResponse;

            // The delegate wraps ATMessageBoxDownloadWindow.Spawn. The window's result handler,
            // HandleUserMessageEventWindow, cancels the whole operation.
            var downloadMessageBoxDelegate = new DownloadMessageBoxDelegate(ATMessageBoxDownloadWindow.Spawn);

            MessageBoxResult? msgRes = null;

            // 'lock' is used because we can have multiple DownloadWorker at the same time
            // e.g. with multi injectors/TCU
            lock (LOCKOBJ)
            {
                switch (requestType)
                {
                    case ServerRequestType.DisplayMsgHw:

                        // A window opens only if none is open yet, no cancellation is pending and
                        // the worker has not completed. A repeated display request while a window
                        // is open does nothing.
                        if (this.dmbw == null && !this.CancellationPending && !this.IsOperationFinished)
                        {
                            ATMessageBoxDownloadWindow.Sound();
                            this.dmbw = downloadMessageBoxDelegate(this.UIDispatcher, this.HandleUserMessageEventWindow, this.Protocol, this.MiddleWareProxy, this.Operation);
                            // The window shows the question's text, as it shows an update's.
                            if (this.dmbw != null)
                            {
                                this.dmbw.Message = message;
                                this.dmbw.Updated = true;
                            }
                        }

                        break;
                    case ServerRequestType.UpdateMsgHw:

                        // An open window just receives the new text. Otherwise a window is opened
                        // only when the request's timeout exceeds
                        // DISPLAY_DL_SERVER_WINDOW_TIMEOUT, and that new window is not given this
                        // message.
                        if (this.dmbw != null)
                        {
                            this.dmbw.Message = message;
                            this.dmbw.Updated = true;
                        }
                        else if (timeoutMs > ServerManager.DISPLAY_DL_SERVER_WINDOW_TIMEOUT && !this.CancellationPending && !this.IsOperationFinished)
                        {
                            this.dmbw = downloadMessageBoxDelegate(this.UIDispatcher, this.HandleUserMessageEventWindow, this.Protocol, this.MiddleWareProxy, this.Operation);
                        }

                        break;
                    case ServerRequestType.HideMsgHw:

                        // The sound is muted even when no window is open. Closing and clearing the
                        // field both happen on the UI dispatcher.
                        ATMessageBoxDownloadWindow.Mute();

                        if (this.dmbw != null)
                        {
                            Action closeDownloadMessageBoxAction = delegate
                            {
                                this.dmbw.Close();
                                this.dmbw = null;
                            };

                            ATTools.InvokeOnDispatcher(this.UIDispatcher, closeDownloadMessageBoxAction as System.Action);
                        }

                        break;
                    case ServerRequestType.Telemetry:
                        // Forwards the script's text as asynchronous telemetry. No dialog is
                        // shown, so NONE is returned.
                        this.MiddleWareProxy.SendTelemetryAsync(this.Protocol, this.Operation, message, null, null, true);
                        break;
                    case ServerRequestType.UnexpectedError:
                    case ServerRequestType.Message:
                        // IMPORTANT and WARNING both give a warning box. A type outside this list
                        // leaves the delegate null, no box is shown, msgRes stays null and NONE is
                        // returned.
                        switch (messageType)
                        {
                            case ScriptExecutor.UserFeedbackType.IMPORTANT:
                                messageboxDel = ATMessageBox.ShowWarning;
                                break;
                            case ScriptExecutor.UserFeedbackType.INFO:
                            case ScriptExecutor.UserFeedbackType.UNKNOWN:
                                messageboxDel = ATMessageBox.ShowInformation;
                                break;
                            case ScriptExecutor.UserFeedbackType.WARNING:
                                messageboxDel = ATMessageBox.ShowWarning;
                                break;
                            case ScriptExecutor.UserFeedbackType.ERROR:
                                messageboxDel = ATMessageBox.ShowError;
                                break;
                            default:
                                messageboxDel = null;
                                break;
                        }

                        // Any unlisted button set falls back to a single OK button.
                        switch (buttons)
                        {
                            case ScriptExecutor.UserFeedbackButton.LEFT:
                                mBoxButtons = MessageBoxButton.OK;
                                break;
                            case ScriptExecutor.UserFeedbackButton.LEFT_RIGHT:
                                mBoxButtons = MessageBoxButton.OKCancel;
                                break;
                            case ScriptExecutor.UserFeedbackButton.YES_NO:
                                mBoxButtons = MessageBoxButton.YesNo;
                                break;
                            case ScriptExecutor.UserFeedbackButton.YES_NO_CANCEL:
                                mBoxButtons = MessageBoxButton.YesNoCancel;
                                break;
                            default:
                                mBoxButtons = MessageBoxButton.OK;
                                break;
                        }
                        // The box is shown through the UI dispatcher while LOCKOBJ is still held.
                        // Its result becomes the script's answer.
                        msgRes = messageboxDel?.Invoke(this.UIDispatcher, message, mBoxButtons);

                        break;
                    case ServerRequestType.ResponseFW:
                    case ServerRequestType.ResponseHW:
                    default:
                        messageboxDel = null;
                        break;
                }
            }

            // Every request type except a shown message box ends here with NONE.
            if (!msgRes.HasValue)
            {
                return ScriptExecutor.UserFeedbackResult.NONE;
            }

            // Translates the WPF box result into the script's feedback value. Any other result,
            // such as None, gives NONE.
            switch (msgRes)
            {
                case System.Windows.MessageBoxResult.OK:
                    serverResponse = ScriptExecutor.UserFeedbackResult.LEFT;
                    break;
                case System.Windows.MessageBoxResult.Yes:
                    serverResponse = ScriptExecutor.UserFeedbackResult.RIGHT;
                    break;
                case System.Windows.MessageBoxResult.No:
                    serverResponse = ScriptExecutor.UserFeedbackResult.NO;
                    break;
                case System.Windows.MessageBoxResult.Cancel:
                    serverResponse = ScriptExecutor.UserFeedbackResult.LEFT_RIGHT;
                    break;
                default:
                    serverResponse = ScriptExecutor.UserFeedbackResult.NONE;
                    break;
            }

            return serverResponse;
        }

        protected ScriptExecutor.UserChallengeResult HandleUserChallengeScript(string title, string message, 
            string caption, ScriptExecutor.UserChallengeType typeResponse, ScriptExecutor.UserChallengeButton buttons, 
            int timeoutMs)
        {
            UserChallengeDialog userChallDlg = null;
            var userResponse = (bool?)null;

            // The dialog is created and shown modally on the UI thread through the dispatcher.
            Action createDialogAction = delegate
            {
                userChallDlg = new UserChallengeDialog(title, message, caption);
                userResponse = userChallDlg.ShowDialog();
            };

            ATTools.InvokeOnDispatcher(this.UIDispatcher, createDialogAction as System.Action);

            // The dialog's fields are read after the dispatcher call returns; if the action has
            // not run by then, userChallDlg is still null and the result is NOT_CONFIRMED. A
            // confirmed, non-null response is returned as UTF-8 bytes, for example "AB" becomes {
            // 0x41, 0x42 }.
            if (userChallDlg != null && userChallDlg.IsConfirmed && userChallDlg.EnteredResponse != null)
            {
                var resp = Encoding.UTF8.GetBytes(userChallDlg.EnteredResponse);
                return new ScriptExecutor.UserChallengeResult(ScriptExecutor.UserChallengeStatus.CONFIRMED, resp);
            }

            return new ScriptExecutor.UserChallengeResult(ScriptExecutor.UserChallengeStatus.NOT_CONFIRMED, null);
        }

        /// <summary>
        /// Concrete subclasses can override this method to decorate the header with additional info.
        /// </summary>
        protected virtual string GetDefaultFileTemplate(bool error = false)
        {
            // With this empty default, HandleDoWork skips the sub-header and FormatOpLogToSend
            // adds no extra block. HandleDoWork shows the result of the false call, and telemetry
            // uses the result of the true call.
            return string.Empty;
        }

        protected virtual string GetfileName()
        {
            // File name attached to the sub-header. It is only read when
            // GetDefaultFileTemplate(false) returns text.
            return string.Empty;
        }

        /// <summary>
        /// Called when Backgroundworker has finished
        /// </summary>
        protected sealed override void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.OnOperationWorkerCompleted?.Invoke(sender, e);

            // Once this flag is set, the checks in HandleUserMessageScript stop opening new
            // download windows for late script messages.
            lock (LOCKOBJ_OPERATION_COMPLETED)
            {
                this.IsOperationFinished = true;
            }

            // The timer is paused before the telemetry below reads ElapsedMilliseconds and before
            // any dialog waits for the user.
            this.ElapsedTimePause();

            // Closed without LOCKOBJ: this runs on the UI thread, which another worker holding
            // LOCKOBJ may be waiting on to show its message box.
            if (this.dmbw != null)
            {
                // Closed directly and not cleared; HandleDoWork's finally block has already asked
                // the dispatcher to close it too.
                this.dmbw.Close();
            }

            if (e.Error != null)
            {
                ATMessageBoxDownloadWindow.Mute();

                string formattedMessage = null;
                string formattedMessageEn = null;

                var footerError = true;

                if (e.Error is InterfaceCommandException errorEx)
                {
                    // CMD_STATUS_OPERATION_FAILED leaves formattedMessage null, so the generic
                    // OperationCompletedWithErrors text below is used.
                    if (errorEx.Code != InterfaceCommandException.ErrorCode.CMD_STATUS_OPERATION_FAILED)
                    {
                        formattedMessage = string.Format(Properties.Resources.InterfaceCommandReturnedError, Properties.Resources.InterfaceCommandReturnedError, errorEx.Command, errorEx.Code);
                        
                        formattedMessageEn= string.Format(Properties.Resources.InterfaceCommandReturnedError,
                            Properties.Resources.ResourceManager.GetString("InterfaceCommandReturnedError",
                                CultureInfo.InvariantCulture),
                            errorEx.Command, errorEx.Code);
                        
                        LOGGER.Error("Interface error: '{0}'", formattedMessage);
                    }
                }
                else if (e.Error is InvalidClientIpServerError)
                {
                    // This error is the only one that is also shown in its own message box, titled
                    // NetworkError, in addition to the progress log.
                    formattedMessage = Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication;
                    formattedMessageEn = Properties.Resources.ResourceManager.GetString("InvalidClientIpServerError",
                                             CultureInfo.InvariantCulture) + Environment.NewLine +
                                         Environment.NewLine + Properties.Resources.PleaseRestartApplication;
                    LOGGER.Error("Network error: {0}", formattedMessage);

                    this.ShowMessage(ProgressType.ERROR, formattedMessage, Properties.Resources.NetworkError, true);
                }
                else if (e.Error is InterfaceException)
                {
                    formattedMessage = string.Format(Properties.Resources.InterfaceReturnedError, Properties.Resources.InterfaceReturnedError, e.Error.Message);
                    formattedMessageEn = string.Format(Properties.Resources.InterfaceReturnedError, Properties.Resources.ResourceManager.GetString("InterfaceReturnedError", CultureInfo.InvariantCulture), e.Error.Message);
                    LOGGER.Error("Interface error: '{0}'", formattedMessage);
                }
                else if (e.Error is ScriptVrMissingException)
                {
                    // No message is built. The generic footer text is used and NoVRAvailableDialog
                    // may be opened further down.
                    footerError = false;

                    LOGGER.Info("Back to stock procedure is possible because VR is missing");
                }
                else if (e.Error is ScriptException)
                {
                    // The script's message is logged here, but footerError being false means the
                    // progress line gets the generic OperationCompletedWithErrors text.
                    footerError = false;

                    formattedMessage = e.Error.Message;
                    formattedMessageEn = e.Error.Message;
                    LOGGER.Error("Script error: {0}", formattedMessageEn);
                }
                else if (e.Error is MiddleWareException)
                {
                    formattedMessage = e.Error.Message;
                    formattedMessageEn = e.Error.Message;
                    LOGGER.Error("Middleware error: {0}", formattedMessage);
                }
                else if (e.Error is OperationException)
                {
                    formattedMessage = e.Error.Message;
                    formattedMessageEn = e.Error.Message;
                    LOGGER.Error("Operation error: {0}", formattedMessage);
                }
                else if (e.Error is TimeoutException)
                {
                    formattedMessage = e.Error.Message;
                    formattedMessageEn = e.Error.Message;
                    LOGGER.Error("Timeout error: {0}", formattedMessage);
                }
                else if (e.Error != null)
                {
                    formattedMessage = string.Format(Properties.Resources.UnexpectedException, Properties.Resources.UnexpectedException, e.Error.Message);
                    formattedMessageEn = string.Format(Properties.Resources.UnexpectedException,
                        Properties.Resources.ResourceManager.GetString("UnexpectedException",
                            CultureInfo.InvariantCulture), e.Error.Message);
                    LOGGER.Error("Unexpected error: {0}", formattedMessage);
                }

                // Applies to both the no-footer cases and any branch that left the message null or
                // empty.
                if (!footerError || string.IsNullOrEmpty(formattedMessage))
                {
                    formattedMessage = Properties.Resources.OperationCompletedWithErrors;
                    formattedMessageEn = Properties.Resources.ResourceManager.GetString("OperationCompletedWithErrors",
                                             CultureInfo.InvariantCulture);
                    LOGGER.Error("A problem was encountered while running the operation");
                }
                
                // The log gets the English text; the progress line gets both texts, each prefixed
                // with "- ".
                this.AddMsgToLog(ProgressType.ERROR, formattedMessageEn);
                this.UpdateProgress(ProgressType.ERROR, "- " + formattedMessage, "- " + formattedMessageEn, true);
                
                // FormatOpLogToSend empties OperationLogMsgs, so the log is sent only once. Each
                // chunk is sent with its final argument set to false on error, and to true on
                // cancel and success.
                var formattedDownloadOpMsg = this.FormatOpLogToSend(OperationCompletionStatus.ERROR);
                foreach (var msg in formattedDownloadOpMsg)
                {
                    this.MiddleWareProxy.SendTelemetry(this.Protocol, this.Operation, msg, this.NetworkUsage?.NetworkUsage, this.ElapsedMilliseconds, false);
                }
                    
                // Opened only after the telemetry has been sent, and only outside the
                // back-to-stock context.
                if (e.Error is ScriptVrMissingException && !this.IsBackToStockContext)
                {
                    var ex = e.Error as ScriptVrMissingException;

                    var dlg = new NoVRAvailableDialog(this.Protocol, ex.MissingVrType, ex.MissingVrId, ex.Vin) { MiddlewareProxy = this.MiddleWareProxy };
                    dlg.ShowDialog();
                }
            }
            else if (e.Cancelled)
            {
                LOGGER.Info(e.Error, "Operation cancelled");
                ATMessageBoxDownloadWindow.Mute();

                // Cancellation adds no log line of its own beyond this progress entry, then sends
                // the CANCEL telemetry.
                this.UpdateProgress(ProgressType.ERROR, "- " + Properties.Resources.OperationCancelled, "- " + Properties.Resources.ResourceManager.GetString("OperationCancelled", CultureInfo.InvariantCulture), true);
                
                var formattedDownloadOpMsg = this.FormatOpLogToSend(OperationCompletionStatus.CANCEL);
                foreach (var msg in formattedDownloadOpMsg)
                {
                    this.MiddleWareProxy.SendTelemetry(this.Protocol, this.Operation, msg, this.NetworkUsage?.NetworkUsage, this.ElapsedMilliseconds, true);
                }
            }
            else
            {
                LOGGER.Info("Operation completed successfully");

                // Success only produces the SUCCESS telemetry; no extra progress line is written
                // here.
                var formattedDownloadOpMsg = this.FormatOpLogToSend(OperationCompletionStatus.SUCCESS);
                foreach (var msg in formattedDownloadOpMsg)
                {
                    this.MiddleWareProxy.SendTelemetry(this.Protocol, this.Operation, msg, this.NetworkUsage?.NetworkUsage, this.ElapsedMilliseconds, true);
                }
            }

            // Runs after all three outcomes. The telemetry token is reset so that the next
            // operation starts with a new one.
            this.PrintNetworkUsage();
            this.PrintElapsedTime();

            this.MiddleWareProxy.ServerMgr.ResetTelemetryToken();

            // Clean up event handlers 
            this.MiddleWareProxy.Interface.MessageEvent -= this.HandleInterfaceMessage;
            // Undoes the two subscriptions made at the start of HandleDoWork, so that a later
            // worker's interface events do not reach this one.
            this.MiddleWareProxy.Interface.ProgressEvent -= this.ReportProgress;
        }

        /// <summary>
        /// Called when Backgroundworker starts
        /// </summary>
        protected override void HandleDoWork(object sender, DoWorkEventArgs e)
        {
            // Subscribed before anything else, so progress and messages from the interface during
            // the whole run reach this worker.
            this.MiddleWareProxy.Interface.ProgressEvent += this.ReportProgress;
            this.MiddleWareProxy.Interface.MessageEvent += this.HandleInterfaceMessage;

            if (this.NetworkUsage == null)
            {
                this.NetworkUsage = new NetworkUsageCounter(true);
                if (LOGGER.IsDebugEnabled)
                {
                    LOGGER.Debug("Measure network usage");
                }
            }

            this.ReportProgress(0);

            // The timer starts here and is paused in the finally block below and again at
            // completion.
            this.ElapsedTimeStart();

            if (this.PrintOperationHeader)
            {
                var headerMsg = new ATOperationHeader();
                // Unlike GetHeaderText, this always includes Model.Version, even when HasVersion
                // is false.
                headerMsg.VehicleData = string.Format(@"{0} {1} ({2}) {3} [{4}]", this.Protocol.Brand.Name, this.Protocol.Model.Name, this.Protocol.Engine.Fullname, this.Protocol.Model.Version, this.Protocol.Model.YearStart);
                headerMsg.EcuData = this.Protocol.Ecu.Fullname; 
                headerMsg.McuData = this.Protocol.Method.Mcu;
                headerMsg.Operation = this.Operation;
                this.UpdateProgress(headerMsg);
            }

            // Both variants are fetched, but only the localized one decides whether the sub-header
            // is shown.
            var tmpAdditionalInfoFileName = this.GetDefaultFileTemplate(false);
            var tmpAdditionalInfoFileNameEn = this.GetDefaultFileTemplate(true);
            if (!string.IsNullOrEmpty(tmpAdditionalInfoFileName))
            {
                this.UpdateProgress(new ATOperationHeader() { Message = tmpAdditionalInfoFileName, FileName = this.GetfileName(), IsSubHeader = true });
            }

            this.ReportProgress(-1);

            // Unlocking happens before the memory slots are reset and before the operation itself
            // runs.
            this.MiddleWareProxy.UnlockIfNeeded();

            // Reset of memory slots allow to handle the fact that we are not simply "reading" or "writing" in the interface
            // for operation that require multiple actions on the interface
            this.MiddleWareProxy.Interface.ResetMemorySlots();

            try
            {
                // The subclass's work runs here. Exceptions other than the ones caught below
                // propagate to the completion handler as e.Error.
                this.OnDoWork(sender, e);

                // A script can return normally after the user cancels, so the pending flag is
                // turned into a cancelled result here.
                if (this.CancellationPending)
                {
                    LOGGER.Warn("Operation not fully completed but return gracefully from script with user cancellation");
                    e.Cancel = true;
                }
            }
            catch (ScriptCancelledException)
            {
                LOGGER.Warn("Script cancelled");
                // A cancelled script is swallowed and reported as a cancellation, not as an error.
                e.Cancel = true;
            }
            catch (ScriptVrMissingException ex)
            {
                LOGGER.Warn("VR missing during execution");

                // The cancel flag is set, but the exception is still rethrown, so the completion
                // handler can tell this case apart and offer the VR dialog.
                e.Cancel = true;

                throw;
            }
            catch (ScriptException ex)
            {
                LOGGER.Error(ex, "Script execution error");

                // Only logged here; the text shown to the user is chosen in
                // HandleRunWorkerCompleted.
                throw;
            }
            catch (OperationException ex)
            {
                // Here we handle OperationException and any inherited, UnathorizedAccessException
                // which are those exception that appears when the operation fails with fancy wording item 73
                if (ex.GetBaseException() is UnauthorizedAccessException && CheckInstalledSoftware.CheckInstalledSoftwareAsync("avast"))
                {
                    // The extra hints are added only when the innermost exception is
                    // UnauthorizedAccessException and a specific antivirus product is detected as
                    // installed. The exception is rethrown in either case.
                    this.UpdateProgress(ProgressType.FAILED, "- " + Properties.Resources.AvastDetected, "- Avast antivirus software detected", true);
                    this.UpdateProgress(ProgressType.FAILED, "- " + Properties.Resources.AddAuthorizedApplication, "- Consider add Autotuner.exe application to the Exceptions list file in Avast", true);
                    this.UpdateProgress("Please also consider in Avast temporally: 'Shields > Ransomware shield > uncheck Active Ransomware shield'.", false);
                }
                throw;
            }
            finally
            {
                // Runs on success, cancellation and error alike. The window is closed through the
                // dispatcher because this code runs on the worker thread, and dmbw is not cleared
                // here.
                this.ElapsedTimePause();

                Action closeDownloadMessageBoxAction = delegate
                {
                    this.dmbw?.Close();
                };

                ATTools.InvokeOnDispatcher(this.UIDispatcher, closeDownloadMessageBoxAction as System.Action);
            }
        }

        protected void ExecuteEcuOperation()
        {
            // Re-enables the download window for this run after a previous completion set the
            // flag.
            lock (LOCKOBJ_OPERATION_COMPLETED)
            {
                this.IsOperationFinished = false;
            }

            double voltage;
            uint current;
            bool powerState;
            string voltageSource = this.Protocol?.Method.VoltageSource;

            switch (voltageSource)
            {
                case "obd":
                    // The interface value is scaled by 1/1000, so 12500 becomes 12.5. OBD gives no
                    // current or power state, so both are sent as zero or false.
                    voltage = this.MiddleWareProxy.Interface.GetOBDVoltage() / 1000.0;
                    current = 0;
                    powerState = false;
                    break;
                case "boot":
                    var info = this.MiddleWareProxy.Interface.GetBootVoltage();
                    voltage = info.Voltage / 1000.0;
                    current = info.Current;
                    powerState = info.PowerState;
                    // A boot reading with zero current and under 4.0 is reported as 0, so 3.2 with
                    // current 0 is sent as "0;0;False".
                    if (current == 0 && voltage < 4.0)
                    {
                        voltage = 0;
                    }
                    break;
                default:
                    voltage = 0.0;
                    current = 0;
                    powerState = false;
                    break;
            }

            // Interpolation uses the current culture, so 12.5 may be sent as "12,5". Booleans
            // appear as "True" or "False".
            this.MiddleWareProxy.SendTelemetryAsync(this.Protocol, this.Operation, $"{voltage};{current};{powerState}", null, null, true);

            // Each call appends these three entries again; the Parameters list is never cleared in
            // this class.
            this.AddParameter("isEcuIdentifiable", this.EcuIsIdentifiable ? 1 : 0);
            this.AddParameter("isEcuReadable", this.EcuIsReadable ? 1 : 0);
            this.AddParameter("isEcuWritable", this.EcuIsWritable ? 1 : 0);
            // Passes this worker and the two script callbacks, so message and challenge requests
            // from the script come back to HandleUserMessageScript and HandleUserChallengeScript.
            this.MiddleWareProxy.Interface.ExecuteEcuOperation(this.Protocol, this.Operation, this.Parameters, this,
                this.HandleUserMessageScript, this.HandleUserChallengeScript);
        }

        protected void PrintNetworkUsage()
        {
            // Returns quietly when there is no counter or no measured usage yet, so nothing is
            // printed for that run.
            if (this.NetworkUsage == null || this.NetworkUsage.NetworkUsage == null)
            {
                if (LOGGER.IsDebugEnabled)
                {
                    LOGGER.Debug("Can not print network usage");
                }

                return;
            }

            var txUnit = NetworkUsageCounter.FormatBytesWithUnit(this.NetworkUsage.NetworkUsage.TxBytes);
            var rxUnit = NetworkUsageCounter.FormatBytesWithUnit(this.NetworkUsage.NetworkUsage.RxBytes);

            if (LOGGER.IsDebugEnabled)
            {
                LOGGER.Debug("Network usage {0} / {1}", txUnit, rxUnit);
            }

            // The same sent/received pair is shown with the localized resource string and the
            // English one, each prefixed with "- ".
            this.UpdateProgress(ProgressType.COMPLETED,
                string.Format("- " + Resources.SentReceivedByOperation,
                    txUnit,
                    rxUnit),
                string.Format("- " + Resources.ResourceManager.GetString("SentReceivedByOperation", CultureInfo.InvariantCulture),
                    txUnit,
                    rxUnit),
                true);
        }

        public void AddParameter(ATScriptParameter parameter)
        {
            // Appends in call order; a name already present is added a second time, not replaced.
            this.Parameters.Add(parameter);
        }

        public void AddParameter(string name, int value)
        {
            this.AddParameter(new ATScriptParameter(name, value));
        }

        public void AddParameter(string name, string value)
        {
            this.AddParameter(new ATScriptParameter(name, value));
        }

        private List<string> FormatOpLogToSend(OperationCompletionStatus operationStatus)
        {
            List<string> msgs = new List<string>();
            var msgsb = new StringBuilder();
            string alignedMsg;
            // Each chunk is limited to payloadSize, which is 8 bytes under TELEMETRY_MSG_SIZE,
            // before the "(i/n) " prefix is added at the end; for example "(1/3) " alone is 6
            // bytes.
            int payloadSize = ServerManager.TELEMETRY_MSG_SIZE - 8;

            // Adding header
            switch (operationStatus)
            {
                case OperationCompletionStatus.CANCEL:
                    msgsb.Append(Environment.NewLine + Resources.OperationCancelledByUser + ":" + Environment.NewLine);
                    break;
                case OperationCompletionStatus.SUCCESS:
                    msgsb.Append(Environment.NewLine + "Operation completed successfully");
                    break;
                case OperationCompletionStatus.ERROR:
                    msgsb.Append(Environment.NewLine + Resources.OperationCompletedWithErrors + ":" + Environment.NewLine);
                    break;
                default:
                    break;
            }
            msgsb.Append(Environment.NewLine);
            msgsb.Append(Environment.NewLine);
            if (this.PrintOperationHeader)
            {
                msgsb.Append(this.HeaderTextInvariantCulture);
                msgsb.Append(Environment.NewLine);
                msgsb.Append('=', 40);
            }

            // Each "- " in the template is turned into a line break, so one-line items appear on
            // separate lines.
            var additionalInfo = this.GetDefaultFileTemplate(true);
            if (!string.IsNullOrEmpty(additionalInfo))
            {
                msgsb.Append(Environment.NewLine);
                msgsb.Append(additionalInfo.Replace("- ", Environment.NewLine));
            }

            for (var i = 0; i < this.OperationLogMsgs.Count; i++)
            {
                // Sizes are counted in UTF-8 bytes. If the buffer plus the next line would exceed
                // the payload, the buffer is flushed as a chunk (when it is not blank) and a new
                // one starts.
                if (Encoding.UTF8.GetByteCount(msgsb.ToString()) + Encoding.UTF8.GetByteCount(this.OperationLogMsgs[i]) > payloadSize)
                {
                    if (msgsb.ToString().Trim().Length > 0)
                    {
                        msgs.Add(msgsb.ToString());
                    }
                    msgsb.Clear();
                }
                msgsb.Append(Environment.NewLine);
                alignedMsg = this.OperationLogMsgs[i];
                // A single line larger than the payload is split on its own. For example, with a
                // 100-byte payload, a 250-byte line gives 250 / 100 + 1 = 3 pieces starting at
                // offsets 0, 100 and 200, the last one holding 50.
                if (Encoding.UTF8.GetByteCount(alignedMsg) > payloadSize)
                {
                    LOGGER.Warn(@"Message about to be sent is larger than the max buffer size available: {0} in the currentlog", Encoding.UTF8.GetByteCount(alignedMsg));
                    LOGGER.Warn(@"Split successively message into several parts ex: '{0}' parts", Encoding.UTF8.GetByteCount(alignedMsg) / payloadSize + 1);

                    for (int j = 0; j < Encoding.UTF8.GetByteCount(alignedMsg) / payloadSize + 1; j++)
                    {
                        var start = j * payloadSize;
                        // Stops when the start offset is past the end of the string, which can
                        // happen when the byte count exceeds the character count.
                        if (start > alignedMsg.Length)
                        {
                            break;
                        }
                        var step = payloadSize < alignedMsg.Length - start ? payloadSize : alignedMsg.Length - start;

                        msgs.Add(alignedMsg.Substring(start, step));
                    }
                    // The buffer, which holds only the line break just appended, is dropped, so
                    // the next line starts a new chunk.
                    msgsb.Clear();
                }
                else
                {
                    msgsb.Append(alignedMsg);
                }
            }
            // Whatever is left after the last line becomes the final chunk, unless it is blank.
            if (msgsb.ToString().Trim().Length > 0)
            {
                msgs.Add(msgsb.ToString());
            }
            msgsb.Clear();
            
            // splitting msg with index to tell where the parsing should done
            var msgsCount = msgs.Count;
            // With three chunks, the prefixes are "(1/3) ", "(2/3) " and "(3/3) ", so the receiver
            // can put the pieces back in order.
            for (int i = 0; i < msgsCount; i++)
            {
                msgs[i] = $@"({i + 1}/{msgsCount}) {msgs[i]}";
            }
            // The log is emptied, so a second call returns only a header chunk.
            this.OperationLogMsgs.Clear();

            return msgs;
        }

        private void HandleUserMessageEventWindow(bool userResponse)
        {
            // Called when the user closes the download window. The response value is not used; the
            // operation is always cancelled.
            this.UpdateProgress(ProgressType.FAILED, "- " + Properties.Resources.OperationCancelledByUser,
                "- User Cancellation", true);

            // CancelAsync sets CancellationPending, which stops HandleUserMessageScript from
            // opening new windows and makes HandleDoWork report a cancellation.
            this.CancelAsync();

            // A failure to reach the script executor is only logged; the server request is
            // cancelled anyway.
            if (!this.MiddleWareProxy.Interface.CancelScript())
            {
                LOGGER.Error("Problem trying to send cancel to the script executor. Closing window");
            }

            this.MiddleWareProxy.ServerMgr.CancelServerRequestHwAsync();
        }
        
        /// <summary>
        /// Matches ATMessageBoxDownloadWindow.Spawn, as used in HandleUserMessageScript.
        /// </summary>
        private delegate ATMessageBoxDownloadWindow DownloadMessageBoxDelegate(Dispatcher dispatcher,
            ATMessageBoxDownloadWindow.ATMessageBoxWindowResultEventHandler handler, ATProtocol protocol, MwProxy middlewareProxy, string operation);

        /// <summary>
        /// Matches ATMessageBox.ShowWarning, ShowInformation and ShowError, which
        /// HandleUserMessageScript picks from the message type.
        /// </summary>
        private delegate MessageBoxResult MessageBoxDelegate(Dispatcher dispatcher, string message, MessageBoxButton mBoxButtons);
    }
}
