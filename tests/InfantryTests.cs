using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class InfantryTests
    {
        static string[] AT(string name, string at) => new[] { "--custom", name + "=Musketeer#3000@red:" + at, "--weapon", "Melsavel Anti-Tank Weapon" };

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
            // Each AT round's hit goes through the mod's infantry AT rule: a Tiger I takes a quarter of its health and a bit, and nothing else.
            int hits = run.With("-> Tiger I part=hull side=False normalHits=4 base=805.7 applied=805.7").Count();
            Assert.True(hits > 0, "no AT hit on the tank");
            Assert.Contains("[Host] unit Tiger I | Blue | alive | health " + System.Math.Round(3000 - 805.7 * hits), run.Log);
        }

        /// <summary>A tank with four riflemen and an archer against six riflemen and two archers, 40 apart.</summary>
        static string[] Battle(float seconds, params string[] more) => new[]
        {
            "--unit", "Panzer IV Ausf. H@red:0,0", "--unit", "Musketeer@red:-8,4", "--unit", "Musketeer@red:-4,4", "--unit", "Musketeer@red:4,4",
            "--unit", "Musketeer@red:8,4", "--unit", "Archer@red:0,6", "--unit", "Musketeer@blue:-10,44", "--unit", "Musketeer@blue:-6,45",
            "--unit", "Musketeer@blue:-2,44", "--unit", "Musketeer@blue:2,45", "--unit", "Musketeer@blue:6,44", "--unit", "Musketeer@blue:10,45",
            "--unit", "Archer@blue:-4,50", "--unit", "Archer@blue:4,50", "--report", "--seconds", seconds.ToString(CultureInfo.InvariantCulture)
        }.Concat(more).ToArray();

        [Fact]
        public void UnderLossesASoldiersMoraleDropsAndHeRetreats()
        {
            HostRun run = new HostRun().Run(Battle(7, "--config", "Infantry Morale/Enabled=true", "--key", "LeftControl,M@1.5"));
            Assert.Contains("[MelsavelMorale271] Morale: ON   |   Diagnostics: ON   [Ctrl+M]", run.Log);
            Match retreat = Regex.Match(run.Log, @"id=(\d+) Musketeer -> Retreating M=(\d+)");
            Assert.True(retreat.Success, "no soldier retreated");
            // Every soldier starts at 78 or more; he was pressured before he broke.
            Assert.True(int.Parse(retreat.Groups[2].Value) < 78);
            Assert.Contains("id=" + retreat.Groups[1].Value + " Musketeer -> Pressured", run.Log);
            // A red rifleman is back behind the line he started on.
            Assert.Contains(run.With("[Host] unit Musketeer | Red | alive"), l => float.Parse(Regex.Match(l, @"at \([^,]+, [^,]+, ([-\d.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture) < 2f);
        }

        [Fact]
        public void WithMoraleOffTheInfantrySpreadsItsTargets()
        {
            HostRun run = new HostRun().Run(Battle(4));
            Assert.Contains("[GUI] Morale: OFF (config)", run.Log);
            Assert.DoesNotContain("[MelsavelMorale219] id=", run.Log);
            // The nearest enemy of every blue soldier is the red archer in front; spread, they hold three different targets.
            Assert.True(run.With("| Blue | alive").Select(l => Regex.Match(l, @"target .*").Value).Distinct().Count() >= 3);
        }

        [Fact]
        public void StandingMachineGunsKeepTheGunnerUpWhileFiring()
        {
            HostRun run = new HostRun().Run("--config", "Infantry MG Posture/StandingMachineGuns=true", "--report", "--seconds", "3",
                "--unit", "Machine Gunner@red:0,0", "--unit", "Musketeer@blue:0,45");
            Assert.Contains("[MelsavelMG-v182] Removed weapon posture script LayDownWhileShooting from MG-42", run.Log);
            Assert.DoesNotContain("lies down", run.Log);
            Assert.Contains(run.With("[Host] unit Machine Gunner | Red | alive | health 150"), l => l.Contains("| at (0.0, 0.5,"));
        }
    }
}
