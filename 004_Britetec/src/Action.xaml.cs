/*
 * Shows a modal window of action buttons and returns the one the user clicks. Callers add actions
 * with AddAction, AddProtocolAction or AddProtocolActionPass, which put a button in wrapPanel and
 * map it to its action, then call ShowDialog(proxy, owner). A click handler stores the mapped
 * action and closes the window, and ShowDialog returns it. While the window is open, the owner's
 * maskGrid is visible and a Ready(false) event from the proxy closes it.
 */
using System;
using System.Collections.Generic;
using static System.String;
using System.Windows;
using System.Windows.Input;
using Britetec.Controllers;
using Britetec.Tools;
using NLog;

namespace Britetec {
    public sealed partial class ActionDialog : Window {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Registered as a dependency property so it can take part in WPF binding, with the dialog
        /// itself as DataContext.
        /// </summary>
        static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register("ActionText", typeof(string), typeof(ActionDialog));
        public string ActionText { set => SetValue(ActionTextProperty, value); get => (string)GetValue(ActionTextProperty); }
        
        /// <summary>
        /// Collects only the actions behind plain buttons; actions added through the protocol
        /// methods live in buttons2 and are not included.
        /// </summary>
        public List<Britetec.Tools.ATAction> Actions
        {
            get
            {
                var actions = new List<Britetec.Tools.ATAction>();
                foreach (var kvp in buttons){
                    actions.Add(kvp.Value);
                }
                return actions;
            }
        }
 
        readonly Dictionary<ActionDialogButton, Britetec.Tools.ATAction> buttons = new Dictionary<ActionDialogButton, Britetec.Tools.ATAction>();
        readonly Dictionary<ActionDialogEnhancedButton, Britetec.Tools.ATAction> buttons2 = new Dictionary<ActionDialogEnhancedButton, Britetec.Tools.ATAction>();
        readonly Dictionary<ActionDialogCard, Britetec.Tools.ATAction> cards = new Dictionary<ActionDialogCard, Britetec.Tools.ATAction>();

        /// <summary>
        /// The chosen action stays null unless a click handler sets it, so ShowDialog returns null
        /// when the window is closed any other way.
        /// </summary>
        Britetec.Tools.ATAction action;
        MwProxy proxy;
 
        public ActionDialog(){
            DataContext = this;
            InitializeComponent();
        }

        public void AddAction(ATAction action)
        {
            var but = new ActionDialogButton(action);
            but.Click += But_Click;

            wrapPanel.Children.Add(but);
            buttons.Add(but, action);
        }

        public void AddProtocolAction(ATProtocolAction action)
        {
            var but = new ActionDialogEnhancedButton(action);
            but.Click += But_Click2;

            wrapPanel.Children.Add(but);
            buttons2.Add(but, action);
        }

        public void AddProtocolActionPass(ATProtocolAction action)
        {
            var but = new ActionDialogEnhancedButton(action);
            but.Click += But_Click2;

            wrapPanel.Children.Add(but);
            buttons2.Add(but, action);

            // When an action with Operation "132" is added, the first existing button whose action
            // has Operation "131" is removed from both buttons2 and the panel. The break matters
            // because enumerating a dictionary after removing from it throws.
            if (action.Operation.Equals("132"))
            {
                foreach (var button in buttons2.Keys)
                {
                    var act2 = buttons2[button] as ATProtocolAction;
                    if (act2.Operation.Equals("131"))
                    {
                        buttons2.Remove(button);
                        wrapPanel.Children.Remove(button);
                        break;
                    }
                }
            }
        }
 
        public ATAction ShowDialog(MwProxy proxy, Window owner){
            Owner = owner;
            this.proxy = proxy;

            if (this.proxy != null)
            {
                this.proxy.Ready += Proxy_Ready;
            }
            (Owner as MainWindow).maskGrid.Visibility = Visibility.Visible;

            // Blocks until the window closes, by which time a click handler may have set action.
            ShowDialog();
         
            return action;
        }
         
        void But_Click(object sender, RoutedEventArgs e) {
            ActionDialogButton but = sender as ActionDialogButton;
            action = buttons[but];

            logger.Info($"Action [{action.TextInvariantCulture}] initiated.");

            Close();
        }

        void But_Click2(object sender, RoutedEventArgs e)
        {
            ActionDialogEnhancedButton but = sender as ActionDialogEnhancedButton;
            action = buttons2[but];

            logger.Info($"Action [{action.TextInvariantCulture}] initiated.");

            Close();
        }
 
        void Card_Click(object sender, RoutedEventArgs e) {
            ActionDialogCard card = sender as ActionDialogCard;
            action = cards[card];
         
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.proxy != null)
            {
                // Marks the proxy ready again and unsubscribes, so a closed dialog no longer
                // reacts to Ready events.
                this.proxy.IsReady = true;
                this.proxy.Ready -= Proxy_Ready;
            }
            (Owner as MainWindow).maskGrid.Visibility = Visibility.Collapsed;
        }

        private void Proxy_Ready(bool ready)
        {
            if (!ready)
            {
                Close();
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Focuses the first button, so at least one action must be added before the dialog is
            // shown, because Children[0] is read directly.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(wrapPanel.Children[0]), wrapPanel.Children[0] as IInputElement);
            Keyboard.Focus(wrapPanel.Children[0] as IInputElement);
        }
    }
}
