/*
 * Modal language picker: opening it blurs the owner, which is cast to MainWindow, and OnClosed
 * removes the blur. Clicking a language radio button takes the language code from the last
 * underscore-separated part of its Uid and enables applying. Apply stores the code in the current
 * user's registry, makes it the default culture for new threads when it names a known culture,
 * passes it to the application and closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MahApps.Metro.Controls;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for LanguageDialog.xaml
    /// </summary>
    public sealed partial class LanguageDialog : Window, INotifyPropertyChanged
    {
        #region Public constructors

        public LanguageDialog(Window owner)
        {
            Owner = owner;
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Visible;
            DataContext = this;
            InitializeComponent();
        }
        #endregion Public constructors

        #region Public events

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Public events

        #region Public properties

        public string LanguageText
        {
            get { return GetValue(LanguageTextProperty) as string; }
            set { SetValue(LanguageTextProperty, value); }
        }

        public string NeedRestart
        {
            get { return GetValue(NeedRestartProperty) as string; }
            set { SetValue(NeedRestartProperty, value); }
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged; it starts false
        /// and becomes true after the first language click.
        /// </summary>
        public bool IsAvailable { get => isAvailable; set { isAvailable = value; OnPropertyChanged(am.st(-495353702)); } }

        private bool isAvailable;
        #endregion Public properties

        #region Protected methods

        protected void OnPropertyChanged(string propertyName)
        {
            // ReSharper disable once ExceptionNotDocumented
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Protected methods

        #region Private members

        private string selectedLanguage;

        private void OnClosed(object sender, EventArgs e)
        {
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Hidden;
        }

        private void LanguageRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // A missing sender or name is only logged; execution continues to the cast below.
            if (sender is null || ((RadioButton)sender).Name is null)
            {
                logger.Error(am.st(-495353496));
            }

            // Example: Uid "Lang_fr-FR" splits into "Lang" and "fr-FR" and selects "fr-FR"; a Uid
            // without underscores is used whole.
            var parts = ((RadioButton)sender).Uid.Split('_');
            selectedLanguage = parts[parts.Length - 1];
            IsAvailable = true;
            if (logger.IsDebugEnabled)
            {
                logger.Debug(am.st(-495353517), selectedLanguage);
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // The registry value is written before the culture is checked, so an unknown code is
            // still stored.
            using (var key = Registry.CurrentUser.CreateSubKey(am.st(-495326109)))
            {
                key.SetValue(am.st(-495326145), selectedLanguage, RegistryValueKind.String);
            }

            try
            {
                // An unknown name throws CultureNotFoundException, which is only logged; the
                // default cultures then keep their earlier values while the rest of Apply still
                // runs.
                var culture = new CultureInfo(selectedLanguage);
                // The defaults apply to threads whose culture was not set explicitly;
                // EdgeRendererHelpWindow.GetUrl reads DefaultThreadCurrentCulture first.
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            catch (CultureNotFoundException)
            {
                logger.Error(String.Format(am.st(-495325858), selectedLanguage));
            }


#pragma warning disable CA1416

            // From here on, the code is logged and handed to App.UILanguage whether or not it
            // formed a valid culture.
            logger.Debug(am.st(-495353554) + selectedLanguage);
#pragma warning restore CA1416
            (Application.Current as App).UILanguage = selectedLanguage;
            Close();
        }
        #endregion Private members

        #region Private constant members

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly DependencyProperty LanguageTextProperty = DependencyProperty.Register(am.st(-495353673), typeof(string), typeof(LanguageDialog));
        private static readonly DependencyProperty NeedRestartProperty = DependencyProperty.Register(am.st(-495353724), typeof(string), typeof(LanguageDialog));
        #endregion Private constant members
    }
}
