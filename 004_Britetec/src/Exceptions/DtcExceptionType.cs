namespace Britetec.Exceptions
{
    /// <summary>
    /// Added: the kind of fault a <see cref="GenericDtcException"/> carries. The first commit names
    /// the type and no value of it, so it has none; an exception made without one reports the
    /// default.
    /// </summary>
    public enum DtcExceptionType
    {
    }
}
