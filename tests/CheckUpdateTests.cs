using CheckUpdate;
using Xunit;

namespace Tests
{
    /// <summary>Program.CheckUpdate asks the server named by [urls] checkUpdate in the app config.</summary>
    public class CheckUpdateTests
    {
        [Fact]
        public void CheckUpdateTellsANewVersionFromTheLatestAndFromNoServer()
        {
            string package = "";
            using (ServerRun run = new ServerRun("5.1.0.0"))
            {
                Assert.True(Program.CheckUpdate(run.Msp, "hp", "5.0.0.1", ref package));
                Assert.StartsWith("http://127.0.0.1:", package);
                Assert.Contains("5.1.0.0", package);

                Assert.True(Program.CheckUpdate(run.Msp, "hp", "5.1.0.0", ref package));
                Assert.Equal("", package);
            }
            package = "";
            Assert.False(Program.CheckUpdate("eservicesds", "hp", "5.0.0.1", ref package));
        }
    }
}
