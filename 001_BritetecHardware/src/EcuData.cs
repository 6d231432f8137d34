using System.Collections.Generic;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using static Britetec.Hardware.BritetecInterface;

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

		/// <summary>
		/// The data object for blocks read in this device mode: a master sends each block behind a
		/// header (MasterEcuData), a slave sends it bare; no other mode reads data (null).
		/// </summary>
		public static EcuData CreateInstance(DeviceMode mode, ATEcuLayout layout)
		{
			switch (mode)
			{
				case DeviceMode.Master: return new MasterEcuData(layout.Name);
				case DeviceMode.Slave: return new SlaveEcuData(layout);
				default: return null;
			}
		}

		/// <summary>The data came from a virtual read (maps only).</summary>
		public bool VirtualRead { get; set; }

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

		/// <summary>Block index of an area; null when the data doesn't hold it.</summary>
		internal byte[] GetBlock(DataType type, int index)
		{
			switch (type)
			{
				case DataType.IFLASH: return index < iflashData.Count ? iflashData[index] : null;
				case DataType.DFLASH: return index < dflashData.Count ? dflashData[index] : null;
				case DataType.EEPROM: return index == 0 ? eepromData : null;
				default: return index == 0 ? eflashData : null;
			}
		}

		/// <summary>
		/// The data holds the maps of the layout: the block of each of its maps areas, long enough
		/// for the area.
		/// </summary>
		public bool IsValidForLayout(ATEcuLayout layout)
		{
			foreach (ATMapsArea area in layout.DefaultMapsAreas)
			{
				byte[] block = GetBlock(area.LocationType, area.LocationIndex);
				if (block == null || block.Length < area.StartAddress + area.Size)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The data is a whole backup of an ECU of this layout: every I-Flash and D-Flash block,
		/// the EEPROM when the layout has one and the E-Flash when maps lie in it, each of the
		/// layout's size. Data of another ECU throws InvalidRecoveryDataNameException with its name.
		/// </summary>
		public bool IsValidRecoveryData(ATEcuLayout layout)
		{
			if (ecuName != layout.Name)
			{
				throw new InvalidRecoveryDataNameException(ecuName);
			}
			if (iflashData.Count != layout.IFlashCount || dflashData.Count != layout.DFlashCount)
			{
				return false;
			}
			return iflashData.TrueForAll(block => block?.Length == layout.IFlashSize)
				&& dflashData.TrueForAll(block => block?.Length == layout.DFlashSize)
				&& (layout.EepromSize == 0 || eepromData?.Length == layout.EepromSize)
				&& (!layout.DefaultMapsAreasNeedsEFlash || eflashData?.Length == layout.EFlashSize);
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
