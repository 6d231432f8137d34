/*
 * Back-to-stock dialog for three version ids. The constructor checks them and exposes them, with
 * the brand logo's bitmap, as dependency properties that its XAML binds to. getData hands the
 * three Id values back in a fixed order.
 */
using System;
using System.Collections.Generic;
using NLog;
using Britetec.Models;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Britetec {
    public sealed partial class BmwECUFandGBackToStockDialog : AbstractBackToStockDialog {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public BmwECUFandGBackToStockDialog(List<ATVrId> idList, ATBrand logo) : base(false) {

            // A null list throws NullReferenceException here. Any count other than three is logged
            // and thrown.
            if (idList.Count != 3) {
                log.Error(am.st(-495330632));
                throw new Exception(am.st(-495330632));
            }

            if (logo == null) {
                log.Error(am.st(-495330457));
                throw new Exception(am.st(-495330437));
            }

            // idIndex puts the position of the first null entry into the log and exception text.
            int idIndex = 0;
            foreach (ATVrId id in idList) {
                if (id == null) {
                    log.Error(string.Format(am.st(-495330480), idIndex));
                    throw new Exception(string.Format(am.st(-495330480), idIndex));
                }
                idIndex++;
            }

            // Positions are fixed: index 0, 1 and 2 feed CbootVrId, AswVrId and CalibVrId, and
            // getData returns their Ids in the same order.
            CbootVrId = idList[0];
            AswVrId = idList[1];
            CalibVrId = idList[2];
            Logo = logo.Logo;
            // DataContext is set to the dialog itself before InitializeComponent, so the XAML
            // bindings resolve against these properties as the markup loads.
            DataContext = this;
            InitializeComponent();
        }
        #region VisualProperties

        /// <summary>
        /// These are registered as dependency properties so the XAML can bind to them and be
        /// notified when they change.
        /// </summary>
        public static readonly DependencyProperty CbootVrIdProperty =
            DependencyProperty.Register(am.st(-495330505), typeof(ATVrId), typeof(BmwECUFandGBackToStockDialog));

        public static readonly DependencyProperty AswVrIdProperty =
            DependencyProperty.Register(am.st(-495330553), typeof(ATVrId), typeof(BmwECUFandGBackToStockDialog));

        public static readonly DependencyProperty CalibVrIdProperty =
            DependencyProperty.Register(am.st(-495330543), typeof(ATVrId), typeof(BmwECUFandGBackToStockDialog));

        public static readonly DependencyProperty LogoProperty =
            DependencyProperty.Register(am.st(-495330335), typeof(BitmapSource), typeof(BmwECUFandGBackToStockDialog));
        #endregion

        #region Properties
        public BitmapSource Logo {
            get => (BitmapSource)GetValue(LogoProperty);
            set => SetValue(LogoProperty, value);
        }

        public ATVrId CbootVrId {
            get => (ATVrId)GetValue(CbootVrIdProperty);
            set => SetValue(CbootVrIdProperty, value);
        }

        public ATVrId AswVrId {
            get => (ATVrId)GetValue(AswVrIdProperty);
            set => SetValue(AswVrIdProperty, value);
        }

        public ATVrId CalibVrId {
            get => (ATVrId)GetValue(CalibVrIdProperty);
            set => SetValue(CalibVrIdProperty, value);
        }
        #endregion

        public override object getData() {
            // Relies on the constructor's checks: all three ids are non-null unless a setter later
            // assigned null.
            return new[] { CbootVrId.Id, AswVrId.Id, CalibVrId.Id };
        }

    }
}
