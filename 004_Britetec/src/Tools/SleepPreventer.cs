using System;
using System.Runtime.InteropServices;
using NLog;

namespace Britetec.Tools
{
    /// <summary>
    ///     Вывод системы из режима сна или перехода в этот режим. 
    ///     Этот класс не является потокобезопасным.
    /// </summary>
    internal sealed partial class SleepPreventer
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Присвоить системе другой статус
        /// </summary>
        /// <param name="newState">Новый статус</param>
        /// <returns>0 в случае ошибки, иначе - предыдущий статус</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState newState);

        /// <summary>
        ///     Отключить режим сна в системе
        /// </summary>
        public static void DisableSleep()
        {
            // The return value is ignored, so a failed call that returns 0 is not logged; only
            // exceptions reach the catch.
            try
            {
                // CONTINUOUS keeps the request in force until it is changed, and SYSTEM_REQUIRED
                // stops the system from sleeping; the display may still turn off.
                SetThreadExecutionState(
                    ExecutionState.CONTINUOUS |
                    ExecutionState.SYSTEM_REQUIRED);
            }
            catch (Exception e)
            {
                Logger.Error(e, "System may go to sleep");
            }
        }

        /// <summary>
        ///     Сбросить изменения, сделанные классом
        /// </summary>
        public static void ResetSleep()
        {
            try
            {
                // Passing CONTINUOUS alone clears the earlier SYSTEM_REQUIRED request and lets the
                // system sleep again.
                SetThreadExecutionState(ExecutionState.CONTINUOUS);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Cannot reset execution state, system may got stuck with prevented sleep");
            }
        }
    }
}
