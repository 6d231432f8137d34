using System.Windows;

namespace Britetec
{
	public sealed partial class CustomMaterialDictionary : ResourceDictionary
	{
		// Methods
		public CustomMaterialDictionary()
		{
		}
	}
}
