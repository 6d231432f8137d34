/*
 * A WPF user control that shows one vehicle model as a selectable tile, or an empty placeholder
 * tile when built with no arguments. The control is its own data context, so its XAML binds
 * directly to the IsSelected, IsDummyTile and VehicleModel dependency properties. A left mouse
 * button release, or Return or Space through the key handler, raises a bubbling Click routed event
 * that parents can handle. When loaded, a real tile asks QuickSearchBar to fill its image with the
 * brand picture through the proxy.
 */
using Britetec.Controllers;
using Britetec.View.Panel;
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Britetec.Models
{
	/// <summary>
	/// Interaction logic for ATVehicleTile.xaml
	/// </summary>
	public sealed partial class ATVehicleTile : UserControl, IEquatable<ATVehicleTile>
	{
		static private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		private MwProxy m_core;

		/// <summary>
		/// These are registered without metadata, so their defaults are the type defaults: false
		/// for the two flags and null for VehicleModel.
		/// </summary>
		static private readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(ATVehicleTile));
		static private readonly DependencyProperty IsDummyTileProperty = DependencyProperty.Register(nameof(IsDummyTile), typeof(bool), typeof(ATVehicleTile));
		static private readonly DependencyProperty VehicleModelProperty = DependencyProperty.Register(nameof(VehicleModel), typeof(ATProtocol), typeof(ATVehicleTile));
		public static RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ATVehicleTile));

		public bool IsSelected
		{
			get => (bool)GetValue(IsSelectedProperty);
			set => SetValue(IsSelectedProperty, value);
		}
		public bool IsDummyTile
		{
			get => (bool)GetValue(IsDummyTileProperty);
			private set => SetValue(IsDummyTileProperty, value);
		}
		public ATProtocol VehicleModel
		{
			get => (ATProtocol)GetValue(VehicleModelProperty);
			private set => SetValue(VehicleModelProperty, value);
		}

		/// <summary>
		/// Placeholder tile. It has no model and no proxy, so TileView_Loaded skips the image load
		/// and Equals treats any two placeholders as equal.
		/// </summary>
		public ATVehicleTile()
		{
			DataContext = this;
			IsDummyTile = true;
			InitializeComponent();
		}

		/// <summary>
		/// Both the model and the proxy are required. A real tile is marked hit-test visible so it
		/// receives the mouse events that raise Click.
		/// </summary>
		public ATVehicleTile(ATProtocol vehicleModel, MwProxy core)
		{
			DataContext = this;
			VehicleModel = vehicleModel ?? throw new ArgumentNullException(nameof(vehicleModel));
			m_core = core ?? throw new ArgumentNullException(nameof(core));
			IsDummyTile = false;
			IsHitTestVisible = true;
			InitializeComponent();
		}

		public override string ToString()
		{
			// Shows "N/A" in place of the model for a placeholder, whose VehicleModel is still
			// null.
			return $"[IsDummyTile:{IsDummyTile}][{(VehicleModel == null ? "N/A" : VehicleModel.ToString())}]";
		}

		public bool IsSameTile(ATVehicleTile obj)
		{
			return Equals(obj);
		}

		/// <summary>
		/// Runs only for real tiles, because the placeholder constructor leaves m_core null. The
		/// sender is expected to be the Image the brand picture is loaded into.
		/// </summary>
		private void TileView_Loaded(object sender, RoutedEventArgs e)
		{
			if (m_core != null)
			{
				QuickSearchBar.LoadBrandImage(sender as Image, Dispatcher, m_core, VehicleModel);
			}
		}
		/// <summary>
		/// A placeholder equals any other placeholder and never equals a real tile. Two real tiles
		/// must have an equal proxy and an equal VehicleModel.
		/// </summary>
		public bool Equals(ATVehicleTile obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (obj.IsDummyTile != IsDummyTile)
			{
				return false;
			}

			if (IsDummyTile)
			{
				return true;
			}

			if (!obj.m_core.Equals(m_core))
			{
				return false;
			}

			if (!obj.VehicleModel.Equals(VehicleModel))
			{
				return false;
			}

			return true;
		}

		#region Routed Event
		/// <summary>
		/// Click is a routed event, so handlers can be attached here or on any ancestor, since the
		/// event bubbles up.
		/// </summary>
		public event RoutedEventHandler Click
		{
			add
			{
				AddHandler(ClickEvent, value);
			}
			remove
			{
				RemoveHandler(ClickEvent, value);
			}
		}

		protected void RaiseClickRoutedEvent()
		{
			RoutedEventArgs newEventArgs = new RoutedEventArgs(ClickEvent, this);
			RaiseEvent(newEventArgs);
		}

		/// <summary>
		/// The base handler runs first, then Click is raised for every left button release over the
		/// tile.
		/// </summary>
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			RaiseClickRoutedEvent();
		}

		/// <summary>
		/// Return and Space act like a mouse click. The key is marked handled so it stops bubbling
		/// once the tile has reacted.
		/// </summary>
		private void KeyUpHandler(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return || e.Key == Key.Space)
			{
				RaiseClickRoutedEvent();
				e.Handled = true;
			}
		}
		#endregion
	}
}
