/*
 * Maps fuel-type code strings to display names taken from the project's resources. The class holds
 * one string constant per code, and ToLocalizedFuelName switches on those same constants, so a
 * caller's value must match a constant exactly to get a localized name; anything else gets a fixed
 * fallback.
 */
using System;

namespace Britetec.Models
{
    /// <summary>
    /// Fuel type
    /// </summary>
    public class ATFuelType
    {
        /// <summary>
        /// Petrol
        /// </summary>
        public const String PETROL = "PETROL";

        /// <summary>
        /// Diesel
        /// </summary>
        public const String DIESEL = "DIESEL";

        /// <summary>
        /// Electric
        /// </summary>
        public const String ELECTRIC = "ELECTRIC";

        /// <summary>
        /// Hybrid
        /// </summary>
        public const String HYBRID = "HYBRID";

        /// <summary>
        /// Hybrid petrol
        /// </summary>
        public const String HYBRID_PETROL = "HYBRID_PETROL";

        /// <summary>
        /// Hybrid diesel
        /// </summary>
        public const String HYBRID_DIESEL = "HYBRID_DIESEL";

        /// <summary>
        /// Hybrid gas
        /// </summary>
        public const String HYBRID_GAS = "HYBRID_GAS";

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "petrol" does not match PETROL and falls
        /// through to the fallback.
        /// </summary>
        public static string ToLocalizedFuelName(string fuelName)
        {
            // A null fuelName matches no case label, so the switch is skipped without throwing.
            switch (fuelName)
            {
                case PETROL:
                    return Properties.Resources.Misc_LocalizedFuelName_Petrol;
                case DIESEL:
                    return Properties.Resources.Misc_LocalizedFuelName_Diesel;
                case ELECTRIC:
                    return Properties.Resources.Misc_LocalizedFuelName_Electric;
                case HYBRID:
                    return Properties.Resources.Misc_LocalizedFuelName_Hybrid;
                case HYBRID_PETROL:
                    return Properties.Resources.Misc_LocalizedFuelName_HybridPetrol;
                case HYBRID_DIESEL:
                    return Properties.Resources.Misc_LocalizedFuelName_HybridDiesel;
                case HYBRID_GAS:
                    return Properties.Resources.Misc_LocalizedFuelName_HybridGas;
            }
            // Reached for null, empty or any unlisted code, for example "LPG".
            return "n/a";
        }
    }
}
