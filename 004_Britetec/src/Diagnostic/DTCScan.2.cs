using NLog;
using System.Collections.Generic;
using System.Linq;

namespace Britetec.Diagnostic
{
    /// <summary>
    /// Simple model that represents a DTC scan
    /// </summary>
    public sealed class DTCScan
    {
        #region Properties
        /// <summary>
        /// DTC Id
        /// </summary>
        public string Id;

        /// <summary>
        /// DTC Module Brand
        /// </summary>
        public string Brand;

        /// <summary>
        /// DTC Modules
        /// </summary>
        public List<DTCModule> Modules;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Create a new DTC scan from a GRPC model
        /// </summary>
        /// <param name="dtcScan">The DTC scan to use</param>
        public DTCScan(Gui.V1.DTCScan dtcScan)
        {
            Id = dtcScan.Id;
            Brand = dtcScan.Brand;
            Modules = dtcScan.Modules.Select(x => new DTCModule(x)).ToList();
        }

        #endregion Constructors

        #region Methods
        /// <summary>
        /// Returns the list of DTCs of this scan
        /// </summary>
        public List<string> GetAllDTCs()
        {
            // Flattens all modules into "Brand-Index-Code" strings; with Brand "X", module "2" and
            // code "P0101" an entry reads "X-2-P0101". No modules gives an empty list.
            return Modules.SelectMany(x => ConvertToListOfHoneywellCodes(x)).ToList();
        }

        /// <summary>
        /// Returns the identifier of a DTC, prefixed with the brand and module index
        /// </summary>
        public string GetDTCId(DTC dtc)
        {
            // Contains compares by reference, since DTC does not override Equals, so only
            // instances held by this scan are found.
            DTCModule module = Modules.FirstOrDefault(x => x.Dtcs.Contains(dtc));
            if (module != null)
            {
                return $"{Brand}-{module.Index}-{dtc.Code}";
            }
            // A DTC not belonging to any module of this scan gets an empty identifier.
            return string.Empty;
        }

        /// <summary>
        /// Convert a DTCModule to a list of Honeywell DTCs
        /// </summary>
        private IEnumerable<string> ConvertToListOfHoneywellCodes(DTCModule module)
        {
            // Must stay the same format as GetDTCId so identifiers from both paths match.
            return module.Dtcs.Select(x => $"{Brand}-{module.Index}-{x.Code}");
        }
        #endregion Methods
    }
}
