/*
 * Declares an empty sealed class with only a parameterless constructor.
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
