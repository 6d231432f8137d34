using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;

namespace Britetec.Operations
{
    /// <summary>
    /// Abstract Operation Runner to typify the different operation that can be performed via <see cref="BackgroundWorker"/>.
    ///
    /// An operation worker extends <see cref="System.ComponentModel.BackgroundWorker"/> to be able to perform async operation.
    /// The purpose is to permit the client to perform sequential operation on the ECU.
    /// Implementation should defines a constructor that require 3 args specified typically in client:
    /// - <see cref="Autotuner.Controllers.MwProxy"/> that wrap the interaction with the autotuner.
    /// - <see cref="System.Windows.Threading.Dispatcher"/> for permitting main UI thread to perform specific tasks while running background thread.
    /// - <see cref="System.String"/> the name of the operation for debug purpose.
    ///
    /// See:
    ///     - http://msdn.microsoft.com/en-us/library/system.componentmodel.backgroundworker.aspx
    ///
    /// </summary>
    public abstract class AbstractOperationWorker : BackgroundWorker
    {
        /// <summary>
        /// Shared by every worker of this class; logs only through NLog and never reaches the UI.
        /// </summary>
        private static readonly NLog.Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts at 0, so a first report of 0 percent is not forwarded to ProgressChanged
        /// handlers.
        /// </summary>
        private Int32 lastProgressValue;

        /// <summary>
        /// Null until ElapsedTimeStart runs; the elapsed-time members below treat null as "not
        /// started".
        /// </summary>
        private Stopwatch stopwatch;


        #region updater properties

        /// <summary>
        /// Log messages generated when the thread was running to be extracted from the caller
        /// </summary>
        private List<string> operationLogMsgs;

        /// <summary>
        /// Log messages collected while the operation was running
        /// </summary>
        public List<string> OperationLogMsgs
        {
            // Filled by AddMsgToLog and never cleared, so it holds every entry for the lifetime of
            // this worker.
            get { return operationLogMsgs; }
            private set { operationLogMsgs = value; }
        }

        private PrintHeaderDelegate printHeaderHandler;
        public delegate void PrintHeaderDelegate(ATOperationHeader opType);
        /// <summary>
        /// Callers assign the handler; only this class can read it back. With no handler, header
        /// updates are dropped.
        /// </summary>
        public PrintHeaderDelegate DoPrintHeader
        {
            private get
            {
                return printHeaderHandler;
            }
            set
            {
                printHeaderHandler = value;
            }
        }

        private PrintMessageDelegate printMessageHandler;

        public delegate void PrintMessageDelegate(ProgressType progressType, string message, string logMsg, bool cons);
        /// <summary>
        /// With no handler assigned, UpdateProgress messages are dropped, not queued.
        /// </summary>
        public PrintMessageDelegate DoPrintMessage
        {
            private get
            {
                return printMessageHandler;
            }
            set
            {
                printMessageHandler = value;
            }
        }

        private PrintUriDelegate printUriHandler;
        public delegate void PrintUriDelegate(String uri, String message, Boolean cons);
        public PrintUriDelegate DoPrintUri
        {
            private get
            {
                return printUriHandler;
            }
            set
            {
                printUriHandler = value;
            }
        }

        private ShowMessageboxDelegate showMsgBoxHandler;
        public delegate void ShowMessageboxDelegate(ProgressType progressType, string message, string logMsg, bool cons);
        public ShowMessageboxDelegate DoShowMsgBox
        {
            private get
            {
                return showMsgBoxHandler;
            }
            set
            {
                showMsgBoxHandler = value;
            }
        }

        #endregion

        // private variables. 
        private MwProxy middleWareProxy;
        private Dispatcher _UIDispatcher;
        private String operation;

        /// <summary>
        /// Subclasses call this with the proxy, the UI dispatcher and a display name. Progress and
        /// cancellation are switched on here, because ReportProgress throws when
        /// WorkerReportsProgress is false.
        /// </summary>
        public AbstractOperationWorker(MwProxy aMwProxy, Dispatcher aDispatcher, String aName)
        {
            MiddleWareProxy = aMwProxy;
            UIDispatcher = aDispatcher;
            Operation = aName;
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            // DoWork goes to HandleDoWork, not OnDoWork; each subclass decides in HandleDoWork
            // what runs around OnDoWork.
            DoWork += new DoWorkEventHandler(HandleDoWork);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(HandleRunWorkerCompleted);
            // Elapsed time is shown unless a caller turns it off before the run.
            ShowElapsedTime = true;
            OperationLogMsgs = new List<string>();
        }

        /// <summary>
        /// Called when the background work has completed.
        /// </summary>
        protected abstract void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e);

        /// <summary>
        /// Entry point of the background work.
        /// </summary>
        protected abstract void HandleDoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// The actual work of the operation.
        /// </summary>
        protected abstract void OnDoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// Proxy to the middleware
        /// </summary>
        protected MwProxy MiddleWareProxy
        {
            get { return middleWareProxy; }
            private set { middleWareProxy = value; }
        }

        /// <summary>
        /// UI Dispatcher
        /// </summary>
        protected Dispatcher UIDispatcher
        {
            get { return _UIDispatcher; }
            private set { _UIDispatcher = value; }
        }

        /// <summary>
        /// The name of the operation
        /// </summary>
        protected String Operation
        {
            get { return operation; }
            set { operation = value; }
        }


        /// <summary>
        /// Get the elapsed MS from beginning
        /// </summary>
        protected long ElapsedMilliseconds
        {
            get
            {
                // Before ElapsedTimeStart this reads 0, the same as a run that has just started.
                if (stopwatch == null)
                {
                    return 0;
                }
                else
                {
                    return stopwatch.ElapsedMilliseconds;
                }
            }
        }


        /// <summary>
        /// Get the elapsed Time
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get
            {
                if (stopwatch == null)
                {
                    // MinValue marks "never started", so a caller can tell it apart from a zero
                    // duration.
                    return TimeSpan.MinValue;
                }
                else
                {
                    return stopwatch.Elapsed;
                }
            }
        }

        /// <summary>
        /// Whether elapsed time should be printed or NOT.
        /// It should be true by default. 
        /// </summary>
        public Boolean ShowElapsedTime
        {
            get;
            set;
        }


        /// <summary>
        /// Goes through OnProgressChanged below, so a value equal to the last forwarded one is
        /// dropped.
        /// </summary>
        protected void UpdateProgress(int aProgPercent)
        {
            ReportProgress(aProgPercent);
        }

        /// <summary>
        /// Added for the script workers (detection, generic, datalog): while a script runs, the
        /// device's progress is reported as this worker's, as the ECU workers do. Removing is
        /// harmless when nothing was added, so both may be called more than once.
        /// </summary>
        protected void InitializeUpdateClusterProgressCompleteColumn()
        {
            MiddleWareProxy.Interface.ProgressEvent -= ReportProgress;
            MiddleWareProxy.Interface.ProgressEvent += ReportProgress;
        }

        protected void UnInitializeUpdateClusterProgressCompleteColumn()
        {
            MiddleWareProxy.Interface.ProgressEvent -= ReportProgress;
        }

        /// <summary>
        /// The same text is used for display and for the log, and it is always marked consolidated.
        /// </summary>
        protected virtual void UpdateProgress(ProgressType progressType, string lblMessage)
        {
            UpdateProgress(progressType, lblMessage, lblMessage, true);
        }

        /// <summary>
        /// Override to report only changed progress values.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnProgressChanged(ProgressChangedEventArgs e)
        {
            // Transfer callbacks repeat the same integer percentage many times; only changes reach
            // the UI handlers.
            if (e.ProgressPercentage != lastProgressValue)
            {
                lastProgressValue = e.ProgressPercentage;
                base.OnProgressChanged(e);
            }

        }

        protected void UpdateProgress(ATOperationHeader opr)
        {
            if (printHeaderHandler != null)
                printHeaderHandler.Invoke(opr);
        }

        protected void UpdateProgress(String uri, String message, bool cons)
        {
            if (printUriHandler != null)
                printUriHandler(uri, message, cons);
        }

        protected void UpdateProgress(String uri, bool cons)
        {
            if (printUriHandler != null)
                printUriHandler(uri, uri, cons);
        }


        protected void UpdateProgress(ProgressType progressType, string message, string logMsg, bool cons)
        {
            if (printMessageHandler != null)
                printMessageHandler(progressType, message, logMsg, cons);
        }

        /// <summary>
        /// Routed through the print-message handler as a MESSAGE, not through showMsgBoxHandler.
        /// The caption is the display text and the message is the log text.
        /// </summary>
        protected void ShowMsgBox(String caption, String message, bool confirmed)
        {
            UpdateProgress(ProgressType.MESSAGE, caption, message, confirmed);
        }

        /// <summary>
        /// Uses the message-box handler; it is a no-op when none is assigned.
        /// </summary>
        protected void ShowMessage(ProgressType progressType, string message, string logMsg, bool cons)
        {
            if (showMsgBoxHandler != null)
                showMsgBoxHandler(progressType, message, logMsg, cons);
        }

        /// <summary>
        /// Helper function to be able to execute something on the UI Thread 
        /// The stopwatch is paused while the function runs on the UI Thread
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="function"></param>
        /// <returns></returns>
        protected TResult UIDispatcherPerformGraphicalUpdate<TResult>(Func<TResult> function)
        {
            // Needs ElapsedTimeStart first, since the stopwatch is used without a null check.
            // Invoke blocks this thread until the UI runs the function, so that wait is kept out
            // of the elapsed time.
            stopwatch.Stop();
            var result = UIDispatcher.Invoke<TResult>(function);
            stopwatch.Start();
            return result;
        }

        #region elapsed time helper functions
        /// <summary>
        /// Stops the stopwatch as a side effect, so timing does not go on after printing unless
        /// ElapsedTimeResume is called. Gives empty when the stopwatch was never started or ran
        /// under one second.
        /// </summary>
        private String GetElapsedAsString()
        {
            if (stopwatch == null)
                return string.Empty;

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }

            if (stopwatch.Elapsed.TotalSeconds < 1)  // do not print when the time in less than 1s
                return string.Empty;

            String msg;
            // Examples: 3725.25 s gives "01:02:05.25", 75.5 s gives "01:15.50", and 12.34 s gives
            // "12.3 seconds". hh is the hours component, so whole days are not shown.
            if (stopwatch.Elapsed.TotalHours >= 1)
            {
                msg = String.Format("{0:hh\\:mm\\:ss\\.ff}", stopwatch.Elapsed);
            }
            else if (stopwatch.Elapsed.TotalMinutes >= 1)
            {
                msg = String.Format("{0:mm\\:ss\\.ff}", stopwatch.Elapsed);
            }
            else
            {
                // n1 uses the current culture, so the decimal mark may be a comma.
                msg = String.Format("{0:n1} seconds", (stopwatch.ElapsedMilliseconds/1000.0));
            }

            return msg;
        }

        /// <summary>
        /// The display text uses the localized resource. The log text uses the invariant-culture
        /// resource, so log files stay in one language.
        /// </summary>
        protected void PrintElapsedTime()
        {
            String elapsedMsg = GetElapsedAsString();
            if (!String.IsNullOrEmpty(elapsedMsg))
            {

                if (LOG.IsDebugEnabled)
                    LOG.Debug("Elapsed Time: {0}", elapsedMsg);

                if (ShowElapsedTime)
                {
                    UpdateProgress(ProgressType.INFO, String.Format("{0} {1}", Britetec.Properties.Resources.TimeElapsed, elapsedMsg), 
                        String.Format("{0} {1}", Britetec.Properties.Resources.ResourceManager.GetString("TimeElapsed", CultureInfo.InvariantCulture), elapsedMsg), false);
                }
            }
        }

        // should be called when starting, but not all operations support time printing
        protected void ElapsedTimeStart()
        {
            // Replaces any earlier stopwatch, so a second call restarts from zero.
            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// No-op before ElapsedTimeStart or when already paused.
        /// </summary>
        public void ElapsedTimePause()
        {
            if (stopwatch != null && stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// No-op before ElapsedTimeStart or when already running.
        /// </summary>
        public void ElapsedTimeResume()
        {
            if (stopwatch != null && !stopwatch.IsRunning)
            {
                stopwatch.Start();
            }
        }

        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="progressType"></param>
        /// <returns></returns>
        public static string GetProgressTypeString(ProgressType progressType)
        {
            // Gives the tag written into each log entry. Values outside the listed cases give
            // "UNDEFINED" instead of throwing.
            string str = null;
            switch (progressType)
            {
                case ProgressType.ERROR:
                    str = "ERROR";
                    break;
                case ProgressType.FAIL:
                    str = "FAIL";
                    break;
                case ProgressType.MESSAGE:
                    str = "MESSAGE";
                    break;
                case ProgressType.SUCCESS:
                    str = "SUCCESS";
                    break;
                case ProgressType.WARNING:
                    str = "WARNING";
                    break;
                case ProgressType.INFO:
                    str = "INFO";
                    break;
                default:
                    str = "UNDEFINED";
                    break;
            }
            return str;
        }

        protected void AddMsgToLog(ProgressType progressType, string message)
        {
            try
            {
                // Null, empty and whitespace-only messages are skipped.
                if (!string.IsNullOrEmpty(message) && !string.IsNullOrWhiteSpace(message))
                {
                    // Universal sortable UTC pattern "yyyy-MM-dd HH:mm:ssZ", culture-independent.
                    // An entry reads "[<that timestamp>] WARNING text".
                    var dateTime = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture); 
                    var progressTxt = GetProgressTypeString(progressType);
                    OperationLogMsgs.Add(String.Format("[{0}] {1} {2}", dateTime, progressTxt, message));
                }
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so they never abort the operation; only the stack
                // trace is kept.
                LOG.Error("Unable to log the message:" + ex.StackTrace);
            }
        }

    }
}
