using System.Globalization;
using Britetec.Tools;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The converters brought into the build with their small mends.
    /// </summary>
    public class SmallMendsTests
    {
        public SmallMendsTests()
        {
            PresentationFrameworkStandIn.Use();
        }

        // The engine power shows hp and kW through the EnginePowerFormat resource; no power gives
        // no text. The quick access line translates the fuel through ConvertFuelHelper.
        [Fact]
        public void EnginePowerAndQuickAccessFuelAreShownFromTheResources()
        {
            var power = new EnginePowerConverter();
            Assert.Equal("150 hp (110 kW)", power.Convert(150, typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Equal(string.Empty, power.Convert(0, typeof(string), null, CultureInfo.InvariantCulture));

            string line = (string)new MCUFuelNameStringValueConverter().Convert(new object[] { "TC1797", "DIESEL" }, typeof(string), null, CultureInfo.InvariantCulture);
            Assert.Equal("TC1797 | " + Britetec.Models.ATFuelType.ToLocalizedFuelName("DIESEL") + " (quick access)", line);
        }
    }
}
