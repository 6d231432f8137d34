/*
 * Decides whether work may go ahead on battery power by reading every Win32_Battery instance
 * through WMI. It returns true without asking when no battery is found or a listed status is seen.
 * Otherwise it compares the average charge, or the highest per-battery percentage when the sum is
 * 0, against fixed limits, and either blocks with a message box or asks yes or no. WMI, COM and
 * other errors also end in a yes or no question, with the failure logged and sent through the
 * proxy's telemetry.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using Britetec.Controllers;
using Britetec.Hardware.Vehicle;
using Britetec.Models;
using Britetec.Properties;
using NLog;


namespace Britetec.Tools {
	public sealed class BatteryManager {
		private static readonly Logger _LOG = LogManager.GetCurrentClassLogger();
		
		/// <summary>
		/// Returns true to go on and false to stop, showing its dialogs over
		/// Application.Current.MainWindow.
		/// </summary>
		public bool CheckBatteryChargeViaWMI(MwProxy proxy) {
			try {
				ManagementClass         batteryMonitor    = new ManagementClass("Win32_Battery");
				ManagementObjectCollection batteryCollection = batteryMonitor.GetInstances();
				if (batteryCollection.Count == 0) {
					return true;
				}

				int    batteryChargeTotal   = 0;
				double batteryChargePercent = -1;
				int    batteryIndex         = 1;
				foreach (var o in batteryCollection) {
					// A missing status converts to 0 and falls through to the charge reading. Any
					// listed status ends the whole check with true, even after earlier batteries
					// were read.
					UInt16 batteryStatus = Convert.ToUInt16(o["BatteryStatus"]);
					switch (batteryStatus) {
						case 2:
						case 6:
						case 7:
						case 8:
						case 9:
							_LOG.Info("Skipping battery poll, battery status is " + batteryStatus + "(this usually means that the charger is connected to battery bank 1)");
							return true;
					}

					// A null charge adds 0 to the total, while perc below records it as -1, so the
					// total and the maximum can disagree.
					batteryChargeTotal += Convert.ToInt32(o["EstimatedChargeRemaining"]);
					var perc = o["EstimatedChargeRemaining"] == null ? -1 : Convert.ToDouble(o["EstimatedChargeRemaining"]);
					if (_LOG.IsDebugEnabled) {
						_LOG.Debug($"Battery {batteryIndex} charge {perc}%");
					}

					// Keeps the maximum charge percentage across batteries, not the sum.
					if (perc > batteryChargePercent) {
						batteryChargePercent = perc;
					}

					batteryIndex++;
				}
				_LOG.Info("There were " + batteryCollection.Count + " batteries detected");
				_LOG.Info("Battery charge is " + batteryChargeTotal + "%");
				_LOG.Info("Battery charge percentage give to us by the driver: " + batteryChargePercent + "%");

				if (batteryChargeTotal > 0) {
					// Integer division truncates the average. For charges 25 and 14 the sum is 39
					// and 39/2 = 19, which passes this block but triggers the question below.
					if (batteryChargeTotal/batteryCollection.Count < 10) {
						ATMessageBox.Show(
							Application.Current.MainWindow,
							Resources.BatteryChargeTooLow,
							10);
						return false;
					}

					if (batteryChargeTotal/batteryCollection.Count < 20) {
						var dialogResult = ATMessageBox.Show(
							Application.Current.MainWindow,
							string.Format(Resources.BatteryChargeTooLow, 20) + Resources.DoYouWantToContinue,
							MessageBoxButton.YesNo);
						return dialogResult == MessageBoxResult.Yes;
					}
				} else {
					// This branch runs only when the summed EstimatedChargeRemaining is 0. The
					// limits then apply to the largest per-battery charge percentage instead, with a block
					// below 10 and a question below 15.
					proxy.SendTelemetry("Battery find returned 0 batteries?, There were: " + batteryCollection.Count + " batteries detected");
					if (batteryChargePercent < 0) {
						// The percentage stays -1 only when every battery reported a null charge,
						// so the level is unknown and the user decides.
						return ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
					}
					if (batteryChargePercent < 10) {
						ATMessageBox.Show(
							Application.Current.MainWindow,
							Resources.BatteryChargeTooLowPercent,
							10);
						return false;
					}

					if (batteryChargePercent < 15) {
						var dialogResult = ATMessageBox.Show(
							Application.Current.MainWindow,
							string.Format(Resources.BatteryChargeTooLowPercent, 20) + Resources.DoYouWantToContinue,
							MessageBoxButton.YesNo);
						return dialogResult == MessageBoxResult.Yes;
					}
				}
			} catch (ManagementException e) {
				// Each catch asks the same question and returns the user's answer, so an error
				// leaves the decision to the user.
				var result = ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo);
				proxy.SendTelemetry("Battery Check Error: " + e.Message);
				_LOG.Error(e, "battery test failure");
				return result == MessageBoxResult.Yes;
			} catch (COMException com) {
				var result = ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo);
				_LOG.Error(com, "Battery Check Error");
				proxy.SendTelemetry("Battery Check Error");
				return result == MessageBoxResult.Yes;
			} catch (Exception e) {
				var result = ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo);
				proxy.SendTelemetry("Battery Check Error: " + e.Message);
				_LOG.Error(e, "battery test failure " + e.GetType());
				_LOG.Error("Skipping battery test due to EXCEPTION");
				return result == MessageBoxResult.Yes;
			}

			// Reached when the average is at least 20, or when the largest percentage is at least
			// 15 in the zero-sum branch.
			return true;
		}
	}
}
