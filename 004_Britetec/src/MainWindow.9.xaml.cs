/*
 * Handles the main window's load: it resets a few controls and check boxes, then refreshes the ECU
 * list from the server for the brands of the prepared vehicle tiles. While the refresh runs,
 * MiddleWareProxy.IsReady is held false, and its earlier value is put back whether the refresh
 * succeeded or failed.
 */
using Britetec.Models;
using CommandManager = System.Windows.Input.CommandManager;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Timer = System.Timers.Timer;

namespace Britetec
{
    public sealed partial class MainWindow : Window
    {
        public delegate void BackClickCallBackHandler();
        /// <summary>
        /// A BackClickEventHandler receives a parameterless BackClickCallBackHandler as its only
        /// argument.
        /// </summary>
        public delegate void BackClickEventHandler(BackClickCallBackHandler callBackHandler);

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.cgj.IsExpanded = false;
            this.cgp(this.cgn);
            this.cfs.dqo();

            this.ceo.bey.IsChecked = true;
            this.ceo.bez.IsChecked = true;
            this.ceo.bfa.IsChecked = true;
            this.ceo.bfb.IsChecked = true;
            this.ceo.bfk.IsChecked = false;

            bool wasReady = this.MiddleWareProxy.IsReady;
            this.MiddleWareProxy.IsReady = false;

            try
            {
                // Takes one brand id from each of the first ceh entries of LatestPreparedVehicles.
                // A shorter list, or a tile without a model, throws inside the try, so the catch
                // below logs it instead of it escaping this async void handler.
                int[] brandIds = new int[this.ceh];
                for (int index = 0; index < this.ceh; index++)
                {
                    ATVehicleTile tile = this.LatestPreparedVehicles[index];
                    brandIds[index] = tile.VehicleModel.Brand.Id;
                }
                this.MiddleWareProxy.UnlockIfNeeded();
                await this.MiddleWareProxy.UpdateEcuListAsync(refreshServer: true, brand_ids: brandIds, initLines: false);

                this.ceg = true;
            }
            catch (Exception ex)
            {
                MainWindow.cdg.Error(ex, Strings.key1700);
            }
            finally
            {
                this.MiddleWareProxy.IsReady = wasReady;
                this.ceg = false;
            }
        }
    }
}
