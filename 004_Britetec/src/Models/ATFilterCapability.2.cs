/*
 * Holds one combination of controller unit type, method type and fuel type. It can be built from
 * enum values or from strings that are validated and parsed. Equals and GetHashCode both use all
 * three members, so two instances with the same combination count as the same key in hash-based
 * collections.
 */
using Britetec.Exceptions;
using System;
using System.Globalization;

namespace Britetec.Models
{
	public sealed class ATFilterCapability
	{
		public ATFilterCapability(ControllerUnitType ecuType, MethodType methodType, FuelType fuelType)
		{
			ECUType = ecuType;
			MethodType = methodType;
			FuelType = fuelType;
		}
		/// <summary>
		/// Null or empty strings throw ArgumentException. Each string is uppercased with the
		/// invariant culture before Enum.Parse, so "diesel" matches only a member spelled DIESEL.
		/// Any parse failure is rethrown as FailureException, with the original exception kept as
		/// the inner one.
		/// </summary>
		public ATFilterCapability(string ecuType, string methodType, string fuelType)
		{
			if (string.IsNullOrEmpty(ecuType))
			{
				throw new ArgumentException("ecuType is null or empty");
			}

			if (string.IsNullOrEmpty(methodType))
			{
				throw new ArgumentException("methodType is null or empty");
			}

			if (string.IsNullOrEmpty(fuelType))
			{
				throw new ArgumentException("fuelType is null or empty");
			}

			try
			{
				ECUType = (ControllerUnitType)Enum.Parse(typeof(ControllerUnitType), ecuType.ToUpper(CultureInfo.InvariantCulture));
			}
			catch (Exception ex)
			{
				throw new FailureException(string.Format("Failed to parse string {0} as ControllerUnitType enum", ecuType), ex);
			}

			try
			{
				MethodType = (MethodType)Enum.Parse(typeof(MethodType), methodType.ToUpper(CultureInfo.InvariantCulture));
			}
			catch (Exception ex)
			{
				throw new FailureException(string.Format("Failed to parse string {0} as MethodType enum", methodType), ex);
			}

			try
			{
				FuelType = (FuelType)Enum.Parse(typeof(FuelType), fuelType.ToUpper(CultureInfo.InvariantCulture));
			}
			catch (Exception ex)
			{
				throw new FailureException(string.Format("Failed to parse string {0} as FuelType enum", fuelType), ex);
			}
		}

		static private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		public ControllerUnitType ECUType { get; private set; }
		public MethodType MethodType { get; private set; }
		public FuelType FuelType { get; private set; }

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (!(obj is ATFilterCapability))
			{
				return false;
			}

			return Equals(obj as ATFilterCapability);
		}

		/// <summary>
		/// Equal only when all three members match. The order of the checks decides only which
		/// mismatch returns first.
		/// </summary>
		public bool Equals(ATFilterCapability obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (obj.ECUType != ECUType)
			{
				return false;
			}

			if (obj.FuelType != FuelType)
			{
				return false;
			}

			if (obj.MethodType != MethodType)
			{
				return false;
			}

			return true;
		}

		public override string ToString()
		{
			return "[ECU: " + ECUType.ToString() + ", FUEL: " + FuelType.ToString() + ", METHOD: " + MethodType.ToString() + "]";
		}
		/// <summary>
		/// Seeds with 703 and folds in the three hash codes with multiplier 37, in the order ECU,
		/// fuel, method. If the codes were 1, 2 and 3, the result is ((703 + 1) * 37 + 2) * 37 + 3
		/// = 963853.
		/// </summary>
		public override int GetHashCode()
		{
			return (((703 + ECUType.GetHashCode()) * 37 + FuelType.GetHashCode()) * 37 + MethodType.GetHashCode());
		}
	}
}
