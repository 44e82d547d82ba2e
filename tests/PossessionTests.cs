/*
 * Tests for player possession of a Tiger I. Scripted --possess and --key events drive the run. The
 * tests check GUI and log lines, the order in which events were logged, and the tank's final Z
 * position taken from the end report.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class PossessionTests
    {
        // A Tiger I (unit 1) with a far enemy ahead, so its own AI would only drive forward.
        static readonly string[] Battle = { "--start", "0.5", "--unit", "Tiger I@red:0,0", "--unit", "Musketeer@blue:0,120" };

        /// <summary>
        /// Puts the shared battle before the test's script and appends --report, so every run ends
        /// with the unit lines that TigerZ reads.
        /// </summary>
        static HostRun Run(params string[] script) => new HostRun().Run(Battle.Concat(script).Concat(new[] { "--report" }).ToArray());

        /// <summary>The Z position of the Tiger I in the end report.</summary>
        static float TigerZ(HostRun run)
        {
            string line = run.With("[Host] unit Tiger I |").Single();
            // Takes the text after the last '(' and splits it on commas. A line ending
            // "(0.0,0.0,-2.5)" gives z = -2.5.
            string[] xyz = line.Substring(line.LastIndexOf('(') + 1).TrimEnd(')').Split(',');
            return float.Parse(xyz[2], CultureInfo.InvariantCulture);
        }

        [Fact]
        public void PossessedTankReversesAndFiresUnderScriptedKeys()
        {
            // The tank starts at z=0 with the enemy at z=120, so reversing must lower z. Requiring
            // z below -1 rules out slight drift.
            HostRun run = Run("--possess", "1@0.6", "--key", "S@0.7+1.5", "--key", "Mouse0@1", "--seconds", "2.5");
            Assert.Contains("[MelsavelPossession424] Entered Tiger I / TigerI", run.Log);
            Assert.Contains("[GUI] D R I V E R   V I E W", run.Log);
            Assert.Contains("[MelsavelAmmo051] Player launch mode=AP", run.Log);
            Assert.NotEmpty(run.With("[GUI] HP 3000     Reload "));
            Assert.True(TigerZ(run) < -1f, "the tank did not reverse: z=" + TigerZ(run));
        }

        [Fact]
        public void CtrlAltVEndsThePossessionAtOnceAndRefusesTheNext()
        {
            // The chord comes at 1, a second possession is tried at 1.5, and S is pressed at 1.6.
            HostRun run = Run("--possess", "1@0.6", "--key", "LeftControl,LeftAlt,V@1", "--possess", "1@1.5", "--key", "S@1.6+1.5", "--seconds", "3.2");
            // At once: the possession has ended before the toggle writes its log line.
            int left = run.Log.IndexOf("[Game] Left Tiger I"), disabled = run.Log.IndexOf("[MelsavelPossession424] First-person tank controls disabled");
            Assert.True(left >= 0 && disabled > left, "the possession did not end with the toggle");
            // The game logs both possession attempts, but the mod enters only once, so the attempt
            // after the toggle was refused.
            Assert.Equal(2, run.With("[Game] Possessing Tiger I").Count());
            Assert.Single(run.With("[MelsavelPossession424] Entered"));
            // A positive z means the tank's own AI drove it forward, because S had no effect once
            // the possession was refused.
            Assert.True(TigerZ(run) > 0f, "S drove the tank although the possession was refused");
        }

        [Fact]
        public void CommanderInTheHatchLosesCrewHpWithTheTankAndCannotReopenAtZero()
        {
            // This test places its own T-34-76 at 45 units instead of using the shared battle. C
            // at 0.7 opens the hatch and C at 7.5 tries to open it again.
            HostRun run = new HostRun().Run("--start", "0.5", "--unit", "Tiger I@red:0,0", "--unit", "T-34-76@blue:0,45",
                "--possess", "1@0.6", "--key", "C@0.7", "--key", "C@7.5", "--seconds", "8");
            Assert.Contains("[MelsavelCommander433] Render-only crew created; source=stock blueprint meshes", run.Log);
            Assert.Contains("[GUI] COMMANDER HATCH   |   C: close   |   RMB: turret", run.Log);
            // Exactly two crew-health lines must appear, in this order: 101.2 of 225, then 0.0.
            Assert.Equal(new[] { "[MelsavelCommander428] Crew HP=101.2/225", "[MelsavelCommander428] Crew HP=0.0/225" }, run.With("Crew HP=").ToArray());
            Assert.Contains("[GUI] Commander unavailable", run.Log);
            // Only the first C opens the hatch; at zero crew HP the second is refused.
            Assert.Single(run.With("Hatch opened"));
        }

        [Fact]
        public void FLeavesAndBlocksReentryUntilReleased()
        {
            // The possession at 1.2 falls inside F's "1+0.8" window; the one at 2.5 comes after
            // it.
            HostRun run = Run("--possess", "1@0.6", "--key", "F@1+0.8", "--possess", "1@1.2", "--possess", "1@2.5", "--seconds", "3");
            Assert.Contains("[MelsavelPossession432] Returning to free camera", run.Log);
            Assert.Equal(2, run.With("[Game] Possessing Tiger I").Count());
            // Two entries each, from 0.6 and 2.5, so the attempt at 1.2 never reaches the game at
            // all.
            Assert.Equal(2, run.With("[MelsavelPossession424] Entered Tiger I").Count());
        }
    }
}
