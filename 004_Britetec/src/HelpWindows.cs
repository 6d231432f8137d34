/*
 * Builds and configures help windows for a selected protocol. HelpWindowFactory picks one of four
 * window classes from two flags: one flag chooses the Edge or IE renderer base, the other chooses
 * the OBD/ECU location window or general help. The two location windows hold the same logic. Each
 * caps its fullscreen size and derives its title, help text and help URL from whether the
 * protocol's method is OBD. Every window resolves its URL through MiddlewareProxy.ServerMgr, using
 * the default thread culture when one is set and otherwise the current culture.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Controllers;

namespace Britetec
{
    internal sealed class EcuObdLocationEdgeRendererWindow : AbstractEdgeRendererWindow
    {
        private static readonly int MaxWidth = 804;
        private static readonly int MaxHeight = 536;

        public EcuObdLocationEdgeRendererWindow(Window w, MwProxy mgr, ATProtocol p, string id, bool dm) : base(w, mgr, p, id, dm)
        {
            // Writes the fixed 804 by 536 cap into the fullscreen size properties inherited from
            // the base window.
            MaxWidthForFullscreen = MaxWidth;
            MaxHeightForFullscreen = MaxHeight;
        }

        /// <summary>
        /// Evaluated anew on each access, so the title, the text and the URL type always agree on
        /// OBD versus ECU.
        /// </summary>
        private bool IsObd => SelectedProtocol.Method.IsObd;

        public string GetLocationTitle() => IsObd ? Properties.Resources.ObdLocation : Properties.Resources.EcuLocation;

        /// <summary>
        /// string.Format renders SelectedProtocol through ToString, giving the localized
        /// location-for prefix, a space, then the protocol.
        /// </summary>
        public override string GetHelpText() => IsObd ? string.Format("{0} {1}", Properties.Resources.ObdLocationFor, SelectedProtocol) : string.Format("{0} {1}", Properties.Resources.EcuLocationFor, SelectedProtocol);

        /// <summary>
        /// Runs the whole lookup inside Task.Run, so the culture choice and the server-manager call
        /// execute on the thread pool rather than on the caller's thread.
        /// </summary>
        public override Task<string> GetHelpUriAsync() => Task.Run(() =>
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
            var type = IsObd ? ServerManager.EcuObdLocationType.Obd : ServerManager.EcuObdLocationType.Ecu;
            return MiddlewareProxy.ServerMgr.GetEcuObdLocationUrl(type, SelectedProtocol, culture, IsDarkMode);
        });
    }

    internal sealed class EcuObdLocationIERendererWindow : AbstractIERendererWindow
    {
        private static readonly int MaxWidth = 804;
        private static readonly int MaxHeight = 536;

        public EcuObdLocationIERendererWindow(Window w, MwProxy mgr, ATProtocol p, string id, bool dm) : base(w, mgr, p, id, dm)
        {
            MaxWidthForFullscreen = MaxWidth;
            MaxHeightForFullscreen = MaxHeight;
        }

        /// <summary>
        /// Apart from the IE renderer base class, this window repeats the Edge location window's
        /// sizing, text and URL logic.
        /// </summary>
        private bool IsObd => SelectedProtocol.Method.IsObd;

        public string GetLocationTitle() => IsObd ? Properties.Resources.ObdLocation : Properties.Resources.EcuLocation;

        public override string GetHelpText() => IsObd ? string.Format("{0} {1}", Properties.Resources.ObdLocationFor, SelectedProtocol) : string.Format("{0} {1}", Properties.Resources.EcuLocationFor, SelectedProtocol);

        public override Task<string> GetHelpUriAsync() => Task.Run(() =>
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
            var type = IsObd ? ServerManager.EcuObdLocationType.Obd : ServerManager.EcuObdLocationType.Ecu;
            return MiddlewareProxy.ServerMgr.GetEcuObdLocationUrl(type, SelectedProtocol, culture, IsDarkMode);
        });
    }

    public static class HelpWindowFactory
    {
        /// <summary>
        /// Example: isEdgeRenderers true with isObdOrEcuHelp false yields EdgeRendererHelpWindow,
        /// and false with true yields EcuObdLocationIERendererWindow.
        /// </summary>
        public static HelpWindowInterface Create(Window parentWin, MwProxy mwProxy, ATProtocol selectedProto, bool isObdOrEcuHelp, bool isEdgeRenderers, string baseUri, bool isDarkMode)
        {
            // Only the parent window and the protocol are checked for null here; mwProxy and
            // baseUri reach the constructors as given.
            if (parentWin == null) throw new ArgumentNullException(nameof(parentWin));
            if (selectedProto == null) throw new ArgumentNullException(nameof(selectedProto));

            if (isEdgeRenderers)
            {
                if (isObdOrEcuHelp)
                    return new EcuObdLocationEdgeRendererWindow(parentWin, mwProxy, selectedProto, baseUri, isDarkMode);
                return new EdgeRendererHelpWindow(parentWin, mwProxy, selectedProto, baseUri, isDarkMode);
            }
            else
            {
                if (isObdOrEcuHelp)
                    return new EcuObdLocationIERendererWindow(parentWin, mwProxy, selectedProto, baseUri, isDarkMode);
                return new IERendererHelpWindow(parentWin, mwProxy, selectedProto, baseUri, isDarkMode);
            }
        }
    }

    public sealed class IERendererHelpWindow : AbstractIERendererWindow
    {
        public IERendererHelpWindow(Window w, MwProxy mgr, ATProtocol p, string id, bool dm) : base(w, mgr, p, id, dm)
        {
        }

        public string GetHelpTitle() => Properties.Resources.HelpFor;

        /// <summary>
        /// Uses ToFullString, whereas the location windows format the protocol with its plain
        /// ToString.
        /// </summary>
        public override string GetHelpText() =>
            string.Format("{0} {1}", Properties.Resources.HelpFor, SelectedProtocol.ToFullString());

        /// <summary>
        /// Returns the server manager's task directly, without wrapping it in Task.Run. Unlike the
        /// location URL call, it also passes the device id, BaseUri and a literal false.
        /// </summary>
        public override Task<string> GetHelpUriAsync()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture;
            return MiddlewareProxy.ServerMgr.GetHelpUrl(MiddlewareProxy.DeviceId, SelectedProtocol, culture, false, BaseUri, IsDarkMode);
        }
    }
}
