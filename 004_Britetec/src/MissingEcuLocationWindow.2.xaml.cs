/*
 * A modal dialog that shows a QR code built from a protocol description and the device id.
 * ShowWindow hooks the proxy's Ready event and blurs the owner. A false Ready closes the dialog
 * with a false result, and closing marks the proxy ready, unhooks the event and removes the blur.
 * The code is generated each time the window becomes visible.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using Britetec.Models;
using NLog;
using QRCoder;

namespace Britetec
{
    public sealed partial class MissingEcuLocationWindow : Window
    {
        /// <summary>
        /// Registered as a dependency property so that the window, being its own DataContext, can
        /// bind the image to it.
        /// </summary>
        private static readonly DependencyProperty QRCodeProperty = DependencyProperty.Register("QRCode", typeof(BitmapSource), typeof(MissingEcuLocationWindow), null);

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private MwProxy? controller;

        private readonly ATProtocol protocol;

        public BitmapSource QRCode
        {
            get
            {
                return (BitmapSource)GetValue(QRCodeProperty);
            }
            set
            {
                SetValue(QRCodeProperty, value);
            }
        }

        public MissingEcuLocationWindow(ATProtocol protocol)
        {
            DataContext = this;
            InitializeComponent();
            base.Closing += OnClosing;
            this.protocol = protocol;
        }

        public bool ShowWindow(MwProxy? controller, Window parentWindow)
        {
            base.Owner = parentWindow;
            this.controller = controller;
            if (this.controller != null)
            {
                this.controller.Ready += OnReady;
            }
            (Owner as MainWindow)!.blurOverlay.Visibility = Visibility.Visible;
            return ShowDialog().GetValueOrDefault();
        }

        private void OnReady(bool status)
        {
            if (!status)
            {
                DialogResult = false;
                Close();
            }
        }

        private void OnClosing(object sender, EventArgs e)
        {
            if (controller != null)
            {
                // Sets the proxy ready on every close, including the close triggered by a false
                // Ready.
                controller.IsReady = true;
                controller.Ready -= OnReady;
            }
            (Owner as MainWindow)!.blurOverlay.Visibility = Visibility.Hidden;
            (Application.Current.MainWindow as MainWindow)!.Activate();
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
            {
                return;
            }
            // Needs a non-null controller. The protocol text and device id, separated by a
            // newline, are URL-escaped to form the query value encoded in the code.
            string text = Uri.EscapeDataString($"{protocol.ToFullString()}{Environment.NewLine}{controller!.DeviceId}");
            QRCodeGenerator qRCodeGenerator = new QRCodeGenerator();
            QRCodeGenerator.ECCLevel l = QRCodeGenerator.ECCLevel.L;
            // Uses low error correction and 20 pixels per module; the GDI bitmap handle is then
            // converted into a WPF BitmapSource for binding.
            QRCoder.QRCode qRCode = new QRCoder.QRCode(qRCodeGenerator.CreateQrCode("http://app.qr-service.example/qr/?code=" + text, l));
            nint hbitmap = qRCode.GetGraphic(20).GetHbitmap();
            QRCode = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
