/*
 * Asks the user for an in-game name and sends a VR notification through the middleware proxy's
 * server manager. While the dialog is open it shows the owner's notification cover grid, but only
 * when the owner is a MainWindow; cancelling or closing hides the grid again. When the text box
 * becomes visible, a name saved under the current user's registry key is restored. The add button
 * is enabled only while that name passes IsValidName and, if a proxy is set, the proxy reports
 * ready. The proxy must be assigned through MiddlewareProxy before the add button is clicked,
 * because the send path calls through it directly.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Britetec.Controllers;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using Microsoft.Win32;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for NoVRAvailableDialog.xaml
    /// </summary>
    public sealed partial class NoVRAvailableDialog
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private MwProxy _middlewareProxy;
        private readonly ATProtocol _atProtocol;
        private readonly string _botNote;
        private readonly string _hardwareLocation;
        private readonly string _hardwareName;

        /// <summary>
        /// Moves the Ready subscription from any earlier proxy to the new one, so only the current
        /// proxy can close this dialog.
        /// </summary>
        public MwProxy MiddlewareProxy
        {
            set
            {
                if (_middlewareProxy != null)
                {
                    _middlewareProxy.Ready -= MiddlewareProxyOnReady;
                }

                _middlewareProxy = value;
                _middlewareProxy.Ready += MiddlewareProxyOnReady;
            }
        }

        /// <summary>
        /// A true value is ignored, so the add button is re-evaluated only on text or visibility
        /// changes.
        /// </summary>
        private void MiddlewareProxyOnReady(bool ready)
        {
            if (ready == false)
            {
                Close();
            }
        }

        public NoVRAvailableDialog(Window owner, ATProtocol atProtocol, string botNote, string hardwareLocation, string hardwareName)
        {
            Owner = owner;

            InitializeComponent();

            var inlineNoGridCover = (Owner as MainWindow)?.NotificationCoverGridNotification;
            if (inlineNoGridCover != null)
            {
                inlineNoGridCover.Visibility = Visibility.Visible;
            }

            // parameter handling
            _atProtocol = atProtocol;
            _botNote = botNote;
            _hardwareLocation = hardwareLocation;
            _hardwareName = hardwareName;
        }

        /// <summary>
        /// Uses the application's main window as the owner, which lets the cover grid logic apply.
        /// </summary>
        public NoVRAvailableDialog(ATProtocol atProtocol, string botNote, string hardwareLocation, string hardwareName) : this(Application.Current.MainWindow, atProtocol, botNote, hardwareLocation, hardwareName)
        {
        }

        /// <summary>
        /// Unsubscribing here stops the proxy from holding a reference to the closed dialog or
        /// calling Close on it again.
        /// </summary>
        private void NoVRAvailableDialog_OnClosed(object sender, EventArgs eventArgs)
        {
            var inlineNoGridCover = (Owner as MainWindow)?.NotificationCoverGridNotification;
            if (inlineNoGridCover != null)
            {
                inlineNoGridCover.Visibility = Visibility.Hidden;
            }

            if (_middlewareProxy != null)
            {
                _middlewareProxy.Ready -= MiddlewareProxyOnReady;
            }

        }

        private async void LetMeInFromVRChat(object sender, RoutedEventArgs routedEventArgs)
        {
            try
            {
                // CreateSubKey opens the key or creates it. A failure is only logged, and the
                // notification is still sent.
                using (var subKey = Registry.CurrentUser.CreateSubKey(@"Software\BSR"))
                {
                    subKey.SetValue("INGameName", inputTextBox.Text);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(string.Format(CultureInfo.InvariantCulture, ">> IN-GAME NAME STORED: '{0}'", inputTextBox.Text));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "*** Unable to store INGameName in registry.");
            }

            try
            {
                // Sends the text box's current text, whether or not the registry write succeeded.
                await _middlewareProxy.ServerMgr.AddVrNotification(_atProtocol, inputTextBox.Text, _botNote, _hardwareLocation, _hardwareName);
            }
            catch (NoMatchingElementException e)
            {
                Logger.Error(e, ">> Sending the VR notification FAILED.");
                // Pop dialog that something went wrong.
                ATMessageBox.Show(Owner, Properties.Resources.CannotSendAddVrNotification, MessageBoxButton.OK);
            }
            catch (Exception e)
            {
                Logger.Error(e, ">> Sending the VR notification FAILED (generic problem)");
            }

            Close();
        }

        /// <summary>
        /// Removes itself from the sender's GotFocus event, so if it is wired there it runs once.
        /// </summary>
        private void InGameNameTextLostFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).GotFocus -= InGameNameTextLostFocus;
        }

        private void InGameNameText_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // addButton can still be null while InitializeComponent applies the initial text. A
            // hidden button is left alone here, because its visibility handler recomputes the
            // state.
            if (addButton != null && addButton.IsVisible)
            {
                if (_middlewareProxy != null)
                {
                    addButton.IsEnabled = IsValidName((sender as TextBox).Text) && _middlewareProxy.IsReady;
                }
                else
                {
                    addButton.IsEnabled = IsValidName((sender as TextBox).Text);
                }
            }
        }

        private bool IsValidName(string text)
        {
            // Null or empty input returns false before the regex is built.
            if (text == null || string.Empty.Equals(text))
            {
                return false;
            }

            // Requires at least one character, a '#', then one or more ASCII letters or digits up
            // to the end. For example, "Player#1234" and "a#b#c" match, while "#1234", "Player#"
            // and "Player#12 34" fail.
            var validator = new Regex(@".+#[0-9a-zA-Z]+$");
            return validator.IsMatch(text);
        }

        private void InGameNameText_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The name is restored only when the box becomes visible, not when it is hidden.
            if ((bool)e.NewValue)
            {
                if (inputTextBox != null)
                {
                    // OpenSubKey gives null when the key does not exist yet. Registry exceptions
                    // are not caught here.
                    using (var subKey = Registry.CurrentUser.OpenSubKey(@"Software\BSR"))
                    {
                        if (subKey != null)
                        {
                            var inGameName = subKey.GetValue("INGameName") as string;
                            if (inGameName != null)
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug(">> RESTORED IN-GAME NAME: " + inGameName);
                                }

                                // Setting Text raises TextChanged, which re-evaluates the add
                                // button.
                                inputTextBox.Text = inGameName;
                            }
                        }
                    }
                    inputTextBox.Focus();
                }
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            var inlineNoGridCover = (Owner as MainWindow)?.NotificationCoverGridNotification;
            if (inlineNoGridCover != null)
            {
                inlineNoGridCover.Visibility = Visibility.Hidden;
            }

            Close();
        }

        /// <summary>
        /// Runs on both show and hide. Unlike the text handler, it reads addButton and inputTextBox
        /// without null checks.
        /// </summary>
        private void LetMeInFromVRChatButton_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_middlewareProxy != null)
            {
                addButton.IsEnabled = IsValidName(inputTextBox.Text) && _middlewareProxy.IsReady;
            }
            else
            {
                addButton.IsEnabled = IsValidName(inputTextBox.Text);
            }
        }
    }
}
