/*
 * Converts whole horsepower to kilowatts rounded to a whole number; 100 hp gives 74.
 */
using System;

namespace Britetec.Tools
{
    public static class EnginePower
    {
        public static int ConvertToKilowatt(int horsePower)
        {
            return (int)Math.Round(horsePower * 0.73549875);
        }
    }
}
