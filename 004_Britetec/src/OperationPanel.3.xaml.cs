/*
 * Handles a reported hardware-version mismatch by comparing current and latest versions, staging
 * the needed bootloader and firmware images in a temp folder, flashing them in bootloader mode and
 * resetting the device. The same part also flattens the message document into plain text, appends
 * separator paragraphs to it, and swaps the colours of the unlock button. Small getters read
 * dependency properties back with a cast. Callbacks react to busy-state changes and battery-level
 * property changes, and refresh the report-error button once a background schedule install
 * finishes. The progress handler is attached only for the duration of flashing and is detached in
 * the cleanup block.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Helpers;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using TextBlock = System.Windows.Controls.TextBlock;
using WebBrowser = System.Windows.Controls.WebBrowser;

namespace Britetec
{
    /// <summary>
    /// OperationPanel.xaml 的交互逻辑
    /// </summary>
    public sealed partial class OperationPanel
    {
        #region Methods

        private void AskFixFirmware(string firmError)
        {
            // Does nothing unless the error text contains the version-mismatch marker, so a null,
            // empty or unrelated error returns at once.
            if (!string.IsNullOrEmpty(firmError) && firmError.Contains(Properties.Resources.DTC_ATBRITETEC_HW_VER_MISMATCH))
            {
                // The prompt is shown before any version lookup; its result is only checked after
                // the versions are known to differ.
                var msr = ATMessageBox.Show(Dispatcher, cvt, Properties.Resources.UpgradeFirmwareNeededDescription,
                    Properties.Resources.UpgradeFirmwareNeeded, MessageBoxButton.OK);

                ATHardwareVersion latestVersion;
                try
                {
                    // Failing to get the latest version is treated as fatal: the exception is
                    // logged and replaced by an UnlockFatalException with a user-facing message.
                    latestVersion = MiddleWareProxy.GetLatestHardwareVersion();
                }
                catch (Exception e)
                {
                    cuz.Fatal(e, $@"{nameof(VerifyBriteTecHardware)}: 无法获取最新固件版本");
                    throw new UnlockFatalException(Properties.Resources.LatestFirmwareCouldNotBeRetrieved);
                }

                // A null current version is reported as an unresponsive interface rather than as a
                // version problem.
                var currentVersion = MiddleWareProxy.GetHardwareVersion();
                if (currentVersion == null)
                {
                    cuz.Fatal($@"{nameof(VerifyBriteTecHardware)}: 无法获取当前固件版本");
                    throw new UnlockFatalException(Properties.Resources.InterfaceNotResponding);
                }

                // The guard skips building the debug messages when debug logging is off.
                if (cuz.IsDebugEnabled)
                {
                    cuz.Debug(@"   当前固件版本: {0}", currentVersion);
                    cuz.Debug(@"   最新固件版本: {0}", latestVersion);
                }

                // When the versions are equal the method does nothing more, whatever the user
                // answered.
                if (!latestVersion.Equals(currentVersion))
                {
                    cuz.Info($@"{nameof(VerifyBriteTecHardware)}: 固件不满足要求，询问用户是否升级...");

                    ATHardwareVersionPart newBootloaderVersion;
                    ATHardwareVersionPart newFirmwareVersion;

                    // A latest bootloader of 0.0.0 means keep the current one. For example, latest
                    // 0.0.0 and current 1.2.3 give 1.2.3, which equals the current version, so no
                    // bootloader image is staged or flashed.
                    if (((ATVersion)latestVersion.BootloaderVersion).Equals(new ATVersion(0, 0, 0)))
                    {
                        newBootloaderVersion = currentVersion.BootloaderVersion;
                    }
                    else
                    {
                        newBootloaderVersion = latestVersion.BootloaderVersion;
                    }

                    // Same rule for the firmware part: 0.0.0 in the latest version leaves the
                    // current firmware in place.
                    if (((ATVersion)latestVersion.FirmwareVersion).Equals(new ATVersion(0, 0, 0)))
                    {
                        newFirmwareVersion = currentVersion.FirmwareVersion;
                    }
                    else
                    {
                        newFirmwareVersion = latestVersion.FirmwareVersion;
                    }

                    // Only an OK answer leads to flashing; any other answer goes to the refusal
                    // branch.
                    if (msr == MessageBoxResult.OK)
                    {
                        // The folder name ends with the current tick count, so each call stages
                        // its images in a fresh directory.
                        var file = Path.Combine(Path.GetTempPath(),
                            $@"{Properties.Resources.FirmwareRootPath}_{DateTime.Now.Ticks.ToString()}");
                        Directory.CreateDirectory(file);

                        string filepath_bootloader = null;
                        string firmwarepath_firmware = null;

                        // A part is staged, and later flashed, only when its chosen version
                        // differs from the one on the device; a null path means that part is
                        // skipped.
                        if (!newBootloaderVersion.Equals(currentVersion.BootloaderVersion))
                        {
                            cuz.Info($@"{nameof(VerifyBriteTecHardware)}: 需要升级 Bootloader(已经明确肯定无法继续使用)");

                            filepath_bootloader =
                                Path.Combine(file, $@"{ATConst.DefaultBootloaderFileName}_{newBootloaderVersion}");

                            // The copy runs through Dispatcher.Invoke so that an error dialog from
                            // DisplayMsgAndShowLogFilePath is shown on the UI thread. The lambda
                            // returns false on any copy error, and that is turned into a fatal
                            // unlock failure.
                            if (!Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    // The source is a relative path built from base name, version
                                    // and suffix, so it resolves against the process's current
                                    // directory.
                                    File.Copy($@"{ATConst.DefaultFirmwareRelativePath}{ATConst.DefaultBootloaderFileName}_{newBootloaderVersion}{ATConst.FirmwareSuffix}", filepath_bootloader );
                                    return true;
                                }
                                catch (Exception e)
                                {
                                    ATTools.DisplayMsgAndShowLogFilePath(e);
                                    return false;
                                }
                            }))
                            {
                                cuz.Fatal(@"Bootloader写入缓冲失败 {}");
                                throw new UnlockFatalException();
                            }
                        }

                        // The firmware image is staged the same way as the bootloader one, under
                        // its own versioned name.
                        if (!newFirmwareVersion.Equals(currentVersion.FirmwareVersion))
                        {
                            cuz.Info($@"{nameof(VerifyBriteTecHardware)}: 需要升级 Firmware(对于目前版本Firmware升级可选的)");

                            firmwarepath_firmware =
                                Path.Combine(file, $@"{ATConst.DefaultFirmwareFileName}_{newFirmwareVersion}");

                            // As with the bootloader copy, a failed copy returns false here and
                            // aborts with an UnlockFatalException.
                            if (!Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    File.Copy($@"{ATConst.DefaultFirmwareRelativePath}{ATConst.DefaultFirmwareFileName}_{newFirmwareVersion}{ATConst.FirmwareSuffix}", firmwarepath_firmware );
                                    return true;
                                }
                                catch (Exception e)
                                {
                                    ATTools.DisplayMsgAndShowLogFilePath(e);
                                    return false;
                                }
                            }))
                            {
                                cuz.Fatal(@"Bootloader写入缓冲失败 {}");
                                throw new UnlockFatalException();
                            }
                        }

                        // 写入缓冲成功
                        if (filepath_bootloader != null || firmwarepath_firmware != null)
                        {
                            // This block is entered only when at least one part was staged. The
                            // progress value is reset before flashing starts.
                            cvt.ProgressValue = 0;

                            if (cuz.IsDebugEnabled)
                            {
                                cuz.Debug(@"升级任意固件之前进入 BootLoader 模式");
                            }

                            try
                            {
                                if (cuz.IsDebugEnabled)
                                {
                                    cuz.Debug(@"可能需要进入Bootloader才能升级! ");
                                }

                                // Bootloader mode is entered before the progress handler is
                                // attached and before any FlashBlock call, since both parts are
                                // written in that mode.
                                MiddleWareProxy.BootloaderMode();
                                MiddleWareProxy.Interface.TransferProgressEvent += MiddleWareProxy_TransferProgressEvent;
                              
                                if (filepath_bootloader != null)
                                {
                                    cvt.ProgressValue = 0;

                                    if (cuz.IsDebugEnabled)
                                    {
                                        cuz.Debug(@"先升级 Bootloader");
                                    }

                                    cuz.Info(@"升级 Bootloader({0} => {1})", currentVersion.BootloaderVersion,
                                        newBootloaderVersion);

                                    // The bootloader goes to block 0 and is written before the
                                    // firmware, which goes to block 1; the whole file is read into
                                    // memory first.
                                    MiddleWareProxy.Interface.FlashBlock(0, File.ReadAllBytes(filepath_bootloader));

                                    if (cuz.IsDebugEnabled)
                                    {
                                        cuz.Debug(@"Bootloader 升级完成, 正在重置硬件...");
                                    }

                                    cuz.Info(@"✓ 完成升级: Bootloader({0})", newBootloaderVersion);
                                }

                                if (firmwarepath_firmware != null)
                                {
                                    // Progress is reset again so the firmware transfer starts from
                                    // 0 instead of where the bootloader transfer stopped.
                                    cvt.ProgressValue = 0;

                                    if (cuz.IsDebugEnabled)
                                    {
                                        cuz.Debug(@"升级固件");
                                    }

                                    cuz.Info(@"升级 Firmware({0} => {1})", currentVersion.FirmwareVersion,
                                        newFirmwareVersion);
                                    MiddleWareProxy.Interface.FlashBlock(1, File.ReadAllBytes(firmwarepath_firmware));
                                    cuz.Info(@"✓ 完成升级: Firmware({0})", newFirmwareVersion);
                                }


                                if (cuz.IsDebugEnabled)
                                {
                                    cuz.Debug(@"固件升级完成, 正在重置硬件...");
                                }

                                // The reset runs only after every staged part has been flashed. If
                                // an earlier step throws, the reset and the success message are
                                // both skipped.
                                MiddleWareProxy.Reset();

                                ATMessageBox.Show(Dispatcher, Properties.Resources.SuccessfulUpgrade, MessageBoxButton.OK);
                            }
                            catch (InterfaceCommandException m)
                            {
                                // Interface failures are rethrown as UnlockException. Command
                                // failures add the command and its code to the message.
                                throw new UnlockException(
                                    $@"{m.Message} ({Properties.Resources.InterfaceCommandError}: {m.Command}, {m.Code})");
                            }
                            catch (InterfaceException n)
                            {
                                throw new UnlockException($@"({Properties.Resources.InterfaceError}: {n.Message})");
                            }
                            finally
                            {
                                //清理资源
                                if (filepath_bootloader != null)
                                {
                                    // Each staged file is deleted on its own, with errors only
                                    // logged, so a failed delete neither hides the original
                                    // exception nor stops the rest of the cleanup.
                                    try
                                    {
                                        File.Delete(filepath_bootloader);
                                    }
                                    catch (Exception e)
                                    {
                                        cuz.Error(e, @"清理 Bootloader 缓存失败: ""{0}""", filepath_bootloader);
                                    }
                                }

                                if (firmwarepath_firmware != null)
                                {
                                    try
                                    {
                                        File.Delete(firmwarepath_firmware);
                                    }
                                    catch (Exception e)
                                    {
                                        cuz.Error(e, @"清理 Firmware 缓存失败: ""{0}""", firmwarepath_firmware);
                                    }
                                }

                                // Interface is checked for null before the handler is removed, so
                                // this cleanup step cannot throw a null reference from inside the
                                // finally block.
                                if (MiddleWareProxy.Interface != null)
                                {
                                    MiddleWareProxy.Interface.TransferProgressEvent -= MiddleWareProxy_TransferProgressEvent;
                                }

                                // Progress always ends at -1 here, whether flashing succeeded or
                                // failed, which sets it apart from the 0 used while transferring.
                                cvt.ProgressValue = -1;
                            }
                        }
                    }
                    else
                    {
                        cuz.Info(@"用户拒绝升级，不满足安全要求无法使用设备...");

                        // After a refusal the device may only go on being used if it is in
                        // application mode. Any other mode ends in a fatal exception; otherwise
                        // the method just logs and returns.
                        if (MiddleWareProxy.DeviceMode != DeviceMode.Application)
                        {
                            cuz.Fatal(
                                $@"{nameof(VerifyBriteTecHardware)}: 不满足安全要求无法使用设备! 当前固件可能中止在Bootloader,")
                                ;
                            throw new UnlockFatalException();
                        }

                        cuz.Info(@"用户取消设备校验.");
                    }
                }
            }
        }

        /// <summary>
        /// 检查是否需要刷新SAM计划任务
        /// </summary>
        private void CheckIfReinstallSam()
        {
            // Both null checks are needed before the schedule flag is read; without them the
            // method quietly does nothing.
            if (cvt != null && cvt.SamProxy != null)
            {
                if (cvt.SamProxy.IsUsingDefaultSchedule)
                {
                    cuz.Info($@"使用默认计划任务，尝试后台静默刷新计划任务...");
                    // RefreshLastUpdateTime is the completion callback for the background install,
                    // which is why it marshals its work back onto the dispatcher.
                    var act = new Action(RefreshLastUpdateTime);
                    cvt.SamProxy.BackgroundInstall(3, act);
                }
            }
        }

        private bool GetIsSupportEcu()
        {
            // Each of these getters hard-casts GetValue, so the property must hold a value of that
            // exact type; a null stored in a bool property would throw.
            return (bool)GetValue(cvp);
        }

        private ATProtocol GetCurrentProtocol()
        {
            return (ATProtocol)GetValue(cva);
        }

        private bool GetIsBusy()
        {
            return (bool)GetValue(cvq);
        }

        private bool GetIsUnlocking()
        {
            return (bool)GetValue(cvi);
        }

        private bool GetIsEcuHasFlash()
        {
            return (bool)GetValue(cvj);
        }

        private bool GetEnableMessagePanel()
        {
            return (bool)GetValue(cvk);
        }

        private string GetMessagesText()
        {
            // Flattens the paragraphs of the message document into plain text. Blocks that are not
            // paragraphs are skipped, and each kind of inline maps to its own text.
            StringBuilder answer = new StringBuilder();
            
            foreach (var itemBlock in this.cxe.Document.Blocks)
            {
                var item = itemBlock as Paragraph;

                if (item != null)
                {
                    foreach (var itemInline in item.Inlines)
                    {
                        if (itemInline is LineBreak)
                        {
                            answer.Append(Environment.NewLine);
                        }
                        else if (itemInline is Run run)
                        {
                            StringBuilder tmp = new StringBuilder(run.Text);
                            // Prefix markers inside a run are turned into newlines here, and the
                            // final Replace turns double newlines back into the prefix, so the two
                            // steps must stay in this order.
                            tmp = tmp.Replace(Properties.Resources.ProtocolTemplateShortMethodSpecPrefix, Environment.NewLine);
                            answer.Append(tmp.ToString());
                        }
                        else if (itemInline is Hyperlink link)
                        {
                            // ReSharper disable once AssignNullToNotNullAttribute
                            answer.Append(link.NavigateUri.OriginalString);
                        }
                        else if (itemInline is InlineUIContainer container)
                        {
                            if (container.Child is WrapPanel panel)
                            {
                                foreach (var c in panel.Children)
                                {
                                    if (c is ATMethodImage image)
                                    {
                                        // Each method image becomes a blank-line-separated spec
                                        // heading followed by the method definition formatted with
                                        // the method's FullName.
                                        answer.Append(Environment.NewLine + Environment.NewLine);
                                        answer.Append(Properties.Resources.ProtocolTemplateShortMethodSpec);
                                        answer.Append(Environment.NewLine + Environment.NewLine);
                                        answer.Append(string.Format(Properties.Resources.ProtocolTemplateShortMethodSpecMethodDef, image.Method.FullName));
                                    }
                                    else if (c is TextBlock block)
                                    {
                                        // This assumes every TextBlock starts with a Run; an empty
                                        // TextBlock makes First() throw, and a non-Run first
                                        // inline fails the cast.
                                        answer.Append(((Run)block.Inlines.First()).Text ?? string.Empty);
                                    }
                                }
                            }
                        }
                        else if (cuz.IsDebugEnabled)
                        {
                            cuz.Debug(@"未知的ops数据: " + itemInline.GetType());
                        }
                    }
                }
            }

            // Every blank-line pair is collapsed into the prefix marker. For example, a LineBreak
            // followed by the two newlines added before a method spec gives three newlines: the
            // first two become one prefix and the third stays as it is.
            answer = answer.Replace(Environment.NewLine + Environment.NewLine, Properties.Resources.ProtocolTemplateShortMethodSpecPrefix);
            return answer.ToString();
        }

        private string GetIsUnlockingText()
        {
            return (string)GetValue(cvl);
        }

        private string GetIsBusyStatus()
        {
            return (string)GetValue(cvm);
        }

        private bool GetIsUnlockingIndeterminate()
        {
            return (bool)GetValue(cvn);
        }

        #region 设备电量状态回调

        private void MiddleWareProxy_TransferProgressEvent(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the battery-voltage property trigger a check; every other property
            // name is ignored.
            if (e.PropertyName.Equals(nameof(BritetecInterface.EcuBatteryVoltageLevel)))
            {
                VerifyEcuBatteryLevel();
            }
        }

        private void OperationPanel_OnIsBusyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // OnBusyEnded runs only on the change to not-busy, never when busy starts.
            if (!(bool)e.NewValue)
            {
                OnBusyEnded();
            }
        }

        private void Rtxt_OnTextChanged()
        {
            // A lone empty paragraph, with no text or just a newline, is removed before a new one
            // is added, so the document does not keep a blank first block. An empty last block is
            // kept when other blocks exist.
            Block last = cxe.Document.Blocks.LastBlock;

            if (last != null)
            {
                var str = new TextRange(cxe.Document.Blocks.LastBlock.ElementStart, cxe.Document.Blocks.LastBlock.ElementEnd).Text;

                if (str.Length == 0 || str.Equals(Environment.NewLine))
                {
                    if (cxe.Document.Blocks.Count == 1)
                    {
                        cxe.Document.Blocks.Remove(cxe.Document.Blocks.LastBlock);
                    }
                }
            }

            Paragraph p = new Paragraph();
            p.BorderBrush = (Brush)(TryFindResource("MaterialDesign.Brush.DividerLighter"));
            // Thickness is a struct, so it is copied, changed and assigned back. This changes only
            // the bottom edge and leaves the other sides as they were.
            Thickness margin = p.Margin;
            margin.Bottom = 30;
            p.Margin = margin;
            Thickness borderThickness = p.BorderThickness;
            borderThickness.Bottom = 1;
            p.BorderThickness = borderThickness;
            Thickness padding = p.Padding;
            padding.Bottom = 30;
            p.Padding = padding;
            // The new paragraph has a 1-unit bottom border with 30 units of padding and margin, so
            // each entry ends with a spaced divider line.
            cxe.Document.Blocks.Add(p);
        }

        private void ToggleUnlockButtonColors(object sender, EventArgs e)
        {
            // This compares by reference with Brushes.White. Once the background has been set
            // through a resource reference it no longer matches, so each call flips the two colour
            // states.
            if (cws.Background == Brushes.White)
            {
                cws.SetResourceReference(BackgroundProperty, "PrimaryHueMidBrush");
                cws.Foreground = Brushes.White;
            }
            else
            {
                cws.Background = Brushes.White;
                cws.SetResourceReference(ForegroundProperty, "PrimaryHueMidBrush");
            }
        }

        #endregion

        private void StartMonitorLoop()
        {
            // The loop is handed the token from cvv, so it runs with whatever cancellation that
            // token carries.
            RunMonitorLoop(cvv.Token);
        }

        private void RefreshLastUpdateTime()
        {
            // Marshalled onto the UI dispatcher because the button is a UI element and this
            // callback may be invoked from the background install.
            ATTools.InvokeOnDispatcher(Dispatcher, new Action(UpdateReportErrorButtonState));
        }

        private void UpdateReportErrorButtonState()
        {
            // Skipped while either object is null; otherwise the button's enabled state tracks
            // IsSupportAvailable.
            if (cvt != null && cxi != null)
            {
                cxi.IsEnabled = cvt.IsSupportAvailable;
            }
        }

        #endregion
    }
}
