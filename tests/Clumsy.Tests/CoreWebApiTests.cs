/*
 * Asks the in-process API for /getVersion, which starts with "V" and contains "/Core-builder@",
 * and for /viewPilot, which lists a field named note once a pose is set.
 */
using Xunit;

namespace Clumsy.Tests
{
    public class CoreWebApiTests
    {
        [Fact]
        public void GetVersionAnswersWithTheCoreCompileInfo()
        {
            var version = CoreServer.Get("/getVersion");
            Assert.StartsWith("V", version);
            Assert.Contains("/Core-builder@", version);
        }

        [Fact]
        public void ViewPilotListsAnUnsetField()
        {
            Sim.Pose(0, 0, 0);
            Assert.Contains("\"note\"", CoreServer.Get("/viewPilot"));
        }
    }
}
