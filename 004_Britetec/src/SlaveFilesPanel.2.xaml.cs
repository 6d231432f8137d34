/*
 * Lists the slave archive files kept in one folder under the user's documents folder. From a
 * selected file, the user can decrypt maps or a backup, or encrypt new maps or a backup for that
 * file's sender. A scan reads each file's descriptor in the background and keeps a cache keyed by
 * full path in step with the bound list. The scan runs on load or from the refresh button, and
 * afterwards a FileSystemWatcher follows creates, deletes and renames. When a list row loads it
 * starts a metadata lookup for its sender, and the answer fills in the row's name and icon. The
 * decrypt and encrypt buttons fetch the ECU layout from the server, offer map or backup actions,
 * and run a worker that marks the middleware busy until its completion handler frees it again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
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
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using NLog;
using IOFile = System.IO.File;

namespace Britetec
{
	/// <summary>
	/// <see cref="UserControl"/> for managing slave files.
	/// </summary>
	public sealed partial class SlaveFilesPanel : UserControl
	{
		/// <summary>
		/// Shared by all instances of the panel; the nested resolver class keeps a logger of its
		/// own.
		/// </summary>
		private static readonly Logger LogHandler = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Backing store for Refreshing. It is registered without metadata, so its default is
		/// false; the constructor also sets it explicitly.
		/// </summary>
		private static readonly DependencyProperty RefreshingProperty = DependencyProperty.Register(nameof(Refreshing), typeof(bool), typeof(SlaveFilesPanel));

		/// <summary>
		/// Hosting window. It owns the message boxes and file dialogs, and it supplies the blur
		/// overlay and the progress bar used during operations.
		/// </summary>
		private MainWindow front;
		/// <summary>
		/// Both this and slaveOperations wrap the same middleware proxy. The master side supplies
		/// the map and backup file filters and writers; the slave side reads and writes slave
		/// archives.
		/// </summary>
		private MasterOperations masterOperations;
		private SlaveOperations slaveOperations;

		/// <summary>
		/// Bound list shown by fileListBox. Each add, remove and rename runs through the dispatcher
		/// or inside a UI event handler, because the list view expects changes from its own thread.
		/// </summary>
		private readonly ObservableCollection<ATSlaveFile> slaveFiles = new ObservableCollection<ATSlaveFile>();
		/// <summary>
		/// The same files keyed by full path. Entries enter here before they reach slaveFiles.
		/// Removal here is immediate, while the list removal is posted later, so this cache decides
		/// whether a path counts as known.
		/// </summary>
		private readonly ConcurrentDictionary<string, ATSlaveFile> slaveFileCache = new ConcurrentDictionary<string, ATSlaveFile>();
		/// <summary>
		/// Guards the check-and-set of Refreshing so that two refresh requests cannot both start a
		/// scan.
		/// </summary>
		private object refreshingLock = new object();
		/// <summary>
		/// One metadata resolver per sender id (From), so all files from one sender share a single
		/// middleware lookup. It is used only from row Loaded events and the clearing refresh.
		/// </summary>
		private Dictionary<uint, SlaveMetadataResolver> ObdMbCommIdMdResolver = new Dictionary<uint, SlaveMetadataResolver>();
		/// <summary>
		/// Absolute folder path. It is enumerated, watched, and compared as a string against the
		/// directory of each dropped file.
		/// </summary>
		private string slaveFolderPath;
		/// <summary>
		/// Null whenever no watcher is active: after unload, while a scan runs, and before the
		/// first scan has finished.
		/// </summary>
		private FileSystemWatcher fileSystemWatcher;

		/// <summary>
		/// Constructor initializing the <see cref="SlaveFilesPanel"/>.
		/// </summary>
		/// <param name="frontReference"> The <see cref="MainWindow"/> hosting this panel.</param>
		/// <param name="mwProxyReference"> The middleware proxy.</param>
		public SlaveFilesPanel(MainWindow frontReference, MwProxy mwProxyReference)
		{
			front = frontReference;
			// The proxy must be set before the operations objects below, which are built from it.
			MiddleWareProxy = mwProxyReference;
			//Set the refreshing flag in the constructor to prevent a CTD while switching between panels.
			Refreshing = false;

			masterOperations = new MasterOperations(MiddleWareProxy);
			slaveOperations = new SlaveOperations(MiddleWareProxy);

			// Personal resolves to the user's documents folder. GetFullPath turns the combined
			// path into absolute form before it is stored and compared.
			slaveFolderPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Constants.DefaultSlaveFolderName));

			if (!Directory.Exists(slaveFolderPath))
			{
				if (LogHandler.IsDebugEnabled)
				{
					LogHandler.Debug("Slave file folder does not yet exist at Path: {0}.", slaveFolderPath);
				}

				// A failure to create the folder is logged, not thrown, so the panel still opens.
				// The scan later reports the missing folder and starts no watcher.
				try
				{
					Directory.CreateDirectory(slaveFolderPath);

					if (LogHandler.IsDebugEnabled)
					{
						LogHandler.Debug("Created Slave File Folder at: {0}.", slaveFolderPath);
					}
				}
				catch (UnauthorizedAccessException e)
				{
					LogHandler.Error(e, "Could not create Slave File Folder, because of missing permissions");
				}
				catch (IOException e)
				{
					LogHandler.Error(e, "Could not create Slave File Folder, because of an IOException");
				}
			}

			// Binding against the panel itself exposes SlaveFiles and Refreshing to the XAML.
			DataContext = this;

			// The main window sends back clicks to every registered panel; FrontBackClick ignores
			// them while this panel is hidden.
			front.RegisterForBackClickEvent(FrontBackClick);

			InitializeComponent();

			//Manually reset the sorting of the list.
			fileListBox.Items.SortDescriptions.Clear();
			// Sorting needs fileListBox, which exists only after InitializeComponent. Rows are
			// ordered by the sender id From, highest first, and any sort set in XAML is replaced.
			fileListBox.Items.SortDescriptions.Add(new SortDescription(nameof(ATSlaveFile.From), ListSortDirection.Descending));
		}

		// ================== GETTER / SETTER ====================

		/// <summary>
		/// Gets the middleware proxy.
		/// </summary>
		public MwProxy MiddleWareProxy { get; private set; }

		/// <summary>
		/// Gets the slave files.
		/// </summary>
		public ObservableCollection<ATSlaveFile> SlaveFiles => slaveFiles;

		/// <summary>
		/// Gets whether this instance is currently refreshing its data.
		/// </summary>
		public bool Refreshing 
		{ 
			// GetValue belongs to the panel's own thread. The getter is read only from
			// RefreshFileList(bool), which the Loaded event and the refresh button call.
			get => (bool)GetValue(RefreshingProperty);

			private set
			{
				// Writes are marshalled to the dispatcher because the background scan clears the
				// flag when it finishes.
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				{
					SetValue(RefreshingProperty, value);
				}); 
			} 
		}

		// =================== INIT METHODS ======================

		/// <summary>
		/// Handler for when the panel is loaded.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// No clear here. The cache outlives an unload, so loading the panel again re-reads
			// only new or changed files.
			RefreshFileList(false);
		}

		/// <summary>
		/// Handler for when the panel is unloaded.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			// With its events stopped and the reference dropped, the next scan sees null and
			// creates a fresh watcher.
			if (fileSystemWatcher != null)
			{
				//Remove the File system watcher
				fileSystemWatcher.EnableRaisingEvents = false;
				fileSystemWatcher = null;
			}
		}

		/// <summary>
		/// Initializes the specified <see cref="ATSlaveFile"/>.
		/// </summary>
		/// <param name="atSlaveFile"> The specified <see cref="ATSlaveFile"/>.</param>
		/// <param name="atSlaveMetadata"> The returned metadata.</param>
		private void InitializeSlaveFile(ATSlaveFile atSlaveFile, ATSlaveMetadata atSlaveMetadata)
		{
			// Called when a sender's metadata is available, possibly once per row load. The name
			// is overwritten every time; the icon is set only while the row still has none.
			atSlaveFile.FromString = atSlaveMetadata.Name;

			// A missing or empty icon byte array leaves the row without an image instead of trying
			// to decode nothing.
			if (atSlaveFile.Icon == null && atSlaveMetadata.Icon != null && atSlaveMetadata.Icon.Length != 0)
			{
				using (MemoryStream bitmapStream = new MemoryStream(atSlaveMetadata.Icon))
				{
					BitmapImage imageSource = new BitmapImage();
					imageSource.BeginInit();
					// OnLoad makes EndInit read the whole stream at once, so the using block can
					// dispose the MemoryStream straight after.
					imageSource.CacheOption = BitmapCacheOption.OnLoad;
					imageSource.StreamSource = bitmapStream;
					imageSource.EndInit();
					// A frozen bitmap can be shared across threads, so it stays usable wherever
					// the metadata handler happens to run.
					imageSource.Freeze();
					atSlaveFile.Icon = imageSource;
				}
			}
		}

		// =================== UTIL -  METHODS ======================

		/// <summary>
		/// Removes the specified slave file from all collections.
		/// </summary>
		/// <param name="perviousFilePath"> The previously known path to the file.</param>
		/// <returns> true, if the file was removed; otherwise false.</returns>
		private bool RemoveSlaveFileFromCollections(string perviousFilePath)
		{
			// The cache entry goes at once. The visible row is removed later on the dispatcher,
			// and this call does not wait, so the list may briefly lag behind the cache.
			if (slaveFileCache.TryRemove(perviousFilePath, out ATSlaveFile removedFile))
			{
				Dispatcher.InvokeAsync(() =>
				{
					slaveFiles.Remove(removedFile);
				});

				return true;
			}

			// False when the path was never cached, for example a delete event for a file whose
			// descriptor could not be read.
			return false;
		}

		/// <summary>
		/// Reloads an already known slave file at the given path.
		/// </summary>
		/// <param name="fullPath"> The full path of the file to reload.</param>
		/// <returns> null, if the file was not known; otherwise whether it was added again.</returns>
		private async Task<bool?> UpdateSlaveCollectionFileAsync(string fullPath)
		{
			// Only known files are reloaded. A path missing from the cache returns null, so
			// callers can tell it apart from a failed re-read.
			if (!RemoveSlaveFileFromCollections(fullPath))
			{
				return null;
			}

			// The old entry is dropped first so that TryAdd in AddSlaveCollectionFileAsync accepts
			// the rebuilt one. True means the file is listed again. False means the re-read failed
			// and the file is now unlisted, or another add cached the path first.
			return await AddSlaveCollectionFileAsync(fullPath);
		}

		/// <summary>
		/// Added (the scan and the watcher call it): reads the descriptor of the slave file at the
		/// given path and lists the file under its sender, with the protocol of the ECU list the
		/// descriptor names (null when the list lacks it).
		/// </summary>
		/// <param name="fullPath"> The full path of the file to add.</param>
		/// <returns> true, if the file was added; false, if it could not be read or is already listed.</returns>
		private async Task<bool> AddSlaveCollectionFileAsync(string fullPath)
		{
			ATSlaveFile slaveFile;
			try
			{
				// Descriptor parsing runs on the thread pool, so neither the scan nor the watcher
				// handler blocks on file I/O.
				SlaveFileDescriptor descriptor = await Task.Run(() => slaveOperations.LoadDescriptor(fullPath));
				// A version 1 file names no ECU; -1 matches any ECU of the engine and method.
				SlaveFileProtocolDescriptor protocol = descriptor.GetProtocol(-1);
				// When EcuList is null the entry gets a null protocol. The decrypt and encrypt
				// buttons later request the layout for whatever protocol is stored here.
				slaveFile = new ATSlaveFile(fullPath, MiddleWareProxy.EcuList?.GetProtocol(protocol.ModelId, protocol.EcuId, protocol.MethodId), descriptor.TimeStamp, descriptor.VirtualRead)
				{
					From = descriptor.From,
					To = descriptor.To
				};
			}
			catch (Exception ex) when (ex is OperationException || ex is IOException || ex is UnauthorizedAccessException)
			{
				LogHandler.Error(ex, "Could not read Slave File {0}.", fullPath);
				return false;
			}

			// TryAdd rejects a path that is already cached, for example when a watcher Created
			// event and a scan read the same file. The freshly built entry is then discarded.
			if (!slaveFileCache.TryAdd(fullPath, slaveFile))
			{
				return false;
			}

			// Awaited, so the row is in slaveFiles before the task reports success.
			await Dispatcher.InvokeAsync(() => slaveFiles.Add(slaveFile));
			return true;
		}

		/// <summary>
		/// Refreshes the <see cref="ListBox"/> showing the Slave Files.
		/// </summary>
		/// <param name="clear"> true, if all files should be removed; otherwise false.</param>
		private void RefreshFileList(bool clear)
		{
			// The lock covers only the flag check and set; the scan itself runs outside it.
			lock (refreshingLock)
			{
				if (Refreshing)
				{
					// A request that arrives during a scan is dropped, not queued, including a
					// Ctrl refresh that asked for a clear.
					LogHandler.Error("A RefreshFileList Operation is already running. Won't start a new one!");

					return;
				}

				//Set the refreshing flag
				Refreshing = true;
			}

			// The watcher stays off for the whole scan so its events do not compete with the
			// enumeration. The background scan creates a new watcher at the end.
			if (fileSystemWatcher != null)
			{
				//Remove the File system watcher
				fileSystemWatcher.EnableRaisingEvents = false;
				fileSystemWatcher = null;
			}

			//A slave folder path change may require us to clear the file list
			if (clear)
			{
				if (LogHandler.IsInfoEnabled)
				{
					LogHandler.Info("Clearing anything in the ListBox to add new files.");
				}

				// Rows lose their name and icon before they are dropped. The resolvers are cleared
				// too, so metadata is fetched and icons are decoded again for the rebuilt rows.
				foreach (ATSlaveFile item in slaveFiles)
				{
					item.FromString = null;
					item.Icon = null;
				}
				ObdMbCommIdMdResolver.Clear();
				slaveFileCache.Clear();
				slaveFiles.Clear();
			}

			// Without a folder there is nothing to scan or watch. The flag is reset so a later
			// refresh can try again; no watcher runs until then.
			if (!Directory.Exists(slaveFolderPath))
			{
				LogHandler.Error("Slave Folder Path Doesn't exist at Path: {0}", slaveFolderPath);

				//Clear the refreshing flag
				lock (refreshingLock)
				{
					Refreshing = false;
				}

				return;
			}

			//Start a new task reading the core files...to keep the ui responsive
			Task.Factory.StartNew(RefreshFileList, TaskCreationOptions.LongRunning);
		}

		/// <summary>
		/// This method scans the slave file directory for file changes and updates the file list.
		/// </summary>
		/// <param name="state"> The task state.</param>
		/// <returns> A <see cref="Task"/>.</returns>
		private async Task RefreshFileList(object state)
		{
			// Runs on a pool thread, started by RefreshFileList(bool) without being awaited. Each
			// file on disk is sorted by the cache: cached with an equal last-write time is
			// skipped, cached but changed is reloaded, unknown is added. Cached paths no longer on
			// disk are then removed. Example: a unchanged, b rewritten, c new, and d still cached
			// but deleted gives Searched 3, Rewatched 1, Updated 1, Watched 1, Removed 1 when both
			// reads succeed.
			Stopwatch stopwatch = Stopwatch.StartNew();

			if (LogHandler.IsDebugEnabled)
			{
				LogHandler.Debug("Start searching for new Slave Files.");
			}

			// These counters feed only the closing debug log.
			uint totalEstimations = 0;
			uint updatedEstimations = 0;
			uint alreadyWatchedFiles = 0;
			uint newlyWatchedFiles = 0;
			uint newlyWatchedFilesFaulted = 0;
			uint removedFiles = 0;

			// Adds and reloads start inside the loop without being awaited there, so descriptor
			// reads for many files overlap.
			List<Task<bool>> newSlaveFilesTasks = new List<Task<bool>>();
			List<Task<bool?>> watchedSlaveFilesTasks = new List<Task<bool?>>();

			try
			{
				// Holds every enumerated path, so the removal pass below never drops a file that
				// an add task may be caching at that moment.
				var filesKeys = new HashSet<string>();

				// Top folder only, which matches the watcher; it is created without subdirectory
				// watching.
				foreach (string filePath in Directory.EnumerateFiles(slaveFolderPath, "*" + Constants.SlaveFileExtension, SearchOption.TopDirectoryOnly))
				{
					filesKeys.Add(filePath);

					totalEstimations++;

					if (LogHandler.IsTraceEnabled)
					{
						LogHandler.Trace("Handling: {0}", filePath);
					}

					if (slaveFileCache.TryGetValue(filePath, out ATSlaveFile foundFile))
					{
						// Exact equality with the entry's FileTimestamp. Any difference, earlier
						// or later, triggers a reload.
						if (IOFile.GetLastWriteTime(filePath) == foundFile.FileTimestamp)
						{
							alreadyWatchedFiles++;   //The file was alread resolved, so skip
						}
						else
						{
							watchedSlaveFilesTasks.Add(UpdateSlaveCollectionFileAsync(filePath));
						}
					}
					else
					{
						newSlaveFilesTasks.Add(AddSlaveCollectionFileAsync(filePath));
					}
				}

				// ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this
				// loop does not disturb the iteration.
				foreach (string slaveFileKey in slaveFileCache.Keys)
				{
					if (!filesKeys.Contains(slaveFileKey))
					{
						if (RemoveSlaveFileFromCollections(slaveFileKey))
						{
							removedFiles++;
						}
					}
				}
			}
			catch (IOException e)
			{
				// An enumeration failure still lets the tasks already started finish and the
				// watcher start. Only files not yet reached are missed this round.
				LogHandler.Error(e, "Could not enumerate files for SlaveFileView.");
			}

			// Both lists are awaited before counting, so the summary covers every read started
			// above.
			await Task.WhenAll(newSlaveFilesTasks);
			await Task.WhenAll(watchedSlaveFilesTasks);

			foreach (Task<bool> task in newSlaveFilesTasks)
			{
				/* Check if the task has completed */
				if (task.IsCompleted)
				{
					/* The task is complete, check if it completed successfully */
					if (task.Result)
					{
						newlyWatchedFiles++;
					}
					else
					{
						newlyWatchedFilesFaulted++;
					}
				}
			}
			foreach (Task<bool?> task in watchedSlaveFilesTasks)
			{
				if (task.IsCompleted)
				{
					System.Nullable<bool> updateCollectionResult = task.Result;
					// A reload that returns false dropped its old entry and could not add it back,
					// so it counts as removed. Null, meaning the path left the cache in the
					// meantime, is counted nowhere.
					if (updateCollectionResult == true)
					{
						updatedEstimations++;
					}
					else if(updateCollectionResult == false)
					{
						removedFiles++;
					}
				}
			}

			// Created only when absent. Changed is not subscribed, so a file edited in place is
			// picked up only by the timestamp check of a later scan.
			if (fileSystemWatcher == null)
			{
				fileSystemWatcher = new FileSystemWatcher()
				{
					Path = slaveFolderPath,
					Filter = "*" + Constants.SlaveFileExtension
				};

				fileSystemWatcher.Created += FileSystemWatcher_OnChanged;
				fileSystemWatcher.Deleted += FileSystemWatcher_OnChanged;
				fileSystemWatcher.Renamed += FileSystemWatcher_OnRenamed;

				// Raising is switched on last, after all handlers are attached.
				fileSystemWatcher.EnableRaisingEvents = true;
			}

			if (LogHandler.IsDebugEnabled)
			{
				LogHandler.Debug("Searching for new Slave Files Took {0}ms, Searched: {1}, Updated: {2},Rewatched: {3}, Watched: {4}, Failed: {5}, Removed: {6}", 
					stopwatch.ElapsedMilliseconds, totalEstimations, updatedEstimations, alreadyWatchedFiles, newlyWatchedFiles, 
					newlyWatchedFilesFaulted, removedFiles);
				LogHandler.Debug("Currently {0} Slave Files.", slaveFiles.Count);
			}

			//Clear the refreshing flag
			lock (refreshingLock)
			{
				// Cleared last, after the watcher is running, so a new refresh cannot start while
				// this one is still finishing.
				Refreshing = false;
			}
		}

		/// <summary>
		/// Handler for the back click of the main window, invokes the callback while this panel is visible.
		/// </summary>
		/// <param name="callback"> The callback to invoke.</param>
		private void FrontBackClick(MainWindow.BackClickCallBackHandler callback)
		{
			// Every registered panel receives the main window's back clicks; only the visible one
			// acts on them.
			if (!IsVisible)
			{
				return;
			}

			callback();
		}

		/// <summary>
		/// Event handling method for when a file operation makes progress. Used to update the visual state.
		/// </summary>
		/// <param name="sender"> The sending opject.</param>
		/// <param name="e"> The <see cref="ProgressChangedEventArgs"/>.</param>
		private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Workers are built with the panel's Dispatcher, and their percentage goes straight to
			// the main window's bar.
			front.ProgressValue = e.ProgressPercentage;

			if (LogHandler.IsTraceEnabled)
			{
				LogHandler.Trace("ProgressValue is now at: {0}.", e.ProgressPercentage);
			}

			// A negative percentage switches the bar to indeterminate; nothing in this panel
			// switches it back.
			if (e.ProgressPercentage < 0)
			{
				front.IsProgressBarIndeterminate = true;
			}
		}

		// ====================== CALLBACK METHODS =======================

		/// <summary>
		/// Handler for when a core file is loaded.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private void OnFilenameLoaded(object sender, RoutedEventArgs e)
		{
			// The sender is the row's Grid from the item template. A row whose DataContext is not
			// an ATSlaveFile is ignored.
			Grid grid = sender as Grid;
			ATSlaveFile atSlaveFile = grid.DataContext as ATSlaveFile;
			if (atSlaveFile == null)
			{
				return;
			}

			// The first row for a sender creates and starts that sender's resolver; later rows
			// with the same From reuse it.
			if (!ObdMbCommIdMdResolver.TryGetValue(atSlaveFile.From, out SlaveMetadataResolver mdResolver))
			{
				mdResolver = new SlaveMetadataResolver(MiddleWareProxy, atSlaveFile);
				ObdMbCommIdMdResolver.Add(atSlaveFile.From, mdResolver);
				mdResolver.ResolveAsync();
			}

			// If unresolved, the handler fills this row when the answer arrives; if resolved, the
			// row is filled now. After a failed resolution IsResolved stays false, so handlers
			// added later never run and the row keeps no name.
			if (!mdResolver.IsResolved)
			{
				mdResolver.AddResolvedHandler((resolver, atSlaveMetadata) => InitializeSlaveFile(atSlaveFile, atSlaveMetadata));
			}
			else
			{
				InitializeSlaveFile(atSlaveFile, mdResolver.Metadata);
			}

			//Ensure the user can use the keyboard to navigate the list.
			FocusManager.SetFocusedElement(FocusManager.GetFocusScope(fileListBox), fileListBox);
			Keyboard.Focus(fileListBox);
		}

		/// <summary>
		/// Handler for when the decrypt button is pressed.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private async void OnBtReadMapsClick(object sender, RoutedEventArgs e)
		{
			// Decrypt flow: fetch the layout for the selected file's protocol, load and validate
			// the file's ECU data, then offer map data or backup extraction through an
			// ActionDialog. The chosen action's handler asks for a target file and runs a
			// DecryptOperationWorker.
			Brush brush = null;
			ActionDialog actionScreen = null;
			ATAction atAction = null;

			// Both buttons start with this check; the as-cast below relies on the list holding
			// ATSlaveFile items.
			if (fileListBox.SelectedItem == null)
			{
				LogHandler.Error("The Selected Item in the File List was null!");

				return;
			}

			var selectedItem = fileListBox.SelectedItem as ATSlaveFile;

			ATEcuLayout protocolLayout;

			try
			{
				// The layout controls how the slave file is parsed and what can be extracted. The
				// protocol stored in the list entry is passed as it is.
				protocolLayout = await MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(selectedItem.Protocol);
			}
			catch (InvalidClientIpServerError ex)
			{
				// A rejected client cannot use the server at all, so the user is told and the
				// whole application shuts down.
				LogHandler.Fatal(ex, "An ServerError occurred, could not retrieve the Ecu Layout from the Server, but the Client is invalid! Error:");
				ATMessageBox.Show(front, Properties.Resources.InvalidClientIpServerError + System.Environment.NewLine + System.Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
				Application.Current.Shutdown();
				return;
			}
			catch (ServerError ex)
			{
				LogHandler.Error(ex ,"An ServerError occurred, could not retrieve the Ecu Layout from the Server!");
				ATMessageBox.Show(front, Properties.Resources.ECULayoutCannotBeRetrievedFromServer, MessageBoxButton.OK);
				return;
			}
			catch (Exception ex)
			{
				LogHandler.Error(ex, "An ServerError occurred, could not retrieve the Ecu Layout from the Server!");
				ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
				return;
			}

			EcuData decryptedData;
			try
			{
				// Index 0 is passed to LoadEcuData. VirtualRead is copied from the list entry,
				// which took it from the descriptor during the scan.
				decryptedData = slaveOperations.LoadEcuData(selectedItem.Path, protocolLayout, 0);
				decryptedData.VirtualRead = selectedItem.VirtualRead;
			}
			catch (UnauthorizedAccessException e2)
			{
				LogHandler.Error(e2, "Cannot open slave file {0}, no permission", selectedItem.Path);
				ATMessageBox.Show(front, Properties.Resources.CannotOpenSlaveFilePermission, MessageBoxButton.OK);
				return;
			}
			catch (IOException e2)
			{
				LogHandler.Error(e2, "Cannot open slave file {0}, IO error", selectedItem.Path);
				ATMessageBox.Show(front, Properties.Resources.CannotOpenSlaveFileIo, MessageBoxButton.OK);
				return;
			}
			catch (OperationException e2)
			{
				LogHandler.Error(e2, "Slave file error, {0}", e2.Message);
				ATMessageBox.Show(front, string.Format(Properties.Resources.SlaveFileNotValid, e2.Message), MessageBoxButton.OK);
				return;
			}
			catch (Exception e2)
			{
				LogHandler.Error(e2, "An ServerError occurred, could not retrieve the Ecu Layout from the Server!");
				ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
				return;
			}

			// Data that does not fit the layout stops the flow here, before any dialog is shown.
			if (!decryptedData.IsValidForLayout(protocolLayout))
			{
				ATMessageBox.Show(front, Properties.Resources.NoValidECUInSlaveFile, MessageBoxButton.OK);
				return;
			}

			string prefillFilenameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(selectedItem.Path);
			brush = FindResource("ATCyan") as Brush;
			actionScreen = new ActionDialog();
			// The last argument is true for map data. For backup it is true only when the layout
			// supports backups and the file is not a virtual read.
			atAction = new ATAction(Properties.Resources.MapData, Properties.Resources.MapData, PackIconKind.Note, brush, true);
			actionScreen.AddAction(atAction);
			atAction.AddActionPerformHandler(
				action =>
				{
					var dialog = new SaveFileDialog()
					{
						Filter = AbstractOperations.DialogFilter(masterOperations.WriteFileFilter),
						OverwritePrompt = true,
						FileName = prefillFilenameWithoutExtension
					};

					// The overlay dims the main window while the modal save dialog is open and is
					// hidden again whatever the result.
					front.blurOverlay.Visibility = Visibility.Visible;
					bool? result = dialog.ShowDialog(front);
					front.blurOverlay.Visibility = Visibility.Collapsed;

					// Cancel leaves the middleware state untouched, since no worker has started
					// yet.
					if (!result.GetValueOrDefault())
					{
						return;
					}

					if (LogHandler.IsInfoEnabled)
					{
						LogHandler.Info("Backing up Maps from Slave file {0}.", selectedItem);
					}

					// True asks the worker for map data; the backup handler passes false.
					// decryptedData and protocolLayout are captured from the enclosing method.
					var decryptWorker = new DecryptOperationWorker(MiddleWareProxy, Dispatcher, selectedItem.From, decryptedData, protocolLayout, true);
					decryptWorker.ProgressChanged += OnProgressChanged;
					decryptWorker.AddCompleteEvent(
						(scender, operationCompletionArgs) =>
						{
							// Resets the progress value. Every path below sets IsReady back to
							// true, undoing the false set before the worker started.
							front.ProgressValue = -1;

							if (operationCompletionArgs.Error != null || operationCompletionArgs.Cancelled)
							{
								ATMessageBox.Show(front, Properties.Resources.CannotDecryptMapsFromSlaveFile, MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;

								return;
							}

							var decryptAsEcuData = operationCompletionArgs.Result as EcuData;

							if (decryptAsEcuData == null)
							{
								ATMessageBox.Show(front, Properties.Resources.NoValidDataReturnedByDecryptOp, MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;

								return;
							}

							try
							{
								// FileMode.Create truncates an existing file; the dialog's
								// OverwritePrompt has already asked the user.
								using (var fStream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
								{
									masterOperations.WriteMapsToStream(fStream, protocolLayout, decryptAsEcuData, false);
								}

								ATMessageBox.ShowInformation(front, Properties.Resources.MapsFromSlaveFileDecryptionSuccess, MessageBoxButton.OK);
							}
							catch (OperationException e2)
							{
								LogHandler.Error(e2, "Could not generate the .mod file, due to an OperationException: {0}. Prompt the user.", e2.Message);
								ATMessageBox.Show(front, string.Format(Properties.Resources.CannotCreateDecryptedMaps, e2.Message), MessageBoxButton.OK);
							}
							catch (UnauthorizedAccessException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of missing permission. Prompt the user.", dialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFilePermission, MessageBoxButton.OK);
							}
							catch (IOException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an IO error. Prompt the user.", dialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFileIo, MessageBoxButton.OK);
							}
							catch (Exception e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an unknown exception. Prompt the user.", dialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFileIo, MessageBoxButton.OK);
							}

							MiddleWareProxy.IsReady = true;
						});

					// The middleware is marked busy before the worker starts and stays busy until
					// one of the completion paths frees it.
					MiddleWareProxy.IsReady = false;
					decryptWorker.RunWorkerAsync();
				});

			// Offered only when the layout supports backups and the file comes from a real, not
			// virtual, read.
			atAction = new ATAction(Properties.Resources.Backup, Properties.Resources.Backup, PackIconKind.ContentSave, brush,
							protocolLayout.CreateBackup && !selectedItem.VirtualRead);
			actionScreen.AddAction(atAction);
			atAction.AddActionPerformHandler(
				action =>
				{
					var dialog = new SaveFileDialog()
					{
						Filter = AbstractOperations.DialogFilter(masterOperations.BackupFileFilter),
						OverwritePrompt = true,
						FileName = prefillFilenameWithoutExtension
					};

					front.blurOverlay.Visibility = Visibility.Visible;
					bool? result = dialog.ShowDialog(front);
					front.blurOverlay.Visibility = Visibility.Collapsed;

					if (!result.GetValueOrDefault())
					{
						return;
					}

					if (LogHandler.IsInfoEnabled)
					{
						LogHandler.Info("Backing up from Slave file {0}.", selectedItem);
					}

					// False selects backup decryption, and the result is written as a zip backup
					// instead of a map file.
					var decryptWorker = new DecryptOperationWorker(MiddleWareProxy, Dispatcher, selectedItem.From, decryptedData, protocolLayout, false);
					decryptWorker.ProgressChanged += OnProgressChanged;
					decryptWorker.AddCompleteEvent(
						(scender, operationCompletionArgs) =>
						{
							front.ProgressValue = -1;

							if (operationCompletionArgs.Error != null || operationCompletionArgs.Cancelled)
							{
								ATMessageBox.Show(front, Properties.Resources.CannotDecryptSlaveFileBackup, MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;

								return;
							}

							var decryptAsEcuData = operationCompletionArgs.Result as EcuData;

							if (decryptAsEcuData == null)
							{
								ATMessageBox.Show(front, Properties.Resources.NoValidDataReturnedByDecryptOp, MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;

								return;
							}

							try
							{
								using (var fStream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
								{
									masterOperations.WriteZipBackup(fStream, protocolLayout, decryptAsEcuData);
								}

								ATMessageBox.ShowInformation(front, Properties.Resources.SlaveFileBackupSuccessfullyDecrypted, MessageBoxButton.OK);
							}
							catch (OperationException e2)
							{
								LogHandler.Error(e2, "Could not generate the .benc file, due to an OperationException: {0}. Prompt the user.", e2.Message);
								ATMessageBox.Show(front, string.Format(Properties.Resources.CannotCreateDecryptedBackupFile, e2.Message), MessageBoxButton.OK);
							}
							catch (UnauthorizedAccessException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of missing permission. Prompt the user.", dialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFilePermission, MessageBoxButton.OK);
							}
							catch (IOException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an IO error. Prompt the user.", dialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFileIo, MessageBoxButton.OK);
							}
							catch (Exception e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an unknown exception. Prompt the user.", dialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFileIo, MessageBoxButton.OK);
							}

							MiddleWareProxy.IsReady = true;
						});

					MiddleWareProxy.IsReady = false;
					decryptWorker.RunWorkerAsync();
				});

			actionScreen.Title = Properties.Resources.DecryptSlaveFile;
			actionScreen.ActionText = Properties.Resources.WhatToDecrypt;

			// GetSelection shows the dialog and returns the chosen action, or null when none is
			// chosen. Perform then runs the handler attached above.
			actionScreen.Owner = Window.GetWindow(this);
			actionScreen.GetSelection(MiddleWareProxy, Application.Current.MainWindow)?.Perform();
		}

		/// <summary>
		/// Handler for when the encrypt button is pressed.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private async void OnEncryptClick(object sender, RoutedEventArgs e)
		{
			// Encrypt flow: fetch the layout, re-read the selected file's descriptor for use in
			// the output, then let the user choose map data or a backup to encrypt for the
			// selected sender. Each completion handler asks where to save the new slave archive.
			Brush brush = null;
			ActionDialog actionScreen = null;
			ATAction atAction = null;

			if (fileListBox.SelectedItem == null)
			{
				LogHandler.Error("The Selected Item in the File List was null!");

				return;
			}

			var selectedItem = fileListBox.SelectedItem as ATSlaveFile;

			ATEcuLayout protocolLayout;

			try
			{
				protocolLayout = await MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(selectedItem.Protocol);
			}
			catch (InvalidClientIpServerError ex)
			{
				LogHandler.Fatal(ex, "An ServerError occurred, could not retrieve the Ecu Layout from the Server, but the Client is invalid! Error:");
				ATMessageBox.Show(front, Properties.Resources.InvalidClientIpServerError + System.Environment.NewLine + System.Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
				Application.Current.Shutdown();
				return;
			}
			catch (ServerError ex)
			{
				LogHandler.Error(ex, "An ServerError occurred, could not retrieve the Ecu Layout from the Server!");
				ATMessageBox.Show(front, Properties.Resources.ECULayoutCannotBeRetrievedFromServer, MessageBoxButton.OK);
				return;
			}
			catch (Exception ex)
			{
				LogHandler.Error(ex, "An ServerError occurred, could not retrieve the Ecu Layout from the Server!");
				ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
				return;
			}

			SlaveFileDescriptor slaveFileDescriptor;

			try
			{
				// Read synchronously on the UI thread. The new archive is saved with this
				// descriptor from the selected file.
				slaveFileDescriptor = slaveOperations.LoadDescriptor(selectedItem.Path);
			}
			catch (Exception e2)
			{
				LogHandler.Error(e2, "Could not read slave file!");
				ATMessageBox.Show(front, Properties.Resources.CouldNotReadSlaveFile, MessageBoxButton.OK);
				return;
			}

			string prefillFilenameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(selectedItem.Path);
			brush = FindResource("ATCyan") as Brush;
			actionScreen = new ActionDialog();
			atAction = new ATAction(Properties.Resources.MapData, Properties.Resources.MapData, PackIconKind.Note, brush, true);
			actionScreen.AddAction(atAction);
			atAction.AddActionPerformHandler(
				action =>
				{
					// CheckFileExists makes the dialog refuse names of files that do not exist.
					var openFileDialog = new OpenFileDialog
					{
						Title = Properties.Resources.SelectFileToEncrypt,
						Filter = AbstractOperations.DialogFilter(masterOperations.WriteFileFilter),
						CheckFileExists = true
					};

					front.blurOverlay.Visibility = Visibility.Visible;
					var result = openFileDialog.ShowDialog(front);
					front.blurOverlay.Visibility = Visibility.Collapsed;

					if (!result.GetValueOrDefault())
					{
						return;
					}

					if (LogHandler.IsInfoEnabled)
					{
						LogHandler.Info("Encrypting Maps from file {0} for Slave file {1} ({2}).", openFileDialog.FileName, selectedItem.FromString, selectedItem.From);
					}

					byte[] data;
					try
					{
						// The whole input file is read into memory and handed to the worker as raw
						// bytes; its format is not checked here.
						data = IOFile.ReadAllBytes(openFileDialog.FileName);
					}
					catch (UnauthorizedAccessException e2)
					{
						LogHandler.Error(e2, "Cannot open Path {0} for reading, no permission", openFileDialog.FileName);
						ATMessageBox.Show(front, Properties.Resources.CannotOpenFilePermission, MessageBoxButton.OK);
						return;
					}
					catch (IOException e2)
					{
						LogHandler.Error(e2, "Cannot open Path {0} for writing, IO error", openFileDialog.FileName);
						ATMessageBox.Show(front, Properties.Resources.CannotOpenFileIo, MessageBoxButton.OK);
						return;
					}
					catch (Exception e2)
					{
						LogHandler.Error(e2, "Cannot open Path {0} for writing, unknown exception", openFileDialog.FileName);
						ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
						return;
					}

					// Encryption targets the selected file's sender id From.
					var encryptWorker = new EncryptMapsOperationWorker(MiddleWareProxy, Dispatcher, selectedItem.From, data);
					encryptWorker.ProgressChanged += OnProgressChanged;

					encryptWorker.AddCompleteEvent(
						(scender, operationCompletionArgs) =>
						{
							front.ProgressValue = -1;

							if (operationCompletionArgs.Error != null || operationCompletionArgs.Cancelled)
							{
								ATMessageBox.Show(front, string.Format(Properties.Resources.CannotEncryptSlaveMaps, selectedItem.FromString), MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;
								return;
							}

							// The worker must return a byte array; any other result is reported as
							// invalid output.
							if (!(operationCompletionArgs.Result is byte[] resultingBytes))
							{
								ATMessageBox.Show(front, Properties.Resources.NoValidDataReturnedByEncryptOp, MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;
								return;
							}

							SaveFileDialog saveFileDialog;

							saveFileDialog = new SaveFileDialog()
							{
								Filter = AbstractOperations.DialogFilter(slaveOperations.ReadFileFilter),
								OverwritePrompt = true,
								FileName = prefillFilenameWithoutExtension
							};

							// The worker's elapsed-time clock is paused while the user picks a
							// target, so the wait is not counted. result is the outer dialog
							// variable, reused here.
							encryptWorker.ElapsedTimePause();
							front.blurOverlay.Visibility = Visibility.Visible;
							result = saveFileDialog.ShowDialog(front);
							front.blurOverlay.Visibility = Visibility.Collapsed;
							encryptWorker.ElapsedTimeResume();

							if (!result.GetValueOrDefault())
							{
								// Cancelling the save discards the encrypted bytes and frees the
								// middleware.
								MiddleWareProxy.IsReady = true;
								return;
							}

							try
							{
								// SaveArchive combines the selected file's descriptor with the
								// encrypted bytes.
								slaveOperations.SaveArchive(saveFileDialog.FileName, slaveFileDescriptor, resultingBytes);

								ATMessageBox.ShowInformation(front, string.Format(Properties.Resources.SlaveMapsSuccessfullyEncrypted, selectedItem.FromString), MessageBoxButton.OK);
							}
							catch (OperationException e2)
							{
								LogHandler.Error(e2, "Could not generate the .mod file, due to an OperationException: {0}. Prompt the user.", e2.Message);
								ATMessageBox.Show(front, string.Format(Properties.Resources.CannotCreateEncryptedMaps, e2.Message), MessageBoxButton.OK);
							}
							catch (UnauthorizedAccessException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of missing permission. Prompt the user.", saveFileDialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFilePermission, MessageBoxButton.OK);
							}
							catch (IOException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an IO error. Prompt the user.", saveFileDialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFileIo, MessageBoxButton.OK);
							}
							catch (Exception e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an unknown exception. Prompt the user.", saveFileDialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
							}

							MiddleWareProxy.IsReady = true;
						});

					MiddleWareProxy.IsReady = false;
					encryptWorker.RunWorkerAsync();
				});

			atAction = new ATAction(Properties.Resources.Backup, Properties.Resources.Backup, PackIconKind.ContentSave, brush,
							protocolLayout.CreateBackup && !selectedItem.VirtualRead);
			actionScreen.AddAction(atAction);
			atAction.AddActionPerformHandler(
				action =>
				{
					var openFileDialog = new OpenFileDialog
					{
						Title = Properties.Resources.SelectFileToEncrypt,
						Filter = AbstractOperations.DialogFilter(masterOperations.BackupFileFilter),
						CheckFileExists = true
					};

					front.blurOverlay.Visibility = Visibility.Visible;
					var result = openFileDialog.ShowDialog(front);
					front.blurOverlay.Visibility = Visibility.Collapsed;

					if (!result.GetValueOrDefault())
					{
						return;
					}

					if (LogHandler.IsInfoEnabled)
					{
						LogHandler.Info("Encrypting backup from file {0} for Slave file {1} ({2}).", openFileDialog.FileName, selectedItem.FromString, selectedItem.From);
					}

					EcuData data;
					try
					{
						// The backup is parsed by the master operations against the same layout,
						// again with index 0.
						data = masterOperations.LoadEcuData(openFileDialog.FileName, protocolLayout, 0);
					}
					catch (UnauthorizedAccessException e2)
					{
						LogHandler.Error(e2, "Cannot open Path {0} for reading, no permission", openFileDialog.FileName);
						ATMessageBox.Show(front, Properties.Resources.CannotOpenFilePermission, MessageBoxButton.OK);
						return;
					}
					catch (IOException e2)
					{
						LogHandler.Error(e2, "Cannot open Path {0} for writing, IO error", openFileDialog.FileName);
						ATMessageBox.Show(front, Properties.Resources.CannotOpenFileIo, MessageBoxButton.OK);
						return;
					}
					catch (Exception e2)
					{
						LogHandler.Error(e2, "Cannot open Path {0} for writing, unknown exception", openFileDialog.FileName);
						ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
						return;
					}

					// The layout goes to the worker along with the parsed backup data.
					var encryptWorker = new EncryptBackupOperationWorker(MiddleWareProxy, Dispatcher, selectedItem.From, data, protocolLayout);
					encryptWorker.ProgressChanged += OnProgressChanged;

					encryptWorker.AddCompleteEvent(
						(scender, operationCompletionArgs) =>
						{
							front.ProgressValue = -1;

							if (operationCompletionArgs.Error != null || operationCompletionArgs.Cancelled)
							{
								ATMessageBox.Show(front, string.Format(Properties.Resources.CannotEncryptSlaveBackup, selectedItem.FromString), MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;
								return;
							}

							// This path expects EcuData instead of bytes, because the result is
							// written with the layout into an archive stream.
							if (!(operationCompletionArgs.Result is EcuData resultAsEcuData))
							{
								ATMessageBox.Show(front, Properties.Resources.NoValidDataReturnedByEncryptOp, MessageBoxButton.OK);
								MiddleWareProxy.IsReady = true;
								return;
							}

							SaveFileDialog saveFileDialog;

							saveFileDialog = new SaveFileDialog()
							{
								Filter = AbstractOperations.DialogFilter(slaveOperations.BackupFileFilter),
								OverwritePrompt = true,
								FileName = prefillFilenameWithoutExtension
							};

							encryptWorker.ElapsedTimePause();
							front.blurOverlay.Visibility = Visibility.Visible;
							result = saveFileDialog.ShowDialog(front);
							front.blurOverlay.Visibility = Visibility.Collapsed;
							encryptWorker.ElapsedTimeResume();

							if (!result.GetValueOrDefault())
							{
								MiddleWareProxy.IsReady = true;
								return;
							}

							try
							{
								// FileMode.Create truncates an existing file; the using block
								// closes the stream before the success message appears.
								using (var fStream = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
								{
									slaveOperations.WriteArchiveStream(fStream, slaveFileDescriptor, protocolLayout, resultAsEcuData);
								}

								ATMessageBox.ShowInformation(front, string.Format(Properties.Resources.SlaveBackupSuccessfullyEncrypted, selectedItem.FromString), MessageBoxButton.OK);
							}
							catch (OperationException e2)
							{
								LogHandler.Error(e2, "Could not generate the .mod file, due to an OperationException: {0}. Prompt the user.", e2.Message);
								ATMessageBox.Show(front, string.Format(Properties.Resources.CannotCreateEncryptedBackypFile, e2.Message), MessageBoxButton.OK);
							}
							catch (UnauthorizedAccessException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of missing permission. Prompt the user.", saveFileDialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFilePermission, MessageBoxButton.OK);
							}
							catch (IOException e2)
							{
								LogHandler.Error(e2, "Could not save file at Path {0}, because of an IO error. Prompt the user.", saveFileDialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.CannotCreateFileIo, MessageBoxButton.OK);
							}
							catch (Exception e2)
							{
								LogHandler.Error(e2, "Cannot open Path {0} for writing, unknown exception", openFileDialog.FileName);
								ATMessageBox.Show(front, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
								// This branch frees the middleware itself and returns, so the
								// final IsReady line below is not reached on this path.
								MiddleWareProxy.IsReady = true;
								return;
							}

							MiddleWareProxy.IsReady = true;
						});

					MiddleWareProxy.IsReady = false;
					encryptWorker.RunWorkerAsync();
				});

			actionScreen.Title = Properties.Resources.EncryptFileForSlave;
			actionScreen.ActionText = Properties.Resources.WhatToEncrypt;

			actionScreen.Owner = Window.GetWindow(this);
			actionScreen.GetSelection(MiddleWareProxy, Application.Current.MainWindow)?.Perform();
		}

		/// <summary>
		/// Event handler for when the <see cref="FileSystemWatcher"/> encounters a create or delete change.
		/// </summary>
		/// <param name="sender"> The sender.</param>
		/// <param name="e">The arguments of the FileSystemWatcher Refresh.</param>
		private async void FileSystemWatcher_OnChanged(object sender, FileSystemEventArgs e)
		{
			// Raised on a watcher thread, not the UI thread. The work below goes through the
			// concurrent cache and the dispatcher.
			if (LogHandler.IsTraceEnabled)
			{
				LogHandler.Trace("FileSystemWatcher caught {0} with type {1}.", e.FullPath, e.ChangeType);
			}

			// Only Created and Deleted are wired to this handler. A created file goes through the
			// same read as the scan, and TryAdd there stops a file the scan already listed from
			// appearing twice.
			if (e.ChangeType == WatcherChangeTypes.Created)
			{
				if (LogHandler.IsTraceEnabled)
				{
					LogHandler.Trace("A new file {0} was created, add it to the list if it is not already.", e.Name);
				}

				await AddSlaveCollectionFileAsync(e.FullPath);
			}
			else if (e.ChangeType == WatcherChangeTypes.Deleted)
			{
				if (LogHandler.IsTraceEnabled)
				{
					LogHandler.Trace("A file {0} got removed, remove it from the list if it is in it.", e.Name);
				}

				// Nothing happens if the path was never listed.
				RemoveSlaveFileFromCollections(e.FullPath);
			}
		}

		/// <summary>
		/// Event handler for when the <see cref="FileSystemWatcher"/> encounters a renaming event.
		/// </summary>
		/// <param name="sender"> The sender.</param>
		/// <param name="e">The arguments of the FileSystemWatcher Refresh.</param>
		private void FileSystemWatcher_OnRenamed(object sender, RenamedEventArgs e)
		{
			if (LogHandler.IsTraceEnabled)
			{
				LogHandler.Trace("FileSystemWatcher caught {0} with type {1}.", e.OldName, e.Name);
			}

			// Runs on the dispatcher because it walks slaveFiles. The entry object is kept and
			// only its path and cache key change, so its name and icon survive the rename.
			Dispatcher.InvokeAsync(() =>
			{
				foreach (ATSlaveFile file in slaveFiles)
				{
					if (file.Path == e.OldFullPath)
					{
						file.Path = e.FullPath;

						// The old key is removed and the new one added; if the new path is already
						// cached, TryAdd leaves that entry in place.
						slaveFileCache.TryRemove(e.OldFullPath, out _);
						slaveFileCache.TryAdd(e.FullPath, file);
					}
				}
			});
		}

		/// <summary>
		/// Handler for when the refresh button is pressed. Holding Ctrl clears the list first.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private void OnLookClick(object sender, RoutedEventArgs e)
		{
			// With Ctrl held, the list, cache and resolvers are cleared and rebuilt; otherwise
			// only the differences are applied.
			bool showAll = Keyboard.Modifiers == ModifierKeys.Control;
			RefreshFileList(showAll);
		}

		/// <summary>
		/// Event handling for when the slave file is dropped.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e"> The <see cref="DragEventArgs"/>.</param>
		private void OnListDrop(object sender, System.Windows.DragEventArgs e)
		{
			// Only file drops are handled; other payloads are ignored.
			if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				var filePathes = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

				if (LogHandler.IsDebugEnabled)
				{
					LogHandler.Debug("A drag event with {0} files being dragged occurred.", filePathes.Length);
				}

				foreach (string path in filePathes)
				{
					// Compared as exact strings with slaveFolderPath.
					if (System.IO.Path.GetDirectoryName(path) == slaveFolderPath)
					{
						ATMessageBox.Show(Window.GetWindow(this), string.Format(Properties.Resources.AlreadyInSlaveFileDirectory,
						System.IO.Path.GetFileName(path)), MessageBoxButton.OK);

						LogHandler.Warn("File is already in the slave directory.");

						continue;
					}

					// The extension must equal Constants.SlaveFileExtension exactly, letter case
					// included, since string inequality is ordinal.
					if (System.IO.Path.GetExtension(path) != Constants.SlaveFileExtension)
					{
						ATMessageBox.Show(Window.GetWindow(this), string.Format(Properties.Resources.InvalidFileFormat,
						System.IO.Path.GetFileName(path)), MessageBoxButton.OK);

						LogHandler.Warn("Invalid File format {0}.", System.IO.Path.GetExtension(path));
						continue;
					}

					try
					{
						// Ctrl copies the file; otherwise it is moved. It keeps its name, and an
						// existing file of that name makes the call throw IOException, which is
						// reported below. The list is not touched here; the watcher or the next
						// scan picks the file up.
						if ((e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey)
						{
							if (LogHandler.IsDebugEnabled)
							{
								LogHandler.Debug("Ctrl+Dragging file {0} into slave directory.", path);
							}
							IOFile.Copy(path, System.IO.Path.Combine(slaveFolderPath, System.IO.Path.GetFileName(path)));
						}
						else
						{
							if (LogHandler.IsDebugEnabled)
							{
								LogHandler.Debug("Dragging file {0} into slave directory.", path);
							}
							IOFile.Move(path, System.IO.Path.Combine(slaveFolderPath, System.IO.Path.GetFileName(path)));
						}
					}
					catch (UnauthorizedAccessException ex)
					{
						LogHandler.Error(ex, "Could not move file {0} into slave file directory, no permission.", path);
						ATMessageBox.Show(Window.GetWindow(this), string.Format(Properties.Resources.CouldNotBeAddedToSlaveFileDirectory,
						System.IO.Path.GetFileName(path), ex.Message), MessageBoxButton.OK);
					}
					catch (IOException ex)
					{
						LogHandler.Error(ex, "Could not move file {0} into slave file directory, IOException.", path);
						ATMessageBox.Show(Window.GetWindow(this), string.Format(Properties.Resources.CouldNotBeAddedToSlaveFileDirectory,
						System.IO.Path.GetFileName(path), ex.Message), MessageBoxButton.OK);
					}
				};
			}
		}

		/// <summary>
		/// Handler for when the opening of the folder in the File Explore should be opend.
		/// </summary>
		/// <param name="sender"> The sender.</param>
		/// <param name="e"> The <see cref="RoutedEventArgs"/>.</param>
		private void OpenFolderInExplorer(object sender, RoutedEventArgs e)
		{
			try
			{
				// Given a folder path, the shell opens the folder in the file explorer. Failures
				// are only logged.
				Process.Start(slaveFolderPath);
			}
			catch (Exception ex)
			{
				LogHandler.Error(ex, "Could not open File Explorer.");
			}
		}

		/// <summary>
		/// Handler for when the information button is pressed.
		/// </summary>
		/// <param name="sender"> The sending object.</param>
		/// <param name="e">The parameters of the event.</param>
		private void OnInfoClicked(object sender, RoutedEventArgs e)
		{
			// Opens the help page with the shell's default handler. Handled stops the click from
			// bubbling further.
			Process.Start("https://helpdesk.example/index.php?/Knowledgebase/List/Index/20/slave-mod-file-guide");
			e.Handled = true;
		}

		// ====================== UTIL CLASSES ===========================

		/// <summary>
		/// Helper class for resolving the <see cref="ATSlaveMetadata"/> of a slave.
		/// </summary>
		private sealed class SlaveMetadataResolver
		{
			/// <summary>
			/// Represents a handler for the resolving of slave metadeta.
			/// </summary>
			/// <param name="protParam"> The invoking class.</param>
			/// <param name="atSlaveMetadata"> The returned <see cref="ATSlaveMetadata"/>.</param>
			public delegate void SlaveMetadataResolvedHandler(Object protParam, ATSlaveMetadata atSlaveMetadata);

			/// <summary>
			/// A separate logger, so resolver messages carry the nested class's name.
			/// </summary>
			private static readonly Logger LogHandler = LogManager.GetCurrentClassLogger();

			/// <summary>
			/// Multicast delegate of waiting rows, replaced only through the compare-exchange loops
			/// below.
			/// </summary>
			private SlaveMetadataResolvedHandler metadataResolvedHandler;
			private bool isResolved;
			private ATSlaveMetadata resolvedMetadata;
			/// <summary>
			/// Sender id copied from the file that created the resolver; every row with this id
			/// shares the lookup.
			/// </summary>
			private uint obdMbCommId;
			private MwProxy middleWareProxy;

			/// <summary>
			/// Constructor, that initializes this instance.
			/// </summary>
			/// <param name="mwProxyReference"> The MiddleWareProxy instance.</param>
			/// <param name="atSlaveFile"> The <see cref="ATSlaveFile"/> to provide the metadata for.</param>
			public SlaveMetadataResolver(MwProxy mwProxyReference, ATSlaveFile atSlaveFile)
			{
				middleWareProxy = mwProxyReference;
				obdMbCommId = atSlaveFile.From;
				IsResolved = false;
			}

			/// <summary>
			/// Adds a new <see cref="SlaveMetadataResolvedHandler"/> that is invoked when the metadata was resolved.
			/// </summary>
			/// <param name="handler"> The <see cref="SlaveMetadataResolvedHandler"/> to add.</param>
			public void AddResolvedHandler(SlaveMetadataResolvedHandler handler)
			{
				// Lock-free add: read the current delegate, combine it with the new handler, and
				// publish only if no one swapped it in the meantime. When CompareExchange returns
				// a different delegate, the loop retries with that one, so concurrent adds are not
				// lost. Example: A reads null, B publishes h1, A's exchange returns h1, not null,
				// and A retries by combining h1 with h2.
				SlaveMetadataResolvedHandler initial;
				SlaveMetadataResolvedHandler value = metadataResolvedHandler;
				do
				{
					initial = value;
					SlaveMetadataResolvedHandler newHandler = (SlaveMetadataResolvedHandler)Delegate.Combine(initial, handler);
					value = System.Threading.Interlocked.CompareExchange(ref metadataResolvedHandler, newHandler, initial);
				} while (value != initial);
			}

			/// <summary>
			/// Removes a previously added <see cref="SlaveMetadataResolvedHandler"/>.
			/// </summary>
			/// <param name="handler"> The <see cref="SlaveMetadataResolvedHandler"/> to remove.</param>
			public void RemoveResolvedHandler(SlaveMetadataResolvedHandler handler)
			{
				// Same retry pattern for removal; removing a handler that was never added leaves
				// the delegate unchanged.
				SlaveMetadataResolvedHandler initial;
				SlaveMetadataResolvedHandler value = metadataResolvedHandler;
				do
				{
					initial = value;
					SlaveMetadataResolvedHandler newHandler = (SlaveMetadataResolvedHandler)Delegate.Remove(initial, handler);
					value = System.Threading.Interlocked.CompareExchange(ref metadataResolvedHandler, newHandler, initial);
				} while (value != initial);
			}

			/// <summary>
			/// Gets or resolved value indicating whether the slave metadata was already resolved.
			/// </summary>
			public bool IsResolved
			{
				get => isResolved;

				private set => isResolved = value;
			}

			/// <summary>
			/// Gets the resolved metadata.
			/// </summary>
			public ATSlaveMetadata Metadata
			{
				get => resolvedMetadata;

				private set => resolvedMetadata = value;
			}

			/// <summary>
			/// Resolves the Metadata for the given Obd Communication Id.
			/// </summary>
			public async void ResolveAsync()
			{
				// Called once per resolver, right after construction in OnFilenameLoaded. It is
				// async void, so its failures are caught inside.
				if (LogHandler.IsDebugEnabled)
				{
					LogHandler.Debug("Starting resolver for Slave file with Obd Communication Id {0}.", obdMbCommId);
				}

				try
				{
					// Metadata is stored before the handlers run, so handlers and later readers
					// see the same value.
					Metadata = await middleWareProxy.GetSlaveMetadata(obdMbCommId);

					if (LogHandler.IsDebugEnabled)
					{
						LogHandler.Debug("Finished resolving Slave file with Obd Communication Id {0}.", obdMbCommId);
					}

					// Handlers run before IsResolved turns true, and they stay attached
					// afterwards.
					metadataResolvedHandler?.Invoke(this, Metadata);

					IsResolved = true;
				}
				catch (Exception ex)
				{
					// On failure IsResolved stays false, so rows for this sender get no name until
					// a Ctrl refresh replaces the resolver.
					LogHandler.Error(ex, "Could not resolve Slave metadata from ObdMbCommId {0}.", obdMbCommId);
				}
			}
		}

	}
}
