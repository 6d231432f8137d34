/*
 * Code-behind for a WPF user control that shows the selected protocol, the vehicle VIN and
 * software ID, and runs identify, read and write scripts on a connected device through a
 * middleware proxy. The constructor subscribes to the proxy and the main window's back button,
 * then picks slave or master operations from the proxy's device mode. Several bool properties are
 * derived from that operations object and the current protocol's method, and are re-announced
 * through PropertyChanged when either changes. FlashSetup builds a GenericScriptWorker, marks the
 * proxy not ready and keeps the worker as both current and redo worker. When it completes, it
 * sends system, unlock and default commands and resets the UI, while its status lines pass through
 * incomingProcessStatusEx to the main window log.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Protos.Backend;
using Britetec.Properties;
using Britetec.Tools;
using Microsoft.Web.WebView2.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static Britetec.MainWindow;

namespace Britetec
{
    /// <summary>
    /// The generic britetec panel, displayed to users
    /// Interactions with devices are included
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Dependency property defining the selected protocol to be processed with this panel
        /// </summary>
        public static readonly DependencyProperty CurrentProtocolProperty = DependencyProperty.Register("CurrentProtocol", typeof(ATProtocol), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether the button for showing the ecu or obd location screen will be displayed
        /// </summary>
        public static readonly DependencyProperty ShowEcuOrObdLocationProperty = DependencyProperty.Register("ShowEcuOrObdLocation", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether slave is currently identifying
        /// </summary>
        public static readonly DependencyProperty IdentifyingProperty = DependencyProperty.Register("Identifying", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether slave is currently reading
        /// </summary>
        public static readonly DependencyProperty ReadingProperty = DependencyProperty.Register("Reading", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether slave is currently writing
        /// </summary>
        public static readonly DependencyProperty WritingProperty = DependencyProperty.Register("Writing", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether slave is currently cancelling
        /// </summary>
        public static readonly DependencyProperty CancellingProperty = DependencyProperty.Register("Cancelling", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether slave is executing specific operations
        /// </summary>
        public static readonly DependencyProperty SpecialOperatingProperty = DependencyProperty.Register("SpecialOperating", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether slave is able to cancel (what it's currently doing)
        /// </summary>
        public static readonly DependencyProperty CancellableProperty = DependencyProperty.Register("Cancellable", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether the support button is shown
        /// </summary>
        public static readonly DependencyProperty ShowSupportButtonProperty = DependencyProperty.Register("ShowSupportButton", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether a support request is pending
        /// </summary>
        public static readonly DependencyProperty IsSupportRequestPendingProperty = DependencyProperty.Register("IsSupportRequestPending", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate if multiple SWIDs expand button is showing
        /// </summary>
        public static readonly DependencyProperty HasMultipleSWIDProperty = DependencyProperty.Register("HasMultipleSWID", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property holding the displayed VIN
        /// </summary>
        public static readonly DependencyProperty VINProperty = DependencyProperty.Register("VIN", typeof(string), typeof(OperationPanel));

        /// <summary>
        /// Dependency property holding the SW ID
        /// </summary>
        public static readonly DependencyProperty SW_IDProperty = DependencyProperty.Register("SW_ID", typeof(string), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether the editor will be displayed
        /// </summary>
        public static readonly DependencyProperty ShowEditorProperty = DependencyProperty.Register("ShowEditor", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether a redo operation worker is defined
        /// </summary>
        public static readonly DependencyProperty IsRedoBgWorkerDefinedProperty = DependencyProperty.Register("IsRedoBgWorkerDefined", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether the smooth expander will be displayed
        /// </summary>
        public static readonly DependencyProperty IsSWIDExpandedProperty = DependencyProperty.Register("IsSWIDExpanded", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Dependency property to indicate wether the QR code is shown
        /// </summary>
        public static readonly DependencyProperty ShowQRCodeProperty = DependencyProperty.Register("ShowQRCode", typeof(bool), typeof(OperationPanel));

        /// <summary>
        /// Default folder where every output is stored, including dbg and debug files
        /// </summary>
        private static readonly string DEFAULT_ROOT_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        /// <summary>
        /// ECU data of the current vehicle
        /// </summary>
        private Britetec.Hardware.EcuData mdata;

        /// <summary>
        /// Separate NLog logger looked up by the name "Loggerfile" rather than by class, so the
        /// NLog configuration can route its output with its own rules, apart from the class logger
        /// above.
        /// </summary>
        private static readonly NLog.Logger Loggerfile = LogManager.GetLogger("Loggerfile");

        private static readonly string NomOem_Params = "Nom_OEM_param" + ".Nompar";

        /// <summary>
        /// Prefix of error messages
        /// </summary>
        private static readonly string ERROR = "Nom_OEM_calib" + ".Olom";

        /// <summary>
        /// Pattern of process progress information inside messages
        /// </summary>
        private static readonly string PROCESS_PROGRESS_PATTERN = "Nom_OEM_info" + ".Nomrpt";

        /// <summary>
        /// Separators of the SWID parts
        /// </summary>
        private static readonly char[] chars = new char[] { ',' };

        /// <summary>
        /// Property changed event handler
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Listeners notified when files changed
        /// </summary>
        private RoutedEventHandler FilesChanged;

        /// <summary>
        /// Adds a listener notified when files changed
        /// </summary>
        /// <param name="event"></param>
        public void addFilesChangedListener(RoutedEventHandler @event)
        {
            // Lock-free add: take a snapshot of FilesChanged, combine the new handler onto it, and
            // publish the result only if the field still equals the snapshot. Delegate.Combine on
            // a null snapshot yields just the new handler.
            RoutedEventHandler handler = FilesChanged;
            RoutedEventHandler currentHandler, newHandler;

            do
            {
                currentHandler = handler;
                newHandler = (RoutedEventHandler) System.Delegate.Combine(currentHandler, @event);
                // CompareExchange returns the value that was in the field; if another thread
                // replaced it meanwhile, that value differs from the snapshot and the loop retries
                // with it, so no concurrent subscription is lost.
                handler = System.Threading.Interlocked.CompareExchange(ref FilesChanged, newHandler, currentHandler);
            } while ((object) handler != currentHandler);
        }

        /// <summary>
        /// Removes a listener notified when files changed
        /// </summary>
        /// <param name="event"></param>
        public void removeFilesChangedListener(RoutedEventHandler @event)
        {
            // Same compare-and-swap loop as the add method, but with Delegate.Remove. Removing the
            // last handler leaves the field null, and removing a handler that was never added
            // leaves the list unchanged.
            RoutedEventHandler handler = FilesChanged;
            RoutedEventHandler currentHandler, previousHandler;

            do
            {
                currentHandler = handler;
                previousHandler = (RoutedEventHandler)System.Delegate.Remove(currentHandler, @event);
                handler = System.Threading.Interlocked.CompareExchange(ref FilesChanged, previousHandler, currentHandler);
            } while ((object)handler != currentHandler);
        }

        /// <summary>
        /// Reference to the main window
        /// </summary>
        protected MainWindow mw;

        /// <summary>
        /// Interface wrapping over instantiation of a specific mode (master or slave).  Depends on the selected device hardware.
        /// </summary>
        private AbstractOperations operations;

        /// <summary>
        /// Occurs when User cancels
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// VIN service flag and property
        /// </summary>
        private string innerVIN = string.Empty;
        private string vIN;

        /// <summary>
        /// Background worker running identification (master mode)
        /// </summary>
        private AbstractEcuOperationWorker operationWorkerField;

        /// <summary>
        /// Redo operation background worker when hardware failed
        /// </summary>
        private AbstractEcuOperationWorker redoOperationWorker;

        /// <summary>
        /// Custom audio player   
        /// </summary>
        private static MediaPlayer successSoundPlayer;

        /// <summary>
        /// Custom audio player   
        /// </summary>
        private static MediaPlayer failureSoundPlayer;

        /// <summary>
        /// Static flags, so they are shared by every panel instance. They are written through the
        /// public static properties below, while only this class can read them back.
        /// </summary>
        private static bool isSuccessSoundLoaded;

        private static bool isFailureSoundLoaded;

        /// <summary>
        /// SWID AUTHINT
        /// </summary>
        private readonly SortedDictionary<int, string> authints = new SortedDictionary<int, string>();

        /// <summary>
        /// Battery Managment
        /// </summary>
        private BatteryManager batteryManager = new BatteryManager();

        private bool isSendingSupport;

        /// <summary>
        /// Backing field of MiddleWareProxy, assigned once in the constructor. ClickBtnSchema and
        /// the worker completion callbacks use the field directly, while other members go through
        /// the property.
        /// </summary>
        private Britetec.Controllers.MwProxy middleWareProxy ;

        private DispatcherTimer supportButtonTimer ;

        /// <summary>
        /// Background worker of the current operation
        /// </summary>
        private AbstractEcuOperationWorker OperationWorker
        {
            // Getter returns the worker of the running script, or null once its completion
            // callback has cleared it.
            get => operationWorkerField;
            set
            {
                operationWorkerField = value;
                // Cancellable follows whether a worker exists. The RedoOperationWorker setter also
                // writes Cancellable, so the value set last wins. FlashSetup sets both to the same
                // worker, which leaves Cancellable true.
                Cancellable = value != null;
                // While a redo worker is kept, every change of the current worker re-enables the
                // main window's home button, including the reset to null in the completion
                // callbacks.
                if (RedoOperationWorker != null)
                {
                    mw.BtnHome.IsEnabled = true;
                }
            }
        }

        public static MediaPlayer SuccessSoundPlayer { get => successSoundPlayer; set => successSoundPlayer = value; }

        public static MediaPlayer FailureSoundPlayer { get => failureSoundPlayer; set => failureSoundPlayer = value; }

        /// <summary>
        /// Public setter with private getter: other code reports that the sound was loaded, and
        /// only this class reads the flag.
        /// </summary>
        public static bool IsSuccessSoundLoaded { private get => isSuccessSoundLoaded; set => isSuccessSoundLoaded = value; }

        public static bool IsFailureSoundLoaded { private get => isFailureSoundLoaded; set => isFailureSoundLoaded = value; }

        /// <summary>
        /// Holds the ECU data whose ConfigDirectory the bench branch of the second FlashSetup
        /// overload passes to BGTrace_Ignition. It must be set before such a bench run completes.
        /// </summary>
        public EcuData MData { get => mdata; set => mdata= value; }

        public AbstractEcuOperationWorker RedoOperationWorker
        {
            get => redoOperationWorker;
            private set{
                // The private setter keeps IsRedoBgWorkerDefined in step with the field, so
                // bindings can show a redo control. It also updates Cancellable.
                redoOperationWorker = value;
                Cancellable = value != null;
                IsRedoBgWorkerDefined = value != null;
            }
        }

        private string Vehicle;

        /// <summary>
        /// Normalizes a part of the SWID so it does not contain any characters that are illegal in a file name.
        /// </summary>
        /// <param name="swidpart"></param>
        /// <returns></returns>
        private static string normalizeSWIDPart(string swidpart)
        {
            // Null, empty or whitespace-only parts are returned unchanged. A null part then adds
            // nothing in normalizeProtocol, because StringBuilder.Append ignores a null string.
            if (string.IsNullOrWhiteSpace(swidpart))
            {
                return swidpart;
            }

            // Decomposing to FormD splits accented letters into a base letter plus combining
            // marks. Dropping the NonSpacingMark characters and recomposing to FormC removes the
            // accents, so "Café" becomes "Cafe".
            var normalizedString = swidpart.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder(new string(normalizedString.Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray()).Normalize(NormalizationForm.FormC));

            // Only these five characters are replaced with an underscore: square brackets,
            // straight and curly apostrophes, and double quotes. Every other character, including
            // spaces, is kept.
            stringBuilder.Replace("[", "_");
            stringBuilder.Replace("]", "_");
            stringBuilder.Replace("'", "_");
            stringBuilder.Replace("’", "_");
            stringBuilder.Replace("\"", "_");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Normalizes the fields of a protocol in order to create a proper file name.
        /// </summary>
        /// <param name="prot"></param>
        /// <returns></returns>
        public static string normalizeProtocol(ATProtocol prot)
        {
            // Joins brand, model, engine, ECU and method with underscores. For example, parts "A",
            // "B C", "D", "E[1]" and "OBD" give "A_B C_D_E_1__OBD". The protocol and each of these
            // members must be non-null, or the property access throws.
            var name = new StringBuilder();

            name.Append(normalizeSWIDPart(prot.Brand.Name));
            name.Append('_');
            name.Append(normalizeSWIDPart(prot.Model.Fullname));
            name.Append('_');
            name.Append(normalizeSWIDPart(prot.Engine.Fullname));
            name.Append('_');
            name.Append(normalizeSWIDPart(prot.Ecu.Fullname));
            name.Append('_');
            name.Append(normalizeSWIDPart(prot.Method.Name));

            return name.ToString();
        }

        /// <summary>
        /// Write-only switch for the export button. It goes through the UI thread so that worker
        /// callbacks can set it. Collapsed removes the button from the layout.
        /// </summary>
        public bool IsIdentExported 
        {
            set
            {
                  ATTools.runInUiThread(Dispatcher, () =>
                    btn_export.Visibility = value ? Visibility.Visible : Visibility.Collapsed
                    );
            } 
        }

        public ATProtocol CurrentProtocol { 
            get => (ATProtocol)GetValue(CurrentProtocolProperty);
            set
            {
                // The value must be non-null, because value.Method is dereferenced right after it
                // is stored.
                SetValue(CurrentProtocolProperty, value);
                
                // The boot/bench check comes first, so a method flagged as both boot/bench and OBD
                // shows the ECU location button and the ECU caption.
                if (value.Method.IsBootOrBench)
                {
                    ShowEcuOrObdLocation = value.HasEcuLocation;
                    lblBtnLocation.Text = Properties.Resources.EcuLocationCaps.ToUpper(CultureInfo.InvariantCulture);
                }
                else if (value.Method.IsObd)
                {
                    ShowEcuOrObdLocation = value.HasObdLocation;
                    lblBtnLocation.Text = Properties.Resources.ObdLocationCaps.ToUpper(CultureInfo.InvariantCulture);
                }
                else
                {
                    ShowEcuOrObdLocation = false;
                }

                // Evaluated once, when the protocol is set. The help button needs a ready proxy
                // plus either method help or a location that matches the method kind. The getter
                // reads back the value just stored.
                ShowHelpButton = MiddleWareProxy.IsReady &&
                                    (this.CurrentProtocol.Method.HasHelp ||
                                       (this.CurrentProtocol.Method.IsBootOrBench && this.CurrentProtocol.HasEcuLocation) ||
                                       (this.CurrentProtocol.Method.IsObd && this.CurrentProtocol.HasObdLocation));

                // These capability properties are plain getters computed from CurrentProtocol, so
                // bindings only re-read them when these events are raised.
                NotifyPropertyChanged(nameof(HasSpecialOperations));
                NotifyPropertyChanged(nameof(CanIdentify));
                NotifyPropertyChanged(nameof(IsReadable));
                NotifyPropertyChanged(nameof(IsWritable));

                NotifyPropertyChanged("ReadBFSB");
            }
        }

        /// <summary>
        /// Set the visibility of the Help button
        /// </summary>
        public bool ShowHelpButton
        {
            // Write-only. It marshals to the UI thread, and false collapses the help button so it
            // takes no layout space.
            set
            {
                ATTools.runInUiThread(Dispatcher, ()=>
                    HelpButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed
                    );
            }
        }

        public bool IsSendingSupportRequest
        {
            set
            {
                // The help button stays disabled while a support request is being sent.
                ATTools.runInUiThread(Dispatcher, () =>
                    BtnHelp.IsEnabled = !value
                    );
            }
        }

        public bool SupportRequestSent
        {
            set
            {
                // Swaps the help icon to a checkmark once the request has been sent, and back
                // otherwise.
                ATTools.runInUiThread(Dispatcher, () =>
                    icnHelp.Icon = value ? MaterialDesignThemes.Wpf.PackIconKind.Checkmark : MaterialDesignThemes.Wpf.PackIconKind.FileDocumentBoxCheck
                );
            }
        }
        public bool SupportButtonIsIndeterminate {
            set {
                // Red foreground marks the indeterminate state. Otherwise the theme's primary
                // brush is looked up, and FindResource throws if that key is missing.
                ATTools.runInUiThread(
                    Dispatcher, 
                    () => { BtnHelp.Foreground = value ? Brushes.Red : (Brush)Application.Current.FindResource("MaterialDesignBrush.Primary"); });
            }
        }

        /// <summary>
        /// Set the visibility of the ecu or obd location button
        /// </summary>
        public bool ShowEcuOrObdLocation
        {
            get => (bool)GetValue(ShowEcuOrObdLocationProperty);

            set => SetValue(ShowEcuOrObdLocationProperty, value);
        }

        public bool IsRedoBgWorkerDefined
        {
            get => (bool)GetValue(IsRedoBgWorkerDefinedProperty);

            set => SetValue(IsRedoBgWorkerDefinedProperty, value);
        }

        public Controllers.MwProxy MiddleWareProxy { get => middleWareProxy; set => middleWareProxy = value; }

        /// <summary>
        /// Clears the displayed results
        /// </summary>
        public void cleanResults()
        {
            // The results box comes from the XAML and is null before InitializeComponent has run,
            // hence the guard.
            if (results != null)
            {
                results.Document.Blocks.Clear();
            }
        }

        /// <summary>
        /// Get a normalized name for this britetec operation
        /// </summary>
        public string IdentifyOperationName
        {
            get
            {
                string operationName = null;

                // Asks the protocol method for its own name of the "IDENTIFY" operation. It falls
                // back to the localized resource when there is no protocol or method, or when the
                // method returns null or empty.
                if (CurrentProtocol?.Method != null)
                {
                    operationName = CurrentProtocol.Method.GetOperationName("IDENTIFY");
                }

                if (string.IsNullOrEmpty(operationName))
                {
                    operationName = Properties.Resources.Identify;
                }

                // Upper-casing with the invariant culture keeps the label the same whatever the
                // user's culture is.
                return operationName.ToUpper(CultureInfo.InvariantCulture);
            }
        }

        public bool HasSpecialOperations
        {
            get
            {
                // False when no operations object exists (an unsupported device mode) or no
                // protocol is selected. CanIdentify, IsReadable and IsWritable use the same guard.
                if (operations != null && CurrentProtocol?.Method != null)
                {
                    return CurrentProtocol.Method.HasSpecialOps;
                }
                return false;
            }
        }

        /// <summary>
        /// Check if this operation can Start Identifying
        /// </summary>
        public bool CanIdentify
        {
            get
            {
                if (operations != null && CurrentProtocol?.Method != null)
                {
                    return CurrentProtocol.Method.IsOperationAllowed("IDENTIFY");
                }
                return false;
            }
        }

        /// <summary>
        /// Check if this operation can retrieve CAL or PAR
        /// </summary>
        public bool IsReadable
        {
            get
            {
                if (operations != null && CurrentProtocol?.Method != null)
                {
                    // Readable when the method allows any one of these three operation keys.
                    return CurrentProtocol.Method.IsOperationAllowed("Read") || CurrentProtocol.Method.IsOperationAllowed("TcuMasterRead") || CurrentProtocol.Method.IsOperationAllowed("MG_Caldata");
                }
                return false;
            }
        }

        /// <summary>
        /// Check if this operation can Flash CAL or PAR
        /// </summary>
        public bool IsWritable
        {
            get
            {
                if (operations != null && CurrentProtocol?.Method != null)
                {
                    // Writable when the method allows any one of these four operation keys.
                    return CurrentProtocol.Method.IsOperationAllowed("Write") || CurrentProtocol.Method.IsOperationAllowed("FLASH_PER") || CurrentProtocol.Method.IsOperationAllowed("TcuMasterWrite") || CurrentProtocol.Method.IsOperationAllowed("MG_Calibration");
                }
                return false;
            }
        }

        /// <summary>
        /// Tells if hardware device is currently identifying
        /// </summary>
        public bool Identifying
        {
            get => (bool)GetValue(IdentifyingProperty);

            set => SetValue(IdentifyingProperty, value);
        }

        /// <summary>
        /// Tells if hardware device is currently reading
        /// </summary>
        public bool Reading
        {
            get => (bool)GetValue(ReadingProperty);

            set => SetValue(ReadingProperty, value);
        }

        /// <summary>
        /// Tells if hardware device is currently writing
        /// </summary>
        public bool Writing
        {
            get => (bool)GetValue(WritingProperty);

            set => SetValue(WritingProperty, value);
        }

        /// <summary>
        /// Tells if hardware device is currently cancelling
        /// </summary>
        public bool Cancelling
        {
            get => (bool)GetValue(CancellingProperty);

            set => SetValue(CancellingProperty, value);
        }

        /// <summary>
        /// Tells if hardware device is currently executing a specific operation
        /// </summary>
        public bool SpecialOperating
        {
            get => (bool)GetValue(SpecialOperatingProperty);

            set => SetValue(SpecialOperatingProperty, value);
        }

        /// <summary>
        /// Tells if cancellation (process on hardware device) is possible
        /// </summary>
        public bool Cancellable
        {
            // Set by the two worker property setters and cleared in the FlashSetup completion
            // callbacks. Bindings use it to enable cancelling.
            get => (bool)GetValue(CancellableProperty);

            set => SetValue(CancellableProperty, value);
        }

        /// <summary>
        /// VIN setter
        /// </summary>
        public string VIN
        {
            set
            {
                // SetValue has to run on the thread that owns the control, so the whole update is
                // dispatched. A null VIN shows placeholder text and hides the VIN button while
                // keeping its layout space.
                ATTools.runInUiThread(Dispatcher, () =>
                {
                    btn_VIN_goose.Visibility = value != null ? Visibility.Visible : Visibility.Hidden;
                    SetValue(VINProperty, value != null ? value : "No vehicule connected");
                });
            }
        }

        /// <summary>
        /// SW ID setter
        /// </summary>
        public string SW_ID
        {
            // Reads the dependency property directly, so it is meant to be called on the UI
            // thread, as the SWID helpers below are.
            get => (string)GetValue(SW_IDProperty);
            set
            {
                ATTools.runInUiThread(Dispatcher, () =>
                    {
                        // After storing the raw value, the derived SWID properties are announced
                        // so the displayed first part, the expander flag and the count refresh.
                        SetValue(SW_IDProperty, value);

                        NotifyPropertyChanged(nameof(DisplayedSWID));
                        NotifyPropertyChanged(nameof(HasMultipleSWID));
                        NotifyPropertyChanged(nameof(AdditionalSWIDCount));
                    }
                );
            }
        }

        public bool IsSWIDExpanded
        {
            get => (bool)GetValue(IsSWIDExpandedProperty);
            set 
            {
                ATTools.runInUiThread(Dispatcher, () =>
                    {
                        SetValue(IsSWIDExpandedProperty, value);
                    }
                );
            }
        }

        private string[] SWIDParts
        {
            get
            {
                // Null or empty SWID yields an empty array, so every derived property below sees
                // zero parts.
                var swid = SW_ID;
                if(string.IsNullOrEmpty(swid))
                {
                    return Array.Empty<string>();
                }
                
                // Splits on commas, drops empty entries and trims each part. "A1, B2,,C3 " gives
                // ["A1","B2","C3"]. A whitespace-only piece is not empty before trimming, so "A,
                // ,B" gives ["A","","B"].
                return swid.Split(chars, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            }
        }

        public string DisplayedSWID 
        {
            get 
            {
                // Shows only the first comma-separated part; the rest are reached through the
                // expander. Each getter here re-splits SW_ID.
                var parts = SWIDParts;
                if(parts.Length == 0)
                {
                    return string.Empty;
                }

                return parts[0];
            }
        }

        public bool HasMultipleSWID 
        {
            // True from two parts upwards, for example "A1,B2" gives true and "A1" gives false.
            get => SWIDParts.Length > 1;
        }

        public List<string> AdditionalSWIDs 
        {
            // Every part after the first, in order. AdditionalSWIDCount counts this same list.
            get => SWIDParts.Skip(1).ToList();
        }

        public int AdditionalSWIDCount
        {
            get => AdditionalSWIDs.Count;
        }

        private void SWIDMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each mouse-up toggles the expander; the setter dispatches to the UI thread.
            IsSWIDExpanded = !IsSWIDExpanded;
        }

        /// <summary>
        /// Constructor instanciating GUI and DUT communication
        /// </summary>
        public OperationPanel(MainWindow mw, Britetec.Controllers.MwProxy middleWareProxy)
        {
            this.mw = mw;
            // Bindings in the XAML resolve against this panel's own properties.
            this.DataContext = this;

            this.MiddleWareProxy = middleWareProxy;

            // The panel subscribes to the proxy's property changes before anything else reads the
            // proxy.
            middleWareProxy.PropertyChanged += mdeclient_PropertyChanged;

            // The main window keeps a list of back listeners; MainWindow_ClickBack filters by
            // visibility.
            this.mw.addBackClickListener(this.MainWindow_ClickBack);

            // Setting the redo worker to null also sets Cancellable and IsRedoBgWorkerDefined to
            // false from the start.
            RedoOperationWorker = null;
            IsRedoBgWorkerDefined = false;

            // Runs before InitializeComponent, so it must not touch named XAML elements; it only
            // builds the operations object, logs and raises notifications.
            updateOpsInterface();
            InitializeComponent();

            // Subscribed after InitializeComponent, because btnDownload is null before the XAML is
            // loaded.
            btnDownload.IsEnabledChanged += btnDownload_IsEnabledChanged;
        }

        /// <summary>
        /// Create operations instance
        /// </summary>
        private void updateOpsInterface()
        {
            // The device mode reported by the proxy decides which operations class wraps the
            // hardware. SLAVE gives SlaveOperations and MASTER gives MasterOperations.
            BritetecInterface.DeviceMode mode = MiddleWareProxy.DeviceMode;

            if (logger.IsInfoEnabled)
            {
                logger.Info("Cretaing ops interface for device mode {0}", mode);
            }

            switch (mode)
            {
                case BritetecInterface.DeviceMode.SLAVE:
                    operations = new SlaveOperations(MiddleWareProxy);
                    break;
                case BritetecInterface.DeviceMode.MASTER:
                    operations = new MasterOperations(MiddleWareProxy);
                    break;
                default:

                    logger.Error("Impossible to create device mode, unsupported mode: {0}", mode);
                    // Any other mode leaves operations null, which makes HasSpecialOperations,
                    // CanIdentify, IsReadable and IsWritable all return false.
                    operations = null;
                    break;
            }

            if (logger.IsInfoEnabled)
            {
                if (operations != null)
                {
                    logger.Info("Created ops interface of type {0}", operations);
                }
                else
                {
                    logger.Info("Created no ops interface");
                }
            }

            NotifyPropertyChanged(nameof(HasSpecialOperations));
            NotifyPropertyChanged(nameof(CanIdentify));
            NotifyPropertyChanged(nameof(IsReadable));
            NotifyPropertyChanged("ReadBFSB");
        }

        /// <summary>
        /// Report progress from the background worker thread while in MASTER-mode
        /// </summary>
        /// <param name="e">Event object containing progress information</param>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The percentage is passed to the main window unchanged, so the bar receives negative
            // values too.
            mw.ProgressValue = e.ProgressPercentage;

            if (logger.IsTraceEnabled)
            {
                logger.Trace("worker_ProgressChanged, {0}%", e.ProgressPercentage);
            }

            //special case for protocols progress indicating activity without real known progress %
            if (e.ProgressPercentage < 0)
            {
                mw.IsProgressBarIndeterminate = true;
            }
        }

        protected void NotifyPropertyChanged(string name)
        {
            // The null-conditional invoke makes this a no-op when nothing has subscribed yet.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Invokes the back callback when this panel is visible
        /// </summary>
        /// <param name="callback"></param>
        private void MainWindow_ClickBack(BackClickCallBackHandler callback)
        {
            // The main window sends every back click to all registered panels. Only the panel that
            // is currently visible runs the callback, so hidden panels ignore it.
            if (!IsVisible)
            {
                return;
            }

            callback();
        }

        /// <summary>
        /// For specific flasher
        /// </summary>
        /// <param name="type"></param>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="fatalError"></param>
        protected void displayMessage(BritetecInterface.ProgressType type, string title, string message, bool fatalError)
        {
            // A fatal error shows a box through the helper that may also shut down the power
            // supply, then ends the application. Non-fatal errors show a box with the title and an
            // OK button.
            if (fatalError)
            {
                ATMessageBox.showAndShutDownIfPowerSupply(Dispatcher, title, message);
                Application.Current.Shutdown();
            }
            else
            {
                ATMessageBox.showAndWaitOk(Dispatcher, title, MessageBoxButton.OK);
            }
        }

        private void DisplayAndLogErrorMessage(string title)
        {
        }

        private TextPointer getNextTextInsertPosition(string messageType, string line)
        {
            TextPointer caretNextPosition = null;

            // A line without the message type is inserted at the end of the document.
            if (!line.Contains(messageType))
            {
                return caretNextPosition = results.Document.ContentEnd;
            }

            // Searches the text of the last block for the last occurrence of the message type.
            // Without a last block this line throws.
            string lastLine = new TextRange(results.Document.Blocks.LastBlock.ElementStart, results.Document.Blocks.LastBlock.ElementEnd).Text;
            int lastIndexOfMsgType = lastLine.LastIndexOf(messageType, lastLine.Length);

            if (lastIndexOfMsgType == -1)
            {
                caretNextPosition = results.Document.ContentEnd;
            }
            else if (lastIndexOfMsgType > -1)
            {
                // The character index found in the text is used as a symbol offset from the block
                // start.
                caretNextPosition = results.Document.Blocks.LastBlock.ElementStart.GetPositionAtOffset(lastIndexOfMsgType, LogicalDirection.Forward);

                int i = 1;
                // Steps forward one offset at a time until the pointer sits at the start of a
                // line. If it runs past the content it becomes null, and the end of the document
                // is used instead.
                while (caretNextPosition != null && !caretNextPosition.IsAtLineStartPosition)
                {
                    caretNextPosition = results.Document.Blocks.LastBlock.ElementStart.GetPositionAtOffset(lastIndexOfMsgType + (i++), LogicalDirection.Forward);
                }
                if (caretNextPosition == null)
                {
                    caretNextPosition = results.Document.ContentEnd;
                }
            }

            return caretNextPosition;
        }

        private void UpdateProgressBar(int value)
        {
            logger.Info("UpdateProgressBar {0}", value);

            // Unlike worker_ProgressChanged, this never switches the bar to indeterminate.
            mw.ProgressValue = value;
        }

        public void ClearMessages()
        {
            // Queued to the UI thread, so the messages are not yet cleared when this returns.
            Dispatcher.BeginInvoke((Action)(() => doClearMessages()));
        }

        protected void OperationWorker_RunWorkerCompleted(ATOperationHeader header)
        {
            // Queued to the UI thread, because the completion header can arrive from a worker
            // thread.
            this.Dispatcher.BeginInvoke((Action)(()=>
            {
                if (!header.Failure)
                {
                    OperationCompleted(header);
                    return;
                }
                var failedResult = new FailedOperationWorkerResultToken();

                // After a failure the home button is enabled only for a failed read. Any other
                // failed operation leaves it disabled.
                mw.BtnHome.IsEnabled = (header.WorkerEvent == ATOperationHeaderEvents.READ_EVENT);

                // The redo dialog is offered only when the header reports a mask count above zero.
                failedResult.ShowRedoDialog = header.MaskCount > 0;

                FailedOperationCompleted(failedResult);
            })
            );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="stream"></param>
        /// <param name="show"></param>
        protected void addMessage(string message, string stream, bool show)
        {
            // Queued to the UI thread. The stream names the log channel in the main window, and
            // the message is the text written to it.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                mw.logToUser(stream, message);
            }));
        }

        protected void incomingProcessStatusEx(BritetecInterface.ProgressType type, string message, string title, bool fatalError)
        {
            // Every status line is written to the file log first, whatever branch it takes next.
            LogToFile(message);

            // Lines of the form "stream*#text#*" go to the main window log under that stream. For
            // "FLASH*#50% done#*", stream is "FLASH" and text is "50% done". The early return
            // leaves the download button untouched.
            Match match = Regex.Match(message, @"(.*?)\*#(.*?)#\*", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                addMessage(match.Groups[2].Value, match.Groups[1].Value, false);
                return;
            }

            //FLASH_SUCESS to be reported only
            if (Regex.IsMatch(message, @"(.*?)FLASH_SUCESS(.*?)", RegexOptions.IgnoreCase))
            {
                addMessage(message, message, false);
                return;
            }

            // The progress pattern is used as a regular expression, so any regex metacharacters in
            // it are interpreted as regex syntax, not as literal text.
            if (Regex.IsMatch(message, PROCESS_PROGRESS_PATTERN))
            {
                message = Regex.Replace(message, PROCESS_PROGRESS_PATTERN, string.Empty);
            }

            // The download button is enabled only for lines starting with the error prefix. Every
            // other line that reaches this point disables it again.
            if (message.StartsWith(ERROR))
            {
                Dispatcher.BeginInvoke((Action)(() => btnDownload.IsEnabled = true));
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() => btnDownload.IsEnabled = false));
            }

        }

        private void ClickBtnSchema(object sender, RoutedEventArgs e)
        {
            // Checks the application's runtime flag before creating the help window, and shows the
            // not-found message if the flag is false.
            if (!(Application.Current as App).IsWebView2RuntileInstalled)
            {
                logger.Error("WebView2RuntimeNotFound");
                ATMessageBox.showAndWaitOk(Application.Current.MainWindow.Dispatcher, Properties.Resources.WebView2RuntimeNotFound, MessageBoxButton.OK);
                return;
            }

            try
            {
                // The proxy is marked busy while it unlocks. IsReady is set back to true only when
                // UnlockIfNeeded returns normally; if it throws, the general catch logs the error
                // and the proxy stays not ready.
                middleWareProxy.IsReady = false;
                middleWareProxy.UnlockIfNeeded();
                middleWareProxy.IsReady = true;

                RefreshCalDouJax();
                EdgeRendererHelpWindow ew = new EdgeRendererHelpWindow(
                    Application.Current.MainWindow,
                    middleWareProxy,
                    CurrentProtocol,
                    mw.HelpServerBaseUri,
                    mw.IsDarkModeEnabled
                );
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("show dialog");
                }
                // ShowDialog is modal, so this handler waits here until the help window is closed.
                ew.ShowDialog();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("show dialog ok");
                }
            }
            catch (WebView2RuntimeNotFoundException)
            {
                logger.Error("WebView2RuntimeNotFound");
                ATMessageBox.showAndWaitOk(Application.Current.MainWindow.Dispatcher, Properties.Resources.WebView2RuntimeNotFound, MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Impossible to launch Edge help dialog");
            }
        }

        private void ClickBtnDown(object sender, RoutedEventArgs e)
        {
            // Forwards the click's arguments to every FilesChanged listener. Reading the field
            // once through ?.Invoke means a concurrent remove cannot null it between the check and
            // the call.
            FilesChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Runs a script through a background worker
        /// </summary>
        /// <param name="type"></param>
        /// <param name="command"></param>
        /// <param name="scriptdata"></param>
        /// <param name="send"></param>
        public void FlashSetup(string type, string command, byte[] scriptdata, bool send)
        {
            // Null script data does nothing: no worker is created and the proxy's ready state is
            // left as it was.
            if (scriptdata == null)
            {
                return;
            }

            // Passing false for the forced flag is what separates this overload from the
            // seven-argument one.
            GenericScriptWorker bgWorker = new GenericScriptWorker(MiddleWareProxy, Dispatcher, type, scriptdata, send, CurrentProtocol, false)
            {
                DoPrintMessage = incomingProcessStatusEx,
                DoShowMsgBox = displayMessage,
                ScriptFilePath = command
            };

            // The proxy is marked busy before the worker starts.
            MiddleWareProxy.IsReady = false;
            bgWorker.ProgressChanged += worker_ProgressChanged;

            // Registered before RunWorkerAsync, so even a run that finishes at once reaches this
            // callback.
            bgWorker.addRunWorkerCompletedListener((sender, e) =>
            {
                // Clears the current worker and Cancellable. The redo worker is kept, so
                // IsRedoBgWorkerDefined stays true after the run.
                OperationWorker = null;
                Cancellable = false;
                // Sends three commands in order: system with no restart, unlock, then default. The
                // UI reset is queued to the dispatcher between the unlock and the default
                // commands.
                middleWareProxy.SendCommand(type, "ATT_SYSTEM -norestart");
                middleWareProxy.SendCommand(type, "ATT_UNLOCK", (result) =>
                {
                    result = false;
                });
                Dispatcher.BeginInvoke((Action)(() => {
                    OnOpCompleted();
                    ClearMessages();
                }));
                middleWareProxy.SendCommand(type, "ATT_DEFAULT", (result) =>
                {
                    result = false;
                });
            });

            // The current worker is set before the redo worker, so the OperationWorker setter
            // still sees the redo worker of the previous run.
            OperationWorker = bgWorker;
            RedoOperationWorker = bgWorker;

            bgWorker.RunWorkerAsync();
        }

        private async void TProtBtn_ClickBtnInfo(object sender, RoutedEventArgs e)
        {
            // BeginInvoke runs actions of the same priority in queue order. ClearMessages queues
            // doClearMessages again when it runs, which lands after the three actions queued
            // below. The clear therefore runs after enableDLItem.
            Dispatcher.BeginInvoke((Action)(() => ClearMessages()));
            Dispatcher.BeginInvoke((Action)(() => IdentifyEnablemen()));

            Dispatcher.BeginInvoke((Action)(() =>
            {
                MiddleWareProxy.IsReady = false;
            }));                        

            // Only this last queued action is awaited, and all the earlier ones run before it.
            await Dispatcher.BeginInvoke((Action)(() => enableDLItem()));
        }

        /// <summary>
        /// Test Flased1
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ClickBtnTim_Flased1(object sender, RoutedEventArgs e)
        {
            // Same queued sequence as the info button without IdentifyEnablemen. enableDLItem is
            // queued twice, and the await waits for the second call.
            Dispatcher.BeginInvoke((Action)(() => ClearMessages()));

            Dispatcher.BeginInvoke((Action)(() =>
            {
                MiddleWareProxy.IsReady = false;
            }));

            Dispatcher.BeginInvoke((Action)(() => enableDLItem()));

            await Dispatcher.BeginInvoke((Action)(() => enableDLItem()));
        }

        private async void ClickBtnTim_Flased2(object sender, RoutedEventArgs e)
        {
            // Same sequence as the Flased1 handler, with enableDLItemWrite queued twice and the
            // second call awaited.
            Dispatcher.BeginInvoke((Action)(() => ClearMessages()));

            Dispatcher.BeginInvoke((Action)(() =>
            {
                MiddleWareProxy.IsReady = false;
            }));

            Dispatcher.BeginInvoke((Action)(() => enableDLItemWrite()));

            await Dispatcher.BeginInvoke((Action)(() => enableDLItemWrite()));
        }

        /// <summary>
        /// Forced
        /// </summary>
        /// <param name="scriptName"></param>
        /// <param name="options"></param>
        /// <param name="scriptdata"></param>
        /// <param name="send"></param>
        public void FlashSetup(string scriptName, string options, byte[] scriptdata, bool send, bool forced, bool bench, bool flashcampare)
        {
            // Same null guard as the four-argument overload. Here forced is passed on to the
            // worker, and bench chooses the completion path.
            if (scriptdata == null)
            {
                return;
            }

            GenericScriptWorker bgWorker = new GenericScriptWorker(MiddleWareProxy, Dispatcher, scriptName, scriptdata, send, CurrentProtocol, forced)
            {
                DoPrintMessage = incomingProcessStatusEx,
                DoShowMsgBox = displayMessage,
                ScriptFilePath = options
            };

            MiddleWareProxy.IsReady = false;
            bgWorker.ProgressChanged += worker_ProgressChanged;

            bgWorker.addRunWorkerCompletedListener((sender, e) =>
            {
                OperationWorker = null;
                Cancellable = false;
                middleWareProxy.SendCommand(scriptName, "ATT_SYSTEM -norestart");
                middleWareProxy.SendCommand(scriptName, "ATT_UNLOCK", (result) =>
                {
                    result = false;
                });
                // In a bench run, the system and unlock commands are sent, and BGTrace_Ignition
                // then runs with the ECU data's config directory. The UI reset and the default
                // command are skipped, and MData must be non-null at this point.
                if (bench)
                {
                    OperationWorker = null;
                    BGTrace_Ignition(MData.ConfigDirectory);
                }
                else
                {
                    // Non-bench runs finish like the four-argument overload: the UI reset is
                    // queued, then the default command is sent.
                    Dispatcher.BeginInvoke((Action)(() => {
                        OnOpCompleted();
                        ClearMessages();
                    }));
                    middleWareProxy.SendCommand(scriptName, "ATT_DEFAULT", (result) =>
                    {
                        result = false;
                    });
                }
            });
            // Both worker properties are set before the start, as in the four-argument overload,
            // so Cancellable and the redo flag are true while the script runs.
            OperationWorker = bgWorker;
            RedoOperationWorker = bgWorker;

            bgWorker.RunWorkerAsync();
        }
    }

}
