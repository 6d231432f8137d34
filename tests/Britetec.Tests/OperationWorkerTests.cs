using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Exceptions;
using Britetec.Operations;
using Britetec.Tools;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The operation panel's workers against the simulated device (stubs/UsbInterface), which holds
    /// no unlock key and so refuses the ECU commands. The proxy's constructor needs the running App,
    /// so it gets only its device and server clients. The work runs on this thread from OnDoWork:
    /// the unlock before it marks the proxy busy through Dispatcher.Invoke(Action), which Mono lacks.
    /// (Signatures name no WPF type: the runner reads them before the stand-ins are in place.)
    /// </summary>
    public class OperationWorkerTests
    {
        static OperationWorkerTests() => WpfStandIn.Use();

        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        private sealed class Run : IDisposable
        {
            public readonly BritetecInterface Device = new BritetecInterface(8137, 131, 13854, 1, null);
            public readonly MwProxy Proxy;
            public readonly ATProtocol Protocol;
            public readonly List<string> Errors = new List<string>();

            public Run()
            {
                Proxy = (MwProxy)FormatterServices.GetUninitializedObject(typeof(MwProxy));
                typeof(DependencyObject).GetConstructor(Hidden | BindingFlags.Public, null, Type.EmptyTypes, null).Invoke(Proxy, null);
                // Mono's dependency properties have no default value: the proxy's flags are set.
                foreach (string flag in new[] { "ReadyProperty", "MasterProperty" })
                    Proxy.SetValue((DependencyProperty)typeof(MwProxy).GetField(flag, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), false);
                var server = new ServerManager("http://127.0.0.1:5101/", Path.GetTempPath(), "1.0");
                typeof(MwProxy).GetField("mServerMgr", Hidden).SetValue(Proxy, server);
                typeof(MwProxy).GetField("mInterface", Hidden).SetValue(Proxy, Device);
                typeof(MwProxy).GetField("_deviceMode", Hidden).SetValue(Proxy, BritetecInterface.DeviceMode.Master);
                Protocol = server.GetEcuListAsync(false, "en", false).Result.Key.GetProtocol(100, 1, 10);
            }

            public T Worker<T>(T worker) where T : AbstractEcuOperationWorker
            {
                worker.DoPrintMessage = (type, message, log, newLine) =>
                {
                    if (type == BritetecInterface.ProgressType.ERROR) Errors.Add(message);
                };
                return worker;
            }

            /// <summary>
            /// The worker's own work with the argument, then its completion; gives what it threw.
            /// </summary>
            public Exception Work(AbstractEcuOperationWorker worker, object argument, bool cancelled = false)
            {
                var e = new DoWorkEventArgs(argument);
                Exception error = null;
                if (!cancelled)
                {
                    try
                    {
                        typeof(AbstractOperationWorker).GetMethod("OnDoWork", Hidden, null, new[] { typeof(object), typeof(DoWorkEventArgs) }, null).Invoke(worker, new object[] { worker, e });
                    }
                    catch (TargetInvocationException ex)
                    {
                        error = ex.InnerException;
                    }
                }
                typeof(AbstractOperationWorker).GetMethod("HandleRunWorkerCompleted", Hidden)
                    .Invoke(worker, new object[] { worker, new RunWorkerCompletedEventArgs(e.Result, error, cancelled) });
                return error;
            }

            public void Dispose() => Device.Dispose();
        }

        private static EcuData Data(bool tuned)
        {
            var data = new EcuData("EDC17");
            data.AddIFlashData(new byte[16]);
            if (tuned)
                data.TunedData = new byte[16];
            return data;
        }

        // Job 1: the identification runs the ECU's operation on the device, which refuses it while
        // locked; the panel is told so in red.
        [Fact]
        public void IdentificationIsRefusedByTheLockedDeviceAndReported()
        {
            using (var run = new Run())
            {
                Exception error = run.Work(run.Worker(new IdentifyOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, run.Protocol)), null);

                Assert.IsType<InterfaceCommandException>(error);
                Assert.NotEmpty(run.Errors);
                Assert.Equal(BritetecInterface.DeviceMode.Locked, run.Device.GetDeviceMode());
            }
        }

        // Job 2: the read data is saved as the layout's maps (the rest of the file 0xFF) and the
        // hash shown is the saved file's; a calibration shorter than its area is refused.
        [Fact]
        public void ReadIsSavedAsTheLayoutsMapsWithTheFilesHash()
        {
            using (var run = new Run())
            {
                var layout = JsonConvert.DeserializeObject<ATEcuLayout>(@"{ ""name"": ""EDC17"", ""iflash_count"": 1, ""iflash_size"": 16,
                    ""maps_file_size"": 12, ""default_maps_areas"": [
                    { ""location_type"": ""IFLASH"", ""location_index"": 0, ""start_address"": 4, ""size"": 8, ""destination_offset"": 2 } ] }");
                var operations = (AbstractOperations)Activator.CreateInstance(
                    typeof(AbstractOperations).Assembly.GetType("Britetec.Controllers.MasterOperations"), run.Proxy);
                var read = new EcuData("EDC17");
                read.AddIFlashData(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 });
                string file = Path.GetTempFileName();
                try
                {
                    string hash;
                    using (var fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        operations.WriteEcuData(run.Protocol, fs, layout, read, false);
                        hash = HashComputeHelper.Hash(fs);
                    }
                    Assert.Equal(new byte[] { 255, 255, 4, 5, 6, 7, 8, 9, 10, 11, 255, 255 }, File.ReadAllBytes(file));
                    Assert.Equal(HashComputeHelper.HashAsString(file), hash);

                    var shortRead = new EcuData("EDC17");
                    shortRead.AddIFlashData(new byte[10]);
                    using (var fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        Assert.Throws<InvalidSparseMapsFileSize>(() => operations.WriteEcuData(run.Protocol, fs, layout, shortRead, false));
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        // Job 3: a layout that needs the original refuses a write without one before anything
        // reaches the device; with the original, the upload goes to the device (refused, locked).
        [Fact]
        public void TunedWriteNeedsTheOriginalWhereTheLayoutAsks()
        {
            using (var run = new Run())
            {
                var layout = new ATEcuLayout { Name = "EDC17", NeedOriBeforeWrite = true };
                var noOriginal = run.Worker(new WriteOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, run.Protocol, layout));
                Assert.Equal("Exception_writeOriDataEmpty", Assert.IsType<OperationException>(run.Work(noOriginal, Data(true))).Message);

                var withOriginal = run.Worker(new WriteOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, run.Protocol, layout, Data(false)));
                Assert.IsType<InterfaceCommandException>(run.Work(withOriginal, Data(true)));
            }
        }

        // Jobs 4 and 6: a recovery sends the backup to the device (refused, locked); the main
        // window's redo passes the panel's data, and the recovery runs again with its first arguments.
        [Fact]
        public void RecoveryRedoRunsWithTheFirstArguments()
        {
            using (var run = new Run())
            {
                var operations = (AbstractOperations)Activator.CreateInstance(
                    typeof(AbstractOperations).Assembly.GetType("Britetec.Controllers.MasterOperations"), run.Proxy);
                var recovery = run.Worker(new RecoveryOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, run.Protocol, new ATEcuLayout(), operations));
                EcuData backup = Data(false);

                Assert.IsType<InterfaceCommandException>(run.Work(recovery, new RecoveryOperationWorker.RecoveryArgs { EcuData = backup }));
                Assert.IsType<InterfaceCommandException>(run.Work(recovery, backup));
            }
        }

        // Job 6: a cancelled operation tells the panel it was cancelled.
        [Fact]
        public void CancelledOperationIsReported()
        {
            using (var run = new Run())
            {
                Assert.Null(run.Work(run.Worker(new IdentifyOperationWorker(run.Proxy, Dispatcher.CurrentDispatcher, run.Protocol)), null, cancelled: true));
                Assert.Contains(run.Errors, message => message.Contains(Properties.Resources.OperationCancelled));
            }
        }
    }
}
