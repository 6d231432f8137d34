using MaterialDesignThemes.Wpf;
using Britetec;
using NLog;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Britetec.Logging
{
	/// <summary>
	/// Logique d'interaction pour Gauge.xaml
	/// </summary>
	public sealed class Gauge : UserControl, IComparable<Gauge>, IComponentConnector
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private static readonly DependencyProperty AlertThresholdValueProperty = DependencyProperty.Register("AlertThresholdValue", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty UnitProperty = DependencyProperty.Register("Unit", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty MinThresholdValueProperty = DependencyProperty.Register("MinThresholdValue", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty MinThresholdIsReachedProperty = DependencyProperty.Register("MinThresholdIsReached", typeof(bool), typeof(Gauge));

		private static readonly DependencyProperty MinWarningThresholdValueProperty = DependencyProperty.Register("MinWarningThresholdValue", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty MaxThresholdValueProperty = DependencyProperty.Register("MaxThresholdValue", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty MaxWarningThresholdValueProperty = DependencyProperty.Register("MaxWarningThresholdValue", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty MaxThresholdIsReachedProperty = DependencyProperty.Register("MaxThresholdIsReached", typeof(bool), typeof(Gauge));

		private static readonly DependencyProperty RefreshFrequencyProperty = DependencyProperty.Register("RefreshFrequency", typeof(int), typeof(Gauge));

		private static readonly DependencyProperty WeightProperty = DependencyProperty.Register("Weight", typeof(int), typeof(Gauge));

		private static readonly DependencyProperty IdProperty = DependencyProperty.Register("Id", typeof(string), typeof(Gauge));

		private static readonly DependencyProperty DIDProperty = DependencyProperty.Register("DID", typeof(ushort), typeof(Gauge));

		private static readonly DependencyProperty IsMonitoringProperty = DependencyProperty.Register("IsMonitoring", typeof(bool), typeof(Gauge));

		private static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(Gauge));

		private Brush green;

		private Brush orange;

		private readonly MainWindow mainWindow;

		private bool _isConfigured;

		internal Badged alertBag;

		internal Card Card;

		[EditorBrowsable(EditorBrowsableState.Never)]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		private bool _contentLoaded;

		public string AlertThresholdValue
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(AlertThresholdValueProperty, value);
				});
				ShowAlertBadge();
			}
		}

		public bool IsMonitoring
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(IsMonitoringProperty, value);
				});
			}
		}

		public string Value
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MaximumValueProperty, value);
				});
			}
		}

		public string Label
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(LabelProperty, value);
				});
			}
		}

		public string Unit
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(UnitProperty, value);
				});
			}
		}

		public string MinThresholdValue
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MinThresholdValueProperty, value);
				});
				if (!string.IsNullOrEmpty(value))
				{
					AlertThresholdValue = "▼ " + value;
				}
			}
		}

		public string MinWarningThresholdValue
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MinWarningThresholdValueProperty, value);
				});
			}
		}

		public bool MinThresholdIsReached
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MinThresholdIsReachedProperty, value);
				});
			}
		}

		public string MaxThresholdValue
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MaxThresholdValueProperty, value);
				});
				if (!string.IsNullOrEmpty(value))
				{
					AlertThresholdValue = "▲ " + value;
				}
			}
		}

		public string MaxWarningThresholdValue
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MaxWarningThresholdValueProperty, value);
				});
			}
		}

		public bool MaxThresholdIsReached
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(MaxThresholdIsReachedProperty, value);
				});
			}
		}

		public int RefreshFrequency
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(RefreshFrequencyProperty, value);
				});
			}
		}

		public int Weight
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(WeightProperty, value);
				});
			}
		}

		public string Id
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(IdProperty, value);
				});
			}
		}

		public ushort DID
		{
			set
			{
				Dispatcher.Invoke(delegate
				{
					SetValue(DIDProperty, value);
				});
			}
		}

		public bool IsConfigured
		{
			get
			{
				return _isConfigured;
			}
			set
			{
				_isConfigured = value;
			}
		}

		/// <summary>
		/// Instancie un composant Gauge
		/// </summary>
		/// <param name="mainWindow">Fenêtre principale de l'application, nécessaire pour initialiser les paramèteres des alertes</param>
		public Gauge(MainWindow mainWindow)
		{
			if (mainWindow == null)
			{
				throw new ArgumentNullException("mainWindow");
			}
			green = TryFindResource("PrimaryHueMidBrush") as Brush;
			orange = TryFindResource("SecondaryAccentBrush") as Brush;
			Value = "--";
			Unit = string.Empty;
			Label = string.Empty;
			Weight = 0;
			this.mainWindow = mainWindow;
			InitializeComponent();
		}

		public int CompareTo(Gauge other)
		{
			return GetWeight().CompareTo(other.GetWeight());
		}

		/// <summary>
		/// Désactive la notification d'alerte du composant Gauge
		/// </summary>
		public void DisableAlertBadge()
		{
			if (alertBag != null)
			{
				Dispatcher.Invoke(delegate
				{
					alertBag.BadgeBackground = orange;
				});
			}
		}

		/// <summary>
		/// passe la notification du composant Gauge en mode warning
		/// </summary>
		public void WarningAlertBadge()
		{
			if (alertBag != null)
			{
				Dispatcher.Invoke(delegate
				{
					alertBag.BadgeBackground = Brushes.Orange;
				});
			}
		}

		/// <summary>
		/// Passe la notification du composant Gauge en mode alerte
		/// </summary>
		public void AlertBadge()
		{
			if (alertBag != null)
			{
				Dispatcher.Invoke(delegate
				{
					alertBag.BadgeBackground = Brushes.Red;
				});
			}
		}

		/// <summary>
		/// Passe le composant Gauge en mode maximum
		/// </summary>
		public void AlertMaximum(bool isAlert)
		{
			if (alertBag == null)
			{
				return;
			}
			if (!isAlert)
			{
				Dispatcher.Invoke(delegate
				{
					Card.Background = green;
				});
			}
			else
			{
				Dispatcher.Invoke(delegate
				{
					Card.Background = Brushes.Orange;
				});
			}
		}

		/// <summary>
		/// Reinitialise les paramètres d'alertes du composant Gauge
		/// </summary>
		public void ResetAlerts()
		{
			MinThresholdValue = string.Empty;
			MinWarningThresholdValue = string.Empty;
			MaxThresholdValue = string.Empty;
			MaxWarningThresholdValue = string.Empty;
			AlertThresholdValue = string.Empty;
		}

		/// <summary>
		/// Remet le fond du composant Gauge à sa couleur normale
		/// </summary>
		public void ShowAlertBadge()
		{
			if (alertBag != null)
			{
				Dispatcher.Invoke(delegate
				{
					Card.Background = green;
				});
			}
		}

		/// <summary>
		/// Remet la notification du composant Gauge à sa couleur par défaut
		/// </summary>
		public void HideAlertBadge()
		{
			if (alertBag != null)
			{
				Dispatcher.Invoke(delegate
				{
					alertBag.BadgeBackground = orange;
				});
			}
		}

		/// <summary>
		/// Passe le composant Gauge en mode minimum 
		/// </summary>
		public void AlertMinimum(bool isAlert)
		{
			if (alertBag == null)
			{
				return;
			}
			if (!isAlert)
			{
				Dispatcher.Invoke(delegate
				{
					Card.Background = green;
				});
			}
			else
			{
				Dispatcher.Invoke(delegate
				{
					Card.Background = Brushes.Red;
				});
			}
		}

		private void TextBlock_MouseUp(object sender, RoutedEventArgs e)
		{
			try
			{
				AlertSettingWindow alertSettingWindow = new AlertSettingWindow();
				alertSettingWindow.InitSettingWindow(this.mainWindow, this);
				alertSettingWindow.Focus();
			}
			catch (ArgumentException ex)
			{
				logger.Error("Erreur lors de l'ouverture des paramètres pour la gauge : " + ex.Message);
			}
		}

		/// <summary>
		/// Change la couleur de la gauge suivant le thème(clair/sombre) de l'appli
		/// </summary>
		public void ChangeColor()
		{
			green = TryFindResource("PrimaryHueMidBrush") as Brush;
			orange = TryFindResource("SecondaryAccentBrush") as Brush;
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (!_contentLoaded)
			{
				_contentLoaded = true;
				Uri resourceLocator = new Uri("/Autotuner;component/customcontrols/gauge.xaml", UriKind.Relative);
				Application.LoadComponent(this, resourceLocator);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
				case 1:
					alertBag = (Badged)target;
					break;
				case 2:
					Card = (Card)target;
					break;
				default:
					_contentLoaded = true;
					break;
			}
		}

		private string GetAlertThresholdValue()
		{
			return (string)GetValue(AlertThresholdValueProperty);
		}

		private bool GetIsMonitoring()
		{
			return (bool)GetValue(IsMonitoringProperty);
		}

		private string GetMaximumValue()
		{
			return (string)GetValue(MaximumValueProperty);
		}

		private string GetLabel()
		{
			return (string)GetValue(LabelProperty);
		}

		private string GetUnit()
		{
			return (string)GetValue(UnitProperty);
		}

		private string GetMinThresholdValue()
		{
			return (string)GetValue(MinThresholdValueProperty);
		}

		private string GetMinWarningThresholdValue()
		{
			return (string)GetValue(MinWarningThresholdValueProperty);
		}

		private bool IsMinThresholdReached()
		{
			return (bool)GetValue(MinThresholdIsReachedProperty);
		}

		private string GetMaxThresholdValue()
		{
			return (string)GetValue(MaxThresholdValueProperty);
		}

		private string GetMaxWarningThresholdValue()
		{
			return (string)GetValue(MaxWarningThresholdValueProperty);
		}

		private bool IsMaxThresholdReached()
		{
			return (bool)GetValue(MaxThresholdIsReachedProperty);
		}

		private int GetRefreshFrequency()
		{
			return (int)GetValue(RefreshFrequencyProperty);
		}

		private int GetWeight()
		{
			return (int)GetValue(WeightProperty);
		}

		private string GetId()
		{
			return (string)GetValue(IdProperty);
		}

		private ushort GetDID()
		{
			return (ushort)GetValue(DIDProperty);
		}
	}
}
