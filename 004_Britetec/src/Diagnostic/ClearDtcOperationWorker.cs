using System;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using Britetec.Controllers;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Views;

namespace Britetec.Diagnostic
{
    /// <summary>A worker for clearing Diagnostic trouble codes.</summary>
    internal sealed class ClearDtcOperationWorker : AbstractEcuOperationWorker
    {
        /// <summary>The PE scripts for clearing DTCs in the Ecu.</summary>
        private readonly ATEcuScriptList script;

        // ----------------------------------------------------- Constructors ----------------------------------------------------

        /// <summary>Initializes a new instance of the <see cref="ClearDtcOperationWorker"/> class.</summary>
        /// <param name="proxy">A <see cref="MwProxy"/> to interface with the Middleware.</param>
        /// <param name="dispatcher">A <see cref="Dispatcher"/> of the UI Thread to show <see cref="MessageBox"/>.</param>
        /// <param name="atProtocol">The <see cref="ATProtocol"/> of the currently connected EcuSeries.</param>
        /// <param name="script">The script to clear the DTCs in the Ecu.</param>
        public ClearDtcOperationWorker(MwProxy proxy, Dispatcher dispatcher, ATProtocol atProtocol, ATEcuScriptList script)
                : base(proxy, dispatcher, Properties.Resources.OperationClearingEcuDtcs, atProtocol)
        {
            // The list is kept as given, with no null check; it is only used when the worker runs,
            // so a bad list fails there rather than here.
            this.script = script;
        }

        // ------------------------------------------------- IDisposable Methods -------------------------------------------------

        // None

        // ------------------------------------------------ AbstractWorker Methods -----------------------------------------------

        // None

        // ------------------------------------------------- BackgroundWorker Methods --------------------------------------------

        /// <summary>Performs the script with each command send to the Ecu.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        /// <exception cref="Exception">When something goes wrong releated to the communication.</exception>
        protected override void DoWork_Subclass(object sender, DoWorkEventArgs e)
        {
            // Runs on the background worker's thread, not the UI thread, so any message box must
            // go through the dispatcher passed to the base. Exceptions from the middleware are not
            // caught here and leave this method to its caller in the base class.
            MiddleWareProxy.Interface.ExecuteScriptList(script, this, UserFeedback, Protocol, Operation);
        }

        // ------------------------------------------------ New Public Methods ---------------------------------------------------

        // None

        // ------------------------------------------------ New Protected Methods ------------------------------------------------

        /// <summary>Disposes of this class's managed and unmanaged resources, if Ecu comms are to be closed.</summary>
        /// <param name="disposing">Whether called explicitly, or by <see cref="Object.Finalize"/> (garbage collector).</param>
        protected override string Dispose(bool disposing)
        {
            // Nothing is released: disposing is ignored, the script list is left alone and the
            // result is always an empty string.
            return string.Empty;
        }

        // ----------------------------------------------- Private & Protected Fields ---------------------------------------------

        /// <summary>Encapsulates a method that shows a message box through a dispatcher and returns its result.</summary>
        /// <param name="dispatcher">x.</param>
        /// <param name="lines">x.</param>
        /// <param name="buttons">x.</param>
        /// <returns>x.</returns>
        private delegate MessageBoxResult MessageBoxDelegate(Dispatcher dispatcher, string lines, MessageBoxButton buttons);

        // ----------------------------------------------- Private & Protected Methods --------------------------------------------

        // None
    }
}
