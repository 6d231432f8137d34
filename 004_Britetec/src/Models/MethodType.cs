/*
 * Enumerates six method kinds, with explicit values running from zero to five.
 */
namespace Britetec.Models
{
    public enum MethodType
    {
        BOOT = 0,
        BENCH = 1,
        OBD = 2,
        DATALOG = 3,
        DTC = 4,
        UNLOCK = 5,
    }
}
