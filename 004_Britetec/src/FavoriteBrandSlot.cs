/*
 * Immutable holder for one ATBrand, set at construction and exposed read-only.
 */
using Britetec.Models;

namespace Britetec
{
	public sealed class FavoriteBrandSlot
	{
		readonly ATBrand brand;

		public FavoriteBrandSlot(ATBrand brand)
		{
			this.brand = brand;
		}

		public ATBrand Brand
		{
			get
			{
				return brand;
			}
		}
	}
}
