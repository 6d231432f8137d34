using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Operations;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The operation panel's console under the WPF stand-ins of WpfStandIn.cs. The panel's
    /// constructor registers it with the main window, whose fields Mono can't load, so the panel gets
    /// its base's construction, its proxy, the SW ids' store, the elements its XAML names and the
    /// read protocol of the server stand-in's ECU list. PrintHeader, PrintMessage and PrintUri hand
    /// their writers to the panel's dispatcher, which runs them at once on its own thread: the
    /// writers are run here as it runs them, and a worker on the panel's thread (the simulated
    /// device's tests, one at a time) prints through PrintMessage. (Signatures and fields name no
    /// WPF type: the runner reads them before the stand-ins are in place.)
    /// </summary>
    [Collection("Simulated device")]
    public class OperationConsoleTests
    {
        static OperationConsoleTests() => WpfStandIn.Use();

        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly object panel;
        private readonly object protocol;

        public OperationConsoleTests() => Build(out panel, out protocol);

        // Apart from the constructor, which Mono compiles before the stand-ins are in place.
        private static void Build(out object panel, out object protocol)
        {
            var proxy = (MwProxy)FormatterServices.GetUninitializedObject(typeof(MwProxy));
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "OperationConsoleTests-" + Guid.NewGuid().ToString("N"))).FullName;
            var server = new ServerManager("http://127.0.0.1:5101/", folder, "1.0");
            ATProtocol readProtocol = server.GetEcuListAsync(false, "en", false).Result.Key.GetProtocol(100, 1, 10);
            Directory.Delete(folder, true);
            var operationPanel = (OperationPanel)FormatterServices.GetUninitializedObject(typeof(OperationPanel));
            typeof(UserControl).GetConstructor(Type.EmptyTypes).Invoke(operationPanel, null);
            typeof(OperationPanel).GetField("orderedMessages", Hidden).SetValue(operationPanel, new SortedDictionary<int, string>());
            operationPanel.MiddleWareProxy = proxy;
            operationPanel.InitializeComponent();
            operationPanel.SetValue(OperationPanel.CurrentProtocolProperty, readProtocol);
            panel = operationPanel;
            protocol = readProtocol;
        }

        /// <summary>Runs the panel's writer of that name with those fields, as the dispatcher runs it.</summary>
        private void Write(string writer, string method, params (string Field, object Value)[] fields)
        {
            Type type = typeof(OperationPanel).GetNestedType(writer, BindingFlags.NonPublic);
            object instance = Activator.CreateInstance(type, true);
            type.GetField("Panel").SetValue(instance, panel);
            foreach (var (field, value) in fields)
            {
                type.GetField(field).SetValue(instance, value);
            }
            type.GetMethod(method, Hidden).Invoke(instance, null);
        }

        private void Message(string method, string message, BritetecInterface.ProgressType type = BritetecInterface.ProgressType.INFO)
            => Write("MessageWriter", method, ("Message", message), ("Progress", type), ("LogMessage", message), ("AddLineBreak", true));

        [Fact]
        public void AnOperationsHeaderMessagesLinkAndCompatibleProtocolsButtonReachTheConsoleAndItsExport()
        {
            typeof(OperationPanel).GetMethod("AppendSeparatorParagraph", Hidden).Invoke(panel, null);
            var header = new ATOperationHeader { VehicleData = "Golf 2.0 TDI", EcuData = "EDC17C46", Operation = "info" };
            Write("HeaderWriter", "WriteHeader", ("Header", header));
            Message("AppendProgressMessage", "Reading the ECU");
            Message("AppendProgressMessage", "Read refused", BritetecInterface.ProgressType.ERROR);
            Write("LinkWriter", "AppendLink", ("Url", @"C:\Reads\golf.bin"), ("Label", "golf.bin"), ("UseInternalNavigation", true));
            // PrintMessage hands a message holding the marker to AppendCompatibleButton; one holding
            // nothing else gives no button.
            Message("AppendCompatibleButton", "COMPATIBLE_PROTOCOLS EDC17C46");
            Message("AppendCompatibleButton", "COMPATIBLE_PROTOCOLS");

            var box = (RichTextBox)typeof(OperationPanel).GetField("DebugBox", Hidden).GetValue(panel);
            Assert.Single(box.Document.Blocks);
            List<Inline> inlines = ((Paragraph)box.Document.Blocks.LastBlock).Inlines.ToList();
            Assert.Equal("golf.bin", ((Run)inlines.OfType<Hyperlink>().Single().Inlines.Single()).Text);
            DynamicColorButton button = inlines.OfType<InlineUIContainer>().Select(c => c.Child).OfType<DynamicColorButton>().Single();
            Assert.Equal(Britetec.Properties.Resources.CompatibleProtocolsBtn, button.Text);
            Assert.Same(protocol, button.ATProtocolProperty);
            Run error = inlines.OfType<Run>().Single(r => r.Text.StartsWith("Read refused"));
            Assert.Same(System.Windows.Media.Brushes.Red, error.Foreground);

            string export = ((OperationPanel)panel).ConsoleContent;
            string[] lines = export.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "INFO\t", ((ATProtocol)protocol).Method.FullName + "Golf 2.0 TDI", "EDC17C46" + header.InternationalizedOperation }, lines.Take(3));
            Assert.Equal(new[] { "Reading the ECU", "Read refused", @"C:\Reads\golf.bin" }, lines.Skip(4));
            Assert.DoesNotContain("COMPATIBLE_PROTOCOLS", export);
        }

        // A progress line's text holds the marker; when no line starts after the last one, the next
        // goes at the console's end.
        [Fact]
        public void AProgressLineAfterOneThatEndsTheConsoleGoesAtItsEnd()
        {
            Message("AppendProgressMessage", "Reading PROGRESS_LINE 10%");
            Message("AppendProgressMessage", "Reading PROGRESS_LINE 20%");

            Assert.Contains("Reading PROGRESS_LINE 20%", ((OperationPanel)panel).ConsoleContent);
        }

        // A worker's messages (a script run on the device, as the development mode's run) go through
        // its UpdateProgress to the panel's PrintMessage, which the panel hands its workers, and its
        // writers; the VIN and the software ids (by their place) among them become the panel's.
        [Fact]
        public void AWorkersMessagesReachTheConsoleWithTheVinAndSoftwareIdsTheyGive()
        {
            using (var bench = new Bench())
            {
                // This thread's panel, as the worker's dispatcher is this thread's.
                Build(out object onThisThread, out _);
                var operationPanel = (OperationPanel)onThisThread;
                byte[] script = Encoding.UTF8.GetBytes("message INFO Vehicle &WVWZZZ1KZAW000001&\nmessage INFO SW ID: 2.0281017\nmessage INFO SW ID: 1.03L906018AB\nmessage WARNING Battery low");
                var worker = new GenericScriptWorker(bench.Proxy, bench.Dispatcher, nameof(Properties.Resources.ClickedExecuteDownload), script, false, bench.Protocol);
                worker.DoPrintMessage = (AbstractOperationWorker.PrintMessageDelegate)Delegate.CreateDelegate(
                    typeof(AbstractOperationWorker.PrintMessageDelegate), operationPanel, typeof(OperationPanel).GetMethod("PrintMessage", Hidden));
                Assert.Null(bench.Run(worker).Error);

                Assert.Equal("WVWZZZ1KZAW000001", operationPanel.VIN);
                Assert.Equal(string.Join(StringResources.GetString(-495331349), "03L906018AB", "0281017"), operationPanel.SW_ID);
                string[] lines = operationPanel.ConsoleContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "Vehicle &WVWZZZ1KZAW000001&", "SW ID: 2.0281017", "SW ID: 1.03L906018AB", "Battery low" }, lines.Take(4));
            }
        }
    }
}
