/*
 * Supplies help content for an edge renderer window. The title joins a localized "help for"
 * resource with the selected protocol's full text. The help URL is requested from the server
 * manager for this device, using the current culture, base URI and dark-mode flag.
 */
using Britetec.Controllers;
using Britetec.Models;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;

namespace Britetec
{
	public sealed class EdgeRendererHelpWindow : AbstractEdgeRendererWindow
	{
		public EdgeRendererHelpWindow(Window owner, MwProxy proxy, ATProtocol protocol, string id, bool darkMode) : base(owner, proxy, protocol, id, darkMode) { }

		public string GetShortTitle()
		{
			return Properties.Resources.HelpFor;
		}

		public override string GetHelpText()
		{
			return string.Format(@"{0} - {1}", Properties.Resources.HelpFor, SelectedProtocol.ToFullString());
		}

		public override Task<string> GetHelpUriAsync()
		{
			// Falls back to the current thread's culture when no process-wide default culture has
			// been set.
			CultureInfo ci = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
			Task<string> result = MiddlewareProxy.ServerMgr.GetHelpUrl(MiddlewareProxy.DeviceId, SelectedProtocol, ci, true, BaseUri, IsDarkMode);
			// Blocks the calling thread for about 300 ms before returning the request task.
			Task.Delay(300).Wait();
			return result;
		}
	}
}
