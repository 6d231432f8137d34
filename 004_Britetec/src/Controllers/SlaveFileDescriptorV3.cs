/*
 * Version 3 of the slave descriptor: the V2 protocol description plus an optional vehicle element.
 * Read tries this class first and accepts any parsed document whose version attribute is 3,
 * without further checks. The parameterised constructor leaves Vehicle null, so it has to be
 * assigned separately once vehicle data is known.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;

namespace Britetec.Controllers
{
    [XmlRoot("slave")]
    [XmlInclude(typeof(SlaveFileDescriptor))]
    public class SlaveFileDescriptorV3 : SlaveFileDescriptor
    {
        public SlaveFileDescriptorV3()
        {
            TimeStampUnix = ToUnixTime(DateTime.Now);
            VirtualRead = false;
            Data = new List<SlaveFileDataDescriptor>();
        }

        public SlaveFileDescriptorV3(UInt32 srcId, UInt32 dstId, int modelYearEngineId, int ecuId, String ecuName, int methodId, Boolean virtualRead = false, Byte[] mcuId = null) : this()
        {
            From = srcId;
            To = dstId;
            VirtualRead = virtualRead;
            Protocol = new SlaveFileProtocolDescriptor(modelYearEngineId, ecuId, ecuName, methodId, mcuId);
        }

        [XmlAttribute("version")]
        public int Version = 3;

        [XmlElement("protocol")]
        public SlaveFileProtocolDescriptor Protocol { get; set; }

        /// <summary>
        /// Optional; while null, no vehicle element is written.
        /// </summary>
        [XmlElement("vehicle")]
        public SlaveFileVehicleDescriptor Vehicle { get; set; }

        public override SlaveFileProtocolDescriptor GetProtocol(int ecuId)
        {
            return Protocol;
        }

        /// <summary>
        /// Vehicle is cloned only when present, while Protocol must be set. Data entries remain
        /// shared with the source.
        /// </summary>
        public override Object Clone()
        {
            return new SlaveFileDescriptorV3()
            {
                Version = this.Version,
                From = this.From,
                To = this.To,
                TimeStampUnix = TimeStampUnix,
                VirtualRead = this.VirtualRead,
                Protocol = this.Protocol.Clone() as SlaveFileProtocolDescriptor,
                Vehicle = this.Vehicle?.Clone() as SlaveFileVehicleDescriptor,
                Data = new List<SlaveFileDataDescriptor>(this.Data)
            };
        }

        public override int GetVersion()
        {
            return Version;
        }
    }
}
