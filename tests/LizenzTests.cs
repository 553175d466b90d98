using Xunit;

namespace Talrolor.ERechnung.Tests
{
    public class LizenzTests
    {
        [Fact]
        public void Platzhalter() { Assert.True(true); }
    }
}
