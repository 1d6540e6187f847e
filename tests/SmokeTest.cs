extern alias record;
using Xunit;
using record::com.milefen.dorvatro.record;

namespace Dorvatro.Tests
{
    public class SmokeTest
    {
        [Fact]
        public void Builds()
        {
            Assert.Equal(0, new AudioEventArgs().mChannelId);
        }
    }
}
