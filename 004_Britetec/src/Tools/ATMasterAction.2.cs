/*
 * ATAction whose only constructor requires a PackIconKind icon and brush, and which always starts
 * available.
 */
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using System.Windows.Media;
using Britetec.Controllers;

namespace Britetec.Tools
{
    sealed class ATMasterAction : ATAction
    {
        public ATMasterAction(string text, string textICF, PackIconKind icon, Brush brushIcon) : base(text, textICF, icon, brushIcon, true)
        {

        }
    }
}
