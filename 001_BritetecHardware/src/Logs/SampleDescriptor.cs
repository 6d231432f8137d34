namespace Britetec.Hardware.Logs
{
	/// <summary>
	/// One "sample" element of a SamplesDescriptor. No file reads a sample's contents yet.
	/// </summary>
	public class SampleDescriptor
	{
	}
}
