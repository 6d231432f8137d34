using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Britetec.Models;
using Google.Protobuf.Collections;
using Gui.V1;

namespace Britetec.View.Panel
{
    /// <summary>
    /// Added: the quick search results that MainWindow shows while the quick search bar holds a
    /// text. Every engine and ECU of the loaded ECU list whose brand, model, engine and ECU names
    /// hold each word of the text is listed; choosing one preselects it in the ECU selection
    /// (down to its methods) and tells MainWindow, which then shows the ECU selection.
    /// </summary>
    public sealed partial class QuickSearchResults : UserControl, INotifyPropertyChanged
    {
        public delegate void AggregatedProtocolSelectedEventHandler(AggregatedProtocol protocol);

        private event AggregatedProtocolSelectedEventHandler AggregatedProtocolSelected;

        private readonly EcuSelection ecuSelection;
        private List<AggregatedProtocol> searchableProtocols = new List<AggregatedProtocol>();

        public QuickSearchResults(MainWindow mainWindow, EcuSelection ecuSelection)
        {
            this.ecuSelection = ecuSelection;
            DataContext = this;
            InitializeComponent();
            mainWindow.MiddleWareProxy.EcuListUpdated += (fullUpdate, ecuList) => InitializeQuickSearchData(ecuList);
        }

        public ObservableCollection<AggregatedProtocol> Results { get; } = new ObservableCollection<AggregatedProtocol>();

        private string latestQuery;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The text searched last (the results' heading binds it); null once the results are cleared.</summary>
        public string LatestQuery
        {
            get => latestQuery;
            private set
            {
                latestQuery = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LatestQuery)));
            }
        }

        /// <summary>True once a result was chosen for the latest text.</summary>
        public bool QSBResultSelected { get; private set; }

        public void RegisterForAggregatedProtocolSelectedEvent(AggregatedProtocolSelectedEventHandler handler) => AggregatedProtocolSelected += handler;

        /// <summary>The ECU list searched from now on (online from the middleware, offline from the cache).</summary>
        public void InitializeQuickSearchData(ATEcuList ecuList)
        {
            searchableProtocols = ecuList?.AggregatedProtocolsList ?? new List<AggregatedProtocol>();
            Search(LatestQuery);
        }

        public void Search(string query)
        {
            LatestQuery = query;
            QSBResultSelected = false;
            Results.Clear();
            foreach (AggregatedProtocol protocol in FindProtocols(searchableProtocols, query))
            {
                Results.Add(protocol);
            }
        }

        public void ClearResults()
        {
            Results.Clear();
            LatestQuery = null;
            QSBResultSelected = false;
        }

        /// <summary>
        /// The protocols whose brand, model, engine and ECU names together hold every word of the
        /// query, ignoring case; none for an empty query.
        /// </summary>
        internal static List<AggregatedProtocol> FindProtocols(IEnumerable<AggregatedProtocol> protocols, string query)
        {
            var found = new List<AggregatedProtocol>();
            string[] words = (query ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return found;
            }
            foreach (AggregatedProtocol protocol in protocols)
            {
                string names = string.Join(" ", protocol.Brand?.Name, protocol.Model?.Fullname, protocol.Engine?.Fullname,
                                           protocol.Ecu?.ManufacturerName, protocol.Ecu?.Name, protocol.Mcu);
                if (Array.TrueForAll(words, word => names.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    found.Add(protocol);
                }
            }
            return found;
        }

        /// <summary>
        /// The chosen protocol, in the form of a decoded vehicle, so that the ECU selection
        /// preselects it as it does a VIN's vehicle.
        /// </summary>
        internal static DecodedVehicle ToDecodedVehicle(AggregatedProtocol protocol)
        {
            return new DecodedVehicle
            {
                Type = protocol.Brand.VehicleType.ToString(),
                Manufacturer = new DecodedVehicleManufacturer { Name = protocol.Brand.Name ?? string.Empty },
                Model = new DecodedVehicleModel { Name = protocol.Model.Name ?? string.Empty },
                ModelYear = new DecodedVehicleModelYear { Name = protocol.Model.Version ?? string.Empty },
                Engine = new DecodedVehicleEngine { Name = protocol.Engine.Name ?? string.Empty },
                Ecu = new DecodedVehicleEcu { Name = protocol.Ecu.Name ?? string.Empty },
            };
        }

        private void Select(AggregatedProtocol protocol)
        {
            if (protocol == null)
            {
                return;
            }
            QSBResultSelected = true;
            ecuSelection.SelectionUsage = "QuickSearch";
            ecuSelection.LoadDecodedVehicleList(new RepeatedField<DecodedVehicle> { ToDecodedVehicle(protocol) });
            AggregatedProtocolSelected?.Invoke(protocol);
        }

        private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Select(ResultList.SelectedItem as AggregatedProtocol);
        }

        private void ResultList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Select(ResultList.SelectedItem as AggregatedProtocol);
                e.Handled = true;
            }
        }

        /// <summary>The number of protocols found for the latest text (the compatible protocols button asks it).</summary>
        public int ResultCount => Results.Count;
    }
}
