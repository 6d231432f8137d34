using System;
namespace Britetec.Models
{
    /// <summary>
    /// Vehicle types, user friendly to bind it to controls.
    /// </summary>
    [Serializable]
    public class ATVehicleType
    {
        #region fields

        private VehicleType type;

        #endregion fields

        #region ctors

        /// <summary>
        /// Default ctor.
        /// </summary>
        public ATVehicleType()
        {
        }

        #endregion ctors

        #region properties

        /// <summary>
        /// Get/Set the vehicle type as a VehicleType enumeration.
        /// </summary>
        public VehicleType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        /// <summary>
        /// Get/Set the vehicle type as a string.
        /// </summary>
        public string TypeAsString
        {
            // Gives the enum member name, e.g. "JETSKI", not a localized text.
            get { return Type.ToString(); }
        }

        /// <summary>
        /// Get/Set the vehicle index as an integer.
        /// </summary>
        public int Index
        {
            get { return XGetIndex(); }
        }

        /// <summary>
        /// Private working method to determine vehicle index.
        /// </summary>
        /// <returns></returns>
        private int XGetIndex()
        {
            // Index gives a fixed order for binding to controls, independent of the enum's numeric
            // values. Any value outside the listed cases, such as a cast integer, maps to 99.
            switch (Type)
            {
                case VehicleType.CAR:
                    return 0;
                case VehicleType.MOTO:
                    return 1;
                case VehicleType.AGRI:
                    return 2;
                case VehicleType.TRUCKS:
                    return 3;
                case VehicleType.BOAT:
                    return 4;
                case VehicleType.JETSKI:
                    return 5;
                case VehicleType.ATV:
                    return 6;
                case VehicleType.OTHERS:
                    return 7;
            }
            return 99;
        }

        #endregion properties

        #region public methods

        /// <summary>
        /// Return the object to string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Type.ToString();
        }

        /// <summary>
        /// Standard equals method to override.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is ATVehicleType))
            {
                return false;
            }
            return Equals(obj as ATVehicleType);
        }

        /// <summary>
        /// Standard equals method to override.
        /// </summary>
        /// <param name="that"></param>
        /// <returns></returns>
        public bool Equals(ATVehicleType that)
        {
            if (that == null)
            {
                return false;
            }
            // Equality is decided by Type alone.
            if (this.Type != that.Type)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Standard getHashCode method to override.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            int hash = 23;
            hash = (hash * 37) + this.Type.GetHashCode();
            // Index is derived from Type, so adding it changes no equality outcome; it only alters
            // the hash value.
            hash = (hash * 37) + this.Index.GetHashCode();
            return hash;
        }

        #endregion public methods
    }
}
