using System;
using System.IO;
using System.Security.Cryptography;
using Britetec.Hardware.Exceptions;
using Britetec.Tools;
using NLog;

namespace Britetec.Hardware
{
	public class MasterEcuData : EcuData
	{
		/// <summary>
		/// Total Header Size
		/// </summary>
		public const int HEADER_SIZE = 36;

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public MasterEcuData(string ecuName) : base(ecuName) { }

		/// <summary>
		/// Encrypted Flash Memory Data
		/// </summary>
		public override byte[] EFlashData
		{
			get
			{
				return eflashData;
			}
			set
			{
				eflashData = ReadData(value);
			}
		}

		public override byte[] EepromData
		{
			get
			{
				return eepromData;
			}
			set
			{
				eepromData = ReadData(value);
			}
		}
		
		public override byte[] TunedData
		{
			get
			{
				return tunedData;
			}
			set
			{
				tunedData = ReadData(value);
			}
		}

		/// <summary>
		/// Returns only the payload, stripping the 36-byte header. Null input returns null; a
		/// length or hash mismatch throws InterfaceException.
		/// </summary>
		private byte[] ReadData(byte[] data)
		{
			// Check if data is null
			if( data == null)
			{
				return null;
			}

			// The length field and all following fields are read big-endian.
			using (var ms = new MemoryStream(data))
			using (var reader = new BigEndianBinaryReader(ms))
			{
				// Create hasher for SHA-256
				var hasher = new SHA256CryptoServiceProvider();

				// 1) Read the total Payload Length
				var payLoadLength = reader.ReadUInt32();

				// 2) Read the Payload SHA-256
				var payloadHash = reader.ReadBytes(hasher.HashSize/8);
				if (Logger.IsDebugEnabled) Logger.Debug("HashIn :{0}", BitConverter.ToString(payloadHash).Replace("-", string.Empty));

				// Header of 36 bytes (4 bytes for size, 32 bytes for SHA-256)
				if (payLoadLength != (data.Length-HEADER_SIZE))
				{
					throw new InterfaceException("Size mismatch in Payload");
				}

				// 3) Read the PayLoad
				var payload = reader.ReadBytes((int)payLoadLength);

				// 4) Compute the SHA-256 of the data
				var h = hasher.ComputeHash(payload, 0, (int)payLoadLength);
				if (Logger.IsDebugEnabled) Logger.Debug("HashOut:{0}", BitConverter.ToString(h).Replace("-", string.Empty));

				// 5) Check mismatch in Hash
				if (!Utils.DataComparison(payloadHash, h))
				{
					throw new InterfaceException("HASH Mismatch in Payload");
				}

				return payload;
			}
		}

		/// <summary>
		/// The header is verified and stripped before the base class stores the block, so base code
		/// only sees payloads.
		/// </summary>
		public override void AddIFlashData(byte[] data, int idx = -1)
		{
			base.AddIFlashData(ReadData(data), idx);
		}

		public override void AddDFlashData(byte[] data, int idx = -1)
		{
			base.AddDFlashData(ReadData(data), idx);
		}

	}
}
