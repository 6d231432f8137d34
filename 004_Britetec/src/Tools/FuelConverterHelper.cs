/*
 * Passes a fuel value to ATFuelType to get its localized fuel name.
 */
using Britetec.Models;

namespace Britetec.Tools
{
    public sealed class FuelConverterHelper
    {
        #region Constructors
        public FuelConverterHelper()
        { }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Static, so callers such as EcuSelectionStringValueConverter use it without creating an
        /// instance.
        /// </summary>
        public static string ConvertFuelHelper(string localizedName)
        {
            return ATFuelType.ToLocalizedFuelName(localizedName);
        }
        #endregion Methods
    }
}
