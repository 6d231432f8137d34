using Britetec.Tools;
using System.Windows.Controls;

namespace Britetec
{
    public sealed partial class ActionDialogButton : Button
    {
        /// <summary>
        /// Each button wraps exactly one action, which the dialog maps back on click.
        /// </summary>
        public ActionDialogButton(ATAction action)
        {
            // the button content binds to the action
            DataContext = action;
            InitializeComponent();
        }
    }
}
