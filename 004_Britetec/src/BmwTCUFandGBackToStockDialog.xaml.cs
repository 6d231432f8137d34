/*
 * Back-to-stock dialog for a single calibration version id. The constructor rejects a null id or
 * logo, keeps the logo's bitmap and binds the XAML to itself. getData returns the id's Id value
 * alone, not an array.
 */
using System;
using NLog;
using Britetec.Models;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Britetec {

    public sealed partial class BmwTCUFandGBackToStockDialog : AbstractBackToStockDialog {

        private static Logger log = LogManager.GetCurrentClassLogger();

        public BmwTCUFandGBackToStockDialog(ATVrId calibId, ATBrand logo) : base(false) {
            // The id is checked before the logo, and a null id throws without logging.
            CalibVrId = calibId ?? throw new Exception(am.st(-495330391));

            if (logo == null) {
                log.Error(am.st(-495330457));
                throw new Exception(am.st(-495330437));
            }

            Logo = logo.Logo;
            // DataContext must be this before InitializeComponent so the bindings find CalibVrId
            // and Logo.
            DataContext = this;
            InitializeComponent();
        }
        #region VisualProperties
        public static readonly DependencyProperty CalibVrIdProperty =
           DependencyProperty.Register(am.st(-495330543), typeof(ATVrId), typeof(BmwTCUFandGBackToStockDialog));

        public static readonly DependencyProperty LogoProperty =
            DependencyProperty.Register(am.st(-495330335), typeof(BitmapSource), typeof(BmwTCUFandGBackToStockDialog));
        #endregion

        #region Properties
        public BitmapSource Logo {
            get => (BitmapSource)GetValue(LogoProperty);
            set => SetValue(LogoProperty, value);
        }

        public ATVrId CalibVrId {
            get => (ATVrId)GetValue(CalibVrIdProperty);
            set => SetValue(CalibVrIdProperty, value);
        }
        #endregion

        public override object getData() {
            return CalibVrId.Id;
        }
    }
}
