using System.Collections.Generic;

namespace Britetec.Hardware
{
	/// <summary>
	/// The memory blocks read from or written to one ECU: the I-Flash and D-Flash blocks in slot
	/// order, and the optional E-Flash, EEPROM and tuned data.
	/// </summary>
	public class EcuData
	{
		protected readonly string ecuName;
		protected byte[] eflashData;
		protected byte[] eepromData;
		protected byte[] tunedData;
		private readonly List<byte[]> iflashData = new List<byte[]>();
		private readonly List<byte[]> dflashData = new List<byte[]>();

		public EcuData(string ecuName)
		{
			this.ecuName = ecuName;
		}

		public virtual byte[] EFlashData
		{
			get { return eflashData; }
			set { eflashData = value; }
		}

		public virtual byte[] EepromData
		{
			get { return eepromData; }
			set { eepromData = value; }
		}

		public virtual byte[] TunedData
		{
			get { return tunedData; }
			set { tunedData = value; }
		}

		public bool HasEFlashData => eflashData != null;

		public bool HasEepromData => eepromData != null;

		public bool ContainsTunedData => tunedData != null;

		public int IFlashDataCount => iflashData.Count;

		public int DFlashDataCount => dflashData.Count;

		public byte[] GetIFlashData(int idx) => iflashData[idx];

		public byte[] GetDFlashData(int idx) => dflashData[idx];

		/// <summary>
		/// Appends the block when idx is negative, else puts it in slot idx.
		/// </summary>
		public virtual void AddIFlashData(byte[] data, int idx = -1)
		{
			SetBlock(iflashData, data, idx);
		}

		public virtual void AddDFlashData(byte[] data, int idx = -1)
		{
			SetBlock(dflashData, data, idx);
		}

		private static void SetBlock(List<byte[]> blocks, byte[] data, int idx)
		{
			if (idx < 0)
			{
				blocks.Add(data);
				return;
			}
			while (blocks.Count <= idx)
			{
				blocks.Add(null);
			}
			blocks[idx] = data;
		}
	}
}
