/*
 * Shows a modal dialog asking the user to link the device to an account, with texts formatted from
 * the main window's device id and bound to the window itself. ShowLinkDialog subscribes to the
 * proxy's Ready event, shows the main window's overlay grid and opens the dialog modally. Closing
 * undoes that by setting IsReady back, unsubscribing, collapsing the grid and refreshing the
 * status bar's server display. The whole application shuts down unless the dialog ended through OK
 * or a Ready(false) notification.
 */
using Britetec.Controllers;
using Britetec.Tools;
using NLog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Britetec
{
	public sealed partial class LinkToAccountWindow : Window
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// These properties are registered so the XAML can bind to them; each private setter goes
		/// through Dispatcher.ATInvoke.
		/// </summary>
		private static readonly DependencyProperty CustomLogo2Property = DependencyProperty.Register(nameof(CustomLogo2), typeof(ImageSource), typeof(LinkToAccountWindow));
		private static readonly DependencyProperty EnableVideoProperty = DependencyProperty.Register(nameof(EnableVideo), typeof(bool), typeof(LinkToAccountWindow));
		private static readonly DependencyProperty WelcomePanelStep3ParagraphProperty = DependencyProperty.Register(nameof(WelcomePanelStep3Paragraph), typeof(string), typeof(LinkToAccountWindow));
		private static readonly DependencyProperty WelcomePanelStep2StrongProperty = DependencyProperty.Register(nameof(WelcomePanelStep2Strong), typeof(string), typeof(LinkToAccountWindow));
		private static readonly DependencyProperty WelcomePanelStep1ParagraphProperty = DependencyProperty.Register(nameof(WelcomePanelStep1Paragraph), typeof(string), typeof(LinkToAccountWindow));
		private MwProxy _mwProxy;
		/// <summary>
		/// Set when the dialog ends through OK or Ready(false); if still false while closing, the
		/// application is shut down.
		/// </summary>
		private bool _loginStatus;

		public string WelcomePanelStep3Paragraph
		{
			get
			{
				return (string)this.GetValue(WelcomePanelStep3ParagraphProperty);
			}

			private set
			{
				this.Dispatcher.ATInvoke(() => this.SetValue(WelcomePanelStep3ParagraphProperty, value));
			}
		}

		public string WelcomePanelStep2Strong
		{
			get
			{
				return (string)this.GetValue(WelcomePanelStep2StrongProperty);
			}

			private set
			{
				this.Dispatcher.ATInvoke(() => this.SetValue(WelcomePanelStep2StrongProperty, value));
			}
		}

		public string WelcomePanelStep1Paragraph
		{
			get
			{
				return (string)this.GetValue(WelcomePanelStep1ParagraphProperty);
			}

			private set
			{
				this.Dispatcher.ATInvoke(() => this.SetValue(WelcomePanelStep1ParagraphProperty, value));
			}
		}

		public ImageSource CustomLogo2
		{
			get
			{
				return (ImageSource)this.GetValue(CustomLogo2Property);
			}

			private set
			{
				this.Dispatcher.ATInvoke(() => this.SetValue(CustomLogo2Property, value));
			}
		}

		public bool EnableVideo
		{
			get
			{
				return (bool)this.GetValue(EnableVideoProperty);
			}

			private set
			{
				this.Dispatcher.ATInvoke(() => this.SetValue(EnableVideoProperty, value));
			}
		}

		/// <summary>
		/// Inicjuje nową instancję klasy <see cref="LinkToAccountWindow"/>.
		/// </summary>
		/// <param name="mwProxy">Referencja do klasy MwProxy.</param>
		/// <param name="owner">Nadrzędne okno wykorzystywane do wyśrodkowania tego okna.</param>
		public LinkToAccountWindow(MwProxy mwProxy, Window owner)
		{
			this.Owner = owner;

			this._mwProxy = mwProxy;
			// The proxy is marked not ready while the dialog is open; ClosingEvent sets it back to
			// true.
			this._mwProxy.IsReady = false;

			this.EnableVideo = !(System.Windows.Application.Current as App).DisableVideo;

			// The resource strings are format patterns that take the device id, and step 1 also
			// takes a mode label chosen by IsMaster.
			this.WelcomePanelStep3Paragraph = string.Format(Properties.Resources.WelcomePanelStep3Paragraph, ((Application.Current.MainWindow as MainWindow).DeviceId));
			this.WelcomePanelStep2Strong = string.Format(Properties.Resources.WelcomePanelStep2Strong, ((Application.Current.MainWindow as MainWindow).DeviceId));
			this.WelcomePanelStep1Paragraph = string.Format(Properties.Resources.WelcomePanelStep1Paragraph, ((Application.Current.MainWindow as MainWindow).DeviceId), this._mwProxy.IsMaster ? "Britetec Master" : "Britetec Client");

			this.CustomLogo2 = (Application.Current.MainWindow as MainWindow).CustomLogo;

			// The window is its own binding source, set before InitializeComponent so the bindings
			// in the XAML resolve to these properties.
			this.DataContext = this;

			this.InitializeComponent();

			this.Closing += this.ClosingEvent;
		}

		public bool ShowLinkDialog()
		{
			if (this._mwProxy != null)
			{
				this._mwProxy.Ready += this.GetLoginStatusEvent;
			}

			this._mwProxy.IsReady = false;
			(this.Owner as MainWindow).MainGrid.Visibility = Visibility.Visible;

			// A null DialogResult, as from closing the window directly, is reported as false.
			bool? res = this.ShowDialog();

			return res.GetValueOrDefault();
		}

		private void GetLoginStatusEvent(bool status)
		{
			// A false Ready status closes the dialog with result false but marks the status so
			// that closing does not shut the application down.
			if (status == false)
			{
				this._loginStatus = true;
				this.DialogResult = false;
				this.Close();
			}
		}

		private void ClosingEvent(object sender, EventArgs e)
		{
			if (this._mwProxy != null)
			{
				this._mwProxy.IsReady = true;
				this._mwProxy.Ready -= this.GetLoginStatusEvent;
			}

			(this.Owner as MainWindow).MainGrid.Visibility = Visibility.Collapsed;
			(Application.Current.MainWindow as MainWindow).statusBar.UpdateServer();

			if (!this._loginStatus)
			{
				Application.Current.Shutdown();
			}
		}

		private void RequestNavigateEvent(object sender, RoutedEventArgs e)
		{
			// Opens the registration page in the default browser and marks the navigation as
			// handled.
			_ = Process.Start("https://www.tuningshop.example/index.php?file=index&menu=zarejestruj_licencje");
			e.Handled = true;
		}

		private void OKButtonClickEvent(object sender, RoutedEventArgs e)
		{
			this._loginStatus = true;
			this.DialogResult = true;
			this.Close();
		}

		private void OKButtonIsVisibleChangedEvent(object sender, DependencyPropertyChangedEventArgs e)
		{
			// When the OK button becomes visible it takes keyboard focus, so the keyboard acts on
			// it at once.
			if ((bool)e.NewValue)
			{
				_ = Keyboard.Focus((IInputElement)this.OKButton);
				_ = this.OKButton.Focus();
			}
		}
	}
}
