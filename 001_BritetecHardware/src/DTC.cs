/*
 * Declares an empty internal sealed class whose constructor does nothing.
 */
using Britetec.Hardware.Exceptions;
using Britetec.Tools;

namespace Britetec.Hardware
{
    internal sealed class DTC
    {
        public DTC(
        )
        {
        }
    }
}
