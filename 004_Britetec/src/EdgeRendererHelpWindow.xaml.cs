/*
 * Supplies the help variant of an edge-renderer window: a title from resources, a header joining
 * that title with the selected protocol's full string, and a help URL requested from the server
 * manager for the device, protocol, culture, base URI and dark-mode setting.
 */
using System;
using Britetec.Controllers;
using Britetec.Models;
using System.Threading.Tasks;
using System.Globalization;

namespace Britetec
{
    public sealed class EdgeRendererHelpWindow : AbstractEdgeRendererWindow
    {
        public EdgeRendererHelpWindow(System.Windows.Window owner, MwProxy proxy, ATProtocol protocol, string id, bool darkMode) : base(owner, proxy, protocol, id, darkMode)
        {
        }

        public override string GetWindowTitle()
        {
            return Britetec.Properties.Resources.HelpFor;
        }

        public override string GetHeaderText()
        {
            return String.Format(am.st(-495351939), Britetec.Properties.Resources.HelpFor, SelectedProtocol.ToFullString());
        }

        public override Task<string> GetUrl()
        {
            // Falls back to the current thread's culture when no process-wide default culture has
            // been set, so the URL request always receives a culture.
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;

            var urlTask = MiddlewareProxy.ServerMgr.GetHelpUrl(
                    MiddlewareProxy.DeviceId,
                    SelectedProtocol,
                    culture,
                    true,
                    BaseUri,
                    IsDarkMode);

            // Blocks the calling thread for 300 ms after the request has started; the returned
            // task may still be running afterwards.
            Task.Delay(300).Wait();
            return urlTask;
        }
    }
}
