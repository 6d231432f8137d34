using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Tools;
using MahApps.Metro.Controls;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Added (the operation panel's support button opens it): a support request about the last
    /// operation, sent through the main window's SamProxy with the program's logs. From the
    /// computer the request page opens in the browser; from a smartphone or tablet its QR code is
    /// shown (SupportRequestQRCodeWindow). Like the program's other dialogs it shows the main
    /// window's overlay while open and closes when the device is no longer ready.
    /// </summary>
    public sealed partial class SupportRequestWindow : MetroWindow
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private MwProxy mwProxy;
        private OperationPanel panel;
        private MainWindow mainWindow;
        private ATProtocol protocol;
        private string description;

        public SupportRequestWindow()
        {
            InitializeComponent();
            Closing += OnClosing;
        }

        /// <summary>
        /// Shows the window modally over the main window; true once a request was sent.
        /// ArgumentNullException when a part of the request is missing.
        /// </summary>
        public bool ShowSupportDialog(MwProxy mwProxy, OperationPanel panel, MainWindow mainWindow, ATProtocol protocol, string operationName, string methodName, string operationResult)
        {
            this.mwProxy = mwProxy ?? throw new ArgumentNullException(nameof(mwProxy));
            this.panel = panel ?? throw new ArgumentNullException(nameof(panel));
            this.mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            this.protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
            // The operation, the method and the operation's last message.
            description = string.Format("{0} - {1}: {2}", operationName, methodName, operationResult);

            Owner = mainWindow;
            this.mwProxy.Ready += OnReady;
            mainWindow.blurOverlay.Visibility = Visibility.Visible;
            return ShowDialog().GetValueOrDefault();
        }

        /// <summary>The request names the device it comes from.</summary>
        private string FileName => string.Format("SERIAL_{0}", mwProxy.DeviceId);

        private async void OnFromComputerClick(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            try
            {
                bool sent = await mainWindow.SamProxy.TryOpenPriceCalculationInBrowserAsync(panel, FileName, protocol, ATConstants.APP_NAME, panel.ConsoleContent, description, EmailBox.Text);
                DialogResult = sent;
            }
            catch (Exception ex)
            {
                OnRequestFailed(ex);
            }
        }

        private async void OnFromSmartphoneClick(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            try
            {
                BitmapSource qrCode = await mainWindow.SamProxy.GetDonationQRCodeAsync(panel, FileName, protocol, ATConstants.APP_NAME, panel.ConsoleContent, description, EmailBox.Text);
                new SupportRequestQRCodeWindow(qrCode).WakeMeUpModal(mwProxy, mainWindow);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                OnRequestFailed(ex);
            }
        }

        private void OnRequestFailed(Exception ex)
        {
            Logger.Error(ex, "Support request not sent");
            ATMessageBox.ShowError(this, Properties.Resources.SupportRequestNotSent, MessageBoxButton.OK);
            IsEnabled = true;
        }

        /// <summary>
        /// The request itself marks the device not ready while it is sent (the buttons are then
        /// disabled); at any other time that closes the window.
        /// </summary>
        private void OnReady(bool isReady)
        {
            if (!isReady && IsEnabled && IsVisible)
            {
                DialogResult = false;
            }
        }

        private void OnClosing(object sender, EventArgs e)
        {
            if (mwProxy != null)
            {
                mwProxy.Ready -= OnReady;
            }
            if (mainWindow != null)
            {
                mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }
}
