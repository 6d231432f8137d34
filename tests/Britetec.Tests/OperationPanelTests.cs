using Britetec.Tools;
using Xunit;

namespace Britetec.Tests
{
    public class OperationPanelTests
    {
        // Copying the VIN: the operation panel takes the VIN from the message that carries
        // it between two '&'; a message without that pair gives none.
        [Fact]
        public void MessageCarryingTheVinGivesTheVin()
        {
            Assert.True(VINHelper.IsValid("VIN&WVWZZZ1JZXW000001&"));
            Assert.Equal("WVWZZZ1JZXW000001", VINHelper.ExtractSegment("VIN&WVWZZZ1JZXW000001&"));
            Assert.False(VINHelper.IsValid("VIN&WVWZZZ1JZXW000001"));
            Assert.Null(VINHelper.ExtractSegment("VIN WVWZZZ1JZXW000001"));
        }
    }
}
