using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

		/// <summary>Added: the samples of a recording, in the order they were polled.</summary>
		public static SamplesDescriptor FromSamples(IEnumerable<PollingSample> samples)
		{
			return new SamplesDescriptor
			{
				Sample = samples.Select(s => new SampleDescriptor { MeasureId = s.MeasureId, Value = s.Value }).ToList()
			};
		}

		/// <summary>Added: the datalog file that is uploaded, this descriptor as XML.</summary>
		public MemoryStream ToStream()
		{
			var stream = new MemoryStream();
			new XmlSerializer(typeof(SamplesDescriptor)).Serialize(stream, this);
			return stream;
		}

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
