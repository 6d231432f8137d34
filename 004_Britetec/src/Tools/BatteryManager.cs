using NLog;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using Britetec.Controllers;
using Britetec.Properties;

namespace Britetec.Tools
{
	/// <summary>
	/// Decides whether a tuning run may start, and false means stop. Whenever the battery can't be
	/// read, the user decides.
	/// </summary>
	public sealed class BatteryManager
	{
		static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public bool CheckBatteryVoltage(MwProxy mwProxy)
		{
			try
			{
				var batteryClass = new ManagementClass("Win32_Battery");
				var objectList = batteryClass.GetInstances();
				// if no data is available in the Win32 battery class, we don't have a battery or it's too new to use Win32 Battery class.
				// In that case, it seems, we have no option but to continue optimizing.
				if (objectList.Count == 0)
					return true;
				int batteryLife = 0;
				double maxFullBattery = 0;
				int maxChargePercent = -1;
				int i = 1;
				// as we can have more than one battery, we iterate through the battery list to get all battery life as well as full battery charge 
				foreach (var batteryObject in objectList)
				{
					var batteryStatus = Convert.ToUInt16(batteryObject["BatteryStatus"]);
					switch (batteryStatus)
					{
						// A single battery in any of these states ends the whole check with true,
						// before any run times are summed.
						case 2:
						case 6:
						case 7:
						case 8:
						case 9:
							logger.Info("Battery seems to be charging or not discharging(" + batteryStatus.ToString() + "), not estimating the time...");
							return true;
					}
					batteryLife += Convert.ToInt32(batteryObject["EstimatedRunTime"]);
					var currentFullBattery = Convert.ToDouble(batteryObject["DesignCapacity"]);
					if (logger.IsDebugEnabled)
						logger.Debug("Battery " + i.ToString() + " full capacity = " + currentFullBattery.ToString() + "mWH");
					if (currentFullBattery > maxFullBattery)
						maxFullBattery = currentFullBattery;
					if (batteryObject["EstimatedChargeRemaining"] != null)
						maxChargePercent = Math.Max(maxChargePercent, Convert.ToInt32(batteryObject["EstimatedChargeRemaining"]));
					i++;
				}
				logger.Info("# of batteries on this system = " + objectList.Count.ToString());
				logger.Info("Total battery minutes remaning = " + batteryLife.ToString());
				logger.Info("Fully charged battery capacity = " + maxFullBattery.ToString());
				if (batteryLife > 0) // if battery life is 0, then not AC charging but it's not draining battery
				{
					// This is an integer average of minutes per battery. For example, batteries
					// with 15 and 4 minutes give 19 / 2 = 9, which blocks the run. Two batteries
					// with 20 to 39 minutes in total make it ask instead.
					if (batteryLife / objectList.Count < 10)
					{
						ATMessageBox.ShowFormatted(Application.Current.MainWindow, Resources.BatteryChargeTooLow, 10);
						return false;
					}
					if (batteryLife / objectList.Count < 20)
					{
						return (ATMessageBox.Show(Application.Current.MainWindow, string.Format(Resources.BatteryChargeTooLow, 20) + Resources.DoYouWantToContinue, MessageBoxButton.YesNo)) == MessageBoxResult.Yes;
					}
				}
				else
				{
					// This branch is reached when the summed run time is 0 or negative. The
					// largest EstimatedChargeRemaining percentage seen then decides: below 10 stops,
					// below 15 asks, and anything else goes on.
					mwProxy.SendTelemetry("Batteries detected but has no charge estimate, might be charging; battery count: " + objectList.Count.ToString() + ".", null, true);
					// without a run time estimate, fall back to the remaining charge percentage
					if (maxChargePercent < 0)
						return (ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo)) == MessageBoxResult.Yes;
					if (maxChargePercent < 10)
					{
						ATMessageBox.ShowFormatted(Application.Current.MainWindow, Resources.BatteryChargeTooLowPercent, 10);
						return false;
					}
					if (maxChargePercent < 15)
					{
						return (ATMessageBox.Show(Application.Current.MainWindow, string.Format(Resources.BatteryChargeTooLowPercent, 20) + Resources.DoYouWantToContinue, MessageBoxButton.YesNo)) == MessageBoxResult.Yes;
					}
				}
			}
			catch (ManagementException exc)
			{
				// The specific catches must come before the general one. All three ask the same
				// Yes/No question and return its answer.
				MessageBoxResult saveResult = ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo);
				mwProxy.SendTelemetry("WMI query exception: " + exc.Message, null, true);
				logger.Error(exc, "Failed to query WMI.");
				// give a chance for the user to run anyway.
				return (saveResult == MessageBoxResult.Yes);
			}
			catch (COMException exc)
			{
				MessageBoxResult saveResult = ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo);
				logger.Error(exc, "System probably not supporting Win32 Battery.");
				mwProxy.SendTelemetry("System probably not supporting Win32 Battery.", null, true);
				// give a chance for the user to run anyway.
				return (saveResult == MessageBoxResult.Yes);
			}
			catch (Exception ex)
			{
				MessageBoxResult saveResult = ATMessageBox.Show(Application.Current.MainWindow, Resources.BatteryLevelCannotBeChecked, MessageBoxButton.YesNo);
				mwProxy.SendTelemetry("General Exception: " + ex.Message, null, true);
				logger.Error(ex, "Unable to retrieve battery information due to exception " + ex.GetType()?.ToString());
				logger.Error("Still running as user wants to...");
				// give a chance for the user to run anyway.
				return (saveResult == MessageBoxResult.Yes);
			}
			// Also reached when the average is 20 minutes or more.
			return true;
		}
	}
}
