using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BuildTests
    {
        [Fact]
        public void PartsLoadTogether()
        {
            Assert.Equal("Utilities", typeof(Utilities.Common).Assembly.GetName().Name);
            Assert.Equal("PLibrary", typeof(PLibrary.Work).Assembly.GetName().Name);
        }
    }
}
