using Newtonsoft.Json;

namespace Britetec.Models
{
    public class ATEcu
    {
        private string fullname;
        private int id;
        private string manufacturerName;
        private string name;
        private string type;

        public int Id { get => id; set => id = value; }

        [JsonProperty("manufacturer")]
        public string ManufacturerName { get => manufacturerName; set => manufacturerName = value; }

        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        [JsonProperty("type")]
        public string Type { get => type; set => type = value; }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, and it throws when Type is null.
        /// </summary>
        public bool IsTCU
        {
            get
            {
                return Type.Equals("TCU");
            }
        }

        /// <summary>
        /// The name is built once and then cached. Later changes to ManufacturerName or Name are
        /// not reflected unless the cached value is empty. With both null it becomes " - ".
        /// </summary>
        public string Fullname
        {
            get
            {
                if (string.IsNullOrEmpty(fullname))
                {
                    fullname = string.Format("{0} - {1}", ManufacturerName, Name);
                }
                return fullname;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public string ToFullString()
        {
            return "Name=" + Fullname + ", Type=" + Type + ", ";
        }

        /// <summary>
        /// Equality depends only on Fullname. Id and Type are ignored, and subclasses are never
        /// equal to a base instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            ATEcu that= (ATEcu) obj;

            if (!Fullname.Equals(that.Fullname))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The hash mixes in Id and Type, which Equals ignores. Two ECUs that are equal can
        /// therefore hash differently, which breaks lookups in hash-based collections. The int
        /// arithmetic can overflow, which wraps silently in an unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 19;
            result = result * 37 + Id;
            if (ManufacturerName != null)
            {
                result = result * 37 + ManufacturerName.GetHashCode();
            }
            if (Name != null)
            {
                result = result * 37 + Name.GetHashCode();
            }
            if (Type != null)
            {
                result = result * 37 + Type.GetHashCode();
            }
            return result;
        }
    }
}
