using CharTracker;
using Xunit;

namespace CharTracker.Tests
{
    public class HashTableTests
    {
        [Fact]
        public void Placeholder()
        {
            Assert.True(true);
        }
    }
}
