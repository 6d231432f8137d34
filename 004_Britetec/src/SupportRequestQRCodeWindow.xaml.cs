using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using MahApps.Metro.Controls;
using NLog;

namespace Britetec
  {
  public sealed partial class SupportRequestQRCodeWindow : MetroWindow
    {
    private MwProxy MCs;

    private static readonly DependencyProperty QRCodeProperty = DependencyProperty.Register(nameof(QRCode), typeof(BitmapSource), typeof(SupportRequestQRCodeWindow));

    [SuppressMessage("ReSharper", "MergeConditionalExpression")]
    public BitmapSource QRCode
      {
      get => (BitmapSource)GetValue(QRCodeProperty);
      set => SetValue(QRCodeProperty, value);
      }

    // Logger
    private static readonly Logger ClassLogger = NLog.LogManager.GetCurrentClassLogger();

    // Constructor
    // ReSharper disable PossibleUnintendedReferenceComparison
    public SupportRequestQRCodeWindow(BitmapSource QREmbryo) : base()
      {
      // The window is its own data context, so the XAML binding to QRCode resolves against the
      // QRCode dependency property below.
      DataContext = this;
      InitializeComponent();

      Closing += PWClosingHandler;

      // WPF accepts AllowsTransparency only before the window is shown. Together with WindowStyle
      // None and the transparent background, only the rounded OuterBorder is drawn.
      AllowsTransparency = true;
      QRCode = QREmbryo;
      }
    // ReSharper restore PossibleUnintendedReferenceComparison

    #region methods
    public bool WakeMeUpModal(MwProxy MCs, Window Owner)
      {
      // Owner must be a MainWindow, because the cast below is dereferenced directly to reach its
      // Overlay.
      this.Owner = Owner;

      this.MCs = MCs;
      if (this.MCs != null)
        {
        this.MCs.Ready += MwProxyReadyHandler;
        }
      (this.Owner as MainWindow).blurOverlay.Visibility = Visibility.Visible;
      // ShowDialog blocks until the window closes. A null DialogResult becomes false, so the
      // result is false unless something sets DialogResult to true.
      return ShowDialog().GetValueOrDefault();
      }

    /// <summary>
    /// A failed Ready closes the dialog with a false result. A successful Ready leaves it open.
    /// </summary>
    private void MwProxyReadyHandler(bool Success)
      {
      if (!Success)
        {
        DialogResult = false;
        Close();
        return;
        }
      }

    /// <summary>
    /// This runs on every close path: the Close button, a failed Ready, or a system close. It
    /// detaches from the proxy, hides the overlay shown in WakeMeUpModal and activates the main
    /// window, as the missing-location window does on closing.
    /// </summary>
    private void PWClosingHandler(object sender, EventArgs e)
      {
      if (MCs != null)
        {
        MCs.IsReady = true;
        MCs.Ready -= MwProxyReadyHandler;
        }
      (Owner as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
      (Application.Current.MainWindow as MainWindow).Activate();
      }

    private void ClickHandlerExit(object sender, RoutedEventArgs e)
      {
      DialogResult = false;
      Close();
      return;
      }
    #endregion methods
    }
  }
