/*
 * Shows a support-request QR code as a modal dialog over the main window, with an overlay behind
 * it for as long as it is open. ShowPopup sets the owner, subscribes to the proxy's Ready event,
 * shows the main window's ParentControl and then blocks in ShowDialog. The dialog closes itself
 * with a false result when the proxy reports it is not ready, or when the button is clicked.
 * OnWindowClosing undoes what ShowPopup set up, so ShowPopup must have set Owner to a MainWindow
 * before any close.
 */
using Britetec.Controllers;
using Britetec.Controllers.Utils;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using Britetec.Tools.CollectionControl.FilteringState.Events;
using Britetec.Tools.CollectionControl.PagingState.Events;
using Britetec.Tools.CollectionControl.SortState.Events;
using Britetec.Tools.ScheduleControl;
using EVTADOR.Autotuner.Gui.Grpc.Csharp.model.calibrationservice;
using EVTADOR.Autotuner.Gui.Grpc.Csharp.model.updateservice;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace Britetec.Dialogs
{
    /// <summary>
    /// Interaction logic for SupportRequestQRCodeWindow.xaml
    /// </summary>
    public sealed partial class SupportRequestQRCodeWindow
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        #region properties

        /// <summary>
        /// Backs QRCode as a dependency property, so the XAML binding through DataContext = this
        /// updates when a new image is assigned.
        /// </summary>
        public static readonly DependencyProperty QRCodeProperty = DependencyProperty.Register(nameof(QRCode), typeof(System.Windows.Media.Imaging.BitmapSource), typeof(SupportRequestQRCodeWindow));

        /// <summary>
        /// Get/Set QR code
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource QRCode
        {
            get => (System.Windows.Media.Imaging.BitmapSource)GetValue(QRCodeProperty);
            set => SetValue(QRCodeProperty, value);
        }
        #endregion

        public SupportRequestQRCodeWindow(System.Windows.Media.Imaging.BitmapSource oQRCode)
        {
            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // this window's own properties as they load.
            DataContext = this;
            InitializeComponent();
            // Hooked in the constructor so the cleanup runs on every close path: Button_Click,
            // OnMwProxyReady or the window chrome.
            this.Closing += OnWindowClosing;

            AllowsTransparency = true;
            QRCode = oQRCode;
        }

        private Britetec.Controllers.MwProxy _middleWareProxy;

        /// <summary>
        /// Returns false whenever DialogResult ends up false or unset, because GetValueOrDefault
        /// maps a null result to false.
        /// </summary>
        public bool ShowPopup(Britetec.Controllers.MwProxy proxy, Window parent)
        {
            Owner = parent;
            this._middleWareProxy = proxy;
            if (this._middleWareProxy != null)
            {
                // Removed again in OnWindowClosing, so the proxy keeps no reference to a closed
                // dialog.
                _middleWareProxy.Ready += OnMwProxyReady;
            }
            ((Owner as MainWindow).ParentControl).Visibility = Visibility.Visible;
            return ShowDialog().GetValueOrDefault();
        }
        private void OnMwProxyReady(bool isReady)
        {
            if (!isReady)
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        private void OnWindowClosing(object sender, EventArgs e)
        {
            if (this._middleWareProxy != null)
            {
                // Marks the proxy ready again before detaching, then the overlay is hidden and the
                // support request window's bubble tooltips are closed.
                _middleWareProxy.IsReady = true;
                _middleWareProxy.Ready -= OnMwProxyReady;
            }
            ((Owner as MainWindow).ParentControl).Visibility = Visibility.Hidden;
            (System.Windows.Application.Current.MainWindow as MainWindow).CreateSupportRequestWindow.CloseAllBubbleTooltip();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
