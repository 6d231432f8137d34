/*
 * Passes a fuel name straight to ATFuelType.ToLocalizedFuelName and returns its result unchanged.
 */
using Britetec.Models;

namespace Britetec.Tools
{
    public sealed class FuelConverterHelper
    {
        public FuelConverterHelper()
        {
        }

        public static string ToLocalizedFuelName(string fuel)
        {
            return ATFuelType.ToLocalizedFuelName(fuel);
        }
    }
}
