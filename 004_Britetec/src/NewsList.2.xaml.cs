/*
 * A news panel that binds to the main window and reacts to that window's back-click event only
 * while it is visible. Clicking a news button opens the link stored in the button's Tag, but only
 * if it is an absolute http or https address.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Britetec.Controllers;

namespace Britetec
{
	public sealed partial class NewsList : UserControl
	{
		static private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		private MainWindow m_mainWindow;
		private MwProxy m_core;

		/// <summary>
		/// The data context is the main window, not this control, so the panel's bindings read
		/// window properties. The back-click subscription ties this panel to the window's event for
		/// as long as the window holds it.
		/// </summary>
		public NewsList(MainWindow mw, MwProxy core)
		{
			m_mainWindow = mw ?? throw new ArgumentNullException(nameof(mw));
			DataContext = m_mainWindow;
			MiddleWareProxy = core;
			m_mainWindow.BackClickEvent += new MainWindow.BackClickEventHandler(OnBackClickDictator);
			InitializeComponent();
		}

		public MwProxy MiddleWareProxy
		{
			get => m_core;
			private set => m_core = value;
		}

		/// <summary>
		/// Leaving the panel is done by clearing the window's OnNewsPanel flag.
		/// </summary>
		public void OnBackClick(object sender, RoutedEventArgs e)
		{
			m_mainWindow.OnNewsPanel = false;
		}

		/// <summary>
		/// Back presses are ignored while the panel is hidden, so only a visible panel runs the
		/// window's callback.
		/// </summary>
		private void OnBackClickDictator(MainWindow.BackClickCallBackHandler call)
		{
			if (!IsVisible)
			{
				return;
			}

			call();
		}

		/// <summary>
		/// The sender must be a Button whose Tag is an absolute http or https URL string, which is
		/// passed to Process.Start. Any other Tag is logged and the event is left unhandled.
		/// </summary>
		private void NewsButtonClick(object sender, RoutedEventArgs e)
		{
			object link = (sender as Button).Tag;
			if (Uri.IsWellFormedUriString(link as string, UriKind.Absolute)
				&& Uri.TryCreate(link as string, UriKind.Absolute, out Uri uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				Process.Start(uri.AbsoluteUri);
				e.Handled = true;
			}
			else
			{
				logger.Error("Link click ignored.");
				e.Handled = false;
			}
		}
	}
}
