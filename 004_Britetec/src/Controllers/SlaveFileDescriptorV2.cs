/*
 * Version 2 of the slave descriptor, keeping a full protocol description, ECU id included, under a
 * protocol element. The constructors set the current timestamp and an empty data list, and the
 * parameterised one builds the protocol from its arguments. The factory accepts a V2 file only
 * when its version attribute is 2 and the protocol element is present.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Controllers
{
    [XmlRoot("slave")]
    [XmlInclude(typeof(SlaveFileDescriptor))]
    public class SlaveFileDescriptorV2 : SlaveFileDescriptor
    {
        public SlaveFileDescriptorV2()
        {
            TimeStampUnix = ToUnixTime(DateTime.Now);
            VirtualRead = false;
            Data = new List<SlaveFileDataDescriptor>();
        }

        public SlaveFileDescriptorV2(UInt32 srcId, UInt32 dstId, int modelYearEngineId, int ecuId, String ecuName, int methodId, Boolean virtualRead = false, Byte[] mcuId = null) : this()
        {
            From        = srcId;
            To          = dstId;
            VirtualRead = virtualRead;
            Protocol    = new SlaveFileProtocolDescriptor(modelYearEngineId, ecuId, ecuName, methodId, mcuId);
        }

        [XmlAttribute("version")]
        public int Version = 2;
        
        [XmlElement("protocol")]
        public SlaveFileProtocolDescriptor Protocol { get; set; }
        
        /// <summary>
        /// The ecuId argument is ignored and the stored instance is returned, not a copy, so
        /// changes the caller makes alter this descriptor.
        /// </summary>
        public override SlaveFileProtocolDescriptor GetProtocol(int ecuId)
        {
            return Protocol;
        }

        /// <summary>
        /// Protocol must be non-null here. Only the Data list is new; its entries are shared with
        /// the source.
        /// </summary>
        public override Object Clone()
        {
            return new SlaveFileDescriptorV2()
            {
                Version     = this.Version,
                From        = this.From,
                To          = this.To,
                TimeStampUnix = TimeStampUnix,
                VirtualRead = this.VirtualRead,
                Protocol    = this.Protocol.Clone() as SlaveFileProtocolDescriptor,
                Data        = new List<SlaveFileDataDescriptor>(this.Data)
            };
        }

        public override int GetVersion()
        {
            return Version;
        }
    }
}
