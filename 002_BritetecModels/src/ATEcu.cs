/*
 * Holds an ECU's manufacturer, name and type as read from JSON. Two ECUs are equal when their
 * "manufacturer - name" Fullname strings match, and the hash is built from the same string.
 */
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

        /// <summary>
        /// Id has no JsonProperty attribute, so it is read under the name Id. It plays no part in
        /// equality.
        /// </summary>
        public int Id { get => id; set => id = value; }

        [JsonProperty("manufacturer")]
        public string ManufacturerName { get => manufacturerName; set => manufacturerName = value; }

        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        [JsonProperty("type")]
        public string Type { get => type; set => type = value; }

        public bool IsTCU
        {
            get
            {
                // An exact, case-sensitive match on "TCU". A null Type throws
                // NullReferenceException.
                return Type.Equals("TCU");
            }
        }

        public string Fullname
        {
            get
            {
                // Fullname is built on first read and then cached, so later changes to
                // ManufacturerName or Name do not update it. Null parts still give a non-empty
                // string such as " - Name", which then stays cached.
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

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Requires the exact same runtime type, so a subclass instance never equals a plain
            // ATEcu, even with a matching Fullname.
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
        /// The hash uses Fullname alone, as Equals does.
        /// </summary>
        public override int GetHashCode()
        {
            return Fullname.GetHashCode();
        }
    }
}
