/*
 * Checks two parts of ECU selection. The first is parsing catalogue names into a filter
 * capability, including its equality and hash code. The second is the brand usage counter, which
 * keeps its records in the current user's registry. Because those records persist between runs,
 * the test clears them at its start and again at its end.
 */
using System;
using Britetec.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using Microsoft.Win32;
using Xunit;

namespace Britetec.Tests
{
    public class EcuSelectionTests
    {
        [Fact]
        public void FilterCapabilityIsParsedFromTheCatalogueNames()
        {
            // Names are matched regardless of case, and equal capabilities must give equal hash
            // codes.
            var parsed = new ATFilterCapability("ecu", "obd", "diesel");
            Assert.Equal(new ATFilterCapability(ControllerUnitType.ECU, MethodType.OBD, FuelType.DIESEL), parsed);
            Assert.Equal(parsed.GetHashCode(), new ATFilterCapability("ECU", "OBD", "DIESEL").GetHashCode());
            Assert.NotEqual(parsed, new ATFilterCapability("tcu", "obd", "diesel"));
            // An unknown name throws FailureException, but an empty one throws ArgumentException,
            // so a caller must handle both.
            Assert.Throws<FailureException>(() => new ATFilterCapability("ecu", "teleport", "diesel"));
            Assert.Throws<ArgumentException>(() => new ATFilterCapability("ecu", "", "diesel"));
        }

        [Fact]
        public void BrandUsageIsCountedAndKeptInTheRegistry()
        {
            BrandUsageStore.ClearRecords();
            Assert.False(BrandUsageStore.HasRecords());
            BrandUsageStore.LogUsage(42);
            BrandUsageStore.LogUsage(42);
            BrandUsageStore.LogUsage(7);

            Assert.Equal(2, BrandUsageStore.GetCopy()[42].Count);
            // Each brand is stored as a value named by its id. The value holds the count and the
            // last-use ticks separated by a semicolon, so two uses of brand 42 read back as "2;"
            // followed by the ticks.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"Software\{AssemblyInfo.Publisher}\{AssemblyInfo.Product}\BrandUsage"))
            {
                string[] stored = ((string)key.GetValue("42")).Split(';');
                Assert.Equal("2", stored[0]);
                Assert.Equal(BrandUsageStore.GetCopy()[42].LastUseTicks.ToString(), stored[1]);
            }

            BrandUsageStore.ShowFavorites = false;
            Assert.False(BrandUsageStore.ShowFavorites);
            // The setting is put back to true so later runs start from the same state.
            BrandUsageStore.ShowFavorites = true;
            BrandUsageStore.ClearRecords();
            Assert.False(BrandUsageStore.HasRecords());
        }
    }
}
