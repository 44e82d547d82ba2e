/*
 * Tests for crewed emplacements: the anti-tank gun, the crew mortar and the light AA gun. Each
 * test places units, runs the host, and checks recruitment, firing and death lines in the log.
 * Health is read from the --report lines through the Health helper, which splits each line on '|'
 * and parses its fourth field.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class EmplacementsTests
    {
        /// <summary>
        /// These names must match the host's display names exactly, because the assertions search
        /// for them inside log lines.
        /// </summary>
        const string Pak40 = "Melsavel PaK 40 Anti-Tank Gun (v93.12.89)";
        const string Mortar = "Melsavel Crew Mortar (50 Range v93.12.60)";
        const string LightAA = "Melsavel Light AA Crew MG (v93.12.57)";

        /// <summary>Health of each unit of that name in the --report lines, in placing order.</summary>
        static float[] Health(HostRun run, string unit) => run.With("[Host] unit " + unit + " |")
            .Select(l => l.Split('|')[3].Trim().Substring("health ".Length))
            .Select(h => float.Parse(h, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void AtGunRecruitsLoaderAndItsShellsDamageAnEnemyTank()
        {
            // The Musketeer stands 1.5 units from the gun on the same side, so it is the candidate
            // to become the loader.
            HostRun run = new HostRun().Run("--seconds", "4", "--key", "F9@0.5", "--report",
                "--unit", Pak40 + "@red:0,0", "--unit", "Musketeer@red:1.5,-1", "--unit", "Tiger II@blue:0,80");
            Assert.Contains("[MelsavelCrew412] Pak40 friendly infantry became loader: Musketeer", run.Log);
            Assert.Contains("[MelsavelAT-v140] FIRST SHOT Pak40 -> Tiger II", run.Log);
            Assert.Contains("[MelsavelArmor] SHELL " + Pak40 + " -> Tiger II", run.Log);
            // Single() requires exactly one Tiger II in the report. Passing run.Log as the message
            // shows the whole output if the check fails.
            Assert.True(Health(run, "Tiger II").Single() < 3800f, run.Log);
        }

        [Fact]
        public void BulletsFromTheSideKillTheExposedOperatorNotTheGunHealth()
        {
            // Two musket balls (75 each) use up the operator's 100; the gun's own 1050 would need 14.
            HostRun run = new HostRun().Run("--seconds", "6", "--report", "--unit", Pak40 + "@red:0,0",
                "--unit", "Musketeer@blue:12,-10", "--unit", "Musketeer@blue:15,-6", "--unit", "Musketeer@blue:10,-14");
            Assert.Contains("[MelsavelAT115] Exposed operator eliminated; emplacement disabled.", run.Log);
            // The gun's death is credited to a Musketeer, so losing the operator counts as the gun
            // being killed.
            Assert.Contains("[Game] " + Pak40 + " (Red) died to Musketeer.", run.Log);
        }

        [Fact]
        public void MortarShellLandsAndDamagesEnemyInfantry()
        {
            // The mortar is a Musketeer clone with 155 health. Its targets stand 38 units away,
            // inside the 70 that the wait message names.
            HostRun run = new HostRun().Run("--seconds", "8", "--report",
                "--custom", Mortar + "=Musketeer#155@red:0,0", "--unit", "Musketeer@blue:0,38", "--unit", "Musketeer@blue:3,38");
            Assert.Contains("[MelsavelMortar67] Shot at Musketeer", run.Log);
            // Health matches only "[Host] unit Musketeer |", so the mortar, which has its own
            // name, is left out. The check passes if either blue Musketeer ends below 130.
            Assert.Contains(Health(run, "Musketeer"), h => h < 130f);
        }

        [Fact]
        public void MortarHoldsFireWhileItsTargetIsBeyondRange()
        {
            // The only target stands 100 units away, beyond the 70-unit limit, so the mortar must
            // wait and never fire.
            HostRun run = new HostRun().Run("--seconds", "4", "--key", "F9@0.5",
                "--custom", Mortar + "=Musketeer#155@red:0,0", "--unit", "Musketeer@blue:0,100");
            Assert.Contains("[MelsavelMortar63] Waiting: no eligible infantry target within 70 units", run.Log);
            Assert.DoesNotContain("[MelsavelMortar67] Shot at", run.Log);
        }

        [Fact]
        public void LightAaRecruitsFriendlyInfantryWhenItsFirstGunnerDies()
        {
            // The snipers stand beyond the gun's 46 ground range and shoot its first gunner; the
            // tough friendly rifleman beside it must take over, not the corpse.
            HostRun run = new HostRun().Run("--seconds", "8",
                "--custom", LightAA + "=Musketeer#150@red:0,0", "--custom", "Rifleman=Sniper#2000@red:2,-1.5",
                "--unit", "Sniper@blue:0,63", "--unit", "Sniper@blue:4,63", "--unit", "Sniper@blue:-4,63", "--unit", "Sniper@blue:8,63");
            // This death line comes from the first gunner being shot; the next line requires the
            // nearby custom Rifleman to take over the gun.
            Assert.Contains("[Game] " + LightAA + " (Red) died to Sniper.", run.Log);
            Assert.Contains("[MelsavelLightAA] Rifleman now operating light AA", run.Log);
        }
    }
}
