/*
 * Enumerates the two controller unit kinds, with explicit values zero and one.
 */
namespace Britetec.Models
{
    public enum ControllerUnitType
    {
        ECU = 0,
        TCU = 1,
    }
}
