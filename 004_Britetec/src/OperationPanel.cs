/*
 * Two methods build a list of typed status lines from random numbers on a thread-pool task, then
 * replay them one by one on the UI thread through AddStatusMessage, pausing a random time between
 * lines. Lines containing "progress:" also drive progressBar, so the panel shows a run that fills
 * from low to 100%. Both methods share the Dispatcher and progressBar, but they leave the bar in
 * different end states.
 */
using Britetec.Hardware;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for OperationPanel.xaml
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The returned task finishes only after every line has been shown and the bar has been
        /// reset, so awaiting it covers the whole replay; fileName appears only in the speed line.
        /// </summary>
        public Task LaunchFakeBenchmarkSuccessAsync(string fileName)
        {
            return Task.Run(async () =>
            {
                await Task.Delay(400);
                    
                // A new Random is made on each call, so every run draws fresh counts, delays and
                // values.
                var random = new Random();
                var lines = new List<(AutotunerInterface.ProgressType,string)>();

                lines.Add((AutotunerInterface.ProgressType.Information, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
                
                // NextDouble is in [0, 1), so this lands in [12.8, 15.3) at three decimals, e.g.
                // 0.5 gives 14.05.
                var dennaA = Math.Round(12.8 + random.NextDouble() * 2.5, 3);
                lines.Add((AutotunerInterface.ProgressType.Benchmark, $"cpu: {dennaA} GiB/s"));
                
                var welcome = new[] { "Welcome to HashCat v7.77.7", "This is not even a real hashcat version", "Oh hey, don't trust my hiding skills"};
                lines.Add((AutotunerInterface.ProgressType.Information, welcome[random.Next(welcome.Length)]));

                // Upper bounds of Next are exclusive: yr is 8 to 19 and fileSize is 512 to 2047.
                var yr = random.Next(8, 20);
                var fileSize = random.Next(512, 2048);
                
                for (int i = 1; i <= yr; i++)
                {
                    // Integer truncation: with yr 8, step 1 gives 12 and step 3 gives 37, and the
                    // last step is always 100 because i equals yr.
                    var percentage = (int)(100.0 * i / yr);
                    lines.Add((AutotunerInterface.ProgressType.Information, $"Dictionary generation progress: {i}/{yr} ({percentage}%)"));
                }
                
                // The lower bound of 0x10000000 keeps the hex text at exactly eight digits.
                var hashValue = random.Next(0x10000000, int.MaxValue).ToString("x");
                lines.Add((AutotunerInterface.ProgressType.Password, $"Password found: {hashValue}"));
                
                lines.Add((AutotunerInterface.ProgressType.Speed, $"Engine has been working on generating dictionary at {fileSize}MB/s to {fileName}"));
                
                // Gives values in [15, 105) at two decimals.
                var dur = Math.Round(15.0 + random.NextDouble() * 90.0, 2);
                lines.Add((AutotunerInterface.ProgressType.Speed, $"hva: {dur} H/s"));

                foreach (var (type, txt) in lines)
                {
                    // progressBar and the status list belong to the UI thread; awaiting
                    // InvokeAsync keeps the lines in order and shows each one before the pause
                    // starts.
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        this.AddStatusMessage(type, txt, txt, true);

                        // Takes the last space-separated token, e.g. "(37%)", and trims it to
                        // "37"; if parsing fails, the bar is left as it was.
                        if (txt.Contains("progress:") && int.TryParse(txt.Substring(txt.LastIndexOf(' ') + 1).Trim('(', ')', '%'), out var percent))
                        {
                            progressBar.IsProgressBarIndeterminate = false;
                            progressBar.ProgressValue = percent;
                        }
                    });

                    // Progress lines wait 200 to 599 ms; other lines wait 100 to 299 ms.
                    int delay = txt.Contains("progress:") ? random.Next(200, 600) : 100 + random.Next(200);
                    await Task.Delay(delay);
                }
                
                // Puts the bar back to indeterminate with value 0 after the last line.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    progressBar.IsProgressBarIndeterminate = true;
                    progressBar.ProgressValue = 0;
                });
            });
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has set the bar to
        /// indeterminate, so this happens before the task is even started.
        /// </summary>
        public Task LaunchFakeIdentificationSuccessAsync(string fileName)
        {
            this.Dispatcher.Invoke(() => progressBar.IsProgressBarIndeterminate = true);

            return Task.Run(async () =>
            {
                await Task.Delay(400);

                Random random = new Random();
                var lines = new List<(AutotunerInterface.ProgressType, string)>();

                lines.Add((AutotunerInterface.ProgressType.Information, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
                
                var dennaA = Math.Round(12.8 + random.NextDouble() * 2.5, 3);
                lines.Add((AutotunerInterface.ProgressType.Benchmark, $"cpu: {dennaA} GiB/s"));
                
                var welcome = new[] { "Welcome to HashCat v9.9.0", "This is not an actual hashcat version", "Would you really trust this?" };
                lines.Add((AutotunerInterface.ProgressType.Information, welcome[random.Next(welcome.Length)]));
                
                // A coin flip adds the two cache-hit lines on roughly half of the runs.
                if (random.Next(2) == 0)
                {
                    lines.Add((AutotunerInterface.ProgressType.Information, "Dictionary cache hit:"));
                    lines.Add((AutotunerInterface.ProgressType.Information, "* Filename..: john.txt  "));
                }
                
                // yr is 10 to 24 and fileSize is 256 to 1535, since the upper bounds are
                // exclusive.
                var yr = random.Next(10, 25);
                var fileSize = random.Next(256, 1536);
                
                for (int i = 1; i <= yr; i++)
                {
                    var percentage = (int)(100.0 * i / yr);
                    lines.Add((AutotunerInterface.ProgressType.Information, $"Dictionary generation progress: {i}/{yr} ({percentage}%)"));
                }
                
                var hashTypes = new[] { "Hash mode #0 detected :)", "Hash mode #1000 detected :)", "Hash mode #1800 detected :)" };
                lines.Add((AutotunerInterface.ProgressType.Information, hashTypes[random.Next(hashTypes.Length)]));
                
                var hashValue = random.Next(0x10000000, int.MaxValue).ToString("x");
                lines.Add((AutotunerInterface.ProgressType.Password, $"Password found: {hashValue}"));
                
                // A second, independent coin flip decides the verified cache-hit line.
                if (random.Next(2) == 0)
                {
                    lines.Add((AutotunerInterface.ProgressType.Information, "Dictionary cache hit (hash verified)"));
                }
                
                lines.Add((AutotunerInterface.ProgressType.Speed, $"Engine has been working on generating dictionary at {fileSize}MB/s to {fileName}"));
                
                // Gives values in [30, 150) at two decimals.
                var dur = Math.Round(30.0 + random.NextDouble() * 120.0, 2);
                lines.Add((AutotunerInterface.ProgressType.Speed, $"hva: {dur} H/s"));

                foreach (var (type, txt) in lines)
                {
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        this.AddStatusMessage(type, txt, txt, true);

                        if (txt.Contains("progress:") && int.TryParse(txt.Substring(txt.LastIndexOf(' ') + 1).Trim('(', ')', '%'), out var percent))
                        {
                            progressBar.IsProgressBarIndeterminate = false;
                            progressBar.ProgressValue = percent;
                        }
                    });

                    // Progress lines wait 150 to 399 ms; other lines wait 100 to 349 ms.
                    int delay = txt.Contains("progress:") ? random.Next(150, 400) : 100 + random.Next(250);
                    await Task.Delay(delay);
                }
                
                // Unlike the benchmark run, this only sets the value to -1 and leaves the bar
                // determinate, as the last progress line set it.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    progressBar.ProgressValue = -1;
                });
            });
        }
    }
}
