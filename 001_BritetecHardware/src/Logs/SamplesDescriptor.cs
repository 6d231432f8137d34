using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Britetec.Hardware.Logs
{
	public class SamplesDescriptor : ICloneable
	{
		/// <summary>
		/// Sample
		/// </summary>
		[XmlElement("sample")]
		public List<SampleDescriptor> Sample { get; set; }

		public object Clone()
		{
			// Shallow copy: the clone gets its own list, but the SampleDescriptor items are shared
			// with the original. A null Sample throws here.
			var sampleDesc = new SamplesDescriptor
			{
				Sample = new List<SampleDescriptor>(Sample)
			};
			return sampleDesc;
		}
	}
}
