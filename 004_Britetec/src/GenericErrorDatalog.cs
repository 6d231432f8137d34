/*
 * Modal dialog shown when a datalog fails on a protocol. While it is open, it shows an overlay on
 * the owning main window and closes itself with a false result if the middleware proxy reports it
 * is not ready. It also lets the user send a fault report to support. Closing by any path marks
 * the proxy ready again, detaches the Ready handler and hides the overlay. Callers should open it
 * through ShowDialog(MwProxy, Window), because both the overlay handling and the report code cast
 * Owner to MainWindow.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using System;
using System.Windows;
using System.Windows.Input;

namespace Britetec
{
	/// <summary>
	/// Logique d'interaction pour GenericErrorDatalog.xaml
	/// </summary>
	public sealed partial class GenericErrorDatalog : Window
	{
		MwProxy pfp;
		readonly ATProtocol igh;
		readonly GenericDatalogException igi;

		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		public GenericErrorDatalog(ATProtocol ap, GenericDatalogException gde)
		{
			DataContext = this;
			igh = ap;
			igi = gde;
			InitializeComponent();
			Closing += OnClosing;
		}

		public bool ShowDialog(MwProxy mw, Window owner)
		{
			Owner = owner;
			pfp = mw;
			if (pfp != null)
			{
				pfp.Ready += OnReady;
			}
			((MainWindow)Owner).cfh.Visibility = Visibility.Visible;
			return ShowDialog().GetValueOrDefault();
		}

		void OnReady(bool ready)
		{
			if (!ready)
			{
				DialogResult = false;
				Close();
			}
		}

		void OnClosing(object snd, EventArgs ev)
		{
			if (pfp != null)
			{
				pfp.IsReady = true;
				pfp.Ready -= OnReady;
			}
			((MainWindow)Owner).cfh.Visibility = Visibility.Hidden;
		}

		private void OnCloseClick(object snd, RoutedEventArgs ev)
		{
			DialogResult = true;
			Close();
		}

		private void OnCloseButtonVisibleChanged(object snd, DependencyPropertyChangedEventArgs ev)
		{
			if ((bool)ev.NewValue)
			{
				Keyboard.Focus(CloseButton);
				CloseButton.Focus();
			}
		}

		private async void OnSendReportClick(object snd, RoutedEventArgs ev)
		{
			// A subtitle that is empty or all whitespace is dropped. For Name "Tune", Subtitle " "
			// gives "Tune" and Subtitle "Eco" gives "Tune - Eco".
			string faultTitle = igh.Method.Subtitle.Trim().Length > 0 ? igh.Method.Name + " - " + igh.Method.Subtitle : igh.Method.Name;
			logger.Info(string.Format(@"{0} - {1} - {2} - {3} - Datalog fault {4} : sending report...", igh.Brand.Name, igh.Model.Name, igh.Engine.Fullname, faultTitle, pfp.DeviceId));
			try
			{
				pfp.SendTelemetry(igh, @"DATALOG FAULT", faultTitle + @" - Report sent to support : " + Environment.NewLine + igh, null, true);
				await ((MainWindow)Owner).SamProxy.are(string.Format("Datalog fault - {0}", pfp.DeviceId), igh, igi.Message, string.Empty);
			}
			catch (Exception e)
			{
				logger.Error(e, string.Format(@"{0} - {1} - {2} - {3} - Datalog fault {4} : error sending report...", igh.Brand.Name, igh.Model.Name, igh.Engine.Fullname, faultTitle, pfp.DeviceId));
				pfp.SendTelemetry(igh, @"DATALOG FAULT（送信失敗）", faultTitle + @" - Report sent to support : " + Environment.NewLine + igi.Message, null, true);
				ATMessageBox.ecq(((MainWindow)Owner).Dispatcher, Properties.Resources.SupportRequestNotSent, MessageBoxButton.OK);
			}
			// Reached whether or not the report went out, so this path always closes the dialog
			// with a true result.
			DialogResult = true;
			Close();
		}
	}
}
