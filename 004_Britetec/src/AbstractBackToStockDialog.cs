/*
 * Base for software selection dialogs whose write-confirmation requirement is fixed once, when the
 * dialog is constructed, and is sealed so subclasses cannot override it.
 */
using NLog;
using System.Windows;
using System.Windows.Controls;
using static Britetec.AbstractSoftwareSelectionDialog;

namespace Britetec
{
    public abstract class AbstractBackToStockDialog : AbstractSoftwareSelectionDialog
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Readonly, so the answer stays the same for the life of a dialog.
        /// </summary>
        private readonly bool needUserConfirmation;

        public AbstractBackToStockDialog(bool needUserConfirmationBeforeWrite)
        {
            needUserConfirmation = needUserConfirmationBeforeWrite;
        }

        public sealed override bool NeedUserConfirmationBeforeWrite
        {
            get { return needUserConfirmation; }
        }
    }
}
