using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Models;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// After an identification the server's files decide the answer. The
    /// answers that need no window (BMW E series, no compatible file, brand not served, bad
    /// identification data) are checked through SoftwareSelectionDialogFactory and the middleware
    /// stand-in.
    /// </summary>
    public class ServerFileTests
    {
        static ServerFileTests() => WpfStandIn.Use();

        private static object Protocol(string brand, string modelVersion, string ecuType) =>
            new ATProtocol(new ATBrand { Name = brand }, new ATModel { Name = "M", Version = modelVersion }, new ATEngine(),
                new ATEcu { Name = "E", Type = ecuType }, new ATMethod { Name = "OBD" }, 1, false, false, null);

        /// <summary>
        /// The factory's answer for an identified ECU. The proxy's constructor needs the running App,
        /// so only its server client is set. (Signatures name no WPF type: the test runner reads them
        /// before the stand-ins are in place.)
        /// </summary>
        private static Task Identified(object protocol, string hardwareId, string extraInfo)
        {
            var proxy = (MwProxy)FormatterServices.GetUninitializedObject(typeof(MwProxy));
            typeof(MwProxy).GetField("mServerMgr", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(proxy, new ServerManager("http://127.0.0.1:5101/", Path.Combine(Path.GetTempPath(), "Britetec.Tests"), "1.0"));
            return new SoftwareSelectionDialogFactory { SelectedProtocol = (ATProtocol)protocol }.CreateDialogAsync(proxy, null, extraInfo, hardwareId);
        }

        [Fact]
        public async Task TheServerFilesGiveTheAnswersThePanelReports()
        {
            await Assert.ThrowsAsync<BmwESeriesNoBack2StockException>(() => Identified(Protocol("BMW", "E90", "ECU"), "8614305", "x"));
            await Assert.ThrowsAsync<BrandNotSupportedException>(() => Identified(Protocol("Yamaha", "R1", "ECU"), "8614305", "x"));
            await Assert.ThrowsAsync<FormatException>(() => Identified(Protocol("Audi", "B9", "ECU"), "03L906018JL", "not a version"));
            await Assert.ThrowsAsync<NoCompatibleFileFoundOnServer>(() => Identified(Protocol("Audi", "B9", "ECU"), "unknown", "03l906018jl_0002"));
            await Assert.ThrowsAsync<NoCompatibleFileFoundOnServer>(() => Identified(Protocol("Renault", "", "ECU"), "unknown", "x"));
            // An F/G ECU needs its three files; the server holds one for this hardware.
            await Assert.ThrowsAsync<NoBMWFGCompatibleFileFoundOnServer>(() => Identified(Protocol("BMW", "F30", "ECU"), "8631987", "x"));
        }
    }
}
