/*
 * Starts ECU operations from the panel by building an operation worker, wiring it to cxu's print
 * callbacks and running it in the background. WriteOriginal and IdentifyFromServer run straight
 * away. WriteFrf first asks for a file and a confirmation. Each started worker is stored as both
 * OperationWorker and RedoOperationWorker before RunWorkerAsync is called. MiddleWareProxy.IsReady
 * is cleared on entry, and the WriteFrf branches that start nothing set it back to true.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Britetec.Tools;
using Britetec.Operations;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Models;
using Britetec.Properties;
using Application = System.Windows.Application;
namespace Britetec
{
  /// Logique d'interaction pour OperationPanel.xaml
  public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
  {
    private sealed partial class jv
    {
      internal void WriteOriginal(ATAction atAction)
      {
        // Marks the proxy not ready before the worker exists, so it stays busy from here until
        // something sets IsReady true again.
        this.cxu.MiddleWareProxy.IsReady = false;
        this.cxu.Writing = true;
        AbstractEcuOperationWorker recvWorker = new WriteOriginalOperationWorker(this.cxu.MiddleWareProxy, this.cxu.Dispatcher, this.cxu.CurrentProtocol)
        {
          NetworkUsage = this.cxw,
          DoPrintHeader = cxu.PrintTitle,
          DoPrintMessage = cxu.PrintMessage,
          DoPrintUri = cxu.PrintTitle
        };
        recvWorker.ProgressChanged += cxu.PrintTitle;
        // The handler is cached in cxx, so it is created on the first call and every later call
        // passes that same delegate instance to dfw.
        recvWorker.dfw(cxx ?? (cxx = new RunWorkerCompletedEventHandler(OnWriteOriginalCompleted)));
        this.cxu.OperationWorker = recvWorker;
        // Both properties now refer to one worker instance.
        this.cxu.RedoOperationWorker = recvWorker;
        cxu.cvd();
        // Every handler and callback is attached before the run starts.
        recvWorker.RunWorkerAsync();
      }

      internal void OnWriteOriginalCompleted(object sender, RunWorkerCompletedEventArgs e)
      {
        // Completion goes to PrintTitle, the same method that receives progress and header output.
        this.cxu.PrintTitle(sender, e);
      }

      [AsyncStateMachine(typeof(jx))]
      internal void StartAsyncOperation(ATAction atAction)
      {
        OperationPanel.jv.jx stateMachine = new OperationPanel.jv.jx();
        stateMachine.cyq = AsyncVoidMethodBuilder.Create();
        stateMachine.cyr = this;
        // A state of -1 means the machine has not run yet, and Start runs it synchronously up to
        // its first await.
        stateMachine.cyp = -1;
        stateMachine.cyq.Start<OperationPanel.jv.jx>(ref stateMachine);
      }

      internal void IdentifyFromServer(ATAction atAction)
      {
        // The object keeps this in czb, and its cza field receives the worker below, so czc, which
        // is passed to dfw, is reached through that same object.
        OperationPanel.ka ka = new OperationPanel.ka()
        {
          czb = this
        };
        this.cxu.MiddleWareProxy.IsReady = false;
        this.cxu.Writing = true;
        // OperationNameEN is looked up with the invariant culture, while OperationName follows the
        // current resource culture.
        ka.cza = new IdentifyOperationWorker(this.cxu.MiddleWareProxy, this.cxu.Dispatcher, this.cxu.CurrentProtocol)
        {
          NetworkUsage = this.cxw,
          DoPrintHeader = cxu.PrintTitle,
          DoPrintMessage = cxu.PrintMessage,
          DoPrintUri = cxu.PrintTitle,
          OperationName = Britetec.Properties.Resources.FileFromServer,
          OperationNameEN = Britetec.Properties.Resources.ResourceManager.GetString(am.st(-495374333), CultureInfo.InvariantCulture),
          ShowElapsedTime = false,
          EcuIsIdentifiable = this.cxu.CanIdentify,
          EcuIsReadable = this.cxu.IsReadable,
          EcuIsWritable = this.cxu.IsWritable
        };
        (ka.cza as IdentifyOperationWorker).djn(true);
        ka.cza.ProgressChanged += cxu.PrintTitle;
        ka.cza.dfw(new RunWorkerCompletedEventHandler(ka.czc));
        this.cxu.OperationWorker = ka.cza;
        this.cxu.RedoOperationWorker = ka.cza;
        cxu.cvd();
        ka.cza.RunWorkerAsync();
      }

      internal void WriteFrf(ATAction atAction)
      {
        OperationPanel.kd kd = new OperationPanel.kd()
        {
          czu = this
        };
        this.cxu.MiddleWareProxy.IsReady = false;
        OpenFileDialog dlgOpenFile = new OpenFileDialog()
        {
          Title = Britetec.Properties.Resources.SelectFrfToWrite,
          CheckFileExists = true,
          Filter = string.Format(am.st(-495378524), Britetec.Properties.Resources.FrfFiles, Britetec.Properties.Resources.AllFiles)
        };
        // blurOverlay is shown only while the file dialog is open and is collapsed on both branches that
        // follow.
        this.cxu.ctj.blurOverlay.Visibility = Visibility.Visible;
        bool? nullable1 = dlgOpenFile.ShowDialog(Application.Current.MainWindow);
        // GetValueOrDefault turns a null dialog result into false, so null is handled the same as
        // Cancel.
        bool flag2 = !nullable1.GetValueOrDefault();
        if (flag2)
        {
          // The overlay is collapsed on this branch and the next, so it never stays visible after
          // the dialog closes.
          this.cxu.ctj.blurOverlay.Visibility = Visibility.Collapsed;
          this.cxu.MiddleWareProxy.IsReady = true;
        }
        else
        {
          this.cxu.ctj.blurOverlay.Visibility = Visibility.Collapsed;
          // An empty name logs an error, sends telemetry, prints an info line and restores IsReady
          // without writing.
          bool flag3 = string.IsNullOrEmpty(dlgOpenFile.FileName);
          if (flag3)
          {
            OperationPanel.csp.Error(am.st(-495377925));
            this.cxu.MiddleWareProxy.SendTelemetry(this.cxu.CurrentProtocol, am.st(-495378011), am.st(-495377925), new long?(), true);
            this.cxu.PrintMessage(ProgressType.Info, am.st(-495377999), am.st(-495377999), true);
            this.cxu.MiddleWareProxy.IsReady = true;
          }
          else
          {
            // The prompt shows only the file name part of the chosen path.
            MessageBoxResult messageBoxResult = ATMessageBox.dya(Application.Current.MainWindow, string.Format(Britetec.Properties.Resources.AreYouSureYouWantToWriteEcu, Path.GetFileName(dlgOpenFile.FileName)), Britetec.Properties.Resources.WriteEcu, MessageBoxButton.YesNo, false);
            // Only an explicit No aborts; any other result goes on to the write.
            bool flag1_1 = messageBoxResult == MessageBoxResult.No;
            if (flag1_1)
            {
              this.cxu.MiddleWareProxy.IsReady = true;
            }
            else
            {
              // Writing is set only once the user has confirmed, so the cancelled paths leave it
              // unchanged.
              this.cxu.Writing = true;
              kd.czt = new WriteFrfOperationWorker(this.cxu.MiddleWareProxy, this.cxu.Dispatcher, this.cxu.CurrentProtocol)
              {
                NetworkUsage = this.cxw,
                DoPrintHeader = cxu.PrintTitle,
                DoPrintMessage = cxu.PrintMessage,
                DoPrintUri = cxu.PrintTitle,
                FilePath = dlgOpenFile.FileName
              };
              kd.czt.ProgressChanged += cxu.PrintTitle;
              kd.czt.dfw(new RunWorkerCompletedEventHandler(kd.czv));
              this.cxu.OperationWorker = kd.czt;
              this.cxu.RedoOperationWorker = kd.czt;
              // Unlike the other two launchers, this path does not call cxu.cvd before starting
              // the worker.
              kd.czt.RunWorkerAsync();
            }
          }
        }
      }

      [StructLayout(LayoutKind.Auto)]
      internal partial struct jw : IAsyncStateMachine
      {
        public int state;
        public AsyncVoidMethodBuilder builder;
        public jv owner;
        /// <summary>
        /// Besides the dialog, flags and ECU data, the struct keeps awaiters for an ATEcuLayout
        /// task and a bool task, so their state survives each suspension.
        /// </summary>
        private jy scope;
        private OpenFileDialog openFileDialog;
        private bool firstCondition;
        private ATEcuLayout ecuLayout;
        private bool secondCondition;
        private bool thirdCondition;
        private EcuData ecuData;
        private TaskAwaiter<ATEcuLayout> layoutAwaiter;
        private TaskAwaiter<bool> boolAwaiter;
      }
    }
  }
}
