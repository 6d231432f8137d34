using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.AutotunerInterface;
using Britetec.Properties;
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
    /// Background worker that gets created to kick off any asynchronous process.
    /// </summary>
    public abstract class AbstractOperationWorker : BackgroundWorker
    {
        /// <summary>
        /// Log object.
        /// </summary>
        private static readonly NLog.Logger Statusvlogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Last forwarded percentage. It is never reset, so a rerun that reports the same starting
        /// value is not forwarded.
        /// </summary>
        private int _progress = 0;

        /// <summary>
        /// Timer object - used to measure the time a process takes (measured by DateTime is not accurate under 10 Milliseconds).
        /// </summary>        
        private Stopwatch _stopWatch;

        /// <summary>
        /// Log messages specific to this operation. Typically for debugging purposes.
        /// </summary>
        private List<string> _listOperationLogMsgs;

        /// <summary>
        /// Log messages specific to this operation. Typically for debugging purposes.
        /// </summary>
        public List<string> OperationLogMsgs
        {
            get { return _listOperationLogMsgs; }
            private set { _listOperationLogMsgs = value; }
        }

        /// <summary>
        /// Operation description - what is the 'main' business logic for this class.
        /// </summary>
        private string _operation;

        /// <summary>
        /// Delegate.
        /// </summary>
        /// <param name="p"></param>
        public delegate void PrintHeaderDelegate(ATOperationHeader p);

        /// <summary>
        /// Delegate.
        /// </summary>
        /// <param name="progressType"></param>
        /// <param name="operationMessage"></param>
        /// <param name="windowMessage"></param>
        /// <param name="printToLog"></param>
        public delegate void PrintMessageDelegate(ProgressType progressType, string operationMessage, string windowMessage, bool printToLog);

        /// <summary>
        /// showMessageDelegate - gets any messages thrown in background business logic and shows the problems back on main window - shows problem to user + in log area.
        /// </summary>
        /// <param name="progressType"></param>
        /// <param name="title"></param>
        /// <param name="msg"></param>
        /// <param name="printToLog"></param>
        public delegate void ShowMessageboxDelegate(ProgressType progressType, string title, string msg, bool printToLog);

        /// <summary>
        /// Delegate.
        /// </summary>
        /// <param name="youTubeVideoId"></param>
        /// <param name="linkText"></param>
        /// <param name="isVerified"></param>
        public delegate void PrintUriDelegate(string youTubeVideoId, string linkText, bool isVerified);

        /// <summary>
        /// The getters are private, so only this class can invoke the callbacks the window assigns.
        /// </summary>
        public PrintHeaderDelegate DoPrintHeader { private get; set; }
        public PrintMessageDelegate DoPrintMessage { private get; set; }
        public PrintUriDelegate DoPrintUri { private get; set; }
        public ShowMessageboxDelegate DoShowMsgBox { private get; set; }
        protected MwProxy MiddleWareProxy { get; private set; }
        protected Dispatcher UIDispatcher { get; private set; }
        protected string Operation
        {
            get
            {
                return _operation;
            }
            set
            {
                _operation = value;
            }
        }

        protected long ElapsedMilliseconds
        {
            get
            {
                // Returns 0 before StartTimer has ever run.
                return _stopWatch == null ? 0 : _stopWatch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Detailed Elapsed Time
        /// </summary>
        /// <returns></returns>
        public TimeSpan ElapsedTime
        {
            get
            {
                // Returns TimeSpan.MinValue as a marker before StartTimer has ever run.
                return _stopWatch == null ? TimeSpan.MinValue : _stopWatch.Elapsed;
            }
        }


        /// <summary>
        /// Bool to show elapsed time
        /// </summary>
        /// <returns></returns>
        public Boolean ShowElapsedTime { get; set; } = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="middlewareProxy"></param>
        /// <param name="uiDispatcher"></param>
        /// <param name="operationName"></param>
        public AbstractOperationWorker(MwProxy middlewareProxy, Dispatcher uiDispatcher, string operationName)
        {
            this.MiddleWareProxy = middlewareProxy;
            this.UIDispatcher = uiDispatcher;
            this.Operation = operationName;
            // ReportProgress throws InvalidOperationException unless this is true.
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
            // Subclasses put their work in OnDoWork. It runs on the thread-pool thread started by
            // RunWorkerAsync.
            DoWork += new DoWorkEventHandler(OnDoWork);
            RunWorkerCompleted += OnRunWorkerCompleted;
            // This overrides the false initializer, so every operation shows its elapsed time
            // unless a subclass turns it off.
            ShowElapsedTime = true;
            OperationLogMsgs = new List<string>();
        }

        /// <summary>
        /// Your implementation of onRunWorkerCompletedHandler which is invoked when the background worker's DoWork event handler completes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e);

        /// <summary>
        /// Your implementation of the DoWork event handler which does any 'heavy lifting'.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void OnDoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// Your implementation of the operation itself.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected abstract void ExecuteOperation(object sender, DoWorkEventArgs e);

        /// <summary>
        /// Helper function to do progress reporting.
        /// Your doworker method that has the 'heavy lifting' need to report the background threads progress.
        /// This method just wraps the call to ReportProgress of the base class !
        /// </summary>
        /// <param name="percentage"></param>
        protected void ReportPercent(int percentage)
        {
            ReportProgress(percentage);
        }

        // Delegate: heavy lifting business logic calls DoPrintMessage (instance of the delegate). MainWindow sets it to its method PrintMessage, so we will get
        // any updates from background thread to show progress.
        protected virtual void ReportMessage(ProgressType progressType, string operationMessage)
        {
            // The same text goes to the operation log and to the window, and is always logged.
            PrintMessage(progressType, operationMessage, operationMessage, true);
        }

        /// <summary>
        /// Helper to update progress.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnProgressChanged(ProgressChangedEventArgs e)
        {
            // Only a changed percentage is forwarded, so repeated reports of the same value raise
            // no ProgressChanged. Because _progress starts at 0, a first report of 0 is also
            // dropped.
            if (e.ProgressPercentage != _progress)
            {
                _progress = e.ProgressPercentage;
                base.OnProgressChanged(e);
            }
        }

        /// <summary>
        /// Print operation header.
        /// </summary>
        /// <param name="aToperationHeader"></param>
        protected void PrintHeader(ATOperationHeader aToperationHeader)
        {
            DoPrintHeader?.Invoke(aToperationHeader);
        }

        /// <summary>
        /// Helper to print info text links.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="linkText"></param>
        /// <param name="valid"></param>
        protected void PrintUri(string id, string linkText, bool valid)
        {
            DoPrintUri?.Invoke(id, linkText, valid);
        }

        protected void PrintUriSingle(string id, bool valid)
        {
            // The id is also used as the link text.
            DoPrintUri?.Invoke(id, id, valid);
        }

        /// <summary>
        /// Helper to print ui message.
        /// </summary>
        protected void PrintMessage(ProgressType progressType, string operationMessage, string windowMessage, bool printToLog)
        {
            // Each Print helper does nothing while its delegate is unset. The delegate runs on the
            // calling thread, so when called from OnDoWork the receiver must marshal to the UI
            // itself.
            DoPrintMessage?.Invoke(progressType, operationMessage, windowMessage, printToLog);
        }

        protected void PrintInfo(string operationMessage, string windowMessage, bool printToLog)
        {
            PrintMessage(ProgressType.Info, operationMessage, windowMessage, printToLog);
        }

        /// <summary>
        /// Show msg traveling all the way from the lowest business logic level all the way up to user, using MainWindows function DoShowMessageBox and showMessageboxPointer.
        /// </summary>
        protected void ShowMessageBox(ProgressType progressType, string title, string message, bool warning)
        {
            // The warning flag is passed on as the delegate's printToLog argument.
            DoShowMsgBox?.Invoke(progressType, title, message, warning);
        }

        /// <summary>
        /// Helper to call a method that does some ui work on the UI dispatcher, pausing the elapsed timer meanwhile.
        /// </summary>
        /// <param name="uiThreadFunc"></param>
        /// <returns>TResult</returns>
        protected TResult InvokeOnUIThread<TResult>(Func<TResult> uiThreadFunc)
        {
            // Requires StartTimer to have run first, since _stopWatch is null until then. The
            // timer is paused so that time spent waiting for the UI thread is left out of the
            // measured duration.
            _stopWatch.Stop();
            // Dispatcher.Invoke blocks the worker thread until the UI thread has run the function
            // and returned its result.
            TResult returnedResult = UIDispatcher.Invoke(uiThreadFunc);
            // This restarts the timer even if it was stopped before the call.
            _stopWatch.Start();
            return returnedResult;
        }

        /// <summary>
        /// Helper to format elapsed time.
        /// </summary>
        /// <returns></returns>
        private string GetElapsedTimeAsString()
        {
            if (_stopWatch == null)
            {
                return string.Empty;
            }
            // Formatting the time ends the measurement as a side effect. Call ResumeTimer to keep
            // timing afterwards.
            if (_stopWatch.IsRunning)
            {
                _stopWatch.Stop();
            }

            // Seconds is only the seconds component, not the total. Anything under one second, and
            // for example 2 min 0.4 s, returns empty, so LogElapsedTime prints nothing.
            if (_stopWatch.Elapsed.Seconds == 0)
            {
                return string.Empty;
            }
            string elapsedTime;

            if (_stopWatch.Elapsed.TotalHours >= 1)
            {
                // The "g" format uses the current culture, for example 65.25 s gives 0:01:05.25.
                elapsedTime = string.Format("{0:g}", _stopWatch.Elapsed);
            }
            else if (_stopWatch.Elapsed.TotalMinutes >= 1)
            {
                elapsedTime = string.Format("{0:g}", _stopWatch.Elapsed);
            }
            else
            {
                elapsedTime = string.Format("{0:s\\.fff}s", _stopWatch.Elapsed);
            }
            return elapsedTime;
        }

        /// <summary>
        /// Helper to print elapsed time.
        /// </summary>
        protected void LogElapsedTime()
        {
            string elapsedTime = GetElapsedTimeAsString();
            if (String.IsNullOrEmpty(elapsedTime))
            {
                return;
            }
            if (Statusvlogger.IsDebugEnabled)
            {
                Statusvlogger.Debug("PrintElapsedTIme value:", elapsedTime);
            }

            if (ShowElapsedTime)
            {
                // The operation text uses the culture-dependent Resources.TimeElapsed. The window
                // text looks up "RunningMsg" with the invariant culture. printToLog is false, so
                // this line is not logged.
                PrintMessage(ProgressType.Trace, String.Format("{0}: {1}", Resources.TimeElapsed, elapsedTime), String.Format("{0}: {1}", Resources.ResourceManager.GetString("RunningMsg", CultureInfo.InvariantCulture), elapsedTime), false);
            }
        }

        /// <summary>
        /// Helper to init stopwatch object.
        /// </summary>
        protected void StartTimer()
        {
            // StartNew creates a fresh watch, so any earlier measurement, paused or not, is
            // discarded.
            _stopWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Helper to stop stopwatch object.
        /// </summary>
        public void StopTimer()
        {
            // Safe to call before StartTimer. It pairs with ResumeTimer.
            if (_stopWatch != null && _stopWatch.IsRunning)
                _stopWatch.Stop();
        }

        /// <summary>
        /// Helper to resume stopwatch object.
        /// </summary>
        public void ResumeTimer()
        {
            if (_stopWatch != null && !_stopWatch.IsRunning)
                _stopWatch.Start();
        }

        /// <summary>
        /// Every label is four characters plus a space, and values without a case get "???: ".
        /// </summary>
        public static string GetProgressTypeLabel(ProgressType progressType)
        {
            string logMessage = null;
            switch (progressType)
            {
                case ProgressType.Info:
                    logMessage = "INF: ";
                    break;
                case ProgressType.Debug:
                    logMessage = "DBG: ";
                    break;
                case ProgressType.Warning:
                    logMessage = "WRN: ";
                    break;
                case ProgressType.Error:
                    logMessage = "ERR: ";
                    break;
                case ProgressType.MainWindow:
                    logMessage = "WND: ";
                    break;
                case ProgressType.Trace:
                    logMessage = "TRX: ";
                    break;
                default:
                    logMessage = "???: ";
                    break;
            }
            return logMessage;
        }

        protected void AppendLogMessage(ProgressType progressType, string operationMessage)
        {
            try
            {
                // Null, empty and whitespace-only messages are skipped and add no entry.
                if (!String.IsNullOrEmpty(operationMessage) && !String.IsNullOrWhiteSpace(operationMessage))
                {
                    // UTC with the invariant culture keeps entries independent of machine time
                    // zone and locale.
                    String strUtcTime = DateTime.UtcNow.ToString(Constants.DateTimeFormatString, CultureInfo.InvariantCulture);
                    string logMessagePrefix = GetProgressTypeLabel(progressType);
                    // Nothing separates the timestamp from the label, so any spacing must come
                    // from Constants.DateTimeFormatString.
                    OperationLogMsgs.Add(String.Format("{0}{1}{2}", strUtcTime, logMessagePrefix, operationMessage));
                }
            }

            catch (Exception e)
            {
                // Failures are only logged with their stack trace and are not rethrown, so a
                // logging error never ends the operation.
                Statusvlogger.Error("error AddOperationLogMessage " + e.StackTrace);
            }
        }
    }
}
