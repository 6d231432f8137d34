using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Grpc.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Gui.V1;

namespace Britetec
{
    sealed public partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        #region --- Properties & Fields ---
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The is ecu or OBD location.
        /// </summary>
        public static readonly DependencyProperty IsEcuOrObdLocationProperty = DependencyProperty.Register(
            nameof(ShowEcuOrObdLocation), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// The help button visibility.
        /// </summary>
        public static readonly DependencyProperty ShowHelpButtonProperty = DependencyProperty.Register(
            nameof(ShowHelpButton), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Store visibility.
        /// </summary>
        public static readonly DependencyProperty IdentifyingProperty = DependencyProperty.Register(nameof(Identifying),
            typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Store visibility.
        /// </summary>
        public static readonly DependencyProperty ReadingProperty =
            DependencyProperty.Register(nameof(Reading), typeof(bool),
            typeof(OperationPanel));

        /// <summary>
        /// Store visibility.
        /// </summary>
        public static readonly DependencyProperty WritingProperty =
            DependencyProperty.Register(nameof(Writing), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Store visibility.
        /// </summary>
        public static readonly DependencyProperty CancellingProperty =
            DependencyProperty.Register(nameof(Cancelling), typeof(bool), typeof(OperationPanel));

        public static readonly DependencyProperty SpecialOperatingProperty =
            DependencyProperty.Register(nameof(SpecialOperating), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Cancellable visibility.
        /// </summary>
        public static readonly DependencyProperty CancellableProperty =
            DependencyProperty.Register(nameof(Cancellable), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// The protocol property
        /// </summary>
        public static readonly DependencyProperty CurrentProtocolProperty =
            DependencyProperty.Register(nameof(CurrentProtocol), typeof(ATProtocol), typeof(OperationPanel));

        /// <summary>
        /// The vin property
        /// </summary>
        public static readonly DependencyProperty VINProperty =
            DependencyProperty.Register(nameof(VIN), typeof(string), typeof(OperationPanel));

        /// <summary>
        /// The sw_ID property
        /// </summary>
        public static readonly DependencyProperty SW_IDProperty =
            DependencyProperty.Register(nameof(SW_ID), typeof(string), typeof(OperationPanel));

        /// <summary>
        /// Controls whether the read operation send a result to the server.
        /// </summary>
        public static readonly DependencyProperty IsSendingSupportRequestProperty =
            DependencyProperty.Register(nameof(IsSendingSupportRequest), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Controls whether it has a special operation or not.
        /// </summary>
        public static readonly DependencyProperty IsRedoBgWorkerDefinedProperty =
            DependencyProperty.Register(nameof(IsRedoBgWorkerDefined), typeof(bool), typeof(OperationPanel));
        public static readonly DependencyProperty IsSWIDExpandedProperty =
            DependencyProperty.Register(nameof(IsSWIDExpanded), typeof(bool), typeof(OperationPanel));

        public static readonly DependencyProperty SupportRequestSentProperty = DependencyProperty.Register(
            nameof(SupportRequestSent), typeof(bool), typeof(OperationPanel));

        public static readonly DependencyProperty SupportButtonIsIndeterminateProperty =
            DependencyProperty.Register(nameof(SupportButtonIsIndeterminate), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Path of the user's desktop folder.
        /// </summary>
        private static readonly string DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        /// <summary>
        /// Separator of the SW_ID parts.
        /// </summary>
        private static readonly char[] sepComma = new char[] { ',' };

        /// <summary>
        /// Main window instance.
        /// </summary>
        protected MainWindow _mainWindow;

        private string statusMessage;

        private string statusTitle;

        /// <summary>
        /// Starts empty rather than null, so comparisons with it need no null check.
        /// </summary>
        private string lastMessage = string.Empty;

        /// <summary>
        /// Holds messages in ascending key order, whatever the order they are added in.
        /// </summary>
        private readonly SortedDictionary<int, string> orderedMessages = new SortedDictionary<int, string>();

        /// <summary>
        /// Callbacks registered for back clicks while an operation runs.
        /// </summary>
        private RoutedEventHandler operationWorkerBackClick;
        #endregion

        #region --- ICommand & INotifyPropertyChanged ---
        public event PropertyChangedEventHandler PropertyChanged;

        public void AddOperationWorkerBackClickCallback(RoutedEventHandler callback) {
            // Callbacks are combined as a multicast delegate, so one added twice runs twice.
            // Removing one that was never added changes nothing.
            operationWorkerBackClick += callback;
        }

        public void RemoveOperationWorkerBackClickCallback(RoutedEventHandler callback) {
            operationWorkerBackClick -= callback;
        }
        #endregion

        /// <inheritdoc cref="AbstractEcuOperationWorker" />
        private AbstractEcuOperationWorker OperationWorker {
            get { return operationWorker; }
            // Any non-null worker makes the panel cancellable. The endian swap menu item is
            // enabled whenever a redo worker exists, and this setter never disables it.
            set {
                operationWorker = value;
                Cancellable = (value != null);
                if (RedoOperationWorker != null) {
                    _mainWindow.EndianSwapMenuItem.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the success sound player.
        /// </summary>
        /// <value>
        /// The success sound player.
        /// </value>
        public static MediaPlayer SuccessSoundPlayer { get; set; } = null;

        /// <summary>
        /// Gets or sets the failure sound player.
        /// </summary>
        /// <value>
        /// The failure sound player.
        /// </value>
        public static MediaPlayer FailureSoundPlayer { get; set; } = null;

        /// <summary>
        /// Success sound is loaded
        /// </summary>
        public static bool IsSuccessSoundLoaded { private get; set; } = false;

        /// <summary>
        /// Failure sound is loaded
        /// </summary>
        public static bool IsFailureSoundLoaded { private get; set; } = false;

        /// <summary>
        /// Current operation worker under use.
        /// </summary>
        AbstractEcuOperationWorker operationWorker = null;

        /// <summary>
        /// Data read/flashed from the device, contains hex, calibration (if it exists), 
        /// bootloader (if it exists), lookup tables, customs parameters (if it exists) and status structure.
        /// </summary>
        public EcuData MData { get; set; } = null;

        /// <inheritdoc cref="BatteryManager"/>
        private BatteryManager _batteryManager = new BatteryManager();

        /// <summary>
        /// Operation worker kept for a repeated operation.
        /// </summary>
        public AbstractEcuOperationWorker RedoOperationWorker { 
            get => redoBackgroundWorker;
            // Both flags follow whether a redo worker is kept. This setter also writes
            // Cancellable, so whichever of the two workers was assigned last decides that flag.
            private set {
                redoBackgroundWorker = value;
                Cancellable = (value != null);
                IsRedoBgWorkerDefined = (value != null);
            }
        }

        /// <inheritdoc cref="RedoOperationWorker"/>
        private AbstractEcuOperationWorker redoBackgroundWorker = null;

        /// <summary>
        /// Call back class for all operations done inside this Converter.
        /// </summary>
        MwProxy middlewareProxy = null;

        /// <summary>
        /// Timer to update protocol operation time estimates while identifying
        /// </summary>
        private DispatcherTimer estimatedTimeTimer = null;

        Boolean disablecontrolpanel;

        /// <summary>
        /// Visibility of ECU-Location/OBD-Location button.
        /// </summary>
        public bool ShowEcuOrObdLocation {
            get {
                return (bool)GetValue(IsEcuOrObdLocationProperty);
            }

            set {
                SetValue(IsEcuOrObdLocationProperty, value);
            }
        }

        /// <summary>
        /// Visibility of IsRedoBgWorkerDefined.
        /// </summary>
        public bool IsRedoBgWorkerDefined {
            get {
                return (bool)GetValue(IsRedoBgWorkerDefinedProperty);
            }

            set {
                SetValue(IsRedoBgWorkerDefinedProperty, value);
            }
        }

        /// <inheritdoc cref="MiddleWareProxy"/>
        public MwProxy MiddleWareProxy {
            get {
                return middlewareProxy;
            }
            set {
                middlewareProxy = value;
            }
        }

        /// <summary>
        /// Clears the debug box of Generic Operation.
        /// </summary>
        public void ClearDebugBox() {
            // DebugBox is null until InitializeComponent has run, so clearing before then is a
            // no-op.
            DebugBox?.Document.Blocks.Clear();
        }

        #region --- UI-Properties ---
        /// <summary>
        /// Shows the export button, enabled when the identification was exported.
        /// </summary>
        public bool IsIdentExported {
            set {
                // The export button becomes visible on any assignment. The value controls only
                // whether it is enabled.
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SaveXMLButton.Visibility = Visibility.Visible;
                    SaveXMLButton.IsEnabled = value;
                });
            }
        }

        /// <summary>
        /// Name of protocol (brand + model + ecu + gearbox + imo)
        /// </summary>
        public ATProtocol CurrentProtocol {
            get {
                return (ATProtocol)GetValue(CurrentProtocolProperty);
            }

            // The value is stored before the checks below, because ShowHelpButton and the derived
            // properties read CurrentProtocol back through GetValue. The value and its Method must
            // be non-null, and the middleware proxy must already be set.
            set {
                SetValue(CurrentProtocolProperty, value);

                // Boot or bench methods show the ECU location and OBD methods show the OBD
                // location. Any other method hides the location button.
                if (value.Method.IsBootOrBench) {
                    ShowEcuOrObdLocation = value.HasEcuLocation;
                    // Upper-casing with the invariant culture keeps the caption the same whatever
                    // the user's culture is.
                    EcuOrObdLocationText.Text = Properties.Resources.EcuLocationCaps.ToUpper(CultureInfo.InvariantCulture);
                } else if (value.Method.IsObd) {
                    ShowEcuOrObdLocation = value.HasObdLocation;
                    EcuOrObdLocationText.Text = Properties.Resources.ObdLocationCaps.ToUpper(CultureInfo.InvariantCulture);
                } else {
                    ShowEcuOrObdLocation = false;
                }
                // Help is offered only while the middleware is ready. The method must also have
                // its own help, or a location exists that matches the method kind.
                ShowHelpButton = middlewareProxy.IsReady && (CurrentProtocol.Method.HasHelp
                || (CurrentProtocol.Method.IsBootOrBench && CurrentProtocol.HasEcuLocation)
                || (CurrentProtocol.Method.IsObd && CurrentProtocol.HasObdLocation));

                // These properties are computed rather than stored. Bindings on them refresh only
                // when a change is raised here.
                OnPropertyChanged(nameof(IdentifyOperationName));
                OnPropertyChanged(nameof(CanIdentify));
                OnPropertyChanged(nameof(IsReadable));
                OnPropertyChanged(nameof(HasSpecialOperations));
                OnPropertyChanged(nameof(IsWritable));
            }
        }

        /// <summary>
        /// Visibility of HELP button.
        /// </summary>
        public bool ShowHelpButton {
            set {
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(ShowHelpButtonProperty, value);
                });
            }
        }

        public bool IsSendingSupportRequest {
            set {
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(IsSendingSupportRequestProperty, value);
                });
            }
        }

        public bool SupportRequestSent {
            set {
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(SupportRequestSentProperty, value);
                });
            }
        }

        public bool SupportButtonIsIndeterminate {
            set {
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(SupportButtonIsIndeterminateProperty, value);
                });
            }
        }

        public string IdentifyOperationName {
            get {
                string result = null;
                if (CurrentProtocol?.Method != null) {
                    result = CurrentProtocol.Method.GetOperationName(EcuOperation.OP_IDENT);
                }
                // Falls back to the generic caption when the method gives no name for
                // identification.
                if (string.IsNullOrEmpty(result)) {
                    result = Properties.Resources.Identify;
                }

                return result.ToUpper(CultureInfo.InvariantCulture);
            }
        }

        public bool HasSpecialOperations {
            get {
                // These capability checks return false while no operations object exists (unknown
                // device mode) or no protocol method is set. The matching buttons stay disabled in
                // that case.
                if (operations != null && CurrentProtocol?.Method != null) {
                    return CurrentProtocol.Method.HasSpecialOps;
                }
                return false;
            }
        }

        public bool CanIdentify {
            get {
                if (operations != null && CurrentProtocol?.Method != null) {
                    return CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_IDENT);
                }
                return false;
            }
        }

        public bool IsReadable {
            get {
                if (operations != null && CurrentProtocol?.Method != null) {
                    // Readable if any one of the read operations is allowed.
                    return CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_READFLASH)
                        || CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_READEEPROM)
                        || CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_READEXTRAFILE);
                }
                return false;
            }
        }

        public bool IsWritable {
            get {
                if (operations != null && CurrentProtocol?.Method != null) {
                    // Writable if any one of the write operations is allowed.
                    return CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_FLASH)
                        || CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_FLASHEEPROM)
                        || CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_FLASHEXTRAFILE)
                        || CurrentProtocol.Method.IsOperationAllowed(EcuOperation.OP_FLASHFULLHEXEEPROM);
                }
                return false;
            }
        }

        public bool Identifying {
            get {
                return (bool)GetValue(IdentifyingProperty);
            }

            set {
                SetValue(IdentifyingProperty, value);
            }
        }

        public bool Reading {
            get {
                return (bool)GetValue(ReadingProperty);
            }

            set {
                SetValue(ReadingProperty, value);
            }
        }

        public bool Writing {
            get {
                return (bool)GetValue(WritingProperty);
            }

            set {
                SetValue(WritingProperty, value);
            }
        }

        public bool Cancelling {
            get {
                return (bool)GetValue(CancellingProperty);
            }

            set {
                SetValue(CancellingProperty, value);
            }
        }

        public bool SpecialOperating {
            get {
                return (bool)GetValue(SpecialOperatingProperty);
            }

            set {
                SetValue(SpecialOperatingProperty, value);
            }
        }

        public bool Cancellable {
            get {
                return (bool)GetValue(CancellableProperty);
            }

            set {
                SetValue(CancellableProperty, value);
            }
        }

        /// <summary>
        /// Vehicle VIN number. Used for checks in some operations.
        /// </summary>
        public string VIN {
            set {
                // Dependency properties may only be set on the dispatcher thread that owns them,
                // so the setter marshals there and can be called from worker threads.
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(VINProperty, value);
                    // CurrentProtocol must be set before a VIN is assigned. The label is shown
                    // only for PCM or BCM methods and is enabled only when a VIN is present.
                    VINLabel.Visibility = (CurrentProtocol.Method.IsPCM || CurrentProtocol.Method.IsBCM) ? Visibility.Visible : Visibility.Collapsed;
                    VINLabel.IsEnabled = !string.IsNullOrEmpty(value);
                });
            }
        }

        /// <summary>
        /// Vehicle SW_ID number. Used for checks in some operations.
        /// </summary>
        public string SW_ID {
            get {
                return (string)GetValue(SW_IDProperty);
            }

            set {
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(SW_IDProperty, value);
                });
            }
        }

        public bool IsSWIDExpanded {
            get {
                return (bool)GetValue(IsSWIDExpandedProperty);
            }

            set {
                ATTools.ExecuteOnGuiThread(Dispatcher, () => {
                    SetValue(IsSWIDExpandedProperty, value);
                });
            }
        }

        /// <summary>
        /// Full SW_ID value, possibly containing multiple IDs separated by commas.
        /// </summary>
        private string[] SWIDParts {
            get {
                string rawValue = SW_ID;
                // A null or empty SW_ID gives no parts.
                if (String.IsNullOrEmpty(rawValue)) {
                    return Array.Empty<string>();
                }

                // Entries are split on commas, empty ones are dropped, and each one is trimmed.
                // "A1, B2,,C3" gives A1, B2, C3. A whitespace-only entry such as the middle of "A,
                // ,B" is trimmed after the removal step, so it stays as an empty string.
                return rawValue.Split(sepComma, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToArray();
            }
        }

        /// <summary>
        /// Displayed ID inside chip (primary selected SW ID).
        /// </summary>
        public string DisplayedSWID {
            get {
                string[] parts = SWIDParts;
                if (parts.Length == 0) {
                    return String.Empty;
                }

                return parts[0];
            }
        }

        /// <summary>
        /// Indicates whether there are multiple SW IDs available.
        /// </summary>
        public bool HasMultipleSWID {
            get {
                return SWIDParts.Length > 1;
            }
        }

        /// <summary>
        /// Gets the additional IDs (excluding the first displayed ID).
        /// </summary>
        public List<string> AdditionalSWIDs {
            get {
                // Each access splits SW_ID again. "A1,B2,C3" gives B2 and C3, a count of 2.
                return SWIDParts.Skip(1).ToList();
            }
        }

        /// <summary>
        /// Total count of additional IDs.
        /// </summary>
        public int AdditionalSWIDCount {
            get {
                return AdditionalSWIDs.Count;
            }
        }

        /// <summary>
        /// Toggle chip visibility when expander state changes.
        /// </summary>
        private void ExtraSwIdPanelMouseDown(object sender, MouseButtonEventArgs e) {
            IsSWIDExpanded = !IsSWIDExpanded;
        }
        #endregion

        #region --- Initialization ---
        /// <summary>
        /// Creates the operation panel.
        /// </summary>
        /// <param name="mainWindow">Application instance.</param>
        /// <param name="mwProxy">Middleware proxy.</param>
        public OperationPanel(MainWindow mainWindow, MwProxy mwProxy) {
            // Order matters. The proxy must be stored before UpdateAbstractOperations reads its
            // device mode. SoftButton exists only after InitializeComponent, so its handler is
            // attached last.
            _mainWindow = mainWindow;
            // Bindings in the panel's XAML resolve against this control itself.
            DataContext = this;
            MiddleWareProxy = mwProxy;
            mwProxy.PropertyChanged += MiddleWareProxy_PropertyChanged;
            _mainWindow.CradleActions(BackClick);
            // Setting the redo worker to null also clears Cancellable and IsRedoBgWorkerDefined.
            RedoOperationWorker = null;
            IsRedoBgWorkerDefined = false;
            UpdateAbstractOperations();
            InitializeComponent();
            SoftButton.IsEnabledChanged += SoftButton_IsEnabledChanged;
        }

        /// <summary>
        /// Sets the operations for the device mode.
        /// </summary>
        void UpdateAbstractOperations() {
            if (LOG.IsInfoEnabled) {
                LOG.Info("DeviceMode {0}", MiddleWareProxy.DeviceMode);
            }
            // Master and slave modes get their own operations. Any other mode leaves operations
            // null, which disables identify, read and write through the capability properties.
            switch (MiddleWareProxy.DeviceMode) {
                case Hardware.AutotunerInterface.DeviceMode.Master:
                    operations = new MasterOperations(MiddleWareProxy);
                    break;

                case Hardware.AutotunerInterface.DeviceMode.Slave:
                    operations = new SlaveOperations(MiddleWareProxy);
                    break;

                default:
                    LOG.Error("Unknown device mode {0}, using null operations", MiddleWareProxy.DeviceMode);
                    operations = null;
                    break;
            }
            if (LOG.IsInfoEnabled) {
                if (operations == null) {
                    LOG.Info("Creating non-functional operations {0}", operations);
                } else {
                    LOG.Info("Creating middleware operations {0}", operations);
                }
            }

            // update the GUI buttons
            OnPropertyChanged(nameof(IdentifyOperationName));
            OnPropertyChanged(nameof(CanIdentify));
            OnPropertyChanged(nameof(IsReadable));
            OnPropertyChanged(nameof(IsWritable));
        }
        #endregion

        #region --- Background workers ---
        /// <summary>
        /// Manage operations between Converter and BackgroundWorker.
        /// </summary>
        AbstractOperations operations = null;

        CancellationTokenSource cancelTokenSource = null;

        /// <summary>
        /// Progress changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        void PercentageChanged(object sender, ProgressChangedEventArgs e) {
            _mainWindow.ProgressValue = e.ProgressPercentage;
            if (LOG.IsTraceEnabled) {
                LOG.Trace("percentageChanged {0}", e.ProgressPercentage);
            }

            // A negative percentage switches the main progress bar to indeterminate. The raw value
            // is still written to ProgressValue first, and nothing here switches the bar back.
            if (e.ProgressPercentage < 0) {
                _mainWindow.IsProgressBarIndeterminate = true;
            }
        }
        #endregion

        #region --- Event-Methods ---
        protected void OnPropertyChanged(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Handle back clicks of main window.
        /// </summary>
        /// <param name="callback">Main window callback.</param>
        private void BackClick(MainWindow.BackClickCallBackHandler callback) {
            // The main window passes back clicks on to this panel, and the panel acts on them only
            // while it is visible.
            if (!IsVisible) {
                return;
            }

            callback();
        }

        /// <summary>
        /// Communication between BackgroundWorker and calling method.
        /// </summary>
        /// <param name="progressType">the type of message being received</param>
        /// <param name="message">Message to be presented in a dialog or saved into a log.</param>
        /// <param name="title">Title of the dialog in case the message will be displayed.</param>
        /// <param name="fatal">indicate whether the error is critical  or not</param>
        protected void BackgroundOperationCompleted(Hardware.AutotunerInterface.ProgressType progressType, string message, string title, Boolean fatal) {
            // A fatal error shows the error report page and then shuts the application down. Other
            // errors show a report dialog with only an OK button.
            if (fatal) {
                ATMessageBox.ATShowErrorReportPage(Dispatcher, message, title);
                Application.Current.Shutdown();
            } else {
                ATMessageBox.ShowErrorReport(Dispatcher, message, MessageBoxButton.OK);
            }
        }

        /// <param name="op">The operation which found correction.</param>
        private void DoFindCorrection(string op) {
        }

        /// <summary>
        /// Returns where the caret should go after a new line is logged. If the message lacks the
        /// marker, or the last block of the log does not hold it, this is the end of the document.
        /// Otherwise it is the first line start at or after the last occurrence of the marker in
        /// the last block.
        /// </summary>
        private TextPointer getCursorPosition(string markerTextPointer, string updateUILine) {
            TextPointer returnInsertPosition = null;

            if (!updateUILine.Contains(markerTextPointer)) {
                returnInsertPosition = DebugBox.Document.ContentEnd;
            } else {
                string lastBlockString = new TextRange(DebugBox.Document.Blocks.LastBlock.ElementStart, DebugBox.Document.Blocks.LastBlock.ElementEnd).Text;
                int offset;

                // Searches the whole text of the last block backwards, so the latest occurrence of
                // the marker wins. -1 means the marker is absent from that block.
                if ((offset = lastBlockString.LastIndexOf(markerTextPointer, lastBlockString.Length)) == -1) {
                    returnInsertPosition = DebugBox.Document.ContentEnd;
                } else if (offset > -1) {
                    returnInsertPosition = DebugBox.Document.Blocks.LastBlock.ElementStart.GetPositionAtOffset(offset, LogicalDirection.Forward);
                    int i = 1;
                    // The marker can sit mid-line, so the position moves forward one symbol at a
                    // time until it reaches a line start.
                    while (!returnInsertPosition.IsAtLineStartPosition) {
                        returnInsertPosition = DebugBox.Document.Blocks.LastBlock.ElementStart.GetPositionAtOffset(offset + i++, LogicalDirection.Forward);
                    }
                }
            }
            return returnInsertPosition;
        }

        /// <summary>
        /// Process to update process bar percentage.
        /// </summary>
        /// <param name="progressPercentage">progress percentage</param>
        private void PercentageProcess(int progressPercentage) {
            LOG.Info("PercentageProcess: {0}", progressPercentage);
            // Unlike PercentageChanged, this never touches the indeterminate mode.
            _mainWindow.ProgressValue = progressPercentage;
        }

        /// <summary>
        /// Check if last ECU was restarted.
        /// </summary>
        public void OnCheckLastEcuStart() {
            // Queued on the dispatcher, so the check runs later on the GUI thread and this call
            // returns at once.
            Dispatcher.BeginInvoke(new Action(CheckLastEcuStart));
        }

        /// <summary>
        /// Send debug data process.
        /// </summary>
        /// <param name="message">data process</param>
        /// <param name="marker">text marking the insert position</param>
        /// <param name="showIndeterminate">enable indeterminate progressbar</param>
        protected void OnDataProcess(string message, string marker, bool showIndeterminate) {
            // Callers may run off the GUI thread, and the rich text box may only be touched on its
            // own dispatcher. The work is queued and this method returns at once.
            Dispatcher.BeginInvoke(new Action(() => {
                // The insert position is computed before the new paragraph is added. The marker is
                // therefore looked up only in text already shown.
                var offset = getCursorPosition(marker, message);

                // This can only switch the progress bar to indeterminate. A false value leaves the
                // current mode as it is.
                if (showIndeterminate) {
                    _mainWindow.IsProgressBarIndeterminate = showIndeterminate;
                }

                // Starts this message with an extra line break so it is set off from the lines
                // above it.
                if (message.StartsWith("Collecting session details")) {
                    message = Environment.NewLine + message;
                }

                Paragraph p = new Paragraph();
                p.Inlines.Add(new Run(message));
                p.Margin = new Thickness(0);
                p.LineHeight = 15;
                // Order matters: break the paragraph, append the new block, then move the caret to
                // the position found before the append.
                DebugBox.CaretPosition.InsertParagraphBreak();
                DebugBox.Document.Blocks.Add(p);
                DebugBox.CaretPosition = offset;
                DebugBox.ScrollToHome();
            }));
        }
        #endregion

        #region --- Supporting methods ---
        /// <summary>
        /// Removes the diacritics of a text.
        /// </summary>
        /// <param name="text">text to clean</param>
        /// <returns>text without diacritics</returns>
        private static string RemoveDiacritics(string text) {
            // Null, empty or whitespace-only text is returned unchanged.
            if (string.IsNullOrWhiteSpace(text)) {
                return text;
            }

            // FormD splits an accented letter into its base letter plus a combining mark. The
            // marks are dropped and the rest is recomposed with FormC, so "Škoda" becomes "Skoda"
            // and "Citroën" becomes "Citroen".
            text = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(new string(text
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .ToArray()).Normalize(NormalizationForm.FormC));
            return builder.ToString();
        }

        /// <summary>
        /// Builds a name from brand, model, engine, ecu and method of a protocol.
        /// </summary>
        /// <param name="protocol">protocol to name</param>
        /// <returns>the parts joined by underscores</returns>
        public static string GetProtocolFileName(ATProtocol protocol) {
            // Only diacritics are removed; spaces and other characters pass through as they are.
            // Brand "Škoda", model "Octavia" and so on give
            // "Skoda_Octavia_<engine>_<ecu>_<method>". A null name part adds nothing, leaving two
            // underscores side by side.
            var builder = new StringBuilder();
            builder.Append(RemoveDiacritics(protocol.Brand.Name));
            builder.Append('_');
            builder.Append(RemoveDiacritics(protocol.Model.Fullname));
            builder.Append('_');
            builder.Append(RemoveDiacritics(protocol.Engine.Fullname));
            builder.Append('_');
            builder.Append(RemoveDiacritics(protocol.Ecu.Fullname));
            builder.Append('_');
            builder.Append(RemoveDiacritics(protocol.Method.Name));
            return builder.ToString();
        }

        static Dictionary<String, OperationTime> GetOperationTimesDict(GetProtocolOperationTimesResponse response) {
            var dictionary = new Dictionary<string, OperationTime>();
            // Entries without an operation name are skipped. If a name appears twice, the later
            // entry replaces the earlier one.
            foreach (var o in response.OperationTimes) {
                if (!String.IsNullOrEmpty(o.Operation)) {
                    dictionary[o.Operation] = o;
                }
            }
            return dictionary;
        }

        static string FormatOperationTime(OperationTime time) {
            // Returns null when there are no samples or the mean is not positive, so callers can
            // leave the estimate out.
            if (time == null || time.Samples <= 0 || time.Mean <= 0) {
                return null;
            }
            // Mean is taken as milliseconds, so a mean of 90000 becomes a TimeSpan of 1 minute 30
            // seconds before it is formatted.
            return string.Format(Properties.Resources.EstimatedTime, OperationTimesCache.SmartSelectTimeScope(TimeSpan.FromMilliseconds(time.Mean)));
        }
        #endregion
    }
}
