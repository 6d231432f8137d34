/*
 * Describes the ECU of a version 1 slave file and the identifier of its microcontroller.
 * SlaveFileMcuId stores that identifier as hex text, with a format attribute telling whether it
 * came from raw bytes or from a ready-made string. Both classes clone every field, the MCU id
 * included, so a copy can be changed without touching the original.
 */
using System;
using System.Xml.Serialization;

namespace Britetec.Controllers
{
    public class SlaveFileEcuDescriptor : ICloneable
    {
        public SlaveFileEcuDescriptor()
        {
            // NOOP
        }

        public SlaveFileEcuDescriptor(int modelYearEngineId, String ecuName, int methodId)
        {
            Name = ecuName;
            ModelId = modelYearEngineId;
            MethodId = methodId;
        }
        
        public SlaveFileEcuDescriptor(int modelYearEngineId, String ecuName, int methodId, Byte[] mcuId) : this(modelYearEngineId, ecuName, methodId)
        {
            // Without bytes McuId stays null and no mcu-id element is written.
            McuId = mcuId != null ? new SlaveFileMcuId(mcuId) : null;
        }

        /// <summary>
        /// Serialized as id, whereas the protocol descriptor uses method-id; GetProtocol of version
        /// 1 copies the value across.
        /// </summary>
        [XmlElement("id")]
        public int MethodId { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("model-id")]
        public int ModelId { get; set; }

        [XmlElement("mcu-id")]
        public SlaveFileMcuId McuId { get; set; }

        public object Clone()
        {
            return new SlaveFileEcuDescriptor()
            {
                MethodId = this.MethodId,
                Name     = this.Name,
                ModelId  = this.ModelId,
                McuId    = this.McuId?.Clone() as SlaveFileMcuId
            };
        }
    }

    public class SlaveFileMcuId : ICloneable
    {
        public SlaveFileMcuId()
        {
            // NOOP
        }

        /// <summary>
        /// The string is stored as given, without checking, and Format records it as hex.
        /// </summary>
        public SlaveFileMcuId(String value)
        {
            Format = "hex";
            Value = value;
        }

        /// <summary>
        /// Bytes become uppercase hex without separators, e.g. 0x0A, 0xFF gives "0AFF", and Format
        /// records that they came from bytes.
        /// </summary>
        public SlaveFileMcuId(Byte[] value)
        {
            Format = "bytes";
            Value = BitConverter.ToString(value).Replace("-", string.Empty);
        }

        [XmlAttribute("format")]
        public string Format { get; set; }

        [XmlText]
        public string Value { get; set; }

        public object Clone()
        {
            return new SlaveFileMcuId()
            {
                Format = this.Format,
                Value  = this.Value
            };
        }
    }
}
