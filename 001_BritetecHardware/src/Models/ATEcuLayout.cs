using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Hardware.Models
{
	/// <summary>
	/// The memory of one ECU as the server describes it: the count and size of its I-Flash and
	/// D-Flash blocks, the size of its EEPROM and E-Flash (0 when it has none), and the areas of
	/// that memory that hold the maps, copied into a maps file of MapsFileSize bytes.
	/// </summary>
	public class ATEcuLayout
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("iflash_count")]
		public int IFlashCount { get; set; }

		[JsonProperty("iflash_size")]
		public int IFlashSize { get; set; }

		[JsonProperty("dflash_count")]
		public int DFlashCount { get; set; }

		[JsonProperty("dflash_size")]
		public int DFlashSize { get; set; }

		[JsonProperty("eeprom_size")]
		public int EepromSize { get; set; }

		[JsonProperty("eflash_size")]
		public int EFlashSize { get; set; }

		[JsonProperty("maps_file_size")]
		public int MapsFileSize { get; set; }

		/// <summary>A tuned file is written only after the original is written back.</summary>
		[JsonProperty("need_ori_before_write")]
		public bool NeedOriBeforeWrite { get; set; }

		[JsonProperty("create_backup")]
		public bool CreateBackup { get; set; }

		[JsonProperty("checksums_correction")]
		public bool ChecksumsCorrection { get; set; }

		[JsonProperty("default_maps_areas")]
		public List<ATMapsArea> DefaultMapsAreas { get; set; } = new List<ATMapsArea>();

		/// <summary>The bytes a full read brings: every block of every area.</summary>
		public int DownloadFullSize => IFlashCount * IFlashSize + DFlashCount * DFlashSize + EepromSize + EFlashSize;

		/// <summary>Some map lies in the E-Flash, so a read must bring the E-Flash.</summary>
		public bool DefaultMapsAreasNeedsEFlash => DefaultMapsAreas.Any(area => area.LocationType == DataType.EFLASH);

		/// <summary>The size of one block of the area.</summary>
		internal int GetAreaSize(DataType type)
		{
			switch (type)
			{
				case DataType.IFLASH: return IFlashSize;
				case DataType.DFLASH: return DFlashSize;
				case DataType.EEPROM: return EepromSize;
				default: return EFlashSize;
			}
		}

		/// <summary>The maps areas whose block the data holds.</summary>
		public IEnumerable<ATMapsArea> GetMapsAreasForData(EcuData data)
		{
			return DefaultMapsAreas.Where(area => data.GetBlock(area.LocationType, area.LocationIndex) != null);
		}
	}

	/// <summary>
	/// One maps area: Size bytes from StartAddress of block LocationIndex of an area, which go to
	/// DestinationOffset in the maps file.
	/// </summary>
	public class ATMapsArea
	{
		[JsonProperty("location_type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public DataType LocationType { get; set; }

		[JsonProperty("location_index")]
		public int LocationIndex { get; set; }

		[JsonProperty("start_address")]
		public int StartAddress { get; set; }

		[JsonProperty("size")]
		public int Size { get; set; }

		[JsonProperty("destination_offset")]
		public int DestinationOffset { get; set; }
	}
}
