/*
 * Drawer host that, once its template is applied, finds the template's "overlayLeft" grid and
 * collapses it so that overlay part is not shown.
 */
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using System.Windows;

namespace Britetec.Tools
{
    public sealed class ATDrawerHost : DrawerHost
    {
        public ATDrawerHost() : base() { }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Grid gridPop = this.GetTemplateChild("overlayLeft") as Grid;
            //deactivate the overlay!
            gridPop.Visibility = Visibility.Collapsed;

        }

    }
}
