/*
 * Describes the vehicle in a version 3 slave file: its VIN, software ids and model id, with Clone
 * copying the id list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Britetec.Controllers
{
    public class SlaveFileVehicleDescriptor : ICloneable
    {
        public SlaveFileVehicleDescriptor()
        {
            SwIds = new List<string>();
        }

        public SlaveFileVehicleDescriptor(String vin, List<String> swIds, int modelId)
        {
            Vin = vin;
            // A null list is replaced by an empty one, so SwIds is never null after construction.
            // A given list is kept by reference, not copied.
            SwIds = swIds ?? new List<string>();
            ModelId = modelId;
        }

        [XmlElement("vin")]
        public String Vin { get; set; }

        /// <summary>
        /// Each id is written as its own repeated sw-id element, with no wrapping element.
        /// </summary>
        [XmlElement("sw-id")]
        public List<String> SwIds { get; set; }

        [XmlElement("model-id")]
        public int ModelId { get; set; }

        public object Clone()
        {
            return new SlaveFileVehicleDescriptor()
            {
                Vin = this.Vin,
                SwIds = new List<string>(this.SwIds),
                ModelId = this.ModelId
            };
        }
    }
}
