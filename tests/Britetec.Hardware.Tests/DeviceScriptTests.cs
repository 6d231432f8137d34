using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using Britetec.Usb;
using Xunit;
using static Britetec.Hardware.BritetecInterface;
using static Britetec.Hardware.Scripts.ScriptExecutor;

namespace Britetec.Hardware.Tests
{
    /// <summary>The tests that unlock the simulated device run one at a time, after the others.</summary>
    [CollectionDefinition("Unlocked device", DisableParallelization = true)]
    public class UnlockedDeviceCollection
    {
    }

    /// <summary>
    /// The interface's script members and modes on the simulated device, from behind the unlock
    /// (UsbInterface.UnlockForTest). The handlers stand where the workers pass theirs
    /// (AbstractEcuOperationWorker's, which open WPF windows that Mono can't show).
    /// </summary>
    [Collection("Unlocked device")]
    public class DeviceScriptTests : IDisposable
    {
        private readonly BritetecInterface device = new BritetecInterface(8137, 131, 13854, 1, null);

        public DeviceScriptTests()
        {
            UsbInterface.UnlockForTest();
        }

        public void Dispose()
        {
            device.Lock();
            device.Dispose();
        }

        private void Run(string code, UserFeedbackHandler userFeedback = null, UserChallengeHandler userChallenge = null)
        {
            device.ExecuteScript(new ATCustomScript(Encoding.UTF8.GetBytes(code)), null, userFeedback, null, "test", userChallenge);
        }

        private string Slot(string name) => Encoding.UTF8.GetString(device.GetNamedSlot(name) ?? new byte[0]);

        // The download window's request and a question reach the user-feedback handler with their
        // text, type, buttons and request; the answer goes back: Yes lets the script go on, No stops it.
        [Fact]
        public void AScriptsQuestionReachesTheHandlerAndItsAnswerGoesBack()
        {
            const string script = "ask INFO LEFT DisplayMsgHw Downloading the loader\nask IMPORTANT YES_NO Message Is the ignition on?\nslot GOT_ON 1";
            var asked = new List<Tuple<string, UserFeedbackType, UserFeedbackButton, Britetec.Hardware.ServerManager.ServerRequestType>>();
            UserFeedbackHandler answer(UserFeedbackResult result) => (message, type, buttons, timeout, request) =>
            {
                asked.Add(Tuple.Create(message, type, buttons, request));
                return request == Britetec.Hardware.ServerManager.ServerRequestType.Message ? result : UserFeedbackResult.NONE;
            };

            Run(script, answer(UserFeedbackResult.RIGHT));
            Assert.Equal(new[]
            {
                Tuple.Create("Downloading the loader", UserFeedbackType.INFO, UserFeedbackButton.LEFT, Britetec.Hardware.ServerManager.ServerRequestType.DisplayMsgHw),
                Tuple.Create("Is the ignition on?", UserFeedbackType.IMPORTANT, UserFeedbackButton.YES_NO, Britetec.Hardware.ServerManager.ServerRequestType.Message)
            }, asked);
            Assert.Equal("1", Slot("GOT_ON"));

            device.ResetMemorySlots();
            Assert.Throws<ScriptCancelledException>(() => Run(script, answer(UserFeedbackResult.NO)));
            Assert.Null(device.GetNamedSlot("GOT_ON"));
        }

        // A challenge goes to the challenge handler with its title, message and caption; the
        // confirmed response goes back to the script, one not confirmed (or no handler) stops it.
        [Fact]
        public void AChallengeGoesToItsHandlerAndTheResponseToTheScript()
        {
            const string script = "challenge PIN Immobiliser|Enter the code on the key tag|Code";
            string[] shown = null;
            Run(script, userChallenge: (title, message, caption, type, buttons, timeout) =>
            {
                shown = new[] { title, message, caption };
                return new UserChallengeResult(UserChallengeStatus.CONFIRMED, Encoding.UTF8.GetBytes("4711"));
            });
            Assert.Equal(new[] { "Immobiliser", "Enter the code on the key tag", "Code" }, shown);
            Assert.Equal("4711", Slot("PIN"));

            Assert.Throws<ScriptCancelledException>(() => Run(script, userChallenge: (title, message, caption, type, buttons, timeout) =>
                new UserChallengeResult(UserChallengeStatus.NOT_CONFIRMED, null)));
            Assert.Throws<ScriptCancelledException>(() => Run(script));
        }

        // Each message comes with its type (a type the program doesn't know as INFO); a missing VR
        // ends the script as ScriptVrMissingException with the VR and the vehicle's VIN.
        [Fact]
        public void MessagesKeepTheirTypeAndAMissingVrEndsTheScript()
        {
            var messages = new List<string>();
            device.MessageEvent += (type, message) => messages.Add(type + " " + message);
            Run("message MESSAGE FIRMWARE_UPGRADE_NEEDED\nmessage WARNING Battery low\nmessage BLINK Lamp");
            Assert.Equal(new[] { "MESSAGE FIRMWARE_UPGRADE_NEEDED", "WARNING Battery low", "INFO Lamp", "INFO script 1: done" }, messages);

            var missing = Assert.Throws<ScriptVrMissingException>(() => Run("slot VIN WAUZZZ8W0JA000001\nvr_missing SERVER_FILE 03L906018JL_0003"));
            Assert.Equal(new[] { "SERVER_FILE", "03L906018JL_0003", "WAUZZZ8W0JA000001" }, new[] { missing.MissingVrType, missing.MissingVrId, missing.Vin });
        }

        // An ECU operation runs the script the device is handed for it (scripts.json), with the
        // protocol, and the handlers the worker passes.
        [Fact]
        public void AnEcuOperationRunsItsScriptAndFillsTheSlotsTheProgramReads()
        {
            var protocol = new ServerManager("http://127.0.0.1:5101/", Path.Combine(Path.GetTempPath(), "Britetec.Hardware.Tests"), "1.0").GetEcuListAsync(false, "en", false).Result.Key.GetProtocol(100, 1, 10);
            device.ExecuteEcuOperation(protocol, "identify", new List<Britetec.Hardware.Models.ATScriptParameter>(), null, null, null);
            Assert.Equal("WAUZZZ8W0JA000001", Slot("VIN"));
            Assert.Equal("SIM0000001", Slot("SWID"));
            Assert.Contains("script identify (", Encoding.UTF8.GetString(device.GetLogs()));
        }

        // A slave device reports its mode (the start's Operation) and its master; its blocks come
        // bare in slave mode and behind the master header in master mode. A master is the start's
        // ProgrammingWait, bound to no master.
        [Fact]
        public void ASlaveDeviceReportsItsMasterAndItsBlocksComeBare()
        {
            UsbInterface.UnlockForTest(0x2A);
            Assert.Equal(DeviceMode.Slave, device.GetDeviceMode());
            Assert.Equal(DeviceMode.Operation, device.GetDeviceMode());
            Assert.Equal(0x2Au, device.GetMasterId());

            var block = new byte[] { 1, 2, 3, 4, 5 };
            device.SendEcuData(DeviceMode.Slave, DataType.DFLASH, 3, block);
            Assert.Equal(block, device.DownloadData(DeviceMode.Slave, DataType.DFLASH, 3));
            var master = new MasterEcuData("EDC17");
            byte[] withHeader = device.DownloadData(DeviceMode.Master, DataType.DFLASH, 3);
            Assert.Equal(MasterEcuData.HEADER_SIZE + block.Length, withHeader.Length);
            master.AddDFlashData(withHeader);
            Assert.Equal(block, master.GetDFlashData(0));

            UsbInterface.UnlockForTest();
            Assert.Equal(DeviceMode.ProgrammingWait, device.GetDeviceMode());
            Assert.Equal(0u, device.GetMasterId());
        }

        // The desktop-log item saves what DownloadLogs gives as a .zip: the device's log is in it.
        [Fact]
        public void DownloadedLogsAreAZipOfTheDevicesLog()
        {
            device.ResetMemorySlots();
            using (var archive = new ZipArchive(new MemoryStream(device.DownloadLogs())))
            using (var reader = new StreamReader(archive.GetEntry("interface.log").Open()))
                Assert.Contains("slots cleared", reader.ReadToEnd());
        }
    }
}
