/*
 * A vehicle tile control that is either a dummy placeholder, made by the parameterless constructor
 * with no model or proxy, or a real tile holding an ATProtocol and an MwProxy. It raises a
 * bubbling Click routed event on a left mouse button release or on Return or Space. When its image
 * loads, it passes the image, dispatcher, proxy and model to QuickSearchBar.dqo. Equality treats
 * all dummies as equal and compares real tiles by proxy and model.
 */
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;

namespace Britetec.Models
{
    public sealed partial class ATVehicleTile : UserControl, IEquatable<ATVehicleTile>
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private Controllers.MwProxy? mwProxy;

        private static readonly DependencyProperty IsSelectedProperty   = DependencyProperty.Register(Strings.key1982, typeof(bool),            typeof(ATVehicleTile));
        private static readonly DependencyProperty IsDummyTileProperty  = DependencyProperty.Register(Strings.key1977, typeof(bool),            typeof(ATVehicleTile));
        private static readonly DependencyProperty VehicleModelProperty = DependencyProperty.Register(Strings.key2018, typeof(ATProtocol),      typeof(ATVehicleTile));

        public bool IsSelected
        {
            get { return (bool)this.GetValue(IsSelectedProperty); }
            set { this.SetValue(IsSelectedProperty, value); }
        }
        public bool IsDummyTile
        {
            get { return (bool)this.GetValue(IsDummyTileProperty); }
            private set { this.SetValue(IsDummyTileProperty, value); }
        }
        public ATProtocol? VehicleModel
        {
            get { return (ATProtocol)this.GetValue(VehicleModelProperty); }
            private set { this.SetValue(VehicleModelProperty, value); }
        }

        public static RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(Strings.key1992, RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ATVehicleTile));
        public event RoutedEventHandler Click
        {
            add { this.AddHandler(ClickEvent, value); }
            remove { this.RemoveHandler(ClickEvent, value); }
        }

        public ATVehicleTile()
        {
            this.DataContext = this;
            this.IsDummyTile = true;
            this.InitializeComponent();
        }
        /// <summary>
        /// Null arguments throw ArgumentNullException before InitializeComponent. The model is set
        /// first so that bindings through DataContext already see it when the XAML loads.
        /// </summary>
        public ATVehicleTile(ATProtocol? protocol, Controllers.MwProxy mwproxy)
        {
            this.DataContext = this;
            this.VehicleModel = protocol ?? throw new ArgumentNullException(Strings.key2184);
            this.mwProxy = mwproxy ?? throw new ArgumentNullException(Strings.key1998);
            this.IsDummyTile = false;
            this.IsHitTestVisible = true;
            this.InitializeComponent();
        }

        public override string? ToString()
        {
            return string.Format(Strings.key2244, this.IsDummyTile, this.VehicleModel == null ? Strings.key2043 : this.VehicleModel.ToString());
        }

        public bool IsEqualTo(ATVehicleTile? other)
        {
            return Equals(other);
        }

        public bool Equals(ATVehicleTile? other)
        {
            if (other == null)
            {
                return false;
            }
            if (other.IsDummyTile != this.IsDummyTile)
            {
                return false;
            }
            // Any two dummy tiles are equal regardless of other state. For real tiles the
            // constructor guarantees a non-null proxy and model, so the dereferences below hold.
            if (this.IsDummyTile)
            {
                return true;
            }
            if (!other.mwProxy!.Equals(this.mwProxy))
            {
                return false;
            }
            if (!other.VehicleModel!.Equals(this.VehicleModel))
            {
                return false;
            }

            return true;
        }

        protected void RaiseClickEvent()
        {
            RoutedEventArgs args = new RoutedEventArgs(ClickEvent, this);
            this.RaiseEvent(args);
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Click follows every left-button release over the tile, after the base class has
            // handled the event.
            this.RaiseClickEvent();
        }

        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
            {
                this.RaiseClickEvent();
                // Marking the key as handled keeps Return or Space from also being processed
                // further up the element tree.
                e.Handled = true;
            }
        }

        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            // Dummy tiles have no proxy, so dqo is never called for them.
            if (this.mwProxy != null)
            {
                QuickSearchBar.dqo(sender as System.Windows.Controls.Image, this.Dispatcher, this.mwProxy, this.VehicleModel);
            }
        }
    }
}
