using System.Collections.Generic;
using Britetec.Diagnostic;
using Britetec.Models;
using Xunit;

namespace Britetec.Tests
{
    public class DiagnosticTests
    {
        private static Gui.V1.DTCModule Module(string index, params string[] codes)
        {
            var module = new Gui.V1.DTCModule { Index = index };
            foreach (string code in codes)
                module.Dtcs.Add(new Gui.V1.DTC { Category = "B", Status = "Pending", Code = code });
            return module;
        }

        [Fact]
        public void ScanKeysEachCodeByBrandAndModuleAndDescriptionFallsBack()
        {
            var message = new Gui.V1.DTCScan { Id = "s1", Brand = "VAG" };
            message.Modules.Add(Module("1", "P0100", "P0101"));
            message.Modules.Add(Module("2", "P0100"));
            var scan = new DTCScan(message);

            Assert.Equal(new[] { "VAG-1-P0100", "VAG-1-P0101", "VAG-2-P0100" }, scan.GetIds());
            Assert.Equal("VAG-2-P0100", scan.GetKey(scan.Modules[1].Dtcs[0]));
            Assert.Equal(string.Empty, scan.GetKey(new DTC("B", "Pending", "P0100")));

            DTC dtc = scan.Modules[0].Dtcs[0];
            dtc.SetDescription(new Translation { Content = new Dictionary<string, string> { { "description", "Air flow" } } });
            Assert.Equal("Air flow", dtc.Description);
            foreach (var missing in new[]
            {
                null,
                new Translation { Error = "not_found", Content = new Dictionary<string, string> { { "description", "x" } } },
                new Translation { Content = new Dictionary<string, string> { { "description", "" } } },
                new Translation()
            })
            {
                dtc.SetDescription(missing);
                Assert.Equal(Britetec.Properties.Resources.NoAvailableDescription, dtc.Description);
            }
        }
    }
}
