/*
 * A WPF user control that shows a text label, keeps an optional protocol object for its owner, and
 * passes clicks on to handlers registered through its own add and remove methods. The handler list
 * is a single delegate field that is updated with compare-and-swap loops and read when a click is
 * handled. The first time the control loads, it plays an opacity animation on itself.
 */
using Britetec.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for DynamicColorButton.xaml
    /// </summary>
    public sealed partial class DynamicColorButton : UserControl
    {
        //Declares a custom event.
        private RoutedEventHandler customEvent;
        /// <summary>
        /// Set only by the three-argument constructor; the other constructors leave it null.
        /// </summary>
        public ATProtocol ATProtocolProperty;

   
        //The only contents visible to the user is the
        //Text display location.
        public String Text
        {
            get { return buttonText.Text; }
            // The setter is private, so the label can only be set by a constructor.
            private set { buttonText.Text = value; }
        }
        /// <summary>
        /// Loaded can fire again when the control is put back into the visual tree, so this flag
        /// makes the animation play only on the first load.
        /// </summary>
        private Boolean isLoaded = false;

        public DynamicColorButton()
        {
            InitializeComponent();
            Text = String.Empty;
            ATProtocolProperty = null;
            isLoaded = false;
            this.Loaded += button_UIComponent_Loaded;
        }

        public DynamicColorButton(string _text)
        {
            InitializeComponent();
            Text = _text;
            isLoaded = false;
            this.Loaded += button_UIComponent_Loaded;
        }

        public DynamicColorButton(string _text, ATProtocol _protocol)
        {
            InitializeComponent();
            Text = _text;
            ATProtocolProperty = _protocol;
            isLoaded = false;
            this.Loaded += button_UIComponent_Loaded;
        }

        //Adds the AddHandler and RemoveHandler methods.
        public void AddHandler(RoutedEventHandler _handler)
        {
            // Lock-free add: combine the handler with the delegate that was read, and store the
            // result only if the field still holds that delegate; if another thread changed it,
            // retry with the newer value.
            RoutedEventHandler handler = customEvent;
            RoutedEventHandler _prevHandler;
            do
            {
                _prevHandler = handler;
                RoutedEventHandler newHandler = (RoutedEventHandler)Delegate.Combine(_prevHandler, _handler);
                handler = Interlocked.CompareExchange(ref customEvent, newHandler, _prevHandler);
            }
            while (handler != _prevHandler);
        }
        public void RemoveHandler(RoutedEventHandler _handler)
        {
            // Same retry loop; removing the last handler leaves the field null, so clicks then
            // raise nothing.
            RoutedEventHandler handler = customEvent;
            RoutedEventHandler _prevHandler;
            do
            {
                _prevHandler = handler;
                RoutedEventHandler newHandler = (RoutedEventHandler)Delegate.Remove(_prevHandler, _handler);
                handler = Interlocked.CompareExchange(ref customEvent, newHandler, _prevHandler);
            }
            while (handler != _prevHandler);
        }



        void button_UIComponent_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
            {
                Storyboard loading_storyboard = new Storyboard();

                DoubleAnimation doub_first_button_focus = new DoubleAnimation();
                doub_first_button_focus.From = 0.0;
                doub_first_button_focus.To = 1.0;
                // Timing example: after a 1-second delay, opacity rises from 0 to 1 over 1 second,
                // four times in a row, ending at full opacity about 5 seconds after loading.
                doub_first_button_focus.BeginTime = new TimeSpan(0, 0, 1);
                doub_first_button_focus.Duration = new Duration(TimeSpan.FromSeconds(1));
                doub_first_button_focus.RepeatBehavior = new RepeatBehavior(4);
                loading_storyboard.Children.Add(doub_first_button_focus);
                // With no target set on the animation, Begin(this) applies it to this control's
                // own Opacity.
                Storyboard.SetTargetProperty(doub_first_button_focus, new PropertyPath(UserControl.OpacityProperty));
                loading_storyboard.Begin(this);

                isLoaded = true;
            }
        }

        void button_UIComponent_Click(object sender, RoutedEventArgs e)
        {
            // Handlers receive this control as the sender and the original click arguments.
            if (customEvent != null)
            {
                customEvent(this, e);
            }
        }
    }
}
