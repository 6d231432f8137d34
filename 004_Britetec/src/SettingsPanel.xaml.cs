/*
 * A settings panel whose bindings resolve against the main window. Each time it loads, it shows
 * the current UI language as a flag and a name, the favorite-brand options and the backup folder
 * path. The language code is turned into a three-letter ISO code and looked up in a fixed table,
 * falling back to English. A new backup folder is picked in a folder browser and stored only if it
 * passes a writability check. The navigation buttons hand off to the main window, and back clicks
 * are acted on only while the panel is visible.
 */
using Britetec.Controllers;
using Britetec.Properties;
using Britetec.Tools;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;

namespace Britetec
{
    public sealed partial class SettingsPanel : UserControl
    {
        public SettingsPanel(MainWindow mw, MwProxy proxy)
        {
            // Null is rejected here, and the main window becomes the DataContext so the XAML
            // bindings read from it.
            _mw = mw ?? throw new ArgumentNullException(nameof(mw));
            DataContext = _mw;
            MiddleWareProxy = proxy;
            // The main window raises its back click to every subscriber, so OnBackClick filters by
            // visibility rather than by unsubscribing.
            _mw.RegisterForBackClickEvent(OnBackClick);
            InitializeComponent();
        }

        /// <summary>
        /// One static logger is shared by every instance of the panel.
        /// </summary>
        private static readonly NLog.Logger _log = LogManager.GetCurrentClassLogger();

        private MainWindow               _mw;

        /// <summary>
        /// Keys are three-letter ISO 639-2 codes, matching CultureInfo.ThreeLetterISOLanguageName.
        /// Item1 is a flag file under Resources/Flags and Item2 is the name in that language. A
        /// flag file name need not match its key: "por" maps to bra.gif.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>> langs = new Dictionary<string, Tuple<string, string>>()
        {
            { "eng", Tuple.Create("eng.gif", "English") },
            { "deu", Tuple.Create("ger.gif", "Deutsch") },
            { "spa", Tuple.Create("spa.gif", "Español - América Latina") },
            { "fra", Tuple.Create("fra.gif", "Français") },
            { "hin", Tuple.Create("ind.gif", "हिंदी") },
            { "ind", Tuple.Create("idn.gif", "Indonesia") },
            { "ita", Tuple.Create("ita.gif", "Italiano") },
            { "jpn", Tuple.Create("jpn.gif", "日本語") },
            { "kor", Tuple.Create("kor.gif", "한국어") },
            { "nld", Tuple.Create("nld.gif", "Nederlands") },
            { "por", Tuple.Create("bra.gif", "Português - Brasil") },
            { "rus", Tuple.Create("rus.gif", "Русский") },
            { "tur", Tuple.Create("tur.gif", "Türkçe") },
            { "vie", Tuple.Create("vnm.gif", "Tiếng Việt") },
        };

        private MwProxy _MiddleWareProxy;
        public MwProxy MiddleWareProxy { get => _MiddleWareProxy; private set => _MiddleWareProxy = value; }

        /// <summary>
        /// The main window passes the handler that performs the back action, and this panel runs it
        /// only when shown.
        /// </summary>
        private void OnBackClick(MainWindow.BackClickCallBackHandler handler)
        {
            // Only intercept if we are currently visible!
            if (!IsVisible)
                return;

            handler.Invoke();
        }

        /// <summary>
        /// Loaded can fire each time the control enters the visual tree, so the displayed state is
        /// re-read from the stores on every showing.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateLangFlagAndText();
            // Resetting is only offered once some brand usage has been recorded.
            ResetFavorites.IsEnabled        = BrandUsageStore.HasRecords();
            ShowFavoriteBrandsOnly.IsChecked = BrandUsageStore.ShowFavorites;
            BitBucketServer.Text            = BackupFolder.CurrentPath;
            ResetBitBucketServer.Visibility = BackupFolder.IsCustom ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateLangFlagAndText()
        {
            // A null UILanguage falls back to "eng", which already is a key in the table.
            string lang = (Application.Current as App).UILanguage ?? "eng";
            // UILanguage holds a culture name (LanguageDialog stores e.g. "de-DE"); the table is
            // keyed by its three-letter code.
            try { lang = new CultureInfo(lang).ThreeLetterISOLanguageName; } catch (CultureNotFoundException) { }
            // For example, "de-DE" becomes "deu" and is found. "zh-CN" becomes "zho", which is not
            // in the table, so English is used. An unknown culture name keeps its raw string,
            // which also misses and falls back.
            if (!langs.TryGetValue(lang, out var item))
            {
                // not supported, fallback to eng
                _log.Warn("UILanguage not supported: {0}", lang);
                item = langs["eng"];
            }

            try
            {
                // The relative pack URI points into the Autotuner assembly's resources. If loading
                // fails, the error is logged, the old flag stays, and the text below is still
                // updated.
                LangFlag.Source = new BitmapImage(new Uri($"/Autotuner;component/Resources/Flags/{item.Item1}", UriKind.Relative));
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error generating BitmapImage {0}", item.Item1);
            }
            LangText.Text = item.Item2;
        }

        private void ChangeLanguage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LanguageDialog(Window.GetWindow(this))
            {
                Title        = Properties.Resources.LanguageSelection,
                LanguageText = Properties.Resources.ChooseLanguage,
                NeedRestart  = Properties.Resources.LanguageChangeRestartNeeded,
            };
            dlg.ShowDialog();
            // The panel refreshes whatever the dialog returned, since the dialog may have changed
            // UILanguage.
            UpdateLangFlagAndText();
        }

        private void UserAccount_OnClick(object sender, RoutedEventArgs e)
        {
            _mw.ShowProfilePage();
        }

        private void Settings_OnClick(object sender, RoutedEventArgs e)
        {
            _mw.ShowSettingsPage();
        }

        private void Help_OnClick(object sender, RoutedEventArgs e)
        {
            _mw.ShowHelpPage();
        }

        private void ShowFavoriteBrandsOnly_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox state is stored as false.
            BrandUsageStore.ShowFavorites = ShowFavoriteBrandsOnly.IsChecked.GetValueOrDefault();
        }

        private void ResetFavorites_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes leaves the records untouched.
            if (ATMessageBox.Show(Window.GetWindow(this), Properties.Resources.ResetFavoriteBrandsConfirm, Properties.Resources.FavoriteBrands, MessageBoxButton.YesNo, false) != MessageBoxResult.Yes)
                return;
            BrandUsageStore.ClearRecords();
            // The button is disabled because no records remain after clearing.
            ResetFavorites.IsEnabled = false;
        }

        /// <summary>
        /// Change and reset both call this so that the path text and the reset button's visibility
        /// stay in step with BackupFolder.
        /// </summary>
        private void UpdateBitBucketServerUI()
        {
            BitBucketServer.Text            = BackupFolder.CurrentPath;
            ResetBitBucketServer.Visibility = BackupFolder.IsCustom ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChangeBitBucketServer_OnClick(object sender, RoutedEventArgs e)
        {
            string path;
            // The WinForms dialog opens at the current path and is disposed before the chosen path
            // is validated.
            using (var baseDirDialog = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description       = Properties.Resources.SelectBackupFolder,
                SelectedPath      = BackupFolder.CurrentPath,
                ShowNewFolderButton = true,
            })
            {
                if (baseDirDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                path = baseDirDialog.SelectedPath;
            }
            try
            {
                // The check runs first, so an unwritable folder throws before SetCustomPath is
                // reached. The error message shows both the path and the exception text.
                BackupFolder.CheckFolderIsWritable(path);
                BackupFolder.SetCustomPath(path);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Cannot use {0} as backup folder", path);
                ATMessageBox.Show(Window.GetWindow(this),
                                  string.Format(Properties.Resources.BackupFolderNotWritable, path, ex.Message),
                                  MessageBoxButton.OK);
                return;
            }
            UpdateBitBucketServerUI();
        }

        private void ResetBitBucketServer_OnClick(object sender, RoutedEventArgs e)
        {
            // After the reset the UI is refreshed, which collapses the reset button once IsCustom
            // is false.
            BackupFolder.UseDefaultPath();
            UpdateBitBucketServerUI();
        }
    }
}
