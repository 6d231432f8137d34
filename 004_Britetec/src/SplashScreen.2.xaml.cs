/*
 * Runs the start panel of the main window, which shows a loading message, a large logo, a grid of
 * recently used vehicle tiles and buttons whose events the host handles. The logo comes from a
 * dark or light custom file in the application data folder, or else from the built-in "AutoTuner"
 * resource. Clicking a vehicle tile drives the shared EcuSelection lists level by level (vehicle
 * type, brand, model, aggregated protocol, method) and sets the MainWindow completion flag for
 * each level before selecting it. When the waiting panel becomes visible, the offline ECU list is
 * loaded on a background task that CancelOfflineCheck can abandon. All state beyond this control
 * lives on the MainWindow taken from Application.Current in the constructor.
 */
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Tools;
using MaterialDesignThemes.Wpf.Transitions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NLog;
using Britetec.Properties;
using Britetec.Hardware;

namespace Britetec
{
    /// <summary>
    /// Interaktionslogik für SplashScreen.xaml
    /// </summary>
    public sealed partial class SplashScreen : UserControl
    {
        /// <summary>The custom logos in the data folder, light and dark (MwProxy.CustomizeGuiAsync writes them).</summary>
        public const string CustomLargeLogoFilename = "customlargelogo.png", CustomLargeLogoDarkFilename = "customlargelogodark.png";

        /// <summary>
        /// The host must have set Application.Current.MainWindow to a MainWindow before this runs,
        /// since the logo step reads its dark-mode flag.
        /// </summary>
        public SplashScreen()
        {
            _mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            DataContext = this;

            CustomLogoLoaded = false;
            CustomThemeLoaded = false;

            // Maps the device mode to the first status text: None gives Initializing, Disconnected
            // asks for a device, and any other mode logs a warning and falls back to Initializing.
            if (MiddleWareProxy != null)
            {
                switch (MiddleWareProxy.DeviceMode)
                {
                    case BritetecInterface.DeviceMode.None:
                        LoadingStatusMessage = Properties.Resources.Initializing;
                        break;
                    case BritetecInterface.DeviceMode.Disconnected:
                        LoadingStatusMessage = Properties.Resources.ConnectDevice;
                        break;
                    default:
                        Logger.Warn("The device mode for the loading is not treated in a specific manner => Message is default message");
                        LoadingStatusMessage = Properties.Resources.Initializing;
                        break;
                }
            }
            else
                LoadingStatusMessage = Properties.Resources.ConnectDevice;
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                Logger.Debug(e);
            }

            // Runs after InitializeComponent because it assigns SplashLogo, an element created by
            // the XAML.
            LoadCustomLogo(System.Windows.Application.Current as App, _mainWindow.IsDarkModeEnabled);
        }

        #region Logo methods

        /// <summary>
        /// Picks customlargelogodark.png when darkMode is true and customlargelogo.png otherwise,
        /// and looks for it in a.DataFolder. A missing file or a failed decode both end with the
        /// built-in "AutoTuner" drawing as the logo.
        /// </summary>
        public void LoadCustomLogo(App a, bool darkMode)
        {
            string filename = null;

            if (darkMode)
            {
                filename = CustomLargeLogoDarkFilename;
            }
            else
            {
                filename = CustomLargeLogoFilename;
            }

            if (System.IO.File.Exists(Path.Combine(a.DataFolder, filename)))
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("Searching for custom large logo => found " + filename);

                // Set as soon as the file exists, before the image is decoded.
                CustomLogoLoaded = true;

                var bi = new BitmapImage();

                bi.BeginInit();
                try
                {
                    // IgnoreImageCache makes a rewritten file load fresh instead of from WPF's
                    // cache. OnLoad reads the whole file during EndInit, so the file is not kept
                    // open afterwards.
                    bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(Path.Combine(a.DataFolder, filename));
                    bi.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared across threads.
                    bi.Freeze();
                    SplashLogo.Source = bi;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to set large custom logo `" + filename + "` as main logo");
                    // Reports the failure through the main window, with a message that points the
                    // user to the customer admin page.
                    _mainWindow.AddLastCheckedSwFile(string.Format(Properties.Resources.ErrorLargeLogoNotLoaded, Properties.Resources.CustomLargeImageCannotBeLoaded, Environment.NewLine, Properties.Resources.CustomerAdminPage));

                    Logger.Info("Cleaning up custom large logo `" + filename + "`");
                    SplashLogo.Source = FindResource("AutoTuner") as DrawingImage;
                }
            }
            else
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("Searching for custom large logo => not found " + filename);

                SplashLogo.Source = FindResource("AutoTuner") as DrawingImage;
            }
        }

        #endregion

        #region events

        public event RoutedEventHandler PresentationAborted;
        public event RoutedEventHandler ConnectDevicePressed;
        public event RoutedEventHandler OfflinePressed;
        public event RoutedEventHandler CancelSelection;

        public delegate void ATEcuSelectedEventHandler(ATProtocol protocol, string ecuNumber, string ecuHwNumber);
        /// <summary>
        /// Holds the combined ECU selection handlers. OnVehicleTileClick only goes on with a tile
        /// selection when at least one handler is registered here.
        /// </summary>
        private ATEcuSelectedEventHandler _Handler;

        /// <summary>
        /// Adds a handler without a lock. The loop reads the current delegate, builds the combined
        /// one and stores it only if no other thread has replaced _Handler in the meantime,
        /// otherwise it tries again.
        /// </summary>
        public void AddEcuSelectionHandler(ATEcuSelectedEventHandler d)
        {
            ATEcuSelectedEventHandler oldHandler;
            ATEcuSelectedEventHandler newHandler;
            do
            {
                oldHandler = _Handler;
                newHandler = (ATEcuSelectedEventHandler)Delegate.Combine(oldHandler, d);
            }
            while (Interlocked.CompareExchange(ref _Handler, newHandler, oldHandler) != oldHandler);
        }

        /// <summary>
        /// Uses the same compare-and-swap loop as AddEcuSelectionHandler. Removing a handler that
        /// is not registered leaves the delegate unchanged, and removing the last one leaves
        /// _Handler null.
        /// </summary>
        public void RemoveEcuSelectionHandler(ATEcuSelectedEventHandler d)
        {
            ATEcuSelectedEventHandler oldHandler;
            ATEcuSelectedEventHandler newHandler;
            do
            {
                oldHandler = _Handler;
                newHandler = (ATEcuSelectedEventHandler)Delegate.Remove(oldHandler, d);
            }
            while (Interlocked.CompareExchange(ref _Handler, newHandler, oldHandler) != oldHandler);
        }

        #endregion

        #region fields
        /// <summary>
        /// Source for the offline ECU list load that is currently running. Each
        /// CheckOfflineAvailable call cancels it and replaces it.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource;
        /// <summary>
        /// The splash screen's id while it holds the main window's panel area (PanelDispatcherStates).
        /// </summary>
        public const int SplashPanelDispatcherId = 1;
        /// <summary>
        /// Number of attempts each selection level in OnVehicleTileClick gets. Attempts 1 and 2
        /// call ApplyItemPanelState after a miss, and a miss on attempt 3 logs an error and ends
        /// the click.
        /// </summary>
        private const int MaxClickRetries = 3;
        #endregion

        #region properties

        private static readonly DependencyProperty EcuSelectionPProperty = DependencyProperty.Register(nameof(EcuSelectionP), typeof(EcuSelection), typeof(SplashScreen));
        public EcuSelection EcuSelectionP { get => (EcuSelection)GetValue(EcuSelectionPProperty); set => SetValue(EcuSelectionPProperty, value); }

        private static readonly DependencyProperty CustomLogoLoadedProperty = DependencyProperty.Register(nameof(CustomLogoLoaded), typeof(bool), typeof(SplashScreen));
        public bool CustomLogoLoaded { get => (bool)GetValue(CustomLogoLoadedProperty); set => SetValue(CustomLogoLoadedProperty, value); }

        private static readonly DependencyProperty CustomThemeLoadedProperty = DependencyProperty.Register(nameof(CustomThemeLoaded), typeof(bool), typeof(SplashScreen));
        public bool CustomThemeLoaded { get => (bool)GetValue(CustomThemeLoadedProperty); set => SetValue(CustomThemeLoadedProperty, value); }

        private static readonly DependencyProperty LoadingStatusMessageProperty = DependencyProperty.Register(nameof(LoadingStatusMessage), typeof(string), typeof(SplashScreen));

        public string LoadingStatusMessage
        {
            set
            {
                // Marshals the write onto the control's dispatcher, so the status text can be set
                // from any thread. The property has no getter, and XAML reads it through the
                // dependency property.
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(LoadingStatusMessageProperty, value));
            }
        }

        private static readonly DependencyProperty HasOfflineEcuListProperty = DependencyProperty.Register(nameof(HasOfflineEcuList), typeof(bool), typeof(SplashScreen));
        public bool HasOfflineEcuList
        {
            get => (bool)GetValue(HasOfflineEcuListProperty);
            set => SetValue(HasOfflineEcuListProperty, value);
        }

        private static readonly DependencyProperty IsOfflineAvailableProperty = DependencyProperty.Register(nameof(IsOfflineAvailable), typeof(bool), typeof(SplashScreen));
        public bool IsOfflineAvailable
        {
            get => (bool)GetValue(IsOfflineAvailableProperty);
            set => SetValue(IsOfflineAvailableProperty, value);
        }

        private static readonly DependencyProperty MiddleWareProxyProperty = DependencyProperty.Register(nameof(MiddleWareProxy), typeof(MwProxy), typeof(SplashScreen));
        public MwProxy MiddleWareProxy
        {
            get => (MwProxy)GetValue(MiddleWareProxyProperty);
            set => SetValue(MiddleWareProxyProperty, value);
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private MainWindow _mainWindow;

        #endregion

        #region Vehicle tiles

        /// <summary>
        /// Rebuilds the tile grid from MainWindow.LatestPreparedVehicles, five tiles to a row.
        /// </summary>
        public void CreateVehicleTiles()
        {
            // Detaches and removes the old tiles first. The same tile objects are added again, and
            // a WPF element can have only one parent.
            UpdateVehicleTiles();
            for (int i = 0; i < _mainWindow.LatestPreparedVehicles.Count(); i++)
            {
                ATVehicleTile vt = _mainWindow.LatestPreparedVehicles[i];
                vt.Click += OnVehicleTileClick;
                // Tiles use every second grid row, for example i = 7 gives row 2 and column 2, and
                // i = 4 gives row 0 and column 4.
                Grid.SetRow(vt, i / 5 * 2);
                Grid.SetColumn(vt, i % 5);
                VehicleTilesGrid?.Children.Add(vt);
            }
            VehicleTilesGrid?.UpdateLayout();
        }

        private void UpdateVehicleTiles()
        {
            // Removes this control's click handler from each old tile, so a reused tile does not
            // end up calling OnVehicleTileClick more than once per click.
            if (VehicleTilesGrid == null) return;
            foreach (var e in VehicleTilesGrid.Children)
            {
                ATVehicleTile vt = e as ATVehicleTile;
                if (vt != null) vt.Click -= OnVehicleTileClick;
            }
            VehicleTilesGrid.Children.Clear();
        }

        #endregion

        private void BtnConnectReadingClick(object sender, RoutedEventArgs e)
        {
            // Sets the usage label before raising the event, so the handlers see the new value.
            EcuSelectionP.SelectionUsage = "Read or Write ECU";
            ConnectDevicePressed?.Invoke(this, e);
        }

        private void BtnCfgReadingClick(object sender, RoutedEventArgs e)
        {
            OfflinePressed?.Invoke(this, e);
        }

        private void BtnOpenSelection_OnClick(object sender, RoutedEventArgs e)
        {
            CancelSelection?.Invoke(this, e);
        }

        private void BtnCustomerAdminPage_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(@"https://admin.portal.example/customer-admin-page");
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during navigation to customer admin page.");
            }
        }

        /// <summary>
        /// Each time the connect button becomes visible, it takes logical and keyboard focus and
        /// the tile grid is rebuilt in the same way as CreateVehicleTiles, which picks up the
        /// latest prepared vehicles.
        /// </summary>
        private void BtnConnectReading_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                BtnConnectReading.Focus();
                System.Windows.Input.Keyboard.Focus(BtnConnectReading);
                UpdateVehicleTiles();
                for (int i = 0; i < _mainWindow.LatestPreparedVehicles.Count(); i++)
                {
                    ATVehicleTile vt = _mainWindow.LatestPreparedVehicles[i];
                    vt.Click += OnVehicleTileClick;
                    Grid.SetRow(vt, i / 5 * 2);
                    Grid.SetColumn(vt, i % 5);
                    VehicleTilesGrid?.Children.Add(vt);
                }
                VehicleTilesGrid?.UpdateLayout();
            }
        }

        private void OnVehicleTileClick(object sender, RoutedEventArgs e)
        {
            ATProtocol protocol;
            ATVehicleTile vt = (sender as ATVehicleTile);

            if (Logger.IsDebugEnabled)
                Logger.Debug("[onclick] Selected vehicle tile");

            // Placeholder tiles end the click here, and the event is left unhandled.
            if (vt.IsDummyTile)
                return;

            EcuSelectionP.SelectionUsage = "last modified vehicle";
            _mainWindow.QuickSearchBar.LatestQuery = String.Empty;

            // The five lists are cleared from the top down, and then each level is selected
            // against the previous one. A level that still fails on attempt MaxClickRetries
            // returns early, which leaves the lower levels unset and e.Handled false.
            if (vt != null && _Handler != null)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("[onclick] Negociate and set the correct elements in the ecu selection controls");

                // direct assignment: most recent modified vehicle
                protocol = vt.VehicleModel;
                EcuSelectionP.VehicleTypeList.SelectedItem = null;
                EcuSelectionP.BrandList.SelectedItem = null;
                EcuSelectionP.ModelList.SelectedItem = null;
                EcuSelectionP.EngineList.SelectedItem = null;
                EcuSelectionP.MethodList.SelectedItem = null;

                _mainWindow.VehicleTypeSelectionCompleted = true;
                var vtype = new ATVehicleType { Type = protocol.Brand.VehicleType };

                bool isCorrectValue = false;
                // Each level retries until its combo box accepts the item, which only works once
                // the items have loaded. ShowLoadingScreen is expected to block until the box is
                // filled. An item still missing after MaxClickRetries tries (no longer in the
                // lists) ends the click there.
                for (int retry = 1; !isCorrectValue; retry++)
                {
                    EcuSelectionP.VehicleTypeList.UpdateLayout();
                    // A new ATVehicleType is compared with SelectedItem through Equals, so the
                    // match depends on that type's value equality and not on the instance.
                    vtype = new ATVehicleType { Type = protocol.Brand.VehicleType };
                    EcuSelectionP.VehicleTypeList.SelectedItem = vtype;
                    EcuSelectionP.VehicleTypeList.UpdateLayout();

                    var tmpType = EcuSelectionP.VehicleTypeList.SelectedItem;
                    if (tmpType != null && vtype.Equals(tmpType))
                    {
                        EcuSelectionP.VehicleTypeList.ScrollIntoView(vtype);
                        isCorrectValue = true;
                    }
                    else if (retry == MaxClickRetries)
                    {
                        Logger.Error("[onclick] {0} cannot be selected: {1} not found", protocol, vtype.Type);
                        return;
                    }
                    else
                    {
                        EcuSelectionP.ApplyItemPanelState(protocol.Ecu.IsTCU, EcuSelectionP.VehicleTypeList);
                    }
                }

                // Each completion flag on the main window is set before its level is selected.
                _mainWindow.BrandSelectionCompleted = true;
                bool isCorrectValue2 = false;
                for (int retry = 1; !isCorrectValue2; retry++)
                {
                    EcuSelectionP.BrandList.SelectedItem = protocol.Brand;
                    var obj = EcuSelectionP.BrandList.SelectedItem;
                    if (obj != null && protocol.Brand.Equals(obj))
                    {
                        EcuSelectionP.BrandList.ScrollIntoView(protocol.Brand);
                        isCorrectValue2 = true;
                    }
                    else if (retry == MaxClickRetries)
                    {
                        Logger.Error("[onclick] {0} cannot be selected: {1} not found", protocol, protocol.Brand);
                        return;
                    }
                    else
                    {
                        EcuSelectionP.ApplyItemPanelState(protocol.Ecu.IsTCU, EcuSelectionP.BrandList);
                    }
                }

                _mainWindow.ModelSelectionCompleted = true;
                bool isCorrectValue3 = false;
                for (int retry = 1; !isCorrectValue3; retry++)
                {
                    EcuSelectionP.ModelList.SelectedItem = protocol.Model;
                    var obj2 = EcuSelectionP.ModelList.SelectedItem;
                    if (obj2 != null && protocol.Model.Equals(obj2))
                    {
                        EcuSelectionP.ModelList.ScrollIntoView(protocol.Model);
                        isCorrectValue3 = true;
                    }
                    else if (retry == MaxClickRetries)
                    {
                        Logger.Error("[onclick] {0} cannot be selected: {1} not found", protocol, protocol.Model);
                        return;
                    }
                    else
                    {
                        EcuSelectionP.ApplyItemPanelState(protocol.Ecu.IsTCU, EcuSelectionP.ModelList);
                    }
                }

                _mainWindow.EngineSelectionCompleted = true;
                // With no aggregated protocols loaded yet, ApplyItemPanelState is called once with
                // a null list before the engine search starts.
                if (EcuSelectionP.EngineList.Items.Count == 0)
                {
                    EcuSelectionP.ApplyItemPanelState(protocol.Ecu.IsTCU, null);
                }

                // searching for the aggregated protocol that contains our protocol
                bool isCorrectValue4 = false;
                for (int retry = 1; !isCorrectValue4; retry++)
                {
                    // EngineList holds AggregatedProtocol items, not engines. A match needs the
                    // brand, model, engine and ECU ids and the MCU to be equal, and the method to
                    // be in the aggregate's Methods. Success is then judged by the selected
                    // aggregate's Engine.
                    foreach (var itproto in EcuSelectionP.AggregatedProtocols)
                    {
                        // linear search til we find it
                        // only MCU needs to be checked at the level of the aggregated protocols, because aggregated protocols only ever contain the first logical protocol which we need for this solution.
                        if (((itproto.Brand.Id == protocol.Brand.Id) &&
                            (itproto.Model.Id == protocol.Model.Id) &&
                            (itproto.Engine.Id == protocol.Engine.Id) &&
                            (itproto.Ecu.Id == protocol.Ecu.Id) &&
                            (itproto.Mcu == protocol.Method.Mcu)) &&
                            (itproto.Methods.Contains(protocol.Method))
                            )
                        {
                            EcuSelectionP.EngineList.SelectedItem = itproto;
                            break;
                        }
                    }
                    var tmpAggregatedProtocol = (AggregatedProtocol)EcuSelectionP.EngineList.SelectedItem;
                    if (tmpAggregatedProtocol != null && protocol.Engine.Equals(tmpAggregatedProtocol.Engine))
                    {
                        EcuSelectionP.EngineList.ScrollIntoView(protocol.Engine);
                        isCorrectValue4 = true;
                    }
                    else if (retry == MaxClickRetries)
                    {
                        Logger.Error("[onclick] {0} cannot be selected: {1} not found", protocol, protocol.Engine);
                        return;
                    }
                    else
                    {
                        EcuSelectionP.ApplyItemPanelState(protocol.Ecu.IsTCU, EcuSelectionP.EngineList);
                    }
                }

                // Clears any method left selected by the engine step, so the following check sees
                // only protocol.Method.
                EcuSelectionP.MethodList.UnselectAll();
                _mainWindow.MethodSelectionCompleted = true;
                bool isCorrectValue5 = false;
                for (int retry = 1; !isCorrectValue5; retry++)
                {
                    EcuSelectionP.MethodList.SelectedItem = protocol.Method;
                    var obj3 = EcuSelectionP.MethodList.SelectedItem;
                    if (obj3 != null && protocol.Method.Equals(obj3))
                    {
                        EcuSelectionP.MethodList.ScrollIntoView(protocol.Method);
                        isCorrectValue5 = true;
                    }
                    else if (retry == MaxClickRetries)
                    {
                        Logger.Error("[onclick] {0} cannot be selected: {1} not found", protocol, protocol.Method);
                        return;
                    }
                    else
                    {
                        EcuSelectionP.ApplyItemPanelState(protocol.Ecu.IsTCU, EcuSelectionP.MethodList);
                    }
                }
            }

            // Reached when every level was selected, or when no selection handler is registered.
            e.Handled = true;
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            PresentationAborted?.Invoke(this, e);
        }

        /// <summary>
        /// Mirrors the panel's visibility onto the main window and starts a new offline check each
        /// time the panel turns visible.
        /// </summary>
        private void IsSplashScreenWaitingPanelVisible_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _mainWindow.IsSplashScreenWaitingPanelVisible = (bool?)e.NewValue ?? false;

            if ((bool?)e.NewValue == true)
            {
                CheckOfflineAvailable();
            }
        }

        /// <summary>
        /// Runs as async void from the visibility handler. If the main window already has the list
        /// loaded, offline mode is reported available at once. Otherwise it is reported unavailable
        /// while a list file exists and is being loaded, and becomes available only after a
        /// non-null list has been handed to the main window.
        /// </summary>
        public async void CheckOfflineAvailable()
        {
            HasOfflineEcuList = _mainWindow.HasOfflineEcuList();

            if (!_mainWindow.IsOfflineEcuListLoaded)
            {
                IsOfflineAvailable = false;

                if (HasOfflineEcuList)
                {
                    // Cancels a load that may still be running, so only the newest call can
                    // publish its result.
                    CancellationTokenSource?.Cancel();
                    CancellationTokenSource = new CancellationTokenSource();
                    CancellationToken token = CancellationTokenSource.Token;

                    ATEcuList localEcuList;
                    string error;
                    try
                    {
                        (localEcuList, error) = await Task.Run(GetLocalEcuList, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // After the await the method is back on the UI thread. A load cancelled in the
                    // meantime has its result dropped here.
                    if (!token.IsCancellationRequested)
                    {
                        if (localEcuList != null)
                        {
                            _mainWindow.SetOfflineEcuList(localEcuList, error);
                            IsOfflineAvailable = true;
                        }
                        else
                        {
                            // A list file that loads as null is reported as no offline list.
                            HasOfflineEcuList = false;
                        }
                    }
                }
            }
            else
                IsOfflineAvailable = true;
        }

        /// <summary>
        /// Abandons a running offline load: its result is dropped when it finishes, and offline
        /// mode is reported unavailable.
        /// </summary>
        public void CancelOfflineCheck()
        {
            CancellationTokenSource?.Cancel();
            IsOfflineAvailable = false;
        }

        private void IsVisibleChangedHandlerForInitializationCanvas(object sender, DependencyPropertyChangedEventArgs args)
        {
            _mainWindow.IsSplashScreenVisible = (bool?)args.NewValue ?? false;
        }

        /// <summary>
        /// Wraps MainWindow.LoadOfflineEcuList so it can be passed to Task.Run and run off the UI
        /// thread.
        /// </summary>
        private (ATEcuList localEcuList, string error) GetLocalEcuList() => _mainWindow.LoadOfflineEcuList();
    }
}
