/*
 * Integration tests that start the host with fighters, the dive bomber and the twin AA gun and
 * check what it reports. Each test builds a fresh HostRun, passes placements and settings as
 * command-line arguments, and runs a few simulated seconds. It then looks for kill, takeoff,
 * detonation and configuration lines in the printed log. One test also reads the aircraft log file
 * the host writes under the run's own folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    /// <summary>Fighters, the dive bomber and the twin AA gun, placed as the unit creator's clones of the stock soldier.</summary>
    public class AircraftTests
    {
        const string Bf109 = "Melsavel Bf 109 Fighter (v0.5.0)";
        const string Spitfire = "Melsavel Spitfire Fighter (v0.7.0)";
        const string Yak3 = "Melsavel Yak-3 Soviet Fighter (v183)";
        const string Fw190 = "Melsavel Fw 190 A Fighter (v0.7.22.36)";
        const string Bomber = "Melsavel Dive Bomber (v0.6.5)";
        const string TwinAA = "Melsavel Twin AA Autocannon (v0.7.2)";

        /// <summary>
        /// Builds a --custom value such as "Melsavel Spitfire Fighter
        /// (v0.7.0)=Peasant#806@red:0,-40". An empty hp, as the twin AA gun uses, gives
        /// "...=Peasant@blue:0,20". Test 61 shows that "#806" is the health the end report gives
        /// for that unit.
        /// </summary>
        static string Custom(string name, string hp, string at) => name + "=Peasant" + hp + "@" + at;

        [Fact]
        public void SpitfireTakesOffAndShootsDownAnFw190()
        {
            HostRun run = new HostRun().Run("--seconds", "6",
                "--custom", Custom(Spitfire, "#806", "red:0,-40"),
                "--custom", Custom(Fw190, "#300", "blue:0,40"));
            // The predicate form of Assert.Contains passes if any airborne line, not necessarily
            // the first, names the Spitfire profile.
            Assert.Contains(run.With("[MelsavelFighterTestR2] airborne unit="), l => l.Contains("profile=Spitfire"));
            Assert.Contains("[Game] " + Fw190 + " (Blue) died to " + Spitfire + ".", run.Log);
            Assert.Contains("[MelsavelAce] Spitfire #", run.Log);
            Assert.Contains("[MelsavelFighter] Fighter destroyed;", run.Log);
            // The file lives under run.Root, a temp folder unique to this run, so other tests
            // cannot leave lines in it.
            string aircraftLog = File.ReadAllText(Path.Combine(run.Root, "PersistentData", "MelsavelAircraft.log"));
            Assert.Contains("profile=Spitfire team=Red controller=SharedFighterR2", aircraftLog);
            Assert.Contains("SAMPLE id=", aircraftLog);
        }

        [Fact]
        public void DiveBomberDropsItsBombOnATank()
        {
            HostRun run = new HostRun().Run("--seconds", "8", "--report",
                "--custom", Custom(Bomber, "#1105", "red:10,-60"),
                "--unit", "Tiger I@blue:0,40");
            Assert.Contains("[MelsavelBomber-v171] Bomb detonation: affected 1 ground units", run.Log);
            Assert.DoesNotContain("health 3000", run.With("[Host] unit Tiger I").Single());
        }

        [Fact]
        public void TwinAAGunShootsDownAnEnemyPlane()
        {
            HostRun run = new HostRun().Run("--seconds", "5",
                "--custom", Custom(Bomber, "#40", "red:0,-20"),
                "--custom", Custom(TwinAA, "", "blue:0,20"));
            // Only the bomber and the gun are placed, so this line requires the AA fire to have
            // brought the plane down.
            Assert.Contains("[Game] " + Bomber + " (Red) died to " + TwinAA + ".", run.Log);
        }

        [Fact]
        public void TwinAAGunSparesAFriendlyFighterInItsLineOfFire()
        {
            // The friendly Spitfire stands 5 units to the side of the blue gun while the gun
            // engages the red bomber.
            HostRun run = new HostRun().Run("--seconds", "30", "--report",
                "--custom", Custom(Bomber, "#5000", "red:0,-20"),
                "--custom", Custom(Spitfire, "#806", "blue:5,20"),
                "--custom", Custom(TwinAA, "", "blue:0,20"));
            // The Spitfire must still show exactly its starting 806 after 30 seconds, so no round
            // from its own side may touch it.
            Assert.Contains("health 806", run.With("[Host] unit " + Spitfire).Single());
        }

        [Fact]
        public void AircraftConfigSwitchesOffPilotStylesAndTeamwork()
        {
            // Each --config value has the form "Section/Key=value" and overrides that setting for
            // this run only.
            HostRun run = new HostRun().Run("--seconds", "2",
                "--config", "Aircraft Test/PilotStyles370=false",
                "--config", "Aircraft Teamwork/Enabled=false",
                "--custom", Custom(Bf109, "#806", "red:0,-40"),
                "--custom", Custom(Yak3, "#728", "red:10,-40"));
            // Two aircraft are placed, so each of them must log a 370 line that ends in
            // style=Disabled.
            Assert.Equal(2, run.With("[MelsavelAircraft370] id=").Count(l => l.EndsWith("style=Disabled")));
            Assert.Equal(2, run.With("[MelsavelAircraft372] id=").Count(l => l.Contains("reason=configuration disabled")));
        }
    }
}
