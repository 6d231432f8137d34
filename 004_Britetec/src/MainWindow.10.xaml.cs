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

		public static string UILanguage
		{
			get
			{
				string language = null;

				if (( System.Windows.Application.Current as App )?.UILanguage == "" )
				{
					language = Settings.Default.uiLanguage;
				}
				else
				{
					language = ( System.Windows.Application.Current as App )?.UILanguage;
				}

				return language;
			}
		}

		private string DeviceStatusText
		{
			set
			{
				ATTools.SendToMainThread( Dispatcher, () =>
				                                      {
					                                      DeviceStatusLabel.Text = value;
				                                      } );
			}
		}

		public bool OnNewsPanel
		{
			set
			{
				ATTools.SendToMainThread( Dispatcher, () =>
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

		public int UnreadNews
		{
			set
			{
				ATTools.SendToMainThread( Dispatcher , () =>
				                                       {
					                                       if ( value > 0 )
					                                       {
						                                       this.NewsBadge.Badge = value;
					                                       }
					                                       else
					                                       {
						                                       this.NewsBadge.Badge = null;
					                                       }
				                                       }
				                        );
			}
		}

		#region Static IsOperatorMode
		public bool IsOperatorMode
		{
			get => (bool)GetValue(bzy);
			private set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     this.SetValue(bzy, value);
				                                     }
				                        );
			}
		}

		#endregion

        #region Static LatestPreparedVehicles

		public LatestVehicleList LatestPreparedVehicles
        {
			get => (LatestVehicleList)GetValue(bzx);
            set => SetValue(bzx, value);
        }

        #endregion

		#region Static LatestNews

		public ObservableCollection< AbstractNewsItem > LatestNews
		{
			get => (ObservableCollection< AbstractNewsItem >)GetValue(cab);
			set => SetValue(cab, value);
		}

		#endregion

		#region ProgressValue

		public double ProgressValue
		{
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     cef.Value = value;
				                                     });
			}
		}

		#endregion

		#region CustomLogo

		public ImageSource CustomLogo
        {
			get => cdt.Source;
			private set
            {
				ATTools.SendToMainThread( Dispatcher, () =>
				                                      {
					                                      cdt.Source = value;
				                                      } );
            }
        }

		#endregion

		#region MiddleWareProxy

		public MwProxy MiddleWareProxy
		{
			get => (MwProxy)GetValue(bzp);
			set => SetValue(bzp, value);
		}

		#endregion

		#region Voltage

		public double Voltage
		{
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     VoltageLabel.Text = value > -1 ? value.ToString("0.0") + "V" : "";
				                                     });
			}
		}

		#endregion

		#region Current

		public uint Current
		{
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     CurrentLabel.Text = value + "mA";
				                                     });
			}
		}

		#endregion

		#region PowerState

		public bool? PowerState
		{
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     if (value == null || value == true)
					                                     {
						                                     PowerLabel.Visibility = Visibility.Visible;
					                                     }
					                                     else
					                                     {
						                                     PowerLabel.Visibility = Visibility.Hidden;
					                                     }
				                                     });
			}
		}

		#endregion

		#region IsVoltageVisible

		public bool IsVoltageVisible
		{
			get => (bool)GetValue(bzt);
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     SetValue(bzt, value);
				                                     });
			}
		}

		#endregion

		#region IsCurrentVisible

		public bool IsCurrentVisible
		{
			get => (bool)GetValue(bzu);
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     SetValue(bzu, value);
				                                     });
			}
		}

		#endregion

		#region IsProgressBarIndeterminate

		public bool IsProgressBarIndeterminate
		{
			get => (bool)GetValue(bzv);
			set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     SetValue(bzv, value);
				                                     });
			}
		}

		#endregion

		#region NetworkUsage

		public NetworkUsageCounter.NetworkUsageBytes NetworkUsage
		{
			get => (NetworkUsageCounter.NetworkUsageBytes)GetValue(bzw);
			private set
			{
				ATTools.SendToMainThread(Dispatcher, () =>
				                                     {
					                                     SetValue(bzw, value);
				                                     });
			}
		}

		#endregion

		#region OperationPanel

		public OperationPanel OperationPanel
		{
			get => (OperationPanel)GetValue(cbc);
			private set => SetValue(cbc, value);
		}

		#endregion

		#region Static OperationPanelProperty

		private static void OnOperationPanelProperty_Changed( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			var thiz = (MainWindow) d;
			var descriptor = DependencyPropertyDescriptor.FromProperty( OperationPanel.IsOperationRunningProperty, typeof( OperationPanel ) );

			if ( e.OldValue is OperationPanel oldOperationPanel )
			{
				descriptor.RemoveValueChanged(oldOperationPanel, thiz.EnableCloseButtonIfPossible );
			}

			if ( e.NewValue is OperationPanel newOperationPanel )
			{
				descriptor.AddValueChanged( newOperationPanel, thiz.EnableCloseButtonIfPossible );
			}

			thiz.EnableCloseButtonIfPossible();
		}

		private void EnableCloseButtonIfPossible(object sender, EventArgs e)
		{
			EnableCloseButtonIfPossible();
		}

		private void EnableCloseButtonIfPossible()
		{
			WindowCloseButton.SetVisibility ( this , OperationPanel == null || OperationPanel.Writing == false );
		}

		#endregion
		
		#region LogPanel

		public LogPanel LogPanel
		{
			get => (LogPanel)GetValue(cba);
			private set => SetValue(cba, value);
		}

		#endregion

		#region DTCPanel

		public DTCPanel DTCPanel
		{
			get => (DTCPanel)GetValue(cbb);
			private set => SetValue(cbb, value);
		}

		#endregion

		#region EcuSelectionPanel

		public EcuSelection EcuSelectionPanel => ccu;

		#endregion

		#region SamProxy

		public SamProxy SamProxy
		{
			get => cbv;
			private set => cbv = value;
		}

		#endregion

		#region IsBetaGUI

		public bool IsBetaGUI
		{
			get => (bool)GetValue(cbi);
			set => SetValue(cbi, value);
		}

		#endregion
		
		#endregion

		#region Events

		public delegate void BackClickEventHandler( BackClickCallBackHandler callback );

		public delegate void BackClickCallBackHandler();

		private async void OnPowerModeChanged( object sender, PowerModeChangedEventArgs e )
		{
			if ( MiddleWareProxy != null )
			{
				await MiddleWareProxy.WaitOnIdle().ConfigureAwait(true);
				MiddleWareProxy.BrokenReceiveMessageDetected();
				MiddleWareProxy.ForceDisconnect();

				MiddleWareProxy.Receive<uint>(MiddleWareProxy.Implementation.GetPowerState(), (r, timedOut, e1) =>
				                                                                              {
					                                                                              if (MiddleWareProxy.IsReady == false)
					                                                                              {
						                                                                              cbm.Warn(
						                                                                                           "Power State changed but device connection is not IsReady. Expecting a LoadLogicCode operation which gets handled in hotplug.");
						                                                                              return;
					                                                                              }

					                                                                              bool bHotPlugOccured = MiddleWareProxy.OnDisconnectDetected(true);
					                                                                              if (bHotPlugOccured == false || !Dispatcher.CheckAccess())
					                                                                              {
						                                                                              Dispatcher.Invoke(new Action(() =>
						                                                                                                           {
							                                                                                                           this.OnPowerModeChanged(sender, e);
						                                                                                                           }));
						                                                                              return;
					                                                                              }
				                                                                              }, ex =>
				                                                                                 {
				                                                                                 },
				                                                                              Properties.Resources.MsgGetPowerState);
			}
		}

		#endregion

		#region Construction

		private void LoadWindowImages( App app, bool demoMode )
		{
			cfb?.OnWindowFinishedLoading( app, demoMode );
			
			var mainIconPath = System.IO.Path.Combine( app.DataFolder, Properties.Resources.CustomIconFilename );

			if ( File.Exists( mainIconPath ) )
			{
				if ( cbm.IsDebugEnabled )
				{
					cbm.Debug("Custom window icon exists");
				}
				var bitmapLargeImage = new BitmapImage();
				bitmapLargeImage.BeginInit();

				try
				{
					bitmapLargeImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
					bitmapLargeImage.CacheOption = BitmapCacheOption.OnLoad;
					bitmapLargeImage.UriSource = new Uri(mainIconPath);
					bitmapLargeImage.EndInit();
					bitmapLargeImage.Freeze();

					Icon = bitmapLargeImage;
				}
				catch (Exception ex)
				{
					cbm.Error(ex, "Custom icon could not be loaded. (bitmapLargeImage.UriSource = new Uri(mainIconPath))");
					SetWindowClosingEvent(string.Format(
					                     "{0}{1} {2}", Properties.Resources.CustomIconCannotBeLoaded, Environment.NewLine, Properties.Resources.CustomerAdminPage));

					cbm.Info(@"Loading default image .\Images\MainWindow_Icon64x64_transparent.png as application icon.");

					var icon = BitmapFrame.Create(new Uri(@"./Images/MainWindow_Icon64x64.png"));
					this.Icon = icon;
				}
			}
			else
			{
				if (cbm.IsDebugEnabled)
				{
					cbm.Debug("Custom window icon does not exists. Use default icon.");
				}

				var icon = BitmapFrame.Create(new Uri(@"./Images/MainWindow_Icon64x64.png"));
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
				if ( cbm.IsDebugEnabled )
				{
					cbm.Debug( "Custom logo exists: " + logoname );
				}
				CustomLogo = new BitmapImage();
				( CustomLogo as BitmapImage ).BeginInit();

                try
                {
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

	                this.cdt.Source = CustomLogo;
                }
                catch ( Exception ex )
                {
                    cbm.Error( ex, "Custom logo exists: " + logoname + " could not be loaded" );
                    SetWindowClosingEvent(string.Format(
                                         "{0}{1} {2}", Properties.Resources.CustomLargeImageCannotBeLoaded, Environment.NewLine, Properties.Resources.CustomerAdminPage));

                    cbm.Info( "Using default image as custom logo image: " + logoname );
					
					this.cdt.Source = this.FindResource( "EVTADOR_Logo" ) as DrawingImage;
                }
            }
            else
            {
	            if ( cbm.IsDebugEnabled )
	            {
		            cbm.Debug( "Custom logo image doesn't exists: " + logoname );
	            }

				CustomLogo = this.FindResource( "EVTADOR_Logo" ) as DrawingImage;
				
				this.cdt.Source = this.FindResource( "EVTADOR_Logo" ) as DrawingImage;
            }
        }

		#endregion

		#region Event Handlers

		private void SuccessSound_OnMediaFailed( object sender, ExceptionEventArgs e )
		{
			OperationPanel.IsSuccessSoundLoaded = false;
		}

		private void FailureSound_OnMediaFailed( object sender, ExceptionEventArgs e )
		{
			OperationPanel.IsFailureSoundLoaded = false;
		}

		private void BackButton_OnClick( object sender, RoutedEventArgs e )
		{
			var callback = new BackClickCallBackHandler( cgr );
			cbu?.Invoke( callback );
		}

		private void RefreshQuickSearchResults( int count )
		{
			ccx?.dph();
		}

		private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			if (this.cdi != null && this.cdi.Upgrading)
			{
				e.Handled = true;

				return;
			}

			cbm.Error(e.Exception, "A fatal error appeared.");

			if (IsVisible)
			{
				ATMessageBox.Error(this, Properties.Resources.ApplicationWillExit, Properties.Resources.FatalError);
			}
			else
			{
				ATMessageBox.Error(Properties.Resources.ApplicationWillExit, Properties.Resources.FatalError);
			}

			e.Handled = true;

			if (e.Exception is FailureException)
			{
				MiddleWareProxy?.SendTelemetry("FailureException: " + e.Exception.Message, null, true);
			}

			if (e.Exception.Message.Contains("LevelDesignSize")
			    || e.Exception.InnerException != null && e.Exception.InnerException.Message.Contains("LevelDesignSize"))
			{
				cbm.Error("MainWindow, LevelDesignSize found");
				ATMessageBox.Error(this, Properties.Resources.ZoomDisplayTooLargeError, Properties.Resources.FatalError);
			}

			try
			{
				string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				                               $"AT_EXC_REPORT_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");

		        using ( var fileStream =
                        new FileStream( filename, FileMode.Create ) )
		        using ( var archive = new ZipArchive( fileStream, ZipArchiveMode.Create ) )
		        {
            
                    var exporter = new LogExporter( archive, MiddleWareProxy );
					
					exporter.WriteConsole( OperationPanel?.ConsoleContent );
					exporter.WriteSystemHealth();
					exporter.WriteSystemInfo();
					exporter.WritePropertiesAssemblies( e.Exception );
		            exporter.WriteDeviceInfo();
		            exporter.lWriteLogs();
		            exporter.WriteAvailableHardwareInfo( true );
		            exporter.WriteLogAdapter();
                }

                cbm.Error("Exception report written to zip archive " + filename);
			}
			catch (Exception ex)
			{
				cbm.Error(ex, "Could not write exception report to user documents folder.");
			}
            
            string exceptionMessage = JsonConvert.SerializeObject( 
                new { 
                    report_header = "Exception Report", 
                    message_text = "An exception report has been created", 
                    message = e.Exception.Message 
                } );

			MiddleWareProxy?.SendTelemetry( null, "UI_REPORT_EXCEPTION", exceptionMessage, null, null, false );

            Application.Current.Shutdown();
		}
		
		private void ResetMiddleWareProxyState()
		{
			MiddleWareProxy.IsReady = false;
			cfd( cfb );

			DeviceId = 0;
			HwVersion = null;
			AppVersion = null;
			cef.Value = -1;
		}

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
                    serverReachable = ATTools.IsServerReachable(cbx, cby, offline);   
                }
                catch (OutdatedSecurityProtocolException)
                {
                    cbm.Info("OutdatedSecurityProtocolException: Server manager cannnot connect to server.");
                    var result = ATMessageBox.Information(this, string.Format(Properties.Resources.ServerSecurityProtocolsOrCertificatesAreOutdated, Environment.NewLine), Properties.Resources.NetworkConnectivity, MessageBoxButton.OK);

                    if (result == MessageBoxResult.OK)
                    {
                        cbm.Info("Application shutdown upon user decision.");
                        Application.Current.Shutdown();
                        return;
                    }
                }
                catch (WebException)
                {
                    offline = true;
                    cbm.Warn("Server manager cannnot connect to server.");
                    continue;
                }

                
                if (serverReachable == false)
                {
                    cbm.Info("Can't connect for checking health.");
                    
                    var result = ATMessageBox.Information(this, Properties.Resources.ServerIsNotReachable, Properties.Resources.NetworkConnectivity,
                                         MessageBoxButton.YesNo);

                    if (result == MessageBoxResult.No)
                    {
                        cbm.Info("Application shutdown upon user decision.");
                        Application.Current.Shutdown();
                        return;
                    }
                }
            } while (serverReachable == false);

            cbm.Info("Server is reachable again.");
         
            try
            {
                using ( var amp = new BritetecInterface( 8137, 131, 13854, 1, null ) )
                {
                    devId = amp.GetDeviceId();

                    if ( cbm.IsInfoEnabled )
                    {
                        cbm.Info( "Found britetec with id {Id}.", devId );
                    }
                }
            }
            catch ( InterfaceException ex )
            {
                cbm.Fatal(ex, "Could not connect to britetec.");
                
                ATMessageBox.Error(this, Properties.Resources.InterfaceCommunicationError, Properties.Resources.FatalError);
                
                Application.Current.Shutdown();
                return;
            }

            if (( System.Windows.Application.Current as App ).DisableUpdateCheck)
            {
                if (cbm.IsInfoEnabled )
                {
                    cbm.Info("Application update check is disabled.");
                }
            }
            else
            {
                try
                {
                    latestAppVersion = MiddleWareProxy.GetLatestApplicationVersion(devId);
                }
                catch (Exception ex)
                {
                    cbm.Fatal(ex, "Failed to retrieve latest app version.");
                    ATMessageBox.Error(this, Properties.Resources.LatestAppVersionCouldNotBeRetrieved, Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                
                    return;
                }
            
                var currentVersion = new ATVersion();
            
                if ( cbm.IsDebugEnabled )
                {
	                cbm.Debug( "Current app version: {Version}", currentVersion.ToString() );
	                cbm.Debug( "Latest app version: {Version}", latestAppVersion.ToString() );
                }

				if ( latestAppVersion.CompareTo( currentVersion ) > 0 )
				{
					cbm.Info( "Current version {currentAppVersion} out of date. Latest version: {latestAppVersion}", currentVersion, latestAppVersion );

					var updateAnswer = ATMessageBox.OKCancel( this, string.Format( Properties.Resources.UpdateApplicationAvailableUpdateNow, latestAppVersion ),
					                                          Properties.Resources.UpdateAvailable, MessageBoxButton.YesNo );
					if ( updateAnswer == MessageBoxResult.Cancel || updateAnswer == MessageBoxResult.No )
					{
						Application.Current.Shutdown();
						return;
					}

					cbm.Info( "Downloading installer..." );

					var fileidr = Path.Combine( Path.GetTempPath(), "Britetec" );
					Directory.CreateDirectory( fileidr );
					string filename = Path.Combine( fileidr, $"Britetec-Installer.{latestAppVersion}.exe" );

					var downloadDialog = new DownloadDialog( this, MiddleWareProxy.GetLatestApplicationUri(devId), filename, null ) { Title = Properties.Resources.UpdateDownload };
					downloadDialog.ShowDialog();
					Application.Current.Shutdown();

					if ( downloadDialog.DownloadFinished )
					{
						cbm.Info( "Download was finished." );

						try
						{
							Process.Start( filename );
						}
						catch ( Exception ex )
						{
							cbm.Error( ex, "Failed to start installer." );
						}
					}
					return;
				}

				cbm.Info( "Latest version is installed: {Version}", currentVersion );
            }

            MiddleWareProxy.IsReady = false;


            ProgressValue = -1;
            this.cdi = new UnlockWorker(this, MiddleWareProxy, this.Dispatcher );

            this.cdi.RunWorkerCompleted += InitialUnlockWorkerOnRunWorkerCompleted;

			if ( cbm.IsDebugEnabled )
            {
                cbm.Debug("Starting InitialUnlockWorker");
            }

			this.cdi.RunWorkerAsync();
		}

		private void MiddleWareProxyOnIsReadyChanged(bool r)
		{
			if ( cbm.IsDebugEnabled )
			{
				cbm.Debug( "OnIsReady ",  r ? "is ready." : "is not ready" );
			}
			
			if (cdj != null || cdi != null && cdi.Upgrading)
			{
				if (cbm.IsDebugEnabled)
				{
					cbm.Debug("Upgrade in progress");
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
                cfm();
                
				this.cfd( cfb );
            }
                 
			cfb.OnDeviceOrAdapterFound();
			ReconnectToDevice();
		}
		
		private void MainWindow_OnLoaded( object sender , EventArgs e )
        {
            if ( Environment.OSVersion.Version.Major < 10 )
            {
                try
                {
                    cbm.Info("Checking for registry setting ignore_outdated_os");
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
                                    ignoreIntegratedSupportWindowsVersion = Convert.ToBoolean( value );
                                    if ( ignoreIntegratedSupportWindowsVersion )
                                    {
                                        cbm.Info( "ignore_outdated_os = 1" );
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
                        if ( wsw.ShowDialog( this ) )
                        {

                            if ( false == wsw.AcceptUseOldWindows )
                            {
                                cbm.Info("Application shutdown - user declined to use outdated operating system.");
                                Application.Current.Shutdown();
                                return;
                            }
                            
                            cbm.Info("User declined future notification windows - setting registry value ignore_outdated_os = 1");
                            using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( Properties.Resources.RegistryPath ) )
                            {
                                key.SetValue( Properties.Resources.RegistryValue, true );
                            }

                        }
                        else
                        {
                            cbm.Info("Application shutdown - user declined to use outdated operating system.");
                            Application.Current.Shutdown();
                            return;
                        }

                    }
                }
                catch (Exception)
                {
                    cbm.Error(" Failed to verify Registry for \\\"IgnoreIntegratedSupportWindowsVersion\\\" .");
                }
            }

           
            foreach ( var message in this.cdh )
            {
                ATMessageBox.Error( this, message, MessageBoxButton.OK );
            }
            this.cdh.Clear();
            
			MiddleWareProxy.HotPlugEvent += MiddleWareHotPlugEventHandler;
			MiddleWareProxy.IsReady = StartHotplug();
        }

		private void StartupMessageTimer_Elapsed()
		{
			cbm.Info( Properties.Resources.TriggeringStartupMessage , cbn );
			LatestPreparedVehicles.eku();
		}
		
		private void Settings_OnClicked(object sender, RoutedEventArgs e)
		{
			cdx.IsQuickSearch = false;
			EnableCloseButtonIfPossible();

			string backupDirectoryPath = null;

			try
			{
				backupDirectoryPath =
					Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					                              "Britetec Backups"));
				
				Directory.CreateDirectory( backupDirectoryPath );
				cbm.Info("Creating default backup directory under " + backupDirectoryPath);
			}
			catch ( Exception ex )
			{
				if ( ex is UnauthorizedAccessException )
				{
					cbm.Error( ex, "No write access to resolved backup directory path: " + backupDirectoryPath);
				}
				else if ( ex is ArgumentException )
				{
					cbm.Error( ex, "Both path and path2 are empty: " + backupDirectoryPath );
				}
				else if ( ex is DirectoryNotFoundException )
				{
					cbm.Error( ex, "Resolved directory does not be found: " + backupDirectoryPath);
				}
				else if ( ex is PathTooLongException )
				{
					cbm.Error( ex, "The specified path or fileName is longer than the system-defined maximum length: " + backupDirectoryPath  );
				}
				else 
				{
					cbm.Error( ex, "Creating default backup directory failed. Probably no write permissions. Resolved directory path: " + backupDirectoryPath );
				}
				
				ATMessageBox.Information( this, string.Format( Properties.Resources.CannotCreateBackupDirectory, backupDirectoryPath ?? @"<empty>"), MessageBoxButton.OK );
			}

			this.cdc = new DispatcherTimer
			                          {
				                          Interval = TimeSpan.FromMilliseconds( 250 )
			                          };
			var networkUsageCounter = new NetworkUsageCounter( false );
			this.cdc.Tick += ( tickSender , tickArgs ) =>
			                                {
				                                this.NetworkUsage = networkUsageCounter.Measure();

				                                if ( this.NetworkUsage.IsValid == false )
				                                {
					                                if ( cbm.IsWarnEnabled )
					                                {
						                                cbm.Warn( "Invalid NetworkUsage measurement: " + this.NetworkUsage.InterfaceDescription + ": " + this.NetworkUsage.BytesSent + " - "+ this.NetworkUsage.BytesReceived);
					                                }
				                                }

				                                if ( this.MiddleWareProxy == null )
				                                {
					                                return;
				                                }

				                                this.mFileDataTransferRateLogger.Log( this.MiddleWareProxy.FileTransferRateItemsPerSecond );

				                                if ( this.MiddleWareProxy.State != MwProxyState.File )
				                                {
					                                this.MiddleWareProxy.FileTransferRateItemsPerSecond = new Dictionary<uint, uint[]>();
				                                }
			                                };
			this.cdc.Start();

			if ( !( System.Windows.Application.Current as App ).DisableNewsCheck )
			{
				cbm.Info( "News update check is enabled in App configuration." );

				this.ccl = new DispatcherTimer
				                        {
					                        Interval = TimeSpan.FromSeconds( 45 )
				                        };
				this.ccl.Tick += async ( tickSender , tickArgs ) => { await this.UpdateNewsAsync(); };

				this.ccl.Start();
			}

			cbm.Info( "Background timers started." );
		}

		private bool StartHotplug()
        {
			try
            {
                MiddleWareProxy.StartHotPlug();
            }
            catch ( DllNotFoundException ex )
            {
                cbm.Error(ex, "Failed to start hotplug.");
                ATMessageBox.Information( this, Properties.Resources.DriversNotFoundMsg, MessageBoxButton.OK );
                return false;
            }
            catch ( ManagementException ex )
            {
                cbm.Error(ex, "Failed to start hotplug.");
                WMIFixer.DoFix(this);
                return false;
            }
            catch ( Exception ex )
            {
                cbm.Error(ex, "Failed to start hotplug.");

				if (ATMessageBox.Information(this, Properties.Resources.DriversNotFoundRetry, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					if (cbm.IsDebugEnabled)
					{
						cbm.Debug("Retry hotplug attempt!");
					}

					StartHotplug();
				}

				return false;
			}

            return true;
		}
		
		private void CloseButton_OnClicked( object sender , RoutedEventArgs e )
		{
			Application.Current.Shutdown();
		}
		
		private void MiddleWareHotPlugEventHandler(int progress)
		{
			if ( cbm.IsTraceEnabled )
			{
				cbm.Trace("MiddleWareHotPlugEventHandler {progress}", progress);
			}

			ProgressValue = progress;
		}

		private void ButtonMoreLogs_OnClick( object sender , RoutedEventArgs e )
		{
			this.cfd( ccv );
		}

		private void UpgradeFile( int operation , string filePath )
		{
			if ( cdj != null )
			{
				cbm.Error( "An upgrade is already running." );
			}

			FileInfo fileInfo;

			try
			{
				fileInfo = new FileInfo( filePath );
			}
			catch ( Exception ex )
			{
				cbm.Error( ex, "Invalid upgrade file {File}.", filePath );
				return;
			}

			if ( operation == 0 )
			{
				if ( fileInfo.Length != 40448 )
				{
					cbm.Error( "Bootloader update file has size {Length}, expected {Expected}.", fileInfo.Length, 40448 );
					ATMessageBox.Information( this, Properties.Resources.NotValidBootloaderUpdate, MessageBoxButton.OK );
					return;
				}
			}
			else if ( operation == 1 )
			{
				if ( fileInfo.Length != 482816 )
				{
					cbm.Error( "Firmware update file has size {Length}, expected {Expected}.", fileInfo.Length, 482816 );
					ATMessageBox.Information( this, Properties.Resources.NotValidFirmwareUpdate, MessageBoxButton.OK );
					return;
				}
			}
			else
			{
				cbm.Error( "Unknown upgrade operation {Operation}.", operation );
				return;
			}

			cdj = new UpgradeWorker( this, MiddleWareProxy, operation, File.ReadAllBytes( filePath ) );
			cdj.RunWorkerCompleted += UpgradeWorkerOnRunWorkerCompleted;
			MiddleWareProxy.IsReady = false;
			cdj.RunWorkerAsync();
		}

		private void UpdateBootloader_OnClicked( object sender , RoutedEventArgs e )
		{
			var ofd = new OpenFileDialog
			          {
				          Title = Properties.Resources.UpdateSelectBootloader,
				          Filter = Properties.Resources.UpdateBootloaderFilter,
				          CheckFileExists = true
			          };

			cdm.Visibility = Visibility.Visible;

			if ( ofd.ShowDialog( this ) == false )
			{
				cdm.Visibility = Visibility.Collapsed;

				return;
			}

			cdm.Visibility = Visibility.Collapsed;

			UpgradeFile( 0 , ofd.FileName );
		}

		private void UpdateFirmware_OnClicked( object sender , RoutedEventArgs e )
		{
			var ofd = new OpenFileDialog
			          {
				          Title = Properties.Resources.UpdateSelectFirmware,
				          Filter = Properties.Resources.UpdateFirmwareFilter,
				          CheckFileExists = true
			          };

			cdm.Visibility = Visibility.Visible;

			if ( ofd.ShowDialog( this ) == false )
			{
				cdm.Visibility = Visibility.Collapsed;

				return;
			}

			cdm.Visibility = Visibility.Collapsed;

			UpgradeFile( 1 , ofd.FileName );
		}

		#endregion
	}
}
