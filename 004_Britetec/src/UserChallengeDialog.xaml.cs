/*
 * Shows a modal prompt asking the user to type a response code, optionally displaying a PIN that
 * can be copied to the clipboard. The caller reads IsConfirmed and EnteredResponse after the
 * dialog closes. OK stores the trimmed input and true, Cancel stores null and false, and both set
 * DialogResult to match.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Диалоговое окно с запросом указать PIN или "капчу"
    /// </summary>
    public sealed partial class UserChallengeDialog : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Введённый пользователем код
        /// </summary>
        public string EnteredResponse { get; private set; }

        /// <summary>
        /// Признак подтверждения и предоставления кода
        /// </summary>
        public bool IsConfirmed { get; private set; }

        public UserChallengeDialog(string heading, string message, string pin)
        {
            InitializeComponent();
            // Always owned by the application's main window, whoever creates it.
            Owner = Application.Current.MainWindow;

            if (!string.IsNullOrWhiteSpace(heading))
            {
                // A blank heading keeps the text given in the XAML.
                TbcPinRequest.Text = heading.ToUpperInvariant();
            }

            TbcPinRequestHeading.Text = message ?? string.Empty;

            // The PIN box and its details panel are shown only when a PIN is passed.
            if (!string.IsNullOrEmpty(pin))
            {
                TbxPin.Text = pin;
                StpOptionalDetails.Visibility = Visibility.Visible;
            }

            TbxPinInput.Focus();
        }

        private void TxtPinInput_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var current = TbxPinInput.Text?.Trim() ?? string.Empty;

            // OK stays enabled only while the input holds at least one non-whitespace character.
            BtnOk.IsEnabled = current.Length > 0;
        }

        private void BtnCopyTextBox_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(TbxPin.Text))
            {
                Clipboard.SetText(TbxPin.Text);
                Logger.Debug(() => "Challenge-response copy to clipboard");

                // ReSharper disable WeakIdentifier
                PiCopy.Kind = PackIconKind.ClipboardCheck;
                TbcCopy.Text = Properties.Resources.PasswoedCopied;

                // After two seconds the icon and caption switch back to the copy state; the Tick
                // handler stops the timer, so it fires once.
                DispatcherTimer timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    PiCopy.Kind = PackIconKind.ContentCopy;
                    TbcCopy.Text = Properties.Resources.PasswoedCopy;
                };
                timer.Start();

                // ReSharper restore WeakIdentifier
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs args)
        {
            // Trimmed so surrounding spaces never reach the caller; the log records only the
            // length, never the code itself.
            EnteredResponse = TbxPinInput.Text?.Trim();
            IsConfirmed = true;
            Logger.Debug($"{nameof(BtnOk_Click)}, response length = {EnteredResponse?.Length ?? 0}");
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs args)
        {
            EnteredResponse = null;
            IsConfirmed = false;
            DialogResult = false;
            Close();
        }
    }
}
