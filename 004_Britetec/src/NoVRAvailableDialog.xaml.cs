/*
 * Window that asks for an e-mail address and sends a notification request through the middleware's
 * ServerMgr.AddVrNotification. While it is open, it shows the owning MainWindow's blurOverlay and
 * hides it again on exit or cancel. The typed address is saved in the current user's registry and
 * filled in again the next time the text box becomes visible. The send button is enabled only for
 * an address matching a regular expression and, once a MwProxy is assigned, only while that proxy
 * is ready; a not-ready signal closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Controllers;
using Britetec.Properties;
using Britetec.Tools;
using Microsoft.Win32;

namespace Britetec
{
    /// <inheritdoc cref="*" />
    /// <summary>
    /// Interaktionslogik für NoVRAvailableDialog.xaml
    /// </summary>
    public sealed partial class NoVRAvailableDialog : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private MwProxy middlewareProxy;

        /// <summary>
        /// Payload whose full string form is sent with the notification request.
        /// </summary>
        private ATProtocol commPayloadText;
        /// <summary>
        /// Holds the address passed to the constructor; it is sent alongside the address typed in
        /// the text box.
        /// </summary>
        private string userName;
        private string stock_swpartId;
        private string remap_swpartId;

        /// <summary>
        /// The owner must be a MainWindow, because its overlay (blurOverlay) is shown while this dialog is
        /// open and collapsed when it closes. The e-mail address and part ids passed in are kept
        /// for the notification request.
        /// </summary>
        public NoVRAvailableDialog(Window owner, ATProtocol commPayloadText, string emailadress, string stock_sw_part_id, string remap_sw_part_id)
        {
            this.Owner = owner;
            InitializeComponent();

            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Visible;

            this.commPayloadText = commPayloadText;
            this.userName = emailadress;
            this.stock_swpartId = stock_sw_part_id;
            this.remap_swpartId = remap_sw_part_id;
        }

        /// <summary>
        /// Uses the application's main window as owner, which therefore has to be a MainWindow.
        /// </summary>
        public NoVRAvailableDialog(ATProtocol commPayloadText, string emailadress, string stock_sw_part_id, string remap_sw_part_id)
            : this(Application.Current.MainWindow, commPayloadText, emailadress, stock_sw_part_id, remap_sw_part_id)
        {
        }

        /// <summary>
        /// Write-only property. Assigning it moves the Ready subscription from any previous proxy
        /// to the new one, so only the current proxy can close this dialog.
        /// </summary>
        public MwProxy MiddlewareProxy
        {
            set
            {
                if (middlewareProxy != null)
                    middlewareProxy.Ready -= MiddlewareProxy_Ready;

                middlewareProxy = value;
                middlewareProxy.Ready += MiddlewareProxy_Ready;
            }
        }


        /// <summary>
        /// A ready signal of false closes the dialog; true is ignored.
        /// </summary>
        private void MiddlewareProxy_Ready(bool ready)
        {
            if (!ready)
                Close();
        }

        private void VrContainer_Closed(object sender, EventArgs e)
        {
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;

            // Unsubscribing stops the proxy's Ready event from reaching a dialog that has already
            // closed.
            if (middlewareProxy != null)
                middlewareProxy.Ready -= MiddlewareProxy_Ready;
        }

        private void Exit_Button_Click(object sender, EventArgs e)
        {
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
            Close();
        }

        /// <summary>
        /// Async void event handler. Saving the address and sending the request each catch their
        /// own failures, so the dialog closes afterwards in every case. A
        /// NoMatchingElementException is shown to the user in a message box; other errors are only
        /// logged.
        /// </summary>
        private async void New_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateSubKey opens the key or creates it if it is missing, so the first send
                // also creates the registry entry.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\EVTADOR\\Britetec"))
                {
                    rk.SetValue("Username", emailadress_textbox.Text);
                    if (logger.IsDebugEnabled)
                        logger.Debug($"Created {emailadress_textbox.Text} in Registry\\HKEY_CURRENT_USER\\Software\\EVTADOR\\Britetec");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Try to write Username to Registry; Not critical; Continue!");
            }

            try
            {
                await middlewareProxy.ServerMgr.AddVrNotification(commPayloadText.ToFullString(), emailadress_textbox.Text, userName, stock_swpartId, remap_swpartId);
            }
            catch (NoMatchingElementException ex)
            {
                logger.Error(ex, "Could Not sending AddVrNotification.");
                ATMessageBox.Show(Owner, Properties.Resources.CannotSendAddVrNotification, MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Try to sending AddVrNotification; Not critical; Continue!");
            }

            Close();
        }

        /// <summary>
        /// Removes itself on the first focus, so this handler runs at most once.
        /// </summary>
        private void Emailadress_textbox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).GotFocus -= Emailadress_textbox_GotFocus;
        }

        private void Emailadress_textbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-evaluated on each text change, but only while the send button exists and is
            // visible; the null check covers TextChanged firing while the XAML is still loading.
            if (send_button != null && send_button.IsVisible)
            {
                if (middlewareProxy != null)
                {
                    send_button.IsEnabled = isValidEmail((sender as TextBox).Text) && middlewareProxy.IsReady;
                }
                else
                {
                    send_button.IsEnabled = isValidEmail((sender as TextBox).Text);
                }
            }
        }


        /// <summary>
        /// Null or empty input is rejected before the regex. The pattern is anchored at both ends
        /// and matched case-insensitively, so the whole text must form one address.
        /// </summary>
        private bool isValidEmail(string emailIn)
        {
            if (emailIn == null ||
                String.Empty.Equals(emailIn))
            {
                return false;
            }

            Regex regex = new Regex(@"^((([a-z]|\d|[!#\$%&'\*\+\-\/=\?\^_`{\|}~]|" +
                                                     @"[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                                     @"+(\.([a-z]|\d|[!#\$%&'\*\+\-\/=\?\^_`" +
                                                     @"{\|}~]|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])+)*)|" +
                                          @"((\x22)((((\x20|\x09)*(\x0d\x0a))?(\x20|\x09)+)?" +
                                                      @"(([\x01-\x08\x0b\x0c\x0e-\x1f\x7f]" +
                                                      @"|\x21|[\x23-\x5b]|[\x5d-\x7e]" +
                                                      @"|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                                     @"|(\\([\x01-\x09\x0b\x0c\x0d-\x7f" +
                                                     @"]|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF]))))*" +
                                                   @"(((\x20|\x09)*(\x0d\x0a))?(\x20|\x09)+)?(\x22)))@" +
                                          @"((([a-z]|\d|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                          @"|(([a-z]|\d|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                          @"([a-z]|\d|-|\.|_|~|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                          @"*([a-z]|\d|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])))\.)+(([a-z]|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                          @"|(([a-z]|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])([a-z]|\d|-|\.|_|~|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])" +
                                          @"*([a-z]|[\u00A0-\uD7FF\uF900-\uFDCF\uFDF0-\uFFEF])))\.?$", RegexOptions.IgnoreCase);
            return regex.IsMatch(emailIn);
        }

        private void Emailadress_textbox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the text box becomes visible, fills in the address saved by New_Button_Click
            // and then focuses the box. A missing key, or a value that is not a string, leaves the
            // text unchanged.
            if ((bool)e.NewValue &&
               emailadress_textbox != null)
            {
                // OpenSubKey returns null when the key has never been created, which the check
                // below handles.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\EVTADOR\\Britetec"))
                {
                    if (rk != null)
                    {
                        if (rk.GetValue("Username") is string username)
                        {
                            if (logger.IsDebugEnabled)
                                logger.Debug("Find in Registry\\HKEY_CURRENT_USER\\Software\\EVTADOR\\Britetec: " + username);

                            emailadress_textbox.Text = username;
                        }
                    }
                }
                emailadress_textbox.Focus();
            }
        }

        private void Vr_noavailable_cancleButton_Click(object sender, RoutedEventArgs e)
        {
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
            Close();
        }

        /// <summary>
        /// Applies the same enable rule as the TextChanged handler but reads the text box directly,
        /// so the button is in the right state when visibility changes.
        /// </summary>
        private void Emailadress_textbox_IsVisibleChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (middlewareProxy != null)
                send_button.IsEnabled = isValidEmail(emailadress_textbox.Text) && middlewareProxy.IsReady;
            else
                send_button.IsEnabled = isValidEmail(emailadress_textbox.Text);
        }
    }
}
