/*
 * Builds a protocol-bound action whose label, logo, availability and visibility are worked out
 * once from the protocol's method and the operation name. The constructor checks the protocol and
 * then calls Init. Afterwards only EstimatedDuration changes, and it raises a change notification.
 */
using Britetec.Models;
using System;
using System.Windows;
using System.Windows.Media;

namespace Britetec.Tools
{
    public sealed class ATProtocolAction : ATAction
    {
        private string operation;

        private string description;

        private string disclaimer;

        private ATProtocol currentProtocol;

        private ImageSource customLogo;

        private string estimatedDuration;

        public ATProtocolAction(string name, string picturePath, string resourceLogo, 
            ATOperation operation, ATProtocol protocol) 
            : base(picturePath, resourceLogo, false)
        {
            // The null check must come before Init, which dereferences protocol.Method.
            CurrentProtocol = protocol ?? throw new ArgumentNullException(global::f.pe(844317511));
            // A null operation gives a null image name, so Init falls back to the main window's
            // custom logo.
            Init(name, protocol.Method, operation?.ImageName);
        }

        #region Properties
        public string Operation
        {
            get { return operation; }
            private set { operation = value; }
        }

        public string Description
        {
            get { return description; }
            private set { description = value; }
        }

        public string Disclaimer
        {
            get { return disclaimer; }
            private set { disclaimer = value; }
        }

        public ATProtocol CurrentProtocol
        {
            get { return currentProtocol; }
            private set { currentProtocol = value; }
        }

        public ImageSource CustomLogo
        {
            get { return customLogo; }
            private set { customLogo = value; }
        }
        #endregion

        public string EstimatedDuration
        {
            get { return estimatedDuration; }
            set { estimatedDuration = value; NotifyPropertyChanged(global::f.pe(844317512));}
        }

        private void Init(string name, ATMethod method, string imageName)
        {
            Operation = name;
            string text = method.GetOperationName(name);
            // When the method returns no name, the text from the base class stays.
            if (text != null) Text = text;

            if (imageName == null)
            {
                CustomLogo = (Application.Current.MainWindow as MainWindow).CustomLogo;
            }
            else if (name.Contains(global::f.pe(844315914)))
            {
                // A non-null image name is applied only when the name contains this marker;
                // otherwise no image is set.
                SetImage(Application.Current.TryFindResource(imageName) as DrawingImage, Brushes.Black);
            }

            Description = global::f.pe(844317600);

            IsAvailable = method.IsOperationAllowed(name);

            // IsAvailable is set first because this reads it. The two named operations are shown
            // only when available; every other name is always visible.
            MustBeVisible = (!name.Equals(global::f.pe(844286548)) && !name.Equals(global::f.pe(844286788))) || IsAvailable;
        }


    }
}
