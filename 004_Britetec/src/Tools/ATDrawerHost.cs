/*
 * After the base template is applied, finds the template part PART_TopDrawerOverlay and collapses
 * it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using NLog;

namespace Britetec.Tools
{
  public sealed class ATDrawerHost : DrawerHost
  {
    private static readonly Logger ClassLogger = NLog.LogManager.GetCurrentClassLogger();

    public ATDrawerHost() { }

    [SuppressMessage("ReSharper", "RedundantCast")]
    [SuppressMessage("ReSharper", "PossiblyImpureMethodCallOnReadonlyVariable")]
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // A missing part or a non-Grid part makes the as-cast null, and the next line then throws.
      object TopOverlayContainer = GetTemplateChild("PART_TopDrawerOverlay");

      (TopOverlayContainer as Grid).Visibility = Visibility.Collapsed;
    }
  }
}
