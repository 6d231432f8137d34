/*
 * Describes a filter capability as a combination of an ECU type, a method type and a fuel type,
 * with equality and hashing over all three. The string constructor rejects null or empty input
 * with ArgumentException. A name that does not parse becomes a FailureException that wraps the
 * parse error.
 */
using Britetec.Controllers;
using Britetec.Exceptions;

namespace Britetec.Models
{
    public sealed class ATFilterCapability
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private ControllerUnitType ecuType;
        public ControllerUnitType ECUType
        {
            get { return ecuType; }
            private set { ecuType = value; }
        }

        private MethodType methodType;
        public MethodType MethodType
        {
            get { return methodType; }
            private set { methodType = value; }
        }

        private FuelType fuelType;
        public FuelType FuelType
        {
            get { return fuelType; }
            private set { fuelType = value; }
        }

        public ATFilterCapability(ControllerUnitType ecuType, MethodType methodType, FuelType fuelType)
        {
            this.ECUType = ecuType;
            this.MethodType = methodType;
            this.FuelType = fuelType;
        }
        /// <summary>
        /// Each string is upper-cased with the invariant culture before Enum.Parse, so input "Xy"
        /// becomes "XY" and matches only an upper-case member name. Enum.Parse also accepts a
        /// numeric string such as "2", which yields that underlying value even if no member defines
        /// it.
        /// </summary>
        public ATFilterCapability(string ecuType, string methodType, string fuelType)
        {
            if (string.IsNullOrEmpty(ecuType))
            {
                throw new ArgumentException(Strings.key1792);
            }
            if (string.IsNullOrEmpty(methodType))
            {
                throw new ArgumentException(Strings.key1791);
            }
            if (string.IsNullOrEmpty(fuelType))
            {
                throw new ArgumentException(Strings.key1794);
            }

            try
            {
                this.ECUType = (ControllerUnitType)Enum.Parse(typeof(ControllerUnitType), ecuType.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                throw new FailureException(string.Format(Strings.key1793, ecuType), ex);
            }

            try
            {
                this.MethodType = (MethodType)Enum.Parse(typeof(MethodType), methodType.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                throw new FailureException(string.Format(Strings.key1852, methodType), ex);
            }

            try
            {
                this.FuelType = (FuelType)Enum.Parse(typeof(FuelType), fuelType.ToUpper(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                throw new FailureException(string.Format(Strings.key1784, fuelType), ex);
            }
        }

        public override bool Equals(object? obj)
        {
            if(obj == null)
            {
                return false;
            }
            if(!(obj is ATFilterCapability))
            {
                return false;
            }

            // Forwards to the typed overload, which compares the three enum values. Two instances
            // built by different constructors are therefore equal whenever their values match.
            return Equals(obj as ATFilterCapability);
        }

        public bool Equals(ATFilterCapability? other)
        {
            if(other == null)
            {
                return false;
            }
            if(other.ECUType != this.ECUType)
            {
                return false;
            }
            if(other.FuelType != this.FuelType)
            {
                return false;
            }
            if(other.MethodType != this.MethodType)
            {
                return false;
            }

            return true;
        }

        public override string? ToString()
        {
            // The output lists the ECU type, fuel type and method type in that order, unlike the
            // constructors' order of ECU, method, fuel.
            return Strings.key1859 + this.ECUType.ToString() + Strings.key1855 + this.FuelType.ToString() + Strings.key1855 + this.MethodType.ToString() + Strings.key1864;
        }

        public override int GetHashCode()
        {
            // Combines the hash codes of the same three fields that Equals compares, so equal
            // instances hash equally. With hash codes 1, 2 and 3 the result is ((703 + 1) * 37 +
            // 2) * 37 + 3 = 963853, and larger values wrap around silently in the default
            // unchecked context.
            return (((703 + this.ECUType.GetHashCode()) * 37 + this.FuelType.GetHashCode()) * 37 + this.MethodType.GetHashCode());
        }
    }
}
