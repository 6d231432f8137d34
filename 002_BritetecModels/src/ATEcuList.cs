/*
 * Builds a browsable catalog from JSON-bound dictionaries of brands, models, engines, ECUs and
 * methods, plus a flat list of protocol id tuples. FinalizeBuild first copies each dictionary key
 * into its element's Id. It then resolves every tuple into an ATProtocol and groups protocols that
 * share vehicle, ECU and MCU into AggregatedProtocol entries, adding synthetic DTC methods along
 * the way. After that it attaches generic Datalog and DTC protocols to the aggregates that
 * qualify. The static generic ids are taken from SpecificEcusId once per process and reused by
 * every later build, and GetProtocol searches the Protocols list that this build fills.
 */
using Britetec.Models.Exceptions;
using Britetec.Tools;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Britetec.Models
{
    /// <summary>
    /// Deserialized with Newtonsoft.Json through the JsonProperty-mapped dictionaries, then made
    /// usable by a single FinalizeBuild call; until then Protocols, AggregatedProtocolsList and
    /// ContainedVehicleTypes are not filled.
    /// </summary>
    public class ATEcuList
    {
        // Default.
        public ATEcuList()
        {

        }

        // Logger.
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Generic - Is vehicle type supported?
        private readonly static HashSet<string> MANUFACTURERS_TYPES_SUPPORTED = new HashSet<string>
        (new string[] { "ff00ff", "ff88ff", "ff66ff", "ff57ff", "ff56ff", "ff67ff", "ff33ff"});

        // Generic - Datalog.
        public static readonly string DATALOG_METHOD_NAME = "Datalog";
        public static readonly string DATALOG_OPERATION_NAME = "Datalog";
        /// <summary>
        /// Static and shared by all instances: -1 means "not yet set", and the first FinalizeBuild
        /// that has protocols replaces it with SpecificEcusId.GenericDatalogId; it is also the
        /// method Id given to every generic Datalog method.
        /// </summary>
        public static int GENERIC_DATALOG_ECU_ID = -1;
        private readonly static string DatalogGenericMethodName = "Datalog";
        private readonly static string DatalogGenericPicto = "datalog";
        private readonly static string DatalogGenericSubtitle = "teleservice_datalog";

        // Generic - DTC
        public const string DTC_METHOD_NAME = "DTC";
        public static readonly string DTC_OPERATION_NAME = "DTC";
        /// <summary>
        /// Same lifecycle as GENERIC_DATALOG_ECU_ID but filled from SpecificEcusId.GenericDTCId; it
        /// becomes the method Id of each generic DTC method.
        /// </summary>
        public static int GENERIC_DTC_ECU_ID = -1;
        private readonly static string DtcGenericPicto = "DTC";
        private readonly static string DtcGenericSubtitle = "teleservice_datalog";


        // Generic - Operations.
        private readonly static ATOperation DatalogGenericOperation = new ATOperation()
        {
            Label = DatalogGenericSubtitle,
            ImageName = DatalogGenericPicto,
            Description = DatalogGenericSubtitle
        };
        private readonly static ATOperation DtcGenericOperation = new ATOperation()
        {
            Label = DTC_METHOD_NAME,
            ImageName = DtcGenericPicto,
            Description = DtcGenericSubtitle
        };
        /// <summary>
        /// One shared instance is placed in the Operations map of every synthetic DTC method built
        /// below, so any change to it is seen by all of them.
        /// </summary>
        private readonly static ATOperation DtcGenericOperation2 = new ATOperation()
        {
            Label = DTC_METHOD_NAME,
            ImageName = DTC_OPERATION_NAME,
            Description = string.Empty
        };

        // Catalog - Operations:
        [JsonProperty("manufacturers")]
        public Dictionary<int, ATBrand> Brands { get; set; }
        [JsonProperty("models")]
        public Dictionary<int, ATModel> Models { get; set; }
        [JsonProperty("engines")]
        public Dictionary<int, ATEngine> Engines { get; set; }
        [JsonProperty("ecus")]
        public Dictionary<int, ATEcu> Ecus { get; set; }
        [JsonProperty("methods")]
        public Dictionary<int, ATMethod> Methods { get; set; }
        /// <summary>
        /// Raw input tuples; FinalizeBuild sets this to null once it has consumed them.
        /// </summary>
        [JsonProperty("protocols")]
        public List<ProtocolInputData> ProtocolIds { get; set; }
        [JsonProperty("specific")]
        public ATSpecific SpecificEcusId { get; set; }
        //Excluded ecu for generic protocol
        [JsonProperty("datalog_generic_excluded_ecus")]
        public List<int> DatalogGenericExcludedEcus { get; set; }
        [JsonProperty("dtc_generic_excluded_ecus")]
        public List<int> DtcGenericExcludedEcus { get; set; }

        // Public properties.
        public List<ATProtocol> Protocols { get; private set; }
        /// <summary>
        /// One entry per distinct (brand, model, model-year-engine, engine, ECU, method MCU)
        /// combination, each holding the methods available for it.
        /// </summary>
        public List<AggregatedProtocol> AggregatedProtocolsList { get; private set; }
        /// <summary>
        /// Distinct brand vehicle types found among the aggregates, in order of first appearance.
        /// </summary>
        public List<VehicleType> ContainedVehicleTypes { get; private set; }

        // Make this instance browsable and ready.
        private bool isReady = false;

        // ProtocolInputData for Json Deserialization.
        public class ProtocolInputData
        {
            /// <summary>
            /// Every *Id field here must exist as a key in the matching catalog dictionary, or the
            /// lookup in FinalizeBuild throws KeyNotFoundException.
            /// </summary>
            [JsonProperty("manufacturer_id")]
            public int BrandId { set; get; }
            [JsonProperty("model_id")]
            public int ModelId { set; get; }
            [JsonProperty("engine_id")]
            public int EngineId { set; get; }
            [JsonProperty("ecu_id")]
            public int EcuId { set; get; }
            [JsonProperty("method_id")]
            public int MethodId { set; get; }
            /// <summary>
            /// Carried into ATProtocol and used both as part of the aggregation key and as the
            /// first search key of GetProtocol.
            /// </summary>
            [JsonProperty("model_year_engine_id")]
            public int ModelYearEngineId { set; get; }
            [JsonProperty("has_ecu_location")]
            public bool HasEcuLocation { set; get; }
            [JsonProperty("has_obd_location")]
            public bool HasObdLocation { set; get; }
            [JsonProperty("tags")]
            public List<string> Tags { set; get; }
        }

        /// <summary>
        /// Runs only when all six input collections are non-null and the instance is not yet built.
        /// If ProtocolIds is empty, only the Id sync runs and isReady becomes true while Protocols
        /// and AggregatedProtocolsList stay unassigned. Because ProtocolIds is set to null at the
        /// end, a second call stops at the null check before reaching the isReady test.
        /// </summary>
        public void FinalizeBuild()
        {
            // Is data is not OK, do nothing.
            if (Brands == null || Models == null || Engines == null ||
                Ecus == null || Methods == null || ProtocolIds == null)
            {
                // Nothing is built and isReady stays false, so the call can be repeated once the
                // missing collections are supplied.
                return;
            }

            // Building is performed only once.
            if (this.isReady)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("This instance of ATEcuList has been already builded. Skipping FinalizeBuild()");
                }
                return;
            }

            // Create a new list of contained vehicle types.
            ContainedVehicleTypes = new List<VehicleType>();

			// Update keys of all catalog elements according to the key of their dictionary.
			foreach (KeyValuePair<int, ATBrand> brand in this.Brands)
            {
                // The dictionary key is the authority: elements' Id values are overwritten so that
                // the Id comparisons used for aggregation and lookup match the ids in
                // ProtocolInputData.
                brand.Value.Id = brand.Key;
            }
            foreach (KeyValuePair<int, ATModel> model in this.Models)
            {
                model.Value.Id = model.Key;
            }
            foreach (KeyValuePair<int, ATEngine> engine in this.Engines)
            {
                engine.Value.Id = engine.Key;
            }
            foreach (KeyValuePair<int, ATEcu> ecu in this.Ecus)
            {
                ecu.Value.Id = ecu.Key;
            }
            foreach (KeyValuePair<int, ATMethod> method in this.Methods)
            {
                method.Value.Id = method.Key;
            }

            // Make sure that protocols is not empty.
            if ( ProtocolIds.Count > 0 )
            {
                // Build protocols, expanding and verifying input data.
                // Input data may be incomplete or incompatible with eachother.

                if(GENERIC_DATALOG_ECU_ID == -1)
                {
                    // Throws before any protocol is built, after the Ids have been synced; a later
                    // instance skips this block entirely once the static id is set, even if its
                    // own SpecificEcusId differs.
                    if(SpecificEcusId == null || SpecificEcusId.GenericDatalogId <= 0)
                    {
						logger.Error($"Specific configuration is invalid and misses the generic Datalog ecu id");
                        throw new Exception("Missing specific Ecu Ids");
                    }
                    else
                    {
						GENERIC_DATALOG_ECU_ID = SpecificEcusId.GenericDatalogId;
                    }

                }

                // DTC counterpart of the Datalog check above, with the same throw-or-set rule
                // applied to GenericDTCId.
                if (GENERIC_DTC_ECU_ID == -1)
                {
                    if (SpecificEcusId == null || SpecificEcusId.GenericDTCId <= 0)
                    {
                        logger.Error($"Specific configuration is invalid and misses the generic DTC ecu id");
                        throw new Exception("Missing specific Ecu Ids");
                    }
                    else
                    {
                        GENERIC_DTC_ECU_ID = SpecificEcusId.GenericDTCId;
                    }
                }

                // Reused and emptied rather than replaced when it already exists.
                if (AggregatedProtocolsList == null)
                {
                    AggregatedProtocolsList = new List<AggregatedProtocol>();
                }
                else
                {
                    AggregatedProtocolsList.Clear();
                }

                // Collects (ECU id, model-year-engine id) pairs of protocols whose method is named
                // "Datalog"; used only for the debug count logged below.
                var protocolUniqueKeys = new HashSet<(int EcuId, int modelYearEngineId)>();

                // Replaced with a new list on each build that has protocols.
                Protocols = new List<ATProtocol>();

                // Each tuple becomes one ATProtocol in Protocols, then is merged into a matching
                // aggregate or starts a new one.
                foreach (ProtocolInputData protocolId in this.ProtocolIds)
                {
                    // get existing data (or not).
                    ATBrand brand = this.Brands[protocolId.BrandId];
                    // These lookups are outside every try block, so a missing key stops the whole
                    // build with KeyNotFoundException and leaves isReady false.
                    ATModel model = this.Models[protocolId.ModelId];
                    ATEngine engine = this.Engines[protocolId.EngineId];
                    ATEcu ecu = this.Ecus[protocolId.EcuId];
                    ATMethod method = this.Methods[protocolId.MethodId];

                    // Every resolved protocol is kept in Protocols, even when the aggregate below
                    // rejects its method.
                    ATProtocol protocol = new ATProtocol(brand, model, engine, ecu, method, protocolId.ModelYearEngineId, protocolId.HasEcuLocation, protocolId.HasObdLocation, protocolId.Tags);
                    Protocols.Add(protocol);

                    // Exact, case-sensitive match on the method name.
                    if (protocol.Method.Name.Equals(DATALOG_METHOD_NAME) == true)
					{
						protocolUniqueKeys.Add((protocol.Ecu.Id, protocolId.ModelYearEngineId));
					}

					// Search for already compiled protocols.
					AggregatedProtocol currentAggregatedProtocol = null;
                    // Linear search with all six fields as the key; for example, two tuples that
                    // share brand, model, year-engine, engine, ECU and MCU but carry methods
                    // "Read" and "Write" end up in one aggregate holding both methods.
                    foreach (AggregatedProtocol aggProtocol in this.AggregatedProtocolsList)
                    {
                        if (aggProtocol.Brand.Id == protocol.Brand.Id &&
                            aggProtocol.Model.Id == protocol.Model.Id &&
                            aggProtocol.ModelYearEngineId == protocol.ModelYearEngineId &&
                            aggProtocol.Engine.Id == protocol.Engine.Id &&
                            aggProtocol.Ecu.Id == protocol.Ecu.Id &&
                            aggProtocol.Mcu == protocol.Method.Mcu)
                        {
                            currentAggregatedProtocol = aggProtocol;
                            break;
                        }
                    }

                    // If search failed, create a new compiled protocol.
                    if (currentAggregatedProtocol == null)
                    {
                        // Create a new compiled protocol, made of a single protocol.
                        try
                        {
                            // The aggregate copies its key fields from this first protocol, and
                            // AddProtocol then registers its method.
                            currentAggregatedProtocol = new AggregatedProtocol(protocol.Brand, protocol.Model, protocol.ModelYearEngineId, protocol.Engine, protocol.Method.Mcu, protocol.Ecu, protocol.Tags);
                            currentAggregatedProtocol.AddProtocol(protocol);

                            //If DTC not exist add it
                            if (protocol.Method.Operations.ContainsKey(ATMethod.CLEAR_DTC_OPERATION) && protocol.Method.Operations.ContainsKey(ATMethod.READ_DTC_OPERATION))
                            {
                                // A method that has both clear-DTC and read-DTC operations gets a
                                // companion method named "DTC" in the aggregate, unless one with
                                // that name is already present.
                                bool hasDTCMethod = false;
                                foreach (var aggMethod in currentAggregatedProtocol.Methods)
                                {
                                    if (aggMethod.Name.Equals(DTC_METHOD_NAME))
                                    {
                                        hasDTCMethod = true;
                                    }
                                }
                                if (hasDTCMethod == false)
                                {
                                    try
                                    {
                                        // Synthetic DTC method reusing the source method's Id and
                                        // Mcu; its only operation is the shared
                                        // DtcGenericOperation2.
                                        ATMethod DtcMethod = new ATMethod()
                                        {
                                            Id = protocol.Method.Id,
                                            Name = DTC_METHOD_NAME,
                                            Mcu = protocol.Method.Mcu,
                                            Picto = "DTC",
                                            Difficulty = 0,
                                            Subtitle = string.Empty,
                                            Beta = false,
                                            VoltageSource = ATMethod.NO_VOLTAGE_SOURCE,
                                            ChecksumsCorrection = false,
                                            CreateBackup = false,
                                            HasHelp = false,
                                            IsBlinkingHelp = false,
                                            Operations = new Dictionary<string, ATOperation>
                                            {
                                                { DTC_OPERATION_NAME, DtcGenericOperation2 }
                                            }
                                        };

                                        // This synthetic protocol goes into the aggregate only,
                                        // not into Protocols, so GetProtocol will not return it.
                                        currentAggregatedProtocol.AddProtocol(new ATProtocol(protocol.Brand, protocol.Model, protocol.Engine, protocol.Ecu, DtcMethod, protocol.ModelYearEngineId, protocol.HasEcuLocation, protocol.HasObdLocation, protocol.Tags));

                                    }
                                    catch (AggregatedProtocolAlreadyInitializedException iEx)
                                    {
                                        logger.Error("Could not add first method to a new aggregated protocol. Exception message: ", iEx.Message);
                                    }
                                    catch (AlreadyAddedMethodException mEx)
                                    {
                                        logger.Error("A procedure with the same name has been already added. Exception message: ", mEx.Message);
                                    }
                                }

                            }

                            // Add new aggregated protocol.
                            this.AggregatedProtocolsList.Add(currentAggregatedProtocol);
                        }
                        catch (AggregatedProtocolAlreadyInitializedException iEx)
                        {
                            logger.Error("Could not add first method to a new aggregated protocol. Exception message: ", iEx.Message);
                        }
                        catch (AlreadyAddedMethodException mEx)
                        {
                            logger.Error("A procedure with the same name has been already added. Exception message: ", mEx.Message);
                        }
                        catch (Exception gEx)
                        {
                            // If the constructor or the first AddProtocol throws, execution skips
                            // the Add above, so the tuple produces no aggregate; failures in the
                            // inner DTC block are caught there and leave the aggregate added.
                            logger.Error(gEx.Message);
                        }
                    }
                    else
                    {
                        // Search for the same procedure already added.
                        // If so, must never overwrite it.
                        bool methodAlreadyExists = false;
                        // A method counts as already present when both Name and Subtitle are
                        // equal; the loop keeps scanning after a match.
                        foreach (ATMethod procedure in currentAggregatedProtocol.Methods)
                        {
                            if (procedure.Name.Equals(protocol.Method.Name) &&
                                procedure.Subtitle.Equals(protocol.Method.Subtitle))
                            {
                                methodAlreadyExists = true;
                            }
                        }

                        // Skipping here prevents the AlreadyAddedMethodException that AddProtocol
                        // raises for a repeated procedure name; the catches below handle cases
                        // this check does not catch.
                        if (methodAlreadyExists == false)
                        {
                            // Update the stored protocol.
                            try
                            {
                                // This throws an exception when a protocol with an already added procedure name is re-added:
                                currentAggregatedProtocol.AddProtocol(protocol);
                            }
                            catch (AggregatedProtocolAlreadyInitializedException iEx)
                            {
                                logger.Error("Could not add first method to a new aggregated protocol. Exception message: ", iEx.Message);
                            }
                            catch (AlreadyAddedMethodException mEx)
                            {
                                logger.Error("A procedure with the same name has been already added. Exception message: ", mEx.Message);
                            }
                        }

                        // Runs whether or not the method itself was added, so an aggregate can
                        // gain a DTC method from a protocol whose own method was skipped as a
                        // duplicate.
                        if (protocol.Method.Operations.ContainsKey(ATMethod.CLEAR_DTC_OPERATION) && protocol.Method.Operations.ContainsKey(ATMethod.READ_DTC_OPERATION))
                        {
                            bool hasDTCMethod = false;
                            foreach (var aggMethod in currentAggregatedProtocol.Methods)
                            {
                                if (aggMethod.Name.Equals(DTC_METHOD_NAME))
                                {
                                    hasDTCMethod = true;
                                }
                            }
                            if (hasDTCMethod == false)
                            {
                                try
                                {
                                    ATMethod DtcMethod = new ATMethod()
                                    {
                                        Id = protocol.Method.Id,
                                        Name = DTC_METHOD_NAME,
                                        Mcu = protocol.Method.Mcu,
                                        Picto = "DTC",
                                        Difficulty = 0,
                                        Subtitle = string.Empty,
                                        Beta = false,
                                        VoltageSource = ATMethod.NO_VOLTAGE_SOURCE,
                                        ChecksumsCorrection = false,
                                        CreateBackup = false,
                                        HasHelp = false,
                                        IsBlinkingHelp = false,
                                        Operations = new Dictionary<string, ATOperation>
                                        {
                                            { DTC_OPERATION_NAME, DtcGenericOperation2 }
                                        }
                                    };
                                    // As in the new-aggregate branch, the synthetic protocol is
                                    // added to the aggregate only.
                                    currentAggregatedProtocol.AddProtocol(new ATProtocol(protocol.Brand, protocol.Model, protocol.Engine, protocol.Ecu, DtcMethod, protocol.ModelYearEngineId, protocol.HasEcuLocation, protocol.HasObdLocation, protocol.Tags));

                                }
                                catch (AggregatedProtocolAlreadyInitializedException iEx)
                                {
                                    logger.Error("Could not add first method to a new aggregated protocol. Exception message: ", iEx.Message);
                                }
                                catch (AlreadyAddedMethodException mEx)
                                {
                                    logger.Error("A procedure with the same name has been already added. Exception message: ", mEx.Message);
                                }
                            }
                        }
                    }
                }

                // Reset input data list.
                this.ProtocolIds = null;

                // The three counts show singles resolved, distinct Datalog (ECU, year-engine)
                // pairs, and aggregates formed.
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Aggregated " + this.Protocols.Count.ToString() + " single protocols.");
                    logger.Debug("There are " + protocolUniqueKeys.Count.ToString() + " existing datalog protocol ids.");
                    logger.Debug("Now there are " + this.AggregatedProtocolsList.Count().ToString() + " aggregated protocols.");
                }
                

                // Adding generic protocols for datalog/generic.
                foreach (AggregatedProtocol aggProtocol in this.AggregatedProtocolsList)
                {
                    // Records each brand vehicle type once, compared with ==.
                    bool vehicleFound = false;
                    foreach (VehicleType vehicleType in this.ContainedVehicleTypes)
                    {
                        if(vehicleType == aggProtocol.Brand.VehicleType)
                        {
                            vehicleFound = true;
                        }
                    }

                    if (vehicleFound == false)
                    {
                        this.ContainedVehicleTypes.Add(aggProtocol.Brand.VehicleType);
                    }


                    // The generic Datalog is considered only when the aggregate reports no
                    // Datalog, its ECU is not a TCU, and its ECU id is absent from
                    // DatalogGenericExcludedEcus; that list and DtcGenericExcludedEcus are not in
                    // the null check at the top but are dereferenced here, so the JSON must supply
                    // both whenever protocols exist.
                    if (!(aggProtocol.DatalogAvailable
                        || aggProtocol.Ecu.IsTCU || this.DatalogGenericExcludedEcus.Contains(aggProtocol.Ecu.Id)))
                    {
                        // The vehicle type is lower-cased with the invariant culture before
                        // lookup, and the generic Datalog is added only when that string is not in
                        // MANUFACTURERS_TYPES_SUPPORTED.
                        if (!MANUFACTURERS_TYPES_SUPPORTED.Contains(aggProtocol.Brand.VehicleType.ToString().ToLower(CultureInfo.InvariantCulture)))
                        {
                            // Method Id is the static GENERIC_DATALOG_ECU_ID, so
                            // GetProtocol(yearEngine, ecu, GENERIC_DATALOG_ECU_ID) finds the
                            // protocol built from it.
                            ATMethod DatalogGenericMethod = new ATMethod()
                            {
                                Id = GENERIC_DATALOG_ECU_ID,
                                Name = DatalogGenericMethodName,
                                Mcu = aggProtocol.Mcu,
                                Picto = DatalogGenericPicto,
                                Difficulty = 0,
                                Subtitle = DatalogGenericSubtitle,
                                Beta = false,
                                VoltageSource = ATMethod.NO_VOLTAGE_SOURCE,
                                ChecksumsCorrection = false,
                                CreateBackup = false,
                                HasHelp = false,
                                IsBlinkingHelp = false,
                                Operations = new Dictionary<string, ATOperation>
                                    {
                                        { DATALOG_OPERATION_NAME, DatalogGenericOperation }
                                    }
                            };
                            // Generic protocols have no ECU or OBD location and null tags.
                            ATProtocol DatalogGenericProtocol = new ATProtocol(aggProtocol.Brand, aggProtocol.Model, aggProtocol.Engine, aggProtocol.Ecu, DatalogGenericMethod, aggProtocol.ModelYearEngineId, false, false, null);
                            this.Protocols.Add(DatalogGenericProtocol);
                            // Unlike synthetic DTC protocols, generic ones are added to both
                            // Protocols and the aggregate, and AddProtocol is not guarded here, so
                            // any exception it throws ends the build.
                            aggProtocol.AddProtocol(DatalogGenericProtocol);
                        }
                    }

                    // DTC
                    if (!(aggProtocol.DTCAvailable || this.DtcGenericExcludedEcus.Contains(aggProtocol.Ecu.Id)))
                    {
                        // Added when the aggregate reports no DTC and its ECU id is not in
                        // DtcGenericExcludedEcus; there is no vehicle-type or TCU filter for DTC.
                        ATMethod DtcGenericMethod = new ATMethod()
                        {
                            Id = GENERIC_DTC_ECU_ID,
                            Name = DTC_METHOD_NAME,
                            Mcu = aggProtocol.Mcu,
                            Picto = "DTC",
                            Difficulty = 0,
                            Subtitle = string.Empty,
                            Beta = false,
                            VoltageSource = ATMethod.NO_VOLTAGE_SOURCE,
                            ChecksumsCorrection = false,
                            CreateBackup = false,
                            HasHelp = false,
                            IsBlinkingHelp = false,
                            Operations = new Dictionary<string, ATOperation>
                                {
                                    { DTC_OPERATION_NAME, DtcGenericOperation2 }
                                }
                        };

                        // Method Id is GENERIC_DTC_ECU_ID, which is how GetProtocol can look up
                        // this generic DTC entry.
                        ATProtocol dtcGenericProtocol = new ATProtocol(aggProtocol.Brand, aggProtocol.Model, aggProtocol.Engine, aggProtocol.Ecu, DtcGenericMethod, aggProtocol.ModelYearEngineId, false, false, null);
                        this.Protocols.Add(dtcGenericProtocol);
                        aggProtocol.AddProtocol(dtcGenericProtocol);
                    }
                }
                // The count logged is the full size of Protocols, singles plus generic additions.
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Added " + this.Protocols.Count.ToString() + " datalog generic and dtc protocols.");
                }
                
            }

            // Don't repeat catalog building twice.
            this.isReady = true;
        }

        // Return true when at least two values in the input collection are duplicated.
        // Otherwise returns false.
        // It is based on a Any() method overload taking a closure as an argument.
        // Returning false means that all values in the collection are unique.
        private bool HasDuplicatedValues<T>(IEnumerable<T> collection)
        {
            // set.Add returns false for a value it already holds, so the first repeat makes Any
            // return true and stop; an empty collection yields false.
            HashSet<T> set = new HashSet<T>();

            // Equality is the default one for T; for the dictionaries, T is KeyValuePair<int, X>,
            // so both key and value take part in the comparison.
            return collection.Any(o => !set.Add(o));
        }

        // This class is ready when all its elements have a unique Id, except for protocols, which are unique for the
        // (Ecu Id, method Id) couple.
        public bool HasNoDuplicatedValues()
        {
            // Assert for duplicated values in dictionaries.
            if ( HasDuplicatedValues( this.Brands ) )
            {
                // Checks run in a fixed order and return false at the first collection with a
                // repeat; Protocols is checked last with ATProtocol's own equality and must have
                // been built by FinalizeBuild, since the method iterates it directly.
                return false;
            }
            if ( HasDuplicatedValues( this.Models ) )
            {
                return false;
            }
            if ( HasDuplicatedValues( this.Engines ) )
            {
                return false;
            }
            if ( HasDuplicatedValues( this.Ecus ) )
            {
                return false;
            }
            if ( HasDuplicatedValues( this.Methods ) )
            {
                return false;
            }

            // Assert for duplicated values in protocols list.
            if ( HasDuplicatedValues( this.Protocols ) )
            {
                return false;
            }

            // Reached only when none of the six collections contains a repeated element.
            return true;
        }

        /// <summary>
        /// Linear scan of Protocols returning the first match, or null; it expects FinalizeBuild to
        /// have run with protocols, since Protocols is iterated directly.
        /// </summary>
        public ATProtocol GetProtocol(int modelYearEngineId, int ecuId, int methodId)
        {
            // Order is insertion order: tuple protocols first, then generic ones, so a tuple
            // protocol wins when both match.
            foreach (ATProtocol protocol in this.Protocols)
            {
                if (protocol.ModelYearEngineId == modelYearEngineId && protocol.Method.Id == methodId)
                {
                    // An ecuId of -1 acts as a wildcard; for example GetProtocol(12, -1, 5)
                    // returns the first protocol with year-engine 12 and method 5 on any ECU.
                    if (ecuId == -1 || protocol.Ecu.Id == ecuId)
                    {
                        return protocol;
                    }
                }
            }
            // No protocol matched year-engine, method and (unless wildcarded) ECU.
            return null;
        }
    }
}
