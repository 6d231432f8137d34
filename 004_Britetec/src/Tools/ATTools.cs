using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Britetec.Tools
{
    /// <summary>
    /// Added: the program's small UI helpers, which its files call under many names. One name per
    /// family; a caller brought into the build is pointed at it:
    /// - run an action on a dispatcher's thread and wait for it: InvokeOnDispatcher (for
    ///   ATInvoke, DispatcherInvoke, SendToMainThread, runInUiThread, ExecuteOnGuiThread,
    ///   ExecuteInUiContext, ATDispatcherInvoke, InvokeUI, AddUIThread, SafeExecuteOnDispatcher,
    ///   RunOnUiThread, RunOnUIThread, InvokeOnUi, Invoke and the obfuscated eaw, efk);
    /// - the same without waiting when called from another thread: OnUIThreadAsync;
    /// - a brand's logo from the server: LoadBrandLogoAsync (for UpdateBrandLogoAsync,
    ///   GetBrandLogoAsync, UpdateBrandAsync, LoadBrandImageAsync, SearchForBrand, eaw with a
    ///   brand), written with the server clients;
    /// - a model's miniature from the server: LoadModelMiniatureAsync (for LoadModelMiniaturesAsync,
    ///   GetModelMiniatureAsync, GetJSONPictureAsync, ExportImageFromProtocolStartup), written with
    ///   the server clients;
    /// - can the update server be reached: IsServerReachable (for CanConnectToServer), written
    ///   with the server clients.
    /// The other members that files name (GreenBrushResourceKey, RegistryHeader,
    /// DisableSelectionImages, LoadImageFromResource, DisplayMsgAndShowLogFilePath) come with their
    /// callers.
    /// </summary>
    public static partial class ATTools
    {
        /// <summary>
        /// Runs the action at once when called on the dispatcher's thread, else on that thread,
        /// returning when it has run (so a value read inside it can be used after). The overload with
        /// the priority (Send, Invoke(Action)'s own) is the one Mono's WindowsBase has too.
        /// </summary>
        public static void InvokeOnDispatcher(Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.Invoke(DispatcherPriority.Send, action);
        }

        /// <summary>
        /// Runs the action at once when called on the dispatcher's thread, else queues it on that
        /// thread without waiting; the task completes when it has run.
        /// </summary>
        public static Task OnUIThreadAsync(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }
    }
}
