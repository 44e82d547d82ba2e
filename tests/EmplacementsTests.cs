using System.Globalization;
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class EmplacementsTests
    {
        const string Pak40 = "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)";

        /// <summary>Health of each unit of that name in the --report lines, in placing order.</summary>
        static float[] Health(HostRun run, string unit) => run.With("[Host] unit " + unit + " |")
            .Select(l => l.Split('|')[3].Trim().Substring("health ".Length))
            .Select(h => float.Parse(h, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void AtGunRecruitsLoaderAndItsShellsDamageAnEnemyTank()
        {
            HostRun run = new HostRun().Run("--seconds", "4", "--key", "F9@0.5", "--report",
                "--unit", Pak40 + "@red:0,0", "--unit", "Musketeer@red:1.5,-1", "--unit", "Tiger II@blue:0,80");
            Assert.Contains("[MelsavelCrew412] Pak40 friendly infantry became loader: Musketeer", run.Log);
            Assert.Contains("[MelsavelAT-v140] FIRST SHOT Pak40 -> Tiger II", run.Log);
            Assert.Contains("[MelsavelArmor] SHELL " + Pak40 + " -> Tiger II", run.Log);
            Assert.True(Health(run, "Tiger II").Single() < 3800f, run.Log);
        }

        [Fact]
        public void BulletsFromTheSideKillTheExposedOperatorNotTheGunHealth()
        {
            // Two musket balls (75 each) use up the operator's 100; the gun's own 1050 would need 14.
            HostRun run = new HostRun().Run("--seconds", "6", "--report", "--unit", Pak40 + "@red:0,0",
                "--unit", "Musketeer@blue:12,-10", "--unit", "Musketeer@blue:15,-6", "--unit", "Musketeer@blue:10,-14");
            Assert.Contains("[MelsavelAT115] Exposed operator eliminated; emplacement disabled.", run.Log);
            Assert.Contains("[Game] " + Pak40 + " (Red) died to Musketeer.", run.Log);
        }
    }
}
