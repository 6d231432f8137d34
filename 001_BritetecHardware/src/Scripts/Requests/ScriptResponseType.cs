namespace Britetec.Hardware.Scripts.Requests
{
    /// <summary>
    /// NONE is zero, so an unassigned field of this type reads as NONE.
    /// </summary>
    public enum ScriptResponseType
    {
        NONE   = 0,
        MW     = 1,
        SERVER = 2
    }
}
