/*
 * Lists the slave files in a folder under the user's Documents directory, keeps that list in step
 * with the disk, and lets the user decrypt or encrypt maps and backups for the selected file. A
 * background search compares the directory with _filesMap to add, update or remove entries, then
 * starts a FileSystemWatcher whose events keep the list current until the panel unloads or another
 * search begins. When a list item loads, a SlaveMetadataResolver shared by all files with the same
 * From value fetches the display name and icon once and caches them. The decrypt and encrypt
 * handlers fetch the protocol layout from the server, read the slave file and offer an action
 * dialog. Each action runs a worker whose completion handler writes the result to a user-chosen
 * file, with MiddleWareProxy.IsReady held false while the worker runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Operations.Master;
using Britetec.Properties;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for SlaveFilesPanel.xaml
    /// </summary>
    public sealed partial class SlaveFilesPanel
    {
        /// <summary>
        /// Backing store for Refreshing; registered without metadata, so its default is false;
        /// being a dependency property lets bindings observe when a search is running.
        /// </summary>
        private static readonly DependencyProperty RefreshingProperty = DependencyProperty.Register(@"Refreshing", typeof(bool), typeof(SlaveFilesPanel));
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Items shown in the panel, exposed through SlaveFiles; code running off the UI thread
        /// changes it only through the Dispatcher, as RemoveSlaveFile does.
        /// </summary>
        private readonly ObservableCollection<ATSlaveFile> _files = new ObservableCollection<ATSlaveFile>();
        /// <summary>
        /// Index of the entries in _files keyed by full file path; concurrent because the
        /// background search, the watcher callbacks and the UI thread all read and write it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ATSlaveFile> _filesMap = new ConcurrentDictionary<string, ATSlaveFile>();
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Guards the check-then-set of Refreshing so that two searches cannot both pass the busy
        /// check and run at once.
        /// </summary>
        private readonly object _refreshingMonitor = new object();
        /// <summary>
        /// One resolver per sender id (ATSlaveFile.From), so files from the same sender share a
        /// single metadata request; emptied by a clearing search so metadata is fetched again.
        /// </summary>
        private readonly Dictionary<uint, SlaveMetadataResolver> _slaveMetadataMap = new Dictionary<uint, SlaveMetadataResolver>();
        private string _slaveFilesDirectory;
        private MasterOperations _masterOperations;
        private FileSystemWatcher _slaveFilesWatcher;
        private MwProxy _mwProxy;
        private SlaveOperations _slaveOperations;

        public SlaveFilesPanel(MainWindow mainWindow, MwProxy mwProxy)
        {
            _mainWindow = mainWindow;
            MiddleWareProxy = mwProxy;
            Refreshing = false;
            _masterOperations = new MasterOperations(MiddleWareProxy);
            _slaveOperations = new SlaveOperations(MiddleWareProxy);
            // GetFullPath normalises the combined path, which matters because the drop handler
            // compares it as a plain string with Path.GetDirectoryName of dropped files.
            _slaveFilesDirectory = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Resources.SlaveFilesDirectory));
            // A failure to create the folder is only logged; construction continues, and
            // SearchSlaveFiles later logs and stops when the folder is still missing.
            if (!Directory.Exists(_slaveFilesDirectory))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug(Resources.SlaveFilesDirectoryDoesNotExist, _slaveFilesDirectory);
                }

                try
                {
                    Directory.CreateDirectory(_slaveFilesDirectory);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(Resources.SlaveFilesDirectoryCreated, _slaveFilesDirectory);
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.Error(e, Resources.NoPermissionToCreateSlaveFilesDirectory);
                }
                catch (IOException e)
                {
                    Logger.Error(e, Resources.FailedToCreateSlaveFilesDirectory);
                }
            }

            // Set before InitializeComponent so bindings created while the XAML loads already
            // resolve against this panel's properties.
            DataContext = this;
            _mainWindow.SetBackHandler(MainWindowBackClickHandler);
            InitializeComponent();
            // Orders entries by the From property, highest first, so for example files with From 7
            // appear above files with From 3.
            _listBox.Items.SortDescriptions.Clear();
            _listBox.Items.SortDescriptions.Add(new SortDescription(@"From", ListSortDirection.Descending));
        }

        public MwProxy MiddleWareProxy
        {
            get => _mwProxy;
            private set => _mwProxy = value;
        }

        public ObservableCollection<ATSlaveFile> SlaveFiles => _files;

        /// <summary>
        /// True while a search is in progress; read on the UI thread in SearchSlaveFiles and reset
        /// at the end of the background search.
        /// </summary>
        public bool Refreshing
        {
            get => (bool)GetValue(RefreshingProperty);
            // The setter is routed through the Dispatcher because SearchSlaveFilesAsync resets the
            // flag from a thread-pool thread, and a DependencyObject's values may only be set on
            // the thread that owns it.
            private set => ATTools.DispatcherInvoke(Dispatcher, () => { SetValue(RefreshingProperty, value); });
        }

        /// <summary>
        /// Runs an incremental search (no clearing), so reloading the panel keeps existing entries
        /// and their resolved metadata.
        /// </summary>
        private void SlaveFilesPanelLoadedHandler(object sender, RoutedEventArgs eventArgs)
        {
            SearchSlaveFiles(false);
        }

        private void SlaveFilesPanelUnloadedHandler(object sender, RoutedEventArgs eventArgs)
        {
            // Turning off events stops watcher callbacks; with the field null, the next search
            // builds a fresh watcher.
            if (_slaveFilesWatcher != null)
            {
                _slaveFilesWatcher.EnableRaisingEvents = false;
                _slaveFilesWatcher = null;
            }
        }

        /// <summary>
        /// Acts on the main window's back click only while this panel is visible; when it is hidden
        /// the callback is not invoked.
        /// </summary>
        private void MainWindowBackClickHandler(MainWindow.BackClickCallBackHandler callback)
        {
            if (!IsVisible)
            {
                return;
            }

            callback();
        }

        /// <summary>
        /// Fires each time an item's Grid loads; the resolver map makes sure repeated loads of
        /// items with the same From start only one metadata request.
        /// </summary>
        private void SlaveFileListViewItemLoaded(object sender, RoutedEventArgs eventArgs)
        {
            Grid grid = sender as Grid;
            if (!(grid?.DataContext is ATSlaveFile slaveFile))
            {
                return;
            }

            SlaveMetadataResolver resolver;
            // Example: two files both with From 42 load; the first creates, stores and starts a
            // resolver, the second finds the stored one and only attaches to it.
            if (!_slaveMetadataMap.TryGetValue(slaveFile.From, out resolver))
            {
                resolver = new SlaveMetadataResolver(MiddleWareProxy, slaveFile);
                _slaveMetadataMap.Add(slaveFile.From, resolver);
                resolver.AsyncResolve();
            }

            // AsyncResolve is started from this UI-thread handler, so its continuation after the
            // await resumes on the UI thread; raising Resolved, setting IsResolved and this check
            // therefore never run concurrently.
            if (!resolver.IsResolved)
            {
                resolver.Resolved += delegate(object o, ATSlaveMetadata metadata)
                {
                    UpdateSlaveFileWithMetadata(slaveFile, metadata);
                };
            }
            else
            {
                UpdateSlaveFileWithMetadata(slaveFile, resolver.Metadata);
            }

            // Focus current item
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(_listBox), _listBox);
            // Gives the list box keyboard focus as well as logical focus, so keyboard navigation
            // works on it once items appear.
            Keyboard.Focus(_listBox);
        }

        /// <summary>
        /// Always overwrites the display name, but sets the icon only once: when the file has none
        /// yet and the metadata carries a non-empty byte array.
        /// </summary>
        private void UpdateSlaveFileWithMetadata(ATSlaveFile file, ATSlaveMetadata metadata)
        {
            file.FromString = metadata.Name;
            if (file.Icon == null && metadata.Icon != null && metadata.Icon.Length > 0)
            {
                // With CacheOption OnLoad the BitmapImage reads the whole stream during EndInit,
                // so disposing the MemoryStream right after is allowed; Freeze makes the image
                // immutable and usable from any thread.
                using(MemoryStream stream = new MemoryStream(metadata.Icon))
                {
                    BitmapImage icon = new BitmapImage();
                    icon.BeginInit();
                    icon.CacheOption = BitmapCacheOption.OnLoad;
                    icon.StreamSource = stream;
                    icon.EndInit();
                    icon.Freeze();
                    file.Icon = icon;
                }
            }
        }

        /// <summary>
        /// Removes the entry from the thread-safe map at once and queues removal from the
        /// observable collection on the UI thread, because callers include the background search
        /// and watcher threads; returns true only for the caller that actually removed an existing
        /// key.
        /// </summary>
        private bool RemoveSlaveFile(string file)
        {
            if (_filesMap.TryRemove(file, out ATSlaveFile sf))
            {
                Dispatcher.InvokeAsync(delegate
                {
                    _files.Remove(sf);
                });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the file was no longer in the map (someone else removed it first);
        /// otherwise removes it and returns AddSlaveFile's result for re-adding it.
        /// </summary>
        private async Task<bool?> UpdateSlaveFile(string file)
        {
            if (!RemoveSlaveFile(file))
            {
                return null;
            }

            return await AddSlaveFile(file);
        }

        /// <summary>
        /// Called from UI handlers; starts a background scan unless one is already running, in
        /// which case the request is logged and dropped.
        /// </summary>
        private void SearchSlaveFiles(bool clear)
        {
            lock (_refreshingMonitor)
            {
                if (Refreshing)
                {
                    Logger.Error(Resources.SlaveFilesRefreshingBusy);
                    return;
                }
                Refreshing = true;
            }

            // Stops watcher events during the scan so they do not interleave with it;
            // SearchSlaveFilesAsync creates a new watcher when it finishes.
            if (_slaveFilesWatcher != null)
            {
                _slaveFilesWatcher.EnableRaisingEvents = false;
                _slaveFilesWatcher = null;
            }

            // A clearing search wipes names and icons, discards cached resolvers and empties both
            // collections, so every file on disk is re-added and its metadata requested again;
            // this runs on the UI thread, which allows _files.Clear.
            if (clear)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(Resources.ClearingSlaveFileSearchResult);
                }

                foreach (ATSlaveFile file in _files)
                {
                    file.FromString = null;
                    file.Icon = null;
                }
                _slaveMetadataMap.Clear();

                _filesMap.Clear();
                _files.Clear();
            }

            if (!Directory.Exists(_slaveFilesDirectory))
            {
                // i.e. the slave file directory has been deleted while the program is running
                Logger.Error(Resources.SlaveFilesDirectoryDoesNotExist, _slaveFilesDirectory);
                // No background task will run in this case, so the busy flag must be reset here or
                // every later search would be refused.
                lock (_refreshingMonitor)
                {
                    Refreshing = false;
                }

                return;
            }

            // Runs SearchSlaveFilesAsync on a thread-pool task without waiting for it; that method
            // itself resets Refreshing when done.
            Task.Factory.StartNew(SearchSlaveFilesAsync, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Reconciles the directory with _filesMap: new files are added, files whose last-write
        /// time changed are removed and re-added, and map keys with no file on disk are removed.
        /// Example: map {a, b}, disk {a changed, c}: a is updated, c added, b removed. It then
        /// starts the watcher and clears Refreshing.
        /// </summary>
        private async Task SearchSlaveFilesAsync(object state)
        {
            Stopwatch watch = Stopwatch.StartNew();

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(Resources.SlaveFilesSearchStarting);
            }

            // Counters for the debug summary; total counts files seen on disk, the others count
            // outcomes.
            uint total = 0, failed = 0, upToDate = 0, added = 0, updated = 0, removed = 0;
            List<Task<bool>> addTasks = new List<Task<bool>>();
            List<Task<bool?>> updateTasks = new List<Task<bool?>>();

            try
            {
                // Collects every path seen on disk so the removal pass below can find map keys
                // that no longer exist.
                HashSet<string> foundFiles = new HashSet<string>();
                // Only the top level of the folder is scanned, with a wildcard built from the
                // configured slave file extension.
                foreach (string file in Directory.EnumerateFiles(_slaveFilesDirectory, @"*" + Resources.SlaveFileExtension, SearchOption.TopDirectoryOnly))
                {
                    foundFiles.Add(file);
                    total++;
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace(Resources.SlaveFileFoundOnDisk, file);
                    }

                    if (_filesMap.TryGetValue(file, out ATSlaveFile sf))
                    {
                        // Exact DateTime equality; any difference, earlier or later, causes the
                        // entry to be rebuilt.
                        if (File.GetLastWriteTime(file) == sf.FileTimestamp)
                        {
                            upToDate++;
                        }
                        else
                        {
                            updateTasks.Add(UpdateSlaveFile(file));
                        }
                    }
                    else
                    {
                        addTasks.Add(AddSlaveFile(file));
                    }
                }

                // ConcurrentDictionary.Keys returns a snapshot, so removing entries while looping
                // over it does not disturb the loop; this pass is skipped if the scan above threw.
                foreach (string file in _filesMap.Keys)
                {
                    if (!foundFiles.Contains(file) && RemoveSlaveFile(file))
                    {
                        removed++;
                    }
                }
            }
            catch (IOException e)
            {
                Logger.Error(e, Resources.SlaveFilesSearchError);
            }

            // Tasks started before an IOException stopped the scan are still awaited here; the
            // awaits resume on thread-pool threads since no UI context is captured here.
            await Task.WhenAll(addTasks);
            await Task.WhenAll(updateTasks);

            // Every task is complete after the awaits; a true add result counts as added and false
            // as failed.
            foreach(Task<bool> add in addTasks)
            {
                if (add.IsCompleted)
                {
                    if (add.Result)
                    {
                        added++;
                    }
                    else
                    {
                        failed++;
                    }
                }
            }
            // Update results map as: true counts as updated, false (removed but re-adding failed)
            // counts as removed, null (already gone from the map) counts as neither.
            foreach (Task<bool?> update in updateTasks)
            {
                if (update.IsCompleted)
                {
                    bool? result = update.Result;
                    if (result ?? false)
                    {
                        updated++;
                    }
                    else if (result != null && result == false)
                    {
                        removed++;
                    }
                }
            }

            // Watch for slave files being added, removed or renamed
            if (_slaveFilesWatcher == null)
            {
                // Only Created, Deleted and Renamed are subscribed, so a file rewritten in place
                // is picked up only by a later search that sees its new timestamp.
                _slaveFilesWatcher = new FileSystemWatcher
                {
                    Path = _slaveFilesDirectory,
                    Filter = @"*" + Resources.SlaveFileExtension
                };
                _slaveFilesWatcher.Created += SlaveFilesWatcherChanged;
                _slaveFilesWatcher.Deleted += SlaveFilesWatcherChanged;
                _slaveFilesWatcher.Renamed += SlaveFilesWatcherRenamed;
                // From here on the watcher raises its events on thread-pool threads.
                _slaveFilesWatcher.EnableRaisingEvents = true;
            }

            if (Logger.IsDebugEnabled)
            {
                // Logs the elapsed milliseconds followed by the counters computed above.
                Logger.Debug(Resources.SlaveFilesSearchResultDebug, watch.ElapsedMilliseconds, total, failed, upToDate, updated, added, removed);
                Logger.Debug(Resources.SlaveFilesNumberOfFiles, _files.Count);
            }

            // re-enable refresh of slave files
            lock (_refreshingMonitor)
            {
                Refreshing = false;
            }
        }

        /// <summary>
        /// Forwards a worker's progress percentage to the main window; a negative value also
        /// switches the bar to indeterminate, while non-negative values leave that flag as it is.
        /// </summary>
        private void MainWindowProgressHandler(object sender, ProgressChangedEventArgs args)
        {
            _mainWindow.ProgressValue = args.ProgressPercentage;
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(Resources.ProgressDebug, args.ProgressPercentage);
            }

            if (args.ProgressPercentage < 0)
            {
                _mainWindow.IsProgressBarIndeterminate = true;
            }
        }

        /// <summary>
        /// async void click handler: checks the selection, fetches the layout for the file's
        /// protocol, reads the whole slave file against it, then offers an action dialog with map
        /// and backup decryption. Each failure step shows a message and returns; an invalid client
        /// IP shuts the application down.
        /// </summary>
        private async void DecryptButtonClickHandler(object sender, RoutedEventArgs args)
        {
            if (_listBox.SelectedItem == null)
            {
                Logger.Error(Resources.SelectedSlaveFileIsNull);
                return;
            }

            ATSlaveFile slaveFile = _listBox.SelectedItem as ATSlaveFile;
            ATEcuLayout layout;
            try
            {
                // The specific server errors are handled before the catch-all, so only
                // unrecognised failures get the generic message.
                layout = await MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(slaveFile.Protocol);
            }
            catch (InvalidClientIpServerError e)
            {
                Logger.Fatal(e, Resources.InvalidIpProblem);
                ATMessageBox.Show(_mainWindow, Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Resources.PleaseRestartApplication,
                    Resources.NetworkError);
                // Shutdown is requested, and the return keeps the rest of the handler from running
                // in the meantime.
                Application.Current.Shutdown();
                return;
            }
            catch (ServerError e)
            {
                Logger.Error(e, Resources.CouldNotAccessServerLayoutCarefulHere);
                ATMessageBox.Show(_mainWindow, Resources.ECULayoutCannotBeRetrievedFromServer, MessageBoxButton.OK);
                return;
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.UnexpectedExceptionCanNotContactServer);
                ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                return;
            }

            EcuData ecuData;
            try
            {
                // The list entry's VirtualRead flag is copied onto the data read from the file so
                // the decrypt worker receives it.
                ecuData = _slaveOperations.ReadSlaveFileAll(slaveFile.Path, layout);
                ecuData.VirtualRead = slaveFile.VirtualRead;
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Error(e, Resources.PermissionDeniedOnSlaveFile, slaveFile.Path);
                ATMessageBox.Show(_mainWindow, Resources.CannotOpenSlaveFilePermission, MessageBoxButton.OK);
                return;
            }
            catch (IOException e)
            {
                Logger.Error(e, Resources.IoErrorOnSlaveFile, slaveFile.Path);
                ATMessageBox.Show(_mainWindow, Resources.CannotOpenSlaveFileIo, MessageBoxButton.OK);
                return;
            }
            catch (OperationException e)
            {
                Logger.Error(e, Resources.InvalidSlaveFile, e.Message);
                ATMessageBox.Show(_mainWindow, string.Format(Resources.SlaveFileNotValid, e.Message), MessageBoxButton.OK);
                return;
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.UnexpectedExceptionCanNotContactServer);
                ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                return;
            }

            // No valid ECU map data in slave file
            if (!ecuData.IsValidForLayout(layout))
            {
                ATMessageBox.Show(_mainWindow, Resources.NoValidECUInSlaveFile, MessageBoxButton.OK);
                return;
            }

            // Suggested name for the save dialog: the slave file's base name, e.g. a path ending
            // in abc.ext gives abc.
            string outputFileName = Path.GetFileNameWithoutExtension(slaveFile.Path);
            Brush greenBrush = FindResource(ATTools.GreenBrushResourceKey) as Brush;

            ActionDialog actionDialog = new ActionDialog();
            // The last argument is true for map decryption, whereas the backup action passes
            // layout.CreateBackup && !slaveFile.VirtualRead.
            ATAction saveMapsAction = new ATAction(
                Resources.SaveDecryptedMaps, Resources.SaveDecryptedMaps, PackIconKind.FloppyOutline, greenBrush, true);
            actionDialog.AddAction(saveMapsAction);
            // Asks for the output path first; the main window overlay is shown only while the
            // modal save dialog is open, and a cancelled or closed dialog ends the action without
            // a message.
            saveMapsAction.ActionPerformed += delegate (ATAction action)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = string.Format(Resources.FileFilterPattern, _masterOperations.WriteFileFilter, Resources.AllFiles),
                    OverwritePrompt = true,
                    FileName = outputFileName
                };
                _mainWindow.WindowOverlayVisible = Visibility.Visible;
                bool? saveResult = saveFileDialog.ShowDialog(_mainWindow);
                _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                if (!(saveResult ?? false))
                {
                    return;
                }

                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(Resources.StartingMapDecryptionFromSlaveFileToFile, slaveFile);
                }
                // The final argument is true here and false in the backup action, the only
                // difference between the two worker setups.
                DecryptOperationWorker worker = new DecryptOperationWorker(MiddleWareProxy, Dispatcher, slaveFile.From, ecuData, layout, true);
                worker.ProgressChanged += MainWindowProgressHandler;
                // Completion resets progress, then writes the decrypted data only when the worker
                // neither failed nor was cancelled and returned an EcuData; every branch ends by
                // restoring IsReady.
                worker.AddCompletedHandler(delegate(object o, RunWorkerCompletedEventArgs completedEventArgs)
                {
                    _mainWindow.ProgressValue = -1;
                    if (completedEventArgs.Error == null && !completedEventArgs.Cancelled)
                    {
                        EcuData decryptedData = completedEventArgs.Result as EcuData;
                        if (decryptedData == null)
                        {
                            ATMessageBox.Show(_mainWindow, Resources.NoValidDataReturnedByDecryptOp, MessageBoxButton.OK);
                        }
                        else
                        {
                            try
                            {
                                // FileMode.Create truncates an existing file, which the user
                                // already confirmed through OverwritePrompt.
                                using (FileStream target = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                {
                                    // Maps are written with the extra false argument; the backup
                                    // action calls the overload without it.
                                    _masterOperations.Write(target, layout, decryptedData, false);
                                }
                                ATMessageBox.ShowInfo(_mainWindow, Resources.MapsFromSlaveFileDecryptionSuccess, MessageBoxButton.OK);
                            }
                            catch (OperationException decryptException)
                            {
                                Logger.Error(decryptException, Resources.CouldntCreateDecryptedMaps, decryptException.Message);
                                ATMessageBox.Show(_mainWindow, string.Format(Resources.CannotCreateDecryptedMaps, decryptException.Message), MessageBoxButton.OK);
                            }
                            catch (UnauthorizedAccessException f)
                            {
                                Logger.Error(f, Resources.NoPermissionToCreateFile, saveFileDialog.FileName);
                                ATMessageBox.Show(_mainWindow, Resources.CannotCreateFilePermission, MessageBoxButton.OK);
                            }
                            catch (IOException f)
                            {
                                Logger.Error(f, Resources.IoErrorCreateFile, saveFileDialog.FileName);
                                ATMessageBox.Show(_mainWindow, Resources.CannotCreateFileIo, MessageBoxButton.OK);
                            }
                            catch (Exception f)
                            {
                                Logger.Error(f, Resources.UnexpectedException, saveFileDialog.FileName);
                                ATMessageBox.Show(_mainWindow, Resources.CannotCreateFileIo, MessageBoxButton.OK);
                            }
                        }
                    }
                    else
                    {
                        ATMessageBox.Show(_mainWindow, Resources.CannotDecryptMapsFromSlaveFile, MessageBoxButton.OK);
                    }
                    MiddleWareProxy.IsReady = true;
                });

                // Marked not ready before the worker starts; the completion handler sets it back
                // to true.
                MiddleWareProxy.IsReady = false;
                worker.RunWorkerAsync();
            };

            ATAction saveBackupAction = new ATAction(
                Resources.SaveDecryptedBackup, Resources.SaveDecryptedBackup, PackIconKind.Backup, greenBrush, layout.CreateBackup && !slaveFile.VirtualRead);
            actionDialog.AddAction(saveBackupAction);
            saveBackupAction.ActionPerformed += delegate(ATAction action)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = string.Format(Resources.FileFilterPattern, _masterOperations.BackupFileFilter, Resources.AllFiles),
                    OverwritePrompt = true,
                    FileName = outputFileName
                };
                _mainWindow.WindowOverlayVisible = Visibility.Visible;
                bool? saveResult = saveFileDialog.ShowDialog(_mainWindow);
                _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                if (!(saveResult ?? false))
                {
                    return;
                }

                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(Resources.StartingBackupDecryptionFromFile, slaveFile);
                }

                // Same flow as map decryption, but the worker is created with false and the backup
                // file filter is offered.
                DecryptOperationWorker worker = new DecryptOperationWorker(MiddleWareProxy, Dispatcher, slaveFile.From, ecuData, layout, false);
                worker.ProgressChanged += MainWindowProgressHandler;
                worker.AddCompletedHandler(delegate (object o, RunWorkerCompletedEventArgs completedEventArgs)
                {
                    _mainWindow.ProgressValue = -1;
                    if (completedEventArgs.Error == null && !completedEventArgs.Cancelled)
                    {
                        EcuData decryptedData = completedEventArgs.Result as EcuData;
                        if (decryptedData == null)
                        {
                            ATMessageBox.Show(_mainWindow, Resources.NoValidDataReturnedByDecryptOp, MessageBoxButton.OK);
                        }
                        else
                        {
                            try
                            {
                                using (FileStream target = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                {
                                    // Written with the overload that takes no trailing flag,
                                    // unlike the map path.
                                    _masterOperations.Write(target, layout, decryptedData);
                                }
                                ATMessageBox.ShowInfo(_mainWindow, Resources.SlaveFileBackupSuccessfullyDecrypted, MessageBoxButton.OK);
                            }
                            catch (OperationException decryptException)
                            {
                                Logger.Error(decryptException, Resources.CannotSaveDecryptedBackup, decryptException.Message);
                                ATMessageBox.Show(_mainWindow, string.Format(Resources.CannotCreateDecryptedBackupFile, decryptException.Message), MessageBoxButton.OK);
                            }
                            catch (UnauthorizedAccessException f)
                            {
                                Logger.Error(f, Resources.NoPermissionToCreateFile, saveFileDialog.FileName);
                                ATMessageBox.Show(_mainWindow, Resources.CannotCreateFilePermission, MessageBoxButton.OK);
                            }
                            catch (IOException f)
                            {
                                Logger.Error(f, Resources.IoErrorCreateFile, saveFileDialog.FileName);
                                ATMessageBox.Show(_mainWindow, Resources.CannotCreateFileIo, MessageBoxButton.OK);
                            }
                            catch (Exception f)
                            {
                                Logger.Error(f, Resources.UnexpectedException, saveFileDialog.FileName);
                                ATMessageBox.Show(_mainWindow, Resources.CannotCreateFileIo, MessageBoxButton.OK);
                            }
                        }
                    }
                    else
                    {
                        ATMessageBox.Show(_mainWindow, Resources.CannotDecryptSlaveFileBackup, MessageBoxButton.OK);
                    }
                    MiddleWareProxy.IsReady = true;
                });

                MiddleWareProxy.IsReady = false;
                worker.RunWorkerAsync();
            };

            actionDialog.Title = Resources.DecryptSlaveFile;
            actionDialog.ActionText = Resources.WhatToDecrypt;
            actionDialog.Owner = Window.GetWindow(this);
            // AddCloseButton may return null, in which case the dialog is not shown at all.
            actionDialog.AddCloseButton(MiddleWareProxy, Application.Current.MainWindow)?.Show();
        }

        /// <summary>
        /// async void click handler: fetches the layout for the selected file's protocol and reads
        /// its descriptor, which the encrypt actions later use to build their output; any read
        /// error gives one generic message.
        /// </summary>
        private async void EncryptButtonClickHandler(object sender, RoutedEventArgs eventArgs)
        {
            if (_listBox.SelectedItem == null)
            {
                Logger.Error(Resources.SelectedSlaveFileIsNull);
                return;
            }

            ATSlaveFile slaveFile = _listBox.SelectedItem as ATSlaveFile;
            ATEcuLayout layout;
            try
            {
                layout = await MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(slaveFile.Protocol);
            }
            catch (InvalidClientIpServerError e)
            {
                Logger.Fatal(e, Resources.InvalidIpProblem);
                ATMessageBox.Show(_mainWindow, Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Resources.PleaseRestartApplication,
                    Resources.NetworkError);
                Application.Current.Shutdown();
                return;
            }
            catch (ServerError e)
            {
                Logger.Error(e, Resources.CouldNotAccessServerLayoutCarefulHere);
                ATMessageBox.Show(_mainWindow, Resources.ECULayoutCannotBeRetrievedFromServer, MessageBoxButton.OK);
                return;
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.UnexpectedExceptionCanNotContactServer);
                ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                return;
            }

            SlaveFileDescriptor descriptor;
            try
            {
                // Reads only the descriptor, not the full map data that the decrypt handler reads.
                descriptor = _slaveOperations.ReadSlaveFile(slaveFile.Path);
            }
            catch (Exception e)
            {
                Logger.Error(e, Resources.CouldNotReadSlaveFile);
                ATMessageBox.Show(_mainWindow, Resources.CouldNotReadSlaveFile, MessageBoxButton.OK);
                return;
            }

            Brush greenBrush = FindResource(ATTools.GreenBrushResourceKey) as Brush;
            ActionDialog actionDialog = new ActionDialog();
            ATAction encryptMapAction = new ATAction(
                Resources.EncryptMaps, Resources.EncryptMaps, PackIconKind.FloppyOutline, greenBrush, true);
            actionDialog.AddAction(encryptMapAction);
            // Picks a source file, reads it fully into memory, and hands the bytes to a worker for
            // the sender given by slaveFile.From; the overlay is hidden again on both the cancel
            // and continue paths.
            encryptMapAction.ActionPerformed += delegate (ATAction action)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = Resources.SelectFileToEncrypt,
                    Filter = string.Format(Resources.FileFilterPattern, _masterOperations.WriteFileFilter, Resources.AllFiles),
                    CheckFileExists = true
                };
                _mainWindow.WindowOverlayVisible = Visibility.Visible;
                if (!(openFileDialog.ShowDialog(_mainWindow) ?? false))
                {
                    _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                    return;
                }
                _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(Resources.StartingMapEncryptionFromFileToSlaveFile, openFileDialog.FileName, slaveFile.FromString, slaveFile.From);
                }

                byte[] dataToEncrypt;
                try
                {
                    dataToEncrypt = File.ReadAllBytes(openFileDialog.FileName);
                }
                catch (UnauthorizedAccessException f)
                {
                    Logger.Error(f, Resources.PermissionDeniedOnFile, openFileDialog.FileName);
                    ATMessageBox.Show(_mainWindow, Resources.CannotOpenFilePermission, MessageBoxButton.OK);
                    return;
                }
                catch (IOException f)
                {
                    Logger.Error(f, Resources.IoOnFile, openFileDialog.FileName);
                    ATMessageBox.Show(_mainWindow, Resources.CannotOpenFileIo, MessageBoxButton.OK);
                    return;
                }
                catch (Exception f)
                {
                    Logger.Error(f, Resources.UnexpectedExceptionOnFile, openFileDialog.FileName);
                    ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                    return;
                }

                // The worker receives raw bytes here, while the backup action passes parsed
                // EcuData and the layout.
                EncryptMapsOperationWorker worker = new EncryptMapsOperationWorker(MiddleWareProxy, Dispatcher, slaveFile.From, dataToEncrypt);
                worker.ProgressChanged += MainWindowProgressHandler;
                worker.AddCompletedHandler(delegate (object o, RunWorkerCompletedEventArgs completedEventArgs)
                {
                    _mainWindow.ProgressValue = -1;
                    if (completedEventArgs.Error == null && !completedEventArgs.Cancelled)
                    {
                        // The worker's result must be a byte array; anything else is reported as
                        // no valid data.
                        byte[] encryptedResult = completedEventArgs.Result as byte[];
                        if (encryptedResult == null)
                        {
                            ATMessageBox.Show(_mainWindow, Resources.NoValidDataReturnedByEncryptOp, MessageBoxButton.OK);
                        }
                        else
                        {
                            // The save dialog is shown only after encryption succeeds, so
                            // cancelling it discards the encrypted result without a message.
                            SaveFileDialog saveFileDialog = new SaveFileDialog
                            {
                                Filter = string.Format(Resources.FileFilterPattern, _slaveOperations.ReadFileFilter, Resources.AllFiles),
                                OverwritePrompt = true,
                                FileName = Path.GetFileNameWithoutExtension(openFileDialog.FileName)
                            };
                            // The worker is paused while the modal save dialog is open and resumed
                            // afterwards, whatever the user chose.
                            worker.Pause();
                            _mainWindow.WindowOverlayVisible = Visibility.Visible;
                            bool? result = saveFileDialog.ShowDialog(_mainWindow);
                            _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                            worker.Resume();
                            if (result ?? false)
                            {
                                try
                                {
                                    // Writes the encrypted maps to the chosen path together with
                                    // the slave file's descriptor.
                                    _slaveOperations.WriteSlaveEncryptedMaps(saveFileDialog.FileName, descriptor, encryptedResult);
                                    ATMessageBox.ShowInfo(_mainWindow, string.Format(Resources.SlaveMapsSuccessfullyEncrypted, slaveFile.FromString), MessageBoxButton.OK);
                                }
                                catch (OperationException encryptException)
                                {
                                    Logger.Error(encryptException, Resources.CouldNotEncryptSlaveMapsDueToException, encryptException.Message);
                                    ATMessageBox.Show(_mainWindow, string.Format(Resources.CannotCreateEncryptedMaps, encryptException.Message), MessageBoxButton.OK);
                                }
                                catch (UnauthorizedAccessException f)
                                {
                                    Logger.Error(f, Resources.NoPermissionToCreateFile, saveFileDialog.FileName);
                                    ATMessageBox.Show(_mainWindow, Resources.CannotCreateFilePermission, MessageBoxButton.OK);
                                }
                                catch (IOException f)
                                {
                                    Logger.Error(f, Resources.IoErrorCreateFile, saveFileDialog.FileName);
                                    ATMessageBox.Show(_mainWindow, Resources.CannotCreateFileIo, MessageBoxButton.OK);
                                }
                                catch (Exception f)
                                {
                                    Logger.Error(f, Resources.UnexpectedException, saveFileDialog.FileName);
                                    ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                                }
                            }
                        }
                    }
                    else
                    {
                        ATMessageBox.Show(_mainWindow, string.Format(Resources.CannotEncryptSlaveMaps, slaveFile.FromString), MessageBoxButton.OK);
                    }
                    MiddleWareProxy.IsReady = true;
                });
                MiddleWareProxy.IsReady = false;
                worker.RunWorkerAsync();
            };

            ATAction encryptBackupAction = new ATAction(
                Resources.EncryptBackup, Resources.EncryptBackup, PackIconKind.Backup, greenBrush, layout.CreateBackup && !slaveFile.VirtualRead);
            actionDialog.AddAction(encryptBackupAction);
            // Like map encryption, but the source file is parsed against the layout into EcuData
            // before the worker runs.
            encryptBackupAction.ActionPerformed += delegate (ATAction action)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = Resources.SelectFileToEncrypt,
                    Filter = string.Format(Resources.FileFilterPattern, _masterOperations.BackupFileFilter, Resources.AllFiles),
                    CheckFileExists = true
                };
                _mainWindow.WindowOverlayVisible = Visibility.Visible;
                if (!(openFileDialog.ShowDialog(_mainWindow) ?? false))
                {
                    _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                    return;
                }
                _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info(Resources.StartingBackupEncryptionFromFileToSlaveFile, openFileDialog.FileName, slaveFile.FromString, slaveFile.From);
                }

                EcuData ecuData;
                try
                {
                    // Parsing failures other than access and I/O errors fall to the catch-all and
                    // show the generic message.
                    ecuData = _masterOperations.ReadFile(openFileDialog.FileName, layout);
                }
                catch (UnauthorizedAccessException f)
                {
                    Logger.Error(f, Resources.PermissionDeniedOnFile, openFileDialog.FileName);
                    ATMessageBox.Show(_mainWindow, Resources.CannotOpenFilePermission, MessageBoxButton.OK);
                    return;
                }
                catch (IOException f)
                {
                    Logger.Error(f, Resources.IoOnFile, openFileDialog.FileName);
                    ATMessageBox.Show(_mainWindow, Resources.CannotOpenFileIo, MessageBoxButton.OK);
                    return;
                }
                catch (Exception f)
                {
                    Logger.Error(f, Resources.UnexpectedExceptionOnFile, openFileDialog.FileName);
                    ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                    return;
                }

                EncryptBackupOperationWorker worker = new EncryptBackupOperationWorker(MiddleWareProxy, Dispatcher, slaveFile.From, ecuData, layout);
                worker.ProgressChanged += MainWindowProgressHandler;
                worker.AddCompletedHandler(delegate (object o, RunWorkerCompletedEventArgs completedEventArgs)
                {
                    _mainWindow.ProgressValue = -1;
                    if (completedEventArgs.Error == null && !completedEventArgs.Cancelled)
                    {
                        EcuData encryptedData = completedEventArgs.Result as EcuData;
                        if (encryptedData == null)
                        {
                            ATMessageBox.Show(_mainWindow, Resources.NoValidDataReturnedByEncryptOp, MessageBoxButton.OK);
                        }
                        else
                        {
                            SaveFileDialog saveFileDialog = new SaveFileDialog
                            {
                                Filter = string.Format(Resources.FileFilterPattern, _slaveOperations.BackupFileFilter, Resources.AllFiles),
                                OverwritePrompt = true,
                                FileName = Path.GetFileNameWithoutExtension(openFileDialog.FileName)
                            };
                            worker.Pause();
                            _mainWindow.WindowOverlayVisible = Visibility.Visible;
                            bool? result = saveFileDialog.ShowDialog(_mainWindow);
                            _mainWindow.WindowOverlayVisible = Visibility.Collapsed;
                            worker.Resume();
                            // Equivalent to result ?? false: only an explicit OK proceeds.
                            if (result == true)
                            {
                                try
                                {
                                    // FileMode.Create truncates an existing target, which
                                    // OverwritePrompt already confirmed.
                                    using(FileStream target = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                    {
                                        // Writes the encrypted backup using the descriptor read
                                        // when the handler started.
                                        _slaveOperations.WriteSlaveEncryptedBackup(target, descriptor, layout, encryptedData);
                                    }
                                    ATMessageBox.ShowInfo(_mainWindow, string.Format(Resources.SlaveBackupSuccessfullyEncrypted, slaveFile.FromString), MessageBoxButton.OK);
                                }
                                catch (OperationException encryptException)
                                {
                                    Logger.Error(encryptException, Resources.CouldNotEncryptSlaveBackupDueToException, encryptException.Message);
                                    ATMessageBox.Show(_mainWindow, string.Format(Resources.CannotCreateEncryptedBackypFile, encryptException.Message), MessageBoxButton.OK);
                                }
                                catch (UnauthorizedAccessException f)
                                {
                                    Logger.Error(f, Resources.NoPermissionToCreateFile, saveFileDialog.FileName);
                                    ATMessageBox.Show(_mainWindow, Resources.CannotCreateFilePermission, MessageBoxButton.OK);
                                }
                                catch (IOException f)
                                {
                                    Logger.Error(f, Resources.IoErrorCreateFile, saveFileDialog.FileName);
                                    ATMessageBox.Show(_mainWindow, Resources.CannotCreateFileIo, MessageBoxButton.OK);
                                }
                                catch (Exception f)
                                {
                                    Logger.Error(f, Resources.UnexpectedExceptionOnFile, openFileDialog.FileName);
                                    ATMessageBox.Show(_mainWindow, Resources.UnexpectedException, MessageBoxButton.OK);
                                }
                            }
                        }
                    }
                    else
                    {
                        ATMessageBox.Show(_mainWindow, string.Format(Resources.CannotEncryptSlaveBackup, slaveFile.FromString), MessageBoxButton.OK);
                    }
                    MiddleWareProxy.IsReady = true;
                });
                MiddleWareProxy.IsReady = false;
                worker.RunWorkerAsync();
            };

            actionDialog.Title = Resources.EncryptFileForSlave;
            actionDialog.ActionText = Resources.WhatToEncrypt;
            actionDialog.Owner = Window.GetWindow(this);
            actionDialog.AddCloseButton(MiddleWareProxy, Application.Current.MainWindow)?.Show();
        }

        /// <summary>
        /// Watcher callback on a thread-pool thread: Created adds the file, Deleted removes it, and
        /// other change types are ignored; async void, so the add is not awaited by the watcher.
        /// </summary>
        private async void SlaveFilesWatcherChanged(object sender, FileSystemEventArgs e)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(Resources.SlaveFilesDirectoryChanged, e.FullPath, e.ChangeType);
            }
            if (e.ChangeType == WatcherChangeTypes.Created)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(Resources.SlaveFileWasCreated, e.Name);
                }
                await AddSlaveFile(e.FullPath);
            }
            else if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(Resources.SlaveFileWasDeleted, e.Name);
                }
                RemoveSlaveFile(e.FullPath);
            }
        }

        /// <summary>
        /// Applies a rename on the UI thread, where _files may be enumerated: the matching entry
        /// gets the new path and its map key is moved, e.g. an entry at old a.ext now answers to
        /// new b.ext.
        /// </summary>
        private void SlaveFilesWatcherRenamed(object sender, RenamedEventArgs e)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(Resources.SlaveFileRenamed, e.OldName, e.Name);
            }

            Dispatcher.InvokeAsync(delegate
            {
                foreach (ATSlaveFile file in _files)
                {
                    if (file.Path == e.OldFullPath)
                    {
                        file.Path = e.FullPath;
                        _filesMap.TryRemove(e.OldFullPath, out _);
                        _filesMap.TryAdd(e.FullPath, file);
                    }
                }
            });
        }

        private void OpenSlaveFilesDirectoryButtonClickHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passing a folder path to Process.Start opens it in the shell; any failure is
                // only logged, with no message to the user.
                Process.Start(_slaveFilesDirectory);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, Resources.FailedToOpenSlaveFilesDirectory);
            }
        }

        /// <summary>
        /// Imports dropped files into the slave folder one by one: files already in it and files
        /// with another extension are refused with a message, and the rest are copied when Ctrl is
        /// held and moved otherwise. The list is not changed here; the watcher's Created event,
        /// when active, adds the file.
        /// </summary>
        private void ImportSlaveFilesDropHandler(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Note that you can have more than one file.
                string[] droppedFilePaths = (string[])e.Data.GetData(DataFormats.FileDrop);

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug(Resources.NumberOfFilesBeingCopied, droppedFilePaths.Length);
                }

                foreach (string droppedFilePath in droppedFilePaths)
                {
                    // Plain string comparison against the normalised folder path, e.g. dropping a
                    // file from the slave folder itself onto the panel is refused.
                    if (Path.GetDirectoryName(droppedFilePath) == _slaveFilesDirectory)
                    {
                        ATMessageBox.Show(Window.GetWindow(this), string.Format(Resources.AlreadyInSlaveFileDirectory, Path.GetFileName(droppedFilePath)), MessageBoxButton.OK);
                        Logger.Warn(Resources.NotCopiedFileToSameLocation);
                        continue;
                    }

                    // Exact, case-sensitive comparison with the configured extension, including
                    // its leading dot as returned by Path.GetExtension.
                    if (Path.GetExtension(droppedFilePath) != Resources.SlaveFileExtension)
                    {
                        ATMessageBox.Show(Window.GetWindow(this), string.Format(Resources.InvalidFileFormat, Path.GetFileName(droppedFilePath)), MessageBoxButton.OK);
                        Logger.Warn(Resources.NotCopiedFileDueToExtension, Path.GetExtension(droppedFilePath));
                        continue;
                    }

                    try
                    {
                        if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug(Resources.CopyingFile, droppedFilePath);
                            }

                            // File.Copy without the overwrite flag throws IOException if the
                            // target name already exists, which the handler below reports.
                            File.Copy(droppedFilePath, Path.Combine(_slaveFilesDirectory, Path.GetFileName(droppedFilePath)));
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug(Resources.MovingFile, droppedFilePath);
                            }

                            // File.Move also throws IOException when the target exists, so
                            // existing slave files are never replaced.
                            File.Move(droppedFilePath, Path.Combine(_slaveFilesDirectory, Path.GetFileName(droppedFilePath)));
                        }

                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        Logger.Error(exception, Resources.FailedToImportSlaveFile, droppedFilePath);
                        ATMessageBox.Show(Window.GetWindow(this), string.Format(Resources.CouldNotBeAddedToSlaveFileDirectory, Path.GetFileName(droppedFilePath),exception.Message), MessageBoxButton.OK);
                    }
                    catch (IOException exception)
                    {
                        Logger.Error(exception, Resources.FailedToImportSlaveFile, droppedFilePath);
                        ATMessageBox.Show(Window.GetWindow(this), string.Format(Resources.CouldNotBeAddedToSlaveFileDirectory, Path.GetFileName(droppedFilePath),exception.Message), MessageBoxButton.OK);
                    }
                }
            }
        }

        private void ShiftSearchSlaveFilesClickHandler(object sender, RoutedEventArgs e)
        {
            // True only when Ctrl alone is held; Ctrl plus Shift yields false and runs the
            // incremental search.
            bool clear = Keyboard.Modifiers == ModifierKeys.Control;

            SearchSlaveFiles(clear);
        }

        private void ResolverForSlavesClickHandler(object sender, RoutedEventArgs e)
        {
            Process.Start(@"http://slave-resolver.example/");
            // Marks the routed event handled so it does not bubble further.
            e.Handled = true;
        }

        /// <summary>
        /// Fetches the metadata for one sender once, keeps it, and tells listeners through Resolved
        /// when it arrives.
        /// </summary>
        private sealed class SlaveMetadataResolver
        {
            private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            /// <summary>
            /// Copied from the file at construction, so the resolver keeps no reference to the
            /// ATSlaveFile.
            /// </summary>
            private readonly uint _from;
            private readonly MwProxy _mwProxy;

            public delegate void SlaveMetadataResolvedHandler(object sender, ATSlaveMetadata metadata);

            /// <summary>
            /// Raised at most once, after a successful fetch; never raised when the fetch fails.
            /// </summary>
            public event SlaveMetadataResolvedHandler Resolved;

            public SlaveMetadataResolver(MwProxy mwProxy, ATSlaveFile slaveFile)
            {
                _mwProxy = mwProxy;
                _from = slaveFile.From;
                IsResolved = false;
            }

            public bool IsResolved { get; private set; }

            public ATSlaveMetadata Metadata { get; private set; }

            /// <summary>
            /// async void: any exception from the fetch or from a Resolved handler is caught and
            /// logged here. IsResolved becomes true only after all handlers returned normally; if
            /// one throws, Metadata is already set but IsResolved stays false.
            /// </summary>
            public async void AsyncResolve()
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Resolving metadata of slave {0}", _from);
                }

                try
                {
                    Metadata = await _mwProxy.GetSlaveMetadata(_from);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Metadata of slave {0} resolved", _from);
                    }

                    // Handlers run before the flag is set, so code checking IsResolved afterwards
                    // sees true only once every listener has been told.
                    Resolved?.Invoke(this, Metadata);
                    IsResolved = true;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to resolve metadata of slave {0}", _from);
                }
            }
        }
    }
}
