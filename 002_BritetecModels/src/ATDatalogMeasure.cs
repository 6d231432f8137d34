/*
 * Describes one logged ECU measure as read from JSON: identifier, unit, scaling exponents, display
 * range, ordering weights and flags. It also turns raw float samples into display text.
 * GetDisplayedUnitDependentValue rescales a sample from UnitExponent to DisplayUnitExponent,
 * rounds it to two decimals and trims it to fit a gauge or a list. GetUserCustomUnitDisplay builds
 * the matching unit text from the same effective exponent and from the Unit name parsed into
 * Logs_Unit. CompareTo sorts measures by Weight alone. The formatting methods log some failures
 * and return placeholder text such as "---" or "Fault" instead.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Globalization;
using System.Text;

namespace Britetec.Models
{
    public class ATDatalogMeasure : IComparable<ATDatalogMeasure>
    {
        private ushort idDB;
        private ushort did;
        private string label;
        private string unit;
        private int unitExponent;
        private bool isSigned;
        /// <summary>
        /// Null means no display exponent. Both formatting methods then use UnitExponent alone, and
        /// the value is not rescaled.
        /// </summary>
        private int? displayUnitExponent;
        private int weight;
        private string familyName;
        private int familyWeight;
        private float? rangeMin;
        private float? rangeMax;
        private bool isEnabled;
        private bool isGauge;
        private string description;
        private ushort physicalSize;
        private uint requestedSampleNumber;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// IdDB has no JsonProperty attribute, so Newtonsoft.Json reads and writes it under its own
        /// name. PhysicalSize and RequestedSampleNumber are handled the same way.
        /// </summary>
        public ushort IdDB { get => idDB; set => idDB = value; }

        [JsonProperty("data_id")]
        public ushort Did { get => did; set => did = value; }

        [JsonProperty("label")]
        public string Label { get => label; set => label = value; }

        [JsonProperty("unit")]
        public string Unit { get => unit; set => unit = value; }

        [JsonProperty("unit_exponent")]
        public int UnitExponent { get => unitExponent; set => unitExponent = value; }

        [JsonProperty("signed")]
        public bool IsSigned { get => isSigned; set => isSigned = value; }

        [JsonProperty("display_unit_exponent")]
        public int? DisplayUnitExponent { get => displayUnitExponent; set => displayUnitExponent = value; }

        [JsonProperty("weight")]
        public int Weight { get => weight; set => weight = value; }

        [JsonProperty("family")]
        public string FamilyName { get => familyName; set => familyName = value; }

        [JsonProperty("family_weight")]
        public int FamilyWeight { get => familyWeight; set => familyWeight = value; }

        [JsonProperty("range_min")]
        public float? RangeMin { get => rangeMin; set => rangeMin = value; }

        [JsonProperty("range_max")]
        public float? RangeMax { get => rangeMax; set => rangeMax = value; }

        [JsonProperty("enabled")]
        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }

        [JsonProperty("is_gauge")]
        public bool IsGauge { get => isGauge; set => isGauge = value; }

        [JsonProperty("description")]
        public string Description { get => description; set => description = value; }

        public ushort PhysicalSize { get => physicalSize; set => physicalSize = value; }

        public uint RequestedSampleNumber { get => requestedSampleNumber; set => requestedSampleNumber = value; }

        /// <summary>
        /// Orders by Weight only, so measures with equal weight compare as equal whatever their
        /// family or label. A null argument throws NullReferenceException.
        /// </summary>
        public int CompareTo(ATDatalogMeasure that)
        {
            return this.Weight.CompareTo(that.Weight);
        }

        public override string ToString()
        {
            // Did is printed as four uppercase hex digits, so 26 appears as 0x001A. Null nullable
            // values print as empty text.
            return string.Format("IdDB: {0}, Label: {1}, Did: 0x{2:X4}, Unit: {3}, UnitExponent: {4}, DisplayUnitExponent: {5}," +
                " Signed: {6}, Weight: {7}, FamilyName: {8}, FamilyWeight: {9}, Requested sample: {10}, RangeMin: {11}, RangeMax: {12}, Enabled: {13}, IsGauge: {14}, Desc: {15}",
                IdDB, Label, Did, Unit, UnitExponent, DisplayUnitExponent, IsSigned, Weight, FamilyName, FamilyWeight, RequestedSampleNumber,
                RangeMin, RangeMax, IsEnabled, IsGauge, Description);
        }

        /**
         * Depending on UnitExponent / DisplayUnitExponent, add or remove order of magnitude to the rawValue
         **/
        public string GetDisplayedUnitDependentValue(float rawValue, bool forGauge)
        {
            // Both branches set the shift to UnitExponent minus DisplayUnitExponent. With
            // UnitExponent -3 and DisplayUnitExponent 0 the shift is -3, so a raw 1500 becomes
            // 1.5. With UnitExponent 0 and DisplayUnitExponent -3 the shift is 3, so 1.2345
            // becomes 1234.5.
            int deltaExponent = 0;
            if (DisplayUnitExponent != null)
            {
                if (DisplayUnitExponent > UnitExponent)
                {
                    deltaExponent = -(DisplayUnitExponent.Value - UnitExponent);
                }
                else
                {
                    deltaExponent = UnitExponent - DisplayUnitExponent.Value;
                }
            }
            double tmpValue = 0;
            if (deltaExponent != 0)
            {
                // Rounding to two decimals happens after scaling. A shift of 1 turns 1.23456 into
                // 12.3456, which rounds to 12.35.
                tmpValue = Math.Round(rawValue * Math.Pow(10, deltaExponent), 2);
            }
            else
            {
                tmpValue = Math.Round((double)rawValue, 2);
            }
            // The en-US culture fixes the decimal separator to '.', which the split below relies
            // on. A culture that writes a comma would leave the whole value in the left part.
            string valueString = Convert.ToString(tmpValue, new CultureInfo("en-us"));
            string[] valueSplitPoint = valueString.Split('.');
            // The left part includes any minus sign, so -12.5 has a left length of 3 and the sign
            // counts against the gauge width.
            int leftPartLength = valueSplitPoint[0].Length;
            if (valueSplitPoint == null)
            {
                logger.Error("NPE getDisplayedUnitDependentValue");
                return "---";
            }
            if (forGauge)
            {
                int rightPartLength = 0;
                // A gauge has room for four characters besides the point, sign included. A left
                // part longer than that cannot be shown, so the text becomes "Fault".
                if (leftPartLength > 4)
                {
                    logger.Info("Value can't be displayed for gauge, too many digits. Value: " + valueSplitPoint[0]);
                    return "Fault";
                }
                // Fraction digits fill whatever the integer part leaves of four, and extra digits
                // are cut, not rounded. 12.35 keeps two digits and stays 12.35, 123.45 keeps one
                // and becomes 123.4, and 1234.5 keeps none and becomes 1234.
                rightPartLength = 4 - leftPartLength;
                try
                {
                    if ((rightPartLength > 0) && (valueSplitPoint.Length > 1))
                    {
                        // Clamps the count to the digits actually present so that Substring stays
                        // in range. For 1.5 three digits are allowed but only one exists, giving
                        // 1.5.
                        if (rightPartLength > valueSplitPoint[1].Length)
                        {
                            rightPartLength = valueSplitPoint[1].Length;
                        }
                        return valueSplitPoint[0] + "." + valueSplitPoint[1].Substring(0, rightPartLength);
                    }
                    else
                    {
                        return valueSplitPoint[0];
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    logger.Error(string.Format("ArgumentOutOfRangeException on getDisplayedUnitDependentValue. tmpValue={0}, rightPartLength={1}, left={2}, right={3}",
                        valueString, rightPartLength, valueSplitPoint[0], valueSplitPoint[1]));
                    return "---";
                }
            }
            else
            {
                // Outside gauges, at most three fraction digits are kept. A whole value comes back
                // without a point, so 2 stays 2.
                if ((valueSplitPoint.Length > 1) && (valueSplitPoint[1] != null))
                {
                    if (valueSplitPoint[1].Length > 3)
                    {
                        try
                        {
                            return valueSplitPoint[0] + "." + valueSplitPoint[1].Substring(0, 3);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            logger.Error(string.Format("ArgumentOutOfRangeException on getDisplayedUnitDependentValue. tmpValue={0}, left={1}, right={2}",
                                valueString, valueSplitPoint[0], valueSplitPoint[1]));
                            return "---";
                        }
                    }
                    else
                    {
                        return valueSplitPoint[0] + "." + valueSplitPoint[1];
                    }
                }
                else
                {
                    return valueSplitPoint[0];
                }
            }
        }

        public string GetUserCustomUnitDisplay()
        {
            StringBuilder unitSB = new StringBuilder();
            // Uses the same effective exponent as the value formatting: DisplayUnitExponent when
            // it is set, otherwise UnitExponent.
            int unit_exponant = UnitExponent;
            if (DisplayUnitExponent != null) unit_exponant = DisplayUnitExponent.Value;
            // Only the listed powers get a prefix. 0 and any other exponent, such as 4, add
            // nothing, so the unit shows without a prefix.
            switch (unit_exponant)
            {
                case -12:
                    unitSB.Append('p');
                    break;
                case -9:
                    unitSB.Append('n');
                    break;
                case -6:
                    unitSB.Append('µ');
                    break;
                case -3:
                    unitSB.Append('m');
                    break;
                case -2:
                    unitSB.Append('c');
                    break;
                case -1:
                    unitSB.Append('d');
                    break;
                case 1:
                    unitSB.Append("da");
                    break;
                case 2:
                    unitSB.Append('h');
                    break;
                case 3:
                    unitSB.Append('k');
                    break;
                case 6:
                    unitSB.Append('M');
                    break;
                case 9:
                    unitSB.Append('G');
                    break;
                case 12:
                    unitSB.Append('T');
                    break;
                default:
                    unitSB.Append(string.Empty);
                    break;
            }
            // Unit is upper-cased and must name a Logs_Unit member, so "volt" with exponent -3
            // gives "mV". A name that matches no member makes Enum.Parse throw ArgumentException,
            // which is not caught here. A null Unit throws before parsing.
            switch ((Logs_Unit)Enum.Parse(typeof(Logs_Unit), Unit.ToUpper(CultureInfo.InvariantCulture)))
            {
                case Logs_Unit.PERCENT:
                    unitSB.Append('%');
                    break;
                case Logs_Unit.RPM:
                    unitSB.Append("rpm");
                    break;
                case Logs_Unit.VOLT:
                    unitSB.Append('V');
                    break;
                case Logs_Unit.AMPERE:
                    unitSB.Append('A');
                    break;
                case Logs_Unit.AMPERE_HOUR:
                    unitSB.Append("Ah");
                    break;
                case Logs_Unit.BAR:
                    unitSB.Append("bar");
                    break;
                case Logs_Unit.PASCAL:
                    unitSB.Append("Pa");
                    break;
                case Logs_Unit.DEGREE_C:
                    unitSB.Append("°C");
                    break;
                case Logs_Unit.NM:
                    unitSB.Append("Nm");
                    break;
                case Logs_Unit.METER:
                    unitSB.Append('m');
                    break;
                case Logs_Unit.M3_SEC:
                    unitSB.Append("m3.s-1");
                    break;
                case Logs_Unit.M3_INJ:
                    unitSB.Append("m3.c-1");
                    break;
                case Logs_Unit.DEGREE:
                    unitSB.Append('°');
                    break;
                case Logs_Unit.SEC:
                    unitSB.Append('s');
                    break;
                case Logs_Unit.G_SEC:
                    unitSB.Append("g.s-1");
                    break;
                case Logs_Unit.M_SEC:
                    unitSB.Append("m.s-1");
                    break;
                case Logs_Unit.G_INJ:
                    unitSB.Append("g.c-1");
                    break;
                case Logs_Unit.M_HOUR:
                    unitSB.Append("m.h-1");
                    break;
                case Logs_Unit.DEGREE_F:
                    unitSB.Append("°F");
                    break;
                case Logs_Unit.AMPERE_SEC:
                    unitSB.Append("A.s");
                    break;
                case Logs_Unit.G_HOUR:
                    unitSB.Append("g.h-1");
                    break;
                case Logs_Unit.M3_HOUR:
                    unitSB.Append("m3.h-1");
                    break;
                case Logs_Unit.LAMBDA:
                    unitSB.Append('-');
                    break;
                case Logs_Unit.RAW:
                    unitSB.Append("Raw");
                    break;
                // NONE has no case of its own and lands here. So does a numeric string that parses
                // to an undefined value. Either way "---" is appended after any prefix.
                default:
                    logger.Error("Error : No Ecu log value standard unit found");
                    unitSB.Append("---");
                    break;
            }
            return unitSB.ToString();
        }

        /// <summary>
        /// The member names are what the upper-cased Unit is matched against, so renaming a member
        /// changes which JSON unit strings parse. The byte backing keeps every value between 0 and
        /// 255.
        /// </summary>
        public enum Logs_Unit : byte
        {
            RAW,
            PERCENT,
            RPM,
            VOLT,
            AMPERE,
            AMPERE_HOUR,
            BAR,
            PASCAL,
            DEGREE_C,
            NM,
            METER,
            M3_SEC,
            M3_INJ,
            DEGREE,
            SEC,
            G_SEC,
            M_SEC,
            G_INJ,
            M_HOUR,
            DEGREE_F,
            AMPERE_SEC,
            G_HOUR,
            M3_HOUR,
            LAMBDA,
            NONE
        }
    }
}
