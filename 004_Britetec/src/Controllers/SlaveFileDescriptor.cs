/*
 * Defines the common content of a slave file's XML descriptor and the factory that turns a stream
 * into one of three versioned descriptor classes and back. The base class holds the source and
 * destination ids, a millisecond Unix timestamp and a list of data descriptors. Callers fill that
 * list with AddDataDescriptor and later look entries up by name or by type and index. Read buffers
 * the whole stream, then tries V3, V2 and V1 in that order on fresh copies of the buffer, choosing
 * the first whose version attribute matches. Write picks the serializer from the descriptor's
 * runtime type.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using System.Collections.Generic;
using static Britetec.Hardware.BritetecInterface;
using System.Xml;
using Britetec.Models;
using System.Linq;

namespace Britetec.Controllers
{
    public abstract class SlaveFileDescriptor : ICloneable
    {
        /// <summary>
        /// Added: the entries of a slave archive, as SlaveOperations writes and reads them; the
        /// data entries carry the names the archive writer gives the ECU's areas.
        /// </summary>
        public const string infoFilename = "slave.xml";
        public const string TunerDataInfoFilename = "ident.ini";
        /// <summary>
        /// Format strings: the area index replaces {0}, e.g. index 2 gives "IFlash2.data".
        /// </summary>
        public const string IFlashPrefix = "IFlash{0}.data";
        public const string DFlashPrefix = "DFlash{0}.data";
        public const string EepromEntryName = "EEPROM.data";
        public const string DemoEeprom = "EFlash.data";
        public const string TunedEntryName = "Tuned.data";

        /// <summary>
        /// Protected so that only the versioned subclasses create instances; their constructors set
        /// the timestamp and an empty Data list.
        /// </summary>
        protected SlaveFileDescriptor()
        {
            //NOOP
        }

        [XmlElement("from")]
        public UInt32 From { get; set; }
        
        /// <summary>
        /// Emitted only as an XML comment beside from, showing From in hex with at least four
        /// digits (0x1A gives "0x001A", 0x12345 gives "0x12345"). The empty setter means reading a
        /// file discards it, so From stays the only source.
        /// </summary>
        [XmlAnyElement("fromHexa")]
        public XmlComment FromHexa
        {
            get { return new XmlDocument().CreateComment($"0x{From:X4}"); }
            set {}
        }

        [XmlElement("to")]
        public UInt32 To { get; set; }
        
        /// <summary>
        /// Same hex comment for To; it is never read back.
        /// </summary>
        [XmlAnyElement("toHexa")]
        public XmlComment ToHexa
        {
            get { return new XmlDocument().CreateComment("0x" + To.ToString("X4")); }
            set {}
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, as ToUnixTime produces them.
        /// </summary>
        [XmlElement("timestamp")]
        public Int64 TimeStampUnix { get; set; }

        [XmlElement("data")]
        public List<SlaveFileDataDescriptor> Data { get; set; }

        [XmlElement("virtual-read")]
        public Boolean VirtualRead { get; set; }

        /// <summary>
        /// Converts to whole seconds before adding, so sub-second precision is lost. 1,500 ms gives
        /// 2 s, and 2,500 ms also gives 2 s because Math.Round rounds halves to even. The result is
        /// in local time.
        /// </summary>
        public DateTime TimeStamp
        {
            get
            {
                DateTime ret = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                ret = ret.AddSeconds(Math.Round(TimeStampUnix / 1000.0)).ToLocalTime();
                return ret;
            }
        }

        /// <summary>
        /// Converts the instant to UTC first, so a local DateTime.Now and a UTC value for the same
        /// moment give the same number of milliseconds.
        /// </summary>
        protected long ToUnixTime(DateTime date)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalMilliseconds);
        }

        public void UpdateTimeStamp()
        {
            // Goes through ToUnixTime so the stored value stays in UTC milliseconds whatever the
            // local time zone.
            TimeStampUnix = ToUnixTime(DateTime.Now);
        }

        /// <summary>
        /// Checks whether SlaveFileDescriptor contains Tuned maps
        /// </summary>
        public Boolean ContainsTunedMaps =>
            GetFileDataDescriptor("tuner") != null;
        
        /// <summary>
        /// Removes all SlaveFileDataDescriptors
        /// </summary>
        public void RemoveAllDataDescriptors()
        {
            // Assigns a new list instead of clearing the old one, so a list reference obtained
            // earlier from Data keeps its old entries.
            Data = new List<SlaveFileDataDescriptor>();
        }
        
        /// <summary>
        /// Add SlaveFileDataDescriptor created from data and name
        /// </summary>
        public void AddDataDescriptor(String name, DataType type, int idx, Byte[] data)
        {
            // Duplicates are not rejected; both lookups return the first matching entry in list
            // order.
            Data.Add(new SlaveFileDataDescriptor(name, type, idx, data));
        }

        /// <summary>
        /// Get SlaveFileDataDescriptor describing a byte array with given name
        /// </summary>
        public SlaveFileDataDescriptor GetFileDataDescriptor(String name)
        {
            // A null name yields null rather than throwing.
            if (name == null)
            {
                return null;
            }

            foreach (SlaveFileDataDescriptor desc in Data)
            {
                // Ordinal, case-sensitive comparison; the first match in list order is returned.
                if (name.Equals(desc.Name))
                {
                    return desc;
                }
            }
            
            return null;
        }
        
        public SlaveFileDataDescriptor GetFileDataDescriptor(DataType type, int idx)
        {
            foreach (SlaveFileDataDescriptor desc in Data)
            {
                // Type is compared as the lowercased enum name, matching how the data descriptor
                // constructor stores it. A type read from XML therefore matches only if it was
                // written in lowercase.
                if (type.ToString().ToLower(CultureInfo.InvariantCulture).Equals(desc.Type) && idx == desc.Index)
                {
                    return desc;
                }
            }

            return null;
        }

        public abstract SlaveFileProtocolDescriptor GetProtocol(int ecuId);
        public abstract object Clone();
        public abstract int GetVersion();
    }

    public static class SlaveFileDescriptorFactory
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the first version whose deserialization succeeds and whose version attribute
        /// fits. Any failure to copy or deserialize ends the call with
        /// UnknownSlaveFileDescriptorFormatException rather than moving on to the next version.
        /// </summary>
        public static SlaveFileDescriptor Read(System.IO.Stream stream)
        {
            // The stream is copied into a byte array once, so that each version attempt can start
            // from a fresh MemoryStream; the read helpers dispose whatever stream they are given.
            Byte[] buf;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                try
                {
                    stream.CopyTo(ms);
                    buf = ms.ToArray();
                }
                catch (Exception e)
                {
                    Logger.Error("Error while reading slave file: " + e.Message);
                    // The caller's stream is disposed only on this failure path; on success Read
                    // leaves it open.
                    stream.Dispose();
                    throw new Exceptions.UnknownSlaveFileDescriptorFormatException();
                }
            }
            
            
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buf))
            {
                try
                {
                    Logger.Debug("Trying to read SlaveFileDescriptorV3...");

                    // All three classes use the root element slave, so a V2 or V1 document
                    // normally deserializes here too, with Version 2 or 1, and falls through to
                    // the next attempt.
                    SlaveFileDescriptorV3 descV3  = ReadV3(ms);

                    if (descV3.Version == 3)
                    {
                        return descV3;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("Could not read SlaveFileDescriptorV3: " + e.Message);
                    throw new Exceptions.UnknownSlaveFileDescriptorFormatException();
                }
            }

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buf))
            {
                try
                {
                    Logger.Debug("Trying to read SlaveFileDescriptorV2...");

                    SlaveFileDescriptorV2 descV2 = ReadV2(ms);

                    // A V2 result also needs a protocol element; without it the buffer is read
                    // once more as V1.
                    if (descV2.Version == 2 && descV2.Protocol != null)
                    {
                        return descV2;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("Could not read SlaveFileDescriptorV2: " + e.Message);
                    throw new Exceptions.UnknownSlaveFileDescriptorFormatException();
                }
            }
            
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buf))
            {
                try
                {
                    Logger.Debug("Trying to read SlaveFileDescriptorV1...");
                    // Reset the position
                    ms.Position = 0;

                    SlaveFileDescriptorV1 descV1 = ReadV1(ms);

                    if (descV1.Version == 1)
                    {
                        return descV1;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("Could not read SlaveFileDescriptorV1: " + e.Message);
                    throw new Exceptions.UnknownSlaveFileDescriptorFormatException();
                }
            }

            // Reached when every attempt parsed but none had a matching version, e.g. a version
            // attribute of 4, or of 2 without a protocol element.
            throw new Exceptions.UnknownSlaveFileDescriptorFormatException();
        }

        /// <summary>
        /// Validates both arguments, then serializes with the concrete type so that the root
        /// element and its version attribute match the descriptor's class.
        /// </summary>
        public static void Write(System.IO.StreamWriter writer, SlaveFileDescriptor descriptor)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("Attempt to write to a null stream");
            }
            
            if (descriptor == null)
            {
                throw new ArgumentNullException("Attempt to write a null SlaveFileDescriptor");
            }

            if (descriptor is SlaveFileDescriptorV1)
            {
                Logger.Debug("Writing SlaveFileDescriptorV1...");
                XmlSerializer serializer = new XmlSerializer(typeof(SlaveFileDescriptorV1));
                serializer.Serialize(writer, descriptor);
            }
            else if (descriptor is SlaveFileDescriptorV2)
            {
                Logger.Debug("Writing SlaveFileDescriptorV2...");
                XmlSerializer serializer = new XmlSerializer(typeof(SlaveFileDescriptorV2));
                serializer.Serialize(writer, descriptor);
            }
            else if(descriptor is SlaveFileDescriptorV3)
            {
                Logger.Debug("Writing SlaveFileDescriptorV3...");
                XmlSerializer serializer = new XmlSerializer(typeof(SlaveFileDescriptorV3));
                serializer.Serialize(writer, descriptor);
            }
            else
            {
                // A descriptor that is none of the three versioned classes cannot be written.
                throw new Exceptions.UnknownSlaveFileDescriptorFormatException();
            }
        }

        private static SlaveFileDescriptorV3 ReadV3(System.IO.Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SlaveFileDescriptorV3));
            // Disposing the StreamReader also disposes the given stream, which is why Read hands
            // each attempt its own MemoryStream.
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            {
                SlaveFileDescriptorV3 desc = serializer.Deserialize(reader) as SlaveFileDescriptorV3;
                return desc;
            }
        }

        private static SlaveFileDescriptorV2 ReadV2(System.IO.Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SlaveFileDescriptorV2));
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            {
                SlaveFileDescriptorV2 desc = serializer.Deserialize(reader) as SlaveFileDescriptorV2;
                return desc;
            }
        }

        private static SlaveFileDescriptorV1 ReadV1(System.IO.Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SlaveFileDescriptorV1));
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            {
                SlaveFileDescriptorV1 desc = serializer.Deserialize(reader) as SlaveFileDescriptorV1;
                return desc;
            }
        }
    }
}
