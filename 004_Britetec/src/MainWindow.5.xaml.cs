/*
 * Works out which ECUs match a detection token and fills the selection panel with them. The token
 * is decoded, then middleware detection scripts run over the manufacturer candidates. When a
 * script reports a method id that maps to a known protocol, the token is decoded again and that
 * ECU name is put on every result. Script workers run synchronously, and each result is read back
 * from a named slot, so candidates are tried one at a time in order. Menu handlers open brand
 * dialogs, a maintenance check enables or blocks the window, an updater is downloaded, and
 * device-mode changes become status text.
 */
using Autotuner.Configuration;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Google.Protobuf.Collections;
using Gui.V1;
using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Transitions;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Britetec;

public sealed partial class MainWindow : Window
{
	/// <summary>
	/// The finally block clears bootOperationInFlight on the UI thread on every path, including
	/// decode or population failures, so the flag never stays set after this method returns.
	/// </summary>
	private void RequestSlotEcuDetection(string detectionToken)
	{
		// Verify pre-existing hardware detection response
		try
		{
			// An empty token clears the panel but does not return: decoding still runs with that
			// token, and any exception it raises is handled by the catch below.
			if (string.IsNullOrEmpty(detectionToken))
			{
				// Clear prior EcuListPanel population so stale connections are not detected
				EcuSelectionPanel.ClearEcuPopulation();
			}

			// Decode protocol to get potential brand and model matching detection token
			RepeatedField<DecodedVehicle> decodedProtocols = MiddleWareProxy.ServerMgr.DecodeVehicle(detectionToken, null);
			// Holds the distinct manufacturer refs in the order the decoder first reports them;
			// this order later decides which candidate's scripts run first.
			List<string> rawEcus = [];
			// Case is ignored, so refs such as "Abc" and "ABC" count as one candidate.
			var seenRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var protocol in decodedProtocols)
			{
				var rawEcu = protocol.Manufacturer?.Ref;

				// HashSet.Add returns false for a ref already seen, so one test skips both repeats
				// and null or empty refs.
				if (string.IsNullOrEmpty(rawEcu) || !seenRefs.Add(rawEcu))
				{
					continue;
				}
				rawEcus.Add(rawEcu);
			}

			// Run the MW's scripted detection over the manufacturer candidates. When it
			// resolves an ECU, decode again with it; otherwise the decoder output stays.
			var (externalEcuDetect, externalEcuPlus) = (
				DetectEcuFromCandidates(rawEcus, KnownProtocolValues.BthSas),
				DetectEcuFromCandidates(rawEcus, KnownProtocolValues.BthEas));
			logger.Info("EZ detection reported extra ECU. PLUS={0}, EAS={1}", externalEcuDetect, externalEcuPlus);

			// Each script result is method-id text; only a result that maps to a known protocol
			// triggers the second decode. A null name means that side adds nothing.
			var sasEcuName = ResolveEcuNameFromMethodId(KnownProtocolValues.BthSas, externalEcuDetect);
			var easEcuName = ResolveEcuNameFromMethodId(KnownProtocolValues.BthEas, externalEcuPlus);
			LogDecodedProtocols("Decoded protocols.", decodedProtocols);

			// If either side resolves, the first decode is dropped entirely. For example, if only
			// the first lookup resolves, the panel receives only the protocols from that second
			// decode.
			if (!string.IsNullOrEmpty(sasEcuName) || !string.IsNullOrEmpty(easEcuName))
			{
				// Replace the decoded protocols with the ones decoded for the detected ECUs.
				var normalizedProtocols = new RepeatedField<DecodedVehicle>();
				if (!string.IsNullOrEmpty(sasEcuName))
				{
					// The second decode receives the raw script result (the method-id text), not
					// the resolved ECU name.
					var detectedWithExternal = MiddleWareProxy.ServerMgr.DecodeVehicle(detectionToken, externalEcuDetect);
					LogDecodedProtocols("Decoded vehicle (many) with sas response.", detectedWithExternal);
					foreach (var protocol in detectedWithExternal)
					{
						// The protobuf Clone makes a deep copy, so setting Ecu changes the copy
						// and not the message returned by the decoder.
						var clone = protocol.Clone();
						clone.Ecu = new DecodedVehicleEcu { Name = sasEcuName };
						normalizedProtocols.Add(clone);
					}
				}
				if (!string.IsNullOrEmpty(easEcuName))
				{
					var eas = MiddleWareProxy.ServerMgr.DecodeVehicle(detectionToken, externalEcuPlus);
					LogDecodedProtocols("Decoded vehicle (many) with eas response.", eas);
					foreach (var protocol in eas)
					{
						var clone = protocol.Clone();
						clone.Ecu = new DecodedVehicleEcu { Name = easEcuName };
						normalizedProtocols.Add(clone);
					}
				}
				decodedProtocols = normalizedProtocols;
				LogDecodedProtocols("Swapped decoded protocols with normalized protocols.", decodedProtocols);
			}

			// Hop back on the UI thread for all UI work.
			Dispatcher.Invoke(() =>
			{
				// A false result throws inside the dispatched delegate. Dispatcher.Invoke rethrows
				// it on the calling thread, so it reaches the catch below, which logs it and
				// refreshes the connection status.
				if (!EcuSelectionPanel.PopulateEcusFromDecodedProtocol(decodedProtocols))
				{
					throw new Exception("Failed to populate EcuListPanel List");
				}
			});
		}
		catch(Exception e)
		{
			logger.Error(e, "Failed to acquire token in custom scripted ecu detection. {0}", detectionToken);
			// On any failure the connection-status UI is refreshed on the UI thread, and the panel
			// keeps whatever it held before.
			Dispatcher.Invoke(UpdateConnectionStatusUI);
		}
		finally
		{
			Dispatcher.Invoke(() => bootOperationInFlight = false);
		}
	}

	private void LogDecodedProtocols(string logMessage, IEnumerable<DecodedVehicle> decodedProtocols)
	{
		// A RepeatedField is not a List, so it is copied once into a list to get Count and indexed
		// access; a List argument is used as it is.
		var rProtocols = decodedProtocols as List<DecodedVehicle> ?? [.. decodedProtocols];
		logger.Info("Decoded {0} protocol(s). {1}", rProtocols.Count, logMessage);
		for (var i = 0; i < rProtocols.Count; i++)
		{
			var protocol = rProtocols[i];
			// Null-conditional access lets protocols without manufacturer, model, year, engine or
			// ECU still log, with empty fields.
			logger.Info("Decoded protocol ecu. {0} {1} {2} {3} {4} {5} {6}", i, protocol.Type,
				protocol.Manufacturer?.Name, protocol.Model?.Name, protocol.ModelYear?.Name, protocol.Engine?.Name,
				protocol.Ecu?.Name);
		}
	}

	/// <summary>
	/// Maps the method id reported by scripted detection to the name of the ECU
	/// of the matching protocol. Returns null when the value is empty, is not a
	/// number, or matches no known protocol.
	/// </summary>
	private string? ResolveEcuNameFromMethodId(string label, string? methodIdText)
	{
		if (string.IsNullOrEmpty(methodIdText))
		{
			return null;
		}

		// The text must be a whole integer in the current culture. For example, "12" resolves,
		// while "12a" is logged and returns null.
		if (!int.TryParse(methodIdText, out var methodId))
		{
			logger.Warn("Detected value for {0} is not a method id: {1}.", label, methodIdText);
			return null;
		}

		// EcuList can be null before protocols are loaded; in that case nothing can resolve, so
		// the method returns null.
		var protocols = MiddleWareProxy.EcuList?.Protocols;
		if (protocols == null)
		{
			logger.Warn("No protocols loaded to resolve {0} method {1}.", label, methodId);
			return null;
		}

		foreach (var protocol in protocols)
		{
			// The first protocol whose method id matches wins; later protocols with the same id
			// are never seen.
			if (protocol.Method.Id == methodId)
			{
				logger.Info("Resolved {0} method {1} to ECU '{2}'.", label, methodId, protocol.Ecu.Name);
				return protocol.Ecu.Name;
			}
		}

		logger.Warn("No protocol found for {0} method {1}.", label, methodId);
		return null;
	}

	/// <summary>
	/// Runs DetectionScriptWorker for each candidate in order and returns the
	/// first ECU name whose scripts produce a successful detection. Returns null
	/// if no candidate resolves. Candidates with no scripts on the MW are
	/// skipped, not failures.
	/// </summary>
	private string? DetectEcuFromCandidates(List<string> candidateRefs, string currentRef)
	{
		// Candidates run strictly one after another. The first one whose worker completes and
		// leaves a non-empty slot ends the search, so later candidates never run.
		foreach (var candidateRef in candidateRefs)
		{
			ATDetectionScriptList scriptList;
			try
			{
				// Task.Run(...).Result blocks the caller until the fetch finishes. A failure
				// arrives wrapped in an AggregateException and is caught below, which skips only
				// this candidate.
				scriptList = Task.Run(() => MiddleWareProxy.ServerMgr.GetAvailableDetectionScripts(candidateRef)).Result;
			}
			catch (Exception e)
			{
				logger.Error(e, "Failed to fetch detection scripts for candidate {0} / {1}."
					, currentRef, candidateRef);
				continue;
			}

			if (scriptList.Scripts == null || scriptList.Scripts.Count == 0)
			{
				logger.Info("No detection scripts available for candidate {0} / {1}."
					, currentRef, candidateRef);
				continue;
			}

			// A worker that errored or was canceled skips the candidate without reading the slot,
			// so a value left from an earlier run is not taken as its result.
			if (!ExecuteDetectionScriptFor(candidateRef, currentRef, scriptList))
			{
				continue;
			}

			// The slot is read only after a clean run. An empty slot counts as no detection and
			// moves on to the next candidate.
			var detectedEcu = ReadDetectedEcuSlot();
			if (!string.IsNullOrEmpty(detectedEcu))
			{
				logger.Info("Scripted detection for {0} resolved ECU '{1}' from candidate {2}."
					, currentRef, detectedEcu, candidateRef);
				return detectedEcu;
			}
		}

		// The count is every candidate in the list, including ones skipped for lacking scripts or
		// failing to fetch them.
		logger.Info("Scripted detection produced no ECU for any candidate of {0} (workers tried: {1})."
			, currentRef, candidateRefs.Count);
		return null;
	}

	/// <summary>
	/// Synchronously runs a single DetectionScriptWorker for the given candidate
	/// and script list. Returns true when the worker completed cleanly
	/// (no error, not canceled).
	/// </summary>
	private bool ExecuteDetectionScriptFor(string candidateRef, string currentRef,
		ATDetectionScriptList scriptList)
	{

		// The caller blocks on this event until the completion handler has run. The handler sets
		// it in a finally block, so Wait returns even if logging inside the handler throws.
		using var done = new ManualResetEventSlim(false);
		// The handler writes the result before calling Set, and it is read only after Wait
		// returns, so the caller sees the handler's final value.
		bool detectionPositive = false;
		var worker = new DetectionScriptWorker(MiddleWareProxy, Dispatcher, candidateRef, currentRef, scriptList);
		// The handler is attached before RunWorkerAsync, so the completion event cannot fire
		// unobserved.
		worker.RunWorkerCompleted += (_, e) =>
		{
			try
			{
				if (e.Error != null)
				{
					logger.Error(e.Error, "Detection script worker failed for {0}/{1}.", currentRef, candidateRef);
				}
				else if (e.Cancelled)
				{
					logger.Info("Detection script worker was canceled for {0}/{1}.", currentRef, candidateRef);
				}
				else
				{
					// Only completion with no error and no cancel counts as positive; whether an
					// ECU was found is decided afterwards from the slot.
					detectionPositive = true;
				}
			}
			finally
			{
				done.Set();
			}
		};
		worker.RunWorkerAsync();

		done.Wait();

		return detectionPositive;
	}

	/// <summary>
	/// Reads the ECU-detected script result from the MW NamedSlot. Returns null
	/// when the slot is empty or the read fails (both are treated as detection
	/// failure for the candidate currently under test).
	/// </summary>
	private string? ReadDetectedEcuSlot()
	{
		try
		{
			// A null slot or any exception, including a failed read, leads to null, which the
			// caller treats the same as no detection.
			var ecuRaw = MiddleWareProxy.Interface.GetNamedSlot(KnownDetectionScripts.EcuDetected);

			// Note: Edge case if e.g. the UTF-8 has invalid codes in the byte[].
			// Should be not an issue, but edge case.
			var ecu = (ecuRaw != null)
				? Encoding.UTF8.GetString(ecuRaw).Trim('\0').Trim()
				: null;
			logger.Info("Detection Script reported {0}", ecu);
			// A value that is empty after trimming is returned as null, so callers only need a
			// single null-or-empty test.
			return string.IsNullOrEmpty(ecu) ? null : ecu;
		}
		catch (Exception e)
		{
			logger.Error(e, "Failed to read DetectedEcu NamedSlot after scripted detection.");
			return null;
		}
	}

	private void OnLogClicked(object sender, RoutedEventArgs e)
	{
		LogPanel.CreateAndShow();
	}

	/// <summary>
	/// Offers three manufacturer ids, with the last one listed preselected, and passes the loaded
	/// brand whose name matches, or null when none does.
	/// </summary>
	private void OnVR3Clicked(object sender, RoutedEventArgs e)
	{
		var vrIds = new List<ATVagId>
		{
			new(VagVrManufacturers.c2A),
			new(VagVrManufacturers.c2C),
			new(VagVrManufacturers.c2B),
		};
		ATBrand? vagArmingBrand = null;
		// The search uses string.Equals, which is ordinal and case-sensitive. The first match
		// wins, and with no match the brand stays null.
		foreach (var brand in MiddleWareProxy.EcuList.Brands)
		{
			if (brand.Value.Name.Equals(KnownProtocolValues.Vag))
			{
				vagArmingBrand = brand.Value;
				break;
			}
		}
		var vag = new VagSoftwareSelectionDialog(vrIds, new ATVagId(VagVrManufacturers.c2B), vagArmingBrand) { Owner = Application.Current.MainWindow, MiddlewareProxy = MiddleWareProxy };
		vag.ShowDialog();
	}

	private void OnVR2Clicked(object sender, RoutedEventArgs e)
	{
		var vrIds = new List<ATVrId>
		{
			new(VrZentralmanufacturers.c9A),
			new(VrZentralmanufacturers.c8F),
			new(VrZentralmanufacturers.c9D),
		};
		ATBrand? vagArmingBrand = null;
		// Despite the variable name, this loop matches a different brand constant than
		// OnVR3Clicked.
		foreach (var brand in MiddleWareProxy.EcuList.Brands)
		{
			if (brand.Value.Name.Equals(KnownProtocolValues.Bmw))
			{
				vagArmingBrand = brand.Value;
				break;
			}
		}
		var window = new BmwECUFandGBackToStockDialog(vrIds, vagArmingBrand) { Owner = Application.Current.MainWindow, MiddlewareProxy = MiddleWareProxy };
		window.ShowDialog();
	}

	private void OnGenericBackToStockClick(object sender, RoutedEventArgs e)
	{
		var window = new GenericBackToStockDialog(new ATVrId(VrZentralmanufacturers.c9B));
		window.ShowDialog();
	}

	private void OnVR1Clicked(object sender, RoutedEventArgs e)
	{
		ATBrand? fAndGVriToBrand = null;
		// The same first-match, case-sensitive lookup as above; if no brand matches, the dialog
		// receives null.
		foreach (var brand in MiddleWareProxy.EcuList.Brands)
		{
			if (brand.Value.Name.Equals(KnownProtocolValues.Bmw_FAndG))
			{
				fAndGVriToBrand = brand.Value;
				break;
			}
		}
		var window = new BmwTCUFandGBackToStockDialog(new ATVrId(BmwFAndGModelGroups.c3D), fAndGVriToBrand) { Owner = Application.Current.MainWindow, MiddlewareProxy = MiddleWareProxy };
		window.ShowDialog();
	}

	private void OnOperationsClick(object sender, RoutedEventArgs e)
	{
		// Writing needs a protocol from a live ECU connection; without one, the user gets an error
		// box and nothing else happens.
		var ecuProtocol = OperationPanel?.CurrentProtocol;
		if (ecuProtocol == null)
		{
			ATMessageBox.Error(this, Properties.Resources.NotConnectedToEcuMsg, MessageBoxButton.OK);
			return;
		}
		var actionDialog = new ActionDialog();

		// Three write choices are offered in this order. Their titles come from the resources in
		// the current UI culture, while the descriptions are read with the invariant culture, so
		// they ignore the UI language.
		var actionName = new ATProtocolAction(ProtocolActionNames.WriteEcuFile, Properties.Resources.TunedFile, Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.EcuWriteBeforeDepRead), CultureInfo.InvariantCulture), null, ecuProtocol);
		actionDialog.AddAction(actionName);
		actionName = new ATProtocolAction(ProtocolActionNames.WritePidltForFile, Properties.Resources.FileFromServer, Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.EcuWriteBeforeDepRead_Option2), CultureInfo.InvariantCulture), null, ecuProtocol);
		actionDialog.AddAction(actionName);
		actionName = new ATProtocolAction(ProtocolActionNames.WritePidltOrig, Properties.Resources.OriginalFromServer, Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.EcuWriteBeforeDepRead_Option3), CultureInfo.InvariantCulture), null, ecuProtocol);
		actionDialog.AddAction(actionName);

		actionDialog.Title = Properties.Resources.WriteEcu;
		actionDialog.ActionText = Properties.Resources.WhatToWrite;
		actionDialog.Owner = GetWindow(this);

		// IterateActions may return null, and then no dialog is shown.
		actionDialog.IterateActions(MiddleWareProxy, Application.Current.MainWindow)?.ShowDialog();
	}

	private void OnSoftwareUpdateClicked(object sender, RoutedEventArgs e)
	{
		// Determine temp output directory
		var tempDirPath = Path.Combine(Path.GetTempPath(), "autotuner-update");
		// CreateDirectory does nothing if the folder already exists, so repeated update attempts
		// reuse it.
		Directory.CreateDirectory(tempDirPath);

		// Determine file updater path
		var updaterExePathInTemp = Path.Combine(tempDirPath, $"{KnownNames.AutoUpdaterExeName}.exe");

		//Download to output path
		var downDialog = new DownloadDialog(this, new Uri(Properties.Resources.UpdateUrl), updaterExePathInTemp, null) { Title = Properties.Resources.UpdateDownload };
		downDialog.ShowDialog();
	}

	private void OnVrForDowngradeClicked(object sender, RoutedEventArgs e)
	{
		// Downgrading needs a current protocol, so the same not-connected error stops the handler
		// early.
		var ecuProtocol = OperationPanel?.CurrentProtocol;
		if (ecuProtocol == null)
		{
			ATMessageBox.Error(this, Properties.Resources.NotConnectedToEcuMsg, MessageBoxButton.OK);
			return;
		}
		var window = new NoVRAvailableDialog(ecuProtocol, Properties.Resources.EcuWriteBeforeDepRead_Option3, Properties.Resources.NotEnoughVrToReadMessage, Properties.Resources.DonwgradeEcu);
		window.Show();
	}

	private void OnReportIssueClick(object sender, RoutedEventArgs e)
	{
		var dialog = new UserChallengeDialog(Urls.IssueUrl, Properties.Resources.ReportIssueMsg, Properties.Resources.ReportAnIssue) { Owner = GetWindow(this) };

		// ShowDialog blocks until the dialog closes, so the overlay is visible only while the
		// modal dialog is open.
		ScreenShotOverlay.Visibility = Visibility.Visible;
		dialog.ShowDialog();
		ScreenShotOverlay.Visibility = Visibility.Collapsed;

		if (dialog.IsConfirmed)
		{
			// Only the length of the entered response is logged; the text itself appears only in
			// the message shown to the user.
			logger.Info("User Confirmed Challenge. {0}", dialog.EnteredResponse?.Length ?? 0);
			ATMessageBox.Info(this, string.Format(Properties.Resources.ReportIssueCopiedMsg, dialog.EnteredResponse), MessageBoxButton.OK);
		}
		else
		{
			logger.Info("User Denied Challenge. ");
		}
	}

	internal void toggleMute()
	{
		// The status UI is refreshed straight away so the mute indicator matches the new value.
		IsSoundMuted = !IsSoundMuted;
		UpdateConnectionStatusUI();
	}

	private void StartMaintenanceCheckTimer()
	{
		// The timer fires every minute and runs OnMaintenanceCheckTimerTick; each call adds
		// another Tick subscription.
		_maintenanceCheckTimer.Interval = TimeSpan.FromMinutes(1); // Check every minute
		_maintenanceCheckTimer.Tick += OnMaintenanceCheckTimerTick;
		_maintenanceCheckTimer.Start();
	}

	/// <summary>
	/// Returns false only while maintenance is ongoing; every other outcome, failures included,
	/// returns true.
	/// </summary>
	private bool CheckMaintenanceStatus()
	{
		try
		{
			GetClosestMaintenanceRequest request = new GetClosestMaintenanceRequest();
			var maintenance = GrpcClients.maintenanceServiceClient.GetClosestMaintenance(request).Maintenance;

			// Date and StartAt are joined with a "T" into one timestamp. AssumeUniversal means a
			// string without an offset is read as UTC, and the values shown to the user are local
			// times.
			var start = DateTime.Parse(maintenance.Date + "T" + maintenance.StartAt, null, System.Globalization.DateTimeStyles.AssumeUniversal);
			// Milliseconds become ticks at 10,000 per millisecond. For example, 90000 ms gives
			// 900,000,000 ticks, which is 90 seconds.
			TimeSpan duration = new TimeSpan(maintenance.DurationMs * TimeSpan.TicksPerMillisecond);
			DateTime maintenanceEndsUtc = start.Add(duration);
			DateTime maintenanceStart = start.ToLocalTime();
			DateTime maintenanceEnds = maintenanceEndsUtc.ToLocalTime();

			switch (maintenance.Status)
			{
				// Scheduled maintenance re-enables the window and closes any blocking box. The
				// popup appears once, guarded by maintenanceScheduledShow, but the banner text is
				// rewritten on every tick.
				case MaintenanceStatus.Scheduled:
					this.IsEnabled = true;
					blockingMessageBox?.Dispose();
					blockingMessageBox = null;
					if (!maintenanceScheduledShow)
					{
						ATMessageBox.Warning(this, string.Format(Properties.Resources.ScheduledMaintenanceText, maintenanceStart, maintenanceEnds), Properties.Resources.ScheduledMaintenanceTitle).Show();
						maintenanceScheduledShow = true;
					}
					MaintenanceText.Text = string.Format(Properties.Resources.ScheduledMaintenanceText, maintenanceStart, maintenanceEnds);
					MaintenanceText.Visibility = Visibility.Visible;
					break;

				// The window stays disabled, and the blocking box is created only once and then
				// reused on later ticks, so a new box does not pop up every minute.
				case MaintenanceStatus.Ongoing:
					this.IsEnabled = false;
					if (blockingMessageBox == null)
					{
						blockingMessageBox = ATMessageBox.Info(this, string.Format(Properties.Resources.MaintenanceInProgressText, maintenanceEnds), Properties.Resources.MaintenanceInProgressTitle);
						blockingMessageBox.Show();
					}
					return false;

				// Any other status unblocks the window; the banner is left as it is.
				default:
					this.IsEnabled = true;
					if (blockingMessageBox != null)
					{
						blockingMessageBox.Dispose();
						blockingMessageBox = null;
					}
					break;
			}
			return true;
		}
		catch (Grpc.Core.RpcException ex)
		{
			// A NotFound status whose detail contains this text means there is no maintenance
			// record, and it is handled as no maintenance. Any other RPC error leaves the window
			// state as it was.
			if (ex.StatusCode == Grpc.Core.StatusCode.NotFound && ex.Status.Detail.Contains("Maintenance not found"))
			{
				logger.Debug("No maintenance records found in database. Ignoring.");
				this.IsEnabled = true;
				blockingMessageBox?.Dispose();
				blockingMessageBox = null;
			}
			else
			{
				logger.Error(ex.Message, "Maintenance check failed: Could not connect to the service. Ignoring.");
			}

			return true;
		}
		catch (Exception ex)
		{
			logger.Error(ex, $"Maintenance check failed: Could not connect to the service. Ignoring.");
			return true;
		}
	}
	private async Task UpdateSoftware()
	{
		try
		{
			// Path.Combine with a single argument returns it unchanged.
			string path = Path.Combine(Britetec.Configuration.SettingsManager.GetDataPath());
			path = Path.Combine(path, "tmp");

			// The download folder is therefore the data path, then "tmp", then UpdaterApp. It is
			// not created here, so File.Create throws if it is missing, and the catch shows that
			// error.
			path = Path.Combine(path, AutoUpdateHelper.UpdaterApp);

			var updateDes = AutoUpdateHelper.GetPath();

			using var client = new HttpClient();
			using var response = await client.GetAsync(Properties.Resources.UpdateUrl);

			// A non-2xx status throws before any file is written.
			response.EnsureSuccessStatusCode(); // Throws if not 2xx

			var filePath = Path.Combine(path, $"{KnownNames.AutoUpdaterExeName}.exe");

			// The using block closes the file before Process.Start, so the updater does not start
			// while the file is still held open.
			using (FileStream fileStream = File.Create(filePath))
			{
				await response.Content.CopyToAsync(fileStream);
			}

			Process.Start(filePath, updateDes);
		}
		catch (Exception ex)
		{
			ATMessageBox.Error(Application.Current.MainWindow, ex.Message, System.Windows.MessageBoxButton.OK);
		}

		// The app exits after both success and failure; after a failure it exits once the error
		// box has been shown.
		RequestExit();
	}

        private void OnConnectedDeviceChanged(object? sender, PropertyChangedEventArgs args)
        {
            // The property name is compared with the literal "DeviceMode"; changes to other
            // properties are ignored.
            if (args.PropertyName.Equals(nameof(PropertyNames.DeviceMode)))
            {
                if (_logger.IsDebugEnabled) _logger.Debug("OnConnectedDeviceChanged", MiddleWareProxy.DeviceMode);
                switch (MiddleWareProxy.DeviceMode)
                {
                    case DeviceMode.DeviceNotFound:
                        // Loss of the device is expected while the interface firmware is being
                        // upgraded, so the status text and splash message are left unchanged
                        // during that time.
                        if (DeviceUpdater != null || Updater != null && Updater.Upgrading)
                        {
                            // Just ignore while updating
                            if (_logger.IsDebugEnabled) _logger.Debug("Ignoring loss of connection while upgrading AT Interface device");
                        }
                        else
                        {
                            DeviceStatusText = Properties.Resources.NotConnectedToATInterface;
                            if (_splashScreen != null)
                            {
                                _splashScreen.LoadingStatusMessage = Britetec.Properties.Resources.ConnectDevice;
                            }
                        }
                        break;
                    // A locked device moves the splash screen to its initializing message;
                    // MasterId is left unchanged.
                    case DeviceMode.Locked:
                        DeviceStatusText = Properties.Resources.ConnectedToATInterfaceButLocked;
                        if (_splashScreen != null)
                        {
                            _splashScreen.LoadingStatusMessage = Britetec.Properties.Resources.Initializing;
                        }
                        break;
                    case DeviceMode.Normal:
                        // Only Normal mode reads the master id from the device; UnLocked resets it
                        // to 0.
                        MasterId = MiddleWareProxy.Interface.GetMasterId();
                        // A DeviceId of 0 or below is treated as unknown, so the text without an
                        // id is shown.
                        if (MiddleWareProxy.DeviceId > 0)
                        {
                            DeviceStatusText = String.Format(Properties.Resources.ConnectedToATInterfaceWithID, MiddleWareProxy.DeviceId);
                        }
                        else
                        {
                            DeviceStatusText = Properties.Resources.ConnectedToATInterfaceAndUnLocked;
                        }
                        break;
                    case DeviceMode.UnLocked:
                        MasterId = 0;
                        // UnLocked shows the same status text as Normal: with the id when DeviceId
                        // is positive, without it otherwise.
                        if (MiddleWareProxy.DeviceId > 0)
                        {
                            DeviceStatusText = String.Format(Properties.Resources.ConnectedToATInterfaceWithID, MiddleWareProxy.DeviceId);
                        }
                        else
                        {
                            DeviceStatusText = Properties.Resources.ConnectedToATInterfaceAndUnLocked;
                        }
                        break;
                    // Bootloader mode changes only the status text; MasterId and the splash
                    // message are left as they were.
                    case DeviceMode.Bootloader:
                        DeviceStatusText = Properties.Resources.ConnectedToATInterfaceButBootloader;
                        break;

                    default:
                        // Any mode not handled above shows "?" instead of keeping a stale status.
                        DeviceStatusText = "?";
                        break;
                }
            }
        }

        private async void SearchEcuCompletedHandler(object? sender, RunWorkerCompletedEventArgs args)
        {
            var searchEcuWorker = sender as SearchECUWorker;
            // The ECU name and info come from FindEcu and FindInfo, not from the completion args,
            // which are not read here.
            var ecu = FindEcu();
            var info = FindInfo();
            // An empty ECU name falls back to the info text, but a null name is passed through as
            // is; the sender must be a SearchECUWorker or the null-forgiving access throws.
            _panel.ViewEcuDetails(name: ecu == "" ? info : ecu, release: null, discovered: searchEcuWorker!.DiscoveredEcu);

        }
}
