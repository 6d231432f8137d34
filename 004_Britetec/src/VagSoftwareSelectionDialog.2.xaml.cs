/*
 * Builds a dialog that lists version entries for a brand, sorted by ID in descending order, and
 * tracks which listed entry matches the current version. The constructor copies the supplied
 * versions into the bound VagIds collection. If the current version is missing, it is disabled and
 * appended. The constructor then sets the brand logo and data context before InitializeComponent.
 * Once the list box exists, it sorts the list box's view and searches it for the entry that
 * compares equal to the current version. If that version is disabled, the entry gets a
 * not-available comment. ShowEcuOverview later scrolls to that entry.
 */
using Britetec.Models;
using Britetec.Tools;
using System;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using Key = System.Windows.Input.Key;
using KF = Britetec.Models.KnownFields;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for VagSoftwareSelectionDialog.xaml
    /// </summary>
    public sealed partial class VagSoftwareSelectionDialog : AbstractSoftwareSelectionDialog
    {
        /// <summary>
        /// One logger is shared by every instance; it records the null-brand failure and a missing
        /// matched entry.
        /// </summary>
        private static Logger mbStaticLogger = NLog.LogManager.GetCurrentClassLogger();
        //-------------------------------------------------------------------------

        public static readonly DependencyProperty VagIdsProperty =
              DependencyProperty.Register(KF.VagIds, typeof(ObservableCollection<ATVagId>),
              typeof(VagSoftwareSelectionDialog));

        /// <summary>
        /// Holds the brand image, copied from the brand in the constructor.
        /// </summary>
        public static readonly DependencyProperty LogoProperty =
              DependencyProperty.Register(KF.Logo, typeof(BitmapSource),
              typeof(VagSoftwareSelectionDialog));


        public BitmapSource Logo
        {
            get { return (BitmapSource)GetValue(LogoProperty); }
            set { SetValue(LogoProperty, value); }
        }

        // ------- Item of the list matching the current version
        private ATVagId msVersion;

        // ------- This is the revision number for selected item 
        private int msCurrentVersion;
        /// <summary>
        /// Set once in the constructor from the current version's Version number.
        /// </summary>
        public int CurrentVersion { get => msCurrentVersion; private set => msCurrentVersion = value; }

        // ------- Items source list of VAG brand versions 
        public ObservableCollection<ATVagId> VagIds
        {
            get { return (ObservableCollection<ATVagId>)GetValue(VagIdsProperty); }
            private set { SetValue(VagIdsProperty, value); }
        }
        public override bool NeedUserConfirmationBeforeWrite => true;
        // -----------------------------------------------------------------------
        /// <summary>
        /// This is the regular constructor of this form
        /// </summary>
        public VagSoftwareSelectionDialog(List<ATVagId> Versions, ATVagId currentVersion, ATBrand brand)
        {
            // The brand is checked before any state is set, so a failure leaves no partial setup.
            if (brand == null)
            {
                mbStaticLogger.Error("VagSoftwareSelectionDialog.VagSoftwareSelectionDialog > brand is null");
                throw (new Exception("VagSoftwareSelectionDialog.VagSoftwareSelectionDialog > current brand is null."));
            }

            CurrentVersion = currentVersion.Version;
            VagIds = new ObservableCollection<ATVagId>(Versions);
            // Contains uses the collection's equality, while the later search uses CompareTo. When
            // the current version is absent, it is disabled and appended so it still appears in
            // the list.
            if (!VagIds.Contains(currentVersion))
            {
                currentVersion.Enabled = false;
                VagIds.Add(currentVersion);
            }
            // Logo and DataContext are assigned before InitializeComponent, so the XAML bindings
            // resolve against populated properties on first load.
            Logo = brand.Logo;
            DataContext = this;
            InitializeComponent();
            // Sorting affects only the list box's view; VagIds keeps insertion order. For example,
            // IDs 3, 7, 5 display as 7, 5, 3, and the indices below follow that sorted order.
            ATVagIdlb.Items.SortDescriptions.Clear();
            ATVagIdlb.Items.SortDescriptions.Add(new SortDescription("ID", ListSortDirection.Descending));
            // If several items compare equal to the current version, msVersion ends up as the last
            // of them in sorted order.
            for (int i = 0; i < ATVagIdlb.Items.Count; i++)
            {
                ATVagId item = ATVagIdlb.Items.GetItemAt(i) as ATVagId;
                if (item.CompareTo(currentVersion) == 0)
                {
                    msVersion = item;
                    if (!currentVersion.Enabled)
                    {
                        // The comment is written on the matched list item itself, which is the
                        // appended object when the current version was added above.
                        item.Comment = Properties.Resources.NotAvailableOnServer;
                    }
                }
            }
        }
        // ------------------------------------------------------------------
        #region overrides
        public override object SelectedItemToString()
        {
            // Returns null when nothing is selected.
            return (ATVagIdlb.SelectedItem as ATVagId)?.ToString();
        }
        private void okButton_Click(object sender, SelectionChangedEventArgs e)
        {
            // The caller of ShowDialog receives true from this handler.
            DialogResult = true;
            Close();
        }
        #endregion
        // ------------------------------------------------------------------
        private void ShowEcuOverview( object sender, RoutedEventArgs e )
        {
            // msVersion stays null only when no sorted item compared equal, and then the dialog
            // logs instead of scrolling.
            if ( msVersion != null )
            {
                ItemsControlExtensions.ScrollToItem(ATVagIdlb, msVersion);
            }
            else
            {
                mbStaticLogger.Error("VagSoftwareSelectionDialog.ShowEcuOverview > msVersion is null");
            }
        }
    }
}
