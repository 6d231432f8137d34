using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Models;
using IniParser;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The jobs of the operation panel that run without a window: its file dialogs' filters
    /// and the backup it writes after an identification. (The write button, the export button, the
    /// voltage monitor's thread, the VR notice and the view's elements are WPF's and are not run here;
    /// the build checks that the view's handlers and the names its code behind uses exist.)
    /// </summary>
    public class OperationPanelJobTests
    {
        static OperationPanelJobTests() => WpfStandIn.Use();

        private static AbstractOperations Operations(string name, MwProxy proxy) =>
            (AbstractOperations)Activator.CreateInstance(typeof(AbstractOperations).Assembly.GetType("Britetec.Controllers." + name), proxy);

        /// <summary>
        /// WPF's FileDialog.Filter takes "label|patterns" pairs and refuses anything else.
        /// </summary>
        private static void AssertValidFilter(string filter)
        {
            string[] parts = filter.Split('|');
            Assert.True(parts.Length % 2 == 0, filter);
            Assert.DoesNotContain(parts, string.IsNullOrWhiteSpace);
        }

        // The read's save dialog, the write's and recovery's open dialogs and the slave
        // panel's dialogs get a valid filter, also where the master's filters (hidden strings) are
        // empty; a backup filter names its extension once, whether or not it starts with a dot.
        [Fact]
        public void FileDialogFiltersStayValidWhenAHiddenFilterIsEmpty()
        {
            AbstractOperations master = Operations("MasterOperations", null);
            AbstractOperations slave = Operations("SlaveOperations", null);

            AssertValidFilter(AbstractOperations.DialogFilter(master.ReadFileFilter));
            AssertValidFilter(AbstractOperations.DialogFilter(master.WriteFileFilter, master.BackupFileFilter));
            AssertValidFilter(AbstractOperations.DialogFilter(slave.ReadFileFilter));
            AssertValidFilter(AbstractOperations.DialogFilter(slave.BackupFileFilter));
            Assert.EndsWith("|*.slave", slave.BackupFileFilter);
        }

        // A backup made after an identification has the identification's ini as its
        // metadata (MasterOperations.WriteZipBackup, which needs the running App for its help page);
        // that ini names the ECU type, so the backup is loaded back as recovery data for its layout.
        [Fact]
        public void BackupAfterIdentificationIsLoadedBackForItsLayout()
        {
            const BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;
            var proxy = WpfStandIn.Uninitialized<MwProxy>();
            // Its own cache folder: the other test classes run alongside with theirs.
            string cache = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), nameof(OperationPanelJobTests))).FullName;
            var server = new ServerManager("http://127.0.0.1:5101/", cache, "1.0");
            typeof(MwProxy).GetField("mServerMgr", hidden).SetValue(proxy, server);
            ATProtocol protocol = server.GetEcuListAsync(false, "en", false).Result.Key.GetProtocol(100, 1, 10);
            // An ECU type whose maker the identification knows.
            protocol.Ecu.Type = "EDC16";
            var identification = new IdentData(proxy, new List<string> { "MWID WVWZZZ1JZXW000001" }, protocol);
            var layout = JsonConvert.DeserializeObject<ATEcuLayout>(@"{ ""name"": ""EDC17"", ""iflash_count"": 1, ""iflash_size"": 16 }");

            string file = Path.GetTempFileName();
            try
            {
                using (var archive = new ZipArchive(new FileStream(file, FileMode.Create), ZipArchiveMode.Create))
                {
                    using (var entry = archive.CreateEntry("IFlash0.data").Open())
                        entry.Write(new byte[16], 0, 16);
                    using (var writer = new StreamWriter(archive.CreateEntry("metadata.ini").Open()))
                        new StreamIniDataParser().WriteData(writer, identification.ToIniData());
                }

                EcuData backup = Operations("MasterOperations", proxy).LoadEcuData(file, layout, 0);
                Assert.True(backup.IsValidRecoveryData(layout));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
