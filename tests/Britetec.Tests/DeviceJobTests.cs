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
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using Xunit;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tests
{
    /// <summary>The tests that change the one simulated device (stubs/UsbInterface) run one at a time.</summary>
    [CollectionDefinition("Simulated device", DisableParallelization = true)]
    public sealed class SimulatedDeviceCollection
    {
    }

    /// <summary>
    /// The device unlocked by the test's own call (UsbInterface.UnlockForTest; the unlock server
    /// refuses every answer), a proxy connected to it as UnlockWorker connects it, the catalogue's
    /// first protocol with its layout from the server stand-in. The proxy's constructor needs the
    /// running App, so it gets only its device and server clients. Workers run as BackgroundWorker
    /// runs them, their work on this thread (the UI dispatcher's): the work's end closes the
    /// download box on the UI dispatcher, which nothing here pumps.
    /// (Signatures name no WPF type: the runner reads them before the stand-ins are in place.)
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>This thread's, made first: Mono's dependency objects find theirs by their thread.</summary>
        public readonly Dispatcher Dispatcher = Dispatcher.CurrentDispatcher;
        public readonly MwProxy Proxy;
        public readonly ServerManager Server;
        public readonly ATProtocol Protocol;
        public readonly ATEcuLayout Layout;
        public readonly AbstractOperations Operations;
        /// <summary>What the workers print on the panel, each with its kind.</summary>
        public readonly List<KeyValuePair<ProgressType, string>> Printed = new List<KeyValuePair<ProgressType, string>>();

        public Bench()
        {
            Usb.UsbInterface.UnlockForTest();
            Server = new ServerManager("http://127.0.0.1:5101/", Path.Combine(Path.GetTempPath(), "Britetec.Tests"), "1.0");
            Proxy = NewProxy(Server);
            Assert.True(Proxy.Connect());
            Protocol = Server.GetEcuListAsync(false, "en", false).Result.Key.GetProtocol(100, 1, 10);
            Layout = Server.GetProtocolLayoutAsync(Protocol).Result;
            Operations = new MasterOperations(Proxy);
        }

        /// <summary>
        /// A proxy with only its server client, beside the running App (which the backups'
        /// language is read from, MainWindow.UILanguage).
        /// </summary>
        public static MwProxy NewProxy(ServerManager server)
        {
            if (!((object)Application.Current is App))
                Application.Current = (Application)FormatterServices.GetUninitializedObject(typeof(App));
            ((App)(object)Application.Current).UILanguage = "en";
            var proxy = WpfStandIn.Uninitialized<MwProxy>();
            // Mono's dependency properties have no default value: the proxy's flags are set.
            foreach (string flag in new[] { "ReadyProperty", "MasterProperty" })
                proxy.SetValue((DependencyProperty)typeof(MwProxy).GetField(flag, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), false);
            typeof(MwProxy).GetField("mServerMgr", Hidden).SetValue(proxy, server);
            return proxy;
        }

        public BritetecInterface Device => Proxy.Interface;

        /// <summary>The handlers the panels give their workers: here, what is printed is kept.</summary>
        public T Panel<T>(T worker) where T : AbstractOperationWorker
        {
            worker.DoPrintMessage = (type, message, log, newLine) =>
            {
                lock (Printed)
                    Printed.Add(new KeyValuePair<ProgressType, string>(type, message));
            };
            return worker;
        }

        public bool PrintedAny(ProgressType type, string text) => Printed.Any(p => p.Key == type && p.Value.Contains(text));

        /// <summary>
        /// Runs the worker as BackgroundWorker.RunWorkerAsync does (DoWork, then RunWorkerCompleted
        /// with the result, the error or the cancel), here on this thread; gives the completion.
        /// </summary>
        public RunWorkerCompletedEventArgs Run(BackgroundWorker worker, object argument = null)
        {
            var e = new DoWorkEventArgs(argument);
            Exception error = null;
            try
            {
                typeof(BackgroundWorker).GetMethod("OnDoWork", Hidden, null, new[] { typeof(DoWorkEventArgs) }, null).Invoke(worker, new object[] { e });
            }
            catch (TargetInvocationException ex)
            {
                error = ex.InnerException;
            }
            var completed = new RunWorkerCompletedEventArgs(error == null && !e.Cancel ? e.Result : null, error, error == null && e.Cancel);
            typeof(BackgroundWorker).GetMethod("OnRunWorkerCompleted", Hidden).Invoke(worker, new object[] { completed });
            return completed;
        }

        /// <summary>
        /// The device's own log of the commands it ran since the last operation began (each
        /// begins by emptying the slots).
        /// </summary>
        public string[] DeviceLogOfLastOperation()
        {
            string[] lines = Encoding.UTF8.GetString(Device.GetLogs()).Split('\n');
            return lines.Skip(Array.FindLastIndex(lines, l => l.Contains("slots cleared")) + 1).ToArray();
        }

        /// <summary>Block index of the area as the device holds it, without its header.</summary>
        public byte[] Image(DataType type, uint index) =>
            Device.DownloadData(DeviceMode.Master, type, index).Skip(MasterEcuData.HEADER_SIZE).ToArray();

        /// <summary>Puts a known image in the device (I-Flash, D-Flash, EEPROM); gives its I-Flash.</summary>
        public byte[] Seed()
        {
            byte[] flash = Pattern(Layout.IFlashSize, 11);
            Device.SendEcuData(DeviceMode.Master, DataType.IFLASH, 0, flash);
            Device.SendEcuData(DeviceMode.Master, DataType.DFLASH, 0, Pattern(Layout.DFlashSize, 12));
            Device.SendEcuData(DeviceMode.Master, DataType.EEPROM, (uint)Layout.DFlashCount, Pattern(Layout.EepromSize, 13));
            return flash;
        }

        /// <summary>
        /// What the read panel does with a read's result (OperationPanel.Read): the identification
        /// from the worker's log, the maps to the file, the saved file's hash shown.
        /// </summary>
        public string SaveAsThePanel(AbstractReadOperationWorker worker, EcuData data, bool virtualRead)
        {
            using (var fs = new FileStream(worker.FilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                Operations.IdentificationData = new IdentData(Proxy, worker.OperationLogMsgs, Protocol, Layout.Name);
                Operations.WriteEcuData(Protocol, fs, Layout, data, virtualRead);
                return HashComputeHelper.Hash(fs);
            }
        }

        public static byte[] Pattern(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        public void Dispose()
        {
            Device.Lock();
            Proxy.Interface.Close();
        }
    }

    /// <summary>The device jobs' tests (each in the "Simulated device" collection): the WPF stand-ins in place first.</summary>
    public abstract class DeviceJobs
    {
        static DeviceJobs() => WpfStandIn.Use();
    }

    [Collection("Simulated device")]
    public class IdentifyAndReadTests : DeviceJobs
    {
        // Identification: the panel's worker runs the ECU's operation on the unlocked device; the
        // panel then keeps the identification from the worker's log and the SW id from the slot.
        [Fact]
        public void IdentificationKeepsTheIdentificationAndTheSwId()
        {
            using (var bench = new Bench())
            {
                var worker = bench.Panel(new IdentifyOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol));
                IdentData kept = null;
                worker.AddOperationCompletedHandler((s, e) => kept = new IdentData(bench.Proxy, worker.OperationLogMsgs, bench.Protocol, null));
                RunWorkerCompletedEventArgs done = bench.Run(worker);

                Assert.Null(done.Error);
                Assert.Contains(Properties.Resources.Operation_Identify + ": done", bench.Printed.Select(p => p.Value));
                var identification = kept.ToIniData()["Identification"];
                Assert.Equal(new[] { "Audi", "A4", "BOSCH" }, new[] { identification["Brand"], identification["Model"], identification["EcuBrand"] });
                Assert.Equal("sim0000001", bench.Proxy.ReadSwIdNamedSlot());
            }
        }

        // Read: the device's image comes back through the worker; the panel saves the layout's
        // maps from it and shows the saved file's hash; the layout asks for a backup of all of it.
        // Virtual read: the maps alone, saved the same way. Password read: the script's answer.
        [Fact]
        public void ReadSavesTheImagesMapsWithTheFilesHashAndKeepsABackup()
        {
            using (var bench = new Bench())
            using (var files = new TempFiles())
            {
                byte[] flash = bench.Seed();
                var read = bench.Panel(new ReadOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout, bench.Operations) { FilePath = files.Path("read.bin") });
                string hash = null;
                read.AddOperationCompletedHandler((s, e) => hash = bench.SaveAsThePanel(read, (EcuData)e.Result, false));
                Assert.Null(bench.Run(read).Error);
                Assert.Equal(flash.Skip(bench.Layout.DefaultMapsAreas[0].StartAddress).ToArray(), File.ReadAllBytes(read.FilePath));
                Assert.Equal(HashComputeHelper.HashAsString(read.FilePath), hash);
                EcuData backup = bench.Operations.LoadEcuData(files.Backup(bench.Printed), bench.Layout, bench.Protocol.Method.Id);
                Assert.Equal(flash, backup.GetIFlashData(0));
                Assert.True(backup.IsValidRecoveryData(bench.Layout));

                var virtualRead = bench.Panel(new VirtualReadOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout) { FilePath = files.Path("maps.bin") });
                virtualRead.AddOperationCompletedHandler((s, e) => bench.SaveAsThePanel(virtualRead, (EcuData)e.Result, true));
                Assert.Null(bench.Run(virtualRead).Error);
                Assert.Equal(File.ReadAllBytes(read.FilePath), File.ReadAllBytes(virtualRead.FilePath));

                bench.Printed.Clear();
                Assert.Null(bench.Run(bench.Panel(new ReadPasswordOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout))).Error);
                Assert.Contains("readpassword: done", bench.Printed.Select(p => p.Value));
            }
        }

        // Cancel: the panel's cancel (CancelRequestedByUser) while the script runs stops it on the
        // device, and the operation is reported cancelled, not failed.
        [Fact]
        public void CancelStopsTheScriptAndIsReportedCancelled()
        {
            using (var bench = new Bench())
            {
                var worker = bench.Panel(new IdentifyOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol));
                int last = 0;
                worker.ProgressChanged += (s, e) =>
                {
                    last = e.ProgressPercentage;
                    if (last == 30)
                    {
                        worker.CancelAsync();
                        Assert.True(bench.Device.CancelScript());
                        bench.Server.CancelServerRequestHwAsync();
                    }
                };
                RunWorkerCompletedEventArgs done = bench.Run(worker);

                Assert.Null(done.Error);
                Assert.True(done.Cancelled);
                Assert.Equal(30, last);
                Assert.True(bench.PrintedAny(ProgressType.ERROR, Properties.Resources.OperationCancelled));
                Assert.DoesNotContain(Properties.Resources.Operation_Identify + ": done", bench.Printed.Select(p => p.Value));
            }
        }
    }

    [Collection("Simulated device")]
    public class WriteTests : DeviceJobs
    {
        // Tuned file: the layout needs the original first; the worker sends it, then the tuned
        // file, which the device holds afterwards. Without the original nothing reaches the device.
        [Fact]
        public void TunedFileIsWrittenAfterTheOriginal()
        {
            using (var bench = new Bench())
            using (var files = new TempFiles())
            {
                byte[] original = Bench.Pattern(bench.Layout.MapsFileSize, 1), tuned = Bench.Pattern(bench.Layout.MapsFileSize, 2);
                EcuData tunedData = bench.Operations.LoadEcuData(files.Write("tuned.bin", tuned), bench.Layout, bench.Protocol.Method.Id);
                EcuData originalData = bench.Operations.LoadEcuData(files.Write("original.bin", original), bench.Layout, bench.Protocol.Method.Id);

                var noOriginal = bench.Panel(new WriteOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout));
                Assert.Equal("Exception_writeOriDataEmpty", bench.Run(noOriginal, tunedData).Error.Message);
                Assert.DoesNotContain(bench.DeviceLogOfLastOperation(), l => l.Contains(" write "));

                var write = bench.Panel(new WriteOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout, originalData, files.Path("original.bin")));
                Assert.Null(bench.Run(write, tunedData).Error);
                Assert.Equal(original, bench.Image(DataType.IFLASH, 0));
                Assert.Equal(tuned, bench.Image(DataType.IFLASH, 1));
                Assert.True(bench.PrintedAny(ProgressType.RESULT, Properties.Resources.EcuSuccessfulWrite));
            }
        }

        // Backup: the backup file a read kept goes back to the device as a recovery; the device
        // then holds every block of it where a read finds them.
        [Fact]
        public void BackupIsWrittenBackAsARecovery()
        {
            using (var bench = new Bench())
            using (var files = new TempFiles())
            {
                var data = new EcuData(bench.Layout.Name) { EepromData = Bench.Pattern(bench.Layout.EepromSize, 5) };
                data.AddIFlashData(Bench.Pattern(bench.Layout.IFlashSize, 3));
                data.AddDFlashData(Bench.Pattern(bench.Layout.DFlashSize, 4));
                string file = files.Add(bench.Operations.BuildFileName(bench.Protocol, bench.Layout, data));
                EcuData backup = bench.Operations.LoadEcuData(file, bench.Layout, bench.Protocol.Method.Id);
                Assert.True(backup.IsValidRecoveryData(bench.Layout));

                var recovery = bench.Panel(new RecoveryOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout, bench.Operations));
                Assert.Null(bench.Run(recovery, new RecoveryOperationWorker.RecoveryArgs { EcuData = backup }).Error);

                EcuData readBack = (EcuData)bench.Run(bench.Panel(new ReadOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout, bench.Operations))).Result;
                files.Backup(bench.Printed);
                Assert.Equal(data.GetIFlashData(0), readBack.GetIFlashData(0));
                Assert.Equal(data.GetDFlashData(0), readBack.GetDFlashData(0));
                Assert.Equal(data.EepromData, readBack.EepromData);
            }
        }

        // The original, a file from the server and a special operation: the ECU's operation runs
        // on the device with the worker's parameters, and its success is reported.
        [Fact]
        public void OriginalServerFileAndSpecialOperationRunOnTheDevice()
        {
            using (var bench = new Bench())
            {
                Assert.Null(bench.Run(bench.Panel(new WriteOriginalOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol))).Error);
                Assert.Null(bench.Run(bench.Panel(new WriteServerFileOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, "SIM0000001", "ABCDEF"))).Error);
                Assert.Null(bench.Run(bench.Panel(new GenericOperationWorker(bench.Proxy, bench.Dispatcher, "checkpsn", bench.Protocol))).Error);

                foreach (string operation in new[] { ATOperation.Write_Origin, ATOperation.Write_Server, "checkpsn" })
                    Assert.Contains(operation + ": done", bench.Printed.Select(p => p.Value));
                Assert.Equal(2, bench.Printed.Count(p => p.Key == ProgressType.RESULT && p.Value == Properties.Resources.EcuSuccessfulWrite));
                Assert.True(bench.PrintedAny(ProgressType.OPERATION_SUCCESS, Properties.Resources.OperationSuccessful));
            }
        }

        // OBD unlock: the device's image, read before the patch, is the result and is kept as a
        // backup.
        [Fact]
        public void ObdUnlockKeepsWhatWasReadAsABackup()
        {
            using (var bench = new Bench())
            using (var files = new TempFiles())
            {
                byte[] flash = bench.Seed();
                var worker = bench.Panel(new ObdUnlockOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, bench.Layout, bench.Operations));
                RunWorkerCompletedEventArgs done = bench.Run(worker);

                Assert.Null(done.Error);
                Assert.Equal(flash, ((EcuData)done.Result).GetIFlashData(0));
                EcuData backup = bench.Operations.LoadEcuData(files.Backup(bench.Printed), bench.Layout, bench.Protocol.Method.Id);
                Assert.Equal(flash, backup.GetIFlashData(0));
                Assert.True(bench.PrintedAny(ProgressType.RESULT, Properties.Resources.ObdUnlockSuccessful));
            }
        }

        // FRF: the file is converted on the server; the device holds the converted data afterwards.
        [Fact]
        public void FrfIsConvertedOnTheServerAndWritten()
        {
            using (var bench = new Bench())
            using (var files = new TempFiles())
            {
                byte[] flash = Bench.Pattern(4096, 9);
                string frf = files.Path("tune.frf");
                using (var archive = new System.IO.Compression.ZipArchive(File.Create(frf), System.IO.Compression.ZipArchiveMode.Create))
                using (Stream entry = archive.CreateEntry("flash.bin").Open())
                    entry.Write(flash, 0, flash.Length);

                var worker = bench.Panel(new WriteFrfOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol) { FilePath = frf });
                Assert.Null(bench.Run(worker).Error);
                Assert.Equal(flash, bench.Image(DataType.IFLASH, 0));
            }
        }
    }

    [Collection("Simulated device")]
    public class DevelopmentAndDiagnosticTests : DeviceJobs
    {
        // Development mode (the main window's script download and upload, through the operation
        // panel's LogToPanel): a compiled Lua script runs on the device; the download saves what
        // the device then holds, the upload first sends the file (after the original the layout
        // asks for), which the device holds afterwards.
        [Fact]
        public void LuaDownloadSavesTheDevicesDataAndUploadSendsTheFile()
        {
            using (var bench = new Bench())
            using (var files = new TempFiles())
            {
                byte[] script = new LuaCompiler().Compile("return 1");
                byte[] flash = bench.Seed();
                var download = bench.Panel(new GenericScriptWorker(bench.Proxy, bench.Dispatcher, nameof(Properties.Resources.ClickedExecuteDownload), script, true, bench.Protocol)
                {
                    ReadFilePath = files.Path("download.bin")
                });
                RunWorkerCompletedEventArgs done = bench.Run(download);
                Assert.Null(done.Error);
                File.WriteAllBytes(download.ReadFilePath, (byte[])done.Result);
                Assert.Equal(flash, File.ReadAllBytes(download.ReadFilePath));

                byte[] original = Bench.Pattern(bench.Layout.MapsFileSize, 6), file = Bench.Pattern(bench.Layout.MapsFileSize, 7);
                var upload = bench.Panel(new GenericScriptWorker(bench.Proxy, bench.Dispatcher, nameof(Properties.Resources.ClickedExecuteUpload), script, false, bench.Protocol)
                {
                    DataIn = new EcuData(bench.Protocol.Ecu.Name)
                });
                upload.DataIn.AddIFlashData(original, 0);
                upload.DataIn.AddIFlashData(file, 1);
                Assert.Null(bench.Run(upload).Error);
                Assert.Equal(file, bench.Image(DataType.IFLASH, 1));
                Assert.True(bench.PrintedAny(ProgressType.OPERATION_SUCCESS, Properties.Resources.OperationSuccessful));
            }
        }

        // DTCs (DTCPanel): the server's read scripts run on the device; the panel registers the
        // scan with the device's VIN and software id and lists its codes. Clearing runs the clear
        // scripts, then removes the scan on the server.
        [Fact]
        public void DtcsAreReadFromTheScanAndCleared()
        {
            using (var bench = new Bench())
            {
                GrpcClients.SetHost("localhost");
                ATDTCScripts scripts = bench.Server.DownloadDTCScriptsAsync(bench.Protocol).Result;
                var read = bench.Panel(new Diagnostic.ReadDtcOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, scripts.readDTCScripts));
                Assert.Null(bench.Run(read).Error);
                Assert.Contains(bench.DeviceLogOfLastOperation(), l => l.Contains("script 1 (3 bytes"));

                string vin = Encoding.UTF8.GetString(bench.Device.GetInsecureData(0, 0, 0));
                var scan = new Diagnostic.DTCScan(bench.Server.RegisterDTCScan(bench.Device.GetInsecureData(1, 0, 0),
                    bench.Proxy.DeviceId.ToString(), bench.Protocol.Method.Id.ToString(), bench.Protocol.ModelYearEngineId.ToString(), vin));
                Assert.Equal("SIMULATEDVEHICLE1", vin);
                Assert.Equal(new[] { "P0101", "P0299" }, scan.Modules.SelectMany(m => m.Dtcs).Select(d => d.Code));

                var clear = bench.Panel(new Diagnostic.ClearDtcOperationWorker(bench.Proxy, bench.Dispatcher, bench.Protocol, scripts.clearDTCScripts));
                Assert.Null(bench.Run(clear).Error);
                Assert.Contains(bench.DeviceLogOfLastOperation(), l => l.Contains("script 1 (3 bytes"));
                bench.Server.ClearDTCScan(scan.Id);
                Assert.Throws<Grpc.Core.RpcException>(() => bench.Server.ClearDTCScan(scan.Id));
            }
        }
    }

    [Collection("Simulated device")]
    public class DatalogJobTests : DeviceJobs
    {
        // Datalog (LogPanel): the setup script runs, the measures the ECU answers are enabled on the
        // device; a recording keeps the samples the device logs (as LogViewModel keeps them in its
        // session; its gauges need WPF), and the stopped recording is the file that is uploaded;
        // the teardown script ends it.
        [Fact]
        public void MeasuresAreEnabledSamplesRecordedAndTheFileUploaded()
        {
            using (var bench = new Bench())
            {
                ATEcuDatalog datalog = bench.Server.GetAvailableDataLogsAsync(bench.Protocol).Result;
                var setup = bench.Panel(new Operations.Datalog.DatalogSetupWorker(bench.Proxy, bench.Dispatcher, datalog.SetupScript, bench.Protocol, ATEcuList.DATALOG_OPERATION_NAME));
                Assert.Null(bench.Run(setup).Error);
                var enabling = bench.Panel(new Operations.Datalog.DatalogMeasureEnablingWorker(bench.Proxy, bench.Dispatcher, datalog.Measures, ATEcuList.DATALOG_OPERATION_NAME));
                var enabled = (List<ATDatalogMeasure>)bench.Run(enabling).Result;
                Assert.Equal(new ushort[] { 1, 2 }, enabled.Select(m => m.Did));

                var session = new Hardware.Logs.RecordSession(bench.Device);
                enabled.ForEach(session.AddMeasure);
                bench.Device.ResetMemorySlots();
                session.Start(true);
                for (int tick = 0; tick < 3; tick++)
                    Assert.True(bench.Device.PollLogs(session, 50));
                session.Stop();
                Hardware.Logs.SamplesDescriptor recording = Hardware.Logs.SamplesDescriptor.FromSamples(session.RecordedSamples());
                Assert.Equal(new ushort[] { 1, 2, 1, 2, 1, 2 }, recording.Sample.Select(x => x.MeasureId));

                using (MemoryStream file = recording.ToStream())
                {
                    var uploaded = (Hardware.Logs.SamplesDescriptor)new System.Xml.Serialization.XmlSerializer(typeof(Hardware.Logs.SamplesDescriptor)).Deserialize(new MemoryStream(file.ToArray()));
                    Assert.Equal(recording.Sample.Select(x => x.Value), uploaded.Sample.Select(x => x.Value));
                    bench.Proxy.UploadDatalogs(bench.Protocol, file, datalog.Measures.Count, enabled.Count, 1000, "Third gear pull").Wait();
                }
                var teardown = bench.Panel(new Operations.Datalog.DatalogTearDownWorker(bench.Proxy, bench.Dispatcher, datalog.TeardownScript, bench.Protocol, ATEcuList.DATALOG_OPERATION_NAME));
                Assert.Null(bench.Run(teardown).Error);

                // A teardown that fails says so on the console.
                var failing = bench.Panel(new Operations.Datalog.DatalogTearDownWorker(bench.Proxy, bench.Dispatcher, new ATDatalogScript(Encoding.UTF8.GetBytes("fail No answer")), bench.Protocol, ATEcuList.DATALOG_OPERATION_NAME));
                Assert.NotNull(bench.Run(failing).Error);
                Assert.Equal(ProgressType.ERROR, bench.Printed.Last().Key);
            }
        }
    }

    [Collection("Simulated device")]
    public class DeviceUpdateAndUnlockTests : DeviceJobs
    {
        // Firmware and bootloader updates (the main window's menu, UpgradeFile): the worker puts the
        // device in its bootloader, which flashes the file's image; the device restarts locked.
        [Fact]
        public void FirmwareAndBootloaderAreFlashedAndTheDeviceRestarts()
        {
            using (var bench = new Bench())
            {
                var window = WpfStandIn.Uninitialized<MainWindow>();
                typeof(MainWindow).GetField("progressBar", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, new System.Windows.Controls.ProgressBar());

                foreach (var (block, size) in new[] { (1, 482816), (0, 40448) })
                {
                    Assert.Null(bench.Run(new UpgradeWorker(window, bench.Proxy, block, Bench.Pattern(size, block))).Error);
                    Assert.EndsWith(string.Format("flash {0}: {1} bytes", block, size), Encoding.UTF8.GetString(bench.Device.GetLogs()).Split('\n').Where(l => l.Contains(" flash ")).Last().TrimEnd());
                    Assert.Equal(DeviceMode.Locked, bench.Device.GetDeviceMode());
                }
            }
        }

        // The unlock itself (UnlockWorker, which the main window starts when a device arrives): a
        // device whose unlock period runs is not asked again, so the start goes on; a locked one
        // is, the server refuses the answer, and the program shows the server's message; the
        // device stays locked.
        [Fact]
        public void TheUnlockIsAskedOfALockedDeviceAndRefusedWithTheServersMessage()
        {
            using (var bench = new Bench())
            {
                Assert.Null(bench.Run(new UnlockWorker(null, bench.Proxy, bench.Dispatcher)).Error);

                bench.Device.Lock();
                string serverMessage = Assert.ThrowsAsync<Hardware.Exceptions.UnlockException>(() => bench.Server.ProcessUnlockChallengeAsync(new byte[16])).Result.Message;

                RunWorkerCompletedEventArgs done = bench.Run(new UnlockWorker(null, bench.Proxy, bench.Dispatcher));

                Assert.IsType<Hardware.Exceptions.UnlockException>(done.Error);
                Assert.Equal(serverMessage, done.Error.Message);
                Assert.Equal(DeviceMode.Locked, bench.Device.GetDeviceMode());
            }
        }

        // A device unplugged (MwProxy.DisableGui marks it disconnected) and plugged in again: the
        // arrival's UnlockWorker opens it afresh and reads its mode, so the start goes on.
        [Fact]
        public void ARepluggedDeviceIsOpenedAfreshAndItsModeRead()
        {
            using (var bench = new Bench())
            {
                BritetecInterface first = bench.Device;
                Usb.UsbInterface.Present = false;
                try
                {
                    typeof(MwProxy).GetMethod("DisableGui", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bench.Proxy, null);
                }
                finally
                {
                    Usb.UsbInterface.Present = true;
                }
                Assert.Equal(DeviceMode.Disconnected, bench.Proxy.DeviceMode);

                Assert.Null(bench.Run(new UnlockWorker(null, bench.Proxy, bench.Dispatcher)).Error);

                Assert.NotSame(first, bench.Device);
                Assert.Equal(DeviceMode.Master, bench.Proxy.DeviceMode);
            }
        }
    }

    /// <summary>Files a test makes, removed after it; backups go to the backup folder.</summary>
    internal sealed class TempFiles : IDisposable
    {
        private readonly string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DeviceJobTests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> made = new List<string>();

        public TempFiles() => Directory.CreateDirectory(folder);

        public string Path(string name) => System.IO.Path.Combine(folder, name);

        public string Write(string name, byte[] data)
        {
            File.WriteAllBytes(Path(name), data);
            return Path(name);
        }

        public string Add(string file)
        {
            made.Add(file);
            return file;
        }

        /// <summary>The backup the worker told the panel it made (BackupCreatedAtLocation).</summary>
        public string Backup(IEnumerable<KeyValuePair<ProgressType, string>> printed)
        {
            string prefix = string.Format(Properties.Resources.BackupCreatedAtLocation, "\u0001").Split('\u0001')[0];
            string message = printed.Last(p => p.Key == ProgressType.INFO && p.Value.StartsWith(prefix)).Value;
            return Add(message.Substring(prefix.Length, message.Length - string.Format(Properties.Resources.BackupCreatedAtLocation, string.Empty).Length));
        }

        public void Dispose()
        {
            made.ForEach(File.Delete);
            Directory.Delete(folder, true);
        }
    }
}
