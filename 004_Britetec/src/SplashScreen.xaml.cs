/*
 * A WPF start screen that binds to its own dependency properties, turns button clicks into events
 * for its host, and shares state with the application's MainWindow. Showing the screen rebuilds a
 * grid of recently prepared vehicle tiles taken from MainWindow.LatestPreparedVehicles and starts
 * a background load of the offline ECU list; only the newest load may publish its result. Clicking
 * a tile waits for EcuSelectionP's ECU list, then fills that control's five list boxes in order:
 * vehicle type, brand, model, engine, method. Each step is retried and repopulated a bounded
 * number of times before the whole selection is abandoned.
 */
namespace Britetec {
  using Britetec.Models;
  using MaterialDesignThemes.Wpf.Transitions;
  using NLog;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;

  /// <summary>
  /// Interaction logic for SplashScreen.xaml
  /// </summary>
  public sealed partial class SplashScreen: UserControl {
    #region Private Fields and Constants

    /// <summary>
    /// The dependency properties below are registered without metadata, so the bools start as false
    /// and the string and reference values start as null until set.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The DependencyProperties
    /// </summary>
    private static readonly DependencyProperty CustomLogoLoadedProperty = DependencyProperty.Register(nameof(CustomLogoLoaded), typeof(bool), typeof(SplashScreen));
    private static readonly DependencyProperty CustomThemeLoadedProperty = DependencyProperty.Register(nameof(CustomThemeLoaded), typeof(bool), typeof(SplashScreen));
    private static readonly DependencyProperty LoadingStatusMessageProperty = DependencyProperty.Register(nameof(LoadingStatusMessage), typeof(string), typeof(SplashScreen));
    private static readonly DependencyProperty MiddleWareProxyProperty = DependencyProperty.Register(nameof(MiddleWareProxy), typeof(Controllers.MwProxy), typeof(SplashScreen));
    private static readonly DependencyProperty EcuSelectionPProperty = DependencyProperty.Register(nameof(EcuSelectionP), typeof(EcuSelection), typeof(SplashScreen));
    private static readonly DependencyProperty HasOfflineEcuListProperty = DependencyProperty.Register(nameof(HasOfflineEcuList), typeof(bool), typeof(SplashScreen));
    private static readonly DependencyProperty IsOfflineAvailableProperty = DependencyProperty.Register(nameof(IsOfflineAvailable), typeof(bool), typeof(SplashScreen));
    /// <summary>
    /// Upper bound on how many times SelectCascadeItem tries one cascade step before giving up.
    /// </summary>
    private const int MaxClickRetries = 3;
    private readonly MainWindow MainWindow;
    /// <summary>
    /// Holds the source of the offline ECU list load that is running now; a new load or
    /// StopLoadOfflineList cancels it, so a slower, older load cannot overwrite newer state.
    /// </summary>
    private CancellationTokenSource laodEcuListToken;
    /// <summary>
    /// Set while a tile click is filling the cascade; further tile clicks are ignored until it is
    /// cleared in OnlineButtonTileClicked's finally block.
    /// </summary>
    private bool isPopulatingEcuSelection;

    /// <summary>
    /// This event will be raised when the online button on the splashscreen is clicked.
    /// </summary>
    public event RoutedEventHandler OnlineButtonClicked;
    #endregion

    #region Constructors

    public SplashScreen() {
      MainWindow = Application.Current.MainWindow as MainWindow;
      // Binding against the control itself lets the XAML read CustomLogoLoaded,
      // LoadingStatusMessage and the other properties directly.
      DataContext = this;
      CustomLogoLoaded = false;
      CustomThemeLoaded = false;

      // Picks the first status text from the device mode: Offline shows Initializing, Unknown asks
      // to connect a device, and any other mode is logged and also shows Initializing.
      if(MiddleWareProxy != null) {
        switch(MiddleWareProxy.DeviceMode) {
          case Hardware.AutotunerInterface.DeviceMode.Offline:
            LoadingStatusMessage = Properties.Resources.Initializing;
            break;
          case Hardware.AutotunerInterface.DeviceMode.Unknown:
            LoadingStatusMessage = Properties.Resources.ConnectDevice;
            break;

          default:
            Logger.Warn("@LoadingStatusMessage for MwProxy.DeviceMode was used for DeviceMode that was not covered");
            LoadingStatusMessage = Properties.Resources.Initializing;
            break;
        }
      } else {
        LoadingStatusMessage = Properties.Resources.ConnectDevice;
      }
      try {
        InitializeComponent();
      }
      catch(Exception e) {
         Logger.Debug(e);
      }

      // Runs after InitializeComponent because it assigns userSpecificLogo, an element created by
      // the XAML.
      ReloadCustomEcuFlashLibLogo(Application.Current as App, MainWindow.IsDarkModeEnabled);
    }
    #endregion

    #region Events
    public delegate void ATEcuSelectedEventHandler(ATProtocol modelProtocol, string query, string selectionUsage);
    private RoutedEventHandler NotSupportedClick;
    private RoutedEventHandler StoreClick;
    private RoutedEventHandler LogsClick;
    private ATEcuSelectedEventHandler RecentlyPreparedClick;


    /// <summary>
    /// Each accessor below swaps the handler list without a lock: it builds a combined or reduced
    /// delegate from the value it read, and CompareExchange stores it only if the field still holds
    /// that value; if another thread changed the field in between, the loop retries with the newer
    /// list.
    /// </summary>
    public event RoutedEventHandler NotSupportedClickEvent {
      add {
        RoutedEventHandler handler = this.NotSupportedClick;
        RoutedEventHandler handler2;
        do {
          handler2 = handler;
          RoutedEventHandler value3 = (RoutedEventHandler)Delegate.Combine(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.NotSupportedClick, value3, handler2);
        } while ((object)handler != handler2);
      }
      remove {
        RoutedEventHandler handler = this.NotSupportedClick;
        RoutedEventHandler handler2;
        do {
          handler2 = handler;
          RoutedEventHandler value3 = (RoutedEventHandler)Delegate.Remove(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.NotSupportedClick, value3, handler2);
        } while ((object)handler != handler2);
      }
    }

    public event RoutedEventHandler StoreClickEvent {
      add {
        RoutedEventHandler handler = this.StoreClick;
        RoutedEventHandler handler2;
        do {
          handler2 = handler;
          RoutedEventHandler value3 = (RoutedEventHandler)Delegate.Combine(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.StoreClick, value3, handler2);
        } while ((object)handler != handler2);
      }
      remove {
        RoutedEventHandler handler = this.StoreClick;
        RoutedEventHandler handler2;
        do {
          handler2 = handler;
          RoutedEventHandler value3 = (RoutedEventHandler)Delegate.Remove(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.StoreClick, value3, handler2);
        } while ((object)handler != handler2);
      }
    }

    public event RoutedEventHandler LogsClickEvent {
      add {
        RoutedEventHandler handler = this.LogsClick;
        RoutedEventHandler handler2;
        do {
          handler2 = handler;
          RoutedEventHandler value3 = (RoutedEventHandler)Delegate.Combine(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.LogsClick, value3, handler2);
        } while ((object)handler != handler2);
      }
      remove {
        RoutedEventHandler handler = this.LogsClick;
        RoutedEventHandler handler2;
        do {
          handler2 = handler;
          RoutedEventHandler value3 = (RoutedEventHandler)Delegate.Remove(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.LogsClick, value3, handler2);
        } while ((object)handler != handler2);
      }
    }

    public event ATEcuSelectedEventHandler RecentlyPreparedClickEvent {
      add {
        ATEcuSelectedEventHandler handler = this.RecentlyPreparedClick;
        ATEcuSelectedEventHandler handler2;
        do {
          handler2 = handler;
          ATEcuSelectedEventHandler value3 = (ATEcuSelectedEventHandler)Delegate.Combine(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.RecentlyPreparedClick, value3, handler2);
        } while ((object)handler != handler2);
      }
      remove {
        ATEcuSelectedEventHandler handler = this.RecentlyPreparedClick;
        ATEcuSelectedEventHandler handler2;
        do {
          handler2 = handler;
          ATEcuSelectedEventHandler value3 = (ATEcuSelectedEventHandler)Delegate.Remove(handler2, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.RecentlyPreparedClick, value3, handler2);
        } while ((object)handler != handler2);
      }
    }
    #endregion

    #region Properties
    /// <summary>
    /// The EcuSelection control whose list boxes PopulateEcuSelection fills and whose
    /// SelectionUsage the click handlers set.
    /// </summary>
    public EcuSelection EcuSelectionP {
      get { return (EcuSelection)GetValue(EcuSelectionPProperty); }
      set { SetValue(EcuSelectionPProperty, value); }
    }
    public bool CustomLogoLoaded {
      get { return (bool)GetValue(CustomLogoLoadedProperty); }
      set { SetValue(CustomLogoLoadedProperty, value); }
    }

    public bool CustomThemeLoaded {
      get { return (bool)GetValue(CustomThemeLoadedProperty); }
      set { SetValue(CustomThemeLoadedProperty, value); }
    }

    /// <summary>
    /// Has no getter, so the text reaches the screen only through bindings on the dependency
    /// property; the SetValue call is passed to Tools.ATTools.efk together with the control's
    /// Dispatcher.
    /// </summary>
    public string LoadingStatusMessage {
      set => Tools.ATTools.efk(Dispatcher, () => SetValue(LoadingStatusMessageProperty, value));
    }

    public bool HasOfflineEcuList {
      get { return (bool)GetValue(HasOfflineEcuListProperty); }
      set { SetValue(HasOfflineEcuListProperty, value); }
    }

    public bool IsOfflineAvailable {
      get { return (bool)GetValue(IsOfflineAvailableProperty); }
      set { SetValue(IsOfflineAvailableProperty, value); }
    }

    public Controllers.MwProxy MiddleWareProxy {
      get { return (Controllers.MwProxy)GetValue(MiddleWareProxyProperty); }
      set { SetValue(MiddleWareProxyProperty, value); }
    }
    #endregion

    /// <summary>
    /// Shows a logo file from app.DataFolder when it exists and the built-in drawing resource
    /// otherwise; the dark-mode flag decides which file name is looked for.
    /// </summary>
    public void ReloadCustomEcuFlashLibLogo(App app, bool isDarkModeEnabled)
    {
      string logoFileName = null;

      if(isDarkModeEnabled) {
        logoFileName = f.pe(844237121);
      }
      else {
        logoFileName = f.pe(844237233);
      }

      // CustomLogoLoaded is set from the file's existence, before decoding is attempted.
      if(System.IO.File.Exists(System.IO.Path.Combine(app.DataFolder, logoFileName))) {
        if(Logger.IsDebugEnabled) {
          Logger.Debug(f.pe(844271122) + logoFileName);
        }
        CustomLogoLoaded = true;

        System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();

        bitmap.BeginInit();
        try {
          // IgnoreImageCache with OnLoad makes EndInit read the whole file at once instead of
          // reusing a cached copy, so calling this again after the file is replaced shows the new
          // image, and the file is not kept open.
          bitmap.CreateOptions= System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
          bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
          bitmap.UriSource = new System.Uri(System.IO.Path.Combine(app.DataFolder, logoFileName));
          bitmap.EndInit();
          // Freezing makes the finished bitmap immutable before it is assigned to the image
          // element.
          bitmap.Freeze();
          userSpecificLogo.Source = bitmap;
        }
        catch(Exception e) {
          // When the file cannot be decoded, the user is told through MainWindow and the built-in
          // logo is shown in its place.
          Logger.Error(e, f.pe(844271118) + logoFileName + f.pe(844271200));
          MainWindow.ShowCustomerImageLoadingError(string.Format(f.pe(844238644), Properties.Resources.CustomLargeImageCannotBeLoaded, Environment.NewLine, Properties.Resources.CustomerAdminPage));
          Logger.Info(f.pe(844271192) + logoFileName + f.pe(844271269));
          userSpecificLogo.Source = FindResource(f.pe(844271241)) as System.Windows.Media.DrawingImage;
        }
      }
      else {
        if(Logger.IsDebugEnabled) {
          Logger.Debug(f.pe(844271329) + logoFileName);
        }
        userSpecificLogo.Source = FindResource(f.pe(844271241)) as System.Windows.Media.DrawingImage;
      }
    }

    /// <summary>
    /// Removes all defined VehicleTiles
    /// </summary>
    private void ClearDefinedVehicleTiles() {
      // Before each tile is removed its Click handler is detached; the tiles are long-lived
      // objects owned by MainWindow, so without this each rebuild would add another subscription
      // and one click would run the handler several times.
      if(recentlyPreparedGrid == null) {
        return;
      }

      foreach(object child in recentlyPreparedGrid.Children) {
        if(child is Models.ATVehicleTile tile) {
          tile.Click -= OnlineButtonTileClicked;
        }
      }

      // Removing the tiles frees them from this grid, since a WPF element can have only one parent
      // and AddDefinedVehicleTiles adds the same objects again.
      recentlyPreparedGrid.Children.Clear();
    }

    /// <summary>
    /// Adds the tiles of the latest prepared vehicles, five per row; at least five slots are shown while fewer than five real tiles exist.
    /// </summary>
    public void AddDefinedVehicleTiles() {
      ClearDefinedVehicleTiles();
      // With fewer than five real tiles, at most five entries are shown: 3 real and 4 dummy tiles
      // give Min(5, 7) = 5. With five or more real tiles every entry is shown, for example all 7
      // out of 7.
      int tilesToCreate = MainWindow.LatestPreparedVehicles.Count(o => o.IsDummyTile == false) < 5 ? Math.Min(5, MainWindow.LatestPreparedVehicles.Count)  : MainWindow.LatestPreparedVehicles.Count;

      for(int tileIndex = 0; tileIndex < tilesToCreate; tileIndex++) {
        Models.ATVehicleTile tile = MainWindow.LatestPreparedVehicles[tileIndex];
        tile.Click += OnlineButtonTileClicked;
        // Tiles fill five columns and use every second grid row: index 7 gives row 7 / 5 * 2 = 2
        // and column 7 % 5 = 2, while indexes 0 to 4 sit in row 0.
        Grid.SetRow(tile, tileIndex / 5 * 2);
        Grid.SetColumn(tile, tileIndex % 5);
        recentlyPreparedGrid?.Children.Add(tile);
      }

      recentlyPreparedGrid?.UpdateLayout();
    }

    /// <summary>
    /// Orders the @OnlineButtonClicked event.
    /// Clears @EcuSelection::SelectionUsage.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Online_Button_Click(object sender, RoutedEventArgs e) {
      // SelectionUsage is emptied before the event is raised so that handlers see a plain online
      // start rather than the value left by a recent-vehicle selection.
      EcuSelectionP.SelectionUsage = string.Empty;                   // Clear
      OnlineButtonClicked?.Invoke(this, e);
    }

    private void Offline_Button_Click(object sender, RoutedEventArgs e) {
      // The offline button raises NotSupportedClickEvent.
      NotSupportedClick?.Invoke(this, e);
    }

    private void Store_Button_Click(object sender, RoutedEventArgs e) {
      StoreClick?.Invoke(this, e);
    }

    private void OpenCustomEcuAreaLicences_Click(object sender, RoutedEventArgs e) {
      try {
        // e.Handled is set only when the process starts; a failure is only logged.
        System.Diagnostics.Process.Start(f.pe(844320594));
        e.Handled = true;
      }
      catch(Exception ex) {
        Logger.Error(ex, f.pe(844320678));
      }
    }

    private void Iff_Button_Open_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      // Each time this element becomes visible, the offline button gets logical and keyboard focus
      // and the tile grid is rebuilt from the current recent vehicles.
      if((bool)e.NewValue) {
        ButtonOffline.Focus();
        Keyboard.Focus(ButtonOffline);
        AddDefinedVehicleTiles();
      }
    }

    /// <summary>
    /// Transfers the vehicle model of the clicked tile to the @EcuSelection controls.
    /// </summary>
    /// <param name="sender">Has to be of type @Models.ATVehicleTile</param>
    async private void OnlineButtonTileClicked(object sender, RoutedEventArgs e) {
      if(Logger.IsDebugEnabled) {
        Logger.Debug(f.pe(844320422));
      }
      // The click is marked handled before any check, so it stops here even when it is then
      // ignored.
      e.Handled = true;

      ATVehicleTile vehicleType = sender as ATVehicleTile;

      // The click is ignored for dummy tiles, for senders that are not tiles, while an earlier
      // click is still filling the cascade, and when no handler is attached to
      // RecentlyPreparedClickEvent.
      if(vehicleType is null || vehicleType.IsDummyTile || isPopulatingEcuSelection || RecentlyPreparedClick == null) {
        return;
      }

      ATProtocol modelProtocol = vehicleType.VehicleModel;

      if(modelProtocol is null) {
        return;
      }

      // The flag is raised before the first await, so a second click that arrives while the ECU
      // list is awaited is ignored.
      isPopulatingEcuSelection = true;

      try {
        // The ECU list has to be available before its entries can be selected in the list boxes.
        await EcuSelectionP.WaitForEcuListAvailability();

        if(!PopulateEcuSelection(modelProtocol)) {
          Tools.ATMessageBox.ecq(MainWindow, Properties.Resources.RecentVehicleCannotBeSelected, MessageBoxButton.OK);
        }

        return;
      }
      finally {
        isPopulatingEcuSelection = false;
      }
    }

    /// <summary>
    /// Clears all five selections, then walks the cascade from vehicle type to method; each step
    /// sets its MainWindow completion flag before selecting, and the first step that cannot be
    /// selected makes the whole method return false.
    /// </summary>
    private bool PopulateEcuSelection(ATProtocol modelProtocol) {
      EcuSelectionP.SelectionUsage = f.pe(844320651);

      MainWindow.cfs.LatestQuery = string.Empty;

      if(Logger.IsDebugEnabled) {
        Logger.Debug(f.pe(844320737));
      }

      if(modelProtocol.Brand != null) {
        Tools.BrandUsageStore.eha(modelProtocol.Brand.Id);
      }

      EcuSelectionP.SelectedVehicleType.SelectedItem = null;
      EcuSelectionP.SelectedBrand.SelectedItem = null;
      EcuSelectionP.SelectedModel.SelectedItem = null;
      EcuSelectionP.SelectedEngine.SelectedItem = null;
      EcuSelectionP.SelectedMethod.SelectedItem = null;

      MainWindow.VehicleTypeSelectionCompleted = true;
      ATVehicleType atVehicle = new ATVehicleType {
        Type = modelProtocol.Brand.VehicleType
      };

      if(SelectCascadeItem(f.pe(844252551), modelProtocol, EcuSelectionP.SelectedVehicleType, () => {
        EcuSelectionP.SelectedVehicleType.UpdateLayout();
        EcuSelectionP.SelectedVehicleType.SelectedItem = atVehicle;
        EcuSelectionP.SelectedVehicleType.UpdateLayout();

        // The step counts as done only if the list box really accepted the item, which fails when
        // the item is not among its current entries.
        if(atVehicle.Equals(EcuSelectionP.SelectedVehicleType.SelectedItem)) {
          EcuSelectionP.SelectedVehicleType.ScrollIntoView(atVehicle);
          return true;
        }

        return false;
      }) == false) {
        return false;
      }

      MainWindow.BrandSelectionCompleted = true;

      if(SelectCascadeItem(f.pe(844252656), modelProtocol, EcuSelectionP.SelectedBrand, () => {
        EcuSelectionP.SelectedBrand.SelectedItem = modelProtocol.Brand;

        if(modelProtocol.Brand.Equals(EcuSelectionP.SelectedBrand.SelectedItem)) {
          EcuSelectionP.SelectedBrand.ScrollIntoView(modelProtocol.Brand);
          return true;
        }

        return false;
      }) == false) {
        return false;
      }

      MainWindow.ModelSelectionCompleted = true;

      if(SelectCascadeItem(f.pe(844283903), modelProtocol, EcuSelectionP.SelectedModel, () => {
        EcuSelectionP.SelectedModel.SelectedItem = modelProtocol.Model;

        if(modelProtocol.Model.Equals(EcuSelectionP.SelectedModel.SelectedItem)) {
          EcuSelectionP.SelectedModel.ScrollIntoView(modelProtocol.Model);
          return true;
        }

        return false;
      }) == false) {
        return false;
      }

      MainWindow.EngineSelectionCompleted = true;

      // An empty engine list is filled before its step, because the first attempt has nothing to
      // match otherwise.
      if(EcuSelectionP.SelectedEngine.Items.Count == 0) {
        EcuSelectionP.PopulateEngine(modelProtocol.Ecu.IsTCU, null);
      }

      if(SelectCascadeItem(f.pe(844283875), modelProtocol, EcuSelectionP.SelectedEngine, () => {
        // An engine entry matches when brand, model, engine and ECU ids are equal, the Mcu matches
        // the method's Mcu, and its Methods contain the wanted method; the first match wins.
        foreach(AggregatedProtocol aggregatedProtocol in EcuSelectionP.AggregatedProtocols) {
          if(aggregatedProtocol.Brand.Id == modelProtocol.Brand.Id
          && aggregatedProtocol.Model.Id == modelProtocol.Model.Id
          && aggregatedProtocol.Engine.Id == modelProtocol.Engine.Id
          && aggregatedProtocol.Ecu.Id == modelProtocol.Ecu.Id
          && aggregatedProtocol.Mcu == modelProtocol.Method.Mcu
          && aggregatedProtocol.Methods.Contains(modelProtocol.Method)) {

            EcuSelectionP.SelectedEngine.SelectedItem = aggregatedProtocol;
            break;
          }
        }

        // Success also needs the selected entry's engine to equal the wanted engine, so a failed
        // search or an unrelated earlier selection returns false and triggers a retry.
        if(EcuSelectionP.SelectedEngine.SelectedItem is AggregatedProtocol protocol && modelProtocol.Engine.Equals(protocol.Engine)) {
          EcuSelectionP.SelectedEngine.ScrollIntoView(modelProtocol.Engine);
          return true;
        }

        return false;
      }) == false) {
        return false;
      }

      // Any method left selected is cleared before the wanted one is set.
      EcuSelectionP.SelectedMethod.UnselectAll();

      MainWindow.MethodSelectionCompleted = true;

      return SelectCascadeItem(f.pe(844283842), modelProtocol, EcuSelectionP.SelectedMethod, () => {
        EcuSelectionP.SelectedMethod.SelectedItem = modelProtocol.Method;

        if(modelProtocol.Method.Equals(EcuSelectionP.SelectedMethod.SelectedItem)) {
          EcuSelectionP.SelectedMethod.ScrollIntoView(modelProtocol.Method);
          return true;
        }

        return false;
      });
    }

    /// <summary>
    /// Calls del up to MaxClickRetries times and calls PopulateEngine with the given list box after
    /// every failed try, including the last. Success on the second try means one repopulation;
    /// three failures mean three repopulations and an error log with the step name, the protocol
    /// and the list's item count.
    /// </summary>
    private bool SelectCascadeItem(string displayName, ATProtocol modelProtocol, ListBox cascade, Func<bool> del) {
      for(int retry = 1; retry <= MaxClickRetries; retry++) {
        if(del()) {
          return true;
        }

        EcuSelectionP.PopulateEngine(modelProtocol.Ecu.IsTCU, cascade);
      }

      Logger.Error(f.pe(844320712), displayName, modelProtocol, cascade.Items.Count);
      return false;
    }

    private void Store_Button_Click_1(object sender, RoutedEventArgs e) {
      // This handler raises LogsClickEvent.
      LogsClick?.Invoke(this, e);
    }

    private void Splash_Screen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      // The visibility is copied to MainWindow, and every time the screen appears the offline list
      // check runs again.
      MainWindow.IsSplashScreenWaitingPanelVisible = (bool)e.NewValue;

      if((bool)e.NewValue) {
        CheckOfflineEcuListAvailability();
      }
    }

    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      MainWindow.IsSplashScreenVisible = (bool)e.NewValue;
    }

    /// <summary>
    /// HasOfflineEcuList tells whether a list can be loaded, and IsOfflineAvailable whether one is
    /// loaded. An already loaded list returns at once; otherwise the list is loaded on a worker
    /// thread and passed to MainWindow.SetEcuList.
    /// </summary>
    public async void CheckOfflineEcuListAvailability() {
      HasOfflineEcuList = MainWindow.IsOfflineEcuListLoadable();

      if(MainWindow.IsOfflineEcuListLoaded) {
        IsOfflineAvailable = true;
        return;
      }

      IsOfflineAvailable = false;

      if(HasOfflineEcuList) {
        // Cancelling the earlier load before replacing the source means only the most recent call
        // can publish a list.
        laodEcuListToken?.Cancel();
        laodEcuListToken = new CancellationTokenSource();
        CancellationToken cancellationToken = laodEcuListToken.Token;

        ATEcuList ecuList;
        string base64;

        try {
          (ecuList, base64) = await Task.Run(() => {
            return MainWindow.LoadEcuList();
          }, cancellationToken);
        }
        catch(OperationCanceledException) {
          return;
        }

        // A result that arrives after a newer call or StopLoadOfflineList cancelled this load is
        // discarded without touching any property.
        if(cancellationToken.IsCancellationRequested) {
          return;
        }

        if(ecuList is null) {
          // A null list means loading failed, so the offline list is reported as not loadable.
          HasOfflineEcuList = false;
        }
        else {
          MainWindow.SetEcuList(ecuList, base64);
          IsOfflineAvailable = true;
        }
      }
    }

    /// <summary>
    /// Cancels any running load, whose result will then be discarded, and marks offline mode as not
    /// available.
    /// </summary>
    public void StopLoadOfflineList() {
      laodEcuListToken?.Cancel();
      IsOfflineAvailable = false;
    }
  }
}
