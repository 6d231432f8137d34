/*
 * A WPF panel that reads and clears vehicle diagnostic trouble codes (DTCs) through MwProxy and
 * shows them in DTCList. A read downloads DTC scripts on first use and runs
 * ReadDtcOperationWorker. When the worker completes, the panel reads the VIN and device data from
 * the interface, registers a DTC scan with the server, fetches translations, then sorts the DTCs
 * and fills the list. A clear runs ClearDtcOperationWorker, clears the registered scan on the
 * server, and starts a new read. Demo mode replaces both operations with random data after a short
 * delay. The steps share _scripts, _currentDtcScan, DTCList and MiddleWareProxy.IsReady, which is
 * set false while an operation runs and back to true when it ends or fails; the boolean dependency
 * properties choose which message the XAML shows.
 */
using Britetec.Controllers;
using Britetec.Diagnostic;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using Grpc.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Britetec
{
	/// <summary>
	/// Interaction logic for DTCPanel.xaml
	/// </summary>
	public sealed partial class DTCPanel : UserControl
	{
		#region Fields

		/// <summary>
		/// Defines the logger
		/// </summary>
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Defines the _dtcList
		/// </summary>
		private readonly ObservableCollection<DTC> _dtcList = new ObservableCollection<DTC>();

		/// <summary>
		/// Defines the _mainWindow
		/// </summary>
		private MainWindow _mainWindow;

		/// <summary>
		/// Defines the _middleWareProxy
		/// </summary>
		private MwProxy _middleWareProxy;

		/// <summary>
		/// Defines the _prog
		/// </summary>
		private int _prog;

		/// <summary>
		/// Defines the _scripts
		/// </summary>
		private ATDTCScripts _scripts;

		/// <summary>
		/// Defines currentDtcScan
		/// </summary>
		private DTCScan _currentDtcScan;

		/// <summary>
		/// Defines DoCurrentRequestBackClickEvent
		/// </summary>
		public event RoutedEventHandler DoCurrentRequestBackClickEvent;

		/// <summary>
		/// Defines DoCurrentRequestHomeClickEvent
		/// </summary>
		public event RoutedEventHandler DoCurrentRequestHomeClickEvent;

		/// <summary>
		/// Defines TelemetryEventKey
		/// </summary>
		private static readonly string TelemetryEventKey = "Diag";

		/// <summary>
		/// Defines VINPropertyKey
		/// </summary>
		private static readonly DependencyProperty VINPropertyKey = DependencyProperty.Register("VinToDisplay", typeof(string), typeof(DTCPanel));

		/// <summary>
		/// Defines CurrentProtocolForDiagPropertyKey
		/// </summary>
		public static readonly DependencyProperty CurrentProtocolForDiagPropertyKey = DependencyProperty.Register("CurrentProtocolForDiag", typeof(ATProtocol), typeof(DTCPanel));

		/// <summary>
		/// Defines ShowWelcomeMessagePropertyKey
		/// </summary>
		private static readonly DependencyProperty ShowWelcomeMessagePropertyKey = DependencyProperty.Register("ShowWelcomeMessage", typeof(bool), typeof(DTCPanel));

		/// <summary>
		/// Defines ShowScanningDTCMessagePropertyKey
		/// </summary>
		private static readonly DependencyProperty ShowScanningDTCMessagePropertyKey = DependencyProperty.Register("ShowScanningDTCMessage", typeof(bool), typeof(DTCPanel));

		/// <summary>
		/// Defines ShowClearingDTCMessagePropertyKey
		/// </summary>
		private static readonly DependencyProperty ShowClearingDTCMessagePropertyKey = DependencyProperty.Register("ShowClearingDTCMessage", typeof(bool), typeof(DTCPanel));

		/// <summary>
		/// Defines ShowErrorClearDTCMessagePropertyKey
		/// </summary>
		private static readonly DependencyProperty ShowErrorClearDTCMessagePropertyKey = DependencyProperty.Register("ShowErrorClearDTCMessage", typeof(bool), typeof(DTCPanel));

		/// <summary>
		/// Defines ShowErrorScanDTCMessagePropertyKey
		/// </summary>
		private static readonly DependencyProperty ShowErrorScanDTCMessagePropertyKey = DependencyProperty.Register("ShowErrorScanDTCMessage", typeof(bool), typeof(DTCPanel));

		/// <summary>
		/// Defines SPTPropertyKey
		/// </summary>
		public static readonly DependencyProperty SPTPropertyKey = DependencyProperty.Register("SPTKey", typeof(bool), typeof(DTCPanel));

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DTCPanel"/> class.
		/// </summary>
		/// <param name="atWindow">The atWindow<see cref="MainWindow"/></param>
		/// <param name="middleWareProxy">The middleWareProxy<see cref="MwProxy"/></param>
		public DTCPanel(MainWindow atWindow, MwProxy middleWareProxy)
		{
			// Only atWindow is checked; middleWareProxy is stored as given, and every later read,
			// clear and telemetry call dereferences it.
			if (atWindow == null)
			{
				throw new ArgumentNullException("parameter 'atWindow == null'");
			}

			#region implementation

			// DataContext is set to the panel before InitializeComponent, so XAML bindings to
			// VinToDisplay, SPTKey and the Show flags resolve against this panel's own dependency
			// properties.
			_mainWindow = atWindow;
			DataContext = this;

			MiddleWareProxy = middleWareProxy;
			// The callback overload is registered here; the main window hands it a back-click
			// callback, which the panel runs only while it is visible.
			_mainWindow.RegisterForBackClickEvent(Handle_MiddleProcessHomeClick);

			InitializeComponent();

			// Vin and IsDTCPanelVisible pass their SetValue to Dispatcher.OnUIThreadAsync, so
			// these starting values go through the same path as later updates.
			Vin = String.Empty;
			IsDTCPanelVisible = false;

			#endregion
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the DTCList
		/// </summary>
		public ObservableCollection<DTC> DTCList => _dtcList;

		/// <summary>
		/// Gets the MiddleWareProxy
		/// </summary>
		public MwProxy MiddleWareProxy
		{
			get => _middleWareProxy;
			private set => _middleWareProxy = value;
		}

		/// <summary>
		/// Gets or sets the CurrentProtocolForDiag
		/// </summary>
		public ATProtocol CurrentProtocolForDiag
		{
			// The protocol is readable only inside the panel, where it goes to the workers, the
			// script download, the scan registration and every telemetry call; the owner must set
			// it before a read or clear.
			private get => (ATProtocol)GetValue(CurrentProtocolForDiagPropertyKey);
			set
			{
				// The returned task is discarded, so the setter returns without waiting for the
				// value to be stored.
				_ = Dispatcher.OnUIThreadAsync(() =>
				  {
					  SetValue(CurrentProtocolForDiagPropertyKey, value);
				  });
			}
		}

		/// <summary>
		/// Gets or sets the Vin
		/// </summary>
		public string Vin
		{
			// Backs the "VinToDisplay" property; an empty string means no VIN is known yet, and
			// PerformPrintMessage fills it in only while it is empty.
			private get => (string)GetValue(VINPropertyKey);
			set
			{
				_ = Dispatcher.OnUIThreadAsync(() =>
				  {
					  SetValue(VINPropertyKey, value);
				  });
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether ShowWelcomeMessage
		/// </summary>
		public bool ShowWelcomeMessage
		{
			// Unlike Vin, these flags call SetValue directly without going through the dispatcher,
			// so the caller must already be on the thread that owns the panel.
			get => (bool)GetValue(ShowWelcomeMessagePropertyKey);
			private set => SetValue(ShowWelcomeMessagePropertyKey, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether ShowScanningDTCMessage
		/// </summary>
		public bool ShowScanningDTCMessage
		{
			// Set true just before the read worker starts and false first thing in its completion
			// handler.
			get => (bool)GetValue(ShowScanningDTCMessagePropertyKey);
			private set => SetValue(ShowScanningDTCMessagePropertyKey, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether ShowClearingDTCMessage
		/// </summary>
		public bool ShowClearingDTCMessage
		{
			// Set true just before the clear worker starts and false in its completion handler;
			// the demo clear sets it the same way.
			get => (bool)GetValue(ShowClearingDTCMessagePropertyKey);
			private set => SetValue(ShowClearingDTCMessagePropertyKey, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether ShowErrorClearDTCMessage
		/// </summary>
		public bool ShowErrorClearDTCMessage
		{
			// Raised only by a failed clear worker; every new read or clear resets it.
			get => (bool)GetValue(ShowErrorClearDTCMessagePropertyKey);
			private set => SetValue(ShowErrorClearDTCMessagePropertyKey, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether ShowErrorScanDTCMessage
		/// </summary>
		public bool ShowErrorScanDTCMessage
		{
			// Raised when the read worker ends with an error or is cancelled; every new read or
			// clear resets it.
			get => (bool)GetValue(ShowErrorScanDTCMessagePropertyKey);
			private set => SetValue(ShowErrorScanDTCMessagePropertyKey, value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether IsDTCPanelVisible
		/// </summary>
		public bool IsDTCPanelVisible
		{
			// Backs the "SPTKey" property and mirrors the panel's visibility through
			// DTCPanel_VisibilityChanged.
			private get => (bool)GetValue(SPTPropertyKey);
			set
			{
				_ = Dispatcher.OnUIThreadAsync(() =>
				  {
					  SetValue(SPTPropertyKey, value);
				  });
			}
		}
		#endregion

		#region Events

		/// <summary>
		/// The HomeEvent
		/// </summary>
		/// <param name="sender">The sender<see cref="object"/></param>
		/// <param name="e">The e<see cref="RoutedEventArgs"/></param>
		private void Handle_MiddleProcessHomeClick(object sender, RoutedEventArgs e)
		{
			// Turns off the main window's OnNewsPanel flag.
			_mainWindow.OnNewsPanel = false;
		}

		/// <summary>
		/// The HomeEvent
		/// </summary>
		/// <param name="sender">The sender<see cref="MainWindow.BackClickCallBackHandler"/></param>
		private void Handle_MiddleProcessHomeClick(MainWindow.BackClickCallBackHandler sender)
		{
			// While the panel is hidden, the click is ignored here and the main window's callback
			// is not run.
			if (!IsVisible)
			{
				return;
			}

			sender();
		}

		/// <summary>
		/// The ReadDTCEvent
		/// </summary>
		/// <param name="sender">The sender<see cref="object"/></param>
		/// <param name="e">The e<see cref="RoutedEventArgs"/></param>
		private async void btReadDTC_Click(object sender, RoutedEventArgs e)
		{
			_logger.Info("Handle ReadDTC user command");
			// Demo mode returns before any telemetry, script download or worker, so none of the
			// state below is touched.
			if ((Application.Current as App).IsDemoMode)
			{
				await btDemoScanDTC_Impl();
				return;
			}
			MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Handle ReadDTC user command"), isNeedVehicleDetails: true);
			// Clears the earlier error messages so that only the outcome of this run is shown.
			ShowWelcomeMessage = false;
			ShowErrorClearDTCMessage = false;
			ShowErrorScanDTCMessage = false;

			// Marks the proxy busy for the whole run; each failure path below and each end of
			// DoProceedScanDtcResult sets it back to true.
			MiddleWareProxy.IsReady = false;
			// VIN, list and scan are dropped up front, so a failed read leaves no scan id from an
			// earlier read for a later clear to use.
			Vin = String.Empty;
			DTCList.Clear();
			_currentDtcScan = null;

			// Scripts are downloaded once and kept until the panel is hidden, which sets _scripts
			// back to null.
			if (_scripts == null)
			{
				bool loadDtcScriptsSuccessfully = await LoadDtcScriptsAsync();
				if (!loadDtcScriptsSuccessfully)
				{
					// After a failed download, IsReady is restored and the main window's close
					// handler is called, ending the attempt.
					ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.CannotInitializeDTC, MessageBoxButton.OK);
					MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "error: loaded DTC scripts unsuccessfully"), isNeedVehicleDetails: true);
					MiddleWareProxy.IsReady = true;
					_mainWindow.btClose_Click(null, e);
					return;
				}

			}
			try
			{
				// The worker gets the read scripts and the current protocol; its progress text and
				// message boxes are routed to PerformPrintMessage and PerformShowMessageBox.
				var readDtcWorker =
				   new ReadDtcOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocolForDiag, _scripts.readDTCScripts)
				   {
					   DoPrintMessage = PerformPrintMessage,
					   DoShowMsgBox = PerformShowMessageBox
				   };
				MiddleWareProxy.IsReady = false;
				// The completion handler is attached before RunWorkerAsync, so it is already in
				// place when the worker finishes.
				readDtcWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, args) =>
				{
					_mainWindow.ProgressValue = -1;
					ShowScanningDTCMessage = false;
					// A cancelled run counts as a failed scan, just like one that ended with an
					// error.
					if (args.Error != null || args.Cancelled)
					{
						_logger.Info("Scanning DTCs was not successful");
						MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, $"error: scan dtc result in error: {args.Error?.Message}"), isNeedVehicleDetails: true);
						ShowErrorScanDTCMessage = true;
						MiddleWareProxy.IsReady = true;
					}
					else
					{
						try
						{
							// Exceptions that DoProceedScanDtcResult does not catch itself,
							// meaning any type other than the three it handles, end up here with
							// the generic scan error message.
							DoProceedScanDtcResult(e);
						}
						catch
						{
							ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.ErrorScanDTC, MessageBoxButton.OK);
							MiddleWareProxy.IsReady = true;
						}
					}
				});
				ShowScanningDTCMessage = true;
				readDtcWorker.RunWorkerAsync();
				ShowWelcomeMessage = false;
			}
			catch
			{
				// Covers failures while building or starting the worker, before any completion
				// handler could run.
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.ErrorScanDTC, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
				return;
			}
		}

		/// <summary>
		/// The ClearDTCEvent
		/// </summary>
		/// <param name="sender">The sender<see cref="object"/></param>
		/// <param name="e">The e<see cref="RoutedEventArgs"/></param>
		private async void btClearDTC_Click(object sender, RoutedEventArgs e)
		{
			_logger.Info("Handle ClearDTC user command");
			if ((Application.Current as App).IsDemoMode)
			{
				await btDemoClearDTC_Impl();
				return;
			}
			MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Handle ClearDTC user command"), isNeedVehicleDetails: true);
			ShowWelcomeMessage = false;
			ShowErrorClearDTCMessage = false;
			ShowErrorScanDTCMessage = false;

			// The list is cleared but _currentDtcScan is kept, because DoProceedClearDtcResult
			// needs its id to clear the scan on the server.
			DTCList.Clear();

			// The scripts are loaded by a read; a clear pressed first loads them the same way.
			if (_scripts == null && !await LoadDtcScriptsAsync())
			{
				// IsReady has not been set false yet on this path, so nothing is restored here.
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.CannotInitializeDTC, MessageBoxButton.OK);
				return;
			}

			try
			{
				var clearDtcWorker =
				   new ClearDtcOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocolForDiag, _scripts.clearDTCScripts)
				   {
					   DoPrintMessage = PerformPrintMessage,
					   DoShowMsgBox = PerformShowMessageBox
				   };
				MiddleWareProxy.IsReady = false;
				clearDtcWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((s, args) =>
				{
					_mainWindow.ProgressValue = -1;
					ShowClearingDTCMessage = false;
					// Only args.Error is checked, so a cancelled run without an error still goes
					// on to DoProceedClearDtcResult.
					if (args.Error == null)
					{
						try
						{
							DoProceedClearDtcResult(e);
						}
						catch
						{
							ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.ErrorClearDTC, MessageBoxButton.OK);
							MiddleWareProxy.IsReady = true;
						}
					}
					else
					{
						_logger.Info("Clearing DTCs was not successful");
						MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, $"error: clear dtc result in error: {args.Error?.Message}"), isNeedVehicleDetails: true);
						ShowErrorClearDTCMessage = true;
						MiddleWareProxy.IsReady = true;
					}
				});
				ShowClearingDTCMessage = true;
				clearDtcWorker.RunWorkerAsync();
			}
			catch
			{
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.ErrorClearDTC, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
			}
		}

		/// <summary>
		/// The btDemoScanDTC_Impl
		/// </summary>
		/// <returns>The <see cref="Task"/></returns>
		private async Task btDemoScanDTC_Impl()
		{
			ShowWelcomeMessage = false;
			ShowErrorClearDTCMessage = false;
			ShowErrorScanDTCMessage = false;

			DTCList.Clear();

			ShowScanningDTCMessage = true;

			// Random.Next(1500) returns 0 to 1499, so the simulated scan waits 1500 to 2999 ms.
			await Task.Delay(1500 + new Random().Next(1500));

			ShowScanningDTCMessage = false;

			{
				var random = new Random();
				// The alphabet has 32 characters and leaves out 0, I, O and Q, and the VIN is 17
				// characters drawn from it.
				var chars = "123456789ABCDEFGHJKLMNPRSTUVWXYZ";

				var vinSample = string.Empty;
				for (int i = 0; i < 17; i++)
				{
					vinSample += chars[random.Next(chars.Length)].ToString();
				}

				Vin = vinSample;
				// The second eight entries repeat the codes of the first eight, some with
				// different spacing in the description, so one draw can show the same code twice.
				var fakerDtcAndDescItems = new (string, string, string)[]
				{
					("P171B", Properties.Resources.PCMModule, "TC. Steuerung bestätigt nicht den Empfang des Stoptasten"),
					("P1C99", Properties.Resources.PCMModule, "TC. Steuerung bestätigt nicht den Empfang des Stoptasten"),
					("P068B", Properties.Resources.TCMModule, "TC. Steuerung bestätigt nicht den Empfang des Stoptasten"),
					("P026E", Properties.Resources.LECMModule, "Diagnose für  'Drehzahl vom CKP-Sensor-Abfall im Fahrtverlauf' bestätigt"),
					("P026F", Properties.Resources.LECMModule, "Diagnose für  'Drehzahl vom CKP-Sensor-Abfall im Fahrtverlauf' offen"),
					("P026D", Properties.Resources.LECMModule, "Diagnose für  'Drehzahl Skalierung > lernt' offen"),
					("P1CEE",Properties.Resources.TCMModule, "Defektbaustein 2.Generation löschen"),
					("P0CCB",Properties.Resources.TCMModule, "Überlastung \'CKP eventually limited\'"),
					("P171B", Properties.Resources.PCMModule, "TC. Steuerung bestätigt nicht den Empfang des Stoptasten"), 
					("P1C99", Properties.Resources.PCMModule, "TC. Steuerung bestätigt nicht den Empfang des Stoptasten"), 
					("P068B", Properties.Resources.TCMModule, "TC. Steuerung bestätigt nicht den Empfang des Stoptasten"), 
					("P026E", Properties.Resources.LECMModule, "Diagnose für   'Drehzahl vom CKP-Sensor-Abfall im Fahrtverlauf' bestätigt"),
					("P026F", Properties.Resources.LECMModule, "Diagnose für   'Drehzahl vom CKP-Sensor-Abfall im Fahrtverlauf' offen"), 
					("P026D", Properties.Resources.LECMModule, "Diagnose für   'Drehzahl Skalierung > lernt' offen"), 
					("P1CEE",Properties.Resources.TCMModule, "Defektbaustein 2.Generation löschen"), 
					("P0CCB",Properties.Resources.TCMModule, "Überlastung   'CKP eventually limited'")
				};
				// These three statuses are the ones DoProceedScanDtcResult ranks when it sorts a
				// real scan.
				string[] dtcStatusSample = { "Pending", "Switched Off", "Confirmed" };
				// Next(2, 7) excludes its upper bound, so 2 to 6 items are taken after shuffling
				// the table by a random key.
				var totalDtc = random.Next(2, 7);
				foreach (var dtcTuple in fakerDtcAndDescItems.OrderBy(t => random.Next()).Take(totalDtc).ToList())
				{

					// Item2 (module text), a random status and Item1 (code) are passed in that
					// order, and the description is set afterwards.
					var dto = new Britetec.Diagnostic.DTC(dtcTuple.Item2, dtcStatusSample[random.Next(dtcStatusSample.Length)], dtcTuple.Item1)
					{ Description = dtcTuple.Item3 };
					DTCList.Add(dto);
				}
				// A demo read always yields at least two DTCs, so it marks the proxy ready
				// directly and never plays the empty-result storyboard.
				MiddleWareProxy.IsReady = true;
			}
		}

		/// <summary>
		/// The btDemoClearDTC_Impl
		/// </summary>
		/// <returns>The <see cref="Task"/></returns>
		private async Task btDemoClearDTC_Impl()
		{
			ShowWelcomeMessage = false;
			ShowErrorClearDTCMessage = false;
			ShowErrorScanDTCMessage = false;

			DTCList.Clear();
			ShowClearingDTCMessage = true;

			// The simulated clear waits 1000 to 1999 ms.
			await Task.Delay(1000 + new Random().Next(1000));
			ShowClearingDTCMessage = false;
			// Vin is emptied before the storyboard, so the telemetry sent by
			// SuccessClearDTCSb_Completed carries an empty VIN.
			Vin = String.Empty;

			// FindResource throws when the key is missing; if the resource is not a Storyboard,
			// nothing runs and IsReady keeps its earlier value.
			if (FindResource("_successClearDTCSb") is Storyboard storyboard)
			{
				storyboard.Completed += SuccessClearDTCSb_Completed;
				storyboard.Begin();
			}
		}

		/// <summary>
		/// The HomeClickEvent
		/// </summary>
		/// <param name="sender">The sender<see cref="object"/></param>
		/// <param name="e">The e<see cref="RoutedEventArgs"/></param>
		private void btHome_Click(object sender, RoutedEventArgs e)
		{
			// Raises the panel's home event to the owner; with no subscriber the click does
			// nothing.
			DoCurrentRequestHomeClickEvent?.Invoke(this, e);
		}

		/// <summary>
		/// The ProceedReadDTCResult
		/// </summary>
		/// <param name="e">The e<see cref="RoutedEventArgs"/></param>
		private void DoProceedScanDtcResult(RoutedEventArgs e)
		{
			try
			{
				// Failures while reading the VIN are logged and reported but do not stop the scan;
				// registration below goes on with whatever Vin holds.
				var vinData = MiddleWareProxy.Interface.GetInsecureData(0, 0, 0);
				// The raw bytes are decoded as UTF-8 text.
				var vinRead = Encoding.UTF8.GetString(vinData);
				if (_logger.IsDebugEnabled)
				{
					_logger.Debug("VIN: " + vinRead);
				}
				Vin = vinRead;
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, $"VIN read: {Vin}"), isNeedVehicleDetails: true);
			}
			catch (InterfaceCommandException exp)
			{
				if (exp.Code == InterfaceCommandException.ErrorCode.DataNotAvailable)
				{
					// A placeholder text is shown in place of the VIN; vinForScan below treats it
					// the same as having no VIN.
					Vin = Properties.Resources.NoVINAvailable;
					_logger.Info("No VIN available");
					MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "No VIN available"), isNeedVehicleDetails: true);
				}
				else
				{
					// Other error codes leave Vin unchanged, so it stays empty unless
					// PerformPrintMessage filled it in from worker output.
					_logger.Error(exp, "Interface command error while reading VIN");
					MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "error: interface command error while reading VIN"), isNeedVehicleDetails: true);
				}
			}
			catch (InterfaceException exp)
			{
				_logger.Error(exp, "Interface error while reading VIN");
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "error: interface error while reading VIN"), isNeedVehicleDetails: true);
			}

			try
			{
				// Unlike the VIN read, a failure from here through registration aborts with a
				// message box.
				var deviceData = MiddleWareProxy.Interface.GetInsecureData(1, 0, 0);
				// For example, an empty Vin or the no-VIN placeholder sends null to the server,
				// while a real 17-character VIN is sent as it is.
				var vinForScan = (!String.IsNullOrEmpty(Vin) && !Vin.Equals(Properties.Resources.NoVINAvailable)) ? Vin : null;
				_currentDtcScan = new DTCScan(MiddleWareProxy.ServerMgr.RegisterDTCScan(
					 deviceData,
					 MiddleWareProxy.DeviceId.ToString(CultureInfo.InvariantCulture),
					 CurrentProtocolForDiag.Method.Id.ToString(),
					 CurrentProtocolForDiag.ModelYearEngineId.ToString(),
					 vinForScan));
				var allCatIdForScan = _currentDtcScan.GetIds();
				var translationDatas = new Dictionary<string, Translation>();
				try
				{
					// Entries are grouped by key and only the first entry per key is kept, so
					// duplicate keys from the server cannot make ToDictionary throw.
					translationDatas = MiddleWareProxy.ServerMgr.GetTranslations(allCatIdForScan, MainWindow.UILanguage)
					   .GroupBy(x => x.Key).ToDictionary(x => x.Key, x => new Translation()
					   {
						   Language = x.First().Language,
						   Content = x.First().Content.ToDictionary(y => y.Key, y => y.Value),
						   Error = x.First().Error
					   });
				}
				catch (Exception exp)
				{
					// A failed translation fetch is not fatal: the dictionary stays empty and
					// every DTC then receives null in SetDescription.
					_logger.Error(exp, "Exception occurred. Code: '{0}'", exp);
				}

				var lstDtcItemProcessed = new List<DTC>();

				// Flattens the DTCs of all modules in the registered scan into one sequence.
				foreach (var eachDtcItem in _currentDtcScan.Modules.SelectMany(x => x.Dtcs))
				{
					Translation needTranslationToDisplayData = null;
					// When no translation matches, needTranslationToDisplayData stays null and
					// null is passed on to SetDescription.
					if (!translationDatas.TryGetValue(_currentDtcScan.GetKey(eachDtcItem), out needTranslationToDisplayData))
					{
						_logger.Warn("Cannot not find translation. Using English content instead");
					}
					eachDtcItem.SetDescription(needTranslationToDisplayData);
					lstDtcItemProcessed.Add(eachDtcItem);
				}
				// Sorts by status rank (Confirmed 0, Pending 1, Switched Off 2, anything else 3),
				// then puts non-empty categories first, then orders by category and code; for
				// example, Pending/ABS/P1, Confirmed/(empty)/P2 and Confirmed/ECU/P3 end up as P3,
				// P2, P1.
				lstDtcItemProcessed = lstDtcItemProcessed.OrderBy(x => x.Status == "Confirmed" ? 0 : x.Status == "Pending" ? 1 : x.Status == "Switched Off" ? 2 : 3)
					.ThenBy(x => string.IsNullOrEmpty(x.Category) ? 1 : 0)
					.ThenBy(x => x.Category)
					.ThenBy(x => x.Code).ToList();
				// Items are added one at a time to the ObservableCollection, which raises a change
				// for each item the bound list shows.
				foreach (var eachAppDTC in lstDtcItemProcessed)
				{
					DTCList.Add(eachAppDTC);
				}
			}
			catch (InterfaceCommandException exp)
			{
				if (exp.Code == InterfaceCommandException.ErrorCode.DataNotAvailable)
				{
					_logger.Info("Device data for DTC scan is not available");
					MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Device data for DTC scan is not available"), isNeedVehicleDetails: true);
				}
				else
				{
					_logger.Error(exp, "Interface command error while registering DTC scan");
					MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "error: interface command error while registering DTC scan"), isNeedVehicleDetails: true);
				}
				// Each of the three handlers shows a message, restores IsReady and returns before
				// the empty-result animation below.
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.InterfaceCommandReturnedError, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
				return;
			}
			catch (InterfaceException exp)
			{
				_logger.Error(exp, "Interface error while registering DTC scan");
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "error: interface error while registering DTC scan"), isNeedVehicleDetails: true);
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.InterfaceError, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
				return;
			}
			catch (RpcException exp)
			{
				_logger.Error("Server exception received as Code: " + exp.Status.StatusCode.ToString() + ". Message: " + exp.Status.Detail);
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Server exception received as Code: " + exp.Status.StatusCode.ToString() + ". Message: " + exp.Status.Detail), isNeedVehicleDetails: true);
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.ServerNotReachable, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
				return;
			}

			// When DTCs were found, the panel is ready at once and the welcome message stays
			// hidden.
			if (DTCList.Count > 0)
			{
				ShowWelcomeMessage = false;
				MiddleWareProxy.IsReady = true;
				return;
			}

			// An empty result plays the success animation, whose completion handler shows the
			// welcome message and sets IsReady back to true.
			if (FindResource("_successClearDTCSb") is Storyboard storyboard)
			{
				storyboard.Completed += SuccessClearDTCSb_Completed;
				storyboard.Begin();
			}
		}

		/// <summary>
		/// The ProceedClearDtcResult
		/// </summary>
		/// <param name="e">The e<see cref="RoutedEventArgs"/></param>
		private void DoProceedClearDtcResult(RoutedEventArgs e)
		{
			try
			{

				// The server-side clear uses the scan id registered by the last read; with none
				// registered (no read yet, or a failed one) there is no scan to clear.
				if (_currentDtcScan != null)
				{
					// Asks the server to clear the scan registered by the last read.
					_middleWareProxy.ServerMgr.ClearDTCScan(_currentDtcScan.Id);
				}

			}
			catch (RpcException exp)
			{
				// A server failure is reported, but the method goes on to the re-read below.
				_logger.Error("Exception received as Code: " + exp.Status.StatusCode.ToString() + ". Message: " + exp.Status.Detail);
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Exception received as Code:" + exp.Status.StatusCode.ToString() + ". Message: " + exp.Status.Detail), isNeedVehicleDetails: true);
				ATMessageBox.Show(_mainWindow.Dispatcher, Properties.Resources.ServerNotReachable, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
			}
			// btReadDTC_Click is async void and is called with null sender and args, so it returns
			// at its first await or after starting the read worker; the count below is read at
			// that moment, and the new worker fills the list later.
			btReadDTC_Click(null, null);

			if (DTCList.Count > 0)
			{
				_logger.Warn("Clear DTC command does not proceed as expected");
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Clear DTC command does not proceed as expected"), isNeedVehicleDetails: true);
			}
			else
			{
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Clear DTC command proceeds as expected"), isNeedVehicleDetails: true);
			}
		}

		/// <summary>
		/// The DTCPanel_VisibilityChanged
		/// </summary>
		/// <param name="sender">The sender<see cref="object"/></param>
		/// <param name="eventArgs">The eventArgs<see cref="DependencyPropertyChangedEventArgs"/></param>
		private void DTCPanel_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
		{
			// Runs on both show and hide, and resets the panel to its welcome state either way.
			var newValue = (bool)eventArgs.NewValue;
			IsDTCPanelVisible = newValue;
			// The scan is dropped only when the list had items; a read that registered a scan with
			// no DTCs keeps _currentDtcScan.
			if (DTCList != null && DTCList.Count > 0)
			{
				DTCList.Clear();
				_currentDtcScan = null;
			}

			ShowWelcomeMessage = true;
			ShowClearingDTCMessage = false;
			ShowScanningDTCMessage = false;
			ShowErrorClearDTCMessage = false;
			ShowErrorScanDTCMessage = false;
			Vin = String.Empty;

			// A new ATVehicleTile for the current protocol is put at the front of the main
			// window's list on every visibility change, whether shown or hidden.
			_mainWindow.LatestPreparedVehicles.Insert(0, new ATVehicleTile(CurrentProtocolForDiag, MiddleWareProxy));
			if (!newValue)
			{
				// Hiding drops the scripts, so the next read downloads them again for the protocol
				// set at that time.
				_scripts = null;
			}
		}

		/// <summary>
		/// The PerformPrintMessage
		/// </summary>
		/// <param name="progressInd">The progressInd<see cref="ProgressType"/></param>
		/// <param name="message">The message<see cref="string"/></param>
		/// <param name="logMessage">The logMessage<see cref="string"/></param>
		/// <param name="isError">The isError<see cref="bool"/></param>
		private void PerformPrintMessage(ProgressType progressInd, string message, string logMessage, bool isError)
		{
			// The workers print from their own thread; Vin and CurrentProtocolForDiag are read on
			// the panel's.
			if (!Dispatcher.CheckAccess())
			{
				// A call from another thread is re-sent through the dispatcher and returns, so the
				// rest runs on the panel's thread, where Vin and CurrentProtocolForDiag are read.
				ATTools.InvokeOnDispatcher(Dispatcher, () => PerformPrintMessage(progressInd, message, logMessage, isError));
				return;
			}
			if (_logger.IsDebugEnabled)
			{
				_logger.Debug("Received message: " + message);
			}
			// While Vin is empty, the first message containing "VIN: " sets it to everything from
			// index 6 onward, upper-cased.
			if (String.IsNullOrEmpty(Vin) && (message.Length > 5) && message.Contains("VIN: "))
			{
				Vin = message.Substring(6).ToUpperInvariant();
			}
			// Step and error messages go to telemetry; "STEP 1" must start the message, while the
			// other markers may appear anywhere in it.
			if (message.StartsWith("STEP 1") || message.Contains("STEP 2") || message.Contains("STEP 3") || message.Contains("STEP 4") || message.Contains("STEP 5") || message.Contains("ERROR"))
			{
				MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, message), isNeedVehicleDetails: true);
			}
		}

		/// <summary>
		/// The LoadDtcScriptsAsync
		/// </summary>
		/// <returns>The <see cref="Task{TResult}"/></returns>
		private async Task<bool> LoadDtcScriptsAsync()
		{
			// Up to three attempts are made; for example, if the first throws, the loop waits 250
			// ms and counts 1, and if the second succeeds the loop stops and returns true.
			int retryDelayInMilliseconds = 250;
			int maxNumberOfRetry = 3, retryCounter = 0;
			bool loadScriptsSuccessfully = false;
			while (retryCounter < maxNumberOfRetry && !loadScriptsSuccessfully)
			{
				try
				{
					// The result is stored straight into _scripts; a null result counts as a
					// failure but skips the delay.
					_scripts = await _middleWareProxy.ServerMgr.DownloadDTCScriptsAsync(CurrentProtocolForDiag);
				}
				catch (AggregateException e)
				{
					_logger.Error("Error occured while loading exception.");
					// Each flattened inner exception is logged and adds its own 250 ms wait, so
					// two inner errors wait 500 ms before the next attempt.
					foreach (var innerE in e.Flatten().InnerExceptions)
					{
						switch (innerE)
						{
							case InvalidClientIpServerError invalidIpServerError:
								{
									_logger.Error(invalidIpServerError, "Invalid IP Exception while downloading scripts. Please check your VPN connection.");
									await Task.Delay(retryDelayInMilliseconds);
									break;
								}

							case ServerError serverException:
								{
									_logger.Error(serverException, $"Server Exception while downloading scripts. Error Status '{serverException.StatusCode}'");
									await Task.Delay(retryDelayInMilliseconds);
									break;
								}

							default:
								{
									_logger.Error(innerE, "Exception while downloading scripts. Reason can be wrong login info etc.");
									await Task.Delay(retryDelayInMilliseconds);
									break;
								}
						}
					}
				}
				catch (Exception e)
				{
					_logger.Error(e, "Error occured while loading exception.");
					await Task.Delay(retryDelayInMilliseconds);
				}
				// Success depends only on whether _scripts is non-null after the attempt.
				loadScriptsSuccessfully = _scripts != null;
				retryCounter++;
			}

			return loadScriptsSuccessfully;

		}

		/// <summary>
		/// The PerformShowMessageBox
		/// </summary>
		/// <param name="progInd">The progInd<see cref="ProgressType"/></param>
		/// <param name="message">The message<see cref="string"/></param>
		/// <param name="logMessage">The logMessage<see cref="string"/></param>
		/// <param name="isError">The isError<see cref="bool"/></param>
		private void PerformShowMessageBox(ProgressType progInd, string message, string logMessage, bool isError)
		{
			// An error box shows the log text and then shuts the whole application down; other
			// messages get a plain OK box.
			if (isError)
			{
				ATMessageBox.Show(Dispatcher, message, logMessage);
				Application.Current.Shutdown();
				return;
			}

			ATMessageBox.Show(Dispatcher, message, MessageBoxButton.OK);
		}

		/// <summary>
		/// The ConvertHexStrToByteArray
		/// </summary>
		/// <param name="hex">The hex<see cref="string"/></param>
		/// <returns>The <see cref="byte[]"/></returns>
		/// <exception cref="ArgumentException">Cannot convert Hex</exception>
		public static byte[] ConvertHexStrToByteArray(string hex)
		{
			// Two characters make one byte; "0A1F" gives {0x0A, 0x1F}, while an odd-length string
			// such as "ABC" throws ArgumentException.
			if (hex.Length % 2 != 0)
			{
				throw new ArgumentException("Cannot convert Hex");
			}

			byte[] arrBytes = new byte[hex.Length / 2];
			for (int i = 0; i < hex.Length; i += 2)
			{
				// Convert.ToByte in base 16 throws FormatException when a pair is not valid hex.
				arrBytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			}

			return arrBytes;
		}

		/// <summary>
		/// The SuccessClearDTCSb_Completed
		/// </summary>
		/// <param name="sender">The sender<see cref="object"/></param>
		/// <param name="e">The e<see cref="EventArgs"/></param>
		private void SuccessClearDTCSb_Completed(object sender, EventArgs e)
		{
			// Serves both the real scan that found no DTCs and the demo clear, and marks the end
			// of either.
			ShowWelcomeMessage = true;
			var storyboard = FindResource("_successClearDTCSb") as Storyboard;
			if (storyboard != null)
			{
				// The handler unsubscribes itself, so the next Begin on the same storyboard does
				// not run it twice.
				storyboard.Completed -= SuccessClearDTCSb_Completed;
			}

			// Telemetry is sent with the current Vin before it is emptied, and then the proxy is
			// marked ready.
			MiddleWareProxy.SendTelemetryAsync(CurrentProtocolForDiag, TelemetryEventKey, JSONTelemetryMsg.CreateV2("DTC-V2", Vin, "Simulate Clearing DTCs successfully"), isNeedVehicleDetails: true);
			Vin = string.Empty;
			MiddleWareProxy.IsReady = true;
		}
		#endregion
	}
}
