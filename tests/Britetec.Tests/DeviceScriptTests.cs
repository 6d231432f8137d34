using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Operations.Master;
using Britetec.Usb;
using Newtonsoft.Json;
using Xunit;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tests
{
    /// <summary>
    /// Device jobs from behind the unlock (UsbInterface.UnlockForTest): the program's own workers,
    /// as the panels create them, on the simulated device. The proxy gets only its device and
    /// server clients (its constructor needs the running App); each worker's work runs on this
    /// thread (HandleDoWork), as the workers' tests do. The windows a script's question, challenge
    /// and missing VR open are WPF's, which Mono can't show: the tests stop at what opens them.
    /// </summary>
    [Collection("Simulated device")]
    public class DeviceScriptTests
    {
        static DeviceScriptTests() => WpfStandIn.Use();

        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        private const uint MasterId = 0x1E241;

        private static readonly ATEcuLayout Layout = JsonConvert.DeserializeObject<ATEcuLayout>(
            @"{ ""name"": ""EDC17"", ""iflash_count"": 1, ""iflash_size"": 16, ""dflash_count"": 1, ""dflash_size"": 8 }");

        private sealed class Run : IDisposable
        {
            public readonly BritetecInterface Device = new BritetecInterface(8137, 131, 13854, 1, null);
            public readonly ServerManager Server = new ServerManager("http://127.0.0.1:5101/", Path.Combine(Path.GetTempPath(), "Britetec.Tests"), "1.0");
            public readonly MwProxy Proxy;
            public readonly ATProtocol Protocol;

            public Run(uint masterId = 0)
            {
                Proxy = Bench.NewProxy(Server);
                typeof(MwProxy).GetField("mInterface", Hidden).SetValue(Proxy, Device);
                typeof(MwProxy).GetField("_deviceId", Hidden).SetValue(Proxy, Device.GetDeviceId());
                Protocol = Server.GetEcuListAsync(false, "en", false).Result.Key.GetProtocol(100, 1, 10);
                // Unlocked as a master, or as a slave of masterId; the proxy reads its mode as the unlock does.
                UsbInterface.UnlockForTest(masterId);
                typeof(MwProxy).GetField("_deviceMode", Hidden).SetValue(Proxy, Device.GetDeviceMode());
            }

            /// <summary>
            /// The worker's work as RunWorkerAsync starts it (HandleDoWork); gives what it threw, the
            /// result in e. An ECU operation's HandleDoWork ends through Dispatcher.Invoke(Action),
            /// which Mono lacks: its OnDoWork runs, with the device's messages handed to the worker
            /// as HandleDoWork subscribes them.
            /// </summary>
            public Exception Work(AbstractOperationWorker worker, DoWorkEventArgs e)
            {
                try
                {
                    if (worker is AbstractEcuOperationWorker)
                    {
                        Device.MessageEvent += (BritetecMessageEventHandler)Delegate.CreateDelegate(typeof(BritetecMessageEventHandler), worker, "HandleInterfaceMessage");
                        typeof(AbstractOperationWorker).GetMethod("OnDoWork", Hidden, null, new[] { typeof(object), typeof(DoWorkEventArgs) }, null).Invoke(worker, new object[] { worker, e });
                    }
                    else
                        worker.GetType().GetMethod("HandleDoWork", Hidden).Invoke(worker, new object[] { worker, e });
                    return null;
                }
                catch (TargetInvocationException ex)
                {
                    return ex.InnerException;
                }
            }

            public AbstractEcuOperationWorker Script(string code) =>
                new GenericScriptWorker(Proxy, Dispatcher.CurrentDispatcher, "test script", Encoding.UTF8.GetBytes(code), false, Protocol);

            public void Dispose()
            {
                Device.Lock();
                Device.Dispose();
            }
        }

        // A slave device's read is saved without the master header: the .slave file
        // holds the blocks as the device's memory holds them.
        [Fact]
        public void ASlaveReadIsSavedWithoutTheHeader()
        {
            using (var run = new Run(MasterId))
            {
                Assert.Equal(DeviceMode.Slave, run.Proxy.DeviceMode);
                byte[] iflash = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(), dflash = { 9, 8, 7, 6, 5, 4, 3, 2 };
                run.Device.SendEcuData(DeviceMode.Slave, DataType.IFLASH, 0, iflash);
                run.Device.SendEcuData(DeviceMode.Slave, DataType.DFLASH, 0, dflash);
                var operations = new SlaveOperations(run.Proxy);

                var e = new DoWorkEventArgs(null);
                Assert.Null(run.Work(new ReadOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, run.Protocol, Layout, operations), e));
                string file = Path.GetTempFileName();
                try
                {
                    using (var fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite))
                        operations.WriteEcuData(run.Protocol, fs, Layout, (EcuData)e.Result, false);
                    EcuData saved = operations.LoadEcuData(file, Layout);
                    Assert.Equal(iflash, saved.GetIFlashData(0));
                    Assert.Equal(dflash, saved.GetDFlashData(0));
                    Assert.Equal(MasterId, operations.LoadDescriptor(file).To);
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        // A slave file's blocks, sent in slave mode, come back decrypted in master form;
        // maps sent in master mode come back for the slave bare, as its file keeps them.
        [Fact]
        public void DecryptAndEncryptSendInOneModeAndReadInTheOther()
        {
            using (var run = new Run())
            {
                var slaveData = new SlaveEcuData(Layout);
                slaveData.AddIFlashData(Enumerable.Repeat((byte)0xA5, 16).ToArray());
                slaveData.AddDFlashData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                var e = new DoWorkEventArgs(null);
                Assert.Null(run.Work(new DecryptOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, 7, slaveData, Layout, false), e));
                var decrypted = Assert.IsType<MasterEcuData>(e.Result);
                Assert.Equal(slaveData.GetIFlashData(0), decrypted.GetIFlashData(0));
                Assert.Equal(slaveData.GetDFlashData(0), decrypted.GetDFlashData(0));

                byte[] maps = { 0x10, 0x20, 0x30, 0x40 };
                e = new DoWorkEventArgs(null);
                Assert.Null(run.Work(new EncryptMapsOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, 7, maps), e));
                Assert.Equal(maps, e.Result);
            }
        }

        // A MESSAGE naming FIRMWARE_UPGRADE_NEEDED, then the script's failure: when the
        // panel's completion runs, the worker's last MESSAGE entry (what the panel hands to
        // CheckFirmwareUpgrade) names it.
        [Fact]
        public void AFirmwareUpgradeMessageIsTheLastMessageEntryOfTheFailedOperation()
        {
            using (var run = new Run())
            {
                AbstractEcuOperationWorker worker = run.Script("message MESSAGE FIRMWARE_UPGRADE_NEEDED\nmessage WARNING Interface firmware 3.4.0\nfail Unsupported firmware");
                string lastMessage = null;
                worker.AddOperationCompletedHandler((sender, args) => lastMessage = worker.OperationLogMsgs.LastOrDefault(
                    entry => entry.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries)[1].StartsWith(" MESSAGE ", StringComparison.Ordinal)));
                Exception error = run.Work(worker, new DoWorkEventArgs(null));
                Assert.IsType<InterfaceCommandException>(error);
                typeof(AbstractOperationWorker).GetMethod("HandleRunWorkerCompleted", Hidden)
                    .Invoke(worker, new object[] { worker, new RunWorkerCompletedEventArgs(null, error, false) });
                Assert.EndsWith(" MESSAGE FIRMWARE_UPGRADE_NEEDED", lastMessage);
            }
        }

        // A Read Flash whose read-back loses a block (here the device locks again as the read-back
        // starts) ends as failed, after the block's error, and reports no success.
        [Fact]
        public void AReadBackThatLosesABlockEndsTheOperationAsFailed()
        {
            using (var run = new Run())
            {
                var dataIn = new EcuData(run.Protocol.Ecu.Name);
                dataIn.AddIFlashData(new byte[16]);
                var printed = new List<ProgressType>();
                var worker = new GenericScriptWorker(run.Proxy, Dispatcher.CurrentDispatcher, "Read Flash", Encoding.UTF8.GetBytes("message INFO reading"), true, run.Protocol)
                {
                    DataIn = dataIn,
                    DoPrintMessage = (type, message, logMsg, cons) =>
                    {
                        printed.Add(type);
                        if (message == Properties.Resources.RetrievingDataFromATDevice)
                            run.Device.Lock();
                    }
                };
                Assert.IsType<OperationException>(run.Work(worker, new DoWorkEventArgs(null)));
                Assert.Contains(ProgressType.OPERATION_ERROR, printed);
                Assert.DoesNotContain(ProgressType.OPERATION_SUCCESS, printed);
            }
        }

        // A missing VR ends the operation with the ScriptVrMissingException on which
        // the completion opens NoVRAvailableDialog (its VR and the VIN the script read).
        [Fact]
        public void AMissingVrEndsTheOperationWithTheVrForTheDialog()
        {
            using (var run = new Run())
            {
                var e = new DoWorkEventArgs(null);
                var missing = Assert.IsType<ScriptVrMissingException>(run.Work(run.Script("slot VIN WAUZZZ8W0JA000001\nvr_missing SERVER_FILE 03L906018JL_0003"), e));
                Assert.Equal(new[] { "SERVER_FILE", "03L906018JL_0003", "WAUZZZ8W0JA000001" }, new[] { missing.MissingVrType, missing.MissingVrId, missing.Vin });
                // The dialog's send button takes the address the user types, capitals and all.
                object dialog = FormatterServices.GetUninitializedObject(typeof(NoVRAvailableDialog));
                Assert.True((bool)typeof(NoVRAvailableDialog).GetMethod("isValidEmail", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, new object[] { "Jane.Doe@Example.com" }));
            }
        }

        // VIN read: the chain of MwProxy.FetchVin (the readvin script, then the VIN
        // slot) gives a VIN that the decoder knows.
        [Fact]
        public void TheVinReadIsDecodedToItsVehicle()
        {
            using (var run = new Run())
            {
                Assert.Null(run.Work(new GenericScriptByNameWorker(run.Proxy, Dispatcher.CurrentDispatcher, "readvin"), new DoWorkEventArgs(null)));
                string vin = run.Proxy.ReadVinNamedSlot();
                Assert.Equal("wauzzz8w0ja000001", vin);
                GrpcClients.SetHost("localhost");
                var vehicle = Assert.Single(run.Server.DecodeVehicle(vin, null));
                Assert.Equal(new[] { "Audi", "A4", "EDC17" }, new[] { vehicle.Manufacturer.Name, vehicle.Model.Name, vehicle.Ecu.Name });
            }
        }

        // ECU detection, as the VIN decode runs it (MainWindow.GetBaseYear, which runs the
        // server's detection scripts for the decoded manufacturer on the device): the detected ECU
        // number gives the model year in which a second decode of the VIN still holds its vehicle.
        [Fact]
        public void DetectionGivesTheYearTheVinIsDecodedInAgain()
        {
            using (var run = new Run())
            {
                typeof(MwProxy).GetProperty("EcuList").SetValue(run.Proxy, run.Server.GetEcuListAsync(false, "en", false).Result.Key);
                var window = WpfStandIn.Uninitialized<MainWindow>();
                typeof(MainWindow).GetField("_middleWareProxy", Hidden).SetValue(window, run.Proxy);

                string year = (string)typeof(MainWindow).GetMethod("GetBaseYear", Hidden).Invoke(window, new object[] { new List<string> { "audi" }, "base year" });

                Assert.Equal("2015", year);
                GrpcClients.SetHost("localhost");
                Assert.Equal("A4", Assert.Single(run.Server.DecodeVehicle("wauzzz8w0ja000001", year)).Model.Name);
            }
        }
    }
}
