using Britetec.Hardware.Models;

namespace Britetec.Hardware
{
	/// <summary>The ECU data of a slave device or slave file, named after its layout; blocks are kept as given.</summary>
	public class SlaveEcuData : EcuData
	{
		public SlaveEcuData(ATEcuLayout layout) : base(layout.Name)
		{
		}
	}
}
