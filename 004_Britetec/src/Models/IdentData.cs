/*
 * Builds a record that identifies a vehicle's ECU from raw ident text lines and an ATProtocol
 * payload, and renders it as a semicolon-separated string or as INI data. Its fields are set only
 * in the constructor. The constructor validates the payload and turns vehicle type, ECU type and
 * fuel into fixed tokens. It then pulls a hex hash out of the joined ident text through
 * GetDelimitedString and finally runs IsValid. A failed IsValid check does not stop construction;
 * it only logs an error and sends an InvalidIdentData telemetry event through the MwProxy.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Tools;
using IniParser.Model;

namespace Britetec.Models
{
    // ReSharper disable once InconsistentNaming
    public sealed class IdentData
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only at the end of construction, to report invalid data as telemetry.
        /// </summary>
        private readonly MwProxy mwProxy;

        // IDENT;
        private string identStr;

        // HEX;
        private string hexHash;

        // TYPE;
        private string type;

        // BRAND;
        private string brand;

        // VERSION;
        private string version;

        // MODEL;
        private string model;

        // ENGINE;
        private string engine;

        // YEAR;
        private int year;

        // ECU_TYPE;
        private string ecuType;

        // ECU_MANUFACTURER;
        private string ecuManufacturer;

        // ECU_NAME;
        private string ecuName;

        // ENGINE_POWER;
        private int enginePower;

        // ENGINE_POWER_ADJ
        private int enginePowerAdj;

        // PLUGIN_VERSION;
        private static readonly string pluginVersion = "2.38.1.0";

        // FUEL
        private string fuel;


        /// <summary>
        /// When id is given, it replaces the ECU name from the payload. Bad input throws
        /// ArgumentNullException or ArgumentException before any field other than mwProxy is set.
        /// An unsupported vehicle or ECU type throws FailureException.
        /// </summary>
        public IdentData(MwProxy mwProxy, List<string> identStr, ATProtocol callerPayload, string id = null)
        {
            this.mwProxy = mwProxy;

            if (identStr == null) throw new ArgumentNullException("IdentStr");
            if (callerPayload.Brand == null) throw new ArgumentNullException("Brand");
            if (callerPayload.Model == null) throw new ArgumentNullException("Model");
            if (callerPayload.Engine == null) throw new ArgumentNullException("Engine");

            if (identStr.Count == 0) throw new ArgumentException("IdentStr is empty");
            if (string.IsNullOrEmpty(callerPayload.Brand.Name)) throw new ArgumentException("Brand is null or empty.");
            if (string.IsNullOrEmpty(callerPayload.Model.Name)) throw new ArgumentException("ModelName is null or empty.");
            if (string.IsNullOrEmpty(callerPayload.Engine.Name)) throw new ArgumentException("EngineName is null or empty.");
            if (string.IsNullOrEmpty(callerPayload.Ecu.Type)) throw new ArgumentException("EcuType is null or empty");
            if (string.IsNullOrEmpty(callerPayload.Ecu.Name)) throw new ArgumentException("EcuName is null or empty");
            // Power is nullable: null passes this check and later converts to 0, while a negative
            // value is rejected.
            if (callerPayload.Engine.Power != null && callerPayload.Engine.Power < 0) throw new ArgumentException("EnginePower is < 0; This is not allowed.");
            if (string.IsNullOrEmpty(callerPayload.Engine.FuelName)) throw new ArgumentException("FuelName is null or empty.");

            // Each line is followed by a line break, so two lines never run together when the
            // delimiters are searched below.
            StringBuilder sb = new StringBuilder();
            foreach (string data in identStr)
            {
                sb.Append(data);
                sb.AppendLine();
            }

            this.identStr = sb.ToString();

            // CNG, CNG12 and CNG24 all become "CNG"; any VehicleType not listed aborts
            // construction.
            switch (callerPayload.Brand.VehicleType)
            {
                case VehicleType.Diesel:
                    this.type = "DIESEL";
                    break;
                case VehicleType.Gasoline:
                    this.type = "GASOLINE";
                    break;
                case VehicleType.Hybrid:
                    this.type = "HYBRID";
                    break;
                case VehicleType.Elektro:
                    this.type = "ELEKTRO";
                    break;
                case VehicleType.LPG:
                    this.type = "LPG";
                    break;
                case VehicleType.CNG:
                case VehicleType.CNG12:
                case VehicleType.CNG24:
                    this.type = "CNG";
                    break;
                default:
                    throw new Exceptions.FailureException("Could not determine tuning Type; Missing implementation for VehicleType.");
            }

            // Version may be null in the payload and becomes an empty string; brand, model and
            // engine names were already checked to be non-empty above.
            this.brand = callerPayload.Brand.Name ?? string.Empty;
            this.version = callerPayload.Model.Version ?? string.Empty;
            this.model = callerPayload.Model.Name ?? string.Empty;
            this.engine = callerPayload.Engine.Name ?? string.Empty;
            // Only the start year of the model is kept.
            this.year = callerPayload.Model.YearStart;
            // The match is exact and case-sensitive, so "diesel" or "GASOLINE" from the payload
            // count as unsupported and throw.
            switch (callerPayload.Ecu.Type)
            {
                case "Diesel":
                    this.ecuType = "DIESEL";
                    break;
                case "Gasoline":
                    this.ecuType = "GASOLINE";
                    break;
                default:
                    logger.Error("Could not determine tuning Type; Stop tuning. ecuType: " + callerPayload.Ecu.Type + " is not supported");
                    throw new Exceptions.FailureException();
            }

            this.ecuManufacturer = callerPayload.Ecu.ManufacturerName ?? string.Empty;
            // A caller-supplied id takes precedence over the payload's ECU name.
            this.ecuName = (id != null ? id : callerPayload.Ecu.Name ?? string.Empty);
            // Convert.ToInt32 turns a null Power into 0. For example, Power = null gives
            // enginePower 0, which ToIniData later writes as an empty value.
            this.enginePower = Convert.ToInt32(callerPayload.Engine.Power);
            // Derived from the stored power by EnginePower.GetBHPfromKW.
            this.enginePowerAdj = EnginePower.GetBHPfromKW(enginePower);

            // The name is lower-cased first, so "Petrol", "BENZIN" and "diesel" all match. Any
            // other fuel name leaves fuel empty, which IsValid rejects, so the telemetry report is
            // sent.
            switch (callerPayload.Engine.FuelName.ToLower())
            {
                case "petrol":
                    this.fuel = "Gasoline";
                    break;
                case "benzin":
                    this.fuel = "Gasoline";
                    break;
                case "diesel":
                    this.fuel = "Diesel";
                    break;
                default:
                    this.fuel = string.Empty;
                    break;
            }

            // The first delimiter found, in array order, wins, and up to 19 characters after it
            // are taken as the hash candidate.
            string[] startDelimiters = { "Verbrennung:", "Consommation:" };
            this.hexHash = GetDelimitedString(this.identStr, startDelimiters, 19);

            // A candidate shorter than 17 characters, after trimming and cutting at '[', is
            // replaced by an empty string, which IsValid still accepts.
            if (this.hexHash == null || hexHash.Length < 17)
            {
                if (logger.IsDebugEnabled)
                    logger.Debug("Could not found hash value in ident string;");

                this.hexHash = string.Empty;
            }


            // Runs after every field is set. Invalid data is only logged and reported, and the
            // object is still constructed.
            if (!IsValid())
            {
                logger.Error("ident data is invalid");
                mwProxy.SendTelemetry("InvalidIdentData", null, false);
            }
        }

        /// <summary>
        /// Delegates to the typed overload; any object that is not an IdentData becomes null there
        /// and compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as IdentData);
        }

        /// <summary>
        /// Compares each instance field using ordinal, case-sensitive string equality and stops at
        /// the first mismatch. The static plugin version is shared by all instances, so it is not
        /// compared.
        /// </summary>
        public bool Equals(IdentData obj)
        {
            if (obj == null) return false;
            if (!obj.identStr.Equals(this.identStr)) return false;
            if (!obj.hexHash.Equals(this.hexHash)) return false;
            if (!obj.type.Equals(this.type)) return false;

            if (!obj.brand.Equals(this.brand)) return false;
            if (!obj.version.Equals(this.version)) return false;
            if (!obj.model.Equals(this.model)) return false;
            if (!obj.engine.Equals(this.engine)) return false;
            if (!obj.year.Equals(this.year)) return false;

            if (!obj.ecuType.Equals(this.ecuType)) return false;
            if (!obj.ecuManufacturer.Equals(this.ecuManufacturer)) return false;
            if (!obj.ecuName.Equals(this.ecuName)) return false;

            if (!obj.enginePower.Equals(this.enginePower)) return false;

            if (!obj.enginePowerAdj.Equals(this.enginePowerAdj)) return false;

            if (!obj.fuel.Equals(this.fuel)) return false;

            // everything is ok return true
            return true;
        }

        /// <summary>
        /// Combines the fields in the same order as Equals, starting at 19 and multiplying by 37
        /// before each term is added. Null strings are skipped rather than hashed.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 19;

            if (this.identStr != null) hash = hash * 37 + this.identStr.GetHashCode();
            if (this.hexHash != null) hash = hash * 37 + this.hexHash.GetHashCode();
            if (this.type != null) hash = hash * 37 + this.type.GetHashCode();

            if (this.brand != null) hash = hash * 37 + this.brand.GetHashCode();
            if (this.version != null) hash = hash * 37 + this.version.GetHashCode();
            if (this.model != null) hash = hash * 37 + this.model.GetHashCode();
            if (this.engine != null) hash = hash * 37 + this.engine.GetHashCode();
            hash = hash * 37 + this.year;

            if (this.ecuType != null) hash = hash * 37 + this.ecuType.GetHashCode();
            if (this.ecuManufacturer != null) hash = hash * 37 + this.ecuManufacturer.GetHashCode();
            if (this.ecuName != null) hash = hash * 37 + this.ecuName.GetHashCode();

            hash = hash * 37 + this.enginePower;

            hash = hash * 37 + this.enginePowerAdj;

            if (this.ecuName != null) hash = hash * 37 + pluginVersion.GetHashCode();

            if (this.fuel != null) hash = hash * 37 + this.fuel.GetHashCode();

            return hash;
        }


        /// <summary>
        /// Writes fourteen values separated by ';' in a fixed order; the raw ident text is not
        /// included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(this.hexHash);
            sb.Append(';');
            sb.Append(this.type);
            sb.Append(';');
            sb.Append(this.brand);
            sb.Append(';');
            sb.Append(this.version);
            sb.Append(';');
            sb.Append(this.model);
            sb.Append(';');
            sb.Append(this.engine);
            sb.Append(';');
            sb.Append(this.year);
            sb.Append(';');
            sb.Append(this.ecuType);
            sb.Append(';');
            sb.Append(this.ecuManufacturer);
            sb.Append(';');
            sb.Append(this.ecuName);
            sb.Append(';');
            sb.Append(this.enginePower);
            sb.Append(';');
            sb.Append(this.enginePowerAdj);
            sb.Append(';');
            sb.Append(pluginVersion);
            sb.Append(';');
            sb.Append(this.fuel);

            return sb.ToString();
        }

        /// <summary>
        /// Serialises the sections built by ToIniData through IniParser's text form.
        /// </summary>
        public string ToIni()
        {
            return ToIniData().ToString();
        }

        /// <summary>
        /// Builds a General section that names the method and plugin version, and an Ident section
        /// with one key per field.
        /// </summary>
        public IniData ToIniData()
        {
            IniData iniData = new IniData();

            // General
            iniData.Sections.AddSection("General");
            iniData["General"]["Method"] = "Britetec";
            iniData["General"]["PluginVersion"] = pluginVersion;

            // Ident
            iniData.Sections.AddSection("Ident");
            iniData["Ident"]["HexIdent"] = hexHash;
            iniData["Ident"]["Type"] = type;
            iniData["Ident"]["Brand"] = brand;
            iniData["Ident"]["Version"] = version;
            iniData["Ident"]["Model"] = model;
            iniData["Ident"]["Engine"] = engine;
            iniData["Ident"]["Year"] = Convert.ToString(year);
            iniData["Ident"]["ECUType"] = ecuType;
            iniData["Ident"]["ECUManufacturer"] = ecuManufacturer;
            iniData["Ident"]["ECUName"] = ecuName;
            iniData["Ident"]["Fuel"] = fuel;
            // Zero or negative power is written as an empty value rather than 0. For example, a
            // null payload power, stored as 0, gives "EnginePower=" with nothing after it.
            iniData["Ident"]["EnginePower"] = (enginePower <= 0 ? string.Empty : Convert.ToString(enginePower));
            iniData["Ident"]["EnginePowerAdj"] = (enginePowerAdj <= 0 ? string.Empty : Convert.ToString(enginePowerAdj));
            iniData["Ident"]["PluginVersion"] = pluginVersion;

            return iniData;
        }


        /// <summary>
        /// Checks that every field is set and that type, ECU type and fuel each hold one of the
        /// accepted tokens; "UNKNOWN" is also accepted for type.
        /// </summary>
        private bool IsValid()
        {
            if (identStr == null)
                return false;

            if (hexHash == null)
                return false;

            if (type == null)
                return false;
            if (!type.Equals("DIESEL") &&
                !type.Equals("GASOLINE") &&
                !type.Equals("LPG") &&
                !type.Equals("CNG") &&
                !type.Equals("ELEKTRO") &&
                !type.Equals("HYBRID") &&
                !type.Equals("UNKNOWN"))
                return false;

            if (brand == null)
                return false;

            if (version == null)
                return false;

            if (model == null)
                return false;

            if (engine == null)
                return false;

            if (ecuType == null)
                return false;
            if (!ecuType.Equals("DIESEL") &&
                !ecuType.Equals("GASOLINE"))
                return false;

            if (ecuManufacturer == null)
                return false;

            if (ecuName == null)
                return false;

            if (enginePower < 0)
                return false;

            if (enginePowerAdj < 0)
                return false;

            if (pluginVersion == null ||
                !pluginVersion.Equals(IdentData.pluginVersion))
                return false;

            if (fuel == null)
                return false;
            // Fuel is compared case-insensitively; the empty string left by an unknown fuel name
            // fails here.
            if (!fuel.ToLower().Equals("diesel") &&
                !fuel.ToLower().Equals("gasoline"))
                return false;

            return true;
        }

        /// <summary>
        /// Finds the first start delimiter present in source, in array order, and returns up to
        /// length characters after it. The result is trimmed and cut before the first '[' that is
        /// not at position 0. Returns null when no delimiter occurs.
        /// </summary>
        private string GetDelimitedString(string source, string[] startDelimiters, int length)
        {
            int startIndex = -1;
            int startDelimiterLength = 0;

            // startIndex is overwritten on each pass, so after the loop it is -1 unless a
            // delimiter was found and the loop broke on it.
            foreach (string startDelimiter in startDelimiters)
            {
                startIndex = source.IndexOf(startDelimiter);
                if (startIndex > -1)
                {
                    if (startDelimiter.Length > startDelimiterLength)
                    {
                        startDelimiterLength = startDelimiter.Length;
                        break;
                    }

                }
            }

            if (startIndex > -1)
            {
                string value = null;
                try
                {
                    // Example: "Verbrennung:" (12 characters) found at index 40 gives a substring
                    // that starts at 52 and is 19 characters long. If fewer than 19 characters
                    // remain, the catch takes what is left instead, up to but not including the
                    // last character of source.
                    value = source.Substring(startIndex + startDelimiterLength, length);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Anhängender Index war außerhalb des Bereichs. Muss ein Index ungleich null und maximal gleich 0 sein.
                    // Parameter Name: length
                    value = source.Substring(startIndex + startDelimiterLength, source.Length - 1 - (startIndex + startDelimiterLength));
                }
                value = value.Trim();

                // stop1pos > 0 means a '[' at index 0 is ignored and the value is kept whole. For
                // example, "ABC [x]" becomes "ABC" after the cut and trim.
                int stop1pos = value.IndexOf('[');

                if (stop1pos > 0)
                {
                    try
                    {
                        value = value.Substring(0, stop1pos);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Anhängender Index war außerhalb des Bereichs. Muss ein Index ungleich null und maximal gleich 0 sein.
                        //Parameter Name: value
                        value = source.Substring(0, value.Length - 1);
                    }
                    value = value.Trim();
                }

                return value;
            }

            return null;
        }
    }
}
