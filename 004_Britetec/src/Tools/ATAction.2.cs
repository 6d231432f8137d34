/*
 * Models a menu-style action with a label, an optional icon and availability and visibility flags.
 * The icon is either a Material Design PackIconKind or a DrawingImage. Code that responds to
 * activation registers through AddHandler, and InvokeClassTask calls each registered handler with
 * the action as sender. Activation handlers and PropertyChanged subscribers live in delegate
 * fields updated by lock-free compare-and-swap loops, so concurrent registrations do not overwrite
 * each other. The flag setters raise PropertyChanged with their own event names rather than the
 * property names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Britetec.Controllers;
using MaterialDesignThemes.Wpf;
using System.Windows;

namespace Britetec.Tools
{
    /// <summary>
    /// Represents something that can be invoked or activated
    /// </summary> 
    public class ATAction : INotifyPropertyChanged
    {
        private string textNotErased;
        private string text;

        /// <summary>
        /// No icon is set here: HasAnIcon stays false, DImage stays null and reading Icon throws.
        /// </summary>
        public ATAction(string text, string textInvariantCulture, bool isAvailable = true)
        { 
            this.text = text;
            this.textNotErased = textInvariantCulture;
            this.IsAvailable = isAvailable;
        }
        public ATAction(string text, string textInvariantCulture, PackIconKind icon, Brush brushIcon, bool isAvailable = true)
        {
            this.text = text;
            this.textNotErased = textInvariantCulture;
            this.Set(icon, brushIcon);
            this.IsAvailable = isAvailable;
        }
        public ATAction(string text, string textInvariantCulture, DrawingImage drawingImage, Brush brushIcon, bool isAvailable = true)
        {
            this.text = text;
            this.textNotErased = textInvariantCulture;
            if(drawingImage == null) // obtains a default key
                drawingImage = Application.Current.TryFindResource("blank_image") as DrawingImage;
            // If the blank_image resource cannot be found, drawingImage is still null here, and
            // Set throws ArgumentException because null matches neither of its branches.
            this.Set(drawingImage, brushIcon);
            this.IsAvailable = isAvailable;
        }


        public delegate void ActionPerformHandler(ATAction sender);


        /// <summary>
        /// attaches StrongEvent in Class ATAction
        /// </summary>
        /// <param name="handlerInstance"></param>
        public void AddHandler(ActionPerformHandler handlerInstance)
        {
            // binds an event
            ActionPerformHandler handler = _eventActivateInstances;
            // Delegates are immutable, so Combine builds a new multicast delegate. CompareExchange
            // stores it only if the field still holds assumedValue; otherwise it returns the newer
            // value and the loop retries against it. For example, if another thread adds a handler
            // between the read and the swap, the swap fails and this handler is combined with that
            // newer list instead of replacing it.
            ActionPerformHandler assumedValue;

            do
            {
                assumedValue = handler;
                ActionPerformHandler newValue = (ActionPerformHandler)Delegate.Combine(assumedValue, handlerInstance);
                handler = System.Threading.Interlocked.CompareExchange(ref _eventActivateInstances, newValue, assumedValue);
            }
            while (handler != assumedValue);     
        }
        /// <summary>
        /// decouples StrongEvent in Class ATAction
        /// </summary>
        /// <param name="handlerInstance"></param>
        public void RemoveHandler(ActionPerformHandler handlerInstance)
        {
            // Unbinds an event
            ActionPerformHandler handler = _eventActivateInstances;

            // Same retry scheme as AddHandler. Delegate.Remove leaves the list unchanged when the
            // handler is not in it, and removing the last handler leaves the field null.
            ActionPerformHandler assumedValue;

            do
            {
                assumedValue = handler;
                ActionPerformHandler newValue = (ActionPerformHandler)Delegate.Remove(assumedValue, handlerInstance);
                handler = System.Threading.Interlocked.CompareExchange(ref _eventActivateInstances, newValue, assumedValue);
            }
            while (handler != assumedValue);        
        }

        /// <summary>
        /// Null while no handler is attached; InvokeClassTask then does nothing.
        /// </summary>
        ActionPerformHandler _eventActivateInstances;
        PropertyChangedEventHandler PropertyChangedEventHandlerInstances;
        public event PropertyChangedEventHandler PropertyChanged
        {
            // These accessors use the same compare-and-swap loop as AddHandler and RemoveHandler,
            // keeping subscribers in PropertyChangedEventHandlerInstances.
            add
            {
                PropertyChangedEventHandler _handler = PropertyChangedEventHandlerInstances;
                PropertyChangedEventHandler _assumedValue;

                do
                {
                    _assumedValue = _handler;
                    PropertyChangedEventHandler _newValue = (PropertyChangedEventHandler)Delegate.Combine(_assumedValue, value);
                    _handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedEventHandlerInstances, _newValue, _assumedValue);
                }
                while (_handler != _assumedValue);
            }
            remove
            {
                PropertyChangedEventHandler _handler = PropertyChangedEventHandlerInstances;
                PropertyChangedEventHandler _assumedValue;

                do
                {
                    _assumedValue = _handler;
                    PropertyChangedEventHandler _newValue = (PropertyChangedEventHandler)Delegate.Remove(_assumedValue, value);
                    _handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedEventHandlerInstances, _newValue, _assumedValue);
                }
                while (_handler != _assumedValue);
                
            }
        }

        /// <summary>
        /// Returns a string with text.ToUpper(System.Globalization.CultureInfo.InvariantCulture)
        /// </summary>
        public string Text
        {
            get
            {
                // Null, empty or whitespace-only text yields an empty string. Otherwise the text
                // is upper-cased with invariant rules, so "Save file" becomes "SAVE FILE" whatever
                // the user's culture.
                if (string.IsNullOrWhiteSpace(text))
                    return string.Empty;

                return text.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            }
            protected set { text = value; }
        }
        /// <summary>
        /// Returns a string with text.ToUpper(System.Globalization.CultureInfo.InvariantCulture)
        /// </summary>
        public string TextInvariantCulture
        {
            get
            {
                // Same rule, applied to the invariant-culture label passed to the constructor.
                if (string.IsNullOrWhiteSpace(textNotErased))
                    return string.Empty;

                return textNotErased.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            }
            protected set { textNotErased = value; }
        }
        private PackIconKind icon;
        /// <summary>
        /// Becomes true once a PackIconKind is assigned through Set, and is never reset afterwards.
        /// </summary>
        private bool iconChecked = false;
        /// <summary>
        /// Returns a PackIconKind
        /// </summary>
        public PackIconKind Icon
        {
            get
            {
                // Reading Icon before any PackIconKind has been set throws. After a later Set with
                // a DrawingImage, this still returns the earlier kind, so HasAnIcon tells which of
                // the two is current.
                if (!iconChecked)
                   throw new Exception("Icon exception");
                return icon;
            }
            private set
            {
                iconChecked = true;
                this.icon = value;
            }
        }

        private Brush brushColor;
        /// <summary>
        /// Returns a Brush which contains the ColorIcon
        /// </summary>
        public Brush BrushColor { get { return brushColor; } private set { this.brushColor = value; } }

        private DrawingImage dImage;
        /// <summary>
        /// Returns a DrawingImage
        /// </summary>
        public DrawingImage DImage { get { return dImage; } private set { dImage = value; } }

        private bool hasAnIcon;
        /// <summary>
        /// True when contains a PackIconKind
        /// </summary>
        public bool HasAnIcon { get { return hasAnIcon; } private set { this.hasAnIcon = value; } }

        /// <summary>
        /// Setting IsAvailable raises PropertyChanged named "HasChangedAvailableValue", not
        /// "IsAvailable", even when the value does not change. Setting it in the constructors
        /// notifies no one, because nothing has subscribed yet.
        /// </summary>
        private bool isAvailable;
        /// <summary>
        /// Whether the ATAction is available
        /// </summary>
        public bool IsAvailable { get { return isAvailable; } set { this.isAvailable = value; InvokeClassPropertyChanged("HasChangedAvailableValue"); } }


        private bool mustBeVisible;
        public bool MustBeVisible
        {
            get { return mustBeVisible; }
            // Only subclasses can change visibility; each assignment raises PropertyChanged named
            // "HasChangedMustBeVisibleValue".
            protected set
            {
                mustBeVisible = value;

                InvokeClassPropertyChanged("HasChangedMustBeVisibleValue");
            }
        }


        /// <summary>
        /// Invokes any methods which are attached to PropertyChanged event within Class ATAction
        /// </summary>
        /// <param name="propertyName"></param>
        protected void InvokeClassPropertyChanged(string propertyName)
        {
            // The null-conditional call reads the field once, so a handler removed on another
            // thread cannot make it null between the check and the call.
            PropertyChangedEventHandlerInstances?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Invokes any methods which are attached to _eventActivateInstances (Class ATAction)
        /// </summary>
        public void InvokeClassTask()
        {
            // Runs each handler added through AddHandler, in the order they were added, passing
            // this action as sender.
            _eventActivateInstances?.Invoke(this);
        }

        public void Set(object icon, Brush brushIcon)
        {

            // The icon parameter is typed object so one method accepts either kind; a PackIconKind
            // arrives boxed and is unboxed below. A null brush falls back to black.
            if (icon is DrawingImage)
            {
                this.DImage = (DrawingImage)icon;
                if (brushIcon == null)
                    this.BrushColor = Brushes.Black;
                else
                    this.BrushColor = brushIcon;

                this.HasAnIcon = false;
            }
            else if (icon is PackIconKind)
            {
                this.Icon = (PackIconKind)icon;
                if (brushIcon == null)
                    this.BrushColor = Brushes.Black;
                else
                    this.BrushColor = brushIcon;

                // Clearing DImage keeps a PackIconKind action from also carrying an earlier
                // drawing.
                this.DImage = null;
                this.HasAnIcon = true;
            }
            else
                throw new ArgumentException("ObjectError");
        }
    }
}
