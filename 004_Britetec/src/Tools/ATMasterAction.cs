/*
 * An ATAction always built from a PackIcon kind and brush, and always created available.
 */
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace Britetec.Tools
{
  internal sealed class ATMasterAction : ATAction
  {
    // Constructor
    public ATMasterAction(string ActionText, 
            string ActionTextInvariantCulture, 
            PackIconKind IconKind, 
            Brush Color) : base(ActionText, ActionTextInvariantCulture, 
                      IconKind, 
                      Color, true)
    {
    }
  }
}
