using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel;
namespace Britetec.Models
{
    /// <summary>
    /// All additional properties.
    /// </summary>
    [Serializable]
    public class ATSpecific : INotifyPropertyChanged
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region events

        /// <summary>
        /// Property changed event handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion events

        #region fields

        /// <summary>
        /// Both IDs default to 0 when the JSON omits "datalog_generic" or "dtc_generic".
        /// </summary>
        private int                   genericDatalogId;
        private int                   genericDTCId;

        #endregion fields

        #region ctors
        
        /// <summary>
        /// Default ctor.
        /// </summary>
        public ATSpecific()
        {
        }

        #endregion ctors

        #region properties

        /// <summary>
        /// Get/Set the datalog ID.
        /// </summary>
        [JsonProperty(PropertyName = "datalog_generic")]
        public int GenericDatalogId
        {
            get { return this.genericDatalogId; }
            set
            {
                this.genericDatalogId = value;
            }
        }

        /// <summary>
        /// Get/Set the DTC ID.
        /// </summary>
        [JsonProperty(PropertyName = "dtc_generic")]
        public int GenericDTCId
        {
            get { return this.genericDTCId; }
            set
            {
                this.genericDTCId = value;
            }
        }

        #endregion properties

        #region protected methods

        /// <summary>
        /// Call when a property has been changed.
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name)
        {
            // Nothing in this class raises the event yet; the property setters assign the field
            // without calling this method.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion protected methods

        #region public methods

        /// <summary>
        /// Return the object to string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"GenericDatalogId={GenericDatalogId} GenericDTCId={GenericDTCId}";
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
            // The type test keeps the cast from yielding null for a foreign type, so the typed
            // overload always gets a real ATSpecific.
            if (!(obj is ATSpecific))
            {
                return false;
            }
            return Equals(obj as ATSpecific);
        }

        /// <summary>
        /// Standard equals method to override.
        /// </summary>
        /// <param name="that"></param>
        /// <returns></returns>
        public bool Equals(ATSpecific that)
        {
            if (that == null)
            {
                return false;
            }
            // Equality uses only the two IDs, matching GetHashCode, so two instances with the same
            // IDs count as equal in dictionaries and sets.
            if (this.GenericDatalogId != that.GenericDatalogId)
            {
                return false;
            }
            if (this.GenericDTCId != that.GenericDTCId)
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
            // Seeds 19 and 37 mix both IDs so swapping them changes the hash, e.g. (1, 2) gives
            // (19*37+1)*37+2 = 26052 but (2, 1) gives 26088. Overflow wraps silently, since the
            // project does not enable checked arithmetic.
            int hash = 19;
            hash = (hash * 37) + this.GenericDatalogId;
            hash = (hash * 37) + this.GenericDTCId;
            return hash;
        }

        #endregion public methods
    }
}
