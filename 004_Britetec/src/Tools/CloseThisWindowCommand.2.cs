using System;
using System.Windows;
using System.Windows.Input;

namespace Britetec.Tools
{
    /// <summary>
    /// Diese Klasse schließt ein Window
    /// </summary>
    public sealed class CloseThisWindowCommand : ICommand
    {
        // Event-Handler       
        public event EventHandler CanExecuteChanged;

        // Normalerweise sollte man hier new machen, aber man kann auch nur die Klasse selbst nutzen (Singleton)
        public static readonly ICommand Iiii1Illlll1 = new CloseThisWindowCommand();
        /// <summary>
        /// With the constructor private, Iiii1Illlll1 is the only instance.
        /// </summary>
        private CloseThisWindowCommand() { }

        /// <summary>
        /// Diese Methode prüft ob das Window geschlossen werden kann und liefert true oder false zurück.
        /// </summary>
        /// <param name="parameter">Das Window das geschlossen werden soll</param>
        /// <returns>True oder False</returns>
        public bool CanExecute(object parameter)
        {
            // Only a Window parameter enables the command, so a binding with a null or other
            // parameter stays disabled.
            if(parameter is Window){ return true; }

            return false;
        }

        /// <summary>
        /// Diese Methode schließt das Window
        /// </summary>
        /// <param name="parameter">Das Window das geschlossen werden soll</param>
        public void Execute(object parameter)
        {
            // The check is repeated because Execute can be called directly without CanExecute
            // being consulted first.
            if (CanExecute(parameter))
            {
                Window thisWindow = (Window)parameter;

                thisWindow.Close();
            }

        }

    }
}
