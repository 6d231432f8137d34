/*
 * Modal picker that makes one button for each action added, remembers which action each button
 * stands for, and returns the clicked action from GetSelection once ShowDialog ends. Callers add
 * actions first, then call GetSelection, which shows the owner's blurOverlay until the window
 * closes. If the proxy reports not ready, or the window is closed without a click, GetSelection
 * returns null because no selection was made.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Britetec.Controllers;
using Britetec.Tools;
using NLog;

namespace Britetec
{
    public sealed partial class ActionDialog : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register("ActionText", typeof(string), typeof(ActionDialog));
        /// <summary>
        /// Keyed by button instance; each AddAction makes a new button, so adding the same action
        /// twice gives two buttons and no duplicate-key error.
        /// </summary>
        private Dictionary<ActionDialogButton, ATAction> _ActionsDict = new Dictionary<ActionDialogButton, ATAction>();
        private Dictionary<ActionDialogEnhancedButton, ATAction> _EnhancedActionsDict = new Dictionary<ActionDialogEnhancedButton, ATAction>();
        private Dictionary<ActionDialogCard, ATAction> _CardActionsDict = new Dictionary<ActionDialogCard, ATAction>();
        private ATAction selection;
        private MwProxy middlewareProxy;

        public string ActionText { get { return (string)GetValue(ActionTextProperty); } set { SetValue(ActionTextProperty, value); } }

        public ActionDialog()
        {
            // this is necessary so we can set the button text by binding it to the ActionText DependencyProperty
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Builds a new list on every read and holds only plain actions; protocol actions are kept
        /// in the other dictionary.
        /// </summary>
        public List<ATAction> Actions
        {
            get
            {
                List<ATAction> toReturn = new List<ATAction>();

                foreach (var item in _ActionsDict)
                {
                    toReturn.Add(item.Value);
                }

                return toReturn;
            }
        }

        public IEnumerable<ATProtocolAction> ProtocolActions
        {
            get
            {
                // Lazy view over the live dictionary, so it reflects buttons added or removed
                // after it was obtained.
                return _EnhancedActionsDict.Values.OfType<ATProtocolAction>();
            }
        }

        public void AddAction(ATAction action)
        {
            var button = new ActionDialogButton(action);
            button.Click += ButtonOnClick;
            _ButtonWrapPanel.Children.Add(button);
            _ActionsDict.Add(button, action);
        }

        /// <summary>
        /// An argument whose static type is ATProtocolAction chooses this overload and gets an
        /// enhanced button instead of a plain one.
        /// </summary>
        public void AddAction(ATProtocolAction action)
        {
            var button = new ActionDialogEnhancedButton(action);
            button.Click += EnhancedButtonOnClick;
            _ButtonWrapPanel.Children.Add(button);
            _EnhancedActionsDict.Add(button, action);
        }

        public void AddAction2(ATProtocolAction action)
        {
            var button = new ActionDialogEnhancedButton(action);
            button.Click += EnhancedButtonOnClick;
            _ButtonWrapPanel.Children.Add(button);
            _EnhancedActionsDict.Add(button, action);

            // A null Operation here throws NullReferenceException after the button has already
            // been added.
            if (action.Operation.Equals("ShowTutorial"))
            {
                foreach (var item in _EnhancedActionsDict.Keys)
                {
                    if (((ATProtocolAction)_EnhancedActionsDict[item]).Operation.Equals("Open_Dialog"))
                    {
                        _EnhancedActionsDict.Remove(item);
                        _ButtonWrapPanel.Children.Remove(item);
                        // Removing from the dictionary inside the foreach over its Keys would
                        // throw on the next step, so the loop stops after the first Open_Dialog
                        // button it removes.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The owner is cast to MainWindow, so any other owner throws InvalidCastException before
        /// the dialog is shown.
        /// </summary>
        public ATAction GetSelection(MwProxy middlewareProxy, Window owner)
        {
            Owner = owner;
            this.middlewareProxy = middlewareProxy;

            if (null != this.middlewareProxy)
            {
                this.middlewareProxy.Ready += MiddlewareProxyOnReady;
            }

            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;
            ShowDialog();
            return selection;
        }

        private void MiddlewareProxyOnReady(bool ready)
        {
            // Only false closes, which leaves selection null.
            if (!ready)
            {
                Close();
            }
        }

        private void ButtonOnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as ActionDialogButton;
            selection = _ActionsDict[button];
            Logger.Info(string.Format("User selected action {0} from action dialog", selection.TextInvariantCulture));
            Close();
        }

        private void EnhancedButtonOnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as ActionDialogEnhancedButton;
            selection = _EnhancedActionsDict[button];
            Logger.Info(string.Format("Usuario selecciono la opcion {0} para cerrar el landin", selection.TextInvariantCulture));
            Close();
        }

        private void CardOnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as ActionDialogCard;
            selection = _CardActionsDict[button];
            Close();
        }

        /// <summary>
        /// Runs for every close path, including a button click, so IsReady is set to true and the
        /// handler removed however the dialog ends.
        /// </summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (null != middlewareProxy)
            {
                middlewareProxy.IsReady = true;
                middlewareProxy.Ready -= MiddlewareProxyOnReady;
            }

            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Collapsed;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            // Needs at least one added action; with an empty panel, Children[0] throws
            // ArgumentOutOfRangeException.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(_ButtonWrapPanel.Children[0]), (IInputElement)_ButtonWrapPanel.Children[0]);
            Keyboard.Focus((IInputElement)_ButtonWrapPanel.Children[0]);
        }
    }
}
