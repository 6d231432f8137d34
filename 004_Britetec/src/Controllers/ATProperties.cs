/*
 * Empty sealed class with only a parameterless constructor and no state.
 */
namespace Britetec.Controllers
{
    public sealed class ATProperties
    {
        public ATProperties()
        {
        }
    }
}
