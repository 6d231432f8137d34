/*
 * Builds a Material Design card for one protocol action. The action model becomes the data
 * context, and button clicks are passed on to a handler supplied by the caller, with the card as
 * sender. Focus is moved onto the first Button found in the card's visual tree. A miniature of the
 * model is loaded asynchronously through the main window's middleware proxy, unless miniatures are
 * disabled or the protocol's model or its name is missing. Image failures are only logged.
 */
using Britetec.Controllers;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Britetec {
    public sealed partial class ActionDialogCard : Card {

        private readonly MwProxy MWController;
        readonly RoutedEventHandler Clickaction;
        readonly ATProtocolAction ProtocolActionModel;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// DataContext is set before InitializeComponent so the markup's bindings resolve against
        /// the action model from the start. The cast throws if Application.Current.MainWindow is
        /// not a MainWindow.
        /// </summary>
        public ActionDialogCard(ATProtocolAction actionModel, RoutedEventHandler callback) {
            DataContext = actionModel;
            this.ProtocolActionModel = actionModel;
            Clickaction = callback;
            MWController = ((MainWindow)Application.Current.MainWindow).MiddleWareProxy;
            InitializeComponent();
        }

        // Wrapper to forward Button.Click to the outer RoutedEventHandler
        private void ClickWrapper(object sender, RoutedEventArgs e) {
            // The card, not the inner button, becomes the sender, so the callback can reach the
            // card and its DataContext. A null callback makes clicks do nothing.
            Clickaction?.Invoke(this, e);
        }

        /// <summary>
        /// Searches depth-first in child order and returns the first Button met, without testing
        /// parent itself. Returns null when there is none, including before a template has produced
        /// any children.
        /// </summary>
        Button FindButton(DependencyObject parent) {
            // Recursive search for Button inside style visual tree
            Button foundButton = null;
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is Button button) {
                    foundButton = button;
                    break;
                } else {
                    foundButton = FindButton(child);
                    if (foundButton != null) {
                        break;
                    }
                }
            }
            return foundButton;
        }

        // Focus-Sim
        private void ForwardFocus(object sender, RoutedEventArgs e) {
            var focusButton = FindButton(this);
            if (focusButton != null) {
                // Sets the logical focus within the button's focus scope as well as keyboard
                // focus, so the button stays the scope's focused element when keyboard focus
                // leaves and comes back.
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(focusButton), focusButton);
                _ = Keyboard.Focus(focusButton);
            }
        }

        // Exception-Bild-Handling
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e) {
            if (((App)Application.Current).DisableMiniatures) {
                logger.Info("No or invalid startuppicture and disabled Miniatures - Nothing we can do");
                return;
            }
            logger.Error("No or invalid startuppicture - Check Path, use default");
        }

        /// <summary>
        /// wait to reduce Gui freeze
        /// </summary>
        private async void Image_Loaded(object sender, RoutedEventArgs e) {
            try {
                // The null-conditional checks stop the load when there is no current protocol, no
                // model, or a model without a name.
                if (((App)Application.Current).DisableMiniatures || ProtocolActionModel.CurrentProtocol?.Model is null || ProtocolActionModel.CurrentProtocol?.Model.Name == null) {
                    return;
                }
                await ATTools.LoadModelMiniatureAsync(Dispatcher, MWController, ProtocolActionModel.CurrentProtocol.Model, MWController.tokenSource.Token);
            } catch (Exception ex) {
                logger.Error(ex, "ExportImage failed");
            }
        }
    }
}
