using System;
using System.Collections.Generic;
using System.Linq;

namespace Britetec.Diagnostic
{
    /// <summary>An Britetec representation of a <see cref="Gui.V1.DTCModule"/> protobuf.</summary>
    public sealed class DTCModule
    {
        /// <summary>Initializes a new instance of the <see cref="DTCModule"/> class.</summary>
        /// <param name="module">The <see cref="Gui.V1.DTCModule"/> that represents a DTC.</param>
        public DTCModule(Gui.V1.DTCModule module)
        {
            Index = module.Index;
            // The list is built once here; each DTC is a new object, so lookups by Contains match
            // these instances, not equal codes.
            Dtcs = module.Dtcs.Select(dtc => new DTC(dtc)).ToList();
        }

        // ------------------------------------------------------- Fields --------------------------------------------------------

        /// <summary>x.</summary>
        public string Index;

        /// <summary>x.</summary>
        public List<DTC> Dtcs;
    }
}
