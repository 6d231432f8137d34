/*
 * Handles the write-to-ECU button: after demo, protocol and rights checks, it builds an action
 * dialog listing the write variants that the selected protocol's method allows, then runs the one
 * the user picks. Once the proxy is marked busy, each early return sets it ready again. One
 * network usage counter is created per click and captured by every action handler, so whichever
 * operation runs receives that counter. Operation times are requested before the dialog is filled,
 * and the pending task is handed to the dialog.
 */
using Britetec.Tools;
using Britetec.Hardware;
using Britetec.Operations;
using MaterialDesignThemes.Wpf;
using SharpCompress.Archives.SevenZip;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
    //##################### OPERATION PANEL #####################
    /// <summary>
    /// Interaction logic for OperationPanel.xaml
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        async private void WriteEcuButton_Click(object sender, RoutedEventArgs e)
        {
            LOG.Info("Write to ECU requested");
            // Demo mode returns before the proxy is marked busy or the button disabled, so none of
            // the readiness handling below applies to it.
            if ((Application.Current as App).IsDemoMode)
            {
                await RunDemoOperationAsync(EcuOperation.OP_FLASH);
                return;
            }

            // The proxy is marked busy and the button disabled before the checks below; a current
            // value, which the proxy's return to ready replaces (see the constructor), as a check
            // that stops the write does.
            MiddleWareProxy.IsReady = false;
            writeButton.SetCurrentValue(IsEnabledProperty, false);
            // Reset on every non-demo click, before any check can stop the write.
            IsIdentExported = false;

            if (CurrentProtocol == null)
            {
                LOG.Error("No protocol selected for writing");
                MiddleWareProxy.IsReady = true;
                return;
            }
            // Short-circuit order matters: with no method the rights message box is never shown,
            // and a refused rights check also returns the proxy to ready.
            if (CurrentProtocol.Method == null || !ShowMsgBoxProtocolRightsGeneric(MiddleWareProxy))
            {
                MiddleWareProxy.IsReady = true;
                return;
            }

            NetworkUsageCounter networkUsageCounter = new NetworkUsageCounter(true);
            // Started without awaiting; the task goes to ApplyOperationTimes once the dialog is
            // built, so the request runs while the actions are assembled.
            Task<Gui.V1.GetProtocolOperationTimesResponse> operationTimesTask = GetProtocolOperationTimesAsync(CurrentProtocol.Method.Id);
            ActionDialog dialog = new ActionDialog();

            bool backupAllowed = false;
            // A failure of this query prints an error in the current UI culture and in invariant
            // culture, and sets the proxy ready before returning, so no dialog appears.
            try
            {
                backupAllowed = CurrentProtocol.Method.IsOperationAllowed("backup");
            }
            catch (Exception ex)
            {
                LOG.Error(ex, "Unable to determine the allowed operations");
                PrintMessage(BritetecInterface.ProgressType.ERROR,
                    string.Concat("[ERROR] ", Properties.Resources.OperationError),
                    string.Concat("[ERROR] ", Properties.Resources.ResourceManager.GetString("OperationError", System.Globalization.CultureInfo.InvariantCulture)),
                    true);
                MiddleWareProxy.IsReady = true;
                return;
            }

            // Each action carries its label twice, localized and in invariant culture; the
            // tuned-file write and the original from server are offered for every protocol, and
            // the remaining entries only when the method allows them.
            ATProtocolAction action = new ATProtocolAction("write", Properties.Resources.TunedFile, Properties.Resources.ResourceManager.GetString("TunedFile", System.Globalization.CultureInfo.InvariantCulture), null, CurrentProtocol);
            action.AddActionPerformHandler(new ATAction.ActionPerformHandler(delegate { StartProcess(networkUsageCounter); }));
            dialog.AddAction(action);

            action = new ATProtocolAction("read", Properties.Resources.OriginalFromServer, Properties.Resources.ResourceManager.GetString("OriginalFromServer", System.Globalization.CultureInfo.InvariantCulture), null, CurrentProtocol);
            action.AddActionPerformHandler(new ATAction.ActionPerformHandler(delegate { WriteOriginal(networkUsageCounter); }));
            dialog.AddAction(action);

            if (backupAllowed)
            {
                action = new ATProtocolAction("backup", Properties.Resources.Backup, Properties.Resources.ResourceManager.GetString("Backup", System.Globalization.CultureInfo.InvariantCulture), null, CurrentProtocol);
                action.AddActionPerformHandler(new ATAction.ActionPerformHandler(delegate { StartAlternativeProcess(networkUsageCounter); }));
                dialog.AddAction(action);
            }

            if (CurrentProtocol.Method.IsOperationAllowed("obd_unlock"))
            {
                action = new ATProtocolAction("obd_unlock", Properties.Resources.ObdUnlockPatch, Properties.Resources.ResourceManager.GetString("ObdUnlockPatch", System.Globalization.CultureInfo.InvariantCulture), null, CurrentProtocol);
                action.AddActionPerformHandler(new ATAction.ActionPerformHandler(delegate { ObdUnlock(networkUsageCounter); }));
                dialog.AddAction(action);
            }

            if (CurrentProtocol.Method.IsOperationAllowed("info") && CurrentProtocol.Method.IsOperationAllowed("read_from_server"))
            {
                action = new ATProtocolAction("read_from_server", Properties.Resources.FileFromServer, Properties.Resources.ResourceManager.GetString("FileFromServer", System.Globalization.CultureInfo.InvariantCulture), null, CurrentProtocol);
                action.AddActionPerformHandler(new ATAction.ActionPerformHandler(delegate { Identify(networkUsageCounter); }));
                dialog.AddAction(action);
            }

            // In slave mode this adds a second entry keyed read_from_server with the same label as
            // the one above; it differs only in running WriteFrf instead of Identify, and both can
            // be present at once.
            if (MiddleWareProxy.DeviceMode == BritetecInterface.DeviceMode.Slave && CurrentProtocol.Method.IsOperationAllowed("slave_read"))
            {
                action = new ATProtocolAction("read_from_server", Properties.Resources.FileFromServer, Properties.Resources.ResourceManager.GetString("FileFromServer", System.Globalization.CultureInfo.InvariantCulture), null, CurrentProtocol);
                action.AddActionPerformHandler(new ATAction.ActionPerformHandler(delegate { WriteFrf(networkUsageCounter); }));
                dialog.AddAction(action);
            }

            dialog.Title = Properties.Resources.WriteEcu;
            dialog.ActionText = Properties.Resources.WhatToWrite;
            dialog.Owner = Window.GetWindow(this);
            ApplyOperationTimes(operationTimesTask, dialog);
            // Perform runs only if GetSelection returns an action; a null result ends the handler
            // with nothing performed.
            dialog.GetSelection(MiddleWareProxy, Application.Current.MainWindow)?.Perform();
        }
    }
}
