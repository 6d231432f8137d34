/*
 * Lists the VAG firmware versions for one brand, newest Id first, with the brand logo on top and
 * the current version marked. The constructor makes sure the current version is in the list,
 * disabling and annotating it when the supplied list lacks it. Picking any item accepts and closes
 * the dialog at once, and GetSelectedValue then returns that item's text. The dialog asks for user
 * confirmation before writing, and a button scrolls back to the current version.
 */
using Britetec.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Britetec.Tools;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Диалог выбора ВАГовской прошивки из списка
    /// </summary>
    public sealed partial class VagSoftwareSelectionDialog
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public static readonly DependencyProperty VagIdsProperty = DependencyProperty.Register(nameof(VagIds),
            typeof(ObservableCollection<ATVagId>), typeof(VagSoftwareSelectionDialog));

        public static readonly DependencyProperty LogoProperty = DependencyProperty.Register(nameof(Logo),
            typeof(BitmapSource), typeof(VagSoftwareSelectionDialog));

        public BitmapSource Logo
        {
            get => (BitmapSource)GetValue(LogoProperty);
            set => SetValue(LogoProperty, value);
        }

        private ATVagId _currentVersion;

        public int CurrentVersion { get; private set; }

        public ObservableCollection<ATVagId> VagIds
        {
            get => (ObservableCollection<ATVagId>)GetValue(VagIdsProperty);
            private set => SetValue(VagIdsProperty, value);
        }

        /// <exception cref="Exception"></exception>
        public VagSoftwareSelectionDialog(List<ATVagId> vagIds, ATVagId curVagId, ATBrand currentBrand)
        {
            // Checked first, so a missing brand throws before anything is built.
            if (currentBrand is null)
            {
                Logger.Error("No current brand");
                throw new Exception("No current brand");
            }

            CurrentVersion = curVagId.Version;

            VagIds = new ObservableCollection<ATVagId>(vagIds);
            // Contains relies on ATVagId equality; when the current version is not among the given
            // ones it is still shown, but disabled.
            if (!VagIds.Contains(curVagId))
            {
                curVagId.Enabled = false;
                VagIds.Add(curVagId);
            }

            Logo = currentBrand.Logo;

            // Set before InitializeComponent so the XAML bindings to VagIds and Logo resolve
            // against this window.
            DataContext = this;
            InitializeComponent();

            LbxAvailableVersions.Items.SortDescriptions.Clear();
            LbxAvailableVersions.Items.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Descending));
            // Finds the list entry that compares equal to the current version and keeps it for the
            // scroll button. When the current version is disabled, that entry is labelled as not
            // available on the server.
            for (var i = 0; i < LbxAvailableVersions.Items.Count; i++)
            {
                var vagId = LbxAvailableVersions.Items.GetItemAt(i) as ATVagId;
                if (vagId.CompareTo(curVagId) == 0)
                {
                    _currentVersion = vagId;
                    if (!curVagId.Enabled)
                    {
                        vagId.Comment = Properties.Resources.NotAvailableOnServer;
                    }
                }
            }
        }

        /// <inheritdoc />
        public override bool NeedUserConfirmationBeforeWrite => true;

        /// <inheritdoc />
        public override object GetSelectedValue() => ((ATVagId)LbxAvailableVersions.SelectedItem)?.ToString();

        /// <summary>
        /// Обработчик выбора прошивки
        /// </summary>
        private void LbxAvailableVersions_OnSelected(object sender, SelectionChangedEventArgs args)
        {
            // Any selection change, not only a click, accepts the dialog.
            DialogResult = true;
            Close();
        }

        private void BtnGotoCurrentVersion_OnClick(object sender, RoutedEventArgs args)
        {
            // _currentVersion stays null when no entry matched in the constructor; in that case
            // only an error is logged.
            if (_currentVersion != null)
            {
                ItemsControlExtensions.ScrollIntoView(LbxAvailableVersions, _currentVersion);
            }
            else
            {
                Logger.Error($"Undefined {nameof(_currentVersion)}");
            }
        }
    }
}
