using System;

namespace Britetec.Tools
{
    public static class EnginePower
    {
        /// <summary>
        /// Converts from Horse Power [hp] to Kilowatt [kW] by the given formula.
        /// </summary>
        /// <param name="hp">A valid power [hp] value.</param>
        /// <returns>The converted value.</returns>
        public static int ConvertHpToKW(int hp)
        {
            // 1 hp = 0.73549875 kW
            const double hp2kW = 0.73549875;
            // Rounds to the nearest whole kW: 100 hp is 73.549875, which gives 74 kW.
            return (int)Math.Round(hp * hp2kW);
        }

        /// <summary>
        /// Added (IdentData calls it): converts from Kilowatt [kW] to Horse Power [hp], the
        /// inverse of ConvertHpToKW; 74 kW gives 101 hp.
        /// </summary>
        public static int KwToHp(int kw)
        {
            const double hp2kW = 0.73549875;
            return (int)Math.Round(kw / hp2kW);
        }
    }
}
