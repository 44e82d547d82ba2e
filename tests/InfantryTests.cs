using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class InfantryTests
    {
        static string[] AT(string name, string at) => new[] { "--custom", name + "=Musketeer@red:" + at, "--weapon", "Melsavel Anti-Tank Weapon" };

        [Fact]
        public void WwiiWeaponsJoinTheDatabaseAndTheATWeaponHurtsATank()
        {
            HostRun run = new HostRun().Run(new[] { "--weapons", "--report", "--seconds", "3", "--key", "F9@0.5", "--unit", "Tiger I@blue:0,40" }
                .Concat(AT("AT Soldier", "0,0")).Concat(AT("AT Soldier 2", "-5,0")).Concat(AT("AT Soldier 3", "5,0")).ToArray());
            // Added under their own names; the donor rifle keeps its name; the stock Mosin counts as the Mosin-Nagant.
            Assert.Contains("[Host] weapon WWII Kar98k", run.Log);
            Assert.Contains("[Host] weapon Melsavel Anti-Tank Weapon", run.Log);
            Assert.Contains("[Host] weapon Sniper Rifle", run.Log);
            Assert.Contains("[MelsavelUC114] SKIP existing: Mosin-Nagant", run.Log);
            Assert.DoesNotContain("WWII Mosin-Nagant", run.Log);
            // The AT round's hit goes through the mod's infantry AT rule: a Tiger I takes a quarter of its health and a bit.
            Assert.Contains("-> Tiger I part=hull side=False normalHits=4 base=805.7 applied=805.7", run.Log);
            Assert.Contains("[Host] unit Tiger I | Blue | alive | health 2194", run.Log);
        }

        [Fact]
        public void StandingMachineGunsKeepTheGunnerUpWhileFiring()
        {
            HostRun run = new HostRun().Run("--config", "Infantry MG Posture/StandingMachineGuns=true", "--report", "--seconds", "3",
                "--unit", "Machine Gunner@red:0,0", "--unit", "Musketeer@blue:0,45");
            Assert.Contains("[MelsavelMG-v182] Removed weapon posture script LayDownWhileShooting from MG-42", run.Log);
            Assert.DoesNotContain("lies down", run.Log);
            Assert.Contains("[Host] unit Machine Gunner | Red | alive | health 150 | at (0.0, 1.0,", run.Log);
        }
    }
}
