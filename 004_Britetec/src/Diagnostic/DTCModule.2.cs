using System.Collections.Generic;
using System.Linq;

namespace Britetec.Diagnostic
{
    /// <summary>
    /// Simple model that represents a DTC Module
    /// </summary>
    public sealed class DTCModule
    {
        #region Properties

        /// <summary>
        /// Index of the DTC Module
        /// </summary>
        public string Index;

        /// <summary>
        /// DTCs of the module
        /// </summary>
        public List<DTC> Dtcs;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Create a new DTC Module from a GRPC model
        /// </summary>
        /// <param name="dtcModule">The DTC Module to use</param>
        public DTCModule(Gui.V1.DTCModule dtcModule)
        {
            // Wraps every gRPC DTC of the module, so the list keeps the order and duplicates it
            // was received with.
            Index = dtcModule.Index;
            Dtcs = dtcModule.Dtcs.Select(x => new DTC(x)).ToList();
        }

        #endregion Constructors
    }
}
