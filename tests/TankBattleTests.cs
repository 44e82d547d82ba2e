using System;
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class TankBattleTests
    {
        static readonly string[] TwoTanksASide =
        {
            "--unit", "Tiger I@red:-20,-25", "--unit", "StuG III Ausf. G@red:10,-20",
            "--unit", "Panzer II Ausf. F@blue:-5,20", "--unit", "M4A2 Sherman@blue:10,28"
        };

        /// <summary>
        /// Returns -1 when nothing matches. The from argument lets a second search start after an
        /// earlier hit.
        /// </summary>
        static int IndexOf(string[] lines, string part, int from = 0) =>
            Array.FindIndex(lines, from, l => l.Contains(part));

        [Fact]
        public void TanksFightUntilEachSideLosesATankToTheOthersFireAndF6ClearsTheWrecks()
        {
            // F6 is pressed at 11.5, inside the 12-second run, so the cleanup line is logged after
            // the wrecks exist.
            HostRun run = new HostRun().Run(TwoTanksASide.Concat(new[] { "--seconds", "12", "--key", "F9@0.5", "--key", "F6@11.5",
                "--unit", "Musketeer@red:-8,-20", "--unit", "Musketeer@blue:-8,20" }).ToArray());
            foreach (string kind in new[] { "TigerI", "StuGIII", "PanzerII", "Sherman" })
            {
                Assert.Contains("Test unit with existing " + kind + " game components", run.Log);
                Assert.Contains("[MelsavelTanksV039] " + kind + " improved visual attached", run.Log);
            }
            Assert.Contains("class=tank", run.Log);
            Assert.Contains("[MelsavelArmor] SHELL", run.Log);
            Assert.Contains("[Game] Panzer II Ausf. F (Blue) died to Tiger I.", run.Log);
            Assert.Contains("[Game] StuG III Ausf. G (Red) died to M4A2 Sherman.", run.Log);
            Assert.Contains("[MelsavelTanksV039] StuGIII destroyed; left a visual wreck.", run.Log);
            int wrecks = run.With("destroyed; left a visual wreck").Count();
            // The cleared count must equal the number of wreck lines, so every dead tank's wreck
            // is removed.
            Assert.Contains("[MelsavelTanksV036] Cleared " + wrecks + " dead tank wreck(s): F6 manual wreck cleanup", run.Log);
            // The casemate and autocannon tanks fire from their own muzzles.
            Assert.DoesNotContain("muzzle=MISSING", run.Log);
        }

        [Fact]
        public void EachPairKeepsItsHitCountAndTheShellPowerTableDecidesTheRest()
        {
            string[] lines = new HostRun().Run(TwoTanksASide.Concat(new[] { "--seconds", "11", "--key", "F9@0.5" }).ToArray()).Lines;
            // Roster table: two Sherman hits on the StuG, both cut from its health when the pair met.
            Assert.Contains("[MelsavelBalance421] Sherman -> StuG normal HP=1800.0 hits=2", lines);
            const string shermanHit = "[MelsavelArmor] SHELL M4A2 Sherman -> StuG III Ausf. G: native=760 applied=1029 HP";
            // The second search starts at first + 1, so it must find a separate line.
            int first = IndexOf(lines, shermanHit), second = IndexOf(lines, shermanHit, first + 1);
            int stugDied = IndexOf(lines, "[Game] StuG III Ausf. G (Red) died");
            // The first >= 0 check matters: if first is -1, the second search starts at 0 and
            // could still find a line.
            Assert.True(first >= 0 && second > first && stugDied > second, "the StuG outlives the first hit and dies on the second");
            // One roster hit kills the Panzer II; the Tiger's shell on a Sherman comes from the power ladder.
            Assert.Contains("[MelsavelArmor] SHELL Tiger I -> Panzer II Ausf. F: native=980 applied=1333 HP", lines);
            // The Tiger's shell on the Sherman applies 3000 against a native 980.
            int tigerHit = IndexOf(lines, "[MelsavelArmor] SHELL Tiger I -> M4A2 Sherman: native=980 applied=3000 HP");
            // IndexOf returns -1 when there is no death line, which fails the order check.
            Assert.True(tigerHit >= 0 && IndexOf(lines, "[Game] M4A2 Sherman (Blue) died to Tiger I.") > tigerHit);
        }

        [Fact]
        public void StockTankFireHurtsAMelsavelTankButMusketBallsDoNot()
        {
            // Red has a stock "Tank" and two Musketeers against the blue Tiger I.
            HostRun run = new HostRun().Run("--seconds", "20", "--key", "F9@0.5", "--report",
                "--unit", "Tiger I@blue:0,25", "--unit", "Tank@red:0,-20", "--unit", "Musketeer@red:-6,-10", "--unit", "Musketeer@red:6,-10");
            // Each line ends like ": 312.5HP". The text after the last ':' has "HP" removed, is
            // parsed with the invariant culture, and summed.
            float stock = run.With("[MelsavelNativeTank022] stock damage -> Tiger I: ")
                .Sum(l => float.Parse(l.Substring(l.LastIndexOf(':') + 1).Replace("HP", ""), System.Globalization.CultureInfo.InvariantCulture));
            Assert.True(stock > 0f);
            // The report must show 3000 minus the summed stock damage, formatted with F0. For
            // example, a total of 812.4 gives 2187.6, which prints as "health 2188". Any musket
            // damage would lower the health and break the match.
            Assert.Contains("[Host] unit Tiger I | Blue | alive | health " + (3000f - stock).ToString("F0", System.Globalization.CultureInfo.InvariantCulture), run.Log);
        }
    }
}
