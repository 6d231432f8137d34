namespace Britetec.Exceptions
{
    public sealed partial class GenericDatalogException
    {
        /// <summary>
        /// Added: what failed while a datalog was prepared, the values LogPanel throws and reports
        /// (building the datalog, no datalog or no measures, enabling, the setup script, no
        /// measure enabled). An exception made without one reports the first.
        /// </summary>
        public enum DatalogExceptionType
        {
            DATALOG_CANT_BUILD,
            DATALOG_NONSUPPORTED,
            DATALOG_APPEARS_ENABLE,
            DATALOG_RESPONSE_EXCEPTION,
            DATALOG_NO_MEASURE_ENABLED
        }
    }
}
