using Britetec.Models;
using System;
using System.Windows;
using System.Windows.Media;

namespace Britetec.Tools
{
    /// <summary>
    /// Represents an <see cref="ATAction"/> for an ATT protocol.
    /// </summary>
    public sealed class ATProtocolAction : ATAction
    {

        private string operation;
        private string description;
        private string disclaimer;
        private ATProtocol currentProtocol;
        private ImageSource customLogo;

        /// <summary>
        /// Initializes a new instance of the <see cref="ATProtocolAction"/> class with the specified
        /// ATT protocol's operation title, action text, image name, ATT operation and basic ATT protocol.
        /// </summary>
        public ATProtocolAction(string operation, string actionText, string imageName, ATOperation attOperation, ATProtocol attProtocol) : base(actionText, imageName, false)
        {
            // The protocol is checked before Create runs, because Create reads attProtocol.Method
            // without a null check.
            CurrentProtocol = attProtocol ?? throw new ArgumentNullException("AttProtocol must not be null.");

            // A null attOperation yields a null image name, which makes Create fall back to the
            // main window's custom logo.
            Create(operation, attProtocol.Method, attOperation?.ImageName);
        }

        /// <summary>
        /// Gets the current operation of the current protocol.
        /// </summary>
        public string Operation { get => operation; private set => operation = value; }

        /// <summary>
        /// Gets the current operation's description of the current protocol.
        /// </summary>
        public string Description { get => description; private set => description = value; }

        /// <summary>
        /// Gets the current operation's disclaimer of the current protocol.
        /// </summary>
        public string Disclaimer { get => disclaimer; private set => disclaimer = value; }

        /// <summary>
        /// Gets the Current ATT protocol.
        /// </summary>
        public ATProtocol CurrentProtocol { get => currentProtocol; private set => currentProtocol = value; }

        /// <summary>
        /// Gets the Logo for the <see cref="ATAction"/> object.
        /// </summary>
        public new ImageSource CustomLogo { get => customLogo; private set => customLogo = value; }

        /// <summary>
        /// The time the operation takes, as the server measured it; null while unknown.
        /// </summary>
        public string EstimatedDuration { get; set; }

        /// <summary>
        /// Sets up the ATT protocol action for the specified operation.
        /// </summary>
        /// <param name="operation">Operation name.</param>
        /// <param name="method">ATT method for validation purposes.</param>
        /// <param name="logo">ATT operation image resource name.</param>
        private void Create(string operation, ATMethod method, string logo)
        {
            Operation = operation;

            // When the method has no display name for the operation, the action text from the
            // constructor stays in place.
            var op = method.GetOperationName(operation);
            if (op != null)
            {
                Text = op;
            }

            if (logo == null)
            {
                // Requires the main window to be a MainWindow; otherwise the cast gives null and
                // the next member access throws.
                CustomLogo = (Application.Current.MainWindow as MainWindow).CustomLogo;
            }
            else if (operation.Contains("Start"))
            {
                // Only operations whose name contains "Start" look up the named resource; with any
                // other name a given logo is ignored.
                var icon = Application.Current.TryFindResource(logo) as DrawingImage;
                SetIconOrImage(icon, Brushes.Black);
            }

            Description = string.Empty;

            IsAvailable = method.IsOperationAllowed(operation);

            // Operations other than "Start" and "Test" always stay visible; "Start" and "Test" are
            // shown only when the method allows them, because || binds looser than the && pair.
            MustBeVisible = !operation.Equals("Start") && !operation.Equals("Test") || IsAvailable;
        }
    }
}
