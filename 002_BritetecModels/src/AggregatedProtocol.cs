using Britetec.Models.Exceptions;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Britetec.Models
{
    /// <summary>
    /// AggregatedProtocol represent the aggregation between vehicle, ecu, methods and files to connect between them.
    /// </summary>
    [Serializable]
    public class AggregatedProtocol : IATSearchableItem
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        #region fields

        private readonly ATBrand brand;
        private readonly ATModel model;
        private readonly int modelYearEngineId;
        private readonly ATEngine engine;
        private readonly ATEcu ecu;
        private readonly string mcu;
        private readonly List<ATProtocol> protocols;
        private readonly List<string> tags;

        // general
        private bool bootAvailable;
        private bool benchAvailable;
        private bool obdAvailable;
        private bool datalogAvailable;
        private bool dtcAvailable;
        // OBD
        private bool obdPwdAvailable;
        private bool obddpatchAvailable;
        private bool obdRemoteAvailable;
        // bench
        private bool benchRemoteAvailable;
        // boot
        private bool bootRemoteAvailable;
        // live-patch
        private bool benchPatchAvailable;

        // beta-test
        private bool betaRestrictionIsPresent;

        // view related
        private string  cachedQuickSearchName;
        private string  cachedVehicleName;
        private string  cachedVehicleVersion;

        #endregion fields

        #region ctors

        /// <summary>
        /// custom ctor.
        /// </summary>
        /// <param name="brand"></param>
        /// <param name="model"></param>
        /// <param name="modelYearEngineId"></param>
        /// <param name="engine"></param>
        /// <param name="mcu"></param>
        /// <param name="ecu"></param>
        /// <param name="tags"></param>
        public AggregatedProtocol(ATBrand brand, ATModel model, int modelYearEngineId, ATEngine engine, string mcu, ATEcu ecu, List<string> tags)
        {
            // Brand, model, engine and ecu are required because Equals, GetHashCode and the name
            // properties dereference them. The mcu may be null.
            this.brand              = brand ?? throw new ArgumentNullException("brand");
            this.model              = model ?? throw new ArgumentNullException("model");
            this.modelYearEngineId  = modelYearEngineId;
            this.engine             = engine ?? throw new ArgumentNullException("engine");
            this.ecu                = ecu ?? throw new ArgumentNullException("ecu");
            this.mcu                = mcu;
            this.protocols          = new List<ATProtocol>();
            this.betaRestrictionIsPresent = false;
            // Tags are copied, so later changes to the caller's list are not seen here. A null
            // tags argument throws NullReferenceException from the foreach.
            this.tags               = new List<string>();
            foreach(var item in tags)
            {
                this.tags.Add(item);
            }
        }
        #endregion ctors

        #region properties

        /// <summary>
        /// Get a ATBrand instance.
        /// </summary>
        public ATBrand Brand
        {
            get { return this.brand; }
        }

        /// <summary>
        /// Get a ATModel instance.
        /// </summary>
        public ATModel Model
        {
            get { return this.model; }
        }

        /// <summary>
        /// Get the ModelYearEngineId.
        /// </summary>
        public int ModelYearEngineId
        {
            get { return this.modelYearEngineId; }
        }

        /// <summary>
        /// Get a engine instance.
        /// </summary>
        public ATEngine Engine
        {
            get { return this.engine; }
        }

        public ATEcu Ecu
        {
            get { return this.ecu; }
        }

        /// <summary>
        /// Get a method instance of all stored Protocol inside this AggregatedProtocol.
        /// </summary>
        public List<ATMethod> Methods
        {
            get
            {
                // A new list is built on every read, so adding to it never changes the stored
                // protocols.
                List<ATMethod> ret = new List<ATMethod>();
                foreach(ATProtocol protocol in this.protocols)
                {
                    ret.Add(protocol.Method);
                }
                return ret;
            }
        }

        /// <summary>
        /// Get a protocol instance.
        /// </summary>
        public List<ATProtocol> Protocols
        {
            // Exposes the live list; adding to it directly skips the checks and flags set by
            // AddProtocol.
            get { return this.protocols; }
        }

        /// <summary>
        /// Get mcu instance.
        /// </summary>
        public string Mcu
        {
            get { return this.mcu; }
        }

        /// <summary>
        /// Get a list of tags used to classify vehicle in diffent categories/filters.
        /// </summary>
        public List<string> Tags
        {
            get { return this.tags; }
        }

        /// <summary>
        /// The searchable names.
        /// </summary>
        public string SearchableName
        {
            get { return Engine.Fullname; }
        }

        /// <summary>
        /// To know if boot methods are available for this aggregated protocol.
        /// </summary>
        public bool BootAvailable
        {
            get { return this.bootAvailable; }
        }

        /// <summary>
        /// To know if bench methods are available for this aggregated protocol.
        /// </summary>
        public bool BenchAvailable
        {
            get { return this.benchAvailable; }
        }

        /// <summary>
        /// To know if OBD methods are available for this aggregated protocol.
        /// </summary>
        public bool OBDAvailable
        {
            get { return this.obdAvailable; }
        }

        /// <summary>
        /// To know if Datalog methods are available for this aggregated protocol.
        /// </summary>
        public bool DatalogAvailable
        {
            get { return this.datalogAvailable; }
        }

        /// <summary>
        /// To know if DTC methods are available for this aggregated protocol.
        /// </summary>
        public bool DTCAvailable
        {
            get { return this.dtcAvailable; }
        }

        /// <summary>
        /// To know if OBD IMMO methods are available for this aggregated protocol.
        /// </summary>
        public bool OBDPWDAvailable
        {
            get { return this.obdPwdAvailable; }
        }

        /// <summary>
        /// To know if OBD-Live methods are available for this aggregated protocol.
        /// </summary>
        public bool OBDPatchAvailable
        {
            get { return this.obddpatchAvailable; }
        }

        /// <summary>
        /// To know if OBD-Remote methods are available for this aggregated protocol.
        /// </summary>
        public bool OBDRemoteAvailable
        {
            get { return this.obdRemoteAvailable; }
        }

        /// <summary>
        /// To know if Bench-Remote methods are available for this aggregated protocol.
        /// </summary>
        public bool BenchRemoteAvailable
        {
            get { return this.benchRemoteAvailable; }
        }

        /// <summary>
        /// To know if Boot-Remote methods are available for this aggregated protocol.
        /// </summary>
        public bool BootRemoteAvailable
        {
            get { return this.bootRemoteAvailable; }
        }

        /// <summary>
        /// To know if Bench-Live methods are available for this aggregated protocol.
        /// </summary>
        public bool BenchPatchAvailable
        {
            get { return this.benchPatchAvailable; }
        }

        /// <summary>
        /// To know if betarestrictions are present in this aggregated protocol.
        /// </summary>
        public bool IsBeta
        {
            get { return this.betaRestrictionIsPresent; }
        }

        private bool initializationDone;
        /// <summary>
        /// To know if initialization is done.
        /// </summary>
        public bool InitializationDone
        {
            get { return this.initializationDone; }
        }

        private void SetInitializationDone(bool value)
        {
            this.initializationDone = value;
        }

        /// <summary>
        /// To know if this model is selectable.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                foreach (ATMethod method in Methods)
                {
                    if (method.IsSelectable)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Return a name compatible with quick search.
        /// The format returned is Model Fullname, Engine Fullname
        /// </summary>
        public string QuickSearchName
        {
            get
            {
                // Each name is built once and cached. It will not follow later changes to the
                // brand, model or engine objects.
                if (cachedQuickSearchName == null)
                {
                    cachedQuickSearchName = $"{Model.Fullname}, {Engine.Fullname}";
                }
                return cachedQuickSearchName;
            }
        }

        /// <summary>
        /// Return a full vehicle name (with make and engine).
        /// </summary>
        public string VehicleName
        {
            get
            {
                if (cachedVehicleName == null)
                {
                    cachedVehicleName = $"{Brand.Name} {Model.Name} {Engine.Fullname}";
                }
                return cachedVehicleName;
            }
        }

        /// <summary>
        /// Return a full vehicle version (year, model with version (if present) and engine).
        /// </summary>
        public string VehicleVersion
        {
            get
            {
                if (cachedVehicleVersion == null)
                {
                    if (Model.HasVersion)
                    {
                        // With a version the parts are separated by spaces, without one by a
                        // comma, e.g. "2015 1.6 TDI Diesel" or "2015, Diesel".
                        cachedVehicleVersion = $"{Model.YearStart} {Model.Version} {ATFuelType.ToLocalizedFuelName(Engine.FuelName)}";
                    }
                    else
                    {
                        cachedVehicleVersion = $"{Model.YearStart}, {ATFuelType.ToLocalizedFuelName(Engine.FuelName)}";
                    }
                }
                return cachedVehicleVersion;
            }
        }

        #endregion properties

        #region public methods

        /// <summary>
        /// To append a method to this ecu.
        /// </summary>
        /// <param name="protocol"></param>
        public void AddProtocol(ATProtocol protocol)
        {
            // can't add method once done
            if (InitializationDone)
            {
                throw new Exceptions.AggregatedProtocolAlreadyInitializedException();
            }

            if (protocol == null)
            {
                throw new ArgumentNullException("Can't append a protocol instance set to null.");
            }

            if (protocol.Method == null)
            {
                throw new ArgumentNullException("Can't append a method instance set to null.");
            }

            // check if protocol is already added
            foreach (ATProtocol p in this.protocols)
            {
                // Two protocols with the same method Id are rejected unless DTC is already flagged
                // or the new method is named as the DTC method.
                if (p.Method.Id == protocol.Method.Id)
                {
                    if (!this.dtcAvailable && !protocol.Method.Name.Equals(ATEcuList.DTC_METHOD_NAME))
                        throw new AlreadyAddedMethodException(protocol.Method.Name);
                }
            }

            // Can't add a method in a package already added
            switch (protocol.Method.Picto.ToLower())
            {
                case "ic_boot":
                    {
                        if (this.bootAvailable)
                        {
                            throw new AlreadyAddedMethodException("Boot");
                        }
                        else
                        {
                            this.bootAvailable = true;
                        }
                        break;
                    }
                case "wr_bench":
                    {
                        if (this.benchAvailable)
                        {
                            throw new AlreadyAddedMethodException("Bench");
                        }
                        else
                        {
                            this.benchAvailable = true;
                        }
                        break;
                    }
                case "obd":
                    {
                        if (this.obdAvailable)
                        {
                            throw new AlreadyAddedMethodException("OBD");
                        }
                        else
                        {
                            this.obdAvailable = true;
                        }
                        break;
                    }
                case "wr_datalog":
                case "datalog":
                    {
                        if (this.datalogAvailable)
                        {
                            throw new AlreadyAddedMethodException("datalog");
                        }
                        else
                        {
                            this.datalogAvailable = true;
                        }
                        break;
                    }
                case "wr_dtc":
                case "dtc":
                    {
                        if (this.dtcAvailable)
                        {
                            throw new AlreadyAddedMethodException("DTC");
                        }
                        else
                        {
                            this.dtcAvailable = true;
                        }
                        break;
                    }
                case "wr_obd_pwd":
                    {
                        if (this.obdPwdAvailable)
                        {
                            throw new AlreadyAddedMethodException("OBD Immo");
                        }
                        else
                        {
                            this.obdPwdAvailable = true;
                        }
                        break;
                    }
                case "wr_obd_pat":
                    {
                        if (this.obddpatchAvailable)
                        {
                            throw new AlreadyAddedMethodException("OBD-Live");
                        }
                        else
                        {
                            this.obddpatchAvailable = true;
                        }
                        break;
                    }
                case "ic_bench_patch":
                    {
                        if (this.benchPatchAvailable)
                        {
                            throw new AlreadyAddedMethodException("Bench-Live");
                        }
                        else
                        {
                            this.benchPatchAvailable = true;
                        }
                        break;
                    }
                case "obd_remote":
                    {
                        if (this.obdRemoteAvailable)
                        {
                            throw new AlreadyAddedMethodException("OBD-Remote");
                        }
                        else
                        {
                            this.obdRemoteAvailable = true;
                        }
                        break;
                    }
                case "ic_bench_remote":
                    {
                        if (this.benchRemoteAvailable)
                        {
                            throw new AlreadyAddedMethodException("Bench-Remote");
                        }
                        else
                        {
                            this.benchRemoteAvailable = true;
                        }
                        break;
                    }
                case "ic_boot_remote":
                    {
                        if (this.bootRemoteAvailable)
                        {
                            throw new AlreadyAddedMethodException("Boot-Remote");
                        }
                        else
                        {
                            this.bootRemoteAvailable = true;
                        }
                        break;
                    }
                default:
                    // An unknown picto fails before the protocol is stored, so the list is left
                    // unchanged. A flag set by an earlier case cannot be left behind, because only
                    // one case runs.
                    throw new Models.Exceptions.FailureException("Unable to decode protocol, picto=" + protocol.Method.Picto);
            }

            // add the protocol
            this.protocols.Add(protocol);

            // The beta flag is only ever raised, never cleared, so one beta method marks the whole
            // aggregate.
            if (protocol.Method.IsBeta)
            {
                this.betaRestrictionIsPresent = true;
            }
        }

        /// <summary>
        /// To indicate that you have finished setting up this object.
        /// This method should be the last one executed (this class should be immuable after this call).
        /// </summary>
        public void FinishInitialization()
        {
            // A second call logs a warning and returns without throwing.
            if(InitializationDone)
            {
                logger.Warn("Protocol initialization has been called twice for " + ToFullString());
                return;
            }
            SetInitializationDone(true);
        }

        /// <summary>
        /// To string method.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{brand} - {engine.Name} - {ecu}";
        }

        /// <summary>
        /// To get a full string method.
        /// </summary>
        /// <returns></returns>
        public string ToFullString()
        {
            StringBuilder methods = new StringBuilder();
            foreach (var method in Methods)
            {
                methods.Append($"-> ({method})\n");
            }

            string str = $"brand: {brand}, model: {model}, engine: {engine}, ecu: {ecu}, mcu: {mcu}, methods: {methods.ToString()}, betaRestrictions: {betaRestrictionIsPresent}, tags: {string.Join(";", tags)}, modelYearEngineId: {modelYearEngineId}.";
            return str;
        }

        /// <summary>
        /// To get a string with associated Ids.
        /// </summary>
        /// <returns></returns>
        public string ToStringIds()
        {
            return $"(brandId: {brand.Id}, modelId: {model.Id}, engineId: {engine.Id}, ecu: {ecu.Id}.)";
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
            if (!(obj is AggregatedProtocol))
            {
                return false;
            }
            return Equals(obj as AggregatedProtocol);
        }

        /// <summary>
        /// Use the uses of the equal method.
        /// </summary>
        /// <param name="that"></param>
        /// <returns></returns>
        public bool Equals(AggregatedProtocol that)
        {
            if (that == null)
            {
                return false;
            }
            if (!that.brand.Equals(this.brand))
            {
                return false;
            }
            if (!that.model.Equals(this.model))
            {
                return false;
            }
            if (that.modelYearEngineId != this.modelYearEngineId)
            {
                return false;
            }
            if (!that.engine.Equals(this.engine))
            {
                return false;
            }
            if (!that.ecu.Equals(this.ecu))
            {
                return false;
            }
            if ((that.mcu == null && this.mcu != null) ||
                (that.mcu != null && !that.mcu.Equals(this.mcu)))
            {
                return false;
            }
            // protocols and tags are compared by list reference, so two separately built instances
            // are never Equal. GetHashCode matches this by hashing the list references.
            if (!that.protocols.Equals(this.protocols))
            {
                return false;
            }
            if (!that.tags.Equals(this.tags))
            {
                return false;
            }
            if (that.betaRestrictionIsPresent != this.betaRestrictionIsPresent)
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
            int hash = 29;

            hash = hash * 37 + this.brand.GetHashCode();
            hash = hash * 37 + this.model.GetHashCode();
            hash = hash * 37 + this.modelYearEngineId.GetHashCode();
            hash = hash * 37 + this.engine.GetHashCode();
            hash = hash * 37 + this.ecu.GetHashCode();

            // A null mcu adds no term to the hash, so the null and non-null cases differ by one
            // mixing step.
            if (mcu != null)
                hash = hash * 37 + this.mcu.GetHashCode();

            hash = hash * 37 + this.betaRestrictionIsPresent.GetHashCode();
            hash = hash * 37 + this.protocols.GetHashCode();
            hash = hash * 37 + this.tags.GetHashCode();
            return hash;
        }

        /// <summary>
        /// To compare a aggregated protocol to another engine in order to sort them alphabetically.
        /// </summary>
        /// <param name="custY"></param>
        /// <returns></returns>
        public int CompareTo(AggregatedProtocol custY)
        {
            // Brand and model names must not be null. Later keys are skipped when either side is
            // null, so such items tie on that key. Throws NullReferenceException if custY is null.
            int value = this.Brand.Name.CompareTo(custY.Brand.Name);
            if (value == 0)
            {
                value = this.Model.Fullname.CompareTo(custY.Model.Fullname);
            }
            if (value == 0 && this.Engine.Fullname != null && custY.Engine.Fullname != null)
            {
                value = this.Engine.Fullname.CompareTo(custY.Engine.Fullname);
            }
            if (value == 0 && this.Ecu.Name != null && custY.Ecu.Name != null)
            {
                value = this.Ecu.Name.CompareTo(custY.Ecu.Name);
            }
            if (value == 0 && this.Mcu != null && custY.Mcu != null)
            {
                value = this.Mcu.CompareTo(custY.Mcu);
            }
            return value;
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Requires at least one protocol, no two equal methods or protocols, and the beta flag set
        /// whenever a method is beta. The beta check does not cover the last method.
        /// </summary>
        private bool IsValid()
        {
            if (tags == null)
            {
                return false;
            }
            if (protocols == null)
            {
                return false;
            }
            if (protocols.Count == 0)
            {
                return false;
            }

            // check that all methods are unique
            for (int i = 0; i < Methods.Count - 1; i++)
            {
                for (int j = i + 1; j < Methods.Count; j++)
                {
                    if (Methods.ElementAt(i).Equals(Methods.ElementAt(j)))
                    {
                        return false;
                    }
                }

                if (Methods.ElementAt(i).IsBeta && !this.betaRestrictionIsPresent)
                {
                    return false;
                }
            }

            // check that all protocols are unique
            for (int i = 0; i < protocols.Count - 1; i++)
            {
                for (int j = i + 1; j < protocols.Count; j++)
                {
                    if (protocols.ElementAt(i).Equals(protocols.ElementAt(j)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        #endregion private methods
    }
} // Britetec.Models
