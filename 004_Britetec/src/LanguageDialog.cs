/*
 * Modal language picker. While open, it blurs the owning main window and pre-checks the radio
 * button that matches the app's current UI language. A click on a language button records the
 * choice. Apply stores the choice in the current-user registry, sets the process default cultures,
 * updates the app's UILanguage and closes the dialog. The Closed handler hides the blur overlay
 * again.
 */
using Britetec.Controllers;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
	/// <summary>
	/// Logique d'interaction pour LanguageDialog.xaml
	/// </summary>
	public sealed partial class LanguageDialog : Window, INotifyPropertyChanged
	{
		private static readonly DependencyProperty LanguageProperty = DependencyProperty.Register("LanguageText", typeof(string), typeof(LanguageDialog));
		private static readonly DependencyProperty NoBybassProperty = DependencyProperty.Register("NeedRestart", typeof(string), typeof(LanguageDialog));

		public LanguageDialog(Window owner)
		{
			Owner = owner;
			((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;
			DataContext = this;
			InitializeComponent();
			// A radio button is matched when its Uid is "cu_" plus the culture, so "cu_en-US" is
			// checked when no language is set.
			string culture = ((App)Application.Current).UILanguage ?? @"en-US";
			foreach (object control in LanguagesGrid.Children)
			{
				RadioButton radioButton = control as RadioButton;
				if (radioButton != null && radioButton.Uid == @"cu_" + culture)
				{
					radioButton.IsChecked = true;
				}
			}
		}

		private static readonly NLog.Logger bmw = NLog.LogManager.GetCurrentClassLogger();
		public event PropertyChangedEventHandler PropertyChanged;

		public string LanguageText
		{
			get
			{
				return (string)GetValue(LanguageProperty);
			}
			set
			{
				SetValue(LanguageProperty, value);
			}
		}

		public string NeedRestart
		{
			get
			{
				return (string)GetValue(NoBybassProperty);
			}
			set
			{
				SetValue(NoBybassProperty, value);
			}
		}

		bool isAvailable = false;
		public bool IsAvailable
		{
			get
			{
				return isAvailable;
			}
			set
			{
				isAvailable = value;
				OnPropertyChanged(@"IsAvailable");
			}
		}

		protected void OnPropertyChanged(string propName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
		}

		private void OnClosed(object snd, EventArgs ev)
		{
			((MainWindow)Owner).blurOverlay.Visibility = Visibility.Hidden;
		}

		private void OnLanguageClick(object snd, RoutedEventArgs ev)
		{
			if (snd == null || (snd as RadioButton).Name == null)
			{
				bmw.Error(@"Cannot set language UNKNOWN");
			}
			// Keeps the text after the last underscore, so Uid "cu_fr-FR" yields "fr-FR". Setting
			// IsAvailable then raises PropertyChanged for any bindings.
			string[] items = (snd as RadioButton).Uid.Split('_');
			lang = items[items.Length - 1];
			IsAvailable = true;
			if (bmw.IsDebugEnabled)
			{
				bmw.Debug(@"Local change - tmp vars : {0}", lang);
			}
		}

		string lang;

		private void OnApplyClick(object snd, RoutedEventArgs ev)
		{
			// The registry value is written before the culture is validated, so a name that
			// CultureNotFoundException rejects is still stored and assigned to UILanguage.
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Autotuner"))
			{
				key.SetValue(@"UiCulture", lang, Microsoft.Win32.RegistryValueKind.String);
			}
			try
			{
				CultureInfo culture = new CultureInfo(lang);
				// These defaults apply to threads that have not set their own culture; the running
				// UI thread keeps its current culture.
				CultureInfo.DefaultThreadCurrentCulture = culture;
				CultureInfo.DefaultThreadCurrentUICulture = culture;
			}
			catch (CultureNotFoundException)
			{
				bmw.Error(string.Format(@"Given local {0} cannot be resolved, falling back to UK.", lang));
			}
			bmw.Debug(@"Language has changed, user need to restart Akt :" + lang);
			((App)Application.Current).UILanguage = lang;
			Close();
		}
	}
}
