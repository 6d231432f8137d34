/*
 * Holds the protocol details of a slave file, including the ECU id that the version 1 ECU
 * description lacks. Versions 2 and 3 store one directly, and version 1 builds one on demand.
 * Clone copies every field, the MCU id object included.
 */
using System;
using System.Xml.Serialization;

namespace Britetec.Controllers
{
    public class SlaveFileProtocolDescriptor : ICloneable
    {
        public SlaveFileProtocolDescriptor()
        {
        }

        public SlaveFileProtocolDescriptor(int modelYearEngineId, int ecuId, String ecuName, int methodId)
        {
            EcuId = ecuId;
            Name = ecuName;
            ModelId = modelYearEngineId;
            MethodId = methodId;
        }
        
        public SlaveFileProtocolDescriptor(int modelYearEngineId, int ecuId, String ecuName, int methodId, Byte[] mcuId) : this(modelYearEngineId, ecuId, ecuName, methodId)
        {
            // Null bytes leave McuId null, so no mcu-id element is written.
            McuId = mcuId != null ? new SlaveFileMcuId(mcuId) : null;
        }

        /// <summary>
        /// The element names differ from the version 1 ECU description (method-id here, id there),
        /// so one cannot be read in place of the other.
        /// </summary>
        [XmlElement("method-id")]
        public int MethodId { get; set; }

        [XmlElement("ecu-id")]
        public int EcuId { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("model-id")]
        public int ModelId { get; set; }

        [XmlElement("mcu-id")]
        public SlaveFileMcuId McuId { get; set; }

        public object Clone()
        {
            return new SlaveFileProtocolDescriptor()
            {
                MethodId = this.MethodId,
                EcuId    = this.EcuId,
                Name     = this.Name,
                ModelId  = this.ModelId,
                McuId    = this.McuId?.Clone() as SlaveFileMcuId
            };
        }
    }
}
