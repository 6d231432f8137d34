using System.Windows;
using System.Windows.Threading;
using Britetec.Properties;
using MaterialDesignThemes.Wpf;

namespace Britetec.Tools
{
    /// <summary>
    /// Added: the program's message boxes, which its files call under many names. One name per
    /// family; a caller brought into the build is pointed at it:
    /// - plain box: Show (for Display, DisplayDialog, DisplayOk, DisplayNotice, ShowDialog,
    ///   ShowMessageBox, ShowMessageBoxDialog, ShowMessageBoxYesNo, EnhancedMessageBox, OK, OKCancel,
    ///   Ask, ShowConfirmation, ShowQuestion, ShowYesNoCancel, DispatcherInvokeMessageBox,
    ///   showAndWaitOk and the obfuscated dya, dyb, eco, ecq, ecr);
    /// - error: ShowError (for Error, FatalError, ShowErrorReport, ATShowErrorReportPage,
    ///   ApplyErrorMessageBox, dyd);
    /// - warning, and the scripts' important notices: ShowWarning (for Warning, ShowWarn,
    ///   ApplyWarningMessageBox, ApplyImportantMessageBox);
    /// - information: ShowInformation (for Information, Info, ShowInfo, ShowInfoDialog,
    ///   Notification, CreateInfo, ApplyInfoMessageBox);
    /// - a box its caller shows without waiting and closes (Dispose) when it no longer applies:
    ///   CreateBlocking (for Notification, Information and CreateInfo whose box the caller shows);
    /// - a format with its arguments: ShowFormatted (for DisplayFormatted, and Show or Error called
    ///   with a format and arguments).
    /// Each box is the program's MessageBoxWindow, but for Yes/No/Cancel, which needs three buttons.
    /// The owner is a window, or the dispatcher of the thread that must show the box.
    /// showCancel false drops the Cancel button from OKCancel and YesNoCancel.
    /// ShowMsgBoxProtocolRightsGeneric and showAndShutDownIfPowerSupply do more than show a box:
    /// they come with their callers.
    /// </summary>
    public static class ATMessageBox
    {
        public static MessageBoxResult Show(Window owner, string message, MessageBoxButton buttons)
            => Box(owner, message, null, buttons, MessageBoxImage.None, true);

        public static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, bool showCancel = true)
            => Box(owner, message, title, buttons, MessageBoxImage.None, showCancel);

        public static MessageBoxResult Show(Dispatcher dispatcher, string message, MessageBoxButton buttons)
            => dispatcher.Invoke(() => Box(null, message, null, buttons, MessageBoxImage.None, true));

        public static MessageBoxResult Show(Dispatcher dispatcher, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, bool showCancel = true)
            => dispatcher.Invoke(() => Box(null, message, title, buttons, MessageBoxImage.None, showCancel));

        public static MessageBoxResult ShowError(Window owner, string message, MessageBoxButton buttons)
            => Box(owner, message, null, buttons, MessageBoxImage.Error, true);

        public static MessageBoxResult ShowError(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, bool showCancel = true)
            => Box(owner, message, title, buttons, MessageBoxImage.Error, showCancel);

        public static MessageBoxResult ShowError(Dispatcher dispatcher, string message, MessageBoxButton buttons)
            => dispatcher.Invoke(() => Box(null, message, null, buttons, MessageBoxImage.Error, true));

        public static MessageBoxResult ShowError(Dispatcher dispatcher, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, bool showCancel = true)
            => dispatcher.Invoke(() => Box(null, message, title, buttons, MessageBoxImage.Error, showCancel));

        public static MessageBoxResult ShowWarning(Window owner, string message, MessageBoxButton buttons)
            => Box(owner, message, null, buttons, MessageBoxImage.Warning, true);

        public static MessageBoxResult ShowWarning(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, bool showCancel = true)
            => Box(owner, message, title, buttons, MessageBoxImage.Warning, showCancel);

        public static MessageBoxResult ShowWarning(Dispatcher dispatcher, string message, MessageBoxButton buttons)
            => dispatcher.Invoke(() => Box(null, message, null, buttons, MessageBoxImage.Warning, true));

        public static MessageBoxResult ShowInformation(Window owner, string message, MessageBoxButton buttons)
            => Box(owner, message, null, buttons, MessageBoxImage.Information, true);

        public static MessageBoxResult ShowInformation(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, bool showCancel = true)
            => Box(owner, message, title, buttons, MessageBoxImage.Information, showCancel);

        public static MessageBoxResult ShowInformation(Dispatcher dispatcher, string message, MessageBoxButton buttons)
            => dispatcher.Invoke(() => Box(null, message, null, buttons, MessageBoxImage.Information, true));

        public static MessageBoxResult ShowFormatted(Window owner, string format, params object[] args)
            => Box(owner, string.Format(format, args), null, MessageBoxButton.OK, MessageBoxImage.None, true);

        public static MessageBoxWindow CreateBlocking(Window owner, string message, string title)
        {
            var box = new MessageBoxWindow { Owner = owner, Title = title };
            box.TitleText.Text = title;
            box.MessageText.Text = message;
            return box;
        }

        private static MessageBoxResult Box(Window owner, string message, string title, MessageBoxButton buttons, MessageBoxImage image, bool showCancel)
        {
            buttons = WithoutCancel(buttons, showCancel);
            if (buttons == MessageBoxButton.YesNoCancel)
            {
                // MessageBoxWindow has two buttons.
                return owner == null
                    ? MessageBox.Show(message, title ?? string.Empty, buttons, image)
                    : MessageBox.Show(owner, message, title ?? string.Empty, buttons, image);
            }
            bool yesNo = buttons == MessageBoxButton.YesNo;
            var box = CreateBlocking(owner, message, title ?? string.Empty);
            box.MessageIcon.Kind = image == MessageBoxImage.Error ? PackIconKind.AlertCircle
                : image == MessageBoxImage.Warning ? PackIconKind.Alert : PackIconKind.InformationOutline;
            box.MessageIcon.Visibility = image == MessageBoxImage.None ? Visibility.Collapsed : Visibility.Visible;
            box.OkButton.Content = yesNo ? Resources.Yes : Resources.OK;
            box.AcceptButton.Content = yesNo ? Resources.No : Resources.Cancel;
            box.AcceptButton.Visibility = buttons == MessageBoxButton.OK ? Visibility.Collapsed : Visibility.Visible;
            box.ShowDialog();
            // Closing the box counts as its right button; a box with OK alone only gives OK.
            return buttons == MessageBoxButton.OK ? MessageBoxResult.OK
                : yesNo ? (box.Result == MessageBoxResult.OK ? MessageBoxResult.Yes : MessageBoxResult.No)
                : box.Result;
        }

        private static MessageBoxButton WithoutCancel(MessageBoxButton buttons, bool showCancel)
        {
            if (showCancel)
            {
                return buttons;
            }
            return buttons == MessageBoxButton.OKCancel ? MessageBoxButton.OK
                : buttons == MessageBoxButton.YesNoCancel ? MessageBoxButton.YesNo
                : buttons;
        }
    }
}
