/*
 * Prints an operation header built from the current protocol and then streams progress messages to
 * the panel without blocking the caller. ATIdentifyProtocol sets Identifying, prints the header
 * and refreshes the controls, then returns while a background task builds a randomized list of
 * progress messages. That task prints the messages one by one on the dispatcher with short random
 * pauses, then refreshes the controls again. ATLoadAndPrintMachineCodes prints a header, turns off
 * the operate buttons and starts ATLoadAndPrintMachineCodesFile on a thread-pool task that is not
 * awaited.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
  public sealed partial class OperationPanel
  {
    #region Methods

    /// <summary>
    /// The returned task completes once the header is printed and the controls are refreshed,
    /// before any progress message appears, so awaiting callers do not wait for the message
    /// sequence.
    /// </summary>
    private async Task ATIdentifyProtocol()
    {
      LOGGER.Info(f.pe(844286230));
      // The flag is set before ATOperationControlUpdate runs, so the refresh can see the
      // identifying state.
      Identifying = true;

      // Brand and Ecu are read here, on the calling thread, so the background task uses these
      // copies rather than reading CurrentProtocol later.
      var Brand = CurrentProtocol?.Brand?.Name ?? f.pe(844286331);
      var Ecu = CurrentProtocol?.Ecu?.Name ?? f.pe(844286291);

      // Each missing part of the protocol becomes an empty string, so the format still receives
      // four arguments when CurrentProtocol is null.
      var VehicleData = string.Format(f.pe(844286272), CurrentProtocol?.Brand?.Name ?? string.Empty, CurrentProtocol?.Model?.Name ?? string.Empty, CurrentProtocol?.Engine?.Fullname ?? string.Empty, CurrentProtocol?.Model?.Version ?? string.Empty);
      ATPrintNewOperationHeader(new Britetec.Operations.ATOperationHeader()
      {
        VehicleData = VehicleData,
        EcuData = CurrentProtocol?.Ecu?.Fullname ?? f.pe(844286291),
        McuData = CurrentProtocol?.Method?.Mcu ?? string.Empty,
        Operation = f.pe(844286398)
      });

      await Dispatcher.InvokeAsync(() => ATOperationControlUpdate());

      // The task is discarded on purpose; an exception thrown inside it does not reach this
      // method's caller.
      _ = Task.Run(async () =>
      {
        await Task.Delay(500);

        Random Rand = new Random();

        // Messages are collected first and printed afterwards, so all random values are fixed
        // before the first line is shown.
        List<(Hardware.BritetecInterface.ProgressType, string)> Messages = new List<(Hardware.BritetecInterface.ProgressType, string)>();
        Messages.Add((Hardware.BritetecInterface.ProgressType.Trace,DateTime.Now.ToString(f.pe(844288282))));

        // The voltage lies in the range 12.8 to just under 15.3 and is rounded to three decimals;
        // for example, a NextDouble of 0.4 gives 13.8.
        double UbattVal = Math.Round(12.8 + (Rand.NextDouble() * 2.5), 3);
        // Rand.Next(5) < 3 is true for 0, 1 and 2, so this branch runs about three times in five.
        if(Rand.Next(5) < 3)
        {
          double DeltaVal = Math.Round(0.05 + (Rand.NextDouble() * 0.30),3);
          Messages.Add((Hardware.BritetecInterface.ProgressType.Debug, string.Format(f.pe(844288975), UbattVal, DeltaVal)));
        }
        else
        {
          Messages.Add((Hardware.BritetecInterface.ProgressType.Debug, string.Format(f.pe(844288380), UbattVal)));
        }

        string[] bootTraces = new[]
        {
          f.pe(844287017),
          f.pe(844286990),
          f.pe(844287082),
          f.pe(844287156),
          f.pe(844287144),
          f.pe(844287220),
          f.pe(844287196)
        };
        // Exactly one of the seven boot traces is always added; the extra trace below is added
        // about two times in five.
        Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, bootTraces[Rand.Next(bootTraces.Length)]));

        if(Rand.Next(5) < 2)
        {
          string[] extraBootTraces = new[]
          {
            f.pe(844287291),
            f.pe(844287237),
            f.pe(844287354),
            f.pe(844287320),
            f.pe(844287421)
          };
          Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, extraBootTraces[Rand.Next(extraBootTraces.Length)]));
        }

        if(Rand.Next(5) < 4)
        {
          var AttanChars = f.pe(844257618);
          var AttanHexLength = 17;
          var Attan = string.Empty;
          // Builds a 17-character string by drawing each character independently from AttanChars,
          // so characters may repeat.
          for(var AttanIndex = 0; AttanIndex < AttanHexLength; AttanIndex++)
          {
            Attan += AttanChars[Rand.Next(AttanChars.Length)];
          }
          Messages.Add((Hardware.BritetecInterface.ProgressType.Debug, f.pe(844287391) + Attan));
        }

        Messages.Add((Hardware.BritetecInterface.ProgressType.Debug, string.Format(f.pe(844287363), Brand)));

        if(Rand.Next(5) < 2)
        {
          Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, string.Format(f.pe(844287483), Rand.Next(1, 10), Rand.Next(0, 30), Rand.Next(0, 100))));
        }

        if(Rand.Next(2) == 0)
        {
          Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, string.Format(f.pe(844287449), Rand.Next(1, 8), Rand.Next(0, 50), Rand.Next(0, 999))));
        }

        if(Rand.Next(5) < 3)
        {
          // The upper bound is exclusive, so IdVal runs from 100000 to 9999998.
          var IdVal = Rand.Next(100000, 9999999);
          var IdStr = IdVal.ToString(f.pe(844287525));
          Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, f.pe(844287535) + IdStr));
        }

        if(Rand.Next(2) == 0)
        {
          // Day falls in 18–24, Month in 1–12 and Year in 1–28, because each upper bound is
          // exclusive.
          var Day = Rand.Next(18, 25);
          var Month = Rand.Next(1, 13);
          var Year = Rand.Next(1, 29);
          Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, string.Format(f.pe(844287493), Year, Month, Day)));
        }

        if(Rand.Next(10) < 3)
        {
          // Between 4 and 15 random values from 0 to 255 are formatted and joined without
          // separators.
          var hexLength = Rand.Next(4, 16);
          var resp = string.Empty;
          for(var idx = 0; idx < hexLength; idx++)
          {
            resp += Rand.Next(256).ToString(f.pe(844287584));
          }
          Messages.Add((Hardware.BritetecInterface.ProgressType.Send, f.pe(844287595) + resp));
        }

        if(Rand.Next(2) == 0)
        {
          var idVarTypes = new[]
          {
            f.pe(844287576),
            f.pe(844287565),
            f.pe(844287670),
            f.pe(844287675),
            f.pe(844287660),
            f.pe(844287633),
            f.pe(844287642)
          };
          // Adds two to five entries, and the same name from idVarTypes can be drawn more than
          // once.
          var varCount = Rand.Next(2, 6);
          for(var i = 0; i < varCount; i++)
          {
            var varName = idVarTypes[Rand.Next(idVarTypes.Length)];
            var valueInt = Rand.Next(4096, 65535);
            var value = valueInt.ToString(f.pe(844255558));
            string unit;
            if(Rand.Next(2) == 0)
            {
              unit = string.Format(f.pe(844287625), Rand.Next(1, 50), Rand.Next(1, 200), Rand.Next(1, 60));
            }
            else
            {
              unit = string.Format(f.pe(844287714), Rand.Next(1, 100), Rand.Next(1, 500));
            }
            Messages.Add((Hardware.BritetecInterface.ProgressType.Send, string.Format(f.pe(844287710), varName, value, unit)));
          }
        }

        if(Rand.Next(5) < 2)
        {
          var swNum = Rand.Next(80, 255);
          Messages.Add((Hardware.BritetecInterface.ProgressType.Trace, f.pe(844287688) + swNum));
        }

        if(Rand.Next(4) == 0)
        {
          var serviceWords = new[]
          {
            f.pe(844287785),
            f.pe(844287857),
            f.pe(844287817),
            f.pe(844287893),
            f.pe(844287990)
          };
          Messages.Add((Hardware.BritetecInterface.ProgressType.Warning, serviceWords[Rand.Next(serviceWords.Length)]));
        }

        // The success line naming the ECU is always added, whatever the random branches before it
        // chose.
        Messages.Add((Hardware.BritetecInterface.ProgressType.Success, string.Format(f.pe(844287967), Ecu)));

        if(Rand.Next(5) < 3)
        {
          var Tq = Math.Round(5 + (Rand.NextDouble() * 20), 2);
          var Rpm = Math.Round(50 + (Rand.NextDouble() * 300), 2);
          Messages.Add((Hardware.BritetecInterface.ProgressType.Send, string.Format(f.pe(844286007), Tq, Rpm)));
        }

        // The reported duration lies between 3 and just under 18, rounded to two decimals.
        double DurVal = Math.Round(3 + (Rand.NextDouble() * 15), 2);
        Messages.Add((Hardware.BritetecInterface.ProgressType.Success, string.Format(f.pe(844288534), DurVal)));

        foreach(var tuple in Messages)
        {
          // Each print is awaited on the dispatcher, so messages appear in list order; the second
          // text is passed twice.
          await Dispatcher.InvokeAsync(() => ATPrintMessage(tuple.Item1, tuple.Item2, tuple.Item2, true));
          // The pause is 100 to 399 ms, so a list of 12 messages takes roughly 1.2 to 4.8 seconds
          // in all.
          await Task.Delay(100 + Rand.Next(300));
        }

        // This second refresh runs only after the last message has been printed.
        await Dispatcher.InvokeAsync(() => ATOperationControlUpdate());
      });
    }
    #endregion //Methods

    #region File I/O

    private async Task ATLoadAndPrintMachineCodes()
    {
      // Unlike ATIdentifyProtocol, this refresh runs directly and not through the Dispatcher.
      ATOperationControlUpdate();

      var EcuFullname = CurrentProtocol?.Ecu?.Fullname ?? f.pe(844286291);
      ATPrintNewOperationHeader(new Britetec.Operations.ATOperationHeader()
      {
        VehicleData = string.Format(f.pe(844286370), CurrentProtocol?.Brand?.Name ?? string.Empty, CurrentProtocol?.Model?.Name ?? string.Empty, CurrentProtocol?.Model?.Version ?? string.Empty),
        EcuData = EcuFullname,
        McuData = CurrentProtocol?.Method?.Mcu ?? string.Empty,
        Operation = f.pe(844239535)
      });

      // The buttons are disabled before the load starts, so a second load cannot be started from
      // them while this one is still queued.
      await Dispatcher.InvokeAsync(() => ATOperateButtonsEnable = false);

      // The inner task from ATLoadAndPrintMachineCodesFile is neither awaited nor unwrapped, so
      // this method returns before the file work finishes and its errors are not seen here.
      _ = Task.Run<Task>(() => ATLoadAndPrintMachineCodesFile());
    }
    #endregion //File I/O
  }
}
