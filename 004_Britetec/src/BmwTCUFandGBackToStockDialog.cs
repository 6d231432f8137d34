/*
 * Single-id back-to-stock dialog. It holds one calibration ATVrId and the brand logo in dependency
 * properties, binds its markup to itself, and returns that id's Id string as the selection.
 */
using NLog;
using System.Windows;
using System.Windows.Media.Imaging;

using Britetec.Models;

namespace Britetec
{
    public sealed partial class BmwTCUFandGBackToStockDialog : AbstractBackToStockDialog
    {
        public static readonly DependencyProperty CalibVrIdProperty =
            DependencyProperty.Register(nameof(CalibVrId), typeof(ATVrId), typeof(BmwTCUFandGBackToStockDialog));

        public static readonly DependencyProperty LogoProperty =
            DependencyProperty.Register(nameof(Logo), typeof(BitmapSource), typeof(BmwTCUFandGBackToStockDialog));

        public BitmapSource Logo
        {
            get { return (BitmapSource)GetValue(LogoProperty); }
            set { SetValue(LogoProperty, value); }
        }

        public ATVrId CalibVrId
        {
            get { return (ATVrId)GetValue(CalibVrIdProperty); }
            set { SetValue(CalibVrIdProperty, value); }
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public BmwTCUFandGBackToStockDialog(ATVrId calibVrId, ATBrand brand) : base(false)
        {
            // A null id throws at once without being logged, unlike the brand check below.
            CalibVrId = calibVrId ?? throw new System.Exception("BmwTGCBackToStockDialog vrId is null.");

            if (brand == null)
            {
                _logger.Error("BmwECUFandGBackToStockDialog brand is null.");
                throw new System.Exception("BmwECUFandGBackToStockDialog brand is null.");
            }

            Logo = brand.Logo;

            // DataContext is set before InitializeComponent so the markup's bindings resolve
            // against this dialog's properties.
            this.DataContext = this;
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns a single string, not the array the three-id dialog returns, so callers must cast
        /// accordingly.
        /// </summary>
        public override object GetSelectedValue()
        {
            return CalibVrId.Id;
        }
    }
}
