using System.Xml.Serialization;

namespace Britetec.Hardware.Logs
{
	/// <summary>
	/// One "sample" element of a SamplesDescriptor: one value of one measure, as a recording polled
	/// it.
	/// </summary>
	public class SampleDescriptor
	{
		/// <summary>The measure the value belongs to (its DID).</summary>
		[XmlAttribute("id")]
		public ushort MeasureId { get; set; }

		/// <summary>The value as the interface logged it.</summary>
		[XmlAttribute("value")]
		public float Value { get; set; }
	}
}
