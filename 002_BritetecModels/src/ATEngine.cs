using Newtonsoft.Json;
using System;

namespace Britetec.Models
{
    /// <summary>
    /// Engine
    /// </summary>
    public class ATEngine : IATSearchableItem
    {
        /// <summary>
        /// Full name
        /// </summary>
        private string fullname;

        /// <summary>
        /// ID
        /// </summary>
        private int id;

        /// <summary>
        /// Name
        /// </summary>
        private string name;

        /// <summary>
        /// Power
        /// </summary>
        private int? power;

        /// <summary>
        /// Torque
        /// </summary>
        private int? torque;

        /// <summary>
        /// Fuel type
        /// </summary>
        private FuelType fuel;

        /// <summary>
        /// Constructor
        /// </summary>
        public ATEngine() { }

        /// <summary>
        /// ID
        /// </summary>
        public int Id { get => id; set => id = value; }

        /// <summary>
        /// Name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get => name; set => name = value; }

        /// <summary>
        /// 馬力
        /// </summary>
        [JsonProperty("power")]
        public int? Power { get => power; set => power = value; }
        /// <summary>
        /// トルク
        /// </summary>
        [JsonProperty("torque")]
        public int? Torque { get => torque; set => torque = value; }

        /// <summary>
        /// 燃料タイプ
        /// </summary>
        [JsonProperty("fuel")]
        public FuelType Fuel { get => fuel; set => fuel = value; }

        /// <summary>
        /// Full name
        /// </summary>
        public string Fullname 
        {
            // The name is built on first read and cached; later changes to Name or Power do not
            // rebuild it unless the cache is still null or empty.
            get
            {
                if (string.IsNullOrEmpty(fullname))
                {
                    if (Power != null && Power > 0)
                    {
                        // The separator is a full-width space, not an ASCII one.
                        fullname = string.Format("{0}　{1}ps", Name, Power);
                    }
                    else
                    {
                        fullname = Name;
                    }
                }
                return fullname;
            }
        }

        /// <summary>
        /// Search matches against the same cached text that ToString returns.
        /// </summary>
        public string SearchableName { get => Fullname; }

        /// <summary>
        /// Fuel name
        /// </summary>
        public string FuelName { get => Fuel.ToString(); }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Fullname;
        }

        /// <summary>
        /// Compare objects
        /// </summary>
        /// <param name="obj">Other object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is ATEngine))
            {
                return false;
            }

            return this.Equals(obj as ATEngine);
        }

        /// <summary>
        /// Compare objects
        /// </summary>
        /// <param name="that">Other object</param>
        /// <returns></returns>
        public bool Equals(ATEngine that)
        {
            if (that == null)
            {
                return false;
            }
            // Equality looks only at the full name and fuel; Id and Torque are ignored. Fullname
            // is read on both sides, which fills each cache.
            if (!Fullname.Equals(that.Fullname))
            {
                return false;
            }
            if (this.Fuel != that.Fuel)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get hash code
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return this.GetHashCode(this);
        }

        /// <summary>
        /// Get hash code
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns></returns>
        public int GetHashCode(ATEngine obj)
        {
            // The full name and fuel of obj, as Equals compares them.
            return obj.Fullname.GetHashCode() * 37 + obj.Fuel.GetHashCode();
        }
    }
}
