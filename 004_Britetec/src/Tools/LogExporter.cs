/*
 * Packs diagnostic material into a caller-supplied ZIP archive: on-disk log files, an error report
 * text, a PNG of the main window, log and CAN data fetched through the MwProxy remoting interface,
 * and exception traces. Each export method works on its own and adds its own entries, so the
 * caller chooses which ones run and in what order. ExportErrorLogFiles is the involved path: it
 * ranks recent error logs, trims them to a size budget with RemoveLowKeyErrorReports, and sends a
 * chunked summary of the result as telemetry through ConvertStringtoStringArrayOfSizeN.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text;

using Britetec.Controllers;

using NLog;


namespace Britetec.Tools
{

    /// <summary>
    /// Nothing here disposes the archive, so the caller disposes it after the last export;
    /// ZipArchive writes its central directory only then.
    /// </summary>
    internal sealed class LogExporter
    {
        #region Data Members

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private ZipArchive _archive;
        private MwProxy _proxy;

        #endregion


        #region Global Variables

        //These are to be used in a Telemetry message to diagnose PT-744.
        //This will only work for the current log creation, it will not get persisted to disk so no need worry about persistence.
        private static byte[] _latestCANLog;
        /// <summary>
        /// Static, so the value is shared by every instance and lasts for the life of the process;
        /// within this class only ExportCANHistory writes it, keeping the last non-empty CAN
        /// history.
        /// </summary>
        public static byte[] LatestCANLog { get { return _latestCANLog; } set { _latestCANLog = value; } }

        #endregion


        /// <summary>
        /// Stores both references without null checks; ExportTelemetryScreenShot checks both, while
        /// the live-log and CAN exports check only the proxy.
        /// </summary>
        public LogExporter(ZipArchive archive, MwProxy proxy)
        {
            _archive = archive;
            _proxy = proxy;
        }

        public void ExportActiveLogFiles()
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info("Compressing active logs...");
            }

            try
            {
                // If the folder does not exist, GetFiles throws DirectoryNotFoundException, which
                // the catch logs, and no entries are added.
                DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.REL_PATH_LOG_FILE, Constants.ACTIVE_SUB_PATH));
                FileInfo[] activeLogFiles = directoryInfo.GetFiles();

                if (null != activeLogFiles && activeLogFiles.Length > 0)
                {
                    foreach (FileInfo fileInfo in activeLogFiles)
                    {
                        // ZIP entry names use forward slashes, so the separator produced by
                        // Path.Combine is replaced; because the whole loop sits in one try, a file
                        // that fails to copy stops the files after it.
                        _archive.CreateEntryFromFile(fileInfo.FullName, Path.Combine(Constants.ACTIVE_SUB_PATH, fileInfo.Name).Replace('\\', '/'), CompressionLevel.Optimal);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error while gathering active logs.");
            }
        }

        public void AddActiveErrorReport(String message)
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info("Adding error report to ZIP archive...");
            }

            if (!string.IsNullOrEmpty(message))
            {
                ZipArchiveEntry reportEntry = null;
                try
                {
                    // CreateEntry throws when the archive is read-only or disposed; that is logged
                    // and no report is written, while a null or empty message only logs an error.
                    reportEntry = _archive.CreateEntry(Constants.ACTIVE_ERROR_REPORT_FILE);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Error while creating entry for error report.");
                    return;
                }

                // Disposing the writer flushes the text into the entry; StreamWriter encodes it as
                // UTF-8 by default.
                using (Stream stream = reportEntry.Open())
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(message.Replace(Environment.NewLine, Environment.NewLine));
                }
            }
            else
            {
                _log.Error("Error report is empty. Skipping writing of this entry.");
            }
        }

        /// <summary>
        /// Reads and sets WPF window properties, so it must run on the thread that owns the main
        /// window.
        /// </summary>
        public void ExportTelemetryScreenShot()
        {
            if (null == _proxy)
            {
                _log.Error("Proxy not available.");
                return;
            }

            if (null == _archive)
            {
                _log.Error("Zip archive not available.");
                return;
            }

            if (_log.IsInfoEnabled)
            {
                _log.Info("Generating latest screen shot...");
            }

            ZipArchiveEntry screenshotEntry = null;
            try
            {
                screenshotEntry = _archive.CreateEntry(Constants.SCREENSHOT_FILE);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error while creating entry for screen shot.");
                return;
            }

            using (Stream entryStream = screenshotEntry.Open())
            {
                // The previous IsReady value and window opacity are captured so the finally block
                // can restore both whether the capture succeeds or throws.
                bool isProxyReady = _proxy.IsReady;
                Window mainWindow = null;
                double originalOpacity = 1.0;
                try
                {
                    _proxy.IsReady = true;
                    // If Application.Current or its MainWindow is null, the exception is caught
                    // below, the entry already created stays empty, and mainWindow still being
                    // null makes the finally block skip the opacity restore.
                    mainWindow = Application.Current.MainWindow;
                    originalOpacity = mainWindow.Opacity;
                    mainWindow.Opacity = 1.0;
                    RenderTargetBitmap renderBitmap = ScreenshotHelper.GetScreenshot(mainWindow);
                    if (null != renderBitmap)
                    {
                        if (_log.IsInfoEnabled)
                        {
                            _log.Info("Screenshot width {0}, height {1}", renderBitmap.PixelWidth, renderBitmap.PixelHeight);
                        }

                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            encoder.Save(memoryStream);
                            try
                            {
                                memoryStream.WriteTo(entryStream);  //to avoid "Read-only zip archive."
                            }
                            catch (Exception ex)
                            {
                                _log.Error(ex, "Could not write Main Window screenshot to ZIP entry.");
                            }
                        }
                    }
                    else
                    {
                        _log.Error("Could not get Main Window screenshot.");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Error while generating current screenshot.");
                }
                finally
                {
                    _proxy.IsReady = isProxyReady;
                    if (null != mainWindow)
                    {
                        mainWindow.Opacity = originalOpacity;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the live process's General.Log bytes as the GENERAL_LOG_FILE entry; a failed
        /// remote call or entry creation is logged and ends the method, and a null or empty result
        /// only logs a warning.
        /// </summary>
        public void ExportLiveProcessLogs()
        {
            if (null == _proxy || null == _proxy.Interface)
            {
                _log.Error("Proxy or remoting interface not available.");
                return;
            }

            if (_log.IsInfoEnabled)
            {
                _log.Info("Saving General.Log...");
            }

            byte[] generalLogFileContents = null;

            try
            {
                generalLogFileContents = _proxy.Interface.GetLogs();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Calling live instance for log files failed.");
                return;
            }

            if (null != generalLogFileContents && 0 != generalLogFileContents.Length)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug("General.Log size = {0}.", generalLogFileContents.Length);
                }

                ZipArchiveEntry logEntry = null;
                try
                {
                    logEntry = _archive.CreateEntry(Constants.GENERAL_LOG_FILE);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Error while creating entry for General.Log.");
                    return;
                }

                using (Stream entryStream = logEntry.Open())
                using (BinaryWriter writer = new BinaryWriter(entryStream))
                {
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so
                    // the entry holds exactly the returned contents.
                    writer.Write(generalLogFileContents);
                }
            }
            else
            {
                _log.Warn("General.Log is empty.");
            }

        }   // ExportLiveProcessLogs()


        /// <summary>
        /// ex must not be null, since its StackTrace is read after it is written.
        /// </summary>
        public void AddStackTrace(Exception ex)
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info("Writing backend stack trace...");
            }

            ZipArchiveEntry stackTraceEntry = null;

            try
            {
                stackTraceEntry = _archive.CreateEntry(Constants.EXCEPTION_STACK_TRACE_FILE);
            }
            catch (Exception cex)
            {
                _log.Error(cex, "Error while creating entry for backend stack trace.");
                return;
            }

            using (Stream entryStream = stackTraceEntry.Open())
            using (StreamWriter streamWriter = new StreamWriter(entryStream))
            {
                streamWriter.WriteLine("Exception:");
                streamWriter.WriteLine(ex);
                streamWriter.WriteLine(ex.StackTrace);
                // Walks the InnerException chain outermost first, putting a blank line between
                // levels; an exception with two nested inner exceptions yields three blocks.
                for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
                {
                    streamWriter.WriteLine();
                    streamWriter.WriteLine("Inner exception:");
                    streamWriter.WriteLine(innerException);
                    streamWriter.WriteLine(innerException.StackTrace);
                }
            }

        }   //AddStackTrace()


        /// <summary>
        /// Each non-empty result is cached in LatestCANLog. When the live process returns nothing,
        /// the cached bytes are written instead only if isBackendCall is true; otherwise no entry
        /// is added.
        /// </summary>
        public void ExportCANHistory(bool isBackendCall)
        {
            if (null != _proxy && null != _proxy.Interface)
            {
                if (_log.IsInfoEnabled)
                {
                    _log.Info("Saving WSP.can...");
                }

                Byte[] wspFileContents = null;

                try
                {
                    wspFileContents = _proxy.Interface.GetCanHistory();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Calling live instance for CAN history failed.");
                    return;
                }

                if (null != wspFileContents && 0 != wspFileContents.Length)
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug("WSP.can size = {0}.", wspFileContents.Length);
                    }

                    // The cache is set before the entry is created, so it is refreshed even when
                    // creating the entry then fails.
                    LatestCANLog = wspFileContents;        //store the CAN log, needed for PT-744 and when no data has been receive from CAN since last log creation.

                    ZipArchiveEntry logEntry = null;
                    try
                    {
                        logEntry = _archive.CreateEntry(Constants.WSP_CAN_FILE);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Error while creating entry for WSP.can.");
                        return;
                    }

                    using (Stream entryStream = logEntry.Open())
                    using (BinaryWriter writer = new BinaryWriter(entryStream))
                    {
                        writer.Write(wspFileContents);
                    }
                }
                else
                {
                    _log.Warn("WSP.can is empty.");

                    // For example, if an earlier export cached 2048 bytes and this call gets an
                    // empty array, a backend call still writes those 2048 bytes, while a
                    // non-backend call writes nothing.
                    if (isBackendCall)
                    {
                        _log.Info("Export CAN file called from backend - try exporting previously saved CAN file.");
                        if (null != LatestCANLog && 0 != LatestCANLog.Length)
                        {
                            _log.Info("Using previously saved CAN log file.");
                            using (Stream entryStream = _archive.CreateEntry(Constants.WSP_CAN_FILE).Open())
                            using (BinaryWriter writer = new BinaryWriter(entryStream))
                            {
                                writer.Write(LatestCANLog);
                            }
                        }
                    }
                }
            }
            else
            {
                _log.Error("Proxy or remoting interface not available for CAN history export.");
            }

        }   // ExportCANHistory()


        /// <summary>
        /// Copies every file created within LAST_X_DAYS_TO_EXPORT days, with no size limit or
        /// ranking, unlike ExportErrorLogFiles, which reads the same folder.
        /// </summary>
        public void ExportProcessLogsFromLogCarouselAndErrs()
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info("Exporting process logs from log carousel...");
            }

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(MainWindow.LOG_FILES_LOG_D_DIRECTORY);
                FileInfo[] fileInfos = directoryInfo.GetFiles();
                if (null != fileInfos && fileInfos.Length > 0)
                {
                    foreach (FileInfo fileInfo in fileInfos)
                    {
                        // The cutoff is recomputed from local DateTime.Now for each file, and >=
                        // keeps a file created exactly at the cutoff.
                        if (fileInfo.CreationTime >= DateTime.Now.AddDays(-MainWindow.LAST_X_DAYS_TO_EXPORT))
                        {
                            _archive.CreateEntryFromFile(fileInfo.FullName, Path.Combine(Constants.LOGS_SUB_PATH, fileInfo.Name).Replace('\\', '/'), CompressionLevel.Optimal);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error while exporting process logs from log carousel.");
            }

        }   //ExportProcessLogsFromLogCarouselAndErrs()


        /// <summary>
        /// Kept files are chosen by creation-time window, thinned by RemoveLowKeyErrorReports, then
        /// topped up or cut down to a budget of DataPackageSizeLimit minus maxSizeInBytes; the
        /// chosen list is logged and sent as telemetry.
        /// </summary>
        public void ExportErrorLogFiles(long maxSizeInBytes)
        {
            if (_log.IsInfoEnabled)
            {
                _log.Info("Exporting process logs from log carousel...");
            }

            // A value equal to or above the limit leaves no budget, so both cases return before
            // touching the archive; the equal case logs warnings instead of errors.
            if (maxSizeInBytes > MainWindow.DataPackageSizeLimit)
            {
                _log.Error("A maximum size larger than MAX_ARCHIVE_SIZE_BYTES was requested.");
                _log.Error("Not creating a report.");
                return;
            }
            else if (maxSizeInBytes == MainWindow.DataPackageSizeLimit)
            {
                _log.Warn("A maximum size equal to MAX_ARCHIVE_SIZE_BYTES was requested.");
                _log.Warn("Not creating a report.");
                return;
            }

            try
            {
                //Collect up to MAX_ARCHIVE_SIZE_BYTES worth of the most recent log files
                DirectoryInfo directoryInfo = new DirectoryInfo(MainWindow.LOG_FILES_LOG_D_DIRECTORY);
                FileInfo[] unsortedFileInfos = directoryInfo.GetFiles(); //The order that GetFiles() finds the files is not guaranteed to be sorted, so we will sort them
                // Sorting newest first lets the loop below stop at the first file outside the day
                // window, since every later file is older.
                FileInfo[] fileInfos = unsortedFileInfos.OrderByDescending(x => x.CreationTime).ToArray();

                List<ValueTuple<ErrorLog,bool>> errorReports = new List<ValueTuple<ErrorLog, bool>>();
                Int64 totalLogSize = 0;

                //Add all qualifying files to the report list until we approximately get to the maximum number of files possible.
                if (null != fileInfos && fileInfos.Length > 0)
                {
                    int i = 0;
                    while (i < fileInfos.Length && fileInfos[i].CreationTime >= DateTime.Now.AddDays(-MainWindow.LAST_X_DAYS_TO_EXPORT))
                    {
                        try
                        {
                            // Item2 (should remove) starts false; if the ErrorLog constructor
                            // throws, the file is skipped with its size uncounted, and the finally
                            // still advances i so the loop cannot stall.
                            errorReports.Add(new ValueTuple<ErrorLog, bool>(new ErrorLog(fileInfos[i]), false/*Item2 == shouldRemove*/));
                            totalLogSize += fileInfos[i].Length;
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, $"Could not handle ErrorLog file named \"{fileInfos[i].Name}\", skipping this file.");
                        }
                        finally
                        {
                            ++i;
                        }
                    }
                }

                //Add or remove reports, attempting to get a total log size of less than or equal to maxSize
                Int64 maxSize = MainWindow.DataPackageSizeLimit - maxSizeInBytes;
                // Example: with a limit of 100 MB and 30 MB passed, maxSize is 70 MB; with 90 MB
                // of recent logs, RemoveLowKeyErrorReports runs and subtracts every file it marks.
                if (totalLogSize > maxSize)
                {
                    //Perform removal heuristics if we have too many files and not enough that means less than the maximum size.
                    RemoveLowKeyErrorReports(ref errorReports, ref totalLogSize);
                }

                // An exact match of total and budget changes nothing.
                if (totalLogSize < maxSize)
                {
                    for (int i = 0; totalLogSize < maxSize && i < errorReports.Count; ++i)
                    {
                        // Only marked entries are restored, in list order, and the strict < keeps
                        // the total below maxSize: at 60 of 70, a marked 8 is restored (68) and a
                        // later marked 5 is skipped (73).
                        if (errorReports[i].Item2 && totalLogSize + errorReports[i].Item1.Size < maxSize)
                        {
                            errorReports[i] = new ValueTuple<ErrorLog, bool>(errorReports[i].Item1, false/*shouldRemove*/);
                            totalLogSize += errorReports[i].Item1.Size;
                        }
                    }
                }
                else if (totalLogSize > maxSize)
                {
                    // Walks from the end, which after the DateHour re-sort holds the oldest
                    // entries, marking whole files until the total is at or under maxSize,
                    // possibly well under it.
                    for (int i = errorReports.Count - 1; totalLogSize > maxSize && 0 <= i; --i)
                    {
                        if (!errorReports[i].Item2)
                        {
                            errorReports[i] = new ValueTuple<ErrorLog, bool>(errorReports[i].Item1, true/*shouldRemove*/);
                            totalLogSize -= errorReports[i].Item1.Size;
                        }
                    }
                }

                // Visualize all the files
                if (_log.IsDebugEnabled) _log.Debug("Including (&trimming) ProcessLog files in Report:");
                else if (_log.IsInfoEnabled) _log.Info("Including (&trimming) ProcessLog files in Report:");

                if (null != errorReports && errorReports.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // The summary counts kept entries against all candidates; every candidate is
                    // listed, and trimmed ones carry a Removed note.
                    sb.AppendLine(string.Format("\t▼ Filtered out files older than {0} days, then trimmed & prioritized {1} error log files to {2}",
                        MainWindow.LAST_X_DAYS_TO_EXPORT, errorReports.Where(/*Item2 == shouldRemove*/x => !x.Item2).Count(), errorReports.Count));

                    foreach (var errorReport in errorReports)
                    {
                        if (!errorReport.Item2/*shouldRemove*/)
                        {
                            // Only unmarked entries are copied, and in list order, which is
                            // DateHour order whenever RemoveLowKeyErrorReports re-sorted the list.
                            _archive.CreateEntryFromFile(errorReport.Item1.FullName, Path.Combine(Constants.LOGS_SUB_PATH, errorReport.Item1.FileName).Replace('\\', '/'), CompressionLevel.Optimal);
                        }

                        string shouldRemove = errorReport.Item2 ? " - Removed(reported but trimmed)" : "";
                        sb.AppendLine(string.Format("\t{0} '{1}'", shouldRemove, errorReport.Item1.FileName));
                    }

                    if (_log.IsDebugEnabled) _log.Debug(sb);
                    else if (_log.IsInfoEnabled) _log.Info(sb);

                    //Send the error log info for visualizing the heuristics in Telemetry
                    List<string> params_ = ConvertStringtoStringArrayOfSizeN(sb.ToString(), null);
                    // Each chunk is sent separately with the same tag, carrying its (n/total)
                    // prefix.
                    foreach (string param_ in params_) _proxy.SendTelemetryAsync(null, Constants.MSG_ERRORREPORT_LOGREPORT_INCLUDE_TAG, param_, null, null, true);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error while preparing list of error logs to export.");
            }
        }   //ExportErrorLogFiles()
        
        /// <summary>
        /// Prioritizes highest severity reports to be reported. Also makes 
        /// sure we are conscenious of the maximum number of reports we will be able to fit in a report.
        /// </summary>
        /// <param name="errorReports"></param>
        /// <param name="logSize"></param>
        private void RemoveLowKeyErrorReports(ref List<(ErrorLog ErrReport, bool ShouldRemove)> errorReports, ref Int64 logSize)
        {
            // Lists of zero or one entry are left untouched, since there is nothing to compare.
            if (null == errorReports) throw new System.ArgumentNullException("The errorReports List must not be null.");
            if (0 > logSize) throw new System.ArgumentException("The logSize must be at least zero.");

            if (errorReports.Count > 1)
            {
                //This sort ensures the newest keys win out when comparing error logs
                errorReports = errorReports.OrderByDescending(x => x.ErrReport.DateHour).ToList();

                // The list is passed by ref, so the sorted copy replaces the caller's list. Each
                // entry at i is kept, and every entry directly after it that
                // errorReports[i].ErrReport.IsInDateInterval accepts is marked, with its Size
                // subtracted from logSize.
                for (int i = 0; i < errorReports.Count; ++i)
                {
                    int j = 0;
                    // A run ends at the first following entry that is rejected, and that entry
                    // becomes the next one kept: with A, B, C, D where A accepts B and C but not
                    // D, B and C are marked and D is compared next.
                    while (i + j + 1 < errorReports.Count && errorReports[i].ErrReport.IsInDateInterval(errorReports[i + j + 1].ErrReport))
                    {
                        errorReports[i + j + 1] = new ValueTuple<ErrorLog, bool>(errorReports[i + j + 1].ErrReport, true /*shouldRemove*/);
                        logSize = logSize - errorReports[i + j + 1].ErrReport.Size;
                        ++j;
                    }
                    // Skipping the marked run means marked entries never serve as the reference
                    // for later comparisons.
                    i += j;
                }
            }
        }

        /// <summary>
        /// Splits source into pieces of at most TELEMETRY_MSG_SIZE - 8 characters. Each piece is
        /// cut at the last separator inside the window (newline when separator is null), or at the
        /// full window length when there is none. Each piece then gets a "(n/total)" prefix that is
        /// not counted in the size.
        /// </summary>
        private List<string> ConvertStringtoStringArrayOfSizeN(string source, char[] separator)
        {
            if (null == separator) separator = new char[] { '\n' };
            // A size below 1 would make the loop below never run, so it is rejected.
            if (null == source) throw new System.NullReferenceException("source");

            var messageSize = Britetec.Hardware.ServerManager.TELEMETRY_MSG_SIZE - 8; //since we add some info on back end.
            if (1 > messageSize) throw new Exception("Optimal message size was < 1");

            List<string> finalParams = new List<string>();
            string tempMsg = source;
            // The window is the smaller of the remaining length and messageSize; the loop ends
            // when nothing remains, so an empty source yields an empty list.
            for (int i = (tempMsg.Length < messageSize) ? tempMsg.Length : messageSize; i > 0; i = (tempMsg.Length < messageSize) ? tempMsg.Length : messageSize)
            {
                //Split the string at the last separator within i chars and append each part to the list
                bool split = false;
                // Scanning downward finds the separator nearest the window end: with messageSize
                // 10 and "abc\nde\nfghijkl", the newline at index 6 wins, giving "abc\nde" and
                // leaving "fghijkl".
                for (int j = i; !split && j > 0; --j)
                {
                    foreach (var sep in separator) //The number of chars in the separator array
                    {
                        if (tempMsg[j - 1] == sep)
                        {
                            // Both the Substring and the Remove exclude the separator, so
                            // separators at cut points are dropped; a separator as the first
                            // remaining character yields an empty piece.
                            finalParams.Add(tempMsg.Substring(0, j - 1));
                            tempMsg = tempMsg.Remove(0, j);
                            split = true;
                            break;
                        }
                    }
                }
                if (!split)
                {
                    finalParams.Add(tempMsg.Substring(0, i)); //Add the current string section to the list 
                    tempMsg = tempMsg.Remove(0, i);
                }
                i = (tempMsg.Length < messageSize) ? tempMsg.Length : messageSize;
            }

            //Once manipulation is done, count strings
            int messages = finalParams.Count;
            // The total is known only after all cuts; the example above becomes "(1/2)abc\nde" and
            // "(2/2)fghijkl".
            for (int i = 0; i < messages; ++i)
            {
                //will convert "MSG" into e.g. "(2/2)MSG", indicating the total nr of dataframes and order of this one.
                finalParams[i] = $"({i + 1}/{messages}){finalParams[i]}";
            }

            return finalParams;
        }

    }   // LogExporter

}   // Autotuner.Tools
