/*
 * Button whose DataContext is a single action, set before InitializeComponent builds its XAML
 * content.
 */
using System.Windows;
using System.Windows.Controls;
 
namespace Britetec 
{
    public sealed partial class ActionDialogButton : Button 
    {
        public ActionDialogButton(Britetec.Tools.ATAction action)
        {
            DataContext = action;
            InitializeComponent();
        }
    }
}
