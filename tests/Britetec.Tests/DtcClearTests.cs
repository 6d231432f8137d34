using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The DTC panel's Clear under the WPF stand-ins of WpfStandIn.cs: the panel is made by its own
    /// constructor, beside a main window that has only its progress bar. Its worker runs on its own
    /// thread, as BackgroundWorker runs it, and its end comes back to this thread's dispatcher, which
    /// the test pumps. Mono's Dispatcher.Invoke from another thread never returns (it pushes a frame
    /// on the calling thread), and a worker that reaches the device ends with one (closing its
    /// download box): here the worker's interface is closed, so it ends at its first device command,
    /// before any. (Signatures and fields name no WPF type: the runner reads them before the
    /// stand-ins are in place.)
    /// </summary>
    [Collection("Simulated device")]
    public class DtcClearTests
    {
        static DtcClearTests() => WpfStandIn.Use();

        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        // Clear pressed before any Read: the panel loads the DTC scripts as the read does and starts
        // its clear worker with them; the worker's error (the interface closed) is shown in the
        // panel, which is ready again. A failed start would instead show the ErrorClearDTC box.
        [Fact]
        public void ClearBeforeAnyReadLoadsTheScriptsAndRunsTheClearWorker()
        {
            using (var bench = new Bench())
            {
                SynchronizationContext before = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new DispatcherContext(bench.Dispatcher));
                try
                {
                    MwProxy proxy = Bench.NewProxy(bench.Server);
                    Assert.True(proxy.Connect());
                    proxy.Interface.Close();
                    var window = WpfStandIn.Uninitialized<MainWindow>();
                    typeof(MainWindow).GetField("progressBar", Hidden).SetValue(window, new System.Windows.Controls.ProgressBar());
                    var panel = new DTCPanel(window, proxy) { CurrentProtocolForDiag = bench.Protocol };

                    typeof(DTCPanel).GetMethod("btClearDTC_Click", Hidden).Invoke(panel, new object[] { null, null });
                    DateTime end = DateTime.UtcNow.AddSeconds(20);
                    while (!panel.ShowErrorClearDTCMessage && DateTime.UtcNow < end)
                    {
                        var frame = new DispatcherFrame();
                        bench.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                        Dispatcher.PushFrame(frame);
                        Thread.Sleep(10);
                    }

                    Assert.True(panel.ShowErrorClearDTCMessage);
                    Assert.False(panel.ShowClearingDTCMessage);
                    Assert.True(proxy.IsReady);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(before);
                }
            }
        }

        /// <summary>
        /// Posts to the dispatcher, as WPF's DispatcherSynchronizationContext (which Mono lacks) does,
        /// so the panel's awaits and its worker's end come back to its thread.
        /// </summary>
        private sealed class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public DispatcherContext(Dispatcher dispatcher) => this.dispatcher = dispatcher;

            public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => d(state)));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
