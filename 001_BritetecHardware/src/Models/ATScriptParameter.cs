using System.Globalization;

namespace Britetec.Hardware.Models
{
	/// <summary>A named value given to a script; numbers travel as their invariant text.</summary>
	public class ATScriptParameter
	{
		public ATScriptParameter(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public ATScriptParameter(string name, int value) : this(name, value.ToString(CultureInfo.InvariantCulture))
		{
		}

		public string Name { get; }

		public string Value { get; }
	}
}
