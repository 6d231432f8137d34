/*
 * Version 1 of the slave descriptor, which stores an ECU description instead of a protocol
 * description and has no ECU id of its own. New instances get the current time and an empty data
 * list. The factory's Read accepts a V1 file by the version attribute it reads back. GetProtocol
 * maps the ECU description into a protocol descriptor on demand.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Controllers
{
    [XmlRoot("slave")]
    [XmlInclude(typeof(SlaveFileDescriptor))]
    public class SlaveFileDescriptorV1 : SlaveFileDescriptor
    {
        public SlaveFileDescriptorV1()
        {
            TimeStampUnix = ToUnixTime(DateTime.Now);
            VirtualRead = false;
            Data = new List<SlaveFileDataDescriptor>();
        }

        public SlaveFileDescriptorV1(UInt32 srcId, UInt32 dstId, int modelYearEngineId, String ecuName, int methodId, Boolean virtualRead = false, Byte[] mcuId = null) : this()
        {
            From        = srcId;
            To          = dstId;
            VirtualRead = virtualRead;
            Ecu         = new SlaveFileEcuDescriptor(modelYearEngineId, ecuName, methodId, mcuId);
        }

        /// <summary>
        /// A field with a default of 1 that deserialization overwrites with the file's attribute,
        /// so after reading it reflects the file rather than the class.
        /// </summary>
        [XmlAttribute("version")]
        public int Version = 1;
        
        [XmlElement("ecu")]
        public SlaveFileEcuDescriptor Ecu { get; set; }

        /// <summary>
        /// Builds a new protocol descriptor on each call, taking the ECU id from the caller. The
        /// McuId object is shared with Ecu rather than copied, and a null Ecu throws.
        /// </summary>
        public override SlaveFileProtocolDescriptor GetProtocol(int ecuId)
        {
            return new SlaveFileProtocolDescriptor()
            {
                MethodId = Ecu.MethodId,
                EcuId = ecuId,
                Name = Ecu.Name,
                ModelId = Ecu.ModelId,
                McuId = Ecu.McuId
            };
        }

        /// <summary>
        /// Ecu is cloned deeply, but Data is a new list holding the same data descriptor objects,
        /// so an edit to an entry shows in both copies.
        /// </summary>
        public override Object Clone()
        {
            return new SlaveFileDescriptorV1()
            {
                Version     = this.Version,
                From        = this.From,
                To          = this.To,
                TimeStampUnix = TimeStampUnix,
                VirtualRead = this.VirtualRead,
                Ecu         = this.Ecu.Clone() as SlaveFileEcuDescriptor,
                Data        = new List<SlaveFileDataDescriptor>(this.Data)
            };
        }

        public override int GetVersion()
        {
            return Version;
        }
    }
}
