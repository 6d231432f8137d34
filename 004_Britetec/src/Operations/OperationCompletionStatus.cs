namespace Britetec.Operations
{
    /// <summary>
    /// Added: how an ECU operation ended; AbstractEcuOperationWorker heads the operation log it
    /// sends as telemetry with it.
    /// </summary>
    public enum OperationCompletionStatus
    {
        SUCCESS,
        CANCEL,
        ERROR
    }
}
