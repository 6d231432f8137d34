/*
 * Runs an ECU operation as a script on the interface through MiddleWareProxy and turns its outcome
 * into progress output, dialogs and telemetry. The constructor and ExecuteEcuOperation fill
 * scriptParameters, which ExecuteEcuOperation hands to the interface along with OnUserFeedback and
 * OnUserChallenge as callbacks. The work method subscribes to the interface's progress and message
 * events, prints the headers, prepares the interface and then calls __n388838e9fea730b23abf5ce0.
 * The completion method classifies the outcome, sends chunked telemetry built from
 * OperationLogMsgs, and unsubscribes those events. The feedback callback, the completion method
 * and the work method's finally block all act on DownloadWindow.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using Britetec.Tools;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Britetec.Operations
{
  public abstract class AbstractEcuOperationWorker : AbstractOperationWorker
  {
    /// <summary>
    /// Set by OnUserFeedback when a DisplayProgress request outlasts the timeout, and nulled on
    /// DisplayClose. The completion method and the work method's finally block close it without
    /// nulling it.
    /// </summary>
    public ATMessageBoxDownloadWindow DownloadWindow;
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private static readonly string Separator = Environment.NewLine + am.st(-495387950) + Environment.NewLine;
    /// <summary>
    /// Static, so it is shared by every worker. Feedback requests from concurrent workers run one
    /// at a time, and any modal message box opened in OnUserFeedback is shown while this lock is
    /// held.
    /// </summary>
    private static readonly object DownloadWindowLock = new object();
    /// <summary>
    /// Static lock used only around writes to isCompleted.
    /// </summary>
    private static readonly object CompletionLock = new object();
    /// <summary>
    /// Cleared at the start of ExecuteEcuOperation and set by the completion method. OnUserFeedback
    /// reads it so that no download window opens once the operation has finished.
    /// </summary>
    private bool isCompleted;
    /// <summary>
    /// Lazy caches filled on first read of HeaderText and HeaderTextInvariantCulture. Later changes
    /// to the operation names do not rebuild them.
    /// </summary>
    private string headerText;
    private string headerTextInvariantCulture;
    private ATProtocol protocol;
    /// <summary>
    /// Handed as a whole to the interface in ExecuteEcuOperation. The constructor adds five entries
    /// and ExecuteEcuOperation appends three more, in that order.
    /// </summary>
    protected List<ATScriptParameter> scriptParameters = new List<ATScriptParameter>();
    private bool isBackToStockContext;
    private string operationName;
    private string operationNameEN;
    private string operationTarget;
    private bool printOperationHeader;
    private bool ecuIsIdentifiable;
    private bool ecuIsReadable;
    private bool ecuIsWritable;
    /// <summary>
    /// If still null when the work method starts, a new counter is created there. A counter
    /// assigned before the run is kept and used for telemetry and the usage report.
    /// </summary>
    private NetworkUsageCounter networkUsage;

    public event RunWorkerCompletedEventHandler OperationCompleted;

    /// <summary>
    /// The first read calls BuildHeaderText, which also assigns OperationName and OperationTarget
    /// as a side effect. Every later read returns the cached string.
    /// </summary>
    private string HeaderText
    {
      get
      {
        if ((this.headerText == null))
          this.headerText = this.BuildHeaderText(false);
        return this.headerText;
      }
    }

    /// <summary>
    /// Read only by BuildTelemetryMessages. Its first read can fill OperationNameEN when that name
    /// is empty.
    /// </summary>
    private string HeaderTextInvariantCulture
    {
      get
      {
        if ((this.headerTextInvariantCulture == null))
          this.headerTextInvariantCulture = this.BuildHeaderText(true);
        return this.headerTextInvariantCulture;
      }
    }

    protected ATProtocol Protocol
    {
      get
      {
        return this.protocol;
      }
      private set
      {
        this.protocol = value;
      }
    }

    protected bool IsBackToStockContext
    {
      get
      {
        return this.isBackToStockContext;
      }
      set
      {
        this.isBackToStockContext = value;
      }
    }

    public string OperationName
    {
      get
      {
        return this.operationName;
      }
      set
      {
        this.operationName = value;
      }
    }

    public string OperationNameEN
    {
      get
      {
        return this.operationNameEN;
      }
      set
      {
        this.operationNameEN = value;
      }
    }

    public string OperationTarget
    {
      get
      {
        return this.operationTarget;
      }
      set
      {
        this.operationTarget = value;
      }
    }

    public bool PrintOperationHeader
    {
      get
      {
        return this.printOperationHeader;
      }
      set
      {
        this.printOperationHeader = value;
      }
    }

    public bool EcuIsIdentifiable
    {
      get
      {
        return this.ecuIsIdentifiable;
      }
      set
      {
        this.ecuIsIdentifiable = value;
      }
    }

    public bool EcuIsReadable
    {
      get
      {
        return this.ecuIsReadable;
      }
      set
      {
        this.ecuIsReadable = value;
      }
    }

    public bool EcuIsWritable
    {
      get
      {
        return this.ecuIsWritable;
      }
      set
      {
        this.ecuIsWritable = value;
      }
    }

    public NetworkUsageCounter NetworkUsage
    {
      get
      {
        return this.networkUsage;
      }
      set
      {
        this.networkUsage = value;
      }
    }

    /// <summary>
    /// Throws ArgumentNullException for a null protocol or operation before the base-class fields
    /// are used further. The display name OperationName starts unset and is filled later from the
    /// header builder.
    /// </summary>
    public AbstractEcuOperationWorker(MwProxy proxy, Dispatcher dispatcher, string operation, ATProtocol protocol)
      : base(proxy, dispatcher, operation)
    {
      this.Protocol = protocol ?? throw new ArgumentNullException(am.st(-495388271));
      this.OperationNameEN = operation ?? throw new ArgumentNullException(am.st(-495388258));
      this.PrintOperationHeader = true;
      this.IsBackToStockContext = false;
      // DefaultThreadCurrentCulture is null unless the application set it, so the current thread's
      // culture is the fallback.
      CultureInfo cultureInfo = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
      // Keeps only the part of the culture name before the first hyphen. For example "de-AT" gives
      // "de". The invariant culture has the name "", which gives an empty string and takes the
      // warning branch below.
      string str = cultureInfo.Name.Split('-').First<string>();
      if (string.IsNullOrEmpty(str))
      {
        AbstractEcuOperationWorker.Logger.Warn(am.st(-495388053));
        str = am.st(-495326200);
      }
      if (AbstractEcuOperationWorker.Logger.IsDebugEnabled)
        AbstractEcuOperationWorker.Logger.Debug(am.st(-495388109), cultureInfo, str);
      // Method name and operation are lowercased. The master and TCU flags are passed as one of
      // two fixed strings rather than as booleans.
      this.AddScriptParameter(am.st(-495353071), this.Protocol.Method.Name.ToLower());
      this.AddScriptParameter(am.st(-495388139), operation.ToLower());
      this.AddScriptParameter(am.st(-495387931), proxy.IsMaster ? am.st(-495354008) : am.st(-495345376));
      this.AddScriptParameter(am.st(-495387909), this.Protocol.Ecu.IsTCU ? am.st(-495387964) : am.st(-495353027));
      this.AddScriptParameter(am.st(-495326145), str);
    }

    private delegate ATMessageBoxDownloadWindow DownloadMessageBoxDelegate(
      Dispatcher dispatcher,
      ATMessageBoxDownloadWindow.ATMessageBoxWindowResultEventHandler resultHandler,
      ATProtocol protocol,
      MwProxy proxy,
      string operation);

    private delegate MessageBoxResult MessageBoxDelegate(Dispatcher dispatcher, string message, MessageBoxButton buttons);

    public void CloseDownloadWindow()
    {
      if (this.DownloadWindow != null)
        this.DownloadWindow.Close();
    }

    /// <summary>
    /// Passes the same text to both dhc overloads. The four-argument form receives message in both
    /// text positions, which other calls here fill with the localized and the invariant text.
    /// </summary>
    protected override void __na820a9415aeb3a17f58a49b1(ProgressType type, string message)
    {
      this.dhc(type, message);
      this.dhc(type, message, message, true);
    }

    /// <summary>
    /// Fills the display name only when it is empty: first from Protocol.Method.GetOperationName,
    /// then from a resource keyed by the operation, and finally from the raw Operation string. The
    /// name is stored back into OperationName or OperationNameEN, so a second call skips the
    /// lookup. OperationTarget is also overwritten on every call.
    /// </summary>
    protected virtual string BuildHeaderText(bool invariantCulture)
    {
      CultureInfo culture = CultureInfo.InvariantCulture;
      if (!invariantCulture)
        culture = CultureInfo.CurrentUICulture;
      // The localized branch tests OperationName and the invariant branch tests OperationNameEN.
      // Since the constructor sets OperationNameEN from operation, the invariant branch is entered
      // only when operation is empty or that name was later cleared.
      if ((!invariantCulture && string.IsNullOrEmpty(this.OperationName) || invariantCulture && string.IsNullOrEmpty(this.OperationNameEN)))
      {
        string str = this.Protocol.Method.GetOperationName(this.Operation);
        // In the invariant case this repeats the outer test, so the name from Protocol.Method is
        // not kept and the resource chain below decides.
        if ((!invariantCulture && string.IsNullOrEmpty(str) || invariantCulture && string.IsNullOrEmpty(this.OperationNameEN)))
        {
          // Seven known operations map to resource strings in the chosen culture. Any other
          // operation falls back to its own identifier.
          if (this.Operation == am.st(-495381594))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495372243), culture);
          else if (this.Operation == am.st(-495370493))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495386648), culture);
          else if (this.Operation == am.st(-495370488))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495378011), culture);
          else if (this.Operation == am.st(-495322477))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495374333), culture);
          else if (this.Operation == am.st(-495322468))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495386635), culture);
          else if (this.Operation == am.st(-495383265))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495383058), culture);
          else if (this.Operation == am.st(-495384791))
            str = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495386665), culture);
          else
            str = this.Operation;
        }
        if (!invariantCulture)
          this.OperationName = str;
        else
          this.OperationNameEN = str;
      }
      string operationName = this.OperationName;
      if (invariantCulture)
        operationName = this.OperationNameEN;
      // Models with a version get format strings that include Model.Version. Both branches set
      // OperationTarget without Method.Mcu and the operation name, and the returned header adds
      // both.
      if (this.Protocol.Model.HasVersion)
      {
        this.OperationTarget = string.Format(am.st(-495387985), this.Protocol.Brand.Name, this.Protocol.Model.Name, this.Protocol.Engine.Fullname, this.Protocol.Model.Version, this.Protocol.Model.YearStart, this.Protocol.Ecu.Fullname);
        return string.Format(am.st(-495388019), this.Protocol.Brand.Name, this.Protocol.Model.Name, this.Protocol.Engine.Fullname, this.Protocol.Model.Version, this.Protocol.Model.YearStart, this.Protocol.Ecu.Fullname, this.Protocol.Method.Mcu, operationName);
      }
      this.OperationTarget = string.Format(am.st(-495387872), this.Protocol.Brand.Name, this.Protocol.Model.Name, this.Protocol.Engine.Fullname, this.Protocol.Model.YearStart, this.Protocol.Ecu.Fullname);
      return string.Format(am.st(-495387902), this.Protocol.Brand.Name, this.Protocol.Model.Name, this.Protocol.Engine.Fullname, this.Protocol.Model.YearStart, this.Protocol.Ecu.Fullname, this.Protocol.Method.Mcu, operationName);
    }

    /// <summary>
    /// Called by the script executor. The shared download-window lock is held for the whole switch,
    /// including any modal box. Only OutputDisplay requests produce a result; every other request
    /// type, and a feedback type with no matching box, returns None.
    /// </summary>
    protected ScriptExecutor.UserFeedbackResult OnUserFeedback(
      string message,
      ScriptExecutor.UserFeedbackType feedbackType,
      ScriptExecutor.UserFeedbackButton buttons,
      int elapsedTime,
      ServerManager.ServerRequestType requestType)
    {
      AbstractEcuOperationWorker.MessageBoxDelegate inlineOperationDelegate = null;
      AbstractEcuOperationWorker.DownloadMessageBoxDelegate messageBoxDelegate = new AbstractEcuOperationWorker.DownloadMessageBoxDelegate(ATMessageBoxDownloadWindow.uu);
      MessageBoxResult? result = null;
      lock (AbstractEcuOperationWorker.DownloadWindowLock)
      {
        switch (requestType)
        {
          case ServerManager.ServerRequestType.Download:
            // A download is only acted on when no window is open and the worker is neither
            // cancelling nor completed.
            if (this.DownloadWindow == null && !this.CancellationPending && !this.isCompleted)
            {
              ATMessageBoxDownloadWindow.ejs();
              break;
            }
            break;
          case ServerManager.ServerRequestType.DisplayProgress:
            // An open window only gets its message refreshed. Otherwise a window opens only once
            // elapsedTime exceeds DISPLAY_DL_SERVER_WINDOW_TIMEOUT, so short downloads show no
            // window.
            if (this.DownloadWindow != null)
            {
              this.DownloadWindow.Message = message;
              this.DownloadWindow.Updated = true;
              break;
            }
            if (elapsedTime > ServerManager.DISPLAY_DL_SERVER_WINDOW_TIMEOUT && !this.CancellationPending && !this.isCompleted)
            {
              this.DownloadWindow = messageBoxDelegate(this.UIDispatcher, new ATMessageBoxDownloadWindow.ATMessageBoxWindowResultEventHandler(this.OnDownloadWindowResult), this.Protocol, this.MiddleWareProxy, this.Operation);
              break;
            }
            break;
          case ServerManager.ServerRequestType.DisplayClose:
            // DownloadWindow is nulled here so that a later DisplayProgress request can open a new
            // window.
            ATMessageBoxDownloadWindow.uv();
            if (this.DownloadWindow != null)
            {
              ATMessageBoxDownloadWindow.uu(this.UIDispatcher);
              this.DownloadWindow = null;
              break;
            }
            break;
          case ServerManager.ServerRequestType.Telemetry:
            // Telemetry is fire-and-forget and never produces a result.
            this.MiddleWareProxy.SendTelemetryAsync(this.Protocol, this.Operation, message, null, null, true);
            break;
          case ServerManager.ServerRequestType.OutputDisplay:
            // Attention, FeedBack/Information, Error and Question each pick a different
            // ATMessageBox function. Any other type leaves the delegate null, so no box is shown
            // and the result is None.
            switch (feedbackType)
            {
              case ScriptExecutor.UserFeedbackType.Attention:
                inlineOperationDelegate = new AbstractEcuOperationWorker.MessageBoxDelegate(ATMessageBox.dye);
                break;
              case ScriptExecutor.UserFeedbackType.FeedBack:
              case ScriptExecutor.UserFeedbackType.Information:
                inlineOperationDelegate = new AbstractEcuOperationWorker.MessageBoxDelegate(ATMessageBox.dyb);
                break;
              case ScriptExecutor.UserFeedbackType.Error:
                inlineOperationDelegate = new AbstractEcuOperationWorker.MessageBoxDelegate(ATMessageBox.dyc);
                break;
              case ScriptExecutor.UserFeedbackType.Question:
                inlineOperationDelegate = new AbstractEcuOperationWorker.MessageBoxDelegate(ATMessageBox.dyd);
                break;
              default:
                inlineOperationDelegate = null;
                break;
            }
            MessageBoxButton button;
            // Unknown button sets fall back to OK.
            switch (buttons)
            {
              case ScriptExecutor.UserFeedbackButton.OK:
                button = MessageBoxButton.OK;
                break;
              case ScriptExecutor.UserFeedbackButton.OKCancel:
                button = MessageBoxButton.OKCancel;
                break;
              case ScriptExecutor.UserFeedbackButton.YesNo:
                button = MessageBoxButton.YesNo;
                break;
              case ScriptExecutor.UserFeedbackButton.YesNoCancel:
                button = MessageBoxButton.YesNoCancel;
                break;
              default:
                button = MessageBoxButton.OK;
                break;
            }
            result = inlineOperationDelegate != null ? inlineOperationDelegate(this.UIDispatcher, message, button) : (MessageBoxResult?) null;
            break;
          case ServerManager.ServerRequestType.ClampStatus:
          case ServerManager.ServerRequestType.BatteryChargerKeepAlive:
          default:
            inlineOperationDelegate = null;
            break;
        }
      }
      // A result of None means no box was shown. MessageBoxResult values other than OK, Yes, No
      // and Cancel also map to None.
      if (!result.HasValue)
        return ScriptExecutor.UserFeedbackResult.None;
      switch (result.Value)
      {
        case MessageBoxResult.OK:
          return ScriptExecutor.UserFeedbackResult.OK;
        case MessageBoxResult.Yes:
          return ScriptExecutor.UserFeedbackResult.Yes;
        case MessageBoxResult.No:
          return ScriptExecutor.UserFeedbackResult.No;
        case MessageBoxResult.Cancel:
          return ScriptExecutor.UserFeedbackResult.Cancel;
        default:
          return ScriptExecutor.UserFeedbackResult.None;
      }
    }

    /// <summary>
    /// Shows UserChallengeDialog through ATTools.eaw on the UI dispatcher and reads the dialog
    /// after that call returns. title, challengeType, buttons and timeout do not reach the result.
    /// </summary>
    protected ScriptExecutor.UserChallengeResult OnUserChallenge(
      string title,
      string message,
      string challenge,
      ScriptExecutor.UserChallengeType challengeType,
      ScriptExecutor.UserChallengeButton buttons,
      int timeout)
    {
      UserChallengeDialog dialog = null;
      ATTools.eaw(this.UIDispatcher, new Action(() =>
      {
        dialog = new UserChallengeDialog(title, message, challenge);
        dialog.ShowDialog();
      }));
      // Cancelled when the dialog was never created, was not confirmed, or has no response. An
      // empty confirmed response still counts as Confirmed, with zero bytes. The response is sent
      // as its UTF-8 bytes.
      return dialog == null || !dialog.IsConfirmed || dialog.EnteredResponse == null ? new ScriptExecutor.UserChallengeResult(ScriptExecutor.UserChallengeStatus.Cancelled, null) : new ScriptExecutor.UserChallengeResult(ScriptExecutor.UserChallengeStatus.Confirmed, Encoding.UTF8.GetBytes(dialog.EnteredResponse));
    }

    /// <summary>
    /// Default is empty, which suppresses the sub-header in the work method and in telemetry.
    /// invariantCulture selects the text used for telemetry.
    /// </summary>
    protected virtual string GetSubHeaderText(bool invariantCulture)
    {
      return string.Empty;
    }

    protected virtual string GetSubHeaderFileName()
    {
      return string.Empty;
    }

    /// <summary>
    /// Declared async but contains no await, so it runs to the end in one pass. OperationCompleted
    /// subscribers run before isCompleted is set and before the download window closes.
    /// </summary>
    protected sealed override async void __nc211296dade543e4ee72ce5d(
      object sender,
      RunWorkerCompletedEventArgs e)
    {
      this.OperationCompleted?.Invoke(sender, e);
      lock (AbstractEcuOperationWorker.CompletionLock)
        this.isCompleted = true;
      this.dhe();
      // Closed without DownloadWindowLock: this runs on the UI thread, which another worker
      // holding the lock may be waiting on to show its message box.
      if (this.DownloadWindow != null)
      {
        this.DownloadWindow.Close();
      }
      // e.Error is tested before e.Cancelled, so an exception rethrown from the work method is
      // handled here even when that method set e.Cancel first.
      if (e.Error != null)
      {
        ATMessageBoxDownloadWindow.uv();
        string message = null;
        string messageInvariant = null;
        bool useErrorMessage = true;
        InterfaceCommandException commandException = e.Error as InterfaceCommandException;
        // The first matching type wins, which matters where one of these exception types derives
        // from another. A Cancelled code leaves message null, so the generic completed-with-errors
        // text below is used.
        if (commandException != null)
        {
          if (commandException.Code != InterfaceCommandException.ErrorCode.Cancelled)
          {
            message = string.Format(am.st(-495386705), Properties.Resources.InterfaceCommandReturnedError, commandException.Command, commandException.Code);
            messageInvariant = string.Format(am.st(-495386705), Properties.Resources.ResourceManager.GetString(am.st(-495386749), CultureInfo.InvariantCulture), commandException.Command, commandException.Code);
            AbstractEcuOperationWorker.Logger.Error(am.st(-495388569), message);
          }
        }
        else if (e.Error is InvalidClientIpServerError)
        {
          message = Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication;
          messageInvariant = Properties.Resources.ResourceManager.GetString(am.st(-495341547), CultureInfo.InvariantCulture) + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication;
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388598), message);
          // Only this branch also reports a critical network-error line at once, in addition to
          // the summary below.
          this.dhd(ProgressType.Critical, message, Properties.Resources.NetworkError, true);
        }
        else if (e.Error is InterfaceException)
        {
          message = string.Format(am.st(-495388628), Properties.Resources.InterfaceReturnedError, e.Error.Message);
          messageInvariant = string.Format(am.st(-495388628), Properties.Resources.ResourceManager.GetString(am.st(-495388612), CultureInfo.InvariantCulture), e.Error.Message);
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388641), message);
        }
        else if (e.Error is ScriptVrMissingException)
        {
          // The VR-missing case writes no specific message; the user gets the generic error text
          // and, unless in back-to-stock context, the NoVRAvailableDialog further down.
          useErrorMessage = false;
          AbstractEcuOperationWorker.Logger.Info(am.st(-495388423));
        }
        else if (e.Error is ScriptException)
        {
          // The script's message is only logged here. Because useErrorMessage is false, the
          // progress output shows the generic text instead.
          useErrorMessage = false;
          message = e.Error.Message;
          messageInvariant = e.Error.Message;
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388511), messageInvariant);
        }
        else if (e.Error is Britetec.Exceptions.MiddleWareException)
        {
          message = e.Error.Message;
          messageInvariant = e.Error.Message;
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388538), message);
        }
        else if (e.Error is OperationException)
        {
          message = e.Error.Message;
          messageInvariant = e.Error.Message;
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388313), message);
        }
        else if (e.Error is TimeoutException)
        {
          message = e.Error.Message;
          messageInvariant = e.Error.Message;
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388343), message);
        }
        else if (e.Error != null)
        {
          message = string.Format(am.st(-495332563), Properties.Resources.UnexpectedException, e.Error.Message);
          messageInvariant = string.Format(am.st(-495332563), Properties.Resources.ResourceManager.GetString(am.st(-495388410), CultureInfo.InvariantCulture), e.Error.Message);
          AbstractEcuOperationWorker.Logger.Error(am.st(-495338662), message);
        }
        // Gives a readable summary when no branch produced a message or the branch suppressed it.
        if (!useErrorMessage || string.IsNullOrEmpty(message))
        {
          message = Properties.Resources.OperationCompletedWithErrors;
          messageInvariant = Properties.Resources.ResourceManager.GetString(am.st(-495380244), CultureInfo.InvariantCulture);
          AbstractEcuOperationWorker.Logger.Error(am.st(-495388388));
        }
        // The invariant text goes to the three-argument dhc call. Both texts, each with the same
        // prefix, go to the four-argument form.
        this.dhc(ProgressType.Critical, messageInvariant);
        this.dhc(ProgressType.Critical, am.st(-495361165) + message, am.st(-495361165) + messageInvariant, true);
        // BuildTelemetryMessages empties OperationLogMsgs, so only one of these three loops can
        // consume the log. Each chunk is sent with the network usage and elapsed time.
        foreach (string telemetryMessage in this.BuildTelemetryMessages(AbstractOperationWorker.OperationCompletionStatus.HasErrors))
          this.MiddleWareProxy.SendTelemetry(this.Protocol, this.Operation, telemetryMessage, this.NetworkUsage?.NetworkUsage, this.ElapsedMilliseconds, false);
        // The dialog is modal and runs after telemetry has been sent. It is skipped in
        // back-to-stock context.
        if (e.Error is ScriptVrMissingException && !this.IsBackToStockContext)
        {
          ScriptVrMissingException vrMissingException = e.Error as ScriptVrMissingException;
          new NoVRAvailableDialog(this.Protocol, vrMissingException.MissingVrType, vrMissingException.MissingVrId, vrMissingException.Vin)
          {
            MiddlewareProxy = this.MiddleWareProxy
          }.ShowDialog();
        }
      }
      else if (e.Cancelled)
      {
        // e.Error is null on this path, so the logged exception argument is empty.
        AbstractEcuOperationWorker.Logger.Info(e.Error, am.st(-495388202));
        ATMessageBoxDownloadWindow.uv();
        this.dhc(ProgressType.Critical, am.st(-495361165) + Properties.Resources.OperationCancelled, am.st(-495361165) + Properties.Resources.ResourceManager.GetString(am.st(-495380356), CultureInfo.InvariantCulture), true);
        foreach (string telemetryMessage in this.BuildTelemetryMessages(AbstractOperationWorker.OperationCompletionStatus.Cancelled))
          this.MiddleWareProxy.SendTelemetry(this.Protocol, this.Operation, telemetryMessage, this.NetworkUsage?.NetworkUsage, this.ElapsedMilliseconds, true);
      }
      else
      {
        AbstractEcuOperationWorker.Logger.Info(am.st(-495388229));
        foreach (string telemetryMessage in this.BuildTelemetryMessages(AbstractOperationWorker.OperationCompletionStatus.Successful))
          this.MiddleWareProxy.SendTelemetry(this.Protocol, this.Operation, telemetryMessage, this.NetworkUsage?.NetworkUsage, this.ElapsedMilliseconds, true);
      }
      // Cleanup that runs after every outcome. The two unsubscriptions match the subscriptions in
      // the work method; removal works with new delegate instances because delegates with the same
      // target and method compare equal.
      this.ReportNetworkUsage();
      this.eoq();
      this.MiddleWareProxy.ServerMgr.ResetTelemetryToken();
      this.MiddleWareProxy.Interface.MessageEvent -= new BritetecMessageEventHandler(this.__na820a9415aeb3a17f58a49b1);
      this.MiddleWareProxy.Interface.ProgressEvent -= new BritetecProgressEventHandler(this.dhc);
    }

    /// <summary>
    /// Work method. Subscribes the interface events that the completion method removes, writes the
    /// headers, prepares the interface, and then runs __n388838e9fea730b23abf5ce0. Cancellation
    /// ends the work normally with e.Cancel set, while the script, VR-missing and operation
    /// exceptions are rethrown for the completion method.
    /// </summary>
    protected override void __n43c20549f79b4c06b91d47d7(object sender, DoWorkEventArgs e)
    {
      this.MiddleWareProxy.Interface.ProgressEvent += new BritetecProgressEventHandler(this.dhc);
      this.MiddleWareProxy.Interface.MessageEvent += new BritetecMessageEventHandler(this.__na820a9415aeb3a17f58a49b1);
      if (this.NetworkUsage == null)
      {
        this.NetworkUsage = new NetworkUsageCounter(true);
        if (AbstractEcuOperationWorker.Logger.IsDebugEnabled)
          AbstractEcuOperationWorker.Logger.Debug(am.st(-495387699));
      }
      // The ReportProgress(0) call here is paired with the ReportProgress(-1) call after the
      // headers.
      this.ReportProgress(0);
      this.dhd();
      // The vehicle line includes Model.Version even for models where BuildHeaderText leaves it
      // out.
      if (this.PrintOperationHeader)
        this.dhc(new ATOperationHeader()
        {
          VehicleData = string.Format(am.st(-495387764), this.Protocol.Brand.Name, this.Protocol.Model.Name, this.Protocol.Engine.Fullname, this.Protocol.Model.Version, this.Protocol.Model.YearStart),
          EcuData = this.Protocol.Ecu.Fullname,
          McuData = this.Protocol.Method.Mcu,
          Operation = this.Operation
        });
      // Only the localized sub-header is printed; its file name comes from GetSubHeaderFileName.
      string str = this.GetSubHeaderText(false);
      this.GetSubHeaderText(true);
      if (!string.IsNullOrEmpty(str))
        this.dhc(new ATOperationHeader()
        {
          Message = str,
          FileName = this.GetSubHeaderFileName(),
          IsSubHeader = true
        });
      this.ReportProgress(-1);
      // Runs before the script so that each operation starts with the interface unlocked if needed
      // and with reset memory slots.
      this.MiddleWareProxy.UnlockIfNeeded(0U);
      this.MiddleWareProxy.Interface.ResetMemorySlots();
      try
      {
        this.__n388838e9fea730b23abf5ce0(sender, e);
        // A cancellation that does not surface as an exception still marks the result as
        // cancelled.
        if (!this.CancellationPending)
          return;
        AbstractEcuOperationWorker.Logger.Warn(am.st(-495389592));
        e.Cancel = true;
      }
      catch (ScriptCancelledException)
      {
        // A script cancellation is absorbed and reported as a cancelled run, not as an error.
        AbstractEcuOperationWorker.Logger.Warn(am.st(-495389692));
        e.Cancel = true;
      }
      catch (ScriptVrMissingException ex)
      {
        // Rethrown, so the completion method treats it through e.Error and not as a cancellation.
        AbstractEcuOperationWorker.Logger.Warn(am.st(-495389503));
        e.Cancel = true;
        throw ex;
      }
      catch (ScriptException ex)
      {
        AbstractEcuOperationWorker.Logger.Error(ex, am.st(-495389509));
        throw ex;
      }
      catch (OperationException ex)
      {
        // When the base exception is UnauthorizedAccessException and CheckInstalledSoftware.ecg
        // returns true, three extra lines are reported before the exception is rethrown.
        if (ex.GetBaseException() is UnauthorizedAccessException && CheckInstalledSoftware.ecg(am.st(-495389544)))
        {
          this.dhc(ProgressType.Error, am.st(-495361165) + Properties.Resources.AvastDetected, am.st(-495389340), true);
          this.dhc(ProgressType.Error, am.st(-495361165) + Properties.Resources.AddAuthorizedApplication, am.st(-495389357), true);
          this.dhc(am.st(-495389415), false);
        }
        throw ex;
      }
      finally
      {
        // Runs on success, cancellation and every exception. The window is closed through the UI
        // dispatcher because the work method does not run on that thread.
        this.dhe();
        ATTools.eaw(this.UIDispatcher, new Action(this.CloseDownloadWindowOnUiThread));
      }
    }

    /// <summary>
    /// Reads the supply state, sends it as telemetry, appends the three capability flags, and then
    /// hands the whole parameter list and both callbacks to the interface. isCompleted is reset
    /// first so that OnUserFeedback can open download windows again.
    /// </summary>
    protected void ExecuteEcuOperation()
    {
      lock (AbstractEcuOperationWorker.CompletionLock)
        this.isCompleted = false;
      double num1;
      uint current;
      bool powerState;
      if (this.Protocol != null)
      {
        // The method's VoltageSource chooses between the OBD voltage, the boot voltage or no
        // reading. An unknown source or a null Protocol reports zeros.
        string voltageSource = this.Protocol.Method.VoltageSource;
        if (voltageSource == am.st(-495384142))
        {
          // Readings are divided by 1000. For example, 12600 becomes 12.6.
          num1 = this.MiddleWareProxy.Interface.GetOBDVoltage() / 1000.0;
          current = 0U;
          powerState = false;
        }
        else if (voltageSource == am.st(-495384136))
        {
          BootVoltageInfo bootVoltage = this.MiddleWareProxy.Interface.GetBootVoltage();
          num1 = bootVoltage.Voltage / 1000.0;
          current = bootVoltage.Current;
          powerState = bootVoltage.PowerState;
          // A boot reading with no current below 4.0 is reported as 0.0. For example, 3500 with
          // current 0 becomes 3.5 and then 0.0, while 3500 with current 120 stays 3.5.
          if (current == 0U && num1 < 4.0)
            num1 = 0.0;
        }
        else
        {
          num1 = 0.0;
          current = 0U;
          powerState = false;
        }
      }
      else
      {
        num1 = 0.0;
        current = 0U;
        powerState = false;
      }
      this.MiddleWareProxy.SendTelemetryAsync(this.Protocol, this.Operation, string.Format(am.st(-495389234), num1, current, powerState), null, null, true);
      // Flags are passed as 1 or 0. Each call appends these entries, and nothing here removes
      // entries from earlier calls.
      this.AddScriptParameter(am.st(-495389308), this.EcuIsIdentifiable ? 1 : 0);
      this.AddScriptParameter(am.st(-495389086), this.EcuIsReadable ? 1 : 0);
      this.AddScriptParameter(am.st(-495389068), this.EcuIsWritable ? 1 : 0);
      this.MiddleWareProxy.Interface.ExecuteEcuOperation(this.Protocol, this.Operation, this.scriptParameters, this, new ScriptExecutor.UserFeedbackHandler(this.OnUserFeedback), new ScriptExecutor.UserChallengeHandler(this.OnUserChallenge));
    }

    /// <summary>
    /// With no counter or no usage data, only a debug line is written. Otherwise the sent and
    /// received byte totals are formatted with units and reported in localized and invariant form.
    /// </summary>
    protected void ReportNetworkUsage()
    {
      if (this.NetworkUsage == null || this.NetworkUsage.NetworkUsage == null)
      {
        if (!AbstractEcuOperationWorker.Logger.IsDebugEnabled)
          return;
        AbstractEcuOperationWorker.Logger.Debug(am.st(-495389106));
      }
      else
      {
        string bytesWithUnit1 = NetworkUsageCounter.FormatBytesWithUnit(this.NetworkUsage.NetworkUsage.TxBytes);
        string bytesWithUnit2 = NetworkUsageCounter.FormatBytesWithUnit(this.NetworkUsage.NetworkUsage.RxBytes);
        if (AbstractEcuOperationWorker.Logger.IsDebugEnabled)
          AbstractEcuOperationWorker.Logger.Debug(am.st(-495389138), bytesWithUnit1, bytesWithUnit2);
        this.dhc(ProgressType.Info, string.Format(am.st(-495361165) + Properties.Resources.SentReceivedByOperation, bytesWithUnit1, bytesWithUnit2), string.Format(am.st(-495361165) + Properties.Resources.ResourceManager.GetString(am.st(-495389153), CultureInfo.InvariantCulture), bytesWithUnit1, bytesWithUnit2), true);
      }
    }

    public void AddScriptParameter(ATScriptParameter parameter)
    {
      this.scriptParameters.Add(parameter);
    }

    public void AddScriptParameter(string name, int value)
    {
      this.AddScriptParameter(new ATScriptParameter(name, value));
    }

    public void AddScriptParameter(string name, string value)
    {
      this.AddScriptParameter(new ATScriptParameter(name, value));
    }

    /// <summary>
    /// Builds the status line, the invariant header and the sub-header, then appends
    /// OperationLogMsgs while keeping each chunk within the limit. Chunks are numbered "index of
    /// count" at the end. The log is cleared, so a second call returns only the header part.
    /// </summary>
    private List<string> BuildTelemetryMessages(AbstractOperationWorker.OperationCompletionStatus status)
    {
      List<string> stringList = new List<string>();
      // Content limit in bytes; eight bytes of TELEMETRY_MSG_SIZE are left out of every chunk.
      int num1 = ServerManager.TELEMETRY_MSG_SIZE - 8;
      StringBuilder stringBuilder = new StringBuilder();
      switch (status)
      {
        case AbstractOperationWorker.OperationCompletionStatus.HasErrors:
          stringBuilder.Append(Environment.NewLine + am.st(-495388935));
          break;
        case AbstractOperationWorker.OperationCompletionStatus.Successful:
          stringBuilder.Append(Environment.NewLine + am.st(-495388229));
          break;
        case AbstractOperationWorker.OperationCompletionStatus.Cancelled:
          stringBuilder.Append(Environment.NewLine + am.st(-495389024));
          break;
      }
      stringBuilder.Append(Environment.NewLine);
      stringBuilder.Append(Environment.NewLine);
      if (this.PrintOperationHeader)
      {
        stringBuilder.Append(this.HeaderTextInvariantCulture);
        stringBuilder.Append(Environment.NewLine);
        // Forty '=' characters underline the header.
        stringBuilder.Append('=', 40);
      }
      // Line breaks in the sub-header are written by replacing a fixed marker string with
      // Environment.NewLine.
      string str1 = this.GetSubHeaderText(true);
      if (!string.IsNullOrEmpty(str1))
      {
        stringBuilder.Append(Environment.NewLine);
        stringBuilder.Append(str1.Replace(am.st(-495361165), Environment.NewLine));
      }
      for (int index = 0; index < this.OperationLogMsgs.Count; ++index)
      {
        // If adding the next entry would pass the limit, the current chunk is flushed first. Blank
        // chunks are dropped so that no empty message is sent.
        if (Encoding.UTF8.GetByteCount(stringBuilder.ToString()) + Encoding.UTF8.GetByteCount(this.OperationLogMsgs[index]) > num1)
        {
          if (stringBuilder.ToString().Trim().Length > 0)
            stringList.Add(stringBuilder.ToString());
          stringBuilder.Clear();
        }
        stringBuilder.Append(Environment.NewLine);
        string str2 = this.OperationLogMsgs[index];
        // An entry longer than the limit is cut into pieces of up to limit characters and added as
        // separate chunks. The builder holds only a line break at this point and is cleared.
        if (Encoding.UTF8.GetByteCount(str2) > num1)
        {
          AbstractEcuOperationWorker.Logger.Warn(string.Format(am.st(-495388994), Encoding.UTF8.GetByteCount(str2)));
          AbstractEcuOperationWorker.Logger.Warn(am.st(-495388846) + (Encoding.UTF8.GetByteCount(str2) / num1 + 1).ToString() + am.st(-495388871));
          // With a limit of 100 and a 250-byte ASCII entry, there are 250/100+1 = 3 iterations:
          // pieces start at 0, 100 and 200 with lengths 100, 100 and 50. For exactly 200 bytes,
          // the third start equals the length and the loop breaks after two pieces.
          for (int index1 = 0; index1 < Encoding.UTF8.GetByteCount(str2) / num1 + 1; ++index1)
          {
            int startIndex = index1 * num1;
            // Piece offsets are in characters while the count is in bytes. For multi-byte text,
            // there can be fewer characters than the iteration count covers, which is why this
            // bound is checked.
            if (startIndex >= str2.Length)
              break;
            int num2 = num1 < str2.Length - startIndex ? num1 : str2.Length - startIndex;
            stringList.Add(str2.Substring(startIndex, num2));
          }
          stringBuilder.Clear();
        }
        else
          stringBuilder.Append(str2);
      }
      if (stringBuilder.ToString().Trim().Length > 0)
        stringList.Add(stringBuilder.ToString());
      stringBuilder.Clear();
      int count = stringList.Count;
      // Numbering happens after all chunks exist, so each one carries its 1-based position and the
      // final total.
      for (int index = 0; index < count; ++index)
        stringList[index] = string.Format(am.st(-495388924), index + 1, count, stringList[index]);
      // Clearing here stops the same log lines from being sent again by a later completion.
      this.OperationLogMsgs.Clear();
      return stringList;
    }

    /// <summary>
    /// Handler for the download window's result. Whatever value result carries, the worker is
    /// cancelled, the script is asked to stop and the pending server request is cancelled. A failed
    /// script cancel is only logged.
    /// </summary>
    private void OnDownloadWindowResult(bool result)
    {
      this.dhc(ProgressType.Error, am.st(-495361165) + Properties.Resources.OperationCancelledByUser, am.st(-495388904), true);
      this.CancelAsync();
      if (!this.MiddleWareProxy.Interface.CancelScript())
        AbstractEcuOperationWorker.Logger.Error(am.st(-495388735));
      this.MiddleWareProxy.ServerMgr.CancelServerRequestHwAsync();
    }

    /// <summary>
    /// Closes the window without nulling DownloadWindow, so the field keeps the closed window until
    /// a DisplayClose request or the next run.
    /// </summary>
    private void CloseDownloadWindowOnUiThread()
    {
      if (this.DownloadWindow == null)
        return;
      this.DownloadWindow.Close();
    }
  }
}
