/*
 * Device-side part of the main window. Its properties update status, progress, logo and panel
 * state by passing the change to ATTools.InvokeOnDispatcher with the window's Dispatcher. On load
 * it checks older Windows versions and shows queued messages. It then subscribes
 * MiddleWareProxyOnIsReadyChanged to the proxy's hot-plug event and starts hot-plug. A "ready"
 * notification runs ReconnectToDevice: wait for the server, read the device id, check for an
 * application update, then start the UnlockWorker. A "not ready" notification resets the window to
 * the splash screen. Bootloader and firmware files go to an UpgradeWorker, and the _upgradeWorker
 * and _unlockWorker fields tell the ready handler and the unhandled-exception handler when an
 * upgrade is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using Card = MaterialDesignThemes.Wpf.Card;
using Image = System.Windows.Controls.Image;

namespace Britetec
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public sealed partial class MainWindow
	{
		#region Public Properties

		/// <summary>
		/// Write-only. The setter does not touch the text block itself; it hands the assignment to
		/// InvokeOnDispatcher together with the window's Dispatcher.
		/// </summary>
		private string DeviceStatusText
		{
			set
			{
				ATTools.InvokeOnDispatcher( Dispatcher, () =>
				                                      {
					                                      deviceStatusTextBlock.Text = value;
				                                      } );
			}
		}

		/// <summary>
		/// Write-only. Hidden rather than Collapsed keeps the panel's layout space. Showing the
		/// panel marks every item in LatestNews as read and sets UnreadNews to 0. With an empty or
		/// null list the count is left as it was.
		/// </summary>
		public bool OnNewsPanel
		{
			set
			{
				ATTools.InvokeOnDispatcher( Dispatcher, () =>
				                                      {
					                                      NewsPanel.Visibility = value ? Visibility.Visible : Visibility.Hidden;
				                                      } );

				if ( value && LatestNews != null )
				{
					foreach ( var item in LatestNews )
					{
						item.IsRead = true;
						this.UnreadNews = 0;
					}
				}
			}
		}

		/// <summary>
		/// Negative input is stored as 0: for example, -3 stores 0 and 5 stores 5. Both branches
		/// run through the dispatcher.
		/// </summary>
		public int UnreadNews
		{
			set
			{
				ATTools.InvokeOnDispatcher( Dispatcher , () =>
				                                       {
					                                       if ( value > 0 )
					                                       {
						                                       SetValue(UnreadNewsProperty, value);
					                                       }
					                                       else
					                                       {
						                                       SetValue(UnreadNewsProperty, 0);
					                                       }
				                                       }
				                        );
			}
		}

		#region Static IsOperatorMode
		/// <summary>
		/// The getter reads the dependency property directly, so like any DependencyObject access
		/// it must run on the window's thread. The private setter goes through the dispatcher.
		/// </summary>
		public bool IsOperatorMode
		{
			get => (bool)GetValue(IsOperatorModeProperty);
			private set
			{
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     this.SetValue(IsOperatorModeProperty, value);
				                                     }
				                        );
			}
		}

		#endregion

        #region Static LatestPreparedVehicles

		public LatestVehicleList LatestPreparedVehicles
        {
			get => (LatestVehicleList)GetValue(LatestPreparedVehiclesProperty);
            set => SetValue(LatestPreparedVehiclesProperty, value);
        }

        #endregion

		#region Static LatestNews

		public ObservableCollection< AbstractNewsItem > LatestNews
		{
			get => (ObservableCollection< AbstractNewsItem >)GetValue(NewsCollectionProperty);
			set => SetValue(NewsCollectionProperty, value);
		}

		#endregion

		#region ProgressValue

		/// <summary>
		/// Write-only. This writes the progress bar's Value directly rather than a dependency
		/// property; the reset and reconnect paths use -1.
		/// </summary>
		public double ProgressValue
		{
			set
			{
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     progressBar.Value = value;
				                                     });
			}
		}

		#endregion

		#region CustomLogo

		/// <summary>
		/// The getter returns whatever toolBarImage currently shows. A value passed to the setter
		/// is therefore visible here only after the dispatched assignment has run.
		/// </summary>
		public ImageSource CustomLogo
        {
			get => toolBarImage.Source;
			private set
            {
				ATTools.InvokeOnDispatcher( Dispatcher, () =>
				                                      {
					                                      toolBarImage.Source = value;
				                                      } );
            }
        }

		#endregion

		#region MiddleWareProxy

		// Kept in a plain field too: the VIN decode, logo and script tasks read it off the window's thread.
		private MwProxy _middleWareProxy;

		/// <summary>
		/// The setter writes the plain field first and then the dependency property. The SetValue
		/// call is not dispatched, so the property must be set on the window's thread.
		/// </summary>
		public MwProxy MiddleWareProxy
		{
			get => _middleWareProxy;
			set { _middleWareProxy = value; SetValue(MiddleWareProxyProperty, value); }
		}

		#endregion

		#region Voltage

		private double _voltage;

		/// <summary>
		/// The getter (added) gives the value last shown, which the operation panel's monitor
		/// compares its readings with.
		/// </summary>
		public double Voltage
		{
			get => _voltage;
			set
			{
				// The field is stored before the dispatch, so the getter returns the new value at
				// once even though the text updates later.
				_voltage = value;
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     // Values of -1 or below clear the text. Otherwise
					                                     // one decimal is shown in the current culture: 12.34
					                                     // gives "12.3V", and under a culture with a comma
					                                     // separator it gives "12,3V".
					                                     statusText.Text = value > -1 ? value.ToString("0.0") + "V" : "";
				                                     });
			}
		}

		#endregion

		#region Current

		private uint _current;

		/// <summary>
		/// The getter (added) gives the value last shown, which the operation panel's monitor
		/// compares its readings with.
		/// </summary>
		public uint Current
		{
			get => _current;
			set
			{
				_current = value;
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     // The raw milliampere count is shown, for example
					                                     // 250 gives "250mA".
					                                     connectionText.Text = value + "mA";
				                                     });
			}
		}

		#endregion

		#region PowerState

		private bool? _powerState;

		/// <summary>
		/// The getter (added) gives the value last shown, which the operation panel's monitor
		/// compares its readings with.
		/// </summary>
		public bool? PowerState
		{
			get => _powerState;
			set
			{
				_powerState = value;
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     // An unknown state (null) is treated like true and
					                                     // keeps the icon visible; only an explicit false
					                                     // hides it.
					                                     if (value == null || value == true)
					                                     {
						                                     connectionIcon.Visibility = Visibility.Visible;
					                                     }
					                                     else
					                                     {
						                                     connectionIcon.Visibility = Visibility.Hidden;
					                                     }
				                                     });
			}
		}

		#endregion

		#region IsVoltageVisible

		public bool IsVoltageVisible
		{
			get => (bool)GetValue(IsVoltageVisibleProperty);
			set
			{
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     SetValue(IsVoltageVisibleProperty, value);
				                                     });
			}
		}

		#endregion

		#region IsCurrentVisible

		public bool IsCurrentVisible
		{
			get => (bool)GetValue(IsCurrentVisibleProperty);
			set
			{
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     SetValue(IsCurrentVisibleProperty, value);
				                                     });
			}
		}

		#endregion

		#region IsProgressBarIndeterminate

		public bool IsProgressBarIndeterminate
		{
			// The getter reads a dependency property named
			// MiddleWareProxyProgressBarIsIndeterminate, and the setter writes the same one
			// through the dispatcher.
			get => (bool)GetValue(MiddleWareProxyProgressBarIsIndeterminate);
			set
			{
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     SetValue(MiddleWareProxyProgressBarIsIndeterminate, value);
				                                     });
			}
		}

		#endregion

		#region NetworkUsage

		public NetworkUsageCounter.NetworkUsageBytes NetworkUsage
		{
			get => (NetworkUsageCounter.NetworkUsageBytes)GetValue(NetworkIndicatorsProperty);
			private set
			{
				ATTools.InvokeOnDispatcher(Dispatcher, () =>
				                                     {
					                                     SetValue(NetworkIndicatorsProperty, value);
				                                     });
			}
		}

		#endregion

		#region OperationPanel

		public OperationPanel OperationPanel
		{
			get => (OperationPanel)GetValue(OperationPanelProperty);
			private set => SetValue(OperationPanelProperty, value);
		}

		#endregion

		#region Static OperationPanelProperty

		/// <summary>
		/// Change callback for OperationPanelProperty. It moves the IsOperationRunning subscription
		/// from the old panel to the new one, so a replaced panel no longer toggles the close
		/// button. It then re-evaluates once, so the button matches a panel whose operation was
		/// already running before it was attached.
		/// </summary>
		private static void OnOperationPanelProperty_Changed( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			var thiz = (MainWindow) d;
			var descriptor = DependencyPropertyDescriptor.FromProperty( OperationPanel.IsOperationRunningProperty, typeof( OperationPanel ) );

			if ( e.OldValue is OperationPanel oldOperationPanel )
			{
				// Removal must pass the same handler method that AddValueChanged received;
				// delegates for the same method on the same window compare equal, so the old
				// subscription is found.
				descriptor.RemoveValueChanged(oldOperationPanel, thiz.EnableCloseButtonIfPossible );
			}

			if ( e.NewValue is OperationPanel newOperationPanel )
			{
				descriptor.AddValueChanged( newOperationPanel, thiz.EnableCloseButtonIfPossible );
			}

			thiz.EnableCloseButtonIfPossible();
		}

		/// <summary>
		/// Adapter with the EventHandler signature that the property descriptor requires; it
		/// ignores its arguments.
		/// </summary>
		private void EnableCloseButtonIfPossible(object sender, EventArgs e)
		{
			EnableCloseButtonIfPossible();
		}

		private void EnableCloseButtonIfPossible()
		{
			// The button is enabled when no panel is set or the panel is not writing. For example,
			// a null panel enables it, and Writing == true disables it.
			WindowCloseButton.SetEnabled ( this , OperationPanel == null || OperationPanel.Writing == false );
		}

		#endregion
		
		#region LogPanel

		public LogPanel LogPanel
		{
			get => (LogPanel)GetValue(LogPanelProperty);
			private set => SetValue(LogPanelProperty, value);
		}

		#endregion

		#region DTCPanel

		public DTCPanel DTCPanel
		{
			get => (DTCPanel)GetValue(DTCPanelProperty);
			private set => SetValue(DTCPanelProperty, value);
		}

		#endregion

		#region EcuSelectionPanel

		/// <summary>
		/// Exposes the EcuSelection element under a second name; nothing is stored.
		/// </summary>
		public EcuSelection EcuSelectionPanel => EcuSelection;

		#endregion

		#region SamProxy

		public SamProxy SamProxy
		{
			// SamProxy is a plain field-backed property, not a dependency property, so binding to
			// it gets no change notifications.
			get => _samProxy;
			private set => _samProxy = value;
		}

		#endregion

		#region IsBetaGUI

		public bool IsBetaGUI
		{
			get => (bool)GetValue(IsBetaGUIProperty);
			set => SetValue(IsBetaGUIProperty, value);
		}

		#endregion
		
		#endregion

		#region Events

		/// <summary>
		/// A back-click handler receives a callback, bound by BackButton_OnClick to
		/// BackClickCallback, that it can invoke once it has finished handling the click.
		/// </summary>
		public delegate void BackClickEventHandler( BackClickCallBackHandler callback );

		public delegate void BackClickCallBackHandler();

		#endregion

		#region Construction

		/// <summary>
		/// Chooses the window icon and the toolbar logo. A custom file in the application's data
		/// folder is used if it exists; otherwise, or if it fails to load, a built-in image is
		/// used. Load failures are logged and passed to AddLastCheckedSwFile instead of being shown
		/// here. demoMode only changes which logo file name is looked up.
		/// </summary>
		private void LoadWindowImages( App app, bool demoMode )
		{
			SplashScreen?.LoadCustomLogo( app, IsDarkModeEnabled );
			
			var mainIconPath = System.IO.Path.Combine( app.DataFolder, Properties.Resources.CustomIconFilename );

			if ( File.Exists( mainIconPath ) )
			{
				if ( logger.IsDebugEnabled )
				{
					logger.Debug("Custom window icon exists");
				}
				var bitmapLargeImage = new BitmapImage();
				bitmapLargeImage.BeginInit();

				try
				{
					// IgnoreImageCache makes WPF reread the file instead of reusing a cached image
					// for the same URI. OnLoad decodes the whole file during EndInit, so the file
					// is not held open afterwards and decode errors surface inside this try block.
					bitmapLargeImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
					bitmapLargeImage.CacheOption = BitmapCacheOption.OnLoad;
					bitmapLargeImage.UriSource = new Uri(mainIconPath);
					bitmapLargeImage.EndInit();
					// Freezing makes the bitmap immutable and usable from any thread.
					bitmapLargeImage.Freeze();

					Icon = bitmapLargeImage;
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Custom icon could not be loaded. (bitmapLargeImage.UriSource = new Uri(mainIconPath))");
					AddLastCheckedSwFile(string.Format(
					                     "{0}{1} {2}", Properties.Resources.CustomIconCannotBeLoaded, Environment.NewLine, Properties.Resources.CustomerAdminPage));

					logger.Info(@"Loading default image .\Images\MainWindow_Icon64x64_transparent.png as application icon.");

					// Fallback icon compiled into the application and addressed by a pack URI, so
					// it does not depend on files in the data folder.
					var icon = BitmapFrame.Create(new Uri(@"pack://application:,,,/Images/MainWindow_Icon64x64.png"));
					this.Icon = icon;
				}
			}
			else
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Custom window icon does not exists. Use default icon.");
				}

				var icon = BitmapFrame.Create(new Uri(@"pack://application:,,,/Images/MainWindow_Icon64x64.png"));
				this.Icon = icon;
			}
			
			string logoname = null;

			if ( demoMode )
			{
				logoname = Properties.Resources.CustomDemoLogoFilename;
			}
			else
			{
				logoname = Properties.Resources.CustomLogoFilename;
			}

			var customLogoPath = Path.Combine( app.DataFolder, logoname );
			if ( File.Exists( customLogoPath ) )
			{
				if ( logger.IsDebugEnabled )
				{
					logger.Debug( "Custom logo exists: " + logoname );
				}
				CustomLogo = new BitmapImage();
				( CustomLogo as BitmapImage ).BeginInit();

                try
                {
	                // The inner finally makes EndInit and Freeze run even if the setup fails. Any
	                // exception from the setup, EndInit or Freeze reaches the outer catch, which
	                // falls back to the built-in logo.
	                try
	                {
		                ( CustomLogo as BitmapImage ).CreateOptions = BitmapCreateOptions.IgnoreImageCache;
		                ( CustomLogo as BitmapImage ).CacheOption = BitmapCacheOption.OnLoad;
		                ( CustomLogo as BitmapImage ).UriSource = new Uri( customLogoPath );
	                }
	                finally
	                {
		                ( CustomLogo as BitmapImage ).EndInit();
		                ( CustomLogo as BitmapImage ).Freeze();
	                }

	                this.toolBarImage.Source = CustomLogo;
                }
                catch ( Exception ex )
                {
                    logger.Error( ex, "Custom logo exists: " + logoname + " could not be loaded" );
                    AddLastCheckedSwFile(string.Format(
                                         "{0}{1} {2}", Properties.Resources.CustomLargeImageCannotBeLoaded, Environment.NewLine, Properties.Resources.CustomerAdminPage));

                    logger.Info( "Using default image as custom logo image: " + logoname );
					
					// FindResource throws if the key is missing. The "as" cast yields null if the
					// resource is not a DrawingImage.
					this.toolBarImage.Source = this.FindResource( "EVTADOR_Logo" ) as DrawingImage;
                }
            }
            else
            {
	            if ( logger.IsDebugEnabled )
	            {
		            logger.Debug( "Custom logo image doesn't exists: " + logoname );
	            }

				// Without a custom file, both the CustomLogo setter and a direct assignment set
				// the built-in drawing on the toolbar image.
				CustomLogo = this.FindResource( "EVTADOR_Logo" ) as DrawingImage;
				
				this.toolBarImage.Source = this.FindResource( "EVTADOR_Logo" ) as DrawingImage;
            }
        }

		#endregion

		#region Event Handlers

		private void SuccessSound_OnMediaFailed( object sender, ExceptionEventArgs e )
		{
			// Records on the operation panel that the success sound could not be loaded.
			OperationPanel.IsSuccessSoundLoaded = false;
		}

		private void FailureSound_OnMediaFailed( object sender, ExceptionEventArgs e )
		{
			// Records on the operation panel that the failure sound could not be loaded.
			OperationPanel.IsFailureSoundLoaded = false;
		}

		private void BackButton_OnClick( object sender, RoutedEventArgs e )
		{
			var callback = new BackClickCallBackHandler( BackClickCallback );
			// If no back-click handler is registered, the click does nothing.
			_backClickEventHandler?.Invoke( callback );
		}

		private void RefreshQuickSearchResults( int count )
		{
			// The count argument is ignored; the last query is simply searched again.
			QuickSearchResults?.Search(QuickSearchResults.LatestQuery);
		}

		/// <summary>
		/// Application-wide handler for exceptions on the UI dispatcher. While the unlock worker
		/// reports an upgrade, the exception is marked handled and dropped, so the application
		/// keeps running. Otherwise the handler logs the error, shows it, sends telemetry and
		/// writes a zip report to the user's documents folder. Marking it handled stops WPF's
		/// default crash, and the explicit Shutdown at the end then closes the application.
		/// </summary>
		private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			if (this._unlockWorker != null && this._unlockWorker.Upgrading)
			{
				e.Handled = true;

				return;
			}

			logger.Error(e.Exception, "A fatal error appeared.");

			// A hidden window cannot own a message box, so the error is then shown through the
			// dispatcher instead.
			if (IsVisible)
			{
				ATMessageBox.ShowError(this, Properties.Resources.ApplicationWillExit, Properties.Resources.FatalError);
			}
			else
			{
				ATMessageBox.ShowError(Dispatcher, Properties.Resources.ApplicationWillExit, Properties.Resources.FatalError);
			}

			e.Handled = true;

			if (e.Exception is FailureException)
			{
				MiddleWareProxy?.SendTelemetry("FailureException: " + e.Exception.Message, null, true);
			}

			// The LevelDesignSize text is looked for in the exception and in its direct inner
			// exception only. A match shows an extra zoom-related error before the report is
			// written.
			if (e.Exception.Message.Contains("LevelDesignSize")
			    || e.Exception.InnerException != null && e.Exception.InnerException.Message.Contains("LevelDesignSize"))
			{
				logger.Error("MainWindow, LevelDesignSize found");
				ATMessageBox.ShowError(this, Properties.Resources.ZoomDisplayTooLargeError, Properties.Resources.FatalError);
			}

			try
			{
				// The name follows the pattern AT_EXC_REPORT_yyyy-MM-dd_HH-mm-ss.zip in local
				// time. With second resolution and FileMode.Create, a second report in the same
				// second replaces the first.
				string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				                               $"AT_EXC_REPORT_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");

		        // The archive is disposed before the file stream, which writes the zip's central
		        // directory. If any exporter step throws, the remaining steps are skipped, but the
		        // catch below keeps shutdown going.
		        using ( var fileStream =
                        new FileStream( filename, FileMode.Create ) )
		        using ( var archive = new ZipArchive( fileStream, ZipArchiveMode.Create ) )
		        {
            
                    // Each exporter call adds its entries to the same archive in this order; the
                    // proxy is passed even when it is null.
                    var exporter = new LogExporter( archive, MiddleWareProxy );
					
					exporter.AddActiveErrorReport( OperationPanel?.ConsoleContent );
					exporter.ExportActiveLogFiles();
					exporter.ExportLiveProcessLogs();
					exporter.AddStackTrace( e.Exception );
		            exporter.ExportTelemetryScreenShot();
		            exporter.ExportProcessLogsFromLogCarouselAndErrs();
		            exporter.ExportCANHistory( true );
		            // DataPackageSizeLimit is passed to the error-log export as its size limit.
		            exporter.ExportErrorLogFiles( DataPackageSizeLimit );
                }

                logger.Error("Exception report written to zip archive " + filename);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Could not write exception report to user documents folder.");
			}
            
            // Anonymous object serialized to JSON with the three properties named here; the
            // message field carries the exception's own message.
            string exceptionMessage = JsonConvert.SerializeObject( 
                new { 
                    report_header = "Exception Report", 
                    message_text = "An exception report has been created", 
                    message = e.Exception.Message 
                } );

			MiddleWareProxy?.SendTelemetry( null, "UI_REPORT_EXCEPTION", exceptionMessage, null, null, false );

            // Shutdown is explicit because the exception was marked handled above.
            Application.Current.Shutdown();
		}
		
		/// <summary>
		/// Returns the window to the splash screen and clears the stored device id, hardware
		/// version and app version. progressBar is written directly, not through ProgressValue, so
		/// this must run on the window's thread.
		/// </summary>
		private void ResetMiddleWareProxyState()
		{
			MiddleWareProxy.IsReady = false;
			RenderTarget( SplashScreen );

			DeviceId = 0;
			HwVersion = null;
			AppVersion = null;
			progressBar.Value = -1;
		}

		/// <summary>
		/// Runs when the proxy reports ready. It loops until the server health check succeeds,
		/// reads the device id from the hardware interface, and checks for a newer application
		/// version, which the user must install or the application closes. Finally it marks the
		/// proxy not ready and starts an UnlockWorker. Any fatal step shows an error and shuts
		/// down.
		/// </summary>
		private void ReconnectToDevice()
		{
		    ATVersion latestAppVersion;
            
		    bool serverReachable = false;
            uint devId;
            
            bool offline = false;

            do
            {
                try
                {
                    // offline starts false and becomes true after the first WebException, and
                    // later checks pass it on.
                    serverReachable = ATTools.IsServerReachable(_samProxyBaseUri, _middleWareProxyBaseUri, offline);   
                }
                catch (OutdatedSecurityProtocolException)
                {
                    // After the OK dialog the application shuts down. For any other result the
                    // loop tries again.
                    logger.Info("OutdatedSecurityProtocolException: Server manager cannnot connect to server.");
                    var result = ATMessageBox.ShowInformation(this, string.Format(Properties.Resources.ServerSecurityProtocolsOrCertificatesAreOutdated, Environment.NewLine), Properties.Resources.NetworkConnectivity, MessageBoxButton.OK);

                    if (result == MessageBoxResult.OK)
                    {
                        logger.Info("Application shutdown upon user decision.");
                        Application.Current.Shutdown();
                        return;
                    }
                }
                catch (WebException)
                {
                    // serverReachable is still false here, so "continue" jumps to the loop
                    // condition and retries at once, now in offline mode.
                    offline = true;
                    logger.Warn("Server manager cannnot connect to server.");
                    continue;
                }

                
                if (serverReachable == false)
                {
                    logger.Info("Can't connect for checking health.");
                    
                    // Yes retries the check and No shuts down, so the loop only ends once the
                    // server answers.
                    var result = ATMessageBox.ShowInformation(this, Properties.Resources.ServerIsNotReachable, Properties.Resources.NetworkConnectivity,
                                         MessageBoxButton.YesNo);

                    if (result == MessageBoxResult.No)
                    {
                        logger.Info("Application shutdown upon user decision.");
                        Application.Current.Shutdown();
                        return;
                    }
                }
            } while (serverReachable == false);

            logger.Info("Server is reachable again.");
         
            try
            {
                // The interface is opened only long enough to read the device id and is disposed
                // right after. An InterfaceException is fatal.
                using ( var amp = new BritetecInterface( 8137, 131, 13854, 1, null ) )
                {
                    devId = amp.GetDeviceId();

                    if ( logger.IsInfoEnabled )
                    {
                        logger.Info( "Found britetec with id {Id}.", devId );
                    }
                }
            }
            catch ( InterfaceException ex )
            {
                logger.Fatal(ex, "Could not connect to britetec.");
                
                ATMessageBox.ShowError(this, Properties.Resources.InterfaceCommunicationError, Properties.Resources.FatalError);
                
                Application.Current.Shutdown();
                return;
            }

            // With the update check disabled, the version comparison and download are skipped and
            // the unlock step follows directly.
            if (( System.Windows.Application.Current as App ).DisableUpdateCheck)
            {
                if (logger.IsInfoEnabled )
                {
                    logger.Info("Application update check is disabled.");
                }
            }
            else
            {
                try
                {
                    // Any failure to fetch the latest version is fatal; the application does not
                    // fall back to the installed version.
                    latestAppVersion = MiddleWareProxy.GetLatestApplicationVersion(devId);
                }
                catch (Exception ex)
                {
                    logger.Fatal(ex, "Failed to retrieve latest app version.");
                    ATMessageBox.ShowError(this, Properties.Resources.LatestAppVersionCouldNotBeRetrieved, Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                
                    return;
                }
            
                var currentVersion = new ATVersion();
            
                if ( logger.IsDebugEnabled )
                {
	                logger.Debug( "Current app version: {Version}", currentVersion.ToString() );
	                logger.Debug( "Latest app version: {Version}", latestAppVersion.ToString() );
                }

				// Only a strictly newer server version leads to the update prompt. Equal or older
				// versions continue to the unlock step.
				if ( latestAppVersion.CompareTo( currentVersion ) > 0 )
				{
					logger.Info( "Current version {currentAppVersion} out of date. Latest version: {latestAppVersion}", currentVersion, latestAppVersion );

					var updateAnswer = ATMessageBox.Show( this, string.Format( Properties.Resources.UpdateApplicationAvailableUpdateNow, latestAppVersion ),
					                                          Properties.Resources.UpdateAvailable, MessageBoxButton.YesNo );
					// Declining the update closes the application, so a newer version must be
					// installed before the device can be used.
					if ( updateAnswer == MessageBoxResult.Cancel || updateAnswer == MessageBoxResult.No )
					{
						Application.Current.Shutdown();
						return;
					}

					logger.Info( "Downloading installer..." );

					// The installer is saved in a fixed subfolder of the temp path, named with the
					// latest version.
					var fileidr = Path.Combine( Path.GetTempPath(), "Britetec" );
					Directory.CreateDirectory( fileidr );
					string filename = Path.Combine( fileidr, $"Britetec-Installer.{latestAppVersion}.exe" );

					var downloadDialog = new DownloadDialog( this, MiddleWareProxy.GetLatestApplicationUri(devId), filename, null ) { Title = Properties.Resources.UpdateDownload };
					downloadDialog.ShowDialog();
					// Shutdown returns to this method, so the installer below is still started
					// after the download dialog closes.
					Application.Current.Shutdown();

					if ( downloadDialog.DownloadFinished )
					{
						logger.Info( "Download was finished." );

						try
						{
							Process.Start( filename );
						}
						catch ( Exception ex )
						{
							logger.Error( ex, "Failed to start installer." );
						}
					}
					// Whether or not the download finished, the update path never reaches the
					// unlock worker.
					return;
				}

				logger.Info( "Latest version is installed: {Version}", currentVersion );
            }

            // The proxy is marked not ready before the unlock worker starts, and the progress bar
            // is cleared to -1.
            MiddleWareProxy.IsReady = false;


            ProgressValue = -1;
            // The worker is kept in _unlockWorker because the exception handler and the ready
            // handler read its Upgrading flag; OnUnlockWorkerCompleted handles its end.
            this._unlockWorker = new UnlockWorker(this, MiddleWareProxy, this.Dispatcher );

            this._unlockWorker.RunWorkerCompleted += OnUnlockWorkerCompleted;

			if ( logger.IsDebugEnabled )
            {
                logger.Debug("Starting InitialUnlockWorker");
            }

			this._unlockWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Hot-plug handler subscribed in MainWindow_OnLoaded. It does nothing while an upgrade is
		/// running. A "not ready" value resets the window to the splash screen. A "ready" value
		/// selects offline emulation when offline mode is set, then runs the full reconnect
		/// sequence.
		/// </summary>
		private void MiddleWareProxyOnIsReadyChanged(bool r)
		{
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "OnIsReady ",  r ? "is ready." : "is not ready" );
			}
			
			// && binds tighter than ||, so this reads: an upgrade worker exists, or the unlock
			// worker exists and is upgrading.
			if (_upgradeWorker != null || _unlockWorker != null && _unlockWorker.Upgrading)
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Upgrade in progress");
				}

				return;
			}
			
			if ( false == r )
			{
				ResetMiddleWareProxyState();
				return;
			}

            if (IsOfflineMode)
            {
                // Even in offline mode, the reconnect below still runs after the emulation is
                // selected.
                SelectEmulationOfflineMode();
                
				this.RenderTarget( SplashScreen );
            }
                 
			SplashScreen.LoadingStatusMessage = Properties.Resources.Initializing;
			ReconnectToDevice();
		}
		
		/// <summary>
		/// On Windows versions below 10, the user is asked once whether to continue unless a
		/// registry flag says to skip the question. Messages queued while images were loading are
		/// then shown. Finally the hot-plug handler is subscribed and hot-plug is started, and its
		/// result becomes the proxy's IsReady.
		/// </summary>
		private void MainWindow_OnLoaded( object sender , EventArgs e )
        {
            if ( Environment.OSVersion.Version.Major < 10 )
            {
                try
                {
                    logger.Info("Checking for registry setting ignore_outdated_os");
                    bool ignoreIntegratedSupportWindowsVersion;
                    using ( RegistryKey key =
                        Registry.CurrentUser.OpenSubKey( Properties.Resources.RegistryPath ) )
                    {
                        if ( key != null )
                        {
                            var value = key.GetValue( Properties.Resources.RegistryValue );
                            if ( ( value != null ) )
                            {

                                try
                                {
                                    // Convert.ToBoolean accepts a numeric registry value (1 gives
                                    // true, 0 gives false) or the text "True"/"False". Text such
                                    // as "1" throws and counts as false.
                                    ignoreIntegratedSupportWindowsVersion = Convert.ToBoolean( value );
                                    if ( ignoreIntegratedSupportWindowsVersion )
                                    {
                                        logger.Info( "ignore_outdated_os = 1" );
                                    }
                                }
                                catch ( Exception )
                                {
                                    ignoreIntegratedSupportWindowsVersion = false;
                                }

                            }
                            else
                            {
                                ignoreIntegratedSupportWindowsVersion = false;
                            }
                        }
                        else
                        {
                            ignoreIntegratedSupportWindowsVersion = false;
                        }
                    }

                    if ( ignoreIntegratedSupportWindowsVersion == false )
                    {
                        var wsw = new WindowsSupportWindow();
                        // Only when the dialog returns true and the user accepted is the flag
                        // written, so later starts skip the question. Every other outcome shuts
                        // down.
                        if ( wsw.ShowDialog( this ) )
                        {

                            if ( false == wsw.AcceptUseOldWindows )
                            {
                                logger.Info("Application shutdown - user declined to use outdated operating system.");
                                Application.Current.Shutdown();
                                return;
                            }
                            
                            logger.Info("User declined future notification windows - setting registry value ignore_outdated_os = 1");
                            using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( Properties.Resources.RegistryPath ) )
                            {
                                // A bool passed to RegistryKey.SetValue is stored as the string
                                // "True", which Convert.ToBoolean above reads back as true.
                                key.SetValue( Properties.Resources.RegistryValue, true );
                            }

                        }
                        else
                        {
                            logger.Info("Application shutdown - user declined to use outdated operating system.");
                            Application.Current.Shutdown();
                            return;
                        }

                    }
                }
                catch (Exception)
                {
                    logger.Error(" Failed to verify Registry for \\\"IgnoreIntegratedSupportWindowsVersion\\\" .");
                }
            }

           
            // Messages queued by LoadWindowImages are shown only once the window has loaded, then
            // cleared so they appear just once.
            foreach ( var message in this.LastCheckedSwFiles )
            {
                ATMessageBox.ShowError( this, message, MessageBoxButton.OK );
            }
            this.LastCheckedSwFiles.Clear();
            
			MiddleWareProxy.HotPlugEvent += MiddleWareProxyOnIsReadyChanged;
			// Every failure path in StartHotplug returns false, and that false becomes IsReady.
			MiddleWareProxy.IsReady = StartHotplug();
        }

		private void StartupMessageTimer_Elapsed()
		{
			// Logs with DefaultLatestVehicleLimit as the format argument, then refreshes the
			// latest prepared vehicles list.
			logger.Info( Properties.Resources.TriggeringStartupMessage , DefaultLatestVehicleLimit );
			LatestPreparedVehicles.Update();
		}
		
		/// <summary>
		/// Besides leaving quick search, each click creates the backup folder in the user's
		/// documents, then starts the 45-second news timer and the maintenance checker unless the
		/// App configuration disables them.
		/// </summary>
		private void Settings_OnClicked(object sender, RoutedEventArgs e)
		{
			QuickSearchBar.IsQuickSearch = false;
			EnableCloseButtonIfPossible();

			string backupDirectoryPath = null;

			try
			{
				backupDirectoryPath =
					Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					                              "Britetec Backups"));
				
				// CreateDirectory does nothing if the folder already exists, so repeated clicks
				// are harmless here.
				Directory.CreateDirectory( backupDirectoryPath );
				logger.Info("Creating default backup directory under " + backupDirectoryPath);
			}
			catch ( Exception ex )
			{
				if ( ex is UnauthorizedAccessException )
				{
					logger.Error( ex, "No write access to resolved backup directory path: " + backupDirectoryPath);
				}
				else if ( ex is ArgumentException )
				{
					logger.Error( ex, "Both path and path2 are empty: " + backupDirectoryPath );
				}
				else if ( ex is DirectoryNotFoundException )
				{
					logger.Error( ex, "Resolved directory does not be found: " + backupDirectoryPath);
				}
				else if ( ex is PathTooLongException )
				{
					logger.Error( ex, "The specified path or fileName is longer than the system-defined maximum length: " + backupDirectoryPath  );
				}
				else 
				{
					logger.Error( ex, "Creating default backup directory failed. Probably no write permissions. Resolved directory path: " + backupDirectoryPath );
				}
				
				// backupDirectoryPath stays null if building the path itself threw, which is why
				// "<empty>" is shown in that case.
				ATMessageBox.ShowInformation( this, string.Format( Properties.Resources.CannotCreateBackupDirectory, backupDirectoryPath ?? @"<empty>"), MessageBoxButton.OK );
			}

			if ( !( System.Windows.Application.Current as App ).DisableNewsCheck )
			{
				logger.Info( "News update check is enabled in App configuration." );

				this._newsTimer = new DispatcherTimer
				                        {
					                        Interval = TimeSpan.FromSeconds( 45 )
				                        };
				this._newsTimer.Tick += GetLatestNewsPerJson;

				this._newsTimer.Start();
			}

			if ( !( System.Windows.Application.Current as App ).NoMaintenance )
			{
				StartMaintenanceModeChecker();
			}

			logger.Info( "Background timers started." );
		}

		/// <summary>
		/// The network usage shown in the status bar, measured every 250 ms from the start.
		/// </summary>
		private void StartNetworkInterfaceRefreshRate()
		{
			this._networkRefreshTimer = new DispatcherTimer
			                          {
				                          Interval = TimeSpan.FromMilliseconds( 250 )
			                          };
			var networkUsageCounter = new NetworkUsageCounter( false );
			// The tick handler is wired before the timer starts, so the first 250 ms tick already
			// updates the usage.
			MonitorNetworkUsage( networkUsageCounter , this._networkRefreshTimer );
			this._networkRefreshTimer.Start();
		}

		/// <summary>
		/// Returns true once hot-plug has started. A missing DLL shows the driver message, and a
		/// WMI error starts the WMI repair; both return false. Any other error asks whether to
		/// retry. Each Yes calls this method again one level deeper, until a start succeeds or the
		/// user answers No.
		/// </summary>
		private bool StartHotplug()
        {
			try
            {
                MiddleWareProxy.StartHotPlug();
            }
            catch ( DllNotFoundException ex )
            {
                logger.Error(ex, "Failed to start hotplug.");
                ATMessageBox.ShowInformation( this, Properties.Resources.DriversNotFoundMsg, MessageBoxButton.OK );
                return false;
            }
            catch ( ManagementException ex )
            {
                logger.Error(ex, "Failed to start hotplug.");
                WMIFixer.RepairWmi(this);
                return false;
            }
            catch ( Exception ex )
            {
                logger.Error(ex, "Failed to start hotplug.");

				if (ATMessageBox.ShowInformation(this, Properties.Resources.DriversNotFoundRetry, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Retry hotplug attempt!");
					}

					return StartHotplug();
				}

				return false;
			}

            return true;
		}
		
		private void CloseButton_OnClicked( object sender , RoutedEventArgs e )
		{
			Application.Current.Shutdown();
		}
		
		/// <summary>
		/// Receives the hot-plug progress as an int and shows it on the progress bar.
		/// </summary>
		private void MiddleWareHotPlugEventHandler(int progress)
		{
			if ( logger.IsTraceEnabled )
			{
				logger.Trace("MiddleWareHotPlugEventHandler {progress}", progress);
			}

			ProgressValue = progress;
		}

		private void ButtonMoreLogs_OnClick( object sender , RoutedEventArgs e )
		{
			this.RenderTarget( LogPanel );
		}

		/// <summary>
		/// Starts a bootloader upgrade (operation 0) or a firmware upgrade (operation 1) from a
		/// file. Only one upgrade may run at a time. The file size must match exactly: 40448 bytes
		/// for operation 0 and 482816 bytes for operation 1. For example, a 482816-byte file chosen
		/// for a bootloader update is rejected with a message.
		/// </summary>
		private void UpgradeFile( int operation , string filePath )
		{
			if ( _upgradeWorker != null )
			{
				logger.Error( "An upgrade is already running." );
				return;
			}

			FileInfo fileInfo;

			try
			{
				// FileInfo rejects malformed paths here, before any size check.
				fileInfo = new FileInfo( filePath );
			}
			catch ( Exception ex )
			{
				logger.Error( ex, "Invalid upgrade file {File}.", filePath );
				return;
			}

			if ( operation == 0 )
			{
				if ( fileInfo.Length != 40448 )
				{
					logger.Error( "Bootloader update file has size {Length}, expected {Expected}.", fileInfo.Length, 40448 );
					ATMessageBox.ShowInformation( this, Properties.Resources.NotValidBootloaderUpdate, MessageBoxButton.OK );
					return;
				}
			}
			else if ( operation == 1 )
			{
				if ( fileInfo.Length != 482816 )
				{
					logger.Error( "Firmware update file has size {Length}, expected {Expected}.", fileInfo.Length, 482816 );
					ATMessageBox.ShowInformation( this, Properties.Resources.NotValidFirmwareUpdate, MessageBoxButton.OK );
					return;
				}
			}
			else
			{
				logger.Error( "Unknown upgrade operation {Operation}.", operation );
				return;
			}

			// The whole file is read into memory and handed to the worker. _upgradeWorker is
			// assigned before IsReady is set to false, so from here on
			// MiddleWareProxyOnIsReadyChanged ignores ready changes and does not reset the window
			// during the upgrade.
			_upgradeWorker = new UpgradeWorker( this, MiddleWareProxy, operation, File.ReadAllBytes( filePath ) );
			_upgradeWorker.RunWorkerCompleted += OnUpgradeWorkerCompleted;
			MiddleWareProxy.IsReady = false;
			_upgradeWorker.RunWorkerAsync();
		}

		/// <summary>
		/// The blur overlay covers the window while the file dialog is open and is removed on both
		/// the cancel and the accept path. It is removed before UpgradeFile, so its message boxes
		/// appear unblurred.
		/// </summary>
		private void UpdateBootloader_OnClicked( object sender , RoutedEventArgs e )
		{
			var ofd = new OpenFileDialog
			          {
				          Title = Properties.Resources.UpdateSelectBootloader,
				          Filter = Properties.Resources.UpdateBootloaderFilter,
				          CheckFileExists = true
			          };

			blurOverlay.Visibility = Visibility.Visible;

			if ( ofd.ShowDialog( this ) == false )
			{
				blurOverlay.Visibility = Visibility.Collapsed;

				return;
			}

			blurOverlay.Visibility = Visibility.Collapsed;

			UpgradeFile( 0 , ofd.FileName );
		}

		/// <summary>
		/// Same flow as the bootloader button, with the firmware title and filter, and operation 1.
		/// </summary>
		private void UpdateFirmware_OnClicked( object sender , RoutedEventArgs e )
		{
			var ofd = new OpenFileDialog
			          {
				          Title = Properties.Resources.UpdateSelectFirmware,
				          Filter = Properties.Resources.UpdateFirmwareFilter,
				          CheckFileExists = true
			          };

			blurOverlay.Visibility = Visibility.Visible;

			if ( ofd.ShowDialog( this ) == false )
			{
				blurOverlay.Visibility = Visibility.Collapsed;

				return;
			}

			blurOverlay.Visibility = Visibility.Collapsed;

			UpgradeFile( 1 , ofd.FileName );
		}

		#endregion
	}
}
