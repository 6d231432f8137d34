using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Tools;
using NLog;

namespace Britetec.View.Panel
{
    /// <summary>
    /// Added: the quick search box that MainWindow puts in its tool bar. The first text typed
    /// (also after Ctrl+F, which sets IsQuickSearch and focuses the box) asks MainWindow to keep
    /// the panel it leaves and starts the search; each change of the text is handed to MainWindow,
    /// which shows it in QuickSearchResults. Escape ends the search.
    /// </summary>
    public sealed partial class QuickSearchBar : UserControl
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public delegate void QuickSearchStartedEventHandler();
        public delegate void SavePreviousPanelEventHandler();
        public delegate void QuickSearchTextChangedEventHandler(string query);

        private event QuickSearchStartedEventHandler QuickSearchStarted;
        private event SavePreviousPanelEventHandler SavePreviousPanel;
        private event QuickSearchTextChangedEventHandler QuickSearchTextChanged;

        /// <summary>Whether the results were asked for since the search was last reset.</summary>
        private bool searchStarted;

        public QuickSearchBar()
        {
            InitializeComponent();
        }

        /// <summary>True from Ctrl+F or the first text typed until the search is reset.</summary>
        public bool IsQuickSearch { get; set; }

        /// <summary>The text searched last, trimmed; null before any search.</summary>
        public string LatestQuery { get; set; }

        public void RegisterForQuickSearchStartedEvent(QuickSearchStartedEventHandler handler) => QuickSearchStarted += handler;

        public void RegisterForSavePreviousPanel(SavePreviousPanelEventHandler handler) => SavePreviousPanel += handler;

        public void RegisterForQuickSearchTextChangedEvent(QuickSearchTextChangedEventHandler handler) => QuickSearchTextChanged += handler;

        public void FocusSearchBox()
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        }

        /// <summary>Ends the search and empties the box without starting another one.</summary>
        public void ResetQuickSearch()
        {
            IsQuickSearch = false;
            searchStarted = false;
            LatestQuery = null;
            SearchBox.TextChanged -= SearchBox_TextChanged;
            SearchBox.Text = string.Empty;
            SearchBox.TextChanged += SearchBox_TextChanged;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = SearchBox.Text.Trim();
            if (query == (LatestQuery ?? string.Empty))
            {
                return;
            }
            if (!IsQuickSearch || !searchStarted)
            {
                SavePreviousPanel?.Invoke();
                IsQuickSearch = true;
                searchStarted = true;
                QuickSearchStarted?.Invoke();
            }
            LatestQuery = query;
            QuickSearchTextChanged?.Invoke(query);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ResetQuickSearch();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the brand logo of a vehicle's protocol in the image, fetching it from the server
        /// the first time.
        /// </summary>
        public static async void LoadBrandImage(Image image, Dispatcher dispatcher, MwProxy mwProxy, ATProtocol protocol)
        {
            if (image == null || protocol?.Brand == null)
            {
                return;
            }
            try
            {
                if (protocol.Brand.Logo == null)
                {
                    await ATTools.LoadBrandLogoAsync(dispatcher, mwProxy, protocol.Brand, mwProxy.tokenSource.Token, false, false);
                }
                image.Source = protocol.Brand.Logo;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load the logo of brand {0}", protocol.Brand.Name);
            }
        }
    }
}
