using System;
using System.Collections.Generic;
using System.Linq;

namespace Britetec.Diagnostic
{
    /// <summary>An Britetec representation of a <see cref="Gui.V1.DTCScan"/> protobuf.</summary>
    public sealed class DTCScan
    {
        /// <summary>x.</summary>
        public string Id;

        /// <summary>x.</summary>
        public string Brand;

        /// <summary>x.</summary>
        public List<DTCModule> Modules;

        /// <summary>Initializes a new instance of the <see cref="DTCScan"/> class.</summary>
        /// <param name="scan">x.</param>
        public DTCScan(Gui.V1.DTCScan scan)
        {
            Id = scan.Id;
            Brand = scan.Brand;
            Modules = scan.Modules.Select(module => new DTCModule(module)).ToList();
        }

        /// <summary>x.</summary>
        /// <returns>x.</returns>
        public List<string> GetIds()
        {
            // One id per DTC, module by module, as Brand-Index-Code: Brand "B", Index "2", Code
            // "101" gives "B-2-101". A code repeated in one module gives a repeated id.
            return Modules.SelectMany(module => module.Dtcs.Select(dtc => Brand + "-" + module.Index + "-" + dtc.Code)).ToList();
        }

        /// <summary>x.</summary>
        /// <param name="dtc">x.</param>
        /// <returns>x.</returns>
        public string GetKey(DTC dtc)
        {
            // DTC does not override Equals, so only an instance held by this scan matches; any
            // other DTC gives an empty string.
            DTCModule module = Modules.FirstOrDefault(m => m.Dtcs.Contains(dtc));
            return module != null ? Brand + "-" + module.Index + "-" + dtc.Code : string.Empty;
        }
    }
}
