/*
 * Drives a five-step drill-down picker (vehicle type, brand, model, engine/ECU protocol, then
 * method) over the aggregated protocols of an ECU list, and hands the chosen ATProtocol to
 * registered callbacks. Each ECU list is flattened into per-level capability dictionaries, and
 * UniqueFilter checks those capabilities against the token strings in the shared usage list, which
 * the filter checkboxes edit and persist to the per-user registry. Each selection handler fills
 * the next level's collection from aggregatedProtocols, sets breadcrumb properties and panel
 * flags, reapplies filters and advances the drawer transitioner. Handlers act only when
 * MainWindow's matching SelectionCompleted flag is set and specialManip is false, so the keyboard
 * and mouse wrappers set those flags before calling them. Back navigation and breadcrumb clicks
 * run the matching reset method and then step the drawer back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using Google.Protobuf;
using Gui.V1;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using MaterialDesignThemes.Wpf.Transitions;


namespace Britetec
{
    /// <summary>
    /// Interaction logic for EcuSelection.xaml
    /// </summary>
    public sealed partial class EcuSelection : INotifyPropertyChanged
    {
        /// <summary>
        /// Signature of the final callback. It receives the protocol resolved for the chosen
        /// method, which is null when none of the engine's protocols matches it, the current
        /// SelectionUsage value and the quick search's latest query.
        /// </summary>
        public delegate void ATEcuSelectedEventHandler(ATProtocol p, String selectionUsage, string latestQuery);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Backup of the drawer host's command bindings, filled by ucEcuSel_Loaded. The array has
        /// four slots, and CopyTo throws unless the drawer host's bindings fit into it.
        /// </summary>
        private CommandBinding[] cbBackup = new CommandBinding[4];

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Multicast event fed by AddEcuSelectedCallBack and RemoveEcuSelectedCallBack.
        /// MethodsSelectionChanged does nothing while it has no subscribers.
        /// </summary>
        private event ATEcuSelectedEventHandler EcuIsSelectedEventHandler;

        /// <summary>
        /// The dependency properties below back the bindable state of the control. The registered
        /// name is the name WPF knows the property by, and several differ from their CLR wrapper:
        /// FilterIsEnabled backs IsFilterMenuEnabled, DatalogIsEnabled backs IsDatalogEnabled,
        /// SelectionUsage is registered through UsageDependencyProperty, and AllBrands through
        /// FilteredBrandsDependencyProperty.
        /// </summary>
        public static readonly DependencyProperty VehicleTypesDependencyProperty = DependencyProperty.Register("VehicleTypes",
            typeof(ObservableCollection<ATVehicleType>), typeof(EcuSelection));
        public static readonly DependencyProperty BrandsDependencyProperty = DependencyProperty.Register("Brands",
            typeof(ObservableCollection<ATBrand>), typeof(EcuSelection));
        public static readonly DependencyProperty VehicleTypesBarExpandedDependencyProperty = DependencyProperty.Register("VehicleTypesPanelShown",
            typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty BrandsBarExpandedDependencyProperty = DependencyProperty.Register("BrandPanelShown",
            typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty ModelsBarExpandedDependencyProperty = DependencyProperty.Register("ModelPanelShown",
            typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty EnginesBarExpandedDependencyProperty = DependencyProperty.Register("EnginePanelShown",
            typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty MethodsBarExpandedDependencyProperty = DependencyProperty.Register("MethodPanelShown",
            typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty HasOBDUnlockAndBenchPwdReadDependencyProperty =
            DependencyProperty.Register("HasOBDUnlockAndBenchPwdRead", typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty FilterIsEnabledDependencyProperty =
            DependencyProperty.Register("FilterIsEnabled", typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty UsageDependencyProperty =
            DependencyProperty.Register("SelectionUsage", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty DatalogIsEnabledDependencyProperty =
            DependencyProperty.Register("DatalogIsEnabled", typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty AggregatedProtocolsDependencyProperty =
            DependencyProperty.Register("AggregatedProtocols", typeof(ObservableCollection<AggregatedProtocol>), typeof(EcuSelection));
        public static readonly DependencyProperty IsAnyFilterDisabledinFilterMenuDependencyProperty =
            DependencyProperty.Register("IsAnyFilterDisabledinFilterMenu", typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty ChooseVBMEMDependencyProperty =
            DependencyProperty.Register("ChooseVBMEM", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty TypeNameDependencyProperty =
            DependencyProperty.Register("TypeName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty TypeLogoDependencyProperty =
            DependencyProperty.Register("TypeLogo", typeof(DrawingImage), typeof(EcuSelection));
        public static readonly DependencyProperty BrandNameDependencyProperty =
            DependencyProperty.Register("BrandName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty BrandBrandLogoDependencyProperty =
            DependencyProperty.Register("BrandLogo", typeof(BitmapSource), typeof(EcuSelection));
        public static readonly DependencyProperty ModelNameDependencyProperty =
            DependencyProperty.Register("ModelName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty EngineNameDependencyProperty =
            DependencyProperty.Register("EngineName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty MethodNameDependencyProperty =
            DependencyProperty.Register("MethodName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty EcuNameDependencyProperty =
           DependencyProperty.Register("EcuName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty EcuManufacturerNameDependencyProperty =
            DependencyProperty.Register("EcuManufacturerName", typeof(String), typeof(EcuSelection));
        public static readonly DependencyProperty IsOfflineModeDependencyProperty =
            DependencyProperty.Register("IsOfflineMode", typeof(bool), typeof(EcuSelection));
        public static readonly DependencyProperty FilteredBrandsDependencyProperty =
            DependencyProperty.Register("AllBrands", typeof(List<ATBrand>), typeof(EcuSelection));

        /// <summary>
        /// Wipe transitions exposed for binding. Their setters marshal to the dispatcher through
        /// ATTools.InvokeOnDispatcher, so they can be assigned from a non-UI thread, and their
        /// getters are private.
        /// </summary>
        public static readonly DependencyProperty ForwardWipeTransitionDependencyProperty =
            DependencyProperty.Register("ForwardWipeTransition", typeof(MaterialDesignThemes.Wpf.Transitions.ITransitionWipe), typeof(EcuSelection));
        public static readonly DependencyProperty BackwardWipeTransitionDependencyProperty =
            DependencyProperty.Register("BackwardWipeTransition", typeof(MaterialDesignThemes.Wpf.Transitions.ITransitionWipe), typeof(EcuSelection));

        /// <summary>
        /// Shared converter that maps a vehicle type's string name to the DrawingImage shown in the
        /// breadcrumb. It is used both on selection and in UpdateBreadcrumbLogos.
        /// </summary>
        private static StringDictionaryEntryToLogoConverter logoConverter = new StringDictionaryEntryToLogoConverter();

        private MwProxy middleWareProxy;
        /// <summary>
        /// Tokens for the ECU, TCU and ABCD filter checkboxes. Their handlers add and remove these
        /// exact strings in the usage list, so each Checked/Unchecked pair must use the same
        /// constant.
        /// </summary>
        private static readonly String filterEcu = "FilterECU";
        private static readonly String filterTcu = "FilterTCU";
        private static readonly String filterABCD = "FilterABCD";
        /// <summary>
        /// Threshold for IsAnyFilterDisabledinFilterMenu: the flag is true while fewer than this
        /// many fuel checkboxes are counted as checked.
        /// </summary>
        private static readonly int minFiltersCheckedToEnableMessage = 5;
        /// <summary>
        /// Backs FavoriteBrandSlots; the same collection instance is kept for the control's
        /// lifetime so bindings to it stay valid.
        /// </summary>
        readonly ObservableCollection<FavoriteBrandSlot> favoriteBrandSlots = new ObservableCollection<FavoriteBrandSlot>();

        /// <summary>
        /// Controller tokens. UniqueFilter reads TCU first, then ECU, and if neither is in the
        /// usage list it stops comparing controller types.
        /// </summary>
        private static readonly String usageEcu = "ECU";
        private static readonly String usageTcu = "TCU";
        /// <summary>
        /// Fuel tokens read by UniqueFilter. The three hybrid variants each also admit capabilities
        /// tagged with the generic HYBRID fuel.
        /// </summary>
        private static readonly String fuelGasoline = "Gasoline";
        private static readonly String fuelDiesel = "Diesel";
        private static readonly String fuelHybrid = "Hybrid";
        private static readonly String fuelHybridGasoil = "Gasoline_Hybrid";
        private static readonly String fuelHybridDiesel = "Diesel_Hybrid";
        private static readonly String fuelPluginHybrid = "PlugIn_Hybrid";
        private static readonly String fuelLNG_CNG = "LNG_CNG";
        /// <summary>
        /// Method-type tokens, mapped in UniqueFilter to MethodType.OBD, BENCH, BOOT, DATALOG and
        /// DTC respectively.
        /// </summary>
        private static readonly String filterOBD = "OBD";
        private static readonly String filterNXT = "Bench";
        private static readonly String filterBoot = "Boot";
        private static readonly String filterDatalogs = "Datalogs";
        private static readonly String filterDtcDelete = "DtcDelete";

        /// <summary>
        /// Registry subkey under HKEY_CURRENT_USER where each checkbox state is written as a string
        /// value named by one of the Option constants below.
        /// </summary>
        private const string registrySubKey = @"Software\Britetec\EcuSelection";
        private const string OptionFilterEcu = "OptionFilterEcu";
        private const string OptionFilterTcu = "OptionFilterTcu";
        private const string OptionFilterABCD = "OptionFilterABCD";
        private const string OptionFuelDiesel = "OptionFuelDiesel";
        private const string OptionFuelGasoline = "OptionFuelGasoline";
        private const string OptionFuelLNG_CNG = "OptionFuelLNG_CNG";
        private const string OptionFuelGasHybrid = "OptionFuelGasHybrid";
        private const string OptionFuelDieselHybrid = "OptionFuelDieselHybrid";
        private const string OptionFuelPluginHybrid = "OptionFuelPluginHybrid";
        private const string OptionFilterOBD = "OptionFilterOBD";
        private const string OptionFilterNXT = "OptionFilterNXT";
        private const string OptionFilterBoot = "OptionFilterBoot";
        private const string OptionFilterDatalogs = "OptionFilterDatalogs";
        private const string OptionFilterDtc = "OptionFilterDtc";
        private const string OptionControllerEcu = "OptionControllerEcu";
        private const string OptionControllerTcu = "OptionControllerTcu";

        /// <summary>
        /// Flat source list taken from the last ECU list. Every drill-down level is filled by
        /// scanning it, and CreateHierarchicalListData replaces it on each new list.
        /// </summary>
        private List<AggregatedProtocol> aggregatedProtocols;
        /// <summary>
        /// Decoded vehicle candidates used once a model is chosen to narrow or auto-select the
        /// engine list. ModelSelectionChanged skips that step while it is null, and ResetOperation
        /// clears it.
        /// </summary>
        private Google.Protobuf.Collections.RepeatedField<DecodedVehicle> decodedVehicleCandidates;
        /// <summary>
        /// Capability lookups for the five levels, filled by FillProtocolsFilterCapabilities and
        /// read by UniqueFilter. The engine level uses an (engine id, ECU id, MCU) key because one
        /// engine can appear several times with different ECUs or MCUs.
        /// </summary>
        private readonly Dictionary<int, List<ATFilterCapability>> filtersCapabilityByVehicleType;
        private readonly Dictionary<int, List<ATFilterCapability>> filtersCapabilityByBrand;
        private readonly Dictionary<int, List<ATFilterCapability>> filtersCapabilityByModel;
        private readonly Dictionary<Tuple<int, int, string>, List<ATFilterCapability>> filtersCapabilityByEngine;
        private readonly Dictionary<int, List<ATFilterCapability>> filtersCapabilityByMethod;
        /// <summary>
        /// Exit callback forwarded to BackClickListener when Escape is pressed in a list; the
        /// constructor refuses null.
        /// </summary>
        private readonly MainWindow.BackClickCallBackHandler backClickCallBack;
        /// <summary>
        /// True while the pointer is over an auto-click element: AutoLBtn_MouseEnter sets it and
        /// AutoLBtn_MouseLeave clears it. The *_MouseLeftButtonUp handlers act only while it is
        /// true, and every selection handler clears it, so a single click commits at most once.
        /// </summary>
        private bool mouseLBtnAutoClickCommandPending;
        /// <summary>
        /// Slide-in and slide-out animations for filtersGrid. They are built only when miniatures
        /// are enabled and stay null otherwise.
        /// </summary>
        private Storyboard slideInStoryboard;
        private Storyboard slideOutStoryboard;
        private Stopwatch stopwatch;

        /// <summary>
        /// Shared filter state: a bag of the token strings above. Checkbox handlers add and remove
        /// tokens and UniqueFilter reads them with Contains, so duplicate entries do not change the
        /// result and RemoveAll drops every copy.
        /// </summary>
        List<string> usage = new List<string>();

        /// <summary>
        /// Set while the user only moves the highlight (arrow keys or type-ahead), so the selection
        /// handlers ignore the resulting selection change instead of drilling down. Every commit
        /// path clears it before calling a handler.
        /// </summary>
        bool specialManip = false;

        /// <summary>
        /// Makes the control its own binding source and creates the bound collections and
        /// capability dictionaries before InitializeComponent, so the XAML bindings attach to live
        /// objects. It then loads favorite brands, subscribes to brand-usage and favorites changes,
        /// ECU list updates and the main window's back button, and checks that backClickCallBack is
        /// not null.
        /// </summary>
        public EcuSelection(MainWindow mainWindow, MwProxy middleWareProxy, MainWindow.BackClickCallBackHandler backClickCallBack)
        {
            DataContext = this;
            this.mainWindow = mainWindow;
            MiddleWareProxy = middleWareProxy;
            VehicleTypes = new ObservableCollection<ATVehicleType>();
            Brands = new ObservableCollection<ATBrand>();
            aggregatedProtocols = new List<AggregatedProtocol>();
            AggregatedProtocols = new ObservableCollection<AggregatedProtocol>();
            filtersCapabilityByVehicleType = new Dictionary<int, List<ATFilterCapability>>();
            filtersCapabilityByBrand = new Dictionary<int, List<ATFilterCapability>>();
            filtersCapabilityByModel = new Dictionary<int, List<ATFilterCapability>>();
            filtersCapabilityByEngine = new Dictionary<Tuple<int, int, string>, List<ATFilterCapability>>();
            filtersCapabilityByMethod = new Dictionary<int, List<ATFilterCapability>>();
            ChooseVBMEM = Properties.Resources.SelectVehicleType;

            InitializeComponent();

            UpdateFavoriteBrands();
            // Both store notifications re-run UpdateFavoriteBrands, so the favorite slots follow
            // usage counts and the show-favorites setting.
            BrandUsageStore.SubscribeUsageChanged(UpdateFavoriteBrands);
            BrandUsageStore.SubscribeShowFavoritesChanged(UpdateFavoriteBrands);
            // EcuListUpdated processes only lists served from cache and returns early for the
            // others.
            MiddleWareProxy.EcuListUpdated += EcuListUpdated;
            this.mainWindow.AddBackClickListener(BackClickListener);
            this.backClickCallBack = backClickCallBack ?? throw new ArgumentNullException(nameof(backClickCallBack));

            // Net effect of the panel assignments: all five panels end up hidden. Because
            // MethodPanelShown is set last and its setter sets IsFilterMenuEnabled to the negation
            // of its value, the filter menu ends up enabled.
            VehicleTypesPanelShown = true;
            VehicleTypesPanelShown = false;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = false;

            if (!((App)Application.Current).DisableMiniatures)
            {
                stopwatch = new Stopwatch();

                slideInStoryboard = new Storyboard();
                // Slides filtersGrid in by animating its Margin over 300 ms, from (0,0,-350,0),
                // which pushes it 350 px beyond its right edge, to (-15,0,0,0). The slideOut
                // animation below runs the same two values in reverse.
                var slideIn = new ThicknessAnimation
                {
                    BeginTime = TimeSpan.FromSeconds(0),
                    From = new Thickness(0, 0, -350, 0),
                    To = new Thickness(-15, 0, 0, 0),
                    Duration = new Duration(TimeSpan.FromMilliseconds(300))
                };
                Storyboard.SetTargetName(slideIn, "filtersGrid");
                Storyboard.SetTargetProperty(slideIn, new PropertyPath(FrameworkElement.MarginProperty));
                slideInStoryboard.Children.Add(slideIn);

                slideOutStoryboard = new Storyboard();
                var slideOut = new ThicknessAnimation
                {
                    BeginTime = TimeSpan.FromSeconds(0),
                    From = new Thickness(-15, 0, 0, 0),
                    To = new Thickness(0, 0, -350, 0),
                    Duration = new Duration(TimeSpan.FromMilliseconds(300))
                };
                Storyboard.SetTargetName(slideOut, "filtersGrid");
                Storyboard.SetTargetProperty(slideOut, new PropertyPath(FrameworkElement.MarginProperty));
                slideOutStoryboard.Children.Add(slideOut);
            }

            // Starts empty. SetHierarchicalListData appends every brand of each list passed to it.
            AllBrands = new List<ATBrand>();
        }

        public void AddEcuSelectedCallBack(ATEcuSelectedEventHandler callBack)
        {
            // Subscribers are raised synchronously from MethodsSelectionChanged once a method is
            // chosen.
            EcuIsSelectedEventHandler += callBack;
        }

        public void RemoveEcuSelectedCallBack(ATEcuSelectedEventHandler callBack)
        {
            EcuIsSelectedEventHandler -= callBack;
        }

        public String ChooseVBMEM
        {
            get => (String)GetValue(ChooseVBMEMDependencyProperty);
            set => SetValue(ChooseVBMEMDependencyProperty, value);
        }

        #region WipeTransitions
        public MaterialDesignThemes.Wpf.Transitions.ITransitionWipe ForwardWipeTransition
        {
            private get { return (MaterialDesignThemes.Wpf.Transitions.ITransitionWipe)GetValue(ForwardWipeTransitionDependencyProperty); }
            set { ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(ForwardWipeTransitionDependencyProperty, value)); }
        }

        public MaterialDesignThemes.Wpf.Transitions.ITransitionWipe BackwardWipeTransition
        {
            private get { return (MaterialDesignThemes.Wpf.Transitions.ITransitionWipe)GetValue(BackwardWipeTransitionDependencyProperty); }
            set { ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(BackwardWipeTransitionDependencyProperty, value)); }
        }
        #endregion

        /// <summary>
        /// Count of checked fuel boxes. It starts at zero and changes only through
        /// EvaluateisAnyFilterDisabledinFilterMenuCounter, once per fuel Checked or Unchecked
        /// event.
        /// </summary>
        private int isAnyFilterDisabledinFilterMenuCounter = 0;
        public bool IsAnyFilterDisabledinFilterMenu
        {
            get => (bool)GetValue(IsAnyFilterDisabledinFilterMenuDependencyProperty);
            private set => SetValue(IsAnyFilterDisabledinFilterMenuDependencyProperty, value);
        }
        /// <summary>
        /// Adjusts the counter and recomputes the flag. Example: once the five boxes of
        /// CheckAllFuelFilters raise Checked the count is 5 and the flag is false; unchecking
        /// diesel brings it to 4, and since 4 &lt; 5 the flag turns true.
        /// </summary>
        private void EvaluateisAnyFilterDisabledinFilterMenuCounter(bool isChecked)
        {
            if (isChecked)
                isAnyFilterDisabledinFilterMenuCounter++;
            else
                isAnyFilterDisabledinFilterMenuCounter--;

            IsAnyFilterDisabledinFilterMenu = (isAnyFilterDisabledinFilterMenuCounter < minFiltersCheckedToEnableMessage);
        }

        public bool IsDatalogEnabled
        {
            get => (bool)GetValue(DatalogIsEnabledDependencyProperty);
            private set => SetValue(DatalogIsEnabledDependencyProperty, value);
        }

        public bool IsFilterMenuEnabled
        {
            get => (bool)GetValue(FilterIsEnabledDependencyProperty);
            private set => SetValue(FilterIsEnabledDependencyProperty, value);
        }

        /// <summary>
        /// Each of the first four panel setters recomputes IsFilterMenuEnabled as the OR of the
        /// four non-method panel flags. The method setter sets it to the negation of its own value,
        /// so the setter called last decides. The selection and reset methods always assign
        /// MethodPanelShown last, which leaves the filter menu disabled only on the method step.
        /// </summary>
        public bool VehicleTypesPanelShown
        {
            get => (bool)GetValue(VehicleTypesBarExpandedDependencyProperty);
            private set { SetValue(VehicleTypesBarExpandedDependencyProperty, value); IsFilterMenuEnabled = value || BrandPanelShown || ModelPanelShown || EnginePanelShown; }
        }

        public bool BrandPanelShown
        {
            get => (bool)GetValue(BrandsBarExpandedDependencyProperty);
            private set { SetValue(BrandsBarExpandedDependencyProperty, value); IsFilterMenuEnabled = VehicleTypesPanelShown || value || ModelPanelShown || EnginePanelShown; }
        }

        public bool ModelPanelShown
        {
            get => (bool)GetValue(ModelsBarExpandedDependencyProperty);
            private set { SetValue(ModelsBarExpandedDependencyProperty, value); IsFilterMenuEnabled = VehicleTypesPanelShown || BrandPanelShown || value || EnginePanelShown; }
        }

        public bool EnginePanelShown
        {
            get => (bool)GetValue(EnginesBarExpandedDependencyProperty);
            private set { SetValue(EnginesBarExpandedDependencyProperty, value); IsFilterMenuEnabled = VehicleTypesPanelShown || BrandPanelShown || ModelPanelShown || value; }
        }

        public bool MethodPanelShown
        {
            get => (bool)GetValue(MethodsBarExpandedDependencyProperty);
            private set { SetValue(MethodsBarExpandedDependencyProperty, value); IsFilterMenuEnabled = !value; }
        }

        public MwProxy MiddleWareProxy
        {
            get => middleWareProxy;
            private set => middleWareProxy = value;
        }

        public ObservableCollection<ATVehicleType> VehicleTypes
        {
            get => (ObservableCollection<ATVehicleType>)GetValue(VehicleTypesDependencyProperty);
            private set => SetValue(VehicleTypesDependencyProperty, value);
        }

        public ObservableCollection<ATBrand> Brands
        {
            get => (ObservableCollection<ATBrand>)GetValue(BrandsDependencyProperty);
            private set => SetValue(BrandsDependencyProperty, value);
        }

        public ObservableCollection<FavoriteBrandSlot> FavoriteBrandSlots => favoriteBrandSlots;

        public List<ATBrand> AllBrands
        {
            get => (List<ATBrand>)GetValue(FilteredBrandsDependencyProperty);
            private set => SetValue(FilteredBrandsDependencyProperty, value);
        }

        /// <summary>
        /// Models and Methods are plain readonly collections rather than dependency properties. The
        /// handlers clear and refill them in place, so bindings keep the same instance.
        /// </summary>
        private readonly ObservableCollection<ATModel> models = new ObservableCollection<ATModel>();
        public ObservableCollection<ATModel> Models => models;

        public ObservableCollection<AggregatedProtocol> AggregatedProtocols
        {
            get => (ObservableCollection<AggregatedProtocol>)GetValue(AggregatedProtocolsDependencyProperty);
            private set => SetValue(AggregatedProtocolsDependencyProperty, value);
        }

        private readonly ObservableCollection<ATMethod> methods = new ObservableCollection<ATMethod>();
        public ObservableCollection<ATMethod> Methods => methods;

        /// <summary>
        /// Counts methods whose Picto is OBDPicto or BelPicto and returns true only for a count of
        /// exactly two. Example: one of each gives 2 and true; a single OBDPicto method gives 1 and
        /// false; three matching methods give false.
        /// </summary>
        private bool ComputeHasOBDUnlockAndBenchPwdRead()
        {
            int capabilitiesCounter = 0;
            foreach (var method in Methods)
            {
                if (method.Picto.Equals("OBDPicto") || method.Picto.Equals("BelPicto"))
                    capabilitiesCounter++;
            }

            return capabilitiesCounter == 2;
        }

        public bool HasOBDUnlockAndBenchPwdRead
        {
            get => (bool)GetValue(HasOBDUnlockAndBenchPwdReadDependencyProperty);
            private set => SetValue(HasOBDUnlockAndBenchPwdReadDependencyProperty, value);
        }

        /// <summary>
        /// Forwarded unchanged to the ECU-selected callback together with the protocol.
        /// </summary>
        public String SelectionUsage
        {
            get => (String)GetValue(UsageDependencyProperty);
            set => SetValue(UsageDependencyProperty, value);
        }

        #region Breadcrumb
        /// <summary>
        /// Breadcrumb texts and logos. The selection handlers fill them level by level, and each
        /// reset method nulls the entries for the level it reopens and the levels below it.
        /// </summary>
        public String TypeName
        {
            get => (String)GetValue(TypeNameDependencyProperty);
            set => SetValue(TypeNameDependencyProperty, value);
        }

        public DrawingImage TypeLogo
        {
            get => (DrawingImage)GetValue(TypeLogoDependencyProperty);
            set => SetValue(TypeLogoDependencyProperty, value);
        }

        public String BrandName
        {
            get => (String)GetValue(BrandNameDependencyProperty);
            set => SetValue(BrandNameDependencyProperty, value);
        }

        public BitmapSource BrandLogo
        {
            get => (BitmapSource)GetValue(BrandBrandLogoDependencyProperty);
            set => SetValue(BrandBrandLogoDependencyProperty, value);
        }

        public String ModelName
        {
            get => (String)GetValue(ModelNameDependencyProperty);
            set => SetValue(ModelNameDependencyProperty, value);
        }

        public String EngineName
        {
            get => (String)GetValue(EngineNameDependencyProperty);
            set => SetValue(EngineNameDependencyProperty, value);
        }

        public String MethodName
        {
            get => (String)GetValue(MethodNameDependencyProperty);
            set => SetValue(MethodNameDependencyProperty, value);
        }

        public String EcuName
        {
            get => (String)GetValue(EcuNameDependencyProperty);
            set => SetValue(EcuNameDependencyProperty, value);
        }

        public String EcuManufacturerName
        {
            get => (String)GetValue(EcuManufacturerNameDependencyProperty);
            set => SetValue(EcuManufacturerNameDependencyProperty, value);
        }
        #endregion

        /// <summary>
        /// While true, MethodsSelectionChanged never raises the selection callback and
        /// CreateHierarchicalListData skips the no-selectable-protocol exit path.
        /// </summary>
        public bool IsOfflineMode
        {
            get => (bool)GetValue(IsOfflineModeDependencyProperty);
            set => SetValue(IsOfflineModeDependencyProperty, value);
        }

        /// <summary>
        /// Builds an already-completed source, so WaitForEcuListTask returns a finished task until
        /// a cached list update starts.
        /// </summary>
        private static TaskCompletionSource<bool> EmptyTask()
        {
            var source = new TaskCompletionSource<bool>();
            source.SetResult(true);
            return source;
        }

        /// <summary>
        /// Replaced by a pending source at the start of each cached update and completed in that
        /// update's finally block.
        /// </summary>
        private TaskCompletionSource<bool> ecuListUpdatedTask = EmptyTask();

        /// <summary>
        /// Completes immediately if we were not waiting, or waits until EcuListUpdated was called ans completed.
        /// </summary>
        public Task WaitForEcuListTask()
        {
            // Returns whichever task is current at call time. A caller that asks before an update
            // has started gets the completed task and does not wait for that later update.
            return ecuListUpdatedTask.Task;
        }

        /// <summary>
        /// Handles only lists served from cache. It publishes a new pending task, builds the
        /// hierarchical data on the thread pool, applies it with SetHierarchicalListData and puts
        /// the drawer back on step 0. The finally block completes the task even when building or
        /// applying throws, so callers of WaitForEcuListTask are released either way.
        /// </summary>
        private async void EcuListUpdated(bool fromCache, ATEcuList ecuList)
        {
            if (!fromCache)
                return;

            if (logger.IsDebugEnabled)
                logger.Debug("Ecu list response taken from the ATTools cache.");

            var newEcuListUpdatedTask = new TaskCompletionSource<bool>();
            ecuListUpdatedTask = newEcuListUpdatedTask;

            try
            {
                // CreateHierarchicalListData runs off the dispatcher on this path, which is why it
                // reads IsOfflineMode and shows UI through Dispatcher.Invoke.
                var hierarchicalListData = await Task.Run(() => CreateHierarchicalListData(ecuList));
                SetHierarchicalListData(ecuList, hierarchicalListData);
                ((Selector)drawerHost).SelectedIndex = 0;
            }
            finally
            {
                newEcuListUpdatedTask.TrySetResult(true);
            }
        }

        /// <summary>
        /// Turns every (protocol, method) pair into one ATFilterCapability built from the
        /// controller kind, the method name and the engine fuel name, and files it under all five
        /// level keys. A parent item therefore passes UniqueFilter when any of its descendant
        /// combinations does. Example: if a brand has one method that yields capability A and
        /// another that yields B, the brand's entry holds [A, B], and the brand stays visible when
        /// either A or B matches the checked filters.
        /// </summary>
        private void FillProtocolsFilterCapabilities()
        {
            foreach (AggregatedProtocol p in aggregatedProtocols)
            {
                ATVehicleType vehicleType = new ATVehicleType { Type = p.Brand.VehicleType };
                // A null MCU is keyed as the empty string. UniqueFilter builds the same tuple with
                // the same ?? fallback, and the two keys must stay identical or the engine lookup
                // misses.
                String mcuPrefixed = p.Mcu ?? String.Empty;
                var engEcuMcu = Tuple.Create(p.Engine.Id, p.Ecu.Id, mcuPrefixed);

                foreach (ATMethod m in p.Methods)
                {
                    ATFilterCapability protocolFilterCapability;
                    try
                    {
                        // The constructor can throw FailureException. That method is logged and
                        // left out of all five indexes, so it makes no level visible.
                        protocolFilterCapability = new ATFilterCapability(p.Ecu.IsTCU ? usageTcu : usageEcu, m.Name, p.Engine.FuelName);
                    }
                    catch (FailureException ex)
                    {
                        logger.Warn(ex, "Unable to build the filter capability of method {0} for protocol {1}", m.Name, p);
                        continue;
                    }

                    AddFilterCapability(filtersCapabilityByVehicleType, vehicleType.Index, protocolFilterCapability);
                    AddFilterCapability(filtersCapabilityByBrand, p.Brand.Id, protocolFilterCapability);
                    AddFilterCapability(filtersCapabilityByModel, p.Model.Id, protocolFilterCapability);
                    AddFilterCapability(filtersCapabilityByEngine, engEcuMcu, protocolFilterCapability);
                    AddFilterCapability(filtersCapabilityByMethod, m.Id, protocolFilterCapability);
                }
            }
        }

        /// <summary>
        /// Creates the list for a key on first use and appends the capability only if an equal one
        /// is not already there, so repeated combinations do not grow the list. The duplicate test
        /// relies on ATFilterCapability's equality.
        /// </summary>
        private static void AddFilterCapability<TKey>(Dictionary<TKey, List<ATFilterCapability>> dict, TKey key, ATFilterCapability filterCapability)
        {
            if (!dict.TryGetValue(key, out var capabilities))
            {
                capabilities = new List<ATFilterCapability>();
                dict.Add(key, capabilities);
            }
            if (!capabilities.Contains(filterCapability))
                capabilities.Add(filterCapability);
        }

        /// <summary>
        /// Synchronous path: builds and applies the data on the calling thread, unlike the
        /// thread-pool split in EcuListUpdated.
        /// </summary>
        internal void SetEcuList(ATEcuList ecuList)
        {
            var dataSet = CreateHierarchicalListData(ecuList);
            SetHierarchicalListData(ecuList, dataSet);
        }

        /// <summary>
        /// Returns an empty data set for a null list. Otherwise it replaces aggregatedProtocols,
        /// checks that at least one method is selectable, rebuilds the capability indexes, and
        /// copies the list's brands and contained vehicle types into the result for
        /// SetHierarchicalListData.
        /// </summary>
        private HierarchicalListData CreateHierarchicalListData(ATEcuList ecuList)
        {
            var dataSet = new HierarchicalListData();
            if (ecuList == null)
                return dataSet;

            aggregatedProtocols = ecuList.AggregatedProtocolsList;

            // The inner break leaves only the method loop. The outer loop keeps scanning, which
            // cannot change foundSelectable once it is true.
            bool foundSelectable = false;
            foreach (var aggregatedProtocol in aggregatedProtocols)
            {
                foreach (var method in aggregatedProtocol.Methods)
                {
                    if (method.IsSelectable)
                    {
                        foundSelectable = true;
                        break;
                    }
                }
            }

            // When no method is selectable and the app is online, it sends telemetry with an issue
            // tag and the device id (saveLog true), shows an error box, opens a support page with
            // Process.Start and shuts the application down. All of this is marshalled to the
            // dispatcher, and offline mode skips it.
            if (!foundSelectable && !Dispatcher.Invoke(() => IsOfflineMode))
            {
                Dispatcher.Invoke(() =>
                {
                    middleWareProxy.SendTelemetry(
                      $"EcuListIssue_NoSelectableProtocol_deviceId={mainWindow.DeviceId}", saveLog: true);

                    ATMessageBox.Show(mainWindow.Dispatcher, string.Format(Properties.Resources.EcuListNoSelectableProtocol, Environment.NewLine), Properties.Resources.EcuListError);

                    Process.Start("https://support.example/faq");
                    System.Windows.Application.Current.Shutdown();
                });
            }

            // Runs after aggregatedProtocols is replaced, so capabilities come from the new list.
            // The dictionaries are only ever added to.
            FillProtocolsFilterCapabilities();

            foreach (var brand in ecuList.Brands)
            {
                dataSet.Brands.Add(brand.Value);
            }

            foreach (var vehicletype in ecuList.ContainedVehicleTypes)
            {
                dataSet.VehicleTypes.Add(vehicletype);
            }

            return dataSet;
        }

        /// <summary>
        /// Carrier for the brands and vehicle types built off the dispatcher, handed to
        /// SetHierarchicalListData for the bound collections.
        /// </summary>
        private sealed class HierarchicalListData
        {
            private readonly List<ATBrand> brands = new List<ATBrand>();
            private readonly List<VehicleType> vehicleTypes = new List<VehicleType>();

            public List<ATBrand> Brands => brands;
            public List<VehicleType> VehicleTypes => vehicleTypes;
        }

        /// <summary>
        /// Clears the bound vehicle-type and brand collections even when the list is null, so a
        /// null list empties the first two levels. Brands go into AllBrands here, while the Brands
        /// collection itself is refilled only when a vehicle type is chosen.
        /// </summary>
        private void SetHierarchicalListData(ATEcuList ecuList, HierarchicalListData dataSet)
        {
            VehicleTypes.Clear();
            Brands.Clear();

            if (ecuList == null)
                return;

            foreach (var brand in dataSet.Brands)
            {
                AllBrands.Add(brand);
            }

            foreach (var vehicletype in dataSet.VehicleTypes)
            {
                // Each raw vehicle type is wrapped in a new ATVehicleType. Its Index is the key
                // that UniqueFilter uses in filtersCapabilityByVehicleType.
                VehicleTypes.Add(new ATVehicleType { Type = vehicletype });
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Brand count: {0}", Brands.Count);
        }

        /// <summary>
        /// Raises PropertyChanged for plain CLR properties; dependency properties send their own
        /// change notifications.
        /// </summary>
        private void NotifyChanged(String info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Step 0 to step 1. It resolves the chosen vehicle type, lists the brands of protocols of
        /// that type, sets the type breadcrumb and advances the drawer to index 1. Drill-down runs
        /// only when MainWindow.VehicleTypeSelectionCompleted is set and specialManip is false, so
        /// highlight-only moves just clear Brands. Keyboard and mouse callers pass null for e,
        /// which is never read.
        /// </summary>
        private void VehicleTypesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // item may have changed order in list
            Brands.Clear();

            var listBox = (ListBox)sender;

            // make sure the collection has been updated so we haven't reselected an old index
            listBox.UpdateLayout();

            // get the correct index either from the SelectedIndex or from the current SelectedItem
            int index = listBox.SelectedIndex;
            // Index choice: the selected index; if nothing is selected, the first generated and
            // enabled container; if none qualifies but the list has items, 0. Example: with
            // nothing selected and item 0 disabled, GetFirstItemIndex returns 1.
            if (listBox.SelectedIndex == -1)
            {
                index = GetFirstItemIndex(listBox);
            }

            // if the list has elements but none selected, ensure we select the first one
            if (index == -1 && listBox.Items.Count > 0)
            {
                index = 0;
            }

            listBox.UpdateLayout();
            // ContainerFromIndex returns null when the container for that index has not been
            // generated. The SelectedItem fallback yields a ListBoxItem only when the items are
            // containers themselves; otherwise the selected data item is cast directly further
            // down.
            var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
            if (listBoxItem == null && listBox.SelectedItem != null)
            {
                listBoxItem = listBox.SelectedItem as ListBoxItem;
            }

            if (mainWindow.VehicleTypeSelectionCompleted && !specialManip)
            {
                // Seeds the controller token before filters run: ECU by default, TCU when
                // VBCheckbox is checked. Nothing is added when either token is already present.
                if (!usage.Contains(usageTcu) && !usage.Contains(usageEcu))
                {
                    String item = usageEcu;

                    if (VBCheckbox != null)
                    {
                        if (VBCheckbox.IsChecked ?? false)
                            item = usageTcu;
                    }

                    usage.Add(item);
                }

                ATVehicleType vehicleType = null;

                if (listBoxItem != null)
                {
                    vehicleType = listBoxItem.DataContext as ATVehicleType;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    vehicleType = listBox.SelectedItem as ATVehicleType;
                }
                else
                    return;

                // Keep the selection visual even if the button was not really clicked
                listBox.SelectedIndex = index; // Will come back here
                specialManip = false;

                // The breadcrumb shows the type's ToString text and the logo resolved from
                // TypeAsString through the shared converter.
                TypeName = vehicleType.ToString();
                TypeLogo = (DrawingImage)logoConverter.Convert(vehicleType.TypeAsString, null, null, CultureInfo.InvariantCulture);

                logger.Info("Vehicle Type selected: {0}", vehicleType.ToString());

                // Brands are matched by comparing vehicle-type strings. Contains keeps each brand
                // once even though many protocols share it, and brands appear in first-seen order
                // from aggregatedProtocols.
                foreach (var p in aggregatedProtocols)
                {
                    if (p.Brand.VehicleType.ToString().Equals(vehicleType.Type.ToString()))
                    {
                        if (!Brands.Contains(p.Brand))
                            Brands.Add(p.Brand);
                    }
                }

                if (logger.IsDebugEnabled)
                    logger.Debug("Brand count: {0}", Brands.Count);

                // Opens the brand step. The panel flags change before UpdateFilters so that it
                // picks the brands view, and MethodPanelShown is set last, which leaves the filter
                // menu enabled.
                ChooseVBMEM = Properties.Resources.SelectBrand;
                VehicleTypesPanelShown = false;
                BrandPanelShown = true;
                ModelPanelShown = false;
                EnginePanelShown = false;
                MethodPanelShown = false;
                UpdateFilters();

                // Leaving the mouseLButtonUp to renable the commands for the rest of the chain
                mouseLBtnAutoClickCommandPending = false;
                // Executes the transitioner's next command on drawerHost and then also pins the
                // drawer index to the brand step directly.
                Transitioner.MoveNextCommand.Execute(null, drawerHost);
                ((Selector)drawerHost).SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Step 1 to step 2, following the same pattern as the vehicle-type handler. Gated by
        /// BrandSelectionCompleted and specialManip, it fills Models with the distinct models of
        /// protocols whose brand id matches, sets the brand breadcrumb and moves the drawer to
        /// index 2.
        /// </summary>
        private void BrandsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Models.Clear();

            var listBox = (ListBox)sender;
            listBox.UpdateLayout();

            int index = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                index = GetFirstItemIndex(listBox);
            }

            // if the list has elements but none selected, ensure we select the first one
            if (index == -1 && listBox.Items.Count > 0)
            {
                index = 0;
            }

            listBox.UpdateLayout();
            var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
            if (listBoxItem == null && listBox.SelectedItem != null)
            {
                listBoxItem = listBox.SelectedItem as ListBoxItem;
            }

            // Only the brand completion flag is tested here; the vehicle-type flag is not.
            if (mainWindow.BrandSelectionCompleted && !specialManip)
            {
                if (!usage.Contains(usageTcu) && !usage.Contains(usageEcu))
                {
                    String item = usageEcu;

                    if (VBCheckbox != null)
                    {
                        if (VBCheckbox.IsChecked ?? false)
                            item = usageTcu;
                    }

                    usage.Add(item);
                }

                ATBrand brand = null;

                if (listBoxItem != null)
                {
                    brand = listBoxItem.DataContext as ATBrand;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    brand = listBox.SelectedItem as ATBrand;
                }
                else
                    return;

                // Keep the selection visual even if the button was not really clicked
                listBox.SelectedIndex = index; // Will come back here
                specialManip = false;

                BrandName = brand.Name;
                BrandLogo = brand.Logo;

                logger.Info("Brand selected: {0}", brand.Name);

                // Models are found through the brand id rather than object identity, and Contains
                // relies on ATModel equality to drop repeats.
                foreach (var p in aggregatedProtocols)
                {
                    if (p.Brand.Id == brand.Id)
                    {
                        if (!Models.Contains(p.Model))
                            Models.Add(p.Model);
                    }
                }

                if (logger.IsDebugEnabled)
                    logger.Debug("Model count: {0}", Models.Count);

                ChooseVBMEM = Properties.Resources.SelectModel;
                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = true;
                EnginePanelShown = false;
                MethodPanelShown = false;
                UpdateFilters();

                // Leaving the mouseLButtonUp to renable the commands for the rest of the chain
                mouseLBtnAutoClickCommandPending = false;
                Transitioner.MoveNextCommand.Execute(null, drawerHost);
                ((Selector)drawerHost).SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Guard shared by the model, engine and method handlers. It is set to the index being
        /// processed before SelectedIndex is reassigned, so the SelectionChanged that assignment
        /// raises sees the same index and is skipped. It is reset to -1 when the step ends, so the
        /// next real choice is processed even if it has the same index.
        /// </summary>
        int previousSelectedIndex_Engine_Method_lb = -1;
        /// <summary>
        /// Step 2 to step 3. It fills AggregatedProtocols with every protocol of the chosen model,
        /// sorts each protocol's methods by SortingWeight in place, and then, if decoded candidates
        /// exist, uses them to narrow or auto-select the engine. It requires the brand and model
        /// completion flags, the index guard and no highlight-only move.
        /// </summary>
        private void ModelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AggregatedProtocols.Clear();

            var listBox = (ListBox)sender;
            listBox.UpdateLayout();

            int index = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                index = GetFirstItemIndex(listBox);
            }

            // if the list has elements but none selected, ensure we select the first one
            if (index == -1 && listBox.Items.Count > 0)
            {
                index = 0;
            }

            listBox.UpdateLayout();
            var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;

            // previousSelectedIndex_Engine_Method_lb - A HACK to avoid double processing of the selection change event
            if (previousSelectedIndex_Engine_Method_lb != index && mainWindow.BrandSelectionCompleted && mainWindow.ModelSelectionCompleted && !specialManip)
            {
                previousSelectedIndex_Engine_Method_lb = index;
                ATModel model = null;

                if (listBoxItem != null)
                {
                    model = listBoxItem.DataContext as ATModel;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    model = listBox.SelectedItem as ATModel;
                }
                else
                    return;

                // Keep the selection visual even if the button was not really clicked
                specialManip = false;
                // Here specialManip is cleared before SelectedIndex is reassigned; the
                // SelectionChanged this raises is stopped by the index guard instead.
                listBox.SelectedIndex = index; // Will come back here

                ModelName = model.Fullname;

                logger.Info("Model selected: {0}, {1}", model.Fullname, model.Id);

                foreach (var p in aggregatedProtocols)
                {
                    if (p.Model.Id == model.Id)
                    {
                        // Sorting changes the shared protocol object, so the new method order
                        // carries over to every later view of that protocol. Example: weights 3,
                        // 1, 2 become 1, 2, 3.
                        p.Methods.Sort((ATMethod x, ATMethod y) => x.SortingWeight.CompareTo(y.SortingWeight));
                        AggregatedProtocols.Add(p);
                    }
                }
                if (logger.IsDebugEnabled)
                        logger.Debug("Engines count: {0}", AggregatedProtocols.Count);

                ChooseVBMEM = Properties.Resources.SelectEcu;
                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = false;
                EnginePanelShown = true;
                MethodPanelShown = false;
                UpdateFilters();

                // Leaving the mouseLButtonUp to renable the commands for the rest of the chain
                mouseLBtnAutoClickCommandPending = false;
                Transitioner.MoveNextCommand.Execute(null, drawerHost);
                ((Selector)drawerHost).SelectedIndex = 3;

                // Reset before narrowing, so that an auto-selection from
                // UpdateFilteredProtocolsList passes EngineSelectionChanged's index guard.
                previousSelectedIndex_Engine_Method_lb = -1;
                if (decodedVehicleCandidates != null)
                    UpdateFilteredProtocolsList(decodedVehicleCandidates);
            }
        }

        /// <summary>
        /// Step 3 to step 4. It closes the right filter drawer, copies the chosen protocol's
        /// methods into Methods, fills the ECU and engine breadcrumbs and recomputes
        /// HasOBDUnlockAndBenchPwdRead. It requires the brand, model and engine completion flags,
        /// the index guard and no highlight-only move.
        /// </summary>
        private void EngineSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            filtersDrawerEcu.IsRightDrawerOpen = false;
            Methods.Clear();

            var listBox = (ListBox)sender;
            listBox.UpdateLayout();

            int index = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                index = GetFirstItemIndex(listBox);
            }

            // if the list has elements but none selected, ensure we select the first one
            if (index == -1 && listBox.Items.Count > 0)
            {
                index = 0;
            }

            listBox.UpdateLayout();
            var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;

            // previousSelectedIndex_Engine_Method_lb: A HACK to avoid double processing of the selection change event see ModelSelectionChanged
            if (previousSelectedIndex_Engine_Method_lb != index && mainWindow.BrandSelectionCompleted && mainWindow.ModelSelectionCompleted && mainWindow.EngineSelectionCompleted && !specialManip)
            {
                previousSelectedIndex_Engine_Method_lb = index;
                AggregatedProtocol prot = null;

                if (listBoxItem != null)
                {
                    prot = listBoxItem.DataContext as AggregatedProtocol;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    prot = listBox.SelectedItem as AggregatedProtocol;
                }
                else
                    return;

                // Keep the selection visual even if the button was not really clicked
                specialManip = false;
                listBox.SelectedIndex = index; // Will come back here

                // The fuel name is logged in lower case using the invariant culture, so the log
                // text does not depend on the machine's locale.
                logger.Info("Engine selected: {0}, {1}, ECU: {2}, MCU: {3}", prot.Engine.FuelName.ToLower(CultureInfo.InvariantCulture), prot.Engine.Fullname, prot.Ecu.Name, prot.Mcu);

                EcuName = prot.Ecu.Name;
                EcuManufacturerName = prot.Ecu.ManufacturerName;

                EngineName = prot.Engine.Fullname;
                foreach (ATMethod m in prot.Methods)
                {
                    Methods.Add(m);
                }
                // Recomputed only after every method has been added, since the count runs over the
                // whole Methods collection.
                HasOBDUnlockAndBenchPwdRead = ComputeHasOBDUnlockAndBenchPwdRead();

                if (logger.IsDebugEnabled)
                    logger.Debug("Methods count: {0}", Methods.Count);

                // MethodPanelShown is set last, and to true, which disables the filter menu on the
                // method step.
                ChooseVBMEM = Properties.Resources.Operations;
                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = false;
                EnginePanelShown = false;
                MethodPanelShown = true;
                UpdateFilters();

                // Leaving the mouseLButtonUp to renable the commands for the rest of the chain
                mouseLBtnAutoClickCommandPending = false;
                Transitioner.MoveNextCommand.Execute(null, drawerHost);
                ((Selector)drawerHost).SelectedIndex = 4;

                previousSelectedIndex_Engine_Method_lb = -1;
            }
        }

        /// <summary>
        /// Final step. It requires a subscriber, the brand, model, engine and method completion
        /// flags, the index guard, no highlight-only move and online mode. It hides all panels,
        /// sets every completion flag, keeps the drawer on index 4, resolves the concrete protocol
        /// and raises the callback.
        /// </summary>
        private void MethodsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox)sender;
            listBox.UpdateLayout();

            int index = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                index = GetFirstItemIndex(listBox);
            }

            // if the list has elements but none selected, ensure we select the first one
            if (index == -1 && listBox.Items.Count > 0)
            {
                index = 0;
            }

            listBox.UpdateLayout();
            var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;

            if (EcuIsSelectedEventHandler != null && previousSelectedIndex_Engine_Method_lb != index && mainWindow.BrandSelectionCompleted && mainWindow.ModelSelectionCompleted && mainWindow.EngineSelectionCompleted && mainWindow.MethodSelectionCompleted && !specialManip && !IsOfflineMode)
            {
                previousSelectedIndex_Engine_Method_lb = index;
                ATMethod mtd = null;

                if (listBoxItem != null)
                {
                    mtd = listBoxItem.DataContext as ATMethod;
                }
                else if (listBoxItem == null && listBox.SelectedItem != null)
                {
                    mtd = listBox.SelectedItem as ATMethod;
                }
                else
                    return;

                // Keep the selection visual even if the button was not really clicked
                specialManip = false;
                listBox.SelectedIndex = index; // Will come back here

                logger.Info("Method selected: {0}, {1}", mtd.Name, mtd.Subtitle);

                VehicleTypesPanelShown = false;
                BrandPanelShown = false;
                ModelPanelShown = false;
                EnginePanelShown = false;
                MethodPanelShown = false;

                // Every completion flag is left true, so later selection events on any level pass
                // their gates until a reset clears them.
                mainWindow.VehicleTypeSelectionCompleted = true;
                mainWindow.BrandSelectionCompleted = true;
                mainWindow.ModelSelectionCompleted = true;
                mainWindow.EngineSelectionCompleted = true;
                mainWindow.MethodSelectionCompleted = true;

                mouseLBtnAutoClickCommandPending = false;
                ((Selector)drawerHost).SelectedIndex = 4;

                previousSelectedIndex_Engine_Method_lb = -1;

                // Found the corresponding protocol
                ATProtocol protoc = null;
                // Looks inside the engine entry chosen on step 3 for the protocol whose method
                // matches both id and name. If none matches, protoc stays null and null is passed
                // to the callback.
                foreach (var p in (EngineBar.SelectedItem as AggregatedProtocol).Protocols)
                {
                    if (p.Method.Id == mtd.Id && p.Method.Name == mtd.Name)
                    {
                        protoc = p;
                        break;
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Model.SelectedIndex = " + listBox.SelectedIndex.ToString());
                    logger.Debug("Protocol is : " + (listBox.SelectedItem as ATMethod).Name + ", " + (listBox.SelectedItem as ATMethod).Subtitle);
                }

                // The event is invoked synchronously, so subscribers run before this handler
                // returns.
                EcuIsSelectedEventHandler(protoc, SelectionUsage, mainWindow.QuickSearch.LatestQuery);
            }
        }

        /// <summary>
        /// Narrows the engine list using decoded names. An axis with no names imposes no
        /// constraint, and with neither axis there is nothing to do. Candidates must also pass
        /// UniqueFilter. Example: engine names {"e1"}, no ECU names and three listed protocols, two
        /// of which have engine e1 in any letter case: the count is 2, so AggregatedProtocols is
        /// refilled with those two. Had only one matched, it would have been selected
        /// automatically.
        /// </summary>
        private void UpdateFilteredProtocolsList(Google.Protobuf.Collections.RepeatedField<DecodedVehicle> decodedVehicles)
        {
            var engineNames = GetUniqueDecodedVehicleNames(decodedVehicles, vbm => vbm.Engine?.Name);
            var ecuNames = GetUniqueDecodedVehicleNames(decodedVehicles, vbm => vbm.Ecu?.Name);

            if (engineNames.Count == 0 && ecuNames.Count == 0)
                return; // No engine/ecu information to establish the apropriate answer

            // Names are compared ordinal and case-insensitively; a protocol with a null Engine or
            // Ecu fails any axis that has names.
            List<AggregatedProtocol> potentialAggregatedProtocols = AggregatedProtocols
                .Where(p => engineNames.Count == 0 || (p.Engine != null && engineNames.Any(n => n.Equals(p.Engine.Name, StringComparison.OrdinalIgnoreCase))))
                .Where(p => ecuNames.Count == 0 || (p.Ecu != null && ecuNames.Any(n => n.Equals(p.Ecu.Name, StringComparison.OrdinalIgnoreCase))))
                .Where(UniqueFilter)
                .ToList();

            // Used only in the log messages below.
            string searchedEcuallNames = string.Join("; ", engineNames.Concat(ecuNames));

            // With no match the engine list is left unchanged, and the user picks from the full
            // list.
            if (potentialAggregatedProtocols.Count == 0) // Found no compatible protocols?
            {
                logger.Info("Available protocols are NOT matching the detected Engine or Ecu names: {0}.", searchedEcuallNames);
            }
            else if (potentialAggregatedProtocols.Count > 1) // Found multiple compatible protocols?
            {
                FillDatatsetFromItems(AggregatedProtocols, potentialAggregatedProtocols);
                logger.Info("Found {0} protocols matching the detected Engine or Ecu names: {1}", potentialAggregatedProtocols.Count, searchedEcuallNames);
            }
            else
            {
                logger.Info("Only one compatible protocol found for the detected Engine or Ecu names: {0}.", searchedEcuallNames);
                // Auto-selection: SelectItem sets EngineBar's selection, then sets
                // EngineSelectionCompleted before calling EngineSelectionChanged, so its gate
                // passes.
                SelectItem(EngineBar, potentialAggregatedProtocols[0], new Action(() => mainWindow.EngineSelectionCompleted = true), new Action(() => this.EngineSelectionChanged(this.EngineBar, null)));
            }
        }

        /// <summary>
        /// Keeps models whose Name matches modelName case-insensitively. With a version given it
        /// prefers those that also have a matching Version, and falls back to the name matches when
        /// none do. Example: names match models A and B, only B has the version → [B]; if neither
        /// has it → [A, B].
        /// </summary>
        static List<ATModel> FindMatchingModel(IEnumerable<ATModel> potentialModels, string modelName, string version)
        {
            var matchingModels = potentialModels.Where(model => model.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase)).ToList();

            if(String.IsNullOrEmpty(version))
                return matchingModels;

            var matchingVersionAndModels = matchingModels.Where(model => model.HasVersion && model.Version.Equals(version, StringComparison.OrdinalIgnoreCase)).ToList();
            return (matchingVersionAndModels.Count > 0) ? matchingVersionAndModels: matchingModels;
        }

        /// <summary>
        /// Returns the one trimmed name shared by every candidate, compared case-insensitively,
        /// keeping the first spelling. It returns null as soon as a name is null or blank, or when
        /// two names differ, and also for an empty collection, because uniqueName is never set.
        /// </summary>
        static String SelectUniqueDecodedVehicleName(Google.Protobuf.Collections.RepeatedField<DecodedVehicle> decodedVehicles, Func<DecodedVehicle, string> nameSelector)
        {
            string uniqueName = null;
            foreach (var decodedVehicle in decodedVehicles)
            {
                var name = nameSelector(decodedVehicle)?.Trim();
                if (string.IsNullOrEmpty(name))
                    return null; // An undetected element: can not pinpoint a unique answer
                if (uniqueName == null)
                    uniqueName = name;
                else if (!uniqueName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return null; // Different candidates: can not pinpoint a unique answer
            }
            return uniqueName;
        }

        /// <summary>
        /// Trims each selected name, drops null and blank ones and removes case-insensitive
        /// duplicates, keeping the first spelling. Example: [" ABC ", "abc", null, "DEF"] gives
        /// ["ABC", "DEF"].
        /// </summary>
        static List<string> GetUniqueDecodedVehicleNames(Google.Protobuf.Collections.RepeatedField<DecodedVehicle> decodedVehicles, Func<DecodedVehicle, string> nameSelector)
        {
            return decodedVehicles
                .Select(vbm => nameSelector(vbm)?.Trim())
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Narrows a list to the items whose selected string matches one of the decoded names, but
        /// only when there are at least two distinct names; with fewer it logs and returns. Matches
        /// are gathered in candidate order, duplicates removed with the default equality, and the
        /// list is replaced only if something matched. The count, which may be 0, is logged either
        /// way.
        /// </summary>
        static void FilterHierarchyOnPotentialAggregatedProtocolsFrom<T>(ObservableCollection<T> originalList, Google.Protobuf.Collections.RepeatedField<DecodedVehicle> decodedVehicles, Func<DecodedVehicle, string> infoSelector, Func<T, string> dataSelector, string listBoxName)
        {
            List<string> candidateNames = GetUniqueDecodedVehicleNames(decodedVehicles, infoSelector);
            if (candidateNames.Count < 2)
            {
                logger.Info("Not enough decoded candidates to narrow the listbox <{0}>", listBoxName);
                return;
            }

            List<T> potentialItems = candidateNames
                .SelectMany(criteria => originalList.Where(info => dataSelector(info).Equals(criteria, StringComparison.OrdinalIgnoreCase)))
                .Distinct()
                .ToList();

            if (potentialItems.Count > 0)
                FillDatatsetFromItems(originalList, potentialItems);

            logger.Info("Narrowed the listbox <{0}> with the candidates <{1}> to {2} items", listBoxName, String.Join("; ", candidateNames), potentialItems.Count);
        }

        /// <summary>
        /// Returns the item only when exactly one item satisfies the predicate; zero or several
        /// matches give null.
        /// </summary>
        static T SingleMatchOrDefault<T>(IEnumerable<T> items, Func<T, bool> predicate) where T : class
        {
            var matchingItems = items.Where(predicate).ToList();
            if (matchingItems.Count != 1)
                return default(T);

            return matchingItems[0];
        }

        /// <summary>
        /// Replaces the contents in place with Clear then Add, keeping the same collection instance
        /// bound to its view; each Add raises its own change notification.
        /// </summary>
        static void FillDatatsetFromItems<T>(ObservableCollection<T> dataSet, IEnumerable<T> items)
        {
            dataSet.Clear();
            foreach (var i in items)
            {
                dataSet.Add(i);
            }
        }

        /// <summary>
        /// Order matters: the selection is set first, specialManip is cleared, then completion sets
        /// the gate flag, and finally selection runs the handler explicitly.
        /// </summary>
        private void SelectItem(ListBox listBox, object item, Action completion, Action selection)
        {
            listBox.SelectedItem = item;
            specialManip = false;
            completion();
            selection();
        }

        /// <summary>
        /// Reopens the method step. The drawer stays at index 4 and MethodReset clears only the
        /// method completion flag and the related breadcrumbs.
        /// </summary>
        public void MouseLBtnEcuSelectedReset()
        {
            ((Selector)drawerHost).SelectedIndex = 4;
            MethodReset();
        }

        /// <summary>
        /// Full reset back to step 0. The completion flags are cleared before the list selections
        /// are nulled, so the SelectionChanged events raised by nulling fail their gates and do not
        /// drill down. Decoded candidates are dropped and the vehicle-type view is filtered again.
        /// </summary>
        public void ResetOperation()
        {
            decodedVehicleCandidates = null;
            mainWindow.MethodSelectionCompleted = false;
            mainWindow.EngineSelectionCompleted = false;
            mainWindow.ModelSelectionCompleted = false;
            mainWindow.BrandSelectionCompleted = false;
            mainWindow.VehicleTypeSelectionCompleted = false;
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
            ((Selector)drawerHost).SelectedIndex = 0;
            VehicleTypesBar.SelectedItem = null;
            BrandBar.SelectedItem = null;
            ModelBar.SelectedItem = null;
            EngineBar.SelectedItem = null;
            MethodBar.SelectedItem = null;
            UpdateFilters();
        }

        /// <summary>
        /// Reopens step 1. It clears the completion flags from brand downwards and the breadcrumbs
        /// below vehicle type; the type breadcrumb and the list selections are kept.
        /// </summary>
        private void BrandReset()
        {
            mainWindow.MethodSelectionCompleted = false;
            mainWindow.EngineSelectionCompleted = false;
            mainWindow.ModelSelectionCompleted = false;
            mainWindow.BrandSelectionCompleted = false;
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
            UpdateFilters();
        }

        /// <summary>
        /// Reopens step 2. It clears the model, engine and method flags and breadcrumbs; the brand
        /// and type breadcrumbs stay.
        /// </summary>
        private void ModelReset()
        {
            mainWindow.MethodSelectionCompleted = false;
            mainWindow.EngineSelectionCompleted = false;
            mainWindow.ModelSelectionCompleted = false;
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
            UpdateFilters();
        }

        /// <summary>
        /// Reopens step 3. It clears the engine and method flags and the engine and ECU
        /// breadcrumbs.
        /// </summary>
        private void EngineReset()
        {
            mainWindow.MethodSelectionCompleted = false;
            mainWindow.EngineSelectionCompleted = false;
            ChooseVBMEM = Properties.Resources.SelectEcu;
            EngineName = null;
            EcuManufacturerName = null;
            EcuName = null;
            VehicleTypesPanelShown = false;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = true;
            MethodPanelShown = false;
            UpdateFilters();
        }

        /// <summary>
        /// Reopens step 4. It clears only the method completion flag, but also blanks the engine,
        /// ECU and method breadcrumb texts.
        /// </summary>
        private void MethodReset()
        {
            mainWindow.MethodSelectionCompleted = false;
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
            UpdateFilters();
        }

        /// <summary>
        /// Back button and Escape. It is ignored while the control is hidden. On the vehicle-type
        /// step without quick search it clears the selection and invokes the exit callback.
        /// Otherwise it ends an active quick search and reopens the previous step.
        /// </summary>
        private void BackClickListener(MainWindow.BackClickCallBackHandler callback)
        {
            // avoid event if hidden
            if (!IsVisible)
                return;

            if (VehicleTypesPanelShown && !mainWindow.QuickSearch.IsQuickSearch)
            {
                // The current gui contains no deeper hierarchy: exit the gui
                VehicleTypesBar.SelectedIndex = -1;
                callback.Invoke();
            }
            else
            {
                if(mainWindow.QuickSearch.IsQuickSearch)
                {
                    // The telemetry payload is a JSON object with the screen name, the latest
                    // query (an empty string when null) and the action "back". It is built before
                    // Deactivate is called, so it captures the query from the search that is still
                    // active.
                    var bckInfo = JsonConvert.SerializeObject(new { screen = "EcuSelection", ecu = mainWindow.QuickSearch.LatestQuery ?? string.Empty, action = "back" });
                    middleWareProxy.SendTelemetryAsync(null, "UserAction", bckInfo, null, null, true);
                    mainWindow.QuickSearch.Deactivate();
                }

                // Goes back exactly one step: drawer index n reopens step n-1 through
                // DrawerSelectedItemMethodReset. Index 0 and any other value do nothing further.
                switch (drawerHost.SelectedIndex)
                {
                    default:
                        break;
                    case 4:
                        DrawerSelectedItemMethodReset(3);
                        break;
                    case 3:
                        DrawerSelectedItemMethodReset(2);
                        break;
                    case 2:
                        DrawerSelectedItemMethodReset(1);
                        break;
                    case 1:
                        DrawerSelectedItemMethodReset(0);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first index whose container is generated and enabled, or -1 for a null or
        /// empty list or when none qualifies. Containers that virtualization has not generated come
        /// back null and are skipped.
        /// </summary>
        private int GetFirstItemIndex(ListBox listBox)
        {
            if (listBox == null)
                return -1;
            if (listBox.Items.Count == 0)
                return -1;

            listBox.UpdateLayout();
            for (int i = 0; i < listBox.ItemContainerGenerator.Items.Count; i++)
            {
                var current = listBox.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (current != null && current.IsEnabled)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gives logical and keyboard focus to the selected item's container, or to the first
        /// enabled one when nothing is selected. An index of -1 or one past the item count does
        /// nothing.
        /// </summary>
        private void ScrollToCurrentBestItemInListBox(ListBox listBox)
        {
            UpdateLayout();

            // get the correct index either from the SelectedIndex or from the current SelectedItem
            int index = listBox.SelectedIndex;
            if (listBox.SelectedIndex == -1)
            {
                index = GetFirstItemIndex(listBox);
            }

            if (index > -1 && index < listBox.Items.Count)
            {
                UpdateLayout();
                var listBoxItem = listBox.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                listBoxItem?.Focus();
                Keyboard.Focus(listBoxItem);
            }
        }

        /// <summary>
        /// Focuses inside the list of the first panel flag found set, in drill-down order; a shown
        /// panel whose list is empty gets no focus.
        /// </summary>
        private void UpdateFocusInCurrentList()
        {
            if (VehicleTypesPanelShown && VehicleTypesBar.Items.Count > 0)
            {
                ScrollToCurrentBestItemInListBox(VehicleTypesBar);
            }
            else if (BrandPanelShown && BrandBar.Items.Count > 0)
            {
                ScrollToCurrentBestItemInListBox(BrandBar);
            }
            else if (ModelPanelShown && ModelBar.Items.Count > 0)
            {
                ScrollToCurrentBestItemInListBox(ModelBar);
            }
            else if (EnginePanelShown && EngineBar.Items.Count > 0)
            {
                ScrollToCurrentBestItemInListBox(EngineBar);
            }
            else if (MethodPanelShown && MethodBar.Items.Count > 0)
            {
                ScrollToCurrentBestItemInListBox(MethodBar);
            }
        }

        /// <summary>
        /// Lazy logo loading for an Image inside a list item. Its DataContext is either a protocol,
        /// whose brand is used, or a brand. Only brands without a logo are fetched, passing the
        /// proxy's cancellation token and the dark-mode flag. Because the method is async void,
        /// every exception is caught and logged here rather than escaping to the dispatcher.
        /// </summary>
        private async void DrawerItemChangedEvent(object sender, RoutedEventArgs e)
        {
            var img = sender as Image;

            try
            {
                // Brand logo
                var brand = (img.DataContext is ATProtocol) ? (img.DataContext as ATProtocol).Brand : img.DataContext as ATBrand;
                if (brand != null && brand.Logo == null)
                {
                    // Already triggers PropertyChanged
                    await ATTools.GetBrandLogoAsync(Dispatcher, MiddleWareProxy, brand, MiddleWareProxy.tokenSource.Token, mainWindow.IsDarkModeEnabled, false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Image item loading exception: {0}");
            }
        }

        /// <summary>
        /// Same lazy pattern for model miniatures. It returns at once when miniatures are disabled,
        /// and fetches only when the model has no miniature yet.
        /// </summary>
        private async void DrawerItemChangedMiniatureEvent(object sender, RoutedEventArgs e)
        {
            try
            {
                if (((App)Application.Current).DisableMiniatures)
                    return;

                var img = sender as Image;

                // Product image/thumbnail
                var model = (img.DataContext is ATProtocol) ? (img.DataContext as ATProtocol).Model : img.DataContext as ATModel;
                if (model != null && model.Miniature == null)
                {
                    // Already triggers PropertyChanged
                    await ATTools.GetModelMiniatureAsync(Dispatcher, MiddleWareProxy, model, MiddleWareProxy.tokenSource.Token);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Image miniature item loading exception: {0}");
            }
        }

        /// <summary>
        /// Runs on every visibility change. It disarms the pending click, clears the breadcrumbs
        /// when the drawer is on step 0, and restores item focus on the method step. When the
        /// control ends up hidden it clears all completion flags. When it is shown it makes sure
        /// the usage list holds a controller token.
        /// </summary>
        void ucEcuSel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            mouseLBtnAutoClickCommandPending = false;

            // oldUsage and newUsage hold the previous and new IsVisible values.
            bool oldUsage = (bool)e.OldValue;
            bool newUsage = (bool)e.NewValue;

            if (((Selector)drawerHost).SelectedIndex == 0)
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
                VehicleTypesBar.Focus();
            }
            else if (((Selector)drawerHost).SelectedIndex == 4 && MethodBar.SelectedItem != null)
            {
                if (newUsage)
                {
                    // Focus the ListBoxItem container to ensure the correct styling
                    // for focused/selected items.
                    ListBoxItem current = MethodBar.ItemContainerGenerator.ContainerFromIndex(MethodBar.SelectedIndex) as ListBoxItem;
                    current?.Focus();
                    Keyboard.Focus(current);
                }
                else if(oldUsage && !mainWindow.QuickSearch.IsQuickSearch)
                {
                    // Hidden on the method step with a method selected and quick search not
                    // active: quick search is deactivated and newUsage is forced to true, so the
                    // completion flags below are kept.
                    mainWindow.QuickSearch.Deactivate();
                    newUsage = true;
                }
            }

            // The completion flags and specialManip are cleared whenever the control is hidden on
            // any other step, so the handlers stay inert until the user selects again.
            if (!newUsage)
            {
                mainWindow.VehicleTypeSelectionCompleted = false;
                mainWindow.BrandSelectionCompleted = false;
                mainWindow.ModelSelectionCompleted = false;
                mainWindow.EngineSelectionCompleted = false;
                mainWindow.MethodSelectionCompleted = false;
                specialManip = false;
                return;
            }

            // Same ECU/TCU seeding as in the selection handlers: TCU when VBCheckbox is checked,
            // ECU otherwise, and only when neither token is present.
            if (!usage.Contains(usageTcu) && !usage.Contains(usageEcu))
            {
                String item = usageEcu;

                if (VBCheckbox != null)
                {
                    if (VBCheckbox.IsChecked ?? false)
                        item = usageTcu;
                }

                usage.Add(item);
            }
        }

        #region KeyboardAndMouseSelect
        /// <summary>
        /// Shared keyboard logic for the five lists. Escape goes back, Enter commits the
        /// highlighted item of the sending list, Ctrl and E to H pass through, letters and NumPad
        /// digits do type-ahead, and arrow keys bring the selected item's container into view when
        /// it is missing.
        /// </summary>
        private void ListBoxKeyDown(object sender, ListBox previousListBox, ListBox nextListBox, KeyEventArgs e)
        {
            var listBox = sender as ListBox;
            // Restores the drawer's saved command bindings so that the transitioner commands
            // executed by the handlers below can run; the commit and back paths clear them again.
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);

            switch (e.Key)
            {
                case Key.Escape:
                    specialManip = false;
                    drawerHost.CommandBindings.Clear();
                    BackClickListener(backClickCallBack);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    specialManip = false;
                    // Enter sets the level's completion flag before calling its handler so the
                    // handler's gate passes; on the brand list the choice is also recorded with
                    // RegisterBrandUsage.
                    if (listBox == VehicleTypesBar)
                    {
                        mainWindow.VehicleTypeSelectionCompleted = true;
                        VehicleTypesSelectionChanged(sender, null);
                    }
                    else if (listBox == BrandBar)
                    {
                        mainWindow.BrandSelectionCompleted = true;
                        BrandsSelectionChanged(sender, null);
                        RegisterBrandUsage();
                    }
                    else if (listBox == ModelBar)
                    {
                        mainWindow.ModelSelectionCompleted = true;
                        ModelSelectionChanged(sender, null);
                    }
                    else if (listBox == EngineBar)
                    {
                        mainWindow.EngineSelectionCompleted = true;
                        EngineSelectionChanged(sender, null);
                    }
                    else if (listBox == MethodBar)
                    {
                        mainWindow.MethodSelectionCompleted = true;
                        MethodsSelectionChanged(sender, null);
                    }
                    UpdateFocusInCurrentList();
                    drawerHost.CommandBindings.Clear();
                    break;
                // Ctrl and the letters E, F, G and H leave the event unhandled and skip
                // type-ahead, so they reach other key handling.
                case Key.LeftCtrl:
                case Key.RightCtrl:
                case Key.E:
                case Key.F:
                case Key.G:
                case Key.H:
                    e.Handled = false;
                    return;
                default:
                    // Any other key is first treated as a highlight-only move.
                    specialManip = true;
                    var keyName = e.Key.ToString();
                    // Strips the NumPad prefix, so NumPad7 becomes "7". Top-row digits are named
                    // D0 to D9, two characters long, so they fail the length test and get no
                    // type-ahead.
                    if (keyName.StartsWith("NumPad"))
                        keyName = keyName.Substring(6);

                    if (keyName.Length == 1 && (char.IsLetter(keyName[0]) || char.IsNumber(keyName[0])))
                    {
                        // Type-ahead: focuses the first item whose SearchableName starts with the
                        // typed character, compared in lower case under the invariant culture.
                        // Example: typing R on the brand list jumps to the first name starting
                        // with r or R. Items that are not searchable are logged and skipped.
                        foreach (object item in listBox.Items)
                        {
                            var searchable = item as IATSearchableItem;
                            if (searchable == null)
                            {
                                logger.Error("Unexpected item in the list: it can not be searched.");
                            }
                            else if (searchable.SearchableName.ToLower(CultureInfo.InvariantCulture).StartsWith(keyName.ToLower(CultureInfo.InvariantCulture)))
                            {
                                specialManip = true;
                                FocusItemContainer(listBox, item);
                                e.Handled = true;
                                return;
                            }
                        }
                        break;
                    }

                    // Arrow key while the selected item's container is not generated (scrolled out
                    // of a virtualized list): the item is brought into view and focused first.
                    if (listBox.SelectedItem != null
                        && (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
                        && listBox.ItemContainerGenerator.ContainerFromItem(listBox.SelectedItem) == null)
                    {
                        FocusItemContainer(listBox, listBox.SelectedItem);
                    }
                    break;
            }

            // Every key that reaches this point is marked handled, including letters with no match
            // and arrow keys.
            e.Handled = true;
        }

        /// <summary>
        /// Calls ScrollIntoView until the item's container has been generated, then focuses it; the
        /// loop ends only once a container exists.
        /// </summary>
        private static void FocusItemContainer(ListBox listBox, object item)
        {
            bool focused;
            do
            {
                listBox.ScrollIntoView(item);
                var listBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                focused = listBoxItem != null;
                listBoxItem?.Focus();
            } while (!focused);
        }

        /// <summary>
        /// Runs ListBoxKeyDown with the drawer's command bindings restored and removes them again
        /// afterwards. The other *_KeyDown wrappers do the same with their own neighbor lists.
        /// </summary>
        private void VehicleTypesBar_KeyDown(object sender, KeyEventArgs e)
        {
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);
            ListBoxKeyDown(sender, null, BrandBar, e);
            drawerHost.CommandBindings.Clear();
        }

        /// <summary>
        /// Commits a click only while the pointer is over the auto-click target, following the same
        /// steps as Enter in ListBoxKeyDown, then moves focus into the list now shown.
        /// </summary>
        private void VehicleTypesBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseLBtnAutoClickCommandPending)
            {
                drawerHost.CommandBindings.Clear();
                drawerHost.CommandBindings.AddRange(cbBackup);
                specialManip = false;
                mainWindow.VehicleTypeSelectionCompleted = true;
                VehicleTypesSelectionChanged(sender, null);
                UpdateFocusInCurrentList();
                drawerHost.CommandBindings.Clear();
            }
        }

        private void BrandBar_KeyDown(object sender, KeyEventArgs e)
        {
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);
            ListBoxKeyDown(sender, null, ModelBar, e);
            drawerHost.CommandBindings.Clear();
        }

        /// <summary>
        /// As with Enter, the brand choice is also recorded with RegisterBrandUsage after the
        /// drill-down.
        /// </summary>
        private void BrandBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseLBtnAutoClickCommandPending)
            {
                drawerHost.CommandBindings.Clear();
                drawerHost.CommandBindings.AddRange(cbBackup);
                specialManip = false;
                mainWindow.BrandSelectionCompleted = true;
                BrandsSelectionChanged(sender, null);
                RegisterBrandUsage();
                UpdateFocusInCurrentList();
                drawerHost.CommandBindings.Clear();
            }
        }

        private void ModelBar_KeyDown(object sender, KeyEventArgs e)
        {
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);
            ListBoxKeyDown(sender, BrandBar, EngineBar, e);
            drawerHost.CommandBindings.Clear();
        }

        private void ModelBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseLBtnAutoClickCommandPending)
            {
                drawerHost.CommandBindings.Clear();
                drawerHost.CommandBindings.AddRange(cbBackup);
                specialManip = false;
                mainWindow.ModelSelectionCompleted = true;
                ModelSelectionChanged(sender, null);
                UpdateFocusInCurrentList();
                drawerHost.CommandBindings.Clear();
            }
        }

        private void EngineBar_KeyDown(object sender, KeyEventArgs e)
        {
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);
            ListBoxKeyDown(sender, ModelBar, MethodBar, e);
            drawerHost.CommandBindings.Clear();
        }

        private void EngineBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseLBtnAutoClickCommandPending)
            {
                drawerHost.CommandBindings.Clear();
                drawerHost.CommandBindings.AddRange(cbBackup);
                specialManip = false;
                mainWindow.EngineSelectionCompleted = true;
                EngineSelectionChanged(sender, null);
                UpdateFocusInCurrentList();
                drawerHost.CommandBindings.Clear();
            }
        }

        private void MethodBar_KeyDown(object sender, KeyEventArgs e)
        {
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);
            ListBoxKeyDown(sender, EngineBar, null, e);
            drawerHost.CommandBindings.Clear();
        }

        private void MethodBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseLBtnAutoClickCommandPending)
            {
                drawerHost.CommandBindings.Clear();
                drawerHost.CommandBindings.AddRange(cbBackup);
                specialManip = false;
                mainWindow.MethodSelectionCompleted = true;
                MethodsSelectionChanged(sender, null);
                UpdateFocusInCurrentList();
                drawerHost.CommandBindings.Clear();
            }
        }

        /// <summary>
        /// Saves the drawer host's command bindings into cbBackup and then removes them. From here
        /// on they are present only between the AddRange and Clear pairs around programmatic drawer
        /// moves.
        /// </summary>
        private void ucEcuSel_Loaded(object sender, RoutedEventArgs e)
        {
            drawerHost.CommandBindings.CopyTo(cbBackup, 0);
            drawerHost.CommandBindings.Clear();
        }
        #endregion

        /// <summary>
        /// Applies UniqueFilter to the CollectionViewSource of the shown panel (the first flag set,
        /// in drill-down order) and refreshes it. With no panel shown or no view created yet it
        /// does nothing. On the brand step it also recomputes the favorite brands.
        /// </summary>
        public void UpdateFilters()
        {
            CollectionViewSource myCollection = null;
            if (VehicleTypesPanelShown)
                myCollection = (CollectionViewSource)FindResource("VehicleTypesCollection");
            else if (BrandPanelShown)
                myCollection = (CollectionViewSource)FindResource("BrandsCollection");
            else if (ModelPanelShown)
                myCollection = (CollectionViewSource)FindResource("ModelsCollection");
            else if (EnginePanelShown)
                myCollection = (CollectionViewSource)FindResource("AggregatedProtocolsCollection");
            else if (MethodPanelShown)
                myCollection = (CollectionViewSource)FindResource("MethodsCollection");

            if (myCollection == null || myCollection.View == null) return;

            myCollection.View.Filter = UniqueFilter;
            myCollection.View.Refresh();

            if (BrandPanelShown)
                UpdateFavoriteBrands();
        }

        /// <summary>
        /// View filter for every level. It looks up the item's capability list, derives the
        /// controller type, fuel set and method-type set from the usage tokens, and keeps the item
        /// when any one capability matches all of them.
        /// </summary>
        public bool UniqueFilter(object item)
        {
            List<FuelType> fFuels;
            List<MethodType> fTypes;
            List<ATFilterCapability> capabilies = null;
            if (item is ATVehicleType)
                capabilies = filtersCapabilityByVehicleType[(item as ATVehicleType).Index];
            else if (item is ATBrand)
                capabilies = filtersCapabilityByBrand[(item as ATBrand).Id];
            else if (item is ATModel)
                capabilies = filtersCapabilityByModel[(item as ATModel).Id];
            else if (item is AggregatedProtocol)
            {
                var prot = item as AggregatedProtocol;
                capabilies = filtersCapabilityByEngine[Tuple.Create(prot.Engine.Id, prot.Ecu.Id, prot.Mcu ?? string.Empty)];
            }
            else if (item is ATMethod)
                capabilies = filtersCapabilityByMethod[(item as ATMethod).Id];

            // An item of any other type leaves capabilies null, which is logged and thrown as an
            // exception.
            if (capabilies == null)
            {
                logger.Error("Failed to find capabilities of the returned Filter.");
                throw new System.Exception("Failed to find capabilities of the returned Filter. The system is in an unusual state.");
            }

            // ECU and TCU
            ControllerUnitType typeECU = ControllerUnitType.ECU;
            bool isOfflineAndNoEcuOrTcu = false;
            // Controller type: TCU wins when both tokens are present, and with neither token the
            // capability's controller type is not compared.
            if (usage.Contains(usageTcu))
            {
                typeECU = ControllerUnitType.TCU;
            }
            else if (usage.Contains(usageEcu))
            {
                typeECU = ControllerUnitType.ECU;
            }
            else
            {
                logger.Info("Found neither ECU nor TCU in the handled item.");
                isOfflineAndNoEcuOrTcu = true;
            }

            // Fuel type
            fFuels = new List<FuelType>();
            // Example: usage {ECU, Diesel, Gasoline_Hybrid} gives the fuel set {DIESEL,
            // GASOLINE_HYBRID, HYBRID}. With no fuel token the set is empty and every item is
            // filtered out.
            if (usage.Contains(fuelGasoline))
                fFuels.Add(FuelType.GASOLINE);
            if (usage.Contains(fuelDiesel))
                fFuels.Add(FuelType.DIESEL);
            if (usage.Contains(fuelHybrid))
                fFuels.Add(FuelType.HYBRID);
            if (usage.Contains(fuelHybridGasoil))
            {
                fFuels.Add(FuelType.GASOLINE_HYBRID);
                fFuels.Add(FuelType.HYBRID);
            }
            if (usage.Contains(fuelHybridDiesel))
            {
                fFuels.Add(FuelType.DIESEL_HYBRID);
                fFuels.Add(FuelType.HYBRID);
            }
            if (usage.Contains(fuelPluginHybrid))
            {
                fFuels.Add(FuelType.PLUGIN_HYBRID);
                fFuels.Add(FuelType.HYBRID);
            }
            if (usage.Contains(fuelLNG_CNG))
            {
                fFuels.Add(FuelType.LNG_CNG);
            }

            // MethodType
            fTypes = new List<MethodType>();
            if (usage.Contains(filterOBD))
                fTypes.Add(MethodType.OBD);
            if (usage.Contains(filterNXT))
                fTypes.Add(MethodType.BENCH);
            if (usage.Contains(filterBoot))
                fTypes.Add(MethodType.BOOT);
            if (usage.Contains(filterDatalogs))
                fTypes.Add(MethodType.DATALOG);
            if (usage.Contains(filterDtcDelete))
                fTypes.Add(MethodType.DTC);
            // UNLOCK is always in the set, so UNLOCK capabilities depend only on controller and
            // fuel.
            fTypes.Add(MethodType.UNLOCK);

            // Passes when at least one capability matches every dimension. Example: usage {ECU,
            // Diesel, OBD} against capabilities [(TCU, DIESEL, OBD), (ECU, DIESEL, BOOT)]: the
            // first fails on controller, the second on method type, so the item is hidden. Adding
            // the Boot token makes the second one match.
            return capabilies.Any(c => isOfflineAndNoEcuOrTcu
                ? fFuels.Contains(c.FuelType) && fTypes.Contains(c.MethodType)
                : c.ECUType == typeECU && fFuels.Contains(c.FuelType) && fTypes.Contains(c.MethodType));
        }

        #region DrawerDataManip
        /// <summary>
        /// Adds its token, reapplies the filter and persists the state. The matching Unchecked
        /// handler clears the brand selection first, then removes every copy of the token.
        /// </summary>
        private void EcuFilter_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterEcu);
            UpdateFilters();
            WriteRegistryKey(OptionFilterEcu, true);
        }

        private void EcuFilter_Unchecked(object sender, RoutedEventArgs e)
        {
            BrandBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(filterEcu));
            UpdateFilters();
            WriteRegistryKey(OptionFilterEcu, false);
        }

        private void TcuFilter_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterTcu);
            UpdateFilters();
            WriteRegistryKey(OptionFilterTcu, true);
        }

        private void TcuFilter_Unchecked(object sender, RoutedEventArgs e)
        {
            BrandBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(filterTcu));
            UpdateFilters();
            WriteRegistryKey(OptionFilterTcu, false);
        }

        private void ABCDCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterABCD);
            UpdateFilters();
            WriteRegistryKey(OptionFilterABCD, true);
        }

        private void ABCDCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            BrandBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(filterABCD));
            UpdateFilters();
            WriteRegistryKey(OptionFilterABCD, false);
        }

        /// <summary>
        /// Fuel handlers also update the checked-fuel counter. Their Unchecked counterparts clear
        /// the engine selection before removing the token.
        /// </summary>
        private void chkBtnO_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(fuelDiesel);
            EvaluateisAnyFilterDisabledinFilterMenuCounter(true);
            UpdateFilters();
            WriteRegistryKey(OptionFuelDiesel, true);
        }

        private void chkBtnO_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(fuelDiesel));
            EvaluateisAnyFilterDisabledinFilterMenuCounter(false);
            UpdateFilters();
            WriteRegistryKey(OptionFuelDiesel, false);
        }

        private void chkBtnE_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(fuelGasoline);
            EvaluateisAnyFilterDisabledinFilterMenuCounter(true);
            UpdateFilters();
            WriteRegistryKey(OptionFuelGasoline, true);
        }

        private void chkBtnE_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(fuelGasoline));
            EvaluateisAnyFilterDisabledinFilterMenuCounter(false);
            UpdateFilters();
            WriteRegistryKey(OptionFuelGasoline, false);
        }

        private void chkBtnLNG_CNG_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(fuelLNG_CNG);
            EvaluateisAnyFilterDisabledinFilterMenuCounter(true);
            UpdateFilters();
            WriteRegistryKey(OptionFuelLNG_CNG, true);
        }

        private void chkBtnLNG_CNG_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(fuelLNG_CNG));
            EvaluateisAnyFilterDisabledinFilterMenuCounter(false);
            UpdateFilters();
            WriteRegistryKey(OptionFuelLNG_CNG, false);
        }

        private void chkBtnH_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(fuelHybridGasoil);
            EvaluateisAnyFilterDisabledinFilterMenuCounter(true);
            UpdateFilters();
            WriteRegistryKey(OptionFuelGasHybrid, true);
        }

        /// <summary>
        /// Also removes every plain Hybrid token; the diesel-hybrid and plug-in handlers below do
        /// the same.
        /// </summary>
        private void chkBtnH_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(fuelHybridGasoil));
            usage.RemoveAll(s => s.Equals(fuelHybrid));
            EvaluateisAnyFilterDisabledinFilterMenuCounter(false);
            UpdateFilters();
            WriteRegistryKey(OptionFuelGasHybrid, false);
        }

        private void chkBtnO2_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(fuelHybridDiesel);
            EvaluateisAnyFilterDisabledinFilterMenuCounter(true);
            UpdateFilters();
            WriteRegistryKey(OptionFuelDieselHybrid, true);
        }

        private void chkBtnO2_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(fuelHybridDiesel));
            usage.RemoveAll(s => s.Equals(fuelHybrid));
            EvaluateisAnyFilterDisabledinFilterMenuCounter(false);
            UpdateFilters();
            WriteRegistryKey(OptionFuelDieselHybrid, false);
        }

        private void chkBtnPHEV_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(fuelPluginHybrid);
            EvaluateisAnyFilterDisabledinFilterMenuCounter(true);
            UpdateFilters();
            WriteRegistryKey(OptionFuelPluginHybrid, true);
        }

        private void chkBtnPHEV_Unchecked(object sender, RoutedEventArgs e)
        {
            EngineBar.UnselectAll();
            usage.RemoveAll(s => s.Equals(fuelPluginHybrid));
            usage.RemoveAll(s => s.Equals(fuelHybrid));
            EvaluateisAnyFilterDisabledinFilterMenuCounter(false);
            UpdateFilters();
            WriteRegistryKey(OptionFuelPluginHybrid, false);
        }

        /// <summary>
        /// Method-type handlers refilter, persist, and then call RefreshCurrentList for the shown
        /// list.
        /// </summary>
        private void chkTypeOBD_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterOBD);
            UpdateFilters();
            WriteRegistryKey(OptionFilterOBD, true);
            RefreshCurrentList();
        }

        private void chkTypeOBD_Unchecked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(filterOBD));
            UpdateFilters();
            WriteRegistryKey(OptionFilterOBD, false);
            RefreshCurrentList();
        }

        private void chkTypeNXT_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterNXT);
            UpdateFilters();
            WriteRegistryKey(OptionFilterNXT, true);
            RefreshCurrentList();
        }

        private void chkTypeNXT_Unchecked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(filterNXT));
            UpdateFilters();
            WriteRegistryKey(OptionFilterNXT, false);
            RefreshCurrentList();
        }

        private void chkTypeBoot_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterBoot);
            UpdateFilters();
            WriteRegistryKey(OptionFilterBoot, true);
            RefreshCurrentList();
        }

        private void chkTypeBoot_Unchecked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(filterBoot));
            UpdateFilters();
            WriteRegistryKey(OptionFilterBoot, false);
            RefreshCurrentList();
        }

        private void chkTypeDatalogs_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterDatalogs);
            UpdateFilters();
            WriteRegistryKey(OptionFilterDatalogs, true);
            RefreshCurrentList();
        }

        private void chkTypeDatalogs_Unchecked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(filterDatalogs));
            UpdateFilters();
            WriteRegistryKey(OptionFilterDatalogs, false);
            RefreshCurrentList();
        }

        private void chkTypeDtc_Checked(object sender, RoutedEventArgs e)
        {
            usage.Add(filterDtcDelete);
            UpdateFilters();
            WriteRegistryKey(OptionFilterDtc, true);
            RefreshCurrentList();
        }

        private void chkTypeDtc_Unchecked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(filterDtcDelete));
            UpdateFilters();
            WriteRegistryKey(OptionFilterDtc, false);
            RefreshCurrentList();
        }

        /// <summary>
        /// Adds the five method-type tokens directly, then checks the boxes. Any box that was
        /// unchecked raises Checked and adds its token again, which does no harm because usage is
        /// read with Contains and cleared with RemoveAll.
        /// </summary>
        private void ResetAllFilters_Click(object sender, RoutedEventArgs e)
        {
            usage.Add(filterOBD);
            usage.Add(filterNXT);
            usage.Add(filterBoot);
            usage.Add(filterDatalogs);
            usage.Add(filterDtcDelete);
            chkTypeNXT.IsChecked = true;
            chkTypeBoot.IsChecked = true;
            chkTypeDatalogs.IsChecked = true;
            chkTypeDtc.IsChecked = true;
            chkTypeOBD.IsChecked = true;
            UpdateFilters();
            WriteRegistryKey(OptionFilterOBD, true);
            WriteRegistryKey(OptionFilterNXT, true);
            WriteRegistryKey(OptionFilterBoot, true);
            WriteRegistryKey(OptionFilterDatalogs, true);
            WriteRegistryKey(OptionFilterDtc, true);
            RefreshCurrentList();
        }

        /// <summary>
        /// Swaps the ECU token for TCU, so exactly one controller token drives UniqueFilter, and
        /// persists both registry values so they stay opposite.
        /// </summary>
        private void VBCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(usageEcu));
            usage.Add(usageTcu);
            UpdateFilters();
            WriteRegistryKey(OptionControllerEcu, false);
            WriteRegistryKey(OptionControllerTcu, true);
            RefreshCurrentList();
        }

        /// <summary>
        /// Reverse swap, from TCU back to ECU, with both registry values updated.
        /// </summary>
        private void VBCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            usage.RemoveAll(s => s.Equals(usageTcu));
            usage.Add(usageEcu);
            UpdateFilters();
            WriteRegistryKey(OptionControllerTcu, false);
            WriteRegistryKey(OptionControllerEcu, true);
            RefreshCurrentList();
        }
        #endregion

        /// <summary>
        /// Creates or opens the subkey under HKEY_CURRENT_USER and stores the flag as the string
        /// "True" or "False", the output of Convert.ToString for a bool. The key handle is disposed
        /// after each write.
        /// </summary>
        private void WriteRegistryKey(string key, bool value)
        {
            using (var thisKey = Registry.CurrentUser.CreateSubKey(registrySubKey))
            {
                thisKey.SetValue(key, Convert.ToString(value), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Chooses the list of the first shown panel, in the same order as UpdateFilters, and hands
        /// it to RefreshListBoxSelection.
        /// </summary>
        private void RefreshCurrentList()
        {
            if (VehicleTypesPanelShown)
                RefreshListBoxSelection(VehicleTypesBar);
            else if (BrandPanelShown)
                RefreshListBoxSelection(BrandBar);
            else if (ModelPanelShown)
                RefreshListBoxSelection(ModelBar);
            else if (EnginePanelShown)
                RefreshListBoxSelection(EngineBar);
            else if (MethodPanelShown)
                RefreshListBoxSelection(MethodBar);
        }

        /// <summary>
        /// Arrow keys mark a highlight-only move and restore the arrow cursor. Every key stays
        /// unhandled, so the list's own navigation still runs. A sender that is not a ListBox is
        /// only logged.
        /// </summary>
        private void GuiItemChanged(object sender, KeyEventArgs e)
        {
            if (!(sender is ListBox))
                logger.Error("Unexpected");

            Key key = e.Key;
            switch (key)
            {
                case Key.Down:
                case Key.Up:
                case Key.Left:
                case Key.Right:
                    {
                        Mouse.SetCursor(Cursors.Arrow);
                        specialManip = true;
                        e.Handled = false;
                        break;
                    }
                default:
                    e.Handled = false;

                    break;
            }
        }

        /// <summary>
        /// Returns to step 0 by clearing the completion and panel flags only. Unlike ResetOperation
        /// it keeps the breadcrumbs, list selections and decoded candidates, and does not reapply
        /// filters.
        /// </summary>
        public void ResetSelection()
        {
            mainWindow.VehicleTypeSelectionCompleted = false;
            mainWindow.BrandSelectionCompleted = false;
            mainWindow.ModelSelectionCompleted = false;
            mainWindow.EngineSelectionCompleted = false;
            mainWindow.MethodSelectionCompleted = false;
            VehicleTypesPanelShown = true;
            BrandPanelShown = false;
            ModelPanelShown = false;
            EnginePanelShown = false;
            MethodPanelShown = false;
            ((Selector)drawerHost).SelectedIndex = 0;
        }

        /// <summary>
        /// Pages the scroll viewer down and retries, one recursive call per page, until the
        /// container for the index has been generated.
        /// </summary>
        private ListBoxItem GetListBoxItem(ListBox listbox, ScrollViewer listBoxScrollViewer, int index)
        {
            var listBoxItem = (ListBoxItem)listbox.ItemContainerGenerator.ContainerFromIndex(index);
            if (listBoxItem == null)
            {
                listBoxScrollViewer.PageDown();
                listbox.UpdateLayout();
                listBoxItem = GetListBoxItem(listbox, listBoxScrollViewer, index);
            }
            return listBoxItem;
        }

        /// <summary>
        /// Shared IsEnabledChanged and IsVisibleChanged handler. Once the item is visible, enabled
        /// and focusable, it makes the item the focused element of its focus scope, gives it
        /// keyboard focus and unsubscribes itself from both events, so it runs to completion once.
        /// </summary>
        private void GotKeyDownFocus_ListBoxItem(object sender, DependencyPropertyChangedEventArgs e)
        {
            ListBoxItem lbi = sender as ListBoxItem;
            if (!lbi.IsVisible || !lbi.IsEnabled || !lbi.Focusable)
                return;

            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(lbi), lbi);
            Keyboard.Focus(lbi);
            lbi.IsEnabledChanged -= GotKeyDownFocus_ListBoxItem;
            lbi.IsVisibleChanged -= GotKeyDownFocus_ListBoxItem;
        }

        /// <summary>
        /// Image load-failure handler: logs at Info when miniatures are disabled and at Error
        /// otherwise.
        /// </summary>
        private void Ucp_Loaded(object sender, ExceptionRoutedEventArgs e)
        {
            if(((App)Application.Current).DisableMiniatures)
            {
                logger.Info("Image loading issues while miniatures are disabled.");
                return;
            }

            logger.Error("Image loading issues: Logo/Miniature Loading exception.");
        }

        /// <summary>
        /// Arms the click-to-commit path. The event stays unhandled so other handlers still receive
        /// it.
        /// </summary>
        private void AutoLBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            mouseLBtnAutoClickCommandPending = true;
            e.Handled = false;
        }

        private void AutoLBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            mouseLBtnAutoClickCommandPending = false;
            e.Handled = false;
        }

        /// <summary>
        /// Resets the filter checkboxes for a given list. The list's panel flag is forced on so
        /// that the UpdateFilters calls made by the Checked handlers target that list's view, and
        /// it is restored to its previous value at the end. A null list skips both steps.
        /// </summary>
        public void UpdateFilters(bool isTcuChecked, ListBox listbox)
        {
            bool listBoxShownByDefault = false;
            if (listbox != null)
            {
                var listBoxName = listbox.Name;
                switch (listBoxName)
                {
                    case "VehicleTypesBar":
                        listBoxShownByDefault = VehicleTypesPanelShown;
                        VehicleTypesPanelShown = true;
                        break;
                    case "BrandBar":
                        listBoxShownByDefault = BrandPanelShown;
                        BrandPanelShown = true;
                        break;
                    case "ModelBar":
                        listBoxShownByDefault = ModelPanelShown;
                        ModelPanelShown = true;
                        break;
                    case "EngineBar":
                        listBoxShownByDefault = EnginePanelShown;
                        EnginePanelShown = true;
                        break;
                    case "MethodBar":
                        listBoxShownByDefault = MethodPanelShown;
                        MethodPanelShown = true;
                        break;
                }
            }

            // Setting IsChecked to a value it already has raises no Checked event, so only boxes
            // that were unchecked add their tokens and write the registry.
            chkTypeOBD.IsChecked = true;
            chkTypeNXT.IsChecked = true;
            chkTypeBoot.IsChecked = true;
            chkTypeDatalogs.IsChecked = true;
            chkTypeDtc.IsChecked = true;

            // Setting VBCheckbox raises Checked or Unchecked only if its value changes; those
            // handlers swap the ECU/TCU token.
            VBCheckbox.IsChecked = isTcuChecked;

            CheckAllFuelFilters();

            if (listbox != null)
            {
                var listBoxName = listbox.Name;
                switch (listBoxName)
                {
                    case "VehicleTypesBar":
                        VehicleTypesPanelShown = listBoxShownByDefault;
                        break;
                    case "BrandBar":
                        BrandPanelShown = listBoxShownByDefault;
                        break;
                    case "ModelBar":
                        ModelPanelShown = listBoxShownByDefault;
                        break;
                    case "EngineBar":
                        EnginePanelShown = listBoxShownByDefault;
                        break;
                    case "MethodBar":
                        MethodPanelShown = listBoxShownByDefault;
                        break;
                }
            }
        }

        /// <summary>
        /// Checks five of the fuel boxes; the plug-in hybrid box is left as it is.
        /// </summary>
        private void CheckAllFuelFilters()
        {
            chkBtnO.IsChecked = true;
            chkBtnE.IsChecked = true;
            chkBtnH.IsChecked = true;
            chkBtnO2.IsChecked = true;
            chkBtnLNG_CNG.IsChecked = true;
        }

        private void ResetFuelFilters_Click(object sender, RoutedEventArgs e)
        {
            CheckAllFuelFilters();
        }

        /// <summary>
        /// Rebuilds the breadcrumb logos from the current selections, but only for a logo that is
        /// already shown and a list that has a selection.
        /// </summary>
        public void UpdateBreadcrumbLogos()
        {
            if(TypeLogo != null && VehicleTypesBar.SelectedItem != null)
                TypeLogo = (DrawingImage)logoConverter.Convert((VehicleTypesBar.SelectedItem as ATVehicleType).TypeAsString, null, null, CultureInfo.InvariantCulture);

            if(BrandLogo != null && BrandBar.SelectedItem != null)
                BrandLogo = (BrandBar.SelectedItem as ATBrand).Logo;
        }

        /// <summary>
        /// Reopens a step: restores the command bindings, disarms the pending click, runs the reset
        /// for the step, walks the transitioner back until it reaches that step, then removes the
        /// bindings and moves focus into the shown list. Indexes outside 0 to 4 are logged, and the
        /// drawer still moves back.
        /// </summary>
        private void DrawerSelectedItemMethodReset(int stepIndex)
        {
            drawerHost.CommandBindings.Clear();
            drawerHost.CommandBindings.AddRange(cbBackup);
            mouseLBtnAutoClickCommandPending = false;

            switch (stepIndex)
            {
                case 0:
                    ResetOperation();
                    break;
                case 1:
                    BrandReset();
                    break;
                case 2:
                    ModelReset();
                    break;
                case 3:
                    EngineReset();
                    break;
                case 4:
                    MethodReset();
                    break;
                default:
                    logger.Error("Unexpected drawer step index: {0}", stepIndex);
                    break;
            }

            // Steps back one transition at a time. Example: at index 4 with stepIndex 2,
            // ModelReset runs and MovePrevious executes twice.
            while (drawerHost.SelectedIndex > stepIndex)
            {
                Transitioner.MovePreviousCommand.Execute(null, drawerHost);
            }

            drawerHost.CommandBindings.Clear();
            UpdateFocusInCurrentList();
        }

        /// <summary>
        /// Breadcrumb clicks reopen their own step: vehicle type 0, brand 1, model 2, engine 3.
        /// </summary>
        private void VehicleTypeBreadcrumb_Click(object sender, RoutedEventArgs e)
        {
            DrawerSelectedItemMethodReset(0);
        }

        private void BrandBreadcrumb_Click(object sender, RoutedEventArgs e)
        {
            DrawerSelectedItemMethodReset(1);
        }

        private void ModelBreadcrumb_Click(object sender, RoutedEventArgs e)
        {
            DrawerSelectedItemMethodReset(2);
        }

        private void EngineBreadcrumb_Click(object sender, RoutedEventArgs e)
        {
            DrawerSelectedItemMethodReset(3);
        }
    }
}
