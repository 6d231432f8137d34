/*
 * Drives a five-step picker over the catalogue the middleware proxy delivers as an ATEcuList:
 * vehicle type, brand, model, engine/ECU, then method, ending by raising ATEcuSelected with the
 * chosen ATProtocol. Each step's ListBox handler fills the next step's collection from
 * AggregatedProtocolsList, sets the panel flags, refilters through GenerateFilters and moves the
 * Transitioner forward, while BackClick and the Reset methods undo steps. A step advances only
 * when its completion flag on MainWindow is set and blockSelectionEvent is clear, so arrow keys
 * and type-ahead move a selection without confirming it, and a click, Enter or direct call
 * confirms it. The filter toggles keep list_filters, store their state in the current user's
 * registry and feed IsItemVisibleInFilter, which checks items against capability lists built by
 * UpdateFilters. LoadDecodedVehicleList walks the same handlers to preselect what decoded vehicles
 * agree on, and brand usage feeds a row of up to four favourite brands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using Britetec.Controllers;
using Britetec.Models;
using Britetec.Tools;

using Google.Protobuf.Collections;

using Gui.V1;

using MaterialDesignThemes.Wpf.Transitions;

using Microsoft.Win32;

using Newtonsoft.Json;

using NLog;

using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Point = System.Windows.Point;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using UserControl = System.Windows.Controls.UserControl;

namespace Britetec
{
    public sealed partial class EcuSelection : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Signature of the notification raised when a method is confirmed: the matching protocol
        /// of the selected engine (null when none matches), the current SelectionUsage and the
        /// quick search bar's latest query.
        /// </summary>
        public delegate void ATEcuSelectedEventHandler(ATProtocol protocol, string selectionUsage, string latestQuery);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One converter shared by all instances; it turns a vehicle type's TypeAsString into the
        /// DrawingImage used as TypeLogo, both in the vehicle type step and in RefreshLogos.
        /// </summary>
        private static StringDictionaryEntryToLogoConverter logoConverter = new StringDictionaryEntryToLogoConverter();

        /// <summary>
        /// Filter tokens stored in list_filters and read back by IsItemVisibleInFilter;
        /// UpdateFilters also passes the ECU and TCU tokens to ATFilterCapability as the unit of
        /// each capability.
        /// </summary>
        private const string EcuFilter = "ECU";
        private const string TcuFilter = "TCU";
        private const string FilterFuelPetrol = "PETROL";
        private const string FilterFuelDiesel = "DIESEL";
        private const string FilterFuelGasoline = "GASOLINE";
        private const string FilterFuelLpg = "LPG";
        private const string FilterFuelGasolineGpf = "GASOLINE_GPF";
        private const string FilterFuelBifuel = "BIFUEL";
        private const string FilterFuelCng = "CNG";
        private const string MethodTypeObd = "OBD";
        private const string MethodTypeBench = "BENCH";
        private const string MethodTypeBoot = "BOOT";
        private const string MethodTypeDatalogs = "DATALOG";
        private const string MethodTypeDtc = "DTC";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Private, so outside code subscribes through RegisterForATEcuSelectedEvent and
        /// RemoveEcuSelectedHandler.
        /// </summary>
        private event ATEcuSelectedEventHandler ATEcuSelected;

        /// <summary>
        /// The owning window; it holds the five per-step completion flags that gate every selection
        /// handler, and the quick search bar.
        /// </summary>
        private MainWindow whiteWindow;
        /// <summary>
        /// The Transitioner's command bindings, taken off it in EcuSelection_Loaded and re-added
        /// only around step changes and key handling; four slots, so CopyTo needs the Transitioner
        /// to hold no more than four.
        /// </summary>
        private CommandBinding[] cbArrowKeyStore;
        /// <summary>
        /// Flattened catalogue of the last loaded list: each entry ties a brand, model, engine,
        /// ECU, optional MCU, its methods and its protocols. Every step searches it to fill the
        /// next step.
        /// </summary>
        private List<AggregatedProtocol> AggregatedProtocolsList;
        /// <summary>
        /// Decoded vehicles handed to LoadDecodedVehicleList; null after ResetVehicleSelection, and
        /// read by the model step.
        /// </summary>
        private RepeatedField<DecodedVehicle> repeatedFieldDecodedVehicles;
        /// <summary>
        /// Active filter tokens from the constants above. It may hold the same token more than
        /// once; Contains answers the same and RemoveAll drops every copy.
        /// </summary>
        private List<string> list_filters;
        /// <summary>
        /// Capability lists keyed per vehicle type Index, brand Id, model Id, (engine Id, ECU Id,
        /// MCU) triple and method Id; filled by UpdateFilters and looked up by
        /// IsItemVisibleInFilter.
        /// </summary>
        private Dictionary<int, List<ATFilterCapability>> filterByVehicType;
        private Dictionary<int, List<ATFilterCapability>> filterByBrand;
        private Dictionary<int, List<ATFilterCapability>> filterByModel;
        private Dictionary<Tuple<int, int, string>, List<ATFilterCapability>> filterByEngine;
        private Dictionary<int, List<ATFilterCapability>> filterByMethod;
        /// <summary>
        /// Set by arrow keys and type-ahead so the SelectionChanged they cause cannot advance a
        /// step; cleared by every confirming path (click, Enter, favourite slot, preselection) and
        /// when the control is hidden.
        /// </summary>
        bool blockSelectionEvent = false;
        private MainWindow.BackClickCallBackHandler backClickCallBack;
        /// <summary>
        /// True while the pointer is inside an item panel; the mouse-up handlers confirm only then,
        /// and every step change and visibility change clears it.
        /// </summary>
        private bool is_mouse_over;
        private Storyboard showFiltersStoryboard;
        private Storyboard hideFiltersStoryboard;
        private Stopwatch stopwatch;
        /// <summary>
        /// Last index a model, engine or method step handled. Shared by the three handlers and
        /// reset to -1 after each step; it stops a nested SelectionChanged for the same index from
        /// running the step twice.
        /// </summary>
        private int previousSelectedItemIndex = -1;
        private readonly ObservableCollection<ATModel> models = new ObservableCollection<ATModel>();
        private readonly ObservableCollection<ATMethod> methods = new ObservableCollection<ATMethod>();
        private readonly ObservableCollection<FavoriteBrandSlot> favoriteBrandSlots = new ObservableCollection<FavoriteBrandSlot>();

        /// <summary>
        /// Wires the control to the main window and the proxy. Collections and dictionaries are
        /// created before InitializeComponent so the XAML bindings find them; RestoreConfiguration
        /// must come after it because it sets toggles created by the XAML.
        /// </summary>
        public EcuSelection(MainWindow mainWindow, MwProxy mwProxy, MainWindow.BackClickCallBackHandler backClickCallBack)
        {
            // The control is its own DataContext, so XAML bindings resolve to the dependency
            // properties declared here.
            DataContext = this;
            whiteWindow = mainWindow;
            MiddleWareProxy = mwProxy;
            VehicleTypes = new ObservableCollection<ATVehicleType>();
            Brands = new ObservableCollection<ATBrand>();
            AggregatedProtocolsList = new List<AggregatedProtocol>();
            AggregatedProtocols = new ObservableCollection<AggregatedProtocol>();
            list_filters = new List<string>();
            filterByVehicType = new Dictionary<int, List<ATFilterCapability>>();
            filterByBrand = new Dictionary<int, List<ATFilterCapability>>();
            filterByModel = new Dictionary<int, List<ATFilterCapability>>();
            filterByEngine = new Dictionary<Tuple<int, int, string>, List<ATFilterCapability>>();
            filterByMethod = new Dictionary<int, List<ATFilterCapability>>();
            blockSelectionEvent = false;
            cbArrowKeyStore = new CommandBinding[4];
            ChooseVBMEM = Properties.Resources.SelectVehicleType;

            InitializeComponent();

            // A toggle whose state changes raises its Checked or Unchecked handler, which edits
            // list_filters and may call EnableFilter; no panel flag is set yet, so GenerateFilters
            // finds no view source and returns.
            RestoreConfiguration();
            UpdateFavoriteBrands();
            // Favourites are rebuilt whenever the usage store reports new counts or a changed
            // favourites setting.
            BrandUsageStore.AddCountUpdated(UpdateFavoriteBrands);
            BrandUsageStore.AddFavoritesUpdated(UpdateFavoriteBrands);
            // Each connected catalogue update reloads the lists through WhiteFrame_ATEcuSelected.
            MiddleWareProxy.EcuListUpdated += WhiteFrame_ATEcuSelected;
            whiteWindow.RegisterForBackClickEvent(OnBackClick);
            this.backClickCallBack = backClickCallBack ?? throw new ArgumentNullException(nameof(backClickCallBack));

            // Trace of IsFilterMenuEnabled: true here, false after the next line, unchanged by the
            // brand, model and engine lines, and true again when MethodPanelShown is set to false.
            // Net result: every panel hidden, filter menu enabled.
            VehicleTypesPanelShown = true;
            VehicleTypesPanelShown = false;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = false;

            // The storyboards and the stopwatch are built only when miniatures are enabled;
            // otherwise these fields stay null.
            if (!(Application.Current as App).DisableMiniatures)
            {
                stopwatch = new Stopwatch();

                // The show animation slides RootGrid's margin from (0, 0, -350, 0) to (-15, 0, 0,
                // 0) over 300 ms; the hide animation below runs the same values in reverse.
                showFiltersStoryboard = new Storyboard();
                ThicknessAnimation showAnimation = new ThicknessAnimation();
                showAnimation.BeginTime = TimeSpan.FromSeconds(0);
                Storyboard.SetTargetName(showAnimation, nameof(RootGrid));
                Storyboard.SetTargetProperty(showAnimation, new PropertyPath(MarginProperty));
                showAnimation.From = new Thickness(0, 0, -350, 0);
                showAnimation.To = new Thickness(-15, 0, 0, 0);
                showAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(300));
                showFiltersStoryboard.Children.Add(showAnimation);

                hideFiltersStoryboard = new Storyboard();
                ThicknessAnimation hideAnimation = new ThicknessAnimation();
                hideAnimation.BeginTime = TimeSpan.FromSeconds(0);
                Storyboard.SetTargetName(hideAnimation, nameof(RootGrid));
                Storyboard.SetTargetProperty(hideAnimation, new PropertyPath(MarginProperty));
                hideAnimation.From = new Thickness(-15, 0, 0, 0);
                hideAnimation.To = new Thickness(0, 0, -350, 0);
                hideAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(300));
                hideFiltersStoryboard.Children.Add(hideAnimation);
            }

            AllBrands = new List<ATBrand>();
        }

        public void RegisterForATEcuSelectedEvent(ATEcuSelectedEventHandler handler)
        {
            this.ATEcuSelected += handler;
        }

        public void RemoveEcuSelectedHandler(ATEcuSelectedEventHandler handler)
        {
            this.ATEcuSelected -= handler;
        }

        public static readonly DependencyProperty VehicleTypesProperty =
            DependencyProperty.Register(nameof(VehicleTypes), typeof(ObservableCollection<ATVehicleType>), typeof(EcuSelection));
        public static readonly DependencyProperty BrandsProperty =
            DependencyProperty.Register(nameof(Brands), typeof(ObservableCollection<ATBrand>), typeof(EcuSelection));
        public static readonly DependencyProperty VehicleTypesPanelShownProperty =
            DependencyProperty.Register(nameof(VehicleTypesPanelShown), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty BrandPanelShownProperty =
            DependencyProperty.Register(nameof(BrandPanelShown), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty ModelPanelShownProperty =
            DependencyProperty.Register(nameof(ModelPanelShown), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty EnginePanelShownProperty =
            DependencyProperty.Register(nameof(EnginePanelShown), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty MethodPanelShownProperty =
            DependencyProperty.Register(nameof(MethodPanelShown), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty HasOBDUnlockAndBenchPwdReadProperty =
            DependencyProperty.Register(nameof(HasOBDUnlockAndBenchPwdRead), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty SelectionUsageProperty =
            DependencyProperty.Register(nameof(SelectionUsage), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty AggregatedProtocolsProperty =
            DependencyProperty.Register(nameof(AggregatedProtocols), typeof(ObservableCollection<AggregatedProtocol>), typeof(EcuSelection));
        public static readonly DependencyProperty TypeNameProperty =
            DependencyProperty.Register(nameof(TypeName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty TypeLogoProperty =
            DependencyProperty.Register(nameof(TypeLogo), typeof(DrawingImage), typeof(EcuSelection));
        public static readonly DependencyProperty BrandNameProperty =
            DependencyProperty.Register(nameof(BrandName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty BrandLogoProperty =
            DependencyProperty.Register(nameof(BrandLogo), typeof(BitmapSource), typeof(EcuSelection));
        public static readonly DependencyProperty ModelNameProperty =
            DependencyProperty.Register(nameof(ModelName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty EngineNameProperty =
            DependencyProperty.Register(nameof(EngineName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty MethodNameProperty =
            DependencyProperty.Register(nameof(MethodName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty EcuNameProperty =
            DependencyProperty.Register(nameof(EcuName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty EcuManufacturerNameProperty =
            DependencyProperty.Register(nameof(EcuManufacturerName), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty IsOfflineModeProperty =
            DependencyProperty.Register(nameof(IsOfflineMode), typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty ChooseVBMEMProperty =
            DependencyProperty.Register(nameof(ChooseVBMEM), typeof(string), typeof(EcuSelection));
        public static readonly DependencyProperty AllBrandsProperty =
            DependencyProperty.Register(nameof(AllBrands), typeof(List<ATBrand>), typeof(EcuSelection));
        public static readonly DependencyProperty ForwardWipeTransitionProperty =
            DependencyProperty.Register(nameof(ForwardWipeTransition), typeof(ITransitionWipe), typeof(EcuSelection));
        public static readonly DependencyProperty BackwardWipeTransitionProperty =
            DependencyProperty.Register(nameof(BackwardWipeTransition), typeof(ITransitionWipe), typeof(EcuSelection));

        /// <summary>
        /// Prompt text for the current step; each step and reset sets it from the resources.
        /// </summary>
        public string ChooseVBMEM
        {
            get => (string)GetValue(ChooseVBMEMProperty);
            set => SetValue(ChooseVBMEMProperty, value);
        }

        /// <summary>
        /// Set-only; the value is applied through ATTools.InvokeOnDispatcher with this control's
        /// Dispatcher rather than by a direct SetValue. BackwardWipeTransition works the same way.
        /// </summary>
        public ITransitionWipe ForwardWipeTransition
        {
            set => ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(ForwardWipeTransitionProperty, value));
        }

        public ITransitionWipe BackwardWipeTransition
        {
            set => ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(BackwardWipeTransitionProperty, value));
        }

        // Create a dependency property that can be bound.
        public static readonly DependencyProperty IsAnyFilterDisabledinFilterMenuProperty =
            DependencyProperty.Register(nameof(IsAnyFilterDisabledinFilterMenu),
            typeof(bool), typeof(EcuSelection));
        /// <summary>
        /// True while at least one of the five fuel toggles is off, as counted by EnableFilter.
        /// </summary>
        public bool IsAnyFilterDisabledinFilterMenu
        {
            get => (bool)GetValue(IsAnyFilterDisabledinFilterMenuProperty);
            private set => SetValue(IsAnyFilterDisabledinFilterMenuProperty, value);
        }

        private int enabledFiltersCount = 0;
        private const int rightPaneFiltersCount = 5;

        /// <summary>
        /// Counts switches on minus switches off, and only the five fuel toggle handlers call it.
        /// Example: starting from 0 and all five switched on gives 5, and 5 &lt; 5 is false;
        /// switching one off gives 4, and the property becomes true.
        /// </summary>
        void EnableFilter(bool isOn)
        {
            if (isOn)
            {
                enabledFiltersCount++;
            }
            else
            {
                enabledFiltersCount--;
            }
            IsAnyFilterDisabledinFilterMenu = enabledFiltersCount < rightPaneFiltersCount;
        }

        public static readonly DependencyProperty IsDatalogEnabledProperty =
            DependencyProperty.Register(nameof(IsDatalogEnabled), typeof(bool), typeof(EcuSelection));
        public bool IsDatalogEnabled
        {
            get => (bool)GetValue(IsDatalogEnabledProperty);
            private set => SetValue(IsDatalogEnabledProperty, value);
        }

        public static readonly DependencyProperty IsFilterMenuEnabledProperty =
            DependencyProperty.Register(nameof(IsFilterMenuEnabled), typeof(bool), typeof(EcuSelection));
        public bool IsFilterMenuEnabled
        {
            get => (bool)GetValue(IsFilterMenuEnabledProperty);
            private set => SetValue(IsFilterMenuEnabledProperty, value);
        }

        public bool VehicleTypesPanelShown
        {
            get => (bool)GetValue(VehicleTypesPanelShownProperty);
            private set
            {
                SetValue(VehicleTypesPanelShownProperty, value);
                // The four browse panels each recompute IsFilterMenuEnabled as the OR of the four
                // flags, with the new value in place of the stored one.
                IsFilterMenuEnabled = value || BrandPanelShown || ModelPanelShown || EnginePanelShown;
            }
        }

        public bool BrandPanelShown
        {
            get => (bool)GetValue(BrandPanelShownProperty);
            private set
            {
                SetValue(BrandPanelShownProperty, value);
                IsFilterMenuEnabled = VehicleTypesPanelShown || value || ModelPanelShown || EnginePanelShown;
            }
        }

        public bool ModelPanelShown
        {
            get => (bool)GetValue(ModelPanelShownProperty);
            private set
            {
                SetValue(ModelPanelShownProperty, value);
                IsFilterMenuEnabled = VehicleTypesPanelShown || BrandPanelShown || value || EnginePanelShown;
            }
        }

        public bool EnginePanelShown
        {
            get => (bool)GetValue(EnginePanelShownProperty);
            private set
            {
                SetValue(EnginePanelShownProperty, value);
                IsFilterMenuEnabled = VehicleTypesPanelShown || BrandPanelShown || ModelPanelShown || value;
            }
        }

        /// <summary>
        /// Unlike the other four, this setter makes IsFilterMenuEnabled the inverse of its own
        /// value, discarding what the others computed. Every block in this file that assigns all
        /// five flags assigns this one last, so it decides: false leaves the menu enabled, true
        /// disables it.
        /// </summary>
        public bool MethodPanelShown
        {
            get => (bool)GetValue(MethodPanelShownProperty);
            private set
            {
                SetValue(MethodPanelShownProperty, value);
                IsFilterMenuEnabled = !value;
            }
        }

        private MwProxy middleWareProxy;
        public MwProxy MiddleWareProxy
        {
            get => middleWareProxy;
            private set => middleWareProxy = value;
        }

        public ObservableCollection<ATVehicleType> VehicleTypes
        {
            get => (ObservableCollection<ATVehicleType>)GetValue(VehicleTypesProperty);
            private set => SetValue(VehicleTypesProperty, value);
        }

        public ObservableCollection<ATBrand> Brands
        {
            get => (ObservableCollection<ATBrand>)GetValue(BrandsProperty);
            private set => SetValue(BrandsProperty, value);
        }

        public List<ATBrand> AllBrands
        {
            get => (List<ATBrand>)GetValue(AllBrandsProperty);
            private set => SetValue(AllBrandsProperty, value);
        }

        /// <summary>
        /// Models and Methods are fixed instances that the steps clear and refill, so their
        /// bindings never need to be re-pointed.
        /// </summary>
        public ObservableCollection<ATModel> Models { get => models; }

        public ObservableCollection<AggregatedProtocol> AggregatedProtocols
        {
            get => (ObservableCollection<AggregatedProtocol>)GetValue(AggregatedProtocolsProperty);
            private set => SetValue(AggregatedProtocolsProperty, value);
        }

        public ObservableCollection<ATMethod> Methods { get => methods; }

        public ObservableCollection<FavoriteBrandSlot> FavoriteBrandSlots => favoriteBrandSlots;

        // The four method filters that MainWindow switches back on when it returns to the selection.
        internal ToggleButton FilterCheckBox1 => ObdToggle;
        internal ToggleButton FilterCheckBox2 => BenchToggle;
        internal ToggleButton FilterCheckBox3 => BootToggle;
        internal ToggleButton FilterCheckBox4 => DatalogsToggle;

        /// <summary>
        /// Counts methods of the selected engine whose Picto is OBDPicto or BelPicto and returns
        /// true only for exactly two. Example: one of each gives 2 and true; a third match gives 3
        /// and false.
        /// </summary>
        private bool HasOBDUnlock()
        {
            int enginesListForOBDSelectionCount = 0;
            foreach (var method in Methods)
            {
                if (method.Picto.Equals("OBDPicto") || method.Picto.Equals("BelPicto"))
                {
                    enginesListForOBDSelectionCount++;
                }
            }
            return enginesListForOBDSelectionCount == 2;
        }

        public bool HasOBDUnlockAndBenchPwdRead
        {
            get => (bool)GetValue(HasOBDUnlockAndBenchPwdReadProperty);
            private set => SetValue(HasOBDUnlockAndBenchPwdReadProperty, value);
        }

        public string SelectionUsage
        {
            get => (string)GetValue(SelectionUsageProperty);
            set => SetValue(SelectionUsageProperty, value);
        }

        public string TypeName
        {
            get => (string)GetValue(TypeNameProperty);
            set => SetValue(TypeNameProperty, value);
        }

        public DrawingImage TypeLogo
        {
            get => (DrawingImage)GetValue(TypeLogoProperty);
            set => SetValue(TypeLogoProperty, value);
        }

        public string BrandName
        {
            get => (string)GetValue(BrandNameProperty);
            set => SetValue(BrandNameProperty, value);
        }

        public BitmapSource BrandLogo
        {
            get => (BitmapSource)GetValue(BrandLogoProperty);
            set => SetValue(BrandLogoProperty, value);
        }

        public string ModelName
        {
            get => (string)GetValue(ModelNameProperty);
            set => SetValue(ModelNameProperty, value);
        }

        public string EngineName
        {
            get => (string)GetValue(EngineNameProperty);
            set => SetValue(EngineNameProperty, value);
        }

        public string MethodName
        {
            get => (string)GetValue(MethodNameProperty);
            set => SetValue(MethodNameProperty, value);
        }

        public string EcuName
        {
            get => (string)GetValue(EcuNameProperty);
            set => SetValue(EcuNameProperty, value);
        }

        public string EcuManufacturerName
        {
            get => (string)GetValue(EcuManufacturerNameProperty);
            set => SetValue(EcuManufacturerNameProperty, value);
        }

        public bool IsOfflineMode
        {
            get => (bool)GetValue(IsOfflineModeProperty);
            set => SetValue(IsOfflineModeProperty, value);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Makes sure one controller-unit token is present so IsItemVisibleInFilter does not ignore
        /// ECU/TCU. With neither present it adds TCU when TcuToggle exists and is checked, ECU
        /// otherwise; with either already there nothing changes.
        /// </summary>
        private void EnsureControllerUnitFilter()
        {
            if (!list_filters.Contains(TcuFilter) && !list_filters.Contains(EcuFilter))
            {
                string controllerUnitFilter = EcuFilter;
                if (TcuToggle != null && TcuToggle.IsChecked.GetValueOrDefault())
                {
                    controllerUnitFilter = TcuFilter;
                }
                list_filters.Add(controllerUnitFilter);
            }
        }

        /// <summary>
        /// Runs on every show and hide. Clearing is_mouse_over means a mouse-up right after the
        /// change confirms nothing until the pointer enters an item again.
        /// </summary>
        private void EcuSelection_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            is_mouse_over = false;
            bool wasVisible = (bool)e.OldValue;
            bool isVisible = (bool)e.NewValue;
            // On the first step the breadcrumbs and prompt are cleared and the vehicle type list
            // focused, whether the control is being shown or hidden.
            if (Transitioner.SelectedIndex == 0)
            {
                TypeName = null;
                TypeLogo = null;
                BrandName = null;
                BrandLogo = null;
                ModelName = null;
                EngineName = null;
                EcuManufacturerName = null;
                EcuName = null;
                ChooseVBMEM = Properties.Resources.SelectVehicleType;
                VehicleTypeList.Focus();
            }
            else if (Transitioner.SelectedIndex == 4 && MethodList.SelectedItem != null)
            {
                // On the method step with a method selected, showing the control puts keyboard
                // focus back on that method's item.
                if (isVisible)
                {
                    ListBoxItem selectedListBoxItem = MethodList.ItemContainerGenerator.ContainerFromIndex(MethodList.SelectedIndex) as ListBoxItem;
                    selectedListBoxItem?.Focus();
                    Keyboard.Focus(selectedListBoxItem);
                }
                else if (wasVisible && !whiteWindow.QuickSearchBar.IsQuickSearch)
                {
                    // Hidden while no quick search is running: the quick search is reset and
                    // isVisible is forced to true, so the block below is skipped and the five
                    // completion flags are kept.
                    whiteWindow.QuickSearchBar.ResetQuickSearch();
                    isVisible = true;
                }
            }

            // Any other hide drops every completion flag, so selection changes raised while hidden
            // cannot advance a step.
            if (!isVisible)
            {
                whiteWindow.VehicleTypeSelectionCompleted = false;
                whiteWindow.BrandSelectionCompleted = false;
                whiteWindow.ModelSelectionCompleted = false;
                whiteWindow.EngineSelectionCompleted = false;
                whiteWindow.MethodSelectionCompleted = false;
                blockSelectionEvent = false;
                return;
            }

            // Reached on a show and after the forced-visible case above.
            EnsureControllerUnitFilter();
        }

        /// <summary>
        /// Moves the Transitioner's own command bindings into cbArrowKeyStore and removes them, so
        /// they are present only while a handler re-adds them around its own work and clears them
        /// afterwards.
        /// </summary>
        private void EcuSelection_Loaded(object sender, RoutedEventArgs e)
        {
            Transitioner.CommandBindings.CopyTo(cbArrowKeyStore, 0);
            Transitioner.CommandBindings.Clear();
        }

        /// <summary>
        /// Indexes, for every catalogue level, which (unit, method, fuel) capabilities lie beneath
        /// each item: one ATFilterCapability per method of each protocol goes into the lists for
        /// its vehicle type, brand, model, engine/ECU/MCU triple and method id. Entries are only
        /// ever added, and duplicates are skipped through List.Contains, which uses
        /// ATFilterCapability's equality.
        /// </summary>
        private void UpdateFilters()
        {
            foreach (AggregatedProtocol aggregatedProtocol in AggregatedProtocolsList)
            {
                foreach (ATMethod method in aggregatedProtocol.Methods)
                {
                    // Unit from the protocol's ECU (TCU or ECU token), method and fuel by name;
                    // how these strings become the ECUType, MethodType and FuelType compared later
                    // is decided inside ATFilterCapability.
                    ATFilterCapability filter = new ATFilterCapability(aggregatedProtocol.Ecu.IsTCU ? TcuFilter : EcuFilter, method.Name, aggregatedProtocol.Engine.FuelName);
                    // A throwaway ATVehicleType built only for its Index, the same key
                    // IsItemVisibleInFilter reads from list items.
                    ATVehicleType atVehicleType = new ATVehicleType() { Type = aggregatedProtocol.Brand.VehicleType };
                    if (!filterByVehicType.ContainsKey(atVehicleType.Index))
                    {
                        filterByVehicType.Add(atVehicleType.Index, new List<ATFilterCapability>());
                        filterByVehicType[atVehicleType.Index].Add(filter);
                    }
                    else if (!filterByVehicType[atVehicleType.Index].Contains(filter))
                    {
                        filterByVehicType[atVehicleType.Index].Add(filter);
                    }

                    if (!filterByBrand.ContainsKey(aggregatedProtocol.Brand.Id))
                    {
                        filterByBrand.Add(aggregatedProtocol.Brand.Id, new List<ATFilterCapability>());
                        filterByBrand[aggregatedProtocol.Brand.Id].Add(filter);
                    }
                    else if (!filterByBrand[aggregatedProtocol.Brand.Id].Contains(filter))
                    {
                        filterByBrand[aggregatedProtocol.Brand.Id].Add(filter);
                    }

                    if (!filterByModel.ContainsKey(aggregatedProtocol.Model.Id))
                    {
                        filterByModel.Add(aggregatedProtocol.Model.Id, new List<ATFilterCapability>());
                        filterByModel[aggregatedProtocol.Model.Id].Add(filter);
                    }
                    else if (!filterByModel[aggregatedProtocol.Model.Id].Contains(filter))
                    {
                        filterByModel[aggregatedProtocol.Model.Id].Add(filter);
                    }

                    // A protocol without an MCU is keyed with an empty string, matching the
                    // tmp.Mcu ?? string.Empty lookup in IsItemVisibleInFilter; the two must be
                    // built the same way or the dictionary lookup there throws for such engines.
                    string mcuName = null;
                    if (aggregatedProtocol.Mcu != null)
                    {
                        mcuName = aggregatedProtocol.Mcu;
                    }
                    else
                    {
                        mcuName = string.Empty;
                    }

                    // The same engine and ECU with and without an MCU get separate entries, for
                    // example (12, 7, "") apart from (12, 7, mcu name).
                    var ecuEngineMcuKey = Tuple.Create(aggregatedProtocol.Engine.Id, aggregatedProtocol.Ecu.Id, mcuName);
                    if (!filterByEngine.ContainsKey(ecuEngineMcuKey))
                    {
                        filterByEngine.Add(ecuEngineMcuKey, new List<ATFilterCapability>());
                        filterByEngine[ecuEngineMcuKey].Add(filter);
                    }
                    else if (!filterByEngine[ecuEngineMcuKey].Contains(filter))
                    {
                        filterByEngine[ecuEngineMcuKey].Add(filter);
                    }

                    if (!filterByMethod.ContainsKey(method.Id))
                    {
                        filterByMethod.Add(method.Id, new List<ATFilterCapability>());
                        filterByMethod[method.Id].Add(filter);
                    }
                    else if (!filterByMethod[method.Id].Contains(filter))
                    {
                        filterByMethod[method.Id].Add(filter);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for MwProxy.EcuListUpdated: a disconnected update is ignored; a connected one
        /// loads the list and returns the Transitioner to the vehicle type step.
        /// </summary>
        private void WhiteFrame_ATEcuSelected(bool isConnected, ATEcuList ecuList)
        {
            if (isConnected)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Connected update filters");
                }
                ShowPreviousEcuList(ecuList);
                Transitioner.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Loads a catalogue: keeps its flattened protocol list, indexes capabilities through
        /// UpdateFilters and refills the vehicle type list, leaving Brands empty until a type is
        /// chosen. A null list changes nothing.
        /// </summary>
        internal void ShowPreviousEcuList(ATEcuList ecuList)
        {
            if (ecuList == null)
            {
                return;
            }

            AggregatedProtocolsList = ecuList.AggregatedProtocolsList;

            // Check if any protocol is selectable
            bool hasSelectableProtocol = false;
            // Looks for any method marked selectable; the break leaves only the inner loop, so the
            // outer loop goes through the remaining protocols while the flag stays true.
            foreach (var protocols1 in AggregatedProtocolsList)
            {
                foreach (var protocols2 in protocols1.Methods)
                {
                    if (protocols2.IsSelectable)
                    {
                        hasSelectableProtocol = true;
                        break;
                    }
                }
            }

            // If no selectable protocol is found
            if (!hasSelectableProtocol && !IsOfflineMode)
            {
                // Telemetry if any
                MiddleWareProxy.SendTelemetry(string.Format("No ECU found [MachineName:{0}]", whiteWindow.DeviceId), null, true);

                // Warn user that he can ask for a quota
                ATMessageBox.Show(whiteWindow.Dispatcher, String.Format(Properties.Resources.EcuListNoSelectableProtocol, Environment.NewLine), Properties.Resources.EcuListError);

                // Open credit site
                Process.Start("https://forms.example/quota-request");

                // Close application
                Application.Current.Shutdown();
            }

            // Must run before the lists are refilled: once a view has IsItemVisibleInFilter as its
            // filter, each item added to the bound collection is checked against these
            // dictionaries by key.
            UpdateFilters();
            VehicleTypes.Clear();
            Brands.Clear();

            // Brands from the list are appended to AllBrands without clearing it first.
            foreach (var kvp in ecuList.Brands)
            {
                AllBrands.Add(kvp.Value);
            }
            // One entry per vehicle type the list contains; brands are filled later by the vehicle
            // type step.
            foreach (var vehicleType in ecuList.ContainedVehicleTypes)
            {
                VehicleTypes.Add(new ATVehicleType() { Type = vehicleType });
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Loaded {0} brands", Brands.Count);
            }
        }

        #region VEHICLE TYPES

        /// <summary>
        /// Step 1. WPF raises it on every selection change, and click, Enter and preselection call
        /// it directly with a null argument. Past the gate it lists the brands of the chosen type,
        /// shows the brand panel and moves the Transitioner to index 1. The brand, model and engine
        /// handlers follow the same shape.
        /// </summary>
        private void listBoxVehicleType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Brands is emptied on every call, even when the gate below stops the step, so moving
            // through the types with the arrows leaves the brand list empty.
            Brands.Clear();
            ListBox listBox = sender as ListBox;
            listBox.UpdateLayout();
            // Index fallback: with nothing selected the first enabled realized item is used, then
            // item 0 when the list has items; an empty list keeps -1.
            int selectedIndex = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                selectedIndex = getFirstEnabledItem(listBox);
            }
            if (selectedIndex == -1 && listBox.Items.Count > 0)
            {
                selectedIndex = 0;
            }
            listBox.UpdateLayout();
            // UpdateLayout above lets ContainerFromIndex find a generated container; for -1 or an
            // item without a container this is null, and the bound item itself is used below.
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem;
            if (listBoxItem == null && listBox.SelectedItem is ListBoxItem)
            {
                listBoxItem = listBox.SelectedItem as ListBoxItem;
            }
            // Gate: only a confirmed selection (completion flag set) that is not an arrow or
            // type-ahead move (blockSelectionEvent clear) advances.
            if (whiteWindow.VehicleTypeSelectionCompleted && blockSelectionEvent == false)
            {
                EnsureControllerUnitFilter();

                ATVehicleType selectedAtVehicleType = null;

                // The chosen type comes from the container's DataContext, else from SelectedItem;
                // with neither, the call ends without advancing.
                if (listBoxItem != null)
                {
                    selectedAtVehicleType = listBoxItem.DataContext as ATVehicleType;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    selectedAtVehicleType = listBox.SelectedItem as ATVehicleType;
                }
                else
                {
                    return;
                }

                // Writes the fallback index back so the list shows the item actually used.
                listBox.SelectedIndex = selectedIndex;
                blockSelectionEvent = false;
                TypeName = selectedAtVehicleType.ToString();
                TypeLogo = (DrawingImage)logoConverter.Convert(selectedAtVehicleType.TypeAsString, null, null, CultureInfo.InvariantCulture);
                logger.Info("Vehicle type selected '{0}'", selectedAtVehicleType.ToString());

                // Brands of the chosen type are gathered from the flattened protocols, each brand
                // once; VehicleType is compared through ToString on both sides.
                foreach (var anAggregatedProtocol in AggregatedProtocolsList)
                {
                    if (anAggregatedProtocol.Brand.VehicleType.ToString().Equals(selectedAtVehicleType.Type.ToString()) && !Brands.Contains(anAggregatedProtocol.Brand))
                    {
                        Brands.Add(anAggregatedProtocol.Brand);
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Loaded {0} brands", Brands.Count);
                }

                ChooseVBMEM = Properties.Resources.SelectBrand;

                VehicleTypesPanelShown = false;
                BrandPanelShown = true;
                ModelPanelShown = false;
                EnginePanelShown = false;
                MethodPanelShown = false;

                // GenerateFilters reads the panel flags, so it has to follow them to filter the
                // brand view rather than the previous one.
                GenerateFilters();

                is_mouse_over = false;
                // The Transitioner is advanced through its command, then its SelectedIndex is set
                // to 1, the brand step.
                Transitioner.MoveNextCommand.Execute(null, Transitioner);
                Transitioner.SelectedIndex = 1;
            }
        }
        #endregion

        #region BRANDS

        /// <summary>
        /// Step 2, gated on BrandSelectionCompleted: lists the models of the chosen brand, shows
        /// the model panel and moves to index 2. RegisterBrandUsage checks ModelPanelShown
        /// afterwards, so a brand use is counted only when this call got past the gate.
        /// </summary>
        private void listBoxBrands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Models.Clear();
            ListBox listBox = sender as ListBox;
            listBox.UpdateLayout();
            int selectedIndex = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                selectedIndex = getFirstEnabledItem(listBox);
            }
            if (selectedIndex == -1 && listBox.Items.Count > 0)
            {
                selectedIndex = 0;
            }
            listBox.UpdateLayout();
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem;
            if (listBoxItem == null && listBox.SelectedItem is ListBoxItem)
            {
                listBoxItem = listBox.SelectedItem as ListBoxItem;
            }
            if (whiteWindow.BrandSelectionCompleted && blockSelectionEvent == false)
            {
                EnsureControllerUnitFilter();

                ATBrand selectedBrand = null;
                if (listBoxItem != null)
                {
                    selectedBrand = listBoxItem.DataContext as ATBrand;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    selectedBrand = listBox.SelectedItem as ATBrand;
                }
                else
                {
                    return;
                }
                listBox.SelectedIndex = selectedIndex;
                blockSelectionEvent = false;
                BrandName = selectedBrand.Name;
                BrandLogo = selectedBrand.Logo;
                logger.Info("Brand selected '{0}'", selectedBrand.Name);

                foreach (var anAggregatedProtocol in AggregatedProtocolsList)
                {
                    // Models are matched by brand Id and added once each, in protocol order.
                    if (anAggregatedProtocol.Brand.Id == selectedBrand.Id && !Models.Contains(anAggregatedProtocol.Model))
                    {
                        Models.Add(anAggregatedProtocol.Model);
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Loaded {0} models", Models.Count);
                }

                ChooseVBMEM = Properties.Resources.SelectModel;

                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = true;
                EnginePanelShown = false;
                MethodPanelShown = false;

                GenerateFilters();

                is_mouse_over = false;
                Transitioner.MoveNextCommand.Execute(null, Transitioner);
                Transitioner.SelectedIndex = 2;
            }
        }

        #endregion

        #region MODELS

        /// <summary>
        /// Step 3: the chosen model's protocols, one per engine/ECU/MCU combination, become
        /// AggregatedProtocols, the engine panel is shown and the Transitioner moves to index 3.
        /// </summary>
        private void listBoxModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AggregatedProtocols is emptied on every call, even when the gate stops the step.
            AggregatedProtocols.Clear();
            ListBox listBox = sender as ListBox;
            listBox.UpdateLayout();
            int selectedIndex = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                selectedIndex = getFirstEnabledItem(listBox);
            }
            if (selectedIndex == -1 && listBox.Items.Count > 0)
            {
                selectedIndex = 0;
            }
            listBox.UpdateLayout();
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem;
            // Besides the brand and model flags, the index must differ from
            // previousSelectedItemIndex; the field is set right away and reset to -1 when the step
            // is done, so the engine list starts with no remembered index.
            if (previousSelectedItemIndex != selectedIndex && whiteWindow.BrandSelectionCompleted && whiteWindow.ModelSelectionCompleted && blockSelectionEvent == false)
            {
                previousSelectedItemIndex = selectedIndex;

                ATModel selectedModel = null;

                if (listBoxItem != null)
                {
                    selectedModel = listBoxItem.DataContext as ATModel;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    selectedModel = listBox.SelectedItem as ATModel;
                }
                else
                {
                    return;
                }
                blockSelectionEvent = false;
                // Writing SelectedIndex can raise SelectionChanged again at once;
                // previousSelectedItemIndex already equals selectedIndex, so that nested call
                // stops at the gate.
                listBox.SelectedIndex = selectedIndex;
                ModelName = selectedModel.Fullname;
                logger.Info("Model selected {0} Model Id {1}", selectedModel.Fullname, selectedModel.Id);
                foreach (var anAggregatedProtocol in AggregatedProtocolsList)
                {
                    if (anAggregatedProtocol.Model.Id == selectedModel.Id)
                    {
                        // Sorts the shared protocol's Methods in place by SortingWeight, so the
                        // engine step later lists them in that order. Example: weights 30, 10, 20
                        // become 10, 20, 30.
                        anAggregatedProtocol.Methods.Sort((ATMethod x, ATMethod y) => x.SortingWeight.CompareTo(y.SortingWeight));
                        AggregatedProtocols.Add(anAggregatedProtocol);
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Loaded {0} engines Fuel", AggregatedProtocols.Count);
                }

                ChooseVBMEM = Properties.Resources.SelectEcu;

                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = false;
                EnginePanelShown = true;
                MethodPanelShown = false;

                GenerateFilters();

                is_mouse_over = false;
                Transitioner.MoveNextCommand.Execute(null, Transitioner);
                Transitioner.SelectedIndex = 3;
                // Cleared so the engine list's first selection is not compared with this model's
                // index.
                previousSelectedItemIndex = -1;

                // Decoded vehicles are kept from an earlier lookup and are cleared only by
                // ResetVehicleSelection. Each model chosen afterwards gets its engine list narrowed
                // by them.
                if (repeatedFieldDecodedVehicles != null)
                {
                    FilterAggregatedProtocols(repeatedFieldDecodedVehicles);
                }
            }
        }

        #endregion

        #region ECU MODELS

        // Helper: null if empty, normalized if all same (case-insensitive), null if mixed
        private static string GetUniformOrNull(RepeatedField<DecodedVehicle> vehicles, Func<DecodedVehicle, string> selector)
        {
            // Trimmed values are compared ignoring case and the first one's spelling is returned:
            // [" Car", "CAR"] gives "Car", ["Car", "Truck"] gives null, and one empty or missing
            // value anywhere gives null. An empty collection never enters the loop and also gives
            // null.
            string uniform = null;
            foreach (var v in vehicles)
            {
                string value = selector(v)?.Trim();
                if (string.IsNullOrEmpty(value)) return null; // null/empty = ignore
                if (uniform == null) uniform = value;
                else if (!uniform.Equals(value, StringComparison.OrdinalIgnoreCase)) return null; // mixed = ignore
            }
            return uniform;
        }

        /// <summary>
        /// Distinct trimmed non-empty values in first-seen order, ignoring case: [" Golf", "golf",
        /// null, "Polo"] gives ["Golf", "Polo"]. Unlike GetUniformOrNull, missing values are
        /// skipped instead of spoiling the result.
        /// </summary>
        private static List<string> GetUniqueVehicleValues(RepeatedField<DecodedVehicle> vehicles, Func<DecodedVehicle, string> selector) =>
            vehicles.Select(v => selector(v)?.Trim())
                    .Where(value => !string.IsNullOrEmpty(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

        /// <summary>
        /// Narrows a step's list when the decoded vehicles name at least two distinct values for
        /// it; with fewer the list stays whole. Items are kept in the order of the values, each
        /// once. Example: values [A, C] over items [A, B, C] leave [A, C]; when nothing matches the
        /// list is left untouched rather than emptied.
        /// </summary>
        private static void FilterItemsByVehicleValues<T>(ObservableCollection<T> items, RepeatedField<DecodedVehicle> vehicles, Func<DecodedVehicle, string> vehicleSelector, Func<T, string> itemSelector, string label)
        {
            List<string> values = GetUniqueVehicleValues(vehicles, vehicleSelector);
            if (values.Count < 2)
            {
                logger.Info("Not enough distinct {0} values to filter", label);
                return;
            }

            List<T> matchingItems = values.SelectMany(value => items.Where(item => itemSelector(item).Equals(value, StringComparison.OrdinalIgnoreCase)))
                                          .Distinct()
                                          .ToList();
            if (matchingItems.Count > 0)
            {
                ReplaceItems(items, matchingItems);
            }

            logger.Info("Filtered {0} using {1}: {2} match(es)", label, string.Join(", ", values), matchingItems.Count);
        }

        /// <summary>
        /// Returns the only matching item; zero or several matches both give null, so an ambiguous
        /// name is treated like an unknown one.
        /// </summary>
        private static T GetSingleOrDefault<T>(IEnumerable<T> items, Func<T, bool> predicate) where T : class
        {
            List<T> matchingItems = items.Where(predicate).ToList();
            if (matchingItems.Count != 1)
            {
                return default(T);
            }
            return matchingItems[0];
        }

        /// <summary>
        /// Clears and refills the same collection instance, so anything bound to it keeps working
        /// and sees one notification per change.
        /// </summary>
        private static void ReplaceItems<T>(ObservableCollection<T> items, IEnumerable<T> newItems)
        {
            items.Clear();
            foreach (T item in newItems)
            {
                items.Add(item);
            }
        }

        /// <summary>
        /// Selects an item as if the user confirmed it. SelectedItem is set before markCompleted,
        /// so the SelectionChanged WPF raises for it sees the step's flag as it was; the step then
        /// runs once through selectionChanged with the flag set and blockSelectionEvent clear.
        /// </summary>
        private void ApplyAndSelect(ListBox listBox, object item, Action markCompleted, Action selectionChanged)
        {
            listBox.SelectedItem = item;
            blockSelectionEvent = false;
            markCompleted();
            selectionChanged();
        }

        /// <summary>
        /// Narrows the engine step to protocols whose engine name and ECU name appear among the
        /// decoded vehicles' values and that the filter toggles let through. A kind of name that no
        /// vehicle provides does not restrict. No match leaves the list as it is, several replace
        /// it, and exactly one is selected as if clicked.
        /// </summary>
        private void FilterAggregatedProtocols(RepeatedField<DecodedVehicle> repeatedField)
        {
            List<string> engineNames = GetUniqueVehicleValues(repeatedField, v => v.Engine?.Name);
            List<string> ecuNames = GetUniqueVehicleValues(repeatedField, v => v.Ecu?.Name);

            if (engineNames.Count == 0 && ecuNames.Count == 0)
            {
                return;
            }

            // Example: engineNames [A] and ecuNames empty keep every visible protocol whose engine
            // is named A, whatever its ECU; a protocol with a null Engine is dropped whenever
            // engineNames is not empty.
            List<AggregatedProtocol> filteredList = AggregatedProtocols
                                                    .Where(item => engineNames.Count == 0 || (item.Engine != null && engineNames.Any(name => name.Equals(item.Engine.Name, StringComparison.OrdinalIgnoreCase))))
                                                    .Where(item => ecuNames.Count == 0 || (item.Ecu != null && ecuNames.Any(name => name.Equals(item.Ecu.Name, StringComparison.OrdinalIgnoreCase))))
                                                    .Where(IsItemVisibleInFilter)
                                                    .ToList();

            string filteredLabels = string.Join(", ", engineNames.Concat(ecuNames));

            if (filteredList.Count == 0)
            {
                logger.Info("Unable to find your ECU in Britetec database using filters {0}", filteredLabels);
                return;
            }

            // Several matches: the list is narrowed and the choice left to the user.
            if (filteredList.Count > 1)
            {
                ReplaceItems(AggregatedProtocols, filteredList);

                logger.Info("Found {0} matched engines in Britetec database using filters {1}", filteredList.Count, filteredLabels);
                return;
            }

            logger.Info("Found matched engine in Britetec database using filters {0}", filteredLabels);
            // The single match goes through ApplyAndSelect with the engine flag, so the engine
            // handler runs and the method step opens.
            ApplyAndSelect(EngineList, filteredList[0],
                           () => whiteWindow.EngineSelectionCompleted = true,
                           () => listBoxEcus_SelectionChanged(EngineList, null));
        }

        /// <summary>
        /// Models named modelName (ignoring case), narrowed to those whose Version equals version
        /// when one is given. Example: name A with version V2 over A/V1, A/V2 and A without version
        /// gives only A/V2; with V3 nothing matches and all three A models are returned.
        /// </summary>
        private static List<ATModel> GetModelsFilteredBy(IEnumerable<ATModel> models, string modelName, string version)
        {
            var modelsFilteredByName = models.Where(item => item.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (string.IsNullOrEmpty(version))
            {
                return modelsFilteredByName;
            }

            var filteredModels = modelsFilteredByName.Where(item => item.HasVersion && item.Version.Equals(version, StringComparison.OrdinalIgnoreCase)).ToList();

            // If no model retrieved, then fallback to modelName only based list
            return (filteredModels.Count > 0) ? filteredModels : modelsFilteredByName;
        }
        #endregion

        #region ECUS

        /// <summary>
        /// Step 4: the chosen protocol's engine and ECU fill the breadcrumb, its methods, already
        /// ordered by weight in the model step, fill Methods, the method panel is shown and the
        /// Transitioner moves to index 4.
        /// </summary>
        private void listBoxEcus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The host's right drawer is closed on every call, before anything else.
            DrawerHost.IsRightDrawerOpen = false;
            Methods.Clear();
            ListBox listBox = sender as ListBox;
            listBox.UpdateLayout();
            int selectedIndex = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                selectedIndex = getFirstEnabledItem(listBox);
            }
            if (selectedIndex == -1 && listBox.Items.Count > 0)
            {
                selectedIndex = 0;
            }
            listBox.UpdateLayout();
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem;
            // Gate needs the brand, model and engine flags and a new index; the vehicle type flag
            // is not checked.
            if (previousSelectedItemIndex != selectedIndex && whiteWindow.BrandSelectionCompleted && whiteWindow.ModelSelectionCompleted && whiteWindow.EngineSelectionCompleted && blockSelectionEvent == false)
            {
                previousSelectedItemIndex = selectedIndex;
                AggregatedProtocol selectedAggregatedProtocol = null;

                if (listBoxItem != null)
                {
                    selectedAggregatedProtocol = listBoxItem.DataContext as AggregatedProtocol;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    selectedAggregatedProtocol = listBox.SelectedItem as AggregatedProtocol;
                }
                else
                {
                    return;
                }
                blockSelectionEvent = false;
                listBox.SelectedIndex = selectedIndex;
                logger.Info("Engine selected '{0}' '{1}' with ECU '{2}'({3})", selectedAggregatedProtocol.Engine.FuelName.ToLower(CultureInfo.InvariantCulture), selectedAggregatedProtocol.Engine.Fullname, selectedAggregatedProtocol.Ecu.Name, selectedAggregatedProtocol.Mcu);
                EcuName = selectedAggregatedProtocol.Ecu.Name;
                EcuManufacturerName = selectedAggregatedProtocol.Ecu.ManufacturerName;
                EngineName = selectedAggregatedProtocol.Engine.Fullname;
                foreach (var method in selectedAggregatedProtocol.Methods)
                {
                    Methods.Add(method);
                }
                // Recomputed from the freshly filled Methods, so it reflects the engine just
                // chosen.
                HasOBDUnlockAndBenchPwdRead = HasOBDUnlock();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Loaded {0} methods", Methods.Count);
                }

                ChooseVBMEM = Properties.Resources.Operations;

                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = false;
                EnginePanelShown = false;
                MethodPanelShown = true;

                GenerateFilters();

                is_mouse_over = false;
                Transitioner.MoveNextCommand.Execute(null, Transitioner);
                Transitioner.SelectedIndex = 4;
                previousSelectedItemIndex = -1;
            }
        }
        #endregion

        #region METHODS

        /// <summary>
        /// Final step: turns the confirmed method into the selected engine's ATProtocol and raises
        /// ATEcuSelected. It does not move the Transitioner forward.
        /// </summary>
        private void listBoxMethods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            listBox.UpdateLayout();
            int selectedIndex = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                selectedIndex = getFirstEnabledItem(listBox);
            }
            if (selectedIndex == -1 && listBox.Items.Count > 0)
            {
                selectedIndex = 0;
            }
            listBox.UpdateLayout();
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem;
            // The selection is handed on only when someone has subscribed through
            // RegisterForATEcuSelectedEvent, every earlier step is complete, and the tool is not in
            // offline mode.
            if (ATEcuSelected != null && previousSelectedItemIndex != selectedIndex && whiteWindow.BrandSelectionCompleted && whiteWindow.ModelSelectionCompleted && whiteWindow.EngineSelectionCompleted && whiteWindow.MethodSelectionCompleted && blockSelectionEvent == false && IsOfflineMode == false)
            {
                previousSelectedItemIndex = selectedIndex;
                ATMethod selectedMethod = null;
                if (listBoxItem != null)
                {
                    selectedMethod = listBoxItem.DataContext as ATMethod;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    selectedMethod = listBox.SelectedItem as ATMethod;
                }
                else
                {
                    return;
                }

                blockSelectionEvent = false;
                listBox.SelectedIndex = selectedIndex;
                logger.Info("Method selected '{0}' '{1}'", selectedMethod.Name, selectedMethod.Subtitle);

                // All panel flags go false; MethodPanelShown is set last, so IsFilterMenuEnabled
                // ends true.
                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = false;
                EnginePanelShown = false;
                MethodPanelShown = false;

                // Every completion flag is set, so the whole selection stays marked complete after
                // the event.
                whiteWindow.VehicleTypeSelectionCompleted = true;
                whiteWindow.BrandSelectionCompleted = true;
                whiteWindow.ModelSelectionCompleted = true;
                whiteWindow.EngineSelectionCompleted = true;
                whiteWindow.MethodSelectionCompleted = true;
                is_mouse_over = false;
                // The Transitioner stays on the method step.
                Transitioner.SelectedIndex = 4;
                previousSelectedItemIndex = -1;

                ATProtocol atProtocol = null;
                // Picks the selected engine's protocol whose method matches on both Id and Name;
                // if none does, atProtocol stays null and the event carries null.
                // EngineList.SelectedItem is cast here, so an engine must be selected, which the
                // engine step ensures.
                foreach (ATProtocol itProtocol in (EngineList.SelectedItem as AggregatedProtocol).Protocols)
                {
                    if ((itProtocol.Method.Id == selectedMethod.Id) &&
                        (itProtocol.Method.Name == selectedMethod.Name))
                    {
                        atProtocol = itProtocol;
                        break;
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("listBoxAggregatedEcus.SelectedIndex = " + listBox.SelectedIndex);
                    logger.Debug("ListBoxVehicleTypes.SelectedItem = " + (listBox.SelectedItem as ATMethod).Name + " " + (listBox.SelectedItem as ATMethod).Subtitle);
                }

                // The gate already checked ATEcuSelected for subscribers, so the delegate is
                // invoked directly.
                ATEcuSelected(atProtocol, SelectionUsage, whiteWindow.QuickSearchBar.LatestQuery);
            }
        }
        #endregion

        /// <summary>
        /// Returns to the method step with the engine kept; ResetMethodTransition clears the method
        /// flag and the engine and ECU breadcrumb.
        /// </summary>
        public void ShowMethodPanel()
        {
            Transitioner.SelectedIndex = 4;
            ResetMethodTransition();
        }

        /// <summary>
        /// Full reset to the first step: forgets the decoded vehicles, clears every completion flag
        /// and breadcrumb, shows the vehicle type panel, sets the Transitioner straight to 0 and
        /// clears all five list selections.
        /// </summary>
        public void ResetVehicleSelection()
        {
            repeatedFieldDecodedVehicles = null;
            whiteWindow.MethodSelectionCompleted = false;
            whiteWindow.EngineSelectionCompleted = false;
            whiteWindow.ModelSelectionCompleted = false;
            whiteWindow.BrandSelectionCompleted = false;
            whiteWindow.VehicleTypeSelectionCompleted = false;
            ChooseVBMEM = Properties.Resources.SelectVehicleType;
            EngineName = null;
            EcuManufacturerName = null;
            EcuName = null;
            ModelName = null;
            BrandName = null;
            BrandLogo = null;
            TypeName = null;
            TypeLogo = null;
            VehicleTypesPanelShown = true;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = false;
            Transitioner.SelectedIndex = 0;
            // Selections are cleared after the flags, so the SelectionChanged each of these raises
            // stops at its gate.
            VehicleTypeList.SelectedItem = null;
            BrandList.SelectedItem = null;
            ModelList.SelectedItem = null;
            EngineList.SelectedItem = null;
            MethodList.SelectedItem = null;
            // Refilters the vehicle type view, the only panel now shown.
            GenerateFilters();
        }

        /// <summary>
        /// Back to the brand step: the vehicle type and its breadcrumb stay, every later flag and
        /// breadcrumb is cleared. It does not move the Transitioner; BackClick does that.
        /// </summary>
        private void ResetBrandTransition()
        {
            whiteWindow.MethodSelectionCompleted = false;
            whiteWindow.EngineSelectionCompleted = false;
            whiteWindow.ModelSelectionCompleted = false;
            whiteWindow.BrandSelectionCompleted = false;
            ChooseVBMEM = Properties.Resources.SelectBrand;
            EngineName = null;
            EcuManufacturerName = null;
            EcuName = null;
            ModelName = null;
            BrandName = null;
            BrandLogo = null;
            VehicleTypesPanelShown = false;
            BrandPanelShown = true;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = false;
            GenerateFilters();
        }

        /// <summary>
        /// Back to the model step, keeping the vehicle type and brand; later flags and breadcrumbs
        /// are cleared.
        /// </summary>
        private void ResetModelTransition()
        {
            whiteWindow.MethodSelectionCompleted = false;
            whiteWindow.EngineSelectionCompleted = false;
            whiteWindow.ModelSelectionCompleted = false;
            ChooseVBMEM = Properties.Resources.SelectModel;
            EngineName = null;
            EcuManufacturerName = null;
            EcuName = null;
            ModelName = null;
            VehicleTypesPanelShown = false;
            BrandPanelShown = false;
            ModelPanelShown = true;
            EnginePanelShown = false;
            MethodPanelShown = false;
            GenerateFilters();
        }

        /// <summary>
        /// Back to the engine step, keeping type, brand and model; the engine and ECU breadcrumb is
        /// cleared.
        /// </summary>
        private void ResetEngineTransition()
        {
            whiteWindow.MethodSelectionCompleted = false;
            whiteWindow.EngineSelectionCompleted = false;
            ChooseVBMEM = Properties.Resources.SelectEcu;
            EngineName = null;
            EcuManufacturerName = null;
            EcuName = null;
            VehicleTypesPanelShown = false;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = true;
            MethodPanelShown = false;
            GenerateFilters();
        }

        /// <summary>
        /// Reopens the method step; only the method flag is cleared, though the engine and ECU
        /// breadcrumb is emptied as well while the engine stays selected.
        /// </summary>
        private void ResetMethodTransition()
        {
            whiteWindow.MethodSelectionCompleted = false;
            ChooseVBMEM = Properties.Resources.SelectMethod;
            EngineName = null;
            EcuManufacturerName = null;
            EcuName = null;
            MethodName = null;
            VehicleTypesPanelShown = false;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = true;
            GenerateFilters();
        }

        /// <summary>
        /// Back navigation, registered with MainWindow and called by Escape. Ignored while hidden.
        /// On the vehicle type panel outside quick search it clears the selection and hands over to
        /// the callback; otherwise a running quick search is reported and reset, and the
        /// Transitioner goes back one step: 4 to 3, 3 to 2, 2 to 1, 1 to 0. At index 0 no case
        /// matches.
        /// </summary>
        private void OnBackClick(MainWindow.BackClickCallBackHandler callBack)
        {
            if (!IsVisible)
            {
                return;
            }

            if (VehicleTypesPanelShown && !whiteWindow.QuickSearchBar.IsQuickSearch)
            {
                VehicleTypeList.SelectedIndex = -1;
                callBack();
                return;
            }

            if (whiteWindow.QuickSearchBar.IsQuickSearch)
            {
                // JSON payload with Brand set to QuickSearch, Model carrying the latest query or
                // an empty string, and Event Back.
                string telemetry = JsonConvert.SerializeObject(new { Brand = "QuickSearch", Model = whiteWindow.QuickSearchBar.LatestQuery ?? string.Empty, Event = "Back" });
                MiddleWareProxy.SendTelemetryAsync(null, "EcuSelection", telemetry, null, null, true);
                whiteWindow.QuickSearchBar.ResetQuickSearch();
            }

            switch (Transitioner.SelectedIndex)
            {
                case 4:
                    BackClick(3);
                    break;
                case 3:
                    BackClick(2);
                    break;
                case 2:
                    BackClick(1);
                    break;
                case 1:
                    BackClick(0);
                    break;
            }
        }

        /// <summary>
        /// Only generated containers are examined; an item whose container does not exist yet, such
        /// as one scrolled out of a virtualized list, is skipped like a disabled one. Returns -1
        /// for a null or empty list or when no generated item is enabled.
        /// </summary>
        private int getFirstEnabledItem(ListBox listBox)
        {
            if (listBox == null)
            {
                return -1;
            }
            if (listBox.Items.Count == 0)
            {
                return -1;
            }
            listBox.UpdateLayout();
            for (int i = 0; i < listBox.ItemContainerGenerator.Items.Count; i++)
            {
                ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (listBoxItem != null && listBoxItem.IsEnabled)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Focuses the selected item, or the first enabled one when nothing is selected; the bounds
        /// check makes -1 a no-op. UpdateLayout runs on this control before each container lookup.
        /// </summary>
        private void FocusSelectedItem(ListBox listBox)
        {
            UpdateLayout();
            int index = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                index = getFirstEnabledItem(listBox);
            }
            if (index > -1 && index < listBox.Items.Count)
            {
                UpdateLayout();
                ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                listBoxItem?.Focus();
                Keyboard.Focus(listBoxItem);
            }
        }

        /// <summary>
        /// Focuses within the first list, in step order, whose panel flag is set and which has
        /// items.
        /// </summary>
        private void FocusCurrentList()
        {
            if (VehicleTypesPanelShown && VehicleTypeList.Items.Count > 0)
            {
                FocusSelectedItem(VehicleTypeList);
                return;
            }
            if (BrandPanelShown && BrandList.Items.Count > 0)
            {
                FocusSelectedItem(BrandList);
                return;
            }
            if (ModelPanelShown && ModelList.Items.Count > 0)
            {
                FocusSelectedItem(ModelList);
                return;
            }
            if (EnginePanelShown && EngineList.Items.Count > 0)
            {
                FocusSelectedItem(EngineList);
                return;
            }
            if (MethodPanelShown && MethodList.Items.Count > 0)
            {
                FocusSelectedItem(MethodList);
            }
        }

        /// <summary>
        /// Loads a brand logo on demand when an image element loads, for items bound either to an
        /// ATProtocol or to an ATBrand. Being async void, it catches and logs every exception
        /// itself, since none could reach a caller.
        /// </summary>
        private async void BrandImage_Loaded(object sender, RoutedEventArgs e)
        {
            Image image = sender as Image;
            try
            {
                ATBrand brand;
                if (image.DataContext is ATProtocol)
                {
                    brand = (image.DataContext as ATProtocol).Brand;
                }
                else
                {
                    brand = image.DataContext as ATBrand;
                }

                // Nothing to load when the item is not a brand or already has a logo, so a brand
                // with a logo is not fetched again.
                if (brand == null || brand.Logo != null)
                {
                    return;
                }

                await ATTools.LoadBrandLogoAsync(Dispatcher, MiddleWareProxy, brand, MiddleWareProxy.tokenSource.Token, whiteWindow.IsDarkModeEnabled, false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load brand logo");
            }
        }

        /// <summary>
        /// Same pattern for model miniatures, skipped entirely when miniatures are disabled in App.
        /// </summary>
        private async void ModelImage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((Application.Current as App).DisableMiniatures)
                {
                    return;
                }

                Image image = sender as Image;
                ATModel model;
                if (image.DataContext is ATProtocol)
                {
                    model = (image.DataContext as ATProtocol).Model;
                }
                else
                {
                    model = image.DataContext as ATModel;
                }

                if (model == null || model.Miniature != null)
                {
                    return;
                }

                await ATTools.LoadModelMiniatureAsync(Dispatcher, MiddleWareProxy, model, MiddleWareProxy.tokenSource.Token);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load model miniature");
            }
        }

        /// <summary>
        /// Scrolls and retries until WPF has generated the item's container, then focuses it; the
        /// loop keeps going as long as ContainerFromItem returns null.
        /// </summary>
        private static void ScrollItemIntoFocus(ListBox listBox, object item)
        {
            bool focused;
            do
            {
                listBox.ScrollIntoView(item);
                ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (listBoxItem == null)
                {
                    focused = false;
                }
                else
                {
                    listBoxItem.Focus();
                    focused = true;
                }
            } while (!focused);
        }

        /// <summary>
        /// Keyboard handling shared by the five lists. Escape goes back one step; Enter sets the
        /// list's completion flag and calls its step handler; a letter or digit jumps to the first
        /// item whose SearchableName starts with it without confirming it. Ctrl, E, F, G and H are
        /// left unhandled; every other key ends up handled.
        /// </summary>
        private void HandleListKeyDown(object sender, ListBox previousListBox, ListBox nextListBox, KeyEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            // The Transitioner's bindings are present while the key is handled; the branches and
            // the calling wrappers clear them again.
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            switch (e.Key)
            {
                // Cleared before OnBackClick; BackClick re-adds and clears them itself.
                case Key.Escape:
                    blockSelectionEvent = false;
                    Transitioner.CommandBindings.Clear();
                    OnBackClick(backClickCallBack);
                    e.Handled = true;
                    break;
                // blockSelectionEvent is cleared first, so a selection reached with arrows or
                // type-ahead is confirmed now.
                case Key.Return:
                    blockSelectionEvent = false;
                    if (listBox == VehicleTypeList)
                    {
                        whiteWindow.VehicleTypeSelectionCompleted = true;
                        listBoxVehicleType_SelectionChanged(sender, null);
                    }
                    else if (listBox == BrandList)
                    {
                        whiteWindow.BrandSelectionCompleted = true;
                        listBoxBrands_SelectionChanged(sender, null);
                        // Counts a brand use only if the brand step actually advanced.
                        RegisterBrandUsage();
                    }
                    else if (listBox == ModelList)
                    {
                        whiteWindow.ModelSelectionCompleted = true;
                        listBoxModels_SelectionChanged(sender, null);
                    }
                    else if (listBox == EngineList)
                    {
                        whiteWindow.EngineSelectionCompleted = true;
                        listBoxEcus_SelectionChanged(sender, null);
                    }
                    else if (listBox == MethodList)
                    {
                        whiteWindow.MethodSelectionCompleted = true;
                        listBoxMethods_SelectionChanged(sender, null);
                    }
                    // Focus moves into whichever list the step left shown.
                    FocusCurrentList();
                    Transitioner.CommandBindings.Clear();
                    break;
                // These keys return before the letter search, so typing E, F, G or H never jumps
                // to an item, and e.Handled stays false.
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.E:
                case Key.F:
                case Key.G:
                case Key.H:
                    e.Handled = false;
                    return;
                // Any other key blocks the step handlers first, so the selection change it causes
                // does not advance a step.
                default:
                    blockSelectionEvent = true;
                    string keyName = e.Key.ToString();
                    // NumPad digits are reduced to the digit: NumPad7 becomes 7. Number-row keys
                    // are named D0 to D9, two characters long, so they do not take part in the
                    // search.
                    if (keyName.StartsWith("NumPad"))
                    {
                        keyName = keyName.Substring(6);
                    }
                    // Case-insensitive match, first match in list order; with no match the key is
                    // still marked handled at the end.
                    if (keyName.Length == 1 && (char.IsLetter(keyName[0]) || char.IsNumber(keyName[0])))
                    {
                        foreach (object item in listBox.Items)
                        {
                            IATSearchableItem searchableItem = item as IATSearchableItem;
                            if (searchableItem == null)
                            {
                                logger.Error("The list item is not searchable");
                            }
                            else if (searchableItem.SearchableName.ToLower(CultureInfo.InvariantCulture).StartsWith(keyName.ToLower(CultureInfo.InvariantCulture)))
                            {
                                blockSelectionEvent = true;
                                ScrollItemIntoFocus(listBox, item);
                                e.Handled = true;
                                return;
                            }
                        }
                        break;
                    }
                    // An arrow key while the selected item has no container scrolls that item back
                    // into view and focuses it.
                    if (listBox.SelectedItem != null
                        && (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
                        && listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) == null)
                    {
                        ScrollItemIntoFocus(listBox, listBox.SelectedItem);
                    }
                    break;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Each list's KeyDown wrapper re-adds the bindings, passes its neighbouring lists to
        /// HandleListKeyDown and clears the bindings afterwards; the four others below repeat this.
        /// </summary>
        private void listBoxVehicleType_KeyDown(object sender, KeyEventArgs e)
        {
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            HandleListKeyDown(sender, null, BrandList, e);
            Transitioner.CommandBindings.Clear();
        }

        private void listBoxVehicleType_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A mouse-up confirms only while is_mouse_over is set by an item panel's MouseEnter,
            // so releasing the button elsewhere in the list changes nothing. The brand, model,
            // engine and method versions below repeat this with their own flag and handler.
            if (is_mouse_over)
            {
                Transitioner.CommandBindings.Clear();
                Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
                blockSelectionEvent = false;
                whiteWindow.VehicleTypeSelectionCompleted = true;
                listBoxVehicleType_SelectionChanged(sender, null);
                FocusCurrentList();
                Transitioner.CommandBindings.Clear();
            }
        }

        private void listBoxBrands_KeyDown(object sender, KeyEventArgs e)
        {
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            HandleListKeyDown(sender, null, ModelList, e);
            Transitioner.CommandBindings.Clear();
        }

        private void listBoxBrands_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (is_mouse_over)
            {
                Transitioner.CommandBindings.Clear();
                Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
                blockSelectionEvent = false;
                whiteWindow.BrandSelectionCompleted = true;
                listBoxBrands_SelectionChanged(sender, null);
                // The brand click also counts as a brand use, which feeds the favourites.
                RegisterBrandUsage();
                FocusCurrentList();
                Transitioner.CommandBindings.Clear();
            }
        }

        private void listBoxModels_KeyDown(object sender, KeyEventArgs e)
        {
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            HandleListKeyDown(sender, BrandList, EngineList, e);
            Transitioner.CommandBindings.Clear();
        }

        private void listBoxModels_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (is_mouse_over)
            {
                Transitioner.CommandBindings.Clear();
                Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
                blockSelectionEvent = false;
                whiteWindow.ModelSelectionCompleted = true;
                listBoxModels_SelectionChanged(sender, null);
                FocusCurrentList();
                Transitioner.CommandBindings.Clear();
            }
        }

        private void listBoxEcus_KeyDown(object sender, KeyEventArgs e)
        {
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            HandleListKeyDown(sender, ModelList, MethodList, e);
            Transitioner.CommandBindings.Clear();
        }

        private void listBoxEcus_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (is_mouse_over)
            {
                Transitioner.CommandBindings.Clear();
                Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
                blockSelectionEvent = false;
                whiteWindow.EngineSelectionCompleted = true;
                listBoxEcus_SelectionChanged(sender, null);
                FocusCurrentList();
                Transitioner.CommandBindings.Clear();
            }
        }

        private void listBoxMethods_KeyDown(object sender, KeyEventArgs e)
        {
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            HandleListKeyDown(sender, EngineList, null, e);
            Transitioner.CommandBindings.Clear();
        }

        private void listBoxMethods_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (is_mouse_over)
            {
                Transitioner.CommandBindings.Clear();
                Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
                blockSelectionEvent = false;
                whiteWindow.MethodSelectionCompleted = true;
                listBoxMethods_SelectionChanged(sender, null);
                FocusCurrentList();
                Transitioner.CommandBindings.Clear();
            }
        }

        /// <summary>
        /// Applies IsItemVisibleInFilter to the view source of the first shown panel, in step
        /// order, and refreshes it. Nothing happens when no panel flag is set or the source has no
        /// View yet. On the brand step the favourites are rebuilt, because they are taken from
        /// BrandList's filtered items.
        /// </summary>
        private void GenerateFilters()
        {
            CollectionViewSource itemCollectionViewSource = null;

            if (VehicleTypesPanelShown)
            {
                itemCollectionViewSource = (CollectionViewSource)FindResource("vehicleTypeViewSource");
            }
            else if (BrandPanelShown)
            {
                itemCollectionViewSource = (CollectionViewSource)FindResource("brandViewSource");
            }
            else if (ModelPanelShown)
            {
                itemCollectionViewSource = (CollectionViewSource)FindResource("modelViewSource");
            }
            else if (EnginePanelShown)
            {
                itemCollectionViewSource = (CollectionViewSource)FindResource("ecuViewSource");
            }
            else if (MethodPanelShown)
            {
                itemCollectionViewSource = (CollectionViewSource)FindResource("methodViewSource");
            }

            if (itemCollectionViewSource == null || itemCollectionViewSource.View == null)
            {
                return;
            }

            itemCollectionViewSource.View.Filter = IsItemVisibleInFilter;
            itemCollectionViewSource.View.Refresh();

            if (BrandPanelShown)
            {
                UpdateFavoriteBrands();
            }
        }

        /// <summary>
        /// An item is visible when at least one capability under it passes every active toggle: its
        /// unit equals the chosen ECU/TCU (unless neither token is present), its fuel is in
        /// fuelTypes and its method is in methodTypes. A key missing from its dictionary makes the
        /// indexer throw, so UpdateFilters must have indexed the current catalogue.
        /// </summary>
        public bool IsItemVisibleInFilter(object item)
        {
            List<ATFilterCapability> _filterCapabilitiesTmp = null;
            if (item is ATVehicleType)
            {
                _filterCapabilitiesTmp = filterByVehicType[(item as ATVehicleType).Index];
            }
            else if (item is ATBrand)
            {
                _filterCapabilitiesTmp = filterByBrand[(item as ATBrand).Id];
            }
            else if (item is ATModel)
            {
                _filterCapabilitiesTmp = filterByModel[(item as ATModel).Id];
            }
            else if (item is AggregatedProtocol)
            {
                AggregatedProtocol tmp = (item as AggregatedProtocol);
                // Key built the same way as in UpdateFilters, with an empty string for a missing
                // MCU.
                _filterCapabilitiesTmp = filterByEngine[Tuple.Create(tmp.Engine.Id, tmp.Ecu.Id, tmp.Mcu ?? string.Empty)];
            }
            else if (item is ATMethod)
            {
                _filterCapabilitiesTmp = filterByMethod[(item as ATMethod).Id];
            }

            // Only an item of none of the five types leaves the list null and reaches this throw.
            if (_filterCapabilitiesTmp == null)
            {
                logger.Error("FilterCapability are null");
                throw new Exception("FilterCapability are unknown, are you sure you selected a vehicle type first ??");
            }

            // TCU wins when both tokens are present.
            ControllerUnitType controllerUnitType = ControllerUnitType.ECU;
            bool ignoreECUTCU = false;
            if (list_filters.Contains(TcuFilter))
            {
                controllerUnitType = ControllerUnitType.TCU;
            }
            else if (list_filters.Contains(EcuFilter))
            {
                controllerUnitType = ControllerUnitType.ECU;
            }
            else
            {
                logger.Info("No ecu/tcu filter SELECTED !!");
                ignoreECUTCU = true;
            }

            // Fuel tokens map to FuelType values; several tokens may add the same value, which
            // changes nothing for Contains.
            List<FuelType> fuelTypes = new List<FuelType>();
            if (list_filters.Contains(FilterFuelPetrol))
            {
                fuelTypes.Add(FuelType.PETROL);
            }
            if (list_filters.Contains(FilterFuelDiesel))
            {
                fuelTypes.Add(FuelType.DIESEL);
            }
            if (list_filters.Contains(FilterFuelGasoline))
            {
                fuelTypes.Add(FuelType.PETROL);
            }
            // LPG, GPF and BIFUEL also let petrol through. So with only the LPG toggle on, an
            // engine whose capability fuel is PETROL still shows. The catalogue's fuels name LPG
            // and CNG engines HYBRID_GAS and bi-fuel ones HYBRID.
            if (list_filters.Contains(FilterFuelLpg))
            {
                fuelTypes.Add(FuelType.HYBRID_GAS);
                fuelTypes.Add(FuelType.PETROL);
            }
            if (list_filters.Contains(FilterFuelGasolineGpf))
            {
                fuelTypes.Add(FuelType.PETROL);
                fuelTypes.Add(FuelType.PETROL);
            }
            if (list_filters.Contains(FilterFuelBifuel))
            {
                fuelTypes.Add(FuelType.HYBRID);
                fuelTypes.Add(FuelType.PETROL);
            }
            if (list_filters.Contains(FilterFuelCng))
            {
                fuelTypes.Add(FuelType.HYBRID_GAS);
            }

            // Method tokens map one to one to MethodType values.
            List<MethodType> methodTypes = new List<MethodType>();
            if (list_filters.Contains(MethodTypeObd))
            {
                methodTypes.Add(MethodType.OBD);
            }
            if (list_filters.Contains(MethodTypeBench))
            {
                methodTypes.Add(MethodType.BENCH);
            }
            if (list_filters.Contains(MethodTypeBoot))
            {
                methodTypes.Add(MethodType.BOOT);
            }
            if (list_filters.Contains(MethodTypeDatalogs))
            {
                methodTypes.Add(MethodType.DATALOG);
            }
            if (list_filters.Contains(MethodTypeDtc))
            {
                methodTypes.Add(MethodType.DTC);
            }
            // UNLOCK is always accepted, whatever the method toggles say. Example: with ECU,
            // DIESEL and OBD active, a capability (ECU, DIESEL, BENCH) fails and (ECU, DIESEL,
            // UNLOCK) passes.
            methodTypes.Add(MethodType.UNLOCK);

            // The first passing capability returns true; an empty capability list gives false.
            foreach (ATFilterCapability fc in _filterCapabilitiesTmp)
            {
                if (ignoreECUTCU)
                {
                    if (fuelTypes.Contains(fc.FuelType) && methodTypes.Contains(fc.MethodType))
                    {
                        return true;
                    }
                }
                else if (fc.ECUType == controllerUnitType && fuelTypes.Contains(fc.FuelType) && methodTypes.Contains(fc.MethodType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fuel toggle handlers: each adds or removes its token, updates the fuel count through
        /// EnableFilter, refilters the shown list and stores its state under a fixed value name.
        /// </summary>
        private void FirstFuelToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(FilterFuelDiesel);
            EnableFilter(true);
            GenerateFilters();
            SaveConfiguration("diesel", true);
        }

        private void FirstFuelToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking a fuel clears the engine selection before refiltering, so an engine the
            // new filter hides is not left selected.
            EngineList.UnselectAll();
            // RemoveAll drops every copy of the token, so repeated Adds are undone at once.
            list_filters.RemoveAll(x => x.Equals(FilterFuelDiesel));
            EnableFilter(false);
            GenerateFilters();
            SaveConfiguration("diesel", false);
        }

        private void SecondFuelToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(FilterFuelPetrol);
            EnableFilter(true);
            GenerateFilters();
            SaveConfiguration("gasoline", true);
        }

        private void SecondFuelToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineList.UnselectAll();
            list_filters.RemoveAll(x => x.Equals(FilterFuelPetrol));
            EnableFilter(false);
            GenerateFilters();
            SaveConfiguration("gasoline", false);
        }

        private void FifthFuelToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(FilterFuelCng);
            EnableFilter(true);
            GenerateFilters();
            SaveConfiguration("cng", true);
        }

        private void FifthFuelToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineList.UnselectAll();
            list_filters.RemoveAll(x => x.Equals(FilterFuelCng));
            EnableFilter(false);
            GenerateFilters();
            SaveConfiguration("cng", false);
        }

        private void ThirdFuelToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(FilterFuelLpg);
            EnableFilter(true);
            GenerateFilters();
            SaveConfiguration("lpg", true);
        }

        private void ThirdFuelToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineList.UnselectAll();
            list_filters.RemoveAll(x => x.Equals(FilterFuelLpg));
            list_filters.RemoveAll(x => x.Equals(FilterFuelGasoline));
            EnableFilter(false);
            GenerateFilters();
            SaveConfiguration("lpg", false);
        }

        private void FourthFuelToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(FilterFuelGasolineGpf);
            EnableFilter(true);
            GenerateFilters();
            SaveConfiguration("gpf", true);
        }

        private void FourthFuelToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineList.UnselectAll();
            list_filters.RemoveAll(x => x.Equals(FilterFuelGasolineGpf));
            list_filters.RemoveAll(x => x.Equals(FilterFuelGasoline));
            EnableFilter(false);
            GenerateFilters();
            SaveConfiguration("gpf", false);
        }

        /// <summary>
        /// Method toggle handlers leave the fuel count alone; after refiltering they call
        /// FiltersChanged to put focus back into the shown list.
        /// </summary>
        private void ObdToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(MethodTypeObd);
            GenerateFilters();
            SaveConfiguration("obd", true);
            FiltersChanged();
        }

        private void ObdToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(MethodTypeObd));
            GenerateFilters();
            SaveConfiguration("obd", false);
            FiltersChanged();
        }

        private void BenchToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(MethodTypeBench);
            GenerateFilters();
            SaveConfiguration("bench", true);
            FiltersChanged();
        }

        private void BenchToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(MethodTypeBench));
            GenerateFilters();
            SaveConfiguration("bench", false);
            FiltersChanged();
        }

        private void BootToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(MethodTypeBoot);
            GenerateFilters();
            SaveConfiguration("boot", true);
            FiltersChanged();
        }

        private void BootToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(MethodTypeBoot));
            GenerateFilters();
            SaveConfiguration("boot", false);
            FiltersChanged();
        }

        private void DatalogsToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(MethodTypeDatalogs);
            GenerateFilters();
            SaveConfiguration("datalog", true);
            FiltersChanged();
        }

        private void DatalogsToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(MethodTypeDatalogs));
            GenerateFilters();
            SaveConfiguration("datalog", false);
            FiltersChanged();
        }

        private void DtcToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.Add(MethodTypeDtc);
            GenerateFilters();
            SaveConfiguration("dtc", true);
            FiltersChanged();
        }

        private void DtcToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(MethodTypeDtc));
            GenerateFilters();
            SaveConfiguration("dtc", false);
            FiltersChanged();
        }

        /// <summary>
        /// Turns on every method filter. The tokens are added directly and the toggles set too; a
        /// toggle that was off then raises Checked and adds its token again, and the extra copy
        /// changes nothing for Contains. Each value is stored as True.
        /// </summary>
        private void ActivateAllMethods(object sender, RoutedEventArgs e)
        {
            list_filters.Add(MethodTypeObd);
            list_filters.Add(MethodTypeBench);
            list_filters.Add(MethodTypeBoot);
            list_filters.Add(MethodTypeDatalogs);
            list_filters.Add(MethodTypeDtc);
            BenchToggle.IsChecked = true;
            BootToggle.IsChecked = true;
            DatalogsToggle.IsChecked = true;
            DtcToggle.IsChecked = true;
            ObdToggle.IsChecked = true;
            GenerateFilters();
            SaveConfiguration("obd", true);
            SaveConfiguration("bench", true);
            SaveConfiguration("boot", true);
            SaveConfiguration("datalog", true);
            SaveConfiguration("dtc", true);
            FiltersChanged();
        }

        /// <summary>
        /// Swaps the controller-unit token so ECU and TCU are not both present, and stores both
        /// values.
        /// </summary>
        private void TcuToggle_Checked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(EcuFilter));
            list_filters.Add(TcuFilter);
            GenerateFilters();
            SaveConfiguration("tcu", true);
            SaveConfiguration("ecu", false);
            FiltersChanged();
        }

        private void TcuToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            list_filters.RemoveAll(x => x.Equals(TcuFilter));
            list_filters.Add(EcuFilter);
            GenerateFilters();
            SaveConfiguration("ecu", true);
            SaveConfiguration("tcu", false);
            FiltersChanged();
        }

        /// <summary>
        /// Writes the flag as the string True or False under the current user's settings key,
        /// creating the key if absent; RestoreConfiguration parses these strings back.
        /// </summary>
        private void SaveConfiguration(string configName, bool config)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(@"Software\J2534 Britetec"))
            {
                registryKey.SetValue(configName, Convert.ToString(config), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Refocuses the first shown list, in step order.
        /// </summary>
        void FiltersChanged()
        {
            if (VehicleTypesPanelShown)
            {
                UpdateFiltersLists(VehicleTypeList);
            }
            else if (BrandPanelShown)
            {
                UpdateFiltersLists(BrandList);
            }
            else if (ModelPanelShown)
            {
                UpdateFiltersLists(ModelList);
            }
            else if (EnginePanelShown)
            {
                UpdateFiltersLists(EngineList);
            }
            else if (MethodPanelShown)
            {
                UpdateFiltersLists(MethodList);
            }
        }

        /// <summary>
        /// The shown list was refiltered by GenerateFilters; its selected (or first enabled) item
        /// takes the focus again.
        /// </summary>
        private void UpdateFiltersLists(ListBox listBox)
        {
            FocusSelectedItem(listBox);
        }

        /// <summary>
        /// Arrow keys set blockSelectionEvent, so the selection they move is not taken as a
        /// confirmation, and reset the cursor to the arrow. e.Handled stays false for every key so
        /// the list still processes it.
        /// </summary>
        private void listBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is ListBox))
            {
                logger.Error("The sender of KeyDown event is not a ListBox as expected !!");
            }

            Key key = e.Key;
            if (key == Key.Left || key == Key.Up || key == Key.Right || key == Key.Down)
            {
                Mouse.SetCursor(Cursors.Arrow);
                blockSelectionEvent = true;
                e.Handled = false;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Returns to the vehicle type step by flags and index only; unlike ResetVehicleSelection
        /// it keeps breadcrumbs, list selections and decoded vehicles.
        /// </summary>
        public void ResetSelections()
        {
            whiteWindow.VehicleTypeSelectionCompleted = false;
            whiteWindow.BrandSelectionCompleted = false;
            whiteWindow.ModelSelectionCompleted = false;
            whiteWindow.EngineSelectionCompleted = false;
            whiteWindow.MethodSelectionCompleted = false;
            VehicleTypesPanelShown = true;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = false;
            Transitioner.SelectedIndex = 0;
        }

        /// <summary>
        /// Pages the viewer down and lays out again until a container exists at index, recursing
        /// once per page.
        /// </summary>
        private ListBoxItem GetListBoxItem(ListBox listBox, ScrollViewer viewer, int index)
        {
            ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
            if (listBoxItem == null)
            {
                viewer.PageDown();
                listBox.UpdateLayout();
                return GetListBoxItem(listBox, viewer, index);
            }
            return listBoxItem;
        }

        /// <summary>
        /// One-shot focus: attached by ListBox_IsVisibleChanged, it focuses the item once it is
        /// visible, enabled and focusable, then detaches from both events.
        /// </summary>
        private void listBoxItemFocus_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ListBoxItem source = sender as ListBoxItem;

            if (source.IsVisible && source.IsEnabled && source.Focusable)
            {
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(source), source);
                Keyboard.Focus(source);
                source.IsEnabledChanged -= listBoxItemFocus_IsEnabledChanged;
                source.IsVisibleChanged -= listBoxItemFocus_IsEnabledChanged;
            }
        }

        /// <summary>
        /// Only logs: Info when miniatures are disabled, Error otherwise.
        /// </summary>
        private void ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if ((Application.Current as App).DisableMiniatures)
            {
                logger.Info("Some images were not loaded because here disabled by user !");
            }
            else
            {
                logger.Error("Image failed to load");
            }
        }

        /// <summary>
        /// MouseEnter and MouseLeave on an item's panel keep is_mouse_over for the mouse-up
        /// handlers; the events are left unhandled so they keep routing.
        /// </summary>
        private void ImageParentXStackPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            is_mouse_over = true;
            e.Handled = false;
        }

        private void ImageParentXStackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            is_mouse_over = false;
            e.Handled = false;
        }

        /// <summary>
        /// Switches every method and fuel filter on and sets TCU when status is true, ECU when
        /// false. While doing so the panel flag of listBoxTmp's step is forced true so the toggles'
        /// handlers have a shown panel to refilter, and afterwards it is put back. A toggle already
        /// in the wanted state raises no event.
        /// </summary>
        public void ApplyItemPanelState(bool status, ListBox listBoxTmp)
        {
            bool previousStatus = false;

            if (listBoxTmp != null)
            {
                string sender = listBoxTmp.Name;
                if (sender == nameof(VehicleTypeList))
                {
                    previousStatus = VehicleTypesPanelShown;
                    VehicleTypesPanelShown = true;
                }
                else if (sender == nameof(BrandList))
                {
                    previousStatus = BrandPanelShown;
                    BrandPanelShown = true;
                }
                else if (sender == nameof(ModelList))
                {
                    previousStatus = ModelPanelShown;
                    ModelPanelShown = true;
                }
                else if (sender == nameof(EngineList))
                {
                    previousStatus = EnginePanelShown;
                    EnginePanelShown = true;
                }
                else if (sender == nameof(MethodList))
                {
                    previousStatus = MethodPanelShown;
                    MethodPanelShown = true;
                }
            }

            ObdToggle.IsChecked = true;
            BenchToggle.IsChecked = true;
            BootToggle.IsChecked = true;
            DatalogsToggle.IsChecked = true;
            DtcToggle.IsChecked = true;
            TcuToggle.IsChecked = status;
            CheckAllFuelToggles();

            if (listBoxTmp != null)
            {
                string sender = listBoxTmp.Name;

                if (sender == nameof(VehicleTypeList))
                {
                    VehicleTypesPanelShown = previousStatus;
                }
                else if (sender == nameof(BrandList))
                {
                    BrandPanelShown = previousStatus;
                }
                else if (sender == nameof(ModelList))
                {
                    ModelPanelShown = previousStatus;
                }
                else if (sender == nameof(EngineList))
                {
                    EnginePanelShown = previousStatus;
                }
                else if (sender == nameof(MethodList))
                {
                    MethodPanelShown = previousStatus;
                }
            }
        }

        /// <summary>
        /// Only toggles that were off raise Checked and add their tokens.
        /// </summary>
        private void CheckAllFuelToggles()
        {
            FirstFuelToggle.IsChecked = true;
            SecondFuelToggle.IsChecked = true;
            ThirdFuelToggle.IsChecked = true;
            FourthFuelToggle.IsChecked = true;
            FifthFuelToggle.IsChecked = true;
        }

        private void ActivateAllFuels_Click(object sender, RoutedEventArgs e)
        {
            CheckAllFuelToggles();
        }

        /// <summary>
        /// Re-reads the logos of the current type and brand, only where one is already shown and
        /// the list still has a selection; the type logo goes through logoConverter again, the
        /// brand logo is taken from the brand.
        /// </summary>
        public void RefreshLogos()
        {
            if (TypeLogo != null && VehicleTypeList.SelectedItem != null)
            {
                TypeLogo = (DrawingImage)logoConverter.Convert((VehicleTypeList.SelectedItem as ATVehicleType).TypeAsString, null, null, CultureInfo.InvariantCulture);
            }

            if (BrandLogo != null && BrandList.SelectedItem != null)
            {
                BrandLogo = (BrandList.SelectedItem as ATBrand).Logo;
            }
        }

        /// <summary>
        /// Undoes steps down to index: the matching reset clears flags and breadcrumbs, then
        /// MovePreviousCommand runs while SelectedIndex is above index, with the stored bindings
        /// present. Example: from 4, BackClick(1) runs ResetBrandTransition and then three previous
        /// moves.
        /// </summary>
        private void BackClick(int index)
        {
            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            is_mouse_over = false;
            switch (index)
            {
                case 0:
                    ResetVehicleSelection();
                    break;
                case 1:
                    ResetBrandTransition();
                    break;
                case 2:
                    ResetModelTransition();
                    break;
                case 3:
                    ResetEngineTransition();
                    break;
                case 4:
                    ResetMethodTransition();
                    break;
                default:
                    logger.Error("Transition index unknown: {0}", index);
                    break;
            }

            while (Transitioner.SelectedIndex > index)
            {
                Transitioner.MovePreviousCommand.Execute(null, Transitioner);
            }
            Transitioner.CommandBindings.Clear();
            FocusCurrentList();
        }

        /// <summary>
        /// Breadcrumb buttons each return to a fixed step through BackClick: this one to the
        /// vehicle type step, the next three to brand, model and engine.
        /// </summary>
        private void oopsIButtonEcu_Click(object sender, RoutedEventArgs e)
        {
            BackClick(0);
        }

        private void stepOoopsIButtonEcu2_back_Click(object sender, RoutedEventArgs e)
        {
            BackClick(1);
        }

        private void stepOoopsIButtonEcu3_back_Click(object sender, RoutedEventArgs e)
        {
            BackClick(2);
        }

        private void stepOoopsIButtonEcu4_back_Click(object sender, RoutedEventArgs e)
        {
            BackClick(3);
        }

        /// <summary>
        /// When a list is shown, its selected (or first enabled) item takes the focus as soon as it
        /// can, through listBoxItemFocus_IsEnabledChanged.
        /// </summary>
        private void ListBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox == null || !(bool)e.NewValue)
            {
                return;
            }
            // Uses the selected index or the first enabled one; the pattern match attaches the
            // one-shot handler only when a container exists for that index.
            int index = listBox.SelectedIndex != -1 ? listBox.SelectedIndex : getFirstEnabledItem(listBox);
            if (listBox.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem listBoxItem)
            {
                listBoxItem.IsEnabledChanged += listBoxItemFocus_IsEnabledChanged;
                listBoxItem.IsVisibleChanged += listBoxItemFocus_IsEnabledChanged;
            }
        }

        /// <summary>
        /// Puts the filter toggles back as SaveConfiguration stored them; a toggle never stored is
        /// on, except TCU. Each toggle's Checked handler then adds its filter.
        /// </summary>
        private void RestoreConfiguration()
        {
            // OpenSubKey gives null when the key was never written, so every toggle takes its
            // default.
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\J2534 Britetec"))
            {
                // A stored value counts only when it is a string bool.TryParse accepts, ignoring
                // case; anything else gives the default. Example: "False" gives false, a missing
                // value gives byDefault.
                Func<string, bool, bool> saved = (configName, byDefault) =>
                    registryKey?.GetValue(configName) is string value && bool.TryParse(value, out bool config) ? config : byDefault;
                // Each toggle whose state changes raises its handler, which also writes the same
                // value back through SaveConfiguration.
                FirstFuelToggle.IsChecked = saved("diesel", true);
                SecondFuelToggle.IsChecked = saved("gasoline", true);
                ThirdFuelToggle.IsChecked = saved("lpg", true);
                FourthFuelToggle.IsChecked = saved("gpf", true);
                FifthFuelToggle.IsChecked = saved("cng", true);
                ObdToggle.IsChecked = saved("obd", true);
                BenchToggle.IsChecked = saved("bench", true);
                BootToggle.IsChecked = saved("boot", true);
                DatalogsToggle.IsChecked = saved("datalog", true);
                DtcToggle.IsChecked = saved("dtc", true);
                TcuToggle.IsChecked = saved("tcu", false);
            }
        }

        /// <summary>
        /// Up to four favourite brands, taken from the brands currently in BrandList's view, so the
        /// filters and the chosen vehicle type apply. They are ranked by use count, then by most
        /// recent use. With ShowFavorites off, the row is empty.
        /// </summary>
        private void UpdateFavoriteBrands()
        {
            // Usage entries are keyed by brand Id; only brands with an entry can become
            // favourites.
            var brandUsages = BrandUsageStore.GetCopy();
            List<ATBrand> favoriteBrands;
            if (!BrandUsageStore.ShowFavorites)
            {
                favoriteBrands = new List<ATBrand>();
            }
            else
            {
                // Example: counts A 5, B 5 and C 2, with B used more recently than A, give B, A,
                // C.
                favoriteBrands = BrandList.Items.OfType<ATBrand>()
                    .Where(brand => brandUsages.ContainsKey(brand.Id))
                    .OrderByDescending(brand => brandUsages[brand.Id].Count)
                    .ThenByDescending(brand => brandUsages[brand.Id].LastUseTicks)
                    .Take(4)
                    .ToList();
            }

            // When the slots already hold the same brands in the same order, nothing is rebuilt,
            // so the bound row is not replaced on every refilter.
            if (FavoriteBrandSlots.Select(slot => slot.Brand).SequenceEqual(favoriteBrands))
            {
                return;
            }

            FavoriteBrandSlots.Clear();
            foreach (var brand in favoriteBrands)
            {
                FavoriteBrandSlots.Add(new FavoriteBrandSlot(brand));
            }
        }

        /// <summary>
        /// ModelPanelShown is true only after listBoxBrands_SelectionChanged got past its gate, so
        /// a use is logged only for a brand that actually opened the model step.
        /// </summary>
        private void RegisterBrandUsage()
        {
            if (ModelPanelShown && BrandList.SelectedItem is ATBrand brand)
            {
                BrandUsageStore.LogUsage(brand.Id);
            }
        }

        /// <summary>
        /// A favourite slot click acts as a confirmed brand selection.
        /// </summary>
        private void BrandClick(object sender, RoutedEventArgs e)
        {
            // The slot button carries its brand in Tag; any other sender is ignored.
            var brand = (sender as Button)?.Tag as ATBrand;
            if (brand == null)
            {
                return;
            }

            Transitioner.CommandBindings.Clear();
            Transitioner.CommandBindings.AddRange(cbArrowKeyStore);
            blockSelectionEvent = false;
            // As in ApplyAndSelect, SelectedItem is set before BrandSelectionCompleted so the
            // SelectionChanged it raises does not advance; the direct call below does.
            BrandList.SelectedItem = brand;
            whiteWindow.BrandSelectionCompleted = true;
            listBoxBrands_SelectionChanged(BrandList, null);
            RegisterBrandUsage();
            FocusCurrentList();
            Transitioner.CommandBindings.Clear();
        }

        /// <summary>
        /// Preselects what the decoded vehicles (from the VIN or the ECU detection) agree on, step
        /// by step: a vehicle type, brand or model shared by every candidate is selected as if
        /// clicked; where they differ, that step's list is narrowed to the candidates' values and
        /// the choice is left to the user. The candidates are kept, so each model chosen afterwards
        /// gets its engines narrowed by them, and a single matching engine opens the methods.
        /// </summary>
        public void LoadDecodedVehicleList(RepeatedField<DecodedVehicle> decodedVehicles)
        {
            // ResetVehicleSelection also forgets earlier decoded vehicles, so the new ones can be
            // stored only after it; with none given, the control is just reset.
            ResetVehicleSelection();
            if (decodedVehicles == null || decodedVehicles.Count == 0)
            {
                return;
            }
            // Stored before any step runs, so the model step reached below, or chosen by the user
            // later, finds them.
            repeatedFieldDecodedVehicles = decodedVehicles;

            // Vehicle type: every candidate must name the same type and exactly one list entry
            // must match it by TypeAsString; otherwise nothing is preselected.
            string typeName = GetUniformOrNull(decodedVehicles, v => v.Type);
            ATVehicleType vehicleType = typeName == null ? null : GetSingleOrDefault(VehicleTypes, t => t.TypeAsString.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            if (vehicleType == null)
            {
                logger.Info("Decoded vehicles give no single known vehicle type");
                return;
            }
            ApplyAndSelect(VehicleTypeList, vehicleType,
                           () => whiteWindow.VehicleTypeSelectionCompleted = true,
                           () => listBoxVehicleType_SelectionChanged(VehicleTypeList, null));

            // Brand: searched in Brands, which the vehicle type step has just filled. A brand
            // shared by every candidate and matching one entry is selected; otherwise the brand
            // list is narrowed to the candidates' brands and the walk stops.
            string brandName = GetUniformOrNull(decodedVehicles, v => v.Manufacturer?.Name);
            ATBrand brand = brandName == null ? null : GetSingleOrDefault(Brands, b => b.Name.Equals(brandName, StringComparison.OrdinalIgnoreCase));
            if (brand == null)
            {
                FilterItemsByVehicleValues(Brands, decodedVehicles, v => v.Manufacturer?.Name, b => b.Name, "brands");
                return;
            }
            ApplyAndSelect(BrandList, brand,
                           () => whiteWindow.BrandSelectionCompleted = true,
                           () => listBoxBrands_SelectionChanged(BrandList, null));

            // Model: the name must be shared, and a shared model year narrows by Version through
            // GetModelsFilteredBy. Exactly one model is selected; any other count narrows the
            // model list by name and stops.
            string modelName = GetUniformOrNull(decodedVehicles, v => v.Model?.Name);
            List<ATModel> matchingModels = modelName == null
                ? new List<ATModel>()
                : GetModelsFilteredBy(Models, modelName, GetUniformOrNull(decodedVehicles, v => v.ModelYear?.Name));
            if (matchingModels.Count != 1)
            {
                FilterItemsByVehicleValues(Models, decodedVehicles, v => v.Model?.Name, m => m.Name, "models");
                return;
            }
            // Selecting the model runs the model step, which narrows the engines by the stored
            // candidates and, with a single match, opens the method step.
            ApplyAndSelect(ModelList, matchingModels[0],
                           () => whiteWindow.ModelSelectionCompleted = true,
                           () => listBoxModels_SelectionChanged(ModelList, null));
        }
    }
}
