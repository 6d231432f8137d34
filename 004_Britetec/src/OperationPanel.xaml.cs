/*
 * Runs a WPF panel that starts ECU operations as background workers and shows their output in a
 * rich-text console. Each operation follows the same path: a button click or main-window call
 * builds a worker and hands it PrintHeader, PrintMessage and PrintUri as callbacks. It then marks
 * the proxy not ready, stores the worker as OperationWorker and RedoOperationWorker, and starts
 * it; a completion handler reports the outcome and makes the panel idle again. The console writers
 * queue their work on the dispatcher, and most of them append to the document's last paragraph,
 * which a main header creates through AppendSeparatorParagraph. Which operations exist follows the
 * middleware proxy's device mode, and the dependency properties carry the running state that the
 * XAML binds to.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Exceptions;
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
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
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
        /// The main window's name for Writing: it may not close while the panel writes.
        /// </summary>
        public static readonly DependencyProperty IsOperationRunningProperty = WritingProperty;

        /// <summary>
        /// Store visibility.
        /// </summary>
        public static readonly DependencyProperty CancellingProperty =
            DependencyProperty.Register(nameof(Cancelling), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Set true while a special operation's worker runs; the completion handler clears it
        /// before running the shared write completion.
        /// </summary>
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
        /// <summary>
        /// Backs IsSWIDExpanded, which ExtraSwIdPanelMouseDown flips to show or hide the software
        /// ids after the first one.
        /// </summary>
        public static readonly DependencyProperty IsSWIDExpandedProperty =
            DependencyProperty.Register(nameof(IsSWIDExpanded), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Backs SupportRequestSent; IdentifyEcu resets it to false each time a new identification
        /// starts.
        /// </summary>
        public static readonly DependencyProperty SupportRequestSentProperty = DependencyProperty.Register(
            nameof(SupportRequestSent), typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Backs SupportButtonIsIndeterminate; like the other support flags, its wrapper has only a
        /// setter, and that setter marshals the value onto the dispatcher.
        /// </summary>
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

        /// <summary>
        /// Set by ShowFailedState from the failed worker's logged messages and then passed to
        /// CheckFirmwareUpgrade.
        /// </summary>
        private string statusMessage;

        /// <summary>
        /// Holds the English name of the last completed identification or script operation, as set
        /// by OnFinishedWork and IdentifyCompleted.
        /// </summary>
        private string statusTitle;

        private string lastMessage = string.Empty;

        /// <summary>
        /// Software ids keyed by their queue position. A SortedDictionary keeps them in ascending
        /// position whatever order the messages arrive in, and a repeated position replaces the
        /// older id.
        /// </summary>
        private readonly SortedDictionary<int, string> orderedMessages = new SortedDictionary<int, string>();

        /// <summary>
        /// Callbacks registered for back clicks while an operation runs.
        /// </summary>
        private RoutedEventHandler operationWorkerBackClick;

        /// <inheritdoc cref="IsIdentExported"/>
        private bool isIdentExported;

        /// <summary>
        /// The file the running operation reads into or writes from, as its sub-header names it.
        /// </summary>
        private string headerFileName;

        /// <summary>
        /// Blinks the help button while a method asks for it.
        /// </summary>
        private DispatcherTimer _timer;
        #endregion

        #region --- ICommand & INotifyPropertyChanged ---
        /// <summary>
        /// Raised through OnPropertyChanged for computed properties such as CanIdentify. These are
        /// not dependency properties, so bindings learn of their changes only through this event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Delegates combine with +=, so adding the same handler twice makes it run twice; each
        /// remove call takes off one instance.
        /// </summary>
        public void AddOperationWorkerBackClickCallback(RoutedEventHandler callback) {
            operationWorkerBackClick += callback;
        }

        public void RemoveOperationWorkerBackClickCallback(RoutedEventHandler callback) {
            operationWorkerBackClick -= callback;
        }
        #endregion

        /// <inheritdoc cref="AbstractEcuOperationWorker" />
        private AbstractEcuOperationWorker OperationWorker {
            get { return operationWorker; }
            set {
                operationWorker = value;
                // Any non-null worker makes the panel cancellable. Assigning null at completion
                // turns cancelling off again, so CancelRequestedByUser ignores clicks between
                // operations.
                Cancellable = (value != null);
                // The manual redo button is enabled only once a redo worker is kept. Starters
                // assign OperationWorker before RedoOperationWorker, so on the very first
                // operation the button is enabled by a later assignment, such as the null
                // assignment at completion.
                if (RedoOperationWorker != null) {
                    _mainWindow.ManualRedoOperationButton.IsEnabled = true;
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
            // The setter is private, so only this panel decides which worker a redo repeats.
            get => redoBackgroundWorker;
            private set {
                redoBackgroundWorker = value;
                // Keeping a worker here also sets Cancellable true. CancelRequestedByUser still
                // checks OperationWorker, so a kept worker alone does not allow a cancel.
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
            // The null-conditional covers calls made before InitializeComponent has created
            // DebugBox.
            DebugBox?.Document.Blocks.Clear();
        }

        #region --- UI-Properties ---
        /// <summary>
        /// Shows the export button, enabled when the identification was exported.
        /// </summary>
        public bool IsIdentExported {
            get {
                return isIdentExported;
            }

            set {
                isIdentExported = value;
                // The export button is made visible in every case, and only its enabled state
                // follows the value. The change goes through ATTools.InvokeOnDispatcher, so the
                // setter can be called off the UI thread.
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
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

            set {
                SetValue(CurrentProtocolProperty, value);

                // The setter reads value.Method and MiddleWareProxy directly, so it expects a
                // protocol with a method and a proxy already stored by the constructor. Bootloader
                // or bench methods show the ECU location button, OBD methods show the OBD one, and
                // any other method hides it.
                if (value.Method.IsBootOrBench) {
                    ShowEcuOrObdLocation = value.HasEcuLocation;
                    EcuOrObdLocationText.Text = Properties.Resources.EcuLocationCaps.ToUpper(CultureInfo.InvariantCulture);
                } else if (value.Method.IsObd) {
                    ShowEcuOrObdLocation = value.HasObdLocation;
                    EcuOrObdLocationText.Text = Properties.Resources.ObdLocationCaps.ToUpper(CultureInfo.InvariantCulture);
                } else {
                    ShowEcuOrObdLocation = false;
                }
                // Example: with the proxy ready, an OBD method with no help flag but with an OBD
                // location still shows the help button. With the proxy not ready, the button stays
                // hidden whatever the protocol offers.
                ShowHelpButton = middlewareProxy.IsReady && (CurrentProtocol.Method.HasHelp
                || (CurrentProtocol.Method.IsBootOrBench && CurrentProtocol.HasEcuLocation)
                || (CurrentProtocol.Method.IsObd && CurrentProtocol.HasObdLocation));

                // Each of these computed properties reads CurrentProtocol, so their bindings are
                // told to re-read after every protocol change.
                OnPropertyChanged(nameof(IdentifyOperationName));
                OnPropertyChanged(nameof(CanIdentify));
                OnPropertyChanged(nameof(IsReadable));
                OnPropertyChanged(nameof(HasSpecialOperations));
                OnPropertyChanged(nameof(HasEcuInfoOperations));
                OnPropertyChanged(nameof(IsWritable));
            }
        }

        /// <summary>
        /// Visibility of HELP button.
        /// </summary>
        public bool ShowHelpButton {
            // A write-only wrapper: the value is pushed onto the dispatcher, and bindings read the
            // dependency property itself.
            set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(ShowHelpButtonProperty, value);
                });
            }
        }

        /// <summary>
        /// Like ShowHelpButton, the support flags below have write-only wrappers that marshal
        /// SetValue onto the dispatcher.
        /// </summary>
        public bool IsSendingSupportRequest {
            set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(IsSendingSupportRequestProperty, value);
                });
            }
        }

        public bool SupportRequestSent {
            set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(SupportRequestSentProperty, value);
                });
            }
        }

        public bool SupportButtonIsIndeterminate {
            set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(SupportButtonIsIndeterminateProperty, value);
                });
            }
        }

        public string IdentifyOperationName {
            get {
                string result = null;
                // The protocol's own name for identification wins, and a null or empty name falls
                // back to the Identify resource. Example: a method naming it "Scan" yields "SCAN";
                // no method yields the resource text in upper case.
                if (CurrentProtocol?.Method != null) {
                    result = CurrentProtocol.Method.GetOperationName(EcuOperation.OP_IDENT);
                }
                if (string.IsNullOrEmpty(result)) {
                    result = Properties.Resources.Identify;
                }

                return result.ToUpper(CultureInfo.InvariantCulture);
            }
        }

        public bool HasSpecialOperations {
            get {
                // operations is null when the device mode is neither master nor slave. In that
                // mode this check and the other capability checks below report false, whatever the
                // protocol allows.
                if (operations != null && CurrentProtocol?.Method != null) {
                    return CurrentProtocol.Method.HasSpecialOps;
                }
                return false;
            }
        }

        /// <summary>
        /// Whether the protocol has ECU info operations, for the ECU info button.
        /// </summary>
        public bool HasEcuInfoOperations {
            get {
                if (operations != null && CurrentProtocol?.Method?.Operations != null) {
                    // string.Contains is ordinal and case-sensitive, so a key like "ReadECUinfo"
                    // counts and "readEcuInfo" does not.
                    return CurrentProtocol.Method.Operations.Keys.Any(key => key.Contains(EcuInfoOperationMarker));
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
                    // The protocol counts as readable if any one of the three read operations is
                    // allowed; IsWritable below does the same with four write operations.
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
                // WritingProperty is the same object as IsOperationRunningProperty, so setting
                // Writing also changes the value the main window reads under that other name.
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
            get {
                return (string)GetValue(VINProperty);
            }

            set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(VINProperty, value);
                    // CurrentProtocol must be set before a VIN is assigned. The label is shown
                    // only for an engine ECU (not a TCU) and is enabled only when a VIN is present.
                    VINLabel.Visibility = !CurrentProtocol.Ecu.IsTCU ? Visibility.Visible : Visibility.Collapsed;
                    // A whitespace-only VIN counts as present here, because only null and empty
                    // disable the label.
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
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(SW_IDProperty, value);
                });
            }
        }

        public bool IsSWIDExpanded {
            get {
                return (bool)GetValue(IsSWIDExpandedProperty);
            }

            set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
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
                if (String.IsNullOrEmpty(rawValue)) {
                    return Array.Empty<string>();
                }

                // Empty entries are removed before trimming, so whitespace between commas survives
                // as an empty string. Example: "A, B,,C" gives A, B and C, while "A, ,B" gives A,
                // an empty string and B.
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
                // Example: SW_ID "A, B" displays A, and a null or empty SW_ID displays an empty
                // string.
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
                // Each of these getters splits SW_ID again, so they always agree with its current
                // value.
                return SWIDParts.Length > 1;
            }
        }

        /// <summary>
        /// Gets the additional IDs (excluding the first displayed ID).
        /// </summary>
        public List<string> AdditionalSWIDs {
            get {
                // Example: for "A, B, C" this yields B and C, and AdditionalSWIDCount is then 2.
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
            // Reads the current value through the dependency property and writes the inverse back
            // through the dispatcher-marshalled setter.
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
            // device mode.
            _mainWindow = mainWindow;
            // DataContext is set before InitializeComponent, so the XAML bindings resolve against
            // this panel as soon as they are created.
            DataContext = this;
            MiddleWareProxy = mwProxy;
            // A change of device mode on the proxy rebuilds the operations through
            // MiddleWareProxy_PropertyChanged.
            mwProxy.PropertyChanged += MiddleWareProxy_PropertyChanged;
            // The write button, disabled by its click, follows IsWritable again once the proxy is ready.
            mwProxy.Ready += ready => {
                if (ready) {
                    // writeButton is a XAML field and stays null until InitializeComponent runs,
                    // hence the null-conditional. SetCurrentValue leaves any binding on IsEnabled
                    // in place.
                    writeButton?.SetCurrentValue(IsEnabledProperty, IsWritable);
                }
            };
            // BackClick ignores the main window's back clicks while this panel is hidden.
            _mainWindow.RegisterForBackClickEvent(BackClick);
            // Assigning null also resets Cancellable through the property's setter.
            RedoOperationWorker = null;
            IsRedoBgWorkerDefined = false;
            // Runs before InitializeComponent, so the notifications it raises have no bindings to
            // reach yet; the bindings read the values when they are created.
            UpdateAbstractOperations();
            InitializeComponent();
        }

        /// <summary>
        /// The operations follow the device mode, which changes when a device in another mode is
        /// connected.
        /// </summary>
        private void MiddleWareProxy_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only DeviceMode matters here. The rebuild is pushed onto the dispatcher because it
            // raises notifications for bound properties.
            if (e.PropertyName == nameof(MwProxy.DeviceMode)) {
                ATTools.InvokeOnDispatcher(Dispatcher, UpdateAbstractOperations);
            }
        }

        /// <summary>
        /// Sets the operations for the device mode.
        /// </summary>
        void UpdateAbstractOperations() {
            if (LOG.IsInfoEnabled) {
                LOG.Info("DeviceMode {0}", MiddleWareProxy.DeviceMode);
            }
            // Master and slave modes each get their own operations object built on the same proxy.
            // Any other mode leaves operations null, which turns off identify, read and write
            // through the capability properties.
            switch (MiddleWareProxy.DeviceMode) {
                case BritetecInterface.DeviceMode.Master:
                    operations = new MasterOperations(MiddleWareProxy);
                    break;

                case BritetecInterface.DeviceMode.Slave:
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
            // The raw percentage is passed on unchanged, negative values included.
            _mainWindow.ProgressValue = e.ProgressPercentage;
            if (LOG.IsTraceEnabled) {
                LOG.Trace("percentageChanged {0}", e.ProgressPercentage);
            }

            // A negative percentage stands for unknown progress and switches the main window's
            // progress bar to indeterminate.
            if (e.ProgressPercentage < 0) {
                _mainWindow.IsProgressBarIndeterminate = true;
            }
        }
        #endregion

        #region --- Event-Methods ---
        protected void OnPropertyChanged(string name) {
            // The null-conditional skips raising the event when there are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Handle back clicks of main window.
        /// </summary>
        /// <param name="callback">Main window callback.</param>
        private void BackClick(MainWindow.BackClickCallBackHandler callback) {
            // Every panel registered with the main window receives each back click; a hidden panel
            // ignores it, so only the visible one acts.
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
        protected void BackgroundOperationCompleted(BritetecInterface.ProgressType progressType, string message, string title, Boolean fatal) {
            // A fatal report shows the message with its title and then shuts the whole application
            // down. A non-fatal report shows only the message with an OK button. progressType does
            // not change the outcome.
            if (fatal) {
                ATMessageBox.ShowError(Dispatcher, message, title);
                Application.Current.Shutdown();
            } else {
                ATMessageBox.ShowError(Dispatcher, message, MessageBoxButton.OK);
            }
        }

        /// <param name="op">The operation which found correction.</param>
        private void DoFindCorrection(string op) {
        }

        /// <summary>
        /// Finds where a progress line should be rewritten. Text without the marker goes to the end
        /// of the document. Otherwise the last occurrence of the marker in the last block is found,
        /// and the pointer moves forward from there to a line start; if none is reached, the end of
        /// the document is used.
        /// </summary>
        private TextPointer getCursorPosition(string markerTextPointer, string updateUILine) {
            TextPointer returnInsertPosition = null;

            // Example: an update "PROGRESS_LINE 40%", when the last block already holds
            // "PROGRESS_LINE 20%", gets a pointer moved forward from that earlier marker to the
            // next line start, so everything from there on is replaced.
            if (!updateUILine.Contains(markerTextPointer)) {
                returnInsertPosition = DebugBox.Document.ContentEnd;
            } else {
                string lastBlockString = new TextRange(DebugBox.Document.Blocks.LastBlock.ElementStart, DebugBox.Document.Blocks.LastBlock.ElementEnd).Text;
                int offset;

                // LastIndexOf searches from the end, so the most recent marker wins when the block
                // holds several.
                if ((offset = lastBlockString.LastIndexOf(markerTextPointer, lastBlockString.Length)) == -1) {
                    returnInsertPosition = DebugBox.Document.ContentEnd;
                } else if (offset > -1) {
                    returnInsertPosition = DebugBox.Document.Blocks.LastBlock.ElementStart.GetPositionAtOffset(offset, LogicalDirection.Forward);
                    int i = 1;
                    // GetPositionAtOffset returns null past the block's content, which ends the
                    // loop; that case falls back to the document end below.
                    while (returnInsertPosition != null && !returnInsertPosition.IsAtLineStartPosition) {
                        returnInsertPosition = DebugBox.Document.Blocks.LastBlock.ElementStart.GetPositionAtOffset(offset + i++, LogicalDirection.Forward);
                    }
                    if (returnInsertPosition == null) {
                        returnInsertPosition = DebugBox.Document.ContentEnd;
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
            // Logs every value at Info, whereas PercentageChanged logs only at Trace.
            LOG.Info("PercentageProcess: {0}", progressPercentage);
            _mainWindow.ProgressValue = progressPercentage;
        }

        /// <summary>
        /// Send debug data process.
        /// </summary>
        /// <param name="message">data process</param>
        /// <param name="marker">text marking the insert position</param>
        /// <param name="showIndeterminate">enable indeterminate progressbar</param>
        protected void OnDataProcess(string message, string marker, bool showIndeterminate) {
            // BeginInvoke queues the update without waiting, so callers on other threads return at
            // once, and the messages are applied in the order they were queued.
            Dispatcher.BeginInvoke(new Action(() => {
                // The pointer is computed before the new paragraph is added, so it refers to the
                // document as it stood before this message.
                var offset = getCursorPosition(marker, message);

                if (showIndeterminate) {
                    _mainWindow.IsProgressBarIndeterminate = showIndeterminate;
                }

                // Messages starting with this literal get an extra blank line above them, which
                // sets the session details apart.
                if (message.StartsWith("Collecting session details")) {
                    message = Environment.NewLine + message;
                }

                Paragraph p = new Paragraph();
                p.Inlines.Add(new Run(message));
                p.Margin = new Thickness(0);
                p.LineHeight = 15;
                // The caret gets a paragraph break, the message is added as a block at the end,
                // and the caret moves to the saved pointer. The box then scrolls to its top, not
                // to the new text.
                DebugBox.CaretPosition.InsertParagraphBreak();
                DebugBox.Document.Blocks.Add(p);
                DebugBox.CaretPosition = offset;
                DebugBox.ScrollToHome();
            }));
        }
        #endregion

        #region --- The console (moved in from OperationPanel.3.2 and .4) ---
        /// <summary>
        /// Added (the writers moved in from OperationPanel.3.2 named it cts and set it nowhere):
        /// marks a message that offers the protocols compatible with the ECU; the rest of the
        /// message is the text searched for.
        /// </summary>
        private static readonly string CompatibleProtocolsMarker = "COMPATIBLE_PROTOCOLS";

        /// <summary>
        /// Added (the writers moved in from OperationPanel.3.2 named it ctr, those from .4 cwb;
        /// neither set it): a message holding it is written from the line after the console's
        /// last line holding it, over what follows.
        /// </summary>
        private static readonly string ProgressLineMarker = "PROGRESS_LINE";

        /// <summary>
        /// The console's export, for the log archives.
        /// </summary>
        public string ConsoleContent => GetOutputText();

        /// <summary>
        /// Writes an operation's header; one that is no sub-header starts a new section.
        /// </summary>
        private void PrintHeader(ATOperationHeader header) {
            // A main header first opens a new section, which also supplies the paragraph that
            // HeaderWriter appends to.
            ATTools.InvokeOnDispatcher(Dispatcher, () => {
                if (!header.IsSubHeader) {
                    AppendSeparatorParagraph();
                }
                new HeaderWriter { Header = header, Panel = this }.WriteHeader();
            });
        }

        /// <summary>
        /// Writes a message of an operation: one holding CompatibleProtocolsMarker as the compatible
        /// protocols button, any other as text of its type.
        /// </summary>
        private void PrintMessage(BritetecInterface.ProgressType type, string message, string logMessage, bool newLine) {
            // A null message skips the marker check and goes to the text writer.
            var writer = new MessageWriter { Panel = this, Message = message, Progress = type, LogMessage = logMessage, AddLineBreak = newLine };
            if (message != null && message.Contains(CompatibleProtocolsMarker)) {
                // Both paths are queued through the dispatcher, so workers can call this method
                // from any thread.
                ATTools.InvokeOnDispatcher(Dispatcher, writer.AppendCompatibleButton);
            } else {
                ATTools.InvokeOnDispatcher(Dispatcher, writer.AppendProgressMessage);
            }
        }

        /// <summary>
        /// Writes a link: a file opens in the explorer with the file selected, any other address in
        /// its program.
        /// </summary>
        private void PrintUri(string uri, string message, bool isFile) {
            // isFile selects the explorer handler, which opens the folder with the file selected;
            // any other address is started through the shell.
            ATTools.InvokeOnDispatcher(Dispatcher, new LinkWriter { Panel = this, Url = uri, Label = message, UseInternalNavigation = isFile }.AppendLink);
        }

        /// <summary>
        /// Exports the console as plain text by walking each paragraph's inlines. Line breaks
        /// become newlines, runs keep their text with carriage returns expanded, and links give
        /// their address. Image-and-text panels give a marked image line with the method's full
        /// name, plus the first run of each text block. Other inline kinds are only logged at
        /// Debug.
        /// </summary>
        private string GetOutputText() {
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var block in DebugBox.Document.Blocks) {
                if (block is Paragraph p) {
                    foreach (var inline in p.Inlines) {
                        if (inline is LineBreak) {
                            stringBuilder.Append(Environment.NewLine);
                        } else if (inline is Run run) {
                            // A bare "\r" in a run becomes a newline here, and the final replace
                            // turns every "\r\n" back into "\r". The export therefore uses "\r"
                            // alone as its line ending. Example: "a\rb" becomes "a\r\nb" and then
                            // "a\rb".
                            var t = new StringBuilder(run.Text);
                            t = t.Replace("\r", Environment.NewLine);
                            stringBuilder.Append(t.ToString());
                        } else if (inline is Hyperlink link) {
                            // The link's address, not its label, goes into the export.
                            stringBuilder.Append(link.NavigateUri.OriginalString);
                        } else if (inline is InlineUIContainer container) {
                            if (container.Child is WrapPanel imgTxt) {
                                foreach (var c in imgTxt.Children) {
                                    // Handle images
                                    if (c is ATMethodImage img) {
                                        //Adding separate line for image
                                        stringBuilder.Append(Environment.NewLine + Environment.NewLine);
                                        stringBuilder.Append("INFO\t");
                                        stringBuilder.Append(Environment.NewLine + Environment.NewLine);
                                        // The operation's method (its format, OperationListLoggingText,
                                        // is missing from the resources).
                                        stringBuilder.Append(img.Method.FullName);
                                    }
                                    // Handle Text
                                    if (c is TextBlock txt) {
                                        // The text block's first inline is cast to Run, which
                                        // matches how HeaderWriter builds each text block from one
                                        // run.
                                        Run r = (Run)txt.Inlines.First();
                                        stringBuilder.Append((r).Text ?? String.Empty);
                                    }
                                }
                            }
                        } else if (LOG.IsDebugEnabled) {
                            LOG.Debug($"Inline ingnored: {inline.GetType()}");
                        }
                    }
                }
            }

            stringBuilder = stringBuilder.Replace("\r\n", "\r");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// If the only block is empty or holds just "\r", it is dropped so the first section does
        /// not start below a blank paragraph. With more than one block, nothing is removed.
        /// </summary>
        private void AppendSeparatorParagraph() {
            if (DebugBox.Document.Blocks.LastBlock != null) {
                var txt = new TextRange(DebugBox.Document.Blocks.LastBlock.ElementStart, DebugBox.Document.Blocks.LastBlock.ElementEnd);
                if (txt.Text.Length == 0 || txt.Text.Equals("\r")) {
                    if (DebugBox.Document.Blocks.Count == 1) {
                        DebugBox.Document.Blocks.Remove(DebugBox.Document.Blocks.LastBlock);
                    }
                }
            }

            // The new paragraph draws a one-pixel bottom rule with 30 of margin and 30 of padding
            // below it. It becomes the last block that the header, link and button writers append
            // to.
            var p = new Paragraph();
            // TryFindResource returns null when the theme lacks this brush, which leaves the rule
            // without a colour.
            p.BorderBrush = (Brush)TryFindResource("MaterialDesign.Brush.ATBlack");
            // Adding mergins if need for VISUAL purpose
            var margin = p.Margin;
            margin.Bottom = 30;
            p.Margin = margin;
            var thickness = p.BorderThickness;
            thickness.Bottom = 1;
            p.BorderThickness = thickness;
            // Being sure to enough space between lower line of content
            var padding = p.Padding;
            padding.Bottom = 30;

            p.Padding = padding;
            //Attaching a new empty paragraph
            DebugBox.Document.Blocks.Add(p);
        }

        private void AppendProgressText(string text, bool newLine, BritetecInterface.ProgressType type, string logMessage) {
            // Setting range.Text replaces everything from the returned pointer to the end of
            // the document, so text after that pointer is overwritten, not appended to. With
            // an empty text and no line break the existing text stays and only the styling
            // below is applied to it.
            TextRange range = new TextRange(getCursorPosition(ProgressLineMarker, text), DebugBox.Document.ContentEnd);
            // A null or empty text leaves the range's content alone, so a message can just add a
            // line break or restyle what is there.
            if (!string.IsNullOrEmpty(text)) {
                range.Text = text;
            }
            // Example: text "Done" with newLine true leaves the range reading "Done\r".
            if (newLine) {
                range.Text += "\r";
            }

            // VIN and software id detection runs on every message whatever its type, so an
            // identifier printed as trace or error is picked up too.
            if (VINHelper.IsValid(text)) {
                // The VIN setter marshals to the dispatcher and expects CurrentProtocol to be set
                // already.
                VIN = VINHelper.ExtractSegment(text);
            }

            if (SwIdHelper.MatchesPattern(text)) {
                // Example: ids at position 2 and then at position 1 are stored as 1 and 2, so
                // SW_ID joins them in position order. A negative position or an empty core is
                // ignored.
                int index = SwIdHelper.GetQueuePosition(text);
                string swId = SwIdHelper.GetCore(text);
                if (index >= 0 && !string.IsNullOrEmpty(swId)) {
                    orderedMessages[index] = swId;
                    // The dictionary keeps the ids from earlier messages, so each new id rebuilds
                    // SW_ID from all of them.
                    SW_ID = string.Join(StringResources.GetString(-495331349), orderedMessages.Values);
                }
            }

            LogLevel level = LogLevel.Info;
            Brush brush = null;
            // Info, Highlight (MESSAGE) and Success keep LogLevel.Info. A value not listed leaves
            // the range's style unchanged and still logs at Info. Missing theme resources fall back
            // to fixed brushes.
            switch (type) {
                // LOG messages are logged at Debug and shown in italics with the normal text
                // brush.
                case BritetecInterface.ProgressType.LOG:
                    level = LogLevel.Debug;
                    brush = TryFindResource(StringResources.GetString(-495377325)) as Brush ?? Brushes.Black;
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
                    break;
                case BritetecInterface.ProgressType.INFO:
                    brush = TryFindResource(StringResources.GetString(-495377325)) as Brush ?? Brushes.Black;
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    break;
                case BritetecInterface.ProgressType.MESSAGE:
                    brush = TryFindResource(StringResources.GetString(-495376908)) as Brush ?? Brushes.Blue;
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    break;
                // All four error kinds share the same bold red styling and are logged at Error.
                case BritetecInterface.ProgressType.ERROR:
                case BritetecInterface.ProgressType.FAIL:
                case BritetecInterface.ProgressType.FAILED:
                case BritetecInterface.ProgressType.OPERATION_ERROR:
                    level = LogLevel.Error;
                    brush = TryFindResource(StringResources.GetString(-495376935)) as Brush ?? Brushes.Red;
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    break;
                case BritetecInterface.ProgressType.WARNING:
                    // Warnings are shown bold and italic and are logged at Warn.
                    level = LogLevel.Warn;
                    brush = TryFindResource(StringResources.GetString(-495376966)) as Brush ?? Brushes.Orange;
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
                    break;
                // The four success kinds share bold green styling and keep the Info level.
                case BritetecInterface.ProgressType.SUCCESS:
                case BritetecInterface.ProgressType.COMPLETED:
                case BritetecInterface.ProgressType.RESULT:
                case BritetecInterface.ProgressType.OPERATION_SUCCESS:
                    brush = TryFindResource(StringResources.GetString(-495376999)) as Brush ?? Brushes.Green;
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
                    break;
            }

            // Only logMessage reaches the file log, while text is what is shown. An empty
            // logMessage logs nothing.
            if (!string.IsNullOrEmpty(logMessage)) {
                // The level was chosen in the switch above, so the file log matches the type that
                // was shown.
                LOG.Log(level, logMessage);
            }
            // Unlike OnDataProcess, this scrolls to the end, which keeps the latest progress text
            // in view.
            DebugBox.ScrollToEnd();
        }

        /// <summary>
        /// The compatible protocols button's click: the quick search for the text; with no result,
        /// NotSupportedGenericMessage.
        /// </summary>
        private void ShowSearchResults(string text, DynamicColorButton button) {
            TextBox searchBox = _mainWindow.QuickSearchBar.SearchBox;
            View.Panel.QuickSearchResults results = _mainWindow.QuickSearchResults;
            // The box stays hidden while the search runs. Both exits below show it again.
            searchBox.Opacity = 0;
            // The count is read right after Search returns, so the telemetry below reports this
            // search's result count.
            results.Search(text);

            Dictionary<string, string> properties = new Dictionary<string, string> {
                { StringResources.GetString(-495376776), results.ResultCount.ToString() }
            };
            string telemetry = JSONTelemetryMsg.GetPlainJSON(StringResources.GetString(-495377065), StringResources.GetString(-495376820), properties);
            // The telemetry is sent whether or not anything was found.
            MiddleWareProxy.SendTelemetry(button.ATProtocolProperty, string.Empty, telemetry, null, true);

            if (results.ResultCount == 0) {
                searchBox.Opacity = 1;
                results.ClearResults();
                // The message is filled with one of two resource texts, chosen by whether the
                // button's protocol is for a TCU.
                ATMessageBox.Show(Dispatcher,
                    string.Format(Properties.Resources.NotSupportedGenericMessage, button.ATProtocolProperty.Ecu.IsTCU ? StringResources.GetString(-495348748) : StringResources.GetString(-495348754)),
                    MessageBoxButton.OK);
                return;
            }

            // The quick search starts anew with the text: the main window keeps this panel to go
            // back to and shows the results.
            _mainWindow.QuickSearchBar.ResetQuickSearch();
            searchBox.Text = text;
            searchBox.Opacity = 1;
        }

        /// <summary>
        /// The links' handlers, each created once and shared by every link.
        /// </summary>
        [Serializable]
        private sealed class LinkHandlers {
            /// <summary>
            /// A single shared instance whose methods back both handlers. The static handler fields
            /// are filled on first use by LinkWriter and reused afterwards.
            /// </summary>
            public static readonly LinkHandlers Shared = new LinkHandlers();

            public static System.Windows.Navigation.RequestNavigateEventHandler OpenLinkHandler;

            public static System.Windows.Navigation.RequestNavigateEventHandler OpenShellHandler;

            internal void OpenLinkInApp(object s, System.Windows.Navigation.RequestNavigateEventArgs args) {
                // Double quotes are stripped from the address, and the result is wrapped in quotes
                // for explorer's /select switch, which opens the containing folder with the file
                // highlighted.
                Process.Start("explorer.exe", @"/select, " + "\"" + args.Uri.ToString().Replace("\"", string.Empty) + "\"");
            }

            internal void OpenLinkInShell(object s, System.Windows.Navigation.RequestNavigateEventArgs args) {
                // Starts the address through the shell's default handler for its scheme.
                Process.Start(args.Uri.ToString());
            }
        }

        /// <summary>
        /// HeaderWriter, LinkWriter and MessageWriter carry their arguments as fields, so a
        /// parameterless method can be queued on the dispatcher.
        /// </summary>
        private sealed class HeaderWriter {
            public ATOperationHeader Header;

            public OperationPanel Panel;

            internal void WriteHeader() {
                // For a main header, the last block is the separator paragraph just added; a
                // sub-header writes into whatever paragraph is last.
                Paragraph paragraph = Panel.DebugBox.Document.Blocks.LastBlock as Paragraph;
                if (Header.IsSubHeader) {
                    // A sub-header with a file name only records the name and adds a line break.
                    // Its message is neither shown nor logged.
                    if (!string.IsNullOrEmpty(Header.FileName)) {
                        Panel.headerFileName = Header.FileName;
                        paragraph.Inlines.Add(new LineBreak());
                    } else {
                        Run message = new Run(Header.Message);
                        message.FontWeight = FontWeights.Normal;
                        message.Foreground = Panel.TryFindResource(StringResources.GetString(-495377325)) as Brush ?? Brushes.Black;
                        paragraph.Inlines.Add(new LineBreak());
                        paragraph.Inlines.Add(message);
                        paragraph.Inlines.Add(new LineBreak());
                        paragraph.Inlines.Add(new LineBreak());
                        // A multi-line message is logged one non-blank line at a time, split on
                        // "\r".
                        foreach (string line in Header.Message.Split('\r')) {
                            if (!string.IsNullOrWhiteSpace(line)) {
                                LOG.Log(LogLevel.Info, line);
                            }
                        }
                    }
                } else {
                    WrapPanel wrap = null;
                    // The first line pairs the method's image with the vehicle text in one
                    // horizontal panel.
                    ATMethodImage image = new ATMethodImage(Panel.CurrentProtocol.Method);
                    if (image != null) {
                        image.Height = image.Width = 20;
                        image.Stretch = Stretch.Uniform;
                        image.Focusable = false;
                        Thickness imageMargin = image.Margin;
                        imageMargin.Right = 5;
                        image.Margin = imageMargin;
                        wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                        wrap.Children.Add(image);
                        paragraph.Inlines.Add(wrap);
                    }

                    Run run = new Run(Header.VehicleData);
                    run.FontWeight = FontWeights.ExtraBold;
                    run.Foreground = Panel.TryFindResource(StringResources.GetString(-495377325)) as Brush ?? Brushes.Black;
                    wrap.Children.Add(new TextBlock(run) { VerticalAlignment = VerticalAlignment.Center });

                    // When present, the method icon is sized and coloured and is placed at the
                    // start of the ECU line.
                    var icon = Header.MethodIcon;
                    if (icon != null) {
                        icon.Height = 20;
                        icon.Width = 20;
                        Thickness iconMargin = icon.Margin;
                        iconMargin.Right = 5;
                        icon.Margin = iconMargin;
                        icon.VerticalAlignment = VerticalAlignment.Bottom;
                        icon.Foreground = Panel.TryFindResource(StringResources.GetString(-495349626)) as Brush ?? Brushes.Black;
                    }
                    paragraph.Inlines.Add(new LineBreak());

                    // The ECU line's run goes into its TextBlock only: an inline has one parent.
                    wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    wrap.Children.Add(icon);
                    // The ECU line shows EcuData, then McuData behind a separator resource when
                    // there is one, then a second separator and the localised operation name.
                    run = new Run(string.Concat(Header.EcuData,
                        !string.IsNullOrEmpty(Header.McuData) ? string.Concat(StringResources.GetString(-495377357), Header.McuData) : string.Empty,
                        StringResources.GetString(-495377346),
                        Header.InternationalizedOperation));
                    run.FontWeight = FontWeights.ExtraBold;
                    run.Foreground = Panel.TryFindResource(StringResources.GetString(-495377325)) as Brush ?? Brushes.Black;
                    wrap.Children.Add(new TextBlock(run) { VerticalAlignment = VerticalAlignment.Center });
                    paragraph.Inlines.Add(wrap);
                    paragraph.Inlines.Add(new LineBreak());
                    paragraph.Inlines.Add(new LineBreak());

                    // Two blank lines set the summary apart in the log file.
                    LOG.Log(LogLevel.Info, string.Concat(Environment.NewLine, Environment.NewLine));
                    // Unlike the ECU line on screen, the logged summary uses the untranslated
                    // operation and adds the method name.
                    string summary = string.Concat(new string[]
                    {
                        Header.VehicleData,
                        StringResources.GetString(-495377346),
                        Header.EcuData,
                        !string.IsNullOrEmpty(Header.McuData) ? string.Concat(StringResources.GetString(-495377357), Header.McuData) : string.Empty,
                        StringResources.GetString(-495377346),
                        Header.Operation,
                        StringResources.GetString(-495377346),
                        Panel.CurrentProtocol.Method.Name
                    });
                    LOG.Log(LogLevel.Info, summary);
                    // An underline of '=' as long as the summary. Example: a 42-character summary
                    // gets 42 of them.
                    LOG.Log(LogLevel.Info, new string('=', summary.Length));

                    // The timestamp uses the current culture's default format and is logged
                    // separately. The shown time and the logged time come from two separate
                    // DateTime.Now reads.
                    run = new Run(DateTime.Now.ToString());
                    run.Foreground = Panel.TryFindResource(StringResources.GetString(-495349626)) as Brush ?? Brushes.Black;
                    paragraph.Inlines.Add(run);
                    paragraph.Inlines.Add(new LineBreak());
                    LOG.Log(LogLevel.Info, DateTime.Now.ToString());
                }
                Panel.DebugBox.ScrollToEnd();
            }
        }

        private sealed class LinkWriter {
            public OperationPanel Panel;

            public string Url;

            public string Label;

            public bool UseInternalNavigation;

            internal void AppendLink() {
                // Without a last paragraph, the link is dropped and only a warning is logged.
                Paragraph paragraph = Panel.DebugBox.Document.Blocks.LastBlock as Paragraph;
                if (paragraph == null) {
                    LOG.Warn(StringResources.GetString(-495377404));
                    return;
                }

                // RelativeOrAbsolute accepts file paths and relative strings alike. An address
                // that fails to parse still appears, as a disabled link, and the failure is logged
                // and sent as telemetry.
                bool isValid = Uri.TryCreate(Url, UriKind.RelativeOrAbsolute, out Uri uri);
                Hyperlink link = new Hyperlink();
                link.IsEnabled = isValid;
                link.Inlines.Add(Label);
                if (isValid) {
                    link.NavigateUri = uri;
                    if (UseInternalNavigation) {
                        // The handler field is filled here on first use and then reused for every
                        // later link of the same kind.
                        link.RequestNavigate += LinkHandlers.OpenLinkHandler ?? (LinkHandlers.OpenLinkHandler = new System.Windows.Navigation.RequestNavigateEventHandler(LinkHandlers.Shared.OpenLinkInApp));
                    } else {
                        link.RequestNavigate += LinkHandlers.OpenShellHandler ?? (LinkHandlers.OpenShellHandler = new System.Windows.Navigation.RequestNavigateEventHandler(LinkHandlers.Shared.OpenLinkInShell));
                    }
                } else {
                    LOG.Warn(StringResources.GetString(-495377200), Url);
                    Panel.MiddleWareProxy.SendTelemetry(string.Format(StringResources.GetString(-495377200), Url), null, true);
                }
                paragraph.Inlines.Add(link);
                // The "\r" run ends the link's line, so the next output starts below it.
                paragraph.Inlines.Add("\r");
                Panel.DebugBox.ScrollToEnd();
                // The address, not the label, goes to the log.
                LOG.Log(LogLevel.Info, Url);
            }
        }

        private sealed class MessageWriter {
            public string Message;

            public OperationPanel Panel;

            public bool AddLineBreak;

            public BritetecInterface.ProgressType Progress;

            public string LogMessage;

            internal void AppendCompatibleButton() {
                // The handler keeps the text and the button for the later click, which reaches the
                // panel through Owner.
                ResultButtonHandler handler = new ResultButtonHandler();
                handler.Owner = this;
                // The marker is removed first, so a message holding only the marker counts as
                // empty. In that case no button is added and only telemetry is sent.
                Message = Message.Replace(CompatibleProtocolsMarker, string.Empty);
                Paragraph paragraph = Panel.DebugBox.Document.Blocks.LastBlock as Paragraph;
                if (paragraph == null) {
                    LOG.Warn(StringResources.GetString(-495377226));
                    return;
                }

                handler.Text = Message;
                // Example: "COMPATIBLE_PROTOCOLS  " trims to empty and sends only the telemetry.
                // "COMPATIBLE_PROTOCOLS ECU 123" adds a button that searches for " ECU 123",
                // leading space included.
                if (string.IsNullOrEmpty(handler.Text.Trim())) {
                    string telemetry = JSONTelemetryMsg.GetPlainJSON(StringResources.GetString(-495377065), StringResources.GetString(-495377119));
                    Panel.MiddleWareProxy.SendTelemetry(Panel.CurrentProtocol, string.Empty, telemetry, null, true);
                } else {
                    handler.Button = new DynamicColorButton(Properties.Resources.CompatibleProtocolsBtn, Panel.CurrentProtocol);
                    handler.Button.AddHandler(new RoutedEventHandler(handler.OnResultButtonClick));
                    paragraph.Inlines.Add(handler.Button);
                    paragraph.Inlines.Add("\r");
                    // The telemetry text is a resource format filled in with the search text.
                    Panel.MiddleWareProxy.SendTelemetry(handler.Button.ATProtocolProperty, string.Empty, string.Format(StringResources.GetString(-495377147), handler.Text), null, true);
                }
                Panel.DebugBox.ScrollToEnd();
            }

            internal void AppendProgressMessage() {
                // Progress messages take the same styling and logging path as all other console
                // text.
                Panel.AppendProgressText(Message, AddLineBreak, Progress, LogMessage);
            }
        }

        private sealed class ResultButtonHandler {
            public string Text;

            public DynamicColorButton Button;

            public MessageWriter Owner;

            internal void OnResultButtonClick(object sender, RoutedEventArgs e) {
                // Owner is the MessageWriter, whose Panel field leads back to the panel that drew
                // the button.
                Owner.Panel.ShowSearchResults(Text, Button);
            }
        }
        #endregion

        #region --- Cancel and redo (added) ---
        /// <summary>
        /// Shows the progress bar busy before a worker starts.
        /// </summary>
        private void PrepareOperation() {
            // Only the progress bar changes here; each starter sets the state flags itself.
            _mainWindow.IsProgressBarIndeterminate = true;
        }

        /// <summary>
        /// Cancels the running operation: the worker, the device's script and a pending server
        /// request. The worker's completion clears Cancelling.
        /// </summary>
        public void CancelRequestedByUser() {
            // Nothing happens when no operation runs or the panel is not cancellable.
            if (OperationWorker == null || !Cancellable) {
                return;
            }
            // Cancelling is set before the requests go out, so CurrentStatus reports it at once.
            Cancelling = true;
            // The worker, the device's script executor and the server are asked in turn. A failed
            // script cancel is only logged, and the server request is still cancelled.
            OperationWorker.CancelAsync();
            if (!MiddleWareProxy.Interface.CancelScript()) {
                LOG.Error("Problem trying to send cancel to the script executor");
            }
            MiddleWareProxy.ServerMgr.CancelServerRequestHwAsync();
        }

        /// <summary>
        /// Puts the panel in the state of the kept operation, which the main window runs again.
        /// </summary>
        public void ManageControlsEnabledInternal() {
            // The flags follow the kept worker's type; a worker of none of the three types leaves
            // all three false.
            OperationWorker = RedoOperationWorker;
            Identifying = RedoOperationWorker is IdentifyOperationWorker;
            Reading = RedoOperationWorker is AbstractReadOperationWorker;
            Writing = RedoOperationWorker is AbstractWriteOperationWorker;
            PrepareOperation();
        }

        /// <summary>
        /// An operation on the ECU needs the device: without one the user is told so.
        /// </summary>
        private static bool ShowMsgBoxProtocolRightsGeneric(MwProxy proxy) {
            // A static helper that takes the proxy explicitly; its warning box is owned by the
            // application's main window.
            if (proxy.IsConnected) {
                return true;
            }
            ATMessageBox.ShowWarning(Application.Current.MainWindow, Properties.Resources.NotConnectedToATInterface, MessageBoxButton.OK);
            return false;
        }

        private void IdentifyButton_Click(object sender, RoutedEventArgs e) {
            IdentifyEcu();
        }

        private void ReadButton_Click(object sender, RoutedEventArgs e) {
            ReadEcu();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            CancelRequestedByUser();
        }
        #endregion

        #region --- Identify and read (moved in from OperationPanel.8.2, the identification's completion from OperationPanel.7) ---
        /// <summary>
        ///     Spustí identifikaci ECU.
        /// </summary>
        private async void IdentifyEcu()
        {
            Keyboard.ClearFocus();
            LOG.Info("Attempt to show management admin dialog.");
            // The export button is disabled and the support flag reset, so nothing from the
            // previous identification can be exported or reported as current.
            this.IsIdentExported = false;
            this.SupportRequestSent = false;
            // Demo mode only prints a header and skips every device check below.
            if (((App)Application.Current).IsDemoMode)
            {
                await this.RunDemoOperationAsync(EcuOperation.OP_IDENT);
                return;
            }

            // No operations object means the device mode was not master or slave; the call only
            // logs and returns.
            if (this.operations == null)
            {
                LOG.Error("Cannot perform identification when VehicleTypeSelector control object is null.");
                return;
            }

            if (!ShowMsgBoxProtocolRightsGeneric(this.MiddleWareProxy))
                return;

            // The actions are disabled once the identification starts (not before a check that
            // stops it, which would leave them so): a current value, so the panel's binding
            // enables them again once the proxy is ready.
            this.ActionsPanel.SetCurrentValue(IsEnabledProperty, false);
            this.PrepareOperation();
            // The capability flags are copied into the worker now, so later protocol changes do
            // not affect the running identification.
            var worker = new IdentifyOperationWorker(
                             this.MiddleWareProxy,
                             this.Dispatcher,
                             this.CurrentProtocol)
                             {
                                 DoPrintHeader = this.PrintHeader,
                                 DoPrintMessage = this.PrintMessage,
                                 DoPrintUri = this.PrintUri,
                                 DoShowMsgBox = this.BackgroundOperationCompleted,
                                 EcuIsIdentifiable = this.CanIdentify,
                                 EcuIsReadable = this.IsReadable,
                                 EcuIsWritable = this.IsWritable
                             };
            // The proxy is marked busy and Identifying is set before the worker starts;
            // OnFinishedWork sets both back.
            this.MiddleWareProxy.IsReady = false;
            this.Identifying = true;
            worker.ProgressChanged += this.PercentageChanged;
            // The lambda passes the local worker, so the completion sees this identification even
            // if OperationWorker has changed by then.
            worker.AddOperationCompletedHandler((sender, args) => this.OnFinishedWork(worker, args));
            // These two assignments make the panel cancellable and keep the identification for
            // redo.
            this.OperationWorker = worker;
            this.RedoOperationWorker = worker;

            Keyboard.Focus(this.SaveXMLButton);

            // Starts last, after every handler is attached, so no progress or completion event can
            // be missed.
            worker.RunWorkerAsync();
        }

        private void OnFinishedWork(AbstractEcuOperationWorker worker, RunWorkerCompletedEventArgs e)
        {
            // Serves identification and script workers alike. The state is reset first, whatever
            // the outcome: cancelling turned off, not identifying or cancelling, proxy ready,
            // progress value -1, and the redo button enabled through the kept worker.
            statusTitle = worker.OperationNameEN;
            _mainWindow.RedoOperationWorkerButton = $"{worker.OperationName}：{worker.OperationTarget}";
            OperationWorker = null;
            Identifying = false;
            Cancelling = false;
            MiddleWareProxy.IsReady = true;
            _mainWindow.ProgressValue = -1;

            // Success means no error and no cancellation.
            if (e.Error == null && !e.Cancelled)
            {
                // On success, the worker's logged messages go to ReadUsers before the export
                // button and the software id are updated.
                ReadUsers(worker.OperationLogMsgs, null);
                // The identification data now exists: it can be exported.
                SaveXMLButton.IsEnabled = operations.IdentificationData != null;
                // The software id is read on a thread-pool thread.
                Task.Run(() => SW_ID = MiddleWareProxy.ReadSwIdNamedSlot());
            }
            else
            {
                // A cancelled run shows no failure state, but the failure sound plays for both a
                // cancel and an error.
                if (!e.Cancelled)
                {
                    ShowFailedState(worker);
                }
                PlayFailureSound();
            }
        }

        /// <summary>
        ///     Vyvolá menu pro čtení elektrických komponent z centrální jednotky.
        /// </summary>
        private async void ReadEcu()
        {
            LOG.Info("Request to open ReadEcu dialog.");
            // Example: VIN "ABC" gives the suffix "_ABC", and no VIN gives an empty suffix.
            // Diacritics are stripped before the read actions use the suffix.
            var vinSuffix = string.IsNullOrEmpty(this.VIN) ? string.Empty : "_" + RemoveDiacritics(this.VIN);
            if (((App)Application.Current).IsDemoMode)
            {
                await this.RunDemoOperationAsync(EcuOperation.OP_READFLASH);
                return;
            }

            // From here on the proxy is busy, so each early return below sets it ready again.
            this.MiddleWareProxy.IsReady = false;
            this.ActionsPanel.SetCurrentValue(IsEnabledProperty, false);
            this.IsIdentExported = false;
            if (this.operations == null)
            {
                LOG.Error("Cannot open ReadEcu dialog when VehicleTypeSelector control object is null.");
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // This check reads CurrentProtocol.Method, so a protocol must already be set.
            if (this.CurrentProtocol.Method is null)
            {
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            if (!ShowMsgBoxProtocolRightsGeneric(this.MiddleWareProxy))
            {
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // The counter and the layout are shared by all three actions, and only the chosen
            // action uses them.
            var networkProgress = new NetworkUsageCounter(true);
            // The layout is fetched once, before the dialog, and is captured by every action.
            ATEcuLayout ecuLayout = null;
            try
            {
                // If the layout request fails, an error is printed to the console, the proxy is
                // restored, and the method stops before the dialog is shown.
                ecuLayout = await this.MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(this.CurrentProtocol);
            }
            catch (Exception e)
            {
                LOG.Error(e, "Cannot retrieve ECU layout from server.");
                this.PrintMessage(
                    BritetecInterface.ProgressType.ERROR,
                    "Error: " + Properties.Resources.ECULayoutCannotBeRetrievedFromServer,
                    "Error: " + Properties.Resources.ResourceManager.GetString("Tooltip_CannotRetrieveLayout", CultureInfo.InvariantCulture),
                    true);
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            var dialog = new ActionDialog();
            // The dialog offers three reads: normal, password only and virtual. Each action's
            // handler is created now from the shared layout and counter, and the two file reads
            // also get the VIN suffix.
            var action = new ATProtocolAction(
                "rwEcu",
                Properties.Resources.NormalRead,
                Properties.Resources.ResourceManager.GetString("Tooltip_NormalRead", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.AddActionPerformHandler(this.CreateReadAction(ecuLayout, networkProgress, vinSuffix).Invoke);
            dialog.AddAction(action);

            action = new ATProtocolAction(
                "onlyPswRead",
                Properties.Resources.OnlyPassword,
                Properties.Resources.ResourceManager.GetString("Tooltip_ReadOnlyPassword", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.AddActionPerformHandler(this.ApproveReadPasswordOperation(ecuLayout, networkProgress).Invoke);
            dialog.AddAction(action);

            action = new ATProtocolAction(
                "readVitualDriver",
                Properties.Resources.VirtualRead,
                Properties.Resources.ResourceManager.GetString("Tooltip_VirtualRead", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.AddActionPerformHandler(this.CreateVirtualReadAction(ecuLayout, networkProgress, vinSuffix).Invoke);
            dialog.AddAction(action);

            dialog.Title = Properties.Resources.ReadEcu;
            dialog.ActionText = Properties.Resources.WhatToRead;
            // Owner ties the dialog to the panel's window.
            dialog.Owner = Window.GetWindow(this);
            // If the dialog returns no action, nothing is performed.
            dialog.GetSelection(this.MiddleWareProxy, Application.Current.MainWindow)?.Perform();
        }

        /// <summary>
        /// Demo mode (no device): shows the operation's header only.
        /// </summary>
        private Task RunDemoOperationAsync(string operation)
        {
            // Null parts become empty strings in string.Join. Example: brand "X" and model "Y"
            // with no version give "X Y " with a trailing space.
            PrintHeader(new ATOperationHeader
            {
                VehicleData = string.Join(" ", CurrentProtocol?.Brand?.Name, CurrentProtocol?.Model?.Name, CurrentProtocol?.Model?.Version),
                EcuData = CurrentProtocol?.Ecu?.Fullname ?? string.Empty,
                McuData = CurrentProtocol?.Method?.Mcu ?? string.Empty,
                Operation = operation
            });
            // Nothing here awaits, so the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The write menu's estimated durations, from the operation times the server measured.
        /// </summary>
        private async Task<GetProtocolOperationTimesResponse> GetProtocolOperationTimesAsync(int methodId)
        {
            try
            {
                // The server call is given a five-second limit.
                return await MiddleWareProxy.ServerMgr.GetProtocolOperationTimesAsync(methodId, TimeSpan.FromSeconds(5.0));
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning with the method id and yields null, so the
                // menu then shows no estimates.
                LOG.Warn(ex, string.Format($"{(char)85}{(char)30}{(char)84}{(char)12}{(char)83}{(char)77}{(char)70}{(char)28}{(char)92}{(char)94}{(char)76}{(char)95}{(char)30}{(char)72}{(char)79}{(char)8}{(char)88}{(char)89}{(char)85}{(char)79}{(char)18}{(char)83}{(char)113}{(char)79}{(char)95}{(char)76}{(char)83}{(char)88}{(char)95}{(char)88}", (char)(48 ^ 60)), methodId);
                return null;
            }
        }

        private async void ApplyOperationTimes(Task<GetProtocolOperationTimesResponse> operationTimes, ActionDialog dialog)
        {
            // Callers of this async void method do not wait; the estimates are filled in whenever
            // the times arrive, and a null response changes nothing.
            GetProtocolOperationTimesResponse response = await operationTimes;
            if (response == null)
            {
                return;
            }
            // Only actions whose Operation key has a time entry are updated. A time with no
            // samples or a non-positive mean sets that estimate to null.
            Dictionary<string, OperationTime> times = GetOperationTimesDict(response);
            foreach (ATProtocolAction action in dialog.ProtocolActions)
            {
                if (times.TryGetValue(action.Operation, out OperationTime time))
                {
                    action.EstimatedDuration = FormatOperationTime(time);
                }
            }
        }
        #endregion

        #region --- Completions of the write menu's operations (moved in from OperationPanel.7) ---
        private void ObdUnlockCompleted(AbstractEcuOperationWorker worker, object sender, RunWorkerCompletedEventArgs e)
        {
            // Both completions label the redo button with the finished worker's name and target,
            // then run the shared write completion.
            _mainWindow.RedoOperationWorkerButton = $"{worker.OperationName}：{worker.OperationTarget}";
            WriteFromBinBackgroundWorkerCompleted(sender, e);
        }

        private void WriteFrfCompleted(AbstractEcuOperationWorker worker, object sender, RunWorkerCompletedEventArgs e)
        {
            _mainWindow.RedoOperationWorkerButton = $"{worker.OperationName}：{worker.OperationTarget}";
            WriteFromBinBackgroundWorkerCompleted(sender, e);
        }

        /// <summary>
        /// Runs when the identification for a file from the server completes. It offers a stock
        /// file from the server, confirms it and starts the matching write worker.
        /// </summary>
        private async void IdentifyCompleted(AbstractEcuOperationWorker identifyWorker, object sender, RunWorkerCompletedEventArgs e)
        {
            // These are declared outside the try, so the catches and the write worker can use the
            // ids read from the device.
            string softwareId = null;
            KeyValuePair<BritetecInterface.VR_TYPE, object> selection = new KeyValuePair<BritetecInterface.VR_TYPE, object>(BritetecInterface.VR_TYPE.NONE, null);
            string hardwareId = null;

            _mainWindow.ProgressValue = -1;
            statusTitle = identifyWorker.OperationNameEN;

            if (e.Error == null && !e.Cancelled)
            {
                try
                {
                    // Slots 0, 1 and 2 of the interface's data give the hardware id, the software
                    // id and extra information, each decoded as ASCII.
                    hardwareId = Encoding.ASCII.GetString(MiddleWareProxy.Interface.GetInsecureData(0u, 0, 0));
                    softwareId = Encoding.ASCII.GetString(MiddleWareProxy.Interface.GetInsecureData(1u, 0, 0));
                    string extraInfo = Encoding.ASCII.GetString(MiddleWareProxy.Interface.GetInsecureData(2u, 0, 0));
                    AbstractSoftwareSelectionDialog dialog = null;

                    // Without a hardware id no dialog is built, so nothing is selected and the
                    // panel returns to idle below.
                    if (string.IsNullOrEmpty(hardwareId))
                    {
                        LOG.Error(StringResources.GetString(844289412));
                    }
                    else
                    {
                        SoftwareSelectionDialogFactory factory = new SoftwareSelectionDialogFactory { SelectedProtocol = CurrentProtocol };
                        dialog = await factory.CreateDialogAsync(MiddleWareProxy, Dispatcher, extraInfo, hardwareId);
                    }

                    if (dialog != null)
                    {
                        // ShowDialog returning null or false counts as a cancel.
                        if (dialog.ShowDialog().GetValueOrDefault())
                        {
                            // The selection's type depends on the dialog kind: a single server
                            // file name, an array of three file names, or a single TCU file name.
                            // A dialog that needs confirmation asks through ConfirmWrite, and a
                            // refusal leaves the selection empty.
                            if (dialog is VagSoftwareSelectionDialog || dialog is GenericBackToStockDialog)
                            {
                                string software = (string)dialog.GetSelectedValue();
                                if (!dialog.NeedUserConfirmationBeforeWrite || ConfirmWrite(software))
                                {
                                    selection = new KeyValuePair<BritetecInterface.VR_TYPE, object>(BritetecInterface.VR_TYPE.SERVER_FILE, software);
                                }
                            }
                            else if (dialog is BmwECUFandGBackToStockDialog)
                            {
                                string[] files = (string[])dialog.GetSelectedValue();
                                // The three names are joined with a separator resource for the
                                // confirmation text.
                                if (!dialog.NeedUserConfirmationBeforeWrite || ConfirmWrite(string.Concat(files[0], StringResources.GetString(844252644), files[1], StringResources.GetString(844252644), files[2])))
                                {
                                    selection = new KeyValuePair<BritetecInterface.VR_TYPE, object>(BritetecInterface.VR_TYPE.BMW_ECU_FG, files);
                                }
                            }
                            else if (dialog is BmwTCUFandGBackToStockDialog)
                            {
                                string tcuFile = (string)dialog.GetSelectedValue();
                                if (!dialog.NeedUserConfirmationBeforeWrite || ConfirmWrite(tcuFile))
                                {
                                    selection = new KeyValuePair<BritetecInterface.VR_TYPE, object>(BritetecInterface.VR_TYPE.BMW_TCU_FG, tcuFile);
                                }
                            }
                        }
                        else
                        {
                            // A cancelled dialog prints an error and plays the failure sound, and
                            // the selection stays empty.
                            PrintMessage(BritetecInterface.ProgressType.ERROR, StringResources.GetString(844275616) + Properties.Resources.OperationCancelled, StringResources.GetString(844275616) + Properties.Resources.ResourceManager.GetString(StringResources.GetString(844289488), CultureInfo.InvariantCulture), true);
                            PlayFailureSound();
                        }
                    }
                }
                catch (NoBMWFGCompatibleFileFoundOnServer ex)
                {
                    // Each catch logs and sends telemetry. All except the case of a series with no
                    // stock write also report a failure through ReportFailure, and the two
                    // file-not-found cases show an error box as well.
                    string message = string.Format(StringResources.GetString(844289483), ex.Message);
                    LOG.Error(ex, message);
                    MiddleWareProxy.SendTelemetry(message, null, true);
                    ReportFailure(identifyWorker, Properties.Resources.NoFileAvailable, StringResources.GetString(844289546));
                    ATMessageBox.ShowError(_mainWindow, Properties.Resources.CompatibleFileNotFoundOnServer, MessageBoxButton.OK);
                }
                catch (NoCompatibleFileFoundOnServer ex)
                {
                    string message = string.Format(StringResources.GetString(844289613), hardwareId, softwareId);
                    LOG.Error(ex, message);
                    MiddleWareProxy.SendTelemetry(message, null, true);
                    ReportFailure(identifyWorker, Properties.Resources.NoFileAvailable, StringResources.GetString(844289546));
                    ATMessageBox.ShowError(_mainWindow, Properties.Resources.CompatibleFileNotFoundOnServer, MessageBoxButton.OK);
                }
                catch (BrandNotSupportedException ex)
                {
                    LOG.Error(ex);
                    MiddleWareProxy.SendTelemetry(StringResources.GetString(844289678) + ex.Message, null, true);
                    ReportFailure(identifyWorker, Properties.Resources.BrandNotSupported, StringResources.GetString(844289762));
                }
                catch (BmwESeriesNoBack2StockException ex)
                {
                    // This case only warns, with a message box and a warning line; it shows no
                    // failure state and plays no sound.
                    LOG.Error(ex);
                    MiddleWareProxy.SendTelemetry(StringResources.GetString(844289754), null, true);
                    string notSupported = string.Format(Properties.Resources.Back2StockNotYetSupported, StringResources.GetString(844289834));
                    ATMessageBox.ShowWarning(_mainWindow, notSupported, MessageBoxButton.OK);
                    PrintMessage(BritetecInterface.ProgressType.WARNING, StringResources.GetString(844275616) + notSupported, StringResources.GetString(844289798), true);
                }
                catch (FormatException ex)
                {
                    LOG.Error(ex, StringResources.GetString(844289873));
                    MiddleWareProxy.SendTelemetry(StringResources.GetString(844289935) + ex.Message, null, true);
                    ReportFailure(identifyWorker, Properties.Resources.IdentificationInfoCouldNotBeProcessedCorrectly, StringResources.GetString(844288039));
                }
                catch (Exception ex)
                {
                    LOG.Error(ex, StringResources.GetString(844288114));
                    MiddleWareProxy.SendTelemetry(StringResources.GetString(844288180) + ex.Message, null, true);
                    ReportFailure(identifyWorker, Properties.Resources.IdentificationDataCouldNotBeRetrievedFromECU, StringResources.GetString(844288246));
                }
            }
            else
            {
                // A failed identification shows the failure state only for an error, not for a
                // cancel, while the sound plays either way.
                if (e.Error != null && !e.Cancelled)
                {
                    ShowFailedState(identifyWorker);
                }
                PlayFailureSound();
            }

            // selection stays NONE unless a dialog returned a value and any required confirmation
            // was accepted; that branch returns the panel to idle.
            AbstractEcuOperationWorker writeWorker = null;
            // Each kind builds its own server write worker with the software id read from the
            // device. The three-file kind needs exactly three non-null names, or no worker is
            // built.
            switch (selection.Key)
            {
                case BritetecInterface.VR_TYPE.SERVER_FILE:
                    writeWorker = new WriteServerFileOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, softwareId, (string)selection.Value);
                    break;
                case BritetecInterface.VR_TYPE.BMW_ECU_FG:
                    string[] ids = (string[])selection.Value;
                    if (ids != null && ids.Length == 3 && ids[0] != null && ids[1] != null && ids[2] != null)
                    {
                        writeWorker = new WriteServerECUBackToStockFileOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, softwareId, ids);
                    }
                    break;
                case BritetecInterface.VR_TYPE.BMW_TCU_FG:
                    string tcuId = (string)selection.Value;
                    if (tcuId != null)
                    {
                        writeWorker = new Operations.Ecu.WriteServerTCUBackToStockFileOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, softwareId, tcuId);
                    }
                    break;
            }
            // Reached after a cancel, an error, a refusal or an invalid selection: the panel is
            // made idle and the proxy ready again.
            if (writeWorker == null)
            {
                LOG.Error(StringResources.GetString(844288195));
                OperationWorker = null;
                Writing = false;
                Cancelling = false;
                MiddleWareProxy.IsReady = true;
                return;
            }

            // The write worker also becomes the redo worker, so redo repeats the write rather
            // than the identification.
            writeWorker.DoPrintHeader = PrintHeader;
            writeWorker.DoPrintMessage = PrintMessage;
            writeWorker.DoPrintUri = PrintUri;
            // The write worker prints no operation header of its own.
            writeWorker.PrintOperationHeader = false;
            writeWorker.ProgressChanged += PercentageChanged;
            // The completion relabels the redo button from the write worker captured here, then
            // runs the shared write completion.
            writeWorker.AddOperationCompletedHandler((s, args) =>
            {
                _mainWindow.RedoOperationWorkerButton = $"{writeWorker.OperationName}：{writeWorker.OperationTarget}";
                WriteFromBinBackgroundWorkerCompleted(s, args);
            });
            OperationWorker = writeWorker;
            RedoOperationWorker = writeWorker;
            PrepareOperation();
            writeWorker.RunWorkerAsync();
        }

        private bool ConfirmWrite(string target)
        {
            // Only a Yes answer confirms the write.
            return ATMessageBox.Show(Application.Current.MainWindow, string.Format(Properties.Resources.AreYouSureYouWantToWriteEcu, target), Properties.Resources.WriteEcu, MessageBoxButton.YesNo, false) == MessageBoxResult.Yes;
        }

        private void ShowFailedState(AbstractEcuOperationWorker worker)
        {
            // The steps run in this order: ScheduleSamAfterFailure, the status message taken from
            // the worker's log, the firmware check on that message, the export button set by
            // support availability, and finally telemetry with the English operation name.
            ScheduleSamAfterFailure();
            statusMessage = FindMessageLogInWorker(worker.OperationLogMsgs);
            CheckFirmwareUpgrade(statusMessage);
            SaveXMLButton.IsEnabled = _mainWindow.IsSupportAvailable;
            SendTelemetry(worker.OperationNameEN);
        }

        private void ReportFailure(AbstractEcuOperationWorker worker, string message, string messageKey)
        {
            ShowFailedState(worker);
            // Two error lines follow: the specific message, then the generic completed-with-errors
            // line. Their log text comes from invariant-culture resources, the first one named by
            // messageKey.
            PrintMessage(BritetecInterface.ProgressType.ERROR, StringResources.GetString(844275616) + message, StringResources.GetString(844275616) + Properties.Resources.ResourceManager.GetString(messageKey, CultureInfo.InvariantCulture), true);
            PrintMessage(BritetecInterface.ProgressType.ERROR, StringResources.GetString(844275616) + Properties.Resources.OperationCompletedWithErrors, StringResources.GetString(844275616) + Properties.Resources.ResourceManager.GetString(StringResources.GetString(844289632), CultureInfo.InvariantCulture), true);
            PlayFailureSound();
        }

        private static void PlayFailureSound()
        {
            // Plays only when the loaded flag is set; rewinding to zero lets the sound restart
            // even after an earlier play.
            if (IsFailureSoundLoaded)
            {
                FailureSoundPlayer.Position = new TimeSpan(0);
                FailureSoundPlayer.Play();
            }
        }

        /// <summary>
        /// Added (the special operations menu calls it): runs the protocol's operation of that name
        /// on the ECU.
        /// </summary>
        private void PerformSpecialOperation(string operation)
        {
            // The proxy is marked busy and SpecialOperating is set before the worker is built. The
            // completion clears SpecialOperating before the shared write completion runs.
            MiddleWareProxy.IsReady = false;
            SpecialOperating = true;
            var worker = new GenericOperationWorker(MiddleWareProxy, Dispatcher, operation, CurrentProtocol)
            {
                DoPrintHeader = PrintHeader,
                DoPrintMessage = PrintMessage,
                DoPrintUri = PrintUri,
                DoShowMsgBox = BackgroundOperationCompleted
            };
            worker.ProgressChanged += PercentageChanged;
            worker.AddOperationCompletedHandler((s, e) =>
            {
                SpecialOperating = false;
                WriteFromBinBackgroundWorkerCompleted(s, e);
            });
            OperationWorker = worker;
            // Kept as the redo worker, so a redo repeats this special operation.
            RedoOperationWorker = worker;
            PrepareOperation();
            worker.RunWorkerAsync();
        }
        #endregion

        #region --- ECU info (moved in from OperationPanel.2) and the model's picture (from OperationPanel.8.2) ---
        /// <summary>
        /// Operation keys containing this text are ECU info operations (DiagOps.ECUinfo in the
        /// handler as OperationPanel.2 held it; DiagOps is a class that exists nowhere).
        /// </summary>
        private const string EcuInfoOperationMarker = "ECUinfo";

        /// <summary>
        /// Offers the protocol's ECU info operations; the chosen one runs on the ECU as an operation
        /// of the protocol, through the worker of the special operations.
        /// </summary>
        private void EcuInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the marker that HasEcuInfoOperations uses to decide whether the button
            // applies, with "ECU info" as the second argument.
            OfferOperations(EcuInfoOperationMarker, "ECU info");
        }

        private async void LoadMiniature()
        {
            try
            {
                // Runs only when miniatures are enabled and the protocol has a named model. Any
                // failure, cancellation included, is logged and goes no further.
                if (!((App)Application.Current).DisableMiniatures && !(CurrentProtocol.Model is null)
                                                                   && CurrentProtocol.Model.Name != null)
                {
                    // Passing the proxy's token lets the proxy cancel the download.
                    await ATTools.LoadModelMiniatureAsync(Dispatcher, MiddleWareProxy, CurrentProtocol.Model, MiddleWareProxy.tokenSource.Token);
                }
            }
            catch (Exception e)
            {
                LOG.Error(e, "Cannot load model miniature.");
            }
        }
        #endregion

        #region --- Help (moved in from OperationPanel.2) ---
        private void AboutEdgeHelpButton_Click(object sender, RoutedEventArgs e)
        {
            // The runtime is checked up front, and a missing-runtime exception from the window
            // itself is handled the same way below.
            if (!((App)Application.Current).IsWebView2RuntileInstalled)
            {
                LOG.Error("WebView2 Runtime is missing! Cannot launch html help!");
                ATMessageBox.Show(Application.Current.MainWindow.Dispatcher, Properties.Resources.WebView2RuntimeNotFound, MessageBoxButton.OK);
                return;
            }
            try
            {
                MiddleWareProxy.IsReady = false; //setting negative value so the method does not fetch the values
                MiddleWareProxy.UnlockIfNeeded(0);
                MiddleWareProxy.IsReady = true;
                // The help button stops blinking once help is opened.
                StopDispatcherTimer();
                EdgeRendererHelpWindow help = new EdgeRendererHelpWindow(Application.Current.MainWindow, MiddleWareProxy, CurrentProtocol, _mainWindow.HelpServerBaseUri, _mainWindow.IsDarkModeEnabled);
                if (LOG.IsDebugEnabled)
                {
                    LOG.Debug("----- HTML Help Window launched -----");
                }
                // ShowDialog blocks until the help window closes.
                help.ShowDialog();
                if (LOG.IsDebugEnabled)
                {
                    LOG.Debug("----- HTML Help Window closed -----");
                }
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                LOG.Error("WebView2 Runtime is missing! Cannot launch html help!");
                ATMessageBox.Show(Application.Current.MainWindow.Dispatcher, Properties.Resources.WebView2RuntimeNotFound, MessageBoxButton.OK);
            }

            catch (Exception ex)
            {
                LOG.Error(ex, "AboutButton_Click");
            }
        }
        #endregion

        #region --- Called by the main window (added) ---
        /// <summary>
        /// The running operation's state, null when idle.
        /// </summary>
        public string CurrentStatus =>
            Cancelling ? nameof(Cancelling) : Writing ? nameof(Writing) : Reading ? nameof(Reading) : Identifying ? nameof(Identifying) : null;

        /// <summary>
        /// After a theme change, the help button's blinking starts again in the new colours.
        /// </summary>
        public void InititalizeTimeLineTimer() {
            // Example: a visible panel whose method blinks its help restarts the timer, while a
            // hidden panel or one with no protocol stops it.
            if (IsVisible && CurrentProtocol?.Method.IsBlinkingHelp == true) {
                StartDispatcherTimer();
            } else {
                StopDispatcherTimer();
            }
        }

        /// <summary>
        /// Runs a script of the operator's menu: an upload first sends a file the user picks, a
        /// download (and a verify) reads the result back into a file the user picks, a silent run
        /// keeps no result.
        /// </summary>
        public void LogToPanel(string operation, string scriptFilePath, byte[] script, bool isSilent, bool isUpload, bool isVerify, bool withLoader) {
            // saveResult is false for a silent run and for an upload without verify, and true for
            // a download or a verified upload. Uploads also select an input file, loader use is
            // passed on as the script option, and these runs are never backups.
            RunGenericScript(!isSilent && (!isUpload || isVerify), script, operation, withLoader, scriptFilePath, isUpload, false);
        }

        /// <summary>
        /// A script's result goes to the file chosen for it before the panel is made idle.
        /// </summary>
        private void GenericScriptCompleted(GenericScriptWorker worker, RunWorkerCompletedEventArgs e) {
            // The result is written only on success, when a read path was chosen and the result is
            // a byte array; the file then appears as a link in the console.
            if (e.Error == null && !e.Cancelled && !string.IsNullOrEmpty(worker.ReadFilePath) && e.Result is byte[] data) {
                File.WriteAllBytes(worker.ReadFilePath, data);
                PrintUri(worker.ReadFilePath, worker.ReadFilePath, true);
            }
            // The shared completion then makes the panel idle, whatever the outcome.
            OnFinishedWork(worker, e);
        }

        private async void RunGenericScript(
            bool saveResult,
            byte[] script,
            string operation,
            bool scriptOption,
            string scriptPath,
            bool selectInputFile,
            bool isBackup)
        {
            // A null script does nothing, and no state has changed yet.
            if (script == null)
                return;

            // The worker is built before any dialog; the dialogs below fill in DataIn and
            // ReadFilePath before it starts.
            var worker = new GenericScriptWorker(
                             this.MiddleWareProxy,
                             this.Dispatcher,
                             operation,
                             script,
                             saveResult,
                             this.CurrentProtocol,
                             scriptOption)
                             {
                                 DoPrintMessage = this.PrintMessage,
                                 DoShowMsgBox = this.BackgroundOperationCompleted,
                                 ScriptFilePath = scriptPath
                             };

            if (selectInputFile)
            {
                ATEcuLayout ecuLayout;
                try
                {
                    // If the layout request fails, an error is printed and the run stops. The
                    // panel state has not been changed yet, so nothing needs resetting.
                    ecuLayout = await this.MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(this.CurrentProtocol);
                }
                catch (Exception e)
                {
                    LOG.Error(e, "Cannot retrieve ECU layout from server.");
                    this.PrintMessage(
                        BritetecInterface.ProgressType.ERROR,
                        "Error: " + Properties.Resources.ECULayoutCannotBeRetrievedFromServer,
                        "Error: " + Properties.Resources.ResourceManager.GetString("Tooltip_CannotRetrieveLayout", CultureInfo.InvariantCulture),
                        true);
                    return;
                }

                // Stays null unless the layout demands an original and this is not a backup write.
                byte[] originalData = null;
                if (ecuLayout.NeedOriBeforeWrite && !isBackup)
                {
                    LOG.Info("Original file is required before write.");
                    // CheckFileExists rejects missing paths inside the dialog, and the file list
                    // uses the operations' write filter.
                    var originalFileDialog = new OpenFileDialog
                                                 {
                                                     Title = Properties.Resources.SelectOriginalFile,
                                                     CheckFileExists = true,
                                                     Filter = AbstractOperations.DialogFilter(this.operations.WriteFileFilter)
                                                 };
                    // Cancelling the original's dialog stops the whole script run.
                    if (!originalFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                        return;
                    try
                    {
                        originalData = File.ReadAllBytes(originalFileDialog.FileName);
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        LOG.Error(exception, "Cannot open file {0} - missing read permissions.", originalFileDialog.FileName);
                        this.PrintMessage(
                            BritetecInterface.ProgressType.ERROR,
                            "Error: " + Properties.Resources.CannotOpenFilePermission,
                            "Error: " + Properties.Resources.ResourceManager.GetString("Tooltip_CannotOpenFilePermission", CultureInfo.InvariantCulture),
                            true);
                        return;
                    }
                    catch (IOException exception)
                    {
                        LOG.Error(exception, "Cannot open file {0} - file is used by another process.", originalFileDialog.FileName);
                        this.PrintMessage(
                            BritetecInterface.ProgressType.ERROR,
                            "Error: " + Properties.Resources.CannotOpenSlaveFileIo,
                            "Error: " + Properties.Resources.ResourceManager.GetString("Tooltip_CannotOpenSlaveFile", CultureInfo.InvariantCulture),
                            true);
                        return;
                    }
                }

                // A backup run accepts files matching both the write filter and the backup filter.
                var openFileDialog = new OpenFileDialog
                                         {
                                             Title = Properties.Resources.SelectFileToWrite,
                                             CheckFileExists = true,
                                             Filter = isBackup
                                                          ? AbstractOperations.DialogFilter(this.operations.WriteFileFilter, this.operations.BackupFileFilter)
                                                          : AbstractOperations.DialogFilter(this.operations.WriteFileFilter)
                                         };
                if (!openFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                    return;
                // The confirmation names only the chosen file, not its folder.
                if (ATMessageBox.Show(
                        Application.Current.MainWindow,
                        string.Format(
                            Properties.Resources.AreYouSureYouWantToWriteEcu,
                            Path.GetFileName(openFileDialog.FileName)),
                        Properties.Resources.WriteEcu,
                        MessageBoxButton.YesNo,
                        false) == MessageBoxResult.No)
                    return;

                try
                {
                    if (isBackup)
                    {
                        // A backup is loaded through the operations together with the layout,
                        // while a plain file is wrapped in a new EcuData named after the ECU.
                        worker.DataIn = this.operations.LoadEcuData(openFileDialog.FileName, ecuLayout, 0);
                    }
                    else
                    {
                        worker.DataIn = new EcuData(this.CurrentProtocol.Ecu.Name);
                        var data = File.ReadAllBytes(openFileDialog.FileName);
                        // Index 0 goes to the original image when one was chosen, so the file to
                        // write then sits at index 1; without an original it sits at index 0.
                        byte index = 0;
                        if (originalData != null)
                            worker.DataIn.AddIFlashData(originalData, index++);
                        worker.DataIn.AddIFlashData(data, index);
                    }
                }
                catch (UnauthorizedAccessException exception)
                {
                    LOG.Error(exception, "Cannot open file {0} - missing read permissions.", openFileDialog.FileName);
                    this.PrintMessage(
                        BritetecInterface.ProgressType.ERROR,
                        "Error: " + Properties.Resources.CannotOpenFilePermission,
                        "Error: " + Properties.Resources.ResourceManager.GetString("Tooltip_CannotOpenFilePermission", CultureInfo.InvariantCulture),
                        true);
                    return;
                }
                catch (IOException exception)
                {
                    LOG.Error(exception, "Cannot open file {0} - file is used by another process.", openFileDialog.FileName);
                    this.PrintMessage(
                        BritetecInterface.ProgressType.ERROR,
                        "Error: " + Properties.Resources.CannotOpenSlaveFileIo,
                        "Error: " + Properties.Resources.ResourceManager.GetString("Tooltip_CannotOpenSlaveFile", CultureInfo.InvariantCulture),
                        true);
                    return;
                }
            }

            SaveFileDialog saveFileDialog = null;
            // For a result to be saved, the save dialog repeats until a short enough path is
            // chosen or the user cancels. Example: a path longer than MainWindow.MaxPathLength
            // shows the too-long message and reopens the dialog.
            if (saveResult)
            {
                var accepted = false;
                while (!accepted)
                {
                    saveFileDialog = new SaveFileDialog
                                         {
                                             Filter = isBackup
                                                          ? this.operations.BackupFileFilter
                                                          : AbstractOperations.DialogFilter(this.operations.ReadFileFilter),
                                             OverwritePrompt = true
                                         };
                    if (!saveFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                        return;
                    if (saveFileDialog.FileName.Length > MainWindow.MaxPathLength)
                    {
                        ATMessageBox.Show(
                            Application.Current.MainWindow,
                            Properties.Resources.FilePathTooLongErrorText,
                            Properties.Resources.FilePathTooLongErrorTitle,
                            MessageBoxButton.OK);
                    }
                    else
                    {
                        accepted = true;
                    }
                }

                worker.ReadFilePath = saveFileDialog.FileName;
            }

            // Only now does the panel become busy; every earlier return left it untouched.
            this.MiddleWareProxy.IsReady = false;
            worker.ProgressChanged += this.PercentageChanged;
            // The completion handler receives the worker itself, so it always sees the worker
            // that just finished, not whatever OperationWorker points to by then.
            worker.AddOperationCompletedHandler((sender, args) => this.GenericScriptCompleted(worker, args));
            // OperationWorker and RedoOperationWorker make the run cancellable and repeatable.
            this.OperationWorker = worker;
            this.RedoOperationWorker = worker;
            this.PrepareOperation();
            worker.RunWorkerAsync();
        }
        #endregion

        #region --- Supporting methods ---
        /// <summary>
        /// Removes the diacritics of a text.
        /// </summary>
        /// <param name="text">text to clean</param>
        /// <returns>text without diacritics</returns>
        private static string RemoveDiacritics(string text) {
            // Null, empty or whitespace text is returned as given.
            if (string.IsNullOrWhiteSpace(text)) {
                return text;
            }

            // FormD splits letters from their combining marks, the marks are dropped, and FormC
            // recomposes the rest. Example: "é" becomes "e" plus a combining accent, which leaves
            // "e".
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
            // Example: the parts A, B, C, D and E give "A_B_C_D_E". A null name becomes empty,
            // because RemoveDiacritics returns it unchanged and StringBuilder appends nothing for
            // null; the protocol's parts themselves must not be null.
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
            // Entries without an operation name are skipped, and a repeated name keeps the last
            // entry.
            foreach (var o in response.OperationTimes) {
                if (!String.IsNullOrEmpty(o.Operation)) {
                    dictionary[o.Operation] = o;
                }
            }
            return dictionary;
        }

        static string FormatOperationTime(OperationTime time) {
            // Mean is read as milliseconds. Example: a Mean of 90000 with at least one sample
            // becomes a 90-second span, which is passed to SmartSelectTimeScope and formatted into
            // EstimatedTime.
            if (time == null || time.Samples <= 0 || time.Mean <= 0) {
                return null;
            }
            return string.Format(Properties.Resources.EstimatedTime, OperationTimesCache.SmartSelectTimeScope(TimeSpan.FromMilliseconds(time.Mean)));
        }
        #endregion
    }
}
