/*
 * Simulates initialize and read sessions on the operation panel. Each method prints a header built
 * from the current protocol's brand, model, engine, ECU and MCU names, then starts a background
 * task that fills a list of log lines chosen with Random. That task replays the list one line at a
 * time through the dispatcher, with short random pauses, and ends by printing the footer on the
 * dispatcher. The two methods share no state besides the panel's own members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using Britetec.Operations;
using ProgressType = Britetec.Hardware.AutotunerInterface.ProgressType;

namespace Britetec {
    /// <summary>
    /// OperationPanel.xaml 的互動邏輯
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// Marks the panel as identifying, prints the header and clears the identify button icon,
        /// then queues the simulated log on the thread pool. The task is not awaited, so the
        /// returned task completes once the work is queued, not when the log has finished.
        /// </summary>
        async Task FakeInitialize() {
            logger.Info("Now is faking Initialize");

            Identifying=true;
            // These names are read here, on the calling thread, so the background task only uses
            // the captured strings; a missing protocol part falls back to "Unknown".
            var deviceName=CurrentProtocol?.Brand?.Name??"Unknown";
            var ecuName=CurrentProtocol?.Ecu?.Name??"Unknown";
            // Argument {1} appears twice, so the model name shows after the brand and again after
            // "DIS:"; brand "A", model "B", engine "C", version "1" gives "A B C/VIN:1/DIS:B".
            var vehicleData=string.Format("{0} {1} {2}/VIN:{3}/DIS:{1}", CurrentProtocol?.Brand?.Name??string.Empty, CurrentProtocol?.Model?.Name??string.Empty, CurrentProtocol?.Engine?.Fullname??string.Empty, CurrentProtocol?.Model?.Version??string.Empty);
            PrintHeader(new ATOperationHeader {
                VehicleData=vehicleData,
                EcuData=CurrentProtocol?.Ecu?.Fullname??"Unknown",
                McuData=CurrentProtocol?.Method?.Mcu??string.Empty,
                Operation="fake INITIALIZE"
            });

            // The icon is changed through the dispatcher so the control is touched on its UI
            // thread.
            await Dispatcher.InvokeAsync(() => {
                IdentifyButton.IsActiveIcon=false;
            });

            Task.Run(async() => {
                await Task.Delay(500);
                var r=new Random();
                // Each entry pairs a severity with its text; the whole list is built before any
                // line is shown.
                var messages=new List<(ProgressType, string)>();
                messages.Add((ProgressType.UInfo, DateTime.Now.ToString("---------------------------------------------------------------------------------------------------- c:/Autotuner/Please.Show.Your.Tuning.World.Championship/documents/ 2026/02/07 16:28:01.409")));

                // 全局：BAT / 供電 / 溫度
                double bat=Math.Round(12.8+r.NextDouble()*2.5, 3);
                // r.Next(5) yields 0 to 4, so "<3" is a 3-in-5 chance; "<2" and "<4" further down
                // are 2 in 5 and 4 in 5, and r.Next(2)==0 is even odds.
                if(r.Next(5)<3) {
                    // bat lies from 12.8 to just under 15.3 and temp from 0.05 to just under 0.35,
                    // both rounded to three decimals.
                    double temp=Math.Round(0.05+r.NextDouble()*0.3, 3);
                    messages.Add((ProgressType.Debug, $"BAT:{bat}VDC Temp:{temp}"));
                }
                else {
                    messages.Add((ProgressType.Debug, $"BAT:{bat}VDC"));
                }

                // 初始化 / 建立連線 / 校正時間
                string[] initLines= {
                    "init",
                    "initialized",
                    "connect(.NET)",
                    "set UART single line",
                    "Measure DLC clock(multi-line)",
                    "set DLC role as master",
                    "Adj. timer"
                };
                // Exactly one of the seven init lines is always added, picked uniformly.
                messages.Add((ProgressType.UInfo, initLines[r.Next(initLines.Length)]));

                // 額外雰圍（低頻率）：interface
                if(r.Next(5)<2) {
                    string[] iface= {
                    "interface \"bootloader\"",
                    "Searching interfaces",
                    "interface(s) found.",
                    "1 interface(s) connected.",
                    "connected."
                };
                    messages.Add((ProgressType.UInfo, iface[r.Next(iface.Length)]));
                }

                // 連線記錄：Breezy id
                if(r.Next(5)<4) {
                    string hex="";
                    string chars="abcdefghijklmnopqrstuvwxyz0123456789_";
                    // Builds 17 characters drawn from the 37-character alphabet above.
                    for(int i=0; i<17; i++) hex+=chars[r.Next(chars.Length)];
                    messages.Add((ProgressType.Debug, $"Breezy id: 0x{hex}"));
                }

                // 連線配置 / 逾時設定（關鍵資訊）
                messages.Add((ProgressType.Debug, $"timeout conf:{deviceName}"));

                // 裝置探測與訊息
                if(r.Next(5)<2) messages.Add((ProgressType.UInfo, $"found As3Tune device. {r.Next(1, 10)}.{r.Next(0, 30)}.{r.Next(0, 100)}"));
                if(r.Next(2)==0) messages.Add((ProgressType.UInfo, $"found at3tune device type:0x{r.Next(1, 8)}.{r.Next(0, 50)}.{r.Next(0, 999)}"));
                if(r.Next(5)<3) {
                    int sn=r.Next(100000, 9999999);
                    messages.Add((ProgressType.UInfo, $"found serial id:{sn}"));
                }
                if(r.Next(2)==0) {
                    // Next's upper bound is exclusive: year 18–24, month 1–12, day 1–28, so every
                    // combination is a real calendar day.
                    int y=r.Next(18, 25);
                    int m=r.Next(1, 13);
                    int d=r.Next(1, 29);
                    messages.Add((ProgressType.UInfo, $"found firmware date: {d}/{m}/{y}"));
                }

                if(r.Next(10)<3) {
                    int len=r.Next(4, 16);
                    string left="";
                    // Each pass appends two uppercase hex digits, so 4 to 15 bytes give 8 to 30
                    // characters.
                    for(int i=0; i<len; i++) left+=r.Next(256).ToString("X2");
                    messages.Add((ProgressType.Info, $"Backdoor:[{left}"));
                }

                if(r.Next(2)==0) {
                    string[] apis= {
                    "Use SAE J1939 API",
                    "Use SAE J1939 API, 29bits CANID",
                    "Use CAN API with 11bits CANID",
                    "Use CAN API with 29bits protocol",
                    "Use CAN API with 29bits engineering",
                    "Use CAN API with 29bits livedata",
                    "Use CAN API with 11bits protocol"
                };
                    // 盡量多次，讓它像 log 裡反覆出現
                    int count=r.Next(2, 6);
                    // count is 2 to 5, and APIs may repeat because each pick is independent.
                    for(int i=0; i<count; i++) {
                        string api=apis[r.Next(apis.Length)];
                        // Ranges from 0x1000 to 0xFFFE, so always four uppercase hex digits,
                        // written straight after the API text with no separator.
                        string hex=r.Next(0x1000, 0xFFFF).ToString("X");

                        // 轉址一半機率
                        string extra;
                        if(r.Next(2)==0) {
                            extra=$"(SendId:0x7E{r.Next(1, 50)}, RecvId:0x7E{r.Next(1, 200)}, Size:{r.Next(1, 60)})";
                        }
                        else {
                            extra=$"(SendId:0x{r.Next(1, 100):X}, RecvId:0x{r.Next(1, 500):X})";
                        }

                        messages.Add((ProgressType.Info, $"{api}{hex}{extra}"));
                    }
                }

                if(r.Next(5)<2) {
                    int sz=r.Next(0x50, 0xFF);
                    messages.Add((ProgressType.UInfo, $"Size:0x{sz}"));
                }
                if(r.Next(4)==0) {
                    string[] faulty= {
                    "Force Flash size: 4MB",
                    "Forcast ROM 41CE0000, size after key info:39C40",
                    "Forcast ROM 7FB72000, size after key info:E000",
                    "Forcast ROM 40CE0000, size after key info:39C40",
                    "Forcast ROM 40CF0000, size after key info:39C40"
                };
                    messages.Add((ProgressType.Warn, faulty[r.Next(faulty.Length)]));
                }

                // This line and the closing run-time line at 159 are added on every run, both at
                // Error severity.
                messages.Add((ProgressType.Error, $"Read ECU Information from {ecuName}"));

                if(r.Next(5)<3) {
                    double rt=Math.Round(5.0+r.NextDouble()*20.0, 2);
                    double total=Math.Round(50.0+r.NextDouble()*300.0, 2);
                    messages.Add((ProgressType.Info, $"work done with run time={rt}s,total_time_consumed={total}s."));
                }

                double r1=Math.Round(3.0+r.NextDouble()*15.0, 2);
                messages.Add((ProgressType.Error, $"Fake run time={r1}s"));

                // Lines are shown in list order; each dispatcher call is awaited before the pause,
                // so they appear one by one. Since C# 5, foreach gives each iteration its own type
                // and msg, so the lambda prints the current pair.
                foreach(var (type, msg) in messages) {
                    await Dispatcher.InvokeAsync(() => {
                        PrintMessage(type, msg, msg, true);
                    });

                    await Task.Delay(100+r.Next(300)); // 0.1–0.4s
                }

                // The footer is queued only after the last message has been dispatched.
                await Dispatcher.InvokeAsync(PrintFooter);
            });
        }

        /// <summary>
        /// Follows the same pattern as FakeInitialize without the initial half-second pause. It
        /// switches the read button icon on, and its header leaves out the engine. Here too the
        /// background task is not awaited.
        /// </summary>
        async Task FakeRead() {
            UpdateOutputInterface();

            var dummyEcuName=CurrentProtocol?.Ecu?.Fullname??"Unknown";

            // Brand "A", model "B", version "1" gives "A B VIN:1/DIS:B".
            var vehicleData=string.Format("{0} {1} VIN:{2}/DIS:{1}", CurrentProtocol?.Brand?.Name??string.Empty, CurrentProtocol?.Model?.Name??string.Empty, CurrentProtocol?.Model?.Version??string.Empty);
            PrintHeader(new ATOperationHeader {
                VehicleData=vehicleData,
                EcuData=dummyEcuName,
                McuData=CurrentProtocol?.Method?.Mcu??string.Empty,
                Operation="fake READ"
            });

            await Dispatcher.InvokeAsync(() => {
                ReadButton.IsActiveIcon=true;
            });

            Task.Run(async() => {
                var r=new Random();
                var messages=new List<(ProgressType, string)>();
                messages.Add((ProgressType.UInfo, $"read ECU information from {dummyEcuName}"));

                if(r.Next(5)<3) {
                    var x=r.Next(0x50, 0x90);
                    var y=r.Next(0x50, 0x90);
                    var z=r.Next(0x100, 0x189);
                    messages.Add((ProgressType.Debug, $"Attempt to read from 0x{x:X}~0x{y:X}F, {z}"));
                }
                // The two sizes are drawn independently, so the revised value can be larger than
                // the first.
                if(r.Next(2)==0) messages.Add((ProgressType.Warn, $"Exceed flash size:0x{r.Next(0x50, 0xFF):X}, revise to 0x{r.Next(0x50, 0xFF):X}. "));
                if(r.Next(5)<3) {
                    var sizeHex=r.Next(0x50, 0xFF).ToString("X"); // 隨機產生 0x50~0xFF 的 16 進位
                    messages.Add((ProgressType.Error, $"Exceed flash size:0x{sizeHex}"));
                }
                if(r.Next(2)==0) {
                    int startAdr=r.Next(0x11000, 0x155FF);
                    // X2 sets only a minimum width, so 500 prints as "1F4" and 1000 as "3E8".
                    int hexLen=r.Next(1, 3)*500; // 500 或 1000
                    int checksum=r.Next(0, 0x54);
                    // startAdr (0x11000 to 0x155FE) is split into three two-digit bytes. For
                    // example, 0x12345 with length 500 gives "8D12 200000120123451F40000.hex".
                    messages.Add((ProgressType.UInfo, $"8D12 20000012{(startAdr >> 16):X2}{(startAdr>>8&0xFF):X2}{(startAdr&0xFF):X2}{hexLen.ToString("X2")}0000.hex"));
                    // checksum is 0 to 0x53, printed as two hex digits.
                    messages.Add((ProgressType.UInfo, $":020000038000{checksum.ToString("X2")}"));
                }

                foreach(var (type, msg) in messages) {
                    await Dispatcher.InvokeAsync(() => {
                        PrintMessage(type, msg, msg, true);
                    });

                    // Each pause lasts 100 to 499 ms.
                    await Task.Delay(r.Next(100, 500)); // 隨機延遲
                }

                await Dispatcher.InvokeAsync(PrintFooter);
            });
        }
    }
}
