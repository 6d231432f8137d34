/*
 * Checks the catalogue model types on their own: method ordering and display names, allowed
 * operations, datalog unit scaling, ATVagId and version parsing and comparison, equality with
 * hashing, and fuel names. Objects come either from single-quoted JSON through Newtonsoft or from
 * constructors, and no test shares state with another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Britetec.Models;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Models.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void SortingWeightOrdersDtcPreheaterEgrStagingAndStage1Methods()
        {
            var methods = JsonConvert.DeserializeObject<Dictionary<int, ATMethod>>(@"{
  '1': { 'name': 'Read' }, '2': { 'name': 'Stage1' }, '3': { 'name': 'EGR', 'subtitle': 'Deleted' },
  '4': { 'name': 'Preheater', 'subtitle': 'Task' }, '5': { 'name': 'EGR', 'subtitle': 'Other' }, '6': { 'name': 'Staging' },
  '7': { 'name': 'EGR' }, '8': { 'name': 'Preheater', 'subtitle': 'Other' }, '9': { 'name': 'EGR', 'subtitle': 'Deactivated' },
  '10': { 'name': 'Preheater' }, '11': { 'name': 'DTC' } }").Values.ToList();

            // SortingWeight alone decides the order, and List.Sort is not stable, so each of these
            // methods needs a distinct weight for the expected order to hold.
            methods.Sort((x, y) => x.SortingWeight.CompareTo(y.SortingWeight));

            // DTC comes first and any other name last. Within a family the bare name leads, and
            // FullName joins name and subtitle with " / ". EGR orders Deactivated, then Deleted,
            // then others, while Preheater puts Task before Other.
            Assert.Equal(new[] { "DTC", "Preheater", "Preheater / Task", "Preheater / Other", "EGR", "EGR / Deactivated",
                "EGR / Deleted", "EGR / Other", "Staging", "Stage1", "Read" }, methods.Select(m => m.FullName));
        }

        [Fact]
        public void OperationsAndPictoOfAMethod()
        {
            var method = JsonConvert.DeserializeObject<ATMethod>(
                "{ 'name': 'EGR', 'picto': 'Egr--off', 'operations': { 'Read': { 'label': 'Read flash' }, 'Special_1': { } } }");

            // A key with an empty entry still counts as allowed, but its name is null, as it is
            // for an unknown key.
            Assert.True(method.IsOperationAllowed("Read"));
            Assert.False(method.IsOperationAllowed("Write"));
            Assert.Equal("Read flash", method.GetOperationName("Read"));
            Assert.Null(method.GetOperationName("Special_1"));
            Assert.Null(method.GetOperationName("Write"));
            // Separators are dropped and each word is capitalised, so "Egr--off" becomes "EgrOff";
            // a method without a picto gives null.
            Assert.Equal("EgrOff", method.GetCamelCasedPicto());
            Assert.Null(new ATMethod().GetCamelCasedPicto());
        }

        [Fact]
        public void DatalogMeasureScalesItsValueAndNamesItsUnit()
        {
            var measure = JsonConvert.DeserializeObject<ATDatalogMeasure>("{ 'unit': 'volt', 'unit_exponent': -3, 'display_unit_exponent': 0 }");

            // Values are stored at 10^unit_exponent: 1500 at -3 is shown at exponent 0 as 1.5, in
            // V.
            Assert.Equal("1.5", measure.GetDisplayedUnitDependentValue(1500, false));
            Assert.Equal("V", measure.GetUserCustomUnitDisplay());
            // With the flag set, 12,345,000 at exponent -3, which is 12,345 V, reads Fault.
            Assert.Equal("Fault", measure.GetDisplayedUnitDependentValue(12345000, true));

            // Without a display exponent the stored exponent -3 applies, so the unit gains the
            // milli prefix.
            measure.DisplayUnitExponent = null;
            Assert.Equal("mV", measure.GetUserCustomUnitDisplay());
            // The flag also limits decimals: 123.456 shows one decimal with it set and two
            // without.
            Assert.Equal("123.4", measure.GetDisplayedUnitDependentValue(123.456f, true));
            Assert.Equal("123.46", measure.GetDisplayedUnitDependentValue(123.456f, false));

            measure.Unit = "None";
            // An unrecognised unit name keeps the prefix followed by dashes.
            Assert.Equal("m---", measure.GetUserCustomUnitDisplay());
        }

        [Fact]
        public void VagIdsParseCompareAndPrint()
        {
            // Ids parse regardless of letter case and skip leading text, and print in upper case.
            // The suffix compares as a number, so _3 sorts before _12.
            var ids = new[] { "8K0907115_12", "8k0907115_3", "xx 4G0906560_1" }.Select(s => new ATVagId(s)).ToList();
            ids.Sort();

            Assert.Equal(new[] { "4G0906560_1", "8K0907115_3", "8K0907115_12" }, ids.Select(i => i.ToString()));
            Assert.True(ids[2].Equals(new ATVagId("8K0907115_12")));
            // An id without an underscore suffix is rejected with FormatException.
            Assert.Throws<FormatException>(() => new ATVagId("8K0907115"));
        }

        [Fact]
        public void VersionsParseCompareAndPrint()
        {
            // JSON would go through ATVersion(), which reads the entry assembly's version: a test
            // host has none, so the parts are built here.
            var hw = new ATHardwareVersion(new ATHardwareVersionPart(1, 2, 0, "Drv1"), new ATHardwareVersionPart(2, 0, 5, "Drv2"));
            var sameBootloader = new ATHardwareVersion(new ATHardwareVersionPart(1, 2, 0, "Drv1"), new ATHardwareVersionPart(2, 1, 0, "Drv2"));
            var newerBootloader = new ATHardwareVersion(new ATHardwareVersionPart(1, 3, 0, "Drv1"), new ATHardwareVersionPart(1, 0, 0, "Drv2"));

            Assert.Equal("(v1.2.0, v2.0.5)", hw.ToString());
            Assert.True(hw.Equals(new ATHardwareVersion(new ATHardwareVersionPart(1, 2, 0, "Drv1"), new ATHardwareVersionPart(2, 0, 5, "Drv2"))));
            // Equality includes the driver string, not only the numbers.
            Assert.False(hw.Equals(new ATHardwareVersion(new ATHardwareVersionPart(1, 2, 0, "Drv2"), new ATHardwareVersionPart(2, 0, 5, "Drv2"))));
            // The first part is compared before the second. Equal first parts leave the second to
            // decide (2.0.5 < 2.1.0), and a higher first part wins even when the second is lower.
            Assert.Equal(-1, hw.CompareTo(sameBootloader));
            Assert.Equal(1, newerBootloader.CompareTo(hw));
            Assert.Equal(-1, hw.CompareTo(newerBootloader));
            // Not every driver string is accepted: "drv3" throws ArgumentException, while "Drv1"
            // and "Drv2" pass.
            Assert.Throws<ArgumentException>(() => new ATHardwareVersionPart(1, 0, 0, "drv3"));

            var version = new ATVersion(Version.Parse("1.2.3"));
            // Each of the three parts becomes a 4-byte big-endian integer, 12 bytes in all.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3 }, version.ToByteArray());
            // 1.2.3 ranks above 1.2 and below 1.10.0, so parts compare as numbers rather than as
            // text.
            Assert.Equal(1, version.CompareTo(new Version(1, 2)));
            Assert.Equal(-1, version.CompareTo(new Version(1, 10, 0)));
            Assert.Equal("v1.2.3", version.ToString());
            // All-zero parts print as "invalid" instead of v0.0.0.
            Assert.Equal("invalid", new ATVersion(0, 0, 0).ToString());
        }

        [Fact]
        public void CatalogueItemsThatAreEqualHashAlike()
        {
            var brands = JsonConvert.DeserializeObject<ATBrand[]>("[ { 'id': 3, 'name': 'Audi' }, { 'id': 3, 'name': 'AUDI' } ]");
            var methods = JsonConvert.DeserializeObject<ATMethod[]>("[ { 'id': 1, 'name': 'EGR', 'subtitle': 'Off' }, { 'id': 2, 'name': 'EGR' } ]");

            // Brands with the same id but differently cased names count as equal and hash alike.
            // Two methods named EGR with different ids and subtitles also count as equal.
            Assert.Contains(brands[1], new HashSet<ATBrand> { brands[0] });
            Assert.Contains(methods[1], new HashSet<ATMethod> { methods[0] });
        }

        [Fact]
        public void EachFuelTypeHasItsLocalizedName()
        {
            // Every enum value, in declaration order, maps to a display name through its exact
            // enum name; lower-case "petrol" falls through to "n/a".
            var names = Enum.GetValues(typeof(FuelType)).Cast<FuelType>().Select(f => ATFuelType.ToLocalizedFuelName(f.ToString())).ToList();

            Assert.Equal(new[] { "Petrol", "Diesel", "Hybrid", "Hybrid (Petrol)", "Hybrid (Diesel)", "Hybrid (Gas)", "Electric" }, names);
            Assert.Equal("n/a", ATFuelType.ToLocalizedFuelName("petrol"));
        }
    }
}
