using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class StartTests
    {
        [Fact]
        public void HostLoadsThePlugInAndRegistersTheRoster()
        {
            HostRun run = new HostRun().Run("--seconds", "1", "--list");
            Assert.Contains("[MelsavelPublicRoster060] tanks=21/21; emplacements=2/2", run.Log);
        }
    }
}
