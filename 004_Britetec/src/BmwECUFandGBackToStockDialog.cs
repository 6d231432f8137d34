/*
 * Dialog that shows three ATVrId values and a brand logo, and returns the three Id strings as its
 * selection. The constructor checks the list and the brand, copies the items into dependency
 * properties in list order, and makes itself the DataContext before loading its markup, so the
 * markup's bindings read those properties. GetSelectedValue reads the same properties back in the
 * same order.
 */
using NLog;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

using Britetec.Models;

namespace Britetec
{
    public sealed partial class BmwECUFandGBackToStockDialog : AbstractBackToStockDialog
    {
        public static readonly DependencyProperty CbootVrIdProperty =
            DependencyProperty.Register(nameof(CbootVrId), typeof(ATVrId), typeof(BmwECUFandGBackToStockDialog));

        public static readonly DependencyProperty AswVrIdProperty =
            DependencyProperty.Register(nameof(AswVrId), typeof(ATVrId), typeof(BmwECUFandGBackToStockDialog));

        public static readonly DependencyProperty CalibVrIdProperty =
            DependencyProperty.Register(nameof(CalibVrId), typeof(ATVrId), typeof(BmwECUFandGBackToStockDialog));

        public static readonly DependencyProperty LogoProperty =
            DependencyProperty.Register(nameof(Logo), typeof(BitmapSource), typeof(BmwECUFandGBackToStockDialog));

        public BitmapSource Logo
        {
            get { return (BitmapSource)GetValue(LogoProperty); }
            set { SetValue(LogoProperty, value); }
        }

        public ATVrId CbootVrId
        {
            get { return (ATVrId)GetValue(CbootVrIdProperty); }
            set { SetValue(CbootVrIdProperty, value); }
        }

        public ATVrId AswVrId
        {
            get { return (ATVrId)GetValue(AswVrIdProperty); }
            set { SetValue(AswVrIdProperty, value); }
        }

        public ATVrId CalibVrId
        {
            get { return (ATVrId)GetValue(CalibVrIdProperty); }
            set { SetValue(CalibVrIdProperty, value); }
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public BmwECUFandGBackToStockDialog(List<ATVrId> vrIds, ATBrand brand) : base(false)
        {
            // Exactly three items are required because items 0, 1 and 2 become the Cboot, Asw and
            // Calib ids. Each failed check is logged and then thrown.
            if (vrIds.Count != 3)
            {
                _logger.Error("BmwECUFandGBackToStockDialog vrIds doesn't contain exactly 3 items.");
                throw new System.Exception("BmwECUFandGBackToStockDialog vrIds doesn't contain exactly 3 items.");
            }

            if (brand == null)
            {
                _logger.Error("BmwECUFandGBackToStockDialog brand is null.");
                throw new System.Exception("BmwECUFandGBackToStockDialog brand is null.");
            }

            // i tracks the position so that a null item's index appears in the message; for
            // example, a null third item reports index 2.
            int i = 0;
            foreach (var vrId in vrIds)
            {
                if (vrId == null)
                {
                    _logger.Error(string.Format("BmwECUFandGBackToStockDialog vrIds item at {0} is null.", i));
                    throw new System.Exception(string.Format("BmwECUFandGBackToStockDialog vrIds item at {0} is null.", i));
                }
                i++;
            }

            // The list order fixes the meaning of each item: vrIds[0] is Cboot, vrIds[1] is Asw
            // and vrIds[2] is Calib.
            CbootVrId = vrIds[0];
            AswVrId = vrIds[1];
            CalibVrId = vrIds[2];
            Logo = brand.Logo;

            // DataContext must be set before InitializeComponent so the bindings resolve against
            // these already-filled properties.
            this.DataContext = this;
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns a string array in Cboot, Asw, Calib order. The return type is object, so callers
        /// must cast it to string[].
        /// </summary>
        public override object GetSelectedValue()
        {
            return new string[] { CbootVrId.Id, AswVrId.Id, CalibVrId.Id };
        }
    }
}
