/*
 * A modal dialog that shows a QR code built from the vehicle protocol and the proxy's device id.
 * ShowDialog(MwProxy, Window) stores the proxy, subscribes to its Ready event and makes the
 * owner's cfh element visible, and a Ready report of false closes the dialog with a false result.
 * On closing, the dialog marks the proxy ready again, unsubscribes, collapses cfh and calls
 * cfs.dqo on the application's main window.
 */
using Britetec.Controllers;
using Britetec.Models;
using File = System.IO.File;
using NLog;
using QRCoder;
using System.Windows.Interop;

namespace Britetec
{
    public sealed partial class MissingEcuLocationWindow : Window
    {
        private MwProxy? mwProxy;
        private readonly ATProtocol protocol;
        public MissingEcuLocationWindow(ATProtocol atprotocol)
        {
            this.DataContext = this;
            this.InitializeComponent();
            this.Closing += this.Window_Closing;

            this.protocol = atprotocol;
        }

        private static readonly DependencyProperty QRCodeProperty = DependencyProperty.Register(Strings.key2093, typeof(BitmapSource), typeof(MissingEcuLocationWindow));
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public BitmapSource QRCode
        {
            get { return (BitmapSource)this.GetValue(QRCodeProperty); }
            set { this.SetValue(QRCodeProperty, value); }
        }

        /// <summary>
        /// Use this instead of the base ShowDialog: the visibility handler dereferences mwProxy,
        /// and the owner is cast to MainWindow without a check. It returns false when the dialog
        /// closes without a DialogResult.
        /// </summary>
        public bool ShowDialog(MwProxy mwproxy, Window owner)
        {
            this.Owner = owner;

            this.mwProxy = mwproxy;
            if (this.mwProxy != null)
            {
                this.mwProxy.Ready += this.MwProxy_Ready;
            }

            (this.Owner as MainWindow)!.cfh.Visibility = Visibility.Visible;
            return this.ShowDialog().GetValueOrDefault();
        }
        private void MwProxy_Ready(bool IsReady)
        {
            if (!IsReady)
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        private void Window_Closing(object sender, EventArgs e)
        {
            if (this.mwProxy != null)
            {
                this.mwProxy.IsReady = true;
                this.mwProxy.Ready -= this.MwProxy_Ready;
            }
            (this.Owner as MainWindow)!.cfh.Visibility = Visibility.Collapsed;
            (Application.Current.MainWindow as MainWindow)!.cfs.dqo();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if((bool)e.NewValue)
            {
                // The formatted text holds the protocol's full string, a line break and the device
                // id. It is percent-escaped and then prefixed with key2116 to form the encoded
                // content.
                string url = Uri.EscapeDataString(string.Format(Strings.key2242, this.protocol.ToFullString(), Environment.NewLine, this.mwProxy!.DeviceId));

                QRCodeGenerator   qrgen = new QRCodeGenerator();
                // ECC level L is the lowest error correction, and GetGraphic(20) draws each module
                // 20 pixels wide. The code is rebuilt every time the window becomes visible.
                QRCodeData      qrdata = qrgen.CreateQrCode(Strings.key2116 + url, QRCodeGenerator.ECCLevel.L);
                QRCode            qrcode = new QRCode(qrdata);
                System.Drawing.Bitmap bitmap = qrcode.GetGraphic(20);
                var bitmap_handle = bitmap.GetHbitmap();
                this.QRCode = Imaging.CreateBitmapSourceFromHBitmap(bitmap_handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }
    }
}
