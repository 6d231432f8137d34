/*
 * Provides a button form of the action card. The action model becomes the data context, and the
 * model's miniature is loaded asynchronously through the main window's middleware proxy. The load
 * is skipped when miniatures are disabled or the protocol's model or its name is missing. At
 * construction the button also records whether the proxy reports a non-master device.
 */
using Britetec.Controllers;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Britetec {
    public sealed partial class ActionDialogEnhancedButton : Button {

        private readonly MwProxy MWController;
        readonly ATProtocolAction ProtocolActionModel;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private bool isSlaveDevice;
        public bool IsSlaveDevice { get => isSlaveDevice; private set => isSlaveDevice = value; }

        public ActionDialogEnhancedButton(ATProtocolAction actionModel) {
            DataContext = actionModel;
            this.ProtocolActionModel = actionModel;
            MWController = ((MainWindow)Application.Current.MainWindow).MiddleWareProxy;
            // Read once from the proxy before InitializeComponent. Because the setter is private
            // and there is no change notification, later changes to IsMaster are not reflected.
            IsSlaveDevice = !MWController.IsMaster;
            InitializeComponent();
        }

        // Exception-Bild-Handling
        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e) {
            if (((App)Application.Current).DisableMiniatures) {
                logger.Info("No or invalid startuppicture and disabled Miniatures - Nothing we can do");
                return;
            }
            logger.Error("No or invalid startuppicture - Check Path, use default");
        }

        private async void Image_Loaded(object sender, RoutedEventArgs e) {
            try {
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
