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
    /// <summary>A worker for reading and communicating Diagnostic trouble codes.</summary>
    internal sealed class ReadDtcOperationWorker : AbstractEcuOperationWorker
    {
        /// <summary>The PE scripts for reading DTCs from the Ecu.</summary>
        private readonly ATEcuScriptList script;

        // ----------------------------------------------------- Constructors ----------------------------------------------------

        /// <summary>Initializes a new instance of the <see cref="ReadDtcOperationWorker"/> class.</summary>
        /// <param name="proxy">A <see cref="MwProxy"/> to interface with the Middleware.</param>
        /// <param name="dispatcher">A <see cref="Dispatcher"/> of the UI Thread to show <see cref="MessageBox"/>.</param>
        /// <param name="atProtocol">The <see cref="ATProtocol"/> of the currently connected EcuSeries.</param>
        /// <param name="script">The script to retrieve DTCs from the Ecu.</param>
        public ReadDtcOperationWorker(MwProxy proxy, Dispatcher dispatcher, ATProtocol atProtocol, ATEcuScriptList script)
                : base(proxy, dispatcher, Properties.Resources.FetchingEcuDtcs, atProtocol)
        {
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
            MiddleWareProxy.Interface.ExecuteScriptList(script, this, UserFeedback, Protocol, Operation);
        }

        // ------------------------------------------------ New Public Methods ---------------------------------------------------

        // None

        // ------------------------------------------------ New Protected Methods ------------------------------------------------

        /// <summary>Disposes of this class's managed and unmanaged resources, if Ecu comms are to be closed.</summary>
        /// <param name="disposing">Whether called explicitly, or by <see cref="Object.Finalize"/> (garbage collector).</param>
        protected override string Dispose(bool disposing)
        {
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
